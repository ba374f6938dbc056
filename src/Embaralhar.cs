// Embaralhar e Descriptografar: o texto da área é lido (Leitor), cada letra e número é trocado por
// outro (a troca é de mão dupla: a mesma troca desfaz) e o resultado é pintado por cima, em fonte
// mono, que volta a ser lida direitinho mesmo depois de a imagem encolher ou virar JPEG.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace PrintDude
{
    internal static class Embaralhar
    {
        /// <summary>A senha do cadeado; vazia = sem senha.</summary>
        public static string Senha = "";

        /// <summary>Uma palavra que o leitor achou, com a caixa dela na imagem lida.</summary>
        public class PalavraLida
        {
            public readonly string Texto;
            public readonly RectangleF Caixa;
            public Color Fundo = Color.White, Tinta = Color.Black;

            public PalavraLida(string texto, RectangleF caixa)
            {
                Texto = texto;
                Caixa = caixa;
            }
        }

        /// <summary>O que foi lido numa área: as linhas de palavras, ou o Problema que impediu.</summary>
        public class Leitura
        {
            public Rectangle R;
            public bool Descriptografar;
            public string Problema;
            public List<List<PalavraLida>> Linhas = new List<List<PalavraLida>>();
            /// <summary>A troca que a senha dá (as 36 letras e números trocados); null = sem senha.</summary>
            public string Chave;
        }

        /// <summary>Um trecho de uma linha lida que vai ser pintado de novo.</summary>
        public class Linha
        {
            /// <summary>O texto como foi lido e o texto que fica no lugar.</summary>
            public string Lido, Texto;
            /// <summary>Qual linha da leitura, e ela inteira como fica.</summary>
            public int Numero;
            public string LinhaFinal;
            /// <summary>Onde pintar (na imagem lida; a altura é a da letra) e as cores.</summary>
            public RectangleF Caixa;
            public Color Fundo, Tinta;
        }

        // ---------- a troca ----------

        const string Letras = "abcdefghijklmnopqrstuvwxyz0123456789áéíóúàãõêâôçABCDEFGHIJKLMNOPQRSTUVWXYZÁÉÍÓÚÀÃÕÊÂÔÇ";
        // Each letter goes to its pair and back. Vowels pair with consonants, so swapped words lose
        // their vowels and can be told from real ones; the other pairs are the ones that read back
        // best in mono after shrinking and JPEG (ç and à go to plain letters; ã, õ and ê to letters
        // with ´). The capitals with accents pair with G and W and among themselves.
        const string Padrao = "sjzyhoçepbqxtrfiknamvuàldc7456123098óêõáãwúíéôâgSJZYHOÉEPBQXTRFIKNAMVUÚLDCÓGÃÁWÕÍÀÇÔÂÊ";

        /// <summary>A troca sem senha.</summary>
        public static string Trocar(string s) => Trocar(s, null);

        static string Trocar(string s, string chave)
        {
            string tabela = chave ?? Padrao;
            return new string(s.Select(c => { int i = Letras.IndexOf(c); return i < 0 ? c : tabela[i]; }).ToArray());
        }

        /// <summary>
        /// A troca que a senha dá: as vogais com cinco consoantes, o resto das consoantes entre si e os
        /// números entre si, numa ordem sorteada a partir da senha (a mesma senha, a mesma troca); as
        /// letras com acento e os pares delas, como sem senha.
        /// </summary>
        static string Chave(string senha)
        {
            if (string.IsNullOrEmpty(senha)) return null;
            byte[] h;
            using (var sha = SHA256.Create()) h = sha.ComputeHash(Encoding.UTF8.GetBytes("PrintDude.embaralhar:" + senha));
            ulong s = BitConverter.ToUInt64(h, 0) | 1;
            int Sorteia(int n) { s ^= s << 13; s ^= s >> 7; s ^= s << 17; return (int)(s % (ulong)n); }
            void Embaralhar(char[] v) { for (int i = v.Length - 1; i > 0; i--) { int j = Sorteia(i + 1); (v[i], v[j]) = (v[j], v[i]); } }
            // g and w stay with the accented letters, as without a password.
            var consoantes = "bcdfhjklmnpqrstvxyz".ToCharArray();
            var numeros = "0123456789".ToCharArray();
            Embaralhar(consoantes);
            Embaralhar(numeros);
            var par = new Dictionary<char, char>();
            void Par(char x, char y) { par[x] = y; par[y] = x; par[char.ToUpperInvariant(x)] = char.ToUpperInvariant(y); par[char.ToUpperInvariant(y)] = char.ToUpperInvariant(x); }
            for (int i = 0; i < 5; i++) Par("aeiou"[i], consoantes[i]);
            for (int i = 5; i < consoantes.Length; i += 2) Par(consoantes[i], consoantes[i + 1]);
            for (int i = 0; i < numeros.Length; i += 2) Par(numeros[i], numeros[i + 1]);
            return new string(Letras.Select((c, i) => par.TryGetValue(c, out char x) ? x : Padrao[i]).ToArray());
        }

        // ---------- a leitura ----------

        // Letters that the reader mixes up, and what they really are.
        const string Parecidas = "аеорсухАВЕКМНОРСТХοΟνΙäöëÄÖË|";
        const string Certas = "aeopcyxABEKMHOPCTXoOvIãõêÃÕÊl";

        /// <summary>
        /// Acerta o que o leitor costuma confundir: letras de outros alfabetos que parecem latinas, e
        /// l/I/1 e O/0/o pelo que está em volta: entre números é número, entre minúsculas é minúscula,
        /// entre maiúsculas, maiúscula. mono: o texto foi pintado pelo Embaralhar, em fonte mono.
        /// </summary>
        public static string CorrigirLeitura(string texto, bool mono)
        {
            var c = texto.Select(x => { int i = Parecidas.IndexOf(x); return i >= 0 ? Certas[i] : x; }).ToArray();
            bool Duvida(char x) => "Il1O0".IndexOf(x) >= 0;
            // Each pass settles the doubtful characters next to settled ones.
            for (bool mudou = true; mudou;)
            {
                mudou = false;
                var novo = (char[])c.Clone();
                for (int i = 0; i < c.Length; i++)
                {
                    bool num = Vizinho(i, char.IsDigit), mai = Vizinho(i, char.IsUpper), min = Vizinho(i, char.IsLower);
                    bool linha = "Il1".IndexOf(c[i]) >= 0, roda = "O0".IndexOf(c[i]) >= 0 || (c[i] == 'o' && num);
                    bool inicio = i == 0 || !char.IsLetterOrDigit(c[i - 1]);
                    char v = c[i];
                    if (!linha && !roda) continue;
                    // In mono text each has its own drawing, but the reader still takes a capital O
                    // among letters for a zero.
                    if (mono) { if (roda && !num && (min || mai)) v = 'O'; }
                    else if (num && !mai && !min) v = linha ? '1' : '0';
                    else if (mai && !num && !min) v = linha ? 'I' : 'O';
                    // At the start of a word, before small letters: a capital O; I and l can't be told
                    // apart in the normal font.
                    else if (min && !num && !mai) v = roda ? (inicio ? 'O' : 'o') : (inicio && v != '1' ? v : 'l');
                    if (v != c[i]) { novo[i] = v; mudou = true; }
                }
                c = novo;
            }
            return new string(c);

            bool Vizinho(int i, Func<char, bool> tipo) =>
                (i > 0 && !Duvida(c[i - 1]) && tipo(c[i - 1])) || (i + 1 < c.Length && !Duvida(c[i + 1]) && tipo(c[i + 1]));
        }

        /// <summary>A fonte do texto normal, a mesma em que o Descriptografar pinta.</summary>
        public static FontFamily Familia() => familia ??= Achar("Segoe UI", "Arial", "DejaVu Sans") ?? FontFamily.GenericSansSerif;
        static FontFamily FamiliaMono() => familiaMono ??= Achar("Consolas", "DejaVu Sans Mono", "Courier New") ?? FontFamily.GenericMonospace;
        static FontFamily familia, familiaMono;

        static FontFamily Achar(params string[] nomes)
        {
            using var instaladas = new InstalledFontCollection();
            foreach (string nome in nomes)
                foreach (var f in instaladas.Families)
                    if (f.Name == nome) return f;
            return null;
        }

        /// <summary>
        /// Lê o texto de img (a área r da tela, numa escala de tela esc) e pega as cores de cada
        /// palavra. O leitor recebe a imagem aumentada até o texto comum ficar do tamanho que ele lê bem.
        /// </summary>
        public static Leitura Ler(Bitmap img, Rectangle r, bool descriptografar, float escala, string senha)
        {
            var l = new Leitura { R = r, Descriptografar = descriptografar, Chave = Chave(senha) };
            // The reader sees the letters bigger: the normal text a bit more than the mono one, whose
            // spaces are wide already.
            var linhas = Leitor.LerEsperando(img, Math.Max(1, (descriptografar ? 3f : 4f) / escala), out l.Problema);
            if (linhas == null) return l;
            var pixels = new Pixels(Bytes(img), img.Width, img.Height);
            foreach (var linha in linhas)
                foreach (var p in linha)
                    (p.Fundo, p.Tinta) = pixels.Cores(new RectangleF(p.Caixa.X / img.Width, p.Caixa.Y / img.Height,
                        p.Caixa.Width / img.Width, p.Caixa.Height / img.Height));
            l.Linhas = linhas;
            return l;
        }

        static byte[] Bytes(Bitmap b)
        {
            var d = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var r = new byte[b.Width * b.Height * 4];
                for (int y = 0; y < b.Height; y++) Marshal.Copy(IntPtr.Add(d.Scan0, y * d.Stride), r, y * b.Width * 4, b.Width * 4);
                return r;
            }
            finally { b.UnlockBits(d); }
        }

        // ---------- o que trocar ----------

        /// <summary>
        /// Os trechos a pintar. Embaralhando, cada linha inteira. Descriptografando, a linha é lida
        /// toda, e cada palavra é julgada: foi trocada se ela desfeita parece português e ela como está
        /// não (pelo dicionário, existe, quando há um; senão pelas vogais). Só os trechos trocados são
        /// pintados; números e sinais entre palavras trocadas, ou na ponta delas, vão junto.
        /// </summary>
        public static List<Linha> Montar(Leitura l, Func<string, bool, bool> existe)
        {
            var saida = new List<Linha>();
            if (l.Problema != null) return saida;
            for (int n = 0; n < l.Linhas.Count; n++)
            {
                var ps = l.Linhas[n];
                var lidas = ps.Select(p => CorrigirLeitura(p.Texto, l.Descriptografar)).ToArray();
                if (!l.Descriptografar)
                {
                    string lido = string.Join(" ", lidas);
                    string trocado = Trocar(lido, l.Chave);
                    saida.Add(Trecho(ps, 0, ps.Count, lido, trocado, n, trocado));
                    continue;
                }
                lidas = SemLetraDobrada(ps, lidas);
                var desfeitas = lidas.Select(p => Trocar(p, l.Chave)).ToArray();
                // Evidence per word: how much more the undone word looks like Portuguese than the read
                // one. Words with no letters (numbers, signs) have none.
                var prova = new double[ps.Count];
                for (int i = 0; i < ps.Count; i++) prova[i] = Prova(lidas[i], desfeitas[i], existe);
                var trocada = new bool[ps.Count];
                for (int i = 0; i < ps.Count;)
                {
                    // A stretch of words without evidence against counts as swapped when its evidence,
                    // summed, is clear, a word of four letters or more (or three words) speaks for it,
                    // and undone it reads as Portuguese (a wrong password undoes into scattered
                    // look-alikes).
                    int j = i;
                    double soma = 0, parece = 0;
                    int letras = 0, todas = 0, nada = 0, palavras = 0;
                    bool longa = false;
                    for (; j < ps.Count && prova[j] > -Duvida; j++)
                    {
                        int tam = lidas[j].Count(char.IsLetter);
                        double desfeita = Parece(new string(desfeitas[j].Where(char.IsLetter).ToArray()), existe);
                        todas += tam;
                        // Words that undone still look like nothing (a code, a password): a few are
                        // fine, many say the password is not the one.
                        if (tam > 2 && desfeita < 0.4) nada += tam;
                        if (prova[j] == 0) continue;
                        soma += prova[j];
                        palavras++;
                        longa |= tam >= 4 && prova[j] >= 0.3;
                        parece += tam * desfeita;
                        letras += tam;
                    }
                    if (soma >= Certeza && (longa || palavras >= 3) && parece >= 0.8 * letras && nada <= 0.4 * todas)
                        for (int k = i; k < j; k++) trocada[k] = true;
                    i = Math.Max(j, i + 1);
                }
                if (!trocada.Any(x => x)) continue;
                var plenas = ps.Select((p, i) => trocada[i] ? desfeitas[i] : CorrigirLeitura(p.Texto, false)).ToArray();
                // In mono text a sign (the . of an address) sits in a whole letter's room, and the
                // reader may split the word there: swapped words closer than a space are one.
                // The width of a letter: from the first swapped word to the last, with a space between.
                int de = Array.IndexOf(trocada, true), ate = Array.LastIndexOf(trocada, true);
                float passo = (ps[ate].Caixa.Right - ps[de].Caixa.Left) / Math.Max(1, lidas.Skip(de).Take(ate - de + 1).Sum(x => x.Length + 1) - 1);
                string Juntar(string[] v, int de, int ate)
                {
                    var sb = new StringBuilder(v[de]);
                    for (int k = de + 1; k < ate; k++)
                        sb.Append(trocada[k] && trocada[k - 1] && ps[k].Caixa.Left - ps[k - 1].Caixa.Right < 0.65f * passo ? "" : " ").Append(v[k]);
                    return sb.ToString();
                }
                string final = Juntar(plenas, 0, ps.Count);
                for (int i = 0; i < ps.Count;)
                {
                    if (!trocada[i] || !TemLetraOuNumero(lidas[i])) { i++; continue; }
                    int j = i;
                    while (j < ps.Count && trocada[j]) j++;
                    while (!TemLetraOuNumero(lidas[j - 1])) j--;
                    saida.Add(Trecho(ps, i, j, Juntar(lidas, i, j), Juntar(desfeitas, i, j), n, final));
                    i = j;
                }
            }
            return saida;
        }

        static bool TemLetraOuNumero(string s) => s.Any(char.IsLetterOrDigit);

        /// <summary>
        /// O leitor às vezes lê duas vezes uma letra mono (Zzft por zft): a palavra com uma letra a
        /// mais do que cabe na caixa dela perde, de duas letras lado a lado que só mudam na caixa
        /// (Zz), a maiúscula; duas iguais (o rr de correio) ficam.
        /// </summary>
        static string[] SemLetraDobrada(List<PalavraLida> ps, string[] lidas)
        {
            // The letter width in mono: n letters take n − 0.4 widths of ink.
            var larguras = ps.Select((p, i) => (p.Caixa.Width, lidas[i].Length)).Where(x => x.Length >= 3).Select(x => x.Width / (x.Length - 0.4f)).OrderBy(x => x).ToList();
            if (larguras.Count == 0) return lidas;
            float passo = larguras[larguras.Count / 2];
            return lidas.Select((s, i) =>
            {
                if (s.Length - (ps[i].Caixa.Width / passo + 0.4f) < 0.7f) return s;
                for (int k = 1; k < s.Length; k++)
                    if (char.IsLetter(s[k]) && s[k - 1] != s[k] && char.ToLowerInvariant(s[k - 1]) == char.ToLowerInvariant(s[k]))
                        return s.Remove(char.IsUpper(s[k - 1]) ? k - 1 : k, 1);
                return s;
            }).ToArray();
        }

        const double Duvida = 0.15, Certeza = 0.45;

        static Linha Trecho(List<PalavraLida> ps, int de, int ate, string lido, string texto, int numero, string final)
        {
            var caixa = ps[de].Caixa;
            for (int i = de + 1; i < ate; i++) caixa = RectangleF.Union(caixa, ps[i].Caixa);
            var maior = ps.Skip(de).Take(ate - de).OrderByDescending(p => p.Caixa.Width).First();
            return new Linha
            {
                Lido = lido, Texto = texto, Numero = numero, LinhaFinal = final,
                // The letter height comes from the whole line read, so short words don't shrink.
                Caixa = RectangleF.FromLTRB(caixa.Left, ps.Min(p => p.Caixa.Top), caixa.Right, ps.Max(p => p.Caixa.Bottom)),
                Fundo = maior.Fundo, Tinta = maior.Tinta,
            };
        }

        /// <summary>
        /// Quanto a palavra desfeita parece mais português que a lida, vezes o tamanho dela (palavras
        /// curtas dizem pouco). Sem letras, 0.
        /// </summary>
        static double Prova(string lida, string desfeita, Func<string, bool, bool> existe)
        {
            string a = new string(lida.Where(char.IsLetter).ToArray()), b = new string(desfeita.Where(char.IsLetter).ToArray());
            // No letters, a letter or two beside numbers (9h, 3x), or a short all-capital word (XV,
            // CNPJ): no telling.
            if (a.Length == 0 || (a.Length <= 2 && lida.Any(char.IsDigit)) || (a.Length <= 5 && a.All(char.IsUpper) && b.All(char.IsUpper) && a.Length > 1)
                || a.Length < 0.6 * lida.Count(c => !char.IsWhiteSpace(c)))
                return 0;
            double pareceLida = Parece(a, existe), d = Parece(b, existe) - pareceLida;
            // Against: only when the word as read looks like Portuguese itself (a password or a code
            // looks like nothing either way).
            if (d < 0 && pareceLida < 0.6) return 0;
            return d * Math.Min(1, Math.Sqrt(a.Length) / 2.5);
        }

        // How often each letter shows up in Portuguese (per cent).
        static readonly double[] Frequencia =
        {
            14.6, 1.0, 3.9, 5.0, 12.6, 1.0, 1.3, 1.3, 6.2, 0.4, 0.02, 2.8, 4.7, 5.0, 10.7, 2.5, 1.2, 6.5, 7.8, 4.3, 4.6, 1.7, 0.01, 0.2, 0.01, 0.5,
        };

        /// <summary>
        /// De 0 a 1 (mais 1 se o dicionário conhece), quanto a palavra tem cara de português: letras
        /// comuns, vogais entre as consoantes, sem amontoado de consoantes, terminando em vogal ou numa
        /// das consoantes que terminam palavras.
        /// </summary>
        static double Parece(string w, Func<string, bool, bool> existe)
        {
            if (w.Length == 0) return 0;
            string s = Simples(w);
            bool Vogal(char c) => "aeiou".IndexOf(c) >= 0;
            double ll = s.Average(c => Math.Log(Math.Max(0.005, c >= 'a' && c <= 'z' ? Frequencia[c - 'a'] : 0.5) / 100));
            double letras = Math.Max(0, Math.Min(1, (ll + 6) / 3.2));
            // The words of one letter: a, à, e, é, o.
            if (w.Length == 1) return ("aàeéoAÀEÉO".IndexOf(w[0]) >= 0 ? 1 : 0.1) + (existe(w, false) ? 1 : 0);
            int vogais = s.Count(Vogal), erros = 0, corrida = 0, maior = 0;
            for (int i = 0; i < s.Length; i++)
            {
                corrida = Vogal(s[i]) ? 0 : corrida + 1;
                maior = Math.Max(maior, corrida);
                if (i > 0 && !Vogal(s[i]) && !Vogal(s[i - 1]) && !Junta(s[i - 1], s[i], i == 1)) erros++;
                if (s[i] == 'q' && (i + 1 >= s.Length || s[i + 1] != 'u')) erros++;
                // h only starts a word or follows c, l or n (ch, lh, nh).
                if (s[i] == 'h' && i > 0 && "cln".IndexOf(s[i - 1]) < 0) erros++;
            }
            // A word ends in a vowel, in one of l, m, n, r, s, x, z, or in an s after n, r or l.
            if (!Vogal(s[s.Length - 1]) && ("lmnrsxz".IndexOf(s[s.Length - 1]) < 0
                || (s.Length > 1 && !Vogal(s[s.Length - 2]) && !(s[s.Length - 1] == 's' && "nrl".IndexOf(s[s.Length - 2]) >= 0)))) erros++;
            double forma = Math.Max(0, 1 - erros / (double)s.Length * 2) * (vogais == 0 ? 0.2 : 1) * (maior > 3 ? 0.5 : 1);
            double proporcao = 1 - Math.Min(1, Math.Abs(vogais / (double)s.Length - 0.45) * 2);
            return 0.45 * forma + 0.35 * letras + 0.2 * proporcao + (existe(w, false) ? 1 : 0);
        }

        /// <summary>
        /// Duas consoantes que o português junta: as que começam sílaba (bl, tr, ch, nh) e, fora do
        /// começo da palavra, uma que fecha sílaba (l, n, r, s; m antes de b e p; x antes de c, p e t)
        /// seguida de outra.
        /// </summary>
        static bool Junta(char a, char b, bool inicio) =>
            ("bcdfgptv".IndexOf(a) >= 0 && (b == 'l' || b == 'r') && a != 'd' || (a == 'd' && b == 'r')) || ("cln".IndexOf(a) >= 0 && b == 'h')
            || (a == 'p' && b == 's') || (a == 'g' && b == 'n')
            || (!inicio && ("lnrs".IndexOf(a) >= 0 && a != b && !(a == 'n' && (b == 'p' || b == 'b')) || (a == 'r' && b == 'r') || (a == 's' && b == 's') || (a == 'm' && (b == 'b' || b == 'p' || b == 'n'))
                || (a == 'x' && "cpt".IndexOf(b) >= 0) || (a == 'c' && (b == 't' || b == 'c')) || (a == 'p' && b == 't') || (a == 'b' && b == 's')));

        /// <summary>Minúsculas sem acento (ç vira c).</summary>
        static string Simples(string w)
        {
            var sb = new StringBuilder();
            foreach (char c in w.ToLowerInvariant().Normalize(NormalizationForm.FormD))
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
            return sb.ToString();
        }

        // ---------- a pintura ----------

        /// <summary>
        /// Pinta cada trecho por cima do que estava: o fundo e o texto novo na cor da letra, do tamanho
        /// da linha lida, apertado se precisar para caber. mono: a fonte de largura fixa do texto
        /// embaralhado. Nada sai da área r.
        /// </summary>
        public static void Desenhar(Graphics g, Rectangle r, List<Linha> linhas, bool mono, float esc)
        {
            var estado = g.Save();
            g.SetClip(r, CombineMode.Intersect);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var formato = (StringFormat)StringFormat.GenericTypographic.Clone();
            formato.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
            var familia = mono ? FamiliaMono() : Familia();
            foreach (var linha in linhas)
            {
                var caixa = linha.Caixa;
                caixa.Offset(r.X, r.Y);
                float folga = Math.Max(1, 1.5f * esc);
                using (var fundo = new SolidBrush(linha.Fundo))
                    g.FillRectangle(fundo, RectangleF.Inflate(caixa, folga, folga));
                // The size that gives the text read, in the font it was read in, the height of the
                // line's ink; the new text's ink starts where that one did.
                RectangleF tinta100;
                using (var caminho = new GraphicsPath())
                {
                    caminho.AddString(linha.Lido, mono ? Familia() : FamiliaMono(), (int)FontStyle.Regular, 100, PointF.Empty, formato);
                    tinta100 = caminho.GetBounds();
                }
                float tam = tinta100.Height > 0 ? Math.Max(4, caixa.Height * 100 / tinta100.Height) : Math.Max(4, caixa.Height);
                // As a path, since Mono draws text without the scale transform.
                using var texto = new GraphicsPath();
                texto.AddString(linha.Texto, familia, (int)FontStyle.Regular, tam, PointF.Empty, formato);
                float largura;
                using (var fonte = new Font(familia, tam, FontStyle.Regular, GraphicsUnit.Pixel))
                    largura = g.MeasureString(linha.Texto, fonte, PointF.Empty, formato).Width;
                float aperto = largura > caixa.Width ? caixa.Width / largura : 1;
                using (var m = new Matrix(aperto, 0, 0, 1, caixa.Left, caixa.Top - tinta100.Top * tam / 100))
                    texto.Transform(m);
                using (var tinta = new SolidBrush(linha.Tinta))
                    g.FillPath(tinta, texto);
            }
            g.Restore(estado);
        }
    }
}
