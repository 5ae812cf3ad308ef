using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace MediaCore
{
    /// <summary>
    /// A 24-bit image as the grabbers hand it over: rows of width * 3 bytes, blue, green and red per
    /// pixel, with nothing between rows. Row 0 is the first row of the data; for a grabbed frame that
    /// is the bottom of the picture, so callers flip the bitmap that ToBitmap makes.
    /// </summary>
    public class Rgb24
    {
        private readonly byte[] m_data;
        private readonly int m_width;
        private readonly int m_height;

        /// <summary>
        /// Wraps the data without copying it. It must hold at least width * height * 3 bytes.
        /// </summary>
        public Rgb24(byte[] data, int width, int height)
        {
            if (data == null || data.Length < width * height * 3)
                throw new ArgumentException("Rgb24: the data is smaller than the image");
            m_data = data;
            m_width = width;
            m_height = height;
        }

        public Size Size
        {
            get { return new Size(m_width, m_height); }
        }

        public Bitmap ToBitmap()
        {
            Bitmap bmp = new Bitmap(m_width, m_height, PixelFormat.Format24bppRgb);
            BitmapData bits = bmp.LockBits(new Rectangle(0, 0, m_width, m_height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            try
            {
                // Bitmap rows are padded to four bytes, so the rows are copied one by one.
                for (int y = 0; y < m_height; y++)
                    Marshal.Copy(m_data, y * m_width * 3, bits.Scan0 + y * bits.Stride, m_width * 3);
            }
            finally
            {
                bmp.UnlockBits(bits);
            }
            return bmp;
        }

        /// <summary>
        /// Copies the bitmap, top row first, whatever its pixel format.
        /// </summary>
        public static Rgb24 FromBitmap(Bitmap bmp)
        {
            int width = bmp.Width, height = bmp.Height;
            byte[] data = new byte[width * height * 3];
            BitmapData bits = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                for (int y = 0; y < height; y++)
                    Marshal.Copy(bits.Scan0 + y * bits.Stride, data, y * width * 3, width * 3);
            }
            finally
            {
                bmp.UnlockBits(bits);
            }
            return new Rgb24(data, width, height);
        }

        /// <summary>
        /// The image scaled to the given size (GDI+ interpolation).
        /// </summary>
        public Rgb24 Resize(int width, int height)
        {
            using (Bitmap source = ToBitmap())
            using (Bitmap scaled = new Bitmap(source, width, height))
            {
                return FromBitmap(scaled);
            }
        }

        /// <summary>
        /// A copy of the part of the image inside rect. A rect reaching past the edges gives only the
        /// part inside, so its Size is then smaller than rect's.
        /// </summary>
        public Rgb24 Clip(Rectangle rect)
        {
            rect.Intersect(new Rectangle(0, 0, m_width, m_height));
            byte[] data = new byte[rect.Width * rect.Height * 3];
            for (int y = 0; y < rect.Height; y++)
                Buffer.BlockCopy(m_data, ((rect.Top + y) * m_width + rect.Left) * 3, data, y * rect.Width * 3, rect.Width * 3);
            return new Rgb24(data, rect.Width, rect.Height);
        }

        /// <summary>
        /// Sum of absolute differences, over every byte, between section and the part of this image
        /// at region's top-left corner (the fractions of region are dropped). Section must fit there.
        /// </summary>
        public int GetPixelSAD(Rgb24 section, RectangleF region)
        {
            int left = (int)region.X, top = (int)region.Y, row = section.m_width * 3, sad = 0;
            for (int y = 0; y < section.m_height; y++)
            {
                int mine = ((top + y) * m_width + left) * 3, theirs = y * row;
                for (int x = 0; x < row; x++)
                    sad += Math.Abs(m_data[mine + x] - section.m_data[theirs + x]);
            }
            return sad;
        }
    }
}
