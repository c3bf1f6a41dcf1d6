/*
 * Although named as a form, RulerOverlayForm derives from nothing and implements IDisposable; it
 * owns one RulerStripForm window per selected recipe, keyed by item id, and keeps those windows in
 * step with the ordered _selections list. In single-overlay mode the one selection and its strip
 * are reused and re-keyed when another recipe is chosen; in multiple mode each recipe gets its own
 * strip, stacked 46 px apart from the reset point stored in AppSettings. Opacity, top-most and
 * lock state are pushed to every strip, and settings are written directly as they change.
 * SelectionsChanged and VisibilityHidden tell the owner when the list changes or no strip remains
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Sylerix
{
    public sealed class RulerOverlayForm : IDisposable
    {
        public const int GameRulerWidth = 243;
        public const int GameRulerHeight = 12;
        public const int InfoHeight = 18;
        public const int InfoGap = 10;
        /// <summary>
        /// With these values BarTop is 28, the offset from a strip window's top to its ruler bar,
        /// and OverlayHeight is 40, the whole strip's height.
        /// </summary>
        public const int BarTop = InfoHeight + InfoGap;
        public const int OverlayHeight = InfoHeight + InfoGap + GameRulerHeight;

        private readonly AppSettings _settings;
        private readonly List<OverlaySelection> _selections = new List<OverlaySelection>();
        /// <summary>
        /// Each selection has at most one strip, stored under its recipe's item id.
        /// </summary>
        private readonly Dictionary<int, RulerStripForm> _strips = new Dictionary<int, RulerStripForm>();
        private bool _visible;
        private bool _topMost;
        private double _opacity;
        private bool _disposed;
        /// <summary>
        /// Most recent recipe passed to AddOrUpdate; SetMultipleOverlays uses it to choose which
        /// selection survives.
        /// </summary>
        private int _lastSelectedItemId;

        public event EventHandler SelectionsChanged;
        public event EventHandler VisibilityHidden;

        public IList<OverlaySelection> Selections { get { return _selections.AsReadOnly(); } }
        /// <summary>
        /// True only when the flag is set and at least one strip is actually shown.
        /// </summary>
        public bool Visible { get { return _visible && _strips.Values.Any(strip => strip.Visible); } }
        /// <summary>
        /// With no strips these fall back to the reset point; otherwise they read the first
        /// selection's strip, and Top adds BarTop so it reports the bar's y rather than the
        /// window's.
        /// </summary>
        public int Left { get { return _strips.Count == 0 ? _settings.ResetX : _strips[_selections[0].Recipe.itemId].Left; } }
        public int Top { get { return _strips.Count == 0 ? _settings.ResetY : _strips[_selections[0].Recipe.itemId].Top + BarTop; } }
        public bool TopMost
        {
            get { return _topMost; }
            set { _topMost = value; foreach (RulerStripForm strip in _strips.Values) strip.TopMost = value; }
        }

        public RulerOverlayForm(AppSettings settings)
        {
            _settings = settings;
            _topMost = settings.AlwaysOnTop;
            // Opacity is clamped to 0.1–1.0, so a saved 0 becomes 0.1 and a strip never turns
            // fully invisible.
            _opacity = Math.Max(0.1, Math.Min(1.0, settings.OverlayOpacity));
            _visible = settings.OverlayVisible;
            // Both -1 means no reset point was ever set; one is placed 24 px left of the primary
            // working area's right edge less the ruler width, 112 px below its top, e.g. right
            // edge 1920 gives X 1653.
            if (settings.ResetX == -1 && settings.ResetY == -1)
            {
                Rectangle area = Screen.PrimaryScreen.WorkingArea;
                settings.ResetX = area.Right - GameRulerWidth - 24;
                settings.ResetY = area.Top + 112;
            }
        }

        public bool ContainsRecipe(int itemId)
        {
            return _selections.Any(selection => selection.Recipe.itemId == itemId);
        }

        public void AddOrUpdate(Recipe recipe, int variantIndex)
        {
            if (recipe == null)
            {
                return;
            }
            _lastSelectedItemId = recipe.itemId;
            // Single mode with an existing selection: that OverlaySelection is mutated in place
            // rather than replaced.
            if (!_settings.AllowMultipleOverlays && _selections.Count > 0)
            {
                OverlaySelection selection = _selections[0];
                int previousItemId = selection.Recipe.itemId;
                selection.Recipe = recipe;
                selection.VariantIndex = variantIndex;
                RulerStripForm strip;
                if (_strips.TryGetValue(previousItemId, out strip))
                {
                    // The strip is re-keyed under the new item id so later lookups by item id
                    // still find it.
                    if (previousItemId != recipe.itemId)
                    {
                        _strips.Remove(previousItemId);
                        _strips[recipe.itemId] = strip;
                    }
                    strip.SetSelection(selection);
                    strip.SetResetPoint(DefaultBarPoint(0));
                }
                else
                {
                    strip = CreateStrip(selection, 0);
                    _strips[recipe.itemId] = strip;
                }
            }
            else
            {
                // Multiple mode, or the first selection in single mode: a known recipe only
                // updates its variant, while a new one is appended and its strip takes the next
                // slot.
                OverlaySelection selection = _selections.FirstOrDefault(value => value.Recipe.itemId == recipe.itemId);
                if (selection == null)
                {
                    selection = new OverlaySelection { Recipe = recipe, VariantIndex = variantIndex };
                    _selections.Add(selection);
                    RulerStripForm strip = CreateStrip(selection, _selections.Count - 1);
                    _strips[recipe.itemId] = strip;
                }
                else
                {
                    selection.VariantIndex = variantIndex;
                    RulerStripForm strip;
                    if (_strips.TryGetValue(recipe.itemId, out strip))
                    {
                        strip.SetSelection(selection);
                    }
                }
            }
            // Any add or update makes the board visible again and shows every strip.
            _visible = true;
            ShowBoard();
            RaiseSelectionsChanged();
        }

        public void Remove(int itemId)
        {
            _selections.RemoveAll(selection => selection.Recipe.itemId == itemId);
            RulerStripForm strip;
            if (_strips.TryGetValue(itemId, out strip))
            {
                _strips.Remove(itemId);
                CloseStrip(strip);
            }
            // In multiple mode the remaining strips get new slot positions and move at once,
            // closing the gap left by the removed one.
            if (_settings.AllowMultipleOverlays && _selections.Count > 0)
            {
                ApplyResetPoints(true);
            }
            RaiseSelectionsChanged();
            // Removing the last selection hides the board and notifies the owner.
            if (_selections.Count == 0)
            {
                _visible = false;
                RaiseVisibilityHidden();
            }
        }

        /// <summary>
        /// Unlike Dispose, this also empties the selection list and raises both events.
        /// </summary>
        public void ClearSelections()
        {
            foreach (RulerStripForm strip in _strips.Values.ToList())
            {
                strip.AllowClose();
                strip.Close();
                strip.Dispose();
            }
            _strips.Clear();
            _selections.Clear();
            _visible = false;
            RaiseSelectionsChanged();
            RaiseVisibilityHidden();
        }

        /// <summary>
        /// Recreates strips for any selection that lacks one, reapplies current selection, top-most
        /// and opacity, and shows them in list order.
        /// </summary>
        public void ShowBoard()
        {
            if (_selections.Count == 0)
            {
                return;
            }
            _visible = true;
            foreach (OverlaySelection selection in _selections)
            {
                RulerStripForm strip;
                if (!_strips.TryGetValue(selection.Recipe.itemId, out strip))
                {
                    strip = CreateStrip(selection, _selections.IndexOf(selection));
                    _strips[selection.Recipe.itemId] = strip;
                }
                strip.SetSelection(selection);
                strip.TopMost = _topMost;
                strip.Opacity = _opacity;
                if (!strip.Visible)
                {
                    strip.Show();
                }
                strip.BringToFront();
            }
        }

        public void Hide()
        {
            _visible = false;
            foreach (RulerStripForm strip in _strips.Values)
            {
                strip.Hide();
            }
        }

        public void SetBoardWidth(int width) { }

        public void SetBoardOpacity(double opacity)
        {
            _opacity = Math.Max(0.1, Math.Min(1, opacity));
            foreach (RulerStripForm strip in _strips.Values)
            {
                strip.Opacity = _opacity;
            }
        }

        /// <summary>
        /// The new reset point is stored and each strip's reset point updated, but the strips are
        /// not moved now.
        /// </summary>
        public void SetResetPoint(int x, int y)
        {
            _settings.ResetX = x;
            _settings.ResetY = y;
            ApplyResetPoints(false);
        }

        public void SetMultipleOverlays(bool allowMultiple)
        {
            _settings.AllowMultipleOverlays = allowMultiple;
            if (!allowMultiple && _selections.Count > 1)
            {
                // When leaving multiple mode, the last selected recipe is kept if still present,
                // otherwise the last selection in the list.
                OverlaySelection active = _selections.FirstOrDefault(selection => selection.Recipe.itemId == _lastSelectedItemId) ?? _selections[_selections.Count - 1];
                RulerStripForm activeStrip;
                _strips.TryGetValue(active.Recipe.itemId, out activeStrip);
                foreach (KeyValuePair<int, RulerStripForm> item in _strips.ToList())
                {
                    // Strips are compared by reference so the kept strip survives even though the
                    // dictionary is cleared below.
                    if (!ReferenceEquals(item.Value, activeStrip))
                    {
                        CloseStrip(item.Value);
                    }
                }
                _strips.Clear();
                _selections.Clear();
                _selections.Add(active);
                if (activeStrip == null)
                {
                    // A kept selection without a strip gets a new one at slot 0.
                    activeStrip = CreateStrip(active, 0);
                }
                _strips[active.Recipe.itemId] = activeStrip;
            }
            // Every strip is repositioned immediately, since vertical spacing depends on
            // AllowMultipleOverlays.
            ApplyResetPoints(true);
            RaiseSelectionsChanged();
        }

        public void SetLocked(bool locked)
        {
            _settings.OverlayLocked = locked;
            foreach (RulerStripForm strip in _strips.Values)
            {
                strip.SetLocked(locked);
            }
        }

        /// <summary>
        /// Returns the first ruler bar's screen position, or null when no strip exists.
        /// </summary>
        public Point? GetFirstRulerPosition()
        {
            if (_strips.Count == 0)
            {
                return null;
            }
            // Slot zero is the first selection's strip; the dictionary's order is not the slot order.
            RulerStripForm strip = _strips[_selections[0].Recipe.itemId];
            return new Point(strip.Left, strip.Top + BarTop);
        }

        public void ResetAll()
        {
            foreach (RulerStripForm strip in _strips.Values)
            {
                strip.ResetNow();
            }
        }

        public void Shutdown()
        {
            Dispose();
        }

        /// <summary>
        /// Repeated calls do nothing; strips are closed but _selections is left as it was.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            foreach (RulerStripForm strip in _strips.Values.ToList())
            {
                strip.AllowClose();
                strip.Close();
                strip.Dispose();
            }
            _strips.Clear();
        }

        /// <summary>
        /// The window sits BarTop above its bar point; a strip's remove request routes to Remove by
        /// its item id, and hiding one strip recomputes overall visibility.
        /// </summary>
        private RulerStripForm CreateStrip(OverlaySelection selection, int index)
        {
            Point location = DefaultLocation(index);
            RulerStripForm strip = new RulerStripForm(selection, _opacity, _topMost, location, DefaultBarPoint(index), _settings.OverlayLocked);
            strip.RemoveRequested += delegate(object sender, EventArgs eventArgs)
            {
                RulerStripForm owner = sender as RulerStripForm;
                if (owner != null)
                {
                    Remove(owner.ItemId);
                }
            };
            strip.HiddenByUser += delegate
            {
                // The board stays visible while any other strip is shown; VisibilityHidden fires
                // only when none is.
                _visible = _strips.Values.Any(value => value.Visible);
                if (!_visible)
                {
                    RaiseVisibilityHidden();
                }
            };
            return strip;
        }

        private Point DefaultLocation(int index)
        {
            Point point = DefaultBarPoint(index);
            return new Point(point.X, point.Y - BarTop);
        }

        /// <summary>
        /// Slot index times 46 px is added below the reset point in multiple mode; single mode puts
        /// every slot at the reset point. A slot past the screen bottom restarts near the top:
        /// ResetY 1000, slot 1, bottom 1040 gives top 1018, and 1058 exceeds 1040, so top becomes
        /// bounds.Top + 70.
        /// </summary>
        private Point DefaultBarPoint(int index)
        {
            Point point = new Point(_settings.ResetX, _settings.ResetY);
            // Bounds come from the screen that contains the reset point, not necessarily the
            // primary one.
            Rectangle bounds = Screen.FromPoint(point).WorkingArea;
            int y = _settings.ResetY + (_settings.AllowMultipleOverlays ? index * 46 : 0);
            int top = y - BarTop;
            // Slot 0 is never wrapped, so the first bar always sits exactly at the reset point.
            if (index > 0 && top + OverlayHeight > bounds.Bottom)
            {
                top = bounds.Top + 24 + index * 46;
            }
            return new Point(_settings.ResetX, top + BarTop);
        }

        private void ApplyResetPoints(bool moveNow)
        {
            // Walks slots in list order so each strip's reset point matches its current position
            // in _selections.
            for (int index = 0; index < _selections.Count; index++)
            {
                RulerStripForm strip;
                if (_strips.TryGetValue(_selections[index].Recipe.itemId, out strip))
                {
                    strip.SetResetPoint(DefaultBarPoint(index));
                    if (moveNow)
                    {
                        strip.ResetNow();
                    }
                }
            }
        }

        /// <summary>
        /// AllowClose is called before Close, the same order ClearSelections and Dispose use.
        /// </summary>
        private static void CloseStrip(RulerStripForm strip)
        {
            if (strip == null)
            {
                return;
            }
            strip.AllowClose();
            strip.Close();
            strip.Dispose();
        }

        private void RaiseSelectionsChanged()
        {
            // The handler is copied to a local before the null check and the call.
            EventHandler handler = SelectionsChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void RaiseVisibilityHidden()
        {
            EventHandler handler = VisibilityHidden;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
