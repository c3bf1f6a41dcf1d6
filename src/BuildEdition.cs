/*
 * Compile-time build constants, from which the edition label and a user-agent string are derived.
 */
using System.Windows.Forms;

namespace Sylerix
{
    public static class BuildEdition
    {
        public const string Version = "1.0.1";
        public const bool IsPro = false;
        public const string ProductName = "Nogicook";
        /// <summary>
        /// Evaluated at compile time, so toggling IsPro switches this label.
        /// </summary>
        public const string EditionName = IsPro ? "Pro 版" : "普通版";
        /// <summary>
        /// Joins product name and version with a slash.
        /// </summary>
        public const string UserAgent = ProductName + "/" + Version;
    }
}
