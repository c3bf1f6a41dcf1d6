/*
 * Reads text from a bitmap with the Windows OCR engine for simplified Chinese. TryRecognize first
 * scales the image up three times with nearest-neighbour sampling. It then hands the copy to a
 * helper that saves it as a temporary PNG, loads it back through Windows.Storage and BitmapDecoder
 * as a SoftwareBitmap, and runs OcrEngine on it. Both methods report through out parameters: true
 * with non-blank text, or false with a message. Exceptions are caught and turned into that message
 * rather than thrown to the caller.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Sylerix
{
    public static class GameTextRecognizer
    {
        /// <summary>
        /// Scale factor for both width and height before OCR; a 100×40 crop becomes 300×120.
        /// </summary>
        private const int Enlargement = 3;

        public static bool TryRecognize(Bitmap source, out string text, out string error)
        {
            // Outputs are cleared first so every false return leaves text empty and puts the
            // reason in error only.
            text = string.Empty;
            error = string.Empty;

            if (source == null)
            {
                error = "没有可识别的画面。";
                return false;
            }

            try
            {
                // The enlarged copy is disposed once OCR finishes; the caller keeps ownership of
                // source.
                using (var enlarged = Enlarge(source))
                {
                    return TryRecognizeWithWindowsOcr(enlarged, out text, out error);
                }
            }
            catch (Exception exception)
            {
                // Failures while enlarging, such as GDI+ errors, come back as the message instead
                // of escaping.
                error = exception.Message;
                return false;
            }
        }

        private static bool TryRecognizeWithWindowsOcr(Bitmap bitmap, out string text, out string error)
        {
            text = string.Empty;
            error = string.Empty;
            // A GUID in N format gives each call its own file name, so repeated or concurrent
            // calls do not overwrite each other's image.
            var temporaryPath = Path.Combine(
                Path.GetTempPath(),
                "nogicook-ocr-" + Guid.NewGuid().ToString("N") + ".png");

            try
            {
                bitmap.Save(temporaryPath, ImageFormat.Png);
                // Each WinRT async call is waited on synchronously with
                // AsTask().GetAwaiter().GetResult(), so the calling thread blocks until OCR
                // completes.
                var file = Windows.Storage.StorageFile.GetFileFromPathAsync(temporaryPath).AsTask().GetAwaiter().GetResult();
                using (var stream = file.OpenAsync(Windows.Storage.FileAccessMode.Read).AsTask().GetAwaiter().GetResult())
                {
                    var decoder = Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream).AsTask().GetAwaiter().GetResult();
                    using (var softwareBitmap = decoder.GetSoftwareBitmapAsync().AsTask().GetAwaiter().GetResult())
                    {
                        Windows.Media.Ocr.OcrEngine engine = null;
                        // Any exception from creating the engine is swallowed, so it ends in the
                        // null check below and produces the missing-component message.
                        try
                        {
                            engine = Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language("zh-Hans"));
                        }
                        catch
                        {
                        }
                        if (engine == null)
                        {
                            error = "Windows 没有安装“简体中文 OCR”可选组件。";
                            return false;
                        }

                        var result = engine.RecognizeAsync(softwareBitmap).AsTask().GetAwaiter().GetResult();
                        // A null recognition result is treated the same as empty text.
                        text = result == null ? string.Empty : result.Text;
                    }
                }

                if (string.IsNullOrWhiteSpace(text))
                {
                    error = "没有识别到文字。";
                    return false;
                }

                return true;
            }
            catch (Exception exception)
            {
                // When an inner exception exists, its message is reported in place of the outer
                // one.
                error = exception.InnerException == null
                    ? exception.Message
                    : exception.InnerException.Message;
                return false;
            }
            finally
            {
                // Runs on every exit, including the early returns, so the temporary PNG is
                // removed; a failed delete is ignored so it cannot override the OCR outcome.
                try
                {
                    if (File.Exists(temporaryPath))
                    {
                        File.Delete(temporaryPath);
                    }
                }
                catch
                {
                }
            }
        }

        private static Bitmap Enlarge(Bitmap source)
        {
            var output = new Bitmap(
                Math.Max(1, source.Width * Enlargement),
                Math.Max(1, source.Height * Enlargement),
                PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(output))
            {
                // Painting white first means transparent parts of the source end up white rather
                // than black in the 24-bit copy.
                graphics.Clear(Color.White);
                // Nearest-neighbour sampling with a half-pixel offset turns each source pixel into
                // a sharp 3×3 block instead of blurring glyph edges.
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                graphics.DrawImage(source, new Rectangle(Point.Empty, output.Size));
            }

            return output;
        }
    }
}
