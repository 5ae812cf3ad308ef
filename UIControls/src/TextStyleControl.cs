/*
 * Edits a text style made of font, style, text colour, back colour, animation name and an outline
 * flag, with a live preview label. The outer control forwards every property to the nested
 * Implementation given to the base constructor, and Implementation finds its child controls by
 * name. TextProperties carries the values in and out and can be read from an XmlNode or written
 * and read through IXmlSerializable. Setting Value raises the `setting` flag, so the animation
 * combo box changes it causes do not raise AnimationChanged. User changes reach subscribers
 * through OnAnimationChanged.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Valtania.ResourceManager;
using Braderio.UIBase;

namespace UIControls
{
	public class TextStyleControl : ControlBase
	{
		#region Constructor
		public TextStyleControl()
			: base("ctlTextStyleControl", new Implementation())
		{
			DoubleBuffered = true;
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			UpdateStyles();
		}
		#endregion

		#region Properties
		public bool ShowTransparentBackColor
		{
			get { return Impl.ShowTransparentBackColor; }
			set { Impl.ShowTransparentBackColor = value; }
		}

		public bool ShowOutlineOption
		{
			get { return Impl.ShowOutlineOption; }
			set { Impl.ShowOutlineOption = value; }
		}

		/// <summary>
		/// The `as` cast yields null if Functionality is not an Implementation; the constructor
		/// passes one to the base.
		/// </summary>
		private Implementation Impl
		{
			get { return Functionality as Implementation; }
		}
		#endregion

		#region Methods
		public void InitializeAnimationList(string[] list)
		{
			Impl.InitializeAnimationList(list);
		}

		public TextProperties Value
		{
			get { return Impl.Value; }
			set { Impl.Value = value; }
		}

		public bool StyleSimplified
		{
			get { return Impl.StyleSimplified; }
			set { Impl.StyleSimplified = value; }
		}
		#endregion

		#region NESTED CLASS - TextProperties
		/// <summary>
		/// The copying constructors give the copy its own Font clone. Style is kept apart from
		/// Font.Style and may differ from it.
		/// </summary>
		[Serializable]
		public class TextProperties : ICloneable, IXmlSerializable
		{
			public Font Font;
			public FontStyle Style;
			public Color TextColor;
			public Color BackColor;
			public string Animation;
			public bool Outline;

			public TextProperties()
			{
			}

			public TextProperties(XmlNode elem)
			{
				// Expects a TextProperties child whose elements each hold a text node as their
				// first child. Only Outline may be absent, and then it stays false.
				elem = elem["TextProperties"];
				BackColor = ParseColor(elem["BackColor"].ChildNodes[0].Value);
				TextColor = ParseColor(elem["TextColor"].ChildNodes[0].Value);
				Style = (FontStyle)Enum.Parse(typeof(FontStyle), elem["Style"].ChildNodes[0].Value);
				// Only the family name is read, so the font is built at 1 point.
				Font  = new Font(elem["Font"].ChildNodes[0].Value, 1f);
				Animation = elem["Animation"].ChildNodes[0].Value;
				if (elem["Outline"] != null) Outline = bool.Parse(elem["Outline"].ChildNodes[0].Value);
			}

			public TextProperties(Font f, FontStyle fs, Color t, Color b,string anim)
				: this(f, fs, t, b, anim, false)
			{ }

			public TextProperties(Font f, FontStyle fs, Color t, Color b,string anim,bool outline)
			{
				// Clone gives the copy its own Font; String.Clone returns the same string
				// instance. A null font or animation throws here.
				Font = (Font)f.Clone();
				Style = fs;
				TextColor = t;
				BackColor = b;
				Animation = (string)anim.Clone();
				Outline = outline;
			}

			public TextProperties(TextProperties txt) 
				: this(txt.Font, txt.Style, txt.TextColor, txt.BackColor, txt.Animation,txt.Outline)
			{ }

			public object Clone()
			{
				return new TextProperties(this);
			}

			public XmlSchema GetSchema()
			{
				return null;
			}

			public void ReadXml(XmlReader reader)
			{
				// Reads the elements in the order WriteXml writes them. ReadElementString with a
				// name throws if the next element has another name.
				reader.ReadStartElement();
				Animation = reader.ReadElementString("Animation");
				BackColor = ParseColor(reader.ReadElementString("BackColor"));
				TextColor = ParseColor(reader.ReadElementString("TextColor"));
				// Unlike the XmlNode constructor, this builds the font at 10 points.
				Font  = new Font(reader.ReadElementString("Font"), 10f);
				Style = (FontStyle)Enum.Parse(typeof(FontStyle), reader.ReadElementString("Style"));
				Outline = bool.Parse(reader.ReadElementString("Outline"));
				reader.ReadEndElement();
			}

			public static Color ParseColor(string s)
			{
				// FromName returns a known colour for a recognised name. Otherwise a hex ARGB
				// string is tried: "ff0000ff" parses to -16776961, which is opaque blue. If both
				// fail, the unknown-named colour from FromName is returned.
				Color c = Color.FromName(s);
				int argb;
				if (!c.IsKnownColor && int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out argb))
					c = Color.FromArgb(argb);
				return c;
			}

			public void WriteXml(XmlWriter writer)
			{
				writer.WriteElementString("Animation", Animation);
				// Color.Name is a name for named colours; an unnamed colour is written as hex, which
				// ParseColor reads back as the same ARGB value.
				writer.WriteElementString("BackColor", BackColor.Name);
				writer.WriteElementString("TextColor", TextColor.Name);
				writer.WriteElementString("Font", Font.Name);
				// The Style element is taken from Font.Style, not from the Style field.
				writer.WriteElementString("Style", Enum.GetName(Font.Style.GetType(), Font.Style));
				// Boolean ToString gives "True" or "False", which bool.Parse accepts.
				writer.WriteElementString("Outline", Outline.ToString());
			}
		}
		#endregion

		#region IMPLEMENTATION Class
		private class Implementation : UIFunctionality
		{
			#region member variables
			/// <summary>
			/// Makes OnPostConstruction run its setup once, so repeated calls do not attach the
			/// event handlers twice.
			/// </summary>
			private bool m_done_pc = false;
			private bool m_bSimplified = false;	//is the user showing the simplified font textbox or not
			/// <summary>
			/// True while the Value setter runs, so programmatic combo box changes do not raise
			/// AnimationChanged.
			/// </summary>
			private bool setting = false;
			#endregion

			#region Named Controls
			/// <summary>
			/// Each named-control property looks its control up on every access and yields null if
			/// the name is missing or the type does not match.
			/// </summary>
			protected UIControls.StyledControls.TransparentLabel TransparentLabel0
			{
				get { return ControlByName("TransparentLabel0") as UIControls.StyledControls.TransparentLabel; }
			}

			protected UIControls.StyledControls.TransparentLabel TransparentLabel1
			{
				get { return ControlByName("TransparentLabel1") as UIControls.StyledControls.TransparentLabel; }
			}

			protected UIControls.StyledControls.TransparentLabel TransparentLabel2
			{
				get { return ControlByName("TransparentLabel2") as UIControls.StyledControls.TransparentLabel; }
			}

			protected UIControls.StyledControls.TransparentLabel TransparentLabel3
			{
				get { return ControlByName("TransparentLabel3") as UIControls.StyledControls.TransparentLabel; }
			}

			protected UIControls.StyledControls.TransparentLabel TransparentLabel4
			{
				get { return ControlByName("TransparentLabel4") as UIControls.StyledControls.TransparentLabel; }
			}

			protected UIControls.StyledControls.TransparentLabel TransparentLabel5
			{
				get { return ControlByName("TransparentLabel5") as UIControls.StyledControls.TransparentLabel; }
			}

			protected ComboBox animComboBox1
			{
				get { return ControlByName("animComboBox1") as ComboBox; }
			}

			protected FontComboBox fontComboBox1
			{
				get { return ControlByName("fontComboBox1") as FontComboBox; }
			}

			protected StyleComboBox styleComboBox1
			{
				get { return ControlByName("styleComboBox1") as StyleComboBox; }
			}

			protected ColorPicker colorPicker1
			{
				get { return ControlByName("colorPicker1") as ColorPicker; }
			}

			protected ColorPicker colorPicker2
			{
				get { return ControlByName("colorPicker2") as ColorPicker; }
			}

			protected Label lblPreview
			{
				get { return ControlByName("lblPreview") as Label; }
			}

			protected LinkLabel lnkMore
			{
				get { return ControlByName("lnkMore") as LinkLabel; }
			}

			protected CheckBox chkOutline
			{
				get { return ControlByName("chkOutline") as CheckBox; }
			}
			#endregion

			public override void OnPostConstruction()
			{
				base.OnPostConstruction();

				if (!m_done_pc)
				{
					m_done_pc = true;
					// The colours are set before the ValueChanged handlers are attached, so
					// UpdateLabel builds the first preview itself.
					colorPicker1.Value = Color.Black;
					colorPicker2.Value = Color.White;
					UpdateLabel();
					animComboBox1.SelectedIndexChanged += new EventHandler(animComboBox1_SelectedIndexChanged);
					fontComboBox1.SelectedIndexChanged += new EventHandler(fontComboBox1_SelectedIndexChanged);
					styleComboBox1.SelectedIndexChanged += new EventHandler(styleComboBox1_SelectedIndexChanged);
					colorPicker1.ValueChanged += new EventHandler(colorPicker1_ValueChanged);
					colorPicker2.ValueChanged += new EventHandler(colorPicker2_ValueChanged);
					lblPreview.BorderStyle = BorderStyle.Fixed3D;

					// The text colour can never be transparent; the back colour picker's option is
					// set by ShowTransparentBackColor.
					colorPicker1.ShowTransparent = false;

					m_bSimplified = false;
				}
			}

			private void fontComboBox1_SelectedIndexChanged(object sender, EventArgs e)
			{
				UpdateLabel();
			}

			private void styleComboBox1_SelectedIndexChanged(object sender, EventArgs e)
			{
				try
				{
					// The style items are FontStyle names. With no selection, or an unparsable
					// name, the exception is swallowed and the preview stays as it was.
					FontStyle fs = (FontStyle)Enum.Parse(typeof(FontStyle), styleComboBox1.SelectedItem.ToString());
					// This Font constructor keeps the current family and size and changes only the
					// style.
					lblPreview.Font = new Font(lblPreview.Font, fs);
				}
				catch { }
			}

			private void colorPicker1_ValueChanged(object sender, EventArgs e)
			{
				lblPreview.ForeColor = colorPicker1.Value;
			}

			private void colorPicker2_ValueChanged(object sender, EventArgs e)
			{
				lblPreview.BackColor = colorPicker2.Value;
			}

			private void UpdateLabel()
			{
				try
				{
					FontStyle fs = (FontStyle)Enum.Parse(typeof(FontStyle), styleComboBox1.SelectedItem.ToString());

					// The preview is always 12 points, so the Font that Value returns is 12 points
					// too.
					lblPreview.Font = new Font(fontComboBox1.SelectedItem.ToString(), 12f, fs);
					
					lblPreview.ForeColor = colorPicker1.Value;
					lblPreview.BackColor = colorPicker2.Value;
				}
				catch { }
			}

			public bool StyleSimplified
			{
				get { return m_bSimplified; }
				set
				{
					// chkOutline and colorPicker2 stay enabled in simplified mode.
					m_bSimplified = value;
					animComboBox1.Enabled = !value;
					fontComboBox1.Enabled = !value;
					styleComboBox1.Enabled = !value;
					colorPicker1.Enabled = !value;
					lnkMore.Enabled = !value;	//all fonts/preferred fonts
				}
			}

			public void InitializeAnimationList(string[] animationNames)
			{
				animComboBox1.Items.Clear();
				// A null list leaves the box empty with Enabled unchanged; an empty array disables
				// it. Selecting index 0 raises SelectedIndexChanged.
				if (animationNames != null)
				{
					animComboBox1.Items.AddRange(animationNames);

					if (animComboBox1.Items.Count > 0)
					{
						animComboBox1.Enabled = true;
						animComboBox1.SelectedIndex = 0;
					}
					else
					{
						animComboBox1.Enabled = false;
					}
				}
			}

			public TextProperties Value
			{
				get
				{
					// Built from the preview label and the controls, so an animation must be
					// selected or the SelectedItem access throws.
					TextProperties ret = new TextProperties();
					ret.Font = lblPreview.Font;
					ret.Style = lblPreview.Font.Style;
					ret.TextColor = lblPreview.ForeColor;
					ret.BackColor = lblPreview.BackColor;
					ret.Animation = animComboBox1.SelectedItem.ToString();
					ret.Outline = chkOutline.Checked;
					return ret;
				}
				set
				{
					setting = true;
					try
					{
						if (value != null)
						{
							// If the font is not in the current list, the list switches once
							// between preferred-only and all fonts before selecting.
							if (!fontComboBox1.Items.Contains(value.Font.Name)) lnkMore_LinkClicked(null, null);
							fontComboBox1.SelectedItem = value.Font.Name;
							styleComboBox1.SelectedItem = value.Style.ToString();
							colorPicker1.Value = value.TextColor;
							colorPicker2.Value = value.BackColor;
							chkOutline.Checked = value.Outline;
							// Rebuilds the preview from the combo box selections after every
							// control has been set.
							UpdateLabel();
							// An unknown animation name selects index 0.
							animComboBox1.SelectedIndex = GetAnimationIndex(value.Animation);
						}
					}
					catch { }
					// Runs after the catch, so the flag is cleared even if a step above throws.
					setting = false;
				}
			}

			public void lnkMore_LinkClicked(object sender, EventArgs e)
			{
				// Toggles between the preferred-only and the full font list, and sets the link
				// text from the string table to match.
				if (fontComboBox1.ShowOnlyPreferred)
				{
					lnkMore.Text = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_FONT_LIST_LESS"];
					fontComboBox1.ShowOnlyPreferred = false;
				}
				else
				{
					lnkMore.Text = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_FONT_LIST_MORE"];
					fontComboBox1.ShowOnlyPreferred = true;
				}
			}

			private int GetAnimationIndex(string animName)
			{
				//go searching for the animation name
				for (int i = 0; i < animComboBox1.Items.Count; i++)
				{
					string item = animComboBox1.Items[i].ToString();
					// CompareTo is a culture-sensitive comparison. A null name compares greater
					// than any string, so it never matches and the index falls back to 0.
					if (item.CompareTo(animName) == 0)
					{
						return i;
					}
				}

				return 0;
			}

			private void animComboBox1_SelectedIndexChanged(object sender, EventArgs e)
			{
				// Reaches the owning control through Parent cast to TextStyleControl.
				if (!setting)
				{
					(Parent as TextStyleControl).OnAnimationChanged(sender, e);
				}
			}

			public bool ShowTransparentBackColor
			{
				get { return colorPicker2.ShowTransparent; }
				set { colorPicker2.ShowTransparent = value; }
			}

			public bool ShowOutlineOption
			{
				get { return chkOutline.Visible; }
				set { chkOutline.Visible = value; }
			}
		}
		#endregion

		#region Animation Changed Event
		/// <summary>
		/// Raised only for animation selection changes made outside the Value setter, including the
		/// index-0 selection made by InitializeAnimationList.
		/// </summary>
		public event EventHandler AnimationChanged;
		private void OnAnimationChanged(object sender, EventArgs e)
		{
			if (AnimationChanged != null)
			{
				AnimationChanged(sender, e);
			}
		}
		#endregion
	}
}
