/*
 * Checks start-up and the global shortcut. The first test starts the program under a new home,
 * waits for the welcome dialog, presses the shortcut through xdotool and expects a window the size
 * of the screen. It then finds the start-with-system entry in the file-based registry under the
 * home's .mono folder. The second test drives Atalhos directly, pumping the message loop until the
 * callback runs, and then checks that a paused shortcut stops calling it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PrintDude.Tests
{
    public class InicioTestes
    {
        [Fact]
        public void SemSessaoAbreAsBoasVindasEOAtalhoAbreACaptura()
        {
            var casa = Ajuda.NovaCasa();
            using var p = Ajuda.Iniciar(casa, "");
            try
            {
                var tela = Screen.PrimaryScreen.Bounds;
                // A width over 300 but under the screen's tells the dialog apart from the
                // full-screen capture.
                Assert.True(Ajuda.Esperar(() => Ajuda.Janelas("PrintDude").Any(j => j.Width > 300 && j.Width < tela.Width)),
                    "as boas-vindas não apareceram");
                Ajuda.Comando("xdotool", "key ctrl+shift+x");
                Assert.True(Ajuda.Esperar(() => Ajuda.Janelas("PrintDude").Any(j => j.Size == tela.Size)),
                    "o atalho não abriu a captura");
                // The first start turns on "start with Windows": the Run entry has the silent start.
                Assert.Contains(Directory.GetFiles(Path.Combine(casa, ".mono", "registry"), "values.xml", SearchOption.AllDirectories),
                    f => File.ReadAllText(f).Contains("--bandeja"));
            }
            // Waits for the exit, so the next test finds its keys free on the display.
            finally { if (!p.HasExited) { p.Kill(); p.WaitForExit(); } }
        }

        [Fact]
        public void OAtalhoApertadoChegaNaAcaoDosAtalhos()
        {
            int vezes = 0;
            using var atalhos = new Atalhos(() => vezes++, Keys.X | Keys.Control | Keys.Shift, Keys.None);
            Assert.Equal(true, atalhos.Estado(0));
            Ajuda.Comando("xdotool", "key ctrl+shift+x");
            // DoEvents pumps this thread's messages, and without it the key message never reaches
            // the callback.
            Assert.True(Ajuda.Esperar(() => { Application.DoEvents(); return vezes == 1; }, 10));
            atalhos.Pausar();
            Ajuda.Comando("xdotool", "key ctrl+shift+x");
            // The condition is always false, so this just pumps messages for one second before the
            // count is checked.
            Ajuda.Esperar(() => { Application.DoEvents(); return false; }, 1);
            Assert.Equal(1, vezes);
        }
    }
}
