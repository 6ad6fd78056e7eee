using System;
using System.IO;
using System.Text;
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
                bw.Write(Encoding.ASCII.GetBytes("DOWNLOAD" + new string(' ', 64)));
                bw.Write(3);
                bw.Write((ushort)0);
                bw.Write(Encoding.ASCII.GetBytes(strText.Replace("\n", "\r\n")));
            }
            return strFile;
        }

        [Fact]
        public void GenerateSectionsSplitsTheDownloadFileIntoAddressedSections()
        {
            string strFile = WriteDownloadFile("@4000\n31 40 00 0A\nB2 40\n\n@1000\nA5 01\nq\n");
            CSection[] aSections = new CMSP430().GenerateSections(strFile);
            File.Delete(strFile);

            Assert.Equal(2, aSections.Length);
            Assert.Equal(0x4000, aSections[0].m_nAddress);
            Assert.Equal(new byte[] { 0x31, 0x40, 0x00, 0x0A, 0xB2, 0x40 }, aSections[0].m_gData);
            Assert.Equal(0x1000, aSections[1].m_nAddress);
            Assert.Equal(new byte[] { 0xA5, 0x01 }, aSections[1].m_gData);
            Assert.Null(new CMSP430().GenerateSections(strFile));
        }
    }
}
