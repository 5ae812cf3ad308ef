using System;

namespace MIVEVIA.Core
{
	/// <summary>
	/// Base of devices and streams. A ContextBoundObject, so the [Synchronization] on SSDevice applies.
	/// </summary>
	public abstract class SSEntity : ContextBoundObject
	{
		public SSEntity(SSContext context)
		{
		}

		public abstract void RestoreDefaultState();
	}

	public class SSContext
	{
	}

	public abstract class SSStream : SSEntity
	{
		public string GUID;

		public SSStream(SSContext context)
			: base(context)
		{
		}

		/// <summary>
		/// A long, as SSDevice.GetStreamByType compares it with a long.
		/// </summary>
		public abstract long GetDataType();
	}

	public interface IRemotableObject
	{
	}

	/// <summary>
	/// SerializeHelper finds this by the name "IOptimizedSerialize", so the name must stay as it is.
	/// </summary>
	public interface IOptimizedSerialize
	{
		byte[] OptimisedSerialize();
		bool OptimisedDeSerialize(byte[] ser);
	}

	public interface IProductFeatures
	{
		bool nVisage { get; }
		bool CommsHub { get; }
		int ProductIdentifier { get; }
		bool AllowCentralDataStore { get; }
	}

	public enum OSDObjectType
	{
		Text
	}

	/// <summary>
	/// Every member has a frame size in EnumValueHelpers that maps back to it.
	/// </summary>
	public enum Resolution
	{
		D1,
		CIF4,
		CIF2,
		CIFD,
		CIF,
		CIFQ,
		CIFQQ
	}

	public enum VideoStandard
	{
		PAL,
		NTSC
	}

	public class GUIDHelper
	{
		/// <summary>
		/// GUID hex digits may be in either case.
		/// </summary>
		public static bool GUIDsEqual(string a, string b)
		{
			return String.Equals(a, b, StringComparison.OrdinalIgnoreCase);
		}
	}
}

namespace MIVEVIA.Data
{
	public enum DataType : long
	{
	}
}
