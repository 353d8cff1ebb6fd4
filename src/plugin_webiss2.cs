/*
 * Carries the integrator's nfsetipos requests to a municipal NFS-e web service. Each operation
 * converts the request into the nfse_webiss2 types, serializes it, signs it where a certificate is
 * given, calls NfseWSService and returns the answer as XML text through the ref resposta argument.
 * Sending uses the batch operation, or the synchronous one when the prestador's EnvioSincrono
 * complement is sim. With consultaExpediente also sim, the synchronous reply is stored under
 * controle, and the three query methods read it back instead of calling the service. Replies are
 * read either through XmlSerializer and the Converte methods, or by tag name with answers built as
 * strings.
 */
using System;
using System.Text;
using System.Xml;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.IO;
using System.Xml.Serialization;
using proxy_webiss2;
using nfse_webiss2;
using Funcoes;
using System.Xml.Schema;

namespace plugins
{
    /// <summary>
    /// Implements nfsecomum.IPluginSolucao. The only mutable instance state is protocolo, which
    /// ConverteEnviarLoteRpsResposta sets; the other methods work on their arguments, the
    /// FunGenericas configuration lookups and the files under controle. Each public operation
    /// rewrites ServicePointManager.Expect100Continue and the server-certificate callback before
    /// calling the service, and those process-wide settings stay in force after the call returns.
    /// </summary>
    public class plugin_webiss2 : nfsecomum.IPluginSolucao
    {
        /// <summary>
        /// VERSAONOVA is what Versao reports to the caller; VERSAO is only written into the log
        /// line at the start of each operation.
        /// </summary>
        private const string VERSAONOVA = "11";
        private const string VERSAO = "v11 20/05/2025";

        #region Variaveis Globais

        /// <summary>
        /// Target namespace handed to ValidadorXml.ValidaXML, together with the nfse_webiss2.xsd
        /// schema name, when a request is checked before sending.
        /// </summary>
        private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
        /// <summary>
        /// Header XML sent as the first argument of every NfseWSService call. It declares version
        /// 2.02, the same value the batch converters write into LoteRps.versao, so header and body
        /// carry one version.
        /// </summary>
        private const string CABECALHO = "<cabecalho xmlns=\"http://www.abrasf.org.br/nfse.xsd\" versao=\"2.02\"><versaoDados>2.02</versaoDados></cabecalho>";

        /// <summary>
        /// Holds the last Protocolo seen by ConverteEnviarLoteRpsResposta. Because it is instance
        /// state, its value depends on which earlier call on this object ran that conversion.
        /// </summary>
        private String protocolo;
        #endregion
        #region Métodos da interface IPluginSolução
        /// <summary>
        /// Reports VERSAONOVA through the ref argument; nothing else is read or changed.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Returns the two endpoint addresses as literal text. Nothing in this class substitutes
        /// any part of the production address, and the url argument the other methods receive is
        /// used exactly as given.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "https://MUNICIPIOUF.webiss.com.br/ws/nfse.asmx";
            homologacao = "https://homologacao.webiss.com.br/ws/nfse.asmx";
        }

        /// <summary>
        /// Server-certificate callback installed on ServicePointManager. It logs the certificate
        /// subject and accepts the connection only when the TLS stack reported no policy error at
        /// all. A name mismatch, an untrusted chain or any other reported error therefore rejects
        /// the call.
        /// </summary>
        private static Boolean ValidaCertificado(Object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            nfsecomum.Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        //Chama o método BeltaroEnviarLoteRps ou BeltaroEnviarLoteRpsSincrono, dependendo da complementação da empresa 
        public void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, String url, X509Certificate2 certificado, ref String resposta)
        {
            // The switch is read per prestador from the ComplementoLote identification. Here the
            // value is lowercased but not trimmed, so a stored value of "sim " with a trailing
            // space keeps the asynchronous path; the query methods trim before comparing.
            string EnvioSincrono = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.CpfCnpj.Item, "EnvioSincrono");

            if (EnvioSincrono.ToLower() == "sim")
            {
                // Passes 1 and 1 for tentativas and intervalo and returns at once. The synchronous
                // method writes resposta itself, so nothing below runs in that mode.
                BeltaroEnviarLoteRpsSincrono(envio, url, certificado, 1, 1, ref resposta);
                return;
            }

            nfsecomum.Log.WriteLine("plugin_webiss2 BeltaroEnviarLoteRps " + VERSAO);
            
            // Builds the typed batch request. ConverteEnviarLoteRpsEnvio decides the value
            // rounding, the ISS rules and the Id prefixes that the signing step below depends on.
            EnviarLoteRpsEnvio enviarLoteRpsEnvio = ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio, envio);

            // Serializes into memory and decodes as UTF-8, so the request can be logged and
            // reloaded as an XmlDocument. The 512000 capacity is only the starting buffer size; a
            // MemoryStream created this way grows as needed.
            Stream streamXML = new MemoryStream(512000);
            XmlSerializer serial = new XmlSerializer(typeof(EnviarLoteRpsEnvio));
            serial.Serialize(streamXML, enviarLoteRpsEnvio);
            streamXML.Seek(0, SeekOrigin.Begin);
            byte[] buffer = new byte[streamXML.Length];
            streamXML.Read(buffer, 0, (int)streamXML.Length);
            String strEnvioXML = Encoding.UTF8.GetString(buffer);
            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + strEnvioXML);

            // Setting XmlResolver to null stops the document from fetching external DTDs or
            // entities while it loads.
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(strEnvioXML);
            if (certificado != null)
            {
                // Each InfDeclaracaoPrestacaoServico is signed before the LoteRps that contains
                // it. If the batch signature covers its content, signing the declarations
                // afterwards would change bytes inside an already computed digest, so this order
                // has to be kept. Both calls locate the element through its Id attribute, which
                // the converter fills with the InfDec and LoteRps prefixes.
                nfsecomum.AssinadorXml.AssinaXML(certificado, "InfDeclaracaoPrestacaoServico", "Id", null, ref xmlDoc);
                nfsecomum.AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref xmlDoc);
            }
            // The document is what gets sent, not the first serialized text. With a certificate it
            // carries the signatures; without one it is the same content serialized again,
            // unsigned.
            strEnvioXML = xmlDoc.OuterXml;
            nfsecomum.Log.WriteLine("ENVIO assinado\r\n" + strEnvioXML);

            // The schema check runs after signing, on the exact document that will be sent.
            nfsecomum.ValidadorXml.ValidaXML(NAMESPACE, "nfse_webiss2.xsd", xmlDoc);

            NfseWSService svcNFSe = new NfseWSService();
            svcNFSe.Url = url;
            // With Expect100Continue false, the HTTP POST carries its body at once instead of
            // first waiting for a 100 Continue answer. Like the callback on the next line, this is
            // a static ServicePointManager setting and applies to every later connection in the
            // process, not only to this service object.
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;

            // The client certificate is attached only for https addresses. An http url goes out
            // without it, though any XML signatures added above are still present.
            if (url.StartsWith("https"))
            {
                svcNFSe.ClientCertificates.Add(certificado);
            }

            // The service takes the header and the signed request as two strings and answers with
            // a string. No try surrounds the call, so a transport or SOAP failure raises out of
            // this method.
            string strRespostaXML = svcNFSe.RecepcionarLoteRps(CABECALHO, strEnvioXML);
            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + strRespostaXML);

            // This parse sits outside the try below, so a reply that is not well-formed XML raises
            // to the caller instead of becoming the E99 answer. doc then parses the same text
            // again inside the try.
            xmlDoc.LoadXml(strRespostaXML);

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            XmlNodeList nList = null;
            XmlNodeList nListNumeroLote = null;
            XmlNodeList nListDataRecebimento = null;
            XmlNodeList nListerro = null;

            try
            {
                doc.LoadXml(strRespostaXML);
                // The "*" namespace makes GetElementsByTagName match these local names in any
                // namespace and at any depth. The reply is therefore read without regard to how
                // the service nests or qualifies its elements.
                nList = doc.GetElementsByTagName("Protocolo", "*");
                nListNumeroLote = doc.GetElementsByTagName("NumeroLote", "*");
                nListDataRecebimento = doc.GetElementsByTagName("DataRecebimento", "*");
                nListerro = doc.GetElementsByTagName("MensagemRetorno", "*");

                // A Protocolo anywhere in the reply counts as success. The answer is rebuilt from
                // the first NumeroLote, DataRecebimento and Protocolo; if either of the other two
                // is absent, [0] yields null, InnerText throws, and the catch answers E99. When
                // neither Protocolo nor MensagemRetorno appears, resposta keeps whatever value the
                // caller passed in.
                if (nList != null && nList.Count > 0)
                {
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" + nListNumeroLote[0].InnerText + "</NumeroLote><DataRecebimento>" + nListDataRecebimento[0].InnerText + "</DataRecebimento><Protocolo>" + nList[0].InnerText + "</Protocolo></EnviarLoteRpsResposta>";
                }
                else if (nListerro != null && nListerro.Count > 0)
                {
                    // strRespostaXML is reused as the buffer for the rebuilt message list; the raw
                    // reply has already been logged above.
                    strRespostaXML = "";
                    foreach (XmlNode no in nListerro)
                    {
                        // Children are taken by position as Codigo, Mensagem and Correcao. Each is
                        // escaped with SecurityElement.Escape so characters such as < and & stay
                        // legal inside the new elements. A MensagemRetorno with fewer than three
                        // child nodes makes Item(2) null and lands in the catch.
                        strRespostaXML = strRespostaXML + "<MensagemRetorno><Codigo>" + System.Security.SecurityElement.Escape(no.ChildNodes.Item(0).InnerText) + "</Codigo><Mensagem>" + System.Security.SecurityElement.Escape(no.ChildNodes.Item(1).InnerText) + "</Mensagem><Correcao>" + System.Security.SecurityElement.Escape(no.ChildNodes.Item(2).InnerText) + "</Correcao></MensagemRetorno>";
                    }
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + strRespostaXML + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
            }
            catch (Exception e)
            {
                nfsecomum.Log.WriteLine("Nota com erro 2: catch: " + e.Message);
                // Any failure while reading the reply becomes a single E99 message, with the
                // exception text placed in Correcao as it is.
                resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Verficiar Log do integrador para identificar erro</Mensagem><Correcao>" + e.Message + "</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
            }
        }

        //Chama o método RecepcionarLoteRpsSincrono da Prefeitura, converte o retorno e grava um protocolo fictício no inteiro
        public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, String url, X509Certificate2 certificado, int tentativas, int intervalo, ref String resposta)
        {

            // Follows the same convert, serialize, sign and send steps as BeltaroEnviarLoteRps,
            // but calls the synchronous operation. The reply is then either stored on disk and
            // answered from, or rebuilt into a batch-style reply, depending on consultaExpediente.
            nfsecomum.Log.WriteLine("plugin_webiss2 BeltaroEnviarLoteRpsSincrono " + VERSAO);

            // The synchronous request type gets the same field mapping as the batch type, so a
            // field rule changed in one converter has to be changed in the other as well.
            EnviarLoteRpsSincronoEnvio enviarLoteRpsEnvio = ConverteEnviarLoteRpsSincronoEnvio(envio.EnviarLoteRpsEnvio, envio);

            Stream streamXML = new MemoryStream(512000);
            XmlSerializer serial = new XmlSerializer(typeof(EnviarLoteRpsSincronoEnvio));
            serial.Serialize(streamXML, enviarLoteRpsEnvio);
            streamXML.Seek(0, SeekOrigin.Begin);
            byte[] buffer = new byte[streamXML.Length];
            streamXML.Read(buffer, 0, (int)streamXML.Length);
            String strEnvioXML = Encoding.UTF8.GetString(buffer);
            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + strEnvioXML);

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(strEnvioXML);

            if (certificado != null)
            {
                nfsecomum.AssinadorXml.AssinaXML(certificado, "InfDeclaracaoPrestacaoServico", "Id", null, ref xmlDoc);
                nfsecomum.AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref xmlDoc);
            }

            strEnvioXML = xmlDoc.OuterXml;
            nfsecomum.Log.WriteLine("ENVIO assinado\r\n" + strEnvioXML);

            NfseWSService svcNFSe = new NfseWSService();
            svcNFSe.Url = url;
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;

            if (url.StartsWith("https"))
            {
                svcNFSe.ClientCertificates.Add(certificado);
            }

            // The reply text is logged raw, before any unescaping or trimming, so the log shows
            // exactly what the service sent.
            string strRespostaXML = svcNFSe.RecepcionarLoteRpsSincrono(CABECALHO, strEnvioXML);
            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + strRespostaXML);

            // As in the batch send, this parse runs outside any try. A reply that is not
            // well-formed XML raises to the caller before either branch below runs.
            xmlDoc.LoadXml(strRespostaXML);

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;

            // With consultaExpediente set to sim, the reply is kept on disk under three names: the
            // verification code, the RPS number.series.type, and the year-prefixed NFS-e number.
            // BeltaroConsultarLoteRps, BeltaroConsultarNfseRps and BeltaroConsultarNfse read these
            // files back instead of calling the service. The names built here and in those three
            // methods must stay in step, or every query answers with the missing-file message.
            if ((Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "consultaExpediente")).Trim().ToLower().Equals("sim"))
            {
                //Tratamento para erro de conteúdo
                if (strRespostaXML.Contains("&lt;") || strRespostaXML.Contains("&gt;"))
                {
                    // When the result document arrives as escaped text inside the reply element,
                    // turning &lt; and &gt; back into angle brackets makes it parseable. Other
                    // entities such as &amp; and &quot; are left as they are.
                    strRespostaXML = strRespostaXML.Replace("&lt;", "<").Replace("&gt;", ">");
                }

                // Cuts the text down to the EnviarLoteRpsSincronoResposta element, dropping any
                // wrapper text around it. The element must be present: otherwise IndexOf returns
                // -1 and Substring throws, and these lines are not inside the try below.
                int IndexInit = strRespostaXML.IndexOf("<EnviarLoteRpsSincronoResposta");
                strRespostaXML = strRespostaXML.Substring(IndexInit, strRespostaXML.Length - IndexInit);
                // 32 is the length of the closing tag </EnviarLoteRpsSincronoResposta>, so the cut
                // keeps the tag itself. LastIndexOf picks the final closing tag, so everything
                // between the first opening and the last closing tag is kept.
                int IndexEnd = strRespostaXML.LastIndexOf("</EnviarLoteRpsSincronoResposta>") + 32;
                strRespostaXML = strRespostaXML.Substring(0, IndexEnd);
                nfsecomum.Log.WriteLine("RESPOSTA TRATADA\r\n" + strRespostaXML);

                try
                {
                    XmlNodeList nListNumero = null;
                    XmlNodeList nListDataEmissao = null;
                    XmlNodeList nListCodigoVerificacao = null;
                    XmlNodeList nListerro = null;
                    doc.LoadXml(strRespostaXML);
                    nListNumero = doc.GetElementsByTagName("Numero", "*");
                    nListDataEmissao = doc.GetElementsByTagName("DataEmissao", "*");
                    nListCodigoVerificacao = doc.GetElementsByTagName("CodigoVerificacao", "*");
                    nListerro = doc.GetElementsByTagName("MensagemRetorno", "*");

                    // The lot number placed in the answer comes from the request, not from the
                    // reply.
                    string NumeroLote = envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote;

                    if (nListNumero != null && nListNumero.Count > 0)
                    {
                        // CodigoVerificacao is handed back as the Protocolo, and DataEmissao
                        // stands in as DataRecebimento. A later BeltaroConsultarLoteRps with this
                        // protocol opens the cnpj.CodigoVerificacao file written just below. An
                        // out-of-range [0] on an XmlNodeList yields null, so a reply that has
                        // Numero but no DataEmissao or CodigoVerificacao ends in the catch with
                        // E99.
                        resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" + NumeroLote + "</NumeroLote><DataRecebimento>"
                            + nListDataEmissao[0].InnerText + "</DataRecebimento><Protocolo>" + nListCodigoVerificacao[0].InnerText + "</Protocolo></EnviarLoteRpsResposta>";

                        // "controle" is a relative path, so the folder lives under the process's
                        // current directory. CaminhoControle resolves names against the same
                        // relative path.
                        if (!System.IO.Directory.Exists("controle"))
                            System.IO.Directory.CreateDirectory("controle");

                        // This first control file is read by BeltaroConsultarLoteRps. new
                        // StreamWriter(path) overwrites an existing file of the same name, so
                        // sending again with the same verification code replaces the stored reply.
                        string nomearq = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + nListCodigoVerificacao[0].InnerText;
                        // The stored text is the unescaped, trimmed reply. The readers repeat the
                        // unescape and cut, which leave this text as it is apart from dropping the
                        // line break that WriteLine appends. A name that CaminhoControle rejects
                        // throws here and ends in the catch as E99.
                        System.IO.StreamWriter arquivoProtocolo = new System.IO.StreamWriter(CaminhoControle(nomearq));
                        arquivoProtocolo.WriteLine(strRespostaXML);
                        arquivoProtocolo.Close();

                        //Destrincha xml e grava com o nome do RPS utilizado
                        string numero = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero;
                        string serie = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
                        sbyte tipo = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo;

                        if (!System.IO.Directory.Exists("controle"))
                            System.IO.Directory.CreateDirectory("controle");

                        // This second control file is read by BeltaroConsultarNfseRps, which
                        // builds the same cnpj.numero.serie.tipo name from its query. Tipo is an
                        // sbyte and appears as its decimal text, for example 1. Only the first RPS
                        // of the batch gets a file; other RPS in the same batch have none, and
                        // their file-based queries report the file as missing.
                        nomearq = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + numero + "." + serie + "." + tipo;
                        System.IO.StreamWriter arquivoRps = new System.IO.StreamWriter(CaminhoControle(nomearq));
                        arquivoRps.WriteLine(strRespostaXML);
                        arquivoRps.Close();                        

                        //destrincha xml e grava com o nome da NFSE (ano + número com zeros à esquerda)
                        // This third control file is read by BeltaroConsultarNfse through
                        // Faixa.NumeroNfseFinal, so that value must arrive in this same form. The
                        // year of DataEmissao is followed by the note number padded to 11 digits:
                        // Numero 123 becomes the four year digits plus "00000000123", 15
                        // characters in all. DateTime.Parse uses the current culture. A Numero
                        // longer than 11 digits is kept whole by PadLeft.
                        DateTime d = DateTime.Parse(nListDataEmissao[0].InnerText);
                        string ano = d.Year.ToString();
                        string nota = nListNumero[0].InnerText;
                        nota = nota.PadLeft(11, '0');
                        nota = ano + nota;

                        if (!System.IO.Directory.Exists("controle"))
                            System.IO.Directory.CreateDirectory("controle");

                        nomearq = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + nota;
                        System.IO.StreamWriter arquivoNfse = new System.IO.StreamWriter(CaminhoControle(nomearq));
                        arquivoNfse.WriteLine(strRespostaXML);
                        arquivoNfse.Close();
                    }
                    else
                    {
                        // Without a Numero the reply is treated as a rejection. Its
                        // MensagemRetorno entries are copied by position, or a fixed E99 is used
                        // when none exist, and no control file is written.
                        if (nListerro != null && nListerro.Count > 0)
                        {
                            strRespostaXML = "";
                            foreach (XmlNode no in nListerro)
                            {
                                strRespostaXML = strRespostaXML + "<MensagemRetorno><Codigo>" + System.Security.SecurityElement.Escape(no.ChildNodes.Item(0).InnerText) + "</Codigo><Mensagem>"
                                + System.Security.SecurityElement.Escape(no.ChildNodes.Item(1).InnerText) + "</Mensagem><Correcao>" + System.Security.SecurityElement.Escape(no.ChildNodes.Item(2).InnerText)
                                + "</Correcao></MensagemRetorno>";
                            }
                        }
                        else
                        {
                            strRespostaXML = "<MensagemRetorno><Codigo>E99</Codigo><Mensagem>Retorno vazio da prefeitura. Verifique o log.</Mensagem></MensagemRetorno>";
                        }
                        resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + strRespostaXML + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                    }

                }
                catch (Exception e)
                {
                    nfsecomum.Log.WriteLine("Nota com erro 2: catch: " + e.Message);
                    resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Verficiar Log do integrador para identificar erro</Mensagem><Correcao>" + e.Message + "</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }

            }

            else
            {
                // Used when consultaExpediente is not sim. Here the reply is neither unescaped nor
                // trimmed, so the tag lookups only see elements that arrive as real markup.
                // Content delivered as escaped text matches none of them and falls through to the
                // not-interpreted fallback, provided resposta started empty.
                XmlNodeList nList = null;
                XmlNodeList nListDataRecebimento = null;
                XmlNodeList nListerro = null;
                XmlNodeList nInfDec = null;
                try
                {
                    doc.LoadXml(strRespostaXML);
                    nList = doc.GetElementsByTagName("Protocolo", "*");
                    nListDataRecebimento = doc.GetElementsByTagName("DataRecebimento", "*");
                    nListerro = doc.GetElementsByTagName("MensagemRetorno", "*");
                    nInfDec = doc.GetElementsByTagName("InfDeclaracaoPrestacaoServico", "*");

                    if (nList != null && nList.Count > 0)
                    {
                        // In this branch NumeroLote is read from the reply, unlike the
                        // fictitious-protocol branch below, which copies it from the request.
                        XmlNodeList nListNumeroLote = doc.GetElementsByTagName("NumeroLote", "*");
                        resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" + nListNumeroLote[0].InnerText + "</NumeroLote><DataRecebimento>" + nListDataRecebimento[0].InnerText + "</DataRecebimento><Protocolo>" + nList[0].InnerText + "</Protocolo></EnviarLoteRpsResposta>";
                    }
                    else if (nInfDec != null && nInfDec.Count > 0)
                    {
                        //Cria protocolo fictício, através do Numero e Serie do RPS
                        string Numero = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero;
                        string Serie = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
                        string NumeroLote = envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
                        // If there is no Protocolo but the note itself is present, a protocol is
                        // made up from the first RPS as Numero.Serie, for example RPS 150 series A
                        // gives "150.A". BeltaroConsultarLoteRps sends any protocol containing a
                        // dot to the RPS query. DataRecebimento is still required here; without it
                        // [0] is null and the catch answers E99.
                        resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" + NumeroLote + "</NumeroLote><DataRecebimento>" + nListDataRecebimento[0].InnerText + "</DataRecebimento><Protocolo>" + Numero + "." + Serie + "</Protocolo></EnviarLoteRpsResposta>";
                    }
                    else if (nListerro != null && nListerro.Count > 0)
                    {
                        strRespostaXML = "";
                        foreach (XmlNode no in nListerro)
                        {
                            strRespostaXML = strRespostaXML + "<MensagemRetorno><Codigo>" + System.Security.SecurityElement.Escape(no.ChildNodes.Item(0).InnerText) + "</Codigo><Mensagem>" + System.Security.SecurityElement.Escape(no.ChildNodes.Item(1).InnerText) + "</Mensagem><Correcao>" + System.Security.SecurityElement.Escape(no.ChildNodes.Item(2).InnerText) + "</Correcao></MensagemRetorno>";
                        }
                        resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + strRespostaXML + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                    }
                    // Fallback for a reply that matched none of the three shapes. It relies on
                    // resposta arriving as an empty string; a caller that passes null or any other
                    // starting text gets that value back unchanged.
                    if (resposta == "")
                        resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Retorno da prefeitura não interpretado</Mensagem><Correcao>Favor verificar o log e consultar a nota no site da prefeitura</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
                catch (Exception e)
                {
                    // Logs the full exception with its stack trace, while the answer carries only
                    // the message.
                    nfsecomum.Log.WriteLine("ERRO: " + e.ToString());
                    resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Verficiar Log do integrador para identificar erro</Mensagem><Correcao>" + e.Message + "</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
            }
        }

        //Se a complementação selecionar como Sincrona:
        //Pega o xml da pasta server\controle\cnpj.protocolo e assume como retorno da prefeitura 
        //assim como no método BeltaroEnviarLoteRpsSincrono
        public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, String url, X509Certificate2 certificado, ref String resposta)
        {
            // There are three routes. Stored control files are used when both EnvioSincrono and
            // consultaExpediente are sim; the RPS query is used when the protocol contains a dot;
            // otherwise a real lot query goes to the service. The file route is checked first, so
            // a dotted protocol is looked up on disk when both flags are on.
            nfsecomum.Log.WriteLine("plugin_webiss2 BeltaroConsultarLoteRps " + VERSAO);
            // Both values are trimmed and lowercased before comparing, so " Sim " also turns the
            // file route on.
            if ((Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "EnvioSincrono")).Trim().ToLower().Equals("sim")
                && (Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "consultaExpediente")).Trim().ToLower().Equals("sim"))
            {
                string strRespostaXML = "";
                try
                {
                    if (!System.IO.Directory.Exists("controle"))
                        System.IO.Directory.CreateDirectory("controle");
                    // This is the same name as the first file written by
                    // BeltaroEnviarLoteRpsSincrono, where the protocol handed back was the
                    // CodigoVerificacao.
                    string nome = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarLoteRpsEnvio.Protocolo;
                    // Protocolo is used verbatim as part of the file name. A value that would lead
                    // out of controle makes CaminhoControle throw, and the catch below reports
                    // that as a missing file.
                    System.IO.StreamReader leitor = new System.IO.StreamReader(CaminhoControle(nome));

                    strRespostaXML = leitor.ReadToEnd();
                    leitor.Close();
                }
                catch (Exception e)
                {
                    // Any read failure, whether an absent file or a rejected name, answers
                    // Situacao 1 with an E99 message and stops.
                    resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin</Mensagem><Correcao>Arquivo inexistente na pasta controle</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                    return;
                }

                //Tratamento para erro de conteúdo
                if (strRespostaXML.Contains("&lt;") || strRespostaXML.Contains("&gt;"))
                {
                    // Turns escaped markup back into tags before the cut, the same way the
                    // synchronous send does before storing.
                    strRespostaXML = strRespostaXML.Replace("&lt;", "<").Replace("&gt;", ">");
                }

                // Same cut as at send time. These lines sit outside the try, so a stored file
                // lacking EnviarLoteRpsSincronoResposta raises to the caller.
                int IndexInit = strRespostaXML.IndexOf("<EnviarLoteRpsSincronoResposta");
                strRespostaXML = strRespostaXML.Substring(IndexInit, strRespostaXML.Length - IndexInit);
                int IndexEnd = strRespostaXML.LastIndexOf("</EnviarLoteRpsSincronoResposta>") + 32;
                strRespostaXML = strRespostaXML.Substring(0, IndexEnd);
                nfsecomum.Log.WriteLine("RESPOSTA TRATADA\r\n" + strRespostaXML);

                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    XmlNodeList nList = null;
                    doc.LoadXml(strRespostaXML);
                    // A Numero anywhere marks the stored reply as an issued note. Otherwise its
                    // MensagemRetorno entries are returned with Situacao 3.
                    nList = doc.GetElementsByTagName("Numero", "*");

                    if (nList != null && nList.Count > 0)
                    {
                        // MontaCompNfse rebuilds a CompNfse from the stored text by tag name; it
                        // is wrapped in ListaNfse with Situacao 4.
                        string compNfse = MontaCompNfse(strRespostaXML, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);
                        resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse>" + compNfse + "</ListaNfse></ConsultarLoteRpsResposta>";
                    }
                    else
                    {
                        XmlNodeList nListerro = doc.GetElementsByTagName("MensagemRetorno", "*");
                        strRespostaXML = "";
                        foreach (XmlNode no in nListerro)
                        {
                            strRespostaXML = strRespostaXML + "<MensagemRetorno><Codigo>" + System.Security.SecurityElement.Escape(no.ChildNodes.Item(0).InnerText) + "</Codigo><Mensagem>"
                            + System.Security.SecurityElement.Escape(no.ChildNodes.Item(1).InnerText) + "</Mensagem><Correcao>" + System.Security.SecurityElement.Escape(no.ChildNodes.Item(2).InnerText)
                            + "</Correcao></MensagemRetorno>";
                        }
                        resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>3</Situacao><ListaMensagemRetorno>" + strRespostaXML + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                    }

                }
                catch (Exception e)
                {
                    nfsecomum.Log.WriteLine("Nota com erro 2: catch");
                    // Unlike the send methods, this E99 carries e.ToString() in Correcao, stack
                    // trace included.
                    resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin</Mensagem><Correcao>" + e.ToString() + "</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                }
            }

            //Se o protocolo da consulta for no formato NUMERORPS.SERIERPS, busca NFSE
            else if (envio.ConsultarLoteRpsEnvio.Protocolo.Contains("."))
            {
                // Reached when at least one of the two flags is off, so BeltaroConsultarNfseRps
                // also skips its file route and queries the service. A protocol such as 150.A
                // becomes RPS 150, series A, type 1; 150.A.2 gives type 2.
                BeltaroConsultarNfseRps(ConverteBeltaroConsultarLoteRpsEnvio(envio), url, certificado, ref resposta);
                // The RPS-query answer is relabelled as a lot-query answer by string replacement,
                // which also adds the Situacao the caller expects.
                resposta = ConverteConsultarNfseRpsRespostaEmConsultarLoteRpsResposta(resposta);
            }

            //Se o protocolo da consulta for no formato NUMEROLOTE, busca Lote
            else
            {
                // Plain lot number: the typed request is serialized, checked against the schema
                // and sent, and the typed reply is mapped back by
                // ConverteConsultarLoteRpsResposta.
                ConsultarLoteRpsEnvio consultarLoteRpsEnvio = ConverteConsultarLoteRpsEnvio(envio.ConsultarLoteRpsEnvio);

                Stream streamXML = new MemoryStream(512000);
                XmlSerializer serial = new XmlSerializer(typeof(ConsultarLoteRpsEnvio));
                serial.Serialize(streamXML, consultarLoteRpsEnvio);
                streamXML.Seek(0, SeekOrigin.Begin);
                byte[] buffer = new byte[streamXML.Length];
                streamXML.Read(buffer, 0, (int)streamXML.Length);
                String strEnvioXML = Encoding.UTF8.GetString(buffer);
                nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + strEnvioXML);

                XmlDocument xmlDoc = new XmlDocument();
                // This request is not signed; AssinadorXml is called only by the two send methods
                // and the cancellation.
                xmlDoc.LoadXml(strEnvioXML);

                //Valida XML
                nfsecomum.ValidadorXml.ValidaXML(NAMESPACE, "nfse_webiss2.xsd", xmlDoc);

                NfseWSService svcNFSe = new NfseWSService();
                svcNFSe.Url = url;
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;

                if (url.StartsWith("https"))
                {
                    svcNFSe.ClientCertificates.Add(certificado);
                }

                string strRespostaXML = svcNFSe.ConsultarLoteRps(CABECALHO, strEnvioXML);
                nfsecomum.Log.WriteLine("RESPOSTA\r\n" + strRespostaXML);

                streamXML = new MemoryStream(512000);
                buffer = Encoding.UTF8.GetBytes(strRespostaXML);
                streamXML.Write(buffer, 0, buffer.Length);
                streamXML.Seek(0, SeekOrigin.Begin);
                serial = new XmlSerializer(typeof(ConsultarLoteRpsResposta));
                // Deserialization runs without a try. A reply that does not fit
                // ConsultarLoteRpsResposta, an empty string included, throws
                // InvalidOperationException to the caller.
                ConsultarLoteRpsResposta respostaWebISS = (ConsultarLoteRpsResposta)serial.Deserialize(streamXML);

                // The raw reply text is passed along so that error messages can be reread from the
                // XML, where code E178 changes the Situacao.
                nfsetipos.ConsultarLoteRpsResposta consultarLoteRpsResposta = ConverteConsultarLoteRpsResposta(respostaWebISS, strRespostaXML);
                streamXML = new MemoryStream(512000);
                serial = new XmlSerializer(typeof(nfsetipos.ConsultarLoteRpsResposta));
                // The converted object is serialized again to produce the caller's string. Only
                // this branch returns XmlSerializer output; the other two routes return hand-built
                // text.
                serial.Serialize(streamXML, consultarLoteRpsResposta);
                streamXML.Seek(0, SeekOrigin.Begin);
                buffer = new byte[streamXML.Length];
                streamXML.Read(buffer, 0, (int)streamXML.Length);
                resposta = Encoding.UTF8.GetString(buffer);
            }
        }

        /// <summary>
        /// Looks up a note by RPS number, series and type. The note comes either from the control
        /// file written by the synchronous send or from the service's ConsultarNfsePorRps
        /// operation. BeltaroConsultarLoteRps also calls this method, with a request rebuilt from a
        /// dotted protocol, and then renames its answer.
        /// </summary>
        public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, String url, X509Certificate2 certificado, ref String resposta)
        {
            nfsecomum.Log.WriteLine("plugin_webiss2 BeltaroConsultarNfseRps " + VERSAO);
            if ((Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, "EnvioSincrono")).Trim().ToLower().Equals("sim")
                && (Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, "consultaExpediente")).Trim().ToLower().Equals("sim"))
            {
                string strRespostaXML = "";
                try
                {
                    if (!System.IO.Directory.Exists("controle"))
                        System.IO.Directory.CreateDirectory("controle");
                    // Must match the second name written by BeltaroEnviarLoteRpsSincrono,
                    // cnpj.numero.serie.tipo, with Tipo written as its decimal number. RPS 150,
                    // series A, type 1 gives the CNPJ followed by .150.A.1.
                    string nome = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero + "." + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie + "." + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;
                    System.IO.StreamReader leitor = new System.IO.StreamReader(CaminhoControle(nome));

                    strRespostaXML = leitor.ReadToEnd();
                    leitor.Close();
                }
                catch (Exception e)
                {
                    // Any failure to open or read the file ends here with a fixed E99 and no
                    // service call. This answer has no Situacao element.
                    resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin</Mensagem><Correcao>Arquivo inexistente na pasta controle</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                    return;
                }

                //Tratamento para erro de conteúdo
                if (strRespostaXML.Contains("&lt;") || strRespostaXML.Contains("&gt;"))
                {
                    strRespostaXML = strRespostaXML.Replace("&lt;", "<").Replace("&gt;", ">");
                }

                // Same unescape and cut as the other readers, and likewise outside the try, so a
                // stored file without the synchronous reply element throws to the caller.
                int IndexInit = strRespostaXML.IndexOf("<EnviarLoteRpsSincronoResposta");
                strRespostaXML = strRespostaXML.Substring(IndexInit, strRespostaXML.Length - IndexInit);
                int IndexEnd = strRespostaXML.LastIndexOf("</EnviarLoteRpsSincronoResposta>") + 32;
                strRespostaXML = strRespostaXML.Substring(0, IndexEnd);
                nfsecomum.Log.WriteLine("RESPOSTA TRATADA\r\n" + strRespostaXML);

                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    XmlNodeList nList = null;

                    doc.LoadXml(strRespostaXML);
                    nList = doc.GetElementsByTagName("Numero", "*");

                    if (nList != null && nList.Count > 0)
                    {
                        // The CompNfse is placed directly under ConsultarNfseRpsResposta, with no
                        // ListaNfse wrapper, unlike the lot and range answers.
                        string compNfse = MontaCompNfse(strRespostaXML, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item);
                        resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + compNfse + "</ConsultarNfseRpsResposta>";
                    }
                    else
                    {
                        XmlNodeList nListerro = doc.GetElementsByTagName("MensagemRetorno", "*");
                        strRespostaXML = "";
                        foreach (XmlNode no in nListerro)
                        {
                            strRespostaXML = strRespostaXML + "<MensagemRetorno><Codigo>" + System.Security.SecurityElement.Escape(no.ChildNodes.Item(0).InnerText) + "</Codigo><Mensagem>"
                            + System.Security.SecurityElement.Escape(no.ChildNodes.Item(1).InnerText) + "</Mensagem><Correcao>" + System.Security.SecurityElement.Escape(no.ChildNodes.Item(2).InnerText)
                            + "</Correcao></MensagemRetorno>";

                        }
                        resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + strRespostaXML + "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                    }


                }
                catch (Exception e)
                {
                    nfsecomum.Log.WriteLine("Nota com erro 2: catch");
                    resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin</Mensagem><Correcao>" + e.ToString() + "</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                }
            }
            else
            {
                // Service route, taken when either flag is off.
                nfse_webiss2.ConsultarNfseRpsEnvio consultarNfseRpsEnvio = ConverteConsultarNfseRpsEnvio(envio.ConsultarNfseRpsEnvio);

                Stream streamXML = new MemoryStream(512000);
                XmlSerializer serial = new XmlSerializer(typeof(nfse_webiss2.ConsultarNfseRpsEnvio));
                serial.Serialize(streamXML, consultarNfseRpsEnvio);
                streamXML.Seek(0, SeekOrigin.Begin);
                byte[] buffer = new byte[streamXML.Length];
                streamXML.Read(buffer, 0, (int)streamXML.Length);
                String strEnvioXML = Encoding.UTF8.GetString(buffer);
                strEnvioXML = strEnvioXML.Replace("xmlns=\"http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd\"", "");
                strEnvioXML = strEnvioXML.Replace("xmlns=\"http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_consultar_nfse_rps_envio.xsd\"", "xmlns=\"http://www.abrasf.org.br/nfse\"");
                nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + strEnvioXML);

                XmlDocument xmlDoc = new XmlDocument();
                // The request is loaded only to confirm it is well-formed; LoadXml throws
                // otherwise. It is neither signed nor validated, and the string is sent as it is.
                xmlDoc.LoadXml(strEnvioXML);

                NfseWSService svcNFSe = new NfseWSService();
                svcNFSe.Url = url;
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;

                if (url.StartsWith("https"))
                {
                    svcNFSe.ClientCertificates.Add(certificado);
                }

                string strRespostaXML = svcNFSe.ConsultarNfsePorRps(CABECALHO, strEnvioXML);
                nfsecomum.Log.WriteLine("RESPOSTA\r\n" + strRespostaXML);

                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    XmlNodeList nList = null;
                    doc.LoadXml(strRespostaXML);
                    // Success here is judged by a CompNfse element, not by Numero as in the file
                    // route.
                    nList = doc.GetElementsByTagName("CompNfse", "*");

                    if (nList != null && nList.Count > 0)
                    {
                        resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + MontaCompNfse(strRespostaXML, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item) + "</ConsultarNfseRpsResposta>";
                    }
                    else
                    {
                        XmlNodeList nListerro = doc.GetElementsByTagName("MensagemRetorno", "*");
                        strRespostaXML = "";
                        foreach (XmlNode no in nListerro)
                        {
                            // Each child is null-checked, so a MensagemRetorno with fewer than
                            // three children yields empty Codigo, Mensagem or Correcao elements
                            // instead of falling into the catch.
                            string codigo = no.ChildNodes.Item(0) != null ? System.Security.SecurityElement.Escape(no.ChildNodes.Item(0).InnerText) : "";
                            string mensagem = no.ChildNodes.Item(1) != null ? System.Security.SecurityElement.Escape(no.ChildNodes.Item(1).InnerText) : "";
                            string correcao = no.ChildNodes.Item(2) != null ? System.Security.SecurityElement.Escape(no.ChildNodes.Item(2).InnerText) : "";
                            strRespostaXML = strRespostaXML + "<MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>"
                            + mensagem + "</Mensagem><Correcao>" + correcao
                            + "</Correcao></MensagemRetorno>";

                        }
                        resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + strRespostaXML + "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                    }
                }
                catch (Exception e)
                {
                    nfsecomum.Log.WriteLine("ERRO: " + e.ToString());
                    resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_ginfes</Mensagem><Correcao>" + e.Message + "</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                }
            }
        }

        /// <summary>
        /// Range query. The file route uses only Faixa.NumeroNfseFinal, so it returns the one
        /// stored note whose year-prefixed number equals that value, whatever NumeroNfseInicial
        /// says. The service route sends the whole range and the page number.
        /// </summary>
        public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, String url, X509Certificate2 certificado, ref String resposta)
        {
            nfsecomum.Log.WriteLine("plugin_webiss2 BeltaroConsultarNfse " + VERSAO);
            if ((Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, "EnvioSincrono")).Trim().ToLower().Equals("sim")
                && (Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, "consultaExpediente")).Trim().ToLower().Equals("sim"))
            {
                string strRespostaXML = "";
                try
                {
                    if (!System.IO.Directory.Exists("controle"))
                        System.IO.Directory.CreateDirectory("controle");
                    // The file name is cnpj.NumeroNfseFinal. The final number must arrive in the
                    // same form the synchronous send used: four year digits followed by the number
                    // padded to eleven digits, for example the year and then 00000000123.
                    string nome = envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal;
                    System.IO.StreamReader leitor = new System.IO.StreamReader(CaminhoControle(nome));

                    strRespostaXML = leitor.ReadToEnd();
                    leitor.Close();
                }
                catch (Exception e)
                {
                    // A missing file or a rejected name ends the query here without calling the
                    // service.
                    resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin</Mensagem><Correcao>Arquivo inexistente na pasta controle</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
                    return;
                }

                //Tratamento para erro de conteúdo
                if (strRespostaXML.Contains("&lt;") || strRespostaXML.Contains("&gt;"))
                {
                    strRespostaXML = strRespostaXML.Replace("&lt;", "<").Replace("&gt;", ">");
                }
                int IndexInit = strRespostaXML.IndexOf("<EnviarLoteRpsSincronoResposta");
                strRespostaXML = strRespostaXML.Substring(IndexInit, strRespostaXML.Length - IndexInit);
                int IndexEnd = strRespostaXML.LastIndexOf("</EnviarLoteRpsSincronoResposta>") + 32;
                strRespostaXML = strRespostaXML.Substring(0, IndexEnd);
                nfsecomum.Log.WriteLine("RESPOSTA TRATADA\r\n" + strRespostaXML);

                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    XmlNodeList nList = null;

                    doc.LoadXml(strRespostaXML);
                    nList = doc.GetElementsByTagName("Numero", "*");

                    if (nList != null && nList.Count > 0)
                    {
                        string compNfse = MontaCompNfse(strRespostaXML, envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item);
                        // Unlike the lot answer, no Situacao is added; the single CompNfse goes
                        // inside ListaNfse.
                        resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse>" + compNfse + "</ListaNfse></ConsultarNfseFaixaResposta>";
                    }
                    else
                    {
                        XmlNodeList nListerro = doc.GetElementsByTagName("MensagemRetorno", "*");
                        strRespostaXML = "";
                        foreach (XmlNode no in nListerro)
                        {
                            strRespostaXML = strRespostaXML + "<MensagemRetorno><Codigo>" + System.Security.SecurityElement.Escape(no.ChildNodes.Item(0).InnerText) + "</Codigo><Mensagem>"
                            + System.Security.SecurityElement.Escape(no.ChildNodes.Item(1).InnerText) + "</Mensagem><Correcao>" + System.Security.SecurityElement.Escape(no.ChildNodes.Item(2).InnerText)
                            + "</Correcao></MensagemRetorno>";

                        }
                        resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + strRespostaXML + "</ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
                    }


                }
                catch (Exception e)
                {
                    nfsecomum.Log.WriteLine("Nota com erro 2: catch");
                    resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin</Mensagem><Correcao>" + e.ToString() + "</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
                }
            }
            else
            {
                // Service route for a range: the Faixa bounds and Pagina are copied as given.
                nfse_webiss2.ConsultarNfseFaixaEnvio consultarNfseEnvio = ConverteConsultarNfseEnvio(envio.ConsultarNfseFaixaEnvio);

                Stream streamXML = new MemoryStream(512000);
                XmlSerializer serial = new XmlSerializer(typeof(nfse_webiss2.ConsultarNfseFaixaEnvio));
                serial.Serialize(streamXML, consultarNfseEnvio);
                streamXML.Seek(0, SeekOrigin.Begin);
                byte[] buffer = new byte[streamXML.Length];
                streamXML.Read(buffer, 0, (int)streamXML.Length);
                String strEnvioXML = Encoding.UTF8.GetString(buffer);
                // Same namespace rewriting as the RPS query, but matching the range-request
                // namespace in the second replacement.
                strEnvioXML = strEnvioXML.Replace("xmlns=\"http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd\"", "");
                strEnvioXML = strEnvioXML.Replace("xmlns=\"http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_consultar_nfse_envio.xsd\"", "xmlns=\"http://www.abrasf.org.br/nfse\"");

                nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + strEnvioXML);

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(strEnvioXML);

                NfseWSService svcNFSe = new NfseWSService();
                svcNFSe.Url = url;
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;

                if (url.StartsWith("https"))
                {
                    svcNFSe.ClientCertificates.Add(certificado);
                }

                string strRespostaXML = svcNFSe.ConsultarNfsePorFaixa(CABECALHO, strEnvioXML);
                nfsecomum.Log.WriteLine("RESPOSTA\r\n" + strRespostaXML);

                streamXML = new MemoryStream(512000);
                buffer = Encoding.UTF8.GetBytes(strRespostaXML);
                streamXML.Write(buffer, 0, buffer.Length);
                streamXML.Seek(0, SeekOrigin.Begin);
                serial = new XmlSerializer(typeof(ConsultarNfseFaixaResposta));
                // As in the lot query, deserialization is unguarded. A reply outside the
                // ConsultarNfseFaixaResposta shape raises to the caller.
                ConsultarNfseFaixaResposta respostaWebISS = (ConsultarNfseFaixaResposta)serial.Deserialize(streamXML);

                // Only the first note of the returned list survives this conversion.
                nfsetipos.ConsultarNfseFaixaResposta consultarNfseFaixaResposta = ConverteConsultarNfseResposta(respostaWebISS);
                streamXML = new MemoryStream(512000);
                serial = new XmlSerializer(typeof(nfsetipos.ConsultarNfseFaixaResposta));
                serial.Serialize(streamXML, consultarNfseFaixaResposta);
                streamXML.Seek(0, SeekOrigin.Begin);
                buffer = new byte[streamXML.Length];
                streamXML.Read(buffer, 0, (int)streamXML.Length);
                resposta = Encoding.UTF8.GetString(buffer);
                nfsecomum.Log.WriteLine("RESPOSTA convertida\r\n" + strRespostaXML);
            }
        }

        /// <summary>
        /// Cancels a note. It converts and serializes the request, rewrites the namespace
        /// declarations, signs InfPedidoCancelamento when a certificate is given, sends the result
        /// with CancelarNfse and builds the answer through ConverteCancelarNfseRespostaOrig.
        /// </summary>
        public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref String resposta)
        {
            nfsecomum.Log.WriteLine("plugin_webiss2 BeltaroCancelarNfse " + VERSAO);

            nfse_webiss2.CancelarNfseEnvio cancelarNfseEnvio = ConverteCancelarNfseEnvio(envio.CancelarNfseEnvio);

            Stream streamXML = new MemoryStream(512000);
            XmlSerializer serial = new XmlSerializer(typeof(nfse_webiss2.CancelarNfseEnvio));
            serial.Serialize(streamXML, cancelarNfseEnvio);
            streamXML.Seek(0, SeekOrigin.Begin);
            byte[] buffer = new byte[streamXML.Length];
            streamXML.Read(buffer, 0, (int)streamXML.Length);
            String strEnvioXML = Encoding.UTF8.GetString(buffer);
            strEnvioXML = strEnvioXML.Replace("xmlns=\"http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd\"", "");
            strEnvioXML = strEnvioXML.Replace("xmlns=\"http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_cancelar_nfse_envio.xsd\"", "xmlns=\"http://www.abrasf.org.br/nfse\"");
            // Removes every empty xmlns="" declaration. Elements that carried one then fall into
            // the default namespace of the nearest ancestor that declares one.
            strEnvioXML = strEnvioXML.Replace(" xmlns=\"\"", "");
            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + strEnvioXML);

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(strEnvioXML);

            //Confere se há a necessidade de assinatura do XML e envia o XML para a prefeitura
            if (certificado != null)
            {
                // The signature is placed by Id on InfPedidoCancelamento, whose Id
                // ConverteCancelarNfseEnvio copies unchanged from the caller's request.
                nfsecomum.AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref xmlDoc);
                // strEnvioXML is refreshed from the document only after signing. Without a
                // certificate, the string sent is the rewritten serializer output, not a
                // reserialization of xmlDoc.
                strEnvioXML = xmlDoc.OuterXml;
            }

            nfsecomum.Log.WriteLine("ENVIO assinado\r\n" + strEnvioXML);

            NfseWSService svcNFSe = new NfseWSService();
            svcNFSe.Url = url;
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;

            if (url.StartsWith("https"))
            {
                svcNFSe.ClientCertificates.Add(certificado);
            }

            string strRespostaXML = svcNFSe.CancelarNfse(CABECALHO, strEnvioXML);
            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + strRespostaXML);

            // Success or failure is judged from the reply by tag name, but the success content is
            // built from the request.
            resposta = ConverteCancelarNfseRespostaOrig(strRespostaXML, envio);

            nfsecomum.Log.WriteLine("RESPOSTA convertida\r\n" + resposta);
        }

        /// <summary>
        /// Returns whatever nfsecomum.Rotinas.OperacaoNaoImplementada produces for this operation
        /// name; no service call is made.
        /// </summary>
        private string ConsultarSituacaoLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, String url, X509Certificate2 certificado)
        {
            return nfsecomum.Rotinas.OperacaoNaoImplementada("ConsultarSituacaoLoteRps");
        }
        #endregion

        #region Métodos auxiliares
        /// <summary>
        /// Maps the integrator's batch request into the service's typed LoteRps, one
        /// tcDeclaracaoPrestacaoServico per RPS. Besides copying fields, it rounds money values to
        /// two decimals and decides ValorIss and Aliquota from IssRetido, OptanteSimplesNacional
        /// and configuration. It also fills MunicipioIncidencia for some ExigibilidadeISS codes,
        /// and copies the tomador's municipal registration only for a tomador in the same
        /// municipality.
        /// </summary>
        private EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.EnviarLoteRpsEnvio orig, nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            // Read once per batch, from the LoteRps CNPJ. naoEnviaAliquotaSN, by contrast, is
            // looked up inside the loop for every RPS, using the ComplementoLote CNPJ.
            string regimeEspecialTributacaoOriginal = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "regimeEspecialTributacao");

            EnviarLoteRpsEnvio dest = new EnviarLoteRpsEnvio();
            dest.LoteRps = new tcLoteRps();
            // These prefixes produce the Id values the send methods pass to AssinaXML. Lot Id 7
            // becomes LoteRps7, and each declaration's Id is InfDec plus its RPS number, for
            // example InfDec150, so two RPS with the same number in one batch share a declaration
            // Id.
            dest.LoteRps.Id = "LoteRps" + orig.LoteRps.Id;
            dest.LoteRps.NumeroLote = orig.LoteRps.NumeroLote;
            dest.LoteRps.CpfCnpj = new tcCpfCnpj();
            dest.LoteRps.CpfCnpj.ItemElementName = orig.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj;
            dest.LoteRps.CpfCnpj.Item = orig.LoteRps.CpfCnpj.Item;
            dest.LoteRps.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.LoteRps.QuantidadeRps;
            dest.LoteRps.versao = "2.02";

            // The array is sized by QuantidadeRps, not by the source list length.
            // orig.LoteRps.ListaRps must hold at least that many entries; extra source entries are
            // ignored, and QuantidadeRps 0 gives an empty list.
            dest.LoteRps.ListaRps = new tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];

            for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
            {
                dest.LoteRps.ListaRps[i] = new tcDeclaracaoPrestacaoServico();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps = new tcInfRps();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico = new tcDadosServico();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Prestador = new tcIdentificacaoPrestador();

                tcInfRps destinoRps = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                tcInfDeclaracaoPrestacaoServico destinoDecl = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                tcDadosServico destinoServico = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico;
                tcIdentificacaoPrestador destinoPrestador = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Prestador;

                nfsetipos.tcInfRps origemRps = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                nfsetipos.tcInfDeclaracaoPrestacaoServico origemDecl = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                destinoDecl.Competencia = origemDecl.Competencia;
                destinoDecl.Id = "InfDec" + origemRps.IdentificacaoRps.Numero;
                nfsetipos.tcDadosServico origemServico = origemDecl.Servico;

                destinoRps.Id = "Rps" + origemRps.Id;

                destinoRps.IdentificacaoRps = new tcIdentificacaoRps();
                destinoRps.IdentificacaoRps.Numero = origemRps.IdentificacaoRps.Numero;
                destinoRps.IdentificacaoRps.Serie = origemRps.IdentificacaoRps.Serie;
                destinoRps.IdentificacaoRps.Tipo = origemRps.IdentificacaoRps.Tipo;

                destinoRps.DataEmissao = origemRps.DataEmissao;

                destinoServico.ExigibilidadeISS = origemServico.ExigibilidadeISS;

                // For ExigibilidadeISS 1, 6 or 7, the service's CodigoMunicipio is sent as
                // MunicipioIncidencia. For any other value, MunicipioIncidencia stays unspecified.
                if (origemServico.ExigibilidadeISS == 1 || origemServico.ExigibilidadeISS == 6 || origemServico.ExigibilidadeISS == 7)
                {
                    destinoServico.MunicipioIncidenciaSpecified = true;
                    destinoServico.MunicipioIncidencia = origemServico.CodigoMunicipio;
                }

                if (origemDecl.RegimeEspecialTributacaoSpecified) // se opção RegimeEspecialTributacao for reportada na nota, continue
                {
                    destinoDecl.RegimeEspecialTributacaoSpecified = origemDecl.RegimeEspecialTributacaoSpecified;
                    destinoDecl.RegimeEspecialTributacao = origemDecl.RegimeEspecialTributacao;
                }
                // The configured regimeEspecialTributacao wins over the note's value whenever it
                // parses as an sbyte: "6" sends 6, even if the note said otherwise. A value that
                // does not parse, such as "x" or "300", leaves the note's setting, or none, in
                // place.
                if (!string.IsNullOrEmpty(regimeEspecialTributacaoOriginal)) // se opção RegimeEspecialTributacao for cadastrado no string de parâmetro, enviar valor no string
                {
                    sbyte res;
                    bool ok = sbyte.TryParse(regimeEspecialTributacaoOriginal, out res);
                    if (ok)
                    {
                        destinoDecl.RegimeEspecialTributacaoSpecified = true;
                        destinoDecl.RegimeEspecialTributacao = res;
                    }
                }

                destinoDecl.OptanteSimplesNacional = origemDecl.OptanteSimplesNacional;
                destinoDecl.IncentivoFiscal = origemDecl.IncentivoFiscal;

                destinoRps.Status = origemRps.Status;

                if (origemRps.RpsSubstituido != null)
                {
                    destinoRps.RpsSubstituido = new tcIdentificacaoRps();
                    destinoRps.RpsSubstituido.Numero = origemRps.RpsSubstituido.Numero;
                    destinoRps.RpsSubstituido.Serie = origemRps.RpsSubstituido.Serie;
                    destinoRps.RpsSubstituido.Tipo = origemRps.RpsSubstituido.Tipo;
                }

                destinoServico.Valores = new tcValoresDeclaracaoServico();

                tcValoresDeclaracaoServico destinoValores = destinoServico.Valores;
                nfsetipos.tcValoresDeclaracaoServico origemValores = origemServico.Valores;

                // ToString("n2") followed by Convert.ToDecimal rounds to two decimals. Both steps
                // use the current culture, so the group separators that n2 writes are read back
                // correctly: 1234.567 becomes 1234.57.
                destinoValores.ValorServicos = Convert.ToDecimal(origemValores.ValorServicos.ToString("n2"));
                destinoValores.ValorDeducoes = Convert.ToDecimal(origemValores.ValorDeducoes.ToString("n2"));
                destinoValores.ValorDeducoesSpecified = true;
                destinoValores.ValorPis = Convert.ToDecimal(origemValores.ValorPis.ToString("n2"));
                destinoValores.ValorPisSpecified = true;
                destinoValores.ValorCofins = Convert.ToDecimal(origemValores.ValorCofins.ToString("n2"));
                destinoValores.ValorCofinsSpecified = true;
                destinoValores.ValorInss = Convert.ToDecimal(origemValores.ValorInss.ToString("n2"));
                destinoValores.ValorInssSpecified = true;
                destinoValores.ValorIr = Convert.ToDecimal(origemValores.ValorIr.ToString("n2"));
                destinoValores.ValorIrSpecified = true;
                destinoValores.ValorCsll = Convert.ToDecimal(origemValores.ValorCsll.ToString("n2"));
                destinoValores.ValorCsllSpecified = true;

                destinoServico.IssRetido = origemServico.IssRetido;

                // For OptanteSimplesNacional 1, a prestador registered under that municipality
                // code, and a note with ValorIss 0, ISS is (ValorServicos − ValorDeducoes −
                // DescontoIncondicionado − DescontoCondicionado) × Aliquota / 100. Example: 1000 −
                // 0 − 50 − 0 = 950, and 950 × 2 / 100 = 19.00. The municipality comes from
                // ComplementoLote, not from the RPS.
                if (destinoDecl.OptanteSimplesNacional == 1 && envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio == 5103403
                    && orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss == 0)
                {

                    //vamos calcular o ISS
                    destinoValores.ValorIss = Convert.ToDecimal(((origemValores.ValorServicos - origemValores.ValorDeducoes - origemValores.DescontoIncondicionado - origemValores.DescontoCondicionado) * origemValores.Aliquota / 100).ToString("n2"));
                    destinoValores.ValorIssSpecified = true;
                }
                else
                {
                    destinoValores.ValorIss = Convert.ToDecimal(origemValores.ValorIss.ToString("n2"));
                    destinoValores.ValorIssSpecified = origemValores.ValorIssSpecified;
                }

                destinoValores.OutrasRetencoes = Convert.ToDecimal(origemValores.OutrasRetencoes.ToString("n2"));
                destinoValores.OutrasRetencoesSpecified = true;
                destinoValores.Aliquota = origemValores.Aliquota;
                destinoValores.AliquotaSpecified = origemValores.AliquotaSpecified;

                // This step runs after the computation above and fixes the final ValorIss. With
                // IssRetido 1 the value is cleared and left out; otherwise it is rounded again and
                // always marked specified. The ValorIssSpecified copied from the source two steps
                // earlier therefore never reaches the request.
                if (origemServico.IssRetido == 1)
                {
                    destinoValores.ValorIss = 0m;
                    destinoValores.ValorIssSpecified = false;
                }
                else
                {
                    destinoValores.ValorIss = Convert.ToDecimal(destinoValores.ValorIss.ToString("n2"));
                    destinoValores.ValorIssSpecified = true;
                }

                // IssRetido 1 also sets ResponsavelRetencao to 1. For any other IssRetido value,
                // that field stays unspecified.
                if (origemServico.IssRetido == 1)
                {
                    destinoServico.ResponsavelRetencaoSpecified = true;
                    destinoServico.ResponsavelRetencao = 1; // fonte retentora e tomador
                }

                //Prefeitura reclama caso envie alíquota para prestador em SN
                string naoEnviaAliquotaSN = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.CpfCnpj.Item, "naoEnviaAliquotaSN");
                // This runs after the IssRetido rules. For OptanteSimplesNacional 2 with
                // naoEnviaAliquotaSN set to sim, in any letter case, it clears ValorIss and
                // Aliquota even when a value was computed or copied above. Moved earlier, the
                // IssRetido step would set ValorIssSpecified back to true.
                if (naoEnviaAliquotaSN.Equals("sim", StringComparison.OrdinalIgnoreCase) && origemDecl.OptanteSimplesNacional == 2)
                {
                    destinoValores.ValorIss = 0m;
                    destinoValores.ValorIssSpecified = false;
                    destinoValores.Aliquota = 0m;
                    destinoValores.AliquotaSpecified = false;
                }

                destinoValores.DescontoCondicionado = Convert.ToDecimal(origemValores.DescontoCondicionado.ToString("n2"));
                destinoValores.DescontoCondicionadoSpecified = true;
                destinoValores.DescontoIncondicionado = Convert.ToDecimal(origemValores.DescontoIncondicionado.ToString("n2"));
                destinoValores.DescontoIncondicionadoSpecified = true;

                destinoServico.ItemListaServico = origemServico.ItemListaServico;
                destinoServico.CodigoCnaeSpecified = origemServico.CodigoCnaeSpecified;
                destinoServico.CodigoCnae = origemServico.CodigoCnae;
                destinoServico.CodigoTributacaoMunicipio = origemServico.CodigoTributacaoMunicipio;
                destinoServico.Discriminacao = origemServico.Discriminacao;
                destinoServico.CodigoMunicipio = origemServico.CodigoMunicipio;

                // The prestador inside each declaration takes its CPF or CNPJ from the lot header;
                // its municipal registration comes from the RPS itself.
                destinoPrestador.CpfCnpj = new tcCpfCnpj();
                destinoPrestador.CpfCnpj.ItemElementName = orig.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj;
                destinoPrestador.CpfCnpj.Item = orig.LoteRps.CpfCnpj.Item;
                destinoPrestador.InscricaoMunicipal = origemDecl.Prestador.InscricaoMunicipal;

                if (origemDecl.Tomador != null)
                {
                    dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Tomador = new tcDadosTomador();

                    tcDadosTomador destinoTomador = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Tomador;
                    nfsetipos.tcDadosTomador origemTomador = origemDecl.Tomador;

                    if (origemTomador.IdentificacaoTomador != null)
                    {
                        destinoTomador.IdentificacaoTomador = new tcIdentificacaoTomador();

                        if (origemTomador.IdentificacaoTomador.CpfCnpj != null)
                        {
                            destinoTomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                            destinoTomador.IdentificacaoTomador.CpfCnpj.ItemElementName = origemTomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj;
                            destinoTomador.IdentificacaoTomador.CpfCnpj.Item = origemTomador.IdentificacaoTomador.CpfCnpj.Item;
                        }

                        // The tomador's InscricaoMunicipal is sent only when the tomador has an
                        // address whose CodigoMunicipio equals the prestador's municipality from
                        // ComplementoLote. A tomador without an address, or from another
                        // municipality, goes without it.
                        if (origemTomador.Endereco != null && envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio == origemTomador.Endereco.CodigoMunicipio)
                            destinoTomador.IdentificacaoTomador.InscricaoMunicipal = origemTomador.IdentificacaoTomador.InscricaoMunicipal;
                    }
                    destinoTomador.RazaoSocial = origemTomador.RazaoSocial;
                    if (origemTomador.Endereco != null)
                    {
                        destinoTomador.Endereco = new tcEndereco();
                        if (origemTomador.Endereco.Endereco != null) destinoTomador.Endereco.Endereco = origemTomador.Endereco.Endereco;
                        if (origemTomador.Endereco.Numero != null) destinoTomador.Endereco.Numero = origemTomador.Endereco.Numero;
                        if (origemTomador.Endereco.Complemento != null) destinoTomador.Endereco.Complemento = origemTomador.Endereco.Complemento;
                        if (origemTomador.Endereco.Bairro != null) destinoTomador.Endereco.Bairro = origemTomador.Endereco.Bairro;
                        // CodigoMunicipioSpecified comes from the source, so an unspecified
                        // tomador municipality is omitted from the request.
                        destinoTomador.Endereco.CodigoMunicipioSpecified = origemTomador.Endereco.CodigoMunicipioSpecified;
                        destinoTomador.Endereco.CodigoMunicipio = origemTomador.Endereco.CodigoMunicipio;
                        if (origemTomador.Endereco.Uf != null) destinoTomador.Endereco.Uf = origemTomador.Endereco.Uf;
                        if (origemTomador.Endereco.Cep != null) destinoTomador.Endereco.Cep = origemTomador.Endereco.Cep;
                    }
                    if (origemTomador.Contato != null)
                    {
                        destinoTomador.Contato = new tcContato();
                        destinoTomador.Contato.Telefone = origemTomador.Contato.Telefone;
                        destinoTomador.Contato.Email = origemTomador.Contato.Email;
                    }
                }
            }

            return dest;
        }

        /// <summary>
        /// Same mapping as ConverteEnviarLoteRpsEnvio, producing the synchronous request type. The
        /// two bodies have to keep identical rules, since EnvioSincrono decides which one runs for
        /// a given prestador.
        /// </summary>
        private EnviarLoteRpsSincronoEnvio ConverteEnviarLoteRpsSincronoEnvio(nfsetipos.EnviarLoteRpsEnvio orig, nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            string regimeEspecialTributacaoOriginal = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "regimeEspecialTributacao");

            EnviarLoteRpsSincronoEnvio dest = new EnviarLoteRpsSincronoEnvio();
            dest.LoteRps = new tcLoteRps();
            dest.LoteRps.Id = "LoteRps" + orig.LoteRps.Id;
            dest.LoteRps.NumeroLote = orig.LoteRps.NumeroLote;
            dest.LoteRps.CpfCnpj = new tcCpfCnpj();
            dest.LoteRps.CpfCnpj.ItemElementName = orig.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj;
            dest.LoteRps.CpfCnpj.Item = orig.LoteRps.CpfCnpj.Item;
            dest.LoteRps.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.LoteRps.QuantidadeRps;
            dest.LoteRps.versao = "2.02";
            // Sized by QuantidadeRps, as in the batch converter; the source list must hold at
            // least that many RPS.
            dest.LoteRps.ListaRps = new tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];

            for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
            {
                dest.LoteRps.ListaRps[i] = new tcDeclaracaoPrestacaoServico();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps = new tcInfRps();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico = new tcDadosServico();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Prestador = new tcIdentificacaoPrestador();

                tcInfRps destinoRps = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                tcInfDeclaracaoPrestacaoServico destinoDecl = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                tcDadosServico destinoServico = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico;
                tcIdentificacaoPrestador destinoPrestador = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Prestador;

                nfsetipos.tcInfRps origemRps = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                nfsetipos.tcInfDeclaracaoPrestacaoServico origemDecl = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                destinoDecl.Competencia = origemDecl.Competencia;
                destinoDecl.Id = "InfDec" + origemRps.IdentificacaoRps.Numero;
                nfsetipos.tcDadosServico origemServico = origemDecl.Servico;

                destinoRps.Id = "Rps" + origemRps.Id;

                destinoRps.IdentificacaoRps = new tcIdentificacaoRps();
                destinoRps.IdentificacaoRps.Numero = origemRps.IdentificacaoRps.Numero;
                destinoRps.IdentificacaoRps.Serie = origemRps.IdentificacaoRps.Serie;
                destinoRps.IdentificacaoRps.Tipo = origemRps.IdentificacaoRps.Tipo;

                destinoRps.DataEmissao = origemRps.DataEmissao;

                destinoServico.ExigibilidadeISS = origemServico.ExigibilidadeISS;

                if (origemServico.ExigibilidadeISS == 1 || origemServico.ExigibilidadeISS == 6 || origemServico.ExigibilidadeISS == 7)
                {
                    destinoServico.MunicipioIncidenciaSpecified = true;
                    destinoServico.MunicipioIncidencia = origemServico.CodigoMunicipio;
                }

                if (origemDecl.RegimeEspecialTributacaoSpecified) // se opção RegimeEspecialTributacao for reportada na nota, continue
                {
                    destinoDecl.RegimeEspecialTributacaoSpecified = origemDecl.RegimeEspecialTributacaoSpecified;
                    destinoDecl.RegimeEspecialTributacao = origemDecl.RegimeEspecialTributacao;
                }
                if (!string.IsNullOrEmpty(regimeEspecialTributacaoOriginal)) // se opção RegimeEspecialTributacao for cadastrado no string de parâmetro, enviar valor no string
                {
                    sbyte res;
                    bool ok = sbyte.TryParse(regimeEspecialTributacaoOriginal, out res);
                    if (ok)
                    {
                        destinoDecl.RegimeEspecialTributacaoSpecified = true;
                        destinoDecl.RegimeEspecialTributacao = res;
                    }
                }

                destinoDecl.OptanteSimplesNacional = origemDecl.OptanteSimplesNacional;
                destinoDecl.IncentivoFiscal = origemDecl.IncentivoFiscal;

                destinoRps.Status = origemRps.Status;

                if (origemRps.RpsSubstituido != null)
                {
                    destinoRps.RpsSubstituido = new tcIdentificacaoRps();
                    destinoRps.RpsSubstituido.Numero = origemRps.RpsSubstituido.Numero;
                    destinoRps.RpsSubstituido.Serie = origemRps.RpsSubstituido.Serie;
                    destinoRps.RpsSubstituido.Tipo = origemRps.RpsSubstituido.Tipo;
                }

                destinoServico.Valores = new tcValoresDeclaracaoServico();

                tcValoresDeclaracaoServico destinoValores = destinoServico.Valores;
                nfsetipos.tcValoresDeclaracaoServico origemValores = origemServico.Valores;

                destinoValores.ValorServicos = Convert.ToDecimal(origemValores.ValorServicos.ToString("n2"));
                destinoValores.ValorDeducoes = Convert.ToDecimal(origemValores.ValorDeducoes.ToString("n2"));
                destinoValores.ValorDeducoesSpecified = true;
                destinoValores.ValorPis = Convert.ToDecimal(origemValores.ValorPis.ToString("n2"));
                destinoValores.ValorPisSpecified = true;
                destinoValores.ValorCofins = Convert.ToDecimal(origemValores.ValorCofins.ToString("n2"));
                destinoValores.ValorCofinsSpecified = true;
                destinoValores.ValorInss = Convert.ToDecimal(origemValores.ValorInss.ToString("n2"));
                destinoValores.ValorInssSpecified = true;
                destinoValores.ValorIr = Convert.ToDecimal(origemValores.ValorIr.ToString("n2"));
                destinoValores.ValorIrSpecified = true;
                destinoValores.ValorCsll = Convert.ToDecimal(origemValores.ValorCsll.ToString("n2"));
                destinoValores.ValorCsllSpecified = true;

                destinoServico.IssRetido = origemServico.IssRetido;

                // Same ISS computation as the batch converter, with the same inputs and rounding;
                // a change to the formula has to be made in both places.
                if (destinoDecl.OptanteSimplesNacional == 1 && envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio == 5103403
                    && orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss == 0)
                {

                    //vamos calcular o ISS
                    destinoValores.ValorIss = Convert.ToDecimal(((origemValores.ValorServicos - origemValores.ValorDeducoes - origemValores.DescontoIncondicionado - origemValores.DescontoCondicionado) * origemValores.Aliquota / 100).ToString("n2"));
                    destinoValores.ValorIssSpecified = true;
                }
                else
                {
                    destinoValores.ValorIss = Convert.ToDecimal(origemValores.ValorIss.ToString("n2"));
                    destinoValores.ValorIssSpecified = origemValores.ValorIssSpecified;
                }

                destinoValores.OutrasRetencoes = Convert.ToDecimal(origemValores.OutrasRetencoes.ToString("n2"));
                destinoValores.OutrasRetencoesSpecified = true;
                destinoValores.Aliquota = origemValores.Aliquota;
                destinoValores.AliquotaSpecified = origemValores.AliquotaSpecified;

                // Final ValorIss rule, identical to the batch converter: IssRetido 1 clears it,
                // and any other value rounds it and marks it specified.
                if (origemServico.IssRetido == 1)
                {
                    destinoValores.ValorIss = 0m;
                    destinoValores.ValorIssSpecified = false;
                }
                else
                {
                    destinoValores.ValorIss = Convert.ToDecimal(destinoValores.ValorIss.ToString("n2"));
                    destinoValores.ValorIssSpecified = true;
                }

                if (origemServico.IssRetido == 1)
                {
                    destinoServico.ResponsavelRetencaoSpecified = true;
                    destinoServico.ResponsavelRetencao = 1; // fonte retentora e tomador
                }

                //Prefeitura reclama caso envie alíquota para prestador em SN
                string naoEnviaAliquotaSN = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.CpfCnpj.Item, "naoEnviaAliquotaSN");
                // Applied last, as in the batch converter, so it overrides the IssRetido outcome
                // for OptanteSimplesNacional 2.
                if (naoEnviaAliquotaSN.Equals("sim", StringComparison.OrdinalIgnoreCase) && origemDecl.OptanteSimplesNacional == 2)
                {
                    destinoValores.ValorIss = 0m;
                    destinoValores.ValorIssSpecified = false;
                    destinoValores.Aliquota = 0m;
                    destinoValores.AliquotaSpecified = false;
                }

                destinoValores.DescontoCondicionado = Convert.ToDecimal(origemValores.DescontoCondicionado.ToString("n2"));
                destinoValores.DescontoCondicionadoSpecified = true;
                destinoValores.DescontoIncondicionado = Convert.ToDecimal(origemValores.DescontoIncondicionado.ToString("n2"));
                destinoValores.DescontoIncondicionadoSpecified = true;

                destinoServico.ItemListaServico = origemServico.ItemListaServico;
                destinoServico.CodigoCnaeSpecified = origemServico.CodigoCnaeSpecified;
                destinoServico.CodigoCnae = origemServico.CodigoCnae;
                destinoServico.CodigoTributacaoMunicipio = origemServico.CodigoTributacaoMunicipio;
                destinoServico.Discriminacao = origemServico.Discriminacao;
                destinoServico.CodigoMunicipio = origemServico.CodigoMunicipio;

                destinoPrestador.CpfCnpj = new tcCpfCnpj();
                destinoPrestador.CpfCnpj.ItemElementName = orig.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj;
                destinoPrestador.CpfCnpj.Item = orig.LoteRps.CpfCnpj.Item;
                destinoPrestador.InscricaoMunicipal = origemDecl.Prestador.InscricaoMunicipal;

                if (origemDecl.Tomador != null)
                {
                    dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Tomador = new tcDadosTomador();

                    tcDadosTomador destinoTomador = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Tomador;
                    nfsetipos.tcDadosTomador origemTomador = origemDecl.Tomador;

                    if (origemTomador.IdentificacaoTomador != null)
                    {
                        destinoTomador.IdentificacaoTomador = new tcIdentificacaoTomador();

                        if (origemTomador.IdentificacaoTomador.CpfCnpj != null)
                        {
                            destinoTomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                            destinoTomador.IdentificacaoTomador.CpfCnpj.ItemElementName = origemTomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj;
                            destinoTomador.IdentificacaoTomador.CpfCnpj.Item = origemTomador.IdentificacaoTomador.CpfCnpj.Item;
                        }

                        if (origemTomador.Endereco != null && envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio == origemTomador.Endereco.CodigoMunicipio)
                            destinoTomador.IdentificacaoTomador.InscricaoMunicipal = origemTomador.IdentificacaoTomador.InscricaoMunicipal;
                    }
                    destinoTomador.RazaoSocial = origemTomador.RazaoSocial;
                    if (origemTomador.Endereco != null)
                    {
                        destinoTomador.Endereco = new tcEndereco();
                        if (origemTomador.Endereco.Endereco != null) destinoTomador.Endereco.Endereco = origemTomador.Endereco.Endereco;
                        if (origemTomador.Endereco.Numero != null) destinoTomador.Endereco.Numero = origemTomador.Endereco.Numero;
                        if (origemTomador.Endereco.Complemento != null) destinoTomador.Endereco.Complemento = origemTomador.Endereco.Complemento;
                        if (origemTomador.Endereco.Bairro != null) destinoTomador.Endereco.Bairro = origemTomador.Endereco.Bairro;
                        destinoTomador.Endereco.CodigoMunicipioSpecified = origemTomador.Endereco.CodigoMunicipioSpecified;
                        destinoTomador.Endereco.CodigoMunicipio = origemTomador.Endereco.CodigoMunicipio;
                        if (origemTomador.Endereco.Uf != null) destinoTomador.Endereco.Uf = origemTomador.Endereco.Uf;
                        if (origemTomador.Endereco.Cep != null) destinoTomador.Endereco.Cep = origemTomador.Endereco.Cep;
                    }
                    if (origemTomador.Contato != null)
                    {
                        destinoTomador.Contato = new tcContato();
                        destinoTomador.Contato.Telefone = origemTomador.Contato.Telefone;
                        destinoTomador.Contato.Email = origemTomador.Contato.Email;
                    }
                }
            }

            return dest;
        }

        /// <summary>
        /// Maps a typed batch reply holding one choice item into the integrator's type. NumeroLote,
        /// DataRecebimento and Protocolo are copied under their own labels, and a
        /// ListaMensagemRetorno is converted message by message. An item of any other kind leaves
        /// slot 0 empty; the loop body runs exactly once.
        /// </summary>
        private nfsetipos.EnviarLoteRpsResposta ConverteEnviarLoteRpsResposta(EnviarLoteRpsResposta orig)
        {
            nfsetipos.EnviarLoteRpsResposta dest = new nfsetipos.EnviarLoteRpsResposta();

            dest.Items = new object[1];
            dest.ItemsElementName = new nfsetipos.ItemsChoiceType3[1];

            for (int i = 0; i < 1; i++)
            {
                if (orig.ItemElementName == ItemChoiceType2.NumeroLote)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.NumeroLote;
                    dest.Items[i] = orig.Item;
                }
                else if (orig.ItemElementName == ItemChoiceType2.DataRecebimento)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.DataRecebimento;
                    dest.Items[i] = orig.Item;
                }
                else if (orig.ItemElementName == ItemChoiceType2.Protocolo)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.Protocolo;
                    dest.Items[i] = orig.Item;
                    // The protocol is also kept in the protocolo field of this instance.
                    protocolo = (string)orig.Item;
                }
                else if (orig.ItemElementName == ItemChoiceType2.ListaMensagemRetorno)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.ListaMensagemRetorno;
                    dest.Items[i] = new nfsetipos.ListaMensagemRetorno();
                    ConverteListaMensagemRetorno((ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Items[i]);
                }
            }

            return dest;
        }

        private nfsetipos.EnviarLoteRpsSincronoResposta ConverteEnviarLoteRpsSincronoResposta(EnviarLoteRpsSincronoResposta orig)
        {
            nfsetipos.EnviarLoteRpsSincronoResposta dest = new nfsetipos.EnviarLoteRpsSincronoResposta();
            dest.Item = new object[1];
            if (orig.Item == typeof(EnviarLoteRpsSincronoRespostaListaNfse))
            {
                dest.Item= new nfsetipos.EnviarLoteRpsSincronoResposta();
                EnviarLoteRpsSincronoRespostaListaNfse respSincrona = (EnviarLoteRpsSincronoRespostaListaNfse)orig.Item;

                tcInfNfse origem = respSincrona.CompNfse[0].Nfse.InfNfse;

                nfsetipos.tcCompNfse[] compNfse = new nfsetipos.tcCompNfse[1];
                compNfse[0] = new nfsetipos.tcCompNfse();
                compNfse[0].Nfse = new nfsetipos.tcNfse();
                compNfse[0].Nfse.versao = "2.00";
                compNfse[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();

                nfsetipos.tcInfNfse destino = compNfse[0].Nfse.InfNfse;

                ConverteNfse(origem, destino);

                ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)dest.Item).CompNfse = compNfse;
            }

            return dest;
        }

        /// <summary>
        /// Copies only the CPF or CNPJ value, the municipal registration and the protocol into the
        /// typed lot query; nothing else of the request is carried over.
        /// </summary>
        public ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.ConsultarLoteRpsEnvio orig)
        {
            ConsultarLoteRpsEnvio dest = new ConsultarLoteRpsEnvio();

            dest.Prestador = new nfse_webiss2.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_webiss2.tcCpfCnpj();
            dest.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.Protocolo = orig.Protocolo;

            return dest;
        }

        /// <summary>
        /// Copies lot-level messages, each tied to an RPS. Every source message must carry an
        /// IdentificacaoRps, since its fields are read without a null check. A null or empty source
        /// list leaves dest.MensagemRetorno unset.
        /// </summary>
        private void ConverteListaMensagemRetornoLote(nfse_webiss2.ListaMensagemRetornoLote orig, nfsetipos.ListaMensagemRetornoLote dest)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0)
                return;

            dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[orig.MensagemRetorno.Length];

            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetornoLote();
                dest.MensagemRetorno[i].IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                dest.MensagemRetorno[i].IdentificacaoRps.Numero = orig.MensagemRetorno[i].IdentificacaoRps.Numero;
                dest.MensagemRetorno[i].IdentificacaoRps.Serie = orig.MensagemRetorno[i].IdentificacaoRps.Serie;
                dest.MensagemRetorno[i].IdentificacaoRps.Tipo = orig.MensagemRetorno[i].IdentificacaoRps.Tipo;
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
            }

        }

        /// <summary>
        /// Maps a typed lot-query reply, copying Situacao first. An error reply typed as
        /// tcMensagemRetorno[] is not converted from the typed object but reread from the raw XML
        /// psXml, where any E178 code changes Situacao to 2. Lot-level message lists and note lists
        /// are converted from the typed object.
        /// </summary>
        public nfsetipos.ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(ConsultarLoteRpsResposta orig, String psXml)
        {
            nfsetipos.ConsultarLoteRpsResposta dest = new nfsetipos.ConsultarLoteRpsResposta();

            dest.Situacao = orig.Situacao;
            sbyte Situacao = orig.Situacao;
            if (orig.Item.GetType() == typeof(tcMensagemRetorno[]))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno( psXml, (nfsetipos.ListaMensagemRetorno)dest.Item, ref Situacao);
                dest.Situacao = Situacao;
            }

            // Although this if stands apart from the message branch, its else-if keeps the
            // lot-message and note-list cases exclusive. At most one of the three branches assigns
            // dest.Item, and an unknown item type leaves it unset.
            if (orig.Item.GetType() == typeof(nfse_webiss2.ListaMensagemRetornoLote))
            {
                dest.Item = new nfsetipos.ListaMensagemRetornoLote();
                ConverteListaMensagemRetornoLote((nfse_webiss2.ListaMensagemRetornoLote)orig.Item, (nfsetipos.ListaMensagemRetornoLote)dest.Item);
            }

            else if (orig.Item.GetType() == typeof(nfse_webiss2.ConsultarLoteRpsRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();

                // Only CompNfse[0] of the returned list is converted; any further notes in the
                // same reply are dropped. The note version is fixed at 2.00.
                nfsetipos.tcCompNfse[] compNfse = new nfsetipos.tcCompNfse[1];
                compNfse[0] = new nfsetipos.tcCompNfse();

                nfse_webiss2.ConsultarLoteRpsRespostaListaNfse listaNfse = (nfse_webiss2.ConsultarLoteRpsRespostaListaNfse)orig.Item;

                compNfse[0].Nfse = new nfsetipos.tcNfse();
                compNfse[0].Nfse.versao = "2.00";
                compNfse[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();

                nfse_webiss2.tcInfNfse origem = listaNfse.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse destino = compNfse[0].Nfse.InfNfse;

                ConverteNfse(origem, destino);

                ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)dest.Item).CompNfse = compNfse;
            }
            
            return dest;
        }

        /// <summary>
        /// Builds the typed RPS query from the integrator's request, mapping the Cpf choice to Cpf
        /// and any other choice to Cnpj.
        /// </summary>
        public nfse_webiss2.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.ConsultarNfseRpsEnvio orig)
        {
            nfse_webiss2.ConsultarNfseRpsEnvio dest = new nfse_webiss2.ConsultarNfseRpsEnvio();
            dest.Prestador = new nfse_webiss2.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_webiss2.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = orig.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj;
            dest.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.IdentificacaoRps = new nfse_webiss2.tcIdentificacaoRps();
            dest.IdentificacaoRps.Numero = orig.IdentificacaoRps.Numero;
            dest.IdentificacaoRps.Serie = orig.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = orig.IdentificacaoRps.Tipo;

            return dest;
        }

        //método para beltaro consultar NfseRps
        public nfsetipos.ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(ConsultarNfseRpsResposta orig)
        {
            // Maps a typed RPS-query reply holding either a message list or one CompNfse. Unlike
            // the lot and range mappings, this leaves Nfse.versao unset.
            nfsetipos.ConsultarNfseRpsResposta dest = new nfsetipos.ConsultarNfseRpsResposta();

            if (orig.Item.GetType() == typeof(nfse_webiss2.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_webiss2.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }

            if (orig.Item.GetType() == typeof(nfse_webiss2.tcCompNfse))
            {
                nfsetipos.tcCompNfse compNfse = new nfsetipos.tcCompNfse();
                compNfse.Nfse = new nfsetipos.tcNfse();
                compNfse.Nfse.InfNfse = new nfsetipos.tcInfNfse();

                nfse_webiss2.tcInfNfse origem = ((nfse_webiss2.tcCompNfse)orig.Item).Nfse.InfNfse;
                nfsetipos.tcInfNfse destino = compNfse.Nfse.InfNfse;

                ConverteNfse(origem, destino);

                dest.Item = compNfse;
            }

            return dest;

        }

        /// <summary>
        /// Copies the range bounds and Pagina unchanged; the file route of BeltaroConsultarNfse
        /// does not use this converter.
        /// </summary>
        public nfse_webiss2.ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(nfsetipos.ConsultarNfseFaixaEnvio orig)
        {
            nfse_webiss2.ConsultarNfseFaixaEnvio dest = new nfse_webiss2.ConsultarNfseFaixaEnvio();
            dest.Prestador = new nfse_webiss2.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_webiss2.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = orig.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj;
            dest.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.Faixa = new nfse_webiss2.ConsultarNfseFaixaEnvioFaixa();
            dest.Faixa.NumeroNfseInicial = orig.Faixa.NumeroNfseInicial;
            dest.Faixa.NumeroNfseFinal = orig.Faixa.NumeroNfseFinal;
            dest.Pagina = orig.Pagina;

            return dest;
        }

        public nfsetipos.ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(ConsultarNfseFaixaResposta orig)
        {
            nfsetipos.ConsultarNfseFaixaResposta dest = new nfsetipos.ConsultarNfseFaixaResposta();

            if (orig.Item.GetType() == typeof(nfse_webiss2.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_webiss2.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }

            // Keeps only CompNfse[0] of the range result, as the lot mapping does, with version
            // 2.00.
            if (orig.Item.GetType() == typeof(nfse_webiss2.ConsultarNfseFaixaRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarNfseFaixaRespostaListaNfse();

                nfsetipos.tcCompNfse[] compNfse = new nfsetipos.tcCompNfse[1];
                compNfse[0] = new nfsetipos.tcCompNfse();
                nfse_webiss2.ConsultarNfseFaixaRespostaListaNfse listaNfse = (nfse_webiss2.ConsultarNfseFaixaRespostaListaNfse)orig.Item;
                compNfse[0].Nfse = new nfsetipos.tcNfse();
                compNfse[0].Nfse.versao = "2.00";
                compNfse[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();

                nfse_webiss2.tcInfNfse origem = listaNfse.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse destino = compNfse[0].Nfse.InfNfse;

                ConverteNfse(origem, destino);

                ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)dest.Item).CompNfse = compNfse;
            }

            return dest;
        }

        /// <summary>
        /// Copies the cancellation request field by field, keeping the caller's
        /// InfPedidoCancelamento Id, which BeltaroCancelarNfse then uses as the signature
        /// reference.
        /// </summary>
        public nfse_webiss2.CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.CancelarNfseEnvio orig)
        {
            nfse_webiss2.CancelarNfseEnvio dest = new nfse_webiss2.CancelarNfseEnvio();

            dest.Pedido = new nfse_webiss2.tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new nfse_webiss2.tcInfPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento.Id = orig.Pedido.InfPedidoCancelamento.Id;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_webiss2.tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfse_webiss2.tcCpfCnpj();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.Pedido.InfPedidoCancelamento.CodigoCancelamento;
            // CodigoCancelamentoSpecified is always set, so the cancellation code is sent even
            // when the caller left it at its default value.
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;

            return dest;
        }

        /// <summary>
        /// Maps a typed cancellation reply into a message list, or into a RetCancelamento with one
        /// NfseCancelamento of version 2.00. When the reply has no NfseCancelamento, dest is
        /// returned without an Item.
        /// </summary>
        public nfsetipos.CancelarNfseResposta ConverteCancelarNfseResposta(CancelarNfseResposta orig)
        {
            nfsetipos.CancelarNfseResposta dest = new nfsetipos.CancelarNfseResposta();

            if (orig.Item.GetType() == typeof(ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }

            if (orig.Item.GetType() == typeof(tcRetCancelamento))
            {
                tcRetCancelamento retCanc = (tcRetCancelamento)orig.Item;

                if (retCanc.NfseCancelamento == null)
                    return dest;

                nfsetipos.RetCancelamento cancelamento = new nfsetipos.RetCancelamento();
                cancelamento.NfseCancelamento = new nfsetipos.tcCancelamentoNfse[1];
                cancelamento.NfseCancelamento[0] = new nfsetipos.tcCancelamentoNfse();
                cancelamento.NfseCancelamento[0].versao = "2.00";

                nfsetipos.tcConfirmacaoCancelamento novaConfirmacao = new nfsetipos.tcConfirmacaoCancelamento();

                tcCancelamentoNfse canc = retCanc.NfseCancelamento;
                // Confirmacao must be present, because conf.Pedido is read without a null check. A
                // missing Pedido or InfPedidoCancelamento leaves the new confirmation without a
                // Pedido.
                tcConfirmacaoCancelamento conf = canc.Confirmacao;

                if (conf.Pedido != null && conf.Pedido.InfPedidoCancelamento != null)
                {
                    novaConfirmacao.Pedido = new nfsetipos.tcPedidoCancelamento();
                    novaConfirmacao.Pedido.InfPedidoCancelamento = new nfsetipos.tcInfPedidoCancelamento();
                    nfsetipos.tcInfPedidoCancelamento destino = novaConfirmacao.Pedido.InfPedidoCancelamento;
                    nfse_webiss2.tcInfPedidoCancelamento origem = conf.Pedido.InfPedidoCancelamento;

                    destino.Id = origem.Id;
                    destino.CodigoCancelamento = origem.CodigoCancelamento;
                    destino.CodigoCancelamentoSpecified = true;

                    if (origem.IdentificacaoNfse != null)
                    {
                        destino.IdentificacaoNfse = new nfsetipos.tcIdentificacaoNfse();
                        if (origem.IdentificacaoNfse.CpfCnpj != null)
                        {
                            destino.IdentificacaoNfse.CpfCnpj = new nfsetipos.tcCpfCnpj();
                            destino.IdentificacaoNfse.CpfCnpj.ItemElementName = origem.IdentificacaoNfse.CpfCnpj.ItemElementName == ItemChoiceType.Cpf ? nfsetipos.ItemChoiceType.Cpf : nfsetipos.ItemChoiceType.Cnpj;
                            destino.IdentificacaoNfse.CpfCnpj.Item = origem.IdentificacaoNfse.CpfCnpj.Item;
                        }
                        destino.IdentificacaoNfse.InscricaoMunicipal = origem.IdentificacaoNfse.InscricaoMunicipal;
                        destino.IdentificacaoNfse.CodigoMunicipio = origem.IdentificacaoNfse.CodigoMunicipio;
                        destino.IdentificacaoNfse.Numero = origem.IdentificacaoNfse.Numero;
                    }

                }

                novaConfirmacao.DataHora = conf.DataHora;

                cancelamento.NfseCancelamento[0].Confirmacao = novaConfirmacao;

                dest.Item = cancelamento;
            }

            return dest;
        }

        #region Métodos auxiliares para converter NFSe

        /// <summary>
        /// Typed message copy that also adjusts the lot status: when the first message's code is
        /// E178, piSituacao becomes 2. A null or empty list returns early and leaves both dest and
        /// piSituacao unchanged.
        /// </summary>
        private void ConverteListaMensagemRetorno(nfse_webiss2.ListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest, ref sbyte piSituacao)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0)
                return;

            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];
            if (orig.MensagemRetorno.Length > 0)
            {
                for (int i = 0; i < orig.MensagemRetorno.Length; i++)
                {
                    dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                    dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                    dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                    dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
                }

                if (dest.MensagemRetorno[0].Codigo == "E178")
                {
                    piSituacao = 2;
                }
            }
        }

        /// <summary>
        /// Rereads MensagemRetorno elements from raw reply XML by local name. An entry is created
        /// only when its Codigo child is met, so Codigo must come before Mensagem and Correcao;
        /// otherwise the assignments below hit a null entry and throw. Any message with code E178
        /// sets piSituacao to 2.
        /// </summary>
        private void ConverteListaMensagemRetorno(string psXmlResp, nfsetipos.ListaMensagemRetorno dest, ref sbyte piSituacao)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(psXmlResp);
            XmlNodeList nListerro = doc.GetElementsByTagName("MensagemRetorno", "*");
            // The array has one slot per MensagemRetorno element found at any depth, including
            // elements nested inside other containers.
            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[nListerro.Count];
            if (psXmlResp != null)
            {
                for (int indice = 0; indice < nListerro.Count; indice++)
                {
                    XmlNode node = nListerro[indice];
                    string codigo = "";
                    foreach (XmlNode no in node.ChildNodes)
                    {
                        if (no.LocalName.Equals("Codigo"))
                        {
                            dest.MensagemRetorno[indice] = new nfsetipos.tcMensagemRetorno();
                            dest.MensagemRetorno[indice].Codigo = no.InnerText;
                            codigo = no.InnerText;
                            if (codigo == "E178")
                            {
                                piSituacao = 2;
                            }
                        }
                        if (no.LocalName.Equals("Mensagem"))
                        {
                            dest.MensagemRetorno[indice].Mensagem = no.InnerText;
                        }
                        if (no.LocalName.Equals("Correcao"))
                        {
                            // Correcao defaults to a single dot and takes the reply text only when
                            // it is longer than one character. An empty or one-character Correcao
                            // is sent as ".", while "ok" stays "ok".
                            dest.MensagemRetorno[indice].Correcao = ".";
                            if (no.InnerText.Length > 1)
                            {
                                dest.MensagemRetorno[indice].Correcao = no.InnerText;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Plain typed copy of Codigo, Mensagem and Correcao with no status handling. A null or
        /// empty source list leaves dest.MensagemRetorno unset.
        /// </summary>
        private void ConverteListaMensagemRetorno(nfse_webiss2.ListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0)
                return;

            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];

            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
            }
        }

        /// <summary>
        /// Maps a typed note into the integrator's tcInfNfse. Several fields are fixed rather than
        /// copied: NfseSubstituida, OutrasInformacoes and ConstrucaoCivil are null, the RPS status
        /// is 1, CodigoPais is 1058, and RegimeEspecialTributacao and most value flags are
        /// unspecified. The note number passes through VerificaNumeroNfseParam with the prestador's
        /// CPF or CNPJ.
        /// </summary>
        private void ConverteNfse(nfse_webiss2.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
            nfseDest.Id = nfseOrig.Id; // Id como NumeroNota;
            nfseDest.Numero = VerificaNumeroNfseParam(nfseOrig.PrestadorServico.IdentificacaoPrestador.CpfCnpj.Item, nfseOrig.Numero);
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            nfseDest.NfseSubstituida = null;
            nfseDest.OutrasInformacoes = null;

            nfse_webiss2.tcInfDeclaracaoPrestacaoServico orig = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;

            if (orig.Servico != null && orig.Servico.Valores != null)
            {
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculoSpecified = false;
                nfseDest.ValoresNfse.AliquotaSpecified = false;
                nfseDest.ValoresNfse.ValorIssSpecified = false;
                // ValorLiquidoNfse is ValorServicos minus each retained tax whose Specified flag
                // is set. With ValorServicos 1000, ValorPis 6.50 and ValorIr 15 specified and the
                // rest unspecified, it comes to 978.50. Deductions, discounts and ISS are not
                // subtracted.
                nfseDest.ValoresNfse.ValorLiquidoNfse = orig.Servico.Valores.ValorServicos
                            - (orig.Servico.Valores.ValorPisSpecified ? orig.Servico.Valores.ValorPis : 0m)
                            - (orig.Servico.Valores.ValorCofinsSpecified ? orig.Servico.Valores.ValorCofins : 0m)
                            - (orig.Servico.Valores.ValorInssSpecified ? orig.Servico.Valores.ValorInss : 0m)
                            - (orig.Servico.Valores.ValorIrSpecified ? orig.Servico.Valores.ValorIr : 0m)
                            - (orig.Servico.Valores.ValorCsllSpecified ? orig.Servico.Valores.ValorCsll : 0m);
            }

            nfseDest.ValorCreditoSpecified = false;

            if (nfseOrig.PrestadorServico != null && nfseOrig.PrestadorServico.Endereco != null)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf;
                nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = false;
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep.ToString();
            }

            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
            }

            nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();

            nfsetipos.tcInfDeclaracaoPrestacaoServico infdecla = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            infdecla.Rps = new nfsetipos.tcInfRps();
            if (orig.Rps != null)
            {
                if (orig.Rps.IdentificacaoRps != null)
                {
                    infdecla.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                    infdecla.Rps.IdentificacaoRps.Numero = orig.Rps.IdentificacaoRps.Numero;
                    infdecla.Rps.IdentificacaoRps.Serie = orig.Rps.IdentificacaoRps.Serie;
                    infdecla.Rps.IdentificacaoRps.Tipo = orig.Rps.IdentificacaoRps.Tipo;
                }

                System.Globalization.CultureInfo MyCultureInfo = System.Globalization.CultureInfo.InvariantCulture;
                // Formatting as dd/MM/yyyy and parsing back with the invariant culture keeps only
                // the date. A DataEmissao that has a time of day arrives here as midnight of that
                // day.
                infdecla.Rps.DataEmissao = DateTime.ParseExact(orig.Rps.DataEmissao.ToString("dd/MM/yyyy"), "dd/MM/yyyy", MyCultureInfo);
                infdecla.Rps.Status = 1;
                infdecla.Rps.RpsSubstituido = null;
            }
            else
            {
                // When the note has no RPS, a placeholder identification with number 0, series 0
                // and type 1 is filled in. DataEmissao and Status stay at their defaults.
                infdecla.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                infdecla.Rps.IdentificacaoRps.Numero = "0";
                infdecla.Rps.IdentificacaoRps.Serie = "0";
                infdecla.Rps.IdentificacaoRps.Tipo = 1;
            }

            infdecla.Competencia = orig.Competencia;
            infdecla.Servico = new nfsetipos.tcDadosServico();

            nfse_webiss2.tcDadosServico origdadosServico = orig.Servico;
            nfsetipos.tcDadosServico destdadosServico = infdecla.Servico;

            if (origdadosServico.Valores != null)
            {
                infdecla.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();

                nfse_webiss2.tcValoresDeclaracaoServico origvalores = origdadosServico.Valores;
                nfsetipos.tcValoresDeclaracaoServico destvalores = destdadosServico.Valores;

                destvalores.ValorServicos = origvalores.ValorServicos;
                destvalores.ValorDeducoesSpecified = false;
                destvalores.ValorPisSpecified = false;
                destvalores.ValorCofinsSpecified = false;
                destvalores.ValorInssSpecified = false;
                destvalores.ValorIrSpecified = false;
                destvalores.ValorCsllSpecified = false;
                destvalores.OutrasRetencoesSpecified = false;
                destvalores.ValorIssSpecified = false;
                destvalores.AliquotaSpecified = false;
                destvalores.DescontoIncondicionadoSpecified = false;
                destvalores.DescontoCondicionadoSpecified = false;

                destdadosServico.IssRetido = origdadosServico.IssRetido;

            }

            // ResponsavelRetencao is set from the source IssRetido even when Valores is null,
            // while IssRetido itself is copied only inside the Valores branch above.
            if (origdadosServico.IssRetido == 1)
            {
                destdadosServico.ResponsavelRetencaoSpecified = true;
                destdadosServico.ResponsavelRetencao = 1; // fonte retentora e tomador
            }

            destdadosServico.ItemListaServico = origdadosServico.ItemListaServico;
            destdadosServico.CodigoCnaeSpecified = origdadosServico.CodigoCnaeSpecified;
            destdadosServico.CodigoCnae = origdadosServico.CodigoCnae;
            destdadosServico.CodigoTributacaoMunicipio = origdadosServico.CodigoTributacaoMunicipio;
            destdadosServico.Discriminacao = origdadosServico.Discriminacao;
            destdadosServico.CodigoMunicipio = origdadosServico.CodigoMunicipio;
            destdadosServico.CodigoPais = "1058";
            destdadosServico.ExigibilidadeISS = origdadosServico.ExigibilidadeISS;
            destdadosServico.MunicipioIncidenciaSpecified = false;

            // Same ExigibilidadeISS rule as on the way out: codes 1, 6 and 7 carry the service
            // municipality as MunicipioIncidencia.
            if (origdadosServico.ExigibilidadeISS == 1 || origdadosServico.ExigibilidadeISS == 6 || origdadosServico.ExigibilidadeISS == 7)
            {
                destdadosServico.MunicipioIncidenciaSpecified = true;
                destdadosServico.MunicipioIncidencia = origdadosServico.CodigoMunicipio;
            }

            destdadosServico.NumeroProcesso = null;

            if (nfseOrig.PrestadorServico != null)
            {
                infdecla.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                infdecla.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                infdecla.Prestador.CpfCnpj.ItemElementName = nfseOrig.PrestadorServico.IdentificacaoPrestador.CpfCnpj.ItemElementName == ItemChoiceType.Cpf ? nfsetipos.ItemChoiceType.Cpf : nfsetipos.ItemChoiceType.Cnpj;
                infdecla.Prestador.CpfCnpj.Item = nfseOrig.PrestadorServico.IdentificacaoPrestador.CpfCnpj.Item;
                infdecla.Prestador.InscricaoMunicipal = nfseOrig.PrestadorServico.IdentificacaoPrestador.InscricaoMunicipal;
            }

            // A present Tomador must carry IdentificacaoTomador and its CpfCnpj, since both are
            // read without null checks. Endereco and Contato are optional.
            if (orig.Tomador != null)
            {
                infdecla.Tomador = new nfsetipos.tcDadosTomador();
                infdecla.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                infdecla.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                infdecla.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = orig.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cpf ? nfsetipos.ItemChoiceType.Cpf : nfsetipos.ItemChoiceType.Cnpj;
                infdecla.Tomador.IdentificacaoTomador.CpfCnpj.Item = orig.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                infdecla.Tomador.IdentificacaoTomador.InscricaoMunicipal = orig.Tomador.IdentificacaoTomador.InscricaoMunicipal;
                infdecla.Tomador.RazaoSocial = orig.Tomador.RazaoSocial;

                if (orig.Tomador.Endereco != null)
                {
                    infdecla.Tomador.Endereco = new nfsetipos.tcEndereco();
                    infdecla.Tomador.Endereco.Endereco = orig.Tomador.Endereco.Endereco;
                    infdecla.Tomador.Endereco.Numero = orig.Tomador.Endereco.Numero;
                    infdecla.Tomador.Endereco.Complemento = orig.Tomador.Endereco.Complemento;
                    infdecla.Tomador.Endereco.Bairro = orig.Tomador.Endereco.Bairro;
                    infdecla.Tomador.Endereco.CodigoMunicipioSpecified = orig.Tomador.Endereco.CodigoMunicipioSpecified;
                    infdecla.Tomador.Endereco.CodigoMunicipio = orig.Tomador.Endereco.CodigoMunicipio;
                    infdecla.Tomador.Endereco.Uf = orig.Tomador.Endereco.Uf;
                    infdecla.Tomador.Endereco.CodigoPaisSpecified = false;
                    infdecla.Tomador.Endereco.Cep = orig.Tomador.Endereco.Cep.ToString();
                }

                if (orig.Tomador.Contato != null)
                {
                    infdecla.Tomador.Contato = new nfsetipos.tcContato();
                    infdecla.Tomador.Contato.Email = orig.Tomador.Contato.Email;
                    infdecla.Tomador.Contato.Telefone = orig.Tomador.Contato.Telefone;
                }
            }

            if (orig.Intermediario != null)
            {
                infdecla.Intermediario = new nfsetipos.tcDadosIntermediario();
                infdecla.Intermediario.IdentificacaoIntermediario = new nfsetipos.tcIdentificacaoIntermediario();
                infdecla.Intermediario.IdentificacaoIntermediario.CpfCnpj = new nfsetipos.tcCpfCnpj();
                infdecla.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName = orig.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName == ItemChoiceType.Cpf ? nfsetipos.ItemChoiceType.Cpf : nfsetipos.ItemChoiceType.Cnpj;
                infdecla.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item = orig.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item;
                infdecla.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = orig.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal;
                infdecla.Intermediario.RazaoSocial = orig.Intermediario.RazaoSocial;
            }

            infdecla.ConstrucaoCivil = null;
            infdecla.RegimeEspecialTributacaoSpecified = false;
            infdecla.OptanteSimplesNacional = orig.OptanteSimplesNacional;
            infdecla.IncentivoFiscal = orig.IncentivoFiscal;
        }

        //método para destrinchar o retorno da consulta de nota
        private string MontaCompNfse(string respPrefeitura, string cnpj)
        {
            // Builds a CompNfse element as text from a reply, using local tag names, so it works
            // both on the stored synchronous reply and on a ConsultarNfsePorRps reply. The caller
            // must have made sure a Numero and a CodigoVerificacao exist, since both are indexed
            // at [0] without a count check.
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(respPrefeitura);

            // The first Numero in document order is taken as the note number, whatever its parent.
            // If the reply lists the RPS number before the note number, the RPS number is used.
            XmlNodeList nList = doc.GetElementsByTagName("Numero", "*");
            XmlNodeList nListIdRps = doc.GetElementsByTagName("IdentificacaoRps", "*");
            XmlNodeList nListInf = doc.GetElementsByTagName("InfDeclaracaoPrestacaoServico", "*");
            XmlNodeList nListdatadaEmiRps = doc.GetElementsByTagName("DataEmissaoRps", "*");
            XmlNodeList nListSN = doc.GetElementsByTagName("OptanteSimplesNacional", "*");
            XmlNodeList nListNfseSub = doc.GetElementsByTagName("NfseSubstituida", "*");

            // IdentificacaoRps children are read by position as Numero, Serie and Tipo. A missing
            // IdentificacaoRps leaves all three empty, and the defaults below turn them into 0, 0
            // and 1.
            string NumeroRps = (nListIdRps != null && nListIdRps.Count > 0) ? nListIdRps[0].ChildNodes[0].InnerText : "";
            string SerieRps = (nListIdRps != null && nListIdRps.Count > 0) ? nListIdRps[0].ChildNodes[1].InnerText : "";
            string TipoRps = (nListIdRps != null && nListIdRps.Count > 0) ? nListIdRps[0].ChildNodes[2].InnerText : "";

            string data = "";
            string numeroNfse = "";
            string strXml = "";
            // With anoNFSe exactly "sim" (case-sensitive, not trimmed), the local
            // retornaNumeroNfse strips a year prefix; otherwise VerificaNumeroNfseParam decides
            // from the prestador parameters.
            string compAno = Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpj, "anoNFSe");
            if (compAno.Equals("sim"))
            {
                numeroNfse = retornaNumeroNfse(nList[0].InnerText);
                nfsecomum.Log.WriteLine("numeroNfseANO: " + numeroNfse);
            }
            else
            {
                numeroNfse = VerificaNumeroNfseParam(cnpj, nList[0].InnerText);
                nfsecomum.Log.WriteLine("numeroNfse: " + numeroNfse);
            }
            if (nListInf != null && nListInf.Count > 0)
            {
                // The RPS date is the second child of the first InfDeclaracaoPrestacaoServico,
                // taken by position. DataEmissaoRps is the fallback when no declaration is
                // present.
                data = nListInf[0].ChildNodes[1].InnerText;
            }
            else
            {
                if (nListdatadaEmiRps != null && nListdatadaEmiRps.Count > 0)
                {
                    data = nListdatadaEmiRps[0].InnerText;
                }
            }

            string incentivoFiscal = "2";
            XmlNodeList nListdata = doc.GetElementsByTagName("DataEmissao", "*");
            XmlNodeList nListcod = doc.GetElementsByTagName("CodigoVerificacao", "*");
            string nfsedata = "";
            if (nListdata != null && nListdata.Count > 0) nfsedata = nListdata[0].InnerText;
            // A DataEmissao of 16 to 18 characters, such as the 16-character yyyy-MM-ddTHH:mm
            // form, gains ":00" for the seconds. Longer values and plain dates are kept as they
            // are.
            if (nfsedata.Length > 15 && nfsedata.Length < 19) nfsedata += ":00";
            // Without an RPS date, the note's own DataEmissao, already adjusted, is used instead.
            if (data.Equals("")) data = nfsedata;

            // A plain 10-character yyyy-MM-dd becomes yyyy-MM-ddT00:00:00, and an empty value
            // becomes just T00:00:00. The same text is used for both the RPS DataEmissao and
            // Competencia.
            if (data.Length < 12) data += "T00:00:00";

            strXml = "<CompNfse><Nfse versao=\"2.00\"><InfNfse><Numero>" + numeroNfse
                    + "</Numero><CodigoVerificacao>" + nListcod[0].InnerText + "</CodigoVerificacao><DataEmissao>" + nfsedata + "</DataEmissao>";

            // A replaced-note number, when present, goes through VerificaNumeroNfseParam just like
            // the main number.
            if (nListNfseSub != null && nListNfseSub.Count > 0)
            {
                string numeroNFSE = VerificaNumeroNfseParam(cnpj, nListNfseSub[0].InnerText);
                strXml = strXml + "<NfseSubstituida>" + numeroNFSE + "</NfseSubstituida>";
            }

            // Blank RPS fields fall back to Numero 0, Serie 0 and Tipo 1, and Status is always 1.
            strXml = strXml + "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + (NumeroRps.Trim() != "" ? NumeroRps : "0")
              + "</Numero><Serie>" + (SerieRps.Trim() != "" ? SerieRps : "0") + "</Serie><Tipo>" + (TipoRps.Trim() != "" ? TipoRps : "1")
              + "</Tipo></IdentificacaoRps><DataEmissao>" + data + "</DataEmissao><Status>1</Status></Rps><Competencia>" + data + "</Competencia>";

            // OptanteSimplesNacional is copied from the reply only when present; otherwise the
            // element is left out.
            if (nListSN != null && nListSN.Count > 0) strXml = strXml + "<OptanteSimplesNacional>" + nListSN[0].InnerText + "</OptanteSimplesNacional>";

            // IncentivoFiscal is always written as 2, whatever the reply holds.
            strXml = strXml + "<IncentivoFiscal>" + incentivoFiscal + "</IncentivoFiscal>";
            strXml += "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";

            return strXml;
        }

        /// <summary>
        /// Turns a note number into a plain integer string. A trimmed value longer than 11
        /// characters loses its first four characters before parsing, so four year digits plus
        /// 00000000123 become 123. Shorter values are parsed as they are, 00123 giving 123, and an
        /// empty string gives 0. Non-numeric text makes Convert.ToInt64 throw.
        /// </summary>
        public String retornaNumeroNfse(string numeroNfse)
        {
            long lNumero = 0;

            if (numeroNfse.Trim().Length > 11)
            {
                // Substring(4) works on the untrimmed string, so the four characters dropped are
                // the first four as stored, leading spaces included.
                numeroNfse = Convert.ToInt64(numeroNfse.Substring(4)).ToString();
            }

            if (numeroNfse != null && numeroNfse != "")
            {
                lNumero = Convert.ToInt64(numeroNfse);
            }

            return lNumero.ToString();
        }
        #endregion

        /// <summary>
        /// Static helper that builds a ConsultarLoteRpsResposta with the given Situacao text and
        /// one E99 message. "1" reads Lote não Recebido, and any other value reads Lote não
        /// Processado. sit must not be null, since Equals is called on it.
        /// </summary>
        public static string LoteNaoProcessado(String sit)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>" + sit
                + "</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>"
                + (sit.Equals("1") ? "Lote não Recebido." : "Lote não Processado.")
                + "</Mensagem><Correcao>Consulte o lote novamente mais tarde</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
        }

        /// <summary>
        /// Decides the cancellation outcome by tag name. Any Numero element in the reply counts as
        /// success, and the answer is then built from the request by MontaRetCancelamento.
        /// Otherwise MensagemRetorno entries are copied with null-checked positional children. Any
        /// exception, an unparsable reply included, returns a fixed E99 answer without the
        /// exception text.
        /// </summary>
        public string ConverteCancelarNfseRespostaOrig(string respPref, nfsetipos.BeltaroCancelarNfseEnvio envio)
        {
            string strRetorno = "";
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                XmlNodeList nList = null;

                doc.LoadXml(respPref);
                nList = doc.GetElementsByTagName("Numero", "*");

                if (nList != null && nList.Count > 0)
                {
                    strRetorno = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + MontaRetCancelamento(respPref, envio) + "</CancelarNfseResposta>";
                }
                else
                {
                    XmlNodeList nListerro = doc.GetElementsByTagName("MensagemRetorno", "*");
                    string strRespostaXML = "";
                    foreach (XmlNode no in nListerro)
                    {
                        string codigo = no.ChildNodes.Item(0) != null ? System.Security.SecurityElement.Escape(no.ChildNodes.Item(0).InnerText) : "";
                        string mensagem = no.ChildNodes.Item(1) != null ? System.Security.SecurityElement.Escape(no.ChildNodes.Item(1).InnerText) : "";
                        string correcao = no.ChildNodes.Item(2) != null ? System.Security.SecurityElement.Escape(no.ChildNodes.Item(2).InnerText) : "";
                        strRespostaXML = strRespostaXML + "<MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>" + mensagem + "</Mensagem><Correcao>" + correcao + "</Correcao></MensagemRetorno>";

                    }
                    strRetorno = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + strRespostaXML + "</ListaMensagemRetorno></CancelarNfseResposta>";
                }
            }
            catch
            {
                nfsecomum.Log.WriteLine("Nota com erro 2: catch");
                strRetorno = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_rpptecnologiaws</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
            }
            return strRetorno;
        }

        //método para montagem do campo RetCanelamento para a resposta do método CancelarNfse
        private string MontaRetCancelamento(string respPrefeitura, nfsetipos.BeltaroCancelarNfseEnvio envio)
        {
            // Builds the RetCancelamento text from the caller's request, not from the service
            // reply, which serves only to decide success.
            string NumNFSe = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            string cnpj = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            // ItemElementName.ToString() gives the enum member name, Cpf or Cnpj, which is then
            // used as the element name inside CpfCnpj.
            string tipoDocumento = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName.ToString();
            // DataHora is the local clock at conversion time, not the service's timestamp. The XML
            // below always reports CodigoCancelamento 2, whatever the request carried, and wraps
            // the document in the Cnpj or Cpf element the request named.
            string dataHora = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

            // The number goes through VerificaNumeroNfseParam with the cancelled document's CPF or
            // CNPJ, so it appears in the same form as in the query answers.
            string numeroNFSE = VerificaNumeroNfseParam(cnpj, NumNFSe);

            // NfseCancelamento is labelled versao 2.01 in this text, while the typed cancellation
            // mapping uses 2.00.
            string strXml = "<RetCancelamento><NfseCancelamento versao=\"2.01\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>" + numeroNFSE
                        + "</Numero><CpfCnpj><" + tipoDocumento + ">" + cnpj + "</" + tipoDocumento + "></CpfCnpj><InscricaoMunicipal>"
                        + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + "</InscricaoMunicipal><CodigoMunicipio>"
                        + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio.ToString()
                        + "</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>" + dataHora
                        + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento>";

            return strXml;
        }
        #endregion

        //Monta o caminho do arquivo dentro da pasta controle
        private static string CaminhoControle(string nome)
        {
            // Maps a control-file name to a full path under the controle folder of the current
            // directory. The base path is normalized to end in one separator, so a sibling folder
            // such as controle2 fails the prefix test. A name that resolves elsewhere, through ..
            // segments or a rooted path, throws ArgumentException; the comparison ignores case.
            string pastaBase = Path.GetFullPath("controle").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string caminho = Path.GetFullPath(Path.Combine("controle", nome));
            if (!caminho.StartsWith(pastaBase, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Nome de arquivo inválido: " + nome);
            return caminho;
        }

        /// <summary>
        /// When CarregaParamNumeroNotaPrefeitura is true for the CPF or CNPJ, the number is
        /// returned exactly as received. Otherwise FunGenericas.retornaNumeroNfse produces it, not
        /// the local method of the same name.
        /// </summary>
        private string VerificaNumeroNfseParam(string psCnpj, string psNumeroNfse)
        {
            if (Funcoes.FunGenericas.CarregaParamNumeroNotaPrefeitura(psCnpj))
            {
                return psNumeroNfse;
            }
            
            return Funcoes.FunGenericas.retornaNumeroNfse(psNumeroNfse);
        }

        //método para converter objeto de entrada do ConsultarLote para ConsultarNfse
        private nfsetipos.BeltaroConsultarNfseRpsEnvio ConverteBeltaroConsultarLoteRpsEnvio(nfsetipos.BeltaroConsultarLoteRpsEnvio envio)
        {
            // Turns a lot query with a dotted protocol into an RPS query. Ambiente, prestador and
            // credentials are copied; Credenciais must be present, since Usuario and Senha are
            // read directly.
            nfsetipos.BeltaroConsultarNfseRpsEnvio out_envio = new nfsetipos.BeltaroConsultarNfseRpsEnvio();

            out_envio.Ambiente = envio.Ambiente;
            out_envio.ConsultarNfseRpsEnvio = new nfsetipos.ConsultarNfseRpsEnvio();

            out_envio.ConsultarNfseRpsEnvio.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();

            // Splits on dots: 150.A gives Numero 150, Serie A and Tipo 1, and 150.A.2 gives Tipo
            // 2. A third part that is not a number from -128 to 127 makes sbyte.Parse throw, and
            // parts beyond the third are ignored.
            string[] protocolo = envio.ConsultarLoteRpsEnvio.Protocolo.Split('.');
            out_envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = protocolo[0];
            out_envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie = protocolo[1];
            if (protocolo.Length > 2)
            {
                out_envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo = sbyte.Parse(protocolo[2]);
            }
            else
            {
                out_envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo = 1;
            }

            out_envio.ConsultarNfseRpsEnvio.Prestador = new nfsetipos.tcIdentificacaoPrestador();
            out_envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
            out_envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            out_envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName;
            out_envio.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal = envio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;

            out_envio.Credenciais = new nfsetipos.tcCredenciais();
            out_envio.Credenciais.Usuario = envio.Credenciais.Usuario;
            out_envio.Credenciais.Senha = envio.Credenciais.Senha;

            return out_envio;
        }

        //método para converter a resposta do consultarnfse para consultarlote
        private string ConverteConsultarNfseRpsRespostaEmConsultarLoteRpsResposta(string resposta)
        {
            // Works on text only. Every occurrence of ConsultarNfseRpsResposta, opening and
            // closing tags alike, is renamed, and the presence of CodigoVerificacao anywhere
            // decides success.
            resposta = resposta.Replace("ConsultarNfseRpsResposta", "ConsultarLoteRpsResposta");
            if (resposta.Contains("CodigoVerificacao"))
            {
                // CompNfse is wrapped in ListaNfse, with Situacao 4 placed before it. The
                // replacement matches only the exact unprefixed tag <CompNfse>, as MontaCompNfse
                // writes it.
                resposta = resposta.Replace("<CompNfse>", "<Situacao>4</Situacao><ListaNfse><CompNfse>");
                resposta = resposta.Replace("</CompNfse>", "</CompNfse></ListaNfse>");
            }
            else
            {
                // Any other answer gets Situacao 3 before its message list. An answer with neither
                // CodigoVerificacao nor ListaMensagemRetorno passes through with only the rename.
                resposta = resposta.Replace("<ListaMensagemRetorno>", "<Situacao>3</Situacao><ListaMensagemRetorno>");
            }

            return resposta;
        }
    }
}
