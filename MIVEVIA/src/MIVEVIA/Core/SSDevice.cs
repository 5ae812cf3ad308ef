using System;
using System.Collections.Generic;
using MIVEVIA.Data;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Contexts;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Activation;
using System.IO;

namespace MIVEVIA.Core
{
	/// <summary>
	/// The SSDevice class extends SSEntity and contains one or more SSStream instances to make
	/// it capable of providing data. Devices can be physical, like a local computer (LocalDevice),
	/// a sound card, a Bluetooth sensor, or virtual, like a local file. Devices have Stream
	/// objects - each of which represents a separate data type, like location position, QoS
	/// data, accelerometer information, video data or audio data. Note that this is a MAJOR
	/// change in architecture compared to SS2, where a Device and a Stream were basically the
	/// same thing. In MIVEVIA, devices do NOT contain data themselves - they are just within a playback
	/// context where it makes sense to send data.
	/// </summary>
	[Synchronization]
	public abstract class SSDevice : SSEntity, IRemotableObject
	{
		/// <summary>
		/// Starts empty rather than null, so the lookups, the count and RestoreDefaultState work
		/// before a derived device assigns its streams.
		/// </summary>
		protected SSStream[] Streams = new SSStream[0];

		public SSDevice(SSContext context)
			: base(context)
		{
		}

		/// <summary>
		/// Returns the first stream whose GUID matches by GUIDHelper.GUIDsEqual, or null when none
		/// does.
		/// </summary>
		public virtual SSStream GetStreamByGUID(string GUID)
		{
			for (int i = 0; i < Streams.Length; i++)
				if (GUIDHelper.GUIDsEqual(GUID, Streams[i].GUID))
					return Streams[i];

			return null;
		}

		/// <summary>
		/// Returns only the first stream of the requested type, so a second stream of the same type
		/// can't be reached here.
		/// </summary>
		public virtual SSStream GetStreamByType(long nType)
		{
			for (int i = 0; i < Streams.Length; i++)
				if (Streams[i].GetDataType() == nType)
					return Streams[i];

			return null;
		}

		/// <summary>
		/// Has no range check: an index outside 0 to GetStreamCount() - 1 throws
		/// IndexOutOfRangeException.
		/// </summary>
		public virtual SSStream GetStreamByIndex(int n)
		{
			return Streams[n];
		}

		public override void RestoreDefaultState()
		{
			foreach (SSStream s in Streams)
				s.RestoreDefaultState();
		}

		public virtual int GetStreamCount()
		{
			return Streams.Length;
		}

		/// <summary>
		/// Does nothing unless a derived device overrides it.
		/// </summary>
		public virtual void RegisterDataTypeRequirement(DataType nType, Boolean required)
		{
		}

		/// <summary>
		/// Reads false by default and ignores writes, so a device stays unreachable remotely unless
		/// it overrides this property.
		/// </summary>
		public virtual Boolean AllowRemoteAccess
		{
			get { return false; }
			set { }
		}

		public virtual Type RemoteAccessWrapper
		{
			get { return null; }
		}

		public virtual Boolean AllowRemoteConfiguration
		{
			get { return false; }
		}

		/// <summary>
		/// Derived devices append property names to the caller's list; the default leaves the list
		/// unchanged.
		/// </summary>
		public virtual void PopulateRemotelyConfigurableProperties(List<String> property_list)
		{
		}

		public virtual void PopulateAdditionalRemotelyViewableProperties(List<String> property_list)
		{
		}
	}
}
