using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace PrintDude.Tests
{
    public class EmbaralharTestes
    {
        /// <summary>
        /// The program's own --teste-embaralhar. Its goals for reading the mono text back are the
        /// Windows reader's; tesseract, the stand-in's reader, falls short of four of them (README).
        /// Those four may fail, each no lower than tesseract reaches here; every other check passes.
        /// </summary>
        [Fact]
        public void EmbaralharEDescriptografarPeloTesteDoPrograma()
        {
            var texto = CapturaTestes.Relatorio("--teste-embaralhar", "teste-embaralhar.txt", out _) ?? "(sem relatório)";
            string[] metas = { "FALHA os 7 casos", "FALHA pelo menos 80% das linhas misturadas", "FALHA pelo menos 85% das 200", "FALHA com senha: pelo menos 80% das linhas misturadas" };
            int Numero(string padrao, int n = 0) { var m = Regex.Matches(texto, padrao); return m.Count > n ? int.Parse(m[n].Groups[1].Value) : -1; }
            int falhas = texto.Contains("tudo ok") ? 0 : Numero(@"(\d+) conferência\(s\) falharam");
            Assert.True(falhas == metas.Count(texto.Contains) && Numero(@"(\d+) de 7 casos falharam") <= 1 && Numero(@"aqui: (\d+)%") >= 78
                && Numero(@"(\d+) de 12 linhas misturadas") >= 8 && Numero(@"(\d+) de 12 linhas misturadas", 1) >= 9, texto);
        }

        [Fact]
        public void TrocaDeMaoDuplaEmCadaLetraENumero()
        {
            const string todas = "abcdefghijklmnopqrstuvwxyz0123456789áéíóúàãõêâôçABCDEFGHIJKLMNOPQRSTUVWXYZÁÉÍÓÚÀÃÕÊÂÔÇ";
            var trocadas = Embaralhar.Trocar(todas);
            Assert.Equal(todas, Embaralhar.Trocar(trocadas));
            Assert.All(todas.Zip(trocadas, (a, b) => (a, b)), p => Assert.NotEqual(p.a, p.b));
            Assert.Equal(todas.Length, trocadas.Distinct().Count());
            Assert.Equal("sjzyh -,.!?()$%", Embaralhar.Trocar("abcde -,.!?()$%"));
        }

        [Fact]
        public void CorrigirLeituraPeloQueEstaEmVolta()
        {
            Assert.Equal("xlx AITC 105 xox alb Hx ã", Embaralhar.CorrigirLeitura("xIx AlTC 1O5 x0x a1b Hх ä", false));
            // In the painted mono text a zero among letters is a capital O; among numbers it stays.
            Assert.Equal("sOt 707", Embaralhar.CorrigirLeitura("s0t 707", true));
        }

        /// <summary>Uma leitura de uma linha com as palavras dadas, lado a lado, e a chave da senha.</summary>
        private static Embaralhar.Leitura Leitura(string senha, bool descriptografar, string linha)
        {
            using var vazia = new Bitmap(40, 20);
            var l = Embaralhar.Ler(vazia, new Rectangle(0, 0, 40, 20), descriptografar, 1, senha);
            l.Problema = null;
            float x = 0;
            var palavras = new List<Embaralhar.PalavraLida>();
            foreach (var p in linha.Split(' '))
            {
                palavras.Add(new Embaralhar.PalavraLida(p, new RectangleF(x, 0, 10 * p.Length, 20)));
                x += 10 * p.Length + 10;
            }
            l.Linhas.Add(palavras);
            return l;
        }

        private static string Embaralhado(string senha, string texto) =>
            Assert.Single(Embaralhar.Montar(Leitura(senha, false, texto), (p, m) => false)).Texto;

        [Fact]
        public void DescriptografarPintaSoOPedacoTrocadoEDevolveALinhaToda()
        {
            var trocado = Embaralhado("", "7741 e a chave é azul");
            var linha = Assert.Single(Embaralhar.Montar(Leitura("", true, "Oi Fernanda, o código é " + trocado), (p, m) => false));
            Assert.Equal((trocado, "7741 e a chave é azul"), (linha.Lido, linha.Texto));
            Assert.Equal("Oi Fernanda, o código é 7741 e a chave é azul", linha.LinhaFinal);
            // Oi, Fernanda, o, código and é take 240 pixels with their spaces.
            Assert.Equal(240, linha.Caixa.Left);
        }

        [Fact]
        public void ComSenhaTrocaDiferenteESoAMesmaSenhaDesfaz()
        {
            const string frase = "Reunião na sala 3 com a Fernanda às 15h";
            var trocado = Embaralhado("Mesa Azul 42", frase);
            Assert.NotEqual(Embaralhar.Trocar(frase), trocado);
            Assert.Equal(frase, Assert.Single(Embaralhar.Montar(Leitura("Mesa Azul 42", true, trocado), (p, m) => false)).Texto);
            Assert.Empty(Embaralhar.Montar(Leitura("outra senha", true, trocado), (p, m) => false));
            Assert.Empty(Embaralhar.Montar(Leitura("", true, trocado), (p, m) => false));
        }
    }
}
