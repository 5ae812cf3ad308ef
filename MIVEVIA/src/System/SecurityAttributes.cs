/*
 * Declares attributes that attach a GUID string to a method, property or field. They are not
 * inherited by overrides.
 */
using System;

namespace System
{
	[ AttributeUsage ( AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field, Inherited = false ) ]
    public class SecurityGUIDAttr : System.Attribute
    {
		public string SecurityGUID;

		public SecurityGUIDAttr ( string guid )
		{
			SecurityGUID = guid;
		}
    }

	/// <summary>
	/// Has the same shape as SecurityGUIDAttr but is a separate type, so the two can be told apart.
	/// </summary>
	[ AttributeUsage ( AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field, Inherited = false ) ]
	public class SecurityDefaultMapGUIDAttr : System.Attribute
	{
		public string SecurityGUID;

		public SecurityDefaultMapGUIDAttr ( string guid )
		{
			SecurityGUID = guid;
		}
	}
}
