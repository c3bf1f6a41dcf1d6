/*
 * Exercises MainForm through its private fields and methods against the shipped dish data. The
 * tests cover the starting pane, search ranking with several terms and the history it records, and
 * empty results. They also cover prerequisite expansion, browsing by cooking method, favourites,
 * copying, always-on-top and a data source page that cannot open. Tests that check persistence
 * reuse one folder across two Ui.Run calls, so the second MainForm loads what the first saved when
 * it closed.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Sylerix.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void StartsOnTheShownPaneWithTheShippedDishes()
        {
            Ui.Run(() => Ui.WithMain(Ui.TempFolder(), form =>
            {
                Assert.True(Ui.Field<Panel>(form, "_sideHost").Visible);
                Assert.False(Ui.Field<Panel>(form, "_resultHost").Visible);
                // The shipped data holds 11 dishes, counted on the label's second line.
                Assert.Equal("数据：本地数据\n11 道料理 · 查看来源", Ui.Text(form, "_dataLabel"));
                Assert.Equal("全部料理    11", Ui.Text(form, "_allButton"));
            }));
        }

        [Fact]
        public void SearchRanksSeveralTermsAndRemembersAnExactName()
        {
            Ui.Run(() => Ui.WithMain(Ui.TempFolder(), form =>
            {
                // The full-width comma is one of SplitQueries' separators, so this is two terms.
                Ui.Search(form, "鸡蛋，高汤");
                Assert.Equal("4 道 · 2 个搜索词", Ui.Text(form, "_resultSummary"));
                var cards = Ui.Field<FlowLayoutPanel>(form, "_results").Controls.Cast<RecipeCard>().Select(card => card.Recipe.itemName);
                // Four dishes match either term, and this order is the ranking, best score first.
                Assert.Equal(new[] { "高汤", "手擀面", "番茄炒蛋", "鸡汤面" }, cards);
                var shown = Ui.Field<FlowLayoutPanel>(form, "_results").Controls.Cast<RecipeCard>().ToList();

                // History lists only 高汤, the one term that exactly names a dish.
                Ui.Call(form, "OpenCatalog", "history", "全部");
                // The rebuild disposes the cards it removes, so their handles do not pile up.
                Assert.All(shown, card => Assert.True(card.IsDisposed));
                Assert.Equal(new[] { "高汤" }, Ui.Field<FlowLayoutPanel>(form, "_results").Controls.Cast<RecipeCard>().Select(card => card.Recipe.itemName));

                // A search that is only spaces leaves the result pane and shows the side pane
                // again.
                Ui.Search(form, " ");
                Assert.True(Ui.Field<Panel>(form, "_sideHost").Visible);
            }));
        }

        [Fact]
        public void SearchThatFindsNothingSaysSo()
        {
            Ui.Run(() => Ui.WithMain(Ui.TempFolder(), form =>
            {
                Ui.Search(form, "巧克力");
                // With no match, the summary reads 0 道 and the status line suggests shorter
                // keywords.
                Assert.Equal("0 道", Ui.Text(form, "_resultSummary"));
                Assert.Equal("没有找到匹配的料理，可以尝试缩短关键词。", Ui.Text(form, "_statusLabel"));
            }));
        }

        [Fact]
        public void PlusListsPrerequisitesAfterTheDishAndMinusHidesThem()
        {
            Ui.Run(() => Ui.WithMain(Ui.TempFolder(), form =>
            {
                Ui.Search(form, "鸡汤面");
                // + lists the dish's prerequisites after it, each name prefixed 前序, and the
                // summary counts them apart from the dish.
                Ui.Press(Ui.Card(form, "鸡汤面"), "+");
                Assert.Equal("1 道 · 前序 3 道", Ui.Text(form, "_resultSummary"));
                var names = Ui.Field<FlowLayoutPanel>(form, "_results").Controls.Cast<RecipeCard>().Select(card => Ui.Text(card, "_nameLabel"));
                Assert.Equal(new[] { "鸡汤面", "前序 · 面团", "前序 · 手擀面", "前序 · 高汤" }, names);

                // The same button now shows −, and pressing it takes the prerequisite cards away
                // again.
                Ui.Press(Ui.Card(form, "鸡汤面"), "−");
                Assert.Equal("1 道", Ui.Text(form, "_resultSummary"));
            }));
        }

        [Fact]
        public void BrowsingByMethodListsThatMethodsDishes()
        {
            Ui.Run(() => Ui.WithMain(Ui.TempFolder(), form =>
            {
                // OpenCatalog takes a view key and a cooking-method filter, and 煮 keeps only the
                // dishes made that way.
                Ui.Call(form, "OpenCatalog", "all", "煮");
                Assert.Equal("全部料理 · 煮", Ui.Text(form, "_resultTitle"));
                Assert.Equal(new[] { "高汤", "鸡汤面" }, Ui.Field<FlowLayoutPanel>(form, "_results").Controls.Cast<RecipeCard>().Select(card => card.Recipe.itemName));

                // 其他 is a method filter as well, and one shipped dish falls under it.
                Ui.Call(form, "OpenCatalog", "all", "其他");
                Assert.Equal("1 道", Ui.Text(form, "_resultSummary"));
            }));
        }
    
        [Fact]
        public void FavouriteToggleIsCountedListedAndKeptAfterRestart()
        {
            // One folder serves both runs, so the second MainForm reads the favourite the first
            // one saved.
            var folder = Ui.TempFolder();
            Ui.Run(() => Ui.WithMain(folder, form =>
            {
                Ui.Search(form, "米酒");
                // ☆ adds the dish to favourites: the button turns to ★ and the favourites count
                // goes to 1.
                Ui.Press(Ui.Card(form, "米酒"), "☆");
                Assert.Equal("★", Ui.Field<Button>(Ui.Card(form, "米酒"), "_favoriteButton").Text);
                Assert.Equal("我的收藏    1", Ui.Text(form, "_favoriteViewButton"));
            }));
            Ui.Run(() => Ui.WithMain(folder, form =>
            {
                Ui.Call(form, "OpenCatalog", "favorites", "全部");
                Assert.Equal("米酒", Assert.IsType<RecipeCard>(Ui.Field<FlowLayoutPanel>(form, "_results").Controls[0]).Recipe.itemName);
                // Unstarring from the favourites view drops the card at once, leaving 0 道.
                Ui.Press(Ui.Card(form, "米酒"), "★");
                Assert.Equal("0 道", Ui.Text(form, "_resultSummary"));
            }));
        }

        [Fact]
        public void CopyPutsTheDishNameOnTheClipboard()
        {
            Ui.Run(() => Ui.WithMain(Ui.TempFolder(), form =>
            {
                Ui.Search(form, "清蒸鱼");
                // 复 copies the bare dish name, nothing else from the card.
                Ui.Press(Ui.Card(form, "清蒸鱼"), "复");
                Assert.Equal("清蒸鱼", Clipboard.GetText());
            }));
        }

        [Fact]
        public void AlwaysOnTopReachesTheMainWindowStripsAndHelperWindow()
        {
            Ui.Run(() => Ui.WithMain(Ui.TempFolder(), form =>
            {
                Ui.Search(form, "高汤");
                Ui.Press(Ui.Card(form, "高汤"), "▰");
                Ui.Call(form, "OpenHelperWindow");
                // The strip, helper window and main window all exist before the toggle is set, so
                // the setting must reach windows that are already open.
                Ui.Field<CheckBox>(form, "_topMostToggle").Checked = true;
                Assert.True(form.TopMost);
                Assert.True(Ui.Field<RulerOverlayForm>(form, "_overlay").TopMost);
                // Every open form, strips included, must be topmost, and a failure names the
                // window by its title.
                Assert.All(Application.OpenForms.Cast<Form>(), window => Assert.True(window.TopMost, window.Text));
            }));
        }

        [Fact]
        public void DataSourceThatCannotBeOpenedShowsAStatus()
        {
            // With no opener on the path, handing the page on fails, as it does on a machine
            // without a browser.
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", Ui.TempFolder());
            try
            {
                Ui.Run(() => Ui.WithMain(Ui.TempFolder(), form =>
                {
                    Ui.Call(form, "OpenDataSource");
                    // The failure ends up in the status line instead of escaping as an exception.
                    Assert.Equal("无法打开数据来源网页。", Ui.Text(form, "_statusLabel"));
                }));
            }
            finally
            {
                // PATH is restored in finally, so later tests can still start processes.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void ClosingKeepsBoundsHistoryAndOverlaySettingsForTheNextStart()
        {
            var folder = Ui.TempFolder();
            // An unusual rectangle, so a restored default size cannot pass by chance.
            var bounds = new Rectangle(120, 90, 400, 700);
            Ui.Run(() => Ui.WithMain(folder, form =>
            {
                form.Bounds = bounds;
                Ui.Search(form, "面团");
                Ui.Call(form, "OpenHelperWindow");
                var helper = Ui.Field<HelperModeForm>(form, "_helperForm");
                helper.Location = new Point(700, 60);
                // These changes live only in memory, so closing the form must write them out.
                Ui.Field<AppSettings>(form, "_settings").OverlayOpacity = 0.4;
            }));
            Ui.Run(() => Ui.WithMain(folder, form =>
            {
                Assert.Equal(bounds, form.Bounds);
                Ui.Call(form, "OpenCatalog", "history", "全部");
                // 面团 was the only search, so it heads the history after the restart.
                Assert.Equal("面团", Assert.IsType<RecipeCard>(Ui.Field<FlowLayoutPanel>(form, "_results").Controls[0]).Recipe.itemName);
                Assert.Equal(0.4, Ui.Field<AppSettings>(form, "_settings").OverlayOpacity);
                Ui.Call(form, "OpenHelperWindow");
                // The helper opens at its saved point instead of beside the main window.
                Assert.Equal(new Point(700, 60), Ui.Field<HelperModeForm>(form, "_helperForm").Location);
            }));
        }

        [Fact]
        public void ExitSavesSettingsAndClosesTheStrips()
        {
            var folder = Ui.TempFolder();
            Ui.Run(() =>
            {
                // The form is built, shown and closed right here, so the test sees what Close
                // alone does.
                var form = new MainForm(new DataService(folder, null));
                form.Show();
                Ui.Search(form, "高汤");
                Ui.Press(Ui.Card(form, "高汤"), "▰");
                // A strip's title is its dish name.
                var strip = Application.OpenForms.Cast<Form>().Single(window => window.Text == "高汤");
                form.Close();
                Assert.True(form.IsDisposed);
                Assert.True(strip.IsDisposed);
            });
            // 1002 is 高汤's itemId, read back by a new DataService after the form is gone.
            Assert.Contains(1002, new DataService(folder, null).LoadSettings().SearchHistory);
        }
    }
}
