/*
 * Builds dark popup menus and dropdowns in code: a password field, command lists, stroke-width and
 * font-size pickers with drawn previews, and a color grid. Each public method builds either a
 * fresh ContextMenuStrip from Novo or a bare ToolStripDropDown hosting a layout panel. It wires
 * item clicks to the caller's callbacks, opens the menu through Mostrar, and on Closed schedules
 * disposal through BeginDispose. The static NoMouse position is the one shared state: TamanhoFonte
 * sets it around its nested Cores call so the color grid opens where the first menu opened, then
 * clears it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PrintDude {
  /// <summary>Menus de tema escuro construídos em código (ContextMenuStrip), igualmente para botão e clique direito.</summary>
  internal static class Menus {
    /// <summary>
    /// Cores places entry i at column i % 4, row i / 4, and row 4 holds the "Mais cores…" button.
    /// The palette must therefore stay at 16 entries or fewer.
    /// </summary>
    public static readonly Color[] Paleta = {
      Color.FromArgb(229, 28, 35), Color.FromArgb(255, 109, 0), Color.FromArgb(255, 194, 51),
      Color.FromArgb(255, 235, 59), Color.FromArgb(34, 197, 94), Color.FromArgb(0, 150, 136),
      Color.FromArgb(30, 136, 229), Color.FromArgb(63, 81, 181), Tema.Magenta,
      Tema.Roxo, Color.FromArgb(236, 64, 122), Color.FromArgb(121, 85, 72), Color.Black,
      Color.FromArgb(85, 85, 85), Color.FromArgb(170, 170, 170), Color.White,
    };

    /// <summary>Quando definido, os menus abrem neste controle e ponto em vez de acima do botão.</summary>
    public static (Control drop, Point local)? NoMouse;

    // The menus' fonts, made once: a strip or a control does not dispose the font it is given.
    static readonly Font Fonte = new Font("Segoe UI", 9.5f), FonteTitulo = new Font("Segoe UI", 9.5f, FontStyle.Bold),
      FonteCaixa = new Font("Segoe UI", 10.5f), FonteNota = new Font("Segoe UI", 8.5f), FonteBotao = new Font("Segoe UI", 9);

    /// <summary>
    /// Mono keeps a dropdown closed by a key or by code as the active menu until the next click,
    /// which a disposed one would break: there Senha and Cores leave theirs to the collector.
    /// </summary>
    static readonly bool NoMono = Type.GetType("Mono.Runtime") != null;

    /// <summary>
    /// ImageScalingSize matches the 44×22 previews drawn by Espessura; for example, esc 1.5 gives
    /// 66×33.
    /// </summary>
    static ContextMenuStrip Novo(float esc) {
      return new ContextMenuStrip {
        Renderer = new ToolStripProfessionalRenderer(new CoresMenu()) { RoundedEdges = false },
        BackColor = Tema.Noite, ForeColor = Color.White, ShowCheckMargin = true, ShowImageMargin = true,
        ImageScalingSize = new Size((int)(44 * esc), (int)(22 * esc)), Font = Fonte,
      };
    }

    /// <summary>
    /// The chosen overload matters only for placement. Anchoring at the button's corner with
    /// AboveRight makes the menu grow upward and rightward from the button.
    /// </summary>
    static void Mostrar(ToolStripDropDown m, Control botao) {
      if (NoMouse.HasValue) {
        m.Show(NoMouse.Value.drop, NoMouse.Value.local);
      } else {
        m.Show(botao, new Point(0, 0), ToolStripDropDownDirection.AboveRight);
      }
    }

    // ---------- Senha (embaralhagem) ----------

    /// <summary>Campo de senha: Enter ou clicar fora aplica o texto; Esc cancela.</summary>
    public static void Senha(Control botao, float esc, string atual, Action<string> pronto) {
      // The magenta dropdown with 1 px padding shows as a thin frame around the Noite-colored
      // panel it hosts.
      ToolStripDropDown dd = new ToolStripDropDown {
        BackColor = Tema.Magenta, Padding = new Padding(1), DropShadowEnabled = true,
      };
      // Both sizes scale with esc; esc 1.25 gives 12 px padding and a 300 px wide box.
      int pad = (int)(10 * esc), w = (int)(240 * esc);
      TableLayoutPanel corpo = new TableLayoutPanel {
        ColumnCount = 1, RowCount = 3, BackColor = Tema.Noite,
        Padding = new Padding(pad), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
      };
      corpo.Controls.Add(new Label {
        Text = "Senha do Embaralhar", ForeColor = Color.White, AutoSize = true,
        Font = FonteTitulo, Margin = new Padding(0, 0, 0, (int)(6 * esc)),
      }, 0, 0);
      TextBox caixa = new TextBox {
        Text = atual ?? "", UseSystemPasswordChar = true, Width = w,
        Font = FonteCaixa, BorderStyle = BorderStyle.FixedSingle,
        BackColor = Tema.Sobre, ForeColor = Color.White, Margin = Padding.Empty,
      };
      corpo.Controls.Add(caixa, 0, 1);
      // Capping the note at width w with height 0 makes it wrap to the box width and grow only
      // downward.
      corpo.Controls.Add(new Label {
        Text = "Vazia = sem senha. A mesma senha desembaralha. Enter confirma.",
        ForeColor = Color.FromArgb(184, 168, 200), Font = FonteNota,
        AutoSize = true, MaximumSize = new Size(w, 0), Margin = new Padding(0, (int)(6 * esc), 0, 0),
      }, 0, 2);
      // feito makes pronto run exactly once. aplicar closes the dropdown, which raises Closed, and
      // the flag set beforehand makes Closed skip its own call.
      bool feito = false;
      void aplicar(string valor) {
        if (feito) return;
        feito = true;
        dd.Close();
        pronto(valor);
      }
      caixa.KeyDown += delegate(object s, KeyEventArgs e) {
        // Suppressing the key keeps it out of the text box. Esc passes null, meaning cancel, which
        // differs from an empty string, meaning no password.
        if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; aplicar(caixa.Text); }
        else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; aplicar(null); }
      };
      // Focus is given once the dropdown is shown, and SelectAll lets typing replace the current
      // password outright.
      dd.Opened += delegate { caixa.Focus(); caixa.SelectAll(); };
      dd.Closed += delegate(object s, ToolStripDropDownClosedEventArgs e) {
        // This handles closes that bypass aplicar. A keyboard close reason counts as cancel
        // (null), while any other, such as a click outside, applies the typed text.
        if (!feito) { feito = true; pronto(e.CloseReason == ToolStripDropDownCloseReason.Keyboard ? null : caixa.Text); }
        if (!NoMono) BeginDispose(dd);
      };
      ToolStripControlHost host = new ToolStripControlHost(corpo) {
        Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = true,
      };
      dd.Items.Add(host);
      Mostrar(dd, botao);
    }

    // ---------- Comandos (Recortes / Fundo / Contorno) ----------

    /// <summary>Um item null em <paramref name="itens"/> insere um separador; se <paramref name="marcados"/> não é vazio, entram,
    /// acima dos itens, opções marcáveis.</summary>
    public static void Comandos(Control botao, float esc, IEnumerable<(string txt, bool ok, Action acao)?> itens,
      IList<(string txt, bool ok, Action acao)> marcados = null) {
      ContextMenuStrip m = Novo(esc);
      // The check margin appears only when marked options exist. The image margin is always hidden
      // because no item here carries an image.
      bool com = marcados != null && marcados.Count > 0;
      m.ShowCheckMargin = com; m.ShowImageMargin = false;
      if (com) {
        foreach (var it in marcados) {
          // For marked options ok means checked, whereas for plain items below ok means enabled.
          m.Items.Add(new ToolStripMenuItem(it.txt, null, delegate { it.acao(); }) { Checked = it.ok, ForeColor = Color.White });
        }
        m.Items.Add(new ToolStripSeparator());
      }
      foreach (var it in itens) {
        if (!it.HasValue) { m.Items.Add(new ToolStripSeparator()); continue; }
        m.Items.Add(new ToolStripMenuItem(it.Value.txt, null, delegate { it.Value.acao(); }) { Enabled = it.Value.ok, ForeColor = Color.White });
      }
      m.Closed += delegate { BeginDispose(m); };
      Mostrar(m, botao);
    }

    // ---------- Espessura (pincel / desenho) ----------

    public static void Espessura(Control botao, float esc, int[] opcoes, int atual, Color cor, bool marcaTexto, Action<int> escolher) {
      ContextMenuStrip m = Novo(esc);
      foreach (int larg in opcoes) {
        Bitmap bmp = new Bitmap((int)(44 * esc), (int)(22 * esc));
        using (Graphics g = Graphics.FromImage(bmp)) {
          g.SmoothingMode = SmoothingMode.AntiAlias;
          // The highlighter preview is translucent yellow with flat ends. Colors darker than
          // brightness 0.15, such as black, are drawn in Lilas so they stay visible on the dark
          // menu.
          Color corTraco = marcaTexto ? Color.FromArgb(150, Tema.Amarelo) : (cor.GetBrightness() < 0.15f ? Tema.Lilas : cor);
          // Width is capped at the bitmap height minus 2; at esc 1 the bitmap is 22 px tall, so
          // larg 30 draws a 20 px line.
          using (Pen caneta = new Pen(corTraco, Math.Min(bmp.Height - 2, larg * esc)) {
            StartCap = marcaTexto ? LineCap.Flat : LineCap.Round, EndCap = marcaTexto ? LineCap.Flat : LineCap.Round,
          }) {
            // The line runs across the bitmap's vertical middle, leaving 6 * esc on each side.
            g.DrawLine(caneta, 6 * esc, bmp.Height / 2f, bmp.Width - 6 * esc, bmp.Height / 2f);
          }
        }
        m.Items.Add(new ToolStripMenuItem(larg + " px", bmp, delegate { escolher(larg); }) { Checked = larg == atual, ForeColor = Color.White });
      }
      m.Closed += delegate { BeginDispose(m); };
      Mostrar(m, botao);
    }

    // ---------- Tamanho da fonte (nos Textos) ----------

    public static void TamanhoFonte(Control botao, Form dono, float esc, int[] opcoes, int atual, Color fundoAtual,
      Action<int> escolher, Action<Color> escolherFundo) {
      ContextMenuStrip m = Novo(esc);
      (Control drop, Point local)? onde = NoMouse;
      // This is enlarged to fit the 56×36 "Aa" previews and the Amostra swatches.
      m.ImageScalingSize = new Size((int)(56 * esc), (int)(36 * esc));
      foreach (int t in opcoes) {
        Bitmap bmp = new Bitmap((int)(56 * esc), (int)(36 * esc));
        using (Graphics g = Graphics.FromImage(bmp)) {
          g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
          // Preview size is capped at 26 before the 0.75 factor, so t = 40 draws at 19.5 and large
          // sizes still fit the 36 px bitmap.
          using (Font f = new Font("Segoe UI", Math.Min(t, 26) * 0.75f, FontStyle.Bold)) {
            SizeF sz = g.MeasureString("Aa", f);
            // The text is centered by measuring it first and splitting the leftover space evenly.
            g.DrawString("Aa", f, Brushes.White, (bmp.Width - sz.Width) / 2f, (bmp.Height - sz.Height) / 2f);
          }
        }
        m.Items.Add(new ToolStripMenuItem(t.ToString(), bmp, delegate { escolher(t); }) { Checked = t == atual, ForeColor = Color.White });
      }
      m.Items.Add(new ToolStripSeparator());
      m.Items.Add(new ToolStripMenuItem("Fundo transparente", Amostra(esc, Color.Transparent), delegate { escolherFundo(Color.Transparent); })
        { Checked = fundoAtual.A == 0, ForeColor = Color.White });
      // BeginInvoke defers opening Cores until this menu's click has finished. onde is restored so
      // the grid opens at the same spot, and the finally clears it. When the background is
      // transparent, white is offered as the starting color.
      m.Items.Add(new ToolStripMenuItem("Fundo com cor…", Amostra(esc, fundoAtual.A > 0 ? fundoAtual : Color.White),
        delegate { dono.BeginInvoke(new Action(delegate { NoMouse = onde; try { Cores(botao, dono, esc, fundoAtual.A > 0 ? fundoAtual : Color.White, escolherFundo); } finally { NoMouse = null; } })); })
        { Checked = fundoAtual.A > 0, ForeColor = Color.White });
      m.Closed += delegate { BeginDispose(m); };
      Mostrar(m, botao);
    }

    /// <summary>Amostra de cor: transparente = quadriculado; o resto = a própria cor.</summary>
    static Bitmap Amostra(float esc, Color c) {
      // The image matches the item image size, with an n-sized square centered in it; at esc 1
      // that is 56×36 with a 22 px square at (17, 7).
      int w = (int)(56 * esc), h = (int)(36 * esc), n = (int)(22 * esc);
      Bitmap bmp = new Bitmap(w, h);
      using (Graphics g = Graphics.FromImage(bmp)) {
        Rectangle quad = new Rectangle((w - n) / 2, (h - n) / 2, n, n);
        if (c.A == 0) {
          // The checker step is at least 3 px. With n = 22, passo is 5, cells start at 0, 5 … 20,
          // and Min trims the last row and column to 2 px.
          int passo = Math.Max(3, n / 4);
          for (int y = 0; y < n; y += passo)
            for (int x = 0; x < n; x += passo)
              using (SolidBrush cel = new SolidBrush((x + y) / passo % 2 == 0 ? Color.FromArgb(200, 200, 200) : Color.FromArgb(110, 110, 110)))
                g.FillRectangle(cel, quad.X + x, quad.Y + y, Math.Min(passo, n - x), Math.Min(passo, n - y));
        } else {
          using (SolidBrush cel = new SolidBrush(c)) g.FillRectangle(cel, quad);
        }
        g.DrawRectangle(Pens.White, quad);
      }
      return bmp;
    }

    // ---------- Cores (texto / ferramentas / fundo dos recortes) ----------

    /// <summary>Quadradinho da cor atual com anel; clique num quadradinho escolhe e fecha. "Mais cores…" abre o seletor do Windows.</summary>
    public static void Cores(Control botao, Form dono, float esc, Color atual, Action<Color> escolher) {
      ToolStripDropDown dd = new ToolStripDropDown {
        BackColor = Tema.Magenta, Padding = new Padding(1), DropShadowEnabled = true,
      };
      // tam is the swatch size and pad the grid padding; half of pad is used as each cell's
      // margin.
      int tam = (int)(26 * esc), pad = (int)(5 * esc);
      TableLayoutPanel grade = new TableLayoutPanel {
        ColumnCount = 4, RowCount = 5, BackColor = Tema.Noite, Padding = new Padding(pad),
        AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
      };
      for (int i = 0; i < Paleta.Length; i++) {
        Color cor = Paleta[i];
        Panel p = new Panel {
          Size = new Size(tam, tam), Margin = new Padding(pad / 2), BackColor = cor, Cursor = Cursors.Hand,
        };
        p.Paint += delegate(object s, PaintEventArgs e) {
          // ToArgb compares color values only, so a named color and an identical ARGB color both
          // count as selected.
          bool sel = cor.ToArgb() == atual.ToArgb();
          // The selected swatch gets a white ring 3 * esc wide, while the others get a faint 1 px
          // border.
          using (Pen caneta = new Pen(sel ? Color.White : Color.FromArgb(90, 255, 255, 255), sel ? 3 * esc : 1)) {
            e.Graphics.DrawRectangle(caneta, 1, 1, p.Width - 3, p.Height - 3);
          }
        };
        // The dropdown closes before the callback runs, so the callback sees the menu already
        // gone.
        p.Click += delegate { dd.Close(); escolher(cor); };
        grade.Controls.Add(p, i % 4, i / 4);
      }
      Button mais = new Button {
        Text = "Mais cores…", FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Tema.Sobre,
        Font = FonteBotao, Dock = DockStyle.Fill, Margin = new Padding(pad / 2), Height = tam,
        Cursor = Cursors.Hand,
      };
      mais.FlatAppearance.BorderColor = Tema.RoxoFundo;
      mais.Click += delegate {
        dd.Close();
        // The dialog is modal over dono and starts at the current color; cancelling it calls
        // nothing.
        using (ColorDialog dlg = new ColorDialog { Color = atual, FullOpen = true, AnyColor = true }) {
          if (dlg.ShowDialog(dono) == DialogResult.OK) escolher(dlg.Color);
        }
      };
      grade.Controls.Add(mais, 0, 4);
      // Spanning all 4 columns lets the docked button fill the bottom row.
      grade.SetColumnSpan(mais, 4);
      ToolStripControlHost host = new ToolStripControlHost(grade) { Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = true };
      dd.Items.Add(host);
      dd.Closed += delegate { if (!NoMono) BeginDispose(dd); };
      Mostrar(dd, botao);
    }

    /// <summary>Descarta o componente um pouco depois, fora do evento em curso.</summary>
    static void BeginDispose(System.ComponentModel.Component c) {
      // This is a WinForms timer, so Tick runs on the UI thread after the current event returns.
      // It stops and disposes itself before disposing the component, so it fires once.
      Timer t = new Timer { Interval = 50 };
      t.Tick += delegate { t.Stop(); t.Dispose(); c.Dispose(); };
      t.Start();
    }
  }
}
