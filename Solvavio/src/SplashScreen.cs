/*
 * Shows a splash image in a borderless layered popup and fakes per-pixel transparency by painting
 * the image over a copy of the screen pixels behind the window. CreateParams makes the window a
 * layered popup, OnHandleCreated sets it fully opaque on NT 5.0 and later, and ShowNoActivate
 * places and shows it without taking focus. Each background paint grabs the screen behind the
 * window, alpha-blends the image onto it in locked bitmap memory and draws the result, so the
 * image's own alpha channel decides what shows through.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Solvavio
{
    // Provides 32 bit alpha blending on 2000/XP.
    public class SplashScreen : Form
    {
        struct RECT {
            public int left, top, right, bottom;
        }

        private const int LWA_ALPHA = 0x00000002;
        private const int SWP_NOACTIVATE = 0x0010;
        private const int SWP_SHOWWINDOW = 0x0040;
        private const int SRCCOPY = 0x00CC0020;
        private const int WS_EX_LAYERED = 0x00080000;
        private const int WS_POPUP = unchecked((int)0x80000000);

        [DllImport("user32.dll", ExactSpelling=true, CharSet=CharSet.Auto)]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindowDC(IntPtr hwnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDesktopWindow();

        [DllImport("gdi32.dll")]
        private static extern int GetPixel(IntPtr hdc, int x, int y);

        [DllImport("gdi32.dll")]
        private static extern int SetPixel(IntPtr hdc, int x, int y, int color);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int x, int y, int cx, int cy, int flags);
        
        [DllImport("user32.dll", ExactSpelling=true, CharSet=CharSet.Auto, SetLastError=true)]
        private static extern bool SetLayeredWindowAttributes(IntPtr hwnd, int crKey, byte bAlpha, int dwFlags);

        [DllImport("user32.dll", ExactSpelling=true, CharSet=CharSet.Auto)]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
        
        [DllImport("gdi32.dll", ExactSpelling=true, CharSet=CharSet.Auto)]
        private static extern bool BitBlt(IntPtr hDC, int x, int y, int nWidth, int nHeight, IntPtr hSrcDC, int xSrc, int ySrc, int dwRop);

        private Image splashImage = null;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The image is kept by reference, read on every background paint and not disposed by this
        /// form.
        /// </summary>
        public SplashScreen(Image splashImage)
        {
            ShowInTaskbar = false;
            this.splashImage = splashImage;
        }

        public void ShowNoActivate(System.Drawing.Rectangle desktopBounds)
        {
            // A zero insert-after handle puts the window at the top of the z-order; SWP_NOACTIVATE
            // shows it without taking focus from the active window.
            SetWindowPos(Handle, 0, desktopBounds.X, desktopBounds.Y, desktopBounds.Width, desktopBounds.Height, SWP_NOACTIVATE | SWP_SHOWWINDOW);
        }

        /// <summary>
        /// Needs the project built with unsafe code allowed. Only the overlap of the window
        /// rectangle and the image is blended; image pixels outside it keep their own values.
        /// </summary>
        protected override unsafe void OnPaintBackground(PaintEventArgs pevent)
        {
            RECT r;
            GetWindowRect(Handle, out r);
            // The window rectangle is in screen coordinates, and r.left and r.top also serve as
            // the origin of the screen copy below.
            int width = Math.Min(r.right - r.left, splashImage.Width);
            int height = Math.Min(r.bottom - r.top, splashImage.Height);
            
            // The desktop window's DC covers the whole screen, so copying from (r.left, r.top)
            // captures what lies behind this window.
            IntPtr desktophDC = GetWindowDC(GetDesktopWindow());

            // Blending works on a copy so the caller's image is never altered.
            Bitmap baseBitmap = new Bitmap(splashImage);

            Bitmap overlayBitmap = new Bitmap(splashImage.Width, splashImage.Height, PixelFormat.Format32bppArgb);
            Graphics bgfx = Graphics.FromImage(overlayBitmap);
            IntPtr hDC = bgfx.GetHdc();
            // SRCCOPY copies the screen pixels unchanged into the 32-bit overlay.
            BitBlt(hDC, 0, 0, overlayBitmap.Width, overlayBitmap.Height, desktophDC, r.left, r.top, SRCCOPY);
            bgfx.ReleaseHdc(hDC);
            bgfx.Dispose();
            
            ReleaseDC(GetDesktopWindow(), desktophDC);

            // Both bitmaps are locked as 32bpp ARGB, whose bytes lie in memory as blue, green,
            // red, alpha.
            BitmapData dstData = baseBitmap.LockBits(new Rectangle(0,0,splashImage.Width,splashImage.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            BitmapData srcData = overlayBitmap.LockBits(new Rectangle(0,0,overlayBitmap.Width,overlayBitmap.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < height; y++) {
                byte* dptr = (byte*)dstData.Scan0 + y * dstData.Stride;
                byte* sptr = (byte*)srcData.Scan0 + y * srcData.Stride;
                for (int x = 0; x < width; x++) {
                    // The s-prefixed bytes come from the splash copy (dptr) and the d-prefixed
                    // ones from the screen copy (sptr).
                    byte sb = *(dptr + x*4), sg = *(dptr + (x*4)+1), sr = *(dptr + (x*4)+2), sa = *(dptr + (x*4)+3);
                    // Opaque pixels are left alone; every other pixel ends up opaque, either
                    // replaced by the screen colour when alpha is 0 or mixed with it.
                    if (sa != 255) {
                        byte db = *(sptr + x*4), dg = *(sptr + (x*4)+1), dr = *(sptr + (x*4)+2);
                        *(dptr + (x*4)+3) = (byte)255;
                        if (sa == 0) {
                            *(dptr + x*4) = db;
                            *(dptr + (x*4)+1) = dg;
                            *(dptr + (x*4)+2) = dr;
                        }
                        else {
                            // Linear mix from screen toward image: with sa = 128, sr = 200 and dr
                            // = 100, opacity is about 0.502 and outr = 100 + (int)(100 * 0.502) =
                            // 150.
                            float opacity = sa / 255f;
                            int outr = dr + (int)((sr - dr) * opacity);
                            int outg = dg + (int)((sg - dg) * opacity);
                            int outb = db + (int)((sb - db) * opacity);

                            *(dptr + x*4) = (byte)outb;
                            *(dptr + (x*4)+1) = (byte)outg;
                            *(dptr + (x*4)+2) = (byte)outr;
                        }
                    }
                }
            }
            
            overlayBitmap.UnlockBits(srcData);
            baseBitmap.UnlockBits(dstData);
            
            // Drawn unscaled at the client origin, which for a borderless popup is the window's
            // top-left corner.
            pevent.Graphics.DrawImageUnscaled(baseBitmap, 0, 0);
            
            baseBitmap.Dispose();
            overlayBitmap.Dispose();
        }

        /// <summary>
        /// True on the NT platform at version 5.0 or above.
        /// </summary>
        internal static bool Is2K()
        {
            bool rtn = false;
            
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                rtn = Environment.OSVersion.Version >= new Version(5, 0, 0, 0);

            return rtn;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            // Alpha 255 with LWA_ALPHA makes the layered window fully opaque, leaving all visible
            // transparency to the blend in OnPaintBackground.
            if (Is2K())
                SetLayeredWindowAttributes(Handle, 0, 255, LWA_ALPHA);
        }
        
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Assigning rather than OR-ing replaces every style bit from the base, giving a
                // popup with no caption or border.
                cp.Style = WS_POPUP;
                cp.ExStyle |= WS_EX_LAYERED;
                return cp;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if(disposing && (components != null)){
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Text = "SplashScreen";
        }
    }
}
