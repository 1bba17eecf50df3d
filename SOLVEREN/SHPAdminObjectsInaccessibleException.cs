/*
 * An exception carrying only a message, with no inner exception or extra fields.
 */
using System;

namespace SOLVEREN
{
    class SHPAdminObjectsInaccessibleException : Exception
    {
        public SHPAdminObjectsInaccessibleException(string message) : base(message) { }
    }
}
