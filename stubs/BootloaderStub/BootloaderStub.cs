/*
 * Stand-in for the board's serial bootloader, which is not here. It opens the device end of a
 * serial line (one side of a pseudo-terminal pair) and answers CMSP430's frames from a 64 KiB
 * memory image and its own locked/unlocked state. Memory starts as 0xFF; 0x0FF0 holds the chip
 * id and 0x0FF2 the bootloader version, flash is 0x1000-0xFFFF and the access code is the 32
 * bytes at 0xFFE0. Run it alone as: BootloaderStub.exe PORT [VERSION [CHIP]], e.g. /tmp/dev 1.61 F149.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace Stubs
{
    public class BootloaderStub
    {
        const int DATA_FRAME = 0x80;
        const int DATA_ACK = 0x90;
        const int DATA_NAK = 0xa0;
        const int CMD_FAILED = 0x70;

        /// <summary>
        /// The device's whole address space, read and written by the frames.
        /// </summary>
        public byte[] m_gMemory = new byte[0x10000];
        /// <summary>
        /// The address of the last load PC command; -1 until one comes.
        /// </summary>
        public int m_nProgramCounter = -1;
        private bool m_bUnlocked = false;
        private SerialPort sp;
        private Thread m_nThread;

        /// <summary>
        /// nVersion is major and minor, 0x0161 for "1.61"; nChip is the id, 0xF149 for "F149".
        /// </summary>
        public BootloaderStub(int nVersion, int nChip)
        {
            for (int i = 0; i < m_gMemory.Length; i++)
            {
                m_gMemory[i] = 0xFF;
            }
            m_gMemory[0x0FF0] = (byte)(nChip >> 8);
            m_gMemory[0x0FF1] = (byte)(nChip & 0xFF);
            m_gMemory[0x0FF2] = (byte)(nVersion >> 8);
            m_gMemory[0x0FF3] = (byte)(nVersion & 0xFF);
        }

        public static void Main(string[] args)
        {
            string[] aVersion = (args.Length > 1 ? args[1] : "1.61").Split('.');
            int nVersion = (System.Convert.ToInt32(aVersion[0], 16) << 8) | System.Convert.ToInt32(aVersion[1], 16);
            int nChip = System.Convert.ToInt32((args.Length > 2 ? args[2] : "F149"), 16);
            BootloaderStub stub = new BootloaderStub(nVersion, nChip);
            stub.Start(args[0]);
            Console.WriteLine("Bootloader stand-in on " + args[0]);
            stub.m_nThread.Join();
        }

        /// <summary>
        /// Opens the line as the bootloader does (9600 baud, even parity) and answers on a
        /// background thread until Stop.
        /// </summary>
        public void Start(string strPort)
        {
            sp = new SerialPort(strPort, 9600, Parity.Even, 8, StopBits.One);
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

        /// <summary>
        /// Reads one byte, waiting at most nTimeout ms; -1 when none came.
        /// </summary>
        private int ReadByte(int nTimeout)
        {
            sp.ReadTimeout = nTimeout;
            try
            {
                return sp.ReadByte();
            }
            catch (TimeoutException)
            {
                return -1;
            }
        }

        private void Serve()
        {
            while (sp.IsOpen)
            {
                try
                {
                    int nFirst = ReadByte(500);
                    if (nFirst != DATA_FRAME)
                    {
                        continue;
                    }
                    // A lone 0x80 is a sync; a frame follows its first byte at once.
                    int nCmd = ReadByte(30);
                    if (nCmd == -1)
                    {
                        Reply(new byte[] { DATA_ACK });
                        continue;
                    }
                    byte[] abFrame = new byte[4 + ReadByte(200)];
                    abFrame[0] = DATA_FRAME;
                    abFrame[1] = (byte)nCmd;
                    abFrame[2] = (byte)(abFrame.Length - 4);
                    for (int i = 3; i < abFrame.Length; i++)
                    {
                        abFrame[i] = (byte)ReadByte(200);
                    }
                    int nCheckSum = ReadByte(200) | (ReadByte(200) << 8);
                    if (nCheckSum != CheckSum(abFrame, abFrame.Length))
                    {
                        Reply(new byte[] { DATA_NAK });
                        continue;
                    }
                    Reply(Execute(abFrame));
                }
                catch (Exception)
                {
                    // A cut-off frame is dropped; a port closed by Stop ends the loop.
                }
            }
        }

        /// <summary>
        /// Carries out one checked frame: header, then address, length and data in the body.
        /// </summary>
        private byte[] Execute(byte[] abFrame)
        {
            int nCmd = abFrame[1];
            int nAddr = abFrame[4] | (abFrame[5] << 8);
            int nLen = abFrame[6] | (abFrame[7] << 8);
            if (nCmd == 0x10)
            {
                m_bUnlocked = true;
                for (int i = 0; i < 32; i++)
                {
                    m_bUnlocked &= abFrame[8 + i] == m_gMemory[0xFFE0 + i];
                }
                return new byte[] { (byte)(m_bUnlocked ? DATA_ACK : DATA_NAK) };
            }
            if (!m_bUnlocked && nCmd != 0x18)
            {
                return new byte[] { DATA_NAK };
            }
            switch (nCmd)
            {
                case 0x12:
                    Array.Copy(abFrame, 8, m_gMemory, nAddr, abFrame.Length - 8);
                    return new byte[] { DATA_ACK };
                case 0x14:
                    byte[] abReply = new byte[4 + nLen + 2];
                    abReply[0] = DATA_FRAME;
                    abReply[2] = (byte)nLen;
                    abReply[3] = (byte)nLen;
                    Array.Copy(m_gMemory, nAddr, abReply, 4, nLen);
                    int nSum = CheckSum(abReply, 4 + nLen);
                    abReply[4 + nLen] = (byte)(nSum & 0xFF);
                    abReply[5 + nLen] = (byte)(nSum >> 8);
                    return abReply;
                case 0x16:
                    if ((nLen & 0xFF) == 0x04)
                    {
                        Fill(0x1100, 0x10000);
                    }
                    else if ((nLen & 0xFF) == 0x06)
                    {
                        Fill(0x1000, 0x10000);
                    }
                    else
                    {
                        int nSegment = nAddr < 0x1100 ? 128 : 512;
                        int nStart = nAddr - (nAddr % nSegment);
                        Fill(nStart, nStart + nSegment);
                    }
                    return new byte[] { DATA_ACK };
                case 0x18:
                    Fill(0x1000, 0x10000);
                    return new byte[] { DATA_ACK };
                case 0x1A:
                    m_nProgramCounter = nAddr;
                    return new byte[] { DATA_ACK };
                default:
                    return new byte[] { CMD_FAILED };
            }
        }

        private void Fill(int nStart, int nEnd)
        {
            for (int i = nStart; i < nEnd; i++)
            {
                m_gMemory[i] = 0xFF;
            }
        }

        private void Reply(byte[] abData)
        {
            sp.Write(abData, 0, abData.Length);
        }

        /// <summary>
        /// Inverted XOR of the little-endian 16-bit words of the first nLength bytes.
        /// </summary>
        private static int CheckSum(byte[] abData, int nLength)
        {
            int nSum = 0;
            for (int i = 0; i + 1 < nLength; i += 2)
            {
                nSum ^= abData[i] | (abData[i + 1] << 8);
            }
            return nSum ^ 0xFFFF;
        }
    }
}
