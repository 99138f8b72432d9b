/*
 * Runs a WhatsApp Web customer-service bot. It drives Chrome through Selenium and keeps
 * conversation state in database tables reached through Funcoes. Main updates the program and
 * chromedriver, loads timings and limits from bot-config.ini, and formats the message templates.
 * Start then opens the browser, waits for the QR code to disappear and loops forever. Each pass
 * opens one unread chat, reads its last message and answers through a menu and order state
 * machine. The state is the tag stored with each received message and read back through
 * BuscarUltimoIdentificador. Each pass then sends any queued outgoing messages and attachments.
 * The local functions inside Start share the cycle variables cliNumero, cliMensagem, ID_WPP and
 * captMensagemInserida.
 */
using IniParser;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web;

namespace BotWhatsApp
{
    /// <summary>
    /// Holds the shared configuration as static fields; the bot itself runs in the instance method
    /// Start, so Main creates one Program to call it.
    /// </summary>
    class Program
    {

        /// <summary>
        /// Selenium treats Shift as a sticky modifier within one SendKeys call. Shift presses it,
        /// Enter with Shift held makes a line break in the chat box instead of sending, and the
        /// second Shift releases it. This is why multi-line replies are built with this string
        /// rather than a newline.
        /// </summary>
        public static string enter = Keys.Shift + Keys.Enter + Keys.Shift;
        public static string mensagemProduto = "Informe o nome do produto ou código, caso o tenha:";
        public static string mensagemCPF = "Informe o seu CPF:";
        /// <summary>
        /// {0} is replaced once in Main with the line-break sequence in enter. Until Main runs,
        /// this field still holds the raw template with the placeholders.
        /// </summary>
        public static string MensagemPedAndamento = "Digite: {0}*1 - Pesquisar outro item*{0}*2 - Finalizar o Pedido*{0}*3 - Cancelar o Pedido*";

        /// <summary>
        /// Starts with a comma so a greeting can be put in front, for example "Bom dia" + this or
        /// "Bom dia Maria" + this. {0} becomes the line break and {1} the company name, both filled
        /// once in Main.
        /// </summary>
        public static string mensagemInicial = ", você está falando com {1}, as opções são:{0} {0}*1️ - Consultar Produtos*{0}*2️ - Consultar saldo de crédito*{0}*3️ - Consultar últimas compras*{0}*4️ - Consultar status do último Pedido*{0}*5 - Consultar Promoções*{0}{0}*9 - Falar com um atendente* {0}{0}_Você pode voltar a esse menu a qualquer momento simplesmente digitando *Cancelar*._ ";
        public static string mensagemInicialManual = "Um atendente lhe atenderá assim que possível, em que podemos ajudar?";

        /// <summary>
        /// Static field initializers run in textual order, so enter above is already set when this
        /// concatenation runs; moving enter below these fields would leave it null here.
        /// </summary>
        public static string mensagemQuantidade = @"Precisa de apenas 1 unidade?" + enter + "_Digite *Sim* ou a quantidade desejada_";
        /// <summary>
        /// Sent whenever the order checkout reaches the payment step. The replies 1, 2 and 3 are
        /// mapped to DINHEIRO, CARTÃO and CRÉDITO in the ped.finalizando branch of Start.
        /// </summary>
        public static string mensagemFormaPagamento = @"Qual a forma de pagamento?" + enter + " " + enter + "*1 - DINHEIRO*" + enter + "*2 - CARTÃO*" + enter + "*3 - CRÉDITO*";

        #region CLASSES
        /// <summary>
        /// These CSS class names locate elements of the web page. Names with spaces are several
        /// classes: they are matched either as the whole class attribute in XPath, or turned into a
        /// compound CSS selector by replacing spaces with dots.
        /// </summary>
        public static string CN_qrcode = "_3jid7"; // ---> Localização da Classe do QRCODE
        public static string CN_btvoltar = "_2TiQe _3EhXO"; // ---> Localização do botão de voltar para chat inicial
        public static string CN_btnaolido = "_38M1B"; // ---> Localização da imagem verde de msg não lida (Essa localização é mutável)
        public static string CN_campocontato = "_2KQyF"; // ---> Localização do campo com o número do cliente (Essa localização é mutável)
        /// <summary>
        /// Already written in dotted form because it is only used inside a CSS selector of the form
        /// "span." + name.
        /// </summary>
        public static string CN_numerodocampo = "_35k-1._1adfa._3-8er"; // ---> Localização do campo com o número do cliente (Essa localização é mutável)
        public static string CN_blocomensagens = "GDTQm"; // ---> Localização dos blocos de mensagens (Essa localização é mutável)
        public static string CN_imagemrecebida = "_1-59F";
        public static string CN_btenviaranexo = "SncVf _3doiV"; // ---> Localização do botão de enviar da janela de anexo (Essa localização é mutável)
        public static string CN_chatbox = "_2A8P4"; // ---> Localização da caixa de texto do chat
        public static string CN_clifoto = "-y4n1"; // ---> Localização da div que abriga a foto do cliente
        /// <summary>
        /// Not refreshed by AtualizaClassNames. PesquisarUltimasMensagens compares it with the
        /// complete class attribute of each block to skip the date dividers.
        /// </summary>
        public static string CN_filtromarcdatas = @"-GDTQm _397qe focusable-list-item"; // ---> CLASSE DO DIVISOR DE DATAS (TOAST)
        #endregion

        /// <summary>
        /// Defaults are in milliseconds. Main overwrites them with the bot-config.ini values, which
        /// are given in seconds and multiplied by 1000, so a setting of 3 gives 3000.
        /// </summary>
        public static int tempoSendKeys = 3000;
        public static int tempoWaitQRCode = 5000;
        public static int tempoFindChatBox = 1000;
        public static int tempoAncoraClick = 3000;
        public static int tempoMsgNotRead = 1000;

        /// <summary>
        /// Pause at the top of every main-loop pass. At 0 the loop polls the page without waiting.
        /// </summary>
        public static int tempoCiclo = 0;

        /// <summary>
        /// Must end with a path separator, because GetImaBloco builds file paths as PastaTemporaria
        /// + file name. Chrome is also told to download into this folder in IniciarNavegador.
        /// </summary>
        public static string PastaTemporaria = "C:\\talvano\\DIRFOTOS\\temp\\";
        /// <summary>
        /// Compared as a string with the versao key of the downloaded att.ini; any difference, not
        /// only a higher number, triggers the self-update.
        /// </summary>
        static string Versao = "3";


        /// <summary>
        /// Downloads BCN.ini and copies the keys of its NOMES section into the CN_ fields, so
        /// changed page class names can be picked up without a new build.
        /// </summary>
        public void AtualizaClassNames()
        {
            try
            {
                // The old file is removed first so a stale copy is not parsed if the download
                // fails. A missing file is ignored.
                try 
                {
                    File.Delete("./BCN.ini");
                } catch { }

                WebClient cln = new WebClient();
                // Forces TLS 1.2 for the WebClient download that follows.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                cln.DownloadFile("https://updates.example/bot/main/BCN.ini", "BCN.ini");
                var parserBCN = new FileIniDataParser();
                IniParser.Model.IniData IniParamBCN = parserBCN.ReadFile("BCN.ini");

                CN_qrcode = IniParamBCN["NOMES"]["qrcode"];
                CN_btvoltar = IniParamBCN["NOMES"]["btvoltar"];
                CN_btnaolido = IniParamBCN["NOMES"]["btnaolido"];
                CN_campocontato = IniParamBCN["NOMES"]["campocontato"];
                CN_numerodocampo = IniParamBCN["NOMES"]["numerodocampo"];
                CN_blocomensagens = IniParamBCN["NOMES"]["blocomensagens"];
                CN_imagemrecebida = IniParamBCN["NOMES"]["imagemrecebida"];
                CN_btenviaranexo = IniParamBCN["NOMES"]["btenviaranexo"];
                CN_chatbox = IniParamBCN["NOMES"]["chatbox"];
                CN_clifoto = IniParamBCN["NOMES"]["clifoto"];
            }
            catch (Exception e)
            {
                // On any failure the CN_ fields keep whatever values they already hold, and Start
                // continues with them.
                Funcoes.RetornaExcexao("Não foi possível atualizar os nomes das classes!!! " + e.ToString());
            }
        }
        /// <summary>
        /// Checks two remote values from att.ini: the Chrome version, which decides whether a new
        /// chromedriver.exe is fetched, and the program version, which decides whether the bot
        /// replaces itself and exits.
        /// </summary>
        public static void AtualizarVersao()
        {
            try
            {
                // Leftovers from an earlier update run are removed so the new att.ini is the one
                // parsed.
                try {
                    File.Delete("./att.ini");
                    File.Delete("./att.bat");
                } catch { }
                WebClient NC = new WebClient();
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                NC.DownloadFile("https://updates.example/bot/main/att.ini", "att.ini");
                var parser = new FileIniDataParser();
                IniParser.Model.IniData IniParam = parser.ReadFile("att.ini");
                // A different Chrome version leads to a download of the driver into a folder named
                // after that version, for example chromedriver/<versaochrome>/chromedriver.exe.
                // Funcoes.versaoChrome is the version that the running process holds.
                if (Funcoes.versaoChrome != IniParam["DADOS"]["versaochrome"])
                {
                    if (!Directory.Exists("chromedriver/" + IniParam["DADOS"]["versaochrome"] + "/"))
                    {
                        Directory.CreateDirectory("chromedriver/" + IniParam["DADOS"]["versaochrome"] + "/");
                    }
                    string arquivo = "chromedriver/" + IniParam["DADOS"]["versaochrome"] + "/chromedriver.exe";
                    NC.DownloadFile("https://updates.example/bot/main/chromedriver.exe", arquivo);
                }
                // The new executable is saved under a second name because the running
                // BotWhatsApp.exe is locked by Windows and cannot be overwritten while this
                // process runs.
                if (Versao != IniParam["DADOS"]["versao"])
                {
                    NC.DownloadFile("https://updates.example/bot/main/bin.exe", "BotWhatsApp-.exe");

                    // The batch file waits 10 seconds so this process has exited before the
                    // renames. It then keeps the old executable under a timestamped name and puts
                    // the downloaded one in its place. The timestamp uses the ddMMyyHHmmssffffff
                    // format, so repeated updates never reuse a name.
                    StreamWriter batFile = new StreamWriter("att.bat");
                    batFile.AutoFlush = true;
                    batFile.WriteLine("@ECHO OFF");
                    batFile.WriteLine("echo Não feche esta tela!!!");
                    batFile.WriteLine("echo ");
                    batFile.WriteLine("timeout /t 10");
                    batFile.WriteLine("ren BotWhatsApp.exe BotWhatsApp" + DateTime.Now.ToString("ddMMyyHHmmssffffff") + ".exe");
                    batFile.WriteLine("ren BotWhatsApp-.exe BotWhatsApp.exe");
                    batFile.WriteLine("start BotWhatsApp.exe");
                    batFile.Close();
                    // Starts the batch file and then ends this process at once; the batch file
                    // later launches the new executable.
                    System.Diagnostics.Process.Start("att.bat");
                    Environment.Exit(0);
                }
            }
            catch (Exception e)
            {
                // Network or parse errors are only reported, and Main goes on with the current
                // version.
                Funcoes.RetornaExcexao("Não foi possível verificar Atualizações!!! " + e.ToString());
            }

        }

        /// <summary>
        /// The order matters here: updates run before the configuration is read, and the templates
        /// are formatted after Funcoes.Inicializar. Start runs last and never returns.
        /// </summary>
        static void Main()
        {
            try
            {
                AtualizarVersao();
                Funcoes.AtualizaVersaoChrome();
                var parser = new FileIniDataParser();
                IniParser.Model.IniData IniParam = parser.ReadFile("bot-config.ini");
                // Every timing in bot-config.ini is in whole seconds. A non-numeric value makes
                // int.Parse throw, and the catch below then skips every setting after it.
                tempoSendKeys = int.Parse(IniParam["CONFIG"]["tempoSendKeys"]) * 1000;
                tempoWaitQRCode = int.Parse(IniParam["CONFIG"]["tempoWaitQRCode"]) * 1000;
                tempoFindChatBox = int.Parse(IniParam["CONFIG"]["tempoFindChatBox"]) * 1000;
                tempoAncoraClick = int.Parse(IniParam["CONFIG"]["tempoAncoraClick"]) * 1000;
                tempoMsgNotRead = int.Parse(IniParam["CONFIG"]["tempoMsgNotRead"]) * 1000;
                tempoCiclo = int.Parse(IniParam["CONFIG"]["tempoCiclo"]) * 1000;
                PastaTemporaria = IniParam["CONFIG"]["PastaTemporaria"];
                Funcoes.maximoProdPromocoes = int.Parse(IniParam["CONFIG"]["maximoProdPromocoes"]);
                Funcoes.maximoProdPesquias = int.Parse(IniParam["CONFIG"]["maximoProdPesquias"]);
                Funcoes.maximoUltimasVendas = int.Parse(IniParam["CONFIG"]["maximoUltimasVendas"]);
                Funcoes.configAutoPadrao = IniParam["CONFIG"]["configAutoPadrao"];
            }
            catch (Exception e)
            {
                // The settings read before the failing one stay applied, and the rest keep their
                // defaults.
                Funcoes.RetornaExcexao("Erro ao ler os parâmetros :" + e.ToString());
            }
            Program p = new Program();
            Funcoes.Inicializar();

            // Formatting happens only here and only once; the fields are overwritten with the
            // result, so later code sees finished text with real line breaks.
            MensagemPedAndamento = string.Format(MensagemPedAndamento, enter );
            mensagemInicial = string.Format(mensagemInicial, enter, Funcoes.nomeEmpresa );
            
            p.Start();
        }

        /// <summary>
        /// Runs the bot. The local functions below capture and share the locals declared here, such
        /// as driver1, cliNumero, cliMensagem, ID_WPP and captMensagemInserida, so they read and
        /// write the state of the current cycle directly.
        /// </summary>
        void Start()
        {
            AtualizaClassNames();

            // The folder has to exist before Chrome starts, because it is set as the download
            // directory and GetImaBloco lists its files.
            if(!Directory.Exists(PastaTemporaria))
            {
                Directory.CreateDirectory(PastaTemporaria);
            }

            ChromeOptions options = null;
            IWebDriver driver1 = null;
            // Set whenever a branch has stored the incoming message; if it is still false when the
            // cycle ends, the message is stored as ABERTO with an empty tag.
            bool captMensagemInserida = false;
            string delay = "";
            int qDelay = 0;
            Bitmap ImagemAnexada = null;

            IniciarNavegador("https://web.whatsapp.com/");

            Console.Clear();
            Console.WriteLine("Bot executando...");
            
            bool exec = true;
            string ID_WPP = "";
            string DataHoraMensagem = "";
            

            string cliNumero = "";
            string cliMensagem = "";
            string identificador = ""; //-- verificar se a pergunta foi enviada pelo numero de telefone do cliente
            string ultimoIdentificador = "";
            string saudacao;
            bool capValidaPedidosAberto; // -- Para verificar se o numero do cliente ja existe na tabela de pedidos em aberto
            DataTable dt = null;
            int hora;
            bool capqrc1 = false;
            delay = "";
            // Builds a prefix of qDelay spaces that goes in front of every message typed by
            // MandarMensagem; for example, 3 gives three spaces. qDelay is also added to a wait in
            // GetImaBloco.
            qDelay = Funcoes.CalculaDelay();
            for (int i = 0; i < qDelay; i++)
            {
                delay = delay + " ";
            }

            // Busy-waits while the QR code element is present. The first failed lookup, which
            // means the session is logged in, ends the wait. IniciarNavegador already slept
            // tempoWaitQRCode so the page could load before this check.
            while (!capqrc1)
            {
                try
                {                    
                    driver1.FindElement(By.ClassName(CN_qrcode));
                }
                catch 
                { 
                    capqrc1 = true;                    
                }                
            }

            // exec is never set to false, so the loop runs until the process is stopped.
            while (exec == true)
            {
                // Heartbeat: every pass rewrites row 1 of wpp_status_onoff as WORKING.
                Funcoes.InsUpdSQL($"update or insert into wpp_status_onoff (codigo, estado) values(1,'WORKING')");
                Thread.Sleep(tempoCiclo);
                try
                {
                    driver1.Manage().Window.Maximize();
                }
                catch
                {
                    Funcoes.RetornaExcexao("Não Minimize ou redimensione o BOT!!");
                }
                
                // Per-cycle values are cleared so data from the previous chat never leaks into
                // this one.
                cliMensagem = "";
                cliNumero = "";
                identificador = "";
                ultimoIdentificador = "";
                ID_WPP = "";
                captMensagemInserida = false;

                try
                {
                    // Going back to the chat list and clicking the unread marker opens the next
                    // chat that has unread messages. If none exists, FindElement throws, the outer
                    // catch drops the rest of the pass, and only the outgoing queue is processed.
                    IWebElement btVoltar = driver1.FindElement(By.XPath("//div[@class='" + CN_btvoltar + "']"));
                    btVoltar.Click();

                    IWebElement btnaolido = driver1.FindElement(By.ClassName(CN_btnaolido));
                    Thread.Sleep(tempoMsgNotRead);
                    btnaolido.Click();
                    
                    //Exibe na caixa se existir alguma requisição                    

                    try
                    {
                        // Reads the contact's displayed number from the chat header and turns it
                        // into a local format. For example, "+55 11 8888-7777" becomes
                        // "(11)8888-7777", which has 13 characters and so gets the mobile 9 to
                        // become "(11)98888-7777". A 9-digit number gives 14 characters and is
                        // left as it is.
                        IWebElement cliCampo = driver1.FindElement(By.ClassName(CN_campocontato));
                        IWebElement NumCampo = cliCampo.FindElement(By.CssSelector("span." + CN_numerodocampo));
                        identificador = NumCampo.Text;
                        cliNumero = NumCampo.Text;
                        cliNumero = cliNumero.Replace("+55 ", "(");
                        cliNumero = cliNumero.Replace(" ", ")");

                        //CRIA O BOT PARA PESSOAS FISICAS. CELULAR COM 8 DIGITOS - ADICIONANDO 9
                        if (cliNumero.Count() == 13)
                        {
                            cliNumero = cliNumero.Replace(")", ")9");
                        }

                        // Only contacts shown with a +55 number are read and answered. Saved
                        // contacts shown by name, or other countries, leave cliMensagem empty and
                        // skip the state machine below.
                        if (identificador.Contains("+55"))
                        {
                            VerificarBloco();
                        }
                    }
                    catch (Exception e)
                    {
                        Funcoes.RetornaExcexao("Não foi possível obter a lista de mensagens do contato ou alteraram os nomes das classes em web.whatsapp.com." + e.ToString());
                    }

                    // Função para validar as requisições
                    try
                    {
                        // The state machine: the tag stored with the client's last message, held
                        // in ultimoIdentificador, selects a branch. An empty tag means the client
                        // is at a menu. Each branch stores the incoming message with the tag that
                        // the next reply should match.
                        if (identificador.Contains("+55") == true)
                        {
                            if (Funcoes.ClienteAutomatico(cliNumero) == true)
                            {
                                // cliMensagem is upper-cased in VerificarBloco, so typing cancelar
                                // in any case reaches this branch. The open records and the order
                                // in progress are cancelled, and the replaced text then flows on
                                // through the rest of the cycle as the message.
                                if (cliMensagem == "CANCELAR")
                                {
                                    Funcoes.InsereMensagemRecebida(cliNumero, "", cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                                    cliMensagem = "~Registro anterior cancelado pelo cliente~";
                                    CancelarStatusClienteAberto(cliNumero);
                                    Funcoes.CancelarPedidoAndamento(cliNumero);
                                }

                                capValidaPedidosAberto = Funcoes.VerificaPedidos(cliNumero);

                                // First contact: the number is registered, the profile photo is
                                // fetched only when InsereContatoNovo reports true, and a
                                // placeholder name "CLIENTE - " plus the result of GetNumeric is
                                // stored. The greeting below removes this placeholder again.
                                if (Funcoes.BuscarCliente(cliNumero).Rows.Count < 1)
                                {
                                    if (Funcoes.InsereContatoNovo(cliNumero))
                                    {
                                        BuscarImagem(cliNumero);
                                    }

                                    Funcoes.InsereNome(cliNumero, "CLIENTE - " + Funcoes.GetNumeric(cliNumero));
                                }

                                try
                                {
                                    ultimoIdentificador = Funcoes.BuscarUltimoIdentificador(cliNumero);
                                }
                                catch (Exception e)
                                {
                                    Funcoes.RetornaExcexao("Houve um erro ao buscar a ultima pergunta para esse numero: " + e.ToString());
                                }

                                if (ultimoIdentificador != "")
                                {
                                    // Exact match on "1." means a search term was requested. The
                                    // reply is searched, and with one or more results the tag "1."
                                    // plus the search text is stored, so the Contains("1.") branch
                                    // further down can recover the product name.
                                    if (ultimoIdentificador == "1.")
                                    {
                                        List<string> pNome = Funcoes.BuscarProduto(cliMensagem);
                                        int pNomec = pNome.Count;
                                        
                                        if (pNomec == 1)
                                        {
                                            Funcoes.InsereMensagemRecebida(cliNumero, "1." + cliMensagem, cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                                            captMensagemInserida = true;
                                            string mensagem = pNome[0] + " Deseja realizar um pedido para esse produto? *Sim* / *Não* ";
                                            MandarMensagem(mensagem, null);
                                        }
                                        else if (pNomec > 1)
                                        {
                                            Funcoes.InsereMensagemRecebida(cliNumero, "1." + cliMensagem, cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                                            captMensagemInserida = true;
                                            string msglProd = "Os seguintes Produtos foram encontrados:" + enter;
                                            int i = 0;

                                            // Numbers the results from 1 in list order. The number
                                            // the client replies with is later checked against the
                                            // result count in the numeric branch of
                                            // Contains("1.").
                                            foreach (string pn in pNome)
                                            {
                                                i++;
                                                msglProd = msglProd + enter + i + " - " + pn;
                                            }

                                            string mensagem = msglProd + enter + enter + "_Para realizar o pedido de algum item, basta responder com o número correspondente, ou *cancelar* se quiser retornar._";
                                            MandarMensagem(mensagem, null);
                                        }
                                        else if (pNomec < 1)
                                        {
                                            string mensagem = "Produto não encontrado ou estoque zerado, tente novamente.";
                                            Funcoes.InsereMensagemRecebida(cliNumero, "", cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                                            captMensagemInserida = true;
                                            MandarMensagem(mensagem, null);
                                        }
                                    }
                                    else if (ultimoIdentificador == "3.")
                                    {
                                        Funcoes.InsereMensagemRecebida(cliNumero, "", cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                                        captMensagemInserida = true;
                                        string retornop = Funcoes.RepetirPedido(cliNumero, cliMensagem);
                                        if (retornop.Contains("adicionado com sucesso"))
                                        {
                                            MandarMensagem(retornop, null);
                                            DeletarUltimaPergunta(cliNumero);
                                        }
                                        else
                                        {
                                            MandarMensagem(retornop, null);
                                        }
                                    }
                                    else if (ultimoIdentificador == "5.")
                                    {
                                        Funcoes.InsereMensagemRecebida(cliNumero, "", cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                                        captMensagemInserida = true;
                                        string promocoes = Funcoes.BuscarPromocoes(cliMensagem);
                                        MandarMensagem(promocoes, null);
                                        CancelarStatusClienteAberto(cliNumero);
                                    }
                                    else if (ultimoIdentificador == "adicionandoProduto")
                                    {
                                        string addProd = Funcoes.InsereOKProduto(cliNumero, cliMensagem);
                                        if (addProd != "")
                                        {
                                            if (!addProd.Contains("Não há"))
                                            {
                                                Funcoes.InsereMensagemRecebida(cliNumero, "", cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                                                captMensagemInserida = true;
                                                MandarMensagem(addProd + MensagemPedAndamento, null);
                                                DeletarUltimaPergunta(cliNumero);
                                            }
                                            else
                                            {
                                                Funcoes.InsereMensagemRecebida(cliNumero, "", cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                                                captMensagemInserida = true;
                                                MandarMensagem(addProd, null);
                                            }
                                        }
                                        else
                                        {
                                            Funcoes.InsereMensagemRecebida(cliNumero, "", cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                                            captMensagemInserida = true;
                                            string mensagem = "*Comando Inválido!*" + enter + "Caso precise apenas uma unidade, digite *Sim*, caso contrário, digite a quantidade desejada.";
                                            MandarMensagem(mensagem, null);
                                        }
                                    }
                                    else if (ultimoIdentificador.Contains("1."))
                                    {
                                        if (cliMensagem == "SIM")
                                        {
                                            // The stored search text is recovered by removing "1."
                                            // from the tag, for example "1.ARROZ" gives "ARROZ",
                                            // and it is searched again to check that stock still
                                            // exists.
                                            string NomeProduto = ultimoIdentificador.Replace("1.", "");
                                            List<string> pNc = Funcoes.BuscarProduto(NomeProduto);
                                            string addProd = Funcoes.AddItensPedido(NomeProduto, "1", cliNumero);

                                            // On success the question is cleared before the new
                                            // tag adicionandoProduto is stored, so the next reply
                                            // goes to the quantity branch.
                                            if (pNc.Count >= 1)
                                            {
                                                if (addProd.Contains("Total do Pedido"))
                                                {
                                                    addProd = addProd + enter + mensagemQuantidade;
                                                }

                                                DeletarUltimaPergunta(cliNumero);
                                                
                                                Funcoes.InsereMensagemRecebida(cliNumero, "adicionandoProduto", cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                                                captMensagemInserida = true;
                                                MandarMensagem(addProd, null);
                                            }
                                            else
                                            {
                                                string mensagem = "Produto não adicionado, o estoque acabou.";
                                                Funcoes.InsereMensagemRecebida(cliNumero, "", cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                                                captMensagemInserida = true;
                                                MandarMensagem(mensagem, null);
                                            }
                                        }
                                        else if (cliMensagem == "NÃO" || cliMensagem == "NAO")
                                        {
                                            Funcoes.InsereMensagemRecebida(cliNumero, "", cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                                            captMensagemInserida = true;
                                            MandarMensagem("Obrigado!", null);
                                            DeletarUltimaPergunta(cliNumero);
                                        }
                                        else if (Funcoes.Isnumber(cliMensagem) == true)
                                        {
                                            string NomeProduto = ultimoIdentificador.Replace("1.", "");
                                            List<string> pNc = Funcoes.BuscarProduto(NomeProduto);
                                            string addProd = Funcoes.AddItensPedido(NomeProduto, cliMensagem, cliNumero);

                                            // The number must not exceed the result count: with 3
                                            // results a reply of 2 is accepted and 4 is rejected.
                                            // A reply too large for int makes Convert.ToInt32
                                            // throw, and the catch of the main procedure reports
                                            // it.
                                            if (pNc.Count >= Convert.ToInt32(cliMensagem))
                                            {
                                                DeletarUltimaPergunta(cliNumero);

                                                Funcoes.InsereMensagemRecebida(cliNumero, "adicionandoProduto", cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                                                captMensagemInserida = true;
                                                MandarMensagem(addProd + mensagemQuantidade, null);
                                            }
                                            else
                                            {
                                                string mensagem = "Produto não adicionado, é necessário digitar o numero correspondente.";
                                                Funcoes.InsereMensagemRecebida(cliNumero, "", cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                                                captMensagemInserida = true;
                                                MandarMensagem(mensagem, null);
                                            }
                                        }
                                        else
                                        {
                                            string mensagem = "Comando Inválido, tente novamente ou digite Cancelar.";
                                            Funcoes.InsereMensagemRecebida(cliNumero, "", cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                                            captMensagemInserida = true;
                                            MandarMensagem(mensagem, null);
                                        }
                                    }
                                    else if (ultimoIdentificador == "ped.finalizando")
                                    {
                                        string etapas = Funcoes.VerificaPedidoOK(cliNumero);
                                        if (etapas == "ok")
                                        {
                                            FinalizarPedidoCliente(cliNumero);
                                        }
                                        else if (etapas == "Inserir forma de pagamento:")
                                        {
                                            // Only 1, 2 or 3 store a payment method. Any other
                                            // reply goes straight to VerificaOperacaoPedido, which
                                            // finds the step unchanged and answers "Opção
                                            // Inválida" with the prompt again.
                                            if (cliMensagem == "1")
                                            {
                                                Funcoes.InsereFormaPG(cliNumero, "DINHEIRO");
                                                VerificaOperacaoPedido(cliNumero, etapas);
                                            }
                                            else if (cliMensagem == "2")
                                            {
                                                Funcoes.InsereFormaPG(cliNumero, "CARTÃO");
                                                VerificaOperacaoPedido(cliNumero, etapas);
                                            }
                                            else if (cliMensagem == "3")
                                            {
                                                Funcoes.InsereFormaPG(cliNumero, "CRÉDITO");
                                                VerificaOperacaoPedido(cliNumero, etapas);
                                            }
                                            else
                                            {
                                                VerificaOperacaoPedido(cliNumero, etapas);
                                            }
                                        }
                                        else if (etapas.Contains("Inserir Troco"))
                                        {
                                            Funcoes.InsereTroco(cliNumero, cliMensagem);
                                            VerificaOperacaoPedido(cliNumero, etapas);
                                        }
                                        else if (etapas == "Inserir CEP:")
                                        {
                                            Funcoes.InsereCEP(cliNumero, cliMensagem);
                                            VerificaOperacaoPedido(cliNumero, etapas);
                                        }
                                        else if (etapas == "Inserir Rua:")
                                        {
                                            Funcoes.InsereEndereco(cliNumero, cliMensagem);
                                            VerificaOperacaoPedido(cliNumero, etapas);
                                        }
                                        else if (etapas == "Inserir Numero da casa/Prédio:")
                                        {
                                            Funcoes.InsereNROCasa(cliNumero, cliMensagem);
                                            VerificaOperacaoPedido(cliNumero, etapas);
                                        }
                                        else if (etapas == "Inserir Bairro:")
                                        {
                                            Funcoes.InsereBairro(cliNumero, cliMensagem);
                                            VerificaOperacaoPedido(cliNumero, etapas);
                                        }
                                        else if (etapas == "Inserir Cidade:")
                                        {
                                            Funcoes.InsereCidade(cliNumero, cliMensagem);
                                            VerificaOperacaoPedido(cliNumero, etapas);
                                        }
                                        else if (etapas == "Inserir UF:")
                                        {
                                            Funcoes.InsereUF(cliNumero, cliMensagem);
                                            VerificaOperacaoPedido(cliNumero, etapas);
                                        }
                                        else if (etapas == "Inserir Complemento:")
                                        {
                                            Funcoes.InsereComplemento(cliNumero, cliMensagem);
                                            VerificaOperacaoPedido(cliNumero, etapas);
                                        }
                                        else if (etapas == "Inserir Observações:")
                                        {
                                            Funcoes.InsereOBS(cliNumero, cliMensagem);
                                            VerificaOperacaoPedido(cliNumero, etapas);
                                        }
                                        else if (etapas == "Inserir seu nome:")
                                        {
                                            // The name step also registers the number when it is
                                            // new and fetches the photo, in the same way as a
                                            // first contact.
                                            if (Funcoes.InsereContatoNovo(cliNumero))
                                            {
                                                BuscarImagem(cliNumero);
                                            }

                                            Funcoes.InsereNome(cliNumero, cliMensagem);
                                            VerificaOperacaoPedido(cliNumero, etapas);
                                        }
                                        else if (etapas.Contains("Insira seu CPF"))
                                        {
                                            Funcoes.InsereCPF(cliNumero, cliMensagem);
                                            VerificaOperacaoPedido(cliNumero, etapas);
                                        }
                                        else if (etapas.Contains("Os dados do Endereço"))
                                        {
                                            Funcoes.InsereOK(cliNumero, cliMensagem);
                                            VerificaOperacaoPedido(cliNumero, etapas);
                                        }
                                    }
                                    else
                                    {
                                        // Any stored tag not handled above gets a fixed reply and
                                        // is cleared, so the client goes back to the menu on the
                                        // next message.
                                        Funcoes.InsereMensagemRecebida(cliNumero, "", cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                                        captMensagemInserida = true;
                                        string mensagem = "Funcionalidade em Desenvolvimento";
                                        MandarMensagem(mensagem, null);
                                        DeletarUltimaPergunta(cliNumero);
                                    }
                                }
                                else
                                {
                                    // grava mensagem com o identificador em branco, e manda o menu padrão pro cliente
                                    if (capValidaPedidosAberto)
                                    {
                                        if (cliMensagem == "1")
                                        {
                                            // The reply is sent before the message is stored, so
                                            // the ID_WPP passed here is the one MandarMensagem
                                            // read after sending.
                                            MandarMensagem(mensagemProduto, null);
                                            Funcoes.InsereMensagemRecebida(cliNumero, "1.", cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                                            captMensagemInserida = true;
                                        }
                                        else if (cliMensagem == "2")
                                        {
                                            // Starts checkout by tagging the record
                                            // ped.finalizando and sending the first missing step.
                                            // The raw payment prompt is swapped for the formatted
                                            // payment menu.
                                            string etapas = Funcoes.VerificaPedidoOK(cliNumero);
                                            if (etapas == "Inserir forma de pagamento:")
                                            {
                                                etapas = mensagemFormaPagamento;
                                            }
                                            Funcoes.InsereMensagemRecebida(cliNumero, "ped.finalizando", cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                                            captMensagemInserida = true;
                                            MandarMensagem(etapas, null);
                                        }
                                        else if (cliMensagem == "3")
                                        {
                                            try
                                            {
                                                Funcoes.InsereMensagemRecebida(cliNumero, "", cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                                                captMensagemInserida = true;
                                                Funcoes.CancelarPedidoAndamento(cliNumero);
                                                MandarMensagem("*Pedido Cancelado!*", null);
                                            }
                                            catch (Exception e)
                                            {
                                                Funcoes.InsereMensagemRecebida(cliNumero, "", cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                                                captMensagemInserida = true;
                                                Funcoes.RetornaExcexao("Erro ao cancelar Pedido: " + e.ToString());
                                                MandarMensagem("Houve um erro ao cancelar o pedido, contate o suporte!", null);
                                            }
                                        }
                                        else
                                        {
                                            Funcoes.InsereMensagemRecebida(cliNumero, "", cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                                            captMensagemInserida = true;
                                            MandarMensagem(MensagemPedAndamento, null);
                                        }
                                    }
                                    else
                                    {
                                        // Main menu for clients without an order in progress.
                                        // Options 2 and 4 answer at once and clear the question.
                                        // Options 1, 3 and 5 store a tag, so the next reply is
                                        // routed by the state machine above.
                                        if (cliMensagem == "1") //ORÇAMENTO
                                        {
                                            Funcoes.InsereMensagemRecebida(cliNumero, "1.", cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                                            captMensagemInserida = true;
                                            MandarMensagem(mensagemProduto, null);
                                        }
                                        else if (cliMensagem == "2") //Limite de Compras
                                        {
                                            Funcoes.InsereMensagemRecebida(cliNumero, "", cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                                            captMensagemInserida = true;
                                            MandarMensagem(Funcoes.ConsultaLimiteSaldo(cliNumero), null);
                                            DeletarUltimaPergunta(cliNumero);
                                        }
                                        else if (cliMensagem == "3") //ÚLTIMAS VENDAS    
                                        {
                                            // The tag "3." is stored only when the text returned
                                            // does not contain "Não há vendas."; otherwise the
                                            // client stays at the menu.
                                            string pesq = Funcoes.BuscarUltimasVendas(cliNumero);
                                            if (!pesq.Contains("Não há vendas."))
                                            {
                                                Funcoes.InsereMensagemRecebida(cliNumero, "3.", cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                                                captMensagemInserida = true;
                                            }
                                            MandarMensagem(pesq, null);
                                        }
                                        else if (cliMensagem == "4") //SITUAÇÃO DO PEDIDO
                                        {
                                            Funcoes.InsereMensagemRecebida(cliNumero, "", cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                                            captMensagemInserida = true;
                                            MandarMensagem(Funcoes.BuscarStatusUltPedido(cliNumero), null);
                                            DeletarUltimaPergunta(cliNumero);
                                        }
                                        else if (cliMensagem == "5")
                                        {
                                            Funcoes.InsereMensagemRecebida(cliNumero, "5.", cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                                            captMensagemInserida = true;
                                            MandarMensagem(mensagemProduto, null);
                                        }
                                        else if (cliMensagem == "9")
                                        {
                                            // Hands the conversation to a person: the attendance
                                            // type is changed, open records become AGUARDANDO, and
                                            // this message is stored as AGUARDANDO as well.
                                            Funcoes.AlterarTipoAtendimento(cliNumero, "F");
                                            MudarStatusCliente(cliNumero);
                                            Funcoes.InsereMensagemRecebida(cliNumero, "", cliMensagem, "AGUARDANDO", true, DataHoraMensagem, ID_WPP);
                                            captMensagemInserida = true;
                                            MandarMensagem(mensagemInicialManual, null);
                                        }
                                        else //MANDA AS INSERÇÕES INICIAIS
                                        {
                                            string mensagem;
                                            try
                                            {
                                                dt = Funcoes.BuscarCliente(cliNumero);
                                            }
                                            catch (Exception e)
                                            {
                                                Funcoes.RetornaExcexao("Houve um erro ao buscar o cliente:" + e.ToString());
                                            }

                                            // Picks the greeting from the local hour: 3 to 12
                                            // gives Bom dia, 13 to 18 Boa tarde, and 19 to 2 Boa
                                            // noite; for example, at hour 2 the client is greeted
                                            // with Boa noite.
                                            hora = DateTime.Now.Hour;

                                            if (hora >= 3 && hora < 13)
                                            {
                                                saudacao = "Bom dia";
                                            }
                                            else if (hora >= 13 && hora < 19)
                                            {
                                                saudacao = "Boa tarde";
                                            }
                                            else
                                            {
                                                saudacao = "Boa noite";
                                            }

                                            if (dt.Rows.Count < 1)
                                            {
                                                Funcoes.InsereMensagemRecebida(cliNumero, "", cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                                                captMensagemInserida = true;
                                                mensagem = saudacao + mensagemInicial;
                                            }
                                            else
                                            {
                                                Funcoes.InsereMensagemRecebida(cliNumero, "", cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                                                captMensagemInserida = true;
                                                // Column 1 of the client row is put after the
                                                // greeting. The placeholder name given to new
                                                // contacts is then removed with its leading space,
                                                // so "Boa tarde CLIENTE - <digits>, você..." becomes
                                                // "Boa tarde, você...".
                                                mensagem = saudacao + " " + dt.Rows[0][1].ToString() + mensagemInicial;
                                                mensagem = mensagem.Replace(" CLIENTE - " + Funcoes.GetNumeric(cliNumero), "");
                                            }
                                            MandarMensagem(mensagem, null);
                                        }

                                    }
                                }
                            }
                            else
                            {
                                // Clients outside automatic service are not answered. Their
                                // message is stored as AGUARDANDO, and the recent messages on
                                // screen are captured for the human attendant.
                                if (captMensagemInserida == false)
                                {
                                    Funcoes.InsereMensagemRecebida(cliNumero, "", cliMensagem, "AGUARDANDO", false, DataHoraMensagem, ID_WPP);
                                    PesquisarUltimasMensagens();
                                    captMensagemInserida = true;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Funcoes.RetornaExcexao("Houve um erro inesperado no procedimento principal: " + e.ToString());
                    }

                }
                catch (Exception)
                {
                }
                // Runs on every pass, including passes that found no unread chat, so queued
                // outgoing messages are sent even when nobody writes in.
                EnviarMensManuais();
                if (captMensagemInserida == false)
                {
                    Funcoes.InsereMensagemRecebida(cliNumero, "", cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                }
            }

            // Opens Chrome with a persistent profile in ./Profile, so the WhatsApp login survives
            // restarts. Files download into PastaTemporaria. The method then waits tempoWaitQRCode
            // for the page to load. It assigns the captured driver1 and options used by every
            // other local function.
            void IniciarNavegador(string Link)
            {
                options = new ChromeOptions();
                options.AddArgument("--no-sandbox");
                options.AddArgument("user-data-dir=./Profile");
                options.AddUserProfilePreference("download.default_directory", PastaTemporaria);
                driver1 = new ChromeDriver(Funcoes.localChromeDriver, options);
                driver1.Manage().Window.Maximize();
                driver1.Navigate().GoToUrl(Link);
                Thread.Sleep(tempoWaitQRCode);
            }

            // Polls once a second until an element with the class exists. There is no timeout, so
            // a class name that never appears blocks the bot here.
            void AguardarElemento(string classe)
            {
                bool detEsperarQuadro = false;
                while (!detEsperarQuadro)
                {
                    Thread.Sleep(1000);
                    try
                    {
                        driver1.FindElement(By.ClassName(classe));
                        detEsperarQuadro = true;
                    }
                    catch
                    {
                        detEsperarQuadro = false;
                    }
                }
            }

            // If navigation fails, the browser is closed and started again on the same URL; only
            // an error during that restart propagates to the caller.
            void AbrirLink(string url)
            {
                try
                {
                    driver1.Navigate().GoToUrl(url);
                }
                catch
                {
                    try
                    {
                        driver1.Quit();
                        IniciarNavegador(url);
                    }
                    catch 
                    {
                        throw;
                    }
                }
            }

            // Sends the rows returned by BuscaMensagensEnviar. Rows typed ENVIAR are grouped by
            // number, and each other row is sent at once as an attachment through MandaImagem.
            void EnviarMensManuais()
            {
                try
                {
                    DataTable dtMsg = Funcoes.BuscaMensagensEnviar();
                    List<List<string>> mensagens = new List<List<string>>();
                    List<string> celular = new List<string>();
                    List<string> codMensagens = new List<string>();
                    List<string> Id_wppG = new List<string>();
                    string clientet = "";
                    foreach (DataRow row in dtMsg.Rows)
                    {
                        if (row["TIPO"].ToString() == "ENVIAR")
                        {
                            // Only consecutive rows for the same number are merged. Rows A1, A2,
                            // B1, A3 give the groups [A1, A2], [B1] and [A3], and A's chat is
                            // opened twice.
                            if (celular.Count > 0)
                            {
                                clientet = celular[celular.Count - 1];
                            }

                            if (row["CELULAR"].ToString() == clientet)
                            {
                                mensagens[mensagens.Count - 1].Add(row["MENSAGEM"].ToString());
                                codMensagens.Add(row["COD_MENSAGEM"].ToString());
                            }
                            else
                            {
                                List<string> mgs = new List<string> { row["MENSAGEM"].ToString() };
                                mensagens.Add(mgs);
                                celular.Add(row["CELULAR"].ToString());
                                codMensagens.Add(row["COD_MENSAGEM"].ToString());
                            }
                        }
                        else
                        {
                            // For non-ENVIAR rows the MENSAGEM column holds a file path. The row
                            // is marked ANEXOENV only when MandaImagem returns true, and an error
                            // in that update is ignored.
                            bool res = MandaImagem(row["MENSAGEM"].ToString(), row["CELULAR"].ToString());
                            if (res)
                            {
                                try
                                {
                                    Funcoes.InsUpdSQL($"update wpp_mensagens set tipo = 'ANEXOENV' where cod_mensagem = {row["COD_MENSAGEM"]}");
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }

                    // Each group is sent in its own chat. cliNumero is set to the recipient so
                    // MandarMensagem records the sent message against the right number.
                    int i = celular.Count;
                    for (int j = 0; j < i; j++)
                    {
                        String NumeroPessoa = Funcoes.ObterNumeroInternPes(celular[j]);
                        String NovoLink = "https://web.whatsapp.com/send?phone=" + NumeroPessoa;
                        AbrirLink(NovoLink);
                        AguardarElemento(CN_chatbox);
                        cliNumero = celular[j];
                        Id_wppG.AddRange(MandarMensagem("", mensagens[j]));
                    }

                    // Id_wppG receives one id per message in group order, which matches the row
                    // order of codMensagens, so index m pairs each COD_MENSAGEM with the id of its
                    // own sent message. Quotes in the id are doubled for the SQL literal.
                    if (codMensagens.Count > 0)
                    {
                        for (int m = 0; m < codMensagens.Count; m++)
                        {
                            string atualiza = "update WPP_MENSAGENS set tipo = 'ENVIADA', ID_WPP = '" + Id_wppG[m].Replace("'", "''") + "' where COD_MENSAGEM = " + codMensagens[m];
                            Funcoes.InsUpdSQL(atualiza);
                        }
                    }
                    // Setting this flag makes the fallback insert that follows the call in the
                    // main loop run only when this method throws before reaching here.
                    captMensagemInserida = true;
                }
                catch (Exception e)
                {
                    Funcoes.RetornaExcexao(e.ToString());
                }

            }

            // Types into the open chat either one message or, when mensagem is empty, every text
            // in mensagens. For non-automatic clients the recent messages are captured first. Only
            // the list form returns ids; the single form returns an empty list and leaves its id
            // in ID_WPP.
            List<string> MandarMensagem(string mensagem, List<string> mensagens)
            {
                if (!Funcoes.ClienteAutomatico(cliNumero))
                {
                    PesquisarUltimasMensagens();
                }
                List<string> retorno = new List<string>();

                if (mensagem != "")
                {
                    IWebElement FindChatBox = driver1.FindElement(By.ClassName(CN_chatbox));
                    // Waits one second more than tempoFindChatBox before clicking the chat box.
                    Thread.Sleep(tempoFindChatBox + 1000);
                    FindChatBox.Click();
                    FindChatBox.SendKeys(delay + mensagem + Keys.Enter);

                    // The back-button elements are collected before the wait and clicked after it.
                    // The wait lets the sent message appear as the last block, so its data-id can
                    // be read.
                    var divs = driver1.FindElements(By.CssSelector("div." + CN_btvoltar.Replace(" ", ".")));

                    Thread.Sleep(tempoAncoraClick);

                    var blocos = driver1.FindElements(By.CssSelector("div." + CN_blocomensagens));

                    ID_WPP = blocos[blocos.Count - 1].GetAttribute("data-id").ToUpper();

                    divs[0].Click();
                    
                    // The sent text is recorded with the id of the last message block, that is the
                    // message just sent, and ID_WPP keeps that id for the rest of the cycle.
                    Funcoes.InsereMensagemEnviada(cliNumero, mensagem, false, ID_WPP);
                }
                else
                {
                    foreach (string mensagem1 in mensagens)
                    {
                        mensagem = mensagem1;

                        IWebElement FindChatBox = driver1.FindElement(By.ClassName(CN_chatbox));
                        // In the list form the wait is a fifth of tempoFindChatBox, for example
                        // 1000 gives 200 ms, and the id of the last block is taken after each
                        // message.
                        Thread.Sleep(tempoFindChatBox / 5);
                        FindChatBox.Click();
                        FindChatBox.SendKeys(delay + mensagem + Keys.Enter);

                        var blocos = driver1.FindElements(By.CssSelector("div." + CN_blocomensagens));

                        retorno.Add(blocos[blocos.Count - 1].GetAttribute("data-id").ToUpper());
                    }
                    var divs = driver1.FindElements(By.CssSelector("div." + CN_btvoltar.Replace(" ", ".")));

                    Thread.Sleep(tempoAncoraClick);

                    divs[0].Click();
                }
                return retorno;
            }

            // Opens the chat for the number, clicks the attach icon and sends the file path to the
            // hidden file input, which is how Selenium uploads a file. It then waits 2 seconds for
            // the preview and clicks send.
            bool MandaImagem(string path, string CLINM)
            {
                try
                {
                    String NumeroPessoa = Funcoes.ObterNumeroInternPes(CLINM);
                    String NovoLink = "https://web.whatsapp.com/send?phone=" + NumeroPessoa;
                    AbrirLink(NovoLink);
                    AguardarElemento(CN_chatbox);

                    driver1.FindElement(By.CssSelector("span[data-icon='clip']")).Click();
                    IWebElement attach = driver1.FindElement(By.CssSelector("input[type='file']"));
                    attach.SendKeys(path);

                    Thread.Sleep(2000);
                    var id = driver1.FindElement(By.XPath("//div[contains(@class, '" + CN_btenviaranexo + "')]"));
                    id.Click();
                    return true;
                }
                catch
                {
                    // On any failure the main page is loaded again so the next action starts from
                    // a known screen, and false keeps the row from being marked as sent.
                    AbrirLink("https://web.whatsapp.com/");
                    return false;
                }

            }

            // Stores the received messages among the last blocks of the open chat, linking each
            // one to the id of the block before it. With 25 blocks the scan starts at index 25 -
            // 19 + 2 = 8, and idAnterior is read from block 7. With 5 blocks the scan starts at 2,
            // and idAnterior is read from block 1.
            void PesquisarUltimasMensagens()
            {
                string idAnterior = "";
                var blocos = driver1.FindElements(By.CssSelector("div." + CN_blocomensagens));

                int primeiroBloco = 0;
                int qtdBlocos = blocos.Count;

                if (qtdBlocos > 19)
                {
                    primeiroBloco = qtdBlocos - 19;
                }
                if (qtdBlocos > 1)
                {
                    primeiroBloco = primeiroBloco + 2;

                    try
                    {
                        idAnterior = blocos[primeiroBloco - 1].GetAttribute("data-id").ToUpper();
                    }
                    catch 
                    {
                        // When the previous block has no readable data-id, idAnterior is taken
                        // from the database instead: the id of the stored message with the latest
                        // time before this block. "/" becomes "." in the date literal, and quotes
                        // are doubled.
                        try
                        {
                            IWebElement atual = blocos[primeiroBloco].FindElement(By.ClassName("copyable-text"));
                            string dataHoraBloco = Funcoes.ConverteDtMensagem(atual.GetAttribute("data-pre-plain-text"), true).Replace("/",".").Replace("'", "''"); 
                            string query = "select m.ID_WPP from wpp_mensagens m where m.datahora < '"+ dataHoraBloco + "' and m.datahora = (select max(datahora) from wpp_mensagens where datahora < '" + dataHoraBloco + "')";
                            DataTable dtUltimo = Funcoes.ExecSQL(query);

                            if(dtUltimo.Rows.Count > 0)
                            {
                                idAnterior = dtUltimo.Rows[0][0].ToString();
                            }
                        }
                        catch (Exception)
                        { }
                    }
                }
                for (int bl = primeiroBloco; bl < qtdBlocos; bl++)
                {
                    try
                    {
                        // The date dividers are skipped by comparing the full class attribute.
                        // They also leave idAnterior unchanged, so the next message links to the
                        // last real block.
                        if (blocos[bl].GetAttribute("class") != CN_filtromarcdatas)
                        {
                            IWebElement blocp = blocos[bl].FindElement(By.ClassName("copyable-text"));
                            string DataHoraBlocoMensagem = Funcoes.ConverteDtMensagem(blocp.GetAttribute("data-pre-plain-text"), true);
                            string msg = blocp.Text.ToUpper();
                            string id_wpp = blocos[bl].GetAttribute("data-id").ToUpper();

                            msg = LimparTexto(msg);
                            // Only blocks whose id contains FALSE and whose cleaned text is not
                            // blank are stored as received. Every block, stored or not, becomes
                            // the idAnterior of the next one.
                            if (id_wpp.Contains("FALSE") && msg.Replace(" ", "") != "")
                            {
                                Funcoes.InsereAttMensagemRecebida(cliNumero, msg, DataHoraBlocoMensagem, id_wpp, idAnterior);
                            }
                            idAnterior = id_wpp;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Writes a record with an empty tag and status ID for the number. The branches call it
            // when a flow is finished, before the next message is routed.
            void DeletarUltimaPergunta(string cliNumerofpg)
            {
                Funcoes.InsereMensagemRecebida(cliNumerofpg, "", "", "ID", false, DataHoraMensagem, ID_WPP);
            }

            // An empty text from FinalizarPedido counts as failure. The message is then stored
            // again with the tag ped.finalizando, so the client's next reply retries checkout.
            void FinalizarPedidoCliente(string cliNumerofp)
            {
                string mensagemFim = Funcoes.FinalizarPedido(cliNumerofp);
                if (mensagemFim != "")
                {
                    string Mensagemf = "*Pedido Finalizado!*" + enter + mensagemFim;
                    Funcoes.InsereMensagemRecebida(cliNumero, "", cliMensagem, "ABERTO", true, DataHoraMensagem, ID_WPP);
                    captMensagemInserida = true;
                    MandarMensagem(Mensagemf, null);
                }
                else
                {
                    string Mensagemf = "Houve um erro ao tentar Processar a solicitação";
                    Funcoes.InsereMensagemRecebida(cliNumero, "ped.finalizando", cliMensagem, "ABERTO", true, DataHoraMensagem, ID_WPP);
                    captMensagemInserida = true;
                    MandarMensagem(Mensagemf, null);
                }
            }

            // Opens the contact panel, reads the photo URL and downloads it to the path returned
            // by InsereFoto. It also saves a 100 by 100 copy next to it, named for example
            // "123.png" becomes "123x100.png".
            void BuscarImagem(string numClienteRet)
            {
                IWebElement cliCampo = driver1.FindElement(By.ClassName(CN_campocontato));
                IWebElement NumCampo = cliCampo.FindElement(By.CssSelector("span." + CN_numerodocampo));
                NumCampo.Click();
                IWebElement fotoCli = driver1.FindElement(By.CssSelector("div." + CN_clifoto));
                string srcimg = fotoCli.FindElement(By.XPath(".//img")).GetAttribute("src");
                // The page shows the photo through a proxy URL whose e parameter holds the
                // URL-encoded source. Removing the prefix and decoding leaves a URL that WebClient
                // can download directly.
                srcimg = srcimg.Replace("https://web.whatsapp.com/pp?e=", "");
                srcimg = HttpUtility.UrlDecode(srcimg);
                WebClient wb = new WebClient();
                string diretorio = Funcoes.InsereFoto(numClienteRet);
                wb.DownloadFile(srcimg, diretorio);
                //Salvando imagem em bytes
                FileStream stream = new FileStream(diretorio, FileMode.Open);
                byte[] bytes = new byte[stream.Length];
                stream.Read(bytes, 0, (int)stream.Length);
                stream.Close();
                stream.Dispose();
                MemoryStream ms = new MemoryStream(bytes);
                ImagemAnexada = new Bitmap(ms);

                //Salvando Miniatura
                Bitmap newImage = FixedSize(ImagemAnexada, 100, 100);
                newImage.Save(diretorio.Replace(".png", "x100.png"), ImageFormat.Png);
                newImage.Dispose();
                ImagemAnexada.Dispose();
            }

            // Loads the last message block of the open chat into ID_WPP, DataHoraMensagem and
            // cliMensagem, upper-cased. If the block has no text element, as with an image, the
            // attachment path in GetImaBloco is used instead.
            void VerificarBloco()
            {
                Thread.Sleep(tempoFindChatBox);
                var blocos = driver1.FindElements(By.CssSelector("div." + CN_blocomensagens));
                try
                {
                    if (blocos.Count > 0)
                    {
                        IWebElement atual = blocos[blocos.Count() - 1];
                        ID_WPP = atual.GetAttribute("data-id").ToUpper();
                        DataHoraMensagem = Funcoes.ConverteDtMensagem(atual.FindElement(By.CssSelector("div.copyable-text")).GetAttribute("data-pre-plain-text"),false);

                        IWebElement blocop = atual.FindElement(By.ClassName("copyable-text"));
                        cliMensagem = blocop.Text.ToUpper();
                    }
                }
                catch (Exception)
                {
                    GetImaBloco();
                }
            }

            // Downloads the last received image through the page viewer. It then takes the first
            // file in PastaTemporaria, which holds only this file if LimpaTemp emptied the folder
            // after the previous one. The image is stored with InsereAnexoRecebido and the folder
            // emptied.
            void GetImaBloco()
            {
                try
                {
                    Thread.Sleep(tempoFindChatBox);
                    var arqanex = driver1.FindElements(By.XPath($"//img[@class='{CN_imagemrecebida}']"));
                    Thread.Sleep(tempoFindChatBox);
                    arqanex[arqanex.Count - 1].Click();
                    Thread.Sleep(tempoFindChatBox);
                    IWebElement botao2 = driver1.FindElement(By.XPath("//span[@data-testid='download']"));
                    Thread.Sleep(tempoFindChatBox);
                    botao2.Click();
                    Thread.Sleep(tempoFindChatBox * 2);
                    // With tempoFindChatBox at 0 every wait above is zero, so an extra 1000 ms
                    // plus qDelay gives the download time to finish.
                    if (tempoFindChatBox == 0)
                    {
                        Thread.Sleep(1000 + qDelay);
                    }
                    DirectoryInfo dir = new DirectoryInfo(PastaTemporaria);
                    FileInfo[] files = dir.GetFiles();

                    string dir1 = PastaTemporaria + files[0].Name;
                    //Salvando imagem em bytes
                    FileStream stream = new FileStream(dir1, FileMode.Open);
                    byte[] bytes = new byte[stream.Length];
                    stream.Read(bytes, 0, (int)stream.Length);
                    stream.Close();
                    stream.Dispose();
                    MemoryStream ms = new MemoryStream(bytes);
                    ImagemAnexada = new Bitmap(ms);

                    Funcoes.InsereAnexoRecebido(cliNumero, ImagemAnexada, ID_WPP);
                    Funcoes.LimpaTemp(PastaTemporaria);

                    // These marker texts pass through the state machine like any typed reply. A
                    // client at the menu therefore gets the greeting, and other steps treat the
                    // marker as an invalid answer.
                    cliMensagem = "@ANEXORECEBIDO";
                    IWebElement btfc = driver1.FindElement(By.XPath("//span[@data-testid='x-viewer']"));
                    btfc.Click();
                    captMensagemInserida = true;
                }
                catch (Exception e)
                {
                    cliMensagem = "@COMANDO INVÁLIDO";
                    Funcoes.RetornaExcexao(e.ToString());
                }
            }

            // Checks the order again after a checkout reply. The result "ok" finishes the order.
            // An unchanged prompt means the reply was not accepted and is sent back with "Opção
            // Inválida". Otherwise the next prompt is sent, with the payment step shown as
            // mensagemFormaPagamento. Each case except "ok" keeps the tag ped.finalizando.
            void VerificaOperacaoPedido(string cliNumeroet, string etapas)
            {
                string etapas1 = Funcoes.VerificaPedidoOK(cliNumeroet);
                if (etapas1 == "ok")
                {
                    FinalizarPedidoCliente(cliNumeroet);
                }
                else if (etapas == etapas1)
                {
                    // With "Inserir CEP:" before and after the reply, the client gets "*Opção
                    // Inválida!*", a line break and "Inserir CEP:" again.
                    string msgete = "*Opção Inválida!* " + enter + etapas1;
                    Funcoes.InsereMensagemRecebida(cliNumero, "ped.finalizando", cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                    captMensagemInserida = true;
                    MandarMensagem(msgete, null);
                }
                else if (etapas1 == "Inserir forma de pagamento:")
                {
                    Funcoes.InsereMensagemRecebida(cliNumero, "ped.finalizando", cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                    captMensagemInserida = true;
                    MandarMensagem(mensagemFormaPagamento, null);
                }
                else
                {
                    Funcoes.InsereMensagemRecebida(cliNumero, "ped.finalizando", cliMensagem, "ABERTO", false, DataHoraMensagem, ID_WPP);
                    captMensagemInserida = true;
                    MandarMensagem(etapas1, null);
                }
            }
        }

        /// <summary>
        /// Marks every ABERTO registro row of the number as CANCELADO. Single quotes in the number
        /// are doubled for the SQL literal, and a null number gives an empty literal.
        /// </summary>
        internal static void CancelarStatusClienteAberto(string cliNumerof)
        {
            Funcoes.InsUpdSQL($"update WPP_REGISTRO set STATUS = 'CANCELADO' where CELULAR = '{cliNumerof?.Replace("'", "''")}' and status = 'ABERTO'");
        }

        /// <summary>
        /// Moves the number's ABERTO rows to AGUARDANDO when a person takes over. A failed update
        /// is ignored, and the handover goes on.
        /// </summary>
        internal static void MudarStatusCliente(string clinm)
        {
            try
            {
                Funcoes.InsUpdSQL($"update WPP_REGISTRO set STATUS = 'AGUARDANDO' where CELULAR = '{clinm?.Replace("'", "''")}' and status = 'ABERTO'");
            }
            catch { }
        }

        /// <summary>
        /// Scales the image to exactly width by height and ignores the aspect ratio, so a 200 by
        /// 100 image becomes 100 by 100 and is squeezed sideways. The caller owns the returned
        /// Bitmap and must dispose it, as BuscarImagem does.
        /// </summary>
        internal static Bitmap FixedSize(Image image, int width, int height)
        {
            Rectangle destRect = new Rectangle(0, 0, width, height);
            Bitmap destImage = new Bitmap(width, height);

            // The source DPI is copied so the thumbnail keeps the same resolution metadata as the
            // source.
            destImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);

            using (Graphics graphics = Graphics.FromImage(destImage))
            {
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                using (ImageAttributes wrapMode = new ImageAttributes())
                {
                    // With TileFlipXY, pixels sampled past the border are mirrored, which stops
                    // the semi-transparent edge that high-quality bicubic scaling otherwise leaves
                    // on the sides.
                    wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    graphics.DrawImage(image, destRect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, wrapMode);
                }
            }

            return destImage;
        }

        /// <summary>
        /// Removes quotes, brackets, separators and some SQL words from a message before it is
        /// stored. The words are only matched in upper case, which is how the caller passes the
        /// text. For example, "ARROZ (5KG), 1.5" becomes "ARROZ 5KG 15".
        /// </summary>
        internal static string LimparTexto(string texto)
        {
            texto = texto.Replace("'", "");
            texto = texto.Replace("%", "");
            texto = texto.Replace("(", "");
            texto = texto.Replace(")", "");
            texto = texto.Replace("SELECT", "");
            // The surrounding spaces are removed along with the word, so "A FROM B" becomes "AB".
            texto = texto.Replace(" FROM ", "");
            texto = texto.Replace("*", "");
            texto = texto.Replace(" UNION ", "");
            texto = texto.Replace("\"", "");
            texto = texto.Replace("INSERT", "");
            texto = texto.Replace("UPDATE", "");
            texto = texto.Replace("\\", "");
            texto = texto.Replace("/", "");
            texto = texto.Replace(",", "");
            texto = texto.Replace(".", "");
            texto = texto.Replace("--", "");
            texto = texto.Replace(" WHERE ", "");
            texto = texto.Replace(" FROM ", "");
            return texto;
        }
    }
}
