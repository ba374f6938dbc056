using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PrintDude
{
/// <summary>
/// Atalhos de tecla do Windows (RegisterHotKey). Funcionam com a janela do
/// PrintDude totalmente escondida. Se a tecla estiver ocupada o programa não
/// quebra: segue com os que deu certo e avisa onde estão.
/// </summary>
internal class Atalhos : NativeWindow, IDisposable
{
    /// <summary>
    /// MOD_NOREPEAT makes holding the key fire once instead of repeating.
    /// </summary>
    const uint MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4, MOD_NOREPEAT = 0x4000;
    [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr h, int id, uint mod, uint vk);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr h, int id);

    readonly Action acao;
    public event Action Mudou;
    bool pausado;
    readonly Keys[] teclas = new Keys[2];
    readonly bool[] ok = new bool[2];

    public Atalhos(Action acao, Keys a, Keys b)
    {
        this.acao = acao;
        // A bare NativeWindow handle gets WM_HOTKEY even when no form is visible.
        CreateHandle(new CreateParams { Caption = "" });   // janela sem forma, só pra ouvir WM_HOTKEY
        // Se outro programa soltar a tecla, dentro de 15s o PrintDude volta a
        // tomar o atalho sozinho.
        tentar.Tick += (s, e) => { if (!pausado && Faltando()) { Registrar(); Mudou?.Invoke(); } };
        // The 15 s retry only tries keys that are set but not taken, and is skipped while paused.
        tentar.Interval = 15000; tentar.Start();
        Definir(a, b);
    }
    readonly System.Windows.Forms.Timer tentar = new System.Windows.Forms.Timer();

    bool Faltando()
    {
        for (int i = 0; i < 2; i++) if (teclas[i] != Keys.None && !ok[i]) return true;
        return false;
    }

    public void Definir(Keys a, Keys b)
    {
        Soltar();
        // Registering the same key under both ids would fail on the second one and show a false
        // error.
        teclas[0] = a; teclas[1] = b == a ? Keys.None : b;   // a mesma tecla duas vezes: conta uma só
        if (!pausado) Registrar();
        Mudou?.Invoke();
    }

    void Registrar()
    {
        for (int i = 0; i < 2; i++)
        {
            // Keys already held are skipped, so calling Registrar again (timer, TentarAgora) never
            // registers twice.
            if (teclas[i] == Keys.None || ok[i]) continue;
            uint mod = MOD_NOREPEAT;
            if ((teclas[i] & Keys.Control) != 0) mod |= MOD_CONTROL;
            if ((teclas[i] & Keys.Shift) != 0) mod |= MOD_SHIFT;
            if ((teclas[i] & Keys.Alt) != 0) mod |= MOD_ALT;
            // Hotkey ids are 1 and 2, slot index + 1, and Soltar uses the same numbers; Keys
            // modifier bits are mapped to MOD_* because the API takes them apart from the key
            // code.
            ok[i] = RegisterHotKey(Handle, i + 1, mod, (uint)(teclas[i] & Keys.KeyCode));
        }
    }
    void Soltar()
    {
        // ok is cleared even when nothing was registered, so the next Registrar tries every slot
        // again.
        for (int i = 0; i < 2; i++) { if (ok[i]) UnregisterHotKey(Handle, i + 1); ok[i] = false; }
    }

    public void Pausar() { pausado = true; Soltar(); }   // gravando a tecla nova, não pode disparar a antiga
    public void Retomar() { pausado = false; Registrar(); Mudou?.Invoke(); }

    /// <summary>Tenta ganhar a tecla de novo na hora (botão "Tentar de novo").</summary>
    public void TentarAgora() { Registrar(); Mudou?.Invoke(); }

    /// <summary>Quando um dos atalhos é Print Screen, desliga a opção do Windows
    /// "Usar a tecla Print Screen para abrir a captura de tela"
    /// (PrintScreenKeyForSnippingEnabled = 0), para que nada dispute a tecla.
    /// Devolve true se desligou algo.</summary>
    public static bool LiberarPrintScreen(Keys a, Keys b)
    {
        if (a != Keys.Snapshot && b != Keys.Snapshot) return false;
        try
        {
            using (var chave = Registry.CurrentUser.CreateSubKey(@"Control Panel\Keyboard"))
            {
                // Returns false when the value is already 0, so the caller only reports a change
                // that really happened.
                if (chave.GetValue("PrintScreenKeyForSnippingEnabled") is int v && v == 0)
                    return false;                              // já estava desligado
                chave.SetValue("PrintScreenKeyForSnippingEnabled", 0, RegistryValueKind.DWord);
                return true;
            }
        }
        catch { return false; }                                // sem permissão de gravar
    }

    /// <summary>null: essa tecla está desligada. true/false: se o Windows aceitou.</summary>
    public bool? Estado(int i) => teclas[i] == Keys.None ? (bool?)null : ok[i];

    public string Descricao
    {
        get
        {
            var l = new System.Collections.Generic.List<string>();
            for (int i = 0; i < 2; i++) if (ok[i]) l.Add(Ajustes.Nome(teclas[i]));
            // With no key registered, the text points the user to the icon as the way to capture.
            return l.Count != 0 ? string.Join(" ou ", l) : "o ícone do PrintDude";
        }
    }

    protected override void WndProc(ref Message m)
    {
        // A WM_HOTKEY that is still queued after Pausar is ignored too.
        if (m.Msg == 0x0312 && !pausado) acao();   // WM_HOTKEY
        base.WndProc(ref m);
    }

    /// <summary>
    /// The timer is stopped first so it cannot register keys again after they are released.
    /// </summary>
    public void Dispose()
    {
        tentar.Dispose(); Soltar();
        // Mono can't destroy a bare NativeWindow (it takes it for a control's); the handle is let go.
        try { DestroyHandle(); } catch (InvalidCastException) { ReleaseHandle(); }
    }
}
}
