/*
 * The configuration block kept in information memory just after the 0xA5 marker of its half.
 * CMSP430.ReadInfoMemory marshals it from those bytes and SaveInfoMemory writes RawSerialize's
 * bytes back in their place; the embedded firmware version sits at bytes 0x14 and 0x15, which
 * GetEmbeddedVersion reads at marker+0x15 and marker+0x16.
 */
using System;
using System.Runtime.InteropServices;

namespace MSPLoader
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DataStore
    {
        /// <summary>
        /// The bytes before the version, kept as read.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 0x14)]
        public byte[] m_gSettings;
        /// <summary>
        /// Embedded firmware version, major then minor: 2 and 3 read "V2.3".
        /// </summary>
        public byte m_nMajor;
        public byte m_nMinor;

        /// <summary>
        /// The struct's bytes in memory order, Marshal.SizeOf(ds) of them.
        /// </summary>
        public static byte[] RawSerialize(DataStore ds)
        {
            int nSize = Marshal.SizeOf(ds);
            byte[] abData = new byte[nSize];
            IntPtr pBuffer = Marshal.AllocHGlobal(nSize);
            try
            {
                // Zeroes the buffer first, so a DataStore with no m_gSettings array gives zeros there.
                Marshal.Copy(abData, 0, pBuffer, nSize);
                Marshal.StructureToPtr(ds, pBuffer, false);
                Marshal.Copy(pBuffer, abData, 0, nSize);
            }
            finally
            {
                Marshal.FreeHGlobal(pBuffer);
            }
            return abData;
        }
    }
}
