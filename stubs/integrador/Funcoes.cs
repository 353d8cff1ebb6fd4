// Stand-in for the host integrator's Funcoes library, which the host hands the plug-in and which
// cannot be had here: the provider's settings, read from complementos.txt.
using System.IO;

namespace Funcoes
{
    public static class FunGenericas
    {
        /// <summary>
        /// The provider's setting from complementos.txt in the current folder, one a line:
        /// "cpfOuCnpj chave=valor". "" when the file, provider or key is absent.
        /// </summary>
        public static string BuscaComplementosConfigurador(string cpfCnpj, string chave)
        {
            if (!File.Exists("complementos.txt"))
                return "";
            foreach (string linha in File.ReadAllLines("complementos.txt"))
            {
                string[] partes = linha.Trim().Split(new char[] { ' ' }, 2);
                if (partes.Length == 2 && partes[0] == cpfCnpj && partes[1].StartsWith(chave + "="))
                    return partes[1].Substring(chave.Length + 1);
            }
            return "";
        }

        public static bool CarregaParamNumeroNotaPrefeitura(string cpfCnpj)
        {
            return BuscaComplementosConfigurador(cpfCnpj, "NumeroNotaPrefeitura").Trim().ToLower() == "sim";
        }

        /// <summary>
        /// The number without its leading zeros; "0" when none is left.
        /// </summary>
        public static string retornaNumeroNfse(string numero)
        {
            string semZeros = numero.TrimStart('0');
            return semZeros == "" ? "0" : semZeros;
        }
    }
}
