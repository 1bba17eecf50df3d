/*
 * An exception with no members, so it has only the default message; its type alone is the signal.
 */
using System;

namespace SOLVEREN
{
    internal class ScanStopRequestedException :Exception
    {
    }
}
