using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Xml;

namespace Solvavio.VideoFinder
{
    /// <summary>
    /// A video the user exported (and perhaps uploaded). The publish page fills in Title,
    /// Description and URL after adding it, then calls MRUVideoFinder.Flush.
    /// </summary>
    public class MRUVideo : IFoundVideo
    {
        private string m_title = "";
        private string m_description = "";
        private string m_url = "";

        public MRUVideo(string path, Image thumbnail)
        {
            Path = path;
            Thumbnail = thumbnail;
            m_title = System.IO.Path.GetFileNameWithoutExtension(path);
        }

        public Image Thumbnail { get; private set; }
        public string Path { get; private set; }

        public string Title
        {
            get { return m_title; }
            set { m_title = value ?? ""; }
        }

        public string Description
        {
            get { return m_description; }
            set { m_description = value ?? ""; }
        }

        public string URL
        {
            get { return m_url; }
            set { m_url = value ?? ""; }
        }
    }

    /// <summary>
    /// The recent-videos list, newest first, kept in one XML file:
    /// &lt;RecentVideos&gt;&lt;Video path title description url&gt;&lt;Thumbnail&gt;base64 PNG&lt;/Thumbnail&gt;&lt;/Video&gt;...
    /// The file is read on first use; a missing or unreadable file is an empty list.
    /// </summary>
    public class MRUVideoFinder
    {
        private readonly string m_file;
        private List<MRUVideo> m_videos = null;

        public MRUVideoFinder(string file)
        {
            m_file = file;
        }

        /// <summary>
        /// RecentVideos.xml in Solvavio under the user's local application data.
        /// </summary>
        public static string DefaultFile
        {
            get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Solvavio", "RecentVideos.xml"); }
        }

        /// <summary>
        /// Puts the file at the top of the list (once: an earlier entry for the same file is
        /// replaced) and saves the list, so an export that is never uploaded is still kept.
        /// </summary>
        public MRUVideo AddVideo(string file, Image thumbnail)
        {
            lock (this)
            {
                Load();
                m_videos.RemoveAll(v => string.Equals(v.Path, file, StringComparison.OrdinalIgnoreCase));
                MRUVideo video = new MRUVideo(file, thumbnail);
                m_videos.Insert(0, video);
                Flush();
                return video;
            }
        }

        /// <summary>
        /// Saves the list with any changes made to its videos.
        /// </summary>
        public void Flush()
        {
            lock (this)
            {
                Load();
                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement("RecentVideos");
                doc.AppendChild(root);
                foreach (MRUVideo v in m_videos)
                {
                    XmlElement e = doc.CreateElement("Video");
                    e.SetAttribute("path", v.Path);
                    e.SetAttribute("title", v.Title);
                    e.SetAttribute("description", v.Description);
                    e.SetAttribute("url", v.URL);
                    if (v.Thumbnail != null)
                    {
                        using (MemoryStream ms = new MemoryStream())
                        using (Bitmap b = new Bitmap(v.Thumbnail))
                        {
                            b.Save(ms, ImageFormat.Png);
                            XmlElement t = doc.CreateElement("Thumbnail");
                            t.InnerText = Convert.ToBase64String(ms.ToArray());
                            e.AppendChild(t);
                        }
                    }
                    root.AppendChild(e);
                }
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(m_file)));
                doc.Save(m_file);
            }
        }

        /// <summary>
        /// Up to max of the recent videos, newest first (max &lt; 0: all). The list lives in the
        /// user's own profile, so user does not filter it.
        /// </summary>
        public List<IFoundVideo> GetVideosForUser(string user, int max)
        {
            lock (this)
            {
                Load();
                List<IFoundVideo> list = new List<IFoundVideo>(m_videos);
                if (max >= 0 && list.Count > max)
                    list.RemoveRange(max, list.Count - max);
                return list;
            }
        }

        private void Load()
        {
            if (m_videos != null)
                return;
            m_videos = new List<MRUVideo>();
            try
            {
                if (!File.Exists(m_file))
                    return;
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(m_file);
                foreach (XmlElement e in doc.DocumentElement.GetElementsByTagName("Video"))
                {
                    Image thumb = null;
                    XmlElement t = e["Thumbnail"];
                    if (t != null && t.InnerText.Length > 0)
                    {
                        using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(t.InnerText)))
                        using (Image img = Image.FromStream(ms))
                            thumb = new Bitmap(img);
                    }
                    MRUVideo v = new MRUVideo(e.GetAttribute("path"), thumb);
                    v.Title = e.GetAttribute("title");
                    v.Description = e.GetAttribute("description");
                    v.URL = e.GetAttribute("url");
                    m_videos.Add(v);
                }
            }
            catch (Exception)
            {
                // A damaged list is not worth stopping the program for; it starts again empty.
            }
        }
    }
}
