/*
 * Four marker attributes with no data tag members for publishing to an API definition: properties
 * or fields in general, those published for reading, those published for writing, and methods.
 * None is inherited, and their effect depends on code that reads them by reflection.
 */
using System;

namespace System
{
	/// @brief Auto publish a property to the API definition - for classes only
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = false)]
	public class APIPublishPropertyAttr : Attribute
	{
		public APIPublishPropertyAttr()
		{

		}
	}

	/// @brief Autopublish a get enabled property to the API definition - for classes only
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = false)]
	public class APIPublishGetPropertyAttr : Attribute
	{
		public APIPublishGetPropertyAttr()
		{

		}
	}

	/// @brief Autopublish a set enabled property to the API definition - for classes only
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = false)]
	public class APIPublishSetPropertyAttr : Attribute
	{
		public APIPublishSetPropertyAttr()
		{

		}
	}

	/// @brief Autopublish a method to the API definition - for classes only
	[AttributeUsage(AttributeTargets.Method, Inherited = false)]
	public class APIPublishMethodAttr : Attribute
	{
		public APIPublishMethodAttr()
		{

		}
	}
}
