/*
 * Persists the login session and a key=value settings file under the user's roaming application
 * data folder, and defines the two small dialogs shown around sign-in and upload. Guarda writes
 * the session's refresh token and guest flag as JSON encrypted with DPAPI for the current Windows
 * user. It reads the session back and returns null on any failure, so callers can treat a missing,
 * foreign or damaged file the same as having no session. Settings are rewritten whole on each
 * change: read the file, update one key, write every pair back. BoasVindas reports the user's pick
 * through Escolha once it closes; Espera shows an animated bar and can cancel a token source when
 * it closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PrintDude
{
    /// <summary>
    /// O que fica guardado no pc: a sessão (criptografada) e as opções.
    /// A sessão fica guardada de forma que só o seu usuário do Windows lê
    /// (DPAPI).
    /// </summary>
    internal static class Guarda
    {
        /// <summary>
        /// Folder for the session and settings files; the writers create it before writing, while
        /// the readers rely on their catch blocks when it does not exist.
        /// </summary>
        public static readonly string Pasta = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrintDude");

        /// <summary>
        /// Both paths are rebuilt from Pasta on every access rather than cached.
        /// </summary>
        private static string Arq => Path.Combine(Pasta, "sessao.dat");
        private static string Cfg => Path.Combine(Pasta, "config.txt");

        // "sal" fixo só pra difícultar; a chave real é da sua conta do Windows.
        private static readonly byte[] Sal = Encoding.UTF8.GetBytes("PrintDude.sessao.v1");

        /// <summary>Pasta onde as prints são guardadas (Imagens\PrintDude).</summary>
        public static string PastaPrints
        {
            get
            {
                string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "PrintDude");
                // Runs on every read of the property, so callers always get a folder that exists;
                // CreateDirectory does nothing when it is already there.
                Directory.CreateDirectory(p);
                return p;
            }
        }

        /// <summary>
        /// Only RefreshToken and Visitante are stored, and the previous file is overwritten. Sal is
        /// passed as extra entropy, so LerRefresh must pass the same bytes to Unprotect or
        /// decryption fails.
        /// </summary>
        public static void Salvar(Sessao s)
        {
            Directory.CreateDirectory(Pasta);
            string txt = Json.Escrever(new Dictionary<string, object>
            {
                ["refresh"] = s.RefreshToken,
                ["visitante"] = s.Visitante,
            });
            File.WriteAllBytes(Arq, ProtectedData.Protect(Encoding.UTF8.GetBytes(txt), Sal, DataProtectionScope.CurrentUser));
        }

        public static string LerRefresh(out bool visitante)
        {
            // Set before anything can fail, so the out value is false on every early return,
            // including the catch.
            visitante = false;
            try
            {
                if (!File.Exists(Arq)) return null;
                // Unprotect throws if the file was written under another Windows account or was
                // altered; the catch below turns that into a null token.
                byte[] cru = ProtectedData.Unprotect(File.ReadAllBytes(Arq), Sal, DataProtectionScope.CurrentUser);
                // Obj swaps a non-object top-level value for an empty dictionary, so a well-formed
                // but unexpected document yields a null token and false rather than an exception.
                var obj = Json.Obj(Json.Ler(Encoding.UTF8.GetString(cru)));
                // Ler produces a boxed bool for true/false, so the as-cast succeeds only for a
                // real JSON boolean; a missing key or any other type counts as not a guest.
                visitante = (Json.Pega(obj, "visitante") as bool?) == true;
                return Json.Txt(obj, "refresh");
            }
            catch { return null; }
        }

        public static void Apagar()
        {
            // Removes the stored session; any I/O error is swallowed.
            try { File.Delete(Arq); } catch { }
        }

        /// <summary>
        /// Returns an empty dictionary when the settings file is missing or unreadable, so callers
        /// must handle absent keys.
        /// </summary>
        public static Dictionary<string, string> Config()
        {
            var d = new Dictionary<string, string>();
            try
            {
                foreach (string linha in File.ReadAllLines(Cfg))
                {
                    // Splits at the first '=', so "a=b=c" gives key "a" and value "b=c". Lines
                    // without '=' or starting with it (i == 0) are skipped, and a repeated key
                    // keeps its last value.
                    int i = linha.IndexOf('=');
                    if (i > 0) d[linha.Substring(0, i).Trim()] = linha.Substring(i + 1).Trim();
                }
            }
            catch { }
            return d;
        }

        /// <summary>
        /// Read-modify-write of the whole file. Lines that Config() skipped, such as ones without
        /// '=', are not written back.
        /// </summary>
        public static void Config(string chave, string valor)
        {
            var d = Config();
            d[chave] = valor;
            Directory.CreateDirectory(Pasta);
            var sb = new StringBuilder();
            // Writes one "key=value" pair per line with CRLF endings, in the dictionary's
            // enumeration order.
            foreach (var kv in d) sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
            File.WriteAllText(Cfg, sb.ToString());
        }
    }

    /// <summary>
    /// Primeira tela: entrar com Google ou usar como visitante. O botão do
    /// Google aparece no roxo; o de visitante é preto de fundo.
    /// </summary>
    internal class BoasVindas : Form
    {
        /// <summary>
        /// Starts as Nada, the enum's default, and stays that way if the window is closed without
        /// pressing either button; the caller reads it after the dialog closes.
        /// </summary>
        public Opcao Escolha { get; private set; }

        /// <summary>
        /// tecla is inserted into the prompt text; paraEnviar switches to the upload wording
        /// instead.
        /// </summary>
        public BoasVindas(string tecla, bool paraEnviar)
        {
            this.Text = "PrintDude";
            this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Noite;
            this.ForeColor = Lilas;
            this.Font = new System.Drawing.Font("Segoe UI", 10f);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.AutoSize = true;
            // The form sizes itself to the flow panel, so its size follows the label texts and the
            // DPI scaling instead of being fixed.
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.TopMost = true;                                // manda no meio da tela: tem que aparecer
            this.Padding = new Padding(24);

            // A width of 460 with height 0 caps only the width, so the panel grows downward as the
            // 440-wide labels wrap.
            var plano = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, AutoSize = true,
                WrapContents = false, MaximumSize = new System.Drawing.Size(460, 0),
            };

            plano.Controls.Add(Rotulo("PrintDude", 20f, System.Drawing.FontStyle.Bold, Magenta));
            plano.Controls.Add(Rotulo(paraEnviar
                ? "Para mandar a print pra nuvem, escolha como usar:"
                : "Aperte " + tecla + " para tirar print. Antes, escolha como usar:", 11f));

            plano.Controls.Add(Botao("Entrar com Google", true, Opcao.Google));
            plano.Controls.Add(Rotulo("Grátis: até 200 prints guardadas, com galeria em soltevik.example/printdude. Cada print fica guardada por 1 ano.", 9f));

            plano.Controls.Add(Botao("Usar como visitante", false, Opcao.Visitante));
            plano.Controls.Add(Rotulo("Atenção: como visitante, a print fica salva no seu computador e ganha um link na nuvem que é APAGADO DEPOIS DE 30 DIAS.", 9f, System.Drawing.FontStyle.Bold));

            var links = new LinkLabel
            {
                Text = "Política de privacidade · Termos de uso", AutoSize = true,
                LinkColor = Magenta,
                ActiveLinkColor = Lilas,
                Margin = new Padding(0, 6, 0, 0),
            };
            // A new LinkLabel starts with one link spanning its whole text; clearing it first
            // keeps the two ranged links below from overlapping it.
            links.Links.Clear();
            links.Links.Add(0, "Política de privacidade".Length, "https://soltevik.example/printdude/privacidade");
            // The second link's start is found with IndexOf in Text, while the first assumes the
            // text begins with its phrase at offset 0.
            links.Links.Add(links.Text.IndexOf("Termos"), "Termos de uso".Length, "https://soltevik.example/printdude/termos");
            links.LinkClicked += (s, e) =>
            {
                // UseShellExecute hands the URL to the shell's default handler instead of trying
                // to run it as a program; any failure to open is ignored.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo((string)e.Link.LinkData) { UseShellExecute = true }); }
                catch { }
            };
            plano.Controls.Add(links);
            plano.Controls.Add(Rotulo("Os links das prints são públicos (quem tiver o link vê), longos e aleatórios. A equipe da SolteVik pode ver o que é enviado para moderação.", 8.5f));

            this.Controls.Add(plano);
        }

        // Botão principal = roxo; fundo = preto; letra = roxo clarinho; destaque = magenta.
        private static readonly System.Drawing.Color Noite = System.Drawing.Color.FromArgb(13, 1, 23);
        private static readonly System.Drawing.Color Lilas = System.Drawing.Color.FromArgb(236, 219, 243);
        private static readonly System.Drawing.Color Magenta = System.Drawing.Color.FromArgb(216, 40, 248);
        private static readonly System.Drawing.Color Roxo = System.Drawing.Color.FromArgb(139, 12, 232);

        /// <summary>
        /// Shared label factory: text wraps at 440 pixels, the color defaults to Lilas, and the
        /// bottom margin spaces the stacked items.
        /// </summary>
        internal static Label Rotulo(string t, float tam = 10f,
            System.Drawing.FontStyle e = System.Drawing.FontStyle.Regular, System.Drawing.Color? cor = null) =>
            new Label
            {
                Text = t, AutoSize = true, MaximumSize = new System.Drawing.Size(440, 0),
                Font = new System.Drawing.Font("Segoe UI", tam, e),
                ForeColor = cor ?? Lilas,
                Margin = new Padding(0, 0, 0, 10),
            };

        /// <summary>
        /// principal selects the purple fill with a magenta border; otherwise the fill matches the
        /// background and the border comes from Tema.RoxoFundo. Clicking stores o in Escolha and
        /// then closes, so the choice is set before the dialog returns.
        /// </summary>
        private Button Botao(string t, bool principal, Opcao o)
        {
            var b = new Button
            {
                Text = t, AutoSize = true, MinimumSize = new System.Drawing.Size(440, 44),
                FlatStyle = FlatStyle.Flat,
                BackColor = principal ? Roxo : Noite,
                ForeColor = System.Drawing.Color.White,
                Font = new System.Drawing.Font("Segoe UI", 11f, System.Drawing.FontStyle.Bold),
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 4, 0, 4),
            };
            b.FlatAppearance.BorderColor = principal
                ? Magenta
                : Tema.RoxoFundo;
            b.Click += (s, e) => {
                Escolha = o;
                Close();
            };
            return b;
        }

        public enum Opcao
        {
            Nada,
            Google,
            Visitante,
        }
    }

    /// <summary>Aviso de "enviando…"; não deixa o pc achar que travou.</summary>
    internal class Espera : Form
    {
        /// <summary>
        /// The title bar's close box appears only when a token source is given, so without one the
        /// user has no cancel route.
        /// </summary>
        public Espera(string texto, CancellationTokenSource cancelar)
        {
            this.Text = "PrintDude";
            this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = this.MinimizeBox = false;
            this.ControlBox = cancelar != null;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.TopMost = true;
            this.Padding = new Padding(20);
            this.Font = new System.Drawing.Font("Segoe UI", 10.5f);

            var plano = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
            plano.Controls.Add(new Label { Text = texto, AutoSize = true, MaximumSize = new System.Drawing.Size(380, 0), Margin = new Padding(0, 0, 0, 12) });

            // Marquee style animates without a progress value, since the length of the wait is
            // unknown.
            var barra = new ProgressBar { Style = ProgressBarStyle.Marquee, Width = 360, Height = 14 };
            plano.Controls.Add(barra);

            if (cancelar != null)
            {
                var b = new Button { Text = "Cancelar", AutoSize = true, Margin = new Padding(0, 12, 0, 0) };
                // Cancel runs here and again in FormClosing when Close() fires; calling Cancel
                // twice on a CancellationTokenSource is allowed.
                b.Click += (s, e) => { cancelar.Cancel(); Close(); };
                plano.Controls.Add(b);
                // Any close cancels the token, including a Close() called from code after the work
                // has finished.
                this.FormClosing += (s, e) => cancelar.Cancel();
            }

            this.Controls.Add(plano);
        }
    }
}
