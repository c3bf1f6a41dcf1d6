/*
 * Borderless overlay window that draws the proportion bar for one selection: an info line with a
 * round reset button on top, and below it a strip of colored segments whose widths follow the
 * normalized percentages of the selection's essentials. The owner drives it through SetSelection,
 * SetResetPoint, SetLocked, ResetNow and AllowClose, and it listens to RemoveRequested from the
 * context menu and to HiddenByUser when the window is closed before AllowClose. When unlocked, a
 * left press anywhere except the reset button drags the window as if by a title bar. When locked,
 * presses are ignored, hit tests answer transparent, and extra extended styles apply once the
 * handle is recreated.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace Sylerix
{
    internal sealed class RulerStripForm : Form
    {
        /// <summary>
        /// Replaced by SetSelection and read on every paint.
        /// </summary>
        private OverlaySelection _selection;
        /// <summary>
        /// Set only by AllowClose; until then a close request hides the window instead of closing
        /// it.
        /// </summary>
        private bool _allowClose;
        private bool _locked;
        /// <summary>
        /// Target for ResetNow; it marks the top of the bar itself, not the top of the window.
        /// </summary>
        private Point _resetPoint;
        /// <summary>
        /// Hit area and drawing box of the 18 px reset circle at x 225..243 on the top row; OnPaint
        /// ends the info text 4 px left of it.
        /// </summary>
        private readonly Rectangle _resetButton = new Rectangle(225, 0, 18, 18);
        private readonly Font _infoFont = new Font("Microsoft YaHei UI", 7.5f, FontStyle.Bold, GraphicsUnit.Point);
        private readonly Font _resetFont = new Font("Segoe UI Symbol", 8f, FontStyle.Bold, GraphicsUnit.Point);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int message, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

        public event EventHandler RemoveRequested;
        public event EventHandler HiddenByUser;

        /// <summary>
        /// Returns 0 when there is no selection or recipe, so callers can compare windows by item
        /// without a null check.
        /// </summary>
        public int ItemId => _selection != null && _selection.Recipe != null ? _selection.Recipe.itemId : 0;
        public RulerStripForm(OverlaySelection selection, double opacity, bool topMost, Point location, Point resetPoint, bool locked)
        {
            _selection = selection;
            _resetPoint = resetPoint;
            _locked = locked;
            Text = selection.Recipe.itemName;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // Turning off auto-scaling keeps the client size at the exact pixel values set on the
            // next line.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(RulerOverlayForm.GameRulerWidth, RulerOverlayForm.OverlayHeight);
            Location = location;
            // The same color as BackColor and TransparencyKey makes every pixel left in it
            // see-through; OnPaint relies on this by clearing to that color.
            BackColor = Color.Fuchsia;
            TransparencyKey = Color.Fuchsia;
            // Opacity is clamped to 0.10..1.0, the same floor the settings track bar allows.
            Opacity = Math.Max(0.10, Math.Min(1.0, opacity));
            TopMost = topMost;
            Cursor = locked ? Cursors.Default : Cursors.SizeAll;
            DoubleBuffered = true;
            MouseDown += HandleMouseDown;
            MouseMove += HandleMouseMove;
            FormClosing += HandleFormClosing;

            ContextMenuStrip menu = new ContextMenuStrip
            {
                ShowImageMargin = false
            };
            // A disabled first item shows the recipe name as a header; SetSelection updates it by
            // index 0, so it must stay first.
            menu.Items.Add(selection.Recipe.itemName).Enabled = false;
            menu.Items.Add("关闭这条标尺", null, delegate {
                if (RemoveRequested != null) RemoveRequested(this, EventArgs.Empty);
            });
            ContextMenuStrip = menu;
        }
        /// <summary>
        /// Swaps the recipe shown in place by updating the title and the menu header and
        /// repainting, without moving the window.
        /// </summary>
        public void SetSelection(OverlaySelection selection)
        {
            _selection = selection;
            Text = selection.Recipe.itemName;
            if (ContextMenuStrip != null && ContextMenuStrip.Items.Count > 0)
            {
                ContextMenuStrip.Items[0].Text = selection.Recipe.itemName;
            }
            Invalidate();
        }
        public void AllowClose()
        {
            _allowClose = true;
        }

        public void SetResetPoint(Point point)
        {
            _resetPoint = point;
        }

        /// <summary>
        /// CreateParams reads _locked only when a handle is created, so a change takes effect
        /// through RecreateHandle; calls with the same value return early to avoid a needless
        /// recreate.
        /// </summary>
        public void SetLocked(bool locked)
        {
            if (_locked == locked) return;
            _locked = locked;
            Cursor = locked ? Cursors.Default : Cursors.SizeAll;
            if (IsHandleCreated) RecreateHandle();
        }

        /// <summary>
        /// Puts the bar, not the window top, on the reset point, because the info row sits BarTop
        /// pixels above the bar; e.g. with BarTop 22, a reset point (400, 700) gives Location (400,
        /// 678).
        /// </summary>
        public void ResetNow()
        {
            Location = new Point(_resetPoint.X, _resetPoint.Y - RulerOverlayForm.BarTop);
            BringToFront();
        }
        /// <summary>
        /// Showing the window does not take focus from the window that is active.
        /// </summary>
        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }
        protected override void OnShown(EventArgs eventArgs)
        {
            base.OnShown(eventArgs);
            const uint swpNoMove = 0x0002;
            const uint swpNoZOrder = 0x0004;
            const uint swpNoActivate = 0x0010;
            // Reapplies the size after showing while leaving position, z-order and activation
            // untouched, so the window ends up exactly GameRulerWidth × OverlayHeight pixels.
            SetWindowPos(Handle, IntPtr.Zero, 0, 0, RulerOverlayForm.GameRulerWidth, RulerOverlayForm.OverlayHeight, swpNoMove | swpNoZOrder | swpNoActivate);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                // These extended style bits apply on every handle creation; the two below are
                // added only while locked, which is why SetLocked recreates the handle.
                parameters.ExStyle |= 0x00000080;
                parameters.ExStyle |= 0x08000000;
                if (_locked)
                {
                    parameters.ExStyle |= 0x00080000;
                    parameters.ExStyle |= 0x00000020;
                }
                return parameters;
            }
        }

        protected override void WndProc(ref Message message)
        {
            const int wmNcHitTest = 0x0084;
            const int htTransparent = -1;
            // While locked, every non-client hit test answers transparent, so this window does not
            // take the mouse even where it is painted.
            if (_locked && message.Msg == wmNcHitTest)
            {
                message.Result = new IntPtr(htTransparent);
                return;
            }
            base.WndProc(ref message);
        }
        protected override void OnPaint(PaintEventArgs eventArgs)
        {
            // Clearing to the transparency key first leaves every unpainted area see-through.
            eventArgs.Graphics.Clear(TransparencyKey);
            eventArgs.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            string info = _selection == null ? string.Empty : _selection.Recipe.itemName + " · " + _selection.Recipe.cookingMethod;
            Rectangle infoLayout = new Rectangle(0, 0, _resetButton.Left - 4, RulerOverlayForm.InfoHeight);
            // The text is drawn twice: a black copy offset one pixel down and right, then the
            // white text, giving a shadow that stays readable on any backdrop; EndEllipsis trims
            // long names short of the reset button.
            TextRenderer.DrawText(eventArgs.Graphics, info, _infoFont, new Rectangle(infoLayout.X + 1, infoLayout.Y + 1, infoLayout.Width, infoLayout.Height), Color.Black, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(eventArgs.Graphics, info, _infoFont, infoLayout, Color.White, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            using (SolidBrush resetBackground = new SolidBrush(Color.FromArgb(41, 58, 59)))
            using (Pen resetBorder = new Pen(Color.FromArgb(205, 226, 222)))
            {
                eventArgs.Graphics.FillEllipse(resetBackground, _resetButton);
                eventArgs.Graphics.DrawEllipse(resetBorder, _resetButton.X, _resetButton.Y, _resetButton.Width - 1, _resetButton.Height - 1);
            }
            TextRenderer.DrawText(eventArgs.Graphics, "↺", _resetFont, _resetButton, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            // No lower background panel: only the material segments are visible.
            var essentials = _selection == null ? new System.Collections.Generic.List<Essential>() : _selection.Variant.essentials;
            // With no essentials, a plain gray bar is drawn so the window still shows where the
            // bar lies.
            if (essentials == null || essentials.Count == 0)
            {
                using (SolidBrush fallback = new SolidBrush(Color.FromArgb(90, 90, 90)))
                {
                    eventArgs.Graphics.FillRectangle(fallback, 0, RulerOverlayForm.BarTop, RulerOverlayForm.GameRulerWidth, RulerOverlayForm.GameRulerHeight);
                }
                return;
            }

            double[] percents = CookingRatio.NormalizePercentages(essentials);
            int x = 0;
            double accumulated = 0;
            for (int index = 0; index < essentials.Count; index++)
            {
                // Segment ends come from cumulative percentages, not summed widths, so rounding
                // does not drift; e.g. width 243 and 33.3/33.3/33.4 give ends round(80.92)=81,
                // round(161.84)=162, and 243 for the last, which always reaches the right edge.
                accumulated += percents[index];
                int end = index == essentials.Count - 1 ? ClientSize.Width : (int)Math.Round(ClientSize.Width * accumulated / 100.0, MidpointRounding.AwayFromZero);
                // Each segment is forced to be at least 1 px wide, so a tiny or zero percentage
                // still shows.
                end = Math.Max(x + 1, Math.Min(ClientSize.Width, end));
                using (SolidBrush brush = new SolidBrush(Theme.SegmentColor(index)))
                {
                    eventArgs.Graphics.FillRectangle(brush, x, RulerOverlayForm.BarTop, end - x, RulerOverlayForm.GameRulerHeight);
                }
                // A translucent white line marks each boundary between segments, with none before
                // the first.
                if (index > 0)
                {
                    using (Pen separator = new Pen(Color.FromArgb(220, 255, 255, 255)))
                    {
                        eventArgs.Graphics.DrawLine(separator, x, RulerOverlayForm.BarTop, x, 39);
                    }
                }
                x = end;
            }
        }
        private void HandleMouseDown(object sender, MouseEventArgs eventArgs)
        {
            const int wmNcLButtonDown = 0xA1;
            const int htCaption = 2;
            // A locked window ignores presses.
            if (_locked)
            {
                return;
            }
            if (eventArgs.Button != MouseButtons.Left)
            {
                return;
            }
            // 恢复按钮优先于拖动；点击后本 App 自行吸附到料理条正上方。
            if (_resetButton.Contains(eventArgs.Location))
            {
                ResetNow();
                return;
            }
            // Releasing capture and sending a non-client left-button press on the caption area
            // hands the drag to the system's window-move handling, so this borderless window can
            // be dragged from anywhere.
            ReleaseCapture();
            SendMessage(Handle, wmNcLButtonDown, new IntPtr(htCaption), IntPtr.Zero);
        }
        private void HandleMouseMove(object sender, MouseEventArgs eventArgs)
        {
            if (_locked)
            {
                Cursor = Cursors.Default;
            }
            else
            {
                // The hand cursor over the reset button shows it as a click target; elsewhere the
                // move cursor shows that dragging is possible.
                Cursor = _resetButton.Contains(eventArgs.Location) ? Cursors.Hand : Cursors.SizeAll;
            }
        }

        /// <summary>
        /// A close request before AllowClose is cancelled: the window is only hidden and
        /// HiddenByUser is raised, so the owner must call AllowClose before Close to really close
        /// it.
        /// </summary>
        private void HandleFormClosing(object sender, FormClosingEventArgs eventArgs)
        {
            if (_allowClose)
            {
                return;
            }
            eventArgs.Cancel = true;
            Hide();
            if (HiddenByUser != null) HiddenByUser(this, EventArgs.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // These fonts and the context menu belong to this form alone, and a form does not
                // dispose its ContextMenuStrip.
                _infoFont.Dispose();
                _resetFont.Dispose();
                if (ContextMenuStrip != null) ContextMenuStrip.Dispose();
            }
            base.Dispose(disposing);
        }

    }
}
