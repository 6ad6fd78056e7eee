/*
 * One section of a download file's text part: the address line "@hhhh" and the data lines after
 * it, each holding hex bytes separated by spaces. A line "q" ends the file and holds no data.
 */
using System;
using System.Collections;

namespace MSPLoader
{
    public class CSection
    {
        /// <summary>
        /// Start address of the section, from the hex digits after the "@".
        /// </summary>
        public int m_nAddress;
        /// <summary>
        /// The section's bytes in the order of its data lines.
        /// </summary>
        public byte[] m_gData;

        /// <summary>
        /// record[0] is the address line and every other entry a data line, so "@4000" followed
        /// by "31 40" and "q" gives address 0x4000 and the bytes {0x31, 0x40}.
        /// </summary>
        public CSection(ArrayList record)
        {
            m_nAddress = System.Convert.ToInt32(((string)record[0]).Substring(1).Trim(), 16);
            ArrayList aBytes = new ArrayList();
            for (int i = 1; i < record.Count; i++)
            {
                string strLine = ((string)record[i]).Trim();
                if (strLine.StartsWith("q"))
                {
                    break;
                }
                string[] aValues = strLine.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                for (int j = 0; j < aValues.Length; j++)
                {
                    aBytes.Add(System.Convert.ToByte(aValues[j], 16));
                }
            }
            m_gData = (byte[])aBytes.ToArray(typeof(byte));
        }
    }
}
