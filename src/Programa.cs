using System;
using System.Threading;
using System.Windows.Forms;

namespace PrintDude
{
    internal static class Programa
    {
        /// <summary>
        /// Um PrintDude por usuário: o segundo só dá o sinal (tirar print) ao primeiro e sai.
        /// --bandeja: aberto pelo Windows, sem o aviso de "aberto"; --sair: fecha o que está aberto;
        /// --atualizado: aberto pelo atualizador; --teste-*: os testes de src/Testes.cs.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            string Pasta(string teste)
            {
                int i = Array.IndexOf(args, teste);
                return i < 0 ? null : i + 1 < args.Length ? args[i + 1] : Environment.CurrentDirectory;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (Pasta("--teste-desenho") is string desenho) return Testes.Desenho(desenho);
            if (Pasta("--teste-fixar") is string fixar) return Testes.Fixar(fixar);
            if (Pasta("--teste-embaralhar") is string embaralhar) return Testes.Embaralhamento(embaralhar);

            string nome = "PrintDude." + Environment.UserName;
            using var sair = new EventWaitHandle(false, EventResetMode.AutoReset, nome + ".sair");
            if (Array.IndexOf(args, "--sair") >= 0)
            {
                sair.Set();
                return 0;
            }
            bool atualizado = Array.IndexOf(args, "--atualizado") >= 0, primeiro;
            EventWaitHandle sinal;
            // The updated copy starts while the old one is still closing: it waits up to 10 s for it.
            for (int i = 0; ; i++)
            {
                sinal = new EventWaitHandle(false, EventResetMode.AutoReset, nome + ".sinal", out primeiro);
                if (primeiro || !atualizado || i == 40) break;
                sinal.Dispose();
                Thread.Sleep(250);
            }
            using (sinal)
            {
                if (!primeiro)
                {
                    sinal.Set();
                    return 0;
                }
                Application.Run(new App(sinal, sair, Array.IndexOf(args, "--bandeja") >= 0, atualizado));
            }
            return 0;
        }
    }
}
