// Login pelo navegador: abre a página do app no site com um endereço de espera (127.0.0.1 com
// porta aleatória) e um estado aleatório, e espera o site voltar nesse endereço com o token da conta.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PrintDude
{
    static class LoginNavegador
    {
        public static async Task<string> Entrar(CancellationToken cancelar)
        {
            // Port 0 lets the system pick a free loopback port, sent to the site as the callback.
            var escuta = new TcpListener(IPAddress.Loopback, 0);
            escuta.Start();
            int porta = ((IPEndPoint)escuta.LocalEndpoint).Port;
            string estado = Nuvem.NovoId(32);
            try
            {
                string url = Config.SiteBase + "/printdude/app?porta=" + porta + "&estado=" + estado;
                if (Environment.GetEnvironmentVariable("PRINTDUDE_ABRIR") == "0")
                    Console.WriteLine("URL " + url);
                else Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                // Overall limit of 10 minutes; cancelling or reaching the limit stops the listener,
                // which makes the pending accept throw and the method return null.
                DateTime limite = DateTime.UtcNow.AddMinutes(10);
                using (var prazo = CancellationTokenSource.CreateLinkedTokenSource(cancelar))
                using (prazo.Token.Register(() => { try { escuta.Stop(); } catch { } }))
                {
                    prazo.CancelAfter(limite - DateTime.UtcNow);
                    while (DateTime.UtcNow < limite && !cancelar.IsCancellationRequested)
                    {
                        TcpClient c;
                        try { c = await escuta.AcceptTcpClientAsync(); }
                        catch { return null; }
                        using (c)
                        {
                            Task<string> atender = Atender(c, estado);
                            // um navegador travado ou aberto por engano não pode segurar o programa
                            if (await Task.WhenAny(atender, Task.Delay(10000)) != atender) continue;
                            string token = null;
                            try { token = await atender; } catch { }
                            // A request without a matching estado or token returns null, so
                            // waiting continues for another connection.
                            if (token != null) return token;
                        }
                    }
                }
                return null;
            }
            finally
            {
                try { escuta.Stop(); } catch { }
            }
        }

        // um pedido sobre o endereço de volta (GET /conectar?estado=..&token=..); o endereço de
        // origem não é olhado: só aceita o token quando o estado é o aleatório que foi mandado ao site
        static async Task<string> Atender(TcpClient c, string estado)
        {
            c.ReceiveTimeout = 5000;
            NetworkStream rede = c.GetStream();
            var leitor = new StreamReader(rede, Encoding.ASCII);
            string req = await leitor.ReadLineAsync() ?? "";
            // Reads and discards headers up to the blank line that ends them.
            while (!string.IsNullOrEmpty(await leitor.ReadLineAsync())) { }
            var linha = req.Split(' ');
            string token = null;
            if (linha.Length >= 2 && linha[0] == "GET" && linha[1].StartsWith("/conectar?"))
            {
                string iestado = null, itoken = null;
                foreach (string par in linha[1].Substring("/conectar?".Length).Split('&'))
                {
                    int i = par.IndexOf('=');
                    if (i < 0) continue;
                    // '+' is turned into a space before unescaping, as in form-encoded query
                    // strings.
                    string chave = par.Substring(0, i), valor = Uri.UnescapeDataString(par.Substring(i + 1).Replace('+', ' '));
                    if (chave == "estado") iestado = valor;
                    else if (chave == "token") itoken = valor;
                }
                // A missing or different estado rejects the token; an empty token is rejected as
                // well.
                if (iestado == estado && !string.IsNullOrEmpty(itoken)) token = itoken;
            }
            byte[] corpo = Encoding.UTF8.GetBytes(token != null ? Pronto : Erro);
            byte[] cab = Encoding.ASCII.GetBytes("HTTP/1.1 " + (token != null ? "200 OK" : "400 Bad Request") + "\r\n"
                + "Content-Type: text/html; charset=utf-8\r\n"
                + "Content-Length: " + corpo.Length + "\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\n"
                + "Connection: close\r\n\r\n");
            await rede.WriteAsync(cab, 0, cab.Length);
            await rede.WriteAsync(corpo, 0, corpo.Length);
            await rede.FlushAsync();
            return token;
        }
        const string Pronto = "<!doctype html><html lang=\"pt-BR\"><meta charset=\"utf-8\">"
            + "<title>PrintDude</title><body style=\"font-family:system-ui,sans-serif;background:#0D0117;"
            + "color:#F3EAFC;display:grid;place-items:center;min-height:90vh;text-align:center\">"
            + "<div><h1 style=\"color:#D828F8\">Pronto!</h1><p>O PrintDude deste computador está "
            + "conectado à sua conta.</p><p>Pode fechar esta aba e voltar ao app.</p></div>";
        const string Erro = "<!doctype html><html lang=\"pt-BR\"><meta charset=\"utf-8\"><title>PrintDude</title>"
            + "<body style=\"font-family:system-ui,sans-serif;text-align:center;padding:3rem\">"
            + "<h1>Não deu certo</h1><p>Feche esta aba e tente de novo pelo app.</p>";
    }
}
