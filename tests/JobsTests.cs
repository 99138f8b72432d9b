/*
 * Drives the real bot end to end with xUnit. Each test plays a customer: it sends text through
 * Bot.Dizer, or posts raw events with Bot.Post, and checks the reply and the rows the bot wrote
 * through Banco. Every test uses its own phone number, so conversation state and orders never
 * overlap even though all tests share one Bot. Work the bot does in the background, such as team
 * messages, incoming images and updates, is polled with Bot.Esperar rather than read straight
 * away.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// One test a job, end to end through the real bot
[Collection("bot")]
public class JobsTests
{
    const string Menu = ", você está falando com MERCADO TESTE, as opções são:";
    /// <summary>
    /// The pattern has no name between the greeting and the comma, so it only matches customers
    /// with no stored name.
    /// </summary>
    const string Saudacao = "^(Bom dia|Boa tarde|Boa noite)" + Menu;
    const string PedirProduto = "Informe o nome do produto ou código, caso o tenha:";
    readonly Bot bot;

    /// <summary>
    /// xUnit supplies this Bot, and the "bot" collection shares one running instance across every
    /// test here.
    /// </summary>
    public JobsTests(Bot bot)
    {
        this.bot = bot;
    }

    /// <summary>
    /// Turns a bot-style number into the stored form by dropping the two-digit country code, so
    /// "5511988880014" gives "(11)" + "98888" + "-0014" = "(11)98888-0014".
    /// </summary>
    static string Cel(string numero) => $"({numero.Substring(2, 2)}){numero.Substring(4, 5)}-{numero.Substring(9)}";

    /// <summary>
    /// Encodes a blank bitmap, 10 pixels high, as PNG so a test can check that the width survives
    /// being stored or resized.
    /// </summary>
    static byte[] Png(int largura)
    {
        using (var imagem = new Bitmap(largura, 10))
        using (var ms = new MemoryStream())
        {
            imagem.Save(ms, ImageFormat.Png);
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Sends each message in order and discards the replies, to bring a conversation to a known
    /// step before the asserts.
    /// </summary>
    void Conversa(string numero, params string[] mensagens)
    {
        foreach (string m in mensagens) bot.Dizer(numero, m);
    }

    [Fact]
    public void IniciaAtualizaEFicaNoAr()
    {
        // The bot must not have handled messages before its session was linked, and its setup must
        // have written its config and driver files.
        Assert.False(bot.TrabalhouAntesDeVincular);
        Assert.True(File.Exists(bot.Pasta + "/BCN.ini"));
        Assert.True(File.Exists(bot.Pasta + "/chromedriver/999.0.0.1/chromedriver.exe"));

        // A second instance in a separate folder is started while the server reports version 4, so
        // only that instance sees an update.
        string outra = bot.Pasta + "-versao4";
        Bot.Post("att?versao=4");
        var p = bot.Iniciar(outra, false);
        try
        {
            // The update script appears only after the download, so the test polls for it instead
            // of checking once.
            Bot.Esperar(() => File.Exists(outra + "/att.bat"), 60);
        }
        finally
        {
            // The second instance is closed and the server goes back to version 3 even when the
            // wait fails, otherwise later tests would run against an updating bot.
            Bot.Encerrar(p);
            Bot.Post("att?versao=3");
        }
        Assert.True(File.Exists(outra + "/BotWhatsApp-.exe"));
        Assert.Contains("ren BotWhatsApp-.exe BotWhatsApp.exe", File.ReadAllText(outra + "/att.bat"));
    }

    [Fact]
    public void SaudacaoPeloNome()
    {
        Banco.Cliente("(11)98888-0002", "JOSE");
        string r = bot.Dizer("5511988880002", "bom dia");
        Assert.Matches("^(Bom dia|Boa tarde|Boa noite) JOSE" + Menu, r);
        Assert.Contains("*9 - Falar com um atendente*", r);
    }

    [Fact]
    public void ClienteNovo()
    {
        Assert.Matches(Saudacao, bot.Dizer("5511988880003", "oi"));
        // An unknown number creates a client named after its digits without country code, with a
        // photo path in DIRFOTOS.
        Assert.Equal("CLIENTE - 11988880003", Banco.Valor("select NOME from CLIENTES where CELULAR = '(11)98888-0003'"));
        Assert.Equal(bot.Pasta + "/DIRFOTOS/11988880003.png", Banco.Valor("select FOTO from CLIENTES where CELULAR = '(11)98888-0003'"));
        Assert.True(File.Exists(bot.Pasta + "/DIRFOTOS/11988880003.png"));
        // Besides the full photo, a thumbnail 100 pixels wide is saved next to it with an "x100"
        // suffix.
        using (var miniatura = new Bitmap(bot.Pasta + "/DIRFOTOS/11988880003x100.png"))
        {
            Assert.Equal(100, miniatura.Width);
        }
    }

    [Fact]
    public void PesquisaDeProduto()
    {
        // Option 1 from the main menu opens the product search.
        Assert.Equal(PedirProduto, bot.Dizer("5511988880004", "1"));
        Assert.Equal("Produto não encontrado ou estoque zerado, tente novamente.", bot.Dizer("5511988880004", "acucar"));
        Assert.Equal("3 - FEIJAO - R$ 8,50 Deseja realizar um pedido para esse produto? *Sim* / *Não*", bot.Dizer("5511988880004", "feijao"));
    }

    [Fact]
    public void AdicionarAoPedido()
    {
        string n = "5511988880005";
        Conversa(n, "1", "feijao");
        // Declining the product closes the search, so the next "1" starts a new one.
        Assert.Equal("Obrigado!", bot.Dizer(n, "Não"));
        bot.Dizer(n, "1");
        Assert.Contains("Os seguintes Produtos foram encontrados:\n\n1 - 1 - ARROZ 5KG - R$ 19,90\n2 - 2 - ARROZ INTEGRAL - R$ 7,20\n", bot.Dizer(n, "arroz"));
        // The list has two entries, so "5" is out of range and refused, while non-numeric text
        // gets a different message.
        Assert.Equal("Produto não adicionado, é necessário digitar o numero correspondente.", bot.Dizer(n, "5"));
        Assert.Equal("Comando Inválido, tente novamente ou digite Cancelar.", bot.Dizer(n, "talvez"));
        // "2" picks the second line of the list by its position, which here happens to match the
        // product code as well.
        string r = bot.Dizer(n, "2");
        Assert.Contains("1 x ARROZ INTEGRAL - R$ 7,20\n*Total do Pedido: R$ 7,20*", r);
        Assert.EndsWith("Precisa de apenas 1 unidade?\n_Digite *Sim* ou a quantidade desejada_", r);
    }

    [Fact]
    public void Quantidade()
    {
        string n = "5511988880006";
        Conversa(n, "1", "feijao", "sim");
        // After "sim" the bot asks for a quantity, so text that is not a number is rejected.
        Assert.StartsWith("*Comando Inválido!*", bot.Dizer(n, "muitos"));
        // A quantity above the stock is refused by name and the order keeps its old quantity.
        Assert.StartsWith("Não há 99 unidades de FEIJAO em estoque", bot.Dizer(n, "99"));
        string r = bot.Dizer(n, "3");
        // Three units at R$ 8,50 give 3 × 8,50 = R$ 25,50.
        Assert.Contains("*Total do Pedido: R$ 25,50*", r);
        Assert.EndsWith("Digite: \n*1 - Pesquisar outro item*\n*2 - Finalizar o Pedido*\n*3 - Cancelar o Pedido*", r);
    }

    [Fact]
    public void MenuDoPedidoAberto()
    {
        string n = "5511988880007";
        // The second "sim" accepts a single unit, which leaves the order open.
        Conversa(n, "1", "feijao", "sim", "sim");
        // While an order is open, a greeting gets the order menu instead of the main menu.
        Assert.StartsWith("Digite:", bot.Dizer(n, "oi"));
        Assert.Equal(PedirProduto, bot.Dizer(n, "1"));
        Conversa(n, "feijao", "não");
        Assert.Equal("*Pedido Cancelado!*", bot.Dizer(n, "3"));
        Assert.Equal("CANCELADO", Banco.Valor("select STATUS from PEDIDOS where CLIENTE = (select CODIGO from CLIENTES where CELULAR = '(11)98888-0007')"));
    }

    [Fact]
    public void FinalizarPedido()
    {
        string n = "5511988880008";
        Conversa(n, "1", "feijao", "sim", "2");
        // The first "2" answers the quantity (2 × 8,50 = 17,00) and this one chooses "Finalizar"
        // from the order menu.
        Assert.Contains("*1 - DINHEIRO*\n*2 - CARTÃO*\n*3 - CRÉDITO*", bot.Dizer(n, "2"));
        Assert.Equal("*Opção Inválida!* \nInserir forma de pagamento:", bot.Dizer(n, "5"));
        // Choosing cash leads to the change question, which only takes a number.
        Assert.StartsWith("Inserir Troco", bot.Dizer(n, "1"));
        Assert.StartsWith("*Opção Inválida!* \nInserir Troco", bot.Dizer(n, "dez reais"));
        // Each answer must bring up the next question of the checkout form, in this fixed order.
        foreach (var (resposta, pergunta) in new[] { ("50", "Inserir CEP:"), ("01310-100", "Inserir Rua:"), ("Av Paulista", "Inserir Numero da casa/Prédio:"),
            ("1000", "Inserir Bairro:"), ("Bela Vista", "Inserir Cidade:"), ("Sao Paulo", "Inserir UF:"), ("SP", "Inserir Complemento:"),
            ("apto 1", "Inserir Observações:"), ("sem cebola", "Inserir seu nome:"), ("Maria", "Insira seu CPF") })
        {
            Assert.StartsWith(pergunta, bot.Dizer(n, resposta));
        }
        string fim = bot.Dizer(n, "123.456.789-09");
        Assert.StartsWith("*Pedido Finalizado!*", fim);
        // The address is echoed back in upper case, and the change is shown as the note given, R$
        // 50,00.
        Assert.Contains("*Total do Pedido: R$ 17,00*\nPagamento: DINHEIRO (troco para R$ 50,00)\nEntrega: AV PAULISTA, 1000 - BELA VISTA - SAO PAULO/SP", fim);
        Assert.Equal("FINALIZADO", Banco.Valor("select STATUS from PEDIDOS where CLIENTE = (select CODIGO from CLIENTES where CELULAR = '(11)98888-0008')"));
        // The name typed during checkout is stored on the client, so the next greeting uses it.
        Assert.Matches("^(Bom dia|Boa tarde|Boa noite) MARIA" + Menu, bot.Dizer(n, "oi"));
    }

    [Fact]
    public void SaldoDeCredito()
    {
        Banco.Cliente("(11)98888-0009", "ANA", 500);
        Banco.Venda(901, "(11)98888-0009", "2026-12-01 10:00", "CRÉDITO", "N", (3, 10, 10.00m));
        // The single sale is 10 × 10,00 = 100,00, which is taken from the limit: 500 − 100 = 400.
        Assert.Equal("*Limite de crédito:* R$ 500,00\n*Utilizado:* R$ 100,00\n*Disponível:* R$ 400,00", bot.Dizer("5511988880009", "2"));
    }

    [Fact]
    public void UltimasComprasERepetir()
    {
        // This number has no sales yet, so option 3 answers with a fixed message.
        Assert.Equal("Não há vendas.", bot.Dizer("5511988880010", "3"));
        Banco.Cliente("(11)98888-0011", "BIA");
        Banco.Venda(1001, "(11)98888-0011", "2026-11-20 10:00", "DINHEIRO", "S", (1, 1, 25.90m));
        Banco.Venda(1002, "(11)98888-0011", "2026-12-02 10:00", "DINHEIRO", "S", (3, 2, 8.50m));
        // Sales are listed newest first, each with its total and items.
        Assert.Contains("1 - 02/12/2026 - R$ 17,00 (2 x FEIJAO)\n2 - 20/11/2026 - R$ 25,90 (1 x ARROZ 5KG)", bot.Dizer("5511988880011", "3"));
        string r = bot.Dizer("5511988880011", "1");
        Assert.Contains("adicionado com sucesso", r);
        Assert.Contains("2 x FEIJAO - R$ 17,00", r);
        // Repeating sale 1 copies its quantity of 2 into the order in progress.
        Assert.Equal(2, Banco.Valor("select i.QUANTIDADE from PEDIDOS_ITENS i join PEDIDOS p on p.CODIGO = i.PEDIDO where p.STATUS = 'ANDAMENTO' and p.CLIENTE = (select CODIGO from CLIENTES where CELULAR = '(11)98888-0011')"));
    }

    [Fact]
    public void StatusDoUltimoPedido()
    {
        // The first message creates the client, which the insert below then relies on for its
        // client code.
        Assert.Equal("Você ainda não tem pedidos.", bot.Dizer("5511988880012", "4"));
        // The order row is written directly, so option 4 reports whatever status is stored.
        Banco.Valor("insert into PEDIDOS (CLIENTE, DATAHORA, STATUS) values ((select CODIGO from CLIENTES where CELULAR = '(11)98888-0012'), '2026-12-10 15:30', 'ENTREGUE')");
        Assert.EndsWith(" de 10/12/2026 15:30, está: *ENTREGUE*", bot.Dizer("5511988880012", "4"));
    }

    [Fact]
    public void Promocoes()
    {
        string n = "5511988880013";
        Assert.Equal(PedirProduto, bot.Dizer(n, "5"));
        // The promotion shows the old price and the lower price for products that have one.
        Assert.Equal("*Promoções:*\nARROZ 5KG de R$ 25,90 por *R$ 19,90*", bot.Dizer(n, "arroz"));
        bot.Dizer(n, "5");
        Assert.Equal("Não há promoções para esse produto no momento.", bot.Dizer(n, "feijao"));
    }

    [Fact]
    public void FalarComAtendente()
    {
        string n = "5511988880014", cel = Cel(n);
        Assert.Equal("Um atendente lhe atenderá assim que possível, em que podemos ajudar?", bot.Dizer(n, "9"));
        // Option 9 switches the client to manual service ("F") and flags the message for
        // attention.
        Assert.Equal("F", Banco.Valor($"select TIPO_ATENDIMENTO from CLIENTES where CELULAR = '{cel}'"));
        Assert.Equal("S", Banco.Valor($"select ATENCAO from WPP_REGISTRO where CELULAR = '{cel}' and MENSAGEM = '9' and STATUS = 'AGUARDANDO'"));
        // The count is taken before the customer writes again, so the later assert can prove the
        // bot did not answer.
        int antes = bot.Mensagens(n).Count;
        Bot.Post("texto?de=" + n, System.Text.Encoding.UTF8.GetBytes("preciso de ajuda"));
        Bot.Esperar(() => (long)Banco.Valor($"select count(*) from WPP_MENSAGENS where CELULAR = '{cel}' and MENSAGEM = 'PRECISO DE AJUDA'") == 1, 30);
        // The pause gives any automatic reply time to arrive before counting; exactly one new
        // message, the customer's, must be there.
        Thread.Sleep(3000);
        Assert.Equal(antes + 1, bot.Mensagens(n).Count);
    }

    [Fact]
    public void Cancelar()
    {
        string n = "5511988880015", cel = Cel(n);
        Conversa(n, "1", "feijao", "sim");
        // "Cancelar" in the middle of an order cancels it and goes back to the greeting.
        Assert.Matches(Saudacao, bot.Dizer(n, "Cancelar"));
        Assert.Equal("CANCELADO", Banco.Valor($"select STATUS from PEDIDOS where CLIENTE = (select CODIGO from CLIENTES where CELULAR = '{cel}')"));
        Assert.Equal(PedirProduto, bot.Dizer(n, "1"));
    }

    [Fact]
    public void MensagensDaEquipe()
    {
        string n = "5511988880016", cel = Cel(n), anexo = bot.Pasta + "/catalogo.png";
        File.WriteAllBytes(anexo, Png(30));
        // Rows typed ENVIAR or ANEXO in WPP_MENSAGENS are messages the team queues for the bot to
        // send.
        foreach (var (mensagem, tipo) in new[] { ("Seu pedido saiu para entrega", "ENVIAR"), ("Obrigado pela compra!", "ENVIAR"), (anexo, "ANEXO") })
        {
            Banco.Valor($"insert into WPP_MENSAGENS (CELULAR, MENSAGEM, TIPO) values ('{cel}', '{mensagem}', '{tipo}')");
        }
        Bot.Esperar(() => bot.Mensagens(n).Count == 3, 60);
        var recebidas = bot.Mensagens(n);
        // The two texts arrive in the order they were inserted, and the file arrives as one image
        // sent by the bot.
        Assert.Equal(new[] { "Seu pedido saiu para entrega", "Obrigado pela compra!" }, recebidas.Where(m => !m.imagem).Select(m => m.texto));
        Assert.Single(recebidas, m => m.imagem && m.deMim);
        // Once sent, each row's type changes, to ENVIADA for text and ANEXOENV for files.
        Bot.Esperar(() => (long)Banco.Valor($"select count(*) from WPP_MENSAGENS where CELULAR = '{cel}' and TIPO in ('ENVIADA', 'ANEXOENV')") == 3, 30);
        // The WhatsApp message id is stored in upper case against the sent row.
        Assert.Equal(recebidas.First(m => m.texto == "Obrigado pela compra!").id.ToUpper(), Banco.Valor($"select ID_WPP from WPP_MENSAGENS where MENSAGEM = 'Obrigado pela compra!'"));
    }

    [Fact]
    public void ImagemDoCliente()
    {
        string n = "5511988880017";
        Bot.Post("imagem?de=" + n, Png(20));
        Bot.Esperar(() => bot.Mensagens(n).Any(m => m.deMim), 60);
        // The first message in the chat is the posted image, and its id is the key used for the
        // stored attachment.
        string id = bot.Mensagens(n)[0].id.ToUpper();
        using (var imagem = new Bitmap(new MemoryStream((byte[])Banco.Valor($"select IMAGEM from WPP_ANEXOS where ID_WPP = '{id}'"))))
        {
            Assert.Equal(20, imagem.Width);
        }
        // The attachment is logged in the conversation under a marker text instead of the image
        // content.
        Assert.Equal("@ANEXORECEBIDO", Banco.Valor($"select first 1 MENSAGEM from WPP_REGISTRO where ID_WPP = '{id}'"));
        Assert.Empty(Directory.GetFiles(bot.Pasta + "/DIRFOTOS/temp"));
        using (var foto = new Bitmap(bot.Pasta + "/DIRFOTOS/11988880017.png"))
        {
            // The client's profile photo is kept 64 pixels wide, and the temp folder must be empty
            // after processing.
            Assert.Equal(64, foto.Width);
        }
    }

    [Fact]
    public void RegistroDaConversa()
    {
        string n = "5511988880018", cel = Cel(n);
        string resposta = bot.Dizer(n, "ola");
        // The chat shows the customer's message first and the bot's reply second.
        var ids = bot.Mensagens(n).Select(m => m.id.ToUpper()).ToList();
        Assert.Equal("OLA", Banco.Valor($"select MENSAGEM from WPP_MENSAGENS where TIPO = 'RECEBIDA' and CELULAR = '{cel}' and ID_WPP = '{ids[0]}' and DATAHORA is not null"));
        Bot.Esperar(() => (long)Banco.Valor($"select count(*) from WPP_MENSAGENS where TIPO = 'ENVIADA' and CELULAR = '{cel}' and ID_WPP = '{ids[1]}'") == 1, 30);
        // The reply is stored padded, so it is trimmed before comparing with the text the customer
        // saw.
        Assert.Equal(resposta, ((string)Banco.Valor($"select MENSAGEM from WPP_MENSAGENS where ID_WPP = '{ids[1]}'")).Trim());
    }
}
