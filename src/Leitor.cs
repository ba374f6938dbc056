// Lê o texto da imagem com o leitor que já vem no Windows 10/11 (WinRT OCR).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace PrintDude
{
    /// <summary>
    /// Wraps the WinRT OCR engine. Motor creates and caches a Portuguese engine. Ler runs
    /// recognition under a lock and turns WinRT load failures into a message. LerWinRT rescales the
    /// bitmap, recognizes it synchronously and maps word boxes back to the input's coordinates.
    /// </summary>
    internal static class Leitor
    {
        /// <summary>
        /// Message returned when the OCR engine works but no Portuguese recognizer is installed.
        /// </summary>
        public const string SemPortugues = "O leitor de texto do Windows deste computador não tem o português, e o Embaralhar precisa dele para ler a print.\n\nPara instalar (é de graça e leva um minuto): Configurações > Hora e idioma > Idioma e região > Português (Brasil) > Opções de idioma > Reconhecimento óptico de caracteres > Baixar. Se o Português (Brasil) não estiver na lista, adicione-o antes em \"Adicionar um idioma\".";
        /// <summary>
        /// Message returned whenever the WinRT types cannot be loaded, cast or used.
        /// </summary>
        public const string SemLeitor = "O Embaralhar usa o leitor de texto do Windows 10 ou 11, que não existe neste computador.";

        /// <summary>
        /// Every call to LerWinRT, and therefore to Motor, runs under this lock, so the cached
        /// engine is never created or used by two readers at once.
        /// </summary>
        static readonly object trava = new object();
        /// <summary>
        /// Stays null when no Portuguese recognizer was found, so the next Motor call looks again.
        /// </summary>
        static object motor; // OcrEngine em pt-BR, ou em outra variante do português se for o que tem.

        // Pedidos de System.Runtime.WindowsRuntime em outra versão são atendidos pela 4.0.0.0,
        // que é a que expõe OcrEngine pro .NET Framework.
        static Leitor()
        {
            // Registered once, before any WinRT type is touched. It answers only for other
            // versions of System.Runtime.WindowsRuntime and returns null for everything else, so
            // normal resolution continues.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) => {
                if (!e.Name.StartsWith("System.Runtime.WindowsRuntime,", StringComparison.OrdinalIgnoreCase)) return null;
                if (e.Name.Contains("Version=4.0.0.0")) return null;
                try {
                    return System.Reflection.Assembly.Load(
                        "System.Runtime.WindowsRuntime, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
                } catch { return null; }
            };
        }

        // problema vem preenchido quando nenhum texto vai aparecer, pra quem chama poder dizer o porquê.
        public static List<List<Embaralhar.PalavraLida>> Ler(Bitmap img, double fator, out string problema)
        {
            problema = null;
            try {
                // The lock covers the whole recognition, so concurrent callers wait rather than
                // share the engine mid-call.
                lock (trava) return LerWinRT(img, fator, out problema);
            } catch (TypeLoadException) {
                // Each catch covers a way the WinRT projection can fail to load or cast, and all
                // of them give SemLeitor with a null result. Other exceptions, such as
                // TimeoutException from Esperar, reach the caller.
                problema = SemLeitor;
                return null;
            } catch (FileNotFoundException) {
                problema = SemLeitor;
                return null;
            } catch (FileLoadException) {
                problema = SemLeitor;
                return null;
            } catch (COMException) {
                problema = SemLeitor;
                return null;
            } catch (NotSupportedException) {
                problema = SemLeitor;
                return null;
            } catch (InvalidCastException) {
                problema = SemLeitor;
                return null;
            } catch (TypeInitializationException) {
                problema = SemLeitor;
                return null;
            }
        }

        // NoInlining garante que OcrEngine, Rect e SoftwareBitmap só são tocados quando este
        // método é invocado, e portanto dentro do try que pega os erros de versão do WinRT.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static List<List<Embaralhar.PalavraLida>> LerWinRT(Bitmap img, double fatorPedido, out string problema)
        {
            // A null engine means no Portuguese recognizer was found, and problema already carries
            // SemPortugues.
            object motor = Motor(out problema);
            if (motor == null) return null;
            var eng = (Windows.Media.Ocr.OcrEngine)motor;
            // O leitor tem um lado máximo (OcrEngine.MaxImageDimension): o fator pedido só é
            // reduzido para a imagem caber nele. As caixas voltam na escala da imagem que chegou.
            double fatorSeguro = Windows.Media.Ocr.OcrEngine.MaxImageDimension;
            // Takes the smallest of the requested factor, limit/width and limit/height. Example
            // with a limit of 4000: a 3000x1000 image asked at factor 2 gets min(2, 1.33, 4) =
            // 1.33, which gives 4000x1333.
            double fator = Math.Min(fatorPedido, Math.Min(fatorSeguro / img.Width, fatorSeguro / img.Height));
            // Rounding with a floor of 1 keeps tiny or heavily shrunk images at a valid size.
            int larg = Math.Max(1, (int)Math.Round(img.Width * fator));
            int alt = Math.Max(1, (int)Math.Round(img.Height * fator));
            byte[] pixels;
            List<List<Embaralhar.PalavraLida>> linhas = new List<List<Embaralhar.PalavraLida>>();
            using (var b = new Bitmap(larg, alt, PixelFormat.Format32bppArgb)) {
                using (var g = Graphics.FromImage(b)) {
                    // The white fill comes first, so transparent source areas end up white and
                    // every pixel becomes opaque after drawing.
                    g.Clear(Color.White);
                    // Nearest neighbour copies pixels exactly when the size is unchanged; any
                    // rescale uses bicubic smoothing.
                    g.InterpolationMode = (larg == img.Width && alt == img.Height) ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    g.DrawImage(img, new Rectangle(0, 0, larg, alt), new Rectangle(0, 0, img.Width, img.Height), GraphicsUnit.Pixel);
                }
                var bd = b.LockBits(new Rectangle(0, 0, larg, alt), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try {
                    // The buffer is packed tightly at larg*4 bytes per row. Rows are copied one at
                    // a time because bd.Stride can include padding beyond that.
                    pixels = new byte[larg * alt * 4];
                    for (int y = 0; y < alt; y++)
                        Marshal.Copy(IntPtr.Add(bd.Scan0, y * bd.Stride), pixels, y * larg * 4, larg * 4);
                } finally { b.UnlockBits(bd); }
            }
            // DataWriter turns the managed array into the buffer that SoftwareBitmap copies from.
            using (var writer = new Windows.Storage.Streams.DataWriter()) {
                writer.WriteBytes(pixels);
                // Format32bppArgb stores bytes as B, G, R, A in memory, which matches Bgra8. Since
                // every pixel is opaque after the white fill, declaring Premultiplied leaves the
                // colors unchanged.
                using (var sb = Windows.Graphics.Imaging.SoftwareBitmap.CreateCopyFromBuffer(
                    writer.DetachBuffer(),
                    Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                    larg, alt,
                    Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied)) {
                    // Blocks this thread until recognition ends or Esperar gives up after its time
                    // limit.
                    var res = Esperar(eng.RecognizeAsync(sb));
                    // Boxes are divided by these scales to return them in the input bitmap's
                    // coordinates; for example, at scale 2 a word at X 200 maps back to X 100.
                    double escalaX = (double)larg / img.Width, escalaY = (double)alt / img.Height;
                    foreach (var l in res.Lines) {
                        var linha = new List<Embaralhar.PalavraLida>();
                        foreach (var w in l.Words) {
                            var r = w.BoundingRect;
                            linha.Add(new Embaralhar.PalavraLida(w.Text, new RectangleF(
                                (float)(r.X / escalaX), (float)(r.Y / escalaY), (float)(r.Width / escalaX), (float)(r.Height / escalaY))));
                        }
                        // Lines without words are dropped, so every inner list is non-empty.
                        if (linha.Count > 0) linhas.Add(linha);
                    }
                }
            }
            return linhas;
        }

        // AvailableRecognizerLanguages diz se o português está instalado no leitor deste computador;
        // sem ele, problema explica como instalar.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static object Motor(out string problema)
        {
            problema = null;
            // Returns the cached engine without rescanning, and problema stays null in that case.
            if (motor != null) return motor;
            Windows.Media.Ocr.OcrEngine eng = null;
            Windows.Globalization.Language outro = null;
            // Stops at the first pt-BR language that yields an engine, and remembers the first
            // other Portuguese variant as a fallback.
            foreach (Windows.Globalization.Language l in Windows.Media.Ocr.OcrEngine.AvailableRecognizerLanguages) {
                string tag = l.LanguageTag ?? "";
                if (tag.Equals("pt-BR", StringComparison.OrdinalIgnoreCase)) {
                    eng = Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(l);
                    if (eng != null) break;
                } else if (outro == null && tag.StartsWith("pt", StringComparison.OrdinalIgnoreCase)) {
                    outro = l;
                }
            }
            // The fallback is tried only when no pt-BR engine was created, for example on a
            // machine with only pt-PT installed.
            if (eng == null && outro != null) eng = Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(outro);
            if (eng == null) problema = SemPortugues;
            // Stored even when null, so a later call scans the languages again, for instance after
            // Portuguese has been installed.
            motor = eng;
            return motor;
        }

        // Língua do motor em uso (ou null se nenhum ainda).
        public static string Lingua
        {
            get {
                // Any failure while loading the WinRT types yields null instead of an exception.
                try { return LinguaWinRT(); } catch { return null; }
            }
        }

        // NoInlining: evita carregar Windows.Media.Ocr antes da hora.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static string LinguaWinRT() => (motor as Windows.Media.Ocr.OcrEngine)?.RecognizerLanguage?.LanguageTag;

        /// <summary>
        /// Turns a WinRT async operation into a synchronous result by waiting on an event that the
        /// Completed handler sets.
        /// </summary>
        static T Esperar<T>(Windows.Foundation.IAsyncOperation<T> op)
        {
            using (var fim = new ManualResetEventSlim(false)) {
                // The handler can fire after the using block has disposed the event, so
                // ObjectDisposedException is ignored there.
                op.Completed = (o, s) => { try { fim.Set(); } catch (ObjectDisposedException) { } };
                // Waits only while the status is Started. After 30 seconds the operation is
                // cancelled and a TimeoutException is thrown, which Ler does not catch.
                if (op.Status == Windows.Foundation.AsyncStatus.Started && !fim.Wait(TimeSpan.FromSeconds(30))) {
                    op.Cancel();
                    throw new TimeoutException("o leitor de texto não respondeu");
                }
                // An Error status rethrows the operation's own exception when it has one.
                if (op.Status == Windows.Foundation.AsyncStatus.Error) throw op.ErrorCode ?? new COMException("o leitor de texto falhou");
                // Any other final status, such as Canceled, becomes OperationCanceledException.
                if (op.Status != Windows.Foundation.AsyncStatus.Completed) throw new OperationCanceledException();
                return op.GetResults();
            }
        }

        // Lê numa thread do pool e espera o resultado.
        public static List<List<Embaralhar.PalavraLida>> LerEsperando(Bitmap img, double fator, out string problema)
        {
            string p = null;
            // Ler's out value is captured into p and copied after Result, which waits for the task
            // and rethrows its failures wrapped in AggregateException.
            var lista = Task.Run(() => Ler(img, fator, out p)).Result;
            problema = p;
            return lista;
        }
    }
}
