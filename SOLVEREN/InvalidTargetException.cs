/*
 * An exception for a target name, optionally wrapping a cause. The name is kept for TargetName and
 * quoted in the message, for example Invalid target: "x".
 */
using System;

namespace SOLVEREN
{
    internal class InvalidTargetException : Exception
    {
        string targetName;

        public InvalidTargetException(string target) : base("Invalid target: \"" + target + "\"")
        {
            this.targetName = target;
        }

        public InvalidTargetException(string target, Exception innerException) : base("Invalid target: \"" + target + "\"", innerException)
        {
            this.targetName = target;
        }

        public string TargetName { get { return targetName; } }
    }
}
