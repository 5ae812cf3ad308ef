using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace Braderio.UIBase
{
	/// <summary>
	/// The Windows API calls the user interface makes. Regions are made and freed through
	/// System.Drawing, so their handles are those that Region.FromHrgn accepts.
	/// </summary>
	public class APICore
	{
		public const int WM_SETREDRAW = 0x000B;

		public enum Msgs
		{
			WM_SETREDRAW = APICore.WM_SETREDRAW
		}

		//---------------------------------------------------------------------

		[DllImport("user32.dll")]
		public static extern int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

		[DllImport("user32.dll")]
		public static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

		[DllImport("user32.dll")]
		public static extern int GetMenuItemCount(IntPtr hMenu);

		[DllImport("user32.dll")]
		public static extern bool RemoveMenu(IntPtr hMenu, int uPosition, int uFlags);

		[DllImport("user32.dll")]
		public static extern bool DrawMenuBar(IntPtr hWnd);

		//---------------------------------------------------------------------

		/// <summary>
		/// A rectangle from (left, top) to (right, bottom) with corners of the given ellipse size.
		/// </summary>
		public static IntPtr CreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height)
		{
			using (GraphicsPath path = new GraphicsPath())
			{
				path.AddArc(left, top, width, height, 180, 90);
				path.AddArc(right - width, top, width, height, 270, 90);
				path.AddArc(right - width, bottom - height, width, height, 0, 90);
				path.AddArc(left, bottom - height, width, height, 90, 90);
				path.CloseFigure();

				using (Region region = new Region(path))
				using (Bitmap bitmap = new Bitmap(1, 1))
				using (Graphics graphics = Graphics.FromImage(bitmap))
				{
					return region.GetHrgn(graphics);
				}
			}
		}

		//---------------------------------------------------------------------

		public static bool DeleteObject(IntPtr handle)
		{
			new Region().ReleaseHrgn(handle);
			return true;
		}
	}
}
