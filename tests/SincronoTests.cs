/*
 * Covers the synchronous send and the two note queries against the service, then the answers the
 * plug-in builds from its own files once complementos.txt turns those settings on. Each test
 * writes complementos.txt only into its own working folder, so the settings last for that test
 * alone. The synchronous send yields a protocol made of the first RPS's number and series, and the
 * batch query then accepts that protocol in place of the service's numeric ones.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

/// <summary>
/// The synchronous send, the queries by RPS and by number range, and the answers from the control
/// files when the provider's EnvioSincrono and consultaExpediente settings are sim.
/// </summary>
public class SincronoTests : Ambiente
{
    XElement EnviaSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
    {
        string resposta = "";
        Plugin.BeltaroEnviarLoteRpsSincrono(envio, Url, Certificado, 1, 1, ref resposta);
        return XElement.Parse(resposta);
    }

    XElement ConsultaRps(string numero)
    {
        nfsetipos.BeltaroConsultarNfseRpsEnvio envio = new nfsetipos.BeltaroConsultarNfseRpsEnvio
        {
            ConsultarNfseRpsEnvio = new nfsetipos.ConsultarNfseRpsEnvio { Prestador = Prestador(), IdentificacaoRps = new nfsetipos.tcIdentificacaoRps { Numero = numero, Serie = "A", Tipo = 1 } }
        };
        string resposta = "";
        Plugin.BeltaroConsultarNfseRps(envio, Url, Certificado, ref resposta);
        return XElement.Parse(resposta);
    }

    XElement ConsultaFaixa(string inicial, string final)
    {
        nfsetipos.BeltaroConsultarNfseEnvio envio = new nfsetipos.BeltaroConsultarNfseEnvio
        {
            ConsultarNfseFaixaEnvio = new nfsetipos.ConsultarNfseFaixaEnvio { Prestador = Prestador(), Faixa = new nfsetipos.ConsultarNfseFaixaEnvioFaixa { NumeroNfseInicial = inicial, NumeroNfseFinal = final }, Pagina = "1" }
        };
        string resposta = "";
        Plugin.BeltaroConsultarNfse(envio, Url, Certificado, ref resposta);
        return XElement.Parse(resposta);
    }

    static void ConsultasPeloControle()
    {
        // One line per setting, each starting with the provider's CNPJ, written in the working
        // folder where the plug-in looks for the file.
        File.WriteAllLines("complementos.txt", new[] { Cnpj + " EnvioSincrono=sim", Cnpj + " consultaExpediente=sim" });
    }

    [Fact]
    public void Envio_sincrono_da_protocolo_Numero_Serie_do_primeiro_rps()
    {
        var resposta = EnviaSincrono(Lote("7", "8"));

        // The service's synchronous answer carries no protocol; 7.A is RPS 7 followed by its
        // series A.
        Assert.Equal("7.A", Valor(resposta, "Protocolo"));
        Assert.Equal("1", Valor(resposta, "NumeroLote"));
    }

    [Fact]
    public void Com_EnvioSincrono_sim_o_envio_do_lote_vai_pelo_sincrono()
    {
        // Only EnvioSincrono is set, so the plain send takes the synchronous path and answers the
        // same way.
        File.WriteAllText("complementos.txt", Cnpj + " EnvioSincrono=sim");

        Assert.Equal("7.A", Valor(Envia(Lote("7")), "Protocolo"));
    }

    [Fact]
    public void Protocolo_Numero_Serie_da_situacao_4_com_a_nota()
    {
        EnviaSincrono(Lote("7"));

        // The service only knows the numeric protocols of asynchronous sends. Situation 4 here,
        // like E4 with situation 3 for 9.A below, shows that the plug-in looks up the RPS instead.
        var resposta = ConsultaLote("7.A");

        Assert.Equal("4", Valor(resposta, "Situacao"));
        Assert.Equal("1", Valor(resposta.Element(N + "ListaNfse"), "Numero"));
    }

    [Fact]
    public void Consulta_por_rps_da_a_nota()
    {
        EnviaSincrono(Lote("7", "8"));

        var nota = ConsultaRps("8").Descendants(N + "InfNfse").Single();

        // Note numbers count the provider's notes so far plus one: RPS 7 got 1 and RPS 8 got 2.
        Assert.Equal("2", nota.Element(N + "Numero").Value);
        Assert.Equal("8", Valor(nota.Element(N + "DeclaracaoPrestacaoServico"), "Numero"));
    }

    [Fact]
    public void Consulta_por_faixa_da_a_nota()
    {
        Envia(Lote("7", "8"));

        // With no complementos.txt the send stays asynchronous and issues notes 1 and 2; the range
        // 2 to 2 picks only the second.
        var nota = ConsultaFaixa("2", "2").Descendants(N + "InfNfse").Single();

        Assert.Equal("2", nota.Element(N + "Numero").Value);
        Assert.Equal("8", Valor(nota.Element(N + "DeclaracaoPrestacaoServico"), "Numero"));
    }

    [Fact]
    public void Com_consultaExpediente_o_envio_grava_o_controle_e_as_tres_consultas_respondem_dele()
    {
        ConsultasPeloControle();
        string protocolo = Valor(Envia(Lote("7")), "Protocolo");
        // With the service stopped, the three queries below can only answer from the control file.
        Servico.Para();

        Assert.True(File.Exists(Path.Combine("controle", Cnpj + "." + protocolo)));
        var lote = ConsultaLote(protocolo);
        Assert.Equal("4", Valor(lote, "Situacao"));
        Assert.Equal(protocolo, Valor(lote, "CodigoVerificacao"));
        Assert.Equal("7", Valor(ConsultaRps("7").Descendants(N + "IdentificacaoRps").Single(), "Numero"));
        // The range ends with the current year followed by 00000000001, the same shape as the
        // first number retornaNumeroNfse is tested with.
        Assert.Equal(protocolo, Valor(ConsultaFaixa("1", DateTime.Today.Year + "00000000001"), "CodigoVerificacao"));
    }

    [Fact]
    public void Consulta_sem_arquivo_de_controle_responde_arquivo_inexistente()
    {
        ConsultasPeloControle();

        // When controle holds no file for the protocol, RPS or range, each query answers with this
        // correction text.
        Assert.Equal("Arquivo inexistente na pasta controle", Valor(ConsultaLote("ABC123"), "Correcao"));
        Assert.Equal("Arquivo inexistente na pasta controle", Valor(ConsultaRps("7"), "Correcao"));
        Assert.Equal("Arquivo inexistente na pasta controle", Valor(ConsultaFaixa("1", "1"), "Correcao"));
    }

    [Fact]
    public void Rps_que_o_servico_nao_emitiu_responde_a_mensagem_do_servico()
    {
        EnviaSincrono(Lote("7"));

        Assert.Equal("E4", Valor(ConsultaRps("9").Element(N + "ListaMensagemRetorno"), "Codigo"));
        var lote = ConsultaLote("9.A");
        Assert.Equal("3", Valor(lote, "Situacao"));
        Assert.Equal("E4", Valor(lote, "Codigo"));
        // Only note 1 exists, so the range 5 to 9 finds nothing and the service answers E180.
        Assert.Equal("E180", Valor(ConsultaFaixa("5", "9").Element(N + "ListaMensagemRetorno"), "Codigo"));
    }
}
