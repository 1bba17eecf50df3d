/*
 * Derives from ApplicationException and always carries the same fixed message.
 */
using System;

namespace SOLVEREN
{
    internal class QueueCompleteException : ApplicationException
    {
        public QueueCompleteException() : base("Adding to completed queue.") { }
    }
}
