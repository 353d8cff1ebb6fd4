// Replaces the municipality's NFS-e SOAP service (nfse.asmx, ABRASF 2.02), which cannot be had here:
// a small working service on HttpListener, for loopback use, that keeps its batches and notes in
// memory. It answers the SOAP calls of proxy_webiss2.NfseWSService.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace prefeitura
{
    public class ServicoNfse
    {
        static readonly XNamespace Nfse = "http://www.abrasf.org.br/nfse.xsd";
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Ws = "http://nfse.abrasf.org.br";

        class Nota
        {
            public string Prestador;
            public string Rps;
            public long Numero;
            public string CodigoVerificacao;
            public DateTime DataEmissao;
            public XElement Declaracao;
            public bool Cancelada;
        }

        readonly HttpListener ouvinte = new HttpListener();
        readonly List<Nota> notas = new List<Nota>();
        readonly Dictionary<string, List<Nota>> lotes = new Dictionary<string, List<Nota>>();

        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("uso: prefeitura.exe http://127.0.0.1:8080/");
                return;
            }
            new ServicoNfse(args[0]).Inicia();
            Console.WriteLine("Serviço NFS-e em " + args[0] + "ws/nfse.asmx (Ctrl+C encerra)");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// prefixo: the address it listens at, such as http://127.0.0.1:8080/.
        /// </summary>
        public ServicoNfse(string prefixo)
        {
            ouvinte.Prefixes.Add(prefixo);
        }

        public void Inicia()
        {
            ouvinte.Start();
            Thread atendimento = new Thread(Atende);
            atendimento.IsBackground = true;
            atendimento.Start();
        }

        public void Para()
        {
            ouvinte.Close();
        }

        void Atende()
        {
            while (ouvinte.IsListening)
            {
                HttpListenerContext contexto;
                try
                {
                    contexto = ouvinte.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                XElement resposta;
                try
                {
                    XElement pedido = XDocument.Load(contexto.Request.InputStream).Root.Element(Soap + "Body").Elements().First();
                    string operacao = pedido.Name.LocalName.Replace("Request", "");
                    string saida = Processa(operacao, pedido.Element(Ws + "nfseDadosMsg").Value);
                    resposta = new XElement(Ws + operacao + "Response", new XElement(Ws + "outputXML", saida));
                }
                catch (Exception e)
                {
                    contexto.Response.StatusCode = 500;
                    resposta = new XElement(Soap + "Fault", new XElement("faultcode", "soap:Server"), new XElement("faultstring", e.Message));
                }
                byte[] corpo = Encoding.UTF8.GetBytes(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap.NamespaceName),
                    new XElement(Soap + "Body", resposta)).ToString(SaveOptions.DisableFormatting));
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
                contexto.Response.Close();
            }
        }

        string Processa(string operacao, string dados)
        {
            XElement envio = XElement.Parse(dados);
            switch (operacao)
            {
                case "RecepcionarLoteRps":
                    return RecepcionaLote(dados, envio, false);
                case "RecepcionarLoteRpsSincrono":
                    return RecepcionaLote(dados, envio, true);
                case "ConsultarLoteRps":
                    return ConsultaLote(envio);
                case "ConsultarNfsePorRps":
                    return ConsultaNfseRps(envio);
                case "ConsultarNfsePorFaixa":
                    return ConsultaNfseFaixa(envio);
                case "CancelarNfse":
                    return Cancela(dados, envio);
            }
            throw new InvalidOperationException("Operação desconhecida: " + operacao);
        }

        /// <summary>
        /// Issues one NFS-e per RPS. The asynchronous answer gives the batch a protocol; the
        /// synchronous one answers the notes themselves, with no protocol.
        /// </summary>
        string RecepcionaLote(string dados, XElement envio, bool sincrono)
        {
            string raiz = sincrono ? "EnviarLoteRpsSincronoResposta" : "EnviarLoteRpsResposta";
            if (!AssinaturasConferem(dados))
                return Documento(raiz, Mensagem("E1", "Assinatura digital inválida.", "Assine o lote e cada RPS com o certificado do prestador."));
            XElement lote = envio.Element(Nfse + "LoteRps");
            string prestador = lote.Element(Nfse + "CpfCnpj").Value;
            List<XElement> declaracoes = lote.Element(Nfse + "ListaRps").Elements(Nfse + "Rps").Select(r => r.Element(Nfse + "InfDeclaracaoPrestacaoServico")).ToList();
            List<string> identificacoes = declaracoes.Select(d => IdentificacaoRps(d.Element(Nfse + "Rps").Element(Nfse + "IdentificacaoRps"))).ToList();
            string repetido = identificacoes.FirstOrDefault(rps => notas.Any(n => n.Prestador == prestador && n.Rps == rps));
            if (repetido != null)
                return Documento(raiz, Mensagem("E10", "RPS " + repetido + " já informado.", "Envie cada RPS uma só vez."));
            List<Nota> emitidas = new List<Nota>();
            for (int i = 0; i < declaracoes.Count; i++)
            {
                XElement declaracao = declaracoes[i];
                Nota nota = new Nota();
                nota.Prestador = prestador;
                nota.Rps = identificacoes[i];
                nota.Numero = notas.Count(n => n.Prestador == prestador) + 1;
                nota.CodigoVerificacao = Guid.NewGuid().ToString("N").Substring(0, 9).ToUpper();
                nota.DataEmissao = DateTime.Now;
                nota.Declaracao = new XElement(declaracao);
                notas.Add(nota);
                emitidas.Add(nota);
            }
            XElement recebimento = new XElement(Nfse + "DataRecebimento", DataHora(DateTime.Now));
            if (sincrono)
                return Documento(raiz, lote.Element(Nfse + "NumeroLote"), recebimento, ListaNfse(emitidas));
            string protocolo = (lotes.Count + 1).ToString();
            lotes[protocolo] = emitidas;
            return Documento(raiz, lote.Element(Nfse + "NumeroLote"), recebimento, new XElement(Nfse + "Protocolo", protocolo));
        }

        string ConsultaLote(XElement envio)
        {
            string prestador = envio.Element(Nfse + "Prestador").Element(Nfse + "CpfCnpj").Value;
            List<Nota> lote;
            if (!lotes.TryGetValue(envio.Element(Nfse + "Protocolo").Value, out lote) || lote[0].Prestador != prestador)
                return Documento("ConsultarLoteRpsResposta", new XElement(Nfse + "Situacao", 1), Mensagem("E86", "Protocolo não encontrado para o prestador.", "Informe o protocolo recebido no envio do lote."));
            // Every batch here is issued in full as soon as it is received, so a protocol that is
            // found always answers situation 4 at once; the ABRASF 2.02 service processes batches
            // asynchronously and can answer situation 2 (not processed) until it has.
            return Documento("ConsultarLoteRpsResposta", new XElement(Nfse + "Situacao", 4), ListaNfse(lote));
        }

        string ConsultaNfseRps(XElement envio)
        {
            string prestador = envio.Element(Nfse + "Prestador").Element(Nfse + "CpfCnpj").Value;
            string rps = IdentificacaoRps(envio.Element(Nfse + "IdentificacaoRps"));
            Nota nota = notas.FirstOrDefault(n => n.Prestador == prestador && n.Rps == rps);
            if (nota == null)
                return Documento("ConsultarNfseRpsResposta", Mensagem("E4", "RPS " + rps + " não encontrado.", "Informe um RPS enviado pelo prestador."));
            return Documento("ConsultarNfseRpsResposta", CompNfse(nota));
        }

        string ConsultaNfseFaixa(XElement envio)
        {
            string prestador = envio.Element(Nfse + "Prestador").Element(Nfse + "CpfCnpj").Value;
            XElement faixa = envio.Element(Nfse + "Faixa");
            long inicial = long.Parse(faixa.Element(Nfse + "NumeroNfseInicial").Value);
            long final = long.Parse(faixa.Element(Nfse + "NumeroNfseFinal").Value);
            List<Nota> achadas = notas.Where(n => n.Prestador == prestador && n.Numero >= inicial && n.Numero <= final).ToList();
            if (achadas.Count == 0)
                return Documento("ConsultarNfseFaixaResposta", Mensagem("E180", "Nenhuma NFS-e de " + inicial + " a " + final + ".", "Informe uma faixa de notas emitidas."));
            return Documento("ConsultarNfseFaixaResposta", ListaNfse(achadas));
        }

        string Cancela(string dados, XElement envio)
        {
            string raiz = "CancelarNfseResposta";
            if (!AssinaturasConferem(dados))
                return Documento(raiz, Mensagem("E1", "Assinatura digital inválida.", "Assine o pedido com o certificado do prestador."));
            XElement pedido = envio.Element(Nfse + "Pedido");
            XElement identificacao = pedido.Element(Nfse + "InfPedidoCancelamento").Element(Nfse + "IdentificacaoNfse");
            string prestador = identificacao.Element(Nfse + "CpfCnpj").Value;
            long numero = long.Parse(identificacao.Element(Nfse + "Numero").Value);
            Nota nota = notas.FirstOrDefault(n => n.Prestador == prestador && n.Numero == numero);
            if (nota == null)
                return Documento(raiz, Mensagem("E78", "NFS-e " + numero + " não encontrada para o prestador.", "Informe o número de uma NFS-e emitida."));
            if (nota.Cancelada)
                return Documento(raiz, Mensagem("E79", "NFS-e " + numero + " já cancelada.", "Nada a fazer."));
            nota.Cancelada = true;
            return Documento(raiz, new XElement(Nfse + "RetCancelamento", new XElement(Nfse + "NfseCancelamento", new XAttribute("versao", "2.02"),
                new XElement(Nfse + "Confirmacao", new XElement(Nfse + "Pedido", pedido.Elements()), new XElement(Nfse + "DataHora", DataHora(DateTime.Now))))));
        }

        /// <summary>
        /// Every Signature in the message must verify against the certificate in its KeyInfo.
        /// </summary>
        static bool AssinaturasConferem(string dados)
        {
            XmlDocument assinado = new XmlDocument();
            assinado.PreserveWhitespace = true;
            assinado.LoadXml(dados);
            foreach (XmlElement assinatura in assinado.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl))
            {
                SignedXml conferencia = new SignedXml(assinado);
                conferencia.LoadXml(assinatura);
                if (!conferencia.CheckSignature())
                    return false;
            }
            return true;
        }

        static string IdentificacaoRps(XElement identificacao)
        {
            return identificacao.Element(Nfse + "Numero").Value + "/" + identificacao.Element(Nfse + "Serie").Value + "/" + identificacao.Element(Nfse + "Tipo").Value;
        }

        static XElement ListaNfse(IEnumerable<Nota> lista)
        {
            return new XElement(Nfse + "ListaNfse", lista.Select(CompNfse));
        }

        /// <summary>
        /// The note in ABRASF 2.02 order: its own Numero, CodigoVerificacao and DataEmissao, the
        /// provider, then the declaration as the RPS declared it.
        /// </summary>
        static XElement CompNfse(Nota nota)
        {
            return new XElement(Nfse + "CompNfse", new XElement(Nfse + "Nfse", new XAttribute("versao", "2.02"),
                new XElement(Nfse + "InfNfse", new XAttribute("Id", "Nfse" + nota.Numero),
                    new XElement(Nfse + "Numero", nota.Numero),
                    new XElement(Nfse + "CodigoVerificacao", nota.CodigoVerificacao),
                    new XElement(Nfse + "DataEmissao", DataHora(nota.DataEmissao)),
                    new XElement(Nfse + "PrestadorServico", new XElement(Nfse + "IdentificacaoPrestador", nota.Declaracao.Element(Nfse + "Prestador").Elements())),
                    new XElement(Nfse + "DeclaracaoPrestacaoServico", nota.Declaracao))));
        }

        static XElement Mensagem(string codigo, string mensagem, string correcao)
        {
            return new XElement(Nfse + "ListaMensagemRetorno", new XElement(Nfse + "MensagemRetorno",
                new XElement(Nfse + "Codigo", codigo), new XElement(Nfse + "Mensagem", mensagem), new XElement(Nfse + "Correcao", correcao)));
        }

        static string Documento(string raiz, params object[] conteudo)
        {
            return new XElement(Nfse + raiz, conteudo).ToString(SaveOptions.DisableFormatting);
        }

        static string DataHora(DateTime momento)
        {
            return momento.ToString("yyyy-MM-ddTHH:mm:ss");
        }
    }
}
