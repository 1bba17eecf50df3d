/*
 * Parameter-only marker attribute; the C# compiler fills such parameters with the caller's member
 * name.
 */
namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
	public class CallerMemberNameAttribute : Attribute
	{
		public CallerMemberNameAttribute()
		{
		}
	}
}
