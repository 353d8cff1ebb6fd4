/*
 * Runs the sample program's Main once per sample request file against the test service and
 * captures what it writes to the console. All the steps share one service, so each later request
 * relies on the note and protocol 1 that the first step creates.
 */
using System;
using System.IO;
using Xunit;

public class ExemploTests : Ambiente
{
    string Executa(string operacao)
    {
        // Console.Out is shared by the whole process, so the earlier writer is restored in finally
        // even when Main or the assertion fails.
        TextWriter saidaAnterior = Console.Out;
        StringWriter saida = new StringWriter();
        Console.SetOut(saida);
        try
        {
            string pedido = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "exemplo", operacao + ".xml");
            string certificado = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certificado.pfx");
            Assert.Equal(0, exemplo.Programa.Main(new[] { operacao, pedido, Url, certificado, "1234" }));
        }
        finally
        {
            Console.SetOut(saidaAnterior);
        }
        return saida.ToString();
    }

    [Fact]
    public void O_exemplo_roda_cada_pedido_de_amostra_na_ordem_do_README()
    {
        Assert.Contains("<Protocolo>1</Protocolo>", Executa("EnviarLoteRps"));
        Assert.Contains("<Situacao>4</Situacao>", Executa("ConsultarLoteRps"));
        Assert.Contains("<Numero>1</Numero><CodigoVerificacao>", Executa("ConsultarNfseRps"));
        Assert.Contains("<CompNfse>", Executa("ConsultarNfse"));
        Assert.Contains("<RetCancelamento>", Executa("CancelarNfse"));
    }
}
