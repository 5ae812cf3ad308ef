/*
 * Context menu built from a menu definition looked up by ID, turning each definition item into a
 * ToolStrip item whose Tag holds that item. Clicks and submenu openings are re-raised as
 * AdvancedClick and AdvancedPopup with the definition item attached, and the menu becoming visible
 * raises AdvancedPopup with nulls. ChildByID finds the ToolStrip item for a definition ID so that
 * handlers can enable or disable it.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Braderio.UIBase;
using Braderio.UIBase.ApplicationConfiguration;
using ApplicationDefinition = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition;
using Valtania.ResourceManager;
using MenuItem = Valtania.ResourceManager.MenuItem;

namespace UIControls.StyledControls
{
	public class AdvancedContextMenu : ContextMenuStrip
	{
        public string ID
        {
            get { return m_id; }
        }
        private string m_id = "";

		/// <summary>
		/// Throws unless id names a ResourcedMenu in the application definition.
		/// </summary>
		public AdvancedContextMenu(string id)
		{
            m_id = id;
            ResourcedMenu menu = ApplicationDefinition.Menus[id] as ResourcedMenu;

            if (menu == null)
            {
                throw new Exception("Invalid Menu ID");
            }

            // The strip image is cut into square tiles as tall as the strip, e.g. a 64x16 strip
            // gives four 16x16 images; pure green pixels become transparent.
            if(menu.ImageList.Length > 0)
            {
                var imageList = new ImageList();
                imageList.TransparentColor = Color.FromArgb(0, 255, 0);

                var stripImage = ApplicationDefinition.Resources.GetResourceImage(menu.ImageList).Clone() as Image;
                imageList.ImageSize = new Size(stripImage.Height, stripImage.Height);
                imageList.Images.AddStrip(
                    stripImage
                );

                this.ImageList = imageList;
            }

            foreach (var item in menu.Items)
            {
                this.AddMenuItem(null, item);
            }

            this.VisibleChanged += new EventHandler(AdvancedContextMenu_VisibleChanged);
		}

		/// <summary>
		/// Popup is raised only when the menu is shown, not when it hides.
		/// </summary>
		void AdvancedContextMenu_VisibleChanged(object sender, EventArgs e)
		{
			if( this.Visible )
				AdvancedContextMenu_Popup( null, null );
		}

		/// <summary>
		/// Adds menuitem under parent, or at top level when parent is null, then recurses into its
		/// subitems. A text of "-" becomes a separator, which gets no handlers and whose subitems
		/// are not added. An ImageIndex of 0 or more needs the menu to have an image strip, since
		/// it indexes this.ImageList.
		/// </summary>
		void AddMenuItem( ToolStripMenuItem parent, MenuItem menuitem )
		{
			if( menuitem.Text == "-" )
			{
				ToolStripSeparator tss = new ToolStripSeparator();
				if (parent == null)
					this.Items.Add(tss);
				else
					parent.DropDownItems.Add(tss);
			}
			else
			{
                var tmi = new ToolStripMenuItem()
				{
					Text = menuitem.Text,
					Tag  = menuitem,
				};
			
				tmi.Click += new EventHandler( menuitem_Click );

				tmi.DropDownOpening += new EventHandler( tmi_DropDownOpening );

                if (menuitem.ImageIndex > -1)
                {
                    tmi.Image = this.ImageList.Images[menuitem.ImageIndex];
                }

				if (parent == null)
					this.Items.Add(tmi);
				else
					parent.DropDownItems.Add(tmi);

				foreach (var item in menuitem.SubItems)
				{
					this.AddMenuItem(tmi, item);
				}
			}
		}

		void tmi_DropDownOpening( object sender, EventArgs e )
		{
			OnAdvancedPopup( sender as ToolStripMenuItem, ( sender as ToolStripMenuItem ).Tag as MenuItem );
		}
			
		protected void menuitem_Click( object sender, EventArgs e )
		{
			OnAdvancedClick( sender as ToolStripMenuItem, ( sender as ToolStripMenuItem ).Tag as MenuItem );
		}

		private void AdvancedContextMenu_Popup( object sender, EventArgs e )
		{
			OnAdvancedPopup( null, null );
		}

		public event AdvancedContextMenuDelegate AdvancedClick;
		public event AdvancedContextMenuDelegate AdvancedPopup;

		protected void OnAdvancedClick( ToolStripMenuItem ui_item, MenuItem item )
        {
			if( AdvancedClick != null )
				AdvancedClick( this, ui_item, item );
        }

        protected void OnAdvancedPopup(ToolStripMenuItem ui_item, MenuItem item)
        {
			if( AdvancedPopup != null )
				AdvancedPopup( this, ui_item, item );
        }

        /// <summary>
        /// Searches depth-first in menu order, checking each item before its subitems and skipping
        /// separators; returns the first match, or null if none.
        /// </summary>
        public ToolStripMenuItem ChildByID(string id)
        {
            ToolStripMenuItem item = null;

            foreach (var entry in this.Items)
            {
                if (entry is ToolStripMenuItem)
                {
                    item = this.ChildByID((ToolStripMenuItem)entry, id);
                    if (item != null)
                        break;
                }
            }

            return item;
        }

        ToolStripMenuItem ChildByID(ToolStripMenuItem parent, string id)
        {
            if (parent.Tag is MenuItem)
            {
                if((parent.Tag as MenuItem).ID == id)
                {
                    return parent;
                }
            }

            ToolStripMenuItem item = null;
            foreach (var entry in parent.DropDownItems)
            {
                if (entry is ToolStripMenuItem)
                {
                    item = this.ChildByID((ToolStripMenuItem)entry, id);
                    if (item != null)
                        break;
                }
            }

            return item;
        }
	}
}
