// Stand-in for the Windows OCR engine (Windows.Media.Ocr) and the WinRT types that
// GameTextRecognizer reaches it through. These machines lack Windows, so only the members that
// GameTextRecognizer calls are here, and the recognition itself is handed to Debian's tesseract
// (packages tesseract-ocr and, for zh-Hans, tesseract-ocr-chi-sim). Built only off Windows.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace System
{
    public static class AsyncOperationExtensions
    {
        /// <summary>
        /// The stand-in's operations are tasks already, so there is nothing to wrap.
        /// </summary>
        public static Task<T> AsTask<T>(this Task<T> operation)
        {
            return operation;
        }
    }
}

namespace Windows.Storage
{
    public enum FileAccessMode
    {
        Read
    }

    public sealed class StorageFile
    {
        private readonly string _path;

        private StorageFile(string path)
        {
            _path = path;
        }

        public static Task<StorageFile> GetFileFromPathAsync(string path)
        {
            return Task.Run(() =>
            {
                if (!File.Exists(path)) throw new FileNotFoundException("找不到文件。", path);
                return new StorageFile(path);
            });
        }

        public Task<Stream> OpenAsync(FileAccessMode mode)
        {
            return Task.Run(() => (Stream)File.OpenRead(_path));
        }
    }
}

namespace Windows.Graphics.Imaging
{
    public sealed class BitmapDecoder
    {
        private readonly Stream _stream;

        private BitmapDecoder(Stream stream)
        {
            _stream = stream;
        }

        public static Task<BitmapDecoder> CreateAsync(Stream stream)
        {
            return Task.FromResult(new BitmapDecoder(stream));
        }

        public Task<SoftwareBitmap> GetSoftwareBitmapAsync()
        {
            return Task.Run(() =>
            {
                // The copy lets the picture outlive the stream it was decoded from.
                using (Image image = Image.FromStream(_stream))
                {
                    return new SoftwareBitmap(new Bitmap(image));
                }
            });
        }
    }

    public sealed class SoftwareBitmap : IDisposable
    {
        internal SoftwareBitmap(Bitmap bitmap)
        {
            Bitmap = bitmap;
        }

        internal Bitmap Bitmap { get; private set; }

        public void Dispose()
        {
            Bitmap.Dispose();
        }
    }
}

namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string languageTag)
        {
            LanguageTag = languageTag;
        }

        public string LanguageTag { get; private set; }
    }
}

namespace Windows.Media.Ocr
{
    using Windows.Globalization;
    using Windows.Graphics.Imaging;

    public sealed class OcrEngine
    {
        private readonly string _tesseractLanguage;

        private OcrEngine(string tesseractLanguage)
        {
            _tesseractLanguage = tesseractLanguage;
        }

        /// <summary>
        /// Null, as on Windows, when the language cannot be recognised here: tesseract is missing
        /// or its data for the language is not installed.
        /// </summary>
        public static OcrEngine TryCreateFromLanguage(Language language)
        {
            // tesseract names its language data differently from the Windows tags.
            string tesseractLanguage = language != null && language.LanguageTag == "zh-Hans" ? "chi_sim" : null;
            if (tesseractLanguage == null) return null;
            string installed;
            try
            {
                installed = RunTesseract("--list-langs", null);
            }
            catch
            {
                return null;
            }
            return installed.Split('\n').Any(line => line.Trim() == tesseractLanguage) ? new OcrEngine(tesseractLanguage) : null;
        }

        public Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            return Task.Run(() =>
            {
                // GameTextRecognizer enlarges the capture threefold with hard edges, which suits the
                // Windows engine, but tesseract misreads such large, blocky glyphs. Drawn smoothly
                // at two fifths of that size, it read the most order lines in trials.
                Bitmap source = bitmap.Bitmap;
                using (Bitmap reduced = new Bitmap(Math.Max(1, source.Width * 2 / 5), Math.Max(1, source.Height * 2 / 5)))
                using (MemoryStream png = new MemoryStream())
                {
                    using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(reduced))
                    {
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.DrawImage(source, new Rectangle(Point.Empty, reduced.Size));
                    }
                    reduced.Save(png, ImageFormat.Png);
                    // Like the Windows engine, read every line wherever it stands: tesseract's
                    // sparse-text mode, since its page layout mode loses lines of a screen capture.
                    return new OcrResult(RunTesseract("stdin stdout --psm 11 -l " + _tesseractLanguage, png.ToArray()));
                }
            });
        }

        /// <summary>
        /// Feeds input to tesseract's standard input and returns what it prints; a failed run
        /// throws with tesseract's own message.
        /// </summary>
        private static string RunTesseract(string arguments, byte[] input)
        {
            ProcessStartInfo start = new ProcessStartInfo("tesseract", arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using (Process process = Process.Start(start))
            {
                // Both outputs are read while the input is written, so no pipe can fill and stall.
                Task<string> error = process.StandardError.ReadToEndAsync();
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                if (input != null) process.StandardInput.BaseStream.Write(input, 0, input.Length);
                process.StandardInput.Close();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException("tesseract: " + error.Result.Trim());
                return output.Result;
            }
        }
    }

    public sealed class OcrResult
    {
        internal OcrResult(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }
}
