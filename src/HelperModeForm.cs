/*
 * Keeps a floating, semi-transparent window listing the game's current orders, one RecipeCard per
 * recognized recipe in the order HelperOrderScanner returns them. A 250 ms timer, started once the
 * window is shown, calls ScanOrders, which runs the scan on the thread pool and handles the result
 * back on the UI thread. The cards are rebuilt only when the sequence of item ids changes. Card
 * buttons forward to callbacks supplied by the owner, after which favorite and active marks are
 * re-read through the two predicates. Window bounds are restored from AppSettings at construction
 * and written back when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Sylerix
{
    public sealed class HelperModeForm : Form
    {
        private readonly IList<Recipe> _recipes;
        private readonly AppSettings _settings;
        /// <summary>
        /// Predicates keyed by item id; either may be null, which every caller treats as false.
        /// </summary>
        private readonly Func<int, bool> _isFavorite;
        private readonly Func<int, bool> _isActive;
        private readonly Action<RecipeCard> _addRequested;
        private readonly Action<RecipeCard> _favoriteRequested;
        private readonly Action<RecipeCard> _automationRequested;
        private readonly Timer _scanTimer;
        /// <summary>
        /// Item ids from the last non-empty scan, in display order; each new scan is compared
        /// against this to decide whether the cards must be rebuilt.
        /// </summary>
        private readonly List<int> _orderIds = new List<int>();
        private readonly List<RecipeCard> _cards = new List<RecipeCard>();
        private FlowLayoutPanel _results;
        private Label _summaryLabel;
        private Label _statusLabel;
        /// <summary>
        /// Set before a background scan starts and cleared in its continuation, so timer ticks
        /// during a slow scan are skipped instead of stacking up scans.
        /// </summary>
        private bool _scanRunning;
        /// <summary>
        /// Once set, a scan that finishes late returns without touching controls that are closing
        /// or disposed.
        /// </summary>
        private bool _closing;

        public HelperModeForm(IList<Recipe> recipes, AppSettings settings, Func<int, bool> isFavorite, Func<int, bool> isActive, Action<RecipeCard> addRequested, Action<RecipeCard> favoriteRequested, Action<RecipeCard> automationRequested)
        {
            // A null list becomes an empty one, so the scanner is never handed null.
            _recipes = recipes ?? new List<Recipe>();
            _settings = settings;
            _isFavorite = isFavorite;
            _isActive = isActive;
            _addRequested = addRequested;
            _favoriteRequested = favoriteRequested;
            _automationRequested = automationRequested;
            BuildWindow();
            BuildContent();
            // Runs after BuildWindow because it may replace the CenterParent start position and
            // the default size set there.
            RestoreWindowBounds();
            _scanTimer = new Timer { Interval = 250 };
            _scanTimer.Tick += delegate { ScanOrders(); };
            // Scans once immediately on Shown so results can appear before the first 250 ms tick.
            Shown += delegate { _scanTimer.Start(); ScanOrders(); };
            FormClosing += HandleFormClosing;
            // The timer is disposed here; HandleFormClosing only stops it.
            FormClosed += delegate { _closing = true; _scanTimer.Stop(); _scanTimer.Dispose(); };
        }

        public void SetTopMost(bool value)
        {
            TopMost = value;
        }

        /// <summary>
        /// Re-queries both predicates for every card; the click handlers call this after each add
        /// or favorite callback, so marks on other cards stay current too.
        /// </summary>
        public void RefreshCardStates()
        {
            foreach (RecipeCard card in _cards)
            {
                card.SetFavorite(_isFavorite != null && _isFavorite(card.Recipe.itemId));
                card.SetActive(_isActive != null && _isActive(card.Recipe.itemId));
            }
        }

        private void BuildWindow()
        {
            Text = "Nogicook · 帮工模式";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(340, 420);
            Size = new Size(360, 620);
            BackColor = Theme.Background;
            Font = Theme.BodyFont;
            Opacity = 0.9;
            // Initial top-most state comes from settings; SetTopMost changes it afterwards.
            TopMost = _settings != null && _settings.AlwaysOnTop;
            MaximizeBox = false;
            Theme.EnableDarkTitleBar(this);
        }

        private void BuildContent()
        {
            Panel root = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background, Padding = new Padding(10, 8, 10, 8) };
            Panel header = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Theme.Background };
            Label heading = new Label { Text = "帮工顺序", Font = Theme.HeadingFont, ForeColor = Theme.Ink, AutoSize = true, Location = new Point(0, 2) };
            _summaryLabel = new Label { Text = "正在持续读取游戏右侧《订单列表》", Font = Theme.SmallFont, ForeColor = Theme.Muted, AutoEllipsis = true, AutoSize = false, Location = new Point(0, 31), Height = 18 };
            header.Controls.Add(heading);
            header.Controls.Add(_summaryLabel);
            // The summary label is fixed-size so AutoEllipsis can trim it, and its width follows
            // the header.
            header.Resize += delegate { _summaryLabel.Width = header.ClientSize.Width; };
            _results = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = Theme.Background,
                Padding = new Padding(0, 2, 3, 0),
                Margin = new Padding(0)
            };
            Theme.EnableDoubleBuffer(_results);
            Theme.EnableDarkControl(_results);
            // Keeps card widths in step with the panel and its scrollbar.
            _results.Resize += delegate { ResizeCards(); };
            _statusLabel = new Label { Dock = DockStyle.Bottom, Height = 28, Text = "等待订单出现，识别会自动重试。", Font = Theme.SmallFont, ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            // Docking is laid out from the last-added control backwards, so header and status bar
            // claim their edges first and the Fill panel, added first, gets the remaining space.
            root.Controls.Add(_results);
            root.Controls.Add(header);
            root.Controls.Add(_statusLabel);
            Controls.Add(root);
            ShowEmptyState();
        }

        private void ScanOrders()
        {
            if (_closing || _scanRunning || IsDisposed)
            {
                return;
            }
            _scanRunning = true;
            // The UI scheduler is captured here, on the UI thread, so the continuation below can
            // safely update controls.
            var ui = TaskScheduler.FromCurrentSynchronizationContext();
            Task.Factory.StartNew(() => HelperOrderScanner.Scan(_recipes))
                .ContinueWith(task =>
                {
                    // Cleared before any early return so the next tick can start a scan even after
                    // a failure or close.
                    _scanRunning = false;
                    if (_closing || IsDisposed)
                    {
                        return;
                    }
                    // A failed scan leaves the current cards in place and only shows an
                    // error-colored status.
                    if (task.IsFaulted)
                    {
                        SetStatus("订单识别暂时失败，正在自动重试。", true);
                        return;
                    }
                    HelperOrderScanResult result = task.Result;
                    if (result.Recipes.Count == 0)
                    {
                        // Empty scan: if cards exist they are kept; otherwise the scanner's error
                        // text is shown when present, or the default waiting message.
                        SetStatus(_orderIds.Count > 0 ? "本轮没有读到订单，已保留上次结果并继续识别。" : (String.IsNullOrWhiteSpace(result.Error) ? "等待订单出现，识别会自动重试。" : result.Error + " 正在自动重试。"), false);
                        return;
                    }
                    List<int> ids = result.Recipes.Select(recipe => recipe.itemId).ToList();
                    // Identical ids in identical order keep the existing cards; a reorder such as
                    // [12, 7] to [7, 12] counts as a change and rebuilds.
                    if (!_orderIds.SequenceEqual(ids))
                    {
                        _orderIds.Clear();
                        _orderIds.AddRange(ids);
                        // Replacing the cards also removes the empty-state label.
                        RebuildCards(result.Recipes);
                    }
                    // The count comes from _orderIds, which now matches the displayed cards.
                    _summaryLabel.Text = "已自动识别 " + _orderIds.Count + " 道 · 按 NPC 推送顺序排列";
                    SetStatus("订单列表会持续自动更新。", false);
                }, ui);
        }

        private void RebuildCards(IList<Recipe> recipes)
        {
            _results.SuspendLayout();
            // The removed cards, or the empty-state label, are disposed so their handles do not
            // pile up while the order list keeps changing.
            List<Control> removed = _results.Controls.Cast<Control>().ToList();
            _results.Controls.Clear();
            removed.ForEach(control => control.Dispose());
            _cards.Clear();
            for (int i = 0; i < recipes.Count; i++)
            {
                Recipe item = recipes[i];
                // The last argument is the card's one-based position, i + 1.
                RecipeCard card = new RecipeCard(item, _isFavorite != null && _isFavorite(item.itemId), _isActive != null && _isActive(item.itemId), false, false, false, i + 1);
                card.AddRequested += delegate(object sender, EventArgs eventArgs) { if (_addRequested != null) _addRequested((RecipeCard)sender); RefreshCardStates(); };
                card.FavoriteRequested += delegate(object sender, EventArgs eventArgs) { if (_favoriteRequested != null) _favoriteRequested((RecipeCard)sender); RefreshCardStates(); };
                // Unlike add and favorite, automation requests do not refresh card states.
                card.AutomationRequested += delegate(object sender, EventArgs eventArgs) { if (_automationRequested != null) _automationRequested((RecipeCard)sender); };
                _cards.Add(card);
                _results.Controls.Add(card);
            }
            // Layout resumes before ResizeCards so the scrollbar's visibility reflects the new
            // card count.
            _results.ResumeLayout(true);
            ResizeCards();
        }

        private void ShowEmptyState()
        {
            // Only called while the panel holds nothing yet, so nothing is disposed here.
            _results.Controls.Clear();
            Label label = new Label
            {
                Text = "正在自动读取游戏右侧《订单列表》…\n识别到料理后会按顺序显示在这里。",
                Font = Theme.BodyFont,
                ForeColor = Theme.Muted,
                AutoSize = false,
                Height = 100,
                TextAlign = ContentAlignment.MiddleCenter,
                Margin = new Padding(0, 70, 0, 0)
            };
            // At least 300 px wide, matching the floor used by ResizeCards.
            label.Width = Math.Max(300, _results.ClientSize.Width - 20);
            _results.Controls.Add(label);
        }

        private void ResizeCards()
        {
            // Leaves 22 px for a visible vertical scrollbar, else 5 px, with a 300 px floor; for
            // example a 340 px client width with the scrollbar showing gives 318.
            int width = Math.Max(300, _results.ClientSize.Width - (_results.VerticalScroll.Visible ? 22 : 5));
            foreach (RecipeCard card in _cards)
            {
                card.Width = width;
            }
            // Also resizes the empty-state label when it is present.
            foreach (Control control in _results.Controls)
            {
                Label label = control as Label;
                if (label != null)
                {
                    label.Width = width;
                }
            }
        }

        private void SetStatus(string message, bool error)
        {
            _statusLabel.Text = message;
            _statusLabel.ForeColor = error ? Color.FromArgb(173, 56, 48) : Theme.Muted;
        }

        private void RestoreWindowBounds()
        {
            // Negative saved coordinates mean no position was stored, so the form keeps its
            // centered default.
            if (_settings == null || _settings.HelperX < 0 || _settings.HelperY < 0)
            {
                return;
            }
            // Saved sizes are clamped to the form's minimum size of 340 × 420.
            int width = Math.Max(340, _settings.HelperWidth);
            int height = Math.Max(420, _settings.HelperHeight);
            Rectangle desired = new Rectangle(_settings.HelperX, _settings.HelperY, width, height);
            // The saved rectangle is used only if it overlaps some screen's working area, so a
            // window saved on a monitor that is no longer present does not open off-screen.
            if (!Screen.AllScreens.Any(screen => screen.WorkingArea.IntersectsWith(desired)))
            {
                return;
            }
            StartPosition = FormStartPosition.Manual;
            Bounds = desired;
        }

        private void HandleFormClosing(object sender, FormClosingEventArgs eventArgs)
        {
            _closing = true;
            _scanTimer.Stop();
            // Bounds are saved only in the Normal state, since Left, Top, Width and Height of a
            // minimized or maximized window do not describe its restored size.
            if (_settings == null || WindowState != FormWindowState.Normal)
            {
                return;
            }
            _settings.HelperX = Left;
            _settings.HelperY = Top;
            _settings.HelperWidth = Width;
            _settings.HelperHeight = Height;
        }
    }
}
