/*
 * A separate IOException subtype, so callers can catch it apart from other I/O errors; it carries
 * a message and optionally an inner cause.
 */
namespace SOLVEREN
{
	internal class StreamException : System.IO.IOException
	{
		public StreamException(string message) : base(message) { }
		public StreamException(string message, System.Exception innerException) : base(message, innerException) { }
	}
}
