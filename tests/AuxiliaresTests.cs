/*
 * Drives the plug-in's conversion helpers directly against the replacement service. Chama
 * serializes a request, sends it through the proxy with a 2.02 header and reads the reply into the
 * generated response type, and the Converte methods sit on either side of that call. Each case
 * first sends a batch so the service has a note to answer about.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Xunit;

/// <summary>
/// The plug-in's public helpers that no operation calls, on replies the replacement service gave.
/// </summary>
public class AuxiliaresTests : Ambiente
{
    /// <summary>
    /// A second instance held as the concrete class, on which the helpers are called; Envia still
    /// uses the inherited Plugin.
    /// </summary>
    readonly plugins.plugin_webiss2 plugin = new plugins.plugin_webiss2();

    /// <summary>
    /// Calls the service directly with the message serialized, and reads its reply into T.
    /// </summary>
    T Chama<T>(Func<proxy_webiss2.NfseWSService, string, string, string> operacao, object envio)
    {
        StringWriter xml = new StringWriter();
        new XmlSerializer(envio.GetType()).Serialize(xml, envio);
        // The request travels as XML text, which the service reads back from nfseDadosMsg and
        // parses again.
        string resposta = operacao(new proxy_webiss2.NfseWSService { Url = Url }, "<cabecalho versao=\"2.02\"/>", xml.ToString());
        return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(resposta));
    }

    [Fact]
    public void LoteNaoProcessado_diz_nao_recebido_so_para_situacao_1()
    {
        // Only Situacao 1 gives the text for a batch not received; Situacao 2 gives the text for a
        // batch not processed, and both carry code E99.
        Assert.Contains("<Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Lote não Recebido.</Mensagem>", plugins.plugin_webiss2.LoteNaoProcessado("1"));
        Assert.Contains("<Situacao>2</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Lote não Processado.</Mensagem>", plugins.plugin_webiss2.LoteNaoProcessado("2"));
    }

    [Fact]
    public void ConverteConsultarNfseRpsResposta_leva_a_nota_ou_as_mensagens()
    {
        Envia(Lote("1"));
        var consulta = new nfsetipos.ConsultarNfseRpsEnvio { Prestador = Prestador(), IdentificacaoRps = new nfsetipos.tcIdentificacaoRps { Numero = "1", Serie = "A", Tipo = 1 } };

        var nota = (nfsetipos.tcCompNfse)plugin.ConverteConsultarNfseRpsResposta(Chama<nfse_webiss2.ConsultarNfseRpsResposta>((s, c, d) => s.ConsultarNfsePorRps(c, d), plugin.ConverteConsultarNfseRpsEnvio(consulta))).Item;
        // RPS 9 was never sent, so the service answers E4, and the converter's Item holds the
        // message list instead of a note.
        consulta.IdentificacaoRps.Numero = "9";
        var erro = (nfsetipos.ListaMensagemRetorno)plugin.ConverteConsultarNfseRpsResposta(Chama<nfse_webiss2.ConsultarNfseRpsResposta>((s, c, d) => s.ConsultarNfsePorRps(c, d), plugin.ConverteConsultarNfseRpsEnvio(consulta))).Item;

        Assert.Equal("1", nota.Nfse.InfNfse.Numero);
        Assert.Equal("1", nota.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero);
        Assert.Equal("E4", erro.MensagemRetorno[0].Codigo);
    }

    [Fact]
    public void ConverteCancelarNfseResposta_leva_a_confirmacao_ou_as_mensagens()
    {
        Envia(Lote("1"));
        var pedido = PedidoCancelamento("1");

        var confirmacao = (nfsetipos.RetCancelamento)plugin.ConverteCancelarNfseResposta(Chama<nfse_webiss2.CancelarNfseResposta>((s, c, d) => s.CancelarNfse(c, d), plugin.ConverteCancelarNfseEnvio(pedido))).Item;
        // The same request a second time: the note is already cancelled, so the service answers
        // E79. The two calls must stay in this order.
        var erro = (nfsetipos.ListaMensagemRetorno)plugin.ConverteCancelarNfseResposta(Chama<nfse_webiss2.CancelarNfseResposta>((s, c, d) => s.CancelarNfse(c, d), plugin.ConverteCancelarNfseEnvio(pedido))).Item;

        var nfse = confirmacao.NfseCancelamento[0].Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse;
        Assert.Equal("1", nfse.Numero);
        Assert.Equal(nfsetipos.ItemChoiceType.Cnpj, nfse.CpfCnpj.ItemElementName);
        Assert.Equal("E79", erro.MensagemRetorno[0].Codigo);
    }

    [Fact]
    public void retornaNumeroNfse_tira_o_ano_e_os_zeros_a_esquerda()
    {
        // Both 202600000000123 and 0000123 come back as 123, and an empty number comes back as 0.
        Assert.Equal("123", plugin.retornaNumeroNfse("202600000000123"));
        Assert.Equal("123", plugin.retornaNumeroNfse("0000123"));
        Assert.Equal("0", plugin.retornaNumeroNfse(""));
    }
}
