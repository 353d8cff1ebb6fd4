/*
 * Reads the version and the production and test addresses through the host interface; no service
 * or working folder is needed, so the class does not derive from Ambiente.
 */
using Xunit;

public class InterfaceTests
{
    [Fact]
    public void Versao_e_enderecos_como_o_host_os_le()
    {
        nfsecomum.IPluginSolucao plugin = new plugins.plugin_webiss2();
        string versao = "", producao = "", homologacao = "";
        plugin.Versao(ref versao);
        plugin.RetornaURLs(ref producao, ref homologacao);
        Assert.Equal("11", versao);
        Assert.Equal("https://MUNICIPIOUF.webiss.com.br/ws/nfse.asmx", producao);
        Assert.Equal("https://homologacao.webiss.com.br/ws/nfse.asmx", homologacao);
    }
}
