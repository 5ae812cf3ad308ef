/*
 * Lists the time-conversion directions used by the timeline and the kinds of playback operation.
 */
namespace LanleNo
{
    public enum TimeConversion : int
    {
        VirtualToReal = 0,
        RealToVirtual = 1,
        /// <summary>
        /// Alias for VirtualToReal, value 0.
        /// </summary>
        Actual = VirtualToReal,
    };
    public enum PlaybackOperationType
    {
        Play,
        Pause,
        Previous,
        Next,
        FF,
        RW,
        Start,
        End
    };
}
