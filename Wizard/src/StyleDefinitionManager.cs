/*
 * Lists and loads text styles from two sources: built-in definitions listed in an embedded XML
 * resource, and custom styles saved under a per-machine application data folder, where a StyleList
 * file maps each friendly name to a file name. Lookups try the built-in list first and then the
 * custom list. Saving writes the style through StyleProperties.WriteXml and records it in the
 * custom list, and a saved document is read back by the StyleProperties constructor that takes an
 * XmlDocument. Most public methods swallow exceptions and report failure as null or false.
 */
namespace Wizard
{
    using System;
    using System.Collections.Generic;
    using System.Text;
using System.Xml;
using System.IO;
using System.Drawing;
using System.Xml.Serialization;
using System.Windows.Forms;

using UIControls;
using LanleNo;
using System.Reflection;
using Braderio.UIBase.ApplicationConfiguration;

    public class StyleDefinitionManager
    {
        /// <summary>
        /// Public and static, so it is shared by every instance and caller; no method of this class
        /// reads or assigns it.
        /// </summary>
        public static StyleProperties CurrentTemplate = null;

        /// <summary>
        /// Folder for custom styles, built in the constructor as CommonApplicationData, then the
        /// entry assembly's company, then its title, then CustomStyles.
        /// </summary>
        private string customPath = null;
        private XmlDocument internalDoc = null;

        /// <summary>
        /// The entry assembly must carry both an AssemblyCompany and an AssemblyTitle attribute,
        /// otherwise indexing the empty attribute array throws from this constructor. The folder
        /// path is only computed here; SaveCustomStyle creates the folder when needed.
        /// </summary>
        public StyleDefinitionManager()
        {
            internalDoc = ApplicationDefinition.Resources.LoadXMLDocument("Resources.Resources.StyleDefinitions.StyleList.xml");

            // get the location of the custom path
            Assembly assembly = Assembly.GetEntryAssembly();
            string sCompany = ((AssemblyCompanyAttribute)assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false)[0]).Company;
            string sName = ((AssemblyTitleAttribute)assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), false)[0]).Title;
            customPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), sCompany);
            customPath = Path.Combine(customPath, sName);
            customPath = Path.Combine(customPath, "CustomStyles");
        }

        public string[] GetFriendlyNames()
        {
            // Same as passing false: built-in and custom names together.
            return GetFriendlyNames(false);
        }

        /// <summary>
        /// Built-in names come first in document order, followed by the custom list's keys; a name
        /// present in both appears twice. An empty combined list returns null, as does any
        /// exception, never an empty array. With true, only the custom list file is read.
        /// </summary>
        public string[] GetFriendlyNames(bool onlyCustomStyles)
        {
            try
            {
                List<string> names = new List<string>();
                // this is going to be the default, but we need to add user custom
                // styles to it as well
                if (!onlyCustomStyles)
                {
                    if (internalDoc != null)
                    {
                        XmlElement root = internalDoc.DocumentElement;
                        XmlNodeList nodes = root.ChildNodes;

                        // Every child of the root must have a FriendlyName attribute; a child
                        // without one throws and makes the whole call return null, even when
                        // custom names exist.
                        foreach (XmlNode node in nodes)
                        {
                            names.Add(node.Attributes["FriendlyName"].Value);
                        }
                    }
                }
                
                // now grab the custom path (if one exists)
                string listFile = Path.Combine(customPath, "StyleList.xml");
                if (File.Exists(listFile))
                {
                    XmlSerializer xs = new XmlSerializer(typeof(StyleList));
                    XmlReader xr = XmlReader.Create(listFile);
                    // Runs StyleList.ReadXml, which throws if the custom list repeats a friendly
                    // name.
                    StyleList sl = (StyleList)xs.Deserialize(xr);
                    xr.Close();

                    foreach (string s in sl.Styles.Keys)
                    {
                        names.Add(s);
                    }
                }
                
                // hooray, this is the end of the road
                if (names.Count > 0)
                {
                    return names.ToArray();
                }
            }
            catch
            {
                // do nothing
            }
            return null;
        }

        /// <summary>
        /// Built-in styles win: the embedded list is searched first with a culture-sensitive
        /// comparison, and the custom list is consulted only when nothing there matches. If the
        /// custom list exists but lacks name, the dictionary indexer throws and null is returned;
        /// with no custom list, null is returned too.
        /// </summary>
        public XmlDocument GetXmlFromFriendlyName(string name)
        {
            try
            {
                if (internalDoc != null)
                {
                    XmlElement root = internalDoc.DocumentElement;
                    XmlNodeList nodes = root.ChildNodes;

                    foreach (XmlNode node in nodes)
                    {
                        if (node.Attributes["FriendlyName"].Value.CompareTo(name) == 0)
                        {
                            // this is the bad boy
                            return ApplicationDefinition.Resources.LoadXMLDocument("Resources.Resources.StyleDefinitions."+ node.Attributes["FileName"].Value);
                        }
                    }
                }

                // let's double check the custom path
                string listFile = Path.Combine(customPath, "StyleList.xml");
                if (File.Exists(listFile))
                {
                    XmlSerializer xs = new XmlSerializer(typeof(StyleList));
                    XmlTextReader xr = new XmlTextReader(listFile);
                    // With no resolver the reader does not fetch external resources such as a DTD
                    // referenced by the file.
                    xr.XmlResolver = null;
                    StyleList sl = (StyleList)xs.Deserialize(xr);
                    xr.Close();

                    // now open it up
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.XmlResolver = null;
                    // The stored value is a file name relative to customPath; SaveCustomStyle maps
                    // a name such as "Sunset" to "Sunset.xml".
                    xDoc.Load(Path.Combine(customPath, sl.Styles[name]));

                    return xDoc;
                }
            }
            catch
            {
                // do nothing
            }
            return null;
        }

        /// <summary>
        /// Checks the embedded list only, so a custom style is never reported as predefined. Unlike
        /// the other lookups there is no try block, so a node without FriendlyName throws to the
        /// caller.
        /// </summary>
        public bool IsPreDefinedStyle(string text)
        {
            if (internalDoc != null)
            {
                XmlElement root = internalDoc.DocumentElement;
                XmlNodeList nodes = root.ChildNodes;

                foreach (XmlNode node in nodes)
                {
                    if (node.Attributes["FriendlyName"].Value.CompareTo(text) == 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// An unknown name gives a null document, which makes the StyleProperties constructor
        /// throw; that is caught here and null is returned.
        /// </summary>
        public StyleProperties GetTextPropertiesFromFriendlyName(string friendlyName)
        {
            try
            {
                return new StyleProperties(GetXmlFromFriendlyName(friendlyName));
            }
            catch
            {
                // do nothing
            }
            return null;
        }

        /// <summary>
        /// Ensures the custom folder exists, loads or creates the custom list, sets the entry for
        /// friendlyName, writes the list back, then serializes the style to friendlyName plus
        /// ".xml". The list is written before the style file. Saving under an existing name
        /// replaces both the entry and the file. Any exception returns false.
        /// </summary>
        public bool SaveCustomStyle(string friendlyName, StyleProperties style)
        {
            try
            {
                // First we need to see if there is already a list of styles
                XmlSerializer xs = null;
                XmlWriter writer = null;
                XmlWriterSettings xws = new XmlWriterSettings();
                xws.Indent = true;
                // Newline characters are written as character references where a reader would
                // otherwise normalize them, so they read back unchanged.
                xws.NewLineHandling = NewLineHandling.Entitize;
                xws.NewLineOnAttributes = false;
                xws.CloseOutput = true;
                xws.Encoding = Encoding.ASCII;

                if (!Directory.Exists(customPath))
                {
                    Directory.CreateDirectory(customPath);
                }

                string listFile = Path.Combine(customPath, "StyleList.xml");
                StyleList l = null;
                // A missing list file starts an empty list; an existing one is read back so
                // earlier entries are kept.
                if (!File.Exists(listFile))
                {
                    l = new StyleList();
                }
                else
                {
                    xs = new XmlSerializer(typeof(StyleList));
                    XmlTextReader xr = new XmlTextReader(listFile);
                    xr.XmlResolver = null;
                    l = (StyleList)xs.Deserialize(xr);
                    xr.Close();
                }

                if (l != null)
                {
                    // we've got a list, so add the style to it (or replace it)
                    l.Styles[friendlyName] = friendlyName + ".xml";

                    // and save it back
                    xs = new XmlSerializer(l.GetType());
                    // listFile is already a full path, so Path.Combine returns it unchanged.
                    writer = XmlWriter.Create(Path.Combine(customPath, listFile), xws);

                    xs.Serialize(writer, l);
                    writer.Close();
                }

                // save file to custom path
                xs = new XmlSerializer(style.GetType());
                writer = XmlWriter.Create(Path.Combine(customPath, friendlyName + ".xml"), xws);

                xs.Serialize(writer, style);
                writer.Close();

                return true;
            }
            catch
            {
                // do nothing
            }
            return false;
        }

        #region helper classes
        /// <summary>
        /// Holds one style: a name, text properties per page keyed by page name, and branding made
        /// of a URL, its colour, and a logo image with its placement. It is built from a style
        /// document, from separate values, or as a copy, and writes itself in the element layout
        /// the document constructor expects.
        /// </summary>
        [Serializable()]
        [XmlRoot(ElementName="StyleDefinition")]
        public class StyleProperties : ICloneable, IXmlSerializable
        {
            // private members
            private string m_sName = null;
            /// <summary>
            /// Keys are page names; WriteXml turns each key into an element named key plus
            /// "Properties".
            /// </summary>
            private Dictionary<string, TextStyleControl.TextProperties> m_TextProps = new Dictionary<string,TextStyleControl.TextProperties>();
            private Image m_Logo = null;
            private string m_sURL = null;
            /// <summary>
            /// Kept when a document supplies no URLColor.
            /// </summary>
            private Color m_URLColor = Color.Yellow;
            private NewSolvavioEditControl.Horizontal m_LogoHorizontal = NewSolvavioEditControl.Horizontal.Center;
            private NewSolvavioEditControl.Vertical m_LogoVertical = NewSolvavioEditControl.Vertical.Center;

            // constructors
            public StyleProperties() { /* must be here */ }

            /// <summary>
            /// Accepts only a root with exactly six children, Name plus BrandingProperties plus the
            /// four page elements (1 + 1 + 4 = 6), as WriteXml produces for four pages. URL,
            /// URLColor and Logo are optional inside BrandingProperties, but LogoHorizontal and
            /// LogoVertical must be present. A null document, another child count or any parse
            /// failure ends in the same generic exception.
            /// </summary>
            public StyleProperties(XmlDocument doc)
            {
                try
                {
                    if (doc != null)
                    {
                        XmlElement root = doc.DocumentElement;
                        if (root.ChildNodes.Count == 6)
                        {
                            m_sName = root["Name"].ChildNodes[0].Value;
                            TextStyleControl.TextProperties p = new TextStyleControl.TextProperties(root["TitlesProperties"]);
                            m_TextProps.Add("Titles", p);

                            p = new TextStyleControl.TextProperties(root["CreditsProperties"]);
                            m_TextProps.Add("Credits", p);

                            p = new TextStyleControl.TextProperties(root["CaptionsProperties"]);
                            m_TextProps.Add("Captions", p);

                            p = new TextStyleControl.TextProperties(root["SubtitlesProperties"]);
                            m_TextProps.Add("Subtitles", p);

                            XmlNode node = root["BrandingProperties"];
                            if (node["URL"] != null && node["URL"].ChildNodes.Count > 0)
                            {
                                m_sURL = node["URL"].ChildNodes[0].Value;
                            }

                            if (node["URLColor"] != null && node["URLColor"].ChildNodes.Count > 0)
                            {
                                // A hex ARGB value is the name of an unnamed colour. An unknown colour
                                // name yields a colour whose components are all zero rather than an error.
                                m_URLColor = TextStyleControl.TextProperties.ParseColor(node["URLColor"].ChildNodes[0].Value);
                            }

                            // Enum.Parse accepts the member name that WriteXml writes with
                            // ToString, matched case-sensitively, or a number.
                            this.m_LogoHorizontal = (NewSolvavioEditControl.Horizontal)Enum.Parse(typeof(NewSolvavioEditControl.Horizontal), node["LogoHorizontal"].ChildNodes[0].Value);
                            this.m_LogoVertical = (NewSolvavioEditControl.Vertical)Enum.Parse(typeof(NewSolvavioEditControl.Vertical), node["LogoVertical"].ChildNodes[0].Value);
                            
                            if (node["Logo"] != null && node["Logo"].ChildNodes.Count > 0)
                            {
                                string imageBits = node["Logo"].ChildNodes[0].Value;
                                if (imageBits != null)
                                {
                                    // The Logo text is base64 image data, stored as BMP by
                                    // WriteXml. Copying into a new Bitmap lets the stream be
                                    // closed, since an image loaded by Image.FromStream needs its
                                    // stream kept open.
                                    MemoryStream ms = new MemoryStream(Convert.FromBase64String(imageBits));
                                    this.m_Logo = new Bitmap(Image.FromStream(ms));
                                    ms.Close();
                                }
                            }
                            return;
                        }
                    }
                }
                catch
                {
                    // do nothing
                }
                throw new Exception("Invalid or no style definition provided");
            }

            /// <summary>
            /// Takes copies: the text dictionary is a new instance so adding or removing pages on
            /// either side does not affect the other, and the logo is cloned. URLColor is not among
            /// the parameters, so objects built here, copies included, start with the default
            /// colour.
            /// </summary>
            public StyleProperties(string name, Dictionary<string, TextStyleControl.TextProperties> text, string url, Image logo, NewSolvavioEditControl.Horizontal logoHoriz, NewSolvavioEditControl.Vertical logoVert)
            {
                m_sName = (string)name.Clone();
                m_TextProps = new Dictionary<string, TextStyleControl.TextProperties>(text);

                m_Logo = logo != null ? (Image)logo.Clone() : null;
                m_sURL = url != null ? (string)url.Clone() : null;
                m_LogoHorizontal = logoHoriz;
                m_LogoVertical = logoVert;
            }

            /// <summary>
            /// Copies through the value constructor above; Clone relies on this.
            /// </summary>
            public StyleProperties(StyleProperties props)
                : this(props.m_sName, props.m_TextProps, props.m_sURL, props.m_Logo, props.m_LogoHorizontal, props.m_LogoVertical)
            {
            }

            #region public properties
            public string Name
            {
                get { return m_sName; }
                set { m_sName = value; }
            }

            public NewSolvavioEditControl.Horizontal LogoHorizontal
            {
                get { return m_LogoHorizontal; }
                set { m_LogoHorizontal = value; }
            }

            public NewSolvavioEditControl.Vertical LogoVertical
            {
                get { return m_LogoVertical;}
                set { m_LogoVertical = value;}
            }

            public Image Logo
            {
                get { return m_Logo; }
                set { m_Logo = value; }
            }

            public string URL
            {
                get { return m_sURL; }
                set { m_sURL = value; }
            }

            public Color URLColor
            {
                get { return m_URLColor; }
                set { m_URLColor = value; }
            }

            #endregion public properties

            #region public methods
            public TextStyleControl.TextProperties GetStylePropertiesForPage(string page)
            {
                try
                {
                    // An unknown page name makes the dictionary throw, which is caught, so callers
                    // get null.
                    return m_TextProps[page];
                }
                catch
                {
                    // do nothing
                }
                return null;
            }

            public void SetStylePropertiesForPage(string page, TextStyleControl.TextProperties props)
            {
                try
                {
                    // Stores a clone so later changes to props do not reach this style; a null
                    // props throws here and is swallowed, leaving the page as it was.
                    m_TextProps[page] = (TextStyleControl.TextProperties)props.Clone();
                }
                catch
                {
                    // do nothing
                }
            }

            #endregion

            #region ICloneable Members

            public object Clone()
            {
                return new StyleProperties(this);
            }

            #endregion

            #region IXmlSerializable Members

            /// <summary>
            /// No schema is provided; returning null is the usual IXmlSerializable implementation.
            /// </summary>
            public System.Xml.Schema.XmlSchema GetSchema()
            {
                return null;
            }

            public void ReadXml(XmlReader reader)
            {
                // Reads Name, URL, LogoHorizontal, LogoVertical and Logo as consecutive elements
                // in that order at the reader's current level.
                m_sName = reader.ReadElementString("Name");
                m_sURL = reader.ReadElementString("URL");
                this.m_LogoHorizontal = (NewSolvavioEditControl.Horizontal)Enum.Parse(typeof(NewSolvavioEditControl.Horizontal), reader.ReadElementString("LogoHorizontal"));
                this.m_LogoVertical = (NewSolvavioEditControl.Vertical)Enum.Parse(typeof(NewSolvavioEditControl.Vertical), reader.ReadElementString("LogoVertical"));
                
                string imageBits = reader.ReadElementString("Logo");
                if (imageBits != null)
                {
                    MemoryStream ms = new MemoryStream(Convert.FromBase64String(imageBits));
                    this.m_Logo = new Bitmap(Image.FromStream(ms));
                    ms.Close();
                }
            }

            /// <summary>
            /// Writes Name, then BrandingProperties wrapping URL, URLColor, the placement values
            /// and the logo, then one element per page wrapping a serialized TextProperties; the
            /// XmlDocument constructor reads this layout.
            /// </summary>
            public void WriteXml(XmlWriter writer)
            {
                writer.WriteElementString("Name", this.Name);
                writer.WriteStartElement("BrandingProperties");
                {
                    writer.WriteElementString("URL", this.URL);
                    // The colour is stored by name (an unnamed colour's name is its ARGB value in hex),
                    // which the loader reads back.
                    writer.WriteElementString("URLColor", this.URLColor.Name);
                    writer.WriteElementString("LogoHorizontal", this.LogoHorizontal.ToString());
                    writer.WriteElementString("LogoVertical", this.LogoVertical.ToString());

                    if (this.Logo != null)
                    {
                        MemoryStream ms = new MemoryStream();
                        // Whatever the logo's format, it is re-encoded as BMP before base64
                        // encoding.
                        this.Logo.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                        writer.WriteElementString("Logo", Convert.ToBase64String(ms.ToArray()));
                        ms.Close();
                    }
                    else
                    {
                        // A null logo gives an empty Logo element, which the XmlDocument
                        // constructor skips because it has no child nodes.
                        writer.WriteElementString("Logo", null);
                    }
                }
                writer.WriteEndElement();

                // One serializer is reused for every page.
                XmlSerializer xs = new XmlSerializer(typeof(TextStyleControl.TextProperties));
                foreach (KeyValuePair<string, TextStyleControl.TextProperties> kvp in m_TextProps)
                {
                    // For example, the key "Titles" becomes the element "TitlesProperties".
                    writer.WriteStartElement(kvp.Key + "Properties");
                    xs.Serialize(writer, kvp.Value);
                    writer.WriteEndElement();
                }
            }

            #endregion
        }

        /// <summary>
        /// Maps custom style friendly names to file names relative to the custom folder, stored as
        /// one Style element per entry with FileName and FriendlyName attributes.
        /// </summary>
        [Serializable()]
        public class StyleList : IXmlSerializable
        {
            public Dictionary<string, string> Styles = new Dictionary<string,string> ();
            public StyleList() { }

            #region IXmlSerializable Members

            public System.Xml.Schema.XmlSchema GetSchema()
            {
                return null;
            }

            /// <summary>
            /// Steps past the list's start element, then adds one entry per element node until the
            /// first end element. That end element is the list's own, because WriteXml writes each
            /// Style as an empty element; whitespace and other nodes are skipped. A repeated
            /// FriendlyName makes Dictionary.Add throw. ReadEndElement consumes the list's end tag,
            /// leaving the reader after it.
            /// </summary>
            public void ReadXml(XmlReader reader)
            {
                reader.Read();
                while (reader.NodeType != XmlNodeType.EndElement)
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        string fileName = reader.GetAttribute("FileName");
                        string friendlyName = reader.GetAttribute("FriendlyName");

                        Styles.Add(friendlyName, fileName);
                    }
                    reader.Read();
                }
                reader.ReadEndElement();
            }

            /// <summary>
            /// Writes only the Style elements; XmlSerializer writes the enclosing root element
            /// itself.
            /// </summary>
            public void WriteXml(XmlWriter writer)
            {
                foreach (KeyValuePair<string, string> kvp in Styles)
                {
                    writer.WriteStartElement("Style");
                    writer.WriteAttributeString("FileName", kvp.Value);
                    writer.WriteAttributeString("FriendlyName", kvp.Key);
                    writer.WriteEndElement();
                }
            }

            #endregion
        }
        #endregion helper classes

    }
}
