/*
 * Starts a socat process that joins two raw, echo-free pseudo-terminals and exposes them as
 * symlinks named host and device in a new random temporary folder. Dispose ends the process and
 * removes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// A pseudo-terminal pair made by socat: the code under test opens Host, a stand-in opens Device.
    /// </summary>
    public class SerialLine : IDisposable
    {
        public string Host;
        public string Device;
        private Process m_gSocat;
        private string m_sFolder;

        public SerialLine()
        {
            m_sFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(m_sFolder);
            Host = Path.Combine(m_sFolder, "host");
            Device = Path.Combine(m_sFolder, "device");
            m_gSocat = Process.Start("socat", "pty,raw,echo=0,link=" + Host + " pty,raw,echo=0,link=" + Device);
            // Polls at most 50 times, 100 ms apart, so it waits about 5 seconds for both links. If
            // they never appear, the constructor still returns normally.
            for (int i = 0; i < 50 && !(File.Exists(Host) && File.Exists(Device)); i++)
            {
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            m_gSocat.Kill();
            m_gSocat.WaitForExit();
            Directory.Delete(m_sFolder, true);
        }
    }
}
