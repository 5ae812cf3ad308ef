/*
 * Maps a Resolution and VideoStandard to a frame size in pixels, and maps a frame size back to a
 * Resolution. The reverse mapping ignores the standard and works from width bands. Height is
 * checked only for frames wider than 540, where one width can belong to two resolutions.
 */
using System.Drawing;

namespace MIVEVIA.Core
{
    public class EnumValueHelpers
    {
        public static Size GetFrameSizeForResolutionAndStandard(Resolution res, VideoStandard standard)
        {
            // Any standard other than NTSC takes the PAL table.
            if( standard == VideoStandard.NTSC )
            {
                switch( res )
                {
                case Resolution.D1:
                    return new Size(720, 480);
                case Resolution.CIF4:
                    return new Size(704, 480);
                case Resolution.CIF2:
                    return new Size(720, 240);
                case Resolution.CIFD:
                    return new Size(540, 320);
                case Resolution.CIF:
                    return new Size(320, 240);
                case Resolution.CIFQ:
                    return new Size(160, 120);
                case Resolution.CIFQQ:
                    return new Size(80, 60);
                // An unlisted resolution gets the CIF size for the standard.
                default:
                    return new Size(320, 240);
                }
            }
            else // PAL
            {
                switch( res )
                {
                case Resolution.D1:
                    return new Size(720, 576);
                case Resolution.CIF4:
                    return new Size(704, 576);
                case Resolution.CIF2:
                    return new Size(704, 288);
                case Resolution.CIFD:
                    return new Size(528, 384);
                case Resolution.CIF:
                    return new Size(352, 288);
                case Resolution.CIFQ:
                    return new Size(176, 144);
                case Resolution.CIFQQ:
                    return new Size(88, 72);
                default:
                    return new Size(352, 288);
                }
            }
        }

        public static Resolution GetResolutionFromFrameSize(Size sz)
        {
            // Each band's lower bound is the next smaller table width. For example, NTSC CIF at
            // 320 wide and PAL CIF at 352 wide both land in the band above 176, which gives CIF.
            if( sz.Width > 704 )
            {
                // Both D1 heights, 480 and 576, exceed 320, while NTSC CIF2 at 720x240 does not.
                if( sz.Height > 320 )
                    return Resolution.D1;
                else
                    return Resolution.CIF2;
            }
            else if( sz.Width > 540 )
            {
                // NTSC CIF4 at 704x480 exceeds 288, while PAL CIF2 at 704x288 does not, so it
                // falls to CIF2.
                if( sz.Height > 288 )
                    return Resolution.CIF4;
                else
                    return Resolution.CIF2;
            }
            else if( sz.Width > 352 )
            {
                return Resolution.CIFD;
            }
            else if( sz.Width > 176 )
            {
                return Resolution.CIF;
            }
            else if( sz.Width > 88 )
            {
                return Resolution.CIFQ;
            }
            else
            {
                return Resolution.CIFQQ;
            }
        }
    }
}
