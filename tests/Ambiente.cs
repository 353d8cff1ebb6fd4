/*
 * Gives every test class the plug-in, a running ServicoNfse and a working folder of its own, then
 * builds the host's request objects and sends them. The constructor starts the service before it
 * moves the process into the new folder, and Dispose undoes both by stopping the listener and
 * restoring the previous folder. Envia, ConsultaLote and Cancela each pass Url and Certificado to
 * the plug-in, read the reply it leaves in its ref string and parse it, so a test can inspect the
 * answer with Valor or LINQ to XML.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Xunit;

// The tests change the process's current folder, where the plug-in keeps complementos.txt, controle/ and nfse.log.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test gets the plug-in as the host holds it, a fresh replacement service on a free loopback
/// port and an empty working folder; the requests are built as the host would build them.
/// </summary>
public abstract class Ambiente : IDisposable
{
    /// <summary>
    /// The provider every request names. The service matches notes and batches by this CpfCnpj
    /// value, so sends, queries and cancellations made through the helpers below all reach the same
    /// notes.
    /// </summary>
    protected const string Cnpj = "11222333000181";
    protected static readonly XNamespace N = "http://www.abrasf.org.br/nfse.xsd";
    /// <summary>
    /// Loaded once for the whole run from certificado.pfx beside the test assembly. The plug-in
    /// signs with it, and the service checks each signature against the certificate carried in that
    /// signature's own KeyInfo.
    /// </summary>
    protected static readonly X509Certificate2 Certificado = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certificado.pfx"), "1234");
    protected readonly nfsecomum.IPluginSolucao Plugin = new plugins.plugin_webiss2();
    protected readonly string Url;
    protected readonly prefeitura.ServicoNfse Servico;
    /// <summary>
    /// Set by the field initializer, which runs before the constructor body changes folders, so
    /// Dispose can put this folder back.
    /// </summary>
    readonly string pastaAnterior = Environment.CurrentDirectory;

    protected Ambiente()
    {
        // Port 0 lets the system choose a free loopback port; the TcpListener is stopped at once
        // so the HttpListener can take that port.
        TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        Servico = new prefeitura.ServicoNfse("http://127.0.0.1:" + porta + "/");
        Servico.Inicia();
        Url = "http://127.0.0.1:" + porta + "/ws/nfse.asmx";
        // The folder name includes a fresh Guid, so complementos.txt, controle/ and nfse.log left
        // by one test never reach the next.
        Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "webiss2-" + Guid.NewGuid().ToString("N"))).FullName;
    }

    public void Dispose()
    {
        // Closing the listener makes GetContext throw in the service's thread, which then returns.
        Servico.Para();
        Environment.CurrentDirectory = pastaAnterior;
    }

    protected static nfsetipos.tcIdentificacaoPrestador Prestador()
    {
        return new nfsetipos.tcIdentificacaoPrestador { CpfCnpj = new nfsetipos.tcCpfCnpj { Item = Cnpj, ItemElementName = nfsetipos.ItemChoiceType.Cnpj }, InscricaoMunicipal = "123456" };
    }

    /// <summary>
    /// A batch with one RPS (series A, type 1) per number: 1000.00 of services with PIS 6.50
    /// withheld, for a tomador with an address.
    /// </summary>
    protected static nfsetipos.BeltaroEnviarLoteRpsEnvio Lote(params string[] numerosRps)
    {
        // Id and NumeroLote are always 1, so every reply to a send carries NumeroLote 1.
        // QuantidadeRps is the count of numbers given, and each RPS also uses its number as its
        // Id.
        nfsetipos.tcLoteRps lote = new nfsetipos.tcLoteRps { Id = "1", NumeroLote = "1", CpfCnpj = Prestador().CpfCnpj, InscricaoMunicipal = "123456", QuantidadeRps = numerosRps.Length };
        lote.ListaRps = numerosRps.Select(numero => new nfsetipos.tcDeclaracaoPrestacaoServico
        {
            InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico
            {
                Rps = new nfsetipos.tcInfRps { Id = numero, IdentificacaoRps = new nfsetipos.tcIdentificacaoRps { Numero = numero, Serie = "A", Tipo = 1 }, DataEmissao = DateTime.Today, Status = 1 },
                Competencia = DateTime.Today,
                Servico = new nfsetipos.tcDadosServico
                {
                    Valores = new nfsetipos.tcValoresDeclaracaoServico { ValorServicos = 1000m, ValorPis = 6.50m, ValorPisSpecified = true, ValorIss = 20m, ValorIssSpecified = true, Aliquota = 2m, AliquotaSpecified = true },
                    IssRetido = 2, ItemListaServico = "01.07", Discriminacao = "Suporte técnico", CodigoMunicipio = 3106200, ExigibilidadeISS = 1
                },
                Prestador = new nfsetipos.tcIdentificacaoPrestador { InscricaoMunicipal = "123456" },
                Tomador = new nfsetipos.tcDadosTomador
                {
                    IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador { CpfCnpj = new nfsetipos.tcCpfCnpj { Item = "12345678909", ItemElementName = nfsetipos.ItemChoiceType.Cpf } },
                    RazaoSocial = "Maria da Silva",
                    Endereco = new nfsetipos.tcEndereco { Endereco = "Rua da Bahia", Numero = "100", Bairro = "Centro", CodigoMunicipio = 3106200, CodigoMunicipioSpecified = true, Uf = "MG", Cep = "30160011" }
                },
                OptanteSimplesNacional = 2,
                IncentivoFiscal = 2
            }
        }).ToArray();
        return new nfsetipos.BeltaroEnviarLoteRpsEnvio
        {
            ComplementoLote = new nfsetipos.tcComplementoLote { DadosPrestador = new nfsetipos.tcDadosPrestador { IdentificacaoPrestador = Prestador(), Endereco = new nfsetipos.tcEndereco { CodigoMunicipio = 3106200 } } },
            EnviarLoteRpsEnvio = new nfsetipos.EnviarLoteRpsEnvio { LoteRps = lote }
        };
    }

    protected XElement Envia(nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
    {
        // Starts empty and is filled by the plug-in through ref; if the plug-in left it empty,
        // XElement.Parse would throw and fail the test.
        string resposta = "";
        Plugin.BeltaroEnviarLoteRps(envio, Url, Certificado, ref resposta);
        return XElement.Parse(resposta);
    }

    protected XElement ConsultaLote(string protocolo)
    {
        nfsetipos.BeltaroConsultarLoteRpsEnvio envio = new nfsetipos.BeltaroConsultarLoteRpsEnvio
        {
            Credenciais = new nfsetipos.tcCredenciais(),
            ConsultarLoteRpsEnvio = new nfsetipos.ConsultarLoteRpsEnvio { Prestador = Prestador(), Protocolo = protocolo }
        };
        string resposta = "";
        Plugin.BeltaroConsultarLoteRps(envio, Url, Certificado, ref resposta);
        return XElement.Parse(resposta);
    }

    /// <summary>
    /// The request to cancel the provider's note numeroNfse, with code 2.
    /// </summary>
    protected static nfsetipos.CancelarNfseEnvio PedidoCancelamento(string numeroNfse)
    {
        // Names the note by its number and by the same CNPJ, which is what the service matches on
        // to find it.
        nfsetipos.tcIdentificacaoNfse nfse = new nfsetipos.tcIdentificacaoNfse { Numero = numeroNfse, CpfCnpj = Prestador().CpfCnpj, InscricaoMunicipal = "123456", CodigoMunicipio = 3106200 };
        return new nfsetipos.CancelarNfseEnvio { Pedido = new nfsetipos.tcPedidoCancelamento { InfPedidoCancelamento = new nfsetipos.tcInfPedidoCancelamento { Id = "Cancelamento" + numeroNfse, IdentificacaoNfse = nfse, CodigoCancelamento = 2 } } };
    }

    protected XElement Cancela(string numeroNfse)
    {
        nfsetipos.BeltaroCancelarNfseEnvio envio = new nfsetipos.BeltaroCancelarNfseEnvio { CancelarNfseEnvio = PedidoCancelamento(numeroNfse) };
        string resposta = "";
        Plugin.BeltaroCancelarNfse(envio, Url, Certificado, ref resposta);
        return XElement.Parse(resposta);
    }

    protected static string Valor(XElement resposta, string elemento)
    {
        // Searches the whole tree within the ABRASF namespace and takes the first match in
        // document order, so the InfNfse Numero comes before the RPS Numero nested in its
        // declaration; First throws if there is no match.
        return resposta.Descendants(N + elemento).First().Value;
    }
}
