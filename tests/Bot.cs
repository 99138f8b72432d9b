/*
 * Runs the bot as an xUnit collection fixture that every test in collection "bot" shares, with
 * helpers that drive it. The constructor prepares the database, resets the tester service and
 * posts a Chrome version to it, then starts the bot and waits for "Bot executando..." in its
 * output. It then records whether the bot wrote WPP_STATUS_ONOFF before linking, links it, and
 * waits for a WORKING row. Dizer posts a customer text and polls Mensagens until replies appear,
 * and Dispose kills the bot's whole process group.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

// The real BotWhatsApp.exe under Mono, with Chromium, the stand-ins of stubs/ (started by setup.sh) and the
// test database; the tests play the customers through the WhatsApp Web stand-in.
public class Bot : IDisposable
{
    const string Tester = "http://127.0.0.1:8008/tester/";
    public readonly string Pasta = Path.Combine(Path.GetTempPath(), "botwhatsapp-e2e");
    /// <summary>
    /// True when WPP_STATUS_ONOFF already had rows three seconds after start, before the linking
    /// request.
    /// </summary>
    public readonly bool TrabalhouAntesDeVincular;
    /// <summary>
    /// Filled from both output streams on event threads, so every access locks it.
    /// </summary>
    readonly StringBuilder saida = new StringBuilder();
    readonly Process processo;

    public Bot()
    {
        Banco.Preparar();
        Post("reiniciar");
        Post("att?versaochrome=999.0.0.1");
        processo = Iniciar(Pasta, true);
        // On timeout the captured output becomes the exception message, so a failed start shows
        // the bot's log.
        try { Esperar(() => { lock (saida) return saida.ToString().Contains("Bot executando..."); }, 120); } catch { throw new Exception(saida.ToString()); }
        // Gives the bot a three-second window to act before the count is taken.
        Thread.Sleep(3000);
        TrabalhouAntesDeVincular = (long)Banco.Valor("select count(*) from WPP_STATUS_ONOFF") > 0;
        Post("vincular?ligado=1");
        Esperar(() => (long)Banco.Valor("select count(*) from WPP_STATUS_ONOFF where ESTADO = 'WORKING'") > 0, 60);
    }

    // `mono BotWhatsApp.exe` in a new folder with its bot-config.ini (tempos 0), in a process group of its own
    public Process Iniciar(string pasta, bool comDriver)
    {
        // Each start begins in an empty folder, removing anything from a previous run.
        if (Directory.Exists(pasta)) Directory.Delete(pasta, true);
        // "1.0" parses as a Version, so AtualizaVersaoChrome picks this folder when the driver
        // link exists; without comDriver it stays empty and no version is found.
        Directory.CreateDirectory(pasta + "/chromedriver/1.0");
        // All timings are zero, and PastaTemporaria sits inside the folder, so photos from
        // InsereFoto land in its DIRFOTOS parent.
        File.WriteAllText(pasta + "/bot-config.ini", "[CONFIG]\ntempoSendKeys=0\ntempoWaitQRCode=0\ntempoFindChatBox=0\ntempoAncoraClick=0\ntempoMsgNotRead=0\ntempoCiclo=0\n"
            + $"PastaTemporaria={pasta}/DIRFOTOS/temp/\nmaximoProdPromocoes=10\nmaximoProdPesquias=10\nmaximoUltimasVendas=5\nconfigAutoPadrao=A\n[BANCO]\nconexao={Banco.Conexao}\n");
        if (comDriver) Executar("ln", $"-s /usr/bin/chromedriver {pasta}/chromedriver/1.0/chromedriver").WaitForExit();
        // setsid runs mono in a new process group with the same id, which Encerrar targets.
        var p = Executar("setsid", "mono " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BotWhatsApp.exe"), pasta);
        // The end-of-stream event carries null Data, which is appended as an empty line.
        p.OutputDataReceived += (s, e) => { lock (saida) saida.AppendLine(e.Data); };
        p.ErrorDataReceived += (s, e) => { lock (saida) saida.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    static Process Executar(string programa, string argumentos, string pasta = null)
    {
        // Without a folder the process runs in "/"; DISPLAY points the browser at display :99.
        var info = new ProcessStartInfo(programa, argumentos) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = pasta ?? "/" };
        info.EnvironmentVariables["DISPLAY"] = ":99";
        return Process.Start(info);
    }

    public static void Encerrar(Process p)
    {
        // A negative id sends SIGKILL to the whole process group, so the browser and driver die
        // with mono.
        Executar("kill", "-9 -- -" + p.Id).WaitForExit();
    }

    public void Dispose()
    {
        Encerrar(processo);
    }

    public static void Post(string caminho, byte[] corpo = null)
    {
        using (var web = new WebClient())
        {
            // Requests without a body send an empty byte array.
            web.UploadData(Tester + caminho, corpo ?? new byte[0]);
        }
    }

    public List<(string id, bool deMim, bool imagem, string texto)> Mensagens(string numero)
    {
        using (var web = new WebClient { Encoding = Encoding.UTF8 })
        {
            return JsonDocument.Parse(web.DownloadString(Tester + "mensagens?numero=" + numero)).RootElement.EnumerateArray()
                .Select(m => (m.GetProperty("id").GetString(), m.GetProperty("deMim").GetBoolean(), m.GetProperty("imagem").GetBoolean(), m.GetProperty("texto").GetString())).ToList();
        }
    }

    // The customer sends a text; the bot's replies to it come back, one a line
    public string Dizer(string numero, string texto)
    {
        // The count taken before posting marks where the new messages start.
        int antes = Mensagens(numero).Count;
        Post("texto?de=" + numero, Encoding.UTF8.GetBytes(texto));
        string resposta = "";
        // Skip(antes + 1) passes over the customer's own new message, and only the bot's texts are
        // joined; the wait ends as soon as one reply is there, or throws after 30 s.
        Esperar(() => (resposta = string.Join("\n", Mensagens(numero).Skip(antes + 1).Where(m => m.deMim).Select(m => m.texto))) != "", 30);
        return resposta;
    }

    public static void Esperar(Func<bool> condicao, int segundos)
    {
        DateTime fim = DateTime.Now.AddSeconds(segundos);
        while (!condicao())
        {
            // Polls every 200 ms and throws TimeoutException once the deadline has passed.
            if (DateTime.Now > fim) throw new TimeoutException("esperou " + segundos + " s");
            Thread.Sleep(200);
        }
    }
}

/// <summary>
/// Tests marked [Collection("bot")] share one Bot instance, and with parallelization disabled for
/// the assembly they run one at a time.
/// </summary>
[CollectionDefinition("bot")]
public class ColecaoBot : ICollectionFixture<Bot> { }
