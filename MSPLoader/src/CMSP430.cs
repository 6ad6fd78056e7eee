/*
 * Drives a device's serial bootloader over one SerialPort: every memory command goes through
 * bslTxRx, which builds an address/length header and sends a one-byte sync, then comTxRx, which
 * frames the data with a checksum and reads the single reply. EnableBootloader must run first,
 * after Connect: it tries each access code until a version can be read, then either loads and
 * checks m_abPatch or sets the new-bootloader flag. That flag decides whether preparePatch sends
 * BSL_LOADPC to 0x220 before each erase, program and read. The current access code, that flag and
 * the port are shared by every call. Firmware comes from a download file split into CSection
 * records and is written in 200-byte chunks. The configuration block lives in the 256 bytes read
 * from 0x1000, in whichever half starts with 0xA5.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.IO;
using System.IO.Ports;
using System.Xml;
using System.Windows.Forms;

namespace MSPLoader
{
    public class CMSP430 : IDisposable
    {
        #region Variable Declaration
        const int BSL_TXPWORD = 0x10;
        public const int BSL_TXBLK = 0x14;
        public const int BSL_RXBLK = 0x12;
        const int BSL_ERASE = 0x16;
        const int BSL_MERAS = 0x18;
        public const int BSL_LOADPC = 0x1a;

        
        const int ERR_BSL_SYNC         =99;
        const int MAX_FRAME_SIZE       =256;
        const int MAX_FRAME_COUNT      =16;
        const int DATA_FRAME           =0x80;                  // Frame 
        const int DATA_ACK             =0x90;
        const int DATA_NAK             =0xa0;
        const int QUERY_POLL           =0xb0;
        const int QUERY_RESPONSE       =0x50;
        const int CMD_FAILED           =0x70;
        const int MAX_DATA_BYTES       =250;
        const int MAX_DATA_WORDS       =125;
        /// <summary>
        /// Bit flags: programBlk and verifyBlk test them with &amp;, so one call can combine
        /// program, verify and erase-check.
        /// </summary>
        const int ACTION_PROGRAM       =1;
        const int ACTION_VERIFY        =2;
        const int ACTION_ERASE_CHECK   =4;
        const int ACTION_PASSWD        =8;
        const int ERR_NONE             =0;
        const int ERR_VERIFY_FAILED    =98;
        const int ERR_ERASE_CHECK_FAILED =97;
        const int ERROR_NAK            =3;
        const int ERROR_CMD_FAILED     =4;
        const int ERROR_UN_NONE        =5;

        /// <summary>
        /// OR'ed into the first byte of every outgoing frame; reqNo is derived from it in comTxRx.
        /// </summary>
        private int seqNo;
        private int reqNo;
        /// <summary>
        /// When true, preparePatch sends nothing and ApplyPatch returns true without loading the
        /// patch.
        /// </summary>
        private bool m_bNewBSL;
        /// <summary>
        /// Access code sent by TxPassword; null makes TxPassword fall back to 32 bytes of 0xFF.
        /// </summary>
        private byte[] m_abPassword;

        public bool NewBSL
        {
            set
            {
                m_bNewBSL = value;
            }
        }

        /// <summary>
        /// 194 bytes that ApplyPatch writes to 0x220 and reads back for comparison; preparePatch
        /// then sends BSL_LOADPC with that same address, and MassErase fills 0x220–0x31F with 0xFF
        /// afterwards.
        /// </summary>
        private byte[] m_abPatch = new byte[]
    {
        0x31,0x40,0x1a,0x02,0x09,0x43,0xB0,0x12,0x2A,0x0E,0xB0,0x12,0xBA,0x0D,0x55,0x42, //00
        0x0B,0x02,0x75,0x90,0x12,0x00,0x1F,0x24,0xB0,0x12,0xBA,0x02,0x55,0x42,0x0B,0x02, //10
        0x75,0x90,0x16,0x00,0x16,0x24,0x75,0x90,0x14,0x00,0x11,0x24,0xB0,0x12,0x84,0x0E, //20
        0x06,0x3C,0xB0,0x12,0x94,0x0E,0x03,0x3C,0x21,0x53,0xB0,0x12,0x8C,0x0E,0xB2,0x40, //30
        0x10,0xA5,0x2C,0x01,0xB2,0x40,0x00,0xA5,0x28,0x01,0x30,0x40,0x42,0x0C,0x30,0x40, //40
        0x76,0x0D,0x30,0x40,0xAC,0x0C,0x16,0x42,0x0E,0x02,0x17,0x42,0x10,0x02,0xE2,0xB2, //50
        0x08,0x02,0x14,0x24,0xB0,0x12,0x10,0x0F,0x36,0x90,0x00,0x10,0x06,0x28,0xB2,0x40, //60
        0x00,0xA5,0x2C,0x01,0xB2,0x40,0x40,0xA5,0x28,0x01,0xD6,0x42,0x06,0x02,0x00,0x00, //70
        0x16,0x53,0x17,0x83,0xEF,0x23,0xB0,0x12,0xBA,0x02,0xD3,0x3F,0xB0,0x12,0x10,0x0F, //80
        0x17,0x83,0xFC,0x23,0xB0,0x12,0xBA,0x02,0xD0,0x3F,0x18,0x42,0x12,0x02,0xB0,0x12, //90
        0x10,0x0F,0xD2,0x42,0x06,0x02,0x12,0x02,0xB0,0x12,0x10,0x0F,0xD2,0x42,0x06,0x02, //A0
        0x13,0x02,0x38,0xE3,0x18,0x92,0x12,0x02,0xBF,0x23,0xE2,0xB3,0x08,0x02,0xBC,0x23, //B0
        0x30,0x41 //BA
    };
        #endregion

        #region Serial COM
        private SerialPort sp;
        
        public CMSP430()
        {

        }

        /// <summary>
        /// Closes the port before disposing it; a port already closed by Close is only disposed.
        /// </summary>
        public void Dispose()
        {
            if (sp != null)
            {
                if (sp.IsOpen)
                {
                    sp.Close();
                }
                sp.Dispose();
            }
        }
        public bool IsSerialOpen
        {
            get
            {
                return (sp != null) && sp.IsOpen;
            }
        }
        public bool Connect(string CommPort)
        {
            // 9600 baud, even parity, 8 data bits, one stop bit. The read timeout is infinite, but
            // every read in this class first checks BytesToRead, so none of them waits for bytes
            // that never come.
            sp = new SerialPort(CommPort, 9600, Parity.Even, 8, StopBits.One);
            sp.Handshake = Handshake.None;
            sp.ReadTimeout = System.Int32.MaxValue;
            sp.Open();
            sp.BreakState = false;
            // Drops any bytes left in the driver buffers from before the port was opened.
            Clear();
            return sp.IsOpen;
        }

        /// <summary>
        /// Drops DTR and RTS, waits 250 ms, then raises only DTR and waits 10 ms; RTS stays low.
        /// </summary>
        public void ResetBoard()
        {
            if (sp != null && sp.IsOpen)
            {
                sp.DtrEnable = false;
                sp.RtsEnable = false;
                this.Delay(250);
                sp.DtrEnable = true;
                this.Delay(10);
            }
        }
        public void Close()
        {
            if (sp != null && sp.IsOpen)
            {
                sp.Close();
            }
        }


        /// <summary>
        /// Reads two bytes from 0xFF2 and formats them as unpadded hex major.minor, e.g. bytes
        /// 0x01,0x10 give "1.10" and 0x01,0x05 give "1.5". Returns "" when no data frame came back,
        /// which FindPassword treats as a rejected code.
        /// </summary>
        public string ReadBootLoaderVersion()
        {
            byte[] abData = null;

            bslTxRx(BSL_TXBLK, 0xFF2, 2, null, ref abData);
            string strData = "";
            if (abData != null && abData.Length == 2)
            {
                strData = Convert.ToString(abData[0], 16) + "." + Convert.ToString(abData[1], 16);
            }
            return strData;

        }

        /// <summary>
        /// Same read at 0xFF0, with the two hex bytes joined and only the first upper-cased, e.g.
        /// 0xF1,0x2a gives "F12a".
        /// </summary>
        private string ReadChipType()
        {
            byte[] abData = null;

            bslTxRx(BSL_TXBLK, 0xFF0, 2, null, ref abData);
            string strData = "";
            if (abData != null && abData.Length == 2)
            {
                strData = Convert.ToString(abData[0], 16).ToUpper() + Convert.ToString(abData[1], 16);
            }
            return strData;

        }

        /// <summary>
        /// Builds the 4-byte little-endian address and length header, appends the payload, syncs
        /// and sends. The return value is comTxRx's code: 0 for an ack, a data frame or no reply,
        /// ERROR_NAK or ERROR_CMD_FAILED otherwise.
        /// </summary>
        public int bslTxRx(byte cmd, int addr, int len, byte[] blkout, ref byte[] blkin)
        {
            Console.WriteLine("Cmd is " + cmd);
            byte[] data = new byte[MAX_FRAME_SIZE];
            int nBodyLength = 4; // the header alone, unless a payload follows
            int nCount = len; // the caller's bytes
            int nStart = 4; // where they start in data

            // Writes are word-aligned: address 0x221 with length 3 becomes 0x220 with length 4,
            // and 0x220 with length 3 becomes length 4. Each added byte is 0xFF, which leaves
            // flash unchanged, so the caller's bytes still land at their own addresses.
            if (cmd == BSL_RXBLK)
            {
                if (addr % 2 != 0)
                {
                    addr--;
                    len++;
                    data[nStart++] = 0xFF;
                }
                if (len % 2 != 0) data[4 + len++] = 0xFF;
            }
            // The body passed to comTxRx is the 4 header bytes plus the payload for commands
            // that carry one, e.g. 32 + 4 = 36 for a password. Other commands send only the
            // header, so their len may exceed a byte, as 0xA506 does for mass erase.
            // Convert.ToByte throws above 255, which caps a write at 251 bytes.
            if (cmd == BSL_RXBLK || cmd == BSL_TXPWORD)
            {
                nBodyLength = len + 4;
            }
            data[0] = Convert.ToByte(addr & 0xFF);
            data[1] = Convert.ToByte(addr >> 8 & 0xFF);
            data[2] = Convert.ToByte(len & 0xFF);
            data[3] = Convert.ToByte(len >> 8 & 0xFF);

            // Copies the caller's len bytes, so blkout must hold at least that many.
            if (blkout != null)
            {
                Array.Copy(blkout, 0, data, nStart, nCount);
            }
            // The frame is sent even when the sync gets no ack after five tries.
            SendHandShake();
            return comTxRx(cmd, data, ref blkin, Convert.ToByte(nBodyLength));
        }
        public void Clear()
        {
            sp.DiscardOutBuffer();
            sp.DiscardInBuffer();
        }
        /// <summary>
        /// Frame layout: 0x80|seqNo, cmd, the length twice, the body, then the checksum low byte
        /// first, so a 4-byte read request goes out as 10 bytes. Waits 100 ms, then looks at only
        /// one reply byte.
        /// </summary>
        private int comTxRx(byte cmd, byte[] dataOut, ref byte[] dataIn, Byte length)
        {
            int ret = ERR_NONE;
            int iChkSum = 0;
            byte[] frame = new byte[MAX_FRAME_SIZE];
            byte[] body;
            
            // Keeps the body length even, because calcCheckSum works on 16-bit words.
            if ((length % 2) != 0)
            {
                body = new byte[length + 1];
                body[length] = 0xff;
                length++;
            }
            else
                body = new byte[length];
            
            Array.Copy(dataOut, body, length);
            
            frame[0] = Convert.ToByte(DATA_FRAME | seqNo);
            frame[1] = cmd;
            frame[2] = length;
            frame[3] = length;
            
            reqNo = (seqNo + 1) % MAX_FRAME_COUNT;
            Array.Copy(body, 0, frame, 0x04, length);
            
            // The checksum covers the 4 frame header bytes and the body, i.e. length + 4 bytes.
            iChkSum = calcCheckSum(frame, length + 4);

            frame[length + 4] = Convert.ToByte(iChkSum & 0xff);
            frame[length + 5] = Convert.ToByte(iChkSum >> 8 & 0xFF);
            
            // Clears stale bytes so that the header read after the delay belongs to this frame's
            // reply.
            sp.DiscardOutBuffer();
            sp.DiscardInBuffer();

            sp.Write(frame, 0, length + 6);
            Delay(100);

            byte header = GetHeader();

            // GetHeader returns 0xFF when nothing has arrived in 100 ms; that case returns
            // ERR_NONE and leaves dataIn unchanged.
            if (header != 0xFF)
            {
                switch (header)
                {
                    case DATA_ACK:
                        ret = ERR_NONE;
                        break;
                    case DATA_NAK:
                        ret = ERROR_NAK; // Byte received because of previour checksum error
                        break;
                    case DATA_FRAME:
                        // The header byte is already consumed, so ReadData sees only the rest of
                        // the reply frame.
                        ReadData(ref dataIn);
                        ret = ERR_NONE;
                        break;
                    case CMD_FAILED:
                        ret = ERROR_CMD_FAILED;
                        break;
                    // Any other byte is only logged, and the method returns 0.
                    default:
                        Console.WriteLine("Received Value " + header);
                        break;
                }
            }
            else
            {
                ret = ERR_NONE;
            }



            return ret;
        }
        /// <summary>
        /// Sends the current code as 32 bytes to 0xFFE0; with no code chosen it uses 32 bytes of
        /// 0xFF.
        /// </summary>
        public void TxPassword()
        {
            byte[] temp = null;
            if (m_abPassword == null)
            {
                m_abPassword = new byte[32];
                for (int i = 0; i < 32; i++)
                {
                    m_abPassword[i] = 0xFF;
                }
            }
            bslTxRx(BSL_TXPWORD, 0xFFE0, 32, m_abPassword, ref temp);
        }

        /// <summary>
        /// Sends a single 0x80 byte up to five times, 100 ms apart, and succeeds on the first
        /// DATA_ACK. Any other reply, or silence, leads to another try.
        /// </summary>
        public bool SendHandShake()
        {

            byte[] sync = new byte[1];
            bool bSuccess = false;
            sync[0] = DATA_FRAME;
            int i = 0;

            sp.DiscardOutBuffer();
            sp.DiscardInBuffer();
            while ((bSuccess == false) && i++ < 5)
            {
                sp.Write(sync, 0, 1);
                Delay(100);
                byte header = GetHeader();
                if (header == DATA_ACK)
                {
                    return true;
                }
            }
            Console.WriteLine("Not Synched");

            return bSuccess;
        }

        /// <summary>
        /// For an old bootloader: unlock, send BSL_LOADPC to 0xC22, unlock again, write m_abPatch to
        /// 0x220, wait, then read back the same number of bytes. Returns false if the read returns
        /// nothing or any byte differs.
        /// </summary>
        public bool ApplyPatch()
        {
            if (!m_bNewBSL)
            {
                byte[] temp1 = null;
                this.TxPassword();
                bslTxRx(BSL_LOADPC, 0xC22, 0, null, ref temp1);
                this.TxPassword();
                bslTxRx(BSL_RXBLK, 0x220, m_abPatch.Length, m_abPatch, ref temp1);
                Delay(100);
                bslTxRx(BSL_TXBLK, 0x220, m_abPatch.Length, null, ref temp1);

                for (int i = 0; i < m_abPatch.Length; i++)
                {
                    if (temp1 != null)
                    {
                        if (m_abPatch[i] != temp1[i])
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                return true;
            }
            // With the new-bootloader flag set, no patch is needed and the call counts as success.
            return true;

        }

        /// <summary>
        /// Sends BSL_MERAS with 0xA506 in the length field, then writes two 128-byte blocks of
        /// 0xFF, covering 0x220 to 0x31F.
        /// </summary>
        public void MassErase()
        {
            byte[] tmp = null;
            bslTxRx(BSL_MERAS, 0x0, 0xA506, null, ref tmp);
            byte[] blkout =new byte[128];
            for (int i = 0 ; i < 128 ; i++)
            {
                blkout[i] = 0xFF;
            }
            bslTxRx(BSL_RXBLK, 0x220, 128, blkout , ref tmp);
            bslTxRx(BSL_RXBLK, 0x2A0, 128, blkout, ref tmp);
        }





        #endregion

        #region Board Handling functions.
        private void Delay(int mSecs)
        {
            System.Threading.Thread.Sleep(mSecs);
        }

        /// <summary>
        /// Toggles RTS several times with DTR high, then drops both lines. After that it unlocks
        /// and picks the patch path from the version string.
        /// </summary>
        public string EnableBootloader()
        {
            if (sp != null && sp.IsOpen)
            {
                sp.DtrEnable = true;
                sp.RtsEnable = false;
                sp.RtsEnable = true;
                sp.RtsEnable = false;
                sp.RtsEnable = true;
                sp.DtrEnable = false;
                sp.RtsEnable = false;
            }
            string bootVer = FindPassword();
            //Depending on the bootlOader version apply the boOt load patch or set a flag that
            //the new boot loader was used
            if (bootVer.CompareTo("1.10") == 0)
            {
                if (!this.ApplyPatch())
                {
                    MessageBox.Show("Error failed to apply patch.", "Error",
                         MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    this.preparePatch();
                }
            }
            else if (bootVer.CompareTo("1.61") == 0)
            {
                NewBSL = true;
            }
            return bootVer;
        }

        /// <summary>
        /// Tries each code from the settings file in order and stops at the first one for which a
        /// version can be read. That code stays in m_abPassword for later TxPassword calls; "" means
        /// no code worked.
        /// </summary>
        public string FindPassword()
        {
            byte[][] aPasswds =  ReadPasswordFromFile();
            for (int i = 0; i < aPasswds.Length; i++)
            {
                m_abPassword = aPasswds[i];
                TxPassword();
                string strRet = GetBootloaderVersion();
                if (strRet.CompareTo("") != 0) return strRet;
            }
            return "";
        }

        /// <summary>
        /// XOR of the little-endian 16-bit words, inverted. For bytes 0x80,0x14,0x04,0x04 the words
        /// are 0x1480 and 0x0404, their XOR is 0x1084, and the result is 0xEF7B. An odd trailing
        /// byte is ignored.
        /// </summary>
        private int calcCheckSum(byte[] data, int length)
        {
            int iChkSum = 0;
            UInt16[] ch = new UInt16[length / 2];
            for (int i = 0; i < (length / 2); i++)
            {
                ch[i] = Convert.ToUInt16((data[(i * 2) + 1] << 8) | data[(i * 2)]);
            }
            for (int i = 0; i < (length / 2); i++)
            {
                iChkSum ^= ch[i];
            }
            return iChkSum ^ 0xffff;
        }

        /// <summary>
        /// Keeps reading while bytes remain, pausing 100 ms between reads so that bytes still in
        /// transit join the buffer. Exceptions are caught, leaving data unchanged.
        /// </summary>
        private void ReadData(ref byte[] data)
        {
            int iLen = 0;
            byte[] temp = new byte[300];
            try
            {
                while (sp.BytesToRead > 0)
                {
                    if (sp.BytesToRead > 0)
                    {
                        int size = sp.Read(temp, iLen, sp.BytesToRead);
                        if (size > 0)
                        {
                            iLen += size;
                        }
                    }
                    Delay(100);
                }
                // Drops the first 3 and last 2 bytes of the rest of the reply; 7 bytes received
                // for a 2-byte read leave temp[3] and temp[4]. Fewer than 5 bytes make the array
                // size negative and end in the catch.
                data = new byte[iLen - 5];
                Array.Copy(temp, 3, data, 0, iLen - 5);
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }

        /// <summary>
        /// Collects whatever arrives during 2 seconds (20,000,000 ticks of 100 ns) and returns null
        /// if nothing came.
        /// </summary>
        private byte[] GetData()
        {
            DateTime d = DateTime.Now;
            byte[] dataCh = new byte[MAX_FRAME_SIZE];
            int i = 0;
            while (((d.Ticks + 20000000) > DateTime.Now.Ticks))
            {
                if (sp.BytesToRead > 0)
                {
                    int size = sp.Read(dataCh, i, sp.BytesToRead);
                    if (size > 0)
                    {
                        i += size;
                    }
                }
            }
            byte[] data = null;
            if (i > 0)
            {
                data = new byte[i];
                Array.Copy(dataCh, data, i);
            }
            return data;
        }

        /// <summary>
        /// Non-blocking: returns the next byte if one is buffered, else 0xFF.
        /// </summary>
        private byte GetHeader()
        {
            byte[] data = new byte[1];
            if (sp.BytesToRead > 0)
            {
                sp.Read(data, 0, 1);
                return data[0];
            }
            return 0xFF;
        }


        #endregion

        #region Help functions

        /// <summary>
        /// Uses the half of the 256-byte block that starts with 0xA5, checking offset 0 before
        /// 0x80. The version is at +0x15 and +0x16 of that half: marker at 0x80 with 2 and 3 at
        /// 0x95 and 0x96 gives "V2.3". A failed read or no marker gives "V0.0".
        /// </summary>
        public string GetEmbeddedVersion()
        {
            int nMajor = 0;
            int nMinor = 0;
            byte[] abData = ReadInfoMemoryAsByte();
            if (abData != null)
            {

                if (abData[0] == 0xA5)
                {

                    nMajor = abData[0x15];
                    nMinor = abData[0x16];
                }
                else if (abData[0x80] == 0xA5)
                {
                    nMajor = abData[0x95];
                    nMinor = abData[0x96];
                }
            }
            return "V" + Convert.ToString(nMajor) + "." + Convert.ToString(nMinor);
        }

        public string GetCompiledDate()
        {
            return "00:00:00 00/00/00";
        }

        public string GetBootloaderVersion()
        {
            return ReadBootLoaderVersion();
        }

        public string GetChipType()
        {
            return ReadChipType();
        }


        /// <summary>
        /// Header: 8 chars that must read "DOWNLOAD", two 32-char fields, an Int32 version that
        /// must be 3, and a UInt16. Returns null for an empty name or a missing file, and also,
        /// after an error box, for a wrong code or version.
        /// </summary>
        public CSection[] GenerateSections(string strFileName)
        {
            if (strFileName.CompareTo("") != 0 && File.Exists(strFileName))
            {
                FileStream fs = File.OpenRead(strFileName);
                BinaryReader br = new BinaryReader(fs);
                string strCode = new string(br.ReadChars(8));
                char[] sitemp = br.ReadChars(32);                       //Site FileName
                string strSitefile = new string(br.ReadChars(32));      //Site FileName
                long nVersion = br.ReadInt32();                         //Version
                UInt16 uReserved = br.ReadUInt16();                     //rest of the header.
                long nSizeOfData = br.BaseStream.Length;
                // Everything after the header is read as text to the end of the stream.
                char[] data = br.ReadChars((int)(nSizeOfData - br.BaseStream.Position));
                string strData = new string(data);
                // Closing the reader closes the file, so it is not left open and locked.
                br.Close();

                if (strCode.CompareTo("DOWNLOAD") == 0)
                {
                    if (nVersion == 3)
                    {
                        // Empty lines are dropped, so blank lines between records do not create
                        // sections.
                        string[] barrRecord = strData.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                        return GetSections(barrRecord);
                    }
                    else
                    {
                        MessageBox.Show("Incorrect File Type", "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                else
                {
                    MessageBox.Show("Incorrect File Type", "Error",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            return null;
        }

        public delegate void OnDataSent(int mPercent);

        /// <summary>
        /// Writes each section in chunks of up to 200 bytes: 450 bytes at 0x4000 go as 200 at
        /// 0x4000, 200 at 0x40C8 and 50 at 0x4190. Failures are only logged, and the loop goes on
        /// with the next chunk.
        /// </summary>
        public void ProgramFlash(CSection mSection)
        {
            if (mSection != null)
            {
                byte[] temp = null;
                byte[] actData = mSection.m_gData;
                int size = actData.Length;
                int iIndex = 0;
                int iReqSize = 200;
                while (iIndex < size)            //Program each line in the procedure
                {
                    int len = (((size - iIndex) > iReqSize) ? iReqSize : (size - iIndex));
                    byte[] buf = new byte[len];
                    Array.Copy(actData, iIndex, buf, 0, len);

                    // Program and verify are separate programBlk calls, so each chunk is read back
                    // right after it is written.
                    int iRet = programBlk(mSection.m_nAddress + iIndex, len, ACTION_PROGRAM, buf, ref temp);
                    if (iRet != ERR_NONE)
                    {
                        Console.Out.WriteLine("Error programming block - " + iRet);
                    }
                    Delay(100);

                    iRet = programBlk(mSection.m_nAddress + iIndex, len, ACTION_VERIFY, buf, ref temp);
                    if (iRet != ERR_NONE)
                    {
                        Console.Out.WriteLine("Error verifying block - " + iRet);
                    }
                    iIndex += len;
                }
            }
        }

        private CSection[] GetSections(string[] list)
        {
            ArrayList items = new ArrayList();
            ArrayList record = null;
            int i = 0;
            while (i < list.Length)
            {
                if (list[i].StartsWith("@"))             // New Section
                {
                    record = new ArrayList();
                    record.Add(list[i]);
                    i++;
                    while (i < list.Length && !list[i].StartsWith("@"))
                    {
                        record.Add(list[i]);
                        i++;
                    }
                    items.Add(record);
                }
                else
                {
                    i++;
                }
            }

            CSection[] aSection = new CSection[items.Count];
            for (int iSections = 0; iSections < items.Count; iSections++)
            {
                aSection[iSections] = new CSection((ArrayList)items[iSections]);
            }

            return aSection;
        }

        /// <summary>
        /// Sends the erase twelve times; only the last result is checked.
        /// </summary>
        private void EraseSegment(int nAddress)
        {
            byte[] b = null;
            int ret = ERR_NONE;
            for (int i = 0; i < 12; i++)
            {
                ret = bslTxRx(BSL_ERASE, nAddress, 0x100, null, ref b);
            }
            if (ret != ERR_NONE)
            {
                Console.Out.WriteLine("ERRROR");
            }
        }

        /// <summary>
        /// Twelve rounds of preparePatch, erase at 0x1100 with 0xA504 in the length field, and a 50
        /// ms pause; errors are only logged.
        /// </summary>
        public void EraseMainMemory()
        {

            byte[] b = null;            // Don't need as a block so nullified
            for (int i = 0; i < 12; i++)
            {
                this.preparePatch();
                int ret = bslTxRx(BSL_ERASE, 0x1100, 0xA504, null, ref b);
                if (ret != ERR_NONE)
                {
                    Console.WriteLine("Error : "+ret);
                }
                Delay(50);
            }
            // Later TxPassword calls send the 32-byte 0xFF default.
            m_abPassword = null;
        }
        /// <summary>
        /// Erases at 0x1000 and at 0x1080 with 0xA502 in the length field, twelve times each.
        /// </summary>
        public void EraseInfoMemory()
        {
            byte[] b = null;            // Don't need as a block so nullified
            for (int i = 0; i < 12; i++)
            {
                int ret = bslTxRx(BSL_ERASE, 0x1000, 0xA502, null, ref b);
                if (ret != ERR_NONE)
                {
                    Console.WriteLine("Error Information Memory : " + ret);
                }
                ret = bslTxRx(BSL_ERASE, 0x1080, 0xA502, null, ref b);
                if (ret != ERR_NONE)
                {
                    Console.WriteLine("Error Information Memory : " + ret);
                }
            }
        }
        /// <summary>
        /// Reads len bytes at addr and compares them either with blkout or, for an erase check,
        /// with 0xFF. Returns the first failing code; with neither bit set it sends nothing and
        /// returns 0.
        /// </summary>
        public int verifyBlk(int addr, int len, int action, byte[] blkout, ref byte[] blkin)
        {
            int ret = ERR_NONE;
            int i = 0;
            // & binds tighter than |, so this is (action & 2) | (action & 4).
            if ((action & ACTION_VERIFY | action & ACTION_ERASE_CHECK) != 0)
            {
                ret = preparePatch();
                if (ret != ERR_NONE) return ret;
                // Starts from null, so a read that gets no data frame leaves no earlier bytes.
                blkin = null;
                ret = bslTxRx(BSL_TXBLK, addr, len, null, ref blkin);
                if (ret != ERR_NONE)return ret;
                // A missing reply, or one shorter than len, fails the check.
                if (blkin == null || blkin.Length < len)
                {
                    Console.Out.WriteLine("No read-back at " + addr);
                    return ((action & ACTION_VERIFY) != 0) ? ERR_VERIFY_FAILED : ERR_ERASE_CHECK_FAILED;
                }
                for (i = 0; i < len; i++)
                {
                    // When both bits are set, only the verify comparison runs.
                    if ((action & ACTION_VERIFY) != 0)
                    {
                        if (blkin[i] != blkout[i])
                        {
                            Console.Out.WriteLine("Verification failed at " + (addr + i));
                            return ERR_VERIFY_FAILED;
                        }
                    }
                    else if ((action & ACTION_ERASE_CHECK) != 0)
                    {
                        if (blkin[i] != 0xFF)
                        {
                            Console.Out.WriteLine("Erase Check failed at " + (addr + i) + " value " + blkin[i]);
                            return ERR_ERASE_CHECK_FAILED;
                        }
                    }
                }
            }
            return ret;
        }


        /// <summary>
        /// A password action is sent on its own. Otherwise the steps are: erase check if requested,
        /// then write, then verify if requested, stopping at the first nonzero code. ACTION_PROGRAM
        /// alone therefore writes without reading back.
        /// </summary>
        private int programBlk(int addr, int len, int action, byte[] blkout, ref byte[] blkin)
        {
            int ret = ERR_NONE;
            if ((action & ACTION_PASSWD) != 0)
            {
                return bslTxRx(BSL_TXPWORD, addr, len, blkout, ref blkin);
            }
            if ((ret = verifyBlk(addr, len, (action & ACTION_ERASE_CHECK), blkout, ref blkin)) != ERR_NONE)
            {
                return ret;
            }
            if ((action & ACTION_PROGRAM) != 0)
            {
                if ((ret = preparePatch()) != ERR_NONE) return ret;
                if ((ret = bslTxRx(BSL_RXBLK, addr, len, blkout, ref blkin)) != ERR_NONE) return ret;
            }
            if ((ret = verifyBlk(addr, len, (action & ACTION_VERIFY), blkout, ref blkin)) != ERR_NONE) return ret;
            return ret;
        }

        /// <summary>
        /// For an old bootloader, sends BSL_LOADPC with address 0x220, where ApplyPatch placed
        /// m_abPatch, before the following command. Returns 0 with no traffic for the new one.
        /// </summary>
        private int preparePatch()
        {
            int ret = ERR_NONE;
            byte[] blkin = null;

            if (!m_bNewBSL)
            {
                ret = bslTxRx(BSL_LOADPC, 0x220, 0, null, ref blkin);
            }
            return ret;
        }



        /// <summary>
        /// Reads the whole 256-byte block at 0x1000; null if no data frame came back.
        /// </summary>
        public byte[] ReadInfoMemoryAsByte()
        {
            byte[] blkin = null;
            this.preparePatch();
            bslTxRx(BSL_TXBLK, 0x1000, 0x100, null, ref blkin);
            return blkin;
        }

        /// <summary>
        /// Picks the half whose first byte is 0xA5, skips that marker byte and marshals the rest
        /// into a DataStore. A failed read returns a fresh DataStore; no marker marshals from an
        /// all-zero buffer.
        /// </summary>
        public DataStore ReadInfoMemory()
        {
            DataStore ds = new DataStore();

            byte[] abData = this.ReadInfoMemoryAsByte();
            if (abData != null)
            {
                // One extra byte holds the marker; for the half at 0x80 the struct size plus one
                // must fit in 128 bytes.
                byte[] data = new byte[Marshal.SizeOf(ds) + 1];
                if (abData[0] == 0xA5)
                {
                    Array.Copy(abData, data, data.Length);
                }
                else if (abData[0x80] == 0xA5)
                {
                    Array.Copy(abData, 0x80, data, 0, data.Length);
                }
                // Pinning keeps the array from moving while its address is used to marshal.
                GCHandle gHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
                DataStore dsTemp = (DataStore)Marshal.PtrToStructure(Marshal.UnsafeAddrOfPinnedArrayElement(data, 1), typeof(DataStore));
                gHandle.Free();
                return dsTemp;
            }
            return ds;
        }

        /// <summary>
        /// Serializes ds into the marked half, just after its marker (offsets 1 or 129). The other
        /// half and the marker are kept as read, and the whole block is rewritten. When the block
        /// cannot be read, the error is logged and nothing is erased or written.
        /// </summary>
        public void SaveInfoMemory(DataStore ds)
        {
            byte[] data = this.ReadInfoMemoryAsByte();
            if (data == null)
            {
                Console.Out.WriteLine("Error reading information memory");
                return;
            }
            DataStore old = ReadInfoMemory();
            byte[] memory = DataStore.RawSerialize(ds);
            if (data[0] == 0xA5)
            {
                Array.Copy(memory, 0, data, 1, memory.Length);
            }
            else if (data[0x80] == 0xA5)
            {
                Array.Copy(memory, 0, data, 129, memory.Length);
            }
            else
            {
                // Neither half is marked, so a marker is added at offset 0 and the first half is
                // used.
                MessageBox.Show("Memory blank storing values in Segment B");
                data[0] = 0xA5;
                Array.Copy(memory, 0, data, 1, memory.Length);
            }
            SaveInfoMemoryAsByte(data);
        }

        /// <summary>
        /// Splits data in two: the first half goes to 0x1000 and the second to 0x1080, with 128
        /// bytes each for a 256-byte block. An odd last byte is dropped. Both halves are erased and
        /// then written without a read-back.
        /// </summary>
        public void SaveInfoMemoryAsByte(byte[] data)
        {
            byte[] b = null;
            byte[] temp1 = new byte[data.Length / 2];
            byte[] temp0 = new byte[data.Length / 2];
            Array.Copy(data, temp0, data.Length / 2);
            Array.Copy(data, data.Length / 2, temp1, 0, data.Length / 2);
            
            
            this.EraseInfoMemory();
            
            Delay(100);  
          
            // The half at 0x1080 is written before the one at 0x1000.
            int iRet = programBlk(0x1080, temp1.Length, ACTION_PROGRAM, temp1, ref b);
            if (iRet != ERR_NONE)
            {
                Console.Out.WriteLine("Error programming Segment A - " + iRet);
            }
            Delay(100);

            iRet = programBlk(0x1000, temp0.Length, ACTION_PROGRAM, temp0, ref b);
            if (iRet != ERR_NONE)
            {
                Console.Out.WriteLine("Error programming SegmentB - " + iRet);
            }
        }

        /// <summary>
        /// Loads the codes from MSP430Codes.xml next to the executable, one "Code" element each,
        /// written as comma-separated hex bytes: "ff, 0a" gives {0xFF, 0x0A}. TxPassword sends 32
        /// bytes of each code, so a code that lists fewer values is sent with zeros after them.
        /// </summary>
        private byte[][] ReadPasswordFromFile()
        {
            byte[][] aPasswd = null;
            try
            {
                string strFile = Path.GetDirectoryName(Application.ExecutablePath) + "\\MSP430Codes.xml";
                XmlDocument doc = new XmlDocument();
                // Stops the parser from fetching external resources the file refers to.
                doc.XmlResolver = null;
                doc.Load(strFile);
                XmlNodeList nodes = doc.SelectNodes("root//AccessCodes//Code");
                if (nodes.Count > 0)
                {
                    aPasswd = new byte[nodes.Count][];
                    for (int i = 0; i < nodes.Count; i++)
                    {
                        XmlNode node = nodes[i];
                        string strPassWD = node.InnerText;
                        // An empty element leaves a null entry, which TxPassword replaces with the
                        // 0xFF default.
                        if (strPassWD.Length > 0)
                        {
                            string[] aValues = strPassWD.Split(new char[]{','} ,StringSplitOptions.RemoveEmptyEntries);
                            aPasswd[i] = new byte[Math.Max(aValues.Length, 32)];
                            for (int j = 0; j < aValues.Length; j++)
                            {
                                aPasswd[i][j] = Convert.ToByte(aValues[j].Trim(), 16);
                                
                            }
                        }
                    }
                }
                else
                {
                    // No Code elements: one null entry, which TxPassword replaces with the 0xFF
                    // default.
                    aPasswd = new byte[1][];
                }
            }
            catch (Exception)
            {
                // Any failure, such as a missing file or a value that is not hex, falls back to a
                // single default code of 32 bytes of 0xFF.
                aPasswd = new byte[1][];
                aPasswd[0] = new byte[32];
                for (int i = 0; i < 32; i++)
                {
                    aPasswd[0][i] = 0xFF;
                }
            }
            return aPasswd;
        }
        #endregion
    }
}
