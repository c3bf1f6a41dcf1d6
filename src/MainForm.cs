/*
 * Builds and runs the main window of a recipe-ratio helper. It shows a searchable list of recipe
 * cards and a panel of the recipes currently shown on a ruler overlay, with menus for favorites,
 * history, cooking-method filters and overlay settings. The constructor loads settings and recipe
 * data from DataService, creates the RulerOverlayForm, then builds controls in a fixed order
 * before the first filter pass. Most actions change the view mode, method filter, submitted search
 * text or expanded prerequisite roots, then call ApplyFilters, which ranks recipes with
 * FuzzyMatcher and rebuilds the cards. The overlay's SelectionsChanged event keeps cards, the
 * selected list, counts and the helper window in step, and AppSettings is saved on close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Sylerix
{
    /// <summary>
    /// Every member runs on the UI thread. The one exception is the data download in
    /// RefreshDataFromWeb, which runs on a pool thread and returns its result through a
    /// UI-scheduled continuation.
    /// </summary>
    public sealed class MainForm : Form
    {
        private readonly DataService _dataService;
        private readonly AppSettings _settings;
        /// <summary>
        /// Item ids of favorite recipes. It starts as a copy of the saved list and is written back
        /// to _settings as an ascending list whenever a favorite is toggled and again on close.
        /// </summary>
        private readonly HashSet<int> _favorites;
        /// <summary>
        /// Item ids ordered from most to least recent. RememberRecipe moves an id to the front and
        /// keeps at most 80 entries, and the history view lists recipes in exactly this order.
        /// </summary>
        private readonly List<int> _history;
        private readonly RulerOverlayForm _overlay;
        private readonly ToolTip _toolTip = new ToolTip { InitialDelay = 350, ReshowDelay = 100 };
        /// <summary>
        /// Maps each cooking-method key, including the all entry, to its button in _methodList.
        /// UpdateMethodStyles can then highlight the one equal to _methodFilter. PopulateMethods
        /// rebuilds the map along with the buttons.
        /// </summary>
        private readonly Dictionary<string, Button> _methodButtons = new Dictionary<string, Button>();
        /// <summary>
        /// Holds the cards now in _results. It is kept apart from _results.Controls because that
        /// collection can also hold the empty-view label, and resizing and state updates only
        /// target cards.
        /// </summary>
        private readonly List<RecipeCard> _visibleCards = new List<RecipeCard>();
        /// <summary>
        /// Ids of recipes in the current results that were added only as prerequisites of an
        /// expanded recipe, not as direct matches. Their cards are built in prerequisite style and
        /// are never offered their own expand action.
        /// </summary>
        private readonly HashSet<int> _prerequisiteResultIds = new HashSet<int>();
        /// <summary>
        /// Ids of recipes whose prerequisite chain the user has expanded. The set survives
        /// re-filtering, but it is cleared when a different search is submitted, when the search is
        /// cleared and when a catalog view is opened.
        /// </summary>
        private readonly HashSet<int> _expandedPrerequisiteRoots = new HashSet<int>();
        /// <summary>
        /// May be null or already disposed after the user closes the helper window, so every use
        /// checks both.
        /// </summary>
        private HelperModeForm _helperForm;
        private ProductionData _data;
        /// <summary>
        /// Holds "all", "favorites", "active" or "history". ViewTitle and EmptyViewText treat any
        /// value they do not name like "all".
        /// </summary>
        private string _viewMode = "all";
        /// <summary>
        /// The value 全部 means no method filter. Recipes with a blank cookingMethod are matched
        /// under 其他, the same key PopulateMethods and the menu use.
        /// </summary>
        private string _methodFilter = "全部";
        /// <summary>
        /// The trimmed text from the last Enter or search-icon click. Typing alone never changes
        /// the results; only SubmitSearch, ClearSearch and OpenCatalog write this field.
        /// </summary>
        private string _submittedSearchText = string.Empty;

        private Panel _sidebar;
        private FlowLayoutPanel _methodList;
        private Button _allButton;
        private Button _favoriteViewButton;
        private Button _activeViewButton;
        private Label _dataLabel;
        private Button _updateButton;
        private TextBox _searchBox;
        private Button _clearSearchButton;
        private Label _resultTitle;
        private Label _resultSummary;
        private FlowLayoutPanel _results;
        private FlowLayoutPanel _selectedList;
        private Label _selectedCount;
        private CheckBox _topMostToggle;
        private CheckBox _overlayToggle;
        private Button _overlaySettingsButton;
        private Label _statusLabel;
        private Button _menuButton;
        private Button _selectedViewButton;
        private TableLayoutPanel _bodyLayout;
        private Panel _resultHost;
        private Panel _sideHost;
        private Panel _summaryPanel;

        /// <summary>
        /// Used only to hand a string to the search box's native edit window. The call needs the
        /// window handle, which is why it is made from HandleCreated.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(
            IntPtr hWnd,
            int message,
            IntPtr wParam,
            string lParam);

        /// <summary>
        /// Order matters here. Settings and data must exist before the overlay is built, and the
        /// overlay must exist before the Build methods, whose handlers and UpdateNavigationStyles
        /// read it. The controls must exist before PopulateMethods and ApplyFilters fill them.
        /// </summary>
        public MainForm(DataService dataService)
        {
            _dataService = dataService;
            _settings = dataService.LoadSettings();
            _favorites = new HashSet<int>(_settings.Favorites ?? new List<int>());
            // Distinct keeps the first occurrence of each id, so a saved list such as 5, 9, 5, 3
            // loads as 5, 9, 3 and stays in most-recent-first order.
            _history = new List<int>((_settings.SearchHistory ?? new List<int>()).Distinct());
            // Only when both saved dimensions are this small are they replaced. For example,
            // 250×300 becomes 360×800, while 250×700 is left for RestoreWindowBounds to raise to
            // its own minimums of 360×600.
            if (_settings.MainWidth <= 280 && _settings.MainHeight <= 360)
            {
                _settings.MainWidth = 360;
                _settings.MainHeight = 800;
            }
            _data = dataService.LoadData();
            _overlay = new RulerOverlayForm(_settings);
            // Any add, remove or clear on the overlay comes back through this event. The UI is
            // refreshed from the overlay's own Selections rather than being updated by each
            // caller.
            _overlay.SelectionsChanged += delegate { HandleOverlaySelectionsChanged(); };
            // Runs when the overlay hides itself. The null check covers the case where the event
            // fires before BuildContent has created the toggle. Unchecking the toggle also runs
            // its handler, which calls _overlay.Hide on a board that is already hidden.
            _overlay.VisibilityHidden += delegate
            {
                _settings.OverlayVisible = false;
                if (_overlayToggle != null) _overlayToggle.Checked = false;
            };

            BuildWindow();
            BuildSidebar();
            BuildContent();
            PopulateMethods();
            RestoreWindowBounds();
            // Filling the results once here means the cards exist even though the window opens on
            // the selected-list view set by ShowSelectedView just after.
            ApplyFilters();
            RebuildSelectedList();
            ShowSelectedView();
            TopMost = _settings.AlwaysOnTop;
            _overlay.TopMost = _settings.AlwaysOnTop;
            // Waiting for Shown means the saved overlay is only displayed once the main window is
            // visible. Focusing the search box here works because the control can take focus only
            // after the form is shown.
            Shown += delegate
            {
                _searchBox.Focus();
                if (_settings.OverlayVisible) _overlay.ShowBoard();
            };
            FormClosing += HandleFormClosing;
        }

        private void BuildWindow()
        {
            Text = "Nogicook · 料理配比助手";
            // Uses the executable's own icon and falls back to the generic application icon if
            // none can be extracted.
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(360, 600);
            Size = new Size(360, 800);
            BackColor = Theme.Background;
            Font = Theme.BodyFont;
            Opacity = 0.9;
            Theme.EnableDarkTitleBar(this);
            // KeyPreview lets the form see keys before the focused child does. Ctrl+F and Escape
            // therefore work from any control, and SuppressKeyPress stops the F from reaching the
            // control.
            KeyPreview = true;
            KeyDown += delegate(object sender, KeyEventArgs eventArgs)
            {
                if (eventArgs.Control && eventArgs.KeyCode == Keys.F)
                {
                    _searchBox.Focus();
                    _searchBox.SelectAll();
                    eventArgs.SuppressKeyPress = true;
                }
                else if (eventArgs.KeyCode == Keys.Escape && _overlay.Visible)
                {
                    _overlay.Hide();
                    _overlayToggle.Checked = false;
                }
            };

            // The sidebar is docked left and fully built, but it starts hidden. Its buttons are
            // still restyled by UpdateNavigationStyles and UpdateMethodStyles, while navigation in
            // the visible layout goes through the menu button.
            _sidebar = new Panel
            {
                Dock = DockStyle.Left,
                Width = 170,
                BackColor = Theme.Sidebar,
                Padding = new Padding(12, 14, 12, 12)
            };
            _sidebar.Visible = false;
            Controls.Add(_sidebar);
        }

        private void BuildSidebar()
        {
            Label title = new Label
            {
                Text = "Nogicook",
                Font = new Font("Microsoft YaHei UI", 16F, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize = true,
                Location = new Point(14, 14)
            };

            Label subtitle = new Label
            {
                Text = "料理配比助手 · 普通版",
                Font = Theme.SmallFont,
                ForeColor = Color.FromArgb(157, 184, 181),
                AutoSize = true,
                Location = new Point(15, 46)
            };

            Label libraryTitle = new Label
            {
                Text = "料理库",
                Font = new Font("Microsoft YaHei UI", 8F, FontStyle.Bold),
                ForeColor = Color.FromArgb(128, 159, 156),
                AutoSize = true,
                Location = new Point(15, 78)
            };

            // The three view buttons sit at fixed y offsets 36 pixels apart, below the labels
            // placed at y 14 to 78. Each one calls SetViewMode with its mode string.
            _allButton = CreateSidebarButton("全部料理", 96);
            _favoriteViewButton = CreateSidebarButton("我的收藏", 132);
            _activeViewButton = CreateSidebarButton("标尺中的菜", 168);
            _allButton.Click += delegate { SetViewMode("all"); };
            _favoriteViewButton.Click += delegate { SetViewMode("favorites"); };
            _activeViewButton.Click += delegate { SetViewMode("active"); };

            Label methodTitle = new Label
            {
                Text = "按制作方式筛选",
                Font = new Font("Microsoft YaHei UI", 8F, FontStyle.Bold),
                ForeColor = Color.FromArgb(128, 159, 156),
                AutoSize = true,
                Location = new Point(15, 218)
            };

            Panel bottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 92,
                BackColor = Theme.Sidebar
            };

            _dataLabel = new Label
            {
                Text = DataSummaryText(),
                ForeColor = Color.FromArgb(157, 184, 181),
                Font = Theme.SmallFont,
                AutoSize = false,
                Width = 142,
                Height = 34,
                Location = new Point(2, 0),
                Cursor = Cursors.Hand
            };
            // Clicking the data summary opens the data source page, the same action as the menu's
            // data-source entry.
            _dataLabel.Click += delegate { OpenDataSource(); };

            _updateButton = Theme.CreateButton("更新料理数据", Color.FromArgb(35, 68, 70), Color.White);
            _updateButton.Location = new Point(2, 43);
            _updateButton.Width = 142;
            _updateButton.Height = 32;
            _updateButton.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold);
            // The button is disabled while the download runs and re-enabled by
            // RefreshDataFromWeb's continuation whether the download succeeds or fails.
            _updateButton.Click += delegate { RefreshDataFromWeb(); };

            bottom.Controls.Add(_dataLabel);
            bottom.Controls.Add(_updateButton);

            // Anchored on all four sides so the list grows with the sidebar's height. AutoScroll
            // handles more methods than fit.
            _methodList = new FlowLayoutPanel
            {
                Location = new Point(12, 240),
                Width = 146,
                Height = 210,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = Theme.Sidebar,
                Padding = new Padding(0, 0, 4, 0)
            };
            Theme.EnableDoubleBuffer(_methodList);

            _sidebar.Controls.Add(title);
            _sidebar.Controls.Add(subtitle);
            _sidebar.Controls.Add(libraryTitle);
            _sidebar.Controls.Add(_allButton);
            _sidebar.Controls.Add(_favoriteViewButton);
            _sidebar.Controls.Add(_activeViewButton);
            _sidebar.Controls.Add(methodTitle);
            _sidebar.Controls.Add(_methodList);
            _sidebar.Controls.Add(bottom);
            // Gives the view buttons their text and counts now; CreateSidebarButton leaves them
            // with only the label.
            UpdateNavigationStyles();
        }

        private void BuildContent()
        {
            Panel content = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.Background,
                Padding = new Padding(8)
            };
            // Adding content after the sidebar and then bringing it to the front makes WinForms
            // dock it last. The fill panel then takes only the space left of the left-docked
            // sidebar.
            Controls.Add(content);
            content.BringToFront();

            Panel header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = Theme.Background
            };

            Label title = new Label
            {
                Text = "Nogicook",
                Font = new Font("Microsoft YaHei UI", 11.5F, FontStyle.Bold),
                ForeColor = Theme.Ink,
                AutoSize = true,
                Location = new Point(0, 8)
            };

            _menuButton = Theme.CreateButton("☰", Theme.SurfaceMuted, Theme.Ink);
            _menuButton.Width = 32;
            _menuButton.Height = 30;
            _menuButton.Font = new Font("Segoe UI Symbol", 12F, FontStyle.Regular);
            _menuButton.AccessibleName = "菜单";
            _toolTip.SetToolTip(_menuButton, "菜单");
            _menuButton.Click += delegate { ShowNavigationMenu(); };

            _selectedViewButton = Theme.CreateButton("▤", Theme.SurfaceMuted, Theme.Ink);
            _selectedViewButton.Width = 32;
            _selectedViewButton.Height = 30;
            _selectedViewButton.Font = new Font("Segoe UI Symbol", 12F, FontStyle.Bold);
            _selectedViewButton.AccessibleName = "正在显示";
            _toolTip.SetToolTip(_selectedViewButton, "正在显示（0）");
            _selectedViewButton.Click += delegate { ShowSelectedView(); };

            // The toggle's state is pushed to this form, the overlay and an open helper window
            // together, so all three windows share one always-on-top setting.
            _topMostToggle = CreateToggle("↑", _settings.AlwaysOnTop);
            _topMostToggle.Width = 32;
            _topMostToggle.Height = 30;
            _topMostToggle.Font = new Font("Segoe UI Symbol", 12F, FontStyle.Bold);
            _topMostToggle.AccessibleName = "窗口置顶";
            _toolTip.SetToolTip(_topMostToggle, "窗口置顶");
            _topMostToggle.CheckedChanged += delegate
            {
                _settings.AlwaysOnTop = _topMostToggle.Checked;
                TopMost = _settings.AlwaysOnTop;
                _overlay.TopMost = _settings.AlwaysOnTop;
                if (_helperForm != null && !_helperForm.IsDisposed)
                {
                    _helperForm.SetTopMost(_settings.AlwaysOnTop);
                }
            };

            _overlayToggle = CreateToggle("▰", _settings.OverlayVisible);
            _overlayToggle.Width = 32;
            _overlayToggle.Height = 30;
            _overlayToggle.Font = new Font("Segoe UI Symbol", 10F, FontStyle.Bold);
            _overlayToggle.AccessibleName = "显示或隐藏标尺";
            _toolTip.SetToolTip(_overlayToggle, "显示 / 隐藏标尺");
            // Turning the toggle on with no selections only posts a status message. The toggle
            // stays checked and the setting reads visible, but no board is shown until a recipe is
            // added.
            _overlayToggle.CheckedChanged += delegate
            {
                _settings.OverlayVisible = _overlayToggle.Checked;
                if (_overlayToggle.Checked)
                {
                    if (_overlay.Selections.Count == 0)
                    {
                        SetStatus("先从料理列表中选择一道菜。", false);
                        return;
                    }
                    _overlay.ShowBoard();
                }
                else _overlay.Hide();
            };

            // Lays the four header buttons out right to left with 3-pixel gaps. In a 344-pixel
            // header, for example, the menu button lands at x 312, the overlay toggle at 277, the
            // top-most toggle at 242 and the selected-view button at 207.
            header.Resize += delegate
            {
                int x = header.ClientSize.Width;
                x -= _menuButton.Width;
                _menuButton.Location = new Point(x, 4);
                x -= 3 + _overlayToggle.Width;
                _overlayToggle.Location = new Point(x, 4);
                x -= 3 + _topMostToggle.Width;
                _topMostToggle.Location = new Point(x, 4);
                x -= 3 + _selectedViewButton.Width;
                _selectedViewButton.Location = new Point(x, 4);
            };

            header.Controls.Add(title);
            header.Controls.Add(_selectedViewButton);
            header.Controls.Add(_topMostToggle);
            header.Controls.Add(_overlayToggle);
            header.Controls.Add(_menuButton);

            Panel searchPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 38,
                BackColor = Theme.Surface,
                Padding = new Padding(6, 4, 4, 4)
            };
            // Draws a one-pixel border inside the panel. Width - 1 and Height - 1 keep the right
            // and bottom edges in the visible area.
            searchPanel.Paint += delegate(object sender, PaintEventArgs eventArgs)
            {
                using (Pen pen = new Pen(Theme.Border))
                {
                    eventArgs.Graphics.DrawRectangle(pen, 0, 0, searchPanel.Width - 1, searchPanel.Height - 1);
                }
            };

            Button searchIcon = Theme.CreateButton("⌕", Theme.Surface, Theme.Muted);
            searchIcon.Font = new Font("Segoe UI Symbol", 14F);
            searchIcon.Width = 24;
            searchIcon.Dock = DockStyle.Left;
            searchIcon.Padding = new Padding(0);
            searchIcon.AccessibleName = "搜索";
            _toolTip.SetToolTip(searchIcon, "搜索（Enter）");
            searchIcon.Click += delegate { SubmitSearch(); };

            _clearSearchButton = Theme.CreateButton("×", Theme.SurfaceMuted, Theme.Muted);
            _clearSearchButton.Dock = DockStyle.Right;
            _clearSearchButton.Width = 28;
            _clearSearchButton.Height = 30;
            _clearSearchButton.Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Regular);
            _clearSearchButton.AccessibleName = "清空搜索";
            _toolTip.SetToolTip(_clearSearchButton, "清空搜索");
            _clearSearchButton.Click += delegate { ClearSearch(); };

            _searchBox = new TextBox
            {
                BorderStyle = BorderStyle.None,
                Font = new Font("Microsoft YaHei UI", 9.5F),
                ForeColor = Theme.Ink,
                BackColor = Theme.Surface,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 5, 0, 0)
            };
            // The clear button appears only while the box has text, whether or not that text has
            // been submitted.
            _searchBox.TextChanged += delegate { _clearSearchButton.Visible = _searchBox.TextLength > 0; };
            // Only Enter is handled. Suppressing the key press keeps the single-line box from
            // processing the Enter keystroke.
            _searchBox.KeyDown += delegate(object sender, KeyEventArgs eventArgs)
            {
                if (eventArgs.KeyCode != Keys.Enter) return;
                SubmitSearch();
                eventArgs.SuppressKeyPress = true;
                eventArgs.Handled = true;
            };
            // The message is sent on every handle creation because a recreated native window loses
            // the text passed this way.
            _searchBox.HandleCreated += delegate
            {
                SendMessage(_searchBox.Handle, 0x1501, new IntPtr(1), "搜索菜名或材料，逗号分隔多个");
            };

            searchPanel.Controls.Add(_searchBox);
            searchPanel.Controls.Add(_clearSearchButton);
            searchPanel.Controls.Add(searchIcon);
            // Hidden after being added so the empty box starts without it; TextChanged shows it
            // again.
            _clearSearchButton.Visible = false;

            _summaryPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 30,
                BackColor = Theme.Background
            };
            _resultTitle = new Label
            {
                Text = "全部料理",
                Font = Theme.TitleFont,
                ForeColor = Theme.Ink,
                AutoSize = true,
                Location = new Point(0, 6)
            };
            _resultSummary = new Label
            {
                Text = string.Empty,
                Font = Theme.SmallFont,
                ForeColor = Theme.Muted,
                AutoSize = true,
                Location = new Point(70, 7)
            };
            _summaryPanel.Controls.Add(_resultTitle);
            _summaryPanel.Controls.Add(_resultSummary);
            // The title label auto-sizes with the view name, so on each layout the summary is
            // moved to 6 pixels right of the title's current edge.
            _summaryPanel.Layout += delegate
            {
                _resultSummary.Location = new Point(_resultTitle.Right + 6, 7);
            };

            _bodyLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.Background,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(0)
            };
            // The two percentage columns hold the results and the selected list. ShowSelectedView
            // and ShowResultsView flip them between 0 and 100 percent, so only one fills the body
            // at a time.
            _bodyLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 67F));
            _bodyLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33F));

            _resultHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.Background,
                Padding = new Padding(0, 0, 2, 0),
                Margin = new Padding(0)
            };
            _results = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = Theme.Background,
                Padding = new Padding(0, 0, 3, 0),
                Margin = new Padding(0)
            };
            Theme.EnableDoubleBuffer(_results);
            Theme.EnableDarkControl(_results);
            // Cards do not stretch on their own in a top-down flow panel, so each resize of the
            // list recomputes their width.
            _results.Resize += delegate
            {
                ResizeRecipeCards();
            };
            _resultHost.Controls.Add(_results);

            _sideHost = BuildRightPanel();
            _bodyLayout.Controls.Add(_resultHost, 0, 0);
            _bodyLayout.Controls.Add(_sideHost, 1, 0);

            _statusLabel = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 16,
                Text = string.Empty,
                Font = Theme.SmallFont,
                ForeColor = Theme.Muted,
                TextAlign = ContentAlignment.BottomLeft
            };
            _statusLabel.Visible = false;

            // Controls are added in reverse of their visual order because WinForms docks the
            // last-added control first. Header therefore lands at the top, then the search row,
            // then the summary, and the fill body takes what is left.
            content.Controls.Add(_bodyLayout);
            content.Controls.Add(_summaryPanel);
            content.Controls.Add(searchPanel);
            content.Controls.Add(header);
            content.Controls.Add(_statusLabel);
            _statusLabel.BringToFront();
        }

        /// <summary>
        /// Builds the selected-list panel: a title row with count and clear button, the scrolling
        /// list of overlay selections, and a bottom settings button. It returns the host so
        /// BuildContent can place it in the body table.
        /// </summary>
        private Panel BuildRightPanel()
        {
            Panel host = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.Surface,
                Padding = new Padding(6),
                Margin = new Padding(0)
            };
            host.Paint += delegate(object sender, PaintEventArgs eventArgs)
            {
                using (Pen pen = new Pen(Theme.Border))
                {
                    eventArgs.Graphics.DrawRectangle(pen, 0, 0, host.Width - 1, host.Height - 1);
                }
            };

            Panel top = new Panel
            {
                Dock = DockStyle.Top,
                Height = 38,
                BackColor = Theme.Surface
            };
            Label title = new Label
            {
                Text = "正在显示",
                Font = Theme.TitleFont,
                ForeColor = Theme.Ink,
                AutoSize = true,
                Location = new Point(0, 1)
            };
            _selectedCount = new Label
            {
                Text = "0 道菜",
                Font = Theme.SmallFont,
                ForeColor = Theme.Muted,
                AutoSize = true,
                Location = new Point(1, 21)
            };
            Button clear = Theme.CreateButton("×", Theme.SurfaceMuted, Theme.Muted);
            clear.Width = 26;
            clear.Height = 24;
            clear.Font = new Font("Microsoft YaHei UI", 11F);
            clear.AccessibleName = "清空正在显示的菜品";
            _toolTip.SetToolTip(clear, "清空正在显示");
            // Placed against the panel's initial width. The right anchor then keeps it at the same
            // distance from the right edge as the panel is resized.
            clear.Location = new Point(top.Width - 26, 1);
            clear.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Does nothing when there is nothing to clear. Otherwise the overlay is emptied and
            // the toggle unchecked, and the selected list and counts refresh through
            // SelectionsChanged.
            clear.Click += delegate
            {
                if (_overlay.Selections.Count == 0) return;
                _overlay.ClearSelections();
                _overlayToggle.Checked = false;
            };

            top.Controls.Add(title);
            top.Controls.Add(_selectedCount);
            top.Controls.Add(clear);

            _overlaySettingsButton = Theme.CreateButton(OverlaySettingsSummary(), Color.FromArgb(245, 242, 236), Theme.Ink);
            _overlaySettingsButton.Dock = DockStyle.Bottom;
            _overlaySettingsButton.Height = 38;
            _overlaySettingsButton.Font = Theme.SmallFont;
            _overlaySettingsButton.TextAlign = ContentAlignment.MiddleLeft;
            _overlaySettingsButton.Padding = new Padding(8, 0, 0, 0);
            _overlaySettingsButton.Click += delegate { OpenOverlaySettings(); };
            // Created and kept up to date by OpenOverlaySettings but hidden; the same dialog is
            // reachable from the navigation menu.
            _overlaySettingsButton.Visible = false;

            _selectedList = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = Theme.Surface,
                Padding = new Padding(0, 4, 0, 8)
            };
            Theme.EnableDoubleBuffer(_selectedList);
            Theme.EnableDarkControl(_selectedList);
            _selectedList.Resize += delegate
            {
                ResizeSelectedRows();
            };
            host.Controls.Add(_selectedList);
            host.Controls.Add(_overlaySettingsButton);
            // Same docking rule as in BuildContent: the top row docks first, then the bottom
            // button, and the fill list takes the middle.
            host.Controls.Add(top);
            return host;
        }

        /// <summary>
        /// Rebuilds the method buttons from the current data, starting with the all entry that
        /// carries the total count. The remaining methods follow by descending count, ties ordered
        /// by name. For example, 5 baked, 5 boiled and 2 fried give baked, boiled, fried.
        /// </summary>
        private void PopulateMethods()
        {
            _methodButtons.Clear();
            _methodList.Controls.Clear();
            Button all = CreateMethodButton("全部", _data.recipes.Count);
            _methodButtons["全部"] = all;
            _methodList.Controls.Add(all);

            var counts = _data.recipes
                .GroupBy(recipe => string.IsNullOrWhiteSpace(recipe.cookingMethod) ? "其他" : recipe.cookingMethod)
                .OrderByDescending(group => group.Count())
                .ThenBy(group => group.Key);
            foreach (var group in counts)
            {
                Button button = CreateMethodButton(group.Key, group.Count());
                _methodButtons[group.Key] = button;
                _methodList.Controls.Add(button);
            }
            UpdateMethodStyles();
        }

        private Button CreateMethodButton(string method, int count)
        {
            // The label is the method name plus its count, such as 煮    12. The same count is
            // shown again in the navigation menu's method submenu.
            Button button = Theme.CreateButton(method + "    " + count, Theme.Sidebar, Color.FromArgb(205, 218, 216));
            button.Name = method;
            button.Width = 126;
            button.Height = 31;
            button.Margin = new Padding(0, 0, 0, 3);
            button.TextAlign = ContentAlignment.MiddleLeft;
            button.Padding = new Padding(10, 0, 0, 0);
            // Each button's handler captures its own method string, so clicking it sets that
            // method as the filter regardless of later rebuilds.
            button.Click += delegate
            {
                _methodFilter = method;
                UpdateMethodStyles();
                ApplyFilters();
            };
            return button;
        }

        /// <summary>
        /// Recomputes the result list from the view mode, method filter and submitted search, then
        /// rebuilds the cards and summary text. It does nothing before data is loaded.
        /// </summary>
        private void ApplyFilters()
        {
            if (_data == null || _data.recipes == null) return;
            // The history view skips the method filter, the search and ranking. It lists known
            // recipes in _history order, and ids no longer in the data are silently dropped.
            if (_viewMode == "history")
            {
                // When several recipes share an item id, the first one in data order is the one
                // shown.
                var recipesById = _data.recipes
                    .Where(recipe => recipe != null)
                    .GroupBy(recipe => recipe.itemId)
                    .ToDictionary(group => group.Key, group => group.First());
                var historyRecipes = new List<Recipe>();
                foreach (int id in _history)
                {
                    Recipe recipe;
                    if (recipesById.TryGetValue(id, out recipe)) historyRecipes.Add(recipe);
                }
                _prerequisiteResultIds.Clear();
                RebuildRecipeCards(historyRecipes);
                _resultTitle.Text = ViewTitle();
                _resultSummary.Text = historyRecipes.Count + " 道";
                SetStatus(string.Empty, false);
                return;
            }

            IEnumerable<Recipe> query = _data.recipes.AsEnumerable();
            if (_viewMode == "favorites") query = query.Where(recipe => _favorites.Contains(recipe.itemId));
            else if (_viewMode == "active")
            {
                // The active view keeps recipes whose item id is currently on the overlay, matched
                // by id rather than by recipe instance.
                var activeIds = new HashSet<int>(_overlay.Selections.Select(selection => selection.Recipe.itemId));
                query = query.Where(recipe => activeIds.Contains(recipe.itemId));
            }
            // Uses the same blank-to-其他 mapping as PopulateMethods, so the other bucket filters
            // correctly.
            if (_methodFilter != "全部") query = query.Where(recipe => (string.IsNullOrWhiteSpace(recipe.cookingMethod) ? "其他" : recipe.cookingMethod) == _methodFilter);

            // Comma-separated terms become separate queries. With no query every recipe scores 1,
            // so the sort below falls through to favorites first, then name.
            IList<string> queries = FuzzyMatcher.SplitQueries(_submittedSearchText);
            var ranked = query
                .Select(recipe => new RecipeScore
                {
                    Recipe = recipe,
                    Score = queries.Count == 0 ? 1 : FuzzyMatcher.BestScore(recipe, queries)
                });
            // With a query, recipes scoring 0 are dropped, so the match count reflects real
            // matches only.
            if (queries.Count > 0) ranked = ranked.Where(entry => entry.Score > 0);

            var sorted = ranked
                .OrderByDescending(entry => entry.Score)
                .ThenByDescending(entry => _favorites.Contains(entry.Recipe.itemId))
                .ThenBy(entry => entry.Recipe.itemName)
                .ToList();

            int totalMatches = sorted.Count;
            // The unfiltered all-recipes view is capped at 120 cards, and any search, other view
            // or method filter raises the cap to 180. With 300 recipes and no filter, the summary
            // reads 300 道 · 显示前 120 道.
            int maxResults = queries.Count > 0 || _viewMode != "all" || _methodFilter != "全部" ? 180 : 120;
            var directRecipes = sorted.Take(maxResults).Select(entry => entry.Recipe).ToList();
            int prerequisiteCount = 0;
            // Prerequisite rows are only added for a submitted search. Otherwise the expansion ids
            // are cleared so no card is drawn in prerequisite style.
            var filtered = queries.Count > 0
                ? ExpandSelectedPrerequisites(directRecipes, out prerequisiteCount)
                : directRecipes;
            if (queries.Count == 0)
            {
                prerequisiteCount = 0;
                _prerequisiteResultIds.Clear();
            }

            RebuildRecipeCards(filtered);
            _resultTitle.Text = ViewTitle();
            string queryText = queries.Count > 1 ? " · " + queries.Count + " 个搜索词" : string.Empty;
            string prerequisiteText = prerequisiteCount > 0 ? " · 前序 " + prerequisiteCount + " 道" : string.Empty;
            // totalMatches counts direct matches before the cap, and prerequisite rows are
            // reported separately. For example, 200 matches of two terms with 3 prerequisite rows
            // read 200 道 · 2 个搜索词 · 前序 3 道 · 显示前 180 道.
            _resultSummary.Text = totalMatches + " 道" + queryText + prerequisiteText +
                (totalMatches > directRecipes.Count ? " · 显示前 " + directRecipes.Count + " 道" : string.Empty);
            SetStatus(totalMatches == 0 ? "没有找到匹配的料理，可以尝试缩短关键词。" : string.Empty, totalMatches == 0);
        }

        /// <summary>
        /// Recursively includes craftable prerequisite dishes as companion rows without
        /// changing the direct match list from fuzzy search. Cycles are skipped.
        /// </summary>
        private List<Recipe> ExpandSelectedPrerequisites(IList<Recipe> directRecipes, out int prerequisiteCount)
        {
            // Lookup from item id to recipe for walking ingredients. Entries with ids of 0 or
            // below are left out, and the first recipe wins on duplicate ids.
            var recipesById = _data.recipes
                .Where(recipe => recipe != null && recipe.itemId > 0)
                .GroupBy(recipe => recipe.itemId)
                .ToDictionary(group => group.Key, group => group.First());
            // Direct matches are never repeated as prerequisite rows, even when they are also an
            // ingredient of an expanded recipe.
            var directIds = new HashSet<int>((directRecipes ?? new List<Recipe>())
                .Where(recipe => recipe != null)
                .Select(recipe => recipe.itemId));
            var includedIds = new HashSet<int>();
            var expanded = new List<Recipe>();
            _prerequisiteResultIds.Clear();

            foreach (Recipe directRecipe in directRecipes ?? new List<Recipe>())
            {
                if (directRecipe == null) continue;
                if (includedIds.Add(directRecipe.itemId)) expanded.Add(directRecipe);
                // Only recipes the user has expanded contribute prerequisite rows; the rest pass
                // through unchanged.
                if (!_expandedPrerequisiteRoots.Contains(directRecipe.itemId)) continue;

                // Fresh sets per root mean each expanded recipe gets its own full chain.
                // includedIds then keeps a prerequisite shared by two roots from appearing twice;
                // it stays under the first root that reached it.
                var selectedChain = new List<Recipe>();
                AddRecipeWithPrerequisites(
                    directRecipe,
                    recipesById,
                    new HashSet<int>(),
                    new HashSet<int>(),
                    selectedChain);
                // The chain comes back deepest prerequisite first, with the root last. If A needs
                // B and B needs C, the chain is C, B, A, so the rows read A, C, B: the root, then
                // its prerequisites from the bottom up.
                foreach (Recipe prerequisite in selectedChain)
                {
                    if (prerequisite == null || prerequisite.itemId == directRecipe.itemId ||
                        directIds.Contains(prerequisite.itemId) || !includedIds.Add(prerequisite.itemId))
                    {
                        continue;
                    }
                    expanded.Add(prerequisite);
                    _prerequisiteResultIds.Add(prerequisite.itemId);
                }
            }

            // Counts only prerequisite rows that were actually added, after direct matches and
            // duplicates were skipped.
            prerequisiteCount = _prerequisiteResultIds.Count;
            return expanded;
        }

        /// <summary>Whether the recipe has at least one ingredient that is itself a known recipe.</summary>
        private bool HasCraftablePrerequisites(Recipe recipe, ISet<int> recipeItemIds)
        {
            if (recipe == null || recipeItemIds == null) return false;
            IList<CookingVariant> variants = recipe.Variants;
            // When the recipe has variants, only the first variant's ingredients are checked;
            // otherwise the recipe's own essentials are used. The recipe's own id is ignored, so a
            // dish listing itself does not count as expandable.
            var essentials = variants.Count > 0 && variants[0] != null ? variants[0].essentials : recipe.essentials;
            return (essentials ?? new List<Essential>()).Any(delegate(Essential essential)
            {
                return (essential.itemIds ?? new List<int>()).Any(itemId =>
                    itemId != recipe.itemId && recipeItemIds.Contains(itemId));
            });
        }

        /// <summary>
        /// Depth-first walk that appends each recipe after all of its craftable ingredients. Every
        /// item id listed in an essential is followed, not just one of them. addedIds prevents
        /// repeats, and visitingIds holds the current path so a cycle like A to B to A stops at the
        /// second A instead of recursing forever.
        /// </summary>
        private static void AddRecipeWithPrerequisites(
            Recipe recipe,
            IDictionary<int, Recipe> recipesByItemId,
            ISet<int> addedIds,
            ISet<int> visitingIds,
            IList<Recipe> expanded)
        {
            if (recipe == null || addedIds.Contains(recipe.itemId)) return;
            // A recipe already on the current path is a cycle. Returning here lets the outer call
            // finish and still add it once.
            if (!visitingIds.Add(recipe.itemId)) return;

            IList<CookingVariant> variants = recipe.Variants;
            // Uses the same choice of ingredient list as HasCraftablePrerequisites, so a card
            // offered as expandable expands along that list.
            var essentials = variants.Count > 0 && variants[0] != null ? variants[0].essentials : recipe.essentials;
            foreach (Essential essential in essentials ?? new List<Essential>())
            {
                foreach (int itemId in essential.itemIds ?? new List<int>())
                {
                    Recipe prerequisite;
                    if (recipesByItemId.TryGetValue(itemId, out prerequisite))
                    {
                        AddRecipeWithPrerequisites(prerequisite, recipesByItemId, addedIds, visitingIds, expanded);
                    }
                }
            }

            // Leaving the path before adding means the recipe can be reached again through another
            // branch, but addedIds keeps it from being listed twice.
            visitingIds.Remove(recipe.itemId);
            if (addedIds.Add(recipe.itemId)) expanded.Add(recipe);
        }

        /// <summary>
        /// Replaces all result cards with new ones for the given recipes and wires each card's
        /// events back to this form. Layout is suspended around the rebuild so the flow panel lays
        /// out once.
        /// </summary>
        private void RebuildRecipeCards(IList<Recipe> recipes)
        {
            _results.SuspendLayout();
            // Removed cards are disposed so their handles do not pile up with every rebuild.
            List<Control> removed = _results.Controls.Cast<Control>().ToList();
            _results.Controls.Clear();
            removed.ForEach(control => control.Dispose());
            _visibleCards.Clear();
            // Ids of every loaded recipe, used to decide whether a card has any ingredient that is
            // itself craftable.
            var knownRecipeIds = new HashSet<int>(_data.recipes.Select(item => item.itemId));
            foreach (Recipe recipe in recipes)
            {
                bool isPrerequisite = _prerequisiteResultIds.Contains(recipe.itemId);
                // The expand action is offered only on direct matches during a submitted search,
                // which is the only case in which ApplyFilters adds prerequisite rows.
                bool expandablePrerequisites = !isPrerequisite &&
                    !string.IsNullOrWhiteSpace(_submittedSearchText) &&
                    HasCraftablePrerequisites(recipe, knownRecipeIds);
                RecipeCard card = new RecipeCard(
                    recipe,
                    _favorites.Contains(recipe.itemId),
                    _overlay.ContainsRecipe(recipe.itemId),
                    isPrerequisite,
                    expandablePrerequisites,
                    _expandedPrerequisiteRoots.Contains(recipe.itemId), 0);
                // Adding a recipe records it in history, puts its chosen variant on the overlay
                // and makes sure the toggle is on. The overlay then reports back through
                // SelectionsChanged, which refreshes the cards and the selected list.
                card.AddRequested += delegate(object sender, EventArgs eventArgs)
                {
                    RecipeCard selectedCard = (RecipeCard)sender;
                    RememberRecipe(selectedCard.Recipe);
                    _overlay.AddOrUpdate(selectedCard.Recipe, selectedCard.VariantIndex);
                    // The setting is written before the toggle so it reads visible even when the
                    // toggle was already checked and no CheckedChanged fires.
                    _settings.OverlayVisible = true;
                    if (!_overlayToggle.Checked)
                    {
                        _overlayToggle.Checked = true;
                    }
                    SetStatus(_settings.AllowMultipleOverlays
                        ? "已显示「" + selectedCard.Recipe.itemName + "」标尺，可继续选择其他料理。"
                        : "单覆盖层已切换为「" + selectedCard.Recipe.itemName + "」的比例。", false);
                };
                card.FavoriteRequested += delegate(object sender, EventArgs eventArgs)
                {
                    RememberRecipe(((RecipeCard)sender).Recipe);
                    ToggleFavorite((RecipeCard)sender);
                };
                card.PrerequisitesRequested += delegate(object sender, EventArgs eventArgs)
                {
                    RecipeCard selectedCard = (RecipeCard)sender;
                    // HashSet.Add returns false when the id is already present, so a second click
                    // removes it. Each click flips the card between expanded and collapsed.
                    if (!_expandedPrerequisiteRoots.Add(selectedCard.Recipe.itemId))
                    {
                        _expandedPrerequisiteRoots.Remove(selectedCard.Recipe.itemId);
                    }
                    // Re-filtering rebuilds every card, including the one that raised this event,
                    // so the new row set and button states come from ApplyFilters.
                    ApplyFilters();
                };
                _visibleCards.Add(card);
                _results.Controls.Add(card);
            }

            if (recipes.Count == 0)
            {
                Label empty = new Label
                {
                    Text = EmptyViewText(),
                    Font = Theme.BodyFont,
                    ForeColor = Theme.Muted,
                    AutoSize = false,
                    Height = 80,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Margin = new Padding(0, 30, 0, 0)
                };
                // The empty-view label is at least 300 pixels wide. ResizeRecipeCards adjusts it
                // with the cards afterwards.
                empty.Width = Math.Max(300, _results.ClientSize.Width - 20);
                _results.Controls.Add(empty);
            }
            _results.ResumeLayout(true);
            ResizeRecipeCards();
        }

        /// <summary>
        /// Flips the favorite state of the card's recipe and pushes the new state to every visible
        /// card with the same id and to the helper window. The card passed in can belong to the
        /// helper window, so it is updated directly as well.
        /// </summary>
        private void ToggleFavorite(RecipeCard card)
        {
            int id = card.Recipe.itemId;
            bool favorite = _favorites.Contains(id);
            if (favorite) _favorites.Remove(id);
            else _favorites.Add(id);
            card.SetFavorite(!favorite);
            // Saved as an ascending list, the same form HandleFormClosing writes.
            _settings.Favorites = _favorites.OrderBy(value => value).ToList();
            foreach (RecipeCard visible in _visibleCards)
            {
                if (visible.Recipe.itemId == id) visible.SetFavorite(!favorite);
            }
            if (_helperForm != null && !_helperForm.IsDisposed)
            {
                _helperForm.RefreshCardStates();
            }
            UpdateNavigationStyles();
            // Only the favorites view changes membership with a toggle; other views just restyle
            // cards in place.
            if (_viewMode == "favorites") ApplyFilters();
            SetStatus(favorite ? "已取消收藏「" + card.Recipe.itemName + "」。" : "已收藏「" + card.Recipe.itemName + "」。", false);
        }

        /// <summary>
        /// Moves the recipe's id to the front of the history. For example, 5, 9, 3 becomes 3, 5, 9
        /// when 3 is remembered, and anything past the 80th entry is dropped. Invalid ids of 0 or
        /// below are ignored.
        /// </summary>
        private void RememberRecipe(Recipe recipe)
        {
            if (recipe == null || recipe.itemId <= 0) return;
            _history.Remove(recipe.itemId);
            _history.Insert(0, recipe.itemId);
            if (_history.Count > 80) _history.RemoveRange(80, _history.Count - 80);
            // A copy is stored, so later changes to _history do not alter the settings list until
            // the next RememberRecipe or close.
            _settings.SearchHistory = new List<int>(_history);
        }

        private string EmptyViewText()
        {
            if (_viewMode == "favorites") return "还没有收藏料理。点击料理卡片上的 ☆ 即可收藏。";
            if (_viewMode == "history") return "还没有搜索历史。搜索或使用过的料理会出现在这里。";
            return "没有找到匹配的料理。";
        }

        /// <summary>
        /// Shows the existing helper window if there is one, restoring it from minimized. Otherwise
        /// a new one is created with delegates that read favorite and overlay state from this form
        /// and send add and favorite actions back here.
        /// </summary>
        private void OpenHelperWindow()
        {
            if (_helperForm != null && !_helperForm.IsDisposed)
            {
                if (_helperForm.WindowState == FormWindowState.Minimized) _helperForm.WindowState = FormWindowState.Normal;
                _helperForm.Show();
                _helperForm.BringToFront();
                _helperForm.Activate();
                return;
            }

            _helperForm = new HelperModeForm(
                _data.recipes,
                _settings,
                itemId => _favorites.Contains(itemId),
                itemId => _overlay.ContainsRecipe(itemId),
                HandleHelperAddRequested,
                HandleHelperFavoriteRequested, null);
            // A saved position of 0 or more is left for the helper form to use. A negative X or Y
            // means no position is saved, so the window is placed next to the main one.
            if (_settings.HelperX < 0 || _settings.HelperY < 0) PlaceHelperBesideMain(_helperForm);
            _helperForm.FormClosed += delegate(object sender, FormClosedEventArgs eventArgs)
            {
                // The field is cleared only when the closing form is still the current helper, so
                // a closed older instance cannot clear a newer one. Settings are saved on each
                // helper close.
                if (ReferenceEquals(_helperForm, sender)) _helperForm = null;
                _dataService.SaveSettings(_settings);
            };
            _helperForm.Show(this);
            _helperForm.Activate();
            SetStatus("帮工窗口已打开，主窗口仍可继续搜索料理。", false);
        }

        /// <summary>
        /// Prefers the left of the main window with an 8-pixel gap, then the right side, then the
        /// working area's left edge. For example, with main at x 100 and 360 wide and a 400-wide
        /// helper on a 1920-wide screen, left gives -308, so x becomes 468. The y value keeps the
        /// main window's top but clamps the helper inside the area.
        /// </summary>
        private void PlaceHelperBesideMain(Form form)
        {
            Rectangle area = Screen.FromControl(this).WorkingArea;
            int x = Left - form.Width - 8;
            if (x < area.Left + 8) x = Right + 8;
            if (x + form.Width > area.Right - 350) x = area.Left + 8;
            int y = Math.Max(area.Top + 8, Math.Min(Top, area.Bottom - form.Height - 8));
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(x, y);
        }

        /// <summary>
        /// Helper-window counterpart of a card's add request: history, overlay and toggle are
        /// updated the same way.
        /// </summary>
        private void HandleHelperAddRequested(RecipeCard card)
        {
            if (card == null) return;
            RememberRecipe(card.Recipe);
            _overlay.AddOrUpdate(card.Recipe, card.VariantIndex);
            _settings.OverlayVisible = true;
            if (!_overlayToggle.Checked) _overlayToggle.Checked = true;
            SetStatus(_settings.AllowMultipleOverlays
                ? "已显示「" + card.Recipe.itemName + "」标尺。"
                : "单覆盖层已切换为「" + card.Recipe.itemName + "」的比例。", false);
        }

        private void HandleHelperFavoriteRequested(RecipeCard card)
        {
            if (card == null) return;
            RememberRecipe(card.Recipe);
            ToggleFavorite(card);
        }

        /// <summary>
        /// Rebuilds one row per overlay selection, or a placeholder when there are none, and
        /// refreshes the count label and selected-view button. The early return covers calls before
        /// BuildRightPanel has run.
        /// </summary>
        private void RebuildSelectedList()
        {
            if (_selectedList == null) return;
            _selectedList.SuspendLayout();
            // Removed rows are disposed for the same reason as removed result cards.
            List<Control> removed = _selectedList.Controls.Cast<Control>().ToList();
            _selectedList.Controls.Clear();
            removed.ForEach(control => control.Dispose());
            foreach (OverlaySelection selection in _overlay.Selections)
            {
                Panel row = CreateSelectedRow(selection);
                _selectedList.Controls.Add(row);
            }
            if (_overlay.Selections.Count == 0)
            {
                Label placeholder = new Label
                {
                    Text = "还没有显示标尺\n\n在上方搜索菜名，选择后配比会立即出现在游戏覆盖层。",
                    Font = Theme.SmallFont,
                    ForeColor = Theme.Muted,
                    AutoSize = false,
                    Height = 96,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Margin = new Padding(0, 14, 0, 0)
                };
                _selectedList.Controls.Add(placeholder);
            }
            _selectedCount.Text = _overlay.Selections.Count + " 道菜";
            UpdateSelectedViewButton();
            _selectedList.ResumeLayout(true);
            ResizeSelectedRows();
        }

        /// <summary>
        /// One row per overlay selection, with a colored stripe for the cooking method, the name,
        /// and a remove button.
        /// </summary>
        private Panel CreateSelectedRow(OverlaySelection selection)
        {
            Panel row = new Panel
            {
                Height = 34,
                BackColor = Color.FromArgb(42, 47, 51),
                Margin = new Padding(0, 0, 0, 4)
            };
            Panel stripe = new Panel
            {
                BackColor = Theme.MethodColor(selection.Recipe.cookingMethod),
                Width = 3,
                Dock = DockStyle.Left
            };
            Label name = new Label
            {
                Text = selection.Recipe.itemName + " · " + selection.Recipe.cookingMethod,
                Font = new Font("Microsoft YaHei UI", 8F, FontStyle.Bold),
                ForeColor = Theme.Ink,
                AutoEllipsis = true,
                Location = new Point(10, 7),
                Height = 20
            };
            Button close = Theme.CreateButton("×", Color.Transparent, Theme.Muted);
            close.Font = new Font("Microsoft YaHei UI", 9F);
            close.Width = 22;
            close.Height = 22;
            close.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The row still has its default width here; the Resize handler below moves the button
            // once the list sets the real width.
            close.Location = new Point(row.Width - 25, 6);
            // Removing from the overlay raises SelectionsChanged, which rebuilds this list and
            // disposes this row.
            close.Click += delegate { _overlay.Remove(selection.Recipe.itemId); };

            row.Controls.Add(stripe);
            row.Controls.Add(name);
            row.Controls.Add(close);
            row.Resize += delegate
            {
                name.Width = Math.Max(80, row.Width - 42);
                close.Location = new Point(row.Width - 25, 6);
            };
            // The row's own fonts go with it, as a recipe card's do, since rows are rebuilt often.
            row.Disposed += delegate { name.Font.Dispose(); close.Font.Dispose(); };
            return row;
        }

        /// <summary>
        /// Central sync point after any overlay change. Card active marks, helper window, selected
        /// list, navigation counts and, in the active view, the result list itself are all
        /// refreshed from _overlay.Selections.
        /// </summary>
        private void HandleOverlaySelectionsChanged()
        {
            foreach (RecipeCard card in _visibleCards) card.SetActive(_overlay.ContainsRecipe(card.Recipe.itemId));
            if (_helperForm != null && !_helperForm.IsDisposed)
            {
                _helperForm.RefreshCardStates();
            }
            RebuildSelectedList();
            UpdateNavigationStyles();
            if (_viewMode == "active") ApplyFilters();
            // With nothing left on the overlay, the visibility setting and toggle are turned off.
            // Unchecking runs the toggle handler, which hides the board.
            if (_overlay.Selections.Count == 0)
            {
                _settings.OverlayVisible = false;
                if (_overlayToggle.Checked)
                {
                    _overlayToggle.Checked = false;
                }
            }
        }

        /// <summary>
        /// Switches view without touching the search text or method filter. The new view is
        /// therefore still narrowed by any submitted search and chosen method.
        /// </summary>
        private void SetViewMode(string mode)
        {
            _viewMode = mode;
            UpdateNavigationStyles();
            ShowResultsView();
            ApplyFilters();
        }

        /// <summary>
        /// Shows only the selected-list column and marks the selected-view button as active. The
        /// status line is hidden too, though a later SetStatus with text shows it again.
        /// </summary>
        private void ShowSelectedView()
        {
            if (_bodyLayout == null) return;
            _summaryPanel.Visible = false;
            _resultHost.Visible = false;
            _sideHost.Visible = true;
            _bodyLayout.ColumnStyles[0].SizeType = SizeType.Percent;
            _bodyLayout.ColumnStyles[1].SizeType = SizeType.Percent;
            _bodyLayout.ColumnStyles[0].Width = 0F;
            _bodyLayout.ColumnStyles[1].Width = 100F;
            if (_selectedViewButton != null)
            {
                UpdateSelectedViewButton();
                _selectedViewButton.BackColor = Theme.Accent;
                _selectedViewButton.ForeColor = Color.White;
            }
            if (_statusLabel != null) _statusLabel.Visible = false;
        }

        private void ShowResultsView()
        {
            if (_bodyLayout == null) return;
            _summaryPanel.Visible = true;
            _resultHost.Visible = true;
            _sideHost.Visible = false;
            _bodyLayout.ColumnStyles[0].SizeType = SizeType.Percent;
            _bodyLayout.ColumnStyles[1].SizeType = SizeType.Percent;
            _bodyLayout.ColumnStyles[0].Width = 100F;
            _bodyLayout.ColumnStyles[1].Width = 0F;
            if (_selectedViewButton != null)
            {
                UpdateSelectedViewButton();
                _selectedViewButton.BackColor = Theme.SurfaceMuted;
                _selectedViewButton.ForeColor = Theme.Ink;
            }
        }

        /// <summary>
        /// Builds a fresh context menu each time it opens, so its counts for favorites, overlay
        /// selections and history are current. Its method submenu uses the same grouping and order
        /// as PopulateMethods.
        /// </summary>
        private void ShowNavigationMenu()
        {
            ContextMenuStrip menu = new ContextMenuStrip
            {
                ShowImageMargin = false,
                Font = Theme.BodyFont,
                BackColor = Theme.Surface,
                ForeColor = Theme.Ink
            };
            // The menu closes before its item's Click runs, so it is disposed once that has run.
            menu.Closed += delegate { BeginInvoke(new Action(menu.Dispose)); };

            ToolStripMenuItem all = new ToolStripMenuItem("浏览全部料理");
            all.Click += delegate { OpenCatalog("all", "全部"); };

            ToolStripMenuItem favorites = new ToolStripMenuItem("我的收藏  (" + _favorites.Count + ")");
            favorites.Click += delegate { OpenCatalog("favorites", "全部"); };

            // Unlike the other entries, this one only switches the body to the selected list and
            // leaves the search and filters untouched.
            ToolStripMenuItem selected = new ToolStripMenuItem("正在显示  (" + _overlay.Selections.Count + ")");
            selected.Click += delegate { ShowSelectedView(); };

            ToolStripMenuItem history = new ToolStripMenuItem("历史记录  (" + _history.Count + ")");
            history.Click += delegate { OpenCatalog("history", "全部"); };

            ToolStripMenuItem helper = new ToolStripMenuItem(
                _helperForm != null && !_helperForm.IsDisposed ? "显示帮工窗口" : "打开帮工窗口（自动识别）");
            helper.Click += delegate { OpenHelperWindow(); };

            ToolStripMenuItem methods = new ToolStripMenuItem("按制作方式浏览");
            var counts = _data.recipes
                .GroupBy(recipe => string.IsNullOrWhiteSpace(recipe.cookingMethod) ? "其他" : recipe.cookingMethod)
                .OrderByDescending(group => group.Count())
                .ThenBy(group => group.Key);
            foreach (var group in counts)
            {
                string method = group.Key;
                ToolStripMenuItem item = new ToolStripMenuItem(method + "  (" + group.Count() + ")");
                item.Click += delegate { OpenCatalog("all", method); };
                methods.DropDownItems.Add(item);
            }

            ToolStripMenuItem update = new ToolStripMenuItem("更新料理数据");
            update.Click += delegate { RefreshDataFromWeb(); };

            ToolStripMenuItem overlaySettings = new ToolStripMenuItem("标尺设置");
            overlaySettings.Click += delegate { OpenOverlaySettings(); };

            ToolStripMenuItem dataSource = new ToolStripMenuItem("查看数据来源");
            dataSource.Click += delegate { OpenDataSource(); };

            ToolStripMenuItem exit = new ToolStripMenuItem("退出 Nogicook");
            exit.Click += delegate { Close(); };

            menu.Items.Add(all);
            menu.Items.Add(favorites);
            menu.Items.Add(selected);
            menu.Items.Add(history);
            menu.Items.Add(helper);
            menu.Items.Add(methods);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(overlaySettings);
            menu.Items.Add(update);
            menu.Items.Add(dataSource);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(exit);
            menu.Show(_menuButton, new Point(0, _menuButton.Height));
        }

        private void UpdateSelectedViewButton()
        {
            if (_selectedViewButton == null) return;
            _selectedViewButton.Text = "▤";
            _selectedViewButton.AccessibleName = "正在显示，" + _overlay.Selections.Count + " 道菜";
            _toolTip.SetToolTip(_selectedViewButton, "正在显示（" + _overlay.Selections.Count + "）");
        }

        /// <summary>
        /// Opens a browse view with a clean slate. The submitted search, expanded prerequisites and
        /// search box text are cleared before the mode and method are applied.
        /// </summary>
        private void OpenCatalog(string mode, string method)
        {
            _submittedSearchText = string.Empty;
            _expandedPrerequisiteRoots.Clear();
            if (_searchBox.TextLength > 0) _searchBox.Clear();
            _viewMode = mode;
            _methodFilter = method;
            UpdateNavigationStyles();
            UpdateMethodStyles();
            ShowResultsView();
            ApplyFilters();
        }

        /// <summary>
        /// Empty or blank input is treated as clearing the search. Otherwise the text becomes the
        /// submitted search, and the view resets to all recipes with no method filter before
        /// filtering.
        /// </summary>
        private void SubmitSearch()
        {
            string search = (_searchBox.Text ?? string.Empty).Trim();
            if (search.Length == 0)
            {
                ClearSearch();
                return;
            }

            // Re-submitting the same text keeps expanded prerequisite chains; any different text
            // collapses them.
            if (!string.Equals(_submittedSearchText, search, StringComparison.Ordinal))
            {
                _expandedPrerequisiteRoots.Clear();
            }
            _submittedSearchText = search;
            // Recipes whose normalized name equals one of the terms exactly are added to history.
            // Searching 汤,饭 records both dishes if each name matches a term as a whole.
            var normalizedQueries = new HashSet<string>(FuzzyMatcher.SplitQueries(search).Select(value => FuzzyMatcher.Normalize(value)));
            foreach (Recipe recipe in _data.recipes.Where(item => normalizedQueries.Contains(FuzzyMatcher.Normalize(item.itemName))))
            {
                RememberRecipe(recipe);
            }
            _viewMode = "all";
            _methodFilter = "全部";
            UpdateNavigationStyles();
            UpdateMethodStyles();
            ShowResultsView();
            ApplyFilters();
        }

        /// <summary>
        /// Clearing returns the body to the selected list rather than to an unfiltered result view.
        /// ApplyFilters is not run, so the old cards stay built until the next filter.
        /// </summary>
        private void ClearSearch()
        {
            _submittedSearchText = string.Empty;
            _expandedPrerequisiteRoots.Clear();
            if (_searchBox.TextLength > 0) _searchBox.Clear();
            ShowSelectedView();
            _searchBox.Focus();
        }

        private void UpdateNavigationStyles()
        {
            // The counts come from the data, favorites and overlay at call time. Null checks cover
            // calls made while the constructor is still setting things up.
            StyleNavigationButton(_allButton, _viewMode == "all", "全部料理", _data == null ? 0 : _data.recipes.Count);
            StyleNavigationButton(_favoriteViewButton, _viewMode == "favorites", "我的收藏", _favorites.Count);
            StyleNavigationButton(_activeViewButton, _viewMode == "active", "标尺中的菜", _overlay == null ? 0 : _overlay.Selections.Count);
        }

        private void StyleNavigationButton(Button button, bool selected, string text, int count)
        {
            if (button == null) return;
            button.Text = text + "    " + count;
            button.BackColor = selected ? Theme.Accent : Theme.Sidebar;
            button.ForeColor = Color.White;
            // A new font is assigned on each call so the selected button can switch between bold
            // and regular.
            button.Font = new Font("Microsoft YaHei UI", 9F, selected ? FontStyle.Bold : FontStyle.Regular);
        }

        /// <summary>
        /// The selected method gets a lighter background and a one-pixel border in its method
        /// color; the rest get none.
        /// </summary>
        private void UpdateMethodStyles()
        {
            foreach (KeyValuePair<string, Button> pair in _methodButtons)
            {
                bool selected = pair.Key == _methodFilter;
                pair.Value.BackColor = selected ? Theme.SidebarHover : Theme.Sidebar;
                pair.Value.ForeColor = selected ? Color.White : Color.FromArgb(195, 211, 208);
                pair.Value.FlatAppearance.BorderColor = selected ? Theme.MethodColor(pair.Key) : Theme.Sidebar;
                pair.Value.FlatAppearance.BorderSize = selected ? 1 : 0;
            }
        }

        private Button CreateSidebarButton(string text, int top)
        {
            Button button = Theme.CreateButton(text, Theme.Sidebar, Color.White);
            button.Location = new Point(12, top);
            button.Width = 146;
            button.Height = 33;
            button.TextAlign = ContentAlignment.MiddleLeft;
            button.Padding = new Padding(10, 0, 0, 0);
            button.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            return button;
        }

        /// <summary>
        /// Builds a check box drawn as a flat button. Its colors follow the checked state both at
        /// creation and on every change, independent of any handler the caller adds.
        /// </summary>
        private CheckBox CreateToggle(string text, bool value)
        {
            CheckBox toggle = new CheckBox
            {
                Text = text,
                Checked = value,
                Appearance = Appearance.Button,
                FlatStyle = FlatStyle.Flat,
                BackColor = value ? Theme.Green : Theme.SurfaceMuted,
                ForeColor = value ? Color.White : Theme.Ink,
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Height = 38,
                Cursor = Cursors.Hand,
                AutoCheck = true
            };
            toggle.CheckedChanged += delegate
            {
                toggle.BackColor = toggle.Checked ? Theme.Green : Theme.SurfaceMuted;
                toggle.ForeColor = toggle.Checked ? Color.White : Theme.Ink;
            };
            toggle.FlatAppearance.BorderSize = 0;
            return toggle;
        }

        /// <summary>
        /// Downloads fresh data off the UI thread and then, back on it, swaps in the new data and
        /// redraws the method list, results and counts. On failure the old data stays and the base
        /// exception's message is shown.
        /// </summary>
        private void RefreshDataFromWeb()
        {
            _updateButton.Enabled = false;
            _updateButton.Text = "正在更新…";
            SetStatus("正在从 gear.example 读取最新料理数据…", false);
            // Must be captured here on the UI thread so the continuation can touch controls
            // safely.
            TaskScheduler ui = TaskScheduler.FromCurrentSynchronizationContext();
            Task.Factory.StartNew(() => _dataService.RefreshFromWeb()).ContinueWith(task =>
            {
                _updateButton.Enabled = true;
                _updateButton.Text = "更新料理数据";
                if (task.IsFaulted)
                {
                    string message = task.Exception == null ? "未知错误" : task.Exception.GetBaseException().Message;
                    SetStatus("更新失败：" + message, true);
                    return;
                }
                _data = task.Result;
                _dataLabel.Text = DataSummaryText();
                // The method filter is kept across the refresh. If that method no longer exists,
                // no button is highlighted but the filter still applies in ApplyFilters.
                PopulateMethods();
                ApplyFilters();
                UpdateNavigationStyles();
                SetStatus("料理数据已更新，共 " + _data.recipes.Count + " 道。", false);
            }, ui);
        }

        /// <summary>
        /// Opens the source page in the default browser through the shell. Any failure only posts
        /// an error status.
        /// </summary>
        private void OpenDataSource()
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://gear.example/production.html") { UseShellExecute = true });
            }
            catch
            {
                SetStatus("无法打开数据来源网页。", true);
            }
        }

        /// <summary>
        /// Opacity is stored as a fraction and shown as a rounded percent; for example, 0.85 reads
        /// 85%.
        /// </summary>
        private string OverlaySettingsSummary()
        {
            return string.Format(
                "标尺设置 · {0} · {1} · {2}% · 归位 {3},{4}",
                _settings.AllowMultipleOverlays ? "多层" : "单层切换",
                _settings.OverlayLocked ? "已锁定" : "可移动",
                (int)Math.Round(_settings.OverlayOpacity * 100),
                _settings.ResetX,
                _settings.ResetY);
        }

        /// <summary>
        /// Opens the overlay settings dialog modally. A reset-all request is applied to the overlay
        /// at once, even if the dialog is later cancelled, while the other values are only applied
        /// on OK.
        /// </summary>
        private void OpenOverlaySettings()
        {
            using (OverlaySettingsForm form = new OverlaySettingsForm(
                _settings,
                () => _overlay.GetFirstRulerPosition()))
            {
                form.ResetAllRequested += delegate(int requestedX, int requestedY)
                {
                    _settings.ResetX = requestedX;
                    _settings.ResetY = requestedY;
                    _overlay.SetResetPoint(requestedX, requestedY);
                    _overlay.ResetAll();
                };
                if (form.ShowDialog(this) != DialogResult.OK) return;

                _settings.OverlayOpacity = form.SelectedOpacity;
                _settings.ResetX = form.SelectedResetX;
                _settings.ResetY = form.SelectedResetY;
                _settings.AllowMultipleOverlays = form.SelectedAllowMultipleOverlays;
                _settings.OverlayLocked = form.SelectedOverlayLocked;
                _overlay.SetBoardOpacity(_settings.OverlayOpacity);
                _overlay.SetResetPoint(_settings.ResetX, _settings.ResetY);
                _overlay.SetMultipleOverlays(_settings.AllowMultipleOverlays);
                _overlay.SetLocked(_settings.OverlayLocked);
                _overlaySettingsButton.Text = OverlaySettingsSummary();
                SetStatus(
                    (_settings.AllowMultipleOverlays ? "多覆盖层" : "单覆盖层切换") +
                    (_settings.OverlayLocked ? "、已锁定" : "、可移动") +
                    "、透明度和默认坐标已保存。",
                    false);
            }
        }

        /// <summary>
        /// Cards get the list's client width minus room for the scrollbar: 22 pixels when it shows,
        /// 5 when it does not, with a floor of 260. For example, a 300-pixel list with a scrollbar
        /// gives 278-pixel cards. The empty-view label is sized the same way.
        /// </summary>
        private void ResizeRecipeCards()
        {
            int width = Math.Max(260, _results.ClientSize.Width - (_results.VerticalScroll.Visible ? 22 : 5));
            foreach (RecipeCard card in _visibleCards) card.Width = width;
            foreach (Control control in _results.Controls)
            {
                Label label = control as Label;
                if (label != null) label.Width = width;
            }
        }

        private void ResizeSelectedRows()
        {
            // Same idea as ResizeRecipeCards, with a 190-pixel floor and 4 pixels spare when no
            // scrollbar shows.
            int width = Math.Max(190, _selectedList.ClientSize.Width - (_selectedList.VerticalScroll.Visible ? 22 : 4));
            foreach (Control control in _selectedList.Controls) control.Width = width;
        }

        /// <summary>
        /// An empty or blank message hides the status line; a real one shows it in muted or error
        /// color. The null check covers calls before BuildContent.
        /// </summary>
        private void SetStatus(string message, bool error)
        {
            if (_statusLabel == null) return;
            _statusLabel.Text = message;
            _statusLabel.ForeColor = error ? Color.FromArgb(173, 56, 48) : Theme.Muted;
            _statusLabel.Visible = !string.IsNullOrWhiteSpace(message);
        }

        private string ViewTitle()
        {
            string title = _viewMode == "favorites" ? "我的收藏" : _viewMode == "active" ? "标尺中的菜" : _viewMode == "history" ? "历史记录" : "全部料理";
            if (_methodFilter != "全部") title += " · " + _methodFilter;
            return title;
        }

        private string DataSummaryText()
        {
            // DateTime.MinValue means the data carries no build time and is shown as local data;
            // otherwise the build date is printed.
            string date = _data.builtAt == DateTime.MinValue ? "本地数据" : _data.builtAt.ToString("yyyy-MM-dd");
            return "数据：" + date + "\n" + _data.recipes.Count + " 道料理 · 查看来源";
        }

        /// <summary>
        /// Applies the saved size with floors of 360×600. Position is applied only when a
        /// non-negative saved rectangle overlaps some screen's working area. Otherwise the form
        /// keeps its centered start position and, if offscreen, the default 360×800 size.
        /// </summary>
        private void RestoreWindowBounds()
        {
            int width = Math.Max(360, _settings.MainWidth);
            int height = Math.Max(600, _settings.MainHeight);
            if (_settings.MainX < 0 || _settings.MainY < 0)
            {
                Size = new Size(width, height);
                return;
            }
            Rectangle desired = new Rectangle(_settings.MainX, _settings.MainY, width, height);
            bool visible = Screen.AllScreens.Any(screen => screen.WorkingArea.IntersectsWith(desired));
            if (!visible) return;
            StartPosition = FormStartPosition.Manual;
            Bounds = desired;
        }

        /// <summary>
        /// Saves everything the app restores next time: main bounds, overlay position, top-most
        /// state, favorites and history. The helper is closed first, so its own close handler also
        /// saves settings before this final save, and the overlay is shut down last.
        /// </summary>
        private void HandleFormClosing(object sender, FormClosingEventArgs eventArgs)
        {
            if (_helperForm != null && !_helperForm.IsDisposed)
            {
                _helperForm.Close();
            }
            // Bounds are only recorded in the normal state, so a maximized or minimized close
            // keeps the last normal size.
            if (WindowState == FormWindowState.Normal)
            {
                _settings.MainX = Left;
                _settings.MainY = Top;
                _settings.MainWidth = Width;
                _settings.MainHeight = Height;
            }
            _settings.OverlayX = _overlay.Left;
            _settings.OverlayY = _overlay.Top;
            _settings.OverlayWidth = RulerOverlayForm.GameRulerWidth;
            _settings.AlwaysOnTop = _topMostToggle.Checked;
            _settings.Favorites = _favorites.OrderBy(value => value).ToList();
            _settings.SearchHistory = new List<int>(_history);
            _dataService.SaveSettings(_settings);
            _overlay.Shutdown();
        }

        /// <summary>
        /// Pairs a recipe with its fuzzy score so ApplyFilters can filter and sort on the score and
        /// keep the recipe.
        /// </summary>
        private sealed class RecipeScore
        {
            public Recipe Recipe { get; set; }
            public int Score { get; set; }
        }
    }
}
