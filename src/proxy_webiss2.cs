/*
 * A SOAP 1.1 document/literal client in which every operation takes two XML texts, a header
 * message and a data message, and returns the outputXML text of the reply. The base
 * SoapHttpClientProtocol builds the wrapped request element from the attribute on the calling
 * method, posts it to the Url property, and unwraps the reply. Url must therefore be set before
 * any call. The messages travel as string content, so the XML inside them is escaped as text
 * rather than nested as elements.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

// O cliente SOAP 1.1 (document/literal, wrapped) do serviço NFS-e do município, nfse.asmx.
namespace proxy_webiss2
{
    /// <summary>
    /// The binding name and namespace given here are what the wrapped request and response element
    /// names below are qualified against.
    /// </summary>
    [WebServiceBinding(Name = "nfseSOAP", Namespace = "http://nfse.abrasf.org.br")]
    public class NfseWSService : SoapHttpClientProtocol
    {
        /// <summary>
        /// The SOAPAction, request element and response element all come from this attribute, so a
        /// wrong value here changes what is sent even though the method body stays the same.
        /// </summary>
        [SoapDocumentMethod("http://nfse.abrasf.org.br/RecepcionarLoteRps", RequestElementName = "RecepcionarLoteRpsRequest", RequestNamespace = "http://nfse.abrasf.org.br", ResponseElementName = "RecepcionarLoteRpsResponse", ResponseNamespace = "http://nfse.abrasf.org.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML")]
        public string RecepcionarLoteRps(string nfseCabecMsg, string nfseDadosMsg)
        {
            // Invoke finds this method's metadata by the name passed in, so that name must equal
            // the C# method name. The object array must follow the parameter order, header first
            // and data second. The [0] takes the single return value, the outputXML text.
            return (string)Invoke("RecepcionarLoteRps", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        [SoapDocumentMethod("http://nfse.abrasf.org.br/RecepcionarLoteRpsSincrono", RequestElementName = "RecepcionarLoteRpsSincronoRequest", RequestNamespace = "http://nfse.abrasf.org.br", ResponseElementName = "RecepcionarLoteRpsSincronoResponse", ResponseNamespace = "http://nfse.abrasf.org.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML")]
        public string RecepcionarLoteRpsSincrono(string nfseCabecMsg, string nfseDadosMsg)
        {
            return (string)Invoke("RecepcionarLoteRpsSincrono", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        [SoapDocumentMethod("http://nfse.abrasf.org.br/ConsultarLoteRps", RequestElementName = "ConsultarLoteRpsRequest", RequestNamespace = "http://nfse.abrasf.org.br", ResponseElementName = "ConsultarLoteRpsResponse", ResponseNamespace = "http://nfse.abrasf.org.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML")]
        public string ConsultarLoteRps(string nfseCabecMsg, string nfseDadosMsg)
        {
            return (string)Invoke("ConsultarLoteRps", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        /// <summary>
        /// The server operation is ConsultarNfsePorRps, so the SOAPAction and element names use
        /// that name and not the ConsultarNfseRps naming of the message classes.
        /// </summary>
        [SoapDocumentMethod("http://nfse.abrasf.org.br/ConsultarNfsePorRps", RequestElementName = "ConsultarNfsePorRpsRequest", RequestNamespace = "http://nfse.abrasf.org.br", ResponseElementName = "ConsultarNfsePorRpsResponse", ResponseNamespace = "http://nfse.abrasf.org.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML")]
        public string ConsultarNfsePorRps(string nfseCabecMsg, string nfseDadosMsg)
        {
            return (string)Invoke("ConsultarNfsePorRps", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        /// <summary>
        /// This is the range query, and its data message is the ConsultarNfseFaixaEnvio root.
        /// </summary>
        [SoapDocumentMethod("http://nfse.abrasf.org.br/ConsultarNfsePorFaixa", RequestElementName = "ConsultarNfsePorFaixaRequest", RequestNamespace = "http://nfse.abrasf.org.br", ResponseElementName = "ConsultarNfsePorFaixaResponse", ResponseNamespace = "http://nfse.abrasf.org.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML")]
        public string ConsultarNfsePorFaixa(string nfseCabecMsg, string nfseDadosMsg)
        {
            return (string)Invoke("ConsultarNfsePorFaixa", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        [SoapDocumentMethod("http://nfse.abrasf.org.br/CancelarNfse", RequestElementName = "CancelarNfseRequest", RequestNamespace = "http://nfse.abrasf.org.br", ResponseElementName = "CancelarNfseResponse", ResponseNamespace = "http://nfse.abrasf.org.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML")]
        public string CancelarNfse(string nfseCabecMsg, string nfseDadosMsg)
        {
            // A fault from the server surfaces as a SoapException and a transport failure as a
            // WebException. Neither is caught here, so both propagate to the caller.
            return (string)Invoke("CancelarNfse", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }
    }
}
