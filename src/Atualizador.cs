using System;
using System.Threading.Tasks;

namespace PrintDude
{
    internal static class Atualizador
    {
        public class Descricao
        {
            public Version Versao;
        }
        public static Task<Descricao?> Verificar() => throw new NotImplementedException();
        public static Task<string> Baixar(Descricao nova) => throw new NotImplementedException();
        public static void Aplicar(string caminho) => throw new NotImplementedException();
    }
}
