// The host's part, and no more: creates the plug-in, holds it as the host does, reads a request
// file and runs one operation with it.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace exemplo
{
    /// <summary>
    /// Command-line host that sends one request file through the webiss2 plug-in and prints the
    /// text answer it hands back.
    /// </summary>
    public static class Programa
    {
        /// <summary>
        /// Expects the operation name, the request file and the URL, then an optional certificate
        /// file and password. It returns 1 when fewer than three arguments are given or the
        /// operation is unknown, and 0 after any call that returns normally.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("uso: exemplo.exe OPERACAO pedido.xml URL [certificado.pfx SENHA]");
                Console.WriteLine("OPERACAO: EnviarLoteRps, EnviarLoteRpsSincrono, ConsultarLoteRps, ConsultarNfseRps, ConsultarNfse ou CancelarNfse");
                Console.WriteLine("sem certificado, o XML vai sem assinatura");
                return 1;
            }

            // The plug-in is held as IPluginSolucao, so only the interface's members are reachable
            // from here.
            nfsecomum.IPluginSolucao plugin = new plugins.plugin_webiss2();
            string versao = "", producao = "", homologacao = "";
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            Console.WriteLine("Versão: " + versao);
            Console.WriteLine("Produção: " + producao);
            Console.WriteLine("Homologação: " + homologacao);

            string pedido = args[1], url = args[2], resposta = "";
            // The certificate is loaded only when a fourth argument is given, with an empty
            // password when there is no fifth. Otherwise null goes to the plug-in.
            X509Certificate2 certificado = args.Length > 3 ? new X509Certificate2(args[3], args.Length > 4 ? args[4] : "") : null;
            // Names are matched exactly and case-sensitively. Each case reads the request file as
            // the envelope type its plug-in method takes.
            switch (args[0])
            {
                case "EnviarLoteRps":
                    plugin.BeltaroEnviarLoteRps(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(pedido), url, certificado, ref resposta);
                    break;
                case "EnviarLoteRpsSincrono":
                    // Passes 1 for both the tentativas and intervalo parameters.
                    plugin.BeltaroEnviarLoteRpsSincrono(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(pedido), url, certificado, 1, 1, ref resposta);
                    break;
                case "ConsultarLoteRps":
                    plugin.BeltaroConsultarLoteRps(Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>(pedido), url, certificado, ref resposta);
                    break;
                case "ConsultarNfseRps":
                    plugin.BeltaroConsultarNfseRps(Le<nfsetipos.BeltaroConsultarNfseRpsEnvio>(pedido), url, certificado, ref resposta);
                    break;
                case "ConsultarNfse":
                    plugin.BeltaroConsultarNfse(Le<nfsetipos.BeltaroConsultarNfseEnvio>(pedido), url, certificado, ref resposta);
                    break;
                case "CancelarNfse":
                    plugin.BeltaroCancelarNfse(Le<nfsetipos.BeltaroCancelarNfseEnvio>(pedido), url, certificado, ref resposta);
                    break;
                default:
                    Console.WriteLine("Operação desconhecida: " + args[0]);
                    return 1;
            }
            // Whatever the plug-in put in resposta, or "" if it left it unchanged.
            Console.WriteLine(resposta);
            return 0;
        }

        /// <summary>
        /// Exceptions from opening or deserializing the file are not caught and end the program.
        /// </summary>
        static T Le<T>(string arquivo)
        {
            using (Stream leitura = File.OpenRead(arquivo))
            {
                // XmlSerializer throws InvalidOperationException when the root element's name or
                // namespace does not match T's XmlRoot.
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitura);
            }
        }
    }
}
