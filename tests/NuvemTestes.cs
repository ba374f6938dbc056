/*
 * Checks sending, login, stored sessions and limits against the local services that Ajuda.Servicos
 * starts. xUnit builds the class once per test, so the constructor runs before each test. Most
 * tests begin from a new guest session, and PorPrint writes print records straight into Firestore
 * with a chosen creation time, so the limits can be reached without real uploads. The shared
 * HttpClient plays the browser: it fetches links, images and the login page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PrintDude.Tests
{
    public class NuvemTestes
    {
        public NuvemTestes() => Ajuda.Servicos();

        /// <summary>
        /// One client is shared by all the tests.
        /// </summary>
        private static readonly HttpClient http = new HttpClient();

        private static byte[] Png()
        {
            // A 30×20 image, matching the width and height passed to Nuvem.Enviar.
            using var b = new Bitmap(30, 20);
            using (var g = Graphics.FromImage(b)) g.Clear(Color.Purple);
            using var ms = new MemoryStream();
            b.Save(ms, ImageFormat.Png);
            return ms.ToArray();
        }

        /// <summary>Põe uma print no Firestore do substituto pela chamada REST dele, com a data dada.</summary>
        private static async Task PorPrint(string token, string uid, string id, DateTime criado)
        {
            // The record holds the owner, a UTC creation time with milliseconds, and the storage
            // path prints/uid/id.png. The documentId query sets the record's id.
            var corpo = "{\"fields\":{\"dono\":{\"stringValue\":\"" + uid + "\"},\"criado\":{\"timestampValue\":\""
                + criado.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'") + "\"},\"caminho\":{\"stringValue\":\"prints/" + uid + "/" + id + ".png\"}}}";
            var pedido = new HttpRequestMessage(HttpMethod.Post, Config.Firestore + "/prints?documentId=" + id)
            { Content = new StringContent(corpo, Encoding.UTF8, "application/json") };
            pedido.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            (await http.SendAsync(pedido)).EnsureSuccessStatusCode();
        }

        [Fact]
        public async Task VisitanteEnviaEOLinkMostraAPrint()
        {
            var sessao = await Sessao.NovoVisitante();
            Assert.True(sessao.Visitante);
            var png = Png();
            var r = await Nuvem.Enviar(sessao, png, "image/png", 30, 20, "minha legenda");
            Assert.StartsWith("http://127.0.0.1:8787/printdude/p/", r.Link);
            // Apagou is null because no old print had to be deleted to make room.
            Assert.Null(r.Apagou);
            Assert.Contains("minha legenda", await http.GetStringAsync(r.Link));
            // The image is fetched back byte for byte from the link's /imagem path.
            Assert.Equal(png, await http.GetByteArrayAsync(r.Link + "/imagem"));
            Assert.Equal(1, await Nuvem.Total(sessao));
        }

        [Fact]
        public async Task EntrarComGooglePeloNavegador()
        {
            var saida = new StringWriter();
            var antes = Console.Out;
            // The login writes its URL to standard output, so output is redirected to capture it
            // and restored in finally.
            Console.SetOut(saida);
            Task<string> entrar;
            string url;
            try
            {
                entrar = LoginNavegador.Entrar(CancellationToken.None);
                Assert.True(Ajuda.Esperar(() => saida.ToString().Contains("URL "), 10));
                url = saida.ToString().Split(new[] { "URL " }, StringSplitOptions.None)[1].Trim();
            }
            finally { Console.SetOut(antes); }
            // A return with another estado is refused, and the wait goes on.
            var porta = new Uri(url).Query.Split('&')[0].Split('=')[1];
            var errado = await http.GetAsync("http://127.0.0.1:" + porta + "/conectar?estado=outro&token=abc");
            Assert.Equal(HttpStatusCode.BadRequest, errado.StatusCode);
            // The wrong return must not finish the login, which keeps waiting for the right one.
            Assert.False(entrar.IsCompleted);
            // The site signs the Google test account in and sends the browser back to the program.
            Assert.Contains("Pronto!", await http.GetStringAsync(url));
            var refresh = await entrar;
            var sessao = await Sessao.DeRefreshToken(refresh);
            Assert.False(sessao.Visitante);
            Assert.Equal("teste.google@printdude.example", sessao.Email);
        }

        [Fact]
        public async Task SairEVoltarPelaSessaoGuardada()
        {
            var sessao = await Sessao.NovoVisitante();
            Guarda.Salvar(sessao);
            var lido = Guarda.LerRefresh(out var visitante);
            Assert.Equal(sessao.RefreshToken, lido);
            Assert.True(visitante);
            // The stored file must not hold the token as plain UTF-8 text.
            Assert.DoesNotContain(sessao.RefreshToken, Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(Guarda.Pasta, "sessao.dat"))));
            var volta = await Sessao.DeRefreshToken(lido);
            Assert.Equal(sessao.Uid, volta.Uid);
            Assert.True(volta.Visitante);
            Guarda.Apagar();
            Assert.Null(Guarda.LerRefresh(out _));
        }

        [Fact]
        public async Task LimitesDoDiaEDaConta()
        {
            // A guest with 20 prints today is refused, with the reason.
            var visitante = await Sessao.NovoVisitante();
            var token = await visitante.Token();
            // Config.LimiteDiaVisitante records, all dated now, fill the guest's daily quota.
            for (int i = 0; i < Config.LimiteDiaVisitante; i++) await PorPrint(token, visitante.Uid, visitante.Uid + "-hoje" + i, DateTime.UtcNow);
            var erro = await Assert.ThrowsAsync<ErroPD>(() => Nuvem.Enviar(visitante, Png(), "image/png", 30, 20, null));
            Assert.Contains("20 prints por dia", erro.Message);

            // With 200 older prints, the next one deletes the oldest.
            var sessao = await Sessao.NovoVisitante();
            token = await sessao.Token();
            // Two days ago keeps these records out of today's count. Minutes apart with
            // zero-padded ids make "-velha000" the oldest.
            var ontem = DateTime.UtcNow.AddDays(-2);
            for (int i = 0; i < Config.Limite; i++) await PorPrint(token, sessao.Uid, sessao.Uid + "-velha" + i.ToString("000"), ontem.AddMinutes(i));
            var velha = sessao.Uid + "-velha000";
            var objeto = new ByteArrayContent(Png());
            // The oldest print also gets its stored image, so deleting it has a file to remove.
            var pedido = new HttpRequestMessage(HttpMethod.Post, Config.Storage + "?name=" + Uri.EscapeDataString("prints/" + sessao.Uid + "/" + velha + ".png")) { Content = objeto };
            pedido.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            (await http.SendAsync(pedido)).EnsureSuccessStatusCode();
            var r = await Nuvem.Enviar(sessao, Png(), "image/png", 30, 20, null);
            Assert.Equal(velha, r.Apagou);
            // The total stays at Config.Limite because one was added and one removed, and the
            // oldest link now answers 404.
            Assert.Equal(Config.Limite, await Nuvem.Total(sessao));
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(Config.SiteBase + "/printdude/p/" + velha)).StatusCode);
        }

        [Fact]
        public async Task ContaPerdidaPedeParaEntrarDeNovo()
        {
            var sessao = await Sessao.NovoVisitante();
            var apagar = new StringContent("{\"idToken\":\"" + await sessao.Token() + "\"}", Encoding.UTF8, "application/json");
            (await http.PostAsync(Config.Identity + "accounts:delete?key=" + Config.ApiKey, apagar)).EnsureSuccessStatusCode();
            var erro = await Assert.ThrowsAsync<ErroPD>(() => Sessao.DeRefreshToken(sessao.RefreshToken));
            Assert.Equal("sessao", erro.Codigo);
        }
    }
}
