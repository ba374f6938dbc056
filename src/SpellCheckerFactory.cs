using System.Runtime.InteropServices;

namespace PrintDude
{
    internal static partial class Dicionario
    {
        /// <summary>A fábrica de corretores do Windows (CLSID_SpellCheckerFactory, spellcheck.h).</summary>
        [ComImport, Guid("7AB36653-1796-484B-BDFA-E74F1DB7C1DC")]
        private class SpellCheckerFactory { }
    }
}
