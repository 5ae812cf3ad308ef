using System;
using System.Collections.Generic;
using System.Drawing;

namespace Solvavio.VideoFinder.Providers
{
    /// <summary>
    /// Featured videos from the video site (reached through the VideoSite assembly). Site videos
    /// are not on this computer, so their Path is "" and their URL the site's address; the site
    /// keeps no thumbnails.
    /// </summary>
    public class VideoSiteFinder : IVideoFinder
    {
        private class SiteFoundVideo : IFoundVideo
        {
            public Image Thumbnail { get { return null; } }
            public string Title { get; set; }
            public string Description { get; set; }
            public string Path { get { return ""; } }
            public string URL { get; set; }
        }

        public List<IFoundVideo> GetTubeWizFeaturedVideos(int count)
        {
            List<IFoundVideo> found = new List<IFoundVideo>();
            try
            {
                foreach (VideoSite.SiteVideo v in new VideoSite.Site().GetFeaturedVideos(count))
                {
                    found.Add(new SiteFoundVideo { Title = v.Title, Description = v.Description, URL = v.Address });
                }
            }
            catch (Exception)
            {
                // An unreachable site just shows no featured videos.
            }
            return found;
        }
    }
}
