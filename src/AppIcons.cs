/*
 * Draws a 32×32 status glyph with GDI+ and packs it by hand into an in-memory .ico, so no file is
 * needed. CreateStatusIcon paints a filled disc with three white blocks joined by lines, can
 * overlay a ringed dot, and then hands the bitmap to ToIcon, which writes the header, bottom-up
 * 32-bit pixels and an empty mask.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace LANKeeperMini
{
    public static class AppIcons
    {
        /// <summary>
        /// Serves as width, height and the basis of every size in the header; ToIcon writes it as a
        /// single byte, so it must stay below 256.
        /// </summary>
        private const int IconSize = 32;

        public static Icon CreateStatusIcon()
        {
            return CreateStatusIcon(Color.Empty);
        }

        public static Icon CreateStatusIcon(Color dot)
        {
            using (Bitmap bmp = new Bitmap(IconSize, IconSize))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);
                    using (SolidBrush bg = new SolidBrush(Color.FromArgb(37, 99, 235)))
                    using (SolidBrush node = new SolidBrush(Color.White))
                    using (Pen link = new Pen(Color.White, 2.5f))
                    {
                        g.FillEllipse(bg, 1, 1, 30, 30);
                        g.DrawLine(link, 16, 10, 16, 16);
                        g.DrawLine(link, 9, 16, 23, 16);
                        g.DrawLine(link, 9, 16, 9, 21);
                        g.DrawLine(link, 23, 16, 23, 21);
                        g.FillRectangle(node, 12, 6, 8, 6);
                        g.FillRectangle(node, 5, 20, 8, 6);
                        g.FillRectangle(node, 19, 20, 8, 6);
                    }
                    // The dot spans 19..31 on both axes, over the lower-right block, and is drawn
                    // last so it sits on top.
                    if (!dot.IsEmpty)
                    {
                        using (SolidBrush dotBrush = new SolidBrush(dot))
                        using (Pen ring = new Pen(Color.FromArgb(11, 15, 23), 2f))
                        {
                            g.FillEllipse(dotBrush, 19, 19, 12, 12);
                            g.DrawEllipse(ring, 19, 19, 12, 12);
                        }
                    }
                }
                return ToIcon(bmp);
            }
        }

        // A classic 32-bit .ico in memory: the Icon owns its image, so Dispose frees it without a GDI handle to destroy.
        private static Icon ToIcon(Bitmap bmp)
        {
            // Each mask row is padded to 4 bytes: (32+31)/32*4 = 4, so the image is 40 + 4096 +
            // 128 = 4264 bytes.
            int maskStride = ((IconSize + 31) / 32) * 4;
            int imageBytes = 40 + IconSize * IconSize * 4 + maskStride * IconSize;
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // ICONDIR holds reserved 0, type 1 (icon) and one image; the 16-byte entry follows
            // with size, no palette, planes and bit depth.
            w.Write((short)0);
            w.Write((short)1);
            w.Write((short)1);
            w.Write((byte)IconSize);
            w.Write((byte)IconSize);
            w.Write((byte)0);
            w.Write((byte)0);
            w.Write((short)1);
            w.Write((short)32);
            w.Write(imageBytes);
            // Image data begins after the 6-byte ICONDIR and the single 16-byte entry.
            w.Write(6 + 16);
            w.Write(40);
            w.Write(IconSize);
            // Icon bitmaps state double height because colour rows and mask rows are counted
            // together.
            w.Write(IconSize * 2);
            w.Write((short)1);
            w.Write((short)32);
            w.Write(0);
            w.Write(imageBytes - 40);
            w.Write(0);
            w.Write(0);
            w.Write(0);
            w.Write(0);
            // Rows are written bottom-up as bitmaps expect, each pixel in BGRA order, so alpha
            // carries the transparency.
            for (int y = IconSize - 1; y >= 0; y--)
            {
                for (int x = 0; x < IconSize; x++)
                {
                    Color c = bmp.GetPixel(x, y);
                    w.Write(c.B);
                    w.Write(c.G);
                    w.Write(c.R);
                    w.Write(c.A);
                }
            }
            // An all-zero mask marks every pixel as drawn, leaving the alpha bytes to decide what
            // shows.
            w.Write(new byte[maskStride * IconSize]);
            w.Flush();
            ms.Position = 0;
            return new Icon(ms);
        }
    }
}
