using System;
using System.Collections.Generic;
using System.Drawing;

namespace PrintDude
{
    internal static class Embaralhar
    {
        /// <summary>A senha do cadeado; vazia = sem senha.</summary>
        public static string Senha = "";

        public class PalavraLida
        {
            public PalavraLida(string texto, RectangleF caixa) => throw new NotImplementedException();
        }
        public class Leitura
        {
            public Rectangle R;
            public bool Descriptografar;
            public string Problema, Chave;
            public List<List<PalavraLida>> Linhas;
        }
        public class Linha
        {
            public string Lido, Texto, LinhaFinal;
            public int Numero;
        }
        public static string Trocar(string s) => throw new NotImplementedException();
        public static string CorrigirLeitura(string s, bool embaralhado) => throw new NotImplementedException();
        public static FontFamily Familia() => throw new NotImplementedException();
        public static Leitura Ler(Bitmap img, Rectangle r, bool descriptografar, float escala, string senha) => throw new NotImplementedException();
        public static List<Linha> Montar(Leitura l, Func<string, bool, bool> existe) => throw new NotImplementedException();
        public static void Desenhar(Graphics g, Rectangle r, List<Linha> linhas, bool mono, float esc) => throw new NotImplementedException();
    }
}
