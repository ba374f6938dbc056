using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrintDude
{
/// <summary>Campo de tecla do ajuste ("clique e aperte a nova tecla").</summary>
internal class CaixaTecla : TextBox
{
    Keys valor;
    public Keys Valor { get => valor; set { valor = value; Text = Ajustes.Nome(value); } }
    public event Action Gravando, Parou;
    public event Action<string> Recusou;

    public CaixaTecla()
    {
        ReadOnly = true; ShortcutsEnabled = false; Cursor = Cursors.Hand;
        TextAlign = HorizontalAlignment.Center;
        BackColor = Tema.Sobre; ForeColor = Color.White;
        BorderStyle = BorderStyle.FixedSingle;
    }
    /// <summary>
    /// Gravando lets the owner pause the live hotkeys while a new key is being pressed.
    /// </summary>
    protected override void OnEnter(EventArgs e) { base.OnEnter(e); Text = "aperte as teclas…"; BackColor = Tema.RoxoFundo; Gravando?.Invoke(); }
    protected override void OnLeave(EventArgs e) { base.OnLeave(e); Text = Ajustes.Nome(valor); BackColor = Tema.Sobre; Parou?.Invoke(); }

    /// <summary>
    /// Returning true for every key lets Tab, Enter and arrows be recorded as shortcuts instead of
    /// moving focus.
    /// </summary>
    protected override bool IsInputKey(Keys k) => true;   // sem isso o Tab troca de campo e o Enter some

    protected override void OnKeyDown(KeyEventArgs e)
    {
        e.SuppressKeyPress = true; e.Handled = true;
        // Plain Escape leaves the box without changing it; OnLeave then puts the saved name back.
        if (e.KeyCode == Keys.Escape && e.Modifiers == 0) { Parent?.SelectNextControl(this, true, true, true, true); return; }
        // Plain Delete or Backspace turns the shortcut off.
        if ((e.KeyCode == Keys.Delete || e.KeyCode == Keys.Back) && e.Modifiers == 0) { Valor = Keys.None; Text = "Nenhum"; return; }
        var k = e.KeyCode | e.Modifiers;
        if (e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.ShiftKey || e.KeyCode == Keys.Menu)
        {   // ainda só os modificadores: mostra as combinações possíveis, espera a tecla principal
            // Nome gives "Ctrl+Nenhum" here, so that suffix is removed and "+…" shows that a main
            // key is still expected.
            Text = Ajustes.Nome(e.Modifiers).Replace("+Nenhum", "") + "+…";
            return;
        }
        Aceitar(k);
    }

    // Print Screen pode não chegar no KeyDown — a gravação passa também no KeyUp.
    protected override void OnKeyUp(KeyEventArgs e)
    {
        // Only Print Screen is taken on KeyUp; other keys were already handled in OnKeyDown.
        e.Handled = true;
        if (e.KeyCode == Keys.Snapshot) Aceitar(Keys.Snapshot | e.Modifiers);
    }

    void Aceitar(Keys k)
    {
        if (!Ajustes.Aceitavel(k))
        { Recusou?.Invoke("Use Ctrl, Shift ou Alt junto (uma letra sozinha atrapalharia a digitação)."); return; }
        // Moving focus away fires OnLeave, which shows the new name and raises Parou.
        Valor = k; Parent?.SelectNextControl(this, true, true, true, true);
    }
}
}
