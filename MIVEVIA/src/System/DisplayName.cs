/*
 * Attaches a readable name to a field. The name is given in the constructor and can be read or
 * replaced through Name, and the attribute is not inherited.
 */
using System;

namespace System
{
	/// <summary>
	/// Attribute that lets you write a 'pretty' name for a field in a class.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field, Inherited = false)]
	public class DisplayName : Attribute
	{
		// Holders of values for the interface class field attributes
		private string _name;

		/// <summary>
		/// Constructs the attribute.
		/// </summary>
		/// <param name="name">The pretty name</param>
		public DisplayName(string name)
		{
			Name = name;
		}

		/// <summary>
		/// Get/Set the pretty name.
		/// </summary>
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}
	}
}
