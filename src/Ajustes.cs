/*
 * Holds every user setting with its default, reads and writes them as string pairs through
 * Guarda.Config, and formats and checks hotkey combinations. Ler starts from the defaults and
 * replaces each value only when its stored key exists and parses, so a missing or malformed entry
 * falls back silently. Salvar writes the same keys in the same text form that Ler expects. Nome
 * and Aceitavel work on a key code with its modifier flags combined, as the key boxes and hotkey
 * registration use them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace PrintDude
{
/// <summary>
/// Tudo que o usuário pode mudar.
/// </summary>
internal class Ajustes
{
    public Keys Atalho1 = PadraoAtalho1, Atalho2 = PadraoAtalho2;
    public bool Avisos = true, SalvarCopia = true, Atualizar = true;
    public int TamFonte = 20, Cor = PadraoCor;
    public EstiloBorrar Borrar = EstiloBorrar.Blocos;
    public Dictionary<Ferramenta, int> Espessuras = PadraoEspessuras();
    public string Pasta = PadraoPasta;

    public static readonly Keys PadraoAtalho1 = Keys.Snapshot;
    public static readonly Keys PadraoAtalho2 = Keys.X | Keys.Shift | Keys.Control;
    public bool AbrirLink = false;
    public bool Legenda = false;
    public const int PadraoFonte = 20;
    public int FundoTexto = 0;

    public static string PadraoPasta =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "PrintDude");

    /// <summary>
    /// A property, not a stored value, so it reads the first palette entry each time and keeps it
    /// as an ARGB int, which is the form saved to config.
    /// </summary>
    public static int PadraoCor => Menus.Paleta[0].ToArgb();
    /// <summary>
    /// Returns a new dictionary on each call, so instances and resets never share one mutable map.
    /// </summary>
    public static Dictionary<Ferramenta, int> PadraoEspessuras() => new Dictionary<Ferramenta, int>
    {{Ferramenta.Caneta, 4}, {Ferramenta.MarcaTexto, 18}, {Ferramenta.Linha, 4}, {Ferramenta.Seta, 4},
     {Ferramenta.Retangulo, 4}};
    public void RestaurarDesenho()
    {
        // Resets only the drawing options. Shortcuts, folder and on/off flags stay as they are.
        TamFonte = PadraoFonte; Cor = PadraoCor; FundoTexto = 0; Espessuras = PadraoEspessuras();
    }

    static Keys Tecla(Dictionary<string, string> c, string k, Keys padrao) =>
        c.TryGetValue(k, out var v) && int.TryParse(v, out var n) ? (Keys)n : padrao;
    /// <summary>
    /// When the key is present, any text other than "1" counts as false, including "true".
    /// </summary>
    static bool Sim(Dictionary<string, string> c, string k, bool padrao) =>
        c.TryGetValue(k, out var v) ? v == "1" : padrao;
    static int Num(Dictionary<string, string> c, string k, int padrao) =>
        c.TryGetValue(k, out var v) && int.TryParse(v, out var n) ? n : padrao;

    public static Ajustes Ler()
    {
        var c = Guarda.Config();
        var a = new Ajustes
        {
            Atalho1 = Tecla(c, "atalho1", PadraoAtalho1), Atalho2 = Tecla(c, "atalho2", PadraoAtalho2),
            Avisos = Sim(c, "avisos", true), AbrirLink = Sim(c, "abrirLink", false),
            SalvarCopia = Sim(c, "salvarCopia", true),
            Atualizar = Sim(c, "atualizar", true),
            Legenda = Sim(c, "legenda", false), TamFonte = Num(c, "fonte", PadraoFonte),
            Cor = Num(c, "cor", PadraoCor), FundoTexto = Num(c, "fundoTexto", 0),
            Borrar = c.TryGetValue("estiloBorrar", out var b) && b == "runas" ? EstiloBorrar.Runas : EstiloBorrar.Blocos,
        };
        // The keys are copied to a list first because assigning into the dictionary while
        // enumerating its Keys would throw. Only tools in the default set are read, so a stored
        // "esp." entry for any other tool is ignored.
        foreach (var f in new List<Ferramenta>(a.Espessuras.Keys))
            a.Espessuras[f] = Num(c, "esp." + f.ToString(), a.Espessuras[f]);
        // An empty or blank stored folder keeps the default under My Pictures.
        if (c.TryGetValue("pasta", out var p) && !string.IsNullOrWhiteSpace(p)) a.Pasta = p;
        return a;
    }

    public void Salvar()
    {
        Guarda.Config("atalho1", ((int)Atalho1).ToString());
        Guarda.Config("atalho2", ((int)Atalho2).ToString());
        Guarda.Config("avisos", Avisos ? "1" : "0");
        Guarda.Config("abrirLink", AbrirLink ? "1" : "0");
        Guarda.Config("salvarCopia", SalvarCopia ? "1" : "0");
        Guarda.Config("atualizar", Atualizar ? "1" : "0");
        Guarda.Config("legenda", Legenda ? "1" : "0");
        Guarda.Config("fonte", TamFonte.ToString());
        Guarda.Config("cor", Cor.ToString());
        Guarda.Config("fundoTexto", FundoTexto.ToString());
        Guarda.Config("estiloBorrar", Borrar == EstiloBorrar.Runas ? "runas" : "blocos");
        foreach (var e in Espessuras) Guarda.Config("esp." + e.Key, e.Value.ToString());
        // A null folder is saved as empty text, which Ler then replaces with the default.
        Guarda.Config("pasta", Pasta ?? "");
    }

    /// <summary>"Ctrl+Shift+X" ou "Nenhum" — é o que aparece nas caixas de tecla.</summary>
    public static string Nome(Keys k)
    {
        if (k == Keys.None) return "Nenhum";
        var partes = new List<string>();
        if ((k & Keys.Control) != 0) partes.Add("Ctrl");
        if ((k & Keys.Shift) != 0) partes.Add("Shift");
        if ((k & Keys.Alt) != 0) partes.Add("Alt");
        // Masks off the modifier flags so the comparisons below see only the main key.
        var b = k & Keys.KeyCode;
        string t = b == Keys.Snapshot ? "Print Screen"
            : b == Keys.Pause ? "Pause"
            : b == Keys.Scroll ? "Scroll Lock"
            : b == Keys.Insert ? "Insert"
            : b == Keys.Oemtilde ? "'"
            : b >= Keys.D0 && b <= Keys.D9 ? ((char)('0' + (b - Keys.D0))).ToString()
            : b >= Keys.NumPad0 && b <= Keys.NumPad9 ? "Num " + (b - Keys.NumPad0)
            : b.ToString();
        partes.Add(t);
        return string.Join("+", partes);
    }

    /// <summary>Só aceita tecla principal SOZINHA quando ela já dispara algo
    /// (Print Screen, F1..F24) ou combinada — letras e números sozinhos seriam
    /// disparados toda vez que alguém digita.</summary>
    public static bool Aceitavel(Keys k)
    {
        // A bare modifier is rejected even when other modifiers are held, because it has no main
        // key to fire on.
        switch (k & Keys.KeyCode)
        {
            case Keys.None: case Keys.ControlKey: case Keys.ShiftKey: case Keys.Menu:
            case Keys.LWin: case Keys.RWin: return false;
        }
        // Any modifier makes the combination acceptable, so Ctrl+A passes while A alone falls
        // through and fails.
        if ((k & Keys.Modifiers) != 0) return true;
        var b = k & Keys.KeyCode;
        return b == Keys.Snapshot || b == Keys.Pause || b == Keys.Scroll || b == Keys.Insert
            || (b >= Keys.F1 && b <= Keys.F24);
    }
}
}
