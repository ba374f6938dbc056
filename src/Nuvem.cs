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
    /// <summary>
    /// Exception carrying a short code for callers to branch on; this code raises sessao, rede and
    /// limite.
    /// </summary>
    public class ErroPD : Exception
    {
        public string Codigo { get; }
        public ErroPD(string codigo, string msg) : base(msg) { Codigo = codigo; }
    }

    /// <summary>
    /// Firebase user session: holds the refresh token plus the current id token and its expiry, and
    /// renews on demand in Token. One shared HttpClient serves both this class and Nuvem.
    /// </summary>
    public class Sessao
    {
        public string Uid, RefreshToken, Email, Nome;
        public bool Visitante;
        string idToken;
        /// <summary>
        /// Set 300 seconds before the expiry the server states, so a token is renewed before it can
        /// lapse during a request.
        /// </summary>
        DateTime expira;
        static readonly HttpClient http;
        static Sessao()
        {
            // This 60-second timeout applies to every request, including Nuvem's uploads made
            // through Http.
            http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            // Adds TLS 1.2 to the protocols already enabled, and ignores any failure to do so.
            try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }
            http.DefaultRequestHeaders.UserAgent.ParseAdd("PrintDude/1.0");
        }

        /// <summary>
        /// Creates an anonymous account by calling signUp with only returnSecureToken, and builds
        /// the session straight from that response, without calling Renovar.
        /// </summary>
        public static async Task<Sessao> NovoVisitante()
        {
            var r = await Post(Config.Identity + "accounts:signUp?key=" + Config.ApiKey,
                Json.Escrever(new Dictionary<string, object> { ["returnSecureToken"] = true }));
            // A missing expiresIn falls back to 3600, putting expira 3300 seconds ahead; Email and
            // Nome stay null for visitors.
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

        /// <summary>
        /// Builds a session from a stored refresh token alone. Renovar fills the id token, Uid,
        /// Email, Nome and Visitante, and any ErroPD it throws propagates.
        /// </summary>
        public static async Task<Sessao> DeRefreshToken(string refresh)
        {
            var s = new Sessao { RefreshToken = refresh };
            await s.Renovar();
            return s;
        }

        public async Task<string> Token()
        {
            // Renews when there is no token yet or the early expiry has passed; otherwise returns
            // the cached token.
            if (idToken == null || DateTime.UtcNow >= expira) await Renovar();
            return idToken;
        }

        async Task Renovar()
        {
            var corpo = new FormUrlEncodedContent(new Dictionary<string, string> {
                ["grant_type"] = "refresh_token", ["refresh_token"] = RefreshToken });
            // Exchanges the refresh token at the secure token endpoint, whose response uses
            // snake_case keys, unlike signUp.
            var resp = await http.PostAsync(Config.SecureToken + "?key=" + Config.ApiKey, corpo);
            string txt = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                // só a perda real da conta sai do dispositivo: uma queda de rede mandando
                // o Usuário de volta pro login (e pra uma conta nova) é a pior surpresa
                bool perda = txt.Contains("TOKEN_EXPIRED") || txt.Contains("USER_NOT_FOUND")
                    || txt.Contains("INVALID_REFRESH_TOKEN") || txt.Contains("USER_DISABLED");
                // Which failures count as loss of the account is decided by a substring match on
                // the raw response body.
                throw new ErroPD(perda ? "sessao" : "rede", "Não deu para renovar a sessão (" + (int)resp.StatusCode + ")");
            }
            var j = Json.Obj(Json.Ler(txt));
            idToken = Json.Txt(j, "id_token");
            // The server may send a new refresh token; when it sends none, the old one is kept.
            RefreshToken = Json.Txt(j, "refresh_token") ?? RefreshToken;
            expira = DateTime.UtcNow.AddSeconds(
                double.Parse(Json.Txt(j, "expires_in") ?? "3600", CultureInfo.InvariantCulture) - 300);
            // Decodes the middle, payload part of the id token to read the user's claims.
            var claims = Json.Obj(Json.Ler(Base64Url(idToken.Split('.')[1])));
            Uid = Json.Txt(claims, "user_id") ?? Json.Txt(claims, "sub");
            Email = Json.Txt(claims, "email");
            Nome = Json.Txt(claims, "name");
            Visitante = Json.Txt(Json.Obj(Json.Pega(claims, "firebase")), "sign_in_provider") == "anonymous";
        }

        /// <summary>
        /// Converts base64url to standard base64 and restores the padding. A 22-character segment
        /// gets (4 - 2) % 4 = 2 padding signs, and a length divisible by 4 gets none.
        /// </summary>
        static string Base64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            s += new string('=', (4 - s.Length % 4) % 4);
            return Encoding.UTF8.GetString(Convert.FromBase64String(s));
        }

        /// <summary>
        /// Called only from NovoVisitante, hence the visitor-account message on any failing status.
        /// </summary>
        static async Task<Dictionary<string, object>> Post(string url, string json)
        {
            var resp = await http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
            string txt = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                throw new ErroPD("rede", "Falha ao criar a conta de visitante (" + (int)resp.StatusCode + ")");
            return Json.Obj(Json.Ler(txt));
        }

        /// <summary>
        /// Gives Nuvem.Pedir the same single client.
        /// </summary>
        internal static HttpClient Http => http;
    }

    public class Resultado
    {
        public string Id;
        public string Link;
        /// <summary>
        /// Id of the last print deleted to stay within Config.Limite, or null when none was
        /// deleted.
        /// </summary>
        public string Apagou;
    }

    /// <summary>
    /// As prints na nuvem: a imagem vai para o Storage (prints/{uid}/{id}), o registro para o
    /// Firestore (coleção prints) e o link aponta para a página da print no site.
    /// </summary>
    public static class Nuvem
    {
        /// <summary>
        /// Checks the daily cap against the account's existing prints, uploads the bytes to
        /// Storage, writes the Firestore record under the same id, then prunes the oldest prints.
        /// The list fetched at the start serves both the cap check and the pruning.
        /// </summary>
        public static async Task<Resultado> Enviar(Sessao sessao, byte[] dados, string tipo, int w, int h, string legenda)
        {
            string token = await sessao.Token();
            var prints = await Prints(sessao.Uid, token);
            int limiteDia = sessao.Visitante ? Config.LimiteDiaVisitante : Config.LimiteDia;
            // Local midnight converted to UTC, so the cap resets at the user's local day boundary;
            // Criado values are in UTC too.
            var hoje = DateTime.Today.ToUniversalTime();
            // Example: a visitor who already sent 20 prints today is refused here, before anything
            // is uploaded.
            if (prints.Count(p => p.Criado >= hoje) >= limiteDia)
                throw new ErroPD("limite", "Você chegou ao limite de " + limiteDia + " prints por dia. Amanhã dá para enviar de novo.");

            // 22 characters drawn from 64 symbols give 132 random bits.
            string id = NovoId(22);
            // Any type other than image/png gets a .jpg extension.
            string caminho = "prints/" + sessao.Uid + "/" + id + (tipo == "image/png" ? ".png" : ".jpg");
            var imagem = new ByteArrayContent(dados);
            imagem.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(tipo);
            // The image is uploaded first, with the object path passed as the name parameter; a
            // failure here throws before any record is written.
            await Pedir(HttpMethod.Post, Config.Storage + "?name=" + Uri.EscapeDataString(caminho), token, imagem);
            var campos = new Dictionary<string, object>
            {
                ["dono"] = Valor("stringValue", sessao.Uid),
                ["criado"] = Valor("timestampValue", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)),
                ["tipo"] = Valor("stringValue", tipo),
                ["largura"] = Valor("integerValue", w.ToString(CultureInfo.InvariantCulture)),
                ["altura"] = Valor("integerValue", h.ToString(CultureInfo.InvariantCulture)),
                ["tamanho"] = Valor("integerValue", dados.Length.ToString(CultureInfo.InvariantCulture)),
                ["legenda"] = Valor("stringValue", legenda ?? ""),
                ["visitante"] = Valor("booleanValue", sessao.Visitante),
                ["caminho"] = Valor("stringValue", caminho),
            };
            // documentId makes the record's id match the id used in the file name and in the link.
            await Pedir(HttpMethod.Post, Config.Firestore + "/prints?documentId=" + id, token,
                new StringContent(Json.Escrever(new Dictionary<string, object> { ["fields"] = campos }), Encoding.UTF8, "application/json"));

            // The link points to the site page for the print, not to the Storage object.
            var r = new Resultado { Id = id, Link = Config.SiteBase + "/printdude/p/" + id };
            // A conta guarda até Config.Limite prints: passando disso, saem as mais antigas.
            for (int i = 0; prints.Count + 1 - i > Config.Limite; i++)
            {
                // Example with Limite 200 and 200 stored prints: 200 + 1 - 0 > 200 deletes
                // prints[0], then 200 + 1 - 1 stops. The list is oldest first, so the earliest
                // prints go.
                await Pedir(HttpMethod.Delete, Config.Storage + "/" + Uri.EscapeDataString(prints[i].Caminho), token, null);
                await Pedir(HttpMethod.Delete, Config.Firestore + "/prints/" + prints[i].Id, token, null);
                // Overwritten on each pass, so it ends as the id of the last print removed.
                r.Apagou = prints[i].Id;
            }
            return r;
        }

        /// <summary>
        /// Counts by fetching the whole list of the user's prints.
        /// </summary>
        public static async Task<long> Total(Sessao sessao) => (await Prints(sessao.Uid, await sessao.Token())).Count;

        /// <summary>Um id aleatório de n letras que cabe numa URL (A-Z, a-z, 0-9, - e _).</summary>
        public static string NovoId(int n)
        {
            const string letras = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";
            var b = new byte[n];
            // The bytes come from a cryptographic random generator.
            using (var sorteio = RandomNumberGenerator.Create()) sorteio.GetBytes(b);
            // 64 letters, so the low 6 bits of each byte pick one with the same chance.
            return new string(b.Select(x => letras[x & 63]).ToArray());
        }

        /// <summary>As prints do usuário, da mais antiga para a mais nova.</summary>
        static async Task<List<(string Id, DateTime Criado, string Caminho)>> Prints(string uid, string token)
        {
            // Selects prints whose dono equals uid, ordered by criado ascending. Index 0 is
            // therefore the oldest, which the pruning in Enviar relies on.
            var consulta = new Dictionary<string, object>
            {
                ["from"] = new List<object> { new Dictionary<string, object> { ["collectionId"] = "prints" } },
                ["where"] = new Dictionary<string, object>
                {
                    ["fieldFilter"] = new Dictionary<string, object>
                    {
                        ["field"] = new Dictionary<string, object> { ["fieldPath"] = "dono" },
                        ["op"] = "EQUAL",
                        ["value"] = Valor("stringValue", uid),
                    },
                },
                ["orderBy"] = new List<object> { new Dictionary<string, object>
                {
                    ["field"] = new Dictionary<string, object> { ["fieldPath"] = "criado" }, ["direction"] = "ASCENDING",
                } },
            };
            string txt = await Pedir(HttpMethod.Post, Config.Firestore + ":runQuery", token,
                new StringContent(Json.Escrever(new Dictionary<string, object> { ["structuredQuery"] = consulta }), Encoding.UTF8, "application/json"));
            var lista = new List<(string, DateTime, string)>();
            // runQuery answers with a JSON array; anything else parses to no items.
            foreach (var item in Json.Ler(txt) as List<object> ?? new List<object>())
            {
                var doc = Json.Obj(Json.Pega(Json.Obj(item), "document"));
                string nome = Json.Txt(doc, "name");
                if (nome == null) continue;   // a result with only readTime: no prints
                var campos = Json.Obj(Json.Pega(doc, "fields"));
                // Timestamps are parsed as UTC, so they compare directly with hoje in Enviar.
                var criado = DateTime.Parse(Json.Txt(Json.Obj(Json.Pega(campos, "criado")), "timestampValue"),
                    CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                // The id is the last path segment of the document name.
                lista.Add((nome.Substring(nome.LastIndexOf('/') + 1), criado, Json.Txt(Json.Obj(Json.Pega(campos, "caminho")), "stringValue")));
            }
            return lista;
        }

        /// <summary>
        /// Wraps a value in Firestore's typed form; for example, Valor("integerValue", "42") gives
        /// {integerValue: "42"}, since Firestore sends integers as strings.
        /// </summary>
        static Dictionary<string, object> Valor(string tipo, object v) => new Dictionary<string, object> { [tipo] = v };

        /// <summary>
        /// Sends a request with the id token as bearer and returns the body. Any non-success status
        /// becomes ErroPD rede carrying the status code.
        /// </summary>
        static async Task<string> Pedir(HttpMethod metodo, string url, string token, HttpContent corpo)
        {
            // Content may be null, as it is for the DELETE requests in Enviar.
            var pedido = new HttpRequestMessage(metodo, url) { Content = corpo };
            pedido.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            var resp = await Sessao.Http.SendAsync(pedido);
            string txt = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                throw new ErroPD("rede", "A nuvem recusou o pedido (" + (int)resp.StatusCode + ")");
            return txt;
        }
    }
}
