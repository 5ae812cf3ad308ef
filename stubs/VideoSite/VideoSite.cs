// Stand-in for the video-sharing site (the real one is a web service outside this program).
// The "site" is a local folder: VIDEO_SITE_DIR if set, else <LocalApplicationData>/VideoSite.
// Each video on it is two files with one id as their name:
//   <id>.xml   metadata: <Video file="<id>.<ext>" title="..." description="..." added="..."/>
//   <id>.<ext> the video itself
// Its address is the file's file:// URI. The featured videos are the ones stored, newest first.
// VideoService.cs is the site's upload service (IVideoService) over the same folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace VideoSite
{
    /// <summary>
    /// One video on the site.
    /// </summary>
    public class SiteVideo
    {
        public string Id;
        public string Title;
        public string Description;
        /// <summary>Where the video can be watched: the file:// URI of the stored file.</summary>
        public string Address;
        public DateTime Added;
    }

    /// <summary>
    /// The site's folder and what is stored in it.
    /// </summary>
    public class Site
    {
        /// <summary>Bytes copied between two progress reports of Put.</summary>
        public const int ChunkSize = 64 * 1024;

        private readonly string m_folder;

        public Site() : this(DefaultFolder) { }

        public Site(string folder)
        {
            m_folder = Path.GetFullPath(folder);
        }

        public string Folder
        {
            get { return m_folder; }
        }

        /// <summary>
        /// VIDEO_SITE_DIR, or VideoSite under the user's local application data.
        /// </summary>
        public static string DefaultFolder
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("VIDEO_SITE_DIR");
                if (!string.IsNullOrEmpty(dir))
                    return dir;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VideoSite");
            }
        }

        /// <summary>
        /// Stores a copy of the file with its title and description, as an upload would, and
        /// returns it as the site now lists it. The file is copied in chunks of ChunkSize bytes,
        /// calling progress (if not null) with the percentage copied after each chunk, ending with
        /// 100. When progress or the copy throws, the partial copy is removed and the exception
        /// passes on.
        /// </summary>
        public SiteVideo Put(string videoFile, string title, string description, Action<int> progress)
        {
            Directory.CreateDirectory(m_folder);
            string id = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string stored = id + Path.GetExtension(videoFile);
            string target = Path.Combine(m_folder, stored);
            bool created = false;
            try
            {
                using (FileStream src = new FileStream(videoFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (FileStream dst = new FileStream(target, FileMode.CreateNew, FileAccess.Write))
                {
                    created = true;
                    long length = src.Length, copied = 0;
                    byte[] buffer = new byte[ChunkSize];
                    int n;
                    while ((n = src.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        dst.Write(buffer, 0, n);
                        copied += n;
                        if (progress != null)
                            progress(copied >= length ? 100 : (int)(copied * 100 / length));
                    }
                    if (length == 0 && progress != null)
                        progress(100);
                }
            }
            catch
            {
                if (created)
                    try { File.Delete(target); } catch (Exception) { }
                throw;
            }

            XmlDocument doc = new XmlDocument();
            XmlElement v = doc.CreateElement("Video");
            v.SetAttribute("file", stored);
            v.SetAttribute("title", title ?? "");
            v.SetAttribute("description", description ?? "");
            v.SetAttribute("added", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            doc.AppendChild(v);
            // Metadata last, so a listing never sees a video whose file is not there yet.
            doc.Save(Path.Combine(m_folder, id + ".xml"));
            return Read(Path.Combine(m_folder, id + ".xml"));
        }

        /// <summary>
        /// Up to max of the stored videos, newest first (max &lt; 0: all). An unreadable entry is
        /// skipped; a missing folder gives an empty list.
        /// </summary>
        public List<SiteVideo> GetFeaturedVideos(int max)
        {
            List<SiteVideo> list = new List<SiteVideo>();
            if (!Directory.Exists(m_folder))
                return list;
            foreach (string meta in Directory.GetFiles(m_folder, "*.xml"))
            {
                try { list.Add(Read(meta)); }
                catch (Exception) { }
            }
            list.Sort(delegate(SiteVideo a, SiteVideo b) { return b.Added.CompareTo(a.Added); });
            if (max >= 0 && list.Count > max)
                list.RemoveRange(max, list.Count - max);
            return list;
        }

        private SiteVideo Read(string meta)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(meta);
            XmlElement v = doc.DocumentElement;
            string id = Path.GetFileNameWithoutExtension(meta);
            SiteVideo video = new SiteVideo();
            video.Id = id;
            video.Title = v.GetAttribute("title");
            video.Description = v.GetAttribute("description");
            video.Address = new Uri(Path.Combine(m_folder, v.GetAttribute("file"))).AbsoluteUri;
            video.Added = DateTime.Parse(v.GetAttribute("added"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            return video;
        }
    }
}
