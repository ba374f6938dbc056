/*
 * Draws each Icone value as line-style vector art on a 24x24 grid that is stretched into the
 * caller's rectangle, and supplies the menu colour table. Desenhar saves the Graphics state, maps
 * the grid onto r, draws one icon from the switch, then restores the state. fg is used for strokes
 * and solid parts, cor only fills the Cor and RetanguloCheio shapes, and fundo paints cut-outs
 * over shapes already drawn. CoresMenu overrides a set of ProfessionalColorTable colours with Tema
 * values.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PrintDude
{
    // Ícones da interface desenhados direto em GDI+ (estilo linha, grade 24x24, cor do chamador).
    internal static class Icones
    {
        /// <summary>
        /// Coordinates in every case are grid units; for example r = (10,10,48,48) gives a scale of
        /// 2, so grid point (12,12) lands at pixel (34,34) and the 2-unit pen becomes 4 pixels
        /// wide.
        /// </summary>
        public static void Desenhar(Graphics g, Icone i, RectangleF r, Color fg, Color cor, Color fundo)
        {
            // Saving first lets the Restore at the end hand back the caller's transform and
            // smoothing mode; without it, later drawing on g would stay scaled and offset.
            GraphicsState est = g.Save();
            g.TranslateTransform(r.X, r.Y);
            // A non-square r scales x and y differently, so circles become ellipses and the pen
            // width varies with direction.
            g.ScaleTransform(r.Width / 24f, r.Height / 24f);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen p = new Pen(fg, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            using (SolidBrush b = new SolidBrush(fg))
            {
                // An Icone value with no case draws nothing, but the state is still restored.
                switch (i)
                {
                    case Icone.Mover:
                        g.DrawLine(p, 12, 3, 12, 21);
                        g.DrawLine(p, 3, 12, 21, 12);
                        // The arrowhead tips at 1.5 and 22.5 reach past the line ends at 3 and 21,
                        // so the triangles cover the round caps.
                        g.FillPolygon(b, new[] { new PointF(12, 1.5f), new PointF(8.5f, 5.5f), new PointF(15.5f, 5.5f) });
                        g.FillPolygon(b, new[] { new PointF(12, 22.5f), new PointF(8.5f, 18.5f), new PointF(15.5f, 18.5f) });
                        g.FillPolygon(b, new[] { new PointF(1.5f, 12), new PointF(5.5f, 8.5f), new PointF(5.5f, 15.5f) });
                        g.FillPolygon(b, new[] { new PointF(22.5f, 12), new PointF(18.5f, 8.5f), new PointF(18.5f, 15.5f) });
                        break;
                    case Icone.Caneta:
                        g.DrawPolygon(p, new[] { new PointF(4, 20), new PointF(5.5f, 14.5f), new PointF(16, 4), new PointF(20, 8), new PointF(9.5f, 18.5f) });
                        g.DrawLine(p, 13.5f, 6.5f, 17.5f, 10.5f);
                        // The filled triangle shares the corner (4,20) with the outline and marks
                        // the tip.
                        g.FillPolygon(b, new[] { new PointF(4, 20), new PointF(5, 16.5f), new PointF(7.5f, 19) });
                        break;
                    case Icone.MarcaTexto:
                        // The translucent yellow band is painted before the outlines so the
                        // strokes stay on top of it.
                        using (SolidBrush tra = new SolidBrush(Color.FromArgb(200, Tema.Amarelo)))
                            g.FillRectangle(tra, 2, 18.5f, 20, 4);
                        g.DrawPolygon(p, new[] { new PointF(7, 15), new PointF(15.5f, 3.5f), new PointF(20.5f, 8.5f), new PointF(10, 17) });
                        g.DrawPolygon(p, new[] { new PointF(7, 15), new PointF(10, 17), new PointF(7.5f, 18.5f), new PointF(5.5f, 16.5f) });
                        break;
                    case Icone.Linha:
                        g.DrawLine(p, 4, 20, 20, 4);
                        break;
                    case Icone.Seta:
                        g.DrawLine(p, 4, 20, 17, 7);
                        g.FillPolygon(b, new[] { new PointF(21, 3), new PointF(19.5f, 11.5f), new PointF(12.5f, 4.5f) });
                        break;
                    case Icone.Retangulo:
                        g.DrawRectangle(p, 3.5f, 6, 17, 12);
                        break;
                    case Icone.RetanguloCheio:
                        // Fill first, outline second, so the stroke covers the fill's edges.
                        using (SolidBrush preenche = new SolidBrush(cor)) g.FillRectangle(preenche, 3.5f, 6, 17, 12);
                        g.DrawRectangle(p, 3.5f, 6, 17, 12);
                        break;
                    case Icone.Recortar:
                        // tesoura: duas alças + lâminas cruzadas
                        g.DrawEllipse(p, 3, 3.5f, 6.5f, 6.5f);
                        g.DrawEllipse(p, 3, 14, 6.5f, 6.5f);
                        // The blades start at x 8.8, just inside the handles' right edge at 3 +
                        // 6.5 = 9.5, so they look attached.
                        g.DrawLine(p, 8.8f, 9, 21, 18.5f);
                        g.DrawLine(p, 8.8f, 15, 21, 5.5f);
                        break;
                    case Icone.Borrar:
                        // grade 3x3 de quadradinhos em xadrez
                        for (int j = 0; j < 3; j++)
                            for (int k = 0; k < 3; k++)
                            {
                                // cor com alfa: as casas alternadas ficam mais apagadas que as
                                // outras, seja o tom passado como cor mais claro ou mais escuro.
                                using (SolidBrush q = new SolidBrush(Color.FromArgb((j + k) % 2 == 0 ? 255 : 110, fg)))
                                    g.FillRectangle(q, 3 + k * 6.2f, 3 + j * 6.2f, 5.6f, 5.6f);
                            }
                        // With a 6.2 step and 5.6 squares, the grid spans 3 to 3 + 2*6.2 + 5.6 =
                        // 21 with 0.6 gaps between squares.
                        break;
                    case Icone.Embaralhar:
                    case Icone.Desembaralhar:
                        // cadeado fechado / aberto
                        using (GraphicsPath arco = new GraphicsPath())
                        using (Pen pa = new Pen(fg, 2.2f) { StartCap = LineCap.Flat, EndCap = LineCap.Flat, LineJoin = LineJoin.Round })
                        {
                            if (i == Icone.Embaralhar)
                            {
                                arco.AddLine(7.5f, 11, 7.5f, 8);
                                // A 180° sweep from 180° draws the top half of a 9-unit circle
                                // centred at y 8, joining both legs at their top ends.
                                arco.AddArc(7.5f, 3.5f, 9, 9, 180, 180);
                                arco.AddLine(16.5f, 8, 16.5f, 11);
                            }
                            else // aberto: arco levantado e o pé direito solto do corpo
                            {
                                // Open form: the arc is raised 2 units, and the right leg stops at
                                // 7.5, short of the body at 11.
                                arco.AddLine(7.5f, 11, 7.5f, 6);
                                arco.AddArc(7.5f, 1.5f, 9, 9, 180, 180);
                                arco.AddLine(16.5f, 6, 16.5f, 7.5f);
                            }
                            g.DrawPath(pa, arco);
                        }
                        // The body is filled after the shackle so it hides the lower ends of the
                        // legs.
                        using (GraphicsPath corpo = IconeBotao.Arredondado(new RectangleF(4.5f, 11, 15, 10.5f), 2))
                            g.FillPath(b, corpo);
                        // The three holes use fundo when Embaralhar.Senha is empty and
                        // Tema.Amarelo otherwise, so they change with that value at each redraw.
                        using (SolidBrush furo = new SolidBrush(Embaralhar.Senha.Length == 0 ? fundo : Tema.Amarelo))
                            foreach (float fx in new[] { 8f, 12f, 16f })
                                g.FillEllipse(furo, fx - 1.3f, 14.9f, 2.6f, 2.6f);
                        break;
                    case Icone.Texto:
                        // Square caps and a 3-unit pen give the T its heavier, squared-off shape.
                        using (Pen it = new Pen(fg, 3) { StartCap = LineCap.Square, EndCap = LineCap.Square })
                        {
                            g.DrawLine(it, 5, 5, 19, 5);
                            g.DrawLine(it, 12, 5, 12, 19);
                        }
                        // The base bar uses the normal 2-unit round pen.
                        g.DrawLine(p, 9, 20, 15, 20);
                        break;
                    case Icone.Cor:
                        using (SolidBrush preenche = new SolidBrush(cor)) g.FillEllipse(preenche, 3, 3, 18, 18);
                        g.DrawEllipse(p, 3, 3, 18, 18);
                        break;
                    case Icone.Desfazer:
                        using (GraphicsPath seta = new GraphicsPath())
                        {
                            // The curve ends at (9,8), inside the triangle whose base runs along x
                            // = 10, so the arrowhead covers the join.
                            seta.AddBezier(19, 19, 21, 11, 16, 8, 9, 8);
                            g.DrawPath(p, seta);
                        }
                        g.FillPolygon(b, new[] { new PointF(3.5f, 8), new PointF(10, 3), new PointF(10, 13) });
                        break;
                    case Icone.Enviar:
                        // nuvem cheia com uma seta para cima recortada na cor do fundo: a caneta
                        // na cor do fundo por cima dá o recorte sem precisar de path com furo.
                        g.FillEllipse(b, 2, 10, 9, 9);
                        g.FillEllipse(b, 6, 4, 12, 12);
                        g.FillEllipse(b, 13, 9, 9, 10);
                        // The rectangle fills the gap under the three ellipses to give the cloud a
                        // flat bottom.
                        g.FillRectangle(b, 6.5f, 13, 11, 6); // base da nuvem
                        using (Pen janela = new Pen(fundo, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                        {
                            // The shaft and head meet at (12,9.5); the round caps make the cut-out
                            // arrow look like one stroke.
                            g.DrawLine(janela, 12, 17, 12, 9.5f);
                            g.DrawLines(janela, new[] { new PointF(9, 12.5f), new PointF(12, 9.5f), new PointF(15, 12.5f) });
                        }
                        break;
                    case Icone.Copiar:
                        // Order matters: the back sheet is outlined, its overlap is erased with
                        // fundo, then the front sheet is outlined on top.
                        g.DrawRectangle(p, 3.5f, 3.5f, 11, 12);
                        using (SolidBrush apaga = new SolidBrush(fundo)) g.FillRectangle(apaga, 8.5f, 8.5f, 12, 12);
                        g.DrawRectangle(p, 8.5f, 8.5f, 12, 12);
                        break;
                    case Icone.Salvar:
                        // The clipped top-right corner runs from (16.5,4) to (20,7.5); the last
                        // point repeats the first to close the shape with DrawLines.
                        g.DrawLines(p, new[] { new PointF(4, 4), new PointF(16.5f, 4), new PointF(20, 7.5f), new PointF(20, 20), new PointF(4, 20), new PointF(4, 4) });
                        g.DrawRectangle(p, 8, 4, 7, 5);
                        g.DrawRectangle(p, 7, 13, 10, 7);
                        break;
                    case Icone.Fixar:
                        // Rotates 45° around the grid centre (12,12); this adds to the scale set
                        // above, and only the final Restore undoes it.
                        g.TranslateTransform(12, 12);
                        g.RotateTransform(45);
                        g.TranslateTransform(-12, -12);
                        g.FillPolygon(b, new[] { new PointF(8, 2.5f), new PointF(16, 2.5f), new PointF(16, 4.5f), new PointF(14.5f, 4.5f), new PointF(15, 10),
                                                 new PointF(18, 13), new PointF(6, 13), new PointF(9, 10), new PointF(9.5f, 4.5f), new PointF(8, 4.5f) });
                        // The needle starts at y 13, the pin head's bottom edge, and rotates with
                        // the head.
                        g.DrawLine(p, 12, 13, 12, 21.5f);
                        break;
                    case Icone.Fechar:
                        g.DrawLine(p, 6, 6, 18, 18);
                        g.DrawLine(p, 18, 6, 6, 18);
                        break;
                }
            }
            g.Restore(est);
        }
    }

    // Cores do menu principal no tema do programa.
    internal class CoresMenu : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground { get { return Tema.Noite; } }
        public override Color ImageMarginGradientBegin { get { return Tema.Noite; } }
        public override Color ImageMarginGradientMiddle { get { return Tema.Noite; } }
        public override Color ImageMarginGradientEnd { get { return Tema.Noite; } }
        public override Color MenuBorder { get { return Tema.Magenta; } }
        public override Color MenuItemBorder { get { return Tema.Magenta; } }
        /// <summary>
        /// The selected item and its gradient start and end share one colour, so a hovered item has
        /// a flat fill.
        /// </summary>
        public override Color MenuItemSelected { get { return Tema.RoxoFundo; } }
        public override Color MenuItemSelectedGradientBegin { get { return Tema.RoxoFundo; } }
        public override Color MenuItemSelectedGradientEnd { get { return Tema.RoxoFundo; } }
        public override Color CheckBackground { get { return Tema.Sobre; } }
        /// <summary>
        /// Checked items draw in Tema.Sobre, and in Tema.Magenta when hovered or pressed.
        /// </summary>
        public override Color CheckSelectedBackground { get { return Tema.Magenta; } }
        public override Color CheckPressedBackground { get { return Tema.Magenta; } }
        public override Color SeparatorDark { get { return Tema.Sobre; } }
    }
}
