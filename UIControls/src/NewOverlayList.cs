/*
 * Shows overlay rows in a styled list view with its own scrollbar, and turns context-menu commands
 * into move and delete events for the host. The popup event enables commands based on the current
 * selection, and the click event maps item IDs to the five events; the control changes no rows for
 * them itself. Clear leaves a single prompt row tagged "New", while SetSelectionByID matches only
 * rows whose Tag is an int.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;
using System.Windows;
using Solvavio.Interfaces;

using UIControls.StyledControls;
using Valtania.ResourceManager;
using ResID = UIControls.Properties.Resources;
using Braderio.UIBase.ApplicationConfiguration;
using ApplicationDefinition = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition;
using MenuItem = Valtania.ResourceManager.MenuItem;

namespace UIControls
{
	[System.Diagnostics.DebuggerDisplay("Control: NewOverlayList")]
	public partial class NewOverlayList : UserControl
    {
		/// <summary>
		/// Sorts ascending by the number in each row's second data entry; rows lacking that entry
		/// sort after rows that have it.
		/// </summary>
		public class OverlayListSorter : IComparer<StyledListView.ListItem>
		{
			public int Compare( StyledListView.ListItem x, StyledListView.ListItem y )
			{
				try
				{
					try
					{
						// Needs both rows to have a second entry; e.g. entries "12.5" and "3" put
						// 3 first.
						if( x.Data.Count > 1 && y.Data.Count > 1 )
						{
							System.Globalization.NumberFormatInfo info = new System.Globalization.NumberFormatInfo();
							info.CurrencyDecimalSeparator = ".";
							
							double xStart = Double.Parse( x.Data[1], info );
							double yStart = Double.Parse( y.Data[1], info );

							return xStart.CompareTo( yStart );
						}
					}
					catch
					{
					}

					// Reached when a row lacks a second entry or parsing threw; x goes first only
					// if it has a second entry.
					if( x.Data.Count > 1 )
						return -1;
					return 1;
				}
				catch
				{
					// If this check throws, e.g. because x is null, the two rows count as equal.
					return 0;
				}
			}
		}

		public NewOverlayList()
		{
			// Must run first, because the setup below uses the designer-created list and
			// scrollbar.
			InitializeComponent();

			lstData.SetScrollBar( sbData );

			lstData.ItemSorter = new OverlayListSorter();
			lstData.ColumnHeaders.Add( new StyledListView.ColumnHeader( "IDS_CONTENT_LIST_TITLE", 180 ) );
			lstData.ColumnHeaders.Add( new StyledListView.ColumnHeader( "IDS_START_LIST_TITLE", 61 ) );
			lstData.ColumnHeaders.Add( new StyledListView.ColumnHeader( "IDS_END_LIST_TITLE", 61 ) );

			var mnu = new NewOverlayListPopupMenu();
			mnu.AdvancedClick += new AdvancedContextMenuDelegate( mnu_AdvancedClick );
			mnu.AdvancedPopup += new AdvancedContextMenuDelegate(mnu_AdvancedPopup);
			lstData.ContextMenuStrip = mnu;
		}

        /// <summary>
        /// Runs when the menu shows and again whenever a submenu opens. The last row is never
        /// movable or deletable; e.g. with five rows and index 3 selected, MOVE_UP is enabled but
        /// MOVE_DOWN is not, since 3 &lt; 5 - 2 fails.
        /// </summary>
        void mnu_AdvancedPopup(object sender, ToolStripMenuItem ui_item, MenuItem item)
        {
            var mnu = sender as AdvancedContextMenu;

            // A menu built by ResetPopupMenu skips this block, so only DELETE is updated, and that
            // menu must contain a DELETE item.
            if (mnu is NewOverlayListPopupMenu)
            {
                mnu.ChildByID("MOVE_TOP").Enabled = (lstData.SelectedIndex > 0 && lstData.SelectedIndex != lstData.ListItems.Count - 1);
                mnu.ChildByID("MOVE_UP").Enabled = (lstData.SelectedIndex > 0 && lstData.SelectedIndex != lstData.ListItems.Count - 1);
                mnu.ChildByID("MOVE_DOWN").Enabled = (lstData.SelectedIndex >= 0 && lstData.SelectedIndex < lstData.ListItems.Count - 2);
                mnu.ChildByID("MOVE_BOTTOM").Enabled = (lstData.SelectedIndex < lstData.ListItems.Count - 2);
            }

            mnu.ChildByID("DELETE").Enabled = (lstData.SelectedIndex >= 0 && lstData.SelectedIndex != lstData.ListItems.Count - 1);
        }

		void mnu_AdvancedClick( object sender, ToolStripMenuItem ui_item, MenuItem item )
        {
		    // IDs without a case are ignored.
		    var id = item.ID;

            switch (id)
            {
                case "MOVE_UP":
                    OnListMoveUpRequested();
                    break;

                case "MOVE_DOWN":
                    OnListMoveDownRequested();
                    break;

                case "MOVE_TOP":
                    OnListMoveTopRequested();
                    break;

                case "MOVE_BOTTOM":
                    OnListMoveBottomRequested();
                    break;

                case "DELETE":
                    OnListDeleteRequested();
                    break;
            }
        }
		
		[Browsable( true ), Description( "Information contained within the overlay list" )]
		public StyledListView ListView
		{
			get
			{
				return lstData;
			}
		}

		[Description( "Triggered when the list needs to move up in the stack" )]
		public event EventHandler ListMoveUpRequested;

		[Description( "Triggered when the list needs to move down in the stack" )]
		public event EventHandler ListMoveDownRequested;
		
		[Description( "Triggered when the list needs to move to the top of the stack" )]
		public event EventHandler ListMoveTopRequested;
		
		[Description( "Triggered when the list needs to move to the bottom of the stack" )]
		public event EventHandler ListMoveBottomRequested;

		[Description( "Triggered when the list needs to be deleted" )]
		public event EventHandler ListDeleteRequested;

		private void OnListMoveUpRequested()
		{
			if ( ListMoveUpRequested != null )
				ListMoveUpRequested( this, new EventArgs() );
		}

		private void OnListMoveDownRequested()
		{
			if ( ListMoveDownRequested != null )
				ListMoveDownRequested( this, new EventArgs() );
		}

		private void OnListMoveTopRequested()
		{
			if ( ListMoveTopRequested != null )
				ListMoveTopRequested( this, new EventArgs() );
		}

		private void OnListMoveBottomRequested()
		{
			if ( ListMoveBottomRequested != null )
				ListMoveBottomRequested( this, new EventArgs() );
		}

		private void OnListDeleteRequested()
		{
			if ( ListDeleteRequested != null )
				ListDeleteRequested( this, new EventArgs() );
		}
		
		[Browsable( true ), Description( " Sets the list selection by ID " )]
		public void SetSelectionByID( int id )
		{
			// Keeps scanning after a match, so the last matching row is selected; with no match
			// the selection is unchanged, and errors from a row are swallowed.
			for( int i = 0; i < lstData.ListItems.Count; i++ )
			{
				try
				{
					StyledListView.ListItem item = lstData.ListItems[i] as StyledListView.ListItem;
					if( item.Tag is int )
						if( (int)item.Tag == id )
							lstData.SelectedIndex = i;
				}
				catch
				{
				}
			}
		}

		[Browsable( true ), Description( "Clears the list contents" )]
		public void Clear()
		{
			// Every clear ends with exactly one row: the prompt placeholder, drawn in italic
			// silver.
			lstData.ListItems.Clear();

			StyledListView.ListItem item = new StyledListView.ListItem( ApplicationDefinition.StringTable["IDS_ADD_NEW_LIST_PROMPT"] );
			item.Styles[0] = new StyledListView.ListStyle( new Font( "Trebuchet", 8, System.Drawing.FontStyle.Italic ), Color.Silver );	
			// A string tag keeps this row out of SetSelectionByID matches.
			item.Tag = "New";

			lstData.ListItems.Add( item );
		}

        /// <summary>
        /// Having its own type lets the popup handler tell the default menu apart from one made by
        /// ResetPopupMenu.
        /// </summary>
        private class NewOverlayListPopupMenu : AdvancedContextMenu
        {
            public NewOverlayListPopupMenu() : base("NewOverlayListPopupMenu") { }
        }			

        public void ResetPopupMenu(string menu_id)
        {
            // Throws if menu_id is not a known menu; the same click and popup handlers as the
            // default menu are attached.
            var mnu = new AdvancedContextMenu(menu_id);
            mnu.AdvancedClick += new AdvancedContextMenuDelegate(mnu_AdvancedClick);
            mnu.AdvancedPopup += new AdvancedContextMenuDelegate(mnu_AdvancedPopup);
            lstData.ContextMenuStrip = mnu;
        }
    }
}
