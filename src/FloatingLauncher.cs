/*
 * Shows a small borderless, always-on-top launcher icon that opens the shop on click and can be
 * dragged to a new spot. On Windows the form is a layered window: CompositeSticker renders the
 * brand image into a GDI+ bitmap, copies it into a top-down DIB section and pushes it with
 * UpdateLayeredWindow at a fixed partial opacity. On other platforms OnPaint draws the image
 * instead. LauncherPlacement turns saved "x,y" text into a location, clamps any location so part
 * of the icon stays on a working area, and writes the result back. Drag state lives in
 * LauncherDrag and is driven by the mouse handlers, capture changes and visibility changes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Elreza.ShopPC
{
    internal sealed class FloatingLauncher : Form
    {
        private const int LayeredWindowStyle = 0x00080000;
        /// <summary>
        /// This flag guards every user32 and gdi32 call and the layered style, so other runtimes
        /// fall back to ordinary painting.
        /// </summary>
        private static readonly bool Windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        /// <summary>
        /// 191 out of 255 draws the sticker at about 75% opacity.
        /// </summary>
        internal const byte StickerOpacity = 191;

        /// <summary>
        /// Mirrors the GDI bitmap header passed to CreateDIBSection; fields left at zero keep their
        /// default meaning.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BitmapInfoHeader
        {
            public uint Size;
            public int Width;
            public int Height;
            public ushort Planes;
            public ushort BitCount;
            public uint Compression;
            public uint SizeImage;
            public int XPelsPerMeter;
            public int YPelsPerMeter;
            public uint ColorsUsed;
            public uint ColorsImportant;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct BlendFunction
        {
            public byte Operation;
            public byte Flags;
            public byte Opacity;
            public byte AlphaFormat;
        }

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr window);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr window, int command);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UpdateLayeredWindow(IntPtr window, IntPtr destinationDc, IntPtr destination, ref Size size, IntPtr sourceDc, ref Point source, uint colorKey, ref BlendFunction blend, uint flags);

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern IntPtr CreateCompatibleDC(IntPtr dc);

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern IntPtr CreateDIBSection(IntPtr dc, ref BitmapInfoHeader info, uint usage, out IntPtr pixels, IntPtr section, uint offset);

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern IntPtr SelectObject(IntPtr dc, IntPtr item);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr item);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr dc);

        private readonly Action openShop;
        private readonly string positionFile;
        private readonly ToolTip hint = new ToolTip();
        private readonly LauncherDrag drag = new LauncherDrag();
        private readonly Image symbol;
        /// <summary>
        /// Records whether DisplayChanged is subscribed to the static SystemEvents event, so
        /// Dispose removes it only once.
        /// </summary>
        private bool attached;

        public FloatingLauncher(Action open, string file, Image brandSymbol)
        {
            openShop = open;
            positionFile = file;
            symbol = brandSymbol;
            Text = "다온샵 바로 열기";
            AccessibleName = "다온샵 상점관리 열기";
            AccessibleDescription = "클릭하면 상점관리를 열고, 드래그하면 아이콘 위치를 옮깁니다.";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            MaximizeBox = false;
            MinimizeBox = false;
            Cursor = Cursors.Hand;

            using (Graphics g = CreateGraphics())
                ClientSize = new Size((int)Math.Round(100f * g.DpiX / 96f), (int)Math.Round(100f * g.DpiX / 96f));
            // The saved position is loaded only after the size is known, because clamping depends
            // on the size.
            Location = LauncherPlacement.Load(positionFile, ClientSize, WorkingAreas());
            hint.SetToolTip(this, "다온샵 열기 · 드래그하여 이동");
            MouseDown += BeginDrag;
            MouseMove += MoveDrag;
            MouseUp += EndDrag;
            // Capture can be lost mid-drag without a MouseUp. This handler ends the drag without
            // opening the shop, but still saves a moved position.
            MouseCaptureChanged += delegate(object s, EventArgs e)
            {
                if (!Capture && drag.Active)
                {
                    bool moved = drag.Moved;
                    drag.Cancel();
                    Cursor = Cursors.Hand;
                    if (moved) SavePosition();
                }
            };
            // Hiding the form mid-drag drops the drag state and capture, so the next show starts
            // clean.
            VisibleChanged += delegate(object s, EventArgs e)
            {
                if (!Visible)
                {
                    drag.Cancel();
                    Capture = false;
                    Cursor = Cursors.Hand;
                }
            };
            // SystemEvents is static and keeps a reference to this handler, so Dispose must
            // unsubscribe or the form stays referenced.
            SystemEvents.DisplaySettingsChanged += DisplayChanged;
            attached = true;
        }

        /// <summary>
        /// Showing the launcher does not activate it, so focus stays in the current window.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                // Extra extended-style bits are ORed onto the base ones. The layered style is
                // added only on Windows, where CompositeSticker supplies the pixels.
                parameters.ExStyle |= 0x80 | 0x08000000;
                if (Windows) parameters.ExStyle |= LayeredWindowStyle;
                return parameters;
            }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x21)
            {
                // WM_MOUSEACTIVATE: answer MA_NOACTIVATE so no click
                // ever steals focus from the shop's web form.
                m.Result = new IntPtr(3);
                return;
            }
            base.WndProc(ref m);
        }

        private static Rectangle[] WorkingAreas()
        {
            // The primary screen is listed first, so Load's default uses the primary working area
            // and Constrain prefers it on ties.
            return Screen.AllScreens.OrderByDescending(delegate(Screen s) { return s.Primary; }).Select(delegate(Screen s) { return s.WorkingArea; }).ToArray();
        }

        public void Reveal(bool bringToFront = false)
        {
            if (IsDisposed) return;
            // The location is re-clamped first in case displays changed while the icon was hidden;
            // it is saved only when it actually moved.
            Point constrained = LauncherPlacement.Constrain(Location, Size, WorkingAreas());
            if (Location != constrained) { Location = constrained; SavePosition(); }
            // A form that Windows reports as not visible is also restored, even when Visible is
            // true.
            bool restore = !Visible || WindowState == FormWindowState.Minimized || Windows && IsHandleCreated && !IsWindowVisible(Handle);
            if (restore) WindowState = FormWindowState.Normal;
            // The sticker is composited before Show so the layered window has content when it
            // appears.
            if (Windows && (restore || bringToFront)) CompositeSticker();
            if (restore) Show();
            if (Windows && (restore || bringToFront))
            {
                ShowWindow(Handle, 4);
                // The Win32 show and z-order placement are repeated at the current bounds. TopMost
                // and Invalidate below then apply on every platform.
                SetWindowPos(Handle, new IntPtr(-1), Left, Top, Width, Height, 0x10 | 0x200 | 0x40);
            }
            if (restore || bringToFront) { TopMost = true; Invalidate(); }
        }

        public void ResetToScreen(Rectangle workingArea)
        {
            // Moves the icon to the default corner of the given area, saves it, and forces it to
            // the front even if it is already visible.
            Location = LauncherPlacement.Default(Size, workingArea);
            SavePosition();
            Reveal(true);
        }

        private void BeginDrag(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            // Drag positions come from Control.MousePosition in screen coordinates, not from
            // e.Location, because the form itself moves during the drag.
            drag.Begin(Control.MousePosition, Location, SystemInformation.DragSize);
            // Capture keeps mouse messages coming to this form after the pointer leaves the small
            // icon.
            Capture = true;
        }

        private void MoveDrag(object sender, MouseEventArgs e)
        {
            if (!drag.Active) return;
            Point desired = drag.Move(Control.MousePosition);
            // The icon stays put until Moved becomes true, so a click with slight jitter does not
            // move it.
            if (drag.Moved)
            {
                Cursor = Cursors.SizeAll;
                Location = LauncherPlacement.Constrain(desired, Size, WorkingAreas());
            }
        }

        private void EndDrag(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || !drag.Active) return;
            Point desired = drag.Move(Control.MousePosition);
            bool moved = drag.Moved;
            if (moved) Location = LauncherPlacement.Constrain(desired, Size, WorkingAreas());
            // Opening requires Finish to return true and the release point to lie inside the
            // client area, measured in form coordinates after the final move.
            bool open = drag.Finish() && ClientRectangle.Contains(e.Location);
            Capture = false;
            Cursor = Cursors.Hand;
            if (moved) SavePosition();
            // The launcher is hidden before openShop runs.
            if (open) { Hide(); openShop(); }
        }

        private void SavePosition() { LauncherPlacement.Save(positionFile, Location); }

        private void DisplayChanged(object sender, EventArgs e)
        {
            // The event may arrive off the UI thread, so the work is posted with BeginInvoke.
            // Catching InvalidOperationException covers the handle going away between the check
            // and the post.
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                BeginInvoke(new Action(delegate
                {
                    if (!IsDisposed)
                    {
                        Location = LauncherPlacement.Constrain(Location, Size, WorkingAreas());
                        SavePosition();
                    }
                }));
            }
            catch (InvalidOperationException) { }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // On Windows the visible pixels come from CompositeSticker, so only other platforms
            // draw here.
            if (!Windows) PaintBrand(e.Graphics, ClientSize, symbol);
        }

        /// <summary>
        /// Throws Win32Exception on any failed GDI or layered-window call. Whatever happens, the
        /// finally block restores the DC's previous bitmap, then deletes the DIB, then deletes the
        /// DC.
        /// </summary>
        private void CompositeSticker()
        {
            Size size = ClientSize;
            IntPtr screen = CreateCompatibleDC(IntPtr.Zero);
            if (screen == IntPtr.Zero) throw new Win32Exception();
            IntPtr bitmap = IntPtr.Zero;
            IntPtr old = IntPtr.Zero;
            try
            {
                // The negative height makes the DIB top-down, so raster row y lands on DIB row y;
                // 32 bits per pixel give rows of exactly Width*4 bytes.
                BitmapInfoHeader info = new BitmapInfoHeader
                {
                    Size = (uint)Marshal.SizeOf(typeof(BitmapInfoHeader)),
                    Width = size.Width,
                    Height = -size.Height,
                    Planes = 1,
                    BitCount = 32
                };
                IntPtr pixels;
                bitmap = CreateDIBSection(screen, ref info, 0, out pixels, IntPtr.Zero, 0);
                if (bitmap == IntPtr.Zero) throw new Win32Exception();
                using (Bitmap raster = RenderSticker(size, symbol))
                {
                    // The pixels are locked as premultiplied ARGB, the layout copied into the
                    // 32-bit DIB.
                    BitmapData data = raster.LockBits(new Rectangle(Point.Empty, size), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
                    try
                    {
                        // Rows are copied one at a time because the GDI+ stride can differ from
                        // the DIB's tight rows; a 150-pixel width gives 600-byte DIB rows.
                        byte[] row = new byte[size.Width * 4];
                        for (int y = 0; y < size.Height; y++)
                        {
                            Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                            Marshal.Copy(row, 0, IntPtr.Add(pixels, y * row.Length), row.Length);
                        }
                    }
                    finally { raster.UnlockBits(data); }
                }
                IntPtr previous = SelectObject(screen, bitmap);
                // SelectObject reports failure as zero or -1, so only a real previous handle is
                // stored for restoring.
                if (previous == IntPtr.Zero || previous == new IntPtr(-1)) throw new Win32Exception();
                old = previous;
                Point source = Point.Empty;
                // Only the opacity and the alpha format are set; the other blend fields stay zero.
                BlendFunction blend = new BlendFunction { Opacity = StickerOpacity, AlphaFormat = 1 };
                if (!UpdateLayeredWindow(Handle, IntPtr.Zero, IntPtr.Zero, ref size, screen, ref source, 0, ref blend, 2)) throw new Win32Exception();
            }
            finally
            {
                if (old != IntPtr.Zero) SelectObject(screen, old);
                if (bitmap != IntPtr.Zero) DeleteObject(bitmap);
                DeleteDC(screen);
            }
        }

        /// <summary>
        /// The caller owns the returned bitmap. If painting throws, the bitmap is disposed before
        /// the exception is rethrown.
        /// </summary>
        internal static Bitmap RenderSticker(Size size, Image brandSymbol)
        {
            Bitmap raster = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppPArgb);
            try
            {
                using (Graphics g = Graphics.FromImage(raster)) PaintBrand(g, size, brandSymbol);
                return raster;
            }
            catch { raster.Dispose(); throw; }
        }

        private static void PaintBrand(Graphics graphics, Size size, Image brandSymbol)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            using (ImageAttributes attributes = new ImageAttributes())
            {
                // Flipped tiling at the edges stops bicubic scaling from blending transparent
                // pixels in from outside the image.
                attributes.SetWrapMode(WrapMode.TileFlipXY);
                // The whole source image is stretched to the target size, whatever its aspect
                // ratio.
                graphics.DrawImage(
                    brandSymbol,
                    new Rectangle(Point.Empty, size),
                    0, 0, brandSymbol.Width, brandSymbol.Height,
                    GraphicsUnit.Pixel,
                    attributes);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (attached) { SystemEvents.DisplaySettingsChanged -= DisplayChanged; attached = false; }
                hint.Dispose();
                // The brand image passed to the constructor is disposed together with this form.
                symbol.Dispose();
            }
            base.Dispose(disposing);
        }
    }
    /// <summary>
    /// Holds the placement arithmetic and a small text file of the position. Read and write errors
    /// are ignored, so a bad or missing file leaves the default position in place.
    /// </summary>
    internal static class LauncherPlacement
    {
        public static Point Default(Size size, Rectangle area)
        {
            // Places the icon 24 pixels in from the left and 24 above the bottom, pulling it in
            // when the area is smaller. An area of 0,0,1920,1040 with a 100x100 icon gives (24,
            // 916).
            return new Point(
                area.Left + Math.Max(0, Math.Min(24, area.Width - size.Width)),
                Math.Max(area.Top, area.Bottom - size.Height - 24));
        }
        public static Point Constrain(Point desired, Size size, Rectangle[] areas)
        {
            // Keep at least 30% of the icon inside the nearest working area.
            if (areas == null || areas.Length == 0) return Point.Empty;
            Point best = Point.Empty;
            double bestDistance = Double.MaxValue;
            foreach (Rectangle area in areas)
            {
                if (area.Width <= 0 || area.Height <= 0) continue;
                // 30% of 100 is 30, so on area 0,0,1920,1040 x is kept within -70..1890 and y
                // within -70..1010; a desired (2000, 500) becomes (1890, 500). Areas with zero
                // width or height are skipped; if none remain, the result is Point.Empty.
                int visibleWidth = Math.Min(area.Width, Math.Max(1, size.Width * 3 / 10));
                int visibleHeight = Math.Min(area.Height, Math.Max(1, size.Height * 3 / 10));
                int x = Math.Max(area.Left - size.Width + visibleWidth, Math.Min(desired.X, area.Right - visibleWidth));
                int y = Math.Max(area.Top - size.Height + visibleHeight, Math.Min(desired.Y, area.Bottom - visibleHeight));
                double dx = x - desired.X, dy = y - desired.Y, distance = dx * dx + dy * dy;
                // Picks the area whose clamped point lies closest to the desired point. On a tie
                // the earlier area, with the primary first, wins.
                if (distance < bestDistance) { best = new Point(x, y); bestDistance = distance; }
            }
            return best;
        }
        public static Point Load(string file, Size size, Rectangle[] areas)
        {
            // With no screens, a 1024x768 area is assumed for the default position.
            Rectangle fallbackArea = areas != null && areas.Length > 0 ? areas[0] : new Rectangle(0, 0, 1024, 768);
            Point position = Default(size, fallbackArea);
            try
            {
                // Files over 80 bytes are ignored. A missing file throws FileNotFoundException, an
                // IOException, so the default is kept.
                if (new System.IO.FileInfo(file).Length <= 80)
                {
                    string[] parts = System.IO.File.ReadAllText(file).Split(',');
                    int x, y;
                    // Anything other than two integers separated by one comma keeps the default. A
                    // parsed value is still clamped before it is returned.
                    if (parts.Length == 2 && int.TryParse(parts[0], out x) && int.TryParse(parts[1], out y)) position = new Point(x, y);
                }
            }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
            return Constrain(position, size, areas);
        }
        public static void Save(string file, Point location)
        {
            try
            {
                // Writes "x,y" with invariant digits, the format Load reads back; failures are
                // dropped silently.
                System.IO.File.WriteAllText(file, location.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + ","
                    + location.Y.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
