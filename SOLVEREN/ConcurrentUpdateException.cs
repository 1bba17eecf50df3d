/*
 * An exception type whose two constructors pass a message, and optionally a wrapped cause,
 * straight to Exception.
 */
using System;

namespace SOLVEREN
{
    class ConcurrentUpdateException : Exception
    {
        public ConcurrentUpdateException(string message) : base(message) { }
        public ConcurrentUpdateException(string message, Exception innerException) : base(message, innerException) { }
    }
}
