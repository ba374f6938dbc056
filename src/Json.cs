/*
 * Small recursive-descent JSON reader and writer. Ler turns objects into Dictionary<string,
 * object>, arrays into List<object>, numbers into double, plus strings, bools and null; malformed
 * input or leftover text throws FormatException. Escrever turns dictionaries, enumerables,
 * strings, bools and int/long/double back into compact text. Obj, Pega and Txt read fields and
 * give an empty dictionary or null instead of throwing when the shape does not match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PrintDude
{
    /// <summary>JSON mínimo para o protocolo da nuvem.</summary>
    public static class Json
    {
        /// <summary>
        /// A single index is shared by ref through every helper; once the value is read, only
        /// whitespace may remain. Example: "{} x" ends the object at 2, skips to 3, and 3 ≠ 4
        /// throws.
        /// </summary>
        public static object Ler(string s)
        {
            int i = 0;
            object v = Valor(s, ref i);
            Espaco(s, ref i);
            if (i != s.Length) throw new FormatException("JSON com sobra na posição " + i);
            return v;
        }

        private static void Espaco(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        /// <summary>
        /// Chooses the value kind from the first character after whitespace and leaves i just past
        /// the value.
        /// </summary>
        private static object Valor(string s, ref int i)
        {
            Espaco(s, ref i);
            if (i >= s.Length) throw new FormatException("JSON acabou cedo");
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>();
                i++; Espaco(s, ref i);
                if (s[i] == '}') { i++; return d; }
                for (;;)
                {
                    Espaco(s, ref i);
                    string chave = Texto(s, ref i);
                    Espaco(s, ref i);
                    if (s[i] != ':') throw new FormatException("esperava ':'");
                    i++;
                    // A repeated key overwrites the earlier value, so the last occurrence wins.
                    d[chave] = Valor(s, ref i);
                    Espaco(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    if (s[i] == '}') { i++; return d; }
                    throw new FormatException("esperava ',' ou '}'");
                }
            }
            if (c == '[')
            {
                var l = new List<object>();
                i++; Espaco(s, ref i);
                if (s[i] == ']') { i++; return l; }
                for (;;)
                {
                    l.Add(Valor(s, ref i));
                    Espaco(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    if (s[i] == ']') { i++; return l; }
                    throw new FormatException("esperava ',' ou ']'");
                }
            }
            if (c == '"') return Texto(s, ref i);
            // The literals are matched ordinally and case-sensitively; "True" falls through to the
            // number scan and fails there.
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (s.Length - i >= 5 && string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
            int a = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (a == i) throw new FormatException("valor inválido na posição " + i);
            return double.Parse(s.Substring(a, i - a), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Expects i on the opening quote and returns with i just past the closing quote.
        /// </summary>
        private static string Texto(string s, ref int i)
        {
            if (s[i] != '"') throw new FormatException("esperava '\"'");
            i++;
            var sb = new StringBuilder();
            for (;;)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16));
                        i += 4;
                        break;
                    // Other escapes, such as \" \\ and \/, append the escaped character itself.
                    default: sb.Append(e); break;
                }
            }
        }

        // ---------- escrita ----------
        public static string Escrever(object v)
        {
            var sb = new StringBuilder();
            Escrever(sb, v);
            return sb.ToString();
        }

        /// <summary>
        /// Case order matters: string and dictionaries are also IEnumerable, so they must be
        /// matched before the general IEnumerable case or they would be written as arrays.
        /// </summary>
        private static void Escrever(StringBuilder sb, object v)
        {
            if (v == null) { sb.Append("null"); return; }
            switch (v)
            {
                case string t: EscreverTexto(sb, t); break;
                case bool b: sb.Append(b ? "true" : "false"); break;
                case int n: sb.Append(n.ToString(CultureInfo.InvariantCulture)); break;
                case long n: sb.Append(n.ToString(CultureInfo.InvariantCulture)); break;
                // "R" formats the double so that parsing the text gives back the same value.
                case double n: sb.Append(n.ToString("R", CultureInfo.InvariantCulture)); break;
                case IDictionary<string, object> d:
                    sb.Append('{');
                    bool primeiroD = true;
                    foreach (var kv in d)
                    {
                        if (!primeiroD) sb.Append(',');
                        primeiroD = false;
                        EscreverTexto(sb, kv.Key);
                        sb.Append(':');
                        Escrever(sb, kv.Value);
                    }
                    sb.Append('}');
                    break;
                case System.Collections.IEnumerable l:
                    sb.Append('[');
                    bool primeiroL = true;
                    foreach (var item in l)
                    {
                        if (!primeiroL) sb.Append(',');
                        primeiroL = false;
                        Escrever(sb, item);
                    }
                    sb.Append(']');
                    break;
                // Types with no case, such as float or decimal, are rejected rather than written.
                default: throw new ArgumentException("tipo sem JSON: " + v.GetType());
            }
        }

        private static void EscreverTexto(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            sb.Append('"');
        }

        // ---------- acesso ----------
        public static Dictionary<string, object> Obj(object o) => o as Dictionary<string, object> ?? new Dictionary<string, object>();
        public static object Pega(this Dictionary<string, object> d, string k) => d != null && d.TryGetValue(k, out object v) ? v : null;
        public static string Txt(this Dictionary<string, object> d, string k) => Pega(d, k) as string;
    }
}
