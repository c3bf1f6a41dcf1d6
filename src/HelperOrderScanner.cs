/*
 * Finds which recipes appear in an order list shown near the right edge of any monitor. Scan
 * captures a strip at the top right of each screen and reads it with GameTextRecognizer. It also
 * builds a second image holding only pixels in set colour ranges, regrouped into text rows, and
 * reads that too, merging both match lists. MatchRecipes maps OCR text to recipes by exact search
 * per line, then fuzzy subsequence scoring, then a whole-text search. The screen with the most
 * matches wins, and the result carries its text, capture rectangle and any error message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Sylerix
{
    /// <summary>
    /// Outcome of Scan; the list and strings start non-null so callers can read them without
    /// checks. CaptureBounds stays empty unless some screen's reading is kept.
    /// </summary>
    public sealed class HelperOrderScanResult
    {
        public List<Recipe> Recipes { get; set; }
        public string RecognizedText { get; set; }
        public string Error { get; set; }
        public Rectangle CaptureBounds { get; set; }

        public HelperOrderScanResult()
        {
            Recipes = new List<Recipe>();
            RecognizedText = string.Empty;
            Error = string.Empty;
        }
    }

    public static class HelperOrderScanner
    {
        public static HelperOrderScanResult Scan(IList<Recipe> recipes)
        {
            var result = new HelperOrderScanResult();
            foreach (var screen in Screen.AllScreens)
            {
                var bounds = screen.Bounds;
                // Clamped capture size: width is a sixth of the screen within 260–330, inset a
                // sixteenth within 0–70, height 46% within 340–500. A 1920×1080 screen gives width
                // 320, inset 67, height 497.
                var captureWidth = Math.Min(330, Math.Max(260, bounds.Width / 6));
                var topInset = Math.Min(70, Math.Max(0, bounds.Height / 16));
                var captureHeight = Math.Min(500, Math.Max(340, (int)Math.Round(bounds.Height * 0.46)));
                // Anchored to the screen's own right edge and top, so monitors with offset desktop
                // coordinates are captured at their own position.
                var captureBounds = new Rectangle(
                    bounds.Right - captureWidth,
                    bounds.Top + topInset,
                    captureWidth,
                    captureHeight);

                using (var bitmap = new Bitmap(captureBounds.Width, captureBounds.Height))
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.CopyFromScreen(captureBounds.Location, Point.Empty, captureBounds.Size);
                    string text;
                    string error;
                    if (!GameTextRecognizer.TryRecognize(bitmap, out text, out error))
                    {
                        // Only the first failure message is kept, and none once a screen has
                        // been read.
                        if (string.IsNullOrWhiteSpace(result.Error) && result.RecognizedText.Length == 0)
                        {
                            result.Error = error;
                        }

                        continue;
                    }

                    // Matches from the raw screenshot; kept as they are if the colour mask yields
                    // nothing.
                    var matches = MatchRecipes(text, recipes);
                    using (var textMask = BuildOrderTextMask(bitmap))
                    {
                        string maskText;
                        string maskError;
                        if (textMask != null &&
                            GameTextRecognizer.TryRecognize(textMask, out maskText, out maskError))
                        {
                            var maskMatches = MatchRecipes(maskText, recipes);
                            // The mask pass wins only when it finds something. Its matches come
                            // first, then raw matches with other item ids are appended. The mask
                            // text is placed before the raw text.
                            if (maskMatches.Count > 0)
                            {
                                foreach (var rawMatch in matches)
                                {
                                    if (maskMatches.All(item => item.itemId != rawMatch.itemId))
                                    {
                                        maskMatches.Add(rawMatch);
                                    }
                                }

                                text = maskText + Environment.NewLine + text;
                                matches = maskMatches;
                            }
                        }
                    }

                    // A screen replaces the current best only with strictly more matches, or equal
                    // matches and longer text. Clearing Error drops a failure message from an
                    // earlier screen once one is read.
                    if (matches.Count > result.Recipes.Count ||
                        matches.Count == result.Recipes.Count && text.Length > result.RecognizedText.Length)
                    {
                        result.Recipes = matches;
                        result.RecognizedText = text;
                        result.CaptureBounds = captureBounds;
                        result.Error = string.Empty;
                    }
                }
            }

            // The generic not-found message is used only when no OCR failure message was kept.
            if (result.Recipes.Count == 0 && string.IsNullOrWhiteSpace(result.Error))
            {
                result.Error = "没有从屏幕右侧的《订单列表》中识别到料理名称。";
            }

            return result;
        }

        public static List<Recipe> MatchRecipes(string text, IList<Recipe> recipes)
        {
            var matches = new List<Recipe>();
            if (string.IsNullOrWhiteSpace(text) || recipes == null)
            {
                return matches;
            }

            // Candidates skip null entries, non-positive ids and blank names, keep the first
            // recipe per item id, and list longer normalized names first.
            var candidates = recipes
                .Where(recipe => recipe != null && recipe.itemId > 0 && !string.IsNullOrWhiteSpace(recipe.itemName))
                .GroupBy(recipe => recipe.itemId)
                .Select(group => group.First())
                .OrderByDescending(recipe => Normalize(recipe.itemName).Length)
                .ToList();
            // OCR lines are split on newlines and '|', and empty pieces are discarded.
            var lines = text.Replace("\r", string.Empty).Split(new[] { '\n', '|' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var rawLine in lines)
            {
                var line = Normalize(rawLine);
                if (ShouldIgnore(line))
                {
                    continue;
                }

                // Exact pass: every candidate whose normalized name occurs in the line, ordered by
                // position, with longer names first at the same position. Only one recipe is kept
                // per start position, so if "abc" and "ab" both start at 0, only "abc" is added. A
                // recipe found on several lines is added once per line.
                var foundExact = candidates.Select(recipe => new RecipePosition
                {
                    Recipe = recipe,
                    Position = line.IndexOf(Normalize(recipe.itemName), StringComparison.Ordinal)
                }).Where(item => item.Position >= 0)
                .OrderBy(item => item.Position)
                .ThenByDescending(item => Normalize(item.Recipe.itemName).Length)
                .ToList();
                if (foundExact.Count > 0)
                {
                    var seenPositions = new HashSet<int>();
                    foreach (var item in foundExact)
                    {
                        if (seenPositions.Add(item.Position))
                        {
                            matches.Add(item.Recipe);
                        }
                    }
                    // Lines with an exact hit skip the fuzzy pass.
                    continue;
                }

                // Fuzzy pass compares against the line with everything below 0x4E00 removed.
                var recognizedLine = NormalizeRecognized(rawLine);
                var approximateMatches = new List<ApproximateRecipeMatch>();
                foreach (var recipe in candidates)
                {
                    var name = Normalize(recipe.itemName);
                    int position;
                    int length;
                    var score = BestOrderEvidence(recognizedLine, name, out position, out length);
                    var minimumLength = Math.Min(3, name.Length);
                    // Acceptance needs at least min(3, name length) shared characters and a score
                    // of 0.58. For a 4-character name, 3 shared in a 4-character window scores
                    // 0.75 and is accepted. 2 shared scores 0.5 and is rejected.
                    if (length >= minimumLength && score >= 0.58)
                    {
                        approximateMatches.Add(new ApproximateRecipeMatch
                        {
                            Recipe = recipe,
                            Position = position,
                            Length = Math.Max(1, name.Length + 2),
                            Score = score
                        });
                    }
                }

                var selected = new List<ApproximateRecipeMatch>();
                foreach (var candidate in approximateMatches
                    .OrderByDescending(item => item.Score)
                    .ThenByDescending(item => Normalize(item.Recipe.itemName).Length))
                {
                    // Greedy choice by score, then name length. A candidate is dropped if its
                    // start lies within half the smaller Length of an already chosen match. With
                    // two 4-character names (Length 6), a pick at 0 blocks starts 0–2 but allows
                    // 3.
                    if (!selected.Any(item => Math.Abs(item.Position - candidate.Position) < Math.Min(item.Length, candidate.Length) / 2))
                    {
                        selected.Add(candidate);
                    }
                }

                // Chosen fuzzy matches are added in left-to-right order within the line.
                foreach (var item in selected.OrderBy(item => item.Position))
                {
                    matches.Add(item.Recipe);
                }
            }

            // Fallback when no line produced anything. It searches the whole normalized text, so a
            // name split across lines or separators can still match, and ignored lines are
            // included.
            if (matches.Count == 0)
            {
                var whole = Normalize(text);
                var positions = candidates.Select(recipe => new RecipePosition
                {
                    Recipe = recipe,
                    Position = whole.IndexOf(Normalize(recipe.itemName), StringComparison.Ordinal)
                }).Where(item => item.Position >= 0)
                    .OrderBy(item => item.Position);
                matches.AddRange(positions.Select(item => item.Recipe));
            }

            return matches;
        }

        public static Bitmap BuildOrderTextMask(Bitmap source)
        {
            // Images under 20 pixels in either dimension produce no mask; the caller treats null
            // as "no mask pass".
            if (source == null || source.Width < 20 || source.Height < 20)
            {
                return null;
            }

            // Redrawn into 24bpp so every pixel is 3 bytes in blue, green, red order, which the
            // offsets below rely on.
            using (var formatted = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb))
            {
                using (var graphics = Graphics.FromImage(formatted))
                {
                    graphics.DrawImage(source, new Rectangle(Point.Empty, formatted.Size));
                }

                var rectangle = new Rectangle(Point.Empty, formatted.Size);
                var lockedSource = formatted.LockBits(rectangle, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                var sourceStride = Math.Abs(lockedSource.Stride);
                var sourceBytes = new byte[sourceStride * formatted.Height];
                System.Runtime.InteropServices.Marshal.Copy(lockedSource.Scan0, sourceBytes, 0, sourceBytes.Length);
                // Unlocked right after copying; later reads use sourceBytes, with lockedSource
                // consulted only for the stride's sign.
                formatted.UnlockBits(lockedSource);

                // Per row: count of colour-matched pixels and their leftmost and rightmost x.
                var counts = new int[formatted.Height];
                var minimumX = Enumerable.Repeat(formatted.Width, formatted.Height).ToArray();
                var maximumX = Enumerable.Repeat(-1, formatted.Height).ToArray();
                // Only the rightmost 190 columns are scanned. Rows run from max(60, h/5) to
                // max(firstRow+80, 72% of h), capped at the height. For h=497 that is rows 99 to
                // 357.
                var leftLimit = Math.Max(0, formatted.Width - 190);
                var firstRow = Math.Min(formatted.Height - 1, Math.Max(60, formatted.Height / 5));
                var lastRow = Math.Min(formatted.Height, Math.Max(firstRow + 80, (int)Math.Round(formatted.Height * 0.72)));
                for (var y = firstRow; y < lastRow; y++)
                {
                    var rowOffset = lockedSource.Stride >= 0 ? y * sourceStride : (formatted.Height - 1 - y) * sourceStride;
                    for (var x = leftLimit; x < formatted.Width; x++)
                    {
                        var offset = rowOffset + x * 3;
                        var blue = sourceBytes[offset];
                        var green = sourceBytes[offset + 1];
                        var red = sourceBytes[offset + 2];
                        if (!IsOrderTextColor(red, green, blue))
                        {
                            continue;
                        }

                        counts[y]++;
                        minimumX[y] = Math.Min(minimumX[y], x);
                        maximumX[y] = Math.Max(maximumX[y], x);
                    }
                }

                // Rows with enough matched pixels are grouped into bands of up to 14 text lines.
                var bands = FindTextBands(counts, minimumX, maximumX, formatted.Width);
                if (bands.Count == 0)
                {
                    return null;
                }

                // Output width is the widest band plus 20, clamped to 120–360. Each band gets a
                // 34-pixel slot, plus 10 pixels at the bottom.
                var outputWidth = Math.Min(
                    360,
                    Math.Max(120, bands.Max(band => band.Right - band.Left + 1) + 20));
                const int rowHeight = 34;
                var output = new Bitmap(outputWidth, bands.Count * rowHeight + 10, PixelFormat.Format24bppRgb);
                using (var graphics = Graphics.FromImage(output))
                {
                    graphics.Clear(Color.White);
                }

                var lockedOutput = output.LockBits(new Rectangle(Point.Empty, output.Size), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
                var outputStride = Math.Abs(lockedOutput.Stride);
                // The buffer starts all white, and only text pixels are set to black. The whole
                // buffer is copied back, so it alone defines the final image.
                var outputBytes = Enumerable.Repeat((byte)255, outputStride * output.Height).ToArray();

                for (var index = 0; index < bands.Count; index++)
                {
                    var band = bands[index];
                    // Each band is centred in its slot, at least 3 pixels below the slot top; a
                    // 20-pixel band starts 7 pixels down.
                    var targetTop = index * rowHeight + Math.Max(3, (rowHeight - band.Height) / 2);
                    for (var y = band.Top; y <= band.Bottom; y++)
                    {
                        var sourceRow = lockedSource.Stride >= 0 ? y * sourceStride : (formatted.Height - 1 - y) * sourceStride;
                        for (var x = band.Left; x <= band.Right; x++)
                        {
                            var offset = sourceRow + x * 3;
                            // Only pixels passing the colour test are copied, so everything else
                            // inside a band stays white.
                            if (!IsOrderTextColor(sourceBytes[offset + 2], sourceBytes[offset + 1], sourceBytes[offset]))
                            {
                                continue;
                            }

                            // Text is shifted to a 10-pixel left margin. Pixels landing outside
                            // the output image are skipped.
                            var outputX = x - band.Left + 10;
                            var outputY = targetTop + y - band.Top;
                            if (outputX < 0 || outputX >= output.Width || outputY < 0 || outputY >= output.Height)
                            {
                                continue;
                            }

                            var outputRow = lockedOutput.Stride >= 0 ? outputY * outputStride : (output.Height - 1 - outputY) * outputStride;
                            var outputOffset = outputRow + outputX * 3;
                            outputBytes[outputOffset] = 0;
                            outputBytes[outputOffset + 1] = 0;
                            outputBytes[outputOffset + 2] = 0;
                        }
                    }
                }

                // Buffer is written back before unlocking. The caller owns and disposes the
                // returned bitmap.
                System.Runtime.InteropServices.Marshal.Copy(outputBytes, 0, lockedOutput.Scan0, outputBytes.Length);
                output.UnlockBits(lockedOutput);
                return output;
            }
        }

        /// <summary>
        /// A pixel counts as order text if any of four tests passes. For example, (red 200, green
        /// 120, blue 60) passes the first: 200&gt;92, 80&gt;32, 140&gt;28.
        /// </summary>
        private static bool IsOrderTextColor(int red, int green, int blue)
        {
            var orange = red > 92 && red - green > 32 && red - blue > 28;
            var bluish = blue > 115 && blue - red > 32 && green < 205;
            var greenish = green > 138 && green - red > 48 && green - blue > 52;
            var darkPanelBorder = red > 145 && green > 95 && blue < 105 && red - blue > 45;
            return orange || bluish || greenish || darkPanelBorder;
        }

        /// <summary>
        /// Groups consecutive rows with at least 5 matched pixels into bands. Gaps of up to 3
        /// inactive rows are bridged, and a run is closed when y reaches last+4. Active rows 10–15
        /// and 18–22 therefore form one band. Only the first 14 bands from the top are kept.
        /// </summary>
        private static List<TextBand> FindTextBands(int[] counts, int[] minimumX, int[] maximumX, int width)
        {
            var bands = new List<TextBand>();
            var start = -1;
            var last = -1;
            for (var y = 0; y <= counts.Length; y++)
            {
                var active = y < counts.Length && counts[y] >= 5;
                if (active)
                {
                    if (start < 0)
                    {
                        start = y;
                    }

                    last = y;
                    continue;
                }

                if (start >= 0 && y - last > 3)
                {
                    AddBand(bands, start, last, counts, minimumX, maximumX, width);
                    start = -1;
                    last = -1;
                }
            }

            return bands.Take(14).ToList();
        }

        /// <summary>
        /// Horizontal extent is the union over rows with any matched pixel. Bands shorter than 4 or
        /// taller than 30 rows, or narrower than an 18-pixel span, are discarded. Kept bands get 2
        /// pixels of padding on each side, clamped to the image.
        /// </summary>
        private static void AddBand(
            IList<TextBand> bands,
            int top,
            int bottom,
            int[] counts,
            int[] minimumX,
            int[] maximumX,
            int width)
        {
            var left = width;
            var right = -1;
            for (var y = top; y <= bottom; y++)
            {
                if (counts[y] <= 0)
                {
                    continue;
                }

                left = Math.Min(left, minimumX[y]);
                right = Math.Max(right, maximumX[y]);
            }

            var height = bottom - top + 1;
            if (height < 4 || height > 30 || right - left < 18)
            {
                return;
            }

            bands.Add(new TextBand
            {
                Top = Math.Max(0, top - 2),
                Bottom = Math.Min(counts.Length - 1, bottom + 2),
                Left = Math.Max(0, left - 2),
                Right = Math.Min(width - 1, right + 2)
            });
        }

        /// <summary>
        /// Lines under 2 normalized characters, or containing any of the listed labels after
        /// normalization, are treated as list chrome rather than recipe names.
        /// </summary>
        private static bool ShouldIgnore(string line)
        {
            if (line.Length < 2)
            {
                return true;
            }

            var ignored = new[]
            {
                "订单列表", "截止时间", "分数", "名声", "exit", "退出", "剩余时间"
            };
            return ignored.Any(value => line.Contains(Normalize(value)));
        }

        /// <summary>
        /// Lowercases with the invariant culture, then keeps letters, digits and every character at
        /// or above 0x4E00, including non-letters in that range. Spaces and punctuation below it
        /// are dropped, so "Exit !" becomes "exit". Both sides of each comparison pass through it.
        /// </summary>
        internal static string Normalize(string value)
        {
            var result = new StringBuilder();
            var normalized = (value ?? string.Empty).ToLowerInvariant();
            for (var index = 0; index < normalized.Length; index++)
            {
                var character = normalized[index];
                if (char.IsLetterOrDigit(character) || character >= 0x4E00)
                {
                    result.Append(character);
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Keeps only characters at or above 0x4E00, so Latin letters and digits vanish. One
        /// specific character is replaced by another before the fuzzy comparison.
        /// </summary>
        private static string NormalizeRecognized(string value)
        {
            var result = new StringBuilder();
            var normalized = value ?? string.Empty;
            for (var index = 0; index < normalized.Length; index++)
            {
                var character = normalized[index];
                if (character < 0x4E00)
                {
                    continue;
                }

                switch (character)
                {
                    case '\u83B1':
                        result.Append('菜');
                        break;
                    default:
                        result.Append(character);
                        break;
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Slides windows of length max(2, n−2) up to min(recognized length, n+3) over the text.
        /// Each window scores LCS/n, minus 0.015 per character beyond n. The first strictly best
        /// window sets the position and common count. For n=4, a 4-character window with LCS 4
        /// scores 1.0 and beats a 5-character one at 0.985. If the text is shorter than the minimum
        /// length, no window is tried and the score is 0.
        /// </summary>
        private static double BestOrderEvidence(string recognized, string name, out int bestPosition, out int matchedCharacters)
        {
            bestPosition = 0;
            matchedCharacters = 0;
            if (recognized.Length == 0 || name.Length == 0)
            {
                return 0;
            }

            var minimumLength = Math.Max(2, name.Length - 2);
            var maximumLength = Math.Min(recognized.Length, name.Length + 3);
            var bestScore = 0.0;
            for (var length = minimumLength; length <= maximumLength; length++)
            {
                for (var start = 0; start + length <= recognized.Length; start++)
                {
                    var window = recognized.Substring(start, length);
                    var common = LongestCommonSubsequence(window, name);
                    var score = (double)common / name.Length;
                    score -= Math.Max(0, length - name.Length) * 0.015;
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestPosition = start;
                        matchedCharacters = common;
                    }
                }
            }

            return bestScore;
        }

        /// <summary>
        /// Two-row dynamic programming table, so memory stays proportional to the second string's
        /// length. After each row the arrays swap and the new current is cleared, leaving the
        /// answer in previous; "abxc" against "abc" gives 3.
        /// </summary>
        private static int LongestCommonSubsequence(string first, string second)
        {
            var previous = new int[second.Length + 1];
            var current = new int[second.Length + 1];
            for (var row = 1; row <= first.Length; row++)
            {
                for (var column = 1; column <= second.Length; column++)
                {
                    current[column] = first[row - 1] == second[column - 1]
                        ? previous[column - 1] + 1
                        : Math.Max(previous[column], current[column - 1]);
                }

                var swap = previous;
                previous = current;
                current = swap;
                Array.Clear(current, 0, current.Length);
            }

            return previous[second.Length];
        }

        /// <summary>
        /// Recipe with the index where its normalized name was found.
        /// </summary>
        private sealed class RecipePosition
        {
            public Recipe Recipe { get; set; }
            public int Position { get; set; }
        }

        /// <summary>
        /// Fuzzy candidate. Length is the spacing width used for overlap rejection, not the matched
        /// span.
        /// </summary>
        private sealed class ApproximateRecipeMatch
        {
            public Recipe Recipe { get; set; }
            public int Position { get; set; }
            public int Length { get; set; }
            public double Score { get; set; }
        }

        /// <summary>
        /// Row and column bounds are inclusive, so Height counts both Top and Bottom.
        /// </summary>
        private sealed class TextBand
        {
            public int Top { get; set; }
            public int Bottom { get; set; }
            public int Left { get; set; }
            public int Right { get; set; }
            public int Height { get { return Bottom - Top + 1; } }
        }
    }
}
