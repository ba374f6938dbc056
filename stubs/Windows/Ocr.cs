// Stand-in for the Windows Runtime OCR (Windows.Media.Ocr and the types around it), with only the
// members that src/Leitor.cs calls. The reading is handed on to Debian's tesseract-ocr
// (`tesseract img.png - -l por tsv`): word boxes grouped by block, paragraph and line.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public struct Rect
    {
        public double X, Y, Width, Height;
        public Rect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
    }

    public enum AsyncStatus { Started, Completed, Canceled, Error }

    public delegate void AsyncOperationCompletedHandler<T>(IAsyncOperation<T> operacao, AsyncStatus estado);

    public interface IAsyncOperation<T>
    {
        AsyncOperationCompletedHandler<T> Completed { get; set; }
        AsyncStatus Status { get; }
        Exception ErrorCode { get; }
        void Cancel();
        T GetResults();
    }

    /// <summary>Uma operação que roda numa Task e avisa quem esperar por Completed.</summary>
    internal class Operacao<T> : IAsyncOperation<T>
    {
        readonly object trava = new object();
        AsyncOperationCompletedHandler<T> aviso;
        T resultado;
        public AsyncStatus Status { get; private set; } = AsyncStatus.Started;
        public Exception ErrorCode { get; private set; }

        public Operacao(Func<T> trabalho)
        {
            Task.Run(() =>
            {
                AsyncStatus fim;
                try { resultado = trabalho(); fim = AsyncStatus.Completed; }
                catch (Exception e) { ErrorCode = e; fim = AsyncStatus.Error; }
                Terminar(fim);
            });
        }

        void Terminar(AsyncStatus fim)
        {
            AsyncOperationCompletedHandler<T> a;
            lock (trava)
            {
                if (Status != AsyncStatus.Started) return;
                Status = fim;
                a = aviso;
            }
            a?.Invoke(this, fim);
        }

        public AsyncOperationCompletedHandler<T> Completed
        {
            get => aviso;
            // Each assignment here replaces the handler, whereas a WinRT operation accepts
            // Completed only once and throws on a second assignment.
            set
            {
                bool jaAcabou;
                lock (trava) { aviso = value; jaAcabou = Status != AsyncStatus.Started; }
                // As in WinRT, a handler given after the end is called at once.
                if (jaAcabou) value?.Invoke(this, Status);
            }
        }

        /// <summary>
        /// Cancel here only marks the operation Canceled, and the Task already running still
        /// finishes its work. WinRT's Cancel instead asks the running work to stop.
        /// </summary>
        public void Cancel() => Terminar(AsyncStatus.Canceled);

        public T GetResults()
        {
            if (Status == AsyncStatus.Error) throw ErrorCode;
            if (Status != AsyncStatus.Completed) throw new InvalidOperationException("a operação não terminou");
            return resultado;
        }
    }
}

namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string languageTag) { LanguageTag = languageTag; }
        public string LanguageTag { get; }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer { }

    internal sealed class Buffer : IBuffer
    {
        public readonly byte[] Dados;
        public Buffer(byte[] dados) { Dados = dados; }
    }

    public sealed class DataWriter : IDisposable
    {
        readonly MemoryStream dados = new MemoryStream();
        public void WriteBytes(byte[] value) => dados.Write(value, 0, value.Length);
        public IBuffer DetachBuffer()
        {
            var b = new Buffer(dados.ToArray());
            dados.SetLength(0);
            return b;
        }
        public void Dispose() => dados.Dispose();
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Unknown = 0, Rgba16 = 12, Rgba8 = 30, Gray16 = 57, Gray8 = 62, Bgra8 = 87, Nv12 = 103, Yuy2 = 107 }

    public enum BitmapAlphaMode { Premultiplied = 0, Straight = 1, Ignore = 2 }

    public sealed class SoftwareBitmap : IDisposable
    {
        internal readonly byte[] Bgra;
        public int PixelWidth { get; }
        public int PixelHeight { get; }

        SoftwareBitmap(byte[] bgra, int largura, int altura) { Bgra = bgra; PixelWidth = largura; PixelHeight = altura; }

        /// <summary>
        /// Only Bgra8 is accepted and the alpha mode is ignored, whereas the WinRT method also
        /// copies other pixel formats.
        /// </summary>
        public static SoftwareBitmap CreateCopyFromBuffer(Windows.Storage.Streams.IBuffer source, BitmapPixelFormat format, int width, int height, BitmapAlphaMode alpha)
        {
            if (format != BitmapPixelFormat.Bgra8) throw new NotSupportedException("só Bgra8");
            var dados = ((Windows.Storage.Streams.Buffer)source).Dados;
            if (dados.Length < width * height * 4) throw new ArgumentException("o buffer é menor que a imagem");
            return new SoftwareBitmap((byte[])dados.Clone(), width, height);
        }

        /// <summary>A imagem como Bitmap do System.Drawing (premultiplicado vira comum: o fundo é opaco).</summary>
        internal Bitmap ParaBitmap()
        {
            var b = new Bitmap(PixelWidth, PixelHeight, PixelFormat.Format32bppArgb);
            var bd = b.LockBits(new Rectangle(0, 0, PixelWidth, PixelHeight), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < PixelHeight; y++)
                    Marshal.Copy(Bgra, y * PixelWidth * 4, IntPtr.Add(bd.Scan0, y * bd.Stride), PixelWidth * 4);
            }
            finally { b.UnlockBits(bd); }
            return b;
        }

        /// <summary>
        /// Dispose does nothing here, while the WinRT SoftwareBitmap releases its pixel data.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Windows.Media.Ocr
{
    using Windows.Foundation;
    using Windows.Globalization;
    using Windows.Graphics.Imaging;

    public sealed class OcrWord
    {
        internal OcrWord(string texto, Rect caixa) { Text = texto; BoundingRect = caixa; }
        public string Text { get; }
        public Rect BoundingRect { get; }
    }

    public sealed class OcrLine
    {
        internal OcrLine(IReadOnlyList<OcrWord> palavras) { Words = palavras; }
        public IReadOnlyList<OcrWord> Words { get; }
        public string Text => string.Join(" ", Words.Select(w => w.Text));
    }

    public sealed class OcrResult
    {
        internal OcrResult(IReadOnlyList<OcrLine> linhas) { Lines = linhas; }
        public IReadOnlyList<OcrLine> Lines { get; }
        public string Text => string.Join("\n", Lines.Select(l => l.Text));
    }

    public sealed class OcrEngine
    {
        // tesseract's language names and the BCP-47 tags that Windows gives them.
        static readonly Dictionary<string, string> Tags = new Dictionary<string, string>
        {
            ["por"] = "pt-BR", ["eng"] = "en-US", ["spa"] = "es-ES", ["fra"] = "fr-FR", ["deu"] = "de-DE", ["ita"] = "it-IT",
        };

        readonly string lingua;

        OcrEngine(Language l, string lingua) { RecognizerLanguage = l; this.lingua = lingua; }

        public Language RecognizerLanguage { get; }

        /// <summary>The largest side that is read; larger images must be scaled down first.</summary>
        public static uint MaxImageDimension => 10000;

        /// <summary>The languages installed for tesseract (`tesseract --list-langs`), as tags.</summary>
        public static IReadOnlyList<Language> AvailableRecognizerLanguages =>
            Instaladas().Where(Tags.ContainsKey).Select(l => new Language(Tags[l])).ToList();

        public static OcrEngine TryCreateFromLanguage(Language language)
        {
            var nome = Tags.FirstOrDefault(t => string.Equals(t.Value, language.LanguageTag, StringComparison.OrdinalIgnoreCase)).Key;
            return nome != null && Instaladas().Contains(nome) ? new OcrEngine(language, nome) : null;
        }

        static List<string> Instaladas()
        {
            try
            {
                var (saida, _) = Tesseract("--list-langs");
                // The first line is the heading ("List of available languages in ...").
                return saida.Split('\n').Skip(1).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            }
            catch (System.ComponentModel.Win32Exception) { return new List<string>(); }
        }

        static (string saida, int codigo) Tesseract(string argumentos)
        {
            var inicio = new ProcessStartInfo("tesseract", argumentos)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
            };
            inicio.EnvironmentVariables["OMP_THREAD_LIMIT"] = "1";
            using (var p = Process.Start(inicio))
            {
                var erro = p.StandardError.ReadToEndAsync();
                string saida = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                erro.Wait();
                return (saida, p.ExitCode);
            }
        }

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) => new Operacao<OcrResult>(() => Ler(bitmap));

        OcrResult Ler(SoftwareBitmap bitmap)
        {
            string arq = Path.Combine(Path.GetTempPath(), "ocr-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                using (var b = bitmap.ParaBitmap()) b.Save(arq, ImageFormat.Png);
                var (tsv, codigo) = Tesseract("\"" + arq + "\" - -l " + lingua + " tsv");
                if (codigo != 0) throw new COMException("tesseract terminou com o código " + codigo);
                return LerTsv(tsv);
            }
            finally { try { File.Delete(arq); } catch { } }
        }

        /// <summary>
        /// TSV columns: level page block par line word left top width height conf text. Level 5 is a
        /// word; words that share block, paragraph and line make one OcrLine, in reading order.
        /// </summary>
        internal static OcrResult LerTsv(string tsv)
        {
            var linhas = new List<OcrLine>();
            var atual = new List<OcrWord>();
            string chave = null;
            foreach (var l in tsv.Split('\n'))
            {
                var c = l.TrimEnd('\r').Split('\t');
                if (c.Length < 12 || c[0] != "5") continue;
                string texto = c[11].Trim();
                if (texto.Length == 0) continue;
                string estaLinha = c[2] + "." + c[3] + "." + c[4];
                if (estaLinha != chave && atual.Count > 0) { linhas.Add(new OcrLine(atual)); atual = new List<OcrWord>(); }
                chave = estaLinha;
                double N(int i) => double.Parse(c[i], CultureInfo.InvariantCulture);
                atual.Add(new OcrWord(texto, new Rect(N(6), N(7), N(8), N(9))));
            }
            if (atual.Count > 0) linhas.Add(new OcrLine(atual));
            return new OcrResult(linhas);
        }
    }
}
