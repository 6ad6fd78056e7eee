/*
 * One lock shared by every TMU71 exchange, so that the polling thread's read and a caller's write
 * never use the serial line at the same time. CreateLock and ReleaseLock must be called in pairs
 * on the same thread.
 */
using System.Threading;

namespace TaldaFen
{
    public class ThreadLockHelper
    {
        private static ThreadLockHelper m_gInstance = new ThreadLockHelper();
        private object m_oLock = new object();

        private ThreadLockHelper()
        {
        }

        public static ThreadLockHelper GetInstance()
        {
            return m_gInstance;
        }

        /// <summary>
        /// Waits until no other thread holds the lock, then takes it.
        /// </summary>
        public void CreateLock()
        {
            Monitor.Enter(m_oLock);
        }

        public void ReleaseLock()
        {
            Monitor.Exit(m_oLock);
        }
    }
}
