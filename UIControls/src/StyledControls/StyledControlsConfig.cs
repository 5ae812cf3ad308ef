/*
 * Declares a delegate taking a sender, a ToolStripMenuItem and a resource-manager MenuItem.
 */
using System.Windows.Forms;
using Valtania.ResourceManager;
namespace UIControls.StyledControls
{
    public delegate void AdvancedContextMenuDelegate(object sender, ToolStripMenuItem ui_item, Valtania.ResourceManager.MenuItem item);
}
