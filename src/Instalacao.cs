using System;
using System.IO;
using System.Windows.Forms;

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

        public static void Desinstalar() => throw new NotImplementedException();
    }
}
