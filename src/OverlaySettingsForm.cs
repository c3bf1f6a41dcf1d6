/*
 * Modal dialog that shows the stored overlay settings for editing and exposes the edited values
 * through read-only Selected* properties, which the caller reads after the dialog closes. The
 * constructor fills every control from the passed AppSettings. It clamps opacity and coordinates
 * into each control's range so that a stored value outside that range cannot throw when assigned.
 * Save and Cancel only set DialogResult and write nothing back, so the caller decides whether to
 * apply the values. Two buttons act before the dialog closes: one copies a position from the
 * currentPosition callback into the reset fields, and the other raises ResetAllRequested with the
 * values currently entered.
 */
using System.Windows.Forms;
using System.Drawing;
using System;

namespace Sylerix
{
    public sealed class OverlaySettingsForm : Form
    {
        /// <summary>
        /// Supplies the position to copy into the reset fields; CaptureCurrentPosition handles both
        /// a null callback and a callback that returns null.
        /// </summary>
        private readonly Func<Point?> _currentPosition;
        private readonly TrackBar _opacityTrack;
        private readonly Label _opacityValue;
        private readonly NumericUpDown _resetX;
        private readonly NumericUpDown _resetY;
        private readonly CheckBox _multipleOverlays;
        private readonly CheckBox _lockOverlay;
        /// <summary>
        /// Raised at once by the reset-all button with the X and Y as currently entered, without
        /// saving or closing the dialog; with no subscriber the click does nothing.
        /// </summary>
        public event Action<int, int> ResetAllRequested;

        /// <summary>
        /// The track bar holds whole percent in 10..100, so this yields 0.10..1.00; e.g. a value of
        /// 85 returns 0.85.
        /// </summary>
        public double SelectedOpacity { get { return _opacityTrack.Value / 100.0; } }
        /// <summary>
        /// The -20000..20000 limits set in CreateCoordinateInput keep the decimal value within int
        /// range for this cast.
        /// </summary>
        public int SelectedResetX { get { return (int)_resetX.Value; } }
        public int SelectedResetY { get { return (int)_resetY.Value; } }
        public bool SelectedAllowMultipleOverlays { get { return _multipleOverlays.Checked; } }
        public bool SelectedOverlayLocked { get { return _lockOverlay.Checked; } }

        public OverlaySettingsForm(AppSettings settings, Func<Point?> currentPosition)
        {
            _currentPosition = currentPosition;
            Text = "Nogicook · 标尺设置";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(360, 402);
            BackColor = Theme.Background;
            Font = Theme.BodyFont;
            Opacity = 0.94;
            Theme.EnableDarkTitleBar(this);

            Label title = new Label { Text = "游戏覆盖层", Font = Theme.TitleFont, ForeColor = Theme.Ink, AutoSize = true, Location = new Point(20, 17) };
            Label subtitle = new Label { Text = "比例条固定为 243 × 12 px；文字和按钮位于标尺上方 10 px。", Font = Theme.SmallFont, ForeColor = Theme.Muted, AutoSize = true, Location = new Point(20, 46) };

            Label opacityLabel = new Label { Text = "覆盖层透明度", Font = Theme.SmallFont, ForeColor = Theme.Muted, AutoSize = true, Location = new Point(20, 78) };
            _opacityValue = new Label { Text = string.Empty, Font = new Font("Microsoft YaHei UI", 8.5f, FontStyle.Bold), ForeColor = Theme.Ink, AutoSize = true, Location = new Point(306, 78) };
            // The stored opacity is a 0..1 fraction, converted to percent and clamped to 10..100
            // before assignment because TrackBar throws on out-of-range values; e.g. 0.05 becomes
            // 5 and is raised to 10, and 1.3 becomes 130 and is lowered to 100.
            _opacityTrack = new TrackBar
            {
                Minimum = 10,
                Maximum = 100,
                TickFrequency = 10,
                SmallChange = 5,
                LargeChange = 10,
                Value = Math.Max(10, Math.Min(100, (int)Math.Round(settings.OverlayOpacity * 100.0))),
                Location = new Point(15, 96),
                Width = 330,
                Height = 42
            };
            // The handler is attached after Value was set, so it does not run for the initial
            // value; the label's starting text is set separately two lines below.
            _opacityTrack.ValueChanged += delegate { _opacityValue.Text = _opacityTrack.Value + "%"; };
            Theme.EnableDarkControl(_opacityTrack);
            _opacityValue.Text = _opacityTrack.Value + "%";
            _multipleOverlays = new CheckBox
            {
                Text = "同时显示多个覆盖层",
                Checked = settings.AllowMultipleOverlays,
                AutoSize = true,
                Font = new Font("Microsoft YaHei UI", 8.5f, FontStyle.Bold),
                ForeColor = Theme.Ink,
                Location = new Point(20, 142),
                Cursor = Cursors.Hand
            };
            Label multipleNote = new Label { Text = "关闭时始终只保留一个覆盖层，选择新菜或新方案会在原位更新比例。", Font = Theme.SmallFont, ForeColor = Theme.Muted, AutoSize = true, Location = new Point(40, 168) };

            _lockOverlay = new CheckBox
            {
                Text = "锁定覆盖层（鼠标点击穿透到游戏）",
                Checked = settings.OverlayLocked,
                AutoSize = true,
                Font = new Font("Microsoft YaHei UI", 8.5f, FontStyle.Bold),
                ForeColor = Theme.Ink,
                Location = new Point(20, 198),
                Cursor = Cursors.Hand
            };
            Label lockNote = new Label { Text = "移动到位后开启；不再显示十字移动光标，也不会挡住“调节浓度”。", Font = Theme.SmallFont, ForeColor = Theme.Muted, AutoSize = true, Location = new Point(40, 224) };

            Label resetLabel = new Label { Text = "快速归位坐标（游戏料理条左上角）", Font = Theme.SmallFont, ForeColor = Theme.Muted, AutoSize = true, Location = new Point(20, 258) };
            Label xLabel = new Label { Text = "X", AutoSize = true, ForeColor = Theme.Ink, Location = new Point(20, 290) };
            // Stored reset coordinates go through CreateCoordinateInput, so values beyond ±20000
            // are clamped rather than rejected.
            _resetX = CreateCoordinateInput(settings.ResetX, new Point(42, 285));
            Label yLabel = new Label { Text = "Y", AutoSize = true, ForeColor = Theme.Ink, Location = new Point(144, 290) };
            _resetY = CreateCoordinateInput(settings.ResetY, new Point(166, 285));
            Button useCurrent = Theme.CreateButton("使用当前标尺位置", Theme.SurfaceMuted, Theme.Ink);
            useCurrent.Location = new Point(264, 284);
            useCurrent.Width = 80;
            useCurrent.Height = 30;
            useCurrent.Font = Theme.SmallFont;
            useCurrent.Click += delegate { CaptureCurrentPosition(); };

            Button resetAll = Theme.CreateButton("全部标尺立即归位", Theme.SurfaceMuted, Color.FromArgb(108, 215, 185));
            resetAll.Location = new Point(20, 350);
            resetAll.Width = 138;
            resetAll.Height = 34;
            resetAll.Click += delegate { if (ResetAllRequested != null) { ResetAllRequested(SelectedResetX, SelectedResetY); } };

            Button cancel = Theme.CreateButton("取消", Theme.SurfaceMuted, Theme.Ink);
            // With DialogResult set, a click on this button closes a dialog opened with ShowDialog
            // and returns that result; the Save button works the same way with OK.
            cancel.DialogResult = DialogResult.Cancel;
            cancel.Location = new Point(190, 350);
            cancel.Width = 70;
            cancel.Height = 34;
            Button confirm = Theme.CreateButton("保存", Theme.Accent, Color.White);
            confirm.DialogResult = DialogResult.OK;
            confirm.Location = new Point(274, 350);
            confirm.Width = 70;
            confirm.Height = 34;
            confirm.Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);

            Controls.Add(title);
            Controls.Add(subtitle);
            Controls.Add(opacityLabel);
            Controls.Add(_opacityValue);
            Controls.Add(_opacityTrack);
            Controls.Add(_multipleOverlays);
            Controls.Add(multipleNote);
            Controls.Add(_lockOverlay);
            Controls.Add(lockNote);
            Controls.Add(resetLabel);
            Controls.Add(xLabel);
            Controls.Add(_resetX);
            Controls.Add(yLabel);
            Controls.Add(_resetY);
            Controls.Add(useCurrent);
            Controls.Add(resetAll);
            Controls.Add(cancel);
            Controls.Add(confirm);
            // Enter triggers Save and Esc triggers Cancel.
            AcceptButton = confirm;
            CancelButton = cancel;
        }

        /// <summary>
        /// Builds one coordinate box limited to -20000..20000 and clamps the initial value first,
        /// because assigning a Value outside Minimum..Maximum throws; e.g. 25000 is shown as 20000.
        /// </summary>
        private static NumericUpDown CreateCoordinateInput(int value, Point location)
        {
            NumericUpDown input = new NumericUpDown
            {
                Minimum = -20000,
                Maximum = 20000,
                Value = Math.Max(-20000, Math.Min(20000, value)),
                Location = location,
                Width = 88,
                Height = 28,
                Font = Theme.SmallFont,
                BackColor = Theme.Surface,
                ForeColor = Theme.Ink
            };
            Theme.EnableDarkControl(input);
            return input;
        }
        private void CaptureCurrentPosition()
        {
            // A null callback is treated the same as a callback that reports no position.
            Point? current = _currentPosition == null ? null : _currentPosition();
            // With no position, the user gets an information message and both fields keep their
            // current values.
            if (!current.HasValue)
            {
                MessageBox.Show(this, "请先显示至少一道料理标尺。", "Nogicook", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The point's coordinates are clamped to the control's range before assignment so a
            // far-off position cannot throw; e.g. X = -30000 becomes -20000.
            _resetX.Value = Math.Max(_resetX.Minimum, Math.Min(_resetX.Maximum, current.Value.X));
            _resetY.Value = Math.Max(_resetY.Minimum, Math.Min(_resetY.Maximum, current.Value.Y));
        }
    }
}
