using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PrintDude
{
    /// <summary>Onde o PrintDude fica instalado e qual é a versão dele.</summary>
    internal static class Instalacao
    {
        public static readonly Version Versao = typeof(Instalacao).Assembly.GetName().Version;
        public static string VersaoTexto => Versao.ToString(3);

        /// <summary>A pasta do programa instalado (AppData\Local\Programs\PrintDude).</summary>
        public static string Pasta => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "PrintDude");

        /// <summary>Se este exe é o da pasta de instalação (e não uma cópia de desenvolvimento).</summary>
        public static bool RodandoInstalado => string.Equals(
            Path.GetFullPath(Path.GetDirectoryName(Application.ExecutablePath)).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(Pasta).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Tira o PrintDude do "Abrir junto com o Windows" e apaga a pasta do programa. As prints
        /// (Imagens\PrintDude e a nuvem) ficam.
        /// </summary>
        public static void Desinstalar()
        {
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                k?.DeleteValue("PrintDude", throwOnMissingValue: false);
            try { Directory.Delete(Pasta, true); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // Windows doesn't delete the exe that is running: a cmd waits for it to close.
                Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 4 127.0.0.1 >nul & rmdir /s /q \"" + Pasta + "\"")
                    { CreateNoWindow = true, UseShellExecute = false });
            }
        }
    }
}
