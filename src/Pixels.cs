/*
 * Holds a captured screen as BGRA bytes and estimates the background and text colors of a region.
 * Cores samples a grid of pixels and splits them at mean luminance. The larger group's average
 * becomes the background, and the samples farthest from it give the text color. Text too close in
 * luminance is pushed toward black or white.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace PrintDude
{
    /// <summary>Os pixels da tela capturada.</summary>
    internal class Pixels
    {
        /// <summary>
        /// Size in pixels; dados is read row by row at four bytes per pixel, so its length must be
        /// at least W*H*4.
        /// </summary>
        public readonly int W;
        public readonly int H;
        private readonly byte[] dados;

        public Pixels(byte[] bgra, int w, int h)
        {
            dados = bgra;
            W = w;
            H = h;
        }

        /// <returns>(cor de fundo, cor da letra) do retângulo dado como FRAÇÕES
        /// (0..1). Sem área → branco/preto.</returns>
        public (Color, Color) Cores(RectangleF f, int miolo = 12)
        {
            Color Cor((double R, double G, double B) c) =>
                Color.FromArgb(Byte(c.R), Byte(c.G), Byte(c.B));

            // The fractions become pixel bounds: start edges rounded down, end edges rounded up,
            // then clamped. With W=1920, Left 0.1 and Right 0.2, this gives x0=192 and x1=384.
            int x0 = Math.Max(0, (int)(f.Left * W)), x1 = Math.Min(W, (int)Math.Ceiling(f.Right * W));
            int y0 = Math.Max(0, (int)(f.Top * H)), y1 = Math.Min(H, (int)Math.Ceiling(f.Bottom * H));

            // Luminância de cada pixel da região (amostrando grade pra não pesar)
            var amostras = new List<(double Lum, double R, double G, double B)>();
            if (x1 > x0 && y1 > y0)
            {
                // The step keeps the sample count near 40000. A 1000x800 region gives sqrt(20) ≈
                // 4.47, truncated to 4, so 250*200 = 50000 samples; small regions use step 1.
                int passo = Math.Max(1, (int)Math.Sqrt((double)(x1 - x0) * (y1 - y0) / 40000.0));
                for (int by = y0; by < y1; by += passo)
                    for (int bx = x0; bx < x1; bx += passo)
                    {
                        int i = (by * W + bx) * 4;                  // BGRA
                        double b = dados[i] / 255.0, g = dados[i + 1] / 255.0, r = dados[i + 2] / 255.0;
                        // Rec. 601 luma weights on channels scaled to 0..1.
                        amostras.Add((0.299 * r + 0.587 * g + 0.114 * b, r, g, b));
                    }
            }
            // A region with no width or height after clamping has no samples and falls back to
            // white background and black text.
            if (amostras.Count == 0) return (Color.White, Color.Black);

            // separa em 2 (claro/escuro) e escolhe o lado MAIOR como fundo
            double lumMedia = amostras.Average(p => p.Lum);
            var altos = amostras.Where(p => p.Lum >= lumMedia).ToList();
            var baixos = amostras.Where(p => p.Lum < lumMedia).ToList();
            // On a tie, the brighter group becomes the background.
            var lado = altos.Count >= baixos.Count ? altos : baixos;
            var fundo = Media(lado);
            double lumFundo = 0.299 * fundo.R + 0.587 * fundo.G + 0.114 * fundo.B;

            // letra = média dos pixels MAIS DIFERENTES do fundo
            var porDiferenca = amostras.OrderByDescending(c =>
                Math.Abs(c.R - fundo.R) + Math.Abs(c.G - fundo.G) + Math.Abs(c.B - fundo.B)).ToList();
            // miolo is a divisor: the top 1/miolo of samples by color distance, and at least one.
            // With the default 12 and 50000 samples, 4166 are averaged.
            var maisDiferentes = porDiferenca.Take(Math.Max(1, porDiferenca.Count / miolo));
            var letra = Media(maisDiferentes);
            double lumLetra = 0.299 * letra.R + 0.587 * letra.G + 0.114 * letra.B;

            // letra colada no fundo -> empurra pro preto ou branco contrário ao fundo
            if (Math.Abs(lumFundo - lumLetra) < 0.35)
            {
                // The text moves 60% of the way toward black on a bright background, otherwise
                // toward white. A gray of 0.5 on a background of luminance 0.6 becomes 0.5 + (0 −
                // 0.5) × 0.6 = 0.2.
                double contrario = lumFundo > 0.5 ? 0 : 1, f2 = 0.6;
                letra = (letra.R + (contrario - letra.R) * f2,
                         letra.G + (contrario - letra.G) * f2,
                         letra.B + (contrario - letra.B) * f2);
            }
            return (Cor(fundo), Cor(letra));
        }

        /// <summary>
        /// Converts a 0..1 channel to 0..255, rounded and clamped.
        /// </summary>
        private static int Byte(double v) => Math.Max(0, Math.Min(255, (int)Math.Round(v * 255.0)));

        internal static (double R, double G, double B) Media(IEnumerable<(double Lum, double R, double G, double B)> l)
        {
            double r = 0, g = 0, b = 0; int n = 0;
            foreach (var (_, R, G, B) in l) { r += R; g += G; b += B; n++; }
            // An empty sequence divides by 1 and yields black instead of NaN.
            n = Math.Max(1, n);
            return (r / n, g / n, b / n);
        }
    }
}
