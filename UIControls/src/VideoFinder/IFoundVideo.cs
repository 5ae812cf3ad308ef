using System.Collections.Generic;
using System.Drawing;

namespace Solvavio.VideoFinder
{
    /// <summary>
    /// A video shown in UploadedVideoList. Path is the local file ("" when there is none) and URL
    /// its address on the video site ("" when not uploaded); neither is null.
    /// </summary>
    public interface IFoundVideo
    {
        Image Thumbnail { get; }
        string Title { get; }
        string Description { get; }
        string Path { get; }
        string URL { get; }
    }

    /// <summary>
    /// A source of videos from the video site.
    /// </summary>
    public interface IVideoFinder
    {
        /// <summary>
        /// Up to count of the site's featured videos. Runs on a worker thread, so it must not
        /// throw: a site that cannot be reached gives an empty list.
        /// </summary>
        List<IFoundVideo> GetTubeWizFeaturedVideos(int count);
    }
}
