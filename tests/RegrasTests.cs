/*
 * Checks the functions behind the bot's jobs by calling Funcoes and Program directly and then
 * reading the database through Banco. The tests cover the stored conversation step, product search
 * and quantity against stock, the checkout questions and their order, sales history and credit,
 * and the rule that decides whether a client is answered automatically. Each test uses its own
 * number, so no test depends on another's rows.
 */
using BotWhatsApp;
using System;
using Xunit;

// The rules that the jobs rest on, through Funcoes against a real Firebird database
public class RegrasTests
{
    public RegrasTests()
    {
        // xUnit builds a new instance for each test, so the database is prepared before every one
        // of them.
        Banco.Preparar();
    }

    [Fact]
    public void EstadoDaConversa_GravadoMantidoLimpoECancelado()
    {
        string cel = "(11)90000-0001";
        Funcoes.InsereMensagemRecebida(cel, "1.", "1", "ABERTO", false, Funcoes.ConverteDtMensagem("[10:05, 01/12/2026] Ana: ", false), "FALSE_A1");
        // A message with an empty identifier does not replace the identifier stored before it.
        Funcoes.InsereMensagemRecebida(cel, "", "XYZ", "ABERTO", false, "", "FALSE_A2");
        Assert.Equal("1.", Funcoes.BuscarUltimoIdentificador(cel));
        Assert.Equal(new DateTime(2026, 12, 1, 10, 5, 0), Banco.Valor("select DATAHORA from WPP_REGISTRO where ID_WPP = 'FALSE_A1'"));

        // Status "ID" with an empty identifier clears the conversation step.
        Funcoes.InsereMensagemRecebida(cel, "", "", "ID", false, "", "");
        Assert.Equal("", Funcoes.BuscarUltimoIdentificador(cel));

        Funcoes.InsereMensagemRecebida(cel, "5.", "5", "ABERTO", false, "", "FALSE_A3");
        // Cancelling the open status also clears the stored step.
        Program.CancelarStatusClienteAberto(cel);
        Assert.Equal("", Funcoes.BuscarUltimoIdentificador(cel));

        Funcoes.InsereAttMensagemRecebida(cel, "5", "", "FALSE_A3", "FALSE_A2");
        Funcoes.InsereMensagemRecebida("", "1.", "X", "ABERTO", false, "", "FALSE_A4");
        // The call with an empty number does not count here, and the update does not add a row, so
        // the count stays at three.
        Assert.Equal(3L, Banco.Valor($"select count(*) from WPP_MENSAGENS where CELULAR = '{cel}' and TIPO = 'RECEBIDA'"));
    }

    [Fact]
    public void Pesquisa_AdicionaPelaPosicao_QuantidadeContraOEstoque()
    {
        string cel = "(11)90000-0002";
        // The first call creates the contact and returns true; the duplicate returns false.
        Assert.True(Funcoes.InsereContatoNovo(cel));
        Assert.False(Funcoes.InsereContatoNovo(cel));
        Assert.Equal(new[] { "1 - ARROZ 5KG - R$ 19,90", "2 - ARROZ INTEGRAL - R$ 7,20" }, Funcoes.BuscarProduto("ARROZ"));
        Assert.Empty(Funcoes.BuscarProduto("ACUCAR"));

        // Only two products match, so position 3 adds nothing, returns an empty string and leaves
        // no order open.
        Assert.Equal("", Funcoes.AddItensPedido("ARROZ", "3", cel));
        Assert.False(Funcoes.VerificaPedidos(cel));
        Assert.Contains("Total do Pedido: R$ 7,20", Funcoes.AddItensPedido("ARROZ", "2", cel));
        // The quantity step checks stock: three units of the chosen product are refused.
        Assert.Contains("Não há 3 unidades", Funcoes.InsereOKProduto(cel, "3"));
        // Text that is not a number returns an empty string so that the caller can show its own
        // message.
        Assert.Equal("", Funcoes.InsereOKProduto(cel, "MUITOS"));
        // Two units give 2 × 7,20 = R$ 14,40.
        Assert.Contains("Total do Pedido: R$ 14,40", Funcoes.InsereOKProduto(cel, "2"));

        Funcoes.CancelarPedidoAndamento(cel);
        Assert.False(Funcoes.VerificaPedidos(cel));
    }

    [Fact]
    public void Finalizacao_PerguntasEmOrdem_RespostaRecusada_EnderecoConhecido()
    {
        string cel = "(11)90000-0003";
        Funcoes.InsereContatoNovo(cel);
        Funcoes.InsereNome(cel, "CLIENTE - 11900000003");
        Funcoes.AddItensPedido("FEIJAO", "1", cel);
        // Each step checks that VerificaPedidoOK asks the expected question and then stores the
        // answer, so the order of these calls is the order of the form.
        void Passo(string pergunta, Action<string, string> insere, string resposta)
        {
            Assert.StartsWith(pergunta, Funcoes.VerificaPedidoOK(cel));
            insere(cel, resposta);
        }
        Passo("Inserir forma de pagamento:", Funcoes.InsereFormaPG, "DINHEIRO");
        // A non-numeric change is refused and the same question comes back.
        Passo("Inserir Troco", Funcoes.InsereTroco, "DEZ");
        Passo("Inserir Troco", Funcoes.InsereTroco, "50");
        Passo("Inserir CEP:", Funcoes.InsereCEP, "01310-100");
        Passo("Inserir Rua:", Funcoes.InsereEndereco, "AV PAULISTA");
        Passo("Inserir Numero da casa/Prédio:", Funcoes.InsereNROCasa, "1000");
        Passo("Inserir Bairro:", Funcoes.InsereBairro, "BELA VISTA");
        Passo("Inserir Cidade:", Funcoes.InsereCidade, "SAO PAULO");
        Passo("Inserir UF:", Funcoes.InsereUF, "SP");
        Passo("Inserir Complemento:", Funcoes.InsereComplemento, "APTO 1");
        Passo("Inserir Observações:", Funcoes.InsereOBS, "SEM CEBOLA");
        Passo("Inserir seu nome:", Funcoes.InsereNome, "MARIA");
        Passo("Insira seu CPF", Funcoes.InsereCPF, "12345678909");
        // "ok" means that no answer is missing.
        Assert.Equal("ok", Funcoes.VerificaPedidoOK(cel));
        string resumo = Funcoes.FinalizarPedido(cel);
        Assert.Contains("troco para R$ 50,00", resumo);
        // The CEP appears in the summary without its hyphen, after the city.
        Assert.Contains("AV PAULISTA, 1000 - BELA VISTA - SAO PAULO/SP - CEP 01310100 - APTO 1", resumo);
        Assert.Contains("FINALIZADO", Funcoes.BuscarStatusUltPedido(cel));
        // Once the order is finalized no order is left open, so a second call returns an empty
        // string.
        Assert.Equal("", Funcoes.FinalizarPedido(cel));

        Funcoes.AddItensPedido("FEIJAO", "1", cel);
        Passo("Inserir forma de pagamento:", Funcoes.InsereFormaPG, "CARTÃO");
        // With a known address, card payment goes straight to confirming that address, and
        // anything other than SIM repeats the question.
        Passo("Os dados do Endereço", Funcoes.InsereOK, "TALVEZ");
        // Confirming the address skips all address, name and CPF questions and goes to
        // observations.
        Passo("Os dados do Endereço", Funcoes.InsereOK, "SIM");
        Passo("Inserir Observações:", Funcoes.InsereOBS, "NADA");
        Assert.Equal("ok", Funcoes.VerificaPedidoOK(cel));
    }

    [Fact]
    public void Vendas_UltimasRepetirECredito()
    {
        string cel = "(11)90000-0004";
        Banco.Cliente(cel, "JOAO", 300);
        Banco.Venda(101, cel, "2026-11-01 09:00", "CRÉDITO", "S", (3, 1, 8.50m));
        Banco.Venda(102, cel, "2026-12-01 09:00", "CRÉDITO", "N", (1, 2, 25.00m), (3, 1, 8.50m));
        Assert.Equal("Não há vendas.", Funcoes.BuscarUltimasVendas("(11)90000-0099"));
        // Sales come newest first; sale 102 is 2 × 25,00 + 8,50 = 58,50.
        Assert.Matches("1 - 01/12/2026 - R\\$ 58,50 \\(.*\n2 - 01/11/2026 - R\\$ 8,50 \\(1 x FEIJAO\\)", Funcoes.BuscarUltimasVendas(cel).Replace(Program.enter, "\n"));
        // Only the sale flagged "N" counts as used, so 300 − 58,50 = 241,50.
        Assert.Contains("*Utilizado:* R$ 58,50" + Program.enter + "*Disponível:* R$ 241,50", Funcoes.ConsultaLimiteSaldo(cel));

        // There are only two sales, so position 3 adds nothing and leaves no order open.
        Assert.DoesNotContain("adicionado com sucesso", Funcoes.RepetirPedido(cel, "3"));
        Assert.False(Funcoes.VerificaPedidos(cel));
        string repetido = Funcoes.RepetirPedido(cel, "1");
        Assert.Contains("adicionado com sucesso", repetido);
        // The repeated items are priced at today's prices, not the sale's: 2 × 19,90 + 8,50 =
        // 48,30.
        Assert.Contains("Total do Pedido: R$ 48,30", repetido);
    }

    [Fact]
    public void ClienteAutomatico_PeloTipoOuPeloConfigAutoPadrao()
    {
        string novo = "(11)90000-0005", manual = "(11)90000-0006";
        Banco.Cliente(manual, "PEDRO");
        Funcoes.AlterarTipoAtendimento(manual, "F");
        try
        {
            // configAutoPadrao is static and shared, so it is restored in finally to keep other
            // tests unaffected.
            Funcoes.configAutoPadrao = "A";
            Assert.True(Funcoes.ClienteAutomatico(novo));
            // A client set to "F" stays manual even when the default is automatic.
            Assert.False(Funcoes.ClienteAutomatico(manual));
            Funcoes.configAutoPadrao = "F";
            Assert.False(Funcoes.ClienteAutomatico(novo));
        }
        finally
        {
            Funcoes.configAutoPadrao = "A";
        }
    }

    [Fact]
    public void DatasENumeros()
    {
        // With true the date comes back day first with seconds; with false it comes back year
        // first, and a one-digit hour is zero-padded.
        Assert.Equal("13/12/2026 14:05:00", Funcoes.ConverteDtMensagem("[14:05, 13/12/2026] Maria: ", true));
        Assert.Equal("2026-12-13 09:05:00", Funcoes.ConverteDtMensagem("[9:05, 13/12/2026] +55 11 98765-4321: ", false));
        Assert.Equal("", Funcoes.ConverteDtMensagem("Maria: ", true));
        // Strips the punctuation and puts the country code 55 in front.
        Assert.Equal("5511987654321", Funcoes.ObterNumeroInternPes("(11)98765-4321"));
        Assert.True(Funcoes.Isnumber("12"));
        Assert.False(Funcoes.Isnumber("1A"));
        Assert.False(Funcoes.Isnumber(""));
    }
}
