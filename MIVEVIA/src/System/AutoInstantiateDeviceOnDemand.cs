/*
 * A marker attribute with no data, allowed only on classes and not passed to subclasses. Its
 * effect comes from whatever code looks for it by reflection.
 */
using System;

namespace System
{
	/// <summary>
	/// When this attribute is applied to a class definition, the DataDictionary will instantiate the device as soon as
	/// one of its fields are accessed. This ensures that the device will be up and running, sending out data. Use sparringly
	/// as it'll obviously do devices at a time that can not take account of other resource use etc.
	/// </summary>
	[AttributeUsageAttribute( AttributeTargets.Class, Inherited = false )]
	public class AutoInstantiateDeviceOnDemand : Attribute
	{

		public AutoInstantiateDeviceOnDemand()
		{
		}
	}
}
