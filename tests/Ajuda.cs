using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

// The tests share the X display, its key grabs and the stand-in servers: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace PrintDude.Tests
{
    /// <summary>Roda o PrintDude.exe (com o Mono) numa casa (HOME) só dele, e olha as janelas no X.</summary>
    internal static class Ajuda
    {
        public static string Pasta => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>The settings and session that the tests write go to a folder of their own.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void ConfigDosTestes()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NovaCasa());
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", NovaCasa());
            Environment.SetEnvironmentVariable("PRINTDUDE_EMU", "1");
            Environment.SetEnvironmentVariable("PRINTDUDE_SITE", "http://127.0.0.1:8787");
            Environment.SetEnvironmentVariable("PRINTDUDE_ABRIR", "0");
        }

        /// <summary>The repository, above tests/bin/Debug/net48.</summary>
        public static string Raiz => Path.GetFullPath(Path.Combine(Pasta, "..", "..", "..", ".."));

        /// <summary>Where the site stand-in takes the newest version from.</summary>
        public static string Atualizacoes => Path.Combine(Raiz, ".servicos", "nuvem", "atualizacoes");

        static bool servicos;

        /// <summary>The Auth emulator and the stand-in server (stubs/servicos.sh starts what is down).</summary>
        public static void Servicos()
        {
            if (servicos) return;
            var script = Path.Combine(Raiz, "stubs", "servicos.sh");
            var psi = new ProcessStartInfo("bash", "\"" + script + "\"") { UseShellExecute = false };
            using (var p = Process.Start(psi)!)
            {
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, "stubs/servicos.sh não subiu os serviços");
            }
            servicos = true;
        }

        public static string NovaCasa()
        {
            var casa = Path.Combine(Path.GetTempPath(), "printdude-teste-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(casa);
            return casa;
        }

        public static Process Iniciar(string casa, string argumentos, IDictionary<string, string>? ambiente = null, string? exe = null)
        {
            var psi = new ProcessStartInfo("mono", "\"" + (exe ?? Path.Combine(Pasta, "PrintDude.exe")) + "\" " + argumentos)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Pasta,
            };
            psi.EnvironmentVariables["HOME"] = casa;
            psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            if (ambiente != null) foreach (var kv in ambiente) psi.EnvironmentVariables[kv.Key] = kv.Value;
            return Process.Start(psi)!;
        }

        /// <summary>Roda até o fim (ou até o tempo acabar) e devolve o código de saída.</summary>
        public static int Rodar(string casa, string argumentos, int segundos = 600)
        {
            using var p = Iniciar(casa, argumentos);
            p.StandardOutput.ReadToEndAsync();
            p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(segundos * 1000)) { p.Kill(); return -1; }
            return p.ExitCode;
        }

        public static string Comando(string programa, string argumentos)
        {
            var psi = new ProcessStartInfo(programa, argumentos) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi)!;
            var saida = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return saida;
        }

        /// <summary>As janelas visíveis com esse título, com lugar e tamanho.</summary>
        public static List<Rectangle> Janelas(string titulo)
        {
            var lista = new List<Rectangle>();
            foreach (var id in Comando("xdotool", "search --onlyvisible --name \"" + titulo + "\"").Split('\n'))
            {
                if (id.Trim().Length == 0) continue;
                var v = new Dictionary<string, int>();
                foreach (var linha in Comando("xdotool", "getwindowgeometry --shell " + id.Trim()).Split('\n'))
                {
                    var par = linha.Split('=');
                    if (par.Length == 2 && int.TryParse(par[1], out var n)) v[par[0]] = n;
                }
                if (v.ContainsKey("WIDTH")) lista.Add(new Rectangle(v["X"], v["Y"], v["WIDTH"], v["HEIGHT"]));
            }
            return lista;
        }

        public static bool Esperar(Func<bool> condicao, int segundos = 30)
        {
            var fim = DateTime.UtcNow.AddSeconds(segundos);
            while (DateTime.UtcNow < fim)
            {
                if (condicao()) return true;
                Thread.Sleep(200);
            }
            return condicao();
        }
    }
}
