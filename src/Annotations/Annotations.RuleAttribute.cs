/*
 * Declares an attribute that carries three flags and a text feature. It can be placed on
 * assemblies, types, members, parameters and delegates, may appear several times on one target,
 * and is not inherited by derived types.
 */
using System;
using System.Runtime.InteropServices;

namespace Annotations
{
	/// <summary>
	/// ComVisible exposes this attribute type to COM clients.
	/// </summary>
	[ComVisible(true)]
	[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Parameter | AttributeTargets.Delegate, AllowMultiple = true, Inherited = false)]
	internal sealed class RuleAttribute : Attribute
	{

		private bool applyToMembers;

		private bool exclude;

		private bool strip;

		private string feature;

		public bool ApplyToMembers
		{
			get
			{
				return applyToMembers;
			}
			set
			{
				applyToMembers = value;
			}
		}

		public bool Exclude
		{
			get
			{
				return exclude;
			}
			set
			{
				exclude = value;
			}
		}

		public string Feature
		{
			get
			{
				return feature;
			}
			set
			{
				feature = value;
			}
		}

		public bool StripAfterObfuscation
		{
			get
			{
				return strip;
			}
			set
			{
				strip = value;
			}
		}

		/// <summary>
		/// Every new instance starts with all three flags true and an empty feature rather than
		/// null, so a bare use turns every flag on until named arguments override them.
		/// </summary>
		public RuleAttribute()
		{
			applyToMembers = true;
			exclude = true;
			strip = true;
			feature = "";
		}
	}
}
