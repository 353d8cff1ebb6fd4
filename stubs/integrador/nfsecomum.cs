// Stand-in for the host integrator's nfsecomum library, which the host hands the plug-in and which
// cannot be had here: the plug-in interface, the log, the XML signer and validator.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Schema;

namespace nfsecomum
{
    /// <summary>
    /// What the host calls on a plug-in.
    /// </summary>
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    public static class Log
    {
        /// <summary>
        /// Appends the line, with date and time, to nfse.log in the current folder.
        /// </summary>
        public static void WriteLine(string linha)
        {
            File.AppendAllText("nfse.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + linha + Environment.NewLine);
        }
    }

    public static class AssinadorXml
    {
        /// <summary>
        /// Signs every element named tag (XML-DSig, RSA-SHA1, reference to its id attribute,
        /// enveloped-signature and C14N transforms) and puts the Signature right after it.
        /// </summary>
        public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string parametro, ref XmlDocument doc)
        {
            foreach (XmlElement elemento in doc.GetElementsByTagName(tag, "*").Cast<XmlElement>().ToList())
            {
                SignedXml assinatura = new SignedXml(doc);
                assinatura.SigningKey = certificado.PrivateKey;
                assinatura.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
                Reference referencia = new Reference("#" + elemento.GetAttribute(atributoId));
                referencia.DigestMethod = SignedXml.XmlDsigSHA1Url;
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                assinatura.AddReference(referencia);
                assinatura.KeyInfo = new KeyInfo();
                assinatura.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
                assinatura.ComputeSignature();
                elemento.ParentNode.InsertAfter(doc.ImportNode(assinatura.GetXml(), true), elemento);
            }
        }
    }

    public static class ValidadorXml
    {
        /// <summary>
        /// Validates the document against the schema file in the running program's folder; the
        /// exception's message lists every error.
        /// </summary>
        public static void ValidaXML(string ns, string arquivoXsd, XmlDocument doc)
        {
            StringBuilder erros = new StringBuilder();
            XmlReaderSettings config = new XmlReaderSettings();
            config.ValidationType = ValidationType.Schema;
            config.Schemas.Add(ns, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, arquivoXsd));
            config.ValidationEventHandler += (origem, e) => erros.AppendLine(e.Message);
            using (XmlReader leitor = XmlReader.Create(new XmlNodeReader(doc), config))
            {
                while (leitor.Read())
                {
                }
            }
            if (erros.Length > 0)
                throw new XmlSchemaValidationException("XML fora do esquema " + arquivoXsd + ":" + Environment.NewLine + erros);
        }
    }

    public static class Rotinas
    {
        /// <summary>
        /// The answer for an operation the plug-in does not offer.
        /// </summary>
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<ListaMensagemRetorno xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Operação " + operacao
                + " não implementada</Mensagem><Correcao>Operação não oferecida por este plug-in</Correcao></MensagemRetorno></ListaMensagemRetorno>";
        }
    }
}
