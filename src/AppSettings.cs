using System.Collections.Generic;

namespace Sylerix
{
    /// <summary>
    /// Everything kept between runs, stored by DataService as settings.json.
    /// </summary>
    public sealed class AppSettings
    {
        /// <summary>
        /// Negative means no saved position, so the window opens centred.
        /// </summary>
        public int MainX { get; set; } = -1;
        public int MainY { get; set; } = -1;
        public int MainWidth { get; set; }
        public int MainHeight { get; set; }
        /// <summary>
        /// Negative means no saved position, so the helper window opens beside the main window.
        /// </summary>
        public int HelperX { get; set; } = -1;
        public int HelperY { get; set; } = -1;
        public int HelperWidth { get; set; }
        public int HelperHeight { get; set; }
        public bool AlwaysOnTop { get; set; }
        public bool OverlayVisible { get; set; }
        public bool AllowMultipleOverlays { get; set; }
        public bool OverlayLocked { get; set; }
        public double OverlayOpacity { get; set; } = 0.9;
        /// <summary>
        /// -1,-1 means no reset point; RulerOverlayForm then picks one near the screen's right edge.
        /// </summary>
        public int ResetX { get; set; } = -1;
        public int ResetY { get; set; } = -1;
        public int OverlayX { get; set; }
        public int OverlayY { get; set; }
        public int OverlayWidth { get; set; }
        public List<int> Favorites { get; set; } = new List<int>();
        public List<int> SearchHistory { get; set; } = new List<int>();
    }
}
