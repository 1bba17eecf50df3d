/*
 * Parameter-only marker attribute; the C# compiler fills such parameters with the caller's line
 * number.
 */
namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
	public class CallerLineNumberAttribute : Attribute
	{
		public CallerLineNumberAttribute()
		{
		}
	}
}
