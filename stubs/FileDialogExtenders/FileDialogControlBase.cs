// Stand-in for the FileDialogExtenders library, which extends the Windows XP open dialog with a
// side panel. Here the panel is not attached: ShowDialog shows a plain OpenFileDialog (MSDialog)
// with the settings made through the FileDlg* properties.
using System.ComponentModel;
using System.Windows.Forms;

namespace FileDialogExtenders
{
	public class Win32Types
	{
		public enum FolderViewMode
		{
			Default = 0,
			Icon = 1,
			SmallIcon = 2,
			List = 3,
			Details = 4,
			Thumbnails = 5,
			Tiles = 6
		}
	}

	public class FileDialogControlBase : UserControl
	{
		public delegate void PathChangedEventHandler(IWin32Window sender, string filePath);

		public event CancelEventHandler EventClosingDialog;
		public event PathChangedEventHandler EventFolderNameChanged;
		public event PathChangedEventHandler EventFileNameChanged;

		public OpenFileDialog MSDialog = new OpenFileDialog();

		public string FileDlgFilter { get; set; }
		public int FileDlgFilterIndex { get; set; }
		public string FileDlgInitialDirectory { get; set; }
		public string FileDlgFileName { get; set; }
		public string FileDlgCaption { get; set; }
		public string FileDlgOkCaption { get; set; }
		public bool FileDlgEnableOkBtn { get; set; }
		public bool FileDlgShowHelp { get; set; }
		public Win32Types.FolderViewMode FileDlgDefaultViewMode { get; set; }

		public virtual void OnPrepareMSDialog()
		{
		}

		public DialogResult ShowDialog(IWin32Window owner)
		{
			FileDlgExtenders.DialogSettings.Apply(this, MSDialog);
			DialogResult result = MSDialog.ShowDialog(owner);
			FileDlgFileName = MSDialog.FileName;
			return result;
		}
	}
}

namespace FileDlgExtenders
{
	internal static class DialogSettings
	{
		/// <summary>
		/// FileDlgFileName, FileDlgOkCaption, FileDlgEnableOkBtn and FileDlgDefaultViewMode are not
		/// applied, OnPrepareMSDialog is never called and the events are never raised.
		/// FileDialogExtenders, by contrast, uses them to shape the dialog it shows.
		/// </summary>
		public static void Apply(FileDialogExtenders.FileDialogControlBase control, OpenFileDialog dialog)
		{
			dialog.Filter = control.FileDlgFilter;
			dialog.FilterIndex = control.FileDlgFilterIndex;
			dialog.InitialDirectory = control.FileDlgInitialDirectory;
			dialog.Title = control.FileDlgCaption;
			dialog.ShowHelp = control.FileDlgShowHelp;
		}
	}
}
