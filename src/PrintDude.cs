using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Drawing = System.Drawing;
using Drawing2D = System.Drawing.Drawing2D;

namespace PrintDude {

  internal class TextoObj {
    public string Texto;
    public Point Pos;
    public Color Cor;
    /// <summary>
    /// A fully transparent colour (A = 0) means no box is drawn behind the text.
    /// </summary>
    public Color Fundo = Color.Transparent;   // transparente = sem caixinha
    public int Tam;
  }

  /// <summary>
  /// Buraco is null when no fill is given; it is readonly once built.
  /// </summary>
  internal class RecorteObj : RecorteGeo {
    public readonly Color? Buraco;
    public Bitmap Img;
    public Rectangle Clip;
    public Bitmap Cima;

    public RecorteObj(Rectangle origem, Color? buraco, double haste) : base(origem, haste) { Buraco = buraco; }
  }

  static class Cruz {
    struct ICONINFO { public bool fIcon; public int xHotspot; public int yHotspot; public IntPtr hbmMask; public IntPtr hbmColor; }
    [DllImport("user32.dll")] static extern IntPtr CreateIconIndirect(ref ICONINFO i);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr h);
    [DllImport("user32.dll")] static extern bool GetIconInfo(IntPtr h, out ICONINFO i);
    [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr h);

    /// <summary>
    /// Built lazily once and reused; DPI is read only on first use.
    /// </summary>
    static Cursor c;
    /// <summary>Cruz preta com contorno branco: visível em fundo claro ou escuro.</summary>
    public static Cursor Cursor { get { return c ?? (c = Criar()); } }

    static Cursor giro;
    /// <summary>Seta em arco (preta com halo branco) para girar.</summary>
    public static Cursor Girar { get { return giro ?? (giro = CriarGirar()); } }

    /// <summary>Converte o bitmap num cursor com o hotspot dado; se falhar, devolve <paramref name="reserva"/>.</summary>
    static Cursor DoBitmap(Bitmap bmp, int quenteX, int quenteY, Cursor reserva) {
      // GetIconInfo hands back copies of the colour and mask bitmaps, so the source icon can be
      // destroyed right away and the copies deleted after CreateIconIndirect.
      IntPtr icone = bmp.GetHicon();
      ICONINFO info;
      GetIconInfo(icone, out info);
      DestroyIcon(icone);
      // fIcon = false makes CreateIconIndirect build a cursor, the only kind that honours the
      // hotspot.
      info.fIcon = false;
      info.xHotspot = quenteX;
      info.yHotspot = quenteY;
      IntPtr cur = CreateIconIndirect(ref info);
      DeleteObject(info.hbmColor);
      DeleteObject(info.hbmMask);
      // A zero handle means creation failed, so the stock fallback cursor is used.
      if (cur != IntPtr.Zero) return new Cursor(cur);
      return reserva;
    }

    /// <summary>Cursor da ferramenta Girar: seta em arco, preta com halo branco, no tamanho da tela.</summary>
    static Cursor CriarGirar() {
      try {
        float DPI;
        using (Graphics t = Graphics.FromHwnd(IntPtr.Zero)) {
          // Never below 1, so screens under 96 DPI keep the base size.
          DPI = Math.Max(1f, t.DpiX / 96f);   // em tela comum, mesmo tamanho de sempre
        }
        int tam = (int)Math.Round(24 * DPI);
        using (Bitmap bmp = new Bitmap(tam, tam, Drawing.Imaging.PixelFormat.Format32bppArgb)) {
          Graphics gB = Graphics.FromImage(bmp);
          try {
            gB.Clear(Color.Transparent);
            gB.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
            // Drawing coordinates below are in a 24-unit box, scaled to the real size.
            gB.ScaleTransform(tam / 24f, tam / 24f);
            PointF[] ponta = { new PointF(20.6f, 11.4f), new PointF(20.3f, 4.9f), new PointF(14.2f, 9.9f) };
            Action<Color, float, float> seta = delegate(Color cor, float grossura, float borda) {   // arco + ponta sólida
              using (Pen caneta = new Pen(cor, grossura) { StartCap = Drawing2D.LineCap.Round, EndCap = Drawing2D.LineCap.Round }) gB.DrawArc(caneta, 5, 5, 14, 14, 40, 280);
              using (SolidBrush preench = new SolidBrush(cor)) gB.FillPolygon(preench, ponta);
              if (borda > 0) using (Pen contorno = new Pen(cor, borda) { LineJoin = Drawing2D.LineJoin.Round }) gB.DrawPolygon(contorno, ponta);
            };
            // The white layer is drawn first and wider so it shows as a halo around the black
            // arrow.
            seta(Color.White, 5, 2.5f);   // halo branco por trás...
            seta(Color.Black, 2.5f, 0);   // ...e a seta preta em cima
          } finally { gB.Dispose(); }
          return DoBitmap(bmp, tam / 2, tam / 2, Cursors.Hand);
        }
      } catch { return Cursors.Hand; }   // sempre devolve algo usável
    }

    static Cursor Criar() {
      try {
        float DPI;
        using (Graphics t = Graphics.FromHwnd(IntPtr.Zero)) {
          DPI = Math.Max(1f, t.DpiX / 96f);   // em tela comum, mesmo tamanho de sempre
        }
        // At 144 DPI, 32 * 1.5 = 48, made 49, so meio = 24 with 24 pixels on each side.
        int tam = (int)Math.Round(32 * DPI); tam |= 1;     // ímpar: o hotspot cai no ponto central exato
        int meio = tam / 2;
        int nucleo = (int)Math.Round(3 * DPI);             // espessura das barras
        int bord = Math.Max(1, (int)Math.Round(1 * DPI));
        int fim = meio - 1;                               // as barras vão do centro até a borda
        using (Bitmap bmp = new Bitmap(tam, tam, Drawing.Imaging.PixelFormat.Format32bppArgb)) {
          Graphics g = Graphics.FromImage(bmp);
          Action<int, Color, int> barras = delegate(int grossura, Color cor, int ext) {
            int o = meio - grossura / 2;
            using (SolidBrush p = new SolidBrush(cor)) {
              // Each bar is 2 * (fim + ext) + 1 long, centred on meio; the +1 covers the centre
              // pixel itself.
              g.FillRectangle(p, meio - fim - ext, o, 2 * (fim + ext) + 1, grossura);
              g.FillRectangle(p, o, meio - fim - ext, grossura, 2 * (fim + ext) + 1);
            }                                                // ext estende as pontas (contorno); sem contorno, ext=0
          };
          try {
            g.Clear(Color.Transparent);
            int nuc = (nucleo % 2 == 0) ? nucleo + 1 : nucleo;   // espessura ímpar: a barra fica centrada no hotspot
            // The white pass is drawn first, bord wider on every side, so the black bars leave a
            // white edge of bord pixels.
            barras(nuc + 2 * bord, Color.White, bord);             // contorno branco
            barras(nuc, Color.Black, 0);
          } finally { g.Dispose(); }
          return DoBitmap(bmp, meio, meio, Cursors.Cross);
        }
      } catch { return Cursors.Cross; }   // sempre devolve algo usável
    }
  }
}
