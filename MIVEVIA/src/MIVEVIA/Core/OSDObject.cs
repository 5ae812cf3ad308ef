using System;
using System.Drawing;
using System.Xml.Serialization;

namespace MIVEVIA.Core
{
    /// <summary>
    /// Both XmlInclude entries name types already reachable from this class, so the serializer
    /// knows them either way.
    /// </summary>
    [Serializable]
    [XmlInclude( typeof( OSDObjectType))]
    [XmlInclude( typeof( OSDObject))]
    public class OSDObject
    {
        /*--------------------------------------------------------------------*/
        /// <summary>
        /// Specifies the type of this OSD object
        /// </summary>
        public OSDObjectType Type = OSDObjectType.Text;
        /*--------------------------------------------------------------------*/
        /// <summary>
        /// Specifies the foreground colour for text objects
        /// </summary>
        public System.Drawing.Color ForeColor = Color.White;
        /*--------------------------------------------------------------------*/
        /// <summary>
        /// Specified the background colour for text objects
        /// </summary>
        public System.Drawing.Color BackColor = Color.Transparent;
        /*--------------------------------------------------------------------*/
        /// <summary>
        /// Specifies the location for this OSD object
        /// </summary>
        public Point Location = Point.Empty;
        /*--------------------------------------------------------------------*/
        /// <summary>
        /// Specifies the font name for text objects
        /// </summary>
        public string FontName = "Arial";
        /*--------------------------------------------------------------------*/
        /// <summary>
        /// Specifies the font size for text objects
        /// </summary>
        public float FontSize = 10f;
        /*--------------------------------------------------------------------*/
        /// <summary>
        /// Specifies the font style for text objects
        /// </summary>
        public System.Drawing.FontStyle FontStyle = FontStyle.Bold;
        /*--------------------------------------------------------------------*/
        /// <summary>
        /// Specifies the text for text objects
        /// </summary>
        public string Text = null;
        /*--------------------------------------------------------------------*/
        /// <summary>
        /// Specifies the image for image objects
        /// </summary>
        public Bitmap Image = null;
        /*--------------------------------------------------------------------*/
    }
}
