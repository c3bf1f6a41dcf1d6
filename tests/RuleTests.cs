/*
 * Checks the data rules without opening windows: ratio percentages, search scoring and term
 * splitting, variant fallback, settings round trips through DataService, and matching OCR order
 * text to dishes. Slot and Dish build small recipes by hand, so each rule sees only the fields it
 * reads.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Sylerix.Tests
{
    public class RuleTests
    {
        private static Essential Slot(string name, double ratio)
        {
            // The id is the name's hash code, which only needs to differ between names within one
            // run.
            return new Essential { itemIds = new List<int> { name.GetHashCode() }, itemNames = new List<string> { name }, ratio = ratio };
        }

        private static Recipe Dish(int id, string name, params Essential[] essentials)
        {
            return new Recipe { itemId = id, itemName = name, cookingMethod = "煮", essentials = essentials.ToList() };
        }

        [Fact]
        public void PercentagesFollowTheRatiosAndShareEquallyWhenTheyAddUpToZero()
        {
            // 5 + 3 + 2 = 10, so the shares are 50, 30 and 20.
            Assert.Equal(new[] { 50.0, 30.0, 20.0 }, CookingRatio.NormalizePercentages(new[] { Slot("a", 5), Slot("b", 3), Slot("c", 2) }));
            // The ratios add up to 0, so each of the two slots gets 100 / 2.
            Assert.Equal(new[] { 50.0, 50.0 }, CookingRatio.NormalizePercentages(new[] { Slot("a", 0), Slot("b", 0) }));
            Assert.Empty(CookingRatio.NormalizePercentages(new Essential[0]));
        }

        [Fact]
        public void SearchRanksExactThenPrefixThenPartThenIngredientThenScatteredLetters()
        {
            var dishes = new[]
            {
                Dish(1, "蒸鱼头"),
                Dish(2, "清蒸鱼", Slot("鱼", 1)),
                Dish(3, "蒸鱼"),
                Dish(4, "鱼汤", Slot("清蒸鱼块", 1)),
                Dish(5, "蒸笼鲜鱼"),
                Dish(6, "米酒")
            };
            // Each dish keeps its better score of the two terms; 蒸鱼 scoring 5 shows that Normalize
            // drops the space in 蒸 鱼.
            var scores = dishes.Select(dish => FuzzyMatcher.BestScore(dish, new[] { "米饭", "蒸 鱼" })).ToList();
            // 蒸鱼头 starts with 蒸鱼 (4), 清蒸鱼 contains it (3), 蒸鱼 equals it (5), and 鱼汤's ingredient
            // 清蒸鱼块 contains it (2). 蒸笼鲜鱼 has 蒸 then 鱼 with others between (1). 米酒 has 米 but no 饭,
            // and lacks 鱼 (0).
            Assert.Equal(new[] { 4, 3, 5, 2, 1, 0 }, scores);
            // The full-width comma, the ASCII comma and 、 all split, and padding and empty pieces
            // are dropped.
            Assert.Equal(new[] { "蒸鱼", "米酒", "汤" }, FuzzyMatcher.SplitQueries(" 蒸鱼，米酒,、 汤 , "));
            // A term of only spaces scores 0 instead of matching every dish.
            Assert.Equal(0, FuzzyMatcher.BestScore(dishes[2], new[] { "  " }));
        }

        [Fact]
        public void VariantFallsBackToTheStandardRecipe()
        {
            var standard = Dish(1, "高汤", Slot("清水", 7), Slot("骨头", 3));
            // With no variants, Variants wraps the standard essentials in one unlabelled variant.
            Assert.Null(Assert.Single(standard.Variants).label);
            // Index 3 is past the single variant, so the selection falls back to the recipe's own
            // essentials list, the very same instance.
            Assert.Same(standard.essentials, new OverlaySelection { Recipe = standard, VariantIndex = 3 }.Variant.essentials);

            standard.variants = new List<CookingVariant> { new CookingVariant { label = "浓" }, new CookingVariant { label = "淡" } };
            Assert.Equal("淡", new OverlaySelection { Recipe = standard, VariantIndex = 1 }.Variant.label);
            // No variants and no essentials give an empty list, not null.
            Assert.Empty(new Recipe { itemName = "空" }.Variants);
        }

        [Fact]
        public void SettingsSurviveASaveAndANewServiceAndStartEmpty()
        {
            var folder = Ui.TempFolder();
            var fresh = new DataService(folder, null).LoadSettings();
            // A new folder gives the -1 defaults, meaning no saved main, helper or reset position.
            Assert.Equal(new[] { -1, -1, -1, -1, -1, -1 }, new[] { fresh.MainX, fresh.MainY, fresh.HelperX, fresh.HelperY, fresh.ResetX, fresh.ResetY });
            Assert.Empty(fresh.Favorites);

            fresh.Favorites.Add(1002);
            fresh.SearchHistory.Add(1005);
            fresh.OverlayOpacity = 0.35;
            fresh.AllowMultipleOverlays = true;
            // Separate DataService instances save and load, so the values must come back from the
            // file.
            new DataService(folder, null).SaveSettings(fresh);
            var loaded = new DataService(folder, null).LoadSettings();
            Assert.Equal(new[] { 1002 }, loaded.Favorites);
            Assert.Equal(new[] { 1005 }, loaded.SearchHistory);
            Assert.Equal(0.35, loaded.OverlayOpacity);
            Assert.True(loaded.AllowMultipleOverlays);
        }

        [Fact]
        public void OrderTextMatchesInReadingOrderAndToleratesAMisreadCharacter()
        {
            var recipes = new DataService(Ui.TempFolder(), null).LoadData().recipes;
            // 瘟茄炒蛋 has one wrong character yet still finds 番茄炒蛋, 米酒 and 高汤 on one line come out
            // left to right, and the heading matches nothing.
            var found = HelperOrderScanner.MatchRecipes("订单列表\n米酒 高汤\n瘟茄炒蛋\n水果沙拉", recipes);
            Assert.Equal(new[] { "米酒", "高汤", "番茄炒蛋", "水果沙拉" }, found.Select(recipe => recipe.itemName));
        }
    }
}
