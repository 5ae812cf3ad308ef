using System;
using System.Xml;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using AxWMPLib;

using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Collections.Generic;
using DirectShowLib;


namespace LanleNo
{
	/// <summary>
	/// New and improved Solvavio edit control that only works on a single MediaFile at a time (instead of trying to handle the entire project)
	/// </summary>
	public partial class NewSolvavioEditControl : UserControl
	{
		/// <summary>
		/// Encapsulates a simple text/paramaters object for convenience.
		/// </summary>
		[Serializable]
		public class TextProperties : ICloneable
		{
			public string text;
			public Font font;
			public Color textColor;
			public Color backColor;
			public bool rolling;
			public bool outline;

			public TextProperties(TextProperties text)
				: this(text.text, text.font, text.textColor, text.backColor, text.rolling, text.outline)
			{
				// Empty intended
			}

			public TextProperties(string txt, Font f, Color txtCol, Color backCol, bool roll)
				: this(txt, f, txtCol, backCol, roll, false)
			{
			}

			public TextProperties(string txt, Font f, Color txtCol, Color backCol, bool roll, bool ol)
			{
				if (txt != null)
				{
					// Text and font are copied only when they are non-null, so a null input leaves
					// the field null.
					text = (string)txt.Clone();
				}
				if (f != null)
				{
					font = (Font)f.Clone();
				}
				textColor = txtCol;
				backColor = backCol;
				outline = ol;
				rolling = roll;
			}

            #region ICloneable Members

            public object Clone()
            {
                return new TextProperties(this);
            }

            #endregion
        }

		public class ExportErrorReport
		{
			public object Vfi = null;
			public Exception Exception = null;

			public ExportErrorReport(object vfi, Exception exc)
			{
				Vfi = vfi;
				Exception = exc;
			}
		}

		/// <summary>
		/// Compass directions, combinable as flags
		/// </summary>
		[Flags]
		public enum Compass
		{
			/// <summary>
			/// Miss is -1, whose bits are all set, so it matches every flag test. It should be
			/// compared for equality rather than with HasFlag.
			/// </summary>
			Miss = -1,
			Middle = 0,
			N = 1,
			S = 2,
			W = 4,
			E = 8,
			NW = N | W,
			SW = S | W,
			NE = N | E,
			SE = S | E
		}

		/// <summary>
		/// Mini-trace class to monitor export and FFMPEG output through to the Querl log
		/// (in addition to a default, Environment-based trace, which prints out in Visual Studio etc)
		/// </summary>
		public class ExportTrace : TraceListener
		{
			/// <summary>
			/// Category to really trace to (heh, apparently DefaultTraceListener doesn't fully support categories... at all)
			/// </summary>
			private string m_cat = null;
			/// <summary>
			/// Data trace so far
			/// </summary>
			private string trace = "";

			/// <summary>
			/// Create a new export-log trace listener
			/// </summary>
			/// <param name="category">Tracing category to trace to the Querl log</param>
			public ExportTrace(string category)
			{
				m_cat = category;
			}

			/// <summary>
			/// Write a message to the trace (in category, if appropriate)
			/// </summary>
			/// <param name="message">Message to log</param>
			/// <param name="category">Category to log it under</param>
			public override void Write(string message, string category)
			{
				// When no category is set, every categorised write is kept. The uncategorised
				// Write and WriteLine overloads discard their text, so only category-bearing calls
				// reach the buffer.
				if (m_cat == null || (m_cat != null && category == m_cat))
				{
					// The buffer grows by string concatenation for as long as the listener lives.
					// ToString returns everything collected so far.
					trace += message;
				}
			}

			/// <summary>
			/// Write a message to the trace (in category, if appropriate), plus a new line
			/// </summary>
			/// <param name="message">Message to log</param>
			/// <param name="category">Category to log under</param>
			public override void WriteLine(string message, string category)
			{
				if (m_cat == null || (m_cat != null && category == m_cat))
				{
					trace += message + Environment.NewLine;
				}
			}

			/// <summary>
			/// Only implemented for compliance
			/// </summary>
			/// <param name="message">Unused</param>
			public override void Write(string message)
			{
				// Empty implementations for compliance; categories always go through
			}

			/// <summary>
			/// Only implemented for compliance
			/// </summary>
			/// <param name="message">Unused</param>
			public override void WriteLine(string message)
			{
				// Empty implementations for compliance; categories always go through
			}

			/// <summary>
			/// Returns this ExportTrace as a string
			/// </summary>
			/// <returns>current trace of this ExportTrace</returns>
			public override string ToString()
			{
				return trace;
			}
		}

		/// <summary>
		/// Data structure for storing and transmitting results of an obfuscation calculation.
		/// </summary>
		internal class ResultGrid
		{
			private float[,] grid = null;

			public ResultGrid(int width, int height)
			{
				grid = new float[width, height];
			}

			public void SetValue(int x, int y, float value)
			{
				grid[x, y] = value;
			}

			public float GetValue(int x, int y)
			{
				return grid[x, y];
			}

			/// <summary>
			/// This searches the up-to-3x3 neighbourhood for the value closest to the centre cell,
			/// and rewrites xVal and yVal to that neighbour's position. If there is no neighbour (a
			/// 1x1 grid), it returns float.MaxValue and leaves the coordinates unchanged. Ties keep
			/// the first cell found in row-major order.
			/// </summary>
			public float GetNearestAdjacentValue(ref int xVal, ref int yVal)
			{
				// Limit our search to a 3x3 box around the target
				int xMin = Math.Max(xVal - 1, 0);
				// The upper bounds are exclusive, so +2 includes the cell at +1. For example, with
				// xVal = 0 on a width-5 grid, x runs from 0 to 1.
				int xMax = Math.Min(xVal + 2, grid.GetLength(0));
				int yMin = Math.Max(yVal - 1, 0);
				int yMax = Math.Min(yVal + 2, grid.GetLength(1));

				// Start with the lowest possible difference as our most similar one
				float lowestDiff = float.MaxValue;
				float retval = float.MaxValue;
				float curVal = GetValue(xVal, yVal);

				// Save out our ref vars to modify them later
				int xValOrig = xVal;
				int yValOrig = yVal;

				// Check the values around a 3x3 box around these coordinates
				for (int y = yMin; y < yMax; y++)
				{
					for (int x = xMin; x < xMax; x++)
					{
						// Skip looking at the source value
						if (x == xValOrig && y == yValOrig)
						{
							continue;
						}
                        
						float testValue = GetValue(x, y);
						float diff = Math.Abs(curVal - testValue);

						// If this value works better than the current best...
						if (diff < lowestDiff)
						{
							// Save it as our best
							lowestDiff = diff;
							retval = testValue;
							xVal = x;
							yVal = y;
						}
					}
				}

				return retval;
			}

			#region System.Object Members

			/// <summary>
			/// Returns the source grid's encoding as a comma-delimited string, one row per line.
			/// </summary>
			/// <returns>source grid as a comma-delimited list of values</returns>
			public override string ToString()
			{
				string retval = "";

				for (int y = 0; y < grid.GetLength(1); y++)
				{
					for (int x = 0; x < grid.GetLength(0); x++)
					{
						retval += string.Format("{0},", GetValue(x, y));
					}
					retval += "\r\n";
				}

				return retval;
			}

			#endregion
		}

		/// <summary>
		/// Reports the precise start and time of an obfuscation, as processed by Solvavio
		/// </summary>
		[Serializable]
		public class ObfuscationEffectiveBounds : ICloneable
		{
			/// <summary>
			/// Start of effective (read: actual, decimal precision) beginning of the rect
			/// </summary>
			public double start;
			/// <summary>
			/// End of effective (read: actual, decimal precision) end of the rect
			/// </summary>
			public double end;
			/// <summary>
			/// Decimal-precision start of the tween process
			/// </summary>
			public double preciseStart;
			/// <summary>
			/// Decimal-precision end of the tween process
			/// </summary>
			public double preciseEnd;
            #region ICloneable Members

            public ObfuscationEffectiveBounds()
			{
			}

			public ObfuscationEffectiveBounds(double s, double e, double pS, double pE)
			{
				start = s;
				end = e;
				preciseStart = pS;
				preciseEnd = pE;
			}

			public ObfuscationEffectiveBounds(ObfuscationEffectiveBounds oeb)
				: this(oeb.start, oeb.end, oeb.preciseStart, oeb.preciseEnd)
			{
				// Empty intended
			}

            public object Clone()
            {
                return new ObfuscationEffectiveBounds(this);
            }

            #endregion
        }

		/// <summary>
		/// Describes a particular Rect's state for obfuscation, complete with attached properties for tweening
		/// </summary>
		[Serializable]
		public class ObfuscationDetails : ICloneable
		{
			public double time;
			public long id;
			public Rectangle rect;
			public bool locked;
			public bool visible;
			public ObfuscationType shape;
			// Used only for shape == Image to determine precisely which one of those images is attached to this rect
			public int associatedImageIndex;

			/// <summary>
			/// With no arguments, this default ObfuscationDetails probably ought not to exist
			/// </summary>
			public ObfuscationDetails()
			{
				// Empty intended
			}

			public ObfuscationDetails(double t, long identifier, Rectangle box, bool l, bool vis, ObfuscationType type, int img)
			{
				time = t;
				id = identifier;
				rect = box;
				locked = l;
				visible = vis;
				shape = type;
				associatedImageIndex = img;
			}

			public ObfuscationDetails(ObfuscationDetails obf)
				: this(obf.time, obf.id, obf.rect, obf.locked, obf.visible, obf.shape, obf.associatedImageIndex)
			{
			}
            #region ICloneable Members
            public object Clone()
            {
                return new ObfuscationDetails(this);
            }
            #endregion
        }

		/// <summary>
		/// Determines how this control behaves; each operational mode has its own set of methods and behavior.  This lets 
		/// us use a single control for everything.
		/// </summary>
		public enum ControlMode
		{
			/// <summary>
			/// Lets the user add graphical/text overlays to video.
			/// </summary>
			Overlay,
			/// <summary>
			/// Lets the user performing face detection and obfuscation on video.
			/// </summary>
			DFace,
			/// <summary>
			/// Lets the user perform image stabilization on video.
			/// </summary>
			Stabilize,
			/// <summary>
			/// Modal mode for exporting a video file; can't happen alongside playback.
			/// </summary>
			Export,
			/// <summary>
			/// Allows preview within DFace mode.  Can't happen alongside exporting.
			/// </summary>
			Preview,
			None = Overlay, Normal = Overlay, Compositing = Overlay, Timeline = Overlay, playback = Overlay, EditDFace = DFace, Previewing = Preview
		}

		public delegate void DoubleValueCallback(double val);

		/// <summary>
		/// Possible results of loading a media file
		/// </summary>
		public enum FileLoadResult
		{
			/// <summary>
			/// Success
			/// </summary>
			Success,
			/// <summary>
			/// Fail
			/// </summary>
			Fail,
			Failure = Fail
		}

		private delegate IntPtr HandleRetrievalCB();

		/// <summary>
		/// Whether the overlay & all related textual aspects are aligned horizontally with the left edge of the video,
		/// the center, or the right side.
		/// </summary>
		public enum Horizontal
		{
			/// <summary>
			/// Images are positioned off of the left edge; text is a pure scroll, right to left
			/// </summary>
			OffLeft,
			/// <summary>
			/// Align left edge with left edge of video
			/// </summary>
			Left,
			/// <summary>
			/// Centers overlay or text scroll horizontally with video
			/// </summary>
			Center,
			/// <summary>
			/// Align right side with right edge of video
			/// </summary>
			Right,
			/// <summary>
			/// Images are positioned off of the right edge; text is a pure scroll, left to right
			/// </summary>
			OffRight
		}

		private delegate void InvalidateCB(bool invalChildren);

		/// <summary>
		/// Describes the primitive obfuscation types; each can support transparency in various schemes.
		/// </summary>
		public enum ObfuscationType
		{
			/// <summary>
			/// Standard rectangle
			/// </summary>
			Rectangle,
			/// <summary>
			/// Oval.  Can tween, for the most part.
			/// </summary>
			Ellipse,
			/// <summary>
			/// This ObfuscationDetails is attached to an assigned image in the image list
			/// </summary>
			Image
		}

		/// <summary>
		/// Describes the subtype of a particular overlay, which in turn affects what mode it appears in
		/// (caption mode forbids title & credit-style text from appearing)
		/// </summary>
		public enum OverlaySubType
		{
			/// <summary>
			/// Subtitle or caption
			/// </summary>
			Caption,
			/// <summary>
			/// Title
			/// </summary>
			StartTitle,
			/// <summary>
			/// Credit or postscript
			/// </summary>
			EndCredit,
			/// <summary>
			/// Passive subtitle
			/// </summary>
			Subtitle,
			title = StartTitle, Title = StartTitle, Slideshow = StartTitle, credits = EndCredit, Credit = EndCredit, Credits = EndCredit, subtitle = Caption, Subtitles = Subtitle
		}

		/// <summary>
		/// Well-known, standard types of overlays: an image or text
		/// </summary>
		public enum OverlayType
		{
			/// <summary>
			/// Image overlay
			/// </summary>
			Image = 1,
			/// <summary>
			/// Text overlay
			/// </summary>
			Text = 2
		}

		/// <summary>
		/// What to do with the video at the end of the prior clip
		/// </summary>
		[Serializable]
		public struct TransitionProperties
		{
			public double Duration;
			public TransitionType type;
		}

		/// <summary>
		/// Types of transitions between two video clips
		/// </summary>
		public enum TransitionType
		{
			/// <summary>
			/// Simple alpha transition
			/// </summary>
			Fade,
			/// <summary>
			/// jawswitch
			/// </summary>
			Cut,
			/// <summary>
			/// Freezes the old clip and fades into the new one
			/// </summary>
			Freeze,
			Dissolve = Fade
		}

		/// <summary>
		/// Whether the overlay & all related textual aspects are aligned vertically with the top edge of the control,
		/// the center, or the bottom edge.
		/// </summary>
		public enum Vertical
		{
			/// <summary>
			/// Images are off-screen beyond the top edge; text is a pure scroll (bottom to top)
			/// </summary>
			OffTop,
			/// <summary>
			/// Align top edge with video
			/// </summary>
			Top,
			/// <summary>
			/// Align center with video's center
			/// </summary>
			Center,
			/// <summary>
			/// Align bottom edge with video's
			/// </summary>
			Bottom,
			/// <summary>
			/// Images are off-screen beyond the bottom edge; text is a pure scroll (top to bottom)
			/// </summary>
			OffBottom
		}

		/// <summary>
		/// A text or image overlay; can have paramaters (see Appearance)
		/// </summary>
		[Serializable]
		public class Overlay : ICloneable
		{
			public int id = -1;
			public SizeF size = SizeF.Empty;
			public Horizontal horiz = Horizontal.Center;
			public Vertical vert = Vertical.Center;
			public OverlayType type = OverlayType.Text;
			public TextProperties text = null;
			public Image sourceImage = null;
			public List<Appearance> appearances = new List<Appearance>();
			public bool fade = false;
			public string animation = null;
			public OverlaySubType subType = OverlaySubType.Caption;
			/// <summary>
			/// This field is not serialized, so it comes back as SizeF.Empty after deserialization.
			/// The copy constructor does not carry it either.
			/// </summary>
			[NonSerialized()]
			public SizeF cachedSize = SizeF.Empty;
			// Image's reference string in a m_oRegionList.  An image is brought in from Solvavio with a caption id as a number in curly brackets, so we have to store it
			// so we can send it back later.  This is done so that we can match up object data to output properly.
			public string imageReferenceName = "{Image}";

			/// <summary>
			/// Copy constructor
			/// </summary>
			/// <param name="orig">source object to copy</param>
			public Overlay(Overlay orig)
				: this(orig.id, orig.size, orig.horiz, orig.vert, orig.type, orig.text, orig.sourceImage, orig.appearances, orig.fade, orig.animation, orig.subType, orig.imageReferenceName)
			{
				// Empty intended
			}

			/// <summary>
			/// Creates an overlay explicitly with all (required) properties; text/sourceImage can be null depending on overlay type.
			/// </summary>
			/// <param name="identifier">Identifer for this overlay; becomes the <see cref="NewSolvavioEditControl.Overlay.id"/> property</param>
			/// <param name="sz">Effective size of the overlay; pixel-based if image overlay, point-based if text</param>
			/// <param name="h">specific horizontal alignment point relative to parent object</param>
			/// <param name="v">Specific vertical alignment point relative to parent object</param>
			/// <param name="t">Type of overlay to instantiate; affects behaviors of text properties object</param>
			/// <param name="props">Text (if applicable) to be drawn in this overlay object; also needed
			/// for animated effects if using animation, even for image overlays</param>
			/// <param name="img">Source image of this overlay, if type == OverlayType.Image</param>
			/// <param name="apps">List of appearances to be copied into the new overlay; see Appearance class</param>
			/// <param name="fadeinout">Whether the overlay should fade in and out; this is normally computed
			/// by the animator itself, as only Solvavio supplies (potential) fade-out at this time</param>
			/// <param name="anim">Name of an animation on file, can be null for static overlay.</param>
			/// <param name="tb">Overlay subtype; used only when type == OverlayType.Text</param>
			public Overlay(int identifier, SizeF sz, Horizontal h, Vertical v, OverlayType t, TextProperties props, Image img, List<Appearance> apps, bool fadeinout, string anim, OverlaySubType tb) : this(identifier, sz, h, v, t, props, img, apps, fadeinout, anim, tb, null)
			{
				// Empty intended
			}

			/// <summary>
			/// Creates an overlay explicitly with all (required) properties & an image reference string; text/sourceImage can be null depending on overlay type.
			/// </summary>
			/// <param name="identifier">Identifer for this overlay; becomes the <see cref="NewSolvavioEditControl.Overlay.id"/> property</param>
			/// <param name="sz">Effective size of the overlay; pixel-based if image overlay, point-based if text</param>
			/// <param name="h">specific horizontal alignment point relative to parent object</param>
			/// <param name="v">Specific vertical alignment point relative to parent object</param>
			/// <param name="t">Type of overlay to instantiate; affects behaviors of text properties object</param>
			/// <param name="props">Text (if applicable) to be drawn in this overlay object; also needed
			/// for animated effects if using animation, even for image overlays</param>
			/// <param name="img">Source image of this overlay, if type == OverlayType.Image</param>
			/// <param name="apps">List of appearances to be copied into the new overlay; see Appearance class</param>
			/// <param name="fadeinout">Whether the overlay should fade in and out; this is normally computed
			/// by the animator itself, as only Solvavio supplies (potential) fade-out at this time</param>
			/// <param name="anim">Name of an animation on file, can be null for static overlay.</param>
			/// <param name="tb">Overlay subtype; used only when type == OverlayType.Text</param>
			/// <param name="irn">Image reference string used in the region list</param>
			public Overlay(int identifier, SizeF sz, Horizontal h, Vertical v, OverlayType t, TextProperties props, Image img, List<Appearance> apps, bool fadeinout, string anim, OverlaySubType tb, string irn)
			{
				// Copy values 
				id = identifier;
				size = sz;
				horiz = h;
				vert = v;
				type = t;

				// Clone these objects or they'll change when the owning editor's do
				if (props != null)
				{
					text = (TextProperties)props.Clone();
				}
				if (img != null)
				{
					sourceImage = (Image)img.Clone();
				}

				// Deep copy
				appearances = new List<Appearance>(apps.Count);
				// Add them back in
				foreach (Appearance app in apps)
				{
					appearances.Add((Appearance)app.Clone());
				}
				fade = fadeinout;
				// Clone this to prevent consistency lapses between the two pieces of code
				if (anim != null)
				{
					animation = (string)anim.Clone();
				}
				else
				{
					animation = null;
				}
				subType = tb;

				// A null irn keeps the "{Image}" default instead of clearing it.
				if (irn != null)
				{
					imageReferenceName = (string)irn.Clone();
				}
			}

			/// <summary>
			/// Instantiates an overlay from an XML node of a coordinate dump within a larger IEnumerable path
			/// </summary>
			/// <param name="identifier">Integral ID for this overlay</param>
			/// <param name="node">Node within dump containing all relevant values for this overlay</param>
			/// <param name="startTime">Precise real-time start of this overlay from origin (0)</param>
			/// <param name="endTime">Precise real-time end of this overlay from origin (0)</param>
			/// <param name="t">Type of overlay to construct</param>
			/// <param name="txt">Text for this overlay; can be null if overlay is of type OverlayType.Image</param>
			/// <param name="img">Source image for the overlay; can be null if overlay is of type OverlayType.Text</param>
			public Overlay(int identifier, XmlElement node, double startTime, double endTime, OverlayType t, TextProperties txt, Image img, OverlaySubType tb) : this(identifier, node, startTime, endTime, t, txt, img, tb, null)
			{
				// Empty intended
			}

			/// <summary>
			/// Instantiates an image overlay without an XML node
			/// </summary>
			/// <param name="identifier">Integral ID for this overlay</param>
			/// <param name="startTime">Precise real-time start of this overlay from origin (0)</param>
			/// <param name="endtime">Precise real-time end of this overlay from origin (0)</param>
			/// <param name="img">Source image for the overlay; can be null if overlay is of type OverlayType.Text</param>
			/// <param name="irn">Image reference from the region list for later passback and association</param>
			public Overlay(int identifier, double startTime, double endtime, Image img, OverlaySubType tb, string irn) : this(identifier, null, startTime, endtime, OverlayType.Image, null, img, tb, irn)
			{
				// Empty intended
			}

			/// <summary>
			/// Instantiates an overlay from an XML node of a coordinate dump within a larger IEnumerable path
			/// </summary>
			/// <param name="identifier">Integral ID for this overlay</param>
			/// <param name="node">Node within dump containing all relevant values for this overlay</param>
			/// <param name="startTime">Precise real-time start of this overlay from origin (0)</param>
			/// <param name="endTime">Precise real-time end of this overlay from origin (0)</param>
			/// <param name="t">Type of overlay to construct</param>
			/// <param name="txt">Text for this overlay; can be null if overlay is of type OverlayType.Image</param>
			/// <param name="img">Source image for the overlay; can be null if overlay is of type OverlayType.Text</param>
			/// <param name="irn">Image reference string from the supplied image list</param>
			public Overlay(int identifier, XmlElement node, double startTime, double endTime, OverlayType t, TextProperties txt, Image img, OverlaySubType tb, string irn)
			{
				try
				{
					// Only a node with exactly nine children, or no node at all, fills in the
					// overlay. Any other node leaves every field at its declared default, and the
					// catch below swallows any failure partway through, so a missing child element
					// yields a partly filled overlay rather than an exception.
					if (node == null || node.ChildNodes.Count == 9)
					{
						// Either a complete overlay node or no node at all
						if (node != null)
						{
							animation = (string)node["Name"].ChildNodes[0].Value.Clone();
						}
						else
						{
							animation = "Simple";
						}
						id = identifier;
						subType = tb;
						// When no text is supplied, a default 8-point Arial, white-on-black,
						// non-rolling style is used, so text is never null for an overlay built
						// here.
						if (txt == null)
						{
							text = new TextProperties(null, new Font("Arial", 8), Color.White, Color.Black, false);
						}
						else
						{
							text = (TextProperties)txt.Clone();
						}
						// The image is held by reference at this point. Only the scaling step
						// below turns it into a separate Bitmap.
						sourceImage = img;
						type = t;

						if (node != null)
						{
							horiz = (Horizontal)Enum.Parse(typeof(Horizontal), node["HorizontalAlignment"].ChildNodes[0].Value);
							vert = (Vertical)Enum.Parse(typeof(Vertical), node["VerticalAlignment"].ChildNodes[0].Value);
							fade = bool.Parse(node["Fade"].ChildNodes[0].Value);
						}
						else
						{
							horiz = Horizontal.Center;
							vert = Vertical.Center;
							fade = false;
						}

						// Quick and dirty default size, in case nothing comes
						// along to mess with that assumption
						if (sourceImage != null)
						{
							// The size is set only for image overlays. Text overlays keep
							// SizeF.Empty unless something else assigns a size later.
							size = new SizeF(1, 1);
						}
						cachedSize = SizeF.Empty;

						if (irn != null)
						{
							imageReferenceName = (string)irn.Clone();
						}

						if (node != null)
						{
							// Collect and add appearances
							XmlNodeList apps = node["Appearances"].ChildNodes;
							appearances.Clear();
							if (apps.Count > 0)
							{
								foreach (XmlNode app in apps)
								{
									try
									{
										// An Appearance whose node does not have exactly four
										// children is still added, with null states. The later
										// range and extent methods then hit a null state, and
										// their catch blocks absorb the resulting exception.
										appearances.Add(new Appearance(app, startTime, endTime));
									}
									catch
									{
										// Skip appearances that can't be read
									}
								}
							}
						}
						else
						{
							appearances.Clear();
							// With no node, a single centred appearance spans the full startTime
							// to endTime, with layer 0 and no rolling.
							AppearanceState start = new AppearanceState(Horizontal.Center, Vertical.Center, startTime, 1, 1);
							AppearanceState end = new AppearanceState(Horizontal.Center, Vertical.Center, endTime, 1, 1);
							appearances.Add(new Appearance(start, end, 0, false));
						}

						// Scale the image to fit within 640x480, keeping its aspect ratio
						if (sourceImage != null)
						{
							SizeF vidSize = new SizeF(640, 480);
							float vidRatio = vidSize.Height / vidSize.Width;
							float imgRatio = (float)sourceImage.Height / (float)sourceImage.Width;
							if (imgRatio > vidRatio)
							{
								// This is float arithmetic, because vidSize is a SizeF. For a
								// 1000x1000 image, imgRatio is 1 and vidRatio is 0.75, so the
								// width becomes 480 / 1000 * 1000 = 480, giving a 480x480 result.
								vidSize.Width = vidSize.Height / sourceImage.Height * sourceImage.Width;
							}
							else
							{
								// For a 1280x720 image, imgRatio is 0.5625 and vidRatio is 0.75,
								// so the height becomes 640 / 1280 * 720 = 360, giving a 640x360
								// result. Smaller images are scaled up as well, because the fit
								// always fills one of the two 640x480 edges.
								vidSize.Height = vidSize.Width / sourceImage.Width * sourceImage.Height;
							}
							// This replaces the caller's image reference with a new scaled Bitmap.
							// The size set to 1x1 above is not changed here.
							sourceImage = new Bitmap(sourceImage, new Size((int)vidSize.Width, (int)vidSize.Height));
						}
					}
				}
				catch
				{
				}
			}

			/// <summary>
			/// Does this overlay have a keyframe anywhere within the specified range?  Use this to determine whether
			/// specific properties need to be tweened (and therefore copied to a new overlay) or whether everything can
			/// be cut along the single virtual appearance they represent
			/// </summary>
			/// <param name="start">Start of the range to check</param>
			/// <param name="end">End of the range to check</param>
			/// <returns>whether this overlay has a recorded coordinate change somewhere along this range</returns>
			public bool ExistsWithinRange(double start, double end)
			{
				try
				{
					foreach (Appearance app in appearances)
					{
						// Starts within the range...
						if (app.startState.timeIndex >= start && app.startState.timeIndex < end)
						{
							return true;
						}
						// or ends within the range...
						if (app.endState.timeIndex > start && app.endState.timeIndex < end)
						{
							return true;
						}
						// or spans the whole range
						if (app.startState.timeIndex < start && app.endState.timeIndex > end)
						{
							return true;
						}
					}
				}
				catch
				{
				}
				return false;
			}

			/// <summary>
			/// Does this overlay appear at the specified time?
			/// </summary>
			/// <param name="time">time to check the overlay for existence at</param>
			/// <returns>does the overlay appear at this particular time index?</returns>
			public bool ExistsAtTime(double time)
			{
				try
				{
					double first, last;
					GetExtentOfAppearance(out first, out last);
					// The start is inclusive and the end is exclusive, so time == last counts as
					// not present.
					if (time >= first && time < last)
					{
						return true;
					}
				}
				catch
				{
				}
				return false;
			}

			/// <summary>
			/// Retrieves the least and greatest time coordinates the overlay has.  Should be similar
			/// to Start and End, respectively
			/// </summary>
			/// <param name="first">Earliest recorded time point; end of a leading start point</param>
			/// <param name="last">Latest recorded time point; start point of a trailing end point</param>
			/// <returns>-1 for invalid structure, last - first for everything else</returns>
			public double GetExtentOfAppearance(out double first, out double last)
			{
				// With an empty appearance list, the method returns MinValue - MaxValue, which is
				// a negative infinity, and ExistsAtTime then reports false. The -1 is returned
				// only when an exception occurs, such as a null state.
				first = Double.MaxValue;
				last = Double.MinValue;
				try
				{
					foreach (Appearance app in appearances)
					{
						// Get the front-most start time
						if (app.startState.timeIndex < first)
						{
							first = app.startState.timeIndex;
						}
						// Get the back-most end time
						if (app.endState.timeIndex > last)
						{
							last = app.endState.timeIndex;
						}
					}

					return last - first;
				}
				catch
				{
					return -1;
				}
			}

			/// <summary>
			/// Modifies the ending of this overlay.  Used when shrinking the time index of the overlay relative
			/// to the origin overlay time.
			/// </summary>
			/// <param name="newEnd">new ending time index of the overlay</param>
			public void ModifyEnd(double newEnd)
			{
				// For use when cutting; lets us make sure that appearances will be cleanly within the bounding box
				// and makes sure that we don't gap things
				foreach (Appearance app in appearances.ToArray())
				{
					if (app.startState.timeIndex > newEnd)
					{
						appearances.Remove(app);
					}
					else if (app.endState.timeIndex > newEnd)
					{
						app.endState.timeIndex = newEnd;
					}
				}
			}

			/// <summary>
			/// Modifies the starting point of this overlay.  Used when shrinking the time index of the overlay relative
			/// to the origin overlay time.
			/// </summary>
			/// <param name="newStart">new start of the overlay, relative to the origin (start = 0)</param>
			public void ModifyStart(double newStart)
			{
				// For use when cutting; lets us make sure that appearances will be cleanly within the bounding box
				// and makes sure that we don't gap things
				foreach (Appearance app in appearances.ToArray())
				{
					// This mirrors ModifyEnd. Appearances that end before newStart are dropped,
					// and those that straddle it have their start clipped to newStart.
					if (app.endState.timeIndex < newStart)
					{
						appearances.Remove(app);

					}
					else if (app.startState.timeIndex < newStart)
					{
						app.startState.timeIndex = newStart;
					}
				}
			}
            #region ICloneable Members

            public object Clone()
            {
                return new Overlay(this);
            }

            #endregion
        }

		/// <summary>
		/// Describes an overlay's (point of) appearance; has two AppearanceState members (start and end) plus other parameters
		/// </summary>
		[Serializable]
		public class Appearance : ICloneable
		{
			/// <summary>
			/// First state of the appearance; corresponds to the first coordinate to enter (virtual) film space
			/// </summary>
			public AppearanceState startState = null;
			/// <summary>
			/// Final state of the appearance; corresponds to the last coordinate to exist in (virtual) film
			/// space before this appearance is considered expired.
			/// </summary>
			public AppearanceState endState = null;
			/// <summary>
			/// Z-ordering; only here for transitionary purposes
			/// </summary>
			public int z = 0;
			/// <summary>
			/// Whether the overlay is "rolling"
			/// </summary>
			public bool rolling = false;

			public Appearance()
			{
				// Empty intended
			}

			/// <summary>
			/// Instantiates an appearance from two other appearance states and some other generally superfluous (but still important)
			/// </summary>
			/// <param name="start">starting state of the overlay appearance</param>
			/// <param name="end">ending state of the overlay appearance</param>
			/// <param name="zLayer">z-ordering (PNG layering) of the overlay</param>
			/// <param name="r">Whether the overlay is "rolling" or "rotating"</param>
			public Appearance(AppearanceState start, AppearanceState end, int zLayer, bool r)
			{
				// Both states are cloned when present; a null state stays null, so copying an
				// Appearance with null states keeps them null.
				startState = start != null ? (AppearanceState)start.Clone() : null;
				endState = end != null ? (AppearanceState)end.Clone() : null;
				z = zLayer;
				rolling = r;
			}

			/// <summary>
			/// Copy constructor
			/// </summary>
			/// <param name="app">appearance to copy</param>
			public Appearance(Appearance app) : this(app.startState, app.endState, app.z, app.rolling)
			{
				// Empty intended
			}

			/// <summary>
			/// Creates an appearance from XML
			/// </summary>
			/// <param name="node">node to read from</param>
			/// <param name="startTime">cumulative start time from origin zero</param>
			/// <param name="endTime">cumulative end time from origin zero</param>
			public Appearance(XmlNode node, double startTime, double endTime)
			{
				try
				{
					// A node without exactly four children leaves both states null and z and
					// rolling at their defaults.
					if (node.ChildNodes.Count == 4)
					{
						startState = new AppearanceState(node["StartState"], startTime, endTime);
						endState = new AppearanceState(node["EndState"], startTime, endTime);
						z = int.Parse(node["Layer"].ChildNodes[0].Value);
						rolling = bool.Parse(node["Rolling"].ChildNodes[0].Value);
					}
				}
				catch
				{
				}
			}
            #region ICloneable Members

            public object Clone()
            {
                return new Appearance(this);
            }
            #endregion
        }
	}

    public class PlaybackButtonsControl : UserControl
    {
        public enum SliderEventType
        {
            MouseDown,
            MouseUp
        }

        /// <summary>
        /// Callback for an operation requested through the playback buttons
        /// </summary>
        /// <param name="op">Requested playback operation</param>
        public delegate void PlaybackOperation(PlaybackOperationType op);
        /// <summary>
        /// Event raised by play/pause, ff/rw, start/end and previous/next buttons
        /// </summary>
        public event PlaybackOperation PlaybackOperationEvent;

        private IContainer components;
        private bool m_bCutDown = false;
        private ImageList imageListPlay;
        private Button pbNext;
        private Button pbPrevious;
        private ImageList imageListBack;
        private ImageList imageListForward;
        private Button pbFF;
        private Button pbRW;
        private ImageList imageListFF;
        private ImageList imageListRW;
        private ImageList imageListEnd;
        private ImageList imageListStart;
        private Panel panel1;
        private UIControls.StyledControls.PlaybackButton pbPlayPause;

        /// <summary>
        /// Manufactures a default version of the playback control
        /// </summary>
        public PlaybackButtonsControl()
        {
            InitializeComponent();
            // This applies the default full mode, so all buttons are visible after construction.
            ApplyMode();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PlaybackButtonsControl));
            this.imageListPlay = new System.Windows.Forms.ImageList(this.components);
            this.pbPrevious = new System.Windows.Forms.Button();
            this.imageListBack = new System.Windows.Forms.ImageList(this.components);
            this.pbNext = new System.Windows.Forms.Button();
            this.imageListForward = new System.Windows.Forms.ImageList(this.components);
            this.pbFF = new System.Windows.Forms.Button();
            this.imageListFF = new System.Windows.Forms.ImageList(this.components);
            this.pbRW = new System.Windows.Forms.Button();
            this.imageListRW = new System.Windows.Forms.ImageList(this.components);
            this.imageListEnd = new System.Windows.Forms.ImageList(this.components);
            this.imageListStart = new System.Windows.Forms.ImageList(this.components);
            this.panel1 = new System.Windows.Forms.Panel();
            this.pbPlayPause = new UIControls.StyledControls.PlaybackButton();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // imageListPlay
            // 
            this.imageListPlay.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListPlay.ImageStream")));
            this.imageListPlay.TransparentColor = System.Drawing.Color.White;
            this.imageListPlay.Images.SetKeyName(0, "Play.bmp");
            this.imageListPlay.Images.SetKeyName(1, "Pause.bmp");
            // 
            // pbPrevious
            // 
            this.pbPrevious.ImageIndex = 0;
            this.pbPrevious.ImageList = this.imageListBack;
            this.pbPrevious.Location = new System.Drawing.Point(352, 0);
            this.pbPrevious.Name = "pbPrevious";
            this.pbPrevious.Size = new System.Drawing.Size(24, 23);
            this.pbPrevious.TabIndex = 11;
            this.pbPrevious.UseVisualStyleBackColor = true;
            this.pbPrevious.Click += new System.EventHandler(this.pbPrevious_Click);
            // 
            // imageListBack
            // 
            this.imageListBack.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListBack.ImageStream")));
            this.imageListBack.TransparentColor = System.Drawing.Color.White;
            this.imageListBack.Images.SetKeyName(0, "Back.bmp");
            // 
            // pbNext
            // 
            this.pbNext.ImageIndex = 0;
            this.pbNext.ImageList = this.imageListForward;
            this.pbNext.Location = new System.Drawing.Point(349, 0);
            this.pbNext.Name = "pbNext";
            this.pbNext.Size = new System.Drawing.Size(24, 23);
            this.pbNext.TabIndex = 13;
            this.pbNext.UseVisualStyleBackColor = true;
            this.pbNext.Click += new System.EventHandler(this.pbNext_Click);
            // 
            // imageListForward
            // 
            this.imageListForward.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListForward.ImageStream")));
            this.imageListForward.TransparentColor = System.Drawing.Color.White;
            this.imageListForward.Images.SetKeyName(0, "Forward.bmp");
            // 
            // pbFF
            // 
            this.pbFF.ImageIndex = 0;
            this.pbFF.ImageList = this.imageListFF;
            this.pbFF.Location = new System.Drawing.Point(352, 0);
            this.pbFF.Name = "pbFF";
            this.pbFF.Size = new System.Drawing.Size(24, 23);
            this.pbFF.TabIndex = 33;
            this.pbFF.UseVisualStyleBackColor = true;
            this.pbFF.Click += new System.EventHandler(this.pbFF_Click);
            // 
            // imageListFF
            // 
            this.imageListFF.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListFF.ImageStream")));
            this.imageListFF.TransparentColor = System.Drawing.Color.White;
            this.imageListFF.Images.SetKeyName(0, "FF.bmp");
            // 
            // pbRW
            // 
            this.pbRW.ImageIndex = 0;
            this.pbRW.ImageList = this.imageListRW;
            this.pbRW.Location = new System.Drawing.Point(352, 0);
            this.pbRW.Name = "pbRW";
            this.pbRW.Size = new System.Drawing.Size(24, 23);
            this.pbRW.TabIndex = 34;
            this.pbRW.UseVisualStyleBackColor = true;
            this.pbRW.Click += new System.EventHandler(this.pbRW_Click);
            // 
            // imageListRW
            // 
            this.imageListRW.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListRW.ImageStream")));
            this.imageListRW.TransparentColor = System.Drawing.Color.White;
            this.imageListRW.Images.SetKeyName(0, "RW.bmp");
            // 
            // imageListEnd
            // 
            this.imageListEnd.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListEnd.ImageStream")));
            this.imageListEnd.TransparentColor = System.Drawing.Color.White;
            this.imageListEnd.Images.SetKeyName(0, "End.bmp");
            // 
            // imageListStart
            // 
            this.imageListStart.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListStart.ImageStream")));
            this.imageListStart.TransparentColor = System.Drawing.Color.White;
            this.imageListStart.Images.SetKeyName(0, "Start.bmp");
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.pbPlayPause);
            this.panel1.Controls.Add(this.pbNext);
            this.panel1.Controls.Add(this.pbRW);
            this.panel1.Controls.Add(this.pbPrevious);
            this.panel1.Controls.Add(this.pbFF);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(45, 47);
            this.panel1.TabIndex = 37;
            // 
            // pbPlayPause
            // 
            this.pbPlayPause.Location = new System.Drawing.Point(0, 0);
            this.pbPlayPause.Mode = UIControls.StyledControls.PlaybackButton.ButtonType.PlayPauseButton;
            this.pbPlayPause.Name = "pbPlayPause";
            this.pbPlayPause.Size = new System.Drawing.Size(45, 47);
            this.pbPlayPause.TabIndex = 35;
            this.pbPlayPause.Click += new System.EventHandler(this.pbPlayPause_Click);
            // 
            // PlaybackButtonsControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(250)))), ((int)(((byte)(156)))));
            this.Controls.Add(this.panel1);
            this.MaximumSize = new System.Drawing.Size(45, 47);
            this.MinimumSize = new System.Drawing.Size(45, 47);
            this.Name = "PlaybackButtonsControl";
            this.Size = new System.Drawing.Size(45, 47);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        private void pbNext_Click(object sender, EventArgs e)
        {
            // Since a next means we full-stop
            pbPlayPause.Mode = UIControls.StyledControls.PlaybackButton.ButtonType.PauseButton;
            if (PlaybackOperationEvent != null) PlaybackOperationEvent(PlaybackOperationType.Next);
        }

        private void pbPlayPause_Click(object sender, EventArgs e)
        {
            if (PlaybackOperationEvent != null)
            {
                // PauseButton mode is the paused state, so a click starts playback and switches
                // the button to PlayButton. Nothing changes if no handler is attached.
                if (pbPlayPause.Mode == UIControls.StyledControls.PlaybackButton.ButtonType.PauseButton) // button shows Play
                {
                    pbPlayPause.Mode = UIControls.StyledControls.PlaybackButton.ButtonType.PlayButton;
                    PlaybackOperationEvent(PlaybackOperationType.Play);
                }
                else // button shows Pause
                {
                    pbPlayPause.Mode = UIControls.StyledControls.PlaybackButton.ButtonType.PauseButton;
                    PlaybackOperationEvent(PlaybackOperationType.Pause);
                }
            }
        }

        private void pbPrevious_Click(object sender, EventArgs e)
        {
            // Since a previous means we full-stop
            pbPlayPause.Mode = UIControls.StyledControls.PlaybackButton.ButtonType.PauseButton;
            if (PlaybackOperationEvent != null) PlaybackOperationEvent(PlaybackOperationType.Previous);
        }

        private void pbFF_Click(object sender, EventArgs e)
        {
            // When we FF and RW, we play
            pbPlayPause.Mode = UIControls.StyledControls.PlaybackButton.ButtonType.PlayButton;
            if (PlaybackOperationEvent != null) PlaybackOperationEvent(PlaybackOperationType.FF);
        }

        private void pbEnd_Click(object sender, EventArgs e)
        {
            // Since this operation full stops
            pbPlayPause.Mode = UIControls.StyledControls.PlaybackButton.ButtonType.PauseButton;
            if (PlaybackOperationEvent != null) PlaybackOperationEvent(PlaybackOperationType.End);
        }

        private void pbRW_Click(object sender, EventArgs e)
        {
            // When we FF and RW, we play
            pbPlayPause.Mode = UIControls.StyledControls.PlaybackButton.ButtonType.PlayButton;
            if (PlaybackOperationEvent != null) PlaybackOperationEvent(PlaybackOperationType.RW);
        }

        private void pbStart_Click(object sender, EventArgs e)
        {
            // Since this operation full stops
            pbPlayPause.Mode = UIControls.StyledControls.PlaybackButton.ButtonType.PauseButton;
            if (PlaybackOperationEvent != null) PlaybackOperationEvent(PlaybackOperationType.Start);
        }

        /// <summary>
        /// Puts the play/pause button into its paused state
        /// </summary>
        internal void ForcePaused()
        {
            pbPlayPause.Mode = UIControls.StyledControls.PlaybackButton.ButtonType.PauseButton;
        }

        /// <summary>
        /// Puts the play/pause button into its playing state
        /// </summary>
        internal void ForcePlaying()
        {
            pbPlayPause.Mode = UIControls.StyledControls.PlaybackButton.ButtonType.PlayButton;
        }

        /// <summary>
        /// Does this control display in cut-down mode (which hides the FF/RW and previous/next buttons)
        /// or full playback controls?
        /// </summary>
        public bool UseCutDownMode
        {
            get
            {
                return m_bCutDown;
            }
            set
            {
                m_bCutDown = value;
                ApplyMode();
            }
        }

        /// <summary>
        /// Applies the visible/invisible traits to relevant controls
        /// </summary>
        private void ApplyMode()
        {
            pbFF.Visible = !m_bCutDown;
            pbRW.Visible = !m_bCutDown;
            pbPrevious.Visible = !m_bCutDown;
            pbNext.Visible = !m_bCutDown;
            // In cut-down mode, only the play/pause button remains visible, and the panel docks to
            // the bottom. Otherwise it docks to the right.
            if (m_bCutDown)
            {
                panel1.Dock = DockStyle.Bottom;
            }
            else
            {
                panel1.Dock = DockStyle.Right;
            }
        }
    }
}
