/*
 * An exception type that carries only a message; no constructor takes an inner exception.
 */
using System;

namespace SOLVEREN
{
    internal class CommException : Exception
    {
        public CommException(string message) : base(message) { }
    }
}
