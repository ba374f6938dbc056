/*
 * Shows a frozen capture of the whole virtual desktop full screen, lets the user drag out an area
 * and mark it up, then closes with an Acao or shrinks into a small always-on-top pinned window
 * that shows only that area. Markup covers pen and shape strokes, pixelated or rune blur,
 * scrambled text, movable cut-out pieces and text labels. Strokes go into the working copy trab or
 * into the Cima layer of the last cut-out, and each change pushes an undo closure. OnMouseDown
 * picks an Arraste mode, OnMouseMove updates it and OnMouseUp commits it. When pinned, Dentro,
 * Fora and ParaCliente map client points through desloc and zoom into selection space, so the same
 * editing code runs in both modes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PrintDude;

/// <summary>Tela cheia de uma janela pra escolher o pedaço da tela, marcar e embaralhar algumas coisas.
/// Aí ela pode virar uma print fixada por cima de tudo.</summary>
internal class Captura : Form
{
	/// <summary>
	/// tela is the capture as handed in. trab is a 32-bit ARGB clone of it that every stroke, blur
	/// and scramble writes into, so tela itself is never drawn on.
	/// </summary>
	private readonly Bitmap tela, trab;
	/// <summary>
	/// Cut-out pieces in paint order. The last one owns the Cima layer that Topo hands out for new
	/// drawing, so strokes made later sit above every piece cut before them.
	/// </summary>
	private readonly List<RecorteObj> recortes = [];

	// Aí corta, encolhe e gira um pedaço sem mexer no resto:
	private RecorteObj? recorteSel;
	/// <summary>
	/// Snapshot of the selected piece taken when a handle, rotate or move drag starts, plus whether
	/// it was still uncut. OnMouseUp uses both to push a single undo step for the whole drag.
	/// </summary>
	private RecorteGeo.Estado recorteAntes;
	private bool recorteEraNovo;
	/// <summary>
	/// Offset from the pointer to the piece centre at grab time, so a moved piece keeps the spot
	/// where it was picked up under the mouse.
	/// </summary>
	private double recorteAncoraX, recorteAncoraY;
	private Point recorteAlca;
	/// <summary>
	/// Wheel delta not yet spent as whole 120-unit steps. The leftover carries over to the next
	/// wheel event.
	/// </summary>
	private int rolagem;
	/// <summary>
	/// Last clamped pointer position of a shape drag. A wheel change of thickness mid-drag redraws
	/// the shape up to this point.
	/// </summary>
	private Point ultimoP;
	/// <summary>
	/// Fill colour of the filled-rectangle tool. It is also passed as the hole colour of each new
	/// cut-out created in OnMouseUp.
	/// </summary>
	private Color corRet = Color.White;

	/// <summary>
	/// relogioRajada only stops itself. While it runs, Rajada merges repeated wheel resizes of one
	/// item into a single undo step. relogioDica clears the hint 900 ms after it was last shown.
	/// </summary>
	private readonly System.Windows.Forms.Timer relogioRajada = new() { Interval = 800 };
	private readonly System.Windows.Forms.Timer relogioDica = new() { Interval = 900 };
	/// <summary>
	/// Scale of the pinned print. Z reports 1 whenever the window is not pinned, so unpinned
	/// drawing ignores this value.
	/// </summary>
	private float zoom = 1f;
	private string? dicaTexto;
	private float dicaBola;
	private Point dicaPonto;
	/// <summary>
	/// ctrlNaRolagem holds the Ctrl flag of the last raw wheel message from WndProc. OnMouseWheel
	/// checks it together with ModifierKeys.
	/// </summary>
	private bool fixada, ctrlNaRolagem;
	/// <summary>
	/// Client-space top-left corner of the pinned print inside a window that also holds the toolbar
	/// and caption.
	/// </summary>
	private Point desloc;
	/// <summary>
	/// Bounds of the whole virtual desktop. While unpinned, client coordinates equal screen
	/// coordinates minus its X and Y.
	/// </summary>
	private readonly Rectangle virtualTela;

	// Na print fixada a barra some quando o mouse sai, e a janela inteira é arrastada:
	private readonly System.Windows.Forms.Timer relogioBarra = new() { Interval = 300 };
	/// <summary>
	/// barraNaTela tells whether the pinned toolbar is laid out. movendoJanela is true from a left
	/// press on bare print until the button is seen released.
	/// </summary>
	private bool barraNaTela, movendoJanela;
	/// <summary>
	/// pegaJanela is the pointer offset inside the window at grab time. janelaAntes is the location
	/// before the drag, used to tell a plain click from a move.
	/// </summary>
	private Point pegaJanela, janelaAntes;
	/// <summary>
	/// Foreground window of another process, remembered so Sair can give focus back to it.
	/// </summary>
	private IntPtr janelaAnterior;

	/// <summary>
	/// Selection in the unpinned form's client coordinates. It keeps those coordinates after
	/// pinning, which is why pinned code converts through desloc and zoom.
	/// </summary>
	private Rectangle sel = Rectangle.Empty;
	/// <summary>
	/// inicio is the press point of a selection, shape or area-tool drag. ancora is the pointer
	/// offset inside the selection while it is moved.
	/// </summary>
	private Point inicio, ancora;
	private Alca alcaAtiva;
	/// <summary>
	/// Selection as it was when a resize handle was grabbed. Edges that the active handle does not
	/// move are taken from it on each move.
	/// </summary>
	private Rectangle selOriginal;
	/// <summary>
	/// Undo closures, newest last. Empilhar caps the list at 60.
	/// </summary>
	private readonly List<Action> desfazer = [];
	/// <summary>A foto de cada passo do Guardar, para soltar quando o passo sai sem rodar.</summary>
	private readonly Dictionary<Action, Bitmap> fotos = [];
	/// <summary>
	/// Text labels in paint order. Hit-testing walks backwards, so the label painted on top wins.
	/// </summary>
	private readonly List<TextoObj> textos = [];
	private IconeBotao? botaoEnviar, botaoFixar, botaoFechar;
	/// <summary>
	/// Position (selection space) and font size of the text box being typed. ConfirmarTexto reads
	/// them when it builds the label.
	/// </summary>
	private Point caixaPos;
	private int caixaTam;
	private Ferramenta ferramenta = Ferramenta.Mover;
	/// <summary>
	/// Current drag mode. It is set on mouse down, drives OnMouseMove and is reset on mouse up.
	/// </summary>
	private Arraste arraste;
	/// <summary>
	/// False while the user is still choosing the area. Tools, handles, menus and Resultado all
	/// check it.
	/// </summary>
	private bool editando;
	/// <summary>
	/// textoSel is the label with the dashed frame, which Delete, Ctrl+D and the wheel act on.
	/// textoEditado is the label whose edit box is open; painting skips it so only the box shows.
	/// </summary>
	private TextoObj? textoSel, textoEditado;
	/// <summary>
	/// Grip offset of a label being dragged, and its position before the drag, which the undo step
	/// restores.
	/// </summary>
	private Point ancoraTexto, posAntesTexto;
	private readonly List<Point> pontos = [];
	/// <summary>
	/// Persisted settings. Colour, font size, text background, per-tool thickness and blur style
	/// are read and written through it.
	/// </summary>
	private readonly Ajustes aj;
	/// <summary>
	/// areaTraco is the region rebuilt on every stroke redraw. borrarRet is the rectangle dragged
	/// by the blur, scramble and cut tools.
	/// </summary>
	private Rectangle areaTraco, borrarRet = Rectangle.Empty;
	/// <summary>
	/// baseTraco is the layer under areaTraco as it was when the stroke began. camadaTraco is the
	/// layer being drawn into. baseBorrar is a pixelated copy of the selection used by blur.
	/// </summary>
	private Bitmap? baseTraco, camadaTraco, baseBorrar;
	/// <summary>
	/// Four bytes per block, row by row over colsBlocos × linsBlocos, taken from the top-left pixel
	/// of each block of baseBorrar.
	/// </summary>
	private byte[]? corBlocos;
	private int colsBlocos, linsBlocos, ladoBloco;
	/// <summary>
	/// Rune seed drawn once per blur drag. The live preview and the committed blur use the same
	/// seed, so the runes match.
	/// </summary>
	private ulong sementeBorrar;
	/// <summary>
	/// True when the scramble tool reverses scrambled text instead of scrambling.
	/// </summary>
	private bool descriptografar;

	/// <summary>A área cujo texto está sendo lido para o embaralho.</summary>
	private Rectangle? lendoRet;

	private readonly FlowLayoutPanel barra = new();
	private readonly Dictionary<Ferramenta, IconeBotao> botoes = [];
	private readonly ToolTip dicas = new() { InitialDelay = 300 };
	private readonly CheckBox cbLegenda = new();
	private readonly TextBox caixaLegenda = new();
	private TextBox? caixaTexto;
	private IconeBotao? botaoCor;
	/// <summary>
	/// Current colour, kept in the settings as an ARGB int.
	/// </summary>
	private Color cor
	{
		get => Color.FromArgb(aj.Cor);
		set => aj.Cor = value.ToArgb();
	}
	private int tamFonte { get => aj.TamFonte; set => aj.TamFonte = value; }
	private Color fundoTexto
	{
		get => Color.FromArgb(aj.FundoTexto);
		set => aj.FundoTexto = value.ToArgb();
	}
	/// <summary>
	/// Thickness presets offered by the menus. The marker gets its own, wider set.
	/// </summary>
	private static readonly int[] Espessuras = [2, 4, 6, 10, 16];
	private static readonly int[] EspessurasMarca = [10, 18, 28, 40];
	private static readonly int[] TamanhosFonte = [12, 16, 20, 28, 40, 56];
	/// <summary>
	/// DPI scale factor, never below 1. At 144 DPI it is 1.5, and most UI sizes are multiplied by
	/// it.
	/// </summary>
	private readonly float esc;
	/// <summary>
	/// Thickness per tool, taken from the settings. Tools present as keys get a thickness menu and
	/// wheel control.
	/// </summary>
	private Dictionary<Ferramenta, int> espessura;

	// No teste os menus não abrem, só marcam o que foi pedido:
	internal bool TesteSemMenus;
	/// <summary>
	/// Tool whose options menu was asked for while TesteSemMenus is set.
	/// </summary>
	internal Ferramenta? TesteMenuPedido;
	// Aí o relógio da barra não dispara no teste:
	internal bool TesteSemRelogio;
	// Aí o cadeado pediu a senha (no teste só marca, vê AbrirSenha):
	internal bool TesteSenhaPedida;
	/// <summary>
	/// Receives the message Avisar would have shown while TesteSemMenus is set.
	/// </summary>
	internal string? TesteAviso;
	/// <summary>
	/// Outcome read by the caller after the form closes. Terminar sets it, and VirarFixada resets
	/// it to Cancelar.
	/// </summary>
	public Acao Acao { get; private set; }

	public bool LegendaLigada => cbLegenda.Checked;
	/// <summary>
	/// Trimmed caption when the caption box is ticked, null otherwise.
	/// </summary>
	public string? Legenda => cbLegenda.Checked ? caixaLegenda.Text.Trim() : null;
	/// <summary>
	/// Raised by a pinned window for copy, save or send. The handler receives the composed bitmap
	/// and becomes its owner.
	/// </summary>
	public event Action<Acao, Bitmap, string?>? PedidoFixada;

	public bool EstaFixada => fixada;
	/// <summary>Só dá para fixar tendo uma área escolhida.</summary>
	public bool PodeFixar => editando && sel.Width >= 4 && sel.Height >= 4;

	/// <summary>Tamanho da escala em que a print tá na tela (1 = 1:1 com a área escolhida).</summary>
	private float Z => fixada ? zoom : 1f;
	/// <summary>
	/// Selection scaled by zoom, rounded and at least 1 px per side. A 300×200 area at zoom 1.08
	/// becomes 324×216.
	/// </summary>
	private Size PrintTamanho => new(Math.Max(1, (int)Math.Round(sel.Width * zoom)), Math.Max(1, (int)Math.Round(sel.Height * zoom)));
	/// <summary>
	/// The same print rectangle in client coordinates here and in screen coordinates in
	/// PrintNaTela.
	/// </summary>
	private Rectangle PrintCliente => new(desloc, PrintTamanho);
	private Rectangle PrintNaTela => new(Left + desloc.X, Top + desloc.Y, PrintTamanho.Width, PrintTamanho.Height);
	/// <summary>
	/// Zoom as a whole percentage: 1.08 gives 108.
	/// </summary>
	private int Porcento => (int)Math.Round(zoom * 100f);
	/// <summary>Control.DeviceDpi does not exist in Mono's Windows Forms: the screen's DPI.</summary>
	internal new int DeviceDpi { get { using var g = Graphics.FromHwnd(IntPtr.Zero); return (int)g.DpiX; } }
	/// <summary>
	/// Remembers the foreground window before this form can take focus, clones the working copy,
	/// lays the borderless topmost form over the whole virtual desktop and builds the toolbar.
	/// </summary>
	public Captura(Bitmap tela, Rectangle virtualTela, Ajustes ajustes)
	{
		GuardarAnterior();
		aj = ajustes;
		espessura = aj.Espessuras;
		this.tela = tela;
		// The 32bpp ARGB format is what Pixelizar and BlocosDaArea assume when they walk raw bytes
		// four at a time.
		trab = tela.Clone(new Rectangle(0, 0, tela.Width, tela.Height), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
		this.virtualTela = virtualTela;
		FormBorderStyle = FormBorderStyle.None;
		StartPosition = FormStartPosition.Manual;
		// Sem isso o Windows reescala o pedido pelo DPI e a escala da tela sobrepõe a barra multi-monitor:
		AutoScaleMode = AutoScaleMode.None;
		Bounds = virtualTela;
		TopMost = true;
		ShowInTaskbar = false;
		KeyPreview = true;
		Cursor = Cruz.Cursor;
		DoubleBuffered = true;
		Text = "PrintDude";
		// Scale from the screen DPI against 96, floored at 1.
		esc = Math.Max(1f, DeviceDpi / 96f);

		// Only the Enabled state of this timer matters. Rajada restarts it, and the tick just
		// stops it.
		relogioRajada.Tick += (s, e) => relogioRajada.Stop();
		// When the hint times out, its text is cleared and the area where it was drawn is
		// repainted.
		relogioDica.Tick += (s, e) =>
		{
			relogioDica.Stop();
			if (dicaTexto != null) { dicaTexto = null; InvalidarDica(dicaPonto); }
		};
		// Ticks every 300 ms while pinned, so the toolbar can hide when the pointer leaves.
		relogioBarra.Tick += (s, e) => ConferirBarra();
		MontarBarra();
		// The value is set before the saving handler below is attached, so this assignment does
		// not write back to the settings. The positioning handler added in MontarBarra does run.
		cbLegenda.Checked = aj.Legenda;
		cbLegenda.CheckedChanged += (s, e) => { aj.Legenda = cbLegenda.Checked; };
	}

	#region janela nativa

	// Aí a janela fixada vira ferramenta (sem item na barra de tarefas), sem dono e acima de tudo:
	private static class Nativo
	{
		public const int GWL_EXSTYLE = -20;
		/// <summary>
		/// Extended style bits that Soltar adds: tool window (no taskbar entry) and topmost.
		/// </summary>
		public const int WS_EX_TOPMOST = 0x8, WS_EX_TOOLWINDOW = 0x80;
		[DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
		[DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr h);
		[DllImport("user32.dll")] public static extern bool IsWindow(IntPtr h);
		[DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
		[DllImport("user32.dll", EntryPoint = "GetWindowLong")] private static extern int GetWindowLong32(IntPtr h, int i);
		[DllImport("user32.dll", EntryPoint = "SetWindowLong")] private static extern int SetWindowLong32(IntPtr h, int i, int v);
		[DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")] private static extern IntPtr SetWindowLongPtr64(IntPtr h, int i, IntPtr v);
		[DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr h, IntPtr depois, int x, int y, int w, int a, uint flags);
		/// <summary>
		/// The high bit of the result means the key is down right now, independent of the message
		/// queue.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")] private static extern short GetAsyncKeyState(int vk);
		[DllImport("user32.dll")] private static extern int GetSystemMetrics(int i);
		/// <summary>
		/// Reads the extended style through the 32-bit GetWindowLong export.
		/// </summary>
		public static int EstiloEx(IntPtr h) => GetWindowLong32(h, GWL_EXSTYLE);
		/// <summary>
		/// When GetSystemMetrics(23) is nonzero the mouse buttons are swapped, so the physical left
		/// button is read through virtual key 2 instead of 1. Bit 0x8000 means pressed.
		/// </summary>
		public static bool BotaoEsquerdoApertado() =>
			(GetAsyncKeyState(GetSystemMetrics(23) != 0 ? 2 : 1) & 0x8000) != 0;
		/// <summary>
		/// Compares the process that owns the window with this process. A zero handle counts as not
		/// ours.
		/// </summary>
		public static bool DoMeuPrograma(IntPtr h)
		{
			if (h == IntPtr.Zero) return false;
			GetWindowThreadProcessId(h, out uint pid);
			return (int)pid == System.Diagnostics.Process.GetCurrentProcess().Id;
		}
		/// <summary>
		/// Adds the tool-window and topmost bits, clears the owner, then calls SetWindowPos with
		/// frame-changed so the new style takes effect without moving, sizing, reordering or
		/// activating.
		/// </summary>
		public static void Soltar(IntPtr h)
		{
			SetWindowLong32(h, GWL_EXSTYLE, GetWindowLong32(h, GWL_EXSTYLE) | WS_EX_TOOLWINDOW | WS_EX_TOPMOST);
			// GWL_HWNDPARENT = -8: tira o "dono" da janela:
			if (IntPtr.Size == 8) SetWindowLongPtr64(h, -8, IntPtr.Zero); else SetWindowLong32(h, -8, 0);
			// SetWindowPos is the step that applies the style change; without SWP_FRAMECHANGED the
			// new bits would not be applied to the frame.
			const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10, SWP_FRAMECHANGED = 0x20;
			SetWindowPos(h, IntPtr.Zero, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
		}
	}

	/// <summary>
	/// Handles three messages before the base class sees them: DPI change, mouse wheel and mouse
	/// activation.
	/// </summary>
	protected override void WndProc(ref Message m)
	{
		// WM_DPICHANGED: a janela não é reescalada pelo Windows:
		if (m.Msg == 0x2E0) { m.Result = IntPtr.Zero; return; }
		// On a wheel message, bit 8 of wParam is the Ctrl flag. It is saved for OnMouseWheel.
		if (m.Msg == 0x20A) ctrlNaRolagem = ((long)m.WParam & 8) != 0;
		// On a pinned window, the high word of lParam names the mouse message that triggers
		// activation. A left press on a drag-only spot answers with no activation, so the other
		// application keeps focus while the print is dragged.
		if (fixada && m.Msg == 0x21)
		{
			// WM_MOUSEACTIVATE: o clique esquerdo num lugar de só arrastar não ativa a janela (MA_NOACTIVATE):
			if ((int)((long)m.LParam >> 16 & 0xffff) == 0x201 && SoArrasta(PointToClient(Control.MousePosition))) { m.Result = (IntPtr)3; return; }
			// Any other activation first records the window that is still in front, so Sair can
			// restore it.
			if (ActiveForm != this) GuardarAnterior();
		}
		base.WndProc(ref m);
	}

	/// <summary>
	/// A pinned window keeps the bounds Diagramar gave it. Only the full-screen form is re-placed,
	/// activated and focused.
	/// </summary>
	protected override void OnShown(EventArgs e)
	{
		base.OnShown(e);
		if (fixada) return;
		// Às vezes a janela nasce noutro lugar do que o pedido, aí põe de novo:
		Bounds = virtualTela;
		// Activate and then Focus, so key presses reach ProcessCmdKey straight away.
		Activate();
		Focus();
	}
	#endregion

	#region editar

	/// <summary>
	/// Selection converted to screen coordinates.
	/// </summary>
	public Rectangle AreaNaTela => new(sel.X + virtualTela.X, sel.Y + virtualTela.Y, sel.Width, sel.Height);

	/// <summary>A área escolhida com os recortes e os textos por cima.</summary>
	public Bitmap? Resultado()
	{
		// Null until an area is chosen.
		if (!editando || sel.Width <= 0) return null;
		// Composto gives the area with the pieces. The labels are then painted shifted by -sel, so
		// a label at sel.X lands at x = 0. The caller owns the bitmap.
		var r = Composto(sel);
		using (var g = Graphics.FromImage(r))
			foreach (var o in textos) PintarTexto(g, o, new Point(-sel.X, -sel.Y));
		return r;
	}
	#endregion

	#region ferramentas

	/// <summary>
	/// Buttons join the toolbar in call order, so the order of calls in MontarBarra is the
	/// left-to-right layout. The size is 34 scaled px.
	/// </summary>
	private IconeBotao Botao(Icone i, string dica, Action clique, bool principal = false)
	{
		var b = new IconeBotao(i, (int)(34 * esc), dica, dicas) { Principal = principal, CorAtual = () => cor };
		b.Clique += (s, e) => clique();
		barra.Controls.Add(b);
		return b;
	}

	/// <summary>
	/// Thin vertical divider, at least 1 px wide, scaled with the DPI.
	/// </summary>
	private void Separador() => barra.Controls.Add(new Panel
	{
		Width = Math.Max(1, (int)esc), Height = (int)(26 * esc), BackColor = Tema.Sobre,
		Margin = new Padding((int)(4 * esc), (int)(7 * esc), (int)(4 * esc), 0)
	});

	/// <summary>
	/// Builds the toolbar once. It stays hidden until PosicionarBarra or Diagramar places it.
	/// </summary>
	private void MontarBarra()
	{
		barra.AutoSize = true;
		barra.AutoSizeMode = AutoSizeMode.GrowAndShrink;
		barra.WrapContents = false;
		barra.BackColor = Tema.Noite;
		barra.Padding = new Padding((int)(3 * esc));
		barra.Visible = false;
		// Magenta border drawn inside the toolbar's own bounds.
		barra.Paint += (s, e) => { using var p = new Pen(Tema.Magenta, Math.Max(1, (int)esc)); e.Graphics.DrawRectangle(p, 0, 0, barra.Width - 1, barra.Height - 1); };

		(Ferramenta f, Icone i, string d)[] lista =
		[
			(Ferramenta.Mover, Icone.Mover, "Mover a área (arraste)"),
			(Ferramenta.Caneta, Icone.Caneta, "Caneta (botão direito: espessura)"),
			(Ferramenta.MarcaTexto, Icone.MarcaTexto, "Marca-texto (botão direito: espessura)"),
			(Ferramenta.Linha, Icone.Linha, "Linha (botão direito: espessura)"),
			(Ferramenta.Seta, Icone.Seta, "Seta (botão direito: espessura)"),
			(Ferramenta.Retangulo, Icone.Retangulo, "Retângulo (botão direito: espessura)"),
			(Ferramenta.RetanguloCheio, Icone.RetanguloCheio, "Retângulo preenchido (botão direito ou clicar de novo: cor dele)"),
			(Ferramenta.Borrar, Icone.Borrar, "Borrar: arraste sobre o que quer esconder (botão direito: quadradinhos ou runas)"),
			(Ferramenta.Embaralhar, Icone.Embaralhar, DicaEmbaralhar(false)),
			(Ferramenta.Recortar, Icone.Recortar, "Recortar: arraste sobre um pedaço e depois mova, estique ou gire (botão direito: duplicar, apagar; Esc sai da tesoura)"),
			(Ferramenta.Texto, Icone.Texto, "Texto: clique onde quer escrever (botão direito ou clicar de novo: tamanho e fundo)"),
		];
		foreach (var (f, i, d) in lista)
		{
			// Clicking a tool selects it. Clicking the lock (scramble) tool also opens the
			// password prompt.
			var b = Botao(i, d, () => { Escolher(f); if (f == Ferramenta.Embaralhar) AbrirSenha(); /* Aí o cadeado pergunta a senha na hora. */ });
			// Every tool button is marked as having options. The right-click handler checks the
			// flag before acting.
			b.TemOpcoes = true;
			// The filled-rectangle button shows its own fill colour instead of the general colour.
			if (f == Ferramenta.RetanguloCheio) b.CorAtual = () => corRet;
			// Right-click selects the tool with abrirOpcoes false, so Escolher does not open the
			// menu a second time, then opens it here.
			b.CliqueDireito += (s, e) => { if (b.TemOpcoes) { Escolher(f, false); Opcoes(f); } };
			botoes[f] = b;
		}
		botoes[Ferramenta.Mover].Selecionado = true;

		// Left and right click both open the colour palette.
		botaoCor = Botao(Icone.Cor, "Cor", AbrirPaleta);
		botaoCor.CliqueDireito += (s, e) => AbrirPaleta();

		Separador();
		Botao(Icone.Desfazer, "Desfazer (Ctrl+Z)", Desfazer);
		Separador();

		// The send button is the main one. Closing goes through Terminar, which confirms any open
		// text first.
		botaoEnviar = Botao(Icone.Enviar, "Enviar para a nuvem e copiar o link (Enter)", () => Terminar(Acao.Enviar), true);
		cbLegenda.Text = "Legenda";
		cbLegenda.AutoSize = true;
		cbLegenda.ForeColor = Color.White;
		cbLegenda.BackColor = Tema.Noite;
		cbLegenda.Font = new Font("Segoe UI", 9, FontStyle.Bold);
		cbLegenda.Cursor = Cursors.Hand;
		cbLegenda.TabStop = false;
		cbLegenda.Margin = new Padding((int)(4 * esc), (int)(9 * esc), (int)(6 * esc), 0);
		dicas.SetToolTip(cbLegenda, "Mandar a print com uma legenda (aparece embaixo da foto no site)");
		// Ticking the caption box shows or hides the caption field and moves focus into it or back
		// to the form.
		cbLegenda.CheckedChanged += (s, e) =>
		{
			PosicionarLegenda();
			if (cbLegenda.Checked) caixaLegenda.Focus(); else Focus();
		};
		barra.Controls.Add(cbLegenda);
		// Captions are capped at 500 characters.
		caixaLegenda.MaxLength = 500;
		caixaLegenda.BorderStyle = BorderStyle.FixedSingle;
		caixaLegenda.BackColor = Tema.Noite;
		caixaLegenda.ForeColor = Color.White;
		caixaLegenda.Font = new Font("Segoe UI", 11);
		caixaLegenda.Visible = false;
		dicas.SetToolTip(caixaLegenda, "Legenda (até 500 letras). Enter envia.");
		// The caption field is a child of the form, not the toolbar. PosicionarLegenda and
		// Diagramar place it under the toolbar.
		Controls.Add(caixaLegenda);
		Botao(Icone.Copiar, "Copiar a imagem (Ctrl+C)", () => Terminar(Acao.Copiar));
		Botao(Icone.Salvar, "Salvar no computador (Ctrl+S)", () => Terminar(Acao.Salvar));
		botaoFixar = Botao(Icone.Fixar, "Fixar na tela: vira uma print solta por cima de tudo, que dá para arrastar e continuar editando (Ctrl+F)", () => Terminar(Acao.Fixar));
		botaoFechar = Botao(Icone.Fechar, "Cancelar (Esc)", () => Terminar(Acao.Cancelar));

		Controls.Add(barra);
	}

	/// <summary>
	/// Confirms any text being typed, then opens the palette. The chosen colour becomes the default
	/// and also recolours an open box or, through MudarTexto with undo, the selected label.
	/// </summary>
	private void AbrirPaleta()
	{
		ConfirmarTexto();
		Menus.Cores(botaoCor!, this, esc, cor, c =>
		{
			cor = c;
			botaoCor!.Invalidate();
			// Aí a caixa do texto (digitando) ou o texto escolhido trocam de cor junto:
			if (caixaTexto != null) caixaTexto.ForeColor = c;
			else if (textoSel != null) MudarTexto(textoSel, t => t.Cor = c);
			Focus();
		});
	}
	/// <summary>
	/// Picks the options menu for a tool: font size and background for text, a colour for the
	/// filled rectangle, a thickness for tools in espessura, and the command menu for all other
	/// tools.
	/// </summary>
	private void Opcoes(Ferramenta f)
	{
		// Under test no menu opens. Only the requested tool is recorded.
		if (TesteSemMenus) { TesteMenuPedido = f; return; }
		var b = botoes[f];
		if (f == Ferramenta.Texto)
		{
			Menus.TamanhoFonte(b, this, esc, TamanhosFonte, tamFonte, textoSel?.Fundo ?? fundoTexto, t =>
			{
				tamFonte = t;
				if (caixaTexto != null)
				{
					caixaTam = t;
					// The box keeps only the new font. The replaced one is disposed here, and
					// FecharTexto disposes the last one.
					var velha = caixaTexto.Font;
					caixaTexto.Font = FonteCaixa(t);
					velha.Dispose();
					AjustarCaixa();
				}
				else if (textoSel != null) MudarTexto(textoSel, o => o.Tam = t);
				Focus();
			}, fundo =>
			{
				fundoTexto = fundo;
				if (caixaTexto != null) PintarCaixa(caixaTexto.ForeColor, fundo);
				else if (textoSel != null) MudarTexto(textoSel, o => o.Fundo = fundo);
				Focus();
			});
		}
		else if (f == Ferramenta.RetanguloCheio)
		{
			// Changes only the fill colour and repaints the button that shows it.
			Menus.Cores(b, this, esc, corRet, c => { corRet = c; b.Invalidate(); Focus(); });
		}
		else if (espessura.ContainsKey(f))
		{
			// The marker uses its wider presets and is flagged so the menu can show it as a
			// highlighter.
			Menus.Espessura(b, esc, f == Ferramenta.MarcaTexto ? EspessurasMarca : Espessuras, espessura[f], cor, f == Ferramenta.MarcaTexto, t => { espessura[f] = t; Focus(); });
		}
		else MenuDeComandos(b, f == Ferramenta.Borrar, f == Ferramenta.Embaralhar);
	}

	/// <summary>
	/// Tools whose button opens a menu on a second click (see Escolher).
	/// </summary>
	private bool TemOpcoesProprias(Ferramenta f) => espessura.ContainsKey(f) || f == Ferramenta.Texto || f == Ferramenta.RetanguloCheio;

	/// <summary>O menu das outras ferramentas, e o do botão direito sobre a print e os itens dela.</summary>
	private void MenuDeComandos(Control ancora, bool estiloBorrar = false, bool embaralhar = false)
	{
		// Each entry holds a label, an enabled flag and an action. A null entry is a separator.
		var lista = new List<(string texto, bool ligado, Action quando)?>();
		List<(string texto, bool ligado, Action quando)>? estilos = null;
		// Scramble adds a radio pair for scrambling or reversing, a password item and a separator.
		if (embaralhar)
		{
			estilos =
			[
				("Criptografar: embaralhar as letras", !descriptografar, () => { ModoEmbaralhar(false); Focus(); }),
				("Descriptografar: voltar ao texto original", descriptografar, () => { ModoEmbaralhar(true); Focus(); }),
			];
		}
		if (embaralhar) { lista.Add(("Senha…  (agora: " + (Embaralhar.Senha.Length == 0 ? "sem senha" : "com senha") + ")", true, AbrirSenha)); lista.Add(null); }
		// Blur adds a radio pair for its style. The choice is saved to the settings straight away.
		if (estiloBorrar)
		{
			estilos =
			[
				("Borrar com quadradinhos", aj.Borrar == EstiloBorrar.Blocos, () => { aj.Borrar = EstiloBorrar.Blocos; aj.Salvar(); Focus(); }),
				("Borrar com runas", aj.Borrar == EstiloBorrar.Runas, () => { aj.Borrar = EstiloBorrar.Runas; aj.Salvar(); Focus(); }),
			];
		}
		// With a selected label and no open box, the items act on that label. Otherwise they act
		// on the selected piece and are disabled when no live piece is selected.
		if (textoSel != null && caixaTexto == null)
		{
			var t = textoSel;
			lista.Add(("Duplicar o texto  (Ctrl+D)", true, () => { DuplicarTexto(t); Focus(); }));
			// Editing runs later through BeginInvoke, after the menu's click handler has returned.
			lista.Add(("Editar o texto", true, () => BeginInvoke(() => AbrirTexto(t.Pos, t))));
			lista.Add(("Apagar o texto  (Delete)", true, () => { Remover(t); Focus(); }));
		}
		else
		{
			// The piece is captured now, so the items act on the piece that was selected when the
			// menu opened.
			var r = recorteSel is { Apagado: false } o ? o : null;
			lista.Add(("Duplicar o pedaço  (Ctrl+D)", r != null, () => { if (r != null) DuplicarRecorte(r); Focus(); }));
			lista.Add(("Apagar o pedaço  (Delete)", r != null, () => { if (r != null) ApagarRecorte(r); Focus(); }));
		}
		lista.Add(null);
		// A pinned window offers output actions, zoom reset and close. The full-screen form offers
		// choosing the area again or taking the whole monitor.
		if (fixada)
		{
			var p = Porcento;
			lista.Add(("Copiar a imagem  (Ctrl+C)", true, () => Terminar(Acao.Copiar)));
			lista.Add(("Salvar no computador…  (Ctrl+S)", true, () => Terminar(Acao.Salvar)));
			lista.Add(("Enviar para a nuvem  (Enter)", true, () => Terminar(Acao.Enviar)));
			lista.Add(null);
			// Reset is disabled at 100%. At any other zoom the label shows the current percentage.
			lista.Add(("Tamanho original" + (p == 100 ? "" : "  (agora " + p + "%)"), p != 100, TamanhoOriginal));
			lista.Add(null);
			lista.Add(("Fechar esta print", true, () => BeginInvoke(() => Terminar(Acao.Cancelar))));
		}
		else
		{
			lista.Add(("Escolher a área de novo", true, () => { Recomecar(); Focus(); }));
			// Disabled when the selection already equals its monitor, clipped to the form.
			lista.Add(("Área = tela inteira", sel != TelaDaArea(), () => { TelaInteira(); Focus(); }));
		}
		Menus.Comandos(ancora, esc, lista, estilos);
	}

	/// <summary>O botão direito numa área escolhida mostra o mesmo menu daquele botão de ferramenta;
	/// em cima de um texto ou de um pedaço, ele é escolhido antes.</summary>
	private void MenuDeContexto(Point p)
	{
		// Does nothing before an area is chosen, during any drag, or while the pinned window is
		// being moved.
		if (!editando || arraste != Arraste.Nada || movendoJanela) return;
		ConfirmarTexto();
		if (fixada) Ativar();
		// A label under the pointer wins over a piece, the same priority OnMouseDown uses.
		var texto = PodeArrastarTexto() ? TextoEm(p) : null;
		var reco = texto == null && PodeMexerRecorte() ? RecorteEm(p) : null;
		// Em cima de um texto ou de um pedaço (fixada ou não) o menu é o desse item:
		if (texto != null)
		{
			SoltarRecorte();
			if (textoSel != texto)
			{
				if (textoSel != null) Redesenhar(LimitesTexto(textoSel));
				textoSel = texto;
				Redesenhar(LimitesTexto(texto));
			}
		}
		else if (reco != null)
		{
			if (textoSel != null) { var v = LimitesTexto(textoSel); textoSel = null; Redesenhar(v); }
			if (recorteSel != reco) { SoltarRecorte(); recorteSel = reco; Redesenhar(LimitesRecorte(reco)); }
		}
		// The menu opens at the pointer, converted to client coordinates because p is in selection
		// space when pinned. The finally block clears the anchor so later button menus open at
		// their buttons.
		Menus.NoMouse = (this, ParaCliente(p));
		// With no tool chosen the Mover menu is used, which is the command menu.
		try { Opcoes(ferramenta == Ferramenta.Nenhuma ? Ferramenta.Mover : ferramenta); }
		finally { Menus.NoMouse = null; }
	}

	/// <summary>O monitor da área escolhida, recortado na janela.</summary>
	private Rectangle TelaDaArea()
	{
		// Screen.FromRectangle picks the monitor that holds most of the area. Its bounds are moved
		// into client coordinates and clipped to the form.
		var r = Screen.FromRectangle(new Rectangle(sel.X + virtualTela.X, sel.Y + virtualTela.Y, sel.Width, sel.Height)).Bounds;
		r.Offset(-virtualTela.X, -virtualTela.Y);
		r.Intersect(ClientRectangle);
		return r;
	}

	private void TelaInteira()
	{
		// Drops any piece selection, takes the monitor as the area and places the toolbar for it.
		SoltarRecorte();
		sel = TelaDaArea();
		PosicionarBarra();
		Invalidate();
	}

	/// <summary>Quanto cada cópia anda pra direita e pra baixo (a mesma medida no texto e no pedaço
	/// recortado).</summary>
	private int PassoDaCopia => (int)(16 * esc);

	/// <summary>O que tiver de seleção: o pedaço recortado ganha prioridade sobre o texto.</summary>
	private void DuplicarEscolhido()
	{
		// A live selected piece is duplicated first. Otherwise the selected label is, but only
		// when no text box is open.
		if (recorteSel is { Apagado: false } o) { DuplicarRecorte(o); return; }
		if (textoSel != null && caixaTexto == null) DuplicarTexto(textoSel);
	}

	private void DuplicarTexto(TextoObj t)
	{
		// The copy takes every style of the original and is offset by PassoDaCopia in both axes.
		var novo = new TextoObj { Texto = t.Texto, Pos = new Point(t.Pos.X + PassoDaCopia, t.Pos.Y + PassoDaCopia), Cor = t.Cor, Tam = t.Tam, Fundo = t.Fundo };
		textos.Add(novo);
		textoSel = novo;
		Redesenhar(Rectangle.Union(LimitesTexto(t), LimitesTexto(novo)));
		Empilhar(() =>
		{
			textos.Remove(novo);
			if (textoSel == novo) textoSel = null;
			Redesenhar(LimitesTexto(novo));
		});
	}

	/// <summary>
	/// An uncut source is composed now, so the copy has pixels even though the original still has
	/// none. The copy is clipped to the current selection and offset like a text copy.
	/// </summary>
	private void DuplicarRecorte(RecorteObj o)
	{
		var novo = new RecorteObj(o.Origem, null, o.Haste)
		{
			Img = o.Img != null ? (Bitmap)o.Img.Clone() : Composto(o.Origem), Clip = sel,
			W = o.W, H = o.H, Ang = o.Ang, Cx = o.Cx + PassoDaCopia, Cy = o.Cy + PassoDaCopia
		};
		// The copy goes straight into recortes, so it paints on top and its Cima layer becomes the
		// one Topo hands out.
		recortes.Add(novo);
		recorteSel = novo;
		Redesenhar(Rectangle.Union(LimitesRecorte(o), LimitesRecorte(novo)));
		// Undo removes the copy, frees its bitmaps, clears the selection if it pointed at the copy
		// and repaints where it was.
		Empilhar(() =>
		{
			var antigo = LimitesRecorte(novo);
			recortes.Remove(novo);
			novo.Img?.Dispose(); novo.Img = null;
			novo.Cima?.Dispose(); novo.Cima = null;
			if (recorteSel == novo) recorteSel = null;
			Redesenhar(antigo);
		});
	}

	/// <summary>
	/// Confirms typing, switches tool, drops the piece selection when the new tool cannot handle
	/// pieces, and updates the buttons and cursor.
	/// </summary>
	private void Escolher(Ferramenta f, bool abrirOpcoes = true)
	{
		ConfirmarTexto();
		// Aí clicar na ferramenta de novo abre o menu dela:
		bool igual = ferramenta == f;
		// igual was taken before this assignment: picking the tool that is already active opens
		// its own options menu.
		ferramenta = f;
		if (!PodeMexerRecorte()) SoltarRecorte();
		foreach (var b in botoes) b.Value.Selecionado = b.Key == ferramenta;
		Cursor = ferramenta == Ferramenta.Texto ? Cursors.IBeam : ferramenta == Ferramenta.Mover ? Cursors.SizeAll : Cruz.Cursor;
		Focus();
		// Only tools with their own options reopen the menu this way, and only when the caller
		// allows it.
		if (abrirOpcoes && igual && TemOpcoesProprias(f)) Opcoes(f);
	}
	#endregion

	#region desenho

	/// <summary>
	/// Pinned, the toolbar is laid out by Diagramar. Otherwise it is right-aligned with the
	/// selection and kept 4 px inside the selection's monitor.
	/// </summary>
	private void PosicionarBarra()
	{
		if (fixada) { Diagramar(PrintNaTela); return; }
		var tela = Screen.FromRectangle(new Rectangle(sel.X + virtualTela.X, sel.Y + virtualTela.Y, sel.Width, sel.Height)).Bounds;
		tela.Offset(-virtualTela.X, -virtualTela.Y);
		var t = barra.PreferredSize;
		// Right edge of the toolbar on the selection's right edge, then clamped so the toolbar
		// stays between the monitor's left and right edges.
		int x = Math.Min(Math.Max(sel.Right - t.Width, tela.Left + 4), tela.Right - t.Width - 4);
		int y = sel.Bottom + 6;
		// Below the selection first, above it when the toolbar would pass the monitor bottom. For
		// example, with a monitor 1080 high, a selection bottom of 1060 and a toolbar 40 high,
		// 1066 + 40 overflows, so y becomes sel.Top - 46.
		if (y + t.Height > tela.Bottom - 4) y = sel.Top - t.Height - 6;
		// When neither fits, the toolbar goes inside the selection along its bottom edge.
		if (y < tela.Top + 4) y = sel.Bottom - t.Height - 6;
		barra.Location = new Point(x, y);
		barra.Visible = true;
		barra.BringToFront();
		PosicionarLegenda();
	}

	/// <summary>
	/// The caption field gets the toolbar's width and sits under it, or above it when it would
	/// leave the form. It is hidden while the box is unticked or the toolbar is hidden.
	/// </summary>
	private void PosicionarLegenda()
	{
		if (fixada) { Diagramar(PrintNaTela); return; }
		if (!cbLegenda.Checked || !barra.Visible) { caixaLegenda.Visible = false; return; }
		caixaLegenda.Width = barra.Width;
		int y = barra.Bottom + 4;
		if (y + caixaLegenda.Height > ClientSize.Height - 4) y = barra.Top - caixaLegenda.Height - 4;
		caixaLegenda.Location = new Point(barra.Left, y);
		caixaLegenda.Visible = true;
		caixaLegenda.BringToFront();
	}

	// Sem isso o Windows apaga o fundo todo antes do OnPaint e a tela pisca:
	protected override void OnPaintBackground(PaintEventArgs e) { }

	/// <summary>
	/// Pinned windows paint through PintarFixada. Otherwise the paint order is: composed image,
	/// live blur, shade outside the area, labels, dashed frames, piece outline and handles, border,
	/// resize handles, size badge, hint.
	/// </summary>
	protected override void OnPaint(PaintEventArgs e)
	{
		var g = e.Graphics;
		if (fixada) { PintarFixada(g, e.ClipRectangle); return; }
		// Only the invalid rectangle is copied, so the small Redesenhar regions stay cheap.
		Compor(g, e.ClipRectangle, true);
		PreviaBorrar(g);

		using var sombra = new SolidBrush(Color.FromArgb(130, 0, 0, 0));
		if (sel.Width > 0 && sel.Height > 0)
		{
			// Everything except the selection is darkened with translucent black.
			using (var r = new Region(ClientRectangle)) { r.Exclude(sel); g.FillRegion(sombra, r); }
			// Os textos são recortados na área da print (composição exata):
			g.SetClip(sel);
			// Labels are clipped to the selection, which matches what Resultado keeps. The label
			// being edited is skipped.
			foreach (var t in textos) if (t != textoEditado) PintarTexto(g, t, Point.Empty);
			g.ResetClip();
			if (textoSel != null && textoSel != textoEditado)
				using (var p = new Pen(Color.White, 1) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
					g.DrawRectangle(p, Rectangle.Inflate(LimitesTexto(textoSel), 3, 3));
			if (ferramenta == Ferramenta.Borrar && borrarRet.Width > 0)
				using (var p = new Pen(Color.White, 1) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
					g.DrawRectangle(p, borrarRet);
			// The cut tool's drag rectangle uses the same two-tone outline as a piece, inflated by
			// 2 scaled px.
			if (ferramenta == Ferramenta.Recortar && borrarRet.Width > 0)
			{
				var rp = Rectangle.Inflate(borrarRet, (int)(2 * esc), (int)(2 * esc));
				ContornoRecorte(g, [new PointF(rp.Left, rp.Top), new(rp.Right, rp.Top), new(rp.Right, rp.Bottom), new(rp.Left, rp.Bottom)], true, true);
			}
			ContornoEmbaralhar(g, 1);
			if (recorteSel is { Apagado: false } o) DesenharAlcasRecorte(g, o);
			// The border is drawn one pixel outside the selection, so it never covers captured
			// pixels.
			using (var p = new Pen(Tema.Magenta, Math.Max(1, (int)esc))) g.DrawRectangle(p, sel.X - 1, sel.Y - 1, sel.Width + 1, sel.Height + 1);

			// Resize handles are hidden while the whole area is being moved.
			if (editando && arraste != Arraste.Movendo)
				using (var alca = new Pen(Tema.Magenta, Math.Max(1, (int)esc)))
					foreach (var k in Alcas())
					{
						g.FillRectangle(Brushes.White, k.Value);
						g.DrawRectangle(alca, k.Value);
					}

			var tam = $"{sel.Width} × {sel.Height}";
			using var fonte = new Font("Segoe UI", 9, FontStyle.Bold);
			using var fundo = new SolidBrush(Color.FromArgb(200, Tema.Noite));
			var s = g.MeasureString(tam, fonte);
			// The size badge sits above the area, or just inside its top edge when there is no
			// room above.
			var yt = sel.Top - s.Height - 4 < 0 ? sel.Top + 4 : sel.Top - s.Height - 4;
			g.FillRectangle(fundo, sel.Left, yt, s.Width + 8, s.Height);
			g.DrawString(tam, fonte, Brushes.White, sel.Left + 4, yt);
		}
		else
		{
			// Without an area the whole form is shaded, and the instruction is centred on the
			// monitor under the pointer, 40 px from its top.
			g.FillRectangle(sombra, ClientRectangle);
			using var dica = new Font("Segoe UI", 12, FontStyle.Bold);
			using var fundo = new SolidBrush(Color.FromArgb(220, Tema.Noite));
			var tela = Screen.FromPoint(Control.MousePosition).Bounds;
			tela.Offset(-virtualTela.X, -virtualTela.Y);
			var s = g.MeasureString("Arraste para escolher a área  ·  clique = tela inteira  ·  Esc = cancelar", dica);
			float x = tela.Left + (tela.Width - s.Width) / 2f, y = tela.Top + 40;
			g.FillRectangle(fundo, x - 12, y - 6, s.Width + 24, s.Height + 12);
			g.DrawString("Arraste para escolher a área  ·  clique = tela inteira  ·  Esc = cancelar", dica, Brushes.White, x, y);
		}

		// The hint is drawn last, so it sits above everything else.
		DesenharDica(g, dicaPonto, ClientRectangle);
	}

	/// <summary>Repinta a área (e a volta), já com a folga do pincel.</summary>
	private void Redesenhar(Rectangle r) => Invalidate(Fora(Rectangle.Inflate(r, 60, 60)));
	#endregion

	#region arrastar e redimensionar a tela

	/// <summary>Na print fixada, Ctrl + rolagem aproxima e afasta a foto; no resto, a rolagem muda o
	/// tamanho do pedaço, do texto ou do traço.</summary>
	protected override void OnMouseWheel(MouseEventArgs e)
	{
		// A pinned window with Ctrl held zooms. Otherwise the wheel resizes the selected item, the
		// default font size or the tool thickness.
		base.OnMouseWheel(e);
		if (fixada && (ctrlNaRolagem || (ModifierKeys & Keys.Control) != 0))
		{
			// Zoom has its own leftover delta, separate from rolagem.
			rolagemZoom += e.Delta;
			// Partial deltas, such as touchpad events of 40, wait until they add up to a full step
			// of 120.
			if (Math.Abs(rolagemZoom) < 120) return;
			int passos = rolagemZoom / 120;
			rolagemZoom -= passos * 120;
			// Each step multiplies the zoom by 1.08, and a negative count divides it.
			Zoom(Math.Pow(1.08, passos));
			return;
		}
		// No resizing before an area is chosen or while a text box is open.
		if (!editando || caixaTexto != null) return;
		rolagem += e.Delta;
		// Integer division truncates toward zero, so downward scrolling works the same way: -130
		// gives one step down and leaves -10.
		int n = rolagem / 120;
		if (n == 0) return;
		rolagem -= n * 120;
		// The point is mapped to selection space so the hint appears at the pointer in both modes.
		MudarTamanho(n, Dentro(e.Location));
	}
	/// <summary>
	/// Leftover wheel delta for pinned zoom.
	/// </summary>
	private int rolagemZoom;

	/// <summary>Um passo da rolagem: muda o tamanho do pedaço ou do texto escolhido, a letra do texto
	/// novo ou a espessura do traço.</summary>
	private void MudarTamanho(int passos, Point p)
	{
		// Pedaço escolhido: a rolagem encolhe e aumenta ele.
		if (recorteSel is { Apagado: false } o && PodeMexerRecorte() && arraste == Arraste.Nada)
		{
			// A live selected piece is scaled first, and only when no drag is running.
			EscalarRecorte(o, passos); return;
		}
		// Texto escolhido: a rolagem encolhe e aumenta ele.
		if (textoSel != null && arraste == Arraste.Nada && PodeArrastarTexto())
		{
			var t = textoSel;
			// Label size moves by 2 per step within 8 to 120. At a limit nothing changes and no
			// undo step is pushed.
			int novo = Math.Min(120, Math.Max(8, t.Tam + 2 * passos));
			if (novo == t.Tam) return;
			int antes = t.Tam;
			var area = LimitesTexto(t);
			t.Tam = novo;
			Redesenhar(Rectangle.Union(area, LimitesTexto(t)));
			// The undo closure restores the size from before this step. Rajada keeps only the
			// first closure of a burst, so undo returns to the size before the whole burst.
			Rajada(t, () => { var a2 = LimitesTexto(t); t.Tam = antes; Redesenhar(Rectangle.Union(a2, LimitesTexto(t))); });
			return;
		}
		if (ferramenta == Ferramenta.Texto)
		{
			// Changes the size for the next new label only. It has no undo step, and a hint shows
			// the value.
			tamFonte = Math.Min(120, Math.Max(8, tamFonte + 2 * passos));
			MostrarDica($"letra {tamFonte}", 0, p);
			return;
		}
		if (espessura.ContainsKey(ferramenta))
		{
			bool marca = ferramenta == Ferramenta.MarcaTexto;
			// The marker ranges from 4 to 80 in steps of 2, the other tools from 1 to 40 in steps
			// of 1. A pen at 40 stays at 40 on a further step up.
			int novo = Math.Min(marca ? 80 : 40, Math.Max(marca ? 4 : 1, espessura[ferramenta] + passos * (marca ? 2 : 1)));
			espessura[ferramenta] = novo;
			// Já vendo a nova espessura no que está sendo arrastado:
			if (arraste == Arraste.Desenhando)
			{
				// The stroke or shape being dragged is redrawn at once from its base with the new
				// width.
				if (ferramenta is Ferramenta.Caneta or Ferramenta.MarcaTexto) DesenharTraco();
				else DesenharForma(inicio, ultimoP);
			}
			// The hint carries a dot as large as the new thickness.
			MostrarDica($"{novo} px", novo, p);
		}
	}

	/// <summary>Cada mudança vale o tanto que ficou desde a primeira (assim a rolagem inteira fecha em
	/// um Ctrl+Z só, e não em um por passo).</summary>
	private object? rajadaDe;
	/// <summary>
	/// Undo closure pushed by the first step of the current burst. Rajada compares it with the top
	/// of the stack.
	/// </summary>
	private Action? rajadaDesfaz;

	private void Rajada(object de, Action desfaz)
	{
		// A new undo step is pushed unless the timer is still running, the item is the same, and
		// the top of the stack is still this burst's closure. So any other action in between
		// starts a new step.
		if (!(relogioRajada.Enabled && rajadaDe == de && desfazer.Count > 0 && desfazer[desfazer.Count - 1] == rajadaDesfaz)) { Empilhar(desfaz); rajadaDesfaz = desfaz; rajadaDe = de; }
		// Restarting the timer on each step means a burst ends after 800 ms without wheel steps on
		// the item.
		relogioRajada.Stop(); relogioRajada.Start();
	}

	private void EscalarRecorte(RecorteObj o, int passos)
	{
		// State and uncut flag are read before any change, for the burst's undo closure.
		var antes = o.Est;
		bool eraNovo = o.Img == null;
		// RecorteGeo.Escalado takes the minimum side and a cap of three desktop widths.
		var novo = RecorteGeo.Escalado(antes, passos, MinimoRecorte, virtualTela.Width * 3d);
		// An unchanged size returns before Cortar, so a piece is never cut out by a wheel step
		// that does nothing.
		if (novo.W == o.W && novo.H == o.H) return;
		Cortar(o);
		var velho = LimitesRecorte(o);
		o.W = novo.W;
		o.H = novo.H;
		// The repaint includes the source area, because cutting exposes the hole there.
		Redesenhar(Rectangle.Union(Rectangle.Union(velho, LimitesRecorte(o)), o.Origem));
		Rajada(o, DesfazRecorte(o, antes, eraNovo));
	}

	#endregion

	#region dica

	/// <summary>
	/// A square reaching 150 scaled px on each side of the point, large enough to contain the hint
	/// wherever DesenharDica puts it.
	/// </summary>
	private Rectangle AreaDaDica(Point q) => Rectangle.Inflate(new Rectangle(q, new Size(1, 1)), (int)(150 * esc), (int)(150 * esc));

	/// <summary>
	/// A pinned window repaints fully, since the hint is drawn in client space around a mapped
	/// point.
	/// </summary>
	private void InvalidarDica(Point q) { if (fixada) Invalidate(); else Invalidate(AreaDaDica(q)); }

	/// <summary>Mostra uma dica curta perto do mouse; com `bola` > 0 ela leva um ponto do tamanho do
	/// traço.</summary>
	private void MostrarDica(string texto, float bola, Point p)
	{
		// The old hint area is repainted before the new text and point replace it, so no ghost is
		// left behind.
		if (dicaTexto != null) InvalidarDica(dicaPonto);
		dicaTexto = texto; dicaBola = bola; dicaPonto = p;
		InvalidarDica(p);
		// Restarting the timer gives every new hint its full 900 ms.
		relogioDica.Stop(); relogioDica.Start();
	}

	/// <summary>Pílula arredondada com um ponto colorido. `lim` é a área de onde a dica não sai.</summary>
	private void DesenharDica(Graphics g, PointF ponto, RectangleF lim)
	{
		// Draws nothing when no hint is set. Graphics state is saved and restored around the
		// anti-aliased drawing.
		if (dicaTexto == null) return;
		var antes = g.Save();
		g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
		using var fonte = new Font("Segoe UI", 9, FontStyle.Bold);
		var t = g.MeasureString(dicaTexto, fonte);
		// The dot is capped at 44 px before scaling, so a 80 px marker thickness does not give a
		// huge hint.
		float bola = Math.Min(dicaBola, 44) * esc;
		// Width is the text, plus the dot and a 10 px gap when there is a dot, plus 16 px of
		// padding. Height fits the taller of text and dot.
		float w = t.Width + (bola > 0 ? bola + 10 * esc : 0) + 16 * esc, h = Math.Max(t.Height, bola) + 10 * esc;
		// Placed 18 scaled px below and to the right of the point.
		float x = ponto.X + 18 * esc, y = ponto.Y + 18 * esc;
		// Flipped to the left or above the point when it would cross lim, then clamped so it never
		// starts before lim's top-left corner.
		if (x + w > lim.Right - 4) x = ponto.X - 18 * esc - w;
		if (y + h > lim.Bottom - 4) y = ponto.Y - 18 * esc - h;
		x = Math.Max(x, lim.Left + 2); y = Math.Max(y, lim.Top + 2);
		using (var caixa = IconeBotao.Arredondado(new RectangleF(x, y, w, h), 6 * esc))
			using (var f = new SolidBrush(Color.FromArgb(230, Tema.Noite))) g.FillPath(f, caixa);
		// Text starts 8 px in, and after the dot when there is one.
		float tx = x + 8 * esc;
		if (bola > 0)
		{
			// O ponto é amarelo no marca-texto; uma cor escura demais para o fundo vira lilás:
			var dentro = ferramenta == Ferramenta.MarcaTexto ? Tema.Amarelo
				: cor.GetBrightness() < .15f ? Tema.Lilas : cor;
			using var c = new SolidBrush(dentro);
			g.FillEllipse(c, tx, y + h / 2 - bola / 2, bola, bola);
			tx += bola + 10 * esc;
		}
		g.DrawString(dicaTexto, fonte, Brushes.White, tx, y + h / 2 - t.Height / 2);
		g.Restore(antes);
	}
	#endregion

	#region compor a imagem e os recortes

	private void Compor(Graphics g, Rectangle r, bool naTela)
	{
		// Source and destination rectangles are the same, so trab is copied 1:1, and only the
		// requested rectangle.
		g.DrawImage(trab, r, r, GraphicsUnit.Pixel);
		ComporRecortes(g, r, naTela);
	}

	private void ComporRecortes(Graphics g, Rectangle r, bool naTela)
	{
		// Each piece paints its hole and image, then its own Cima layer. That layer holds the
		// strokes made while the piece was last, so they sit above it and below later pieces.
		if (recortes.Count == 0) return;
		// Durante o arraste a tela usa a interpolação mais ligeira:
		bool ligeiro = naTela && arraste != Arraste.Nada;
		// Pieces are painted in list order, so later pieces cover earlier ones.
		foreach (var o in recortes)
		{
			PintarRecorte(g, o, ligeiro);
			if (o.Cima != null)
			{
				var estado = g.Save();
				// Layers are copied 1:1 with nearest neighbour, so stroke edges are not resampled.
				g.InterpolationMode = InterpolationMode.NearestNeighbor;
				g.PixelOffsetMode = PixelOffsetMode.Half;
				g.DrawImage(o.Cima, r, r, GraphicsUnit.Pixel);
				g.Restore(estado);
			}
		}
	}

	private Bitmap Composto(Rectangle r)
	{
		// The caller owns the returned bitmap. It has the pieces but no labels.
		var b = trab.Clone(r, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
		if (recortes.Count > 0)
			using (var g = Graphics.FromImage(b))
			{
				// The translation puts r's corner at 0,0, so pieces drawn in screen coordinates
				// land in place.
				g.TranslateTransform(-r.X, -r.Y);
				ComporRecortes(g, r, false);
			}
		return b;
	}

	/// <summary>A camada onde se desenha: a foto, ou a camada de cima do último recorte.</summary>
	private Bitmap Topo()
	{
		// With no pieces, drawing goes straight into trab.
		if (recortes.Count == 0) return trab;
		var o = recortes[recortes.Count - 1];
		if (o.Cima == null)
		{
			// The top piece's layer is created on first use, as a premultiplied bitmap the size of
			// the whole capture with the same resolution as trab.
			o.Cima = new Bitmap(trab.Width, trab.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
			if (trab.HorizontalResolution > 0) o.Cima.SetResolution(trab.HorizontalResolution, trab.VerticalResolution);
		}
		return o.Cima;
	}

	private void PintarRecorte(Graphics g, RecorteObj o, bool ligeiro)
	{
		// An uncut piece (Img null) paints nothing, not even a hole.
		if (o.Img == null) return;
		GraphicsState estado;
		// The hole fills the source area with the piece's colour, clipped to the selection
		// recorded at cut time. It is drawn even for a deleted piece, so deleting leaves the hole
		// behind.
		if (o.Buraco.HasValue)
		{
			estado = g.Save();
			g.SetClip(o.Clip, CombineMode.Intersect);
			using (var b = new SolidBrush(o.Buraco.Value)) g.FillRectangle(b, o.Origem);
			g.Restore(estado);
		}
		if (o.Apagado) return;
		estado = g.Save();
		g.PixelOffsetMode = PixelOffsetMode.Half;
		var fonte = new Rectangle(0, 0, o.Img.Width, o.Img.Height);
		// An unrotated piece at its native size is placed on whole pixels with nearest neighbour.
		// For W = 101 and Cx = 50.5, the left edge is round(0) = 0.
		if (o.Ang == 0 && o.W == fonte.Width && o.H == fonte.Height)
		{
			g.InterpolationMode = InterpolationMode.NearestNeighbor;
			g.DrawImage(o.Img, new Rectangle((int)Math.Round(o.Cx - o.W / 2d), (int)Math.Round(o.Cy - o.H / 2d), fonte.Width, fonte.Height), fonte, GraphicsUnit.Pixel);
		}
		else
		{
			g.InterpolationMode = ligeiro ? InterpolationMode.Bilinear : InterpolationMode.HighQualityBicubic;
			// Otherwise three corners (top-left, top-right, bottom-left) give the parallelogram
			// that DrawImage maps the source onto, which covers both scaling and rotation.
			PointF[] destino = [o.Ponto(-1, -1, 0, 0), o.Ponto(1, -1, 0, 0), o.Ponto(-1, 1, 0, 0)];
			using var atributos = new ImageAttributes();
			// For an unrotated stretch, mirrored tiling keeps interpolation at the border from
			// sampling outside the image.
			if (o.Ang == 0) atributos.SetWrapMode(WrapMode.TileFlipXY);
			g.DrawImage(o.Img, destino, fonte, GraphicsUnit.Pixel, atributos);
		}
		g.Restore(estado);
	}

	/// <summary>
	/// Outline in two tones: a thick outer pen with a thinner inner pen on top, dashed if asked.
	/// Widths are divided by Z so they keep their on-screen thickness when zoomed. invertido swaps
	/// the colours.
	/// </summary>
	private void ContornoRecorte(Graphics g, PointF[] pontos, bool fechado, bool tracejado, bool invertido = false)
	{
		using var fora = new Pen(invertido ? Color.Black : Color.White, 4 * esc / Z) { LineJoin = LineJoin.Miter };
		using var dentro = new Pen(invertido ? Color.White : Color.Black, 2 * esc / Z) { LineJoin = LineJoin.Miter };
		if (tracejado) dentro.DashPattern = [3f, 2f];
		if (fechado)
		{
			g.DrawPolygon(fora, pontos);
			g.DrawPolygon(dentro, pontos);
			return;
		}
		g.DrawLines(fora, pontos);
		g.DrawLines(dentro, pontos);
	}

	private void DesenharAlcasRecorte(Graphics g, RecorteObj o)
	{
		var estado = g.Save();
		// um is one screen pixel in selection units, so handles keep their on-screen size at any
		// zoom.
		float um = 1f / Z;
		double folga = 2f * esc * um;
		g.SmoothingMode = o.Ang == 0 ? SmoothingMode.None : SmoothingMode.AntiAlias;
		// Dashed frame slightly outside the piece, then a stem from the middle of the top edge to
		// the rotate knob.
		ContornoRecorte(g, [o.Ponto(-1, -1, 0, folga), o.Ponto(1, -1, 0, folga), o.Ponto(1, 1, 0, folga), o.Ponto(-1, 1, 0, folga)], true, true);
		var giro = o.PontoGiro;
		ContornoRecorte(g, [o.Ponto(0, -1, 0, folga), giro], false, false);
		float lado = Math.Max(8, (int)(9 * esc)) * um;
		float bola = Math.Max(10, (int)(12 * esc)) * um;
		using (var p = new Pen(Tema.Magenta, Math.Max(1, (int)esc) * um))
		{
			g.SmoothingMode = SmoothingMode.None;
			foreach (var a in RecorteGeo.Alcas)
			{
				var q = o.Ponto(a.X, a.Y, 0, 0);
				// Handle squares snap to whole pixels so they are drawn crisp.
				float x = (float)Math.Round(q.X) - (float)Math.Floor(lado / 2), y = (float)Math.Round(q.Y) - (float)Math.Floor(lado / 2);
				g.FillRectangle(Brushes.White, x, y, lado, lado);
				g.DrawRectangle(p, x, y, lado, lado);
			}
			// Only the rotate knob is drawn anti-aliased.
			g.SmoothingMode = SmoothingMode.AntiAlias;
			g.FillEllipse(Brushes.White, giro.X - bola / 2, giro.Y - bola / 2, bola, bola);
			g.DrawEllipse(p, giro.X - bola / 2, giro.Y - bola / 2, bola, bola);
		}
		g.Restore(estado);
	}
	#endregion

	#region alças e recortes

	private bool NaBorda(Point p)
	{
		// Border band of ±f around the selection edge. At esc 1, f = 6, so the band is 12 px wide.
		int f = Math.Max(5, (int)(6 * esc));
		return Rectangle.Inflate(sel, f, f).Contains(p) && !Rectangle.Inflate(sel, -f, -f).Contains(p);
	}

	private Dictionary<Alca, Rectangle> Alcas()
	{
		// Handle side t is at least 8 px; m centres each square on its point.
		int t = Math.Max(8, (int)(9 * esc)), m = t / 2;
		Rectangle R(int x, int y) => new(x - m, y - m, t, t);
		int esq = sel.Left, meioX = sel.Left + sel.Width / 2, dir = sel.Right;
		int topo = sel.Top, meioY = sel.Top + sel.Height / 2, baixo = sel.Bottom;
		var d = new Dictionary<Alca, Rectangle> { [Alca.NO] = R(esq, topo), [Alca.NE] = R(dir, topo), [Alca.SE] = R(dir, baixo), [Alca.SO] = R(esq, baixo) };
		// Edge-middle handles appear only when that side is longer than three handles: with t = 9,
		// the width must exceed 27 px to get N and S.
		if (sel.Width > 3 * t) { d[Alca.N] = R(meioX, topo); d[Alca.S] = R(meioX, baixo); }
		if (sel.Height > 3 * t) { d[Alca.L] = R(dir, meioY); d[Alca.O] = R(esq, meioY); }
		return d;
	}

	private Alca AlcaEm(Point p)
	{
		// No resize handles while choosing the area, when pinned, or while typing.
		if (!editando || fixada || caixaTexto != null) return Alca.Nenhuma;
		// The hit zone extends f px past each drawn square.
		int f = Math.Max(3, (int)(4 * esc));
		foreach (var k in Alcas())
			if (Rectangle.Inflate(k.Value, f, f).Contains(p)) return k.Key;
		return Alca.Nenhuma;
	}

	/// <summary>
	/// The east and west handles fall into the default horizontal cursor.
	/// </summary>
	private static Cursor CursorDa(Alca a) => a switch
	{
		Alca.NO or Alca.SE => Cursors.SizeNWSE,
		Alca.NE or Alca.SO => Cursors.SizeNESW,
		Alca.N or Alca.S => Cursors.SizeNS,
		_ => Cursors.SizeWE,
	};

	/// <summary>
	/// The border band always moves the area. The inside moves it only with the Mover tool or no
	/// tool.
	/// </summary>
	private bool PodeMover(Point p) =>
		editando && !fixada && caixaTexto == null && (NaBorda(p) || (ferramenta == Ferramenta.Nenhuma || ferramenta == Ferramenta.Mover) && sel.Contains(p));

	private bool PodeMexerRecorte() =>
		editando && caixaTexto == null && (ferramenta == Ferramenta.Mover || ferramenta == Ferramenta.Recortar || ferramenta == Ferramenta.Nenhuma);

	private bool MexendoRecorte() =>
		arraste == Arraste.MovendoRecorte || arraste == Arraste.EsticandoRecorte || arraste == Arraste.GirandoRecorte;

	private int MinimoRecorte => Math.Max(8, (int)(8 * esc));

	private Rectangle LimitesRecorte(RecorteObj o) => o.Limites((int)(10 * esc) + 2);

	private RecorteObj? RecorteEm(Point p)
	{
		// The selected piece wins over others, even when a later piece covers it. Then pieces are
		// checked from the top down, skipping deleted ones.
		if (recorteSel is { Apagado: false } o && o.Contem(p)) return o;
		for (int i = recortes.Count - 1; i >= 0; i--)
			if (!recortes[i].Apagado && recortes[i].Contem(p)) return recortes[i];
		return null;
	}

	private bool AlcaRecorteEm(Point p, out bool giro, out Point alca)
	{
		// Square proximity test with the same tolerance on both axes.
		bool Perto(PointF q, double folga) => Math.Abs(q.X - p.X) <= folga && Math.Abs(q.Y - p.Y) <= folga;
		giro = false;
		alca = Point.Empty;
		var o = recorteSel;
		if (o == null || o.Apagado || !PodeMexerRecorte()) return false;
		// The rotate knob is tested before the handles, with a 9 screen-pixel tolerance.
		if (Perto(o.PontoGiro, 9 * esc / Z)) { giro = true; return true; }
		// Handle tolerance is a fifth of the smaller on-screen side, clamped to 3 to 8 scaled px
		// and converted back to selection units. A 20×100 piece at esc 1 and Z 1 gets 4.
		double folga = Math.Min(8 * esc, Math.Max(3 * esc, Math.Min(o.W, o.H) * Z / 5d)) / Z;
		foreach (var a in RecorteGeo.Alcas)
			if (Perto(o.Ponto(a.X, a.Y, 0, 0), folga)) { alca = a; return true; }
		return false;
	}

	/// <summary>A seta de redimensionar que acompanha o giro do pedaço.</summary>
	private Cursor CursorAlcaRecorte(RecorteObj o, Point a)
	{
		// Directions every 45° starting east and turning clockwise, since y grows downward.
		Alca[] voltas = [Alca.L, Alca.SE, Alca.S, Alca.SO, Alca.O, Alca.NO, Alca.N, Alca.NE];
		// Handle direction plus the piece angle, in eighths of a turn. Handle (1,0) on a piece
		// turned π/2 gives 2, so the cursor is the vertical one.
		int n = (int)Math.Round((Math.Atan2(a.Y, a.X) + o.Ang) / (Math.PI / 4), MidpointRounding.AwayFromZero);
		// The double modulo maps negative counts into range: -1 becomes 7.
		return CursorDa(voltas[(n % 8 + 8) % 8]);
	}

	/// <summary>Na primeira mexida o pedaço é recortado da imagem.</summary>
	private void Cortar(RecorteObj o)
	{
		// Idempotent. A piece exists only as a selection until its first real change.
		if (o.Img != null) return;
		// The pixels are composed now, including pieces below, so the piece keeps what was
		// visible. Joining recortes makes it topmost and the owner of the next Topo layer.
		o.Img = Composto(o.Origem);
		o.Clip = sel;
		recortes.Add(o);
	}

	private void SoltarRecorte()
	{
		var o = recorteSel;
		if (o == null) return;
		recorteSel = null;
		Redesenhar(LimitesRecorte(o));
	}

	private void Esticar(RecorteObj o, RecorteGeo.Estado a0, Point p, bool livre)
	{
		// Every move starts from the state at grab time, a0, so rounding does not accumulate.
		// Shift is passed on as livre.
		var novo = RecorteGeo.Esticado(a0, recorteAlca.X, recorteAlca.Y, p, livre, MinimoRecorte);
		// A move with no change returns before Cortar.
		if (novo.W == o.W && novo.H == o.H && novo.Cx == o.Cx && novo.Cy == o.Cy) return;
		Cortar(o);
		var velho = LimitesRecorte(o);
		o.W = novo.W;
		o.H = novo.H;
		o.Cx = novo.Cx;
		o.Cy = novo.Cy;
		Redesenhar(Rectangle.Union(velho, LimitesRecorte(o)));
	}

	private void Girar(RecorteObj o, Point p, bool passos)
	{
		// The angle is computed from the current state and the pointer. Shift is passed on as
		// passos.
		double ang = RecorteGeo.Girado(o.Est, p, passos);
		if (ang == o.Ang) return;
		Cortar(o);
		var velho = LimitesRecorte(o);
		o.Ang = ang;
		Redesenhar(Rectangle.Union(velho, LimitesRecorte(o)));
	}

	private void RegistrarRecorte(RecorteObj o, RecorteGeo.Estado antes, bool eraNovo) => Empilhar(DesfazRecorte(o, antes, eraNovo));

	/// <summary>
	/// Undo closure. A piece that was uncut when the step began is taken out of the list with its
	/// bitmaps freed, and the saved state is put back.
	/// </summary>
	private Action DesfazRecorte(RecorteObj o, RecorteGeo.Estado antes, bool eraNovo) => () =>
	{
		var velho = LimitesRecorte(o);
		if (eraNovo)
		{
			recortes.Remove(o);
			o.Img?.Dispose(); o.Img = null;
			o.Cima?.Dispose(); o.Cima = null;
			if (recorteSel == o) recorteSel = null;
		}
		o.Est = antes;
		// The repaint covers where the piece was, where it now is, and its source, since removing
		// or moving it changes the hole.
		Redesenhar(Rectangle.Union(Rectangle.Union(velho, LimitesRecorte(o)), o.Origem));
	};

	private void ApagarRecorte(RecorteObj o)
	{
		var antes = o.Est;
		// The uncut flag is read before Cortar, which runs so that deleting leaves a hole.
		bool eraNovo = o.Img == null;
		Cortar(o);
		var velho = LimitesRecorte(o);
		// The piece stays in the list flagged as deleted, so PintarRecorte still draws its hole.
		o.Apagado = true;
		recorteSel = null;
		RegistrarRecorte(o, antes, eraNovo);
		Redesenhar(Rectangle.Union(velho, o.Origem));
	}

	private Cursor CursorPara(Point p)
	{
		// Cursor priority: piece handles, then labels, area handles, pieces, a pinned print under
		// Mover, area move, and finally the tool cursor.
		if (AlcaRecorteEm(p, out bool giro, out Point alca)) return giro ? Cruz.Girar : CursorAlcaRecorte(recorteSel!, alca);
		if (PodeArrastarTexto() && TextoEm(p) != null) return Cursors.SizeAll;
		var a = AlcaEm(p);
		if (a != Alca.Nenhuma) return CursorDa(a);
		if (PodeMexerRecorte() && RecorteEm(p) != null) return Cursors.SizeAll;
		if (fixada && (ferramenta == Ferramenta.Mover || ferramenta == Ferramenta.Nenhuma)) return Cursors.SizeAll;
		if (PodeMover(p)) return Cursors.SizeAll;
		return ferramenta == Ferramenta.Texto ? Cursors.IBeam : Cruz.Cursor;
	}

	/// <summary>
	/// Clamps pointer coordinates to the desktop size, so a dragged piece cannot follow the pointer
	/// beyond it.
	/// </summary>
	private Point NaTela(MouseEventArgs e) =>
		new(Math.Min(Math.Max(e.X, 0), virtualTela.Width), Math.Min(Math.Max(e.Y, 0), virtualTela.Height));
	#endregion

	#region mouse

	/// <summary>
	/// Only the left button starts anything. Checks run in priority order: pinned window drag,
	/// piece handles, label, area handles, piece, area move, tool stroke, and finally a new area.
	/// </summary>
	protected override void OnMouseDown(MouseEventArgs e)
	{
		if (e.Button != MouseButtons.Left) return;
		// Na print fixada, o clique no fundo arrasta a janela inteira:
		if (fixada && e.Clicks == 1 && SoArrasta(e.Location))
		{
			// Grabbing the bare print drops the piece and label selections before the window
			// starts to follow the pointer.
			SoltarRecorte();
			if (textoSel != null) { var v = LimitesTexto(textoSel); textoSel = null; Redesenhar(v); }
			movendoJanela = true;
			janelaAntes = Location;
			// The grab offset uses screen coordinates, since the window moves under the pointer.
			pegaJanela = new Point(MousePosition.X - Left, MousePosition.Y - Top);
			return;
		}
		// From here on coordinates are in selection space.
		e = Dentro(e);
		if (fixada) Ativar();
		// Any text being typed is confirmed before the press is handled.
		if (caixaTexto != null) ConfirmarTexto();
		if (AlcaRecorteEm(e.Location, out bool giro, out Point alca))
		{
			arraste = giro ? Arraste.GirandoRecorte : Arraste.EsticandoRecorte;
			recorteAlca = alca;
			recorteAntes = recorteSel!.Est;
			// Whether the piece was uncut is recorded for OnMouseUp's undo decision.
			recorteEraNovo = recorteSel.Img == null;
			return;
		}
		var texto = PodeArrastarTexto() ? TextoEm(e.Location) : null;
		if (texto != null)
		{
			SoltarRecorte();
			textoSel = texto;
			arraste = Arraste.MovendoTexto;
			ancoraTexto = new Point(e.X - texto.Pos.X, e.Y - texto.Pos.Y);
			posAntesTexto = texto.Pos;
			Redesenhar(LimitesTexto(texto));
			return;
		}
		// A press anywhere else drops the label selection.
		if (textoSel != null) { var v = LimitesTexto(textoSel); textoSel = null; Redesenhar(v); }
		var a = AlcaEm(e.Location);
		if (a != Alca.Nenhuma)
		{
			SoltarRecorte();
			arraste = Arraste.Redimensionando;
			alcaAtiva = a;
			selOriginal = sel;
			// Toolbar and caption hide during resize and reappear through PosicionarBarra on
			// release.
			barra.Visible = false;
			caixaLegenda.Visible = false;
			return;
		}
		// A press inside a piece selects it and starts moving it. A different piece is drawn as
		// selected at once.
		var reco = PodeMexerRecorte() ? RecorteEm(e.Location) : null;
		if (reco != null)
		{
			if (recorteSel != reco) { SoltarRecorte(); recorteSel = reco; Redesenhar(LimitesRecorte(reco)); }
			arraste = Arraste.MovendoRecorte;
			recorteAncoraX = e.X - reco.Cx;
			recorteAncoraY = e.Y - reco.Cy;
			recorteAntes = reco.Est;
			recorteEraNovo = reco.Img == null;
			Cursor = Cursors.SizeAll;
			return;
		}
		// Reaching here means no piece was hit, so the piece selection is dropped.
		SoltarRecorte();
		if (PodeMover(e.Location))
		{
			arraste = Arraste.Movendo;
			ancora = new Point(e.X - sel.X, e.Y - sel.Y);
			barra.Visible = false;
			caixaLegenda.Visible = false;
			return;
		}
		// Tools act only inside the selection.
		if (editando && ferramenta != Ferramenta.Nenhuma && ferramenta != Ferramenta.Mover && sel.Contains(e.Location))
		{
			var p = e.Location;
			switch (ferramenta)
			{
				case Ferramenta.Caneta:
				case Ferramenta.MarcaTexto:
					ComecarTraco();
					// The point is added twice, so a single click draws a dot, since DrawLines
					// needs two points.
					pontos.Clear();
					pontos.Add(p);
					pontos.Add(p);
					DesenharTraco();
					break;
				case Ferramenta.Linha:
				case Ferramenta.Seta:
				case Ferramenta.Retangulo:
				case Ferramenta.RetanguloCheio:
					ComecarTraco();
					inicio = p;
					ultimoP = p;
					break;
				case Ferramenta.Borrar:
				case Ferramenta.Embaralhar:
				case Ferramenta.Recortar:
					inicio = p;
					borrarRet = new Rectangle(p, Size.Empty);
					// Blur prepares its pixelated copy once per drag, at the press.
					if (ferramenta == Ferramenta.Borrar) BlocosDaArea();
					break;
				case Ferramenta.Texto:
					// Text opens its box and returns without starting a drag.
					AbrirTexto(p);
					return;
			}
			arraste = Arraste.Desenhando;
			return;
		}
		// A pinned window never starts a new area.
		if (fixada) return;
		// A press outside everything starts choosing a new area and hides the toolbar.
		editando = false;
		barra.Visible = false;
		caixaLegenda.Visible = false;
		inicio = e.Location;
		sel = new Rectangle(e.Location, Size.Empty);
		arraste = Arraste.Selecionando;
		Invalidate();
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		if (movendoJanela)
		{
			// The window drag ends as soon as the button is seen released, even without a mouse-up
			// message.
			if (!Nativo.BotaoEsquerdoApertado()) { TerminarArrasteDaJanela(); return; }
			Location = new Point(MousePosition.X - pegaJanela.X, MousePosition.Y - pegaJanela.Y);
			return;
		}
		e = Dentro(e);
		switch (arraste)
		{
			case Arraste.Nada:
				// While choosing, the whole form repaints so the instruction can follow the
				// monitor under the pointer.
				if (!editando) { Invalidate(); return; }
				// Hovering over a pinned window brings its toolbar back.
				if (fixada) MostrarBarra();
				Cursor = CursorPara(e.Location);
				return;
			case Arraste.Selecionando:
			{
				var antes = sel;
				sel = Ret(inicio, e.Location);
				Redesenhar(Rectangle.Union(antes, sel));
				return;
			}
			case Arraste.MovendoTexto:
			{
				var antes = LimitesTexto(textoSel!);
				textoSel!.Pos = new Point(e.X - ancoraTexto.X, e.Y - ancoraTexto.Y);
				Redesenhar(Rectangle.Union(antes, LimitesTexto(textoSel)));
				return;
			}
			case Arraste.Redimensionando:
			{
				var antes = sel;
				int l = selOriginal.Left, t = selOriginal.Top, r = selOriginal.Right, b = selOriginal.Bottom;
				int x = Math.Min(Math.Max(e.X, 0), ClientSize.Width);
				int y = Math.Min(Math.Max(e.Y, 0), ClientSize.Height);
				// Each handle moves its own edges to the pointer, clamped to the client. Min and
				// max then normalise an edge dragged past the opposite one.
				if (alcaAtiva is Alca.NO or Alca.O or Alca.SO) l = x;
				if (alcaAtiva is Alca.NE or Alca.L or Alca.SE) r = x;
				if (alcaAtiva is Alca.NO or Alca.N or Alca.NE) t = y;
				if (alcaAtiva is Alca.SO or Alca.S or Alca.SE) b = y;
				var novo = Rectangle.FromLTRB(Math.Min(l, r), Math.Min(t, b), Math.Max(l, r), Math.Max(t, b));
				// A result below 4 px on either side is ignored, and the previous selection stays.
				if (novo.Width >= 4 && novo.Height >= 4) sel = novo;
				Redesenhar(Rectangle.Union(antes, sel));
				return;
			}
			case Arraste.Movendo:
			{
				var antes = sel;
				// The moved area is kept fully inside the client.
				int x = Math.Min(Math.Max(e.X - ancora.X, 0), ClientSize.Width - sel.Width);
				int y = Math.Min(Math.Max(e.Y - ancora.Y, 0), ClientSize.Height - sel.Height);
				sel.Location = new Point(x, y);
				Redesenhar(Rectangle.Union(antes, sel));
				return;
			}
			case Arraste.MovendoRecorte:
			{
				var o = recorteSel;
				if (o == null) return;
				var p = NaTela(e);
				double cx = p.X - recorteAncoraX, cy = p.Y - recorteAncoraY;
				// A move with no change returns before Cortar, so a plain click on an uncut piece
				// does not cut it.
				if (cx == o.Cx && cy == o.Cy) return;
				Cortar(o);
				var velho = LimitesRecorte(o);
				o.Cx = cx;
				o.Cy = cy;
				Redesenhar(Rectangle.Union(Rectangle.Union(velho, LimitesRecorte(o)), o.Origem));
				return;
			}
			case Arraste.EsticandoRecorte:
				if (recorteSel != null) Esticar(recorteSel, recorteAntes, NaTela(e), (ModifierKeys & Keys.Shift) != 0);
				return;
			case Arraste.GirandoRecorte:
				if (recorteSel != null) Girar(recorteSel, NaTela(e), (ModifierKeys & Keys.Shift) != 0);
				return;
			case Arraste.Desenhando:
			{
				// Strokes are clamped to the last pixel inside the selection.
				var p = new Point(Math.Min(Math.Max(e.X, sel.Left), sel.Right - 1), Math.Min(Math.Max(e.Y, sel.Top), sel.Bottom - 1));
				ultimoP = p;
				if (ferramenta == Ferramenta.Caneta || ferramenta == Ferramenta.MarcaTexto)
				{
					pontos.Add(p);
					DesenharTraco();
					return;
				}
				if (ferramenta == Ferramenta.Borrar)
				{
					var antes = borrarRet;
					borrarRet = Ret(inicio, p);
					Redesenhar(Rectangle.Union(antes, borrarRet));
					return;
				}
				if (ferramenta == Ferramenta.Recortar || ferramenta == Ferramenta.Embaralhar)
				{
					// Cut and scramble clamp to the outer edge inclusive, so their rectangle can
					// reach the selection border.
					var q = new Point(Math.Min(Math.Max(e.X, sel.Left), sel.Right), Math.Min(Math.Max(e.Y, sel.Top), sel.Bottom));
					var antes = borrarRet;
					borrarRet = Ret(inicio, q);
					Redesenhar(Rectangle.Union(antes, borrarRet));
					return;
				}
				DesenharForma(inicio, p);
				return;
			}
			default:
				return;
		}
	}

	protected override void OnMouseUp(MouseEventArgs e)
	{
		// Releasing the left button ends a window drag before anything else.
		if (movendoJanela && e.Button == MouseButtons.Left) { TerminarArrasteDaJanela(); return; }
		e = Dentro(e);
		// Releasing the right button opens the context menu at that point.
		if (e.Button == MouseButtons.Right) { MenuDeContexto(e.Location); return; }
		if (e.Button != MouseButtons.Left) return;
		// The mode is cleared before the commit, so handlers called from here see no drag running.
		var era = arraste;
		arraste = Arraste.Nada;
		switch (era)
		{
			case Arraste.Selecionando:
			{
				// Um clique sem arrastar escolhe o monitor inteiro:
				if (sel.Width < 4 || sel.Height < 4)
				{
					// A click without a drag, under 4 px, selects the monitor under the pointer,
					// moved into client coordinates.
					var monitor = Screen.FromPoint(new Point(e.X + virtualTela.X, e.Y + virtualTela.Y)).Bounds;
					monitor.Offset(-virtualTela.X, -virtualTela.Y);
					sel = monitor;
				}
				// The area is clipped to the form. This is where editing begins.
				sel.Intersect(ClientRectangle);
				editando = true;
				PosicionarBarra();
				Invalidate();
				break;
			}
			case Arraste.MovendoTexto:
			{
				// A label that did not move pushes no undo step.
				if (textoSel!.Pos != posAntesTexto)
				{
					var t = textoSel;
					var antes = posAntesTexto;
					Empilhar(() =>
					{
						var a = LimitesTexto(t);
						t.Pos = antes;
						Redesenhar(Rectangle.Union(a, LimitesTexto(t)));
					});
				}
				break;
			}
			case Arraste.Movendo:
			case Arraste.Redimensionando:
				alcaAtiva = Alca.Nenhuma;
				PosicionarBarra();
				Invalidate();
				break;
			case Arraste.MovendoRecorte:
			case Arraste.EsticandoRecorte:
			case Arraste.GirandoRecorte:
				// An undo step is pushed when the piece was just cut or its state changed. A click
				// on an uncut piece that changed nothing pushes none.
				if (recorteSel != null && recorteSel.Img != null && (recorteEraNovo || !recorteSel.Est.Igual(recorteAntes)))
					RegistrarRecorte(recorteSel, recorteAntes, recorteEraNovo);
				if (editando) Cursor = CursorPara(e.Location);
				break;
			case Arraste.Desenhando:
			{
				if (ferramenta == Ferramenta.Borrar)
				{
					// Blur commits only the part inside the selection, larger than 2 px each way,
					// and only when a pixelated copy exists.
					var r = Rectangle.Intersect(borrarRet, sel);
					if (r.Width > 2 && r.Height > 2 && baseBorrar != null)
					{
						var camada = Topo();
						// The snapshot is taken from the same layer that is drawn on next.
						Guardar(r);
						using (var g = Graphics.FromImage(camada))
						{
							// Runes are painted over the picture. Blocks replace the pixels, alpha
							// included. The clip keeps Mono's SourceCopy (unbounded) inside r.
							g.SetClip(r);
							// Runes are blended over the picture; blocks overwrite the pixels,
							// alpha included.
							g.CompositingMode = aj.Borrar == EstiloBorrar.Runas ? CompositingMode.SourceOver : CompositingMode.SourceCopy;
							PintarBorrao(g, r);
						}
					}
					// The pixelated copy is freed at the end of every blur drag, committed or not.
					baseBorrar?.Dispose();
					baseBorrar = null;
					Redesenhar(borrarRet);
					borrarRet = Rectangle.Empty;
				}
				else if (ferramenta == Ferramenta.Embaralhar)
				{
					var r = Rectangle.Intersect(borrarRet, sel);
					Redesenhar(borrarRet);
					borrarRet = Rectangle.Empty;
					// Scramble needs more than 4 scaled px each way. Smaller drags only clear the
					// outline.
					if (r.Width > 4 * esc && r.Height > 4 * esc) EmbaralharArea(r);
				}
				else if (ferramenta == Ferramenta.Recortar)
				{
					var r = borrarRet;
					borrarRet = Rectangle.Empty;
					// A large enough drag creates a new piece, which stays uncut and outside
					// recortes until its first move, resize, turn, delete or copy.
					if (r.Width >= MinimoRecorte && r.Height >= MinimoRecorte)
						recorteSel = new RecorteObj(r, corRet, 26 * esc);
					Redesenhar(recorteSel != null ? LimitesRecorte(recorteSel) : r);
					if (editando) Cursor = CursorPara(e.Location);
				}
				// Strokes and shapes were already drawn in place. Only the base copy used for live
				// redraws is freed.
				baseTraco?.Dispose();
				baseTraco = null;
				break;
			}
		}
		// Drags with pieces present repaint everything, because during the drag pieces used the
		// lighter interpolation.
		if (era != Arraste.Nada && recortes.Count > 0) Invalidate();
	}

	/// <summary>
	/// Normalised rectangle between two points, in any order.
	/// </summary>
	private static Rectangle Ret(Point a, Point b) =>
		Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
	#endregion

	#region traços e borrão

	private void ComecarTraco()
	{
		// Order matters: the layer is chosen first, the undo snapshot taken from it, then the base
		// used to rebuild the stroke on every move.
		areaTraco = sel;
		camadaTraco = Topo();
		Guardar(sel);
		baseTraco = camadaTraco.Clone(sel, camadaTraco.PixelFormat);
	}

	/// <summary>Volta a camada ao que era antes do traço e devolve onde desenhar o traço de novo.</summary>
	private Graphics GraficoDoTraco()
	{
		// Each call restores the area from baseTraco with SourceCopy, then switches to normal
		// blending so the caller draws the whole stroke again.
		var g = Graphics.FromImage(camadaTraco!);
		g.SetClip(areaTraco);
		g.CompositingMode = CompositingMode.SourceCopy;
		g.DrawImageUnscaled(baseTraco!, areaTraco.Location);
		g.CompositingMode = CompositingMode.SourceOver;
		g.SmoothingMode = SmoothingMode.AntiAlias;
		return g;
	}

	/// <summary>
	/// The whole polyline is drawn in one call from the restored base on each move, so the
	/// translucent marker does not stack up where the stroke crosses itself.
	/// </summary>
	private void DesenharTraco()
	{
		using (var g = GraficoDoTraco())
		{
			bool marca = ferramenta == Ferramenta.MarcaTexto;
			// The marker is translucent yellow with square ends. The pen uses the current colour
			// with round ends. Both are scaled by esc.
			using var p = new Pen(marca ? Color.FromArgb(110, Tema.Amarelo) : cor, espessura[ferramenta] * esc)
			{
				StartCap = marca ? LineCap.Square : LineCap.Round,
				EndCap = marca ? LineCap.Square : LineCap.Round,
				LineJoin = LineJoin.Round
			};
			g.DrawLines(p, pontos.ToArray());
		}
		Redesenhar(areaTraco);
	}

	private void DesenharForma(Point a, Point b)
	{
		using (var g = GraficoDoTraco())
		{
			if (ferramenta == Ferramenta.Retangulo)
			{
				using var p = new Pen(cor, espessura[ferramenta] * esc) { LineJoin = LineJoin.Round };
				g.DrawRectangle(p, Ret(a, b));
			}
			else if (ferramenta == Ferramenta.RetanguloCheio)
			{
				using var f = new SolidBrush(corRet);
				g.FillRectangle(f, Ret(a, b));
			}
			else if (a != b)
			{
				// Line and arrow draw nothing while both points are the same.
				using var p = new Pen(cor, espessura[ferramenta] * esc) { StartCap = LineCap.Round, EndCap = LineCap.Round };
				// The arrow gets a filled arrowhead cap at its end point.
				if (ferramenta == Ferramenta.Seta) p.CustomEndCap = new AdjustableArrowCap(4, 4, true);
				g.DrawLine(p, a, b);
			}
		}
		Redesenhar(areaTraco);
	}

	/// <summary>Prepara a área pixelizada e a cor de cada bloco, usadas no borrão ao vivo.</summary>
	private void BlocosDaArea()
	{
		// Any earlier copy is freed. Nothing is built without an area.
		baseBorrar?.Dispose();
		baseBorrar = null;
		if (sel.Width <= 0 || sel.Height <= 0) return;
		ladoBloco = Math.Max(8, (int)(10 * esc));
		baseBorrar = Composto(sel);
		Pixelizar(baseBorrar, new Rectangle(0, 0, baseBorrar.Width, baseBorrar.Height), ladoBloco);
		// Ceiling division: a 105 px wide area with 10 px blocks gives 11 columns.
		colsBlocos = (baseBorrar.Width + ladoBloco - 1) / ladoBloco;
		linsBlocos = (baseBorrar.Height + ladoBloco - 1) / ladoBloco;
		corBlocos = new byte[colsBlocos * linsBlocos * 4];
		var dados = baseBorrar.LockBits(new Rectangle(0, 0, baseBorrar.Width, baseBorrar.Height), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
		try
		{
			var px = new byte[4];
			for (int l = 0; l < linsBlocos; l++)
				for (int c = 0; c < colsBlocos; c++)
				{
					// Byte offset of each block's top-left pixel: rows times stride plus columns
					// times 4 bytes.
					Marshal.Copy(IntPtr.Add(dados.Scan0, l * ladoBloco * dados.Stride + c * ladoBloco * 4), px, 0, 4);
					Array.Copy(px, 0, corBlocos, (l * colsBlocos + c) * 4, 4);
				}
		}
		finally { baseBorrar.UnlockBits(dados); }
		// A new seed per drag gives each blur its own rune pattern.
		sementeBorrar = Runas.NovaSemente();
	}

	private void PintarBorrao(Graphics g, Rectangle r)
	{
		if (aj.Borrar == EstiloBorrar.Runas)
		{
			// The runes take their colours from the blocks under r, with r moved into the copy's
			// coordinates, which start at the selection corner.
			Runas.Cores(corBlocos, colsBlocos, linsBlocos, ladoBloco, new Rectangle(r.X - sel.X, r.Y - sel.Y, r.Width, r.Height), out Color fundo, out Color tinta);
			Runas.Desenhar(g, r, fundo, tinta, sementeBorrar, esc);
			return;
		}
		var estado = g.Save();
		g.InterpolationMode = InterpolationMode.NearestNeighbor;
		g.PixelOffsetMode = PixelOffsetMode.Half;
		// Block style copies the matching part of the pixelated copy 1:1, without smoothing.
		g.DrawImage(baseBorrar!, r, new Rectangle(r.X - sel.X, r.Y - sel.Y, r.Width, r.Height), GraphicsUnit.Pixel);
		g.Restore(estado);
	}

	private void PreviaBorrar(Graphics g)
	{
		// Live preview on screen only while a blur drag is running. Nothing is written to a layer
		// here.
		if (baseBorrar == null || arraste != Arraste.Desenhando || ferramenta != Ferramenta.Borrar) return;
		var r = Rectangle.Intersect(borrarRet, sel);
		if (r.Width <= 0 || r.Height <= 0) return;
		PintarBorrao(g, r);
	}

	private static void Pixelizar(Bitmap b, Rectangle r, int bloco)
	{
		// The rectangle is clipped to the bitmap, and an empty result returns without locking.
		r.Intersect(new Rectangle(0, 0, b.Width, b.Height));
		if (r.Width <= 0 || r.Height <= 0) return;
		var dados = b.LockBits(r, ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
		try
		{
			int passo = dados.Stride;
			var bytes = new byte[passo * r.Height];
			Marshal.Copy(dados.Scan0, bytes, 0, bytes.Length);
			for (int y0 = 0; y0 < r.Height; y0 += bloco)
				for (int x0 = 0; x0 < r.Width; x0 += bloco)
				{
					// Edge blocks are cut to what is left of the rectangle.
					int w = Math.Min(bloco, r.Width - x0), h = Math.Min(bloco, r.Height - y0);
					long somaB = 0, somaG = 0, somaR = 0;
					for (int y = y0; y < y0 + h; y++)
						for (int x = x0; x < x0 + w; x++)
						{
							int i = y * passo + x * 4;
							somaB += bytes[i];
							somaG += bytes[i + 1];
							somaR += bytes[i + 2];
						}
					int n = w * h;
					// Integer averages of blue, green and red: two pixels with blue 10 and 21 give
					// 15.
					byte mb = (byte)(somaB / n), mg = (byte)(somaG / n), mr = (byte)(somaR / n);
					for (int y = y0; y < y0 + h; y++)
						for (int x = x0; x < x0 + w; x++)
						{
							int i = y * passo + x * 4;
							bytes[i] = mb;
							bytes[i + 1] = mg;
							bytes[i + 2] = mr;
							// Alpha is forced to opaque in every block.
							bytes[i + 3] = 255;
						}
				}
			Marshal.Copy(bytes, 0, dados.Scan0, bytes.Length);
		}
		finally { b.UnlockBits(dados); }
	}
	#endregion

	#region adicionar texto

	private Font FonteTexto(int tam) => new("Segoe UI", tam, FontStyle.Bold, GraphicsUnit.Point);

	private Font FonteTexto() => FonteTexto(tamFonte);

	/// <summary>
	/// The edit box font is scaled by Z, so typing matches the size of the zoomed print.
	/// </summary>
	private Font FonteCaixa(int tam) => new("Segoe UI", Math.Max(1f, tam * Z), FontStyle.Bold, GraphicsUnit.Point);

	private bool PodeArrastarTexto() =>
		editando && caixaTexto == null && (ferramenta == Ferramenta.Mover || ferramenta == Ferramenta.Texto || ferramenta == Ferramenta.Nenhuma);

	/// <summary>
	/// Builds the label's outline at pixel size: points times DPI over 72, so 12 pt at 96 DPI is 16
	/// px. The caller disposes the path.
	/// </summary>
	private GraphicsPath CaminhoTexto(TextoObj t, Point desloc)
	{
		var c = new GraphicsPath();
		using (var f = FonteTexto(t.Tam))
			c.AddString(t.Texto, f.FontFamily, (int)f.Style, DeviceDpi * f.SizeInPoints / 72f, new PointF(t.Pos.X + desloc.X, t.Pos.Y + desloc.Y), StringFormat.GenericDefault);
		return c;
	}

	/// <summary>
	/// Padding around a label: a third of its size, at least 4, scaled. Size 28 at esc 1 gives 9.
	/// </summary>
	private int Margem(TextoObj t) => (int)(Math.Max(4f, t.Tam / 3f) * esc);

	private Rectangle LimitesTexto(TextoObj t)
	{
		using var c = CaminhoTexto(t, Point.Empty);
		// Room for the outline stroke as well. Size 28 at esc 1 gives max(9, 4 + 4) + 2 = 11 px on
		// each side.
		int folga = Math.Max(Margem(t), (int)(4 * esc) + t.Tam / 6) + 2;
		return Rectangle.Inflate(Rectangle.Ceiling(c.GetBounds()), folga, folga);
	}

	private void PintarTexto(Graphics g, TextoObj t, Point desloc)
	{
		var antes = g.SmoothingMode;
		g.SmoothingMode = SmoothingMode.AntiAlias;
		using (var c = CaminhoTexto(t, desloc))
		{
			// A visible background is a rounded box around the text. Without one, a contrasting
			// outline keeps the text readable.
			if (t.Fundo.A > 0)
			{
				var r = RectangleF.Inflate(c.GetBounds(), Margem(t), Margem(t) * 0.7f);
				using var caixa = IconeBotao.Arredondado(r, Math.Min(r.Height / 2, 6 * esc));
				using var f = new SolidBrush(t.Fundo);
				g.FillPath(f, caixa);
			}
			else
			{
				// Sem fundo, o texto ganha um contorno que contrasta com a cor dele:
				using var borda = new Pen(t.Cor.GetBrightness() > 0.6f ? Color.FromArgb(200, 0, 0, 0) : Color.FromArgb(220, 255, 255, 255), Math.Max(2f, t.Tam / 6f) * esc) { LineJoin = LineJoin.Round };
				g.DrawPath(borda, c);
			}
			using var tinta = new SolidBrush(t.Cor);
			g.FillPath(tinta, c);
		}
		// Only the smoothing mode is changed here, so it is the only setting put back.
		g.SmoothingMode = antes;
	}

	private TextoObj? TextoEm(Point p)
	{
		// Topmost label first.
		for (int i = textos.Count - 1; i >= 0; i--)
			if (LimitesTexto(textos[i]).Contains(p)) return textos[i];
		return null;
	}

	private void MudarTexto(TextoObj t, Action<TextoObj> mudar)
	{
		// All four properties are saved before the change, so any mix of changes undoes in one
		// step.
		var cor0 = t.Cor;
		int tam0 = t.Tam;
		var txt0 = t.Texto;
		var fundo0 = t.Fundo;
		var antes = LimitesTexto(t);
		mudar(t);
		Redesenhar(Rectangle.Union(antes, LimitesTexto(t)));
		Empilhar(() =>
		{
			var a = LimitesTexto(t);
			t.Cor = cor0;
			t.Tam = tam0;
			t.Texto = txt0;
			t.Fundo = fundo0;
			Redesenhar(Rectangle.Union(a, LimitesTexto(t)));
		});
	}

	protected override void OnMouseDoubleClick(MouseEventArgs e)
	{
		base.OnMouseDoubleClick(e);
		e = Dentro(e);
		// A double click on a label reopens it for editing and cancels the drag that the first
		// press started.
		var t = editando && e.Button == MouseButtons.Left ? TextoEm(e.Location) : null;
		if (t != null)
		{
			arraste = Arraste.Nada;
			AbrirTexto(t.Pos, t);
		}
	}

	private void AbrirTexto(Point p, TextoObj? existente = null)
	{
		// Any open box is confirmed first. Only one box exists at a time.
		ConfirmarTexto();
		textoEditado = existente;
		textoSel = existente;
		var c = existente != null ? existente.Cor : cor;
		caixaPos = p;
		caixaTam = existente != null ? existente.Tam : tamFonte;
		// The box sits at the label position converted to client coordinates and uses the label's
		// style, or the defaults for a new label.
		caixaTexto = new TextBox { Location = ParaCliente(p), Font = FonteCaixa(caixaTam), BorderStyle = BorderStyle.FixedSingle, Text = existente?.Texto ?? "" };
		PintarCaixa(c, existente != null ? existente.Fundo : fundoTexto);
		caixaTexto.TextChanged += (s, e) => AjustarCaixa();
		// Enter confirms and Escape discards. Both keystrokes are suppressed so the box does not
		// handle them itself.
		caixaTexto.KeyDown += (s, e) =>
		{
			if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; ConfirmarTexto(); }
			else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; FecharTexto(); }
		};
		Controls.Add(caixaTexto);
		AjustarCaixa();
		caixaTexto.BringToFront();
		caixaTexto.Focus();
		caixaTexto.SelectAll();
		// The label being edited is repainted so its painted copy disappears behind the box.
		if (existente != null) Redesenhar(LimitesTexto(existente));
	}

	private void PintarCaixa(Color texto, Color fundo)
	{
		caixaTexto!.ForeColor = texto;
		// A box cannot be see-through, so it gets the opaque form of the background, or dark grey
		// or white against the text colour when there is none.
		caixaTexto.BackColor = fundo.A > 0 ? Color.FromArgb(255, fundo) : texto.GetBrightness() > 0.6f ? Color.FromArgb(40, 40, 40) : Color.White;
		// Tag keeps the real background, transparent included, for ConfirmarTexto.
		caixaTexto.Tag = fundo;
	}

	private void AjustarCaixa()
	{
		if (caixaTexto == null) return;
		// Width follows the text plus two spaces of room. An empty box is measured with its
		// placeholder. The minimum is 60 scaled px.
		int w = TextRenderer.MeasureText(caixaTexto.Text.Length > 0 ? caixaTexto.Text + "  " : "Digite aqui  ", caixaTexto.Font).Width;
		caixaTexto.Width = Math.Max((int)(60 * esc), w + (int)(10 * esc));
	}

	private void FecharTexto()
	{
		if (caixaTexto == null) return;
		var c = caixaTexto;
		// The field is cleared before removal, so nested calls find no box and return.
		caixaTexto = null;
		Controls.Remove(c);
		var fonte = c.Font;   // the box's own FonteCaixa, which disposing the box leaves
		c.Dispose();
		fonte.Dispose();
		if (textoEditado != null)
		{
			Redesenhar(LimitesTexto(textoEditado));
			textoEditado = null;
		}
		// An inactive pinned window does not take focus here.
		if (!fixada || ActiveForm == this) Focus();
	}

	private void ConfirmarTexto()
	{
		if (caixaTexto == null) return;
		// Everything is read from the box before FecharTexto disposes it.
		string txt = caixaTexto.Text.Trim();
		var pos = caixaPos;
		int tam = caixaTam;
		var c = caixaTexto.ForeColor;
		var fundo = caixaTexto.Tag is Color f ? f : Color.Transparent;
		var editado = textoEditado;
		FecharTexto();
		if (editado != null)
		{
			// Emptying an existing label removes it, with undo.
			if (txt.Length == 0) { Remover(editado); return; }
			// Only a real change pushes an undo step.
			if (txt != editado.Texto || tam != editado.Tam || c != editado.Cor || fundo != editado.Fundo)
				MudarTexto(editado, t => { t.Texto = txt; t.Tam = tam; t.Cor = c; t.Fundo = fundo; });
			return;
		}
		// An empty new label is dropped silently.
		if (txt.Length == 0) return;
		var novo = new TextoObj { Texto = txt, Pos = pos, Cor = c, Tam = tam, Fundo = fundo };
		textos.Add(novo);
		textoSel = novo;
		Redesenhar(LimitesTexto(novo));
		Empilhar(() =>
		{
			textos.Remove(novo);
			if (textoSel == novo) textoSel = null;
			Redesenhar(LimitesTexto(novo));
		});
	}

	private void Remover(TextoObj t)
	{
		int i = textos.IndexOf(t);
		if (i < 0) return;
		textos.RemoveAt(i);
		if (textoSel == t) textoSel = null;
		Redesenhar(LimitesTexto(t));
		Empilhar(() =>
		{
			// Undo puts the label back at its old index, clamped if the list has since shrunk.
			textos.Insert(Math.Min(i, textos.Count), t);
			Redesenhar(LimitesTexto(t));
		});
	}
	#endregion

	#region embaralhar

	/// <summary>
	/// Tooltip for the lock button. It depends on the mode and on whether a password is set.
	/// </summary>
	private static string DicaEmbaralhar(bool descriptografar) =>
		(descriptografar
			? "Descriptografar: arraste sobre um texto embaralhado pelo PrintDude e ele volta ao normal (botão direito: embaralhar)"
			: "Embaralhar: arraste sobre um texto e as letras viram outras (botão direito: descriptografar)")
		+ (Embaralhar.Senha.Length == 0 ? " · clique no cadeado para pôr uma senha" : " · COM SENHA (clique no cadeado para trocar)");

	private void ModoEmbaralhar(bool d)
	{
		descriptografar = d;
		AtualizarCadeado();
	}

	/// <summary>
	/// Icon and tooltip follow the mode, and the button repaints.
	/// </summary>
	private void AtualizarCadeado()
	{
		if (botoes.TryGetValue(Ferramenta.Embaralhar, out var b))
		{
			b.Icone = descriptografar ? Icone.Desembaralhar : Icone.Embaralhar;
			dicas.SetToolTip(b, DicaEmbaralhar(descriptografar));
			b.Invalidate();
		}
	}

	private void AbrirSenha()
	{
		if (!botoes.TryGetValue(Ferramenta.Embaralhar, out var b)) return;
		ConfirmarTexto();
		// Under test only the request is recorded.
		if (TesteSemMenus) { TesteSenhaPedida = true; return; }
		Menus.Senha(b, esc, Embaralhar.Senha, nova =>
		{
			// Null means the prompt was cancelled. An empty string clears the password.
			if (nova != null)
			{
				Embaralhar.Senha = nova;
				AtualizarCadeado();
				MostrarDica(nova.Length == 0 ? "sem senha" : "senha guardada", 0, PointToClient(Cursor.Position));
			}
			Focus();
		});
	}

	private void ContornoEmbaralhar(Graphics g, float k)
	{
		var rets = new List<Rectangle>();
		if (ferramenta == Ferramenta.Embaralhar && borrarRet.Width > 0) rets.Add(borrarRet);
		// The area still being read keeps its outline until the result comes back.
		if (lendoRet is Rectangle lendo) rets.Add(lendo);
		foreach (var r in rets)
		{
			// k turns the 2 px spacing into selection units: 1 unpinned, 1/zoom pinned.
			var f = RectangleF.Inflate(r, 2 * esc * k, 2 * esc * k);
			ContornoRecorte(g, [new PointF(f.Left, f.Top), new(f.Right, f.Top), new(f.Right, f.Bottom), new(f.Left, f.Bottom)], true, true, true);
		}
	}

	/// <summary>Lê o texto da área em segundo plano e depois embaralha (ou desembaralha) ele.</summary>
	private void EmbaralharArea(Rectangle r)
	{
		// The image and all inputs are captured on the UI thread, so the background task touches
		// no form state.
		var img = Composto(r);
		bool d = descriptografar;
		float e = esc;
		string senha = Embaralhar.Senha;
		var onde = new Point(r.Right, r.Top + r.Height / 2);
		lendoRet = r;
		Redesenhar(r);
		MostrarDica("lendo o texto…", 0, onde);
		System.Threading.Tasks.Task.Run(() =>
		{
			Embaralhar.Leitura l;
			// A failed read becomes a Leitura carrying the message, so the UI side handles it like
			// any other problem.
			try { l = Embaralhar.Ler(img, r, d, e, senha); }
			catch (Exception ex) { l = new Embaralhar.Leitura { R = r, Descriptografar = d, Problema = "Não deu para ler o texto da print.\n\n" + ex.Message }; }
			finally { img.Dispose(); }
			// The result returns to the UI thread. If the form is gone the post fails, and that
			// exception is ignored.
			try { if (!IsDisposed) BeginInvoke(() => TerminarEmbaralhar(r, d, l, onde)); }
			catch (InvalidOperationException) { }
		});
	}

	private void TerminarEmbaralhar(Rectangle r, bool d, Embaralhar.Leitura l, Point onde)
	{
		// A closed form ignores the result.
		if (IsDisposed) return;
		// Espera o arraste em andamento acabar:
		if (arraste != Arraste.Nada)
		{
			// A running drag defers the result by 120 ms, again and again, until the drag ends.
			var espera = new System.Windows.Forms.Timer { Interval = 120 };
			espera.Tick += (s, ev) => { espera.Stop(); espera.Dispose(); TerminarEmbaralhar(r, d, l, onde); };
			espera.Start();
			return;
		}
		// The outline is cleared only if it still marks this area. A newer read keeps its own.
		if (lendoRet == r) lendoRet = null;
		Redesenhar(r);
		// Results that arrive after the area was reset are dropped.
		if (!editando) return;
		if (l.Problema != null) { Avisar(l.Problema); return; }
		var linhas = Embaralhar.Montar(l, Dicionario.Existe);
		if (linhas.Count == 0)
		{
			// In scramble mode or with no lines read the hint says there is no text. With no key
			// it says nothing was scrambled. Otherwise it points to the password.
			MostrarDica(!d || l.Linhas.Count == 0 ? "nenhum texto aqui" : l.Chave == null ? "nada embaralhado aqui" : "nada embaralhado com essa senha", 0, onde);
			return;
		}
		// Scrambling draws monospaced output. Reversing does not.
		PintarEmbaralho(r, linhas, !d);
		MostrarDica(d ? "descriptografado" : "embaralhado", 0, onde);
	}

	private void PintarEmbaralho(Rectangle r, List<Embaralhar.Linha> linhas, bool mono)
	{
		var camada = Topo();
		// The snapshot comes from the same layer the lines are drawn on, so undo removes them.
		Guardar(r);
		using (var g = Graphics.FromImage(camada))
			Embaralhar.Desenhar(g, r, linhas, mono, esc);
		Redesenhar(r);
	}

	private void Avisar(string texto)
	{
		// Under test the message is stored instead of shown in a box.
		if (TesteSemMenus) { TesteAviso = texto; return; }
		MessageBox.Show(this, texto, "PrintDude", MessageBoxButtons.OK, MessageBoxIcon.Information);
	}
	#endregion

	#region desfazer e teclas

	private void Empilhar(Action desfaz)
	{
		// Adding the 61st step drops the oldest one, and its snapshot is freed if it has one.
		desfazer.Add(desfaz);
		// Only the last 60 steps are kept; a dropped step's snapshot is disposed.
		if (desfazer.Count > 60)
		{
			if (fotos.TryGetValue(desfazer[0], out var foto)) { fotos.Remove(desfazer[0]); foto.Dispose(); }
			desfazer.RemoveAt(0);
		}
	}

	/// <summary>Guarda como estava um pedaço da camada de desenho, para o Ctrl+Z.</summary>
	private void Guardar(Rectangle r)
	{
		// Takes the layer itself, which matches what the caller draws on next because Topo returns
		// the same layer until a piece is added.
		var camada = Topo();
		r.Intersect(new Rectangle(0, 0, camada.Width, camada.Height));
		// A rectangle outside the layer pushes no step at all.
		if (r.Width <= 0 || r.Height <= 0) return;
		// The snapshot belongs to its undo closure and is disposed when that closure runs, or
		// when the step is dropped unrun (Empilhar, Dispose).
		var img = camada.Clone(r, camada.PixelFormat);
		Action desfaz = () =>
		{
			using (img)
			using (var g = Graphics.FromImage(camada))
			{
				g.SetClip(r);   // Mono's SourceCopy would clear the layer outside the snapshot
				g.CompositingMode = CompositingMode.SourceCopy;
				g.DrawImageUnscaled(img, r.Location);
			}
			Redesenhar(r);
		};
		// The map lets Empilhar and Dispose free a snapshot whose step is dropped without running.
		fotos[desfaz] = img;
		Empilhar(desfaz);
	}

	private void Desfazer()
	{
		// Undo first closes an open box, then drops an uncut piece selection, which never had a
		// step of its own.
		if (caixaTexto != null) { FecharTexto(); return; }
		if (recorteSel != null && recorteSel.Img == null) { SoltarRecorte(); return; }
		if (desfazer.Count == 0) return;
		var a = desfazer[desfazer.Count - 1];
		desfazer.RemoveAt(desfazer.Count - 1);
		// The entry is removed from the map before running, since the closure disposes its own
		// snapshot.
		fotos.Remove(a);
		a();
	}

	/// <summary>
	/// Returns to choosing an area. Drawings, labels and the undo list stay.
	/// </summary>
	private void Recomecar()
	{
		FecharTexto();
		editando = false;
		arraste = Arraste.Nada;
		barra.Visible = false;
		caixaLegenda.Visible = false;
		recorteSel = null;
		borrarRet = Rectangle.Empty;
		baseBorrar?.Dispose();
		baseBorrar = null;
		sel = Rectangle.Empty;
		ferramenta = Ferramenta.Mover;
		foreach (var b in botoes) b.Value.Selecionado = b.Key == Ferramenta.Mover;
		Cursor = Cruz.Cursor;
		Invalidate();
	}

	protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
	{
		// A focused text box gets every key.
		if (caixaTexto != null && caixaTexto.Focused) return base.ProcessCmdKey(ref msg, keyData);
		// In the caption field Enter sends and Escape returns focus to the form.
		if (caixaLegenda.Focused)
		{
			if (keyData == Keys.Enter) { Terminar(Acao.Enviar); return true; }
			if (keyData == Keys.Escape) { Focus(); return true; }
			return base.ProcessCmdKey(ref msg, keyData);
		}
		// Enquanto um pedaço é arrastado essas teclas não fazem nada:
		if (MexendoRecorte() && (keyData == Keys.Escape || keyData == Keys.Delete || keyData == (Keys.Control | Keys.Z) || keyData == (Keys.Control | Keys.D)))
			return true;
		// A pinned window with its toolbar hidden ignores every key.
		if (fixada && !barraNaTela) return true;
		switch (keyData)
		{
			case Keys.Escape:
				// Escape steps back one level: leaves the scissors, then drops the piece
				// selection, then leaves pinned editing, and finally cancels the capture.
				if (ferramenta == Ferramenta.Recortar) { SoltarRecorte(); Escolher(Ferramenta.Mover, false); }
				else if (recorteSel != null) SoltarRecorte();
				else if (fixada) Sair();
				else Terminar(Acao.Cancelar);
				return true;
			case Keys.Enter:
				if (editando) Terminar(Acao.Enviar);
				return true;
			case Keys.Control | Keys.C:
				// Copy, save and pin with no area chosen act on the whole form.
				TudoSeSemArea();
				Terminar(Acao.Copiar);
				return true;
			case Keys.Control | Keys.S:
				TudoSeSemArea();
				Terminar(Acao.Salvar);
				return true;
			case Keys.Delete:
				// Delete acts on the piece first, then on the label.
				if (recorteSel != null) ApagarRecorte(recorteSel);
				else if (textoSel != null) Remover(textoSel);
				return true;
			case Keys.Control | Keys.Z:
				Desfazer();
				return true;
			case Keys.Control | Keys.D:
				DuplicarEscolhido();
				return true;
			case Keys.Control | Keys.F:
				if (!fixada) { TudoSeSemArea(); Terminar(Acao.Fixar); }
				return true;
			default:
				return base.ProcessCmdKey(ref msg, keyData);
		}
	}

	/// <summary>Sem área escolhida, os atalhos valem para a tela inteira.</summary>
	private void TudoSeSemArea()
	{
		// Has no effect once an area exists or while a drag is running.
		if (editando || arraste != Arraste.Nada) return;
		sel = ClientRectangle;
		editando = true;
	}

	private void Terminar(Acao a)
	{
		ConfirmarTexto();
		if (fixada)
		{
			// A pinned window closes on cancel and ignores pin. Other actions hand a composed
			// bitmap to PedidoFixada, or free it when no one listens.
			if (a == Acao.Cancelar) { Close(); return; }
			if (a == Acao.Fixar) return;
			var b = Resultado();
			if (b == null) return;
			if (PedidoFixada != null) { PedidoFixada(a, b, Legenda); return; }
			b.Dispose();
			return;
		}
		// Without an area only cancel ends the capture.
		if (a != Acao.Cancelar && !editando) return;
		Acao = a;
		Close();
	}
	#endregion

	#region print fixada

	/// <summary>
	/// Selection to client: desloc + (p - sel) × zoom. With sel.X 500, zoom 2 and desloc.X 0, x 510
	/// maps to 20.
	/// </summary>
	private PointF ParaClienteF(PointF p) =>
		fixada ? new PointF(desloc.X + (p.X - sel.X) * zoom, desloc.Y + (p.Y - sel.Y) * zoom) : p;

	private Point ParaCliente(Point p) => fixada ? Point.Round(ParaClienteF(p)) : p;

	/// <summary>
	/// Client to selection with floor: client 21 maps back to 500 + floor(10.5) = 510.
	/// </summary>
	private Point Dentro(Point c) =>
		fixada ? new Point(sel.X + (int)Math.Floor((c.X - desloc.X) / zoom), sel.Y + (int)Math.Floor((c.Y - desloc.Y) / zoom)) : c;

	private MouseEventArgs Dentro(MouseEventArgs e)
	{
		if (!fixada) return e;
		var p = Dentro(e.Location);
		return new MouseEventArgs(e.Button, e.Clicks, p.X, p.Y, e.Delta);
	}

	/// <summary>
	/// Maps outward with floor and ceiling plus 1 px, so partly covered pixels get repainted too.
	/// </summary>
	private Rectangle Fora(Rectangle r) => fixada
		? Rectangle.FromLTRB(
			desloc.X + (int)Math.Floor((r.Left - sel.X) * zoom) - 1, desloc.Y + (int)Math.Floor((r.Top - sel.Y) * zoom) - 1,
			desloc.X + (int)Math.Ceiling((r.Right - sel.X) * zoom) + 1, desloc.Y + (int)Math.Ceiling((r.Bottom - sel.Y) * zoom) + 1)
		: r;

	/// <summary>
	/// Inverse of Fora, widened the same way.
	/// </summary>
	private Rectangle DentroRet(Rectangle c) => fixada
		? Rectangle.FromLTRB(
			sel.X + (int)Math.Floor((c.Left - desloc.X) / zoom) - 1, sel.Y + (int)Math.Floor((c.Top - desloc.Y) / zoom) - 1,
			sel.X + (int)Math.Ceiling((c.Right - desloc.X) / zoom) + 1, sel.Y + (int)Math.Ceiling((c.Bottom - desloc.Y) / zoom) + 1)
		: c;

	/// <summary>A tela cheia encolhe até a área escolhida e vira uma print solta por cima de tudo.</summary>
	public void VirarFixada()
	{
		// Editing is finished and drags reset before the form changes shape.
		ConfirmarTexto();
		arraste = Arraste.Nada;
		alcaAtiva = Alca.Nenhuma;
		borrarRet = Rectangle.Empty;
		// Closing the pinned window later reports Cancelar.
		Acao = Acao.Cancelar;
		var ondeEstava = AreaNaTela;
		// fixada is set before Diagramar, which does nothing on a form that is not pinned.
		fixada = true;
		zoom = 1f;
		botaoFixar!.Visible = false;
		dicas.SetToolTip(botaoFechar, "Fechar esta print fixada");
		dicas.SetToolTip(botaoEnviar, "Enviar para a nuvem e copiar o link (Enter). A print continua fixada.");
		dicas.SetToolTip(botoes[Ferramenta.Mover], "Mover: arraste a print para onde quiser (ou um texto, um pedaço recortado)");
		dicas.ShowAlways = true;
		Cursor = CursorPara(sel.Location);
		barraNaTela = true;
		Diagramar(ondeEstava);
		Show();
		// The native style change needs the handle that Show has created.
		Nativo.Soltar(Handle);
		GuardarAnterior();
		Activate();
		// Starts the 300 ms check that hides the toolbar.
		relogioBarra.Start();
		Invalidate(true);
	}

	/// <summary>Põe a print, a barra e a legenda na tela, e recorta a janela ao redor delas.</summary>
	private void Diagramar(Rectangle printTela)
	{
		if (!fixada) return;
		// The print is always laid out at the current zoom size, whatever size the given rectangle
		// had.
		var tam = PrintTamanho;
		printTela.Size = tam;
		var area = Screen.FromRectangle(printTela).WorkingArea;
		var t = barra.PreferredSize;
		bool legenda = cbLegenda.Checked;
		// Height of the toolbar block, including the caption field and its 4 px gap when the
		// caption is on.
		int alto = t.Height + (legenda ? caixaLegenda.Height + 4 : 0);
		// Placed like PosicionarBarra, but within the monitor's work area in screen coordinates.
		int x = Math.Min(Math.Max(printTela.Right - t.Width, area.Left + 4), area.Right - t.Width - 4);
		int y = printTela.Bottom + 6;
		if (y + alto > area.Bottom - 4) y = printTela.Top - 6 - alto;
		// When neither below nor above fits, the block overlaps the print's bottom, but never
		// above the work area top.
		if (y < area.Top + 4) y = Math.Max(area.Top + 4, printTela.Bottom - alto - 6);
		var ferramentas = new Rectangle(x, y, t.Width, alto);
		// The window becomes the union of print and toolbar block, and desloc is the print's
		// offset inside it.
		var tudo = Rectangle.Union(printTela, ferramentas);
		SuspendLayout();
		desloc = new Point(printTela.X - tudo.X, printTela.Y - tudo.Y);
		Bounds = tudo;
		barra.Location = new Point(ferramentas.X - tudo.X, ferramentas.Y - tudo.Y);
		barra.Visible = barraNaTela;
		caixaLegenda.Width = t.Width;
		caixaLegenda.Location = new Point(barra.Left, barra.Top + t.Height + 4);
		caixaLegenda.Visible = barraNaTela && legenda;
		if (barraNaTela)
		{
			barra.BringToFront();
			caixaLegenda.BringToFront();
		}
		ResumeLayout();
		// The window region keeps only the print, plus the toolbar and caption when shown.
		// Anything outside it is not part of the window.
		var regiao = new Region(new Rectangle(desloc, tam));
		if (barraNaTela)
		{
			regiao.Union(new Rectangle(barra.Location, t));
			if (legenda) regiao.Union(caixaLegenda.Bounds);
		}
		// The old region is disposed only after the new one is in place.
		var velha = Region;
		Region = regiao;
		velha?.Dispose();
		Invalidate(true);
	}

	private void MostrarBarra()
	{
		if (!fixada || barraNaTela) return;
		barraNaTela = true;
		Diagramar(PrintNaTela);
		relogioBarra.Start();
	}

	public void EsconderBarra()
	{
		if (!fixada || !barraNaTela) return;
		barraNaTela = false;
		relogioBarra.Stop();
		Diagramar(PrintNaTela);
	}

	/// <summary>Esconde a barra quando o mouse se afasta da print e a janela não está ativa.</summary>
	private void ConferirBarra()
	{
		if (!fixada || !barraNaTela || IsDisposed || TesteSemRelogio) return;
		// The pointer counts as near within 14 px of the print, the toolbar, or a visible caption
		// field.
		var p = PointToClient(MousePosition);
		bool perto = Rectangle.Inflate(PrintCliente, 14, 14).Contains(p)
			|| Rectangle.Inflate(barra.Bounds, 14, 14).Contains(p)
			|| caixaLegenda.Visible && Rectangle.Inflate(caixaLegenda.Bounds, 14, 14).Contains(p);
		// Also ends a window drag whose release was missed.
		if (movendoJanela && !Nativo.BotaoEsquerdoApertado()) TerminarArrasteDaJanela();
		// The toolbar hides only when the pointer is away, the window inactive, no button held and
		// no drag running.
		if (!perto && ActiveForm != this && !Nativo.BotaoEsquerdoApertado() && arraste == Arraste.Nada && !movendoJanela) EsconderBarra();
	}

	/// <summary>Lembra a janela de outro programa que estava na frente, para devolver o foco a ela.</summary>
	private void GuardarAnterior()
	{
		var h = Nativo.GetForegroundWindow();
		// Windows of this process, such as its menus, are never remembered.
		if (h != IntPtr.Zero && !Nativo.DoMeuPrograma(h)) janelaAnterior = h;
	}

	private void Ativar()
	{
		if (!fixada) return;
		MostrarBarra();
		if (ActiveForm != this)
		{
			GuardarAnterior();
			Activate();
		}
	}

	/// <summary>
	/// Clears the editing marks and moves the scissors back to Mover, keeping all drawings.
	/// </summary>
	private void SairDaEdicao()
	{
		ConfirmarTexto();
		SoltarRecorte();
		if (textoSel != null) { var v = LimitesTexto(textoSel); textoSel = null; Redesenhar(v); }
		if (ferramenta == Ferramenta.Recortar)
		{
			ferramenta = Ferramenta.Mover;
			foreach (var b in botoes) b.Value.Selecionado = b.Key == ferramenta;
			Cursor = Cursors.SizeAll;
		}
	}

	private void Sair()
	{
		SairDaEdicao();
		EsconderBarra();
		// Focus goes back to the remembered window only if it still exists. The handle is
		// forgotten either way.
		if (janelaAnterior != IntPtr.Zero && Nativo.IsWindow(janelaAnterior)) Nativo.SetForegroundWindow(janelaAnterior);
		janelaAnterior = IntPtr.Zero;
	}

	/// <summary>Antes de uma nova foto da tela a print fixada some com a barra e as marcas de edição.</summary>
	public void AntesDaFoto()
	{
		if (!fixada) return;
		SairDaEdicao();
		EsconderBarra();
		// Update paints synchronously, so the marks are gone before the new capture.
		Update();
	}

	protected override void OnDeactivate(EventArgs e)
	{
		base.OnDeactivate(e);
		if (!fixada) return;
		// Runs later, once the new foreground window is known. This process's own menus and boxes
		// keep editing open, but another capture window ends it.
		BeginInvoke(() =>
		{
			if (IsDisposed || ActiveForm == this) return;
			var h = Nativo.GetForegroundWindow();
			// Um menu ou aviso do próprio programa não tira da edição:
			if (Nativo.DoMeuPrograma(h) && FromHandle(h) is not Captura) return;
			SairDaEdicao();
		});
	}

	private void TerminarArrasteDaJanela()
	{
		if (!movendoJanela) return;
		movendoJanela = false;
		// Clique sem arrastar: só ativa a print.
		if (Location == janelaAntes) { Ativar(); return; }
		// A real move relays the window out on the monitor where it landed.
		Diagramar(PrintNaTela);
	}

	protected override void OnMouseCaptureChanged(EventArgs e)
	{
		base.OnMouseCaptureChanged(e);
		// Losing capture with the button up ends the window drag.
		if (movendoJanela && !Nativo.BotaoEsquerdoApertado()) TerminarArrasteDaJanela();
	}

	/// <summary>Se o clique nesse ponto da print fixada só arrasta a janela (não cai num controle, numa
	/// alça, num texto ou num pedaço).</summary>
	private bool SoArrasta(Point cliente)
	{
		// Only on the print, with no box open and no visible child control under the point.
		if (!fixada || caixaTexto != null || !PrintCliente.Contains(cliente)) return false;
		var filho = GetChildAtPoint(cliente);
		if (filho != null && filho.Visible) return false;
		// Drawing tools use the press themselves.
		if (ferramenta != Ferramenta.Mover && ferramenta != Ferramenta.Nenhuma) return false;
		var p = Dentro(cliente);
		return !AlcaRecorteEm(p, out _, out _) && TextoEm(p) == null && RecorteEm(p) == null;
	}

	private void Zoom(double fator)
	{
		if (!fixada) return;
		ConfirmarTexto();
		// The zoom ceiling is 4, lowered so the window fits the largest window the system tracks,
		// with 8 px to spare and room for the toolbar plus 60 px.
		var maior = SystemInformation.MaxWindowTrackSize;
		double teto = Math.Min(4, Math.Min((maior.Width - 8d) / sel.Width, (maior.Height - barra.PreferredSize.Height - 60d) / sel.Height));
		// The floor keeps the print at least 40 px wide, with 0.2 as the lowest zoom, and never
		// above the ceiling. A 400 px area gets 0.2.
		double piso = Math.Min(teto, Math.Max(0.2, 40d / sel.Width));
		double novo = Math.Min(teto, Math.Max(piso, zoom * fator));
		// A step that cannot move in its direction, at a limit, is ignored.
		if (fator > 1 && novo <= zoom || fator < 1 && novo >= zoom) return;
		// So is a change of less than half a pixel in width.
		if (Math.Abs(novo * sel.Width - zoom * sel.Width) < 0.5) return;
		NoCentro((float)novo);
	}

	private void TamanhoOriginal()
	{
		if (fixada && zoom != 1f) NoCentro(1f);
	}

	/// <summary>Muda o zoom mantendo o centro da print no lugar.</summary>
	private void NoCentro(float z)
	{
		// The centre of the print stays where it was while the size changes.
		var antes = PrintNaTela;
		int cx = antes.X + antes.Width / 2, cy = antes.Y + antes.Height / 2;
		zoom = z;
		var tam = PrintTamanho;
		Diagramar(new Rectangle(cx - tam.Width / 2, cy - tam.Height / 2, tam.Width, tam.Height));
	}

	/// <summary>Pinta a print fixada na escala do zoom, com os textos e as marcas por cima.</summary>
	private void PintarFixada(Graphics g, Rectangle clip)
	{
		var estado = g.Save();
		// Three transforms map selection space into the print: offset, scale, then move sel's
		// corner to the origin.
		g.TranslateTransform(desloc.X, desloc.Y);
		g.ScaleTransform(zoom, zoom);
		g.TranslateTransform(-sel.X, -sel.Y);
		// At zoom 1 only the invalid part is composed. Zoomed, the whole selection is composed so
		// the scaling samples edges correctly.
		var area = zoom == 1f ? Rectangle.Intersect(DentroRet(clip), sel) : sel;
		if (area.Width > 0 && area.Height > 0)
		{
			var antes = g.Save();
			// Zoomed pictures are resampled with bicubic, while 1:1 stays pixel-exact.
			g.InterpolationMode = zoom == 1f ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
			g.PixelOffsetMode = PixelOffsetMode.Half;
			Compor(g, area, true);
			PreviaBorrar(g);
			g.Restore(antes);
		}
		var semClip = g.Save();
		g.SetClip(sel, CombineMode.Intersect);
		foreach (var t in textos) if (t != textoEditado) PintarTexto(g, t, Point.Empty);
		g.Restore(semClip);
		// um is one screen pixel in selection units, for frame widths.
		float um = 1f / zoom;
		if (textoSel != null && textoSel != textoEditado)
			using (var p = new Pen(Color.White, um) { DashStyle = DashStyle.Dash })
				g.DrawRectangle(p, Rectangle.Inflate(LimitesTexto(textoSel), 3, 3));
		if (ferramenta == Ferramenta.Borrar && borrarRet.Width > 0)
			using (var p = new Pen(Color.White, um) { DashStyle = DashStyle.Dash })
				g.DrawRectangle(p, borrarRet);
		if (ferramenta == Ferramenta.Recortar && borrarRet.Width > 0)
		{
			var rp = RectangleF.Inflate(borrarRet, 2 * esc * um, 2 * esc * um);
			ContornoRecorte(g, [new PointF(rp.Left, rp.Top), new(rp.Right, rp.Top), new(rp.Right, rp.Bottom), new(rp.Left, rp.Bottom)], true, true);
		}
		ContornoEmbaralhar(g, um);
		if (recorteSel is { Apagado: false } o) DesenharAlcasRecorte(g, o);
		g.Restore(estado);
		// The border is drawn after the transforms are undone, in client pixels.
		var tam = PrintTamanho;
		using (var p = new Pen(Tema.Magenta, 1)) g.DrawRectangle(p, desloc.X, desloc.Y, tam.Width - 1, tam.Height - 1);
		// The hint is drawn in client space and kept within the print.
		DesenharDica(g, ParaClienteF(dicaPonto), PrintCliente);
	}
	#endregion

	#region teste

	internal Rectangle TesteArea => sel;
	internal RecorteObj? TesteRecorte => recorteSel;
	internal Ferramenta TesteFerramenta => ferramenta;
	internal bool TesteEscolhendoArea => !editando;
	internal int TestePassoDaCopia => PassoDaCopia;

	/// <summary>
	/// Takes a point in selection space. OnMouseDown ignores the right button, and OnMouseUp maps
	/// the point back and opens the menu.
	/// </summary>
	internal void TesteBotaoDireito(Point p)
	{
		var c = ParaCliente(p);
		var e = new MouseEventArgs(MouseButtons.Right, 1, c.X, c.Y, 0);
		OnMouseDown(e);
		OnMouseUp(e);
	}

	internal void TesteTelaInteira() => TelaInteira();
	internal void TesteRolagem(int passos, Point p) => MudarTamanho(passos, p);
	internal int TesteEspessura(Ferramenta f) => espessura[f];
	internal bool TesteDicaNaTela => dicaTexto != null;
	internal bool TesteBorrandoAoVivo => baseBorrar != null && arraste == Arraste.Desenhando && borrarRet.Width > 0;
	internal ulong TesteSementeBorrar => sementeBorrar;
	internal void TesteAreaDeNovo() => Recomecar();
	internal void TesteEscolher(Ferramenta f) => Escolher(f, false);

	/// <summary>fase 0 = aperta, 1 = move, outra = solta.</summary>
	internal void TesteMouse(int fase, Point p)
	{
		// The point is in selection space. It is converted to client coordinates so the handlers
		// can map it back as real input.
		var c = ParaCliente(p);
		var e = new MouseEventArgs(MouseButtons.Left, 1, c.X, c.Y, 0);
		if (fase == 0) { OnMouseDown(e); return; }
		if (fase == 1) { OnMouseMove(e); return; }
		OnMouseUp(e);
	}

	internal void TesteTecla(Keys k)
	{
		// An empty message is enough, since only keyData is read.
		var m = default(Message);
		ProcessCmdKey(ref m, k);
	}

	internal void TesteZoom(int passos) => Zoom(Math.Pow(1.08, passos));
	internal void TesteTamanhoOriginal() => TamanhoOriginal();
	internal void TesteFechar() => Terminar(Acao.Cancelar);
	internal Rectangle TestePrintNaTela => PrintNaTela;
	internal bool TesteBarraNaTela => barraNaTela && barra.Visible;
	internal Rectangle TesteBarraNaTelaRet => new(Left + barra.Left, Top + barra.Top, barra.Width, barra.Height);

	internal void TesteCorRetangulo(Color c)
	{
		corRet = c;
		botoes[Ferramenta.RetanguloCheio].Invalidate();
	}

	internal List<(string, string)> TesteEmbaralhar(Rectangle r, bool d, out string? problema)
	{
		Embaralhar.Leitura l;
		// Reads synchronously by waiting on the task, then paints and returns what was read with
		// its replacement, like TerminarEmbaralhar.
		using (var img = Composto(r))
			l = System.Threading.Tasks.Task.Run(() => Embaralhar.Ler(img, r, d, esc, Embaralhar.Senha)).Result;
		problema = l.Problema;
		var lista = new List<(string, string)>();
		if (problema != null) return lista;
		var linhas = Embaralhar.Montar(l, Dicionario.Existe);
		if (linhas.Count > 0) PintarEmbaralho(r, linhas, !d);
		foreach (var linha in linhas) lista.Add((linha.Lido, linha.Texto));
		return lista;
	}

	internal void TesteModoEmbaralhar(bool d) => ModoEmbaralhar(d);
	internal Icone TesteIconeEmbaralhar => botoes[Ferramenta.Embaralhar].Icone;

	internal void TesteClicarCadeado()
	{
		Escolher(Ferramenta.Embaralhar, true);
		AbrirSenha();
	}

	internal bool TesteLendo => lendoRet.HasValue;

	internal void TesteTexto(string s)
	{
		if (caixaTexto == null) return;
		caixaTexto.Text = s;
		ConfirmarTexto();
	}

	internal Bitmap TesteVista()
	{
		// Renders the current view into a new bitmap through OnPaint. The caller owns it.
		var b = new Bitmap(ClientSize.Width, ClientSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
		using (var g = Graphics.FromImage(b))
		using (var e = new PaintEventArgs(g, ClientRectangle))
			OnPaint(e);
		return b;
	}
	#endregion

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			// The undo closures hold bitmap snapshots, so they are disposed and dropped here.
			desfazer.Clear();
			// Snapshots of steps that never ran are freed here, along with the layers, the piece
			// bitmaps and trab.
			foreach (var foto in fotos.Values) foto.Dispose();
			fotos.Clear();
			baseTraco?.Dispose();
			baseBorrar?.Dispose();
			foreach (var o in recortes)
			{
				o.Img?.Dispose();
				o.Cima?.Dispose();
			}
			// trab was created by this form. tela came from the caller and is not disposed here.
			trab.Dispose();
			dicas.Dispose();
			relogioRajada.Dispose();
			relogioDica.Dispose();
			relogioBarra.Dispose();
		}
		base.Dispose(disposing);
	}
}
