/*
 * Checks the ruler strips that RulerOverlayForm shows for chosen dishes. In single mode a new dish
 * reuses the one strip, and in multiple mode strips stack. A strip can be removed from the
 * selected list, the side pane or its own menu. The tests also cover the reset point and the
 * overlay settings dialog, whose values apply only on save while its reset button acts at once.
 * Strips are read from the overlay's private _strips dictionary, and ShowRuler searches a dish and
 * presses its ▰ button.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Sylerix.Tests
{
    public class RulerTests
    {
        private static RulerOverlayForm Overlay(MainForm form)
        {
            return Ui.Field<RulerOverlayForm>(form, "_overlay");
        }

        private static Form[] Strips(MainForm form)
        {
            // _strips is read as a plain IDictionary, so its key type does not matter here.
            return Ui.Field<IDictionary>(Overlay(form), "_strips").Values.Cast<Form>().ToArray();
        }

        private static void ShowRuler(MainForm form, string name)
        {
            Ui.Search(form, name);
            Ui.Press(Ui.Card(form, name), "▰");
        }

        [Fact]
        public void CardShowsItsChosenVariantAsAStripThatSingleModeReplacesAndMultiModeStacks()
        {
            Ui.Run(() => Ui.WithMain(Ui.TempFolder(), form =>
            {
                Ui.Search(form, "红烧肉");
                // Index 1 of 红烧肉's variant box is 少糖, as the label check below confirms.
                Ui.Field<ComboBox>(Ui.Card(form, "红烧肉"), "_variantCombo").SelectedIndex = 1;
                Ui.Press(Ui.Card(form, "红烧肉"), "▰");
                var strip = Assert.Single(Strips(form));
                Assert.Equal(new Size(243, 40), strip.ClientSize);
                Assert.Equal("红烧肉", strip.Text);
                Assert.Equal("少糖", Assert.Single(Overlay(form).Selections).Variant.label);
                Assert.Equal("1 道菜", Ui.Text(form, "_selectedCount"));

                // In single mode the next dish takes over the same strip window instead of opening
                // another.
                ShowRuler(form, "高汤");
                Assert.Equal("高汤", Assert.Single(Overlay(form).Selections).Recipe.itemName);
                Assert.Same(strip, Assert.Single(Strips(form)));

                // From here on, strips stack: 高汤 stays and 米酒 is added.
                Overlay(form).SetMultipleOverlays(true);
                ShowRuler(form, "米酒");
                var strips = Strips(form);
                Assert.Equal(2, strips.Length);
                // Stacked strips sit 46 px apart vertically.
                Assert.Equal(strips[0].Top + 46, strips[1].Top);

                Ui.Field<Button>(form, "_selectedViewButton").PerformClick();
                var row = Ui.Field<FlowLayoutPanel>(form, "_selectedList").Controls[0];
                // Row 0 is the earlier selection, 高汤, so removing it leaves 米酒.
                Ui.Press(row, "×");
                Assert.Equal("米酒", Assert.Single(Overlay(form).Selections).Recipe.itemName);

                var overlayToggle = Ui.Field<CheckBox>(form, "_overlayToggle");
                // The toggle only hides and shows strips and keeps the selection.
                overlayToggle.Checked = false;
                Assert.False(Strips(form)[0].Visible);
                overlayToggle.Checked = true;
                Assert.True(Strips(form)[0].Visible);

                // The side pane's last panel holds a × that clears every selection, and clearing
                // also unchecks the overlay toggle.
                Ui.Press(Ui.Field<Panel>(form, "_sideHost").Controls.OfType<Panel>().Last(), "×");
                Assert.Empty(Overlay(form).Selections);
                Assert.False(overlayToggle.Checked);
            }));
        }

        [Fact]
        public void StripResetsToItsPointAndClosesFromItsMenu()
        {
            Ui.Run(() => Ui.WithMain(Ui.TempFolder(), form =>
            {
                ShowRuler(form, "高汤");
                var strip = Assert.Single(Strips(form));
                var settings = Ui.Field<AppSettings>(form, "_settings");
                strip.Location = new Point(10, 10);
                // A left press at (234, 9) inside the strip sends it to the reset point; the point
                // marks the bar, so the window top lands BarTop above it.
                Ui.Call(strip, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 234, 9, 0));
                Assert.Equal(new Point(settings.ResetX, settings.ResetY - RulerOverlayForm.BarTop), strip.Location);

                // Closing from the strip's own menu removes its selection and disposes the window.
                strip.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == "关闭这条标尺").PerformClick();
                Assert.Empty(Overlay(form).Selections);
                Assert.True(strip.IsDisposed);
            }));
        }

        [Fact]
        public void OverlaySettingsApplyOnSaveAndAreDroppedOnCancel()
        {
            Ui.Run(() => Ui.WithMain(Ui.TempFolder(), form =>
            {
                ShowRuler(form, "高汤");
                var strip = Assert.Single(Strips(form));
                var settings = Ui.Field<AppSettings>(form, "_settings");
                strip.Location = new Point(300, 400);

                Ui.Answer<OverlaySettingsForm>(dialog =>
                {
                    // 使用当前标尺位置 copies the strip's position, adding BarTop to Y so the point marks
                    // the bar.
                    Ui.Press(dialog, "使用当前标尺位置");
                    Assert.Equal(300, dialog.SelectedResetX);
                    Assert.Equal(400 + RulerOverlayForm.BarTop, dialog.SelectedResetY);
                    // Track value 50 becomes opacity 0.5 once saved.
                    Ui.Field<TrackBar>(dialog, "_opacityTrack").Value = 50;
                    Ui.Field<CheckBox>(dialog, "_multipleOverlays").Checked = true;
                    Ui.Field<CheckBox>(dialog, "_lockOverlay").Checked = true;
                    Ui.Press(dialog, "保存");
                });
                Ui.Call(form, "OpenOverlaySettings");
                Assert.Equal(0.5, settings.OverlayOpacity);
                Assert.Equal(0.5, strip.Opacity, 2);
                Assert.True(settings.AllowMultipleOverlays);
                Assert.True(settings.OverlayLocked);
                // 400 + BarTop = 428, so BarTop is 28.
                Assert.Equal(428, settings.ResetY);

                Ui.Answer<OverlaySettingsForm>(dialog =>
                {
                    Ui.Field<NumericUpDown>(dialog, "_resetX").Value = 100;
                    Ui.Field<NumericUpDown>(dialog, "_resetY").Value = 200;
                    // 全部标尺立即归位 moves the strips at once, before the dialog is closed.
                    Ui.Press(dialog, "全部标尺立即归位");
                    Ui.Field<TrackBar>(dialog, "_opacityTrack").Value = 30;
                    Ui.Press(dialog, "取消");
                });
                Ui.Call(form, "OpenOverlaySettings");
                // Cancel discards the track value of 30, so 0.5 stays.
                Assert.Equal(0.5, settings.OverlayOpacity);
                // The move made by the reset button stays after the cancel: the bar at (100, 200),
                // the window top BarTop higher.
                Assert.Equal(new Point(100, 200 - RulerOverlayForm.BarTop), strip.Location);
            }));
        }
    }
}
