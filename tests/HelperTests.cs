/*
 * Drives helper mode on the real screen. A borderless topmost window at the primary screen's right
 * edge shows a heading and three dish names. HelperOrderScanner must read the dishes back in
 * screen order, and the helper window must turn them into numbered cards. Those cards must act on
 * the main window's ruler overlay and be rebuilt when the list changes. A last test checks that
 * GameTextRecognizer reads drawn dish names and reports a missing Chinese OCR component.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Sylerix.Tests
{
    public class HelperTests
    {
        /// <summary>
        /// The dish names the order list shows, top to bottom; the scan tests expect them back in
        /// exactly this order.
        /// </summary>
        private static readonly string[] Orders = { "清蒸鱼", "番茄炒蛋", "米酒" };

        /// <summary>
        /// A window standing in for the game's order list, at the right edge of the screen where
        /// the scanner looks.
        /// </summary>
        private static Form ShowOrderList()
        {
            var area = Screen.PrimaryScreen.Bounds;
            var form = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.Manual,
                Bounds = new Rectangle(area.Right - 330, area.Top, 330, 600),
                BackColor = Color.White,
                TopMost = true,
                ShowInTaskbar = false
            };
            // The heading comes first and names no dish, so a scan is expected to skip it.
            var lines = new[] { "订单列表" }.Concat(Orders).ToList();
            for (var index = 0; index < lines.Count; index++)
            {
                // Labels are added in order and sit 50 px apart from y = 120, so Controls[0] is
                // the heading and Controls[3] is 米酒.
                form.Controls.Add(new Label
                {
                    Text = lines[index],
                    // 24 px text, which tesseract misreads when it is handed the enlarged capture as it is.
                    Font = new Font("Microsoft YaHei UI", 24F, GraphicsUnit.Pixel),
                    ForeColor = Color.Black,
                    AutoSize = true,
                    Location = new Point(40, 120 + index * 50)
                });
            }
            form.Show();
            Ui.Pump(500);
            return form;
        }

        [Fact]
        public void ScanReadsTheOrderListInOrder()
        {
            Ui.Run(() =>
            {
                var recipes = new DataService(Ui.TempFolder(), null).LoadData().recipes;
                using (ShowOrderList())
                {
                    // Scan reads the screen itself, so the order list must already be showing when
                    // it runs.
                    var result = HelperOrderScanner.Scan(recipes);
                    Assert.Equal(Orders, result.Recipes.Select(recipe => recipe.itemName).ToArray());
                }
            });
        }
    
        [Fact]
        public void HelperWindowNumbersTheOrdersAndItsRulerButtonActsInTheMainWindow()
        {
            Ui.Run(() => Ui.WithMain(Ui.TempFolder(), form =>
            {
                using (var orderList = ShowOrderList())
                {
                    Ui.Call(form, "OpenHelperWindow");
                    var helper = Ui.Field<HelperModeForm>(form, "_helperForm");
                    var cards = Ui.Field<List<RecipeCard>>(helper, "_cards");
                    // The cards appear only after a scan has run, so the test waits up to 20000 ms
                    // for all three.
                    Assert.True(Ui.WaitFor(() => cards.Count == 3, 20000));
                    // Each name label carries its scan position, a dot and two spaces.
                    Assert.Equal(new[] { "1.  清蒸鱼", "2.  番茄炒蛋", "3.  米酒" }, cards.Select(card => Ui.Text(card, "_nameLabel")));

                    // ▰ on the second card selects 番茄炒蛋 on the main window's overlay, and that
                    // card's add button then reads ✓.
                    Ui.Press(cards[1], "▰");
                    Assert.Equal("番茄炒蛋", Assert.Single(Ui.Field<RulerOverlayForm>(form, "_overlay").Selections).Recipe.itemName);
                    Assert.Equal("✓", Ui.Field<Button>(cards[1], "_addButton").Text);

                    // A changed order list rebuilds the cards and disposes the ones it removes.
                    var shown = cards.ToList();
                    // Blanking Controls[3] removes 米酒 from the screen, so the next scan finds two
                    // dishes.
                    orderList.Controls[3].Text = string.Empty;
                    Assert.True(Ui.WaitFor(() => cards.Count == 2, 20000));
                    Assert.All(shown, card => Assert.True(card.IsDisposed));
                }
            }));
        }

        [Fact]
        public void RecognizerReadsDrawnDishNamesAndSaysWhenChineseOcrIsMissing()
        {
            using (var picture = new Bitmap(300, 120))
            {
                using (var graphics = Graphics.FromImage(picture))
                {
                    graphics.Clear(Color.White);
                    graphics.DrawString("清蒸鱼\n番茄炒蛋", new Font("Microsoft YaHei UI", 24F, GraphicsUnit.Pixel), Brushes.Black, 20, 10);
                }
                string text;
                string error;
                // The recognizer's error is the assert message, so a failure shows why OCR could
                // not run.
                Assert.True(GameTextRecognizer.TryRecognize(picture, out text, out error), error);
                // Spaces and empty lines are dropped before comparing, so only the characters and
                // their line order count.
                Assert.Equal(new[] { "清蒸鱼", "番茄炒蛋" }, text.Split('\n').Select(line => line.Replace(" ", string.Empty)).Where(line => line.Length > 0));

                // TESSDATA_PREFIX tells tesseract where its language data lives; pointed at a temp
                // folder, chi_sim is not listed, so no engine can be made and TryRecognize returns
                // false with this message.
                var data = Environment.GetEnvironmentVariable("TESSDATA_PREFIX");
                Environment.SetEnvironmentVariable("TESSDATA_PREFIX", Ui.TempFolder());
                try
                {
                    Assert.False(GameTextRecognizer.TryRecognize(picture, out text, out error));
                    Assert.Equal("Windows 没有安装“简体中文 OCR”可选组件。", error);
                }
                finally
                {
                    // The old value goes back even when an assert fails, so later tests still find
                    // the language data.
                    Environment.SetEnvironmentVariable("TESSDATA_PREFIX", data);
                }
            }
        }
    }
}
