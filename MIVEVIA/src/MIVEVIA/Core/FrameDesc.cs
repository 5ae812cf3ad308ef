/*
 * Identifies a frame by its log entry and its index within that entry. Frames are ordered by
 * LogEntryID, then by FrameIndex.
 */
namespace MIVEVIA.Core
{
	public class FrameDesc
	{
		public long LogEntryID = 0;
		public long FrameIndex = 0;

		/// <summary>
		/// The cast throws if other is not a FrameDesc.
		/// </summary>
		public int CompareTo(object other)
		{
			if ( LogEntryID < ( ( Core.FrameDesc ) other ).LogEntryID )
				return -1;
			else if ( LogEntryID > ( ( Core.FrameDesc ) other ).LogEntryID )
				return 1;
			else
			{
				if ( FrameIndex < ( ( Core.FrameDesc ) other ).FrameIndex )
					return -1;
				else if ( FrameIndex > ( ( Core.FrameDesc ) other ).FrameIndex )
					return 1;
				else
				{
					return 0;
				}
			}
		}

		public FrameDesc Clone()
		{
			return ( FrameDesc ) this.MemberwiseClone();
		}
	}
}
