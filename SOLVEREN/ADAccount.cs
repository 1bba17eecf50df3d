/*
 * Holds a login name and a SID; CompareTo orders accounts by login using culture-sensitive string
 * comparison.
 */
using System;

namespace SOLVEREN
{
    internal class ADAccount : IComparable
    {
        public string m_userName;
        public string m_sid;

        public int CompareTo(object obj)
        {
			return m_userName.CompareTo((obj as ADAccount).m_userName);
        }
    }
}
