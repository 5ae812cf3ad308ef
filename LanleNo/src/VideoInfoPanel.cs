/*
 * Shows a media file's properties in the docked property grid. Setting FileName loads whatever
 * MediaPlayer.GetFileProperties returns, then collapses the "Advanced" category; a null name
 * empties the grid.
 */
using System;
using System.Windows.Forms;
using MediaCore;

namespace LanleNo
{
    public partial class VideoInfoPanel : UserControl
    {
        private String filename = null;
        
        public VideoInfoPanel()
        {
            InitializeComponent();
        }

        public String FileName
        {
          get { return filename;}
        
          set
          {
            try
            {
              // Stored before loading, so the getter returns the new name even if loading throws.
              filename = value;
              if (filename == null)
              {
                propertyGrid1.SelectedObject = null;
              }
              else
              {
                 propertyGrid1.SelectedObject = MediaPlayer.GetFileProperties(filename);
                 CollapseSpecificCategory( "Advanced" );
              }
            }
            catch {}
          }
        }
        
        private void CollapseSpecificCategory( string categoryLabel )
        {
            try 
            {
                GridItem gridItem = propertyGrid1.SelectedGridItem;
                
                // Walks up from the selected item to the root, whose children are the categories
                // looked up by label.
                while( gridItem.Parent != null )
                    gridItem = gridItem.Parent;

                gridItem.GridItems[ categoryLabel ].Expanded = false;
            }
            catch {}
        }
    }
}
