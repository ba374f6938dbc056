/*
 * Checks the capture window and its helpers in three ways. Some tests run the program's built-in
 * self-tests and read the report each one writes into a fresh home folder. Some start a live
 * instance and drive it on the X display with xdotool, locating windows with xwininfo. The rest
 * call the crop geometry (RecorteGeo), the settings (Ajustes) and the undo list of Captura
 * directly and compare exact numbers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PrintDude.Tests
{
    public class CapturaTestes
    {
        /// <summary>Roda um teste embutido do programa (opcao PASTA) e devolve o relatório que ele gravou, ou null.</summary>
        internal static string? Relatorio(string opcao, string relatorio, out int codigo)
        {
            // A fresh home folder for each run keeps reports and settings from earlier runs out of
            // the result. The folder is passed quoted after the option so that paths with spaces
            // still arrive as one argument. A missing report gives null rather than an exception.
            var pasta = Ajuda.NovaCasa();
            codigo = Ajuda.Rodar(pasta, opcao + " \"" + pasta + "\"");
            var arquivo = Path.Combine(pasta, relatorio);
            return File.Exists(arquivo) ? File.ReadAllText(arquivo) : null;
        }

        /// <summary>Roda um dos testes embutidos do programa; falhando, mostra o relatório dele.</summary>
        private static void TesteDoPrograma(string opcao, string relatorio)
        {
            var texto = Relatorio(opcao, relatorio, out int codigo);
            // A pass needs all three: exit code 0, a report on disk, and no "FALHA" anywhere in
            // it. The message carries the code and the whole report, so the failing check shows in
            // the test output.
            Assert.True(codigo == 0 && texto != null && !texto.Contains("FALHA"), "código " + codigo + "\n" + (texto ?? "(sem relatório)"));
        }

        [Fact]
        public void EditarNaCapturaPeloTesteDeDesenho() => TesteDoPrograma("--teste-desenho", "teste.txt");

        [Fact]
        public void FixarAPrintPeloTesteDeFixar() => TesteDoPrograma("--teste-fixar", "teste-fixar.txt");

        [Fact]
        public void OsPassosQueSaemDoDesfazerEOFecharSoltamAsFotos()
        {
            using var fundo = new Bitmap(400, 300);
            var v = new Captura(fundo, new Rectangle(0, 0, 400, 300), new Ajustes()) { TesteSemMenus = true };
            // One drag is steps 0, 1 and 2 sent in that order, with the second and third at the
            // end point.
            void Mexer(Point a, Point b) { v.TesteMouse(0, a); v.TesteMouse(1, b); v.TesteMouse(2, b); }
            // The first drag over almost the whole 400×300 background selects the area that the
            // later strokes are drawn in.
            Mexer(new Point(10, 10), new Point(390, 290));
            v.TesteEscolher(Ferramenta.Retangulo);
            // Each stroke keeps a snapshot of the area in its undo step (the img of Guardar's closure).
            var desfazer = (List<Action>)typeof(Captura).GetField("desfazer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(v);
            Bitmap Foto(Action a) => (Bitmap)a.Target.GetType().GetField("img")!.GetValue(a.Target);
            Mexer(new Point(20, 20), new Point(60, 60));
            var primeira = Foto(desfazer[0]);
            for (int i = 0; i < 60; i++) Mexer(new Point(20 + i, 20), new Point(80 + i, 60));
            // Reading Width on a disposed Bitmap throws ArgumentException, so this shows the first
            // stroke's snapshot was released after 60 more strokes were added.
            Assert.Throws<ArgumentException>(() => primeira.Width);
            var ultima = Foto(desfazer[desfazer.Count - 1]);
            v.Dispose();
            // The last snapshot is still live until the window itself is disposed, which must
            // release it too.
            Assert.Throws<ArgumentException>(() => ultima.Width);
        }

        /// <summary>Where the windows of this size are on the screen (Mono makes one X window per control).</summary>
        private static List<Point> Quadrados(int lado)
        {
            var lista = new List<Point>();
            // Each xwininfo tree line has the form "WxH+x+y  +absX+absY". The regex keeps only the
            // absolute pair, and half the side is added to get the square's centre, for example a
            // 34-pixel square at +0+500 gives the point (17, 517).
            foreach (Match m in Regex.Matches(Ajuda.Comando("xwininfo", "-root -tree"), lado + "x" + lado + @"\+-?\d+\+-?\d+\s+\+(\d+)\+(\d+)"))
                lista.Add(new Point(int.Parse(m.Groups[1].Value) + lado / 2, int.Parse(m.Groups[2].Value) + lado / 2));
            return lista;
        }

        [Fact]
        public void DepoisDaPaletaACapturaSegueEOCancelarNaoMandaAPrint()
        {
            // Runs with no arguments under a new home, so there is no saved session and the
            // welcome dialog opens.
            using var p = Ajuda.Iniciar(Ajuda.NovaCasa(), "");
            try
            {
                var tela = Screen.PrimaryScreen.Bounds;
                bool Aberta() => Ajuda.Janelas("PrintDude").Any(j => j.Size == tela.Size);
                // Without a session the welcome dialog is open; a print sent without one opens a second.
                int BoasVindas() => Ajuda.Janelas("PrintDude").Count(j => j.Width > 450 && j.Width < tela.Width);
                Assert.True(Ajuda.Esperar(() => BoasVindas() == 1), "as boas-vindas não apareceram");
                Ajuda.Comando("xdotool", "key ctrl+shift+x");
                Assert.True(Ajuda.Esperar(Aberta), "o atalho não abriu a captura");
                void Clicar(Point c) { Ajuda.Comando("xdotool", "mousemove " + c.X + " " + c.Y + " click 1"); Thread.Sleep(700); }
                // Drags out an area from (20, 100) to (400, 400) with the button held through an
                // intermediate point, as a user would.
                Ajuda.Comando("xdotool", "mousemove 20 100 mousedown 1 mousemove 200 300 mousemove 400 400 mouseup 1");
                Thread.Sleep(700);
                // The area ends at x 400, so the bar sits at the screen's left edge under it: Cor is
                // its 12th button, Fechar its last.
                var botoes = Quadrados(34).Distinct().OrderBy(c => c.X).ToList();
                Clicar(botoes[11]);
                Clicar(Quadrados(26).First());   // the palette's first colour
                // The click lands inside the selected area and is expected to leave the capture
                // open.
                Clicar(new Point(200, 250));
                Assert.True(Aberta(), "depois de escolher a cor na paleta, um clique fechou a captura");
                Clicar(botoes.Last());
                Assert.True(Ajuda.Esperar(() => !Aberta(), 10), "o Fechar não fechou a captura");
                // Esperar returns false when its condition never holds within the 3 seconds, and
                // false is the expected result here.
                Assert.False(Ajuda.Esperar(() => BoasVindas() > 1, 3), "cancelar a captura foi mandar a print");
            }
            finally { if (!p.HasExited) { p.Kill(); p.WaitForExit(); } }
        }

        /// <summary>
        /// Builds a crop state from its centre, size and angle, with the angle in radians.
        /// </summary>
        private static RecorteGeo.Estado Pedaco(double cx, double cy, int w, int h, double ang = 0) =>
            new RecorteGeo.Estado { Cx = cx, Cy = cy, W = w, H = h, Ang = ang };

        [Fact]
        public void EsticarPeloCantoPeloLadoESemProporcao()
        {
            // The sides are at x 520 and 690 and at y 405 and 475.
            var a = Pedaco(605, 440, 170, 70);
            // Corner: the larger factor wins and the opposite corner (520, 405) stays.
            var canto = RecorteGeo.Esticado(a, 1, 1, new Point(775, 495), false, 8);
            // Dragging to (775, 495) makes the width factor 255/170 = 1.5 and the height factor
            // 90/70 ≈ 1.29. So 1.5 applies to both sides, giving 255×105, and the centre moves to
            // 520 + 127.5 and 405 + 52.5.
            Assert.Equal((255, 105, 647.5, 457.5), (canto.W, canto.H, canto.Cx, canto.Cy));
            // Shift: each side follows the pointer.
            var livre = RecorteGeo.Esticado(a, 1, 1, new Point(775, 495), true, 8);
            Assert.Equal((255, 90), (livre.W, livre.H));
            // Left side: only the width, the right side stays at 690.
            var lado = RecorteGeo.Esticado(a, -1, 0, new Point(500, 300), false, 8);
            // The width is 690 − 500 = 190 and the centre is 690 − 95 = 595. The y of the pointer
            // is ignored for a side handle.
            Assert.Equal((190, 70, 595.0, 440.0), (lado.W, lado.H, lado.Cx, lado.Cy));
            // Past the opposite corner it stops at the minimum.
            var minimo = RecorteGeo.Esticado(a, 1, 1, new Point(400, 300), true, 8);
            Assert.Equal((8, 8), (minimo.W, minimo.H));
            // Turned a quarter, the right handle points down: the top side (at y 355) stays.
            var girado = RecorteGeo.Esticado(Pedaco(600, 440, 170, 70, Math.PI / 2), 1, 0, new Point(600, 555), false, 8);
            Assert.Equal(200, girado.W);
            Assert.Equal(455, girado.Cy, 6);
            Assert.Equal(600, girado.Cx, 6);
        }

        [Fact]
        public void GirarPelaBolinhaEComPassos()
        {
            var a = Pedaco(100, 100, 50, 50);
            // Angles are measured clockwise from straight up around the centre (100, 100): above
            // gives 0, right gives π/2, up-left gives −π/4.
            Assert.Equal(0, RecorteGeo.Girado(a, new Point(100, 20), false), 6);
            Assert.Equal(Math.PI / 2, RecorteGeo.Girado(a, new Point(180, 100), false), 6);
            Assert.Equal(-Math.PI / 4, RecorteGeo.Girado(a, new Point(20, 20), false), 6);
            // With Shift, 20° becomes 15°.
            var p = new Point(100 + (int)Math.Round(80 * Math.Sin(20 * Math.PI / 180)), 100 - (int)Math.Round(80 * Math.Cos(20 * Math.PI / 180)));
            Assert.Equal(Math.PI / 12, RecorteGeo.Girado(a, p, true), 6);
        }

        [Fact]
        public void RolagemEscalaArredondandoDentroDosLimites()
        {
            var a = RecorteGeo.Escalado(RecorteGeo.Escalado(Pedaco(0, 0, 60, 40), 2, 8, 3000), 1, 8, 3000);
            Assert.Equal((71, 48), (a.W, a.H));
            // Shrinking stops when the smaller side reaches the minimum of 8. The 2:1 ratio is
            // kept, giving 16×8.
            var menor = RecorteGeo.Escalado(Pedaco(0, 0, 20, 10), -30, 8, 3000);
            Assert.Equal((16, 8), (menor.W, menor.H));
            // Growing stops when the larger side reaches the maximum of 1200, giving 1200×600 at
            // the same ratio.
            var maior = RecorteGeo.Escalado(Pedaco(0, 0, 1000, 500), 30, 8, 1200);
            Assert.Equal((1200, 600), (maior.W, maior.H));
        }

        [Fact]
        public void PedacoGiradoSoContemOQueEstaDentroDele()
        {
            // A 100×20 piece turned 45° about its centre (50, 10).
            var r = new RecorteGeo(new Rectangle(0, 0, 100, 20), 26) { Ang = Math.PI / 4 };
            Assert.True(r.Contem(new Point(50, 10)));
            // (75, 35) lies about 35 pixels from the centre along the turned long axis, within its
            // half-length of 50, so it is inside.
            Assert.True(r.Contem(new Point(75, 35)));
            // The corner of the unturned rectangle is outside the turned one.
            Assert.False(r.Contem(new Point(95, 2)));
            // Limits hold the corners and the rotate knob.
            var giro = r.PontoGiro;
            Assert.True(r.Limites(0).Contains(Point.Round(giro)));
        }

        [Fact]
        public void AjustesVoltamComoForamSalvos()
        {
            // Read before anything is saved, these are the default values.
            var padrao = Ajustes.Ler();
            Assert.Equal((Keys.Snapshot, true, EstiloBorrar.Blocos, 18), (padrao.Atalho1, padrao.Avisos, padrao.Borrar, padrao.Espessuras[Ferramenta.MarcaTexto]));
            var a = new Ajustes
            {
                Atalho1 = Keys.P | Keys.Control | Keys.Alt, Atalho2 = Keys.None, Avisos = false, AbrirLink = true,
                SalvarCopia = false, Atualizar = false, Legenda = true, TamFonte = 40, Cor = Color.Teal.ToArgb(),
                FundoTexto = Color.White.ToArgb(), Borrar = EstiloBorrar.Runas, Pasta = "/tmp/prints aqui",
            };
            a.Espessuras[Ferramenta.Caneta] = 10;
            a.Salvar();
            var b = Ajustes.Ler();
            Assert.Equal((a.Atalho1, a.Atalho2, a.Avisos, a.AbrirLink, a.SalvarCopia, a.Atualizar, a.Legenda),
                (b.Atalho1, b.Atalho2, b.Avisos, b.AbrirLink, b.SalvarCopia, b.Atualizar, b.Legenda));
            Assert.Equal((a.TamFonte, a.Cor, a.FundoTexto, a.Borrar, a.Pasta, 10), (b.TamFonte, b.Cor, b.FundoTexto, b.Borrar, b.Pasta, b.Espessuras[Ferramenta.Caneta]));
            // Only "1" is true; an empty folder goes back to the default.
            Guarda.Config("avisos", "true");
            Guarda.Config("pasta", " ");
            var c = Ajustes.Ler();
            Assert.False(c.Avisos);
            Assert.Equal(Ajustes.PadraoPasta, c.Pasta);
        }

        [Fact]
        public void NomesDasTeclasESoCombinacoesQueNaoAtrapalhamADigitacao()
        {
            Assert.Equal("Ctrl+Shift+X", Ajustes.Nome(Keys.X | Keys.Shift | Keys.Control));
            Assert.Equal("Print Screen", Ajustes.Nome(Keys.Snapshot));
            Assert.Equal("Alt+5", Ajustes.Nome(Keys.D5 | Keys.Alt));
            Assert.Equal("Num 3", Ajustes.Nome(Keys.NumPad3));
            Assert.Equal("Nenhum", Ajustes.Nome(Keys.None));
            // A plain letter is rejected and a letter with Ctrl is accepted. A function key and
            // Print Screen are accepted alone, while a modifier key with its own flag is rejected.
            Assert.False(Ajustes.Aceitavel(Keys.X));
            Assert.True(Ajustes.Aceitavel(Keys.X | Keys.Control));
            Assert.True(Ajustes.Aceitavel(Keys.F5));
            Assert.True(Ajustes.Aceitavel(Keys.Snapshot));
            Assert.False(Ajustes.Aceitavel(Keys.ShiftKey | Keys.Shift));
        }
    }
}
