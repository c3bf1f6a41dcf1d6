/*
 * Shows one recipe as a clickable card with its name, the ingredient percentages of the chosen
 * variant, a variant picker and a row of small buttons along the top right. The card does not act
 * on most clicks itself. It raises AddRequested, FavoriteRequested, AutomationRequested or
 * PrerequisitesRequested and leaves the work to its owner. The one exception is copying the recipe
 * name, which it does through the clipboard. The owner then reflects the outcome back with
 * SetFavorite and SetActive, which keep glyphs, colors, accessible names and tooltips in step. A
 * nested control draws the ingredient summary as equal-width columns beneath a dark strip painted
 * by the card.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Reflection;
using System.Windows.Forms;

namespace Sylerix;

public sealed class RecipeCard : UserControl
{
    private readonly Recipe _recipe;
    private readonly Label _nameLabel;
    private readonly IngredientSummaryControl _ingredientLabel;
    private readonly Label _variantHint;
    private readonly ComboBox _variantCombo;
    private readonly Button _prerequisiteButton;
    private readonly Button _copyButton;
    private readonly Button _favoriteButton;
    private readonly Button _automationButton;
    private readonly Button _addButton;
    /// <summary>
    /// One tooltip serves every child control and the copy feedback; the card owns it and disposes
    /// it in Dispose.
    /// </summary>
    private readonly ToolTip _toolTip = new ToolTip
    {
        InitialDelay = 350,
        ReshowDelay = 100
    };
    /// <summary>
    /// _favorite and _active mirror what the favorite and add buttons show; _active also sets the
    /// border color and width in OnPaint, and _hovered lightens the fill and raises the alpha of
    /// the ornament, watermark and scrim.
    /// </summary>
    private bool _favorite;
    private bool _active;
    private bool _hovered;
    /// <summary>
    /// Derived once from cookingMethod in the constructor and never refreshed, so a card reflects
    /// the method it was built with.
    /// </summary>
    private readonly Color _methodColor;
    private readonly Color _methodSurface;
    private readonly string _methodBackgroundText;
    /// <summary>
    /// Static, so the resource is loaded once and shared by every card; it stays null when the
    /// resource is absent or fails to load, and OnPaint then skips it.
    /// </summary>
    private static readonly Image CardOrnament = LoadCardOrnament();

    public event EventHandler AddRequested;
    public event EventHandler FavoriteRequested;
    public event EventHandler AutomationRequested;
    public event EventHandler PrerequisitesRequested;

    public Recipe Recipe => _recipe;
    /// <summary>
    /// Falls back to 0 while nothing is selected, which is the case when the recipe has no variants
    /// and the combo stays empty at -1.
    /// </summary>
    public int VariantIndex => _variantCombo.SelectedIndex >= 0 ? _variantCombo.SelectedIndex : 0;

    /// <summary>
    /// orderIndex above zero numbers the name, prerequisite marks the card as a prerequisite in its
    /// name and tooltip, hasPrerequisites shows the toggle button and prerequisitesExpanded only
    /// picks that button's glyph and tooltip, which the card never changes afterwards.
    /// </summary>
    public RecipeCard(Recipe recipe, bool favorite, bool active, bool prerequisite, bool hasPrerequisites, bool prerequisitesExpanded, int orderIndex)
    {
        _recipe = recipe;
        _favorite = favorite;
        _active = active;

        DoubleBuffered = true;
        Height = 98;
        MinimumSize = new Size(260, 98);
        BackColor = Theme.Surface;
        Margin = new Padding(0, 0, 0, 5);
        Padding = new Padding(8, 6, 6, 5);
        Cursor = Cursors.Hand;
        _methodColor = Theme.MethodColor(recipe.cookingMethod);
        _methodSurface = Theme.MethodSurface(recipe.cookingMethod);
        _methodBackgroundText = MethodBackgroundText(recipe.cookingMethod);

        _nameLabel = new Label
        {
            AutoEllipsis = true,
            AutoSize = false,
            Text = BuildDisplayName(recipe, prerequisite, orderIndex),
            Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold),
            ForeColor = Theme.Ink,
            BackColor = Color.Transparent,
            Location = new Point(8, 6),
            Height = 20
        };

        _ingredientLabel = new IngredientSummaryControl
        {
            Location = new Point(10, 35),
            Height = 33
        };

        // Shows the method, or the fallback text when it is null, followed by either the variant
        // count or the single-recipe wording.
        _variantHint = new Label
        {
            AutoSize = true,
            Font = new Font("Microsoft YaHei UI", 7.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(226, 237, 241),
            BackColor = Color.Transparent,
            Text = recipe.Variants.Count > 1
                ? $"{recipe.cookingMethod ?? "未知"} · {recipe.Variants.Count} 套配方"
                : $"{recipe.cookingMethod ?? "未知"} · 标准配方",
            Location = new Point(8, 74)
        };

        // The combo is filled for any variant count but only shown when there is a choice, i.e.
        // more than one variant.
        _variantCombo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = Theme.SmallFont,
            Height = 23,
            Width = 60,
            FlatStyle = FlatStyle.Flat,
            BackColor = Theme.SurfaceMuted,
            ForeColor = Theme.Ink,
            Visible = recipe.Variants.Count > 1,
            Cursor = Cursors.Hand
        };
        Theme.EnableDarkControl(_variantCombo);
        for (var index = 0; index < recipe.Variants.Count; index++)
        {
            var label = recipe.Variants[index].label;
            // A blank label falls back to a 1-based number, so an unnamed third variant is listed
            // as "方案 3".
            _variantCombo.Items.Add(string.IsNullOrWhiteSpace(label) ? "方案 " + (index + 1) : label);
        }
        if (_variantCombo.Items.Count > 0) _variantCombo.SelectedIndex = 0;
        // The handler is attached after the initial selection, so selecting index 0 does not
        // trigger it; the constructor calls UpdateIngredientSummary itself at the end.
        _variantCombo.SelectedIndexChanged += (_, _) => UpdateIngredientSummary();

        _prerequisiteButton = Theme.CreateButton(prerequisitesExpanded ? "−" : "+", Theme.SurfaceMuted, Theme.Ink);
        _prerequisiteButton.Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
        _prerequisiteButton.Width = 28;
        _prerequisiteButton.Height = 28;
        _prerequisiteButton.TabStop = false;
        _prerequisiteButton.Visible = hasPrerequisites;
        _prerequisiteButton.AccessibleName = prerequisitesExpanded ? "收起前序料理" : "显示前序料理";
        _toolTip.SetToolTip(_prerequisiteButton, prerequisitesExpanded ? "收起前序料理" : "显示前序料理");
        _prerequisiteButton.Click += (_, _) => PrerequisitesRequested?.Invoke(this, EventArgs.Empty);

        _copyButton = Theme.CreateButton("复", Theme.SurfaceMuted, Color.FromArgb(139, 207, 229));
        _copyButton.Font = new Font("Microsoft YaHei UI", 8.5f, FontStyle.Bold);
        _copyButton.Width = 28;
        _copyButton.Height = 28;
        _copyButton.TabStop = false;
        _copyButton.AccessibleName = "复制菜名";
        _toolTip.SetToolTip(_copyButton, "复制菜名");
        _copyButton.Click += (_, _) => CopyRecipeName();

        // These initial values must match what SetFavorite produces for the same state.
        _favoriteButton = Theme.CreateButton(_favorite ? "★" : "☆", Theme.SurfaceMuted, _favorite ? Theme.Accent : Theme.Muted);
        _favoriteButton.Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Regular);
        _favoriteButton.Width = 28;
        _favoriteButton.Height = 28;
        _favoriteButton.TabStop = false;
        _favoriteButton.AccessibleName = _favorite ? "取消收藏" : "收藏";
        _toolTip.SetToolTip(_favoriteButton, _favorite ? "取消收藏" : "收藏");
        _favoriteButton.Click += (_, _) => FavoriteRequested?.Invoke(this, EventArgs.Empty);

        // Unlike the other buttons, this one keeps its default TabStop, making it the only button
        // on the card reachable by Tab.
        _addButton = Theme.CreateButton(_active ? "✓" : "▰", _active ? Theme.Green : Theme.Accent, Color.White);
        _addButton.Font = new Font("Segoe UI Symbol", 9f, FontStyle.Bold);
        _addButton.Width = 28;
        _addButton.Height = 28;
        _addButton.AccessibleName = _active ? "已显示标尺" : "显示标尺";
        _toolTip.SetToolTip(_addButton, _active ? "已显示标尺" : "显示标尺");
        _addButton.Click += (_, _) => RaiseAddRequested();

        // Starts hidden; PositionRightControls checks its visibility and lets the favorite button
        // move into its slot while it is hidden.
        _automationButton = Theme.CreateButton("⚡", Theme.SurfaceMuted, Color.FromArgb(241, 190, 64));
        _automationButton.Font = new Font("Segoe UI Symbol", 9f, FontStyle.Bold);
        _automationButton.Width = 28;
        _automationButton.Height = 28;
        _automationButton.TabStop = false;
        _automationButton.Visible = false;
        _automationButton.AccessibleName = "全自动料理";
        _toolTip.SetToolTip(_automationButton, "全自动料理");
        _automationButton.Click += (_, _) => AutomationRequested?.Invoke(this, EventArgs.Empty);

        // Every child must be added before the MouseLeave loop below, which only reaches controls
        // already in the collection.
        Controls.Add(_nameLabel);
        Controls.Add(_ingredientLabel);
        Controls.Add(_variantHint);
        Controls.Add(_variantCombo);
        Controls.Add(_prerequisiteButton);
        Controls.Add(_copyButton);
        Controls.Add(_favoriteButton);
        Controls.Add(_automationButton);
        Controls.Add(_addButton);

        _toolTip.SetToolTip(_nameLabel, prerequisite ? "制作该菜前需要先制作：" + recipe.itemName : recipe.itemName);
        _nameLabel.Click += (_, _) => RaiseAddRequested();
        _ingredientLabel.Click += (_, _) => RaiseAddRequested();
        // Only the card, the name label and the ingredient summary start the hover state; leaving
        // any child is checked by HandleMouseLeave.
        MouseEnter += HandleMouseEnter;
        MouseLeave += HandleMouseLeave;
        _nameLabel.MouseEnter += HandleMouseEnter;
        _ingredientLabel.MouseEnter += HandleMouseEnter;
        // The pointer can leave the card straight from a child, which raises no MouseLeave on
        // the card itself.
        foreach (Control child in Controls) child.MouseLeave += HandleMouseLeave;
        Click += (_, _) => RaiseAddRequested();
        Resize += (_, _) => PositionRightControls();

        // Both run once here so the summary and layout are correct before the first Resize.
        UpdateIngredientSummary();
        PositionRightControls();
    }

    /// <summary>
    /// Only updates the button; it does not raise FavoriteRequested, and the card needs no repaint
    /// because OnPaint never reads _favorite.
    /// </summary>
    public void SetFavorite(bool value)
    {
        _favorite = value;
        _favoriteButton.Text = value ? "★" : "☆";
        _favoriteButton.ForeColor = value ? Theme.Accent : Theme.Muted;
        _favoriteButton.AccessibleName = value ? "取消收藏" : "收藏";
        _toolTip.SetToolTip(_favoriteButton, value ? "取消收藏" : "收藏");
    }

    /// <summary>
    /// Invalidates as well because the card border depends on _active.
    /// </summary>
    public void SetActive(bool value)
    {
        _active = value;
        _addButton.Text = value ? "✓" : "▰";
        _addButton.BackColor = value ? Theme.Green : Theme.Accent;
        _addButton.AccessibleName = value ? "已显示标尺" : "显示标尺";
        _toolTip.SetToolTip(_addButton, value ? "已显示标尺" : "显示标尺");
        Invalidate();
    }

    /// <summary>
    /// Paint order matters: fill, clip to the rounded shape, then the 5-pixel method bar, ornament,
    /// watermark and the dark scrim behind the ingredient row, and only after ResetClip the border,
    /// so the stroke is not cut by the clip.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Width - 1 and Height - 1 keep the right and bottom edges of the border stroke inside the
        // client area.
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var path = Theme.RoundedRectangle(rect, 10))
        using (var fill = new SolidBrush(_hovered ? ControlPaint.Light(_methodSurface, 0.10f) : _methodSurface))
        using (var border = new Pen(_active ? Theme.Green : (_hovered ? Theme.Accent : Theme.Border), _active ? 2f : 1f))
        {
            e.Graphics.FillPath(fill, path);
            e.Graphics.SetClip(path);
            using (var bar = new SolidBrush(_methodColor))
            {
                e.Graphics.FillRectangle(bar, 0, 0, 5, Height);
            }

            // The ornament artwork is drawn faintly across the whole card.
            if (CardOrnament != null)
            {
                using (var imageAttributes = new ImageAttributes())
                {
                    // Matrix33 scales image alpha, so the ornament is drawn at 15% opacity, or 22%
                    // while hovered, and is stretched over the whole card.
                    var matrix = new ColorMatrix { Matrix33 = _hovered ? 0.22f : 0.15f };
                    imageAttributes.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                    e.Graphics.DrawImage(CardOrnament, rect, 0, 0, CardOrnament.Width, CardOrnament.Height, GraphicsUnit.Pixel, imageAttributes);
                }
            }

            // The cooking method is drawn as a large watermark on the right.
            using (var ornamentText = new SolidBrush(Color.FromArgb(_hovered ? 170 : 132, 242, 247, 249)))
            using (var ornamentFont = new Font("Microsoft YaHei UI", MethodBackgroundFontSize(_methodBackgroundText), FontStyle.Bold, GraphicsUnit.Pixel))
            using (var centerFormat = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
                FormatFlags = StringFormatFlags.NoWrap,
                Trimming = StringTrimming.EllipsisCharacter
            })
            {
                // The watermark box ends 8 pixels from the right edge: at Width 300 it starts at
                // max(8, 128) = 128 and is min(164, 284) = 164 wide; at the minimum width of 260
                // it starts at 88.
                e.Graphics.DrawString(
                    _methodBackgroundText,
                    ornamentFont,
                    ornamentText,
                    new RectangleF(Math.Max(8, Width - 172), 34, Math.Min(164, Width - 16), 62),
                    centerFormat);
            }

            // The scrim spans y 34 to 69, just covering the ingredient summary placed at y 35 with
            // height 33, so its text stays readable over the watermark.
            using (var nameScrim = new SolidBrush(Color.FromArgb(_hovered ? 174 : 150, 15, 19, 22)))
            using (var scrimPath = Theme.RoundedRectangle(new Rectangle(8, 34, Math.Max(1, Width - 16), 35), 6))
            {
                e.Graphics.FillPath(nameScrim, scrimPath);
            }
            e.Graphics.ResetClip();
            e.Graphics.DrawPath(border, path);
        }
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Clearing with the parent's color makes the corners outside the rounded shape blend into
        // whatever contains the card.
        e.Graphics.Clear(Parent == null ? Theme.Background : Parent.BackColor);
    }

    /// <summary>
    /// Buttons are laid out right to left at y 6 with 3-pixel gaps. At Width 300 the add button
    /// sits at 266, favorite at 235 (hidden automation skipped), copy at 204 and the prerequisite
    /// toggle at 173. The name label then gets width 161, ending 4 pixels before the leftmost
    /// visible button.
    /// </summary>
    private void PositionRightControls()
    {
        _addButton.Location = new Point(Width - _addButton.Width - 6, 6);
        _automationButton.Location = new Point(_addButton.Left - _automationButton.Width - 3, 6);
        _favoriteButton.Location = new Point((_automationButton.Visible ? _automationButton.Left : _addButton.Left) - _favoriteButton.Width - 3, 6);
        _copyButton.Location = new Point(_favoriteButton.Left - _copyButton.Width - 3, 6);
        _prerequisiteButton.Location = new Point(_copyButton.Left - _prerequisiteButton.Width - 3, 6);
        _variantCombo.Location = new Point(Width - _variantCombo.Width - 6, 69);
        var leftmostButton = _prerequisiteButton.Visible ? _prerequisiteButton : _copyButton;
        _nameLabel.Width = Math.Max(70, leftmostButton.Left - 12);
        _ingredientLabel.Width = Math.Max(90, Width - 20);
        // The hint is capped 12 pixels short of the combo when it is shown, otherwise short of the
        // right edge, and never narrower than 75.
        _variantHint.MaximumSize = new Size(Math.Max(75, (_variantCombo.Visible ? _variantCombo.Left : Width - 8) - 12), 18);
    }

    /// <summary>
    /// With orderIndex 2 and prerequisite set this yields "2.  前序 · " followed by the name; zero or
    /// a negative index adds no number.
    /// </summary>
    private static string BuildDisplayName(Recipe recipe, bool prerequisite, int orderIndex)
    {
        var baseName = prerequisite ? ("前序 · " + recipe.itemName) : recipe.itemName;
        return orderIndex > 0 ? orderIndex + ".  " + baseName : baseName;
    }

    /// <summary>
    /// Reads the selected variant, or index 0 when nothing is selected, and feeds names and
    /// percentages into the summary control and tooltip. Missing variants, an out-of-range index or
    /// an empty ingredient list all show the same placeholder.
    /// </summary>
    private void UpdateIngredientSummary()
    {
        var variants = _recipe.Variants;
        var selectedIndex = _variantCombo == null || _variantCombo.SelectedIndex < 0 ? 0 : _variantCombo.SelectedIndex;
        if (variants.Count == 0 || selectedIndex >= variants.Count)
        {
            // The empty ratio string makes the summary control draw the placeholder over the full
            // height instead of the top line.
            _ingredientLabel.SetSummary(new[] { "配方资料暂缺" }, new[] { string.Empty });
            _toolTip.SetToolTip(_ingredientLabel, "配方资料暂缺");
            return;
        }

        var essentials = variants[selectedIndex].essentials;
        // percentages is indexed in step with essentials; "0.##" prints at most two decimals, so
        // 33.333 becomes "33.33%" and 50 becomes "50%".
        var percentages = CookingRatio.NormalizePercentages(essentials);
        var materials = new string[essentials.Count];
        var ratios = new string[essentials.Count];
        var tooltipParts = new string[essentials.Count];
        for (var index = 0; index < essentials.Count; index++)
        {
            materials[index] = essentials[index].DisplayName;
            ratios[index] = string.Format("{0:0.##}%", percentages[index]);
            tooltipParts[index] = string.Format("{0} {1:0.##}%", materials[index], percentages[index]);
        }
        if (materials.Length == 0)
        {
            _ingredientLabel.SetSummary(new[] { "配方资料暂缺" }, new[] { string.Empty });
            _toolTip.SetToolTip(_ingredientLabel, "配方资料暂缺");
            return;
        }
        _ingredientLabel.SetSummary(materials, ratios);
        _toolTip.SetToolTip(_ingredientLabel, string.Join(" · ", tooltipParts));
    }

    /// <summary>
    /// Shortens the cooking method to at most five characters for the watermark. Empty or null
    /// gives "?", text of five characters or fewer is kept, and three known names map to fixed
    /// short forms. Anything else loses "制作" and "(火)" and is then cut to five characters. If
    /// stripping leaves nothing, the original text is cut instead.
    /// </summary>
    private static string MethodBackgroundText(string method)
    {
        var text = (method ?? string.Empty).Trim();
        if (text.Length == 0) return "?";
        if (text.Length <= 5) return text;
        switch (text)
        {
            case "制作意大利面":
                return "意大利面";
            case "制作果酱(火)":
                return "果酱(火)";
            case "水浴法(火)":
                return "水浴法";
        }
        var simplified = text.Replace("制作", string.Empty).Replace("(火)", string.Empty);
        if (simplified.Length == 0) simplified = text;
        return simplified.Length > 5 ? simplified.Substring(0, 5) : simplified;
    }

    /// <summary>
    /// Sizes are in pixels and shrink with length: 1–2 characters give 44, 3 give 38, 4 give 32 and
    /// 5 or more give 27.
    /// </summary>
    private static float MethodBackgroundFontSize(string text)
    {
        var length = string.IsNullOrEmpty(text) ? 1 : text.Length;
        if (length <= 2) return 44;
        if (length == 3) return 38;
        if (length == 4) return 32;
        return 27;
    }

    private static Image LoadCardOrnament()
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            using (var stream = assembly.GetManifestResourceStream("Sylerix.assets.recipe-card-ornament.png"))
            {
                if (stream == null) return null;
                using (var loaded = Image.FromStream(stream))
                {
                    // Copying into a new Bitmap lets the stream and the loaded image be disposed;
                    // an image read with Image.FromStream otherwise needs its stream kept open.
                    return new Bitmap(loaded);
                }
            }
        }
        catch
        {
            return null;
        }
    }

    private void CopyRecipeName()
    {
        if (_recipe == null || string.IsNullOrWhiteSpace(_recipe.itemName)) return;
        try
        {
            // Copies the text so it stays on the clipboard after exit, retrying up to 4 times 60
            // ms apart when another process holds the clipboard; a failure lands in the catch
            // below.
            Clipboard.SetDataObject(_recipe.itemName, true, 4, 60);
            // The confirmation appears just below the copy button for 1.4 seconds.
            _toolTip.Show("已复制：" + _recipe.itemName, _copyButton, 0, _copyButton.Height + 2, 1400);
        }
        catch
        {
            _toolTip.Show("复制失败，请稍后重试", _copyButton, 0, _copyButton.Height + 2, 1400);
        }
    }

    private void RaiseAddRequested()
    {
        AddRequested?.Invoke(this, EventArgs.Empty);
    }

    private void HandleMouseEnter(object sender, EventArgs eventArgs)
    {
        _hovered = true;
        Invalidate();
    }

    /// <summary>
    /// Moving from a child onto the card also raises a child's MouseLeave, so hover is only cleared
    /// when the pointer is really outside the card's client area.
    /// </summary>
    private void HandleMouseLeave(object sender, EventArgs eventArgs)
    {
        var cursor = PointToClient(Cursor.Position);
        if (ClientRectangle.Contains(cursor)) return;
        _hovered = false;
        Invalidate();
    }

    /// <summary>
    /// The tooltip and the fonts made in the constructor belong to this card alone, and no
    /// control disposes a font it is given.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _toolTip.Dispose();
            // The ingredient summary disposes its own fonts, and the combo is left out because its
            // font comes from Theme.SmallFont.
            foreach (var control in new Control[] { _nameLabel, _variantHint, _prerequisiteButton, _copyButton, _favoriteButton, _addButton, _automationButton }) control.Font.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Paints one column per material, with the ratio below the name when there is one; it owns its
    /// two fonts and disposes them itself.
    /// </summary>
    private sealed class IngredientSummaryControl : Control
    {
        private string[] _materials = new string[0];
        private string[] _ratios = new string[0];
        private readonly Font _materialFont = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Regular);
        private readonly Font _ratioFont = new Font("Microsoft YaHei UI", 8.5f, FontStyle.Bold);

        public IngredientSummaryControl()
        {
            // User painting with transparent back color support lets the card's scrim show
            // through; the other two flags make painting buffered.
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            TabStop = false;
        }

        public void SetSummary(string[] materials, string[] ratios)
        {
            // Null arrays become empty ones; ratios may be shorter than materials, and the missing
            // entries are treated as having no ratio.
            _materials = materials ?? new string[0];
            _ratios = ratios ?? new string[0];
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs eventArgs)
        {
            base.OnPaint(eventArgs);
            if (_materials.Length == 0) return;
            // Column edges are rounded from a fractional cell width and the last column ends at
            // Width. With Width 250 and three materials, columns span 0–83, 83–167 and 167–250,
            // leaving no gap.
            var cell = (double)Width / _materials.Length;
            for (var index = 0; index < _materials.Length; index++)
            {
                var left = (int)Math.Round(index * cell);
                var right = index == _materials.Length - 1 ? Width : (int)Math.Round((index + 1) * cell);
                var width = Math.Max(1, right - left);
                var hasRatio = index < _ratios.Length && !string.IsNullOrWhiteSpace(_ratios[index]);
                // With a ratio, the name takes the top 18 pixels and the ratio starts at y 17;
                // without one, the name is centered over the full height.
                var rect = hasRatio
                    ? new Rectangle(left + 3, 0, Math.Max(1, width - 6), 18)
                    : new Rectangle(left + 3, 0, Math.Max(1, width - 6), Height);
                TextRenderer.DrawText(eventArgs.Graphics, _materials[index] ?? string.Empty, _materialFont, rect, Color.FromArgb(240, 244, 246), TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                if (hasRatio)
                {
                    TextRenderer.DrawText(eventArgs.Graphics, _ratios[index], _ratioFont, new Rectangle(left + 3, 17, Math.Max(1, width - 6), Math.Max(1, Height - 17)), Color.FromArgb(169, 222, 232), TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
                // Dividers sit on the left edge of every column after the first, inset 4 pixels
                // top and bottom.
                if (index == 0) continue;
                using (var divider = new Pen(Color.FromArgb(72, 220, 231, 234)))
                {
                    eventArgs.Graphics.DrawLine(divider, left, 4, left, Height - 4);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _materialFont.Dispose();
                _ratioFont.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
