/*
 * Fills a drop-down-only combo box with the names of installed font families that offer regular,
 * bold, italic and underline styles. The list can be narrowed to names found in an embedded XML
 * resource. The constructor builds the list in preferred-only mode, and changing ShowOnlyPreferred
 * rebuilds it. The nested FontListManager loads that XML once, in its static constructor, into a
 * lower-cased name list so lookups ignore case. If the resource yields no document, no font counts
 * as preferred.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Xml;
using Braderio.UIBase.ApplicationConfiguration;
using System.Collections.Generic;

namespace UIControls
{
	public class FontComboBox : System.Windows.Forms.ComboBox
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Starts true to match the constructor's ResetFontList(true), so the setter's change check
		/// agrees with the list first shown.
		/// </summary>
		private bool m_bOnlyPreferred =true;

		public FontComboBox()
		{
			InitializeComponent();
			ResetFontList(true);
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion

		public bool ShowOnlyPreferred
		{
			get { return m_bOnlyPreferred; }
			set
			{
				// Only a real change rebuilds, so assigning the same value keeps the current
				// selection.
				if (m_bOnlyPreferred != value)
				{
					m_bOnlyPreferred = value;
					ResetFontList( value );
				}
			}
		}

		/// <summary>
		/// Rebuilds Items from scratch. It adds each qualifying name in the order
		/// FontFamily.Families returns them, then selects the first entry or disables the control
		/// when none qualified. Any exception is caught and ignored, leaving whatever was added
		/// before it.
		/// </summary>
		private void ResetFontList( bool onlyPreferred )
		{
			try
			{
				this.Items.Clear();

				FontFamily[] rgFonts = FontFamily.Families;
				foreach (FontFamily ff in rgFonts)
				{
					bool bValid = true;
					// Each check short-circuits once a style is missing; a family lacking any of
					// the four is skipped.
					bValid = bValid && ff.IsStyleAvailable( FontStyle.Regular );
					bValid = bValid && ff.IsStyleAvailable( FontStyle.Bold );
					bValid = bValid && ff.IsStyleAvailable( FontStyle.Italic );
					bValid = bValid && ff.IsStyleAvailable( FontStyle.Underline );

					if (bValid)
					{
						if (onlyPreferred)
						{
							if (FontListManager.IsFontPreferred(ff.Name))
								this.Items.Add( ff.Name );
						}
						else
						{
							this.Items.Add( ff.Name );
						}
					}
				}

				// Set after filling, so names can only be picked from the list, not typed.
				this.DropDownStyle = ComboBoxStyle.DropDownList;

				// With no entries there is nothing to select, so the control is disabled instead.
				if (Items.Count > 0)
					SelectedIndex = 0;
				else
					Enabled = false;
			}
			catch
			{
			}
		}

		internal class FontListManager
		{
			static XmlDocument doc = null;
			static List<string> fontList = null;

			static FontListManager()
			{
				doc = ApplicationDefinition.Resources.LoadXMLDocument("Resources.Resources.FontListDefinitions.PreferredFontList.xml");

				if (doc != null)
				{
					XmlElement root = doc.DocumentElement;
					XmlNodeList l = root.ChildNodes;

					fontList = new List<string>( l.Count );

					foreach (XmlNode n in l)
					{
						// Stores the first child node's value of each child element, lower-cased,
						// e.g. "Arial" is stored as "arial".
						fontList.Add( n.ChildNodes[0].Value.ToLower() );
					}
				}
			}

			/// <summary>
			/// Lower-cases the name before the lookup, so "ARIAL" matches a listed "Arial". Returns
			/// false when no list was loaded or on any exception.
			/// </summary>
			internal static bool IsFontPreferred(string fontName)
			{
				try
				{
					if (fontList != null)
					{
						return fontList.Contains( fontName.ToLower() );
					}
				}
				catch
				{
				}

				return false;
			}
		}
	}
}
