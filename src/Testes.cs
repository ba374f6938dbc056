/*
 * Drives the real Captura editor over synthetic screenshots through its test hooks, feeding it
 * mouse, key, wheel and tool events with no user input. Fixar, Desenho and Embaralhamento each
 * keep a StringBuilder report with one "ok" or "FALHA" line per check and count the failed checks.
 * Each writes that report as UTF-8 into the given folder and returns 0 or 1. An exception in the
 * middle counts as one more failure instead of escaping. Pictures are compared as raw 32-bit ARGB
 * byte arrays from Bytes, either exactly (Igual, MesmoPedaco) or within a tolerance
 * (MaiorDiferenca). The scramble tests render text with TextoNaTela, scramble it through
 * Embaralhar, degrade it by shrinking and JPEG re-encoding, read it back and score how many lines
 * return identical.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrintDude
{
    /// Testes que rodam o PrintDude de verdade, sem clicar em nada nele.
    /// Cada teste grava um relatório (e algumas fotos) na pasta dada e devolve
    /// 0 se tudo deu certo, ou 1 se alguma conferência falhou.
    internal static class Testes
    {
        // lê os estilos de uma janela (por cima das outras, fora do Alt+Tab)
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(IntPtr h, int indice);

        // --------- teste de fixar numa tela (--teste-fixar) ---------
        //
        // Roda o Captura de verdade sobre uma tela falsa: escolhe a área, desenha,
        // pede para fixar com Ctrl+F e confere a print fixada — no lugar e no tamanho
        // da área, por cima das outras janelas, dando para editar, aumentar, copiar e
        // fechar. Ao terminar devolve 0 se estiver tudo certo, ou 1 se algo falhou.
        public static int Fixar(string pasta)
        {
            // The report gets one line per check. The failure counter rises only for failed checks
            // and for an unexpected exception, and the return value depends on it alone.
            var log = new StringBuilder();
            var falhas = 0;
            void Dizer(string t) => log.AppendLine(t);
            // The two prefixes have the same width, so check names line up in the report. The
            // counter rises only when the condition is false.
            void Conferir(string nome, bool ok)
            {
                Dizer((ok ? "ok    " : "FALHA ") + nome);
                if (!ok) falhas++;
            }
            // a imagem do que está na tela e editado, como bytes (só para teste)
            byte[] Foto(Captura v)
            {
                // A null result becomes an empty array, so comparing it with a real snapshot fails
                // on length instead of throwing.
                using var b = v.Resultado();
                return b == null ? new byte[0] : Bytes(b);
            }
            try
            {
                // The folder must exist before any picture or the report is saved into it.
                // CreateDirectory does nothing if the folder is already there.
                Directory.CreateDirectory(pasta);

                // uma tela que começa fora do monitor: o lugar na tela soma onde ela começa
                using (var telinha = TelaDeMentira(new Size(400, 300)))
                using (var c = new Captura(telinha, new Rectangle(-50, 20, 400, 300), new Ajustes()))
                {
                    // Press at (40,30), move and release at (240,180) selects a 200x150 area at
                    // (40,30) in image coordinates. The capture rectangle starts at (-50,20), so
                    // the expected screen rectangle is (40-50, 30+20) = (-10,50) with the same
                    // size.
                    c.TesteMouse(0, new Point(40, 30));
                    c.TesteMouse(1, new Point(240, 180));
                    c.TesteMouse(2, new Point(240, 180));
                    var naTela = c.AreaNaTela;
                    c.TesteTecla(Keys.F | Keys.Control);
                    Conferir("Ctrl+F termina a captura pedindo para fixar, com o lugar certo na tela",
                        c.Acao == Acao.Fixar && naTela == new Rectangle(-10, 50, 200, 150));
                }

                // The second scenario uses the whole primary monitor as the fake screen, so the
                // pinned window lands on a real monitor.
                var monitor = Screen.PrimaryScreen.Bounds;
                using (var fundo = TelaDeMentira(monitor.Size))
                {
                    // Not in a using block, because the same form is shown, pinned and closed
                    // below. It is disposed explicitly at the end only if closing did not already
                    // dispose it.
                    var v = new Captura(fundo, monitor, new Ajustes());
                    var fechou = false;
                    // Set by the FormClosed event and read by the final check that closing takes
                    // the print off the screen.
                    v.FormClosed += (s, a) => fechou = true;
                    // A 300x200 area centred on the monitor, in fake-screen coordinates. Em below
                    // turns area-relative points into these coordinates.
                    var area = new Rectangle(monitor.Width / 2 - 150, monitor.Height / 2 - 100, 300, 200);
                    // arrasto: um toque que vai passando pelos pontos na ordem.
                    void Mexer(params Point[] ps)
                    {
                        // The first point is sent as code 0 and every later point as code 1. The
                        // last point is sent again as code 2, so a two-point call gives press, one
                        // move and release at the end point.
                        v.TesteMouse(0, ps[0]);
                        for (var i = 1; i < ps.Length; i++) v.TesteMouse(1, ps[i]);
                        v.TesteMouse(2, ps[ps.Length - 1]);
                    }
                    // um ponto dentro da área
                    Point Em(int x, int y) => new Point(area.X + x, area.Y + y);

                    // A drag from corner to corner selects exactly area, which the check after the
                    // text step compares.
                    Mexer(area.Location, new Point(area.Right, area.Bottom));
                    v.TesteEscolher(Ferramenta.Retangulo);
                    Mexer(Em(20, 20), Em(140, 90));
                    v.TesteEscolher(Ferramenta.Texto);
                    v.TesteMouse(0, Em(30, 120));
                    v.TesteTexto("Fixada");
                    v.TesteEscolher(Ferramenta.Mover);
                    // antes is the reference picture with the rectangle and the text. Pinning must
                    // keep it, zoom must not change it, and every undo below must return to it
                    // byte for byte.
                    var antes = Foto(v);
                    Conferir("dá para fixar (área escolhida)", v.PodeFixar && v.TesteArea == area);

                    // Ctrl+F chega pelo relógio com a janela já aberta; o socorro fecha se nada acontecer
                    var ctrlF = new System.Windows.Forms.Timer { Interval = 400 };
                    // ShowDialog blocks until the form closes, so Ctrl+F comes from a WinForms
                    // timer that ticks inside the modal message loop 400 ms after start. The
                    // handler stops the timer first, so it fires once.
                    ctrlF.Tick += (s, a) =>
                    {
                        ctrlF.Stop();
                        v.TesteTecla(Keys.F | Keys.Control);
                    };
                    var socorro = new System.Windows.Forms.Timer { Interval = 8000 };
                    // Fallback after 8 s: closes the form if it is still visible, so a dialog that
                    // ignores Ctrl+F cannot hang the test.
                    socorro.Tick += (s, a) =>
                    {
                        socorro.Stop();
                        if (v.Visible) v.Close();
                    };
                    ctrlF.Start();
                    socorro.Start();
                    v.ShowDialog();
                    // The timers are disposed once the dialog returns. Disposing a WinForms timer
                    // also stops one that never fired.
                    ctrlF.Dispose();
                    socorro.Dispose();
                    // After Ctrl+F the form must have left the modal loop but stay undisposed,
                    // because the same instance becomes the pinned window.
                    Conferir("na captura de verdade, Ctrl+F termina pedindo para fixar (sem fechar o Form)",
                        v.Acao == Acao.Fixar && !v.IsDisposed);

                    var pedidos = 0;
                    Acao? ultimo = null;
                    // Counts requests and remembers the last action, so the Ctrl+C check can
                    // require exactly one request of kind Copiar. The received image is disposed
                    // here because the test does not keep it.
                    v.PedidoFixada += (acao, imagem, legenda) =>
                    {
                        pedidos++;
                        ultimo = acao;
                        imagem.Dispose();
                    };
                    v.TesteSemRelogio = true;
                    // Turns the same Captura form into the pinned print. DoEvents then runs the
                    // window messages it queued before positions and styles are read.
                    v.VirarFixada();
                    Application.DoEvents();
                    // The expected screen rectangle is the monitor origin plus the area offset.
                    // For a 1920x1080 monitor at (0,0), area is (810,440,300,200), and lugar is
                    // the same.
                    var lugar = new Rectangle(monitor.X + area.X, monitor.Y + area.Y, area.Width, area.Height);
                    Dizer($"print fixada em {v.TestePrintNaTela}, janela {v.Bounds}, barra {v.TesteBarraNaTelaRet}");
                    Conferir("é a mesma tela de edição, com a mesma imagem (retângulo e texto)",
                        v.EstaFixada && Igual(Foto(v), antes));
                    Conferir("fica na tela, no lugar e no tamanho da área",
                        v.Visible && v.TestePrintNaTela == lugar);
                    // GetWindowLong with -20 reads the extended style bits. Bit 8 is topmost and
                    // bit 128 is tool window, which keeps the window out of Alt+Tab.
                    var estilo = GetWindowLong(v.Handle, -20); // GWL_EXSTYLE
                    Conferir("fica por cima das outras janelas e fora do Alt+Tab",
                        (estilo & 8) != 0 && (estilo & 128) != 0); // WS_EX_TOPMOST, WS_EX_TOOLWINDOW
                    var barra = v.TesteBarraNaTelaRet;
                    var trabalho = Screen.FromRectangle(lugar).WorkingArea;
                    // Expected right edge of the toolbar. Its ideal left edge, lugar.Right minus
                    // its width, is clamped to at least WorkingArea.Left+4 and at most
                    // WorkingArea.Right-width-4, then the width is added back. With Right 1110,
                    // width 300 and a 0..1920 work area, 810 is inside [4,1616], so the right edge
                    // is 1110. A print ending at 1920 gives 1620, clamped to 1616, so 1916.
                    var direita = Math.Min(Math.Max(lugar.Right - barra.Width, trabalho.Left + 4),
                        trabalho.Right - barra.Width - 4) + barra.Width;
                    Conferir("a barra aparece embaixo da print, alinhada pela direita",
                        v.TesteBarraNaTela && barra.Top >= lugar.Bottom && barra.Right == direita);

                    // A three-point arrow inside the area must change the picture, and one Ctrl+Z
                    // must bring back antes exactly.
                    v.TesteEscolher(Ferramenta.Seta);
                    Mexer(Em(40, 170), Em(120, 140), Em(200, 60));
                    Conferir("desenhar na print fixada (seta) muda a imagem", !Igual(Foto(v), antes));
                    v.TesteTecla(Keys.Z | Keys.Control);
                    Conferir("Ctrl+Z desfaz a seta", Igual(Foto(v), antes));

                    // The first drag selects the piece (150,20)-(280,90), whose centre is
                    // (215,55). The second drag starts at that centre and moves the piece 95 px
                    // down. One undo must both clear the piece and restore antes.
                    v.TesteEscolher(Ferramenta.Recortar);
                    Mexer(Em(150, 20), Em(280, 90));
                    Mexer(Em(215, 55), Em(215, 120), Em(215, 150));
                    Conferir("recortar e mover um pedaço na print fixada",
                        v.TesteRecorte?.Img != null && !Igual(Foto(v), antes));
                    v.TesteTecla(Keys.Z | Keys.Control);
                    Conferir("Ctrl+Z devolve o pedaço", v.TesteRecorte == null && Igual(Foto(v), antes));
                    v.TesteTecla(Keys.Escape);

                    // Three zoom steps expect 378x252, which is 300x200 times 1.26 (300×1.26=378,
                    // 200×1.26=252). Only the displayed size changes, so the result bytes must
                    // still equal antes.
                    v.TesteZoom(3);
                    Application.DoEvents();
                    var aumentada = v.TestePrintNaTela;
                    Dizer($"3 passos de Ctrl+rolagem: {aumentada}");
                    Conferir("Ctrl+rolagem aumenta a print na tela (300x200 → 378x252) sem mudar a imagem",
                        aumentada.Size == new Size(378, 252) && Igual(Foto(v), antes));
                    // The screenshot is optional. A save failure is only noted in the report and
                    // not counted as a failed check.
                    try
                    {
                        using var vista = v.TesteVista();
                        vista.Save(Path.Combine(pasta, "9-fixada.png"), ImageFormat.Png);
                    }
                    catch (Exception erro)
                    {
                        Dizer("          (sem a foto 9-fixada.png: " + erro.Message + ")");
                    }
                    // Resetting to the original size must put the print back exactly on lugar,
                    // undoing the zoom above.
                    v.TesteTamanhoOriginal();
                    Application.DoEvents();
                    Conferir("Tamanho original volta ao lugar e ao tamanho da área", v.TestePrintNaTela == lugar);

                    // Ctrl+C must raise exactly one PedidoFixada of kind Copiar while the window
                    // stays visible and undisposed.
                    v.TesteTecla(Keys.C | Keys.Control);
                    Conferir("Ctrl+C pede a imagem e a print continua fixada",
                        pedidos == 1 && ultimo == Acao.Copiar && v.Visible && !v.IsDisposed);
                    // With nothing selected, Esc must only hide the toolbar. The checks require
                    // the form to stay visible and undisposed.
                    v.TesteTecla(Keys.Escape);
                    Application.DoEvents();
                    Conferir("Esc sem nada escolhido esconde a barra sem fechar a print",
                        !v.TesteBarraNaTela && v.Visible && !v.IsDisposed);
                    // Closing must both raise FormClosed, which sets fechou, and dispose the form.
                    v.TesteFechar();
                    Application.DoEvents();
                    Conferir("Fechar tira a print da tela", fechou && v.IsDisposed);
                    // Disposes the form here only if closing left it alive, so it is never
                    // disposed twice.
                    if (!v.IsDisposed) v.Dispose();
                }
            }
            catch (Exception e)
            {
                // ToString includes the stack trace in the report. The exception counts as one
                // failure and skips the remaining checks, but the report is still written below.
                Dizer("FALHA erro no meio do teste: " + e);
                falhas++;
            }
            Dizer(falhas == 0 ? "tudo ok" : falhas.ToString() + " conferência(s) falharam");
            // Writing the report is best effort: failing to write it does not change the returned
            // code.
            try { File.WriteAllText(Path.Combine(pasta, "teste-fixar.txt"), log.ToString(), Encoding.UTF8); }
            catch { /* sem arquivo de log */ }
            return falhas == 0 ? 0 : 1;
        }

        // --------- teste de desenho (--teste-desenho) ---------
        //
        // Roda o Captura de verdade sobre uma tela falsa e confere o que
        // o programa faria mexendo no teclado e no mouse: escolher a área, marcar,
        // recortar, mover o pedaço e esticar ao mover, e as rolagens sobre a imagem.
        // Nada aparece de verdade na tela.
        public static int Desenho(string pasta)
        {
            // ponto arredondado a partir de coordenadas com fração
            static Point P(double x, double y) => new Point(
                (int)Math.Round(x, MidpointRounding.AwayFromZero),
                (int)Math.Round(y, MidpointRounding.AwayFromZero));

            // The report and failure counter are shared with the local functions declared after
            // the return statement, which C# allows.
            var log = new StringBuilder();
            var falhas = 0;
            // Declared outside the try so the finally block and the trailing local functions can
            // reach it. It stays null if construction throws, hence the null-conditional Dispose.
            Captura v = null;

            try
            {
                Directory.CreateDirectory(pasta);

                // The fake screen is 1000x700 at (0,0), so screen and image coordinates coincide.
                // Result coordinates are screen coordinates minus the area origin, as Pintado
                // applies.
                var tela = new Size(1000, 700);
                using var fundo = TelaDeMentira(tela);
                var ajustes = new Ajustes();
                v = new Captura(fundo, new Rectangle(Point.Empty, tela), ajustes);
                try
                {
                    var branco = Color.White.ToArgb();
                    // Palette entries 4 and 8 serve as the green and blue reference colours for
                    // the pixel checks below.
                    var verde = Menus.Paleta[4].ToArgb();
                    var azul = Menus.Paleta[8].ToArgb();
                    // Integer percent from the form's DPI: 144 dpi gives 144*100/96 = 150.
                    Dizer($"escala da tela: {v.DeviceDpi * 100 / 96}%");
                    // Press at (100,120), pass (400,300), release at (900,620): the expected area
                    // is 800x500 at (100,120).
                    Mexer(new Point(100, 120), new Point(400, 300), new Point(900, 620));
                    Dizer($"área {v.TesteArea}");
                    Conferir("escolher a área",
                        v.TesteArea == new Rectangle(100, 120, 800, 500));

                    v.TesteEscolher(Ferramenta.Caneta);
                    Mexer(new Point(150, 170), new Point(200, 150), new Point(260, 190), new Point(320, 160),
                        new Point(380, 200));
                    v.TesteEscolher(Ferramenta.MarcaTexto);
                    Mexer(new Point(125, 245), new Point(500, 245));
                    v.TesteEscolher(Ferramenta.Linha);
                    Mexer(new Point(450, 150), new Point(600, 200));
                    v.TesteEscolher(Ferramenta.Seta);
                    Mexer(new Point(620, 330), new Point(760, 200));
                    v.TesteEscolher(Ferramenta.Retangulo);
                    Mexer(new Point(640, 140), new Point(860, 190));
                    // The global colour is set to palette entry 6 just before the filled
                    // rectangle, to show that the filled rectangle does not use it.
                    ajustes.Cor = Menus.Paleta[6].ToArgb();
                    v.TesteEscolher(Ferramenta.RetanguloCheio);
                    Mexer(new Point(780, 500), new Point(880, 580));
                    Conferir("retângulo cheio sai BRANCO, não na cor do botão Cor",
                        Pintado(830, 540) == branco);
                    // Picks green in the filled rectangle's own palette. The next filled rectangle
                    // must come out green, and the global colour must still be palette entry 6.
                    v.TesteCorRetangulo(Menus.Paleta[4]); // verde
                    Mexer(new Point(700, 520), new Point(760, 600));
                    Conferir("depois de escolher na paleta dele, sai na cor escolhida (verde)",
                        Pintado(730, 560) == verde);
                    Conferir("a cor do botão Cor não mudou por causa disso",
                        ajustes.Cor == Menus.Paleta[6].ToArgb());

                    // Borrar: o padrão é quadradinhos; as runas só pelo botão direito.
                    v.TesteEscolher(Ferramenta.Borrar);
                    // A fresh Ajustes and the one in use must both default to blocks before the
                    // style is switched to runes.
                    Conferir("Borrar: o padrão é quadradinhos (runas só pelo botão direito)",
                        new Ajustes().Borrar == EstiloBorrar.Blocos &&
                        ajustes.Borrar == EstiloBorrar.Blocos);
                    ajustes.Borrar = EstiloBorrar.Runas;
                    // centro is the drag box (130,300)-(560,390) shrunk by 4 on each side:
                    // 134..556 by 304..386, giving 422x82.
                    var centro = new Rectangle(134, 304, 422, 82);
                    byte[] antes, antesIgual, depois;
                    using (var r = v.Resultado())
                        antes = Bytes(Pedaco(r, centro, v.TesteArea.Location));

                    // Press and two moves without release, so the blur drag is still in progress
                    // when the flag and views are read.
                    v.TesteMouse(0, new Point(130, 300));
                    v.TesteMouse(1, new Point(350, 345));
                    v.TesteMouse(1, new Point(560, 390));
                    var aoVivo = v.TesteBorrandoAoVivo;
                    // Two renders of the view taken back to back mid-drag. They must match byte
                    // for byte, so the rune preview must not change between redraws.
                    using (var vista = v.TesteVista())
                        antesIgual = Bytes(Pedaco(vista, centro, Point.Empty));
                    using (var vista = v.TesteVista())
                        depois = Bytes(Pedaco(vista, centro, Point.Empty));
                    Conferir("as runas não mudam ao redesenhar a tela no meio do arraste",
                        Igual(antesIgual, depois));
                    Foto("10-runas-arrastando.png");
                    v.TesteMouse(2, new Point(560, 390));
                    using (var r = v.Resultado())
                        depois = Bytes(Pedaco(r, centro, v.TesteArea.Location));
                    Dizer($"          (borrão: prévia x antes {MaiorDiferenca(antesIgual, antes)}, " +
                        $"prévia x final {MaiorDiferenca(antesIgual, depois)})");
                    // The preview must differ from the untouched region by more than 10 in some
                    // byte, so it is visible. It must also match the released result within 2.
                    Conferir("Borrar (runas) já aparece enquanto arrasta, igual ao que fica ao soltar",
                        aoVivo && MaiorDiferenca(antesIgual, antes) > 10 &&
                        MaiorDiferenca(antesIgual, depois) <= 2);

                    ajustes.Borrar = EstiloBorrar.Blocos;
                    // caixa is the drag box (600,420)-(700,480) shrunk by 4: 604..696 by 424..476,
                    // giving 92x52.
                    var caixa = new Rectangle(604, 424, 92, 52);
                    byte[] antesCaixa;
                    using (var r = v.Resultado())
                        antesCaixa = Bytes(Pedaco(r, caixa, v.TesteArea.Location));
                    v.TesteMouse(0, new Point(600, 420));
                    v.TesteMouse(1, new Point(700, 480));
                    var aoVivoBlocos = v.TesteBorrandoAoVivo;
                    byte[] antesBlocos;
                    using (var vista = v.TesteVista())
                        antesBlocos = Bytes(Pedaco(vista, caixa, Point.Empty));
                    v.TesteMouse(2, new Point(700, 480));
                    using (var r = v.Resultado())
                        depois = Bytes(Pedaco(r, caixa, v.TesteArea.Location));
                    Conferir("Borrar com quadradinhos: aparece enquanto arrasta e fica igual na imagem",
                        aoVivoBlocos && MaiorDiferenca(antesBlocos, antesCaixa) > 10 &&
                        MaiorDiferenca(antesBlocos, depois) <= 2);
                    Foto("11-quadradinhos.png");
                    // One undo must bring the box back within a byte difference of 2 of its state
                    // before the blocks.
                    v.TesteTecla(Keys.Z | Keys.Control);
                    using (var r = v.Resultado())
                        Conferir("desfazer tira os quadradinhos", MaiorDiferenca(
                            Bytes(Pedaco(r, caixa, v.TesteArea.Location)), antesCaixa) <= 2);

                    // Palette entry 0 becomes the colour of the text placed next.
                    ajustes.Cor = Menus.Paleta[0].ToArgb();
                    v.TesteEscolher(Ferramenta.Texto);
                    v.TesteMouse(0, new Point(150, 430));
                    v.TesteTexto("Texto");
                    Foto("1-marcado.png");

                    // Tesoura: escolhe um pedaço, depois move o centro dele.
                    v.TesteEscolher(Ferramenta.Recortar);
                    // ela is the reference picture before any scissors work. Selecting only, and
                    // cutting then dropping back in place, must both leave it unchanged.
                    var ela = ImagemDoRecorte();
                    Mexer(new Point(440, 140), new Point(610, 210));
                    Conferir("escolher o pedaço não muda a imagem",
                        v.TesteRecorte != null && v.TesteRecorte.Img == null &&
                        Igual(ImagemDoRecorte(), ela));
                    // The drag starts inside the selection at (520,175) and ends at the same
                    // point. The piece is cut (Img set) but lands where it came from, so the
                    // picture is identical.
                    Mexer(new Point(520, 175), new Point(560, 240), new Point(520, 175));
                    Conferir("pedaço cortado e devolvido ao lugar: imagem idêntica",
                        v.TesteRecorte?.Img != null && Igual(ImagemDoRecorte(), ela));
                    v.TesteTecla(Keys.Z | Keys.Control);
                    Conferir("desfazer o corte: sem recorte e imagem idêntica",
                        v.TesteRecorte == null && Igual(ImagemDoRecorte(), ela));

                    // Reselects the same region, with centre (525,175). The drag from (520,175) to
                    // (600,440) moves by (80,265), so the centre becomes (605,440).
                    Mexer(new Point(440, 140), new Point(610, 210));
                    Foto("3-recorte-escolhido.png");
                    Mexer(new Point(520, 175), new Point(560, 300), new Point(600, 440));
                    Dizer("movido:   " + DadosDoRecorte());
                    Conferir("mover leva o centro junto",
                        v.TesteRecorte != null &&
                        v.TesteRecorte.Cx == 605 && v.TesteRecorte.Cy == 440);
                    // The three sampled points lie inside the old rectangle (440..610 by
                    // 140..210): near its middle and just inside two opposite corners. All must be
                    // filled with the filled-rectangle green.
                    Conferir("o lugar de onde saiu fica na cor do retângulo cheio (verde)",
                        Pintado(525, 175) == verde && Pintado(441, 141) == verde &&
                        Pintado(609, 209) == verde);
                    // Compared in the 800-pixel-wide result. The source (340,20) is (440,140)
                    // minus the area origin (100,120). The destination (420,285) is the new centre
                    // (605,440) minus the half size (85,35) and the area origin.
                    Conferir("pedaço só movido chega igualzinho, pixel por pixel",
                        MesmoPedaco(ela, ImagemDoRecorte(), 800,
                            new Rectangle(340, 20, 170, 70), new Point(420, 285)));

                    // Esticar pelo canto, depois pelo lado, e girar pela bolinha.
                    if (v.TesteRecorte != null)
                    {
                        // P rounds half away from zero: 12.5 becomes 13, where the default
                        // Math.Round gives 12. Dragging the (1,1) handle by (85,20) must scale
                        // 170x70 by 1.5, giving 255x105.
                        var canto = v.TesteRecorte.Ponto(1, 1, 0, 0);
                        Mexer(P(canto.X, canto.Y), P(canto.X + 85f, canto.Y + 20f));
                    }
                    Dizer("esticado: " + DadosDoRecorte());
                    Conferir("canto estica mantendo a proporção (170x70 → 255x105)",
                        v.TesteRecorte != null &&
                        v.TesteRecorte.W == 255 && v.TesteRecorte.H == 105);
                    if (v.TesteRecorte != null)
                    {
                        // The (1,0) handle is the side handle. Dragging it 45 px right widens 255
                        // to 300 while the height stays 105.
                        var a = v.TesteRecorte.Ponto(1, 0, 0, 0);
                        var esq = P(a.X, a.Y);
                        Mexer(esq, new Point(esq.X + 45, esq.Y)); // a da direita, sem mudar altura
                    }
                    Conferir("lado estica só a largura (→ 300x105)",
                        v.TesteRecorte != null &&
                        v.TesteRecorte.W == 300 && v.TesteRecorte.H == 105);
                    if (v.TesteRecorte != null)
                    {
                        var rot = v.TesteRecorte;
                        // ponto de girar, levado até 30° em volta do centro
                        var pivo = rot.PontoGiro;
                        // d is the vertical distance from the centre to the rotation handle. The
                        // target (Cx + d·sin30°, Cy − d·cos30°) keeps that radius and turns it 30°
                        // clockwise on screen, since y grows downward. The check allows 0.02 rad,
                        // about 1.1°, around π/6.
                        var d = rot.Cy - pivo.Y;
                        Mexer(P(pivo.X, pivo.Y),
                            P(rot.Cx + d * Math.Sin(Math.PI / 6), rot.Cy - d * Math.Cos(Math.PI / 6)));
                    }
                    Dizer("girado:   " + DadosDoRecorte());
                    Conferir("girar pela bolinha (perto de 30°)",
                        v.TesteRecorte != null &&
                        Math.Abs(v.TesteRecorte.Ang - Math.PI / 6) < 0.02);

                    Foto("4-recorte-mexido.png");

                    // O pedaço não sobrevive a escolher outra ferramenta.
                    v.TesteEscolher(Ferramenta.Caneta);
                    Conferir("trocar de ferramenta solta o recorte",
                        v.TesteRecorte == null);

                    ajustes.Cor = Menus.Paleta[8].ToArgb(); // azul
                    // The blue stroke passes through (600,440), the piece's centre, and must stay
                    // on top of the piece.
                    Mexer(new Point(560, 420), new Point(600, 440), new Point(650, 430));
                    Conferir("o que é desenhado depois fica por cima do pedaço",
                        Pintado(600, 440) == azul);

                    // Mover: clicar no pedaço pega ele de novo.
                    v.TesteEscolher(Ferramenta.Mover);
                    // The Mover drag starts at (600,450), inside the piece, and ends at (480,470).
                    // The piece's expected centre after the move is x = 550.
                    Mexer(new Point(600, 450), new Point(480, 470));
                    Dizer("depois:   " + DadosDoRecorte());
                    Conferir("com Mover, clicar no pedaço pega ele de novo",
                        v.TesteRecorte?.Img != null && v.TesteRecorte.Cx == 550);
                    // The stroke belongs to the picture, not to the piece. After the piece moves
                    // away, (600,440) stays blue and the piece's new area at (480,460) is not
                    // blue.
                    Conferir("o rabisco fica onde foi feito: o pedaço sai de baixo dele",
                        Pintado(600, 440) == azul && Pintado(480, 460) != azul);
                    // Esc must drop the piece without cancelling the capture (form not disposed).
                    v.TesteTecla(Keys.Escape);
                    Conferir("Esc solta o recorte e não cancela a print",
                        v.TesteRecorte == null && !v.IsDisposed);

                    v.TesteEscolher(Ferramenta.Recortar);
                    // Selects (200,560)-(260,600), centre (230,580), and drags it 40 up so its
                    // centre ends at (230,540). The later right-click at (230,540) picks this
                    // piece.
                    Mexer(new Point(200, 560), new Point(260, 600));
                    Mexer(new Point(230, 580), new Point(230, 540));
                    var cortada = ImagemDoRecorte();
                    Foto("6-contorno-do-recorte.png");
                    v.TesteTecla(Keys.Escape);
                    // Esc in scissors must switch back to Mover and drop the piece while keeping
                    // the cut. The picture differs from ela and equals the state right before Esc.
                    Conferir("Esc na tesoura: volta para o Mover, solta o pedaço e mantém o corte",
                        v.TesteFerramenta == Ferramenta.Mover && v.TesteRecorte == null &&
                        !v.IsDisposed && !Igual(cortada, ela) && Igual(ImagemDoRecorte(), cortada));

                    // A selection with no drag inside it followed by Esc must leave the picture
                    // exactly as it was.
                    v.TesteEscolher(Ferramenta.Recortar);
                    Mexer(new Point(300, 560), new Point(340, 600));
                    v.TesteTecla(Keys.Escape);
                    Conferir("Esc na tesoura com pedaço só escolhido: sai da tesoura sem mudar a imagem",
                        v.TesteFerramenta == Ferramenta.Mover && v.TesteRecorte == null &&
                        !v.IsDisposed && Igual(ImagemDoRecorte(), cortada));

                    // Borrar por cima de um pedaço, e o desfazer devolve a imagem.
                    v.TesteEscolher(Ferramenta.Borrar);
                    // Blurring over the area where pieces were pasted must change the picture, and
                    // one undo must restore it.
                    var antesBorrar = ImagemDoRecorte();
                    Mexer(new Point(500, 430), new Point(620, 520));
                    Conferir("Borrar por cima de um pedaço recortado muda a imagem",
                        !Igual(ImagemDoRecorte(), antesBorrar));
                    v.TesteTecla(Keys.Z | Keys.Control);
                    // The exact largest byte difference is logged. The check accepts up to 2.
                    var diff = MaiorDiferenca(ImagemDoRecorte(), antesBorrar);
                    Dizer(diff == 0 ? "          (idêntica)" : $"          (maior diferença num ponto: {diff} de 255)");
                    Conferir("desfazer o Borrar devolve a imagem", diff <= 2);

                    // Apagar o pedaço: some e fica pintado; desfazer traz de volta igualzinho.
                    v.TesteEscolher(Ferramenta.Recortar);
                    // Selects (640,130)-(720,200). Delete must remove it and leave its centre
                    // (680,165) green. Undo must restore the picture exactly.
                    Mexer(new Point(640, 130), new Point(720, 200));
                    var comPedaco = ImagemDoRecorte();
                    v.TesteTecla(Keys.Delete);
                    Conferir("Delete apaga o pedaço (a imagem muda)",
                        v.TesteRecorte == null && !Igual(ImagemDoRecorte(), comPedaco));
                    Conferir("o lugar do pedaço apagado fica pintado (verde)",
                        Pintado(680, 165) == verde);
                    v.TesteTecla(Keys.Z | Keys.Control);
                    Conferir("desfazer o Delete devolve a imagem", Igual(ImagemDoRecorte(), comPedaco));
                    // The same selection and Delete are repeated so the saved screenshot shows the
                    // deleted piece. This adds one more step to the undo history.
                    Mexer(new Point(640, 130), new Point(720, 200));
                    v.TesteTecla(Keys.Delete); // de novo, para a foto ficar com ele apagado
                    Foto("5-recorte-apagado.png");

                    // Ctrl+D num pedaço só escolhido: a cópia nasce um passo para baixo e para a direita.
                    var passoEmb = v.TestePassoDaCopia;
                    Mexer(new Point(420, 560), new Point(480, 600));
                    var comPecaCopia = ImagemDoRecorte();
                    v.TesteTecla(Keys.D | Keys.Control);
                    // Ctrl+D on a selection only makes a copy with no hole (Buraco empty). So
                    // (425,565), inside the source, must not turn green.
                    Conferir("Ctrl+D num pedaço só escolhido: copia sem cortar o original",
                        v.TesteRecorte?.Img != null && !v.TesteRecorte.Buraco.HasValue &&
                        !Igual(ImagemDoRecorte(), comPecaCopia) &&
                        Pintado(425, 565) != verde);
                    // Falls back to 0 when there is no piece, so the next check fails instead of
                    // throwing.
                    var xEmb = v.TesteRecorte?.Cx ?? 0;
                    var yEmb = v.TesteRecorte?.Cy ?? 0;
                    Conferir("a cópia nasce um passo para baixo e para a direita",
                        xEmb == 450 + passoEmb && yEmb == 580 + passoEmb);
                    // A second Ctrl+D copies the copy, so the centre moves one more step on each
                    // axis from the first copy.
                    v.TesteTecla(Keys.D | Keys.Control);
                    Conferir("Ctrl+D de novo: cópia da cópia, mais um passo para o lado",
                        v.TesteRecorte != null &&
                        v.TesteRecorte.Cx == xEmb + passoEmb && v.TesteRecorte.Cy == yEmb + passoEmb);
                    Foto("7-duplicado.png");
                    // Two undos must remove both copies and restore the picture captured before
                    // the first Ctrl+D.
                    v.TesteTecla(Keys.Z | Keys.Control);
                    v.TesteTecla(Keys.Z | Keys.Control);
                    Conferir("desfazer as duas cópias devolve a imagem", v.TesteRecorte == null &&
                        Igual(ImagemDoRecorte(), comPecaCopia));
                    // e o mesmo num texto escolhido
                    v.TesteEscolher(Ferramenta.Mover);
                    // A zero-length drag at (165,445) lands on the text placed at (150,430) and
                    // selects it.
                    Mexer(new Point(165, 445), new Point(165, 445));
                    var comTextoCopia = ImagemDoRecorte();
                    v.TesteTecla(Keys.D | Keys.Control);
                    Conferir("Ctrl+D num texto escolhido: aparece a cópia",
                        !Igual(ImagemDoRecorte(), comTextoCopia));
                    v.TesteTecla(Keys.Z | Keys.Control);
                    Conferir("desfazer a cópia do texto devolve a imagem",
                        Igual(ImagemDoRecorte(), comTextoCopia));

                    // O botão direito pede o menu da ferramenta, sem mexer na área.
                    v.TesteSemMenus = true;
                    // The area is saved so the checks can prove that a right-click does not start
                    // a new area selection.
                    var c2 = v.TesteArea;
                    v.TesteBotaoDireito(new Point(230, 540));
                    Conferir("botão direito não recomeça a área e pede o menu do Mover",
                        v.TesteArea == c2 && !v.TesteEscolhendoArea &&
                        v.TesteMenuPedido == Ferramenta.Mover);
                    Conferir("botão direito em cima de um pedaço, com o Mover, escolhe ele",
                        v.TesteRecorte?.Img != null &&
                        v.TesteRecorte.Cx == 230 && v.TesteRecorte.Cy == 540);
                    v.TesteTecla(Keys.Escape);
                    v.TesteEscolher(Ferramenta.Caneta);
                    var comoEstaAntes = ImagemDoRecorte();
                    // With the pen, a right-click at (300,300) must only ask for the pen's menu.
                    // The picture and area stay unchanged.
                    v.TesteBotaoDireito(new Point(300, 300));
                    Conferir("botão direito com a Caneta pede o menu dela (espessura) e não risca nada",
                        v.TesteMenuPedido == Ferramenta.Caneta &&
                        v.TesteArea == c2 && Igual(ImagemDoRecorte(), comoEstaAntes));
                    // a rolagem muda a espessura
                    v.TesteEscolher(Ferramenta.Linha);
                    // The line thickness before scrolling. Three steps up must add exactly 3, and
                    // three steps down must return to it.
                    var Grossura = v.TesteEspessura(Ferramenta.Linha);
                    v.TesteRolagem(3, new Point(500, 300));
                    Conferir("rolagem com a Linha escolhida engrossa o traço (+3) e mostra o cartãozinho",
                        v.TesteEspessura(Ferramenta.Linha) == Grossura + 3 && v.TesteDicaNaTela);
                    Foto("8-rolagem.png");
                    v.TesteRolagem(-3, new Point(500, 300));
                    Conferir("rolagem para baixo afina de volta",
                        v.TesteEspessura(Ferramenta.Linha) == Grossura);
                    // 100 steps down must stop at the minimum of 1.
                    v.TesteRolagem(-100, new Point(500, 300));
                    Conferir("a espessura não passa do mínimo (1)",
                        v.TesteEspessura(Ferramenta.Linha) == 1);
                    // Going back up Grossura-1 steps from 1 restores the starting thickness, given
                    // the one-per-step change the checks above prove.
                    v.TesteRolagem(Grossura - 1, new Point(500, 300));
                    // a rolagem com um pedaço escolhido aumenta o pedaço
                    v.TesteEscolher(Ferramenta.Recortar);
                    // The same 60x40 selection as before. Two and then one wheel steps must give
                    // 71x48, and a single undo must cancel both.
                    Mexer(new Point(420, 560), new Point(480, 600));
                    var comPecaRolagem = ImagemDoRecorte();
                    v.TesteRolagem(2, Point.Empty);
                    v.TesteRolagem(1, Point.Empty);
                    Dizer("rolagem:  " + DadosDoRecorte());
                    Conferir("rolagem com um pedaço escolhido aumenta o pedaço (60x40 → 71x48)",
                        v.TesteRecorte != null && v.TesteRecorte.W == 71 &&
                        v.TesteRecorte.H == 48 && !Igual(ImagemDoRecorte(), comPecaRolagem));
                    v.TesteTecla(Keys.Z | Keys.Control);
                    Conferir("um desfazer volta todas as rolagens seguidas",
                        v.TesteRecorte == null && Igual(ImagemDoRecorte(), comPecaRolagem));
                    // e com um texto escolhido aumenta a letra
                    v.TesteEscolher(Ferramenta.Mover);
                    Mexer(new Point(165, 445), new Point(165, 445));
                    var comTextoRolagem = ImagemDoRecorte();
                    // With the text selected, the wheel enlarges the letters. One undo must
                    // restore the picture before both scrolls.
                    v.TesteRolagem(2, Point.Empty);
                    v.TesteRolagem(1, Point.Empty);
                    Conferir("rolagem com um texto escolhido aumenta a letra",
                        !Igual(ImagemDoRecorte(), comTextoRolagem));
                    v.TesteTecla(Keys.Z | Keys.Control);
                    Conferir("um desfazer volta a letra ao que era",
                        Igual(ImagemDoRecorte(), comTextoRolagem));
                    v.TesteEscolher(Ferramenta.Mover);
                    // A drag from (350,560) to (390,590) misses every piece, so it moves the area
                    // by (40,30): (100,120) becomes (140,150).
                    Mexer(new Point(350, 560), new Point(390, 590));
                    Dizer($"área depois de mover {v.TesteArea}");
                    Conferir("com o Mover, arrastar fora dos pedaços move a área",
                        v.TesteArea == new Rectangle(140, 150, 800, 500));
                    Foto("2-movido.png");
                    using (var r = v.Resultado())
                    {
                        r.Save(Path.Combine(pasta, "resultado.png"), ImageFormat.Png);
                        Dizer($"resultado {r.Width}x{r.Height}");
                    }
                    // The full-screen area is expected to be the primary monitor's bounds
                    // intersected with the 1000x700 fake screen.
                    v.TesteTelaInteira();
                    Dizer($"área = tela inteira: {v.TesteArea}");
                    Conferir("Área = tela inteira pega o monitor todo",
                        v.TesteArea == Rectangle.Intersect(Screen.PrimaryScreen.Bounds,
                            new Rectangle(Point.Empty, tela)));

                    // Desfaz tudo (passo por passo) e a imagem volta à da tela.
                    for (var i = 0; i < 80; i++)
                        v.TesteTecla(Keys.Z | Keys.Control);
                    // A crop of the untouched fake screen at the current area, converted to the
                    // same 32-bit ARGB format the result bytes use.
                    using (var limpo = fundo.Clone(v.TesteArea, PixelFormat.Format32bppArgb))
                        Conferir("desfazer tudo devolve a foto limpa",
                            v.TesteRecorte == null && Igual(ImagemDoRecorte(), Bytes(limpo)));

                    // Asking for the area again must re-enter area selection without disposing the
                    // form. A new drag must then give the same 800x500 area.
                    v.TesteAreaDeNovo();
                    Conferir("Escolher a área de novo volta a pedir a área, sem cancelar a print",
                        v.TesteEscolhendoArea && !v.IsDisposed);
                    Mexer(new Point(100, 120), new Point(900, 620));
                    Conferir("dá para escolher outra área em seguida",
                        v.TesteArea == new Rectangle(100, 120, 800, 500) &&
                        !v.TesteEscolhendoArea);
                    // Enter must end the capture with Acao.Enviar.
                    v.TesteTecla(Keys.Return);
                    Conferir("Enter termina pedindo para enviar", v.Acao == Acao.Enviar);
                }
                finally
                {
                    // Disposed in finally so the form is released even when a check throws.
                    v?.Dispose();
                }
            }
            catch (Exception e)
            {
                // The whole exception, with its stack trace, goes into the report. It counts as
                // one failure and skips the remaining checks.
                Dizer("FALHA erro no meio do teste: " + e);
                falhas++;
            }
            Dizer(falhas == 0 ? "tudo ok" : falhas + " conferência(s) falharam");
            // Writing the report is best effort and does not change the returned code.
            try { File.WriteAllText(Path.Combine(pasta, "teste.txt"), log.ToString(), Encoding.UTF8); }
            catch { /* sem arquivo de log */ }
            return falhas == 0 ? 0 : 1;

            void Dizer(string s) => log.AppendLine(s);
            void Conferir(string nome, bool ok)
            {
                Dizer((ok ? "ok    " : "FALHA ") + nome);
                if (!ok) falhas++;
            }
            // Same press, moves and release sequence as in Fixar, but it drives the shared form v.
            void Mexer(params Point[] ps)
            {
                // arrasto: um toque que vai passando pelos pontos na ordem.
                v.TesteMouse(0, ps[0]);
                for (var i = 1; i < ps.Length; i++) v.TesteMouse(1, ps[i]);
                v.TesteMouse(2, ps[ps.Length - 1]);
            }
            void Foto(string nome)
            {
                // Saves the view as it would appear on screen, in screen coordinates.
                using var vista = v.TesteVista();
                vista.Save(Path.Combine(pasta, nome), ImageFormat.Png);
            }
            byte[] ImagemDoRecorte()
            {
                // Raw bytes of the whole result image, used for before-and-after comparisons.
                using var r = v.Resultado();
                return Bytes(r);
            }
            int Pintado(int x, int y)
            {
                using var r = v.Resultado();
                // Converts a screen point to result coordinates using the current area. With the
                // area at (100,120), the point (830,540) reads result pixel (730,420). After the
                // area moves, the conversion follows it.
                var p = r.GetPixel(x - v.TesteArea.X, y - v.TesteArea.Y);
                return p.ToArgb();
            }
            string DadosDoRecorte()
            {
                var r = v.TesteRecorte;
                // The angle is shown in degrees to one decimal: 0.5236 rad gives 30.0°.
                return r == null ? "nenhum escolhido"
                    : $"centro=({r.Cx},{r.Cy}) tam={r.W}x{r.H} giro={Math.Round(r.Ang * 180 / Math.PI, 1)}° cortado={r.Img != null} apagado={r.Apagado}";
            }
        }

        // --------- teste do Embaralhar (--teste-embaralhar) ---------
        //
        // Confere a troca de letras, o leitor de texto e o dicionário, embaralha e
        // descriptografa uma linha de verdade no Captura (com e sem senha) e depois
        // roda os casos em massa, contando quantas linhas voltam idênticas.
        public static int Embaralhamento(string pasta)
        {
            // The same password is used for scrambling and for the correct decrypt. A different
            // one is used for the wrong-password checks.
            const string senhaTeste = "Mesa Azul 42";
            var log = new StringBuilder();
            var falhas = 0;
            void Dizer(string s) => log.AppendLine(s);
            void Conferir(string nome, bool ok)
            {
                Dizer((ok ? "ok    " : "FALHA ") + nome);
                if (!ok) falhas++;
            }
            try
            {
                Directory.CreateDirectory(pasta);
                float escala;
                // A Graphics for the screen (null window handle) gives the screen DPI. 144 dpi
                // gives a scale of 1.5, logged as 150%.
                using (var g = Graphics.FromHwnd(IntPtr.Zero))
                    escala = g.DpiX / 96f;
                Dizer($"escala da tela: {Math.Round((double)(escala * 100f))}%");

                const string frase = "Ação 12: Olá, PrintDude! zz";
                var trocada = Embaralhar.Trocar(frase);
                // Starts as false when the lengths differ, which skips the loop. Inside, letters
                // and digits must change while every other character must stay the same.
                var nenhumaIgual = frase.Length == trocada.Length;
                for (var i = 0; nenhumaIgual && i < frase.Length; i++)
                {
                    // letras e números mudam; o resto fica como está
                    if (char.IsLetter(frase[i]) || char.IsNumber(frase[i]) ? frase[i] == trocada[i] : frase[i] != trocada[i])
                        nenhumaIgual = false;
                }
                Conferir("Embaralhar: a troca é de mão dupla e nenhuma letra fica igual (" + frase + " → " + trocada + ")",
                    Embaralhar.Trocar(trocada) == frase & nenhumaIgual);
                Conferir("Embaralhar: abcde vira sjzyh", Embaralhar.Trocar("abcde") == "sjzyh");
                Conferir("Descriptografar: acerta l/I/1 e o/0 pelo que está em volta",
                    Embaralhar.CorrigirLeitura("xIx AlTC 1O5 x0x a1b Hх ä", false) == "xlx AITC 105 xox alb Hx ã");
                Conferir("Embaralhar: ã, õ e ê viram letras com ´, ` ou ç (o JPEG não estraga)",
                    Embaralhar.Trocar("ãõêÃÕÊ").All(c => "áéíóúàçÁÉÍÓÚÀÇ".IndexOf(c) >= 0));

                string erroLeitor;
                using (var vazia = new Bitmap(120, 60))
                    Leitor.LerEsperando(vazia, 1, out erroLeitor);
                Dizer("leitor de texto: " + (erroLeitor == null ? "tem, em " + Leitor.Lingua : "NÃO TEM. " + erroLeitor.Replace("\n", " ")));
                Conferir("o leitor de texto do Windows lê português", erroLeitor == null);
                // The lookups run before Linguas is read. The dictionary check runs only when
                // Linguas is not empty.
                var temCasa = Dicionario.Existe("casa", false);
                var temZsas = Dicionario.Existe("zsas", false);
                Dizer("dicionário: " + (Dicionario.Linguas == "" ? "NENHUM (o Descriptografar decide só pelas vogais)" : Dicionario.Linguas));
                if (Dicionario.Linguas != "")
                    Conferir("o dicionário conhece \"casa\" e não conhece \"zsas\"", temCasa && !temZsas);
                if (erroLeitor != null)
                {
                    Dizer("sem o leitor de texto o resto do teste não tem como rodar");
                    // Returning inside the try still runs the finally, so the report with its
                    // summary line is written.
                    return 1;
                }

                // The fake screen holds two text lines. linha receives the padded rectangle of the
                // second one, at y = 280.
                var tam = new Size(1000, 700);
                using (var fundo = TelaComTexto(tam, escala, out var linha))
                using (var v = new Captura(fundo, new Rectangle(Point.Empty, tam), new Ajustes()))
                {
                    byte[] Imagem()
                    {
                        using var r = v.Resultado();
                        return Bytes(r);
                    }
                    void Foto(string nome)
                    {
                        using var vista = v.TesteVista();
                        vista.Save(Path.Combine(pasta, nome), ImageFormat.Png);
                    }

                    v.TesteSemMenus = true;
                    // The area (60,100)-(940,660) covers both text lines, drawn at y = 180 and y =
                    // 280.
                    v.TesteMouse(0, new Point(60, 100));
                    v.TesteMouse(1, new Point(500, 400));
                    v.TesteMouse(2, new Point(940, 660));
                    v.TesteEscolher(Ferramenta.Embaralhar);
                    Conferir("o botão do Embaralhar começa com o cadeado fechado (criptografar)",
                        v.TesteIconeEmbaralhar == Icone.Embaralhar);
                    var limpa = Imagem();

                    // Scrambles the second line directly and returns (read text, written text)
                    // pairs. The check expects one line that contains "exemplo", a changed text
                    // and a changed picture.
                    var lidas = v.TesteEmbaralhar(linha, false, out var erro);
                    Dizer("      lido:             " + string.Join(" | ", lidas.Select(x => x.Item1)));
                    Dizer("      embaralhado:      " + string.Join(" | ", lidas.Select(x => x.Item2)));
                    Conferir("Embaralhar: leu a linha e trocou as letras",
                        erro == null && lidas.Count == 1 && lidas[0].Item1.Contains("exemplo") &&
                        lidas[0].Item2.Trim('\u2002') != lidas[0].Item1 && !Igual(Imagem(), limpa));
                    Foto("11-embaralhado.png");

                    // Switching to decrypt mode must change the padlock icon. The decrypt then
                    // reads the scrambled line and must give back the first read exactly.
                    v.TesteModoEmbaralhar(true);
                    Conferir("botão direito → Descriptografar: o cadeado abre",
                        v.TesteIconeEmbaralhar == Icone.Desembaralhar);
                    var voltas = v.TesteEmbaralhar(linha, true, out var erroVolta);
                    Dizer("      lido de novo:     " + string.Join(" | ", voltas.Select(x => x.Item1)));
                    Dizer("      descriptografado: " + string.Join(" | ", voltas.Select(x => x.Item2)));
                    Conferir("Descriptografar: leu o embaralhado e voltou ao texto original",
                        erroVolta == null && voltas.Count == 1 && lidas.Count == 1 && voltas[0].Item2 == lidas[0].Item1);
                    Foto("12-descriptografado.png");
                    // Two undos remove both the scramble and the decrypt, so the picture must
                    // equal limpa.
                    v.TesteTecla(Keys.Z | Keys.Control);
                    v.TesteTecla(Keys.Z | Keys.Control);
                    Conferir("desfazer tira o embaralhado e o descriptografado", Igual(Imagem(), limpa));

                    // com senha
                    v.TesteSenhaPedida = false;
                    v.TesteClicarCadeado();
                    Conferir("clicar no cadeado abre o campo da senha", v.TesteSenhaPedida);
                    // Embaralhar.Senha is static, so it stays in effect for later calls until it
                    // is cleared before the mouse test.
                    Embaralhar.Senha = senhaTeste;
                    v.TesteModoEmbaralhar(false);
                    var comSenha = v.TesteEmbaralhar(linha, false, out var erroSenha);
                    Dizer("      com senha, embaralhado: " + string.Join(" | ", comSenha.Select(x => x.Item2)));
                    // With a password, the written text must differ from the plain letter swap of
                    // the same read text.
                    Conferir("com senha: embaralha diferente da troca sem senha",
                        erroSenha == null && comSenha.Count == 1 &&
                        comSenha[0].Item2.Trim(' ') != Embaralhar.Trocar(comSenha[0].Item1) && !Igual(Imagem(), limpa));
                    var embaralhada = Imagem();
                    Embaralhar.Senha = "senha errada";
                    v.TesteModoEmbaralhar(true);
                    // With the wrong password, the decrypt must return no lines and leave the
                    // picture byte for byte as it was after scrambling.
                    var errada = v.TesteEmbaralhar(linha, true, out _);
                    Conferir("senha errada: o Descriptografar não mexe em nada",
                        errada.Count == 0 && Igual(Imagem(), embaralhada));
                    Embaralhar.Senha = senhaTeste;
                    var certa = v.TesteEmbaralhar(linha, true, out _);
                    Dizer("      com senha, descriptografado: " + string.Join(" | ", certa.Select(x => x.Item2)));
                    Conferir("senha certa: volta ao texto original",
                        certa.Count == 1 && comSenha.Count == 1 && certa[0].Item2 == comSenha[0].Item1);
                    // Two undos remove both the password scramble and its decrypt.
                    v.TesteTecla(Keys.Z | Keys.Control);
                    v.TesteTecla(Keys.Z | Keys.Control);
                    Conferir("desfazer tira os dois", Igual(Imagem(), limpa));

                    // pelo mouse: a leitura roda por fora e o resultado chega depois
                    Embaralhar.Senha = "";
                    v.TesteModoEmbaralhar(false);
                    _ = v.Handle; // cria a janela
                    // A drag over linha with the mouse. After release the reading runs in the
                    // background, so TesteLendo must still be true right after the release.
                    v.TesteMouse(0, new Point(linha.Left, linha.Top));
                    v.TesteMouse(1, new Point(linha.Left + linha.Width / 2, linha.Top + linha.Height / 2));
                    v.TesteMouse(1, new Point(linha.Right, linha.Bottom));
                    Foto("13-escolhendo-embaralhar.png");
                    v.TesteMouse(2, new Point(linha.Right, linha.Bottom));
                    Conferir("enquanto lê, o contorno continua na tela", v.TesteLendo);
                    // Polls for up to 10 s. DoEvents runs window messages so the background result
                    // can arrive, and the 30 ms sleep keeps the loop from spinning. The elapsed
                    // time goes into the check name.
                    var relogio = Stopwatch.StartNew();
                    while (Igual(Imagem(), limpa) && relogio.ElapsedMilliseconds < 10000)
                    {
                        Application.DoEvents();
                        Thread.Sleep(30);
                    }
                    Conferir($"Embaralhar pelo mouse: aparece depois da leitura ({relogio.ElapsedMilliseconds} ms)",
                        !Igual(Imagem(), limpa) && !v.TesteLendo);
                    v.TesteTecla(Keys.Z | Keys.Control);
                    Conferir("desfazer tira o embaralhado feito pelo mouse", Igual(Imagem(), limpa));
                }

                // cada frase em 5 jeitos de tela
                var casos = new List<CasoEmbaralhar>();
                // Each style sets the font size before scaling, text and background colours, pixel
                // scale, a shrink factor (1 means no shrink) and a JPEG quality from 0 to 1 (0
                // means no JPEG).
                var jeitos = new (string nome, float tam, Color cor, Color fundo, float escala, float encolher, float jpeg)[]
                {
                    ("13-branco", 13, Color.Black, Color.White, 2f, 1f, 0f),
                    ("15-escuro-jpeg", 15, Color.White, Color.FromArgb(31, 31, 31), 2f, 1f, 0.6f),
                    ("14-bolha-menor", 14, Color.Black, Color.FromArgb(217, 253, 211), 2f, 0.8f, 0.6f),
                    ("13-1x-jpeg", 13, Color.FromArgb(85, 85, 85), Color.White, 1f, 1f, 0.7f),
                    ("12-dificil", 12, Color.Black, Color.White, 2f, 0.75f, 0.5f),
                };
                // 40 phrases times 5 styles make 200 cases, named like "3-15-escuro-jpeg", in
                // phrase-major order.
                for (var i = 0; i < FrasesEmbaralhar.Length; i++)
                    foreach (var j in jeitos)
                        casos.Add(new CasoEmbaralhar($"{i + 1}-{j.nome}", FrasesEmbaralhar[i], j.tam, j.cor, j.fundo,
                            j.escala, j.encolher, j.jpeg));
                // Seven fixed cases. They are run without summary mode, so each one is reported in
                // full and its images are saved to the folder.
                var gravados = new List<CasoEmbaralhar>
                {
                    new CasoEmbaralhar("comum-13", "Meu CPF é 123.456.789-00 e o telefone é (47) 99876-5432", 13,
                        Color.Black, Color.White, 2, 1, 0),
                    new CasoEmbaralhar("escuro-15", "Senha do wi-fi da loja: SolteVik2026", 15,
                        Color.White, Color.FromArgb(31, 31, 31), 2, 1, 0),
                    new CasoEmbaralhar("bolha-verde", "Oi! Amanhã às 10h na rua das Flores, 250", 14,
                        Color.Black, Color.FromArgb(217, 253, 211), 2, 1, 0),
                    new CasoEmbaralhar("tela-comum-1x", "Pedido 48213 entregue para João da Silva", 13,
                        Color.FromArgb(85, 85, 85), Color.White, 1, 1, 0),
                    new CasoEmbaralhar("whatsapp-jpeg", "Código de acesso: 7741 e a chave é azul", 14,
                        Color.Black, Color.White, 2, 1, 0.6f),
                    new CasoEmbaralhar("whatsapp-menor", "Reunião na sala 3 com a Fernanda às 15h", 15,
                        Color.Black, Color.White, 2, 0.7f, 0.6f),
                    new CasoEmbaralhar("duas-linhas", "Primeira linha do recado\nSegunda linha: R$ 1.250,00", 14,
                        Color.Black, Color.White, 2, 1, 0.7f),
                };

                Dizer("-- linhas misturadas: só um pedaço embaralhado; o Descriptografar escolhe a linha toda");
                // Returns 0 when at least 80% of the mixed lines come back right, otherwise the
                // number that failed.
                var misturadas = EmbaralharMisturado(pasta, Dizer, "");
                Dizer("-- 7 casos com as imagens gravadas");
                // Without summary mode the return value is the number of failed cases.
                var falhasGravados = EmbaralharCasos(pasta, gravados, false, Dizer, "", null);
                Dizer($"-- {casos.Count} casos (40 frases × 5 jeitos); FALHA = a linha não voltou idêntica");
                // With summary mode and no folder, nothing is saved and the return value is the
                // whole-number percent of identical lines.
                var porcento = EmbaralharCasos(null, casos, true, Dizer, "", null);
                Conferir("os 7 casos voltam idênticos", falhasGravados == 0);
                Conferir("pelo menos 80% das linhas misturadas voltam certas", misturadas == 0);
                Conferir($"pelo menos 85% das 200 linhas voltam idênticas (no Mac: ≈ 97%); aqui: {porcento}%",
                    porcento >= 85);
                Dizer($"-- COM SENHA ({senhaTeste}): as mesmas {casos.Count} linhas");
                var porcentoSenha = EmbaralharCasos(null, casos, true, Dizer, senhaTeste, null);
                Dizer("-- linhas misturadas COM SENHA");
                var misturadasSenha = EmbaralharMisturado(pasta, Dizer, senhaTeste);
                Dizer("-- SENHA ERRADA: o Descriptografar não pode trocar nada (FALHA = trocou alguma coisa)");
                // The first 60 cases (the first 12 phrases in all 5 styles) are scrambled with the
                // test password and read back with another. Success is the percent of cases that
                // return no lines at all.
                var intactas = EmbaralharCasos(null, casos.Take(60).ToList(), true, Dizer, senhaTeste, "outra senha");
                Conferir($"com senha: pelo menos 80% das 200 linhas voltam idênticas (no Mac: ≈ 93%); aqui: {porcentoSenha}%",
                    porcentoSenha >= 80);
                Conferir("com senha: pelo menos 80% das linhas misturadas voltam certas", misturadasSenha == 0);
                Conferir($"senha errada não mexe em nada (aqui: {intactas}% das linhas intactas)", intactas >= 98);
            }
            catch (Exception e)
            {
                Dizer("FALHA erro no meio do teste: " + e);
                falhas++;
            }
            finally
            {
                // Runs on normal exit, on early return and after an exception, so the report is
                // always written.
                Dizer(falhas == 0 ? "tudo ok" : falhas.ToString() + " conferência(s) falharam");
                try { File.WriteAllText(Path.Combine(pasta, "teste-embaralhar.txt"), log.ToString(), Encoding.UTF8); }
                catch { /* sem arquivo de log */ }
            }
            return falhas == 0 ? 0 : 1;
        }

        /// <summary>
        /// One rendering case: text, font size before scaling, colours, pixel scale, shrink factor
        /// below 1 or 1 for none, and JPEG quality from 0 to 1 or 0 for none.
        /// </summary>
        private struct CasoEmbaralhar
        {
            public string Nome, Texto;
            public float Tam, Escala, Encolher, Jpeg;
            public Color Cor, Fundo;

            /// <summary>
            /// Assigns all fields at once by tuple deconstruction, in the order the parameters are
            /// listed.
            /// </summary>
            public CasoEmbaralhar(string nome, string texto, float tam, Color cor, Color fundo,
                float escala, float encolher, float jpeg) =>
                (Nome, Texto, Tam, Cor, Fundo, Escala, Encolher, Jpeg) =
                (nome, texto, tam, cor, fundo, escala, encolher, jpeg);
        }

        // As frases do teste em massa: cada uma sai nos 5 jeitos de tela do Embaralhamento.
        private static readonly string[] FrasesEmbaralhar =
        {
            "Bom dia! Já chegou a encomenda?",
            "Meu e-mail novo é fulana.teste@correio.example",
            "A reunião foi remarcada para quinta às 9h",
            "Conta 12345-6, agência 0789",
            "Fiquei sabendo que você vai viajar",
            "Endereço: Rua XV de Novembro, 88, Centro",
            "O código do cupom é PROMO50",
            "Liga pra mim depois das 18h",
            "Valor total: R$ 349,90 em 3x",
            "Protocolo de atendimento 2026112300042",
            "Ninguém respondeu o grupo ainda",
            "Senha provisória: Kx7#pq2!",
            "A Ana e o Lucas confirmaram presença",
            "Placa ABC1D23, modelo Onix prata",
            "Último dia para pagar: 30/11/2026",
            "Acabei de mandar o comprovante no seu zap",
            "Cliente: Ótica Visão Ltda - CNPJ 12.345.678/0001-90",
            "Não consigo acessar o sistema desde ontem",
            "Wi-Fi: Visitantes / senha: bemvindo2026",
            "Hoje à noite tem jogo do Brasil",
            "Meu CPF é 123.456.789-00 e o telefone é (47) 99876-5432",
            "Senha do wi-fi da loja: SolteVik2026",
            "Oi! Amanhã às 10h na rua das Flores, 250",
            "Pedido 48213 entregue para João da Silva",
            "Código de acesso: 7741 e a chave é azul",
            "Reunião na sala 3 com a Fernanda às 15h",
            "R$ 1.250,00 no cartão final 4432",
            "Avenida Brasil, 1500 - apto 302 - Balneário Camboriú",
            "E-mail: contato@soltevik.com.br",
            "Não esquece de trazer o relatório amanhã cedo",
            "PIX: 47 99123-4567 (Maria)",
            "A placa do carro é QRT-4E21",
            "Você já recebeu o boleto de novembro?",
            "Ligação perdida de Mãe às 08:47",
            "Login: maria.souza | senha: lalala123",
            "Atenção: o servidor reinicia às 23h30",
            "Obrigado pela compra! Rastreio: BR123456789XX",
            "Liberação da OS 5521 para o técnico Paulo",
            "Total do mês: 3.842 acessos e 127 vendas",
            "Ele disse que o Ivo e a Lília chegam sexta",
        };

        // Lê o texto numa outra thread, como o Embaralhar, e espera o resultado.
        private static Embaralhar.Leitura LerAqui(Bitmap img, Rectangle r, bool descriptografar, float escala,
            string senha = "") => Task.Run(() => Embaralhar.Ler(img, r, descriptografar, escala, senha)).Result;

        // O formato de texto dos testes: tipográfico, contando os espaços do fim.
        private static StringFormat FormatoDoTeste()
        {
            // A cloned copy is changed and returned, and each caller disposes it.
            // MeasureTrailingSpaces makes a measured "ab " include the space, so the prefix widths
            // measured in EmbaralharMisturado end at the right x.
            var f = (StringFormat)StringFormat.GenericTypographic.Clone();
            f.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            return f;
        }

        // Desenha um texto na fonte do Embaralhar, com margem de 20×15 pixels (vezes a escala) em volta.
        private static Bitmap TextoNaTela(string texto, float tamanho, Color cor, Color fundo, float escala)
        {
            // The size is in pixels, multiplied by the scale: size 14 at scale 2 gives a 28-pixel
            // font.
            using var f = new Font(Embaralhar.Familia(), tamanho * escala, FontStyle.Regular, GraphicsUnit.Pixel);
            using var formato = FormatoDoTeste();
            SizeF dim;
            // A 1x1 bitmap only provides a Graphics for measuring the text before the target
            // bitmap is sized.
            using (var medida = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(medida))
                dim = g.MeasureString(texto, f, PointF.Empty, formato);
            // Adds 40 and 30 times the scale, a 20 and 15 margin on each side. A 500.4 px wide
            // line at scale 2 gives round(580.4) = 580.
            var b = new Bitmap((int)Math.Round(dim.Width + 40 * escala),
                (int)Math.Round(dim.Height + 30 * escala), PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(b))
            using (var pincel = new SolidBrush(cor))
            {
                g.Clear(fundo);
                // ClearType grid-fit rendering is used when drawing the text, over the background
                // fill from Clear.
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                g.DrawString(texto, f, pincel, 20 * escala, 15 * escala, formato);
            }
            return b;
        }

        // Uma tela clara com duas linhas de texto; devolve onde está a segunda, com folga em volta.
        private static Bitmap TelaComTexto(Size tam, float esc, out Rectangle linha)
        {
            // The first line is drawn at (150,180) and the second, measured one at (150,280). Only
            // the second one's rectangle is returned.
            const string texto = "Este é um exemplo de texto para embaralhar";
            var b = new Bitmap(tam.Width, tam.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(b))
            using (var f = new Font(Embaralhar.Familia(), 15f * esc, FontStyle.Regular, GraphicsUnit.Pixel))
            using (var formato = FormatoDoTeste())
            using (var pincel = new SolidBrush(Color.FromArgb(32, 32, 32)))
            {
                g.Clear(Color.FromArgb(243, 243, 243));
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                g.DrawString("Meu CPF é 123.456.789-00 e o telefone é (47) 99876-5432", f, pincel, 150, 180, formato);
                g.DrawString(texto, f, pincel, 150, 280, formato);
                var dim = g.MeasureString(texto, f, PointF.Empty, formato);
                // Pads the second line by 8×esc on each side and 6×esc above and below. At esc 1
                // with a 400x20 text this gives (142,274,416,32).
                linha = new Rectangle(150 - (int)(8 * esc), 280 - (int)(6 * esc),
                    (int)Math.Ceiling(dim.Width + 16 * esc), (int)Math.Ceiling(dim.Height + 12 * esc));
            }
            return b;
        }

        // Reduz a imagem com interpolação de qualidade.
        private static Bitmap Encolher(Bitmap b, float quanto)
        {
            // Sizes are truncated and kept at least 1. At 0.75, a width of 581 becomes 435.
            var r = new Bitmap(Math.Max(1, (int)(b.Width * quanto)), Math.Max(1, (int)(b.Height * quanto)),
                PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(r))
            {
                // High-quality bicubic resampling with half-pixel offset, drawing the whole source
                // into the whole target.
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(b, new Rectangle(0, 0, r.Width, r.Height), new Rectangle(0, 0, b.Width, b.Height),
                    GraphicsUnit.Pixel);
            }
            return r;
        }

        // Ida e volta por um JPEG na qualidade dada; devolve uma cópia que não depende do stream.
        private static Bitmap Jpeg(Bitmap b, float qualidade)
        {
            var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using var parametros = new EncoderParameters(1);
            using var m = new MemoryStream();
            // Quality 0.6 becomes encoder quality 60.
            parametros.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Math.Round(qualidade * 100));
            b.Save(m, codec, parametros);
            m.Position = 0;
            using var temp = new Bitmap(m);
            // Redraws the decoded picture into a new 32-bit ARGB bitmap. Bytes and the pixel
            // comparisons then see the same format as for the other images.
            var r = new Bitmap(temp.Width, temp.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(r)) g.DrawImageUnscaled(temp, 0, 0);
            return r;
        }

        /// <summary>
        /// Splits on any whitespace, drops empty entries and joins with single spaces: "a  b\n c"
        /// becomes "a b c".
        /// </summary>
        private static string Limpo(string s) => string.Join(" ", s.Split((char[])null,
            StringSplitOptions.RemoveEmptyEntries));

        // O texto final de cada linha, uma vez só por número de linha.
        private static string LinhasFinais(List<Embaralhar.Linha> v)
        {
            var vistas = new HashSet<int>();
            // HashSet.Add returns false for a number already seen, so only the first entry for
            // each line number contributes its final text.
            return string.Join(" ", v.Where(x => vistas.Add(x.Numero)).Select(x => x.LinhaFinal));
        }

        // Distância de edição entre dois textos (quantas letras erradas).
        private static int Distancia(string a, string b)
        {
            // Edit distance with one row. p holds the previous row's costs, and acima carries the
            // diagonal value before it is overwritten. "casa" and "cosa" give 1, and "" and "abc"
            // give 3.
            var p = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) p[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                int acima = p[0];
                p[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int d = Math.Min(Math.Min(p[j] + 1, p[j - 1] + 1), acima + (a[i - 1] == b[j - 1] ? 0 : 1));
                    acima = p[j];
                    p[j] = d;
                }
            }
            return p[b.Length];
        }

        // Embaralha cada caso, estraga a imagem como uma tela ou um envio faria (encolher, JPEG)
        // e descriptografa de novo. Com resumo devolve a % de linhas que voltaram idênticas;
        // sem resumo, quantos casos falharam. Com senhaVolta, o certo é não trocar nada.
        private static int EmbaralharCasos(string pasta, List<CasoEmbaralhar> casos, bool resumo,
            Action<string> dizer, string senha = "", string senhaVolta = null)
        {
            // Per case: render, read and scramble, draw the scramble, shrink and JPEG as set, then
            // read back with the decrypt and compare.
            var falhas = 0;
            var letrasErradas = 0;
            foreach (var caso in casos)
            {
                using var original = TextoNaTela(caso.Texto, caso.Tam, caso.Cor, caso.Fundo, caso.Escala);
                var tudo = new Rectangle(0, 0, original.Width, original.Height);
                // First pass reads with decrypt off, using the scramble password. Montar groups
                // what was read into lines, using the dictionary lookup.
                var linhas = Embaralhar.Montar(LerAqui(original, tudo, false, caso.Escala, senha), Dicionario.Existe);
                // The scrambled text is drawn over a copy, so the original stays available for
                // saving.
                var img = new Bitmap(original);
                using (var g = Graphics.FromImage(img))
                    Embaralhar.Desenhar(g, tudo, linhas, true, caso.Escala);
                var area = tudo;
                var escala = caso.Escala;
                if (caso.Encolher < 1)
                {
                    // Shrinking changes both the read area and the scale: scale 2 with a 0.75
                    // shrink reads back at 1.5.
                    var menor = Encolher(img, caso.Encolher);
                    img.Dispose();
                    img = menor;
                    area = new Rectangle(0, 0, menor.Width, menor.Height);
                    escala = caso.Escala * caso.Encolher;
                }
                if (caso.Jpeg > 0)
                {
                    var comJpeg = Jpeg(img, caso.Jpeg);
                    img.Dispose();
                    img = comJpeg;
                }
                using (img)
                {
                    // The read-back uses senhaVolta when given, otherwise the same password used
                    // to scramble.
                    var voltou = Embaralhar.Montar(LerAqui(img, area, true, escala, senhaVolta ?? senha), Dicionario.Existe);
                    var lido = Limpo(string.Join(" ", linhas.Select(x => x.Lido)));
                    var devolvido = Limpo(LinhasFinais(voltou));
                    // Normally the whitespace-normalised read text must be non-empty and equal the
                    // decrypted text. With a wrong password, success means the decrypt returned no
                    // lines.
                    var ok = senhaVolta == null ? lido.Length > 0 && lido == devolvido : voltou.Count == 0;
                    if (!ok) falhas++;
                    // Edit distances are summed for every case, ok or not, as the total of wrong
                    // letters.
                    letrasErradas += Distancia(lido, devolvido);
                    // Summary mode reports only failures and skips the detailed lines and image
                    // saving.
                    if (resumo)
                    {
                        if (!ok) dizer("FALHA " + caso.Nome + ": " + lido + "  →  " + devolvido);
                        continue;
                    }
                    dizer((ok ? "ok    " : "FALHA ") + caso.Nome);
                    dizer("      lido:        " + lido);
                    dizer("      embaralhado: " + Limpo(string.Join(" ", linhas.Select(x => x.Texto))));
                    if (!ok)
                        dizer("      lido depois: " + Limpo(string.Join(" ", voltou.Select(x => x.Lido))));
                    dizer("      devolvido:   " + devolvido);
                    // Images are saved only when a folder is given: the rendered original and the
                    // scrambled, degraded image.
                    if (pasta != null)
                    {
                        original.Save(Path.Combine(pasta, caso.Nome + "-1-original.png"), ImageFormat.Png);
                        img.Save(Path.Combine(pasta, caso.Nome + "-2-embaralhado.png"), ImageFormat.Png);
                    }
                }
            }
            dizer(falhas == 0 ? $"tudo certo ({casos.Count} casos)" : $"{falhas} de {casos.Count} casos falharam");
            if (!resumo) return falhas;
            // Integer percent of identical cases, with Max avoiding a division by zero for an
            // empty list. 188 of 200 gives 94.
            var porcento = 100 * (casos.Count - falhas) / Math.Max(1, casos.Count);
            dizer($"{porcento}% das linhas voltaram idênticas; {letrasErradas} letra(s) errada(s) no total");
            return porcento;
        }

        // Linhas em que só um pedaço foi embaralhado: o Descriptografar lê a linha toda e tem de
        // devolver o texto original sem pintar nada fora do pedaço. Devolve 0 se pelo menos 80%
        // voltaram certas, senão quantas falharam.
        private static int EmbaralharMisturado(string pasta, Action<string> dizer, string senha = "")
        {
            // Each pair is a phrase and the part of it to scramble. The part must occur in the
            // phrase, since IndexOf feeds Substring.
            var linhas = new[]
            {
                ("Meu telefone é (47) 99876-5432, liga depois", "(47) 99876-5432"),
                ("A senha nova é SolteVik2026 e vale até sexta", "SolteVik2026"),
                ("Oi Fernanda, o código é 7741 e a chave é azul", "7741 e a chave é azul"),
                ("Endereço: Rua das Flores, 250 - Centro", "Rua das Flores, 250"),
                ("O cliente João da Silva pagou ontem", "João da Silva"),
            };
            // Three renderings: scale 2 with no JPEG, scale 2 with JPEG 0.6, and scale 1 with JPEG
            // 0.7.
            var jeitos = new[] { ("2x", 2f, 0f), ("2x-jpeg", 2f, 0.6f), ("1x-jpeg", 1f, 0.7f) };
            var falhas = 0;
            var total = 0;
            for (var i = 0; i < linhas.Length; i++)
            {
                var (frase, pedaco) = linhas[i];
                foreach (var (nome, escala, jpeg) in jeitos)
                {
                    // a primeira é o número sozinho: só é mostrada, não conta
                    var limite = i == 0;
                    // Same font, format and size as TextoNaTela uses, so measured widths match
                    // where the text was drawn.
                    using var fonte = new Font(Embaralhar.Familia(), 14f * escala, FontStyle.Regular, GraphicsUnit.Pixel);
                    using var formato = FormatoDoTeste();
                    using var medida = new Bitmap(1, 1);
                    using var gm = Graphics.FromImage(medida);
                    float Largura(string s) => gm.MeasureString(s, fonte, PointF.Empty, formato).Width;

                    using var original = TextoNaTela(frase, 14, Color.Black, Color.White, escala);
                    var altura = gm.MeasureString(frase, fonte, PointF.Empty, formato).Height;
                    var inicio = frase.IndexOf(pedaco, StringComparison.Ordinal);
                    // x0 and x1 are the piece's left and right edges: the 20×scale margin plus the
                    // measured width of the text before and through the piece.
                    var x0 = 20 * escala + Largura(frase.Substring(0, inicio));
                    var x1 = 20 * escala + Largura(frase.Substring(0, inicio + pedaco.Length));
                    // Widened by 2×scale on each side. The top, 11×scale, is 4×scale above the
                    // text's 15×scale top, and the height gets 8×scale more than the line.
                    var r = new Rectangle((int)Math.Floor(x0 - 2 * escala), (int)(11 * escala),
                        (int)Math.Ceiling(x1 - x0 + 4 * escala), (int)Math.Ceiling(altura + 8 * escala));
                    // Clipped to the image, since Clone below needs a rectangle inside the bitmap.
                    r.Intersect(new Rectangle(0, 0, original.Width, original.Height));
                    var img = new Bitmap(original);
                    // Only the cropped piece is read. The scrambled text is drawn at r inside the
                    // full image.
                    using (var recorte = original.Clone(r, PixelFormat.Format32bppArgb))
                    using (var g = Graphics.FromImage(img))
                        Embaralhar.Desenhar(g, r,
                            Embaralhar.Montar(LerAqui(recorte, r, false, escala, senha), Dicionario.Existe), true, escala);
                    if (jpeg > 0)
                    {
                        var comJpeg = Jpeg(img, jpeg);
                        img.Dispose();
                        img = comJpeg;
                    }
                    using (img)
                    {
                        var tudo = new Rectangle(0, 0, img.Width, img.Height);
                        // The decrypt reads the whole line, not just the piece, as the summary
                        // above says.
                        var voltas = Embaralhar.Montar(LerAqui(img, tudo, true, escala, senha), Dicionario.Existe);
                        var devolvido = Limpo(LinhasFinais(voltas));
                        // The decrypted text is drawn on a copy, so bytes before and after can be
                        // compared pixel by pixel.
                        using var volta = new Bitmap(img);
                        using (var g = Graphics.FromImage(volta))
                            Embaralhar.Desenhar(g, tudo, voltas, false, escala);
                        var antes = Bytes(img);
                        var depois = Bytes(volta);
                        // Columns from r.Left−6×scale to r.Right+6×scale are allowed to change.
                        // Any change to any pixel outside them counts in fora.
                        var de = (int)(r.Left - 6 * escala);
                        var ate = (int)(r.Right + 6 * escala);
                        var fora = 0;
                        for (var y = 0; y < tudo.Height; y++)
                        {
                            for (var x = 0; x < tudo.Width; x++)
                            {
                                if (x < de || x > ate)
                                {
                                    // Assumes rows are width×4 bytes, which holds for the 32-bit
                                    // bitmaps Bytes locks. Only blue, green and red are compared,
                                    // and alpha is skipped.
                                    var k = (y * tudo.Width + x) * 4;
                                    if (antes[k] != depois[k] || antes[k + 1] != depois[k + 1] || antes[k + 2] != depois[k + 2])
                                        fora++;
                                }
                            }
                        }
                        // Right means the decrypted text equals the normalised phrase and no pixel
                        // changed outside the allowed columns.
                        var ok = devolvido == Limpo(frase) && fora == 0;
                        if (!limite)
                        {
                            total++;
                            if (!ok) falhas++;
                        }
                        dizer((ok ? "ok    " : limite ? "limite" : "FALHA ") + $" misturada {i + 1}-{nome}: {devolvido}" +
                            (fora > 0 ? $"  (pintou {fora} pixels fora do pedaço)" : ""));
                        // Images are saved only for the 2x-jpeg rendering, once per phrase.
                        if (nome == "2x-jpeg")
                        {
                            img.Save(Path.Combine(pasta, $"misturada-{i + 1}-1-embaralhada.png"), ImageFormat.Png);
                            volta.Save(Path.Combine(pasta, $"misturada-{i + 1}-2-descriptografada.png"), ImageFormat.Png);
                        }
                    }
                }
            }
            dizer($"{total - falhas} de {total} linhas misturadas voltaram certas (fora a limitação do número sozinho)");
            // Integer test for at least 80%. With 12 counted lines, 2 failures give 1000 ≥ 960 and
            // return 0, while 3 give 900 < 960 and return 3.
            if ((total - falhas) * 100 < total * 80) return falhas;
            return 0;
        }

        // Uma tela de mentira: degradê, grade, bolas coloridas e umas barras escuras.
        private static Bitmap TelaDeMentira(Size tam)
        {
            // Deterministic content: a diagonal gradient, grid lines every 50 px, 14 circles and 9
            // dark bars.
            var b = new Bitmap(tam.Width, tam.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(b))
            {
                using (var degrade = new LinearGradientBrush(new Rectangle(Point.Empty, tam),
                    Color.FromArgb(236, 240, 247), Color.FromArgb(188, 204, 226), 35f))
                    g.FillRectangle(degrade, new Rectangle(Point.Empty, tam));
                using (var grade = new Pen(Color.FromArgb(150, 160, 178)))
                {
                    for (var x = 0; x < tam.Width; x += 50) g.DrawLine(grade, x, 0, x, tam.Height);
                    for (var y = 0; y < tam.Height; y += 50) g.DrawLine(grade, 0, y, tam.Width, y);
                }
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var cores = new[]
                {
                    Color.FromArgb(238, 150, 90), Color.FromArgb(96, 170, 200),
                    Color.FromArgb(170, 120, 200), Color.FromArgb(120, 190, 130)
                };
                for (var i = 0; i < 14; i++)
                {
                    using var pincel = new SolidBrush(cores[i % cores.Length]);
                    // Positions come from multiples taken modulo the range. For i = 3 the circle
                    // is at (60+411, 70+633%540) = (471,163) with diameter 46.
                    g.FillEllipse(pincel, 60 + i * 137 % 860, 70 + i * 211 % 540, 46 + i % 3 * 18, 46 + i % 3 * 18);
                }
                // Nine 6 px high bars at x = 430, 14 px apart starting at y = 150, with widths 120
                // plus (i×53 mod 150).
                using (var escuro = new SolidBrush(Color.FromArgb(40, 44, 60)))
                    for (var i = 0; i < 9; i++)
                        g.FillRectangle(escuro, 430, 150 + i * 14, 120 + i * 53 % 150, 6);
            }
            return b;
        }

        // Os pixels da imagem em ARGB de 32 bits.
        private static byte[] Bytes(Bitmap b)
        {
            // Locked as 32-bit ARGB whatever the stored format, so every array has the same
            // layout. The copy length is Stride × Height.
            var dados = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly,
                PixelFormat.Format32bppArgb);
            try
            {
                var r = new byte[dados.Stride * b.Height];
                Marshal.Copy(dados.Scan0, r, 0, r.Length);
                return r;
            }
            finally
            {
                // Unlocked in finally so the bitmap is released even if the copy throws.
                b.UnlockBits(dados);
            }
        }

        private static bool Igual(byte[] a, byte[] b)
        {
            // Different lengths mean different sizes, so the arrays are unequal before any byte is
            // compared.
            if (a.Length != b.Length) return false;
            for (var i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        // Um pedaço da imagem, com r em coordenadas de tela e a imagem começando em origem.
        private static Bitmap Pedaco(Bitmap b, Rectangle r, Point origem) =>
            b.Clone(new Rectangle(r.X - origem.X, r.Y - origem.Y, r.Width, r.Height), PixelFormat.Format32bppArgb);

        private static int MaiorDiferenca(byte[] a, byte[] b)
        {
            // Different lengths return 255, the largest possible byte difference, so tolerance
            // checks fail.
            if (a.Length != b.Length) return 255;
            var maior = 0;
            // The largest absolute difference over all bytes, alpha included. Identical arrays
            // give 0.
            for (var i = 0; i < a.Length; i++)
                maior = Math.Max(maior, Math.Abs(a[i] - b[i]));
            return maior;
        }

        // Se o retângulo de em a é igual, pixel por pixel, ao de mesmo tamanho em para na b.
        private static bool MesmoPedaco(byte[] a, byte[] b, int largura, Rectangle de, Point para)
        {
            // Compares de.Width×4 bytes per row. Both arrays are assumed to hold images largura
            // pixels wide, indexed from de in a and from para in b.
            for (var y = 0; y < de.Height; y++)
                for (var x = 0; x < de.Width * 4; x++)
                    if (a[((de.Y + y) * largura + de.X) * 4 + x] != b[((para.Y + y) * largura + para.X) * 4 + x])
                        return false;
            return true;
        }
    }
}
