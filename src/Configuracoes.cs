/*
 * Builds a settings window in code, as a top-down panel of titled sections whose controls start
 * from an Ajustes object and a start-with-Windows flag. Edits stay only in the controls until
 * Salvar runs Aplicar, which checks the folder, copies the values back into Ajustes, saves them,
 * gives the new keys to Atalhos and raises Salvo. Cancelar just closes and drops every change. The
 * shortcut boxes pause the global hotkeys while they record, and the status labels follow
 * Atalhos.Mudou until the form closes. Account, update, uninstall, quit and capture requests are
 * not carried out here but raised as events for the owner.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PrintDude;

// As configurações: janela simples, desenhada a mão no tema do PrintDude.
// Daqui o usuário muda, sem precisar editar arquivo:
//   - os atalhos (com detector que mostra se outro programa já pegou a tecla)
//   - se quer ver o aviso "Link copiado!", se abre a print no navegador
//   - se guarda uma cópia de cada print em uma pasta do computador
//   - se o PrintDude abre junto com o Windows, se atualiza sozinho
// Restaurar padrões zera tudo.
internal class Configuracoes : Form
{
    /// <summary>
    /// Hotkey manager used three ways: paused and resumed around recording, asked for each key's
    /// status, and given the new keys after a successful save.
    /// </summary>
    private readonly Atalhos atalhos;
    private readonly Func<string> descConta;   // texto que descreve a conta
    private readonly Func<bool> logado;     // tem conta Google de verdade (não é visitante)
    private readonly CaixaTecla t1 = new(), t2 = new();
    private readonly Label st1 = new(), st2 = new(), aviso = new(), conta = new();
    private readonly CheckBox cbAvisos, cbAbrirLink, cbCopia, cbIniciar, cbAtualizar;
    private readonly TextBox pasta = new();
    /// <summary>
    /// Set only by Restaurar and read only in Aplicar, so the drawing defaults come back only if
    /// the user then saves; Cancelar leaves them as they were.
    /// </summary>
    private bool restaurarDesenho;   // o botão restaura também a cor, o tamanho do texto e as espessuras
    private readonly Button btConta, btSairVisitante;
    private readonly Func<bool> visitante;   // está em modo visitante?

    public event Action? Salvo;
    public event Action? PedeEntrar;     // abrir login Google
    public event Action? PedeSair;       // sair da conta / ir pro login
    public event Action? PedeAtualizar;     // procurar atualização agora
    public event Action? PedeDesinstalar;     // mostrar a tela de desinstalar
    public event Action? PedeFechar;
    public event Action? PedePrint;     // tirar print agora (teste sem tecla)

    /// <summary>
    /// Nothing is written to the Ajustes object here; it is captured by the Salvar handler and
    /// changed only when Aplicar succeeds.
    /// </summary>
    public Configuracoes(Ajustes a, bool iniciarComWindows, Atalhos atalhos, Func<string> descConta, Func<bool> logado, Func<bool> visitante)
    {
        this.atalhos = atalhos;
        this.descConta = descConta;
        this.logado = logado;
        this.visitante = visitante;
        Text = "PrintDude · Configurações";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Tema.Noite; ForeColor = Tema.Lilas;
        Font = new Font("Segoe UI", 9.75f);
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;   // começa do tamanho do conteúdo
        Padding = new Padding(18);
        ShowInTaskbar = true; KeyPreview = true;

        var raiz = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        Controls.Add(raiz);

        Label Titulo(string s) => new() { Text = s, AutoSize = true, Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = Tema.Magenta, Margin = new Padding(0, 14, 0, 6) };
        Label Nota(string s) => new() { Text = s, AutoSize = true, MaximumSize = new Size(520, 0), ForeColor = Color.FromArgb(0xB8, 0xA8, 0xC8), Font = new Font("Segoe UI", 8.75f), Margin = new Padding(0, 0, 0, 4) };
        CheckBox Marca(string s, bool ch) => new() { Text = s, Checked = ch, AutoSize = true, ForeColor = Tema.Lilas, Margin = new Padding(0, 2, 0, 2) };
        FlowLayoutPanel Linha() => new() { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 2) };

        raiz.Controls.Add(new Label { Text = "PrintDude", AutoSize = true, Font = new Font("Segoe UI", 18f, FontStyle.Bold), ForeColor = Tema.Magenta, Margin = new Padding(0) });
        raiz.Controls.Add(Nota("Versão " + Instalacao.VersaoTexto + " · clique no ícone perto do relógio para tirar print; botão direito abre o menu rápido."));

        // ===== atalhos =====
        raiz.Controls.Add(Titulo("Atalhos para tirar print"));
        // The first tuple is the main shortcut and the second the extra one, matching Estado(0)
        // and Estado(1) in MostrarEstado and t1/t2 in Aplicar.
        foreach (var (rotulo, caixa, estado, teclaAtual) in new (string, CaixaTecla, Label, Keys)[]
                 { ("Principal", t1, st1, a.Atalho1), ("Extra", t2, st2, a.Atalho2) })
        {
            var linha = Linha();
            linha.Controls.Add(new Label { Text = rotulo, Width = 80, ForeColor = Tema.Lilas, TextAlign = ContentAlignment.MiddleLeft, Height = 26, Margin = new Padding(0, 2, 6, 0) });
            caixa.Width = 190;
            caixa.Valor = teclaAtual;
            caixa.Margin = new Padding(0, 2, 8, 0);
            // Hotkeys are paused while a box records, so pressing the current combination reaches
            // the box instead of firing a capture; Parou resumes them and clears the hint.
            caixa.Gravando += () => { atalhos.Pausar(); aviso.Text = "Aperte a combinação (Delete = nenhum, Esc = cancelar)."; };
            caixa.Parou += () => { atalhos.Retomar(); aviso.Text = ""; };
            caixa.Recusou += m => aviso.Text = m;
            linha.Controls.Add(caixa);
            estado.AutoSize = true; estado.Margin = new Padding(0, 6, 0, 0);
            linha.Controls.Add(estado);
            raiz.Controls.Add(linha);
        }
        aviso.AutoSize = true; aviso.ForeColor = Tema.Amarelo;
        aviso.MaximumSize = new Size(520, 0);
        raiz.Controls.Add(aviso);
        var linhaAtalhos = Linha();
        linhaAtalhos.Controls.Add(Botao("Tentar as teclas de novo", (_, _) => atalhos.TentarAgora()));
        linhaAtalhos.Controls.Add(Botao("Tirar print agora", (_, _) => PedePrint?.Invoke()));
        raiz.Controls.Add(linhaAtalhos);
        raiz.Controls.Add(Nota("Se uma tecla aparece \"em uso\", outro programa está com ela (Flameshot, Lightshot, Snipping Tool do Windows…). O PrintDude tenta de novo sozinho a cada 15 segundos. No Windows 11, a tecla Print Screen pode estar ligada à captura do Windows: Configurações → Acessibilidade → Teclado → desligue \"Usar a tecla Print Screen para abrir a captura de tela\"."));
        // Status labels are refreshed whenever the manager reports a change, for example after its
        // periodic retry.
        atalhos.Mudou += MostrarEstado;
        // Unsubscribing on close keeps the manager from calling into a disposed form;
        // MostrarEstado also returns early if the form is already disposed.
        FormClosed += (_, _) => atalhos.Mudou -= MostrarEstado;
        // First paint of the status labels, since Mudou may not fire while the window is open.
        MostrarEstado();

        // ===== o que fazer com a print enviada =====
        raiz.Controls.Add(Titulo("Depois de enviar"));
        raiz.Controls.Add(Nota("O link sempre vai copiado para você colar."));
        raiz.Controls.Add(cbAvisos = Marca("Mostrar aviso \"Link copiado!\"", a.Avisos));
        raiz.Controls.Add(cbAbrirLink = Marca("Abrir a print no navegador", a.AbrirLink));

        // ===== cópia local =====
        raiz.Controls.Add(Titulo("No computador"));
        raiz.Controls.Add(cbCopia = Marca("Guardar uma cópia de cada print enviada nesta pasta:", a.SalvarCopia));
        var linhaPasta = Linha();
        pasta.Text = a.Pasta;
        pasta.Width = 330;
        pasta.BackColor = Tema.Sobre; pasta.ForeColor = Color.White;
        pasta.BorderStyle = BorderStyle.FixedSingle;
        pasta.Margin = new Padding(0, 3, 6, 0);
        linhaPasta.Controls.Add(pasta);
        linhaPasta.Controls.Add(Botao("Escolher…", (_, _) =>
        {
            using var dlg = new FolderBrowserDialog { SelectedPath = pasta.Text, Description = "Pasta das prints do PrintDude" };
            if (dlg.ShowDialog(this) == DialogResult.OK) pasta.Text = dlg.SelectedPath;
        }));
        // The folder is created before opening so the shell has something to show; any error, such
        // as an invalid path, is swallowed and nothing opens.
        linhaPasta.Controls.Add(Botao("Abrir", (_, _) => { try { Directory.CreateDirectory(pasta.Text); Abrir(pasta.Text); } catch { } }));
        raiz.Controls.Add(linhaPasta);
        raiz.Controls.Add(Nota("Como visitante a cópia é sempre guardada (o link na nuvem some em 30 dias)."));

        // ===== o programa =====
        raiz.Controls.Add(Titulo("Programa"));
        raiz.Controls.Add(cbIniciar = Marca("Abrir junto com o Windows", iniciarComWindows));
        raiz.Controls.Add(cbAtualizar = Marca("Atualizar sozinho quando sair versão nova", a.Atualizar));
        var linhaPrograma = Linha();
        linhaPrograma.Controls.Add(Botao("Procurar atualização agora", (_, _) => PedeAtualizar?.Invoke()));
        // The uninstall button is added only when the program runs from its installed location.
        if (Instalacao.RodandoInstalado)
            linhaPrograma.Controls.Add(Botao("Desinstalar…", (_, _) => PedeDesinstalar?.Invoke()));
        linhaPrograma.Controls.Add(Botao("Fechar o PrintDude", (_, _) => PedeFechar?.Invoke()));
        raiz.Controls.Add(linhaPrograma);

        // ===== conta Google =====
        raiz.Controls.Add(Titulo("Conta"));
        conta.AutoSize = true; conta.ForeColor = Tema.Lilas;
        conta.Margin = new Padding(0, 0, 0, 4);
        raiz.Controls.Add(conta);
        var linhaConta = Linha();
        btConta = Botao("…", (_, _) =>
        {
            // The button acts on the current login state: signed in means sign out, otherwise sign
            // in. The refresh right after only reflects what the handlers finished synchronously.
            if (logado()) PedeSair?.Invoke(); else PedeEntrar?.Invoke();
            AtualizarConta();
        });
        linhaConta.Controls.Add(btConta);
        btSairVisitante = Botao("Sair do modo visitante", (_, _) => { PedeSair?.Invoke(); AtualizarConta(); });
        linhaConta.Controls.Add(btSairVisitante);
        linhaConta.Controls.Add(Botao("Minhas prints no site", (_, _) => Abrir("https://prints.example/printdude/galeria")));
        linhaConta.Controls.Add(Botao("Privacidade e termos", (_, _) => Abrir("https://prints.example/printdude/termos")));
        raiz.Controls.Add(linhaConta);
        AtualizarConta();

        // ===== rodapé =====
        var linhaFim = Linha();
        linhaFim.Margin = new Padding(0, 18, 0, 0);
        linhaFim.Controls.Add(Botao("Restaurar padrões", (_, _) => Restaurar()));
        linhaFim.Controls.Add(new Label { Width = 110 });   // espaço entre os dois grupos de botões
        // The window closes only when Aplicar returns true; with an unusable folder it stays open
        // and shows the message in the hint label.
        var salvar = Botao("Salvar", (_, _) => { if (Aplicar(a)) Close(); }, principal: true);
        linhaFim.Controls.Add(salvar);
        linhaFim.Controls.Add(Botao("Cancelar", (_, _) => Close()));
        raiz.Controls.Add(linhaFim);
        // With no accept button, pressing Enter in a field does not trigger Salvar.
        AcceptButton = null;   // Enter não salva por engano
    }

    /// <summary>
    /// Reads all three delegates on every call, so the text and buttons always reflect the current
    /// state. It is public, so the owner can call it again when a sign-in finishes later. The
    /// visitor exit button shows only in visitor mode.
    /// </summary>
    public void AtualizarConta()
    {
        conta.Text = descConta();
        btConta.Text = logado() ? "Sair da conta (deslogar)" : "Entrar com Google";
        btSairVisitante.Visible = visitante();
    }

    // Mostra, ao lado de cada atalho, se o Windows deixou registrado (✓), se outro programa
    // está com a tecla (⚠) ou se ele está desligado (sem marca).
    private void MostrarEstado()
    {
        if (IsDisposed) return;
        void Um(Label l, bool? e)
        {
            // Three states: null gives an empty label (shortcut off), true shows it working, false
            // shows it taken by another program. Null also gets the yellow colour, but with no
            // text it shows nothing.
            l.Text = e is null ? "" : (e == true ? "✓ funcionando" : "⚠ em uso por outro programa");
            l.ForeColor = e == true ? Color.FromArgb(0x5E, 0xE0, 0x8A) : Tema.Amarelo;
        }
        Um(st1, atalhos.Estado(0)); Um(st2, atalhos.Estado(1));
    }

    /// <summary>
    /// Resets only the controls, including start-with-Windows to checked; the Ajustes object is
    /// untouched until the user clicks Salvar.
    /// </summary>
    private void Restaurar()
    {
        t1.Valor = Ajustes.PadraoAtalho1; t2.Valor = Ajustes.PadraoAtalho2;
        cbAvisos.Checked = true; cbAbrirLink.Checked = false; cbCopia.Checked = true;
        cbAtualizar.Checked = true; cbIniciar.Checked = true;
        pasta.Text = Ajustes.PadraoPasta;
        restaurarDesenho = true;   // o botão Salvar restaura cor, tamanho do texto e espessuras
        aviso.Text = "Padrões restaurados (também cor, tamanho do texto e espessuras). Clique em Salvar para valer.";
    }

    /// <summary>
    /// Aplicar does not write this value; the owner reads it from the form itself.
    /// </summary>
    public bool IniciarComWindows => cbIniciar.Checked;

    private bool Aplicar(Ajustes a)
    {
        // CreateDirectory also checks the folder: an existing one is left alone, a missing one is
        // created, and an exception returns false before any setting is written, so a failed save
        // changes nothing.
        try { Directory.CreateDirectory(pasta.Text); }
        catch { aviso.Text = "Essa pasta não dá para usar. Escolha outra."; return false; }

        a.Atalho1 = t1.Valor; a.Atalho2 = t2.Valor;
        a.Avisos = cbAvisos.Checked; a.AbrirLink = cbAbrirLink.Checked;
        a.SalvarCopia = cbCopia.Checked; a.Atualizar = cbAtualizar.Checked;
        a.Pasta = pasta.Text;
        // Drawing defaults are restored before Salvar so that one save persists them along with
        // the other fields.
        if (restaurarDesenho) a.RestaurarDesenho();
        a.Salvar();
        // The hotkeys are registered again from the values just saved, so the keys in use match
        // what is stored.
        atalhos.Definir(a.Atalho1, a.Atalho2);
        // Raised only after saving and re-registering, so listeners see the final settings.
        Salvo?.Invoke();
        return true;
    }

    /// <summary>
    /// With shell execute, a folder path opens in the file browser and a web address in the default
    /// browser; any failure to launch is ignored.
    /// </summary>
    private static void Abrir(string u)
    {
        try { Process.Start(new ProcessStartInfo(u) { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// Shared button factory, also reachable from other forms. When principal is set it uses the
    /// purple fill with a magenta border; otherwise it uses the surface colour with a dark purple
    /// border. The handler is attached to Click.
    /// </summary>
    internal static Button Botao(string t, EventHandler c, bool principal = false)
    {
        var b = new Button
        {
            Text = t, AutoSize = true, FlatStyle = FlatStyle.Flat,
            BackColor = principal ? Tema.Roxo : Tema.Sobre, ForeColor = Color.White,
            Cursor = Cursors.Hand, Margin = new Padding(0, 2, 6, 2),
            Padding = new Padding(6, 2, 6, 2),
        };
        b.FlatAppearance.BorderColor = principal ? Tema.Magenta : Tema.RoxoFundo;
        b.Click += c;
        return b;
    }
}
