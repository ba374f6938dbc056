// Corretor ortográfico que já vem no Windows, pra dizer se uma palavra lida da print existe
// (em português, ou em inglês).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace PrintDude
{
    internal static partial class Dicionario
    {
        /// <summary>
        /// Filled lazily with at most two checkers, one Portuguese and one English. It stays null
        /// until the first Verificadores call and is never reset afterwards, even when no checker
        /// could be created.
        /// </summary>
        static List<ISpellChecker> verificadores;
        static ISpellChecker portugues;
        /// <summary>
        /// Managed id of the thread that created the COM checkers; Existe answers false on every
        /// other thread.
        /// </summary>
        static int linhaDona;

        static List<ISpellChecker> Verificadores()
        {
            if (verificadores != null) return verificadores;
            verificadores = new List<ISpellChecker>();
            linhaDona = Thread.CurrentThread.ManagedThreadId;
            var tags = new List<string>();
            try {
                var f = (ISpellCheckerFactory)new SpellCheckerFactory();
                // Each group keeps only its first supported tag, so pt-BR wins over pt-PT and
                // en-US wins over en-GB; the break stops after one checker per group.
                foreach (var grupo in new[] { new[] { "pt-BR", "pt-PT" }, new[] { "en-US", "en-GB" } }) {
                    foreach (string tag in grupo) {
                        // A nonzero HRESULT or an unsupported tag moves on to the next variant in
                        // the same group.
                        if (f.IsSupported(tag, out int disponivel) != 0 || disponivel == 0) continue;
                        if (f.CreateSpellChecker(tag, out ISpellChecker v) != 0 || v == null) continue;
                        verificadores.Add(v); tags.Add(tag);
                        // Kept separately so that Existe can restrict a check to Portuguese.
                        if (tag.StartsWith("pt", StringComparison.OrdinalIgnoreCase)) portugues = v;
                        break;
                    }
                }
            } catch { /* máquina sem o componente: Existe só devolve false e segue */ }
            // Also runs after the catch, so Linguas lists only the tags whose checkers were
            // actually created, for example pt-BR, en-US.
            Linguas = string.Join(", ", tags);
            return verificadores;
        }

        // soPortugues: só o dicionário português conta.
        public static bool Existe(string w, bool soPortugues = false)
        {
            // Null, empty and single-character words are never reported as found.
            if (string.IsNullOrEmpty(w) || w.Length <= 1) return false;
            var vs = Verificadores();
            if (Thread.CurrentThread.ManagedThreadId != linhaDona) return false; // só a thread que criou os verificadores fala com eles
            // With soPortugues and no Portuguese checker, the list is empty and the method falls
            // through to false.
            if (soPortugues) vs = portugues == null ? new List<ISpellChecker>() : new List<ISpellChecker> { portugues };
            foreach (var v in vs) {
                IEnumSpellingError en = null;
                try {
                    // A failed Check moves on to the next checker instead of rejecting the word.
                    if (v.Check(w, out en) != 0 || en == null) continue;
                    int r = en.Next(out IntPtr er);
                    // The error object is released at once because its details are not used.
                    if (er != IntPtr.Zero) Marshal.Release(er);
                    // S_FALSE logo no primeiro Next: o corretor não achou erro nenhum na palavra.
                    if (r == 1) return true;
                } catch { /* um erro do COM conta como palavra não achada */ } finally {
                    // libera o enumerador a cada palavra conferida
                    if (en != null) Marshal.ReleaseComObject(en);
                }
            }
            // Reached when no checker reported the word as clean, including when no checker exists
            // at all.
            return false;
        }

        /// <summary>
        /// Comma-separated tags of the created checkers; it stays empty until Verificadores has
        /// run.
        /// </summary>
        public static string Linguas { get; private set; } = "";

        /// <summary>
        /// PreserveSig makes each method return its raw HRESULT instead of throwing, which is why
        /// callers compare results against 0 (S_OK) and 1 (S_FALSE).
        /// </summary>
        [ComImport, Guid("803E3BD4-2828-4410-8290-418D1D73C762"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IEnumSpellingError
        {
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int Next(out IntPtr val);
        }

        [ComImport, Guid("B6FD0B71-E2BC-4653-8D05-F197E412770B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ISpellChecker
        {
            /// <summary>
            /// Declared ahead of Check because COM interop binds methods by their position in the
            /// interface, so every earlier slot must be present.
            /// </summary>
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int get_LanguageTag(out IntPtr val);

            [MethodImpl(MethodImplOptions.PreserveSig)]
            int Check([MarshalAs(UnmanagedType.LPWStr)] string text, out IEnumSpellingError val);
        }

        [ComImport, Guid("8E018A9D-2415-4677-BF08-794EA61F94BB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ISpellCheckerFactory
        {
            /// <summary>
            /// Declared ahead of the other methods to keep the interface's slot order, so that
            /// IsSupported and CreateSpellChecker map to the right entries.
            /// </summary>
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int get_SupportedLanguages(out IntPtr val);

            [MethodImpl(MethodImplOptions.PreserveSig)]
            int IsSupported([MarshalAs(UnmanagedType.LPWStr)] string languageTag, out int val);

            [MethodImpl(MethodImplOptions.PreserveSig)]
            int CreateSpellChecker([MarshalAs(UnmanagedType.LPWStr)] string languageTag, out ISpellChecker val);
        }
    }
}
