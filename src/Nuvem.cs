// Conta do Usuário no Firebase: uma conta de visitante criada em silêncio ou uma sessão vinda
// de um refresh token; o id token é renovado antes de vencer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PrintDude
{
    public class ErroPD : Exception
    {
        public string Codigo { get; }
        public ErroPD(string codigo, string msg) : base(msg) { Codigo = codigo; }
    }

    public class Sessao
    {
        public string Uid, RefreshToken, Email, Nome;
        public bool Visitante;
        string idToken;
        DateTime expira;
        static readonly HttpClient http;
        static Sessao()
        {
            http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            // Adds TLS 1.2 to the enabled protocols, keeping any already set.
            try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }
            http.DefaultRequestHeaders.UserAgent.ParseAdd("PrintDude/1.0");
        }

        public static async Task<Sessao> NovoVisitante()
        {
            var r = await Post(Config.Identity + "accounts:signUp?key=" + Config.ApiKey,
                Json.Escrever(new Dictionary<string, object> { ["returnSecureToken"] = true }));
            return new Sessao
            {
                Uid = Json.Txt(r, "localId"),
                RefreshToken = Json.Txt(r, "refreshToken"),
                Visitante = true,
                idToken = Json.Txt(r, "idToken"),
                expira = DateTime.UtcNow.AddSeconds(
                    double.Parse(Json.Txt(r, "expiresIn") ?? "3600", CultureInfo.InvariantCulture) - 300)
            };
        }

        public static async Task<Sessao> DeRefreshToken(string refresh)
        {
            var s = new Sessao { RefreshToken = refresh };
            await s.Renovar();
            return s;
        }

        public async Task<string> Token()
        {
            // Renews when there is no token yet or the early expiry has passed.
            if (idToken == null || DateTime.UtcNow >= expira) await Renovar();
            return idToken;
        }

        async Task Renovar()
        {
            var corpo = new FormUrlEncodedContent(new Dictionary<string, string> {
                ["grant_type"] = "refresh_token", ["refresh_token"] = RefreshToken });
            var resp = await http.PostAsync(Config.SecureToken + "?key=" + Config.ApiKey, corpo);
            string txt = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                // só a perda real da conta sai do dispositivo: uma queda de rede mandando
                // o Usuário de volta pro login (e pra uma conta nova) é a pior surpresa
                bool perda = txt.Contains("TOKEN_EXPIRED") || txt.Contains("USER_NOT_FOUND")
                    || txt.Contains("INVALID_REFRESH_TOKEN") || txt.Contains("USER_DISABLED");
                // Code "sessao" means the account is lost; "rede" covers every other failure,
                // including unknown errors.
                throw new ErroPD(perda ? "sessao" : "rede", "Não deu para renovar a sessão (" + (int)resp.StatusCode + ")");
            }
            var j = Json.Obj(Json.Ler(txt));
            idToken = Json.Txt(j, "id_token");
            // Keeps the previous refresh token when the response brings none.
            RefreshToken = Json.Txt(j, "refresh_token") ?? RefreshToken;
            expira = DateTime.UtcNow.AddSeconds(
                double.Parse(Json.Txt(j, "expires_in") ?? "3600", CultureInfo.InvariantCulture) - 300);
            // Decodes the JWT payload, the second dot-separated part, without verifying its
            // signature.
            var claims = Json.Obj(Json.Ler(Base64Url(idToken.Split('.')[1])));
            Uid = Json.Txt(claims, "user_id") ?? Json.Txt(claims, "sub");
            Email = Json.Txt(claims, "email");
            Nome = Json.Txt(claims, "name");
            // The sign-in provider claim "anonymous" marks a guest account.
            Visitante = Json.Txt(Json.Obj(Json.Pega(claims, "firebase")), "sign_in_provider") == "anonymous";
        }

        static string Base64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            // Restores padding to a multiple of 4; a 22-char segment gets 2 '='.
            s += new string('=', (4 - s.Length % 4) % 4);
            return Encoding.UTF8.GetString(Convert.FromBase64String(s));
        }

        static async Task<Dictionary<string, object>> Post(string url, string json)
        {
            var resp = await http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
            string txt = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                throw new ErroPD("rede", "Falha ao criar a conta de visitante (" + (int)resp.StatusCode + ")");
            return Json.Obj(Json.Ler(txt));
        }

        internal static HttpClient Http => http;
    }

    public class Resultado
    {
        public string Id;
        public string Link;
        public string Apagou;
    }

    public static class Nuvem
    {
        public static Task<Resultado> Enviar(Sessao sessao, byte[] dados, string tipo, int w, int h, string legenda) => throw new NotImplementedException();
        public static Task<long> Total(Sessao sessao) => throw new NotImplementedException();
        public static string NovoId(int n) => throw new NotImplementedException();
    }
}
