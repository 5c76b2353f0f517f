using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ValtaRia
{
    public class TUi
    {
        /// <summary>
        /// Each channel drops by dec, with a floor of 0; alpha becomes 255. For example,
        /// (30,100,200) with dec 50 gives (0,50,150). A negative dec can push a channel past 255,
        /// and FromArgb then throws.
        /// </summary>
        public static Color Darker(Color c, int dec)
        {
            return Color.FromArgb(Math.Max(c.R - dec, 0), Math.Max(c.G - dec, 0), Math.Max(c.B - dec, 0));
        }

        /// <summary>
        /// Each channel rises by inc, with a ceiling of 255; alpha becomes 255. For example,
        /// (200,100,30) with inc 100 gives (255,200,130).
        /// </summary>
        public static Color Lighter(Color c, int inc)
        {
            return Color.FromArgb(Math.Min(c.R + inc, 255), Math.Min(c.G + inc, 255), Math.Min(c.B + inc, 255));
        }

        public static Font FontSize(Font f, float size)
        {
            // The new font uses the default point unit rather than f's unit.
            return new Font(f.Name, size, f.Style);
        }

        public static ColumnHeader HeaderLeft(string text, int width)
        {
            return new ColumnHeader
            {
                Text = text,
                Width = width,
                TextAlign = HorizontalAlignment.Left
            };
        }

        public static ColumnHeader HeaderRight(string text, int width)
        {
            return new ColumnHeader
            {
                Text = text,
                Width = width,
                TextAlign = HorizontalAlignment.Right
            };
        }

        public static ColumnHeader HeaderCenter(string text, int width)
        {
            return new ColumnHeader
            {
                Text = text,
                Width = width,
                TextAlign = HorizontalAlignment.Center
            };
        }
    }

    /// <summary>
    /// This is a Label drawn as a glyph path: the path is outlined with OutlineForeColor, then
    /// filled with ForeColor.
    /// </summary>
    public class SingleOutlineText : Label
    {
        private Color outlineForeColor;

        private float outlineWidth;

        public Color OutlineForeColor
        {
            get
            {
                return outlineForeColor;
            }
            set
            {
                outlineForeColor = value;
            }
        }

        public float OutlineWidth
        {
            get
            {
                return outlineWidth;
            }
            set
            {
                outlineWidth = value;
            }
        }

        public SingleOutlineText()
        {
            OutlineForeColor = Color.Yellow;
            OutlineWidth = 6f;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The base OnPaint is not called, so the background has to be painted here.
            e.Graphics.FillRectangle(new SolidBrush(BackColor), ClientRectangle);
            using (System.Drawing.Drawing2D.GraphicsPath graphicsPath = new System.Drawing.Drawing2D.GraphicsPath())
            {
                using (Pen pen = new Pen(OutlineForeColor, OutlineWidth)
                {
                    LineJoin = System.Drawing.Drawing2D.LineJoin.Round
                })
                using (StringFormat format = new StringFormat())
                using (Brush brush = new SolidBrush(ForeColor))
                {
                    graphicsPath.AddString(Text, Font.FontFamily, (int)Font.Style, Font.Size, ClientRectangle, format);
                    // The scale is applied to the already built path, so text is drawn 1.3 times
                    // wider and 1.35 times taller. A point at x=100 lands at x=130, so text near
                    // the right or bottom edge can fall outside the control.
                    e.Graphics.ScaleTransform(1.3f, 1.35f);
                    e.Graphics.SmoothingMode = SmoothingMode.HighQuality;
                    // The outline is stroked before the fill, so the fill covers the inner half of
                    // the pen. Only about 3 of the default 6 units of width show, before scaling.
                    e.Graphics.DrawPath(pen, graphicsPath);
                    e.Graphics.FillPath(brush, graphicsPath);
                }
            }
        }
    }

    /// <summary>
    /// This has the same drawing as SingleOutlineText, but the fill is a vertical gradient: lighter
    /// than ForeColor at the top and darker at the bottom.
    /// </summary>
    public class SingleOutlineGradientText : Label
    {
        private Color outlineForeColor;

        private int gradientIntensity;

        private float outlineWidth;

        public Color OutlineForeColor
        {
            get
            {
                return outlineForeColor;
            }
            set
            {
                outlineForeColor = value;
            }
        }

        public int GradientIntensity
        {
            get
            {
                return gradientIntensity;
            }
            set
            {
                gradientIntensity = value;
            }
        }

        public float OutlineWidth
        {
            get
            {
                return outlineWidth;
            }
            set
            {
                outlineWidth = value;
            }
        }

        public SingleOutlineGradientText()
        {
            OutlineForeColor = Color.Yellow;
            // Each channel moves by up to 100 in each direction, clamped to 0–255.
            GradientIntensity = 100;
            OutlineWidth = 6f;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.FillRectangle(new SolidBrush(BackColor), ClientRectangle);
            using (System.Drawing.Drawing2D.GraphicsPath graphicsPath = new System.Drawing.Drawing2D.GraphicsPath())
            {
                using (Pen pen = new Pen(OutlineForeColor, OutlineWidth)
                {
                    LineJoin = System.Drawing.Drawing2D.LineJoin.Round
                })
                using (StringFormat format = new StringFormat())
                using (Brush brush = new System.Drawing.Drawing2D.LinearGradientBrush(ClientRectangle, TUi.Lighter(ForeColor, GradientIntensity), TUi.Darker(ForeColor, GradientIntensity), 90f))
                {
                    graphicsPath.AddString(Text, Font.FontFamily, (int)Font.Style, Font.Size, ClientRectangle, format);
                    e.Graphics.ScaleTransform(1.3f, 1.35f);
                    e.Graphics.SmoothingMode = SmoothingMode.HighQuality;
                    e.Graphics.DrawPath(pen, graphicsPath);
                    e.Graphics.FillPath(brush, graphicsPath);
                }
            }
        }
    }

    /// <summary>
    /// This registers system-wide hotkeys against a hidden native window and raises KeyPressed
    /// whenever one of them fires.
    /// </summary>
    public sealed class KeyboardHook : IDisposable
    {
        public class KeyPressedEventArgs : EventArgs
        {
            private readonly Keys key;

            private readonly ModifierKeys modifier;

            public ModifierKeys Modifier
            {
                get
                {
                    return modifier;
                }
            }

            public Keys Key
            {
                get
                {
                    return key;
                }
            }

            internal KeyPressedEventArgs(ModifierKeys modifier, Keys key)
            {
                this.modifier = modifier;
                this.key = key;
            }
        }

        /// <summary>
        /// These values match the modifier flags that RegisterHotKey expects, so they are passed
        /// through unchanged.
        /// </summary>
        [Flags]
        public enum ModifierKeys : uint
        {
            Alt = 1u,
            Control = 2u,
            Shift = 4u,
            Win = 8u
        }

        private class HotKeyWindow : NativeWindow, IDisposable
        {
            /// <summary>
            /// 786 is WM_HOTKEY (0x0312).
            /// </summary>
            private const int WmHotKey = 786;

            public HotKeyWindow()
            {
                CreateHandle(new CreateParams());
            }

            public void Dispose()
            {
                DestroyHandle();
            }

            protected override void WndProc(ref Message m)
            {
                base.WndProc(ref m);
                if (m.Msg == WmHotKey)
                {
                    // In WM_HOTKEY, the high word of lParam holds the virtual key and the low word
                    // holds the modifiers. For example, 0x00410002 gives key 0x41 with Control.
                    Keys key = (Keys)((int)m.LParam >> 16 & 65535);
                    ModifierKeys modifier = (ModifierKeys)((int)m.LParam & 65535);
                    if (KeyPressed2 != null)
                    {
                        KeyPressed2(this, new KeyPressedEventArgs(modifier, key));
                    }
                }
            }

            public event EventHandler<KeyPressedEventArgs> KeyPressed2;
        }

        private int currentId;

        private readonly HotKeyWindow window = new HotKeyWindow();

        public event EventHandler<KeyPressedEventArgs> KeyPressed;

        [DllImport("user32.dll", EntryPoint = "RegisterHotKey")]
        private static extern bool NativeRegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint virtualKey);

        [DllImport("user32.dll", EntryPoint = "UnregisterHotKey")]
        private static extern bool NativeUnregisterHotKey(IntPtr hWnd, int id);

        public KeyboardHook()
        {
            // Events are re-raised so that subscribers see the hook, not the inner window, as the
            // sender.
            window.KeyPressed2 += OnWindowKeyPressed;
        }

        public void Dispose()
        {
            // Ids are issued as 1..currentId, so counting down reaches every one of them. Failures
            // are ignored.
            for (int id = currentId; id > 0; id--)
            {
                NativeUnregisterHotKey(window.Handle, id);
            }
            window.Dispose();
        }

        public void RegisterHotKey(ModifierKeys modifier, Keys key)
        {
            // The id is consumed even when registration fails, so the next hotkey gets a new id.
            currentId++;
            if (!NativeRegisterHotKey(window.Handle, currentId, (uint)modifier, (uint)key))
            {
                // The system refuses the combination, for example when it is already registered.
                throw new InvalidOperationException(ResourceStrings.LookupString(134891));
            }
        }

        private void OnWindowKeyPressed(object sender, KeyPressedEventArgs e)
        {
            if (KeyPressed != null)
            {
                KeyPressed(this, e);
            }
        }
    }
}
