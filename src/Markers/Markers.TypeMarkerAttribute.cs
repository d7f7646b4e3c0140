/*
 * Declares an empty marker attribute, allowed once on a class or struct and not inherited.
 */
using System;

namespace Markers
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
	internal sealed class TypeMarkerAttribute : Attribute
	{
	}
}
