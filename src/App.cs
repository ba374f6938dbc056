/*
 * Runs the program as a tray application: the constructor builds the tray menu, registers hotkeys,
 * loads any stored session and starts two background threads that wait on the given handles and
 * pass work to the UI thread through a hidden control. A capture goes from Capturar through the
 * Captura dialog to copy, save-as, pin or upload, and EnviarImagem decides between a local save
 * and Enviar based on the session. The fields sessao, ajustes, fixadas, capturando and atualizando
 * are shared by the menu, the capture path and the update path. Exit goes through ExitThread,
 * whose override closes open forms before the loop ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PrintDude;

/// <summary>
/// Derives from ApplicationContext so the message loop runs without a main form; the tray icon is
/// the only UI that stays up.
/// </summary>
internal class App : ApplicationContext
{
    /// <summary>
    /// Its Text doubles as a status line (hint or "enviando…"), and Avisar shows balloons on it.
    /// </summary>
    private readonly NotifyIcon icone;
    /// <summary>
    /// Hidden control created only so background threads, hotkeys and menu handlers can BeginInvoke
    /// onto the UI thread that owns its handle.
    /// </summary>
    private readonly Control ui;
    private readonly Atalhos atalhos;
    /// <summary>
    /// Settings are read once here; toggles and dialogs change this same instance and write it back
    /// with Salvar.
    /// </summary>
    private readonly Ajustes ajustes = Ajustes.Ler();
    /// <summary>
    /// Captura windows currently pinned; a window removes itself on FormClosed, and while any
    /// remain, an update waits before applying.
    /// </summary>
    private readonly List<Captura> fixadas = new();
    /// <summary>
    /// The first tick comes 30 s after start; the tick then raises the interval to six hours.
    /// </summary>
    private readonly System.Windows.Forms.Timer relogioUpdate = new();
    /// <summary>
    /// Null means no account chosen yet; otherwise Visitante separates guest sessions from Google
    /// ones.
    /// </summary>
    private Sessao? sessao;
    /// <summary>
    /// Blocks a second Capturar while one runs, since the dialogs inside it pump messages and a
    /// hotkey or signal can arrive meanwhile; the update path also polls it.
    /// </summary>
    private bool capturando;
    /// <summary>
    /// Replaced by every shown balloon, so clicking a notice never opens the link of an earlier
    /// one.
    /// </summary>
    private string? linkDoAviso;
    /// <summary>
    /// Mirrors the Run registry value; only IniciarComWindows changes it, and only after the write
    /// succeeds.
    /// </summary>
    private bool iniciar;
    /// <summary>
    /// Set back to null on FormClosed so AbrirConfig knows to build a new window.
    /// </summary>
    private Configuracoes? janelaConfig;
    /// <summary>
    /// Assigned in the constructor before any handler can use them, hence the null! initializers.
    /// </summary>
    private ToolStripMenuItem itemConta = null!, itemEntrar = null!, itemSair = null!,
        itemAvisos = null!, itemAbrirLink = null!, itemIniciar = null!;
    /// <summary>
    /// True while ProcurarAtualizacao runs; it blocks overlapping checks and stops hotkey changes
    /// from overwriting the icon text.
    /// </summary>
    private bool atualizando;

    /// <summary>
    /// sinal is set once per capture request and sair once to close; silencioso skips the "aberto"
    /// notice, and atualizado shows the post-update notice.
    /// </summary>
    public App(EventWaitHandle sinal, EventWaitHandle sair, bool silencioso, bool atualizado)
    {
        ui = new Control();
        ui.CreateControl(); // cria o handle na thread certa

        // The check margin stays on so the three toggle items can show their check marks.
        var menu = new ContextMenuStrip
        {
            Renderer = new ToolStripProfessionalRenderer(new CoresMenu()),
            BackColor = Tema.Noite,
            ForeColor = Color.White,
            ShowImageMargin = false,
            ShowCheckMargin = true
        };
        // Posted with BeginInvoke so the capture runs after the click handler returns, not inside
        // it.
        var tirar = Item(menu, "Tirar print", (_, _) => ui.BeginInvoke(Capturar));
        tirar.Font = new Font(menu.Font, FontStyle.Bold);
        Item(menu, "Minhas prints (site)", (_, _) => Abrir("https://site-prints.example/printdude/galeria"));
        Item(menu, "Pasta das prints no PC", (_, _) =>
        {
            // If creating the configured folder throws, the fallback Guarda.PastaPrints is opened
            // instead.
            try { Directory.CreateDirectory(ajustes.Pasta); Abrir(ajustes.Pasta); }
            catch { Abrir(Guarda.PastaPrints); }
        });
        menu.Items.Add(new ToolStripSeparator());
        // Disabled item used as a label for the account state; AtualizarMenu sets its text.
        itemConta = new ToolStripMenuItem("…") { Enabled = false };
        menu.Items.Add(itemConta);
        itemEntrar = Item(menu, "Entrar com Google", (_, _) => EntrarGoogleModal());
        itemSair = Item(menu, "Sair da conta", (_, _) => SairDaConta());
        menu.Items.Add(new ToolStripSeparator());
        // Each toggle flips the setting and saves it at once; its check mark is refreshed when the
        // menu opens.
        itemAvisos = Item(menu, "Mostrar avisos", (_, _) => { ajustes.Avisos = !ajustes.Avisos; ajustes.Salvar(); });
        itemAbrirLink = Item(menu, "Abrir a print no navegador depois de enviar",
            (_, _) => { ajustes.AbrirLink = !ajustes.AbrirLink; ajustes.Salvar(); });
        // Passes the opposite of the current state, so one item both turns the option on and off.
        itemIniciar = Item(menu, "Abrir junto com o Windows", (_, _) => IniciarComWindows(!iniciar));
        menu.Items.Add(new ToolStripSeparator());
        // pedido: true makes the check report its result even when nothing new is found.
        Item(menu, $"Procurar atualização (versão {Instalacao.VersaoTexto})",
            async (_, _) => await ProcurarAtualizacao(pedido: true));
        Item(menu, "Configurações…", (_, _) => AbrirConfig());
        Item(menu, "Fechar o PrintDude", (_, _) => Fechar());
        // Recomputed on every opening, so the menu reflects session and setting changes made
        // elsewhere.
        menu.Opening += (_, _) =>
        {
            AtualizarMenu();
            itemAvisos.Checked = ajustes.Avisos;
            itemAbrirLink.Checked = ajustes.AbrirLink;
            itemIniciar.Checked = iniciar;
        };

        icone = new NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application,
            Text = "PrintDude",
            ContextMenuStrip = menu,
            Visible = true
        };
        // A left click captures right away; the right button is left to open the menu.
        icone.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) Capturar(); };
        icone.BalloonTipClicked += (_, _) => { if (linkDoAviso != null) Abrir(linkDoAviso); };

        // The returned flag is kept for the notice choice below.
        var liberou = Atalhos.LiberarPrintScreen(ajustes.Atalho1, ajustes.Atalho2);
        atalhos = new Atalhos(() => ui.BeginInvoke(Capturar), ajustes.Atalho1, ajustes.Atalho2);
        // The tooltip follows hotkey changes, except while an update is running.
        atalhos.Mudou += () => { if (!atualizando) icone.Text = Dica(); };
        icone.Text = Dica();

        // Print Screen: cada sinal recebido tira uma print
        new Thread(() =>
        {
            try
            {
                // Each wake of WaitOne posts one capture; any exception ends this background
                // thread quietly, and IsBackground keeps it from holding the process open.
                while (sinal.WaitOne())
                    if (ui.IsHandleCreated) ui.BeginInvoke(Capturar);
            }
            catch { }
        }) { IsBackground = true }.Start();
        // Pedido para fechar o programa
        new Thread(() =>
        {
            try
            {
                // Waits only once: the first signal closes the program.
                if (sair.WaitOne() && ui.IsHandleCreated) ui.BeginInvoke(Fechar);
            }
            catch { }
        }) { IsBackground = true }.Start();

        // 30000 ms for the first check; the Tick handler then sets 6 × 60 × 60 × 1000 = 21,600,000
        // ms, six hours.
        relogioUpdate.Interval = 30000;
        relogioUpdate.Tick += async (_, _) =>
        {
            relogioUpdate.Interval = 6 * 60 * 60 * 1000;
            // The setting is read on each tick, so turning it off takes effect without touching
            // the timer.
            if (ajustes.Atualizar) await ProcurarAtualizacao(pedido: false);
        };
        if (Instalacao.RodandoInstalado) relogioUpdate.Start();

        // Abrir junto com o Windows fica ligado de fábrica.
        // Depois disso, a escolha fica salva na configuração.
        var config = Guarda.Config();
        // A missing key means first run: the option is switched on, and that stores "1" in the
        // config.
        if (!config.ContainsKey("iniciar"))
            IniciarComWindows(true);
        else
        {
            iniciar = config["iniciar"] == "1";
            if (iniciar) IniciarComWindows(true); // mantém o caminho em dia
        }

        // The session loads without being awaited, so sessao stays null and the menu shows "Sem
        // conta" until CarregarSessao finishes and refreshes it.
        var refresh = Guarda.LerRefresh(out var visitante);
        if (refresh != null) _ = CarregarSessao(refresh, visitante);
        AtualizarMenu();
        // Only one notice is shown, chosen in this order: Print Screen freed (only with a stored
        // login), just updated, no stored login (welcome dialog, posted to the UI thread), then
        // the plain opening notice unless silent.
        if (liberou && refresh != null)
            Avisar("Print Screen agora abre o PrintDude",
                "Se ainda abrir a captura do Windows, reinicie o PC uma vez.");
        else if (atualizado)
            Avisar("PrintDude atualizado (" + Instalacao.VersaoTexto + ")",
                "Aperte " + atalhos.Descricao + " para tirar print.");
        else if (refresh == null)
            ui.BeginInvoke(() => BoasVindas(paraEnviar: false)); // na abertura: real ou visitante
        else if (!silencioso)
            Avisar("PrintDude aberto", "Aperte " + atalhos.Descricao + " para tirar print.");
    }

    // ---------------- menu / conta ----------------

    private async Task CarregarSessao(string refresh, bool visitante)
    {
        // A "sessao" error means the stored token was refused, so everything is forgotten. Any
        // other failure keeps a session built from the stored token and guest flag, so the account
        // still counts as connected; Email and Nome are then null and DescConta shows "Conectado
        // como Google".
        try
        {
            sessao = await Sessao.DeRefreshToken(refresh);
            Guarda.Salvar(sessao);
        }
        catch (ErroPD e) when (e.Codigo == "sessao") { sessao = null; Guarda.Apagar(); }
        catch { sessao = new Sessao { RefreshToken = refresh, Visitante = visitante }; }
        AtualizarMenu();
    }

    /// <summary>
    /// Three states: no session, guest, or Google account, with email preferred over name.
    /// </summary>
    private string DescConta() => sessao == null
        ? "Sem conta (você escolhe ao enviar a primeira print)"
        : sessao.Visitante
            ? "Visitante: os links somem em 30 dias"
            : "Conectado como " + (sessao.Email ?? sessao.Nome ?? "Google");

    private string Dica()
    {
        var d = "PrintDude · " + atalhos.Descricao;
        // A hint that would be 70 characters long is cut to its first 63.
        return d.Length <= 63 ? d : d.Substring(0, 63); // limite do NotifyIcon
    }

    private void AtualizarMenu()
    {
        itemConta.Text = DescConta();
        // Entrar stays visible for guests so they can switch to a Google account; Sair shows
        // whenever any session exists.
        itemEntrar.Visible = sessao == null || sessao.Visitante;
        itemSair.Visible = sessao != null;
        itemSair.Text = sessao?.Visitante == true ? "Sair do modo visitante" : "Sair da conta (deslogar)";
        // Keeps an open settings window in step with the same account state.
        if (janelaConfig is { IsDisposed: false })
            janelaConfig.AtualizarConta();
    }

    private void AbrirConfig()
    {
        // Only one settings window at a time; a second request brings the existing one forward.
        if (janelaConfig is { IsDisposed: false })
        {
            janelaConfig.Activate();
            return;
        }
        // The session is passed as delegates, so the window reads the live state instead of a copy
        // taken now.
        janelaConfig = new Configuracoes(ajustes, iniciar, atalhos, DescConta,
            () => sessao is { Visitante: false }, () => sessao?.Visitante == true);
        janelaConfig.Salvo += () =>
        {
            // The registry is written only when the choice differs from the current state.
            if (janelaConfig!.IniciarComWindows != iniciar) IniciarComWindows(janelaConfig.IniciarComWindows);
            // Run again because the saved settings may contain new hotkeys.
            if (Atalhos.LiberarPrintScreen(ajustes.Atalho1, ajustes.Atalho2))
                Avisar("Print Screen agora abre o PrintDude",
                    "Se ainda abrir a captura do Windows, reinicie o PC uma vez.");
            icone.Text = Dica();
        };
        janelaConfig.PedeEntrar += () => EntrarGoogleModal();
        janelaConfig.PedeSair += () => SairDaConta();
        janelaConfig.PedeAtualizar += async () => await ProcurarAtualizacao(pedido: true);
        // Each request closes the window before acting on it.
        janelaConfig.PedeDesinstalar += () => { janelaConfig.Close(); Desinstalar(); };
        janelaConfig.PedeFechar += () => { janelaConfig.Close(); Fechar(); };
        janelaConfig.PedePrint += () => { janelaConfig.Close(); ui.BeginInvoke(Capturar); };
        janelaConfig.FormClosed += (_, _) => janelaConfig = null;
        janelaConfig.Show();
        janelaConfig.Activate();
    }

    // Primeira print: pergunta se a pessoa quer entrar com Google ou usar como
    // visitante (os links somem em 30 dias).
    private bool BoasVindas(bool paraEnviar)
    {
        // Returns whether a session exists after the dialog; closing it without choosing returns
        // true only if one already existed.
        using var dialogo = new BoasVindas(atalhos.Descricao, paraEnviar);
        dialogo.ShowDialog();
        if (dialogo.Escolha == PrintDude.BoasVindas.Opcao.Google)
            return EntrarGoogleModal();
        if (dialogo.Escolha == PrintDude.BoasVindas.Opcao.Visitante)
            return EntrarVisitanteModal();
        return sessao != null; // só olhou o aviso: usa se já tiver entrado com Google antes
    }

    private bool EntrarVisitanteModal()
    {
        Exception? erro = null;
        using var espera = new Espera("Criando conta de visitante…", null);
        // Runs after the modal window appears. Closing the window ends ShowDialog, so the code
        // below runs only after creation finished or failed.
        espera.Shown += async (_, _) =>
        {
            try
            {
                sessao = await Sessao.NovoVisitante();
                Guarda.Salvar(sessao);
            }
            catch (Exception e) { erro = e; }
            espera.Close();
        };
        espera.ShowDialog();
        // Called even on failure, since sessao may have changed.
        AtualizarMenu();
        if (erro != null)
        {
            MessageBox.Show("Não deu para criar a conta de visitante agora. Confira a internet e tente de novo.\n\n"
                + erro.Message, "PrintDude");
            return false;
        }
        return true;
    }

    // Abre o navegador e espera a pessoa terminar de entrar
    private bool EntrarGoogleModal()
    {
        // The token stops the browser login when the wait window closes by any route; the window
        // also receives it.
        var cancelar = new CancellationTokenSource();
        Exception? erro = null;
        using var espera = new Espera("Termine de entrar no navegador que abriu.\nDepois clique em \"Conectar\".", cancelar);
        espera.Shown += async (_, _) =>
        {
            try
            {
                var refresh = await LoginNavegador.Entrar(cancelar.Token);
                // A null token leaves the current session as it was.
                if (refresh != null)
                {
                    sessao = await Sessao.DeRefreshToken(refresh);
                    Guarda.Salvar(sessao);
                }
            }
            catch (Exception e) { erro = e; }
            // The login can finish after the window was closed and the method's using already
            // disposed it.
            if (!espera.IsDisposed) espera.Close();
        };
        espera.ShowDialog();
        cancelar.Cancel();
        AtualizarMenu();
        if (erro != null)
        {
            MessageBox.Show("Não deu para entrar agora. Tente de novo.\n\n" + erro.Message, "PrintDude");
            return false;
        }
        if (sessao != null && !sessao.Visitante)
            Avisar("Conta conectada", "Suas prints vão para " + (sessao.Email ?? "a sua conta") + ".");
        // True only for a Google session; a guest session still counts as not signed in here.
        return sessao != null && !sessao.Visitante;
    }

    private void SairDaConta()
    {
        // Asks first, then clears the in-memory session and the stored data.
        if (sessao == null) return;
        var ok = MessageBox.Show(sessao.Visitante
            ? "Sair do modo visitante neste computador? Os links já enviados continuam valendo até completar 30 dias."
            : $"Sair da conta {sessao.Email} neste computador? Suas prints continuam na nuvem.",
            "PrintDude", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
        if (ok != DialogResult.OK) return;
        sessao = null;
        Guarda.Apagar();
        AtualizarMenu();
        Avisar("Você saiu", "Na próxima print o PrintDude pergunta se quer entrar com Google ou usar como visitante.");
    }

    // ---------------- captura ----------------

    private void Capturar()
    {
        if (capturando) return;
        capturando = true;
        try
        {
            // Prepara as prints fixadas primeiro, assim a janela delas não
            // aparece no tiro do monitor.
            if (fixadas.Count > 0)
            {
                // Loops over a snapshot so changes to fixadas during the calls can't break the
                // enumeration.
                foreach (var jaFixada in fixadas.ToArray())
                    jaFixada.AntesDaFoto();
                // DoEvents handles the pending window changes, and the 80 ms pause gives the
                // screen time to repaint before the copy.
                Application.DoEvents();
                System.Threading.Thread.Sleep(80);
            }

            // Left and Top can be negative; with a 1920-wide monitor left of the primary, Left is
            // -1920, and CopyFromScreen still draws into the bitmap starting at 0,0.
            var tela = SystemInformation.VirtualScreen; // todos os monitores
            using var bmp = new Bitmap(tela.Width, tela.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
                g.CopyFromScreen(tela.Left, tela.Top, 0, 0, tela.Size, CopyPixelOperation.SourceCopy);

            Bitmap? resultado = null;
            Captura visao = new Captura(bmp, tela, ajustes);
            bool virouFixada = false;
            Acao acao;
            string? legenda;
            try
            {
                visao.ShowDialog();
                acao = visao.Acao;
                legenda = visao.Legenda;
                // Saved after every dialog, since the dialog was given ajustes and may have
                // changed it.
                ajustes.Salvar();
                // Pinning happens only if the dialog allows it; a refused pin falls through to the
                // discard below.
                virouFixada = acao == Acao.Fixar && visao.PodeFixar;
                if (!virouFixada)
                    resultado = visao.Resultado(); // recorte já aplicado
            }
            finally
            {
                // A pinned dialog lives on as the pinned window, so only the other cases dispose
                // it; Fixar takes ownership.
                if (!virouFixada)
                    visao.Dispose();
            }

            if (virouFixada)
            {
                Fixar(visao);
                return;
            }

            if (resultado == null || acao == Acao.Nada || acao == Acao.Fixar)
            {
                resultado?.Dispose();
                return;
            }
            // Disposing here is fine for uploads, because EnviarImagem encodes the image to bytes
            // before any await.
            using (resultado)
            {
                if (acao == Acao.Copiar)
                {
                    Clipboard.SetImage(new Bitmap(resultado)); // a copy: Mono keeps the bitmap it is given, and this one is disposed
                    Avisar("Imagem copiada", "É só colar (Ctrl+V).", importante: false);
                    return;
                }
                if (acao == Acao.Salvar) { SalvarComo(resultado); return; }
                EnviarImagem(resultado, legenda);
            }
        }
        catch (Exception e)
        {
            MessageBox.Show("Algo deu errado na captura.\n\n" + e.Message, "PrintDude");
        }
        finally
        {
            capturando = false;
        }
    }

    /// <summary>
    /// The image is encoded first. With no session and no welcome choice, the print is only saved
    /// locally. The upload is started without awaiting; Enviar handles its own errors.
    /// </summary>
    private void EnviarImagem(Bitmap img, string? legenda)
    {
        var dados = Png(img, out var tipo);
        if (sessao == null && !BoasVindas(paraEnviar: true)) // primeira print: pergunta antes de enviar
        {
            Avisar("Print salva no computador", SalvarLocal(dados, tipo));
            return;
        }
        // sessao is non-null here: BoasVindas returns true only with a session set. Guests always
        // get a local copy.
        var local = ajustes.SalvarCopia || sessao!.Visitante ? SalvarLocal(dados, tipo) : null;
        _ = Enviar(dados, tipo, img.Width, img.Height, local, legenda);
    }

    private void Fixar(Captura c)
    {
        // Each request's image is disposed after it is handled; errors show a message instead of
        // escaping the event.
        c.PedidoFixada += (pedido, im, legenda) =>
        {
            try
            {
                using (im)
                {
                    if (pedido == Acao.Copiar)
                    {
                        Clipboard.SetImage(new Bitmap(im)); // a copy: Mono keeps the bitmap it is given
                        Avisar("Imagem copiada", "É só colar (Ctrl+V).", importante: false);
                    }
                    else if (pedido == Acao.Salvar)
                        SalvarComo(im, c);
                    else if (pedido == Acao.Enviar)
                        EnviarImagem(im, legenda);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Algo deu errado com a print fixada.\n\n" + e.Message, "PrintDude");
            }
        };
        c.FormClosed += (_, _) => fixadas.Remove(c);
        // If pinning throws, the form is disposed here, since Capturar skipped disposal, and the
        // error goes back to Capturar's handler.
        try { c.VirarFixada(); }
        catch { c.Dispose(); throw; }
        fixadas.Add(c);
    }

    /// <summary>
    /// Keeps PNG up to 8 MiB (8,388,608 bytes). Larger images become JPEG, tried at quality 92, 84,
    /// 76, 68 and 60, returning the first that fits; if 84 is 9 MB and 76 is 7.5 MB, the 76 result
    /// is returned.
    /// </summary>
    private static byte[] Png(Bitmap img, out string tipo)
    {
        byte[] dados;
        using (var ms = new MemoryStream())
        {
            img.Save(ms, ImageFormat.Png);
            dados = ms.ToArray();
        }
        if (dados.Length <= 8 * 1024 * 1024)
        {
            tipo = "image/png";
            return dados;
        }
        tipo = "image/jpeg";
        var jpeg = System.Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.MimeType == "image/jpeg")!;
        for (var q = 92L; q >= 60; q -= 8)
        {
            using var ms = new MemoryStream();
            using var p = new EncoderParameters(1);
            p.Param[0] = new EncoderParameter(Encoder.Quality, q);
            img.Save(ms, jpeg, p);
            // The q <= 60 test makes the last pass return even when it is still too large.
            if (ms.Length <= 8 * 1024 * 1024 || q <= 60) return ms.ToArray();
        }
        throw new InvalidOperationException();
    }

    private string SalvarLocal(byte[] dados, string tipo)
    {
        // The timestamp goes down to the second, and the extension follows the chosen type.
        var nome = $"PrintDude_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.{(tipo == "image/png" ? "png" : "jpg")}";
        string pasta;
        // If the configured folder can't be created, the file goes to Guarda.PastaPrints; the path
        // is returned for the notice.
        try { pasta = ajustes.Pasta; Directory.CreateDirectory(pasta); }
        catch { pasta = Guarda.PastaPrints; }
        var caminho = Path.Combine(pasta, nome);
        File.WriteAllBytes(caminho, dados);
        return caminho;
    }

    private void SalvarComo(Bitmap img, IWin32Window? dono = null)
    {
        using var d = new SaveFileDialog
        {
            Filter = "Imagem PNG|*.png|Imagem JPEG|*.jpg",
            FileName = $"PrintDude_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.png",
            InitialDirectory = ajustes.Pasta
        };
        if (d.ShowDialog(dono) != DialogResult.OK) return;
        // Filter index 2 is the JPEG entry; any other choice saves PNG, whatever extension was
        // typed.
        img.Save(d.FileName, d.FilterIndex == 2 ? ImageFormat.Jpeg : ImageFormat.Png);
        Avisar("Print salva", d.FileName, importante: false);
    }

    private async Task Enviar(byte[] dados, string tipo, int w, int h, string? local, string? legenda)
    {
        // Shown until the finally block restores the hint.
        icone.Text = "PrintDude · enviando…";
        try
        {
            var r = await Nuvem.Enviar(sessao!, dados, tipo, w, h, legenda);
            Guarda.Salvar(sessao!); // o servidor pode ter girado o refresh_token
            Clipboard.SetText(r.Link);
            var extra = sessao!.Visitante ? "\nVisitante: este link é apagado depois de 30 dias." : "";
            // If the server reports a deletion, the near-limit warning is skipped; otherwise
            // Google accounts ask for a total, and a failed query counts as 0, so a total of 150
            // or more adds the warning.
            if (r.Apagou != null) extra += "\nSua conta estava com 200 prints: a mais antiga foi apagada.";
            else if (!sessao.Visitante)
            {
                long total = 0;
                try { total = await Nuvem.Total(sessao!); } catch { }
                if (total >= 150)
                    extra += "\nVocê está chegando no limite de 200 prints. Entre e apague as antigas, ou elas serão apagadas automaticamente ao printar novas imagens.";
            }
            // Important notices appear even with Avisos off: guest links, deletions and limit
            // warnings.
            Avisar("Link copiado!", r.Link + extra, importante: sessao!.Visitante || r.Apagou != null || extra.Contains("200 prints"), link: r.Link);
            if (ajustes.AbrirLink) Abrir(r.Link);
        }
        catch (ErroPD e) when (e.Codigo == "sessao")
        {
            sessao = null;
            Guarda.Apagar();
            AtualizarMenu();
            // Local() saves the print now unless EnviarImagem already kept a copy.
            Avisar("Entre de novo", "Sua sessão venceu. A print ficou salva no PC: " + Local(), importante: true);
        }
        catch (Exception e)
        {
            Local();
            // Only ErroPD messages reach the user; other errors get a generic internet hint.
            Avisar("Não deu para enviar", (e is ErroPD ? e.Message : "Confira a internet.") + "\nA print ficou salva no PC.",
                importante: true);
        }
        finally
        {
            icone.Text = Dica();
        }

        // ??= caches the path, so a guest upload that fails doesn't write a second file.
        string Local() => local ??= SalvarLocal(dados, tipo);
    }

    private void Avisar(string titulo, string texto, bool importante = true, string? link = null)
    {
        // Minor notices respect the Avisos toggle; important ones always show.
        if (!importante && !ajustes.Avisos) return;
        // A click on the balloon opens only the link of the notice it shows.
        linkDoAviso = link;
        icone.BalloonTipTitle = titulo;
        // Text is cut to 250 characters before the balloon is shown for 6000 ms.
        icone.BalloonTipText = texto.Length > 250 ? texto.Substring(0, 250) : texto;
        icone.ShowBalloonTip(6000);
    }

    private static void Abrir(string alvo)
    {
        // Shell execution opens links and folders with their default handler; failures are
        // ignored.
        try { Process.Start(new ProcessStartInfo(alvo) { UseShellExecute = true }); } catch { }
    }

    private void IniciarComWindows(bool sim)
    {
        try
        {
            // The path is quoted so spaces in it survive; --bandeja is passed on startup.
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                if (sim)
                    k.SetValue("PrintDude", "\"" + Application.ExecutablePath + "\" --bandeja");
                else
                    k.DeleteValue("PrintDude", throwOnMissingValue: false);
            }
            // The config and field change only after the registry write succeeds.
            Guarda.Config("iniciar", sim ? "1" : "0");
            iniciar = sim;
        }
        catch { } // sem permissão: segue do jeito que estava
    }

    // ---------------- atualizar ----------------

    private async Task ProcurarAtualizacao(bool pedido)
    {
        // pedido false is the silent timer check: it reports nothing unless an update is being
        // applied.
        if (atualizando) return;
        atualizando = true;
        try
        {
            var nova = await Atualizador.Verificar();
            // A version equal to or older than the running one counts as up to date.
            if (nova == null || nova.Versao <= Instalacao.Versao)
            {
                if (pedido) Avisar("PrintDude em dia", "Você já tem a versão mais nova (" + Instalacao.VersaoTexto + ").");
                return;
            }
            if (!Instalacao.RodandoInstalado)
            {
                if (pedido) Abrir("https://site-prints.example/printdude"); // dev: baixa pelo site
                return;
            }
            var novo = await Atualizador.Baixar(nova);
            // Não fecha no meio de uma captura ou com print fixada na tela
            while (capturando || fixadas.Count > 0)
                await Task.Delay(2000);
            // Hotkeys are released and the icon hidden before the update is applied and the loop
            // ends.
            atalhos.Dispose();
            icone.Visible = false;
            Atualizador.Aplicar(novo);
            ExitThread();
        }
        catch (Exception e)
        {
            if (pedido) Avisar("Não deu para atualizar", e.Message);
        }
        finally { atualizando = false; }
    }

    /// <summary>
    /// Asks first, then uninstalls and exits through Fechar.
    /// </summary>
    private void Desinstalar()
    {
        var ok = MessageBox.Show(
            "Desinstalar o PrintDude deste computador?\n\nSuas prints continuam na nuvem e na pasta Imagens\\PrintDude.",
            "PrintDude", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
        if (ok != DialogResult.OK) return;
        Instalacao.Desinstalar();
        Fechar();
    }

    private void Fechar()
    {
        // Hides the icon so it doesn't linger in the tray, and releases the hotkeys before the
        // exit.
        icone.Visible = false;
        atalhos.Dispose();
        ExitThread();
    }

    // Windows disposes the thread's windows on ExitThread. Mono leaves an open dialog running and
    // quits only from the outer loop, so the windows close first and the exit comes a moment later.
    protected override void ExitThreadCore()
    {
        // ToList takes a snapshot, since closing forms removes them from OpenForms.
        foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
        var depois = new System.Windows.Forms.Timer { Interval = 100 };
        // One-shot: the timer disposes itself on its first tick, 100 ms later, and then ends the
        // loop.
        depois.Tick += (_, _) => { depois.Dispose(); base.ExitThreadCore(); };
        depois.Start();
    }

    /// <summary>
    /// Adds an item in white to match the dark menu and returns it for callers that update it
    /// later.
    /// </summary>
    private static ToolStripMenuItem Item(ContextMenuStrip menu, string texto, EventHandler ao)
    {
        var i = new ToolStripMenuItem(texto, null, ao) { ForeColor = Color.White };
        menu.Items.Add(i);
        return i;
    }
}
