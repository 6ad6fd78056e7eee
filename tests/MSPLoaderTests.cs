using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using MSPLoader;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// CMSP430 connected over a pseudo-terminal pair to the bootloader stand-in.
    /// </summary>
    public class BootloaderBench : IDisposable
    {
        public SerialLine Line = new SerialLine();
        public BootloaderStub Board;
        public CMSP430 Loader = new CMSP430();

        /// <summary>
        /// Only the bootloader version varies between tests: 0x0110 takes the path that loads the
        /// patch and 0x0161 the one that doesn't. The chip id is always 0xF149.
        /// </summary>
        public BootloaderBench(int nVersion)
        {
            Board = new BootloaderStub(nVersion, 0xF149);
            Board.Start(Line.Device);
            Loader.Connect(Line.Host);
        }

        public void Dispose()
        {
            Loader.Dispose();
            Board.Stop();
            Line.Dispose();
        }
    }

    public class MSPLoaderTests
    {
        /// <summary>
        /// A download file: the header, then the text part with CRLF line ends.
        /// </summary>
        public static string WriteDownloadFile(string strText)
        {
            string strFile = Path.GetTempFileName();
            using (BinaryWriter bw = new BinaryWriter(File.Create(strFile)))
            {
                // The text part starts after 78 header bytes: 72 ASCII bytes, the int 3 as four
                // little-endian bytes, then a zero ushort.
                bw.Write(Encoding.ASCII.GetBytes("DOWNLOAD" + new string(' ', 64)));
                bw.Write(3);
                bw.Write((ushort)0);
                // Each \n becomes \r\n, so the parser must cope with a CR at the end of every
                // line.
                bw.Write(Encoding.ASCII.GetBytes(strText.Replace("\n", "\r\n")));
            }
            return strFile;
        }

        [Fact]
        public void GenerateSectionsSplitsTheDownloadFileIntoAddressedSections()
        {
            // The blank line inside the first section yields no bytes, so its two data lines join
            // into six bytes, and "q" ends the second section.
            string strFile = WriteDownloadFile("@4000\n31 40 00 0A\nB2 40\n\n@1000\nA5 01\nq\n");
            CSection[] aSections = new CMSP430().GenerateSections(strFile);
            File.Delete(strFile);

            Assert.Equal(2, aSections.Length);
            Assert.Equal(0x4000, aSections[0].m_nAddress);
            Assert.Equal(new byte[] { 0x31, 0x40, 0x00, 0x0A, 0xB2, 0x40 }, aSections[0].m_gData);
            Assert.Equal(0x1000, aSections[1].m_nAddress);
            Assert.Equal(new byte[] { 0xA5, 0x01 }, aSections[1].m_gData);
            // The file was deleted at the line above, and GenerateSections then returns null
            // instead of throwing.
            Assert.Null(new CMSP430().GenerateSections(strFile));
        }

        [Fact]
        public void ConnectAndCloseOpenAndShutTheLine()
        {
            using (SerialLine line = new SerialLine())
            {
                CMSP430 loader = new CMSP430();
                Assert.False(loader.IsSerialOpen);
                Assert.True(loader.Connect(line.Host));
                Assert.True(loader.IsSerialOpen);
                loader.Close();
                Assert.False(loader.IsSerialOpen);
                loader.Dispose();
            }
        }

        [Fact]
        public void EnableBootloaderUnlocksANewBootloaderWithoutThePatch()
        {
            using (BootloaderBench bench = new BootloaderBench(0x0161))
            {
                Assert.Equal("1.61", bench.Loader.EnableBootloader());
                Assert.Equal(0xFF, bench.Board.m_gMemory[0x220]);
                bench.Loader.ReadInfoMemoryAsByte();
                // -1 means no load PC command came, so the read ran without the patch.
                Assert.Equal(-1, bench.Board.m_nProgramCounter);
            }
        }

        [Fact]
        public void EnableBootloaderLoadsThePatchIntoAnOldBootloader()
        {
            using (BootloaderBench bench = new BootloaderBench(0x0110))
            {
                Assert.Equal("1.10", bench.Loader.EnableBootloader());
                Assert.Equal(new byte[] { 0x31, 0x40, 0x1a, 0x02 }, Slice(bench.Board.m_gMemory, 0x220, 4));
                Assert.Equal(0x41, bench.Board.m_gMemory[0x220 + 193]);
                // The counter is reset so that the next assert sees only a load PC sent by
                // ReadInfoMemoryAsByte, not one sent during EnableBootloader.
                bench.Board.m_nProgramCounter = -1;
                bench.Loader.ReadInfoMemoryAsByte();
                Assert.Equal(0x220, bench.Board.m_nProgramCounter);
            }
        }

        [Fact]
        public void EnableBootloaderTriesEachCodeOfTheCodesFile()
        {
            string strCodes = Path.GetDirectoryName(Application.ExecutablePath) + "/MSP430Codes.xml";
            // The shipped file is kept so that the finally below can restore it for the other
            // tests.
            string strShipped = File.ReadAllText(strCodes);
            using (BootloaderBench bench = new BootloaderBench(0x0161))
            {
                string strCode = "";
                for (int i = 0; i < 32; i++)
                {
                    // The access code at 0xFFE0 becomes the bytes 0 to 31, and strCode spells it
                    // "00,01,...,1f".
                    bench.Board.m_gMemory[0xFFE0 + i] = (byte)i;
                    strCode += (i == 0 ? "" : ",") + i.ToString("x2");
                }
                Assert.Equal("", bench.Loader.EnableBootloader());
                try
                {
                    // The code is added as one more Code element inside AccessCodes, and the next
                    // attempt unlocks with it.
                    File.WriteAllText(strCodes, strShipped.Replace("</AccessCodes>", "<Code>" + strCode + "</Code></AccessCodes>"));
                    Assert.Equal("1.61", bench.Loader.EnableBootloader());
                }
                finally
                {
                    File.WriteAllText(strCodes, strShipped);
                }
            }
        }

        [Fact]
        public void VersionAndChipTypeAreReadFromTheBootloader()
        {
            using (BootloaderBench bench = new BootloaderBench(0x0161))
            {
                bench.Loader.TxPassword();
                Assert.Equal("1.61", bench.Loader.GetBootloaderVersion());
                // The id 0xF149 stored at 0x0FF0 comes back as the four digits "F149".
                Assert.Equal("F149", bench.Loader.GetChipType());
            }
        }

        [Fact]
        public void EachEraseClearsItsOwnPartOfMemory()
        {
            using (BootloaderBench bench = new BootloaderBench(0x0161))
            {
                byte[] gMemory = bench.Board.m_gMemory;
                bench.Loader.EnableBootloader();
                gMemory[0x1000] = 1;
                gMemory[0x1080] = 2;
                gMemory[0x1100] = 3;
                bench.Loader.EraseInfoMemory();
                // Information memory here is the two 128-byte segments at 0x1000 and 0x1080, so
                // 0x1100 keeps its 3.
                Assert.Equal(new byte[] { 0xFF, 0xFF, 3 }, new byte[] { gMemory[0x1000], gMemory[0x1080], gMemory[0x1100] });

                gMemory[0x1000] = 1;
                gMemory[0xFFFE] = 4;
                bench.Loader.EraseMainMemory();
                // The main erase clears 0x1100 up to 0xFFFE but keeps information memory at
                // 0x1000.
                Assert.Equal(new byte[] { 1, 0xFF, 0xFF }, new byte[] { gMemory[0x1000], gMemory[0x1100], gMemory[0xFFFE] });

                gMemory[0x220] = 5;
                bench.Loader.MassErase();
                Assert.Equal(new byte[] { 0xFF, 0xFF }, new byte[] { gMemory[0x1000], gMemory[0x220] });
            }
        }

        [Fact]
        public void ProgramFlashWritesEverySectionOfTheDownloadFile()
        {
            // 450 bytes at 0x4000 go in three chunks.
            byte[] gFirmware = new byte[450];
            StringBuilder sText = new StringBuilder("@4000");
            for (int i = 0; i < gFirmware.Length; i++)
            {
                // The byte cast wraps, so i = 36 gives 252 and i = 37 gives 259 - 256 = 3.
                gFirmware[i] = (byte)(i * 7);
                // A new line starts every 16 bytes, so the 450 bytes fill 29 data lines.
                sText.Append((i % 16 == 0 ? "\n" : " ") + gFirmware[i].ToString("X2"));
            }
            // A section of odd length at an odd address is word-aligned with 0xFF around it.
            sText.Append("\n@1000\nA5 00 01 02\n@4201\nC1 C2 C3\nq\n");
            string strFile = WriteDownloadFile(sText.ToString());
            using (BootloaderBench bench = new BootloaderBench(0x0161))
            {
                bench.Loader.EnableBootloader();
                CSection[] aSections = bench.Loader.GenerateSections(strFile);
                for (int i = 0; i < aSections.Length; i++)
                {
                    bench.Loader.ProgramFlash(aSections[i]);
                }
                Assert.Equal(gFirmware, Slice(bench.Board.m_gMemory, 0x4000, 450));
                // 450 is even, so the byte just past the firmware still reads 0xFF.
                Assert.Equal(0xFF, bench.Board.m_gMemory[0x4000 + 450]);
                Assert.Equal(new byte[] { 0xA5, 0, 1, 2 }, Slice(bench.Board.m_gMemory, 0x1000, 4));
                // 0x4201 aligns down to 0x4200, which reads 0xFF ahead of the three bytes, and
                // 0x4204 also stays 0xFF.
                Assert.Equal(new byte[] { 0xFF, 0xC1, 0xC2, 0xC3, 0xFF }, Slice(bench.Board.m_gMemory, 0x4200, 5));
            }
            File.Delete(strFile);
        }

        [Fact]
        public void VerifyBlkReportsAMismatchOrAByteNotErased()
        {
            using (BootloaderBench bench = new BootloaderBench(0x0161))
            {
                bench.Loader.EnableBootloader();
                Array.Copy(new byte[] { 1, 2, 3, 4 }, 0, bench.Board.m_gMemory, 0x4000, 4);
                byte[] gRead = null;
                // A match gives 0, one differing last byte gives 98, and with 4 and no data, the
                // 0x01 found at 0x4000 gives 97.
                Assert.Equal(0, bench.Loader.verifyBlk(0x4000, 4, 2, new byte[] { 1, 2, 3, 4 }, ref gRead));
                Assert.Equal(98, bench.Loader.verifyBlk(0x4000, 4, 2, new byte[] { 1, 2, 3, 5 }, ref gRead));
                Assert.Equal(97, bench.Loader.verifyBlk(0x4000, 4, 4, null, ref gRead));
                // 0x5000 is still all 0xFF, so the same check passes with 0.
                Assert.Equal(0, bench.Loader.verifyBlk(0x5000, 4, 4, null, ref gRead));
            }
        }

        [Fact]
        public void ConfigurationBlockIsReadAndRewrittenInTheMarkedHalf()
        {
            using (BootloaderBench bench = new BootloaderBench(0x0161))
            {
                byte[] gMemory = bench.Board.m_gMemory;
                bench.Loader.EnableBootloader();
                // With information memory all 0xFF there is no 0xA5 marker, and the version reads
                // "V0.0".
                Assert.Equal("V0.0", bench.Loader.GetEmbeddedVersion());

                // 0x42 in the first half is not a marker, and it must survive the rewrite.
                gMemory[0x1000] = 0x42;
                gMemory[0x1080] = 0xA5;
                gMemory[0x1081] = 0x11;
                gMemory[0x1095] = 2;
                gMemory[0x1096] = 3;
                // The marker at 0x1080 puts the block at 0x1081, so block bytes 0x14 and 0x15 are
                // 0x1095 and 0x1096, which read "V2.3".
                Assert.Equal("V2.3", bench.Loader.GetEmbeddedVersion());
                // The raw read returns all 256 bytes from 0x1000, so both halves are included.
                Assert.Equal(Slice(gMemory, 0x1000, 256), bench.Loader.ReadInfoMemoryAsByte());

                DataStore ds = bench.Loader.ReadInfoMemory();
                // m_gSettings[0] comes from 0x1081, the first byte after the marker.
                Assert.Equal(new byte[] { 0x11, 2, 3 }, new byte[] { ds.m_gSettings[0], ds.m_nMajor, ds.m_nMinor });
                ds.m_nMajor = 4;
                ds.m_nMinor = 5;
                bench.Loader.SaveInfoMemory(ds);
                Assert.Equal("V4.5", bench.Loader.GetEmbeddedVersion());
                // Only the marked half is rewritten: 0x1000, the marker and the first setting keep
                // their values while the version changes.
                Assert.Equal(new byte[] { 0x42, 0xA5, 0x11 }, new byte[] { gMemory[0x1000], gMemory[0x1080], gMemory[0x1081] });
            }
        }

        [Fact]
        public void ResetBoardRunsOnTheOpenLine()
        {
            using (BootloaderBench bench = new BootloaderBench(0x0161))
            {
                bench.Loader.ResetBoard();
                // ResetBoard leaves the port open, so Dispose still closes it.
                Assert.True(bench.Loader.IsSerialOpen);
            }
        }

        private static byte[] Slice(byte[] gData, int nStart, int nLength)
        {
            // Copies nLength bytes from nStart so that a memory range can be compared with
            // Assert.Equal.
            byte[] gSlice = new byte[nLength];
            Array.Copy(gData, nStart, gSlice, 0, nLength);
            return gSlice;
        }
    }
}
