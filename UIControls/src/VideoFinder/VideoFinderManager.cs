using Solvavio.VideoFinder.Providers;

namespace Solvavio.VideoFinder
{
    /// <summary>
    /// The finders the program uses: the user's recent videos and the video site.
    /// </summary>
    public static class VideoFinderManager
    {
        private static MRUVideoFinder sm_mru = new MRUVideoFinder(MRUVideoFinder.DefaultFile);
        private static IVideoFinder sm_selected = new VideoSiteFinder();

        /// <summary>
        /// The user's exported and uploaded videos (replaceable, e.g. to use another list file).
        /// </summary>
        public static MRUVideoFinder MRUVideoFinder
        {
            get { return sm_mru; }
            set { sm_mru = value; }
        }

        /// <summary>
        /// The video site the featured videos come from.
        /// </summary>
        public static IVideoFinder SelectedVideoFinder
        {
            get { return sm_selected; }
        }
    }
}
