using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrintDude
{
    /// <summary>
    /// A versão nova vem do site: /printdude/versao descreve (versão, arquivo, SHA-256) e
    /// /printdude/baixar/{arquivo} entrega o exe.
    /// </summary>
    internal static class Atualizador
    {
        public class Descricao
        {
            public Version Versao;
            public string Arquivo, Sha256;
        }

        /// <summary>A versão mais nova do site, ou null se o site não descreve nenhuma.</summary>
        public static async Task<Descricao?> Verificar()
        {
            var resp = await Sessao.Http.GetAsync(Config.SiteBase + "/printdude/versao");
            if (resp.StatusCode == HttpStatusCode.NotFound) return null;
            if (!resp.IsSuccessStatusCode) throw new ErroPD("rede", "O site não respondeu (" + (int)resp.StatusCode + ")");
            var j = Json.Obj(Json.Ler(await resp.Content.ReadAsStringAsync()));
            return new Descricao { Versao = new Version(Json.Txt(j, "versao")), Arquivo = Json.Txt(j, "arquivo"), Sha256 = Json.Txt(j, "sha256") };
        }

        /// <summary>Baixa o exe da versão nova para a pasta temporária e confere com a descrição.</summary>
        public static async Task<string> Baixar(Descricao nova)
        {
            byte[] dados = await Sessao.Http.GetByteArrayAsync(Config.SiteBase + "/printdude/baixar/" + Uri.EscapeDataString(nova.Arquivo));
            string soma;
            using (var sha = SHA256.Create()) soma = string.Concat(sha.ComputeHash(dados).Select(b => b.ToString("x2")));
            if (!string.Equals(soma, nova.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new ErroPD("atualizacao", "O arquivo da versão " + nova.Versao + " chegou diferente do que o site descreve.");
            string caminho = Path.Combine(Path.GetTempPath(), "PrintDude-" + nova.Versao + ".exe");
            File.WriteAllBytes(caminho, dados);
            return caminho;
        }

        /// <summary>
        /// Põe o exe novo no lugar deste e abre com --atualizado. O Windows não deixa sobrescrever o
        /// exe que está rodando, mas deixa renomear: este vira PrintDude.exe.old.
        /// </summary>
        public static void Aplicar(string caminho)
        {
            string exe = Application.ExecutablePath, velho = exe + ".old";
            if (File.Exists(velho)) File.Delete(velho);
            File.Move(exe, velho);
            try { File.Copy(caminho, exe); }
            catch { File.Move(velho, exe); throw; }
            File.Delete(caminho);
            Process.Start(new ProcessStartInfo(exe, "--atualizado") { UseShellExecute = false });
        }
    }
}
