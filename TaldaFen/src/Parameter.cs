/*
 * One entry of TMU71's polling table: the parameter number that is read, the owner id that
 * UnregisterParameter drops entries by, and the address the number is read from.
 */
namespace TaldaFen
{
    public class Parameter
    {
        private int m_nNumber;
        private int m_nOwner;
        private string m_sAddress;

        public Parameter(int number, int owner, string address)
        {
            m_nNumber = number;
            m_nOwner = owner;
            m_sAddress = address;
        }

        public int Number
        {
            get
            {
                return m_nNumber;
            }
        }

        public int Owner
        {
            get
            {
                return m_nOwner;
            }
        }

        /// <summary>
        /// The unit address current when the entry was registered, or "999" for extended values.
        /// </summary>
        public string Address
        {
            get
            {
                return m_sAddress;
            }
        }
    }
}
