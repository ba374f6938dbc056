using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace PrintDude
{
    /// <summary>
    /// O Borrar com runas: o pedaço vira um fundo liso com linhas de "letras" inventadas por cima,
    /// sempre as mesmas para a mesma semente (a prévia ao vivo e a imagem final batem).
    /// </summary>
    internal static class Runas
    {
        static readonly Random sorteio = new Random();

        public static ulong NovaSemente()
        {
            var b = new byte[8];
            lock (sorteio) sorteio.NextBytes(b);
            // Zero would stop the xorshift below, so it is never handed out.
            return BitConverter.ToUInt64(b, 0) | 1;
        }

        /// <summary>
        /// O fundo e a tinta a partir das cores dos blocos (BGRA, um por bloco de lado×lado pixels)
        /// que ficam debaixo de r.
        /// </summary>
        public static void Cores(byte[] blocos, int cols, int lins, int lado, Rectangle r, out Color fundo, out Color tinta)
        {
            float w = cols * (float)lado, h = lins * (float)lado;
            (fundo, tinta) = new Pixels(blocos, cols, lins).Cores(new RectangleF(r.X / w, r.Y / h, r.Width / w, r.Height / h));
        }

        public static void Desenhar(Graphics g, Rectangle r, Color fundo, Color tinta, ulong semente, float esc)
        {
            var estado = g.Save();
            g.SetClip(r, CombineMode.Intersect);
            using (var f = new SolidBrush(fundo)) g.FillRectangle(f, r);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float alto = 16 * esc, largo = 9 * esc, vao = 3 * esc;
            ulong s = semente;
            // xorshift64: the same seed always gives the same strokes.
            int Sorteia(int n) { s ^= s << 13; s ^= s >> 7; s ^= s << 17; return (int)(s % (ulong)n); }
            using var p = new Pen(tinta, Math.Max(1.2f, 1.6f * esc)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            // Rows of runes with a gap now and then, like words; each rune joins 2 to 4 points of a
            // 3×3 grid.
            for (float y = r.Top + vao; y + alto * 0.7f <= r.Bottom || y == r.Top + vao; y += alto + vao * 2)
                for (float x = r.Left + vao; x < r.Right; x += largo + vao)
                {
                    if (Sorteia(6) == 0) { x += largo / 2; continue; }
                    int n = 2 + Sorteia(3);
                    var pontos = new PointF[n];
                    for (int i = 0; i < n; i++)
                        pontos[i] = new PointF(x + Sorteia(3) * largo / 2, y + Sorteia(3) * alto * 0.7f / 2);
                    g.DrawLines(p, pontos);
                }
            g.Restore(estado);
        }
    }
}
