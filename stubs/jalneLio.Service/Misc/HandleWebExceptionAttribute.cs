// Stand-in for the maker's jalneLio.Service.Misc library (not served by any registry): marks actions whose exceptions the custom handler answers.
using System;

namespace jalneLio.Service.Misc.Aspect
{
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class HandleWebExceptionAttribute : Attribute
	{
	}
}
