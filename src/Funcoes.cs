/*
 * Holds the bot's shared settings and all its access to a Firebird database: customers keyed by
 * phone number, the message log, and a shop flow that builds an order, gathers payment and
 * delivery details one step at a time and closes it. Inicializar must run before any query,
 * because it reads the connection string from bot-config.ini. Every query goes through ExecSQL or
 * InsUpdSQL, which open a new connection per call and bind values as @p0, @p1 and so on. Failures
 * are only logged through RetornaExcexao, so callers see an empty table or -1. Order methods find
 * the customer's open order (status ANDAMENTO) through clienteDoNumero. VerificaPedidoOK names the
 * next missing detail, and FinalizarPedido closes the order only when that answer is "ok".
 */
using FirebirdSql.Data.FirebirdClient;
using IniParser;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BotWhatsApp
{
    static class Funcoes
    {
        /// <summary>
        /// Set by AtualizaVersaoChrome to the name of the highest-versioned chromedriver subfolder
        /// that holds a driver; it stays "" when no folder qualifies.
        /// </summary>
        public static string versaoChrome = "";
        public static string localChromeDriver = "";
        public static int maximoProdPromocoes = 10;
        public static int maximoProdPesquias = 10;
        public static int maximoUltimasVendas = 5;
        /// <summary>
        /// Used by ClienteAutomatico when the customer has no row or a blank TIPO_ATENDIMENTO; only
        /// "A" counts as automatic service.
        /// </summary>
        public static string configAutoPadrao = "A";
        /// <summary>
        /// Filled by Inicializar from the EMPRESA row with the lowest CODIGO.
        /// </summary>
        public static string nomeEmpresa = "";

        /// <summary>
        /// Empty until Inicializar reads it, so Inicializar has to run before any query.
        /// </summary>
        static string conexao = "";
        /// <summary>
        /// Fixes currency output and change parsing to Brazilian separators, for example 1234.5
        /// becomes "R$ 1.234,50".
        /// </summary>
        static readonly CultureInfo ptBR = new CultureInfo("pt-BR");
        /// <summary>
        /// Read from Program on each use; the shop texts join their lines with it, and
        /// InsereMensagemEnviada turns it back into "\n" before storing.
        /// </summary>
        static string enter => Program.enter;

        // AtualizarVersao compara att.ini com a versão instalada antes que Main chame AtualizaVersaoChrome
        static Funcoes()
        {
            // A static constructor runs once before the first use of any member, so the driver
            // fields are filled even if nobody calls AtualizaVersaoChrome.
            AtualizaVersaoChrome();
        }

        #region BANCO E CONFIGURAÇÃO
        // Versão e pasta do driver mais novo instalado em chromedriver/VERSAO/
        public static void AtualizaVersaoChrome()
        {
            try
            {
                // A subfolder counts only if this platform-specific driver file exists inside it.
                string driver = Environment.OSVersion.Platform == PlatformID.Win32NT ? "chromedriver.exe" : "chromedriver";
                Version maior = null;
                if (Directory.Exists("chromedriver"))
                {
                    foreach (string pasta in Directory.GetDirectories("chromedriver"))
                    {
                        // Folders "119.0.1" and "120.0.1" that both hold a driver give 120.0.1; a
                        // folder named "latest" fails Version.TryParse and is skipped.
                        if (Version.TryParse(Path.GetFileName(pasta), out Version v) && File.Exists(Path.Combine(pasta, driver)) && (maior == null || v > maior))
                        {
                            maior = v;
                            // The fields change only when a better folder is found, so with no
                            // match they keep their earlier values.
                            versaoChrome = Path.GetFileName(pasta);
                            localChromeDriver = Path.GetFullPath(pasta);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors such as an unreadable folder are logged instead of thrown, leaving the
                // fields as they were.
                RetornaExcexao("Não foi possível verificar a versão do chromedriver: " + e.ToString());
            }
        }

        public static void Inicializar()
        {
            try
            {
                var parser = new FileIniDataParser();
                // The path is relative, so it resolves against the current directory; the test
                // setup switches directories before calling this for that reason.
                IniParser.Model.IniData IniParam = parser.ReadFile("bot-config.ini");
                conexao = IniParam["BANCO"]["conexao"];
                DataTable dt = ExecSQL("select first 1 NOME from EMPRESA order by CODIGO");
                if (dt.Rows.Count > 0)
                {
                    nomeEmpresa = dt.Rows[0][0].ToString();
                }
            }
            catch (Exception e)
            {
                // A missing file, a missing key or an unreachable database is only logged;
                // nomeEmpresa then stays "".
                RetornaExcexao("Não foi possível abrir o banco de dados: " + e.ToString());
            }
        }

        public static void RetornaExcexao(string mensagem)
        {
            try
            {
                // The empty catch keeps a console failure from ever throwing into the many callers
                // that log through here.
                Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " - " + mensagem);
            }
            catch { }
        }

        // Espaços digitados antes de cada mensagem: um a cada 100 ms de tempoSendKeys
        public static int CalculaDelay()
        {
            // Integer division: a tempoSendKeys of 350 gives 3, and anything below 100 gives 0.
            return Program.tempoSendKeys / 100;
        }

        // Os valores entram como parâmetros @p0, @p1...
        public static int InsUpdSQL(string sql, params object[] valores)
        {
            try
            {
                using (var con = new FbConnection(conexao))
                using (var cmd = new FbCommand(sql, con))
                {
                    con.Open();
                    // Value i is bound to @p{i}, so SQL can use a value more than once, as
                    // InsereContatoNovo does with @p0; null becomes DBNull.
                    for (int i = 0; i < valores.Length; i++)
                    {
                        cmd.Parameters.AddWithValue("@p" + i, valores[i] ?? DBNull.Value);
                    }
                    // Returns the affected row count; a condition matching nothing returns 0.
                    return cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                RetornaExcexao("Erro ao gravar no banco: " + sql + " " + e.ToString());
                // -1 on failure, so callers testing "> 0" or "< 1" treat an error as no change.
                return -1;
            }
        }

        /// <summary>
        /// Unlike InsUpdSQL it never opens the connection itself, because DbDataAdapter.Fill opens
        /// and closes a closed connection on its own.
        /// </summary>
        public static DataTable ExecSQL(string sql, params object[] valores)
        {
            DataTable dt = new DataTable();
            try
            {
                using (var con = new FbConnection(conexao))
                using (var cmd = new FbCommand(sql, con))
                using (var da = new FbDataAdapter(cmd))
                {
                    for (int i = 0; i < valores.Length; i++)
                    {
                        cmd.Parameters.AddWithValue("@p" + i, valores[i] ?? DBNull.Value);
                    }
                    // This also serves for "insert ... returning", whose returned row lands in the
                    // table, as PedidoAberto relies on.
                    da.Fill(dt);
                }
            }
            catch (Exception e)
            {
                RetornaExcexao("Erro ao consultar o banco: " + sql + " " + e.ToString());
            }
            // On error the table is returned as far as it was filled, which is normally empty, so
            // callers only see zero rows.
            return dt;
        }
        #endregion

        #region CONTATOS E ATENDIMENTO
        public static DataTable BuscarCliente(string cel)
        {
            return ExecSQL("select CODIGO, NOME, CELULAR, CPF, FOTO, TIPO_ATENDIMENTO from CLIENTES where CELULAR = @p0", cel);
        }

        public static bool InsereContatoNovo(string cel)
        {
            // The insert selects from RDB$DATABASE, a one-row system table, and only when the
            // number is absent; a number already present inserts nothing and returns false.
            return InsUpdSQL("insert into CLIENTES (CELULAR) select @p0 from RDB$DATABASE where not exists (select 1 from CLIENTES where CELULAR = @p0)", cel) > 0;
        }

        public static void InsereNome(string cel, string nome)
        {
            // A null nome throws here, outside the query's error handling.
            InsUpdSQL("update CLIENTES set NOME = @p1 where CELULAR = @p0", cel, nome.Trim());
        }

        // Caminho do .png da foto do cliente, na pasta acima da PastaTemporaria
        public static string InsereFoto(string cel)
        {
            // With PastaTemporaria "/x/DIRFOTOS/temp/", trimming the slash makes the parent
            // "/x/DIRFOTOS"; without trimming the parent would be the temp folder itself.
            string pasta = Directory.GetParent(Program.PastaTemporaria.TrimEnd('/', '\\')).FullName;
            Directory.CreateDirectory(pasta);
            // A phone "(11) 98765-4321" gives "11987654321.png"; only the path is stored and
            // returned, and no image is written here.
            string arquivo = Path.Combine(pasta, GetNumeric(cel) + ".png");
            InsUpdSQL("update CLIENTES set FOTO = @p1 where CELULAR = @p0", cel, arquivo);
            return arquivo;
        }

        public static bool ClienteAutomatico(string cel)
        {
            DataTable dt = ExecSQL("select TIPO_ATENDIMENTO from CLIENTES where CELULAR = @p0", cel);
            // No row or a blank value falls back to configAutoPadrao; any stored value other than
            // "A" means manual service.
            string tipo = dt.Rows.Count > 0 ? dt.Rows[0][0].ToString().Trim() : "";
            if (tipo == "")
            {
                tipo = configAutoPadrao;
            }
            return tipo == "A";
        }

        public static void AlterarTipoAtendimento(string cel, string tipo)
        {
            InsUpdSQL("update CLIENTES set TIPO_ATENDIMENTO = @p1 where CELULAR = @p0", cel, tipo);
        }

        public static string GetNumeric(string texto)
        {
            // Keeps only ASCII digits, so other Unicode digits are dropped; null gives "".
            return new string((texto ?? "").Where(c => c >= '0' && c <= '9').ToArray());
        }

        public static bool Isnumber(string texto)
        {
            // True only for a non-empty text made solely of ASCII digits: "12" passes, while
            // "12a", "" and null fail.
            return !string.IsNullOrEmpty(texto) && GetNumeric(texto) == texto;
        }

        // "(11)98765-4321" -> "5511987654321"
        public static string ObterNumeroInternPes(string cel)
        {
            return "55" + GetNumeric(cel);
        }
        #endregion

        #region CONVERSA
        public static void InsereMensagemRecebida(string cel, string identificador, string mensagem, string status, bool atencao, string dataHora, string idWpp)
        {
            if (string.IsNullOrEmpty(cel))
            {
                return;
            }
            // Status "ID" is a marker, not a message: it blanks IDENTIFICADOR on the customer's
            // open records, so BuscarUltimoIdentificador, which skips blanks, returns ""
            // afterwards. FinalizarPedido uses this to end the order state.
            if (status == "ID")
            {
                InsUpdSQL("update WPP_REGISTRO set IDENTIFICADOR = '' where CELULAR = @p0 and STATUS = 'ABERTO'", cel);
                return;
            }
            // An unparsable or empty dataHora becomes the current time.
            DateTime quando = LerDataHora(dataHora);
            InsUpdSQL("insert into WPP_REGISTRO (CELULAR, IDENTIFICADOR, MENSAGEM, STATUS, ATENCAO, DATAHORA, ID_WPP) values (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                cel, identificador, mensagem, status, atencao ? "S" : "N", quando, idWpp);
            // The message is also copied into WPP_MENSAGENS without a previous id; that copy is
            // skipped when idWpp is empty.
            InsereAttMensagemRecebida(cel, mensagem, dataHora, idWpp, "");
        }

        // O estado é o último IDENTIFICADOR não vazio dos registros ABERTO: uma mensagem gravada com "" o mantém
        public static string BuscarUltimoIdentificador(string cel)
        {
            // The newest record by CODIGO wins.
            DataTable dt = ExecSQL("select first 1 IDENTIFICADOR from WPP_REGISTRO where CELULAR = @p0 and STATUS = 'ABERTO' and IDENTIFICADOR <> '' order by CODIGO desc", cel);
            return dt.Rows.Count > 0 ? dt.Rows[0][0].ToString() : "";
        }

        public static void InsereMensagemEnviada(string cel, string mensagem, bool atencao, string idWpp)
        {
            // A null mensagem throws here; TIPO 'ENVIADA' keeps the row out of
            // BuscaMensagensEnviar.
            InsUpdSQL("insert into WPP_MENSAGENS (CELULAR, MENSAGEM, TIPO, ID_WPP, ATENCAO) values (@p0, @p1, 'ENVIADA', @p2, @p3)",
                cel, mensagem.Replace(enter, "\n"), idWpp, atencao ? "S" : "N");
        }

        public static void InsereAttMensagemRecebida(string cel, string mensagem, string dataHora, string idWpp, string idAnterior)
        {
            if (string.IsNullOrEmpty(cel) || string.IsNullOrEmpty(idWpp))
            {
                return;
            }
            // The not-exists test on ID_WPP makes repeated calls for the same WhatsApp id store
            // the message once.
            InsUpdSQL("insert into WPP_MENSAGENS (CELULAR, MENSAGEM, TIPO, ID_WPP, ID_ANTERIOR, DATAHORA) select @p0, @p1, 'RECEBIDA', @p2, @p3, @p4 from RDB$DATABASE where not exists (select 1 from WPP_MENSAGENS where ID_WPP = @p2)",
                cel, mensagem, idWpp, idAnterior, LerDataHora(dataHora));
        }

        // "[14:05, 13/12/2026] Nome: " -> "13/12/2026 14:05:00" (formatoBanco, que com "." no lugar de "/" é um literal do Firebird) ou "2026-12-13 14:05:00"
        public static string ConverteDtMensagem(string prePlainText, bool formatoBanco)
        {
            try
            {
                // With no '[' the text is read from position 0; with no ']' the length goes
                // negative, Substring throws, and the catch returns "".
                int ini = prePlainText.IndexOf('[') + 1;
                // "H:mm, d/M/yyyy" accepts single-digit hours, days and months, as well as
                // two-digit ones.
                DateTime dt = DateTime.ParseExact(prePlainText.Substring(ini, prePlainText.IndexOf(']') - ini).Trim(), "H:mm, d/M/yyyy", CultureInfo.InvariantCulture);
                // Both output formats are exactly the two that LerDataHora accepts back.
                return dt.ToString(formatoBanco ? "dd/MM/yyyy HH:mm:ss" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                RetornaExcexao("Data da mensagem não reconhecida: " + prePlainText + " " + e.Message);
                return "";
            }
        }

        static DateTime LerDataHora(string dataHora)
        {
            DateTime dt;
            // Only these two exact formats parse; anything else, including null, falls through to
            // the current time.
            if (DateTime.TryParseExact(dataHora, new[] { "yyyy-MM-dd HH:mm:ss", "dd/MM/yyyy HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            {
                return dt;
            }
            return DateTime.Now;
        }

        public static DataTable BuscaMensagensEnviar()
        {
            // Any TIPO other than the three listed marks a row still waiting to be sent; rows come
            // grouped by customer and, within each, in code order.
            return ExecSQL("select COD_MENSAGEM, CELULAR, MENSAGEM, TIPO from WPP_MENSAGENS where TIPO not in ('RECEBIDA', 'ENVIADA', 'ANEXOENV') order by CELULAR, COD_MENSAGEM");
        }

        public static void InsereAnexoRecebido(string cel, Bitmap imagem, string idWpp)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The image goes into the blob as PNG bytes; the Bitmap is not disposed here and
                // stays the caller's.
                imagem.Save(ms, ImageFormat.Png);
                InsUpdSQL("insert into WPP_ANEXOS (CELULAR, ID_WPP, IMAGEM) values (@p0, @p1, @p2)", cel, idWpp, ms.ToArray());
            }
        }

        public static void LimpaTemp(string pasta)
        {
            try
            {
                // Only files directly in the folder are deleted, and subfolders stay; the first
                // failed delete ends the loop, leaving the remaining files.
                foreach (string arquivo in Directory.GetFiles(pasta))
                {
                    File.Delete(arquivo);
                }
            }
            catch (Exception e)
            {
                RetornaExcexao("Não foi possível limpar a pasta temporária: " + e.ToString());
            }
        }
        #endregion

        #region LOJA
        const string clienteDoNumero = "(select CODIGO from CLIENTES where CELULAR = @p0)";

        static string Moeda(object valor)
        {
            // 19.9 formats as "R$ 19,90"; a DBNull value makes Convert.ToDecimal throw.
            return "R$ " + Convert.ToDecimal(valor).ToString("N2", ptBR);
        }

        static int PedidoAberto(string cel, bool criar)
        {
            // With several open orders the first row returned is used.
            DataTable dt = ExecSQL("select CODIGO from PEDIDOS where STATUS = 'ANDAMENTO' and CLIENTE = " + clienteDoNumero, cel);
            if (dt.Rows.Count == 0 && criar)
            {
                // "returning CODIGO" makes the insert yield one row with the new order number,
                // which the line below then reads.
                dt = ExecSQL("insert into PEDIDOS (CLIENTE) values (" + clienteDoNumero + ") returning CODIGO", cel);
            }
            // 0 means no open order, or that the insert failed.
            return dt.Rows.Count > 0 ? Convert.ToInt32(dt.Rows[0][0]) : 0;
        }

        static string ResumoPedido(int pedido)
        {
            // Items come in insertion order, each with its line total: 2 units of FEIJAO at 8.50
            // give "2 x FEIJAO - R$ 17,00".
            DataTable dt = ExecSQL("select i.QUANTIDADE, p.DESCRICAO, i.QUANTIDADE * i.PRECO from PEDIDOS_ITENS i join PRODUTOS p on p.CODIGO = i.PRODUTO where i.PEDIDO = @p0 order by i.CODIGO", pedido);
            string resumo = "";
            decimal total = 0;
            foreach (DataRow row in dt.Rows)
            {
                resumo += row[0] + " x " + row[1] + " - " + Moeda(row[2]) + enter;
                total += Convert.ToDecimal(row[2]);
            }
            // The total is wrapped in asterisks for WhatsApp bold; an order with no items yields
            // only the "Total do Pedido: R$ 0,00" line.
            return resumo + "*Total do Pedido: " + Moeda(total) + "*" + enter;
        }

        public static bool VerificaPedidos(string cel)
        {
            return PedidoAberto(cel, false) > 0;
        }

        public static void CancelarPedidoAndamento(string cel)
        {
            InsUpdSQL("update PEDIDOS set STATUS = 'CANCELADO' where STATUS = 'ANDAMENTO' and CLIENTE = " + clienteDoNumero, cel);
        }

        static DataTable ProdutosEmEstoque(string texto)
        {
            // Only stocked products appear, matched by a case-insensitive substring of the
            // description or by the exact code. The price is the promotional one unless it is null
            // or 0. With the test data, "ARROZ" lists ARROZ 5KG at 19.90 and ARROZ INTEGRAL at
            // 7.20, and ACUCAR never appears because its stock is 0.
            return ExecSQL("select first (@p1) CODIGO, DESCRICAO, coalesce(nullif(PRECO_PROMOCIONAL, 0), PRECO) from PRODUTOS where ESTOQUE > 0 and (DESCRICAO containing @p0 or cast(CODIGO as varchar(20)) = @p0) order by DESCRICAO, CODIGO",
                texto.Trim(), maximoProdPesquias);
        }

        public static List<string> BuscarProduto(string texto)
        {
            // The leading number of each line is the product code, not the list position that
            // AddItensPedido expects.
            return ProdutosEmEstoque(texto).Rows.Cast<DataRow>().Select(r => r[0] + " - " + r[1] + " - " + Moeda(r[2])).ToList();
        }

        // posicao: o lugar (1, 2...) do produto na lista de BuscarProduto(texto)
        public static string AddItensPedido(string texto, string posicao, string cel)
        {
            // The search runs again, so a position only points at the same product if the results
            // have not changed since the list was shown.
            DataTable dt = ProdutosEmEstoque(texto);
            int pos;
            // An invalid position returns "" before any order is created.
            if (!int.TryParse(posicao, out pos) || pos < 1 || pos > dt.Rows.Count)
            {
                return "";
            }
            DataRow prod = dt.Rows[pos - 1];
            int pedido = PedidoAberto(cel, true);
            // Each item starts at quantity 1, with the price copied as it is at this moment;
            // InsereOKProduto may change the quantity later.
            InsUpdSQL("insert into PEDIDOS_ITENS (PEDIDO, PRODUTO, QUANTIDADE, PRECO) values (@p0, @p1, 1, @p2)", pedido, prod[0], prod[2]);
            return "Produto *" + prod[1] + "* adicionado ao pedido." + enter + ResumoPedido(pedido);
        }

        // Quantidade do último item do pedido: "SIM" mantém 1, um número a troca
        public static string InsereOKProduto(string cel, string msg)
        {
            // With no open order this is 0, the item query finds nothing, and the method returns
            // "".
            int pedido = PedidoAberto(cel, false);
            DataTable dt = ExecSQL("select first 1 i.CODIGO, p.DESCRICAO, p.ESTOQUE from PEDIDOS_ITENS i join PRODUTOS p on p.CODIGO = i.PRODUTO where i.PEDIDO = @p0 order by i.CODIGO desc", pedido);
            // "SIM" gives 1 and "3" gives 3; "abc", "0" or "-2" give 0 or less and are rejected
            // below. The test is case-sensitive, so "sim" is also rejected.
            int quantidade = msg == "SIM" ? 1 : (Isnumber(msg) && int.TryParse(msg, out int q) ? q : 0);
            if (dt.Rows.Count == 0 || quantidade < 1)
            {
                return "";
            }
            // Only the latest item's product is checked against its stock, and nothing is
            // reserved: with a stock of 2, an answer of "5" returns this message and changes
            // nothing.
            if (quantidade > Convert.ToInt32(dt.Rows[0][2]))
            {
                return "Não há " + quantidade + " unidades de " + dt.Rows[0][1] + " em estoque, temos " + dt.Rows[0][2] + ". Digite outra quantidade ou *Sim* para 1 unidade.";
            }
            InsUpdSQL("update PEDIDOS_ITENS set QUANTIDADE = @p1 where CODIGO = @p0", dt.Rows[0][0], quantidade);
            return "Quantidade confirmada: " + quantidade + " x " + dt.Rows[0][1] + enter + ResumoPedido(pedido) + enter;
        }

        static void AtualizaPedido(string cel, string coluna, object valor)
        {
            // The column name is spliced into the SQL as text, while the value is bound as @p1.
            InsUpdSQL("update PEDIDOS set " + coluna + " = @p1 where STATUS = 'ANDAMENTO' and CLIENTE = " + clienteDoNumero, cel, valor);
        }

        // O que ainda falta no pedido aberto, na ordem em que é pedido ao cliente; "ok" quando está completo
        public static string VerificaPedidoOK(string cel)
        {
            // Indexes 0 to 11 are the order's payment and delivery fields; 12 and 13 are the
            // customer's name and CPF; 14 to 19 are the address parts stored on the customer,
            // shown in the confirmation question.
            DataTable dt = ExecSQL("select p.FORMA_PAGAMENTO, p.TROCO, p.ENDERECO_CONFIRMADO, c.ENDERECO, p.CEP, p.ENDERECO, p.NUMERO, p.BAIRRO, p.CIDADE, p.UF, p.COMPLEMENTO, p.OBSERVACOES, c.NOME, c.CPF, "
                + "c.NUMERO, c.BAIRRO, c.CIDADE, c.UF, c.CEP, c.COMPLEMENTO from PEDIDOS p join CLIENTES c on c.CODIGO = p.CLIENTE where p.STATUS = 'ANDAMENTO' and c.CELULAR = @p0", cel);
            if (dt.Rows.Count == 0)
            {
                return "";
            }
            DataRow r = dt.Rows[0];
            if (r[0] == DBNull.Value)
            {
                return "Inserir forma de pagamento:";
            }
            // Change is asked only for cash payments; a stored 0 counts as answered.
            if (r[0].ToString() == "DINHEIRO" && r[1] == DBNull.Value)
            {
                return "Inserir Troco: para quanto? (digite 0 se não precisar)";
            }
            // A customer with an address on file is asked to confirm it first; once
            // ENDERECO_CONFIRMADO holds either 'S' or 'N', this question is skipped.
            if (r[2] == DBNull.Value && r[3] != DBNull.Value)
            {
                return "Os dados do Endereço estão corretos?" + enter + r[3] + ", " + r[14] + " - " + r[15] + " - " + r[16] + "/" + r[17] + " - CEP " + r[18]
                    + (r[19].ToString() != "" ? " - " + r[19] : "") + enter + "*Sim* / *Não*";
            }
            // Prompt i pairs with column 4 + i: if CEP is set but ENDERECO is null, the answer is
            // "Inserir Rua:". An empty string counts as answered, and only null asks again.
            string[] etapas = { "Inserir CEP:", "Inserir Rua:", "Inserir Numero da casa/Prédio:", "Inserir Bairro:", "Inserir Cidade:", "Inserir UF:", "Inserir Complemento:", "Inserir Observações:" };
            for (int i = 0; i < etapas.Length; i++)
            {
                if (r[4 + i] == DBNull.Value)
                {
                    return etapas[i];
                }
            }
            // A blank name, or one beginning with "CLIENTE - ", is treated as missing.
            if (r[12].ToString() == "" || r[12].ToString().StartsWith("CLIENTE - "))
            {
                return "Inserir seu nome:";
            }
            if (r[13].ToString() == "")
            {
                return "Insira seu CPF (somente números):";
            }
            return "ok";
        }

        public static void InsereFormaPG(string cel, string valor)
        {
            AtualizaPedido(cel, "FORMA_PAGAMENTO", valor);
        }

        public static void InsereTroco(string cel, string valor)
        {
            decimal troco;
            // The text is parsed with Brazilian separators after removing "R$", so "R$ 50,00"
            // stores 50. An unparsable or negative answer is ignored, which leaves TROCO null so
            // the question comes back.
            if (decimal.TryParse(valor.Replace("R$", "").Trim(), NumberStyles.Number, ptBR, out troco) && troco >= 0)
            {
                AtualizaPedido(cel, "TROCO", troco);
            }
        }

        public static void InsereCEP(string cel, string valor)
        {
            // Requires exactly 8 digits, with a hyphen as the only other character: "01310-100" is
            // stored as "01310100", while "01.310-100" is ignored.
            if (GetNumeric(valor).Length == 8 && valor.Replace("-", "").Trim() == GetNumeric(valor))
            {
                AtualizaPedido(cel, "CEP", GetNumeric(valor));
            }
        }

        public static void InsereEndereco(string cel, string valor)
        {
            AtualizaPedido(cel, "ENDERECO", valor.Trim());
        }

        public static void InsereNROCasa(string cel, string valor)
        {
            AtualizaPedido(cel, "NUMERO", valor.Trim());
        }

        public static void InsereBairro(string cel, string valor)
        {
            AtualizaPedido(cel, "BAIRRO", valor.Trim());
        }

        public static void InsereCidade(string cel, string valor)
        {
            AtualizaPedido(cel, "CIDADE", valor.Trim());
        }

        public static void InsereUF(string cel, string valor)
        {
            // Two letters, stored as typed; "sp" is saved in lower case.
            if (valor.Trim().Length == 2 && valor.Trim().All(char.IsLetter))
            {
                AtualizaPedido(cel, "UF", valor.Trim());
            }
        }

        public static void InsereComplemento(string cel, string valor)
        {
            AtualizaPedido(cel, "COMPLEMENTO", valor.Trim());
        }

        public static void InsereOBS(string cel, string valor)
        {
            AtualizaPedido(cel, "OBSERVACOES", valor.Trim());
        }

        public static void InsereCPF(string cel, string valor)
        {
            // Accepts 11 digits, written plainly or as 000.000.000-00. The number is saved on the
            // customer, not the order, so it carries over to later orders.
            if (GetNumeric(valor).Length == 11 && valor.Replace(".", "").Replace("-", "").Trim() == GetNumeric(valor))
            {
                InsUpdSQL("update CLIENTES set CPF = @p1 where CELULAR = @p0", cel, GetNumeric(valor));
            }
        }

        // Endereço já conhecido: "SIM" o usa no pedido, "NÃO" faz perguntar de novo
        public static void InsereOK(string cel, string valor)
        {
            // The match is exact and upper-case; any other answer does nothing and the
            // confirmation question repeats.
            if (valor == "SIM")
            {
                // Copies the stored address into the open order; a null complement becomes '' so
                // that step counts as answered, but OBSERVACOES is not copied and is still asked.
                InsUpdSQL("merge into PEDIDOS p using CLIENTES c on c.CODIGO = p.CLIENTE and p.STATUS = 'ANDAMENTO' and c.CELULAR = @p0 when matched then update set p.ENDERECO_CONFIRMADO = 'S', "
                    + "p.CEP = c.CEP, p.ENDERECO = c.ENDERECO, p.NUMERO = c.NUMERO, p.BAIRRO = c.BAIRRO, p.CIDADE = c.CIDADE, p.UF = c.UF, p.COMPLEMENTO = coalesce(c.COMPLEMENTO, '')", cel);
            }
            else if (valor == "NÃO" || valor == "NAO")
            {
                // 'N' skips the confirmation question from now on, so each address field is asked
                // in turn.
                AtualizaPedido(cel, "ENDERECO_CONFIRMADO", "N");
            }
        }

        public static string FinalizarPedido(string cel)
        {
            int pedido = PedidoAberto(cel, false);
            // Nothing is written unless every step of VerificaPedidoOK is complete.
            if (pedido == 0 || VerificaPedidoOK(cel) != "ok")
            {
                return "";
            }
            // The delivery data is read before the status changes, for the summary text below.
            DataTable p = ExecSQL("select FORMA_PAGAMENTO, TROCO, ENDERECO, NUMERO, BAIRRO, CIDADE, UF, CEP, COMPLEMENTO, OBSERVACOES from PEDIDOS where CODIGO = @p0", pedido);
            DataRow r = p.Rows[0];
            // Copies the order's address back to the customer, so the next order can offer it for
            // confirmation.
            InsUpdSQL("merge into CLIENTES c using PEDIDOS p on p.CLIENTE = c.CODIGO and p.CODIGO = @p0 when matched then update set "
                + "c.CEP = p.CEP, c.ENDERECO = p.ENDERECO, c.NUMERO = p.NUMERO, c.BAIRRO = p.BAIRRO, c.CIDADE = p.CIDADE, c.UF = p.UF, c.COMPLEMENTO = p.COMPLEMENTO", pedido);
            // A result below 1, including the -1 for an error, returns "" even though the address
            // copy above has already run.
            if (InsUpdSQL("update PEDIDOS set STATUS = 'FINALIZADO', DATAHORA = current_timestamp where CODIGO = @p0", pedido) < 1)
            {
                return "";
            }
            // O pedido fechado encerra o estado "ped.finalizando" da conversa
            InsereMensagemRecebida(cel, "", "", "ID", false, "", "");
            // Change is shown only for cash payments with change above 0; the && stops before
            // converting a null TROCO.
            return "Pedido nº " + pedido + enter + ResumoPedido(pedido)
                + "Pagamento: " + r[0] + (r[0].ToString() == "DINHEIRO" && Convert.ToDecimal(r[1]) > 0 ? " (troco para " + Moeda(r[1]) + ")" : "") + enter
                + "Entrega: " + r[2] + ", " + r[3] + " - " + r[4] + " - " + r[5] + "/" + r[6] + " - CEP " + r[7] + (r[8].ToString() != "" ? " - " + r[8] : "") + enter
                + "Observações: " + r[9];
        }

        public static string ConsultaLimiteSaldo(string cel)
        {
            // The amount used is the total of unpaid sales whose payment is "CRÉDITO", bound as
            // @p1: a limit of 500 with 120.50 open leaves "R$ 379,50" available.
            DataTable dt = ExecSQL("select c.LIMITE_CREDITO, (select coalesce(sum(vi.QUANTIDADE * vi.PRECO), 0) from VENDAS v join VENDAS_ITENS vi on vi.VENDA = v.CODIGO "
                + "where v.CLIENTE = c.CODIGO and v.FORMA_PAGAMENTO = @p1 and v.QUITADA = 'N') from CLIENTES c where c.CELULAR = @p0", cel, "CRÉDITO");
            if (dt.Rows.Count == 0)
            {
                return "Não encontramos o seu cadastro.";
            }
            decimal limite = Convert.ToDecimal(dt.Rows[0][0]), usado = Convert.ToDecimal(dt.Rows[0][1]);
            return "*Limite de crédito:* " + Moeda(limite) + enter + "*Utilizado:* " + Moeda(usado) + enter + "*Disponível:* " + Moeda(limite - usado);
        }

        static DataTable UltimasVendas(string cel)
        {
            // One row per sale with its total and a ", "-separated item list; newest first,
            // limited to maximoUltimasVendas, with the phone number as @p0 and the limit as @p1.
            return ExecSQL("select first (@p1) v.CODIGO, v.DATAHORA, sum(vi.QUANTIDADE * vi.PRECO), list(vi.QUANTIDADE || ' x ' || p.DESCRICAO, ', ') from VENDAS v "
                + "join VENDAS_ITENS vi on vi.VENDA = v.CODIGO join PRODUTOS p on p.CODIGO = vi.PRODUTO where v.CLIENTE = " + clienteDoNumero
                + " group by v.CODIGO, v.DATAHORA order by v.DATAHORA desc, v.CODIGO desc", cel, maximoUltimasVendas);
        }

        public static string BuscarUltimasVendas(string cel)
        {
            DataTable dt = UltimasVendas(cel);
            if (dt.Rows.Count == 0)
            {
                return "Não há vendas.";
            }
            string texto = "Suas últimas compras:" + enter;
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // The 1-based number shown here is the position RepetirPedido expects back.
                texto += enter + (i + 1) + " - " + Convert.ToDateTime(dt.Rows[i][1]).ToString("dd/MM/yyyy") + " - " + Moeda(dt.Rows[i][2]) + " (" + dt.Rows[i][3] + ")";
            }
            return texto + enter + enter + "_Para repetir uma compra, responda com o número correspondente, ou *cancelar*._";
        }

        public static string RepetirPedido(string cel, string msg)
        {
            // The list is rebuilt with the same query, so a number refers to the list as it is
            // now.
            DataTable dt = UltimasVendas(cel);
            int pos;
            if (!Isnumber(msg) || !int.TryParse(msg, out pos) || pos < 1 || pos > dt.Rows.Count)
            {
                return "Compra não encontrada, responda com o número correspondente ou *cancelar*.";
            }
            int pedido = PedidoAberto(cel, true);
            // Quantities are copied from the old sale, but prices are today's promotional or
            // regular ones, and stock is not checked.
            InsUpdSQL("insert into PEDIDOS_ITENS (PEDIDO, PRODUTO, QUANTIDADE, PRECO) select @p0, vi.PRODUTO, vi.QUANTIDADE, coalesce(nullif(p.PRECO_PROMOCIONAL, 0), p.PRECO) "
                + "from VENDAS_ITENS vi join PRODUTOS p on p.CODIGO = vi.PRODUTO where vi.VENDA = @p1 order by vi.CODIGO", pedido, dt.Rows[pos - 1][0]);
            return "Pedido adicionado com sucesso!" + enter + ResumoPedido(pedido) + enter + "Digite *2* para finalizar o pedido.";
        }

        public static string BuscarStatusUltPedido(string cel)
        {
            // Open orders are left out, so this reports the most recent finalized or cancelled
            // order by code.
            DataTable dt = ExecSQL("select first 1 CODIGO, DATAHORA, STATUS from PEDIDOS where STATUS <> 'ANDAMENTO' and CLIENTE = " + clienteDoNumero + " order by CODIGO desc", cel);
            if (dt.Rows.Count == 0)
            {
                return "Você ainda não tem pedidos.";
            }
            return "Seu último pedido, nº " + dt.Rows[0][0] + " de " + Convert.ToDateTime(dt.Rows[0][1]).ToString("dd/MM/yyyy HH:mm") + ", está: *" + dt.Rows[0][2] + "*";
        }

        public static string BuscarPromocoes(string texto)
        {
            // Lists stocked products with a promotional price whose description contains the text;
            // "ARROZ" gives "ARROZ 5KG de R$ 25,90 por *R$ 19,90*".
            DataTable dt = ExecSQL("select first (@p1) DESCRICAO, PRECO, PRECO_PROMOCIONAL from PRODUTOS where PRECO_PROMOCIONAL > 0 and ESTOQUE > 0 and DESCRICAO containing @p0 order by DESCRICAO",
                texto.Trim(), maximoProdPromocoes);
            if (dt.Rows.Count == 0)
            {
                return "Não há promoções para esse produto no momento.";
            }
            return "*Promoções:*" + string.Concat(dt.Rows.Cast<DataRow>().Select(r => enter + r[0] + " de " + Moeda(r[1]) + " por *" + Moeda(r[2]) + "*"));
        }
        #endregion
    }
}
