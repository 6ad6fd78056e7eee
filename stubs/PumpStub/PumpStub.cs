/*
 * Stand-in for the turbo pump controller and the extended gauge channel (address "999"), which
 * are not here. It opens the device end of a serial line (one side of a pseudo-terminal pair),
 * reads CR-ended frames and answers TMU71 from its own table of parameter values: a read returns
 * the stored value, a write stores it and echoes the frame. Run it alone as:
 * PumpStub.exe PORT ADDRESS [NUMBER=VALUE ...], e.g. /tmp/dev 001 309=000820 902=001500.
 */
using System;
using System.Collections;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class PumpStub
    {
        /// <summary>
        /// Parameter values keyed by their three-digit number, e.g. "010" for PumpStat.
        /// </summary>
        public Hashtable m_gValues = new Hashtable();
        /// <summary>
        /// The controller's own address; frames for any other address but "999" are ignored.
        /// </summary>
        public string m_sAddress;
        private SerialPort sp;
        private Thread m_nThread;

        /// <summary>
        /// Each starting value is given as "NUMBER=VALUE", such as "309=000820".
        /// </summary>
        public PumpStub(string strAddress, string[] aValues)
        {
            m_sAddress = strAddress;
            for (int i = 0; i < aValues.Length; i++)
            {
                string[] aPair = aValues[i].Split('=');
                m_gValues[aPair[0]] = aPair[1];
            }
        }

        public static void Main(string[] args)
        {
            string[] aValues = new string[args.Length - 2];
            Array.Copy(args, 2, aValues, 0, aValues.Length);
            PumpStub stub = new PumpStub(args[1], aValues);
            stub.Start(args[0]);
            Console.WriteLine("Pump controller stand-in on " + args[0] + " at address " + args[1]);
            stub.m_nThread.Join();
        }

        /// <summary>
        /// Opens the line as the controller does (9600 baud, no parity) and answers on a
        /// background thread until Stop.
        /// </summary>
        public void Start(string strPort)
        {
            sp = new SerialPort(strPort, 9600, Parity.None, 8, StopBits.One);
            sp.Open();
            m_nThread = new Thread(new ThreadStart(Serve));
            m_nThread.IsBackground = true;
            m_nThread.Start();
        }

        public void Stop()
        {
            sp.Close();
            m_nThread.Join(2000);
        }

        private void Serve()
        {
            StringBuilder sFrame = new StringBuilder();
            while (sp.IsOpen)
            {
                try
                {
                    sp.ReadTimeout = 500;
                    char cData = (char)sp.ReadByte();
                    if (cData != '\r')
                    {
                        sFrame.Append(cData);
                        continue;
                    }
                    string strReply = Answer(sFrame.ToString());
                    sFrame.Length = 0;
                    if (strReply != null)
                    {
                        sp.Write(strReply + "\r");
                    }
                }
                catch (TimeoutException)
                {
                }
                catch (Exception)
                {
                    // A port closed by Stop ends the loop.
                }
            }
        }

        /// <summary>
        /// The reply to one frame without its CR, or null for a frame that is ignored.
        /// </summary>
        private string Answer(string strFrame)
        {
            if (strFrame.Length < 13 || CheckSum(strFrame.Substring(0, strFrame.Length - 3)) != strFrame.Substring(strFrame.Length - 3))
            {
                return null;
            }
            string strAddress = strFrame.Substring(0, 3);
            if (strAddress != m_sAddress && strAddress != "999")
            {
                return null;
            }
            string strAction = strFrame.Substring(3, 2);
            string strNumber = strFrame.Substring(5, 3);
            int nLength = System.Convert.ToInt32(strFrame.Substring(8, 2));
            string strData = strFrame.Substring(10, strFrame.Length - 13);
            if (strAction == "00" && strData == "=?")
            {
                string strValue = m_gValues.ContainsKey(strNumber) ? (string)m_gValues[strNumber] : "000000";
                string strReply = strAddress + "10" + strNumber + strValue.Length.ToString("00") + strValue;
                return strReply + CheckSum(strReply);
            }
            if (strAction == "10" && strData.Length == nLength)
            {
                m_gValues[strNumber] = strData;
                if (strNumber == "797")
                {
                    m_sAddress = strData.Substring(strData.Length - 3);
                }
                return strFrame;
            }
            return null;
        }

        /// <summary>
        /// Sum of the characters modulo 256, as three digits.
        /// </summary>
        private static string CheckSum(string strData)
        {
            int nSum = 0;
            for (int i = 0; i < strData.Length; i++)
            {
                nSum += strData[i];
            }
            return (nSum % 256).ToString("000");
        }
    }
}
