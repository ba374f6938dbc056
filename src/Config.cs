/*
 * Holds the central constants and builds the Firebase endpoint URLs. Every endpoint property is
 * recomputed on each read. Setting PRINTDUDE_EMU to 1 points Identity, SecureToken, Firestore and
 * Storage at local emulator ports. PRINTDUDE_SITE, when set, replaces Site as the base for links
 * and login pages.
 */
using System;

namespace PrintDude
{
    public static class Config
    {
        public const string ApiKey = "SUA_API_KEY";
        public const string Projeto = "seu-projeto";
        public const string Bucket = "seu-projeto.firebasestorage.app";
        public const string Site = "https://portal.example";
        /// <summary>
        /// Maximum number of prints kept per account; Nuvem.Enviar deletes the oldest ones beyond
        /// this.
        /// </summary>
        public const int Limite = 200;
        /// <summary>
        /// Daily upload caps checked by Nuvem.Enviar: this one applies to signed-in accounts, and
        /// the next one to visitor sessions.
        /// </summary>
        public const int LimiteDia = 100;
        public const int LimiteDiaVisitante = 20;

        // emuladores locais do Firebase
        public static bool Emu => Environment.GetEnvironmentVariable("PRINTDUDE_EMU") == "1";

        public static string SiteBase => Environment.GetEnvironmentVariable("PRINTDUDE_SITE") ?? Site;

        public static string Identity => Emu
            ? "http://127.0.0.1:9099/identitytoolkit.googleapis.com/v1/"
            : "https://identitytoolkit.googleapis.com/v1/";

        public static string SecureToken => Emu
            ? "http://127.0.0.1:9099/securetoken.googleapis.com/v1/token"
            : "https://securetoken.googleapis.com/v1/token";

        public static string Firestore =>
            (Emu ? "http://127.0.0.1:8181/v1/" : "https://firestore.googleapis.com/v1/")
            + "projects/" + Projeto + "/databases/(default)/documents";

        public static string Storage =>
            (Emu ? "http://127.0.0.1:9198" : "https://firebasestorage.googleapis.com")
            + "/v0/b/" + Bucket + "/o";
    }
}
