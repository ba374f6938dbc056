/*
 * Tests the updater and the uninstaller against a local site. Publicar puts an exe and a
 * versao.json, naming its version, file name and SHA-256, into the shared Ajuda.Atualizacoes
 * folder. Despublicar deletes that description so no version is offered, and the tests that
 * publish call it when done so later tests start without one. One test runs an installed copy
 * under a fresh HOME and waits for it to replace its own exe and restart with --atualizado. The
 * other two call Instalacao and Atualizador directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace PrintDude.Tests
{
    public class AtualizacaoTestes
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each one, but
        /// Ajuda.Servicos starts the services only on its first successful call.
        /// </summary>
        public AtualizacaoTestes() => Ajuda.Servicos();

        /// <summary>Publica no site substituto uma versão com esses bytes (a soma pode vir errada de propósito).</summary>
        private static void Publicar(string versao, byte[] exe, string? soma = null)
        {
            Directory.CreateDirectory(Ajuda.Atualizacoes);
            var arquivo = "PrintDude-" + versao + ".exe";
            File.WriteAllBytes(Path.Combine(Ajuda.Atualizacoes, arquivo), exe);
            using var sha = SHA256.Create();
            // By default the sum is the real digest as lowercase hex, two characters per byte,
            // which gives 64 for SHA-256. A given soma replaces it: 64 zeros has the right length
            // but never matches.
            soma ??= string.Concat(sha.ComputeHash(exe).Select(b => b.ToString("x2")));
            // versao.json is overwritten on each call, so only the last published version is
            // described.
            File.WriteAllText(Path.Combine(Ajuda.Atualizacoes, "versao.json"),
                "{\"versao\":\"" + versao + "\",\"arquivo\":\"" + arquivo + "\",\"sha256\":\"" + soma + "\"}");
        }

        private static void Despublicar() => File.Delete(Path.Combine(Ajuda.Atualizacoes, "versao.json"));

        [Fact]
        public void AtualizaSozinhoQuandoRodaDaPastaInstalada()
        {
            var casa = Ajuda.NovaCasa();
            var instalada = Path.Combine(casa, ".local", "share", "Programs", "PrintDude");
            Directory.CreateDirectory(instalada);
            foreach (var f in new[] { "PrintDude.exe", "PrintDude.exe.config", "Windows.dll", "libuser32.so" })
                File.Copy(Path.Combine(Ajuda.Pasta, f), Path.Combine(instalada, f));
            // The "new version": the same program with some bytes after it, so it can be told apart.
            var nova = File.ReadAllBytes(Path.Combine(Ajuda.Pasta, "PrintDude.exe")).Concat(Guid.NewGuid().ToByteArray()).ToArray();
            Publicar("9.9.0", nova);
            // These point the installed copy at the local site on port 8787.
            var ambiente = new Dictionary<string, string> { ["PRINTDUDE_EMU"] = "1", ["PRINTDUDE_SITE"] = "http://127.0.0.1:8787" };
            var exe = Path.Combine(instalada, "PrintDude.exe");
            using var velho = Ajuda.Iniciar(casa, "--bandeja", ambiente, exe);
            try
            {
                // The first check is 30 s after the start.
                Assert.True(Ajuda.Esperar(() => File.ReadAllBytes(exe).SequenceEqual(nova), 90), "o exe instalado não foi trocado");
                // With the description gone, the restarted copy finds no version to fetch.
                Despublicar();
                Assert.True(velho.WaitForExit(20000), "a cópia velha não fechou");
                // pgrep -f matches the whole command line, so this finds only a copy started from
                // the installed exe with --atualizado.
                Assert.True(Ajuda.Esperar(() => Ajuda.Comando("pgrep", "-f \"" + exe + " --atualizado\"").Trim().Length > 0, 10),
                    "a cópia nova não abriu com --atualizado");
            }
            finally
            {
                // The cleanup runs even when an assertion fails, so no description, old process or
                // new copy is left behind for the next test.
                Despublicar();
                if (!velho.HasExited) velho.Kill();
                Ajuda.Comando("pkill", "-f \"" + exe + "\"");
                Ajuda.Esperar(() => Ajuda.Comando("pgrep", "-f \"" + exe + "\"").Trim().Length == 0, 10);
            }
        }

        [Fact]
        public void DesinstalarTiraOProgramaEOAbrirComOWindows()
        {
            // A placeholder exe gives Desinstalar a non-empty folder to remove.
            Directory.CreateDirectory(Instalacao.Pasta);
            File.WriteAllText(Path.Combine(Instalacao.Pasta, "PrintDude.exe"), "exe");
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            // This writes the start-with-Windows entry as an install would, so the test can check
            // that Desinstalar removes it.
            using (var k = Registry.CurrentUser.CreateSubKey(run)) k.SetValue("PrintDude", "\"PrintDude.exe\" --bandeja");
            Instalacao.Desinstalar();
            Assert.False(Directory.Exists(Instalacao.Pasta));
            using (var k = Registry.CurrentUser.CreateSubKey(run)) Assert.Null(k.GetValue("PrintDude"));
        }

        [Fact]
        public async Task SemVersaoNovaOuComArquivoErrado()
        {
            Despublicar();
            // Without versao.json, Verificar gives null.
            Assert.Null(await Atualizador.Verificar());
            Publicar(Instalacao.VersaoTexto, new byte[] { 1, 2, 3 });
            // Publishing the current version still gives a description, but one that is not newer
            // than Instalacao.Versao.
            Assert.True((await Atualizador.Verificar())!.Versao <= Instalacao.Versao);
            // A file that differs from the description is refused and not kept.
            Publicar("9.9.1", new byte[] { 1, 2, 3 }, soma: new string('0', 64));
            var nova = await Atualizador.Verificar();
            Assert.Equal(new Version(9, 9, 1), nova!.Versao);
            // The bytes do not match the published sum, so Baixar throws ErroPD.
            await Assert.ThrowsAsync<ErroPD>(() => Atualizador.Baixar(nova));
            // The rejected download must not be left in the temp folder.
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "PrintDude-9.9.1.exe")));
            Despublicar();
        }
    }
}
