using System.Drawing;

namespace PrintDude
{
    /// <summary>As cores do PrintDude: fundo preto-roxo, letra lilás, destaque magenta.</summary>
    internal static class Tema
    {
        public static readonly Color Noite = Color.FromArgb(13, 1, 23);
        public static readonly Color Lilas = Color.FromArgb(236, 219, 243);
        public static readonly Color Magenta = Color.FromArgb(216, 40, 248);
        public static readonly Color Roxo = Color.FromArgb(139, 12, 232);
        /// <summary>Superfície um pouco mais clara que o fundo (caixas, botões, separadores).</summary>
        public static readonly Color Sobre = Color.FromArgb(42, 22, 60);
        /// <summary>Roxo apagado: item escolhido, borda dos botões comuns.</summary>
        public static readonly Color RoxoFundo = Color.FromArgb(106, 74, 134);
        public static readonly Color Amarelo = Color.FromArgb(255, 214, 10);
    }
}
