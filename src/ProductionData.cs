using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Sylerix
{
    /// <summary>
    /// The recipe data as the data site publishes it. Lower-case members are the data's own field
    /// names, so the JSON maps onto them unchanged.
    /// </summary>
    public sealed class ProductionData
    {
        /// <summary>
        /// Stays DateTime.MinValue when the data carries no build time.
        /// </summary>
        public DateTime builtAt { get; set; }
        public List<Recipe> recipes { get; set; }
    }

    public sealed class Recipe
    {
        public int itemId { get; set; }
        public string itemName { get; set; }
        public string cookingMethod { get; set; }
        /// <summary>
        /// The standard recipe's ingredients.
        /// </summary>
        public List<Essential> essentials { get; set; }
        /// <summary>
        /// Optional named alternatives from the data.
        /// </summary>
        public List<CookingVariant> variants { get; set; }

        /// <summary>
        /// Never null: the data's variants when it has any, else one unlabelled variant holding the
        /// standard essentials, else empty.
        /// </summary>
        [JsonIgnore]
        public IList<CookingVariant> Variants
        {
            get
            {
                if (variants != null && variants.Count > 0) return variants;
                if (essentials != null && essentials.Count > 0) return new List<CookingVariant> { new CookingVariant { essentials = essentials } };
                return new List<CookingVariant>();
            }
        }
    }

    public sealed class CookingVariant
    {
        public string label { get; set; }
        public List<Essential> essentials { get; set; }
    }

    /// <summary>
    /// One ingredient slot. Any of itemIds fills it; an id that is another recipe's itemId makes
    /// that recipe a prerequisite. itemNames follows the order of itemIds.
    /// </summary>
    public sealed class Essential
    {
        public List<int> itemIds { get; set; }
        public List<string> itemNames { get; set; }
        /// <summary>
        /// The slot's share, on any scale. CookingRatio turns the shares into percentages.
        /// </summary>
        public double ratio { get; set; }

        [JsonIgnore]
        public string DisplayName { get { return string.Join("/", itemNames ?? new List<string>()); } }
    }

    /// <summary>
    /// A dish shown as a ruler strip, with the chosen one of its variants.
    /// </summary>
    public sealed class OverlaySelection
    {
        public Recipe Recipe { get; set; }
        public int VariantIndex { get; set; }

        /// <summary>
        /// Never null, because the strip paints its essentials: an index with no variant gives a
        /// variant holding the recipe's standard essentials.
        /// </summary>
        public CookingVariant Variant
        {
            get
            {
                IList<CookingVariant> variants = Recipe.Variants;
                return VariantIndex >= 0 && VariantIndex < variants.Count
                    ? variants[VariantIndex]
                    : new CookingVariant { essentials = Recipe.essentials };
            }
        }
    }

    public static class CookingRatio
    {
        /// <summary>
        /// One percentage per essential, in proportion to ratio and adding up to 100. Ratios that
        /// add up to 0 or less give equal shares, so the bar still shows every slot.
        /// </summary>
        public static double[] NormalizePercentages(IList<Essential> essentials)
        {
            if (essentials == null || essentials.Count == 0) return new double[0];
            double total = essentials.Sum(essential => essential.ratio);
            return essentials
                .Select(essential => total > 0 ? essential.ratio * 100.0 / total : 100.0 / essentials.Count)
                .ToArray();
        }
    }
}
