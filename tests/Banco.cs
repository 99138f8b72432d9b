/*
 * Builds the test database once per run and gives tests direct SQL access to it. Preparar, guarded
 * by a lock and the pronto flag, creates the database over any old file, loads the schema with
 * fixed company and product rows, then points Funcoes at it through a temporary bot-config.ini.
 * Valor runs one statement on its own connection, and Cliente and Venda build their inserts on top
 * of it.
 */
using BotWhatsApp;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Isql;
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A new database made from src/schema.sql for each run, with the shop's data written by SQL as its ERP
// would; Funcoes is opened on it through a bot-config.ini, as Main does.
static class Banco
{
    /// <summary>
    /// The same connection string is written into each bot-config.ini, so the tests and the bot
    /// share one database.
    /// </summary>
    public const string Conexao = "DataSource=localhost;Database=/var/lib/firebird/3.0/data/testes.fdb;User=SYSDBA;Password=masterkey;Charset=UTF8";
    public static readonly string Raiz = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    static bool pronto;

    public static void Preparar()
    {
        // A const string is interned, so all callers lock the same object; with pronto, later
        // calls return at once.
        lock (Conexao)
        {
            if (pronto) return;
            // The last argument allows overwriting, so each run starts from a newly created file.
            FbConnection.CreateDatabase(Conexao, 8192, true, true);
            // Product 2 has no promotion and a stock of 2 for stock-limit cases, and product 4 has
            // a stock of 0, so searches leave it out.
            var script = new FbScript(File.ReadAllText(Path.Combine(Raiz, "src/schema.sql")) + @"
                insert into EMPRESA (CODIGO, NOME) values (1, 'MERCADO TESTE');
                insert into PRODUTOS values (1, 'ARROZ 5KG', 25.90, 19.90, 50);
                insert into PRODUTOS values (2, 'ARROZ INTEGRAL', 7.20, null, 2);
                insert into PRODUTOS values (3, 'FEIJAO', 8.50, null, 30);
                insert into PRODUTOS values (4, 'ACUCAR', 4.00, null, 0);");
            script.Parse();
            using (var con = new FbConnection(Conexao))
            {
                var lote = new FbBatchExecution(con);
                lote.AppendSqlStatements(script);
                lote.Execute();
            }
            string anterior = Environment.CurrentDirectory;
            // Inicializar reads bot-config.ini from the current directory, so the directory is
            // switched only around that call.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "botwhatsapp-testes")).FullName;
            File.WriteAllText("bot-config.ini", "[BANCO]\nconexao=" + Conexao + "\n");
            Funcoes.Inicializar();
            Environment.CurrentDirectory = anterior;
            pronto = true;
        }
    }

    /// <summary>
    /// Also used for inserts, whose scalar result is ignored.
    /// </summary>
    public static object Valor(string sql)
    {
        using (var con = new FbConnection(Conexao))
        using (var cmd = new FbCommand(sql, con))
        {
            con.Open();
            return cmd.ExecuteScalar();
        }
    }

    // A customer of the ERP, with a name and a credit limit
    public static void Cliente(string cel, string nome, decimal limite = 0)
    {
        // Values go into the SQL text, with the limit in invariant form so the decimal point is
        // "." in any culture.
        Valor($"insert into CLIENTES (CELULAR, NOME, LIMITE_CREDITO) values ('{cel}', '{nome}', {limite.ToString(System.Globalization.CultureInfo.InvariantCulture)})");
    }

    // A sale of the ERP: items as (product, quantity, price)
    public static void Venda(int codigo, string cel, string data, string pagamento, string quitada, params (int, int, decimal)[] itens)
    {
        // The values follow VENDAS column order: code, customer looked up by phone, date, payment
        // and settled flag.
        Valor($"insert into VENDAS values ({codigo}, (select CODIGO from CLIENTES where CELULAR = '{cel}'), '{data}', '{pagamento}', '{quitada}')");
        foreach (var (produto, quantidade, preco) in itens)
        {
            Valor($"insert into VENDAS_ITENS (VENDA, PRODUTO, QUANTIDADE, PRECO) values ({codigo}, {produto}, {quantidade}, {preco.ToString(System.Globalization.CultureInfo.InvariantCulture)})");
        }
    }
}
