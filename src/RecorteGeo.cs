using System;
using System.Drawing;

namespace PrintDude
{
    /// <summary>
    /// A geometria de um pedaço recortado: de onde saiu (Origem), o centro, o tamanho e o giro.
    /// Ang em radianos, no sentido do relógio na tela; a bolinha de girar fica Haste acima da borda
    /// de cima.
    /// </summary>
    internal class RecorteGeo
    {
        /// <summary>Tudo o que o desfazer precisa para pôr o pedaço de volta como estava.</summary>
        public struct Estado
        {
            public double Cx, Cy, Ang;
            public int W, H;
            public bool Apagado;

            public bool Igual(Estado o) =>
                Cx == o.Cx && Cy == o.Cy && Ang == o.Ang && W == o.W && H == o.H && Apagado == o.Apagado;
        }

        public readonly Rectangle Origem;
        public readonly double Haste;
        public double Cx, Cy, Ang;
        public int W, H;
        public bool Apagado;

        public RecorteGeo(Rectangle origem, double haste)
        {
            Origem = origem;
            Haste = haste;
            W = origem.Width;
            H = origem.Height;
            Cx = origem.X + origem.Width / 2d;
            Cy = origem.Y + origem.Height / 2d;
        }

        public Estado Est
        {
            get => new Estado { Cx = Cx, Cy = Cy, Ang = Ang, W = W, H = H, Apagado = Apagado };
            set { Cx = value.Cx; Cy = value.Cy; Ang = value.Ang; W = value.W; H = value.H; Apagado = value.Apagado; }
        }

        /// <summary>
        /// O ponto (fx, fy) do pedaço, de -1 a 1 em cada eixo (-1,-1 = canto de cima à esquerda),
        /// afastado folga pixels para fora e subido acima pixels, já girado, na tela.
        /// </summary>
        public PointF Ponto(double fx, double fy, double acima, double folga)
        {
            var (x, y) = NaTela(Est, fx * (W / 2d + folga), fy * (H / 2d + folga) - acima);
            return new PointF((float)x, (float)y);
        }

        /// <summary>Um ponto dado em relação ao centro, sem giro, levado para a tela.</summary>
        static (double X, double Y) NaTela(Estado e, double lx, double ly)
        {
            double cos = Math.Cos(e.Ang), sin = Math.Sin(e.Ang);
            return (e.Cx + lx * cos - ly * sin, e.Cy + lx * sin + ly * cos);
        }

        /// <summary>A bolinha de girar, Haste acima do meio da borda de cima.</summary>
        public PointF PontoGiro => Ponto(0, -1, Haste, 0);

        public bool Contem(Point p)
        {
            double dx = p.X - Cx, dy = p.Y - Cy, cos = Math.Cos(Ang), sin = Math.Sin(Ang);
            return Math.Abs(dx * cos + dy * sin) <= W / 2d && Math.Abs(-dx * sin + dy * cos) <= H / 2d;
        }

        /// <summary>O retângulo que cobre o pedaço girado e a bolinha, com margem em volta.</summary>
        public Rectangle Limites(int margem)
        {
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            foreach (var q in new[] { Ponto(-1, -1, 0, 0), Ponto(1, -1, 0, 0), Ponto(1, 1, 0, 0), Ponto(-1, 1, 0, 0), PontoGiro })
            {
                x0 = Math.Min(x0, q.X); y0 = Math.Min(y0, q.Y);
                x1 = Math.Max(x1, q.X); y1 = Math.Max(y1, q.Y);
            }
            return Rectangle.FromLTRB((int)Math.Floor(x0) - margem, (int)Math.Floor(y0) - margem,
                (int)Math.Ceiling(x1) + margem, (int)Math.Ceiling(y1) + margem);
        }

        /// <summary>As oito alças: os cantos e o meio de cada lado.</summary>
        public static readonly Point[] Alcas =
        {
            new Point(-1, -1), new Point(0, -1), new Point(1, -1), new Point(1, 0),
            new Point(1, 1), new Point(0, 1), new Point(-1, 1), new Point(-1, 0),
        };

        /// <summary>
        /// Cada passo da rolagem muda o tamanho em 6%, arredondado, sem sair de minimo (lado menor)
        /// e maximo (lado maior). O centro fica onde está.
        /// </summary>
        public static Estado Escalado(Estado e, int passos, double minimo, double maximo)
        {
            double f = Math.Pow(1.06, passos);
            f = Math.Min(Math.Max(f, minimo / Math.Min(e.W, e.H)), maximo / Math.Max(e.W, e.H));
            e.W = (int)Math.Round(e.W * f);
            e.H = (int)Math.Round(e.H * f);
            return e;
        }

        /// <summary>
        /// A alça (ax, ay) levada até p, com o lado ou o canto oposto parado. O canto mantém a
        /// proporção (vale o maior dos dois fatores), a não ser com livre (Shift); o lado só muda a
        /// sua medida.
        /// </summary>
        public static Estado Esticado(Estado e, int ax, int ay, Point p, bool livre, double minimo)
        {
            var fixo = NaTela(e, -ax * e.W / 2d, -ay * e.H / 2d);
            double cos = Math.Cos(e.Ang), sin = Math.Sin(e.Ang);
            double dx = p.X - fixo.X, dy = p.Y - fixo.Y;
            double vx = (dx * cos + dy * sin) * ax, vy = (-dx * sin + dy * cos) * ay;
            int min = (int)Math.Ceiling(minimo);
            if (ax != 0 && ay != 0 && !livre)
            {
                double s = Math.Max(Math.Max(vx / e.W, vy / e.H), minimo / Math.Min(e.W, e.H));
                e.W = (int)Math.Round(e.W * s);
                e.H = (int)Math.Round(e.H * s);
            }
            else
            {
                if (ax != 0) e.W = Math.Max(min, (int)Math.Round(vx));
                if (ay != 0) e.H = Math.Max(min, (int)Math.Round(vy));
            }
            var centro = NaTela(new Estado { Cx = fixo.X, Cy = fixo.Y, Ang = e.Ang }, ax * e.W / 2d, ay * e.H / 2d);
            e.Cx = centro.X;
            e.Cy = centro.Y;
            return e;
        }

        /// <summary>O giro com a bolinha em p (0 = bolinha para cima); com passos, de 15 em 15°.</summary>
        public static double Girado(Estado e, Point p, bool passos)
        {
            double a = Math.Atan2(p.X - e.Cx, e.Cy - p.Y);
            return passos ? Math.Round(a / (Math.PI / 12)) * (Math.PI / 12) : a;
        }
    }
}
