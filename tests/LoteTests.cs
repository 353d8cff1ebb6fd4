/*
 * Each test starts from an empty service, so the first batch gets protocol 1 and the first note
 * gets number 1.
 */
using System.Linq;
using System.Xml.Schema;
using Xunit;

/// <summary>
/// The asynchronous send, the batch query by protocol and the cancellation, through the service.
/// </summary>
public class LoteTests : Ambiente
{
    [Fact]
    public void Lote_de_dois_rps_recebe_protocolo()
    {
        var resposta = Envia(Lote("1", "2"));

        Assert.Equal("1", Valor(resposta, "NumeroLote"));
        // lotes is empty in a fresh service, so the protocol is its count plus one, which is 1.
        Assert.Equal("1", Valor(resposta, "Protocolo"));
    }

    [Fact]
    public void Protocolo_do_lote_da_situacao_4_com_a_nota()
    {
        Envia(Lote("1", "2"));

        var resposta = ConsultaLote("1");

        Assert.Equal("4", Valor(resposta, "Situacao"));
        var nota = resposta.Descendants(N + "InfNfse").Single();
        Assert.Equal("1", nota.Element(N + "Numero").Value);
        Assert.NotEmpty(nota.Element(N + "CodigoVerificacao").Value);
        Assert.Equal("1", Valor(nota.Element(N + "DeclaracaoPrestacaoServico"), "Numero"));
        Assert.Equal("12345678909", Valor(nota.Descendants(N + "Tomador").Single(), "Cpf"));
        // 1000.00 less the 6.50 of PIS withheld gives 993.50. The service only copies the
        // declaration it received, so this value comes from the plug-in.
        Assert.Equal("993.50", Valor(nota, "ValorLiquidoNfse"));
        Assert.Equal(Cnpj, Valor(nota.Descendants(N + "Prestador").Single(), "Cnpj"));
    }

    [Fact]
    public void Cancelar_nota_emitida_da_RetCancelamento()
    {
        Envia(Lote("1"));

        var resposta = Cancela("1");

        var pedido = resposta.Element(N + "RetCancelamento").Descendants(N + "IdentificacaoNfse").Single();
        Assert.Equal("1", pedido.Element(N + "Numero").Value);
        Assert.NotEmpty(Valor(resposta, "DataHora"));
    }

    [Fact]
    public void Rps_sem_Discriminacao_e_barrado_pelo_esquema_antes_do_envio()
    {
        var lote = Lote("1");
        lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Discriminacao = null;

        // The plug-in validates against the schema and throws before sending. The next valid batch
        // still gets protocol 1, which shows the rejected batch never reached the service.
        var erro = Assert.Throws<XmlSchemaValidationException>(() => Envia(lote));

        Assert.Contains("Discriminacao", erro.Message);
        Assert.Equal("1", Valor(Envia(Lote("1")), "Protocolo"));
    }

    [Fact]
    public void Rps_enviado_duas_vezes_e_recusado()
    {
        Envia(Lote("1"));

        // RPS 1 was issued by the first batch, so the service refuses this whole batch with E10
        // and issues nothing, not even RPS 2. No protocol 2 exists, hence E86.
        var resposta = Envia(Lote("2", "1"));

        Assert.Equal("E10", Valor(resposta.Element(N + "ListaMensagemRetorno"), "Codigo"));
        Assert.Equal("E86", Valor(ConsultaLote("2"), "Codigo"));
    }

    [Fact]
    public void Protocolo_desconhecido_responde_a_mensagem_do_servico()
    {
        var resposta = ConsultaLote("99");

        Assert.Equal("1", Valor(resposta, "Situacao"));
        Assert.Equal("E86", Valor(resposta.Element(N + "ListaMensagemRetorno"), "Codigo"));
    }

    [Fact]
    public void Cancelar_nota_inexistente_ou_ja_cancelada_responde_a_mensagem_do_servico()
    {
        Envia(Lote("1"));
        Cancela("1");

        // Note 2 was never issued, which gives E78; note 1 was cancelled just above, which gives
        // E79.
        Assert.Equal("E78", Valor(Cancela("2").Element(N + "ListaMensagemRetorno"), "Codigo"));
        Assert.Equal("E79", Valor(Cancela("1").Element(N + "ListaMensagemRetorno"), "Codigo"));
    }
}
