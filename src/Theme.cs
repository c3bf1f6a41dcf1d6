/*
 * Holds the application's shared dark palette, fonts and drawing helpers as static members, so
 * forms and controls take their colors and fonts from one place. MethodColor maps a cooking method
 * name to an accent color, and MethodSurface blends that color toward Surface to make tinted
 * backgrounds. The Enable methods apply native dark styling through dwmapi and uxtheme, either at
 * once or when a window handle is created. RoundedRectangle and EnableDoubleBuffer support custom
 * painting.
 */
namespace Sylerix
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    public static class Theme
    {
        /// <summary>
        /// Surface is also the base color that MethodSurface blends from.
        /// </summary>
        public static readonly Color Background = Color.FromArgb(25, 28, 32);
        public static readonly Color Sidebar = Color.FromArgb(18, 21, 24);
        public static readonly Color SidebarHover = Color.FromArgb(48, 54, 59);
        public static readonly Color Surface = Color.FromArgb(35, 39, 43);
        public static readonly Color SurfaceMuted = Color.FromArgb(49, 54, 59);
        public static readonly Color Ink = Color.FromArgb(235, 239, 241);
        public static readonly Color Muted = Color.FromArgb(163, 173, 180);
        public static readonly Color Accent = Color.FromArgb(224, 105, 68);
        public static readonly Color AccentDark = Color.FromArgb(184, 77, 47);
        public static readonly Color Green = Color.FromArgb(48, 151, 128);
        public static readonly Color Border = Color.FromArgb(67, 74, 80);

        /// <summary>
        /// Each font is created once and held for the whole process; all five use the same face and
        /// differ only in size and weight.
        /// </summary>
        public static readonly Font BrandFont = new Font("Microsoft YaHei UI", 15F, FontStyle.Bold);
        public static readonly Font HeadingFont = new Font("Microsoft YaHei UI", 12F, FontStyle.Bold);
        public static readonly Font TitleFont = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold);
        public static readonly Font BodyFont = new Font("Microsoft YaHei UI", 8.5F, FontStyle.Regular);
        public static readonly Font SmallFont = new Font("Microsoft YaHei UI", 7.5F, FontStyle.Regular);

        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int valueSize);

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hwnd, string subAppName, string subIdList);

        /// <summary>
        /// Matches the name exactly; null is treated as empty and, like any unlisted name, gets the
        /// grey default. Names with the (火) suffix share their base name's color, and some
        /// different names share one color.
        /// </summary>
        public static Color MethodColor(string method)
        {
            switch (method ?? string.Empty)
            {
                case "混合": return Color.FromArgb(73, 132, 150);
                case "烤": case "烤(火)": return Color.FromArgb(205, 102, 55);
                case "炸": case "炸(火)": return Color.FromArgb(219, 154, 55);
                case "炒": case "炒(火)": return Color.FromArgb(205, 79, 73);
                case "烧": case "烧(火)": case "炖": return Color.FromArgb(138, 93, 151);
                case "蒸": case "蒸(火)": return Color.FromArgb(71, 143, 134);
                case "煮": case "煮(火)": return Color.FromArgb(64, 117, 172);
                case "发酵": return Color.FromArgb(111, 145, 70);
                case "低温烹调": case "水浴法(火)": return Color.FromArgb(68, 126, 135);
                case "和面": return Color.FromArgb(129, 108, 78);
                case "做面条": return Color.FromArgb(145, 119, 74);
                case "制作意大利面": return Color.FromArgb(166, 88, 113);
                case "制作果酱(火)": return Color.FromArgb(188, 72, 126);
                case "制作派": return Color.FromArgb(181, 119, 59);
                case "制作披萨": return Color.FromArgb(190, 70, 54);
                case "切片": return Color.FromArgb(90, 137, 103);
                default: return Color.FromArgb(112, 112, 105);
            }
        }

        /// <summary>
        /// Moves each channel 48% of the way from Surface toward the method color and rounds to the
        /// nearest integer. For the default color (112,112,105): R 35+77*0.48=71.96→72, G
        /// 39+73*0.48=74.04→74, B 43+62*0.48=72.76→73.
        /// </summary>
        public static Color MethodSurface(string method)
        {
            Color source = MethodColor(method);
            return Color.FromArgb(
                (int)Math.Round(Surface.R + ((source.R - Surface.R) * 0.48)),
                (int)Math.Round(Surface.G + ((source.G - Surface.G) * 0.48)),
                (int)Math.Round(Surface.B + ((source.B - Surface.B) * 0.48)));
        }

        /// <summary>
        /// The palette is built on every call and cycles every three indices. Negative indices fold
        /// by absolute value, so -4 gives 4 % 3 = 1, the second color.
        /// </summary>
        public static Color SegmentColor(int index)
        {
            Color[] palette =
            {
                Color.FromArgb(222, 106, 70),
                Color.FromArgb(54, 139, 121),
                Color.FromArgb(231, 171, 62),
            };
            return palette[Math.Abs(index) % palette.Length];
        }

        public static Button CreateButton(string text, Color backColor, Color foreColor)
        {
            Button button = new Button
            {
                Text = text,
                AutoSize = false,
                Height = 36,
                BackColor = backColor,
                ForeColor = foreColor,
                FlatStyle = FlatStyle.Flat,
                Font = BodyFont,
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false
            };
            // Removes the flat border and lightens the hover color 8% from the caller's back
            // color, so hover feedback follows whatever color is passed in.
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = ControlPaint.Light(backColor, 0.08F);
            return button;
        }

        public static void EnableDarkTitleBar(Form form)
        {
            if (form == null)
            {
                return;
            }

            // The attribute belongs to the native window, so the handler reapplies it whenever
            // Windows Forms recreates the handle. The immediate call below covers forms whose
            // handle already exists.
            form.HandleCreated += delegate { ApplyDarkTitleBar(form.Handle); };
            if (form.IsHandleCreated)
            {
                ApplyDarkTitleBar(form.Handle);
            }
        }

        public static void EnableDarkControl(Control control)
        {
            if (control == null)
            {
                return;
            }

            // Same pattern as EnableDarkTitleBar: apply now if a handle exists, and again on every
            // new handle.
            control.HandleCreated += delegate { ApplyDarkControl(control.Handle); };
            if (control.IsHandleCreated)
            {
                ApplyDarkControl(control.Handle);
            }
        }

        private static void ApplyDarkTitleBar(IntPtr handle)
        {
            // Any exception from the native call, such as a library or entry point that cannot be
            // loaded, is swallowed and leaves the window with its default styling.
            try
            {
                int enabled = 1;
                // Attribute 20 is tried first. If that call returns a nonzero HRESULT, the same
                // value is retried as attribute 19.
                if (DwmSetWindowAttribute(handle, 20, ref enabled, sizeof(int)) != 0)
                {
                    DwmSetWindowAttribute(handle, 19, ref enabled, sizeof(int));
                }
            }
            catch
            {
            }
        }

        private static void ApplyDarkControl(IntPtr handle)
        {
            try
            {
                // Passing null for the id list applies the DarkMode_Explorer theme class to the
                // control. The return code is ignored.
                SetWindowTheme(handle, "DarkMode_Explorer", null);
            }
            catch
            {
            }
        }

        public static GraphicsPath RoundedRectangle(Rectangle bounds, int radius)
        {
            // The diameter is at least 2, so a radius of zero or less still produces small arcs
            // instead of zero-size ones.
            int diameter = Math.Max(2, radius * 2);
            GraphicsPath path = new GraphicsPath();
            // Adds the corners clockwise from the top-left, and CloseFigure joins the last arc
            // back to the first. The caller owns the returned path and should dispose it.
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180F, 90F);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270F, 90F);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0F, 90F);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90F, 90F);
            path.CloseFigure();
            return path;
        }

        public static void EnableDoubleBuffer(Control control)
        {
            // DoubleBuffered is protected on Control, so it is set through reflection. This works
            // on any control instance without subclassing it.
            typeof(Control).GetProperty("DoubleBuffered", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(control, true, null);
        }
    }
}
