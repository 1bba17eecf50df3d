/*
 * Parameter-only marker attribute; the C# compiler fills such parameters with the caller's source
 * file path.
 */
namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
	public class CallerFilePathAttribute : Attribute
	{
		public CallerFilePathAttribute()
		{
		}
	}
}
