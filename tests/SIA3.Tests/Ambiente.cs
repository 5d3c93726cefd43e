/*
 * Sets up one test environment, shared by every test in the assembly, before any test code runs.
 * It picks a free loopback port and points the program's API and voice settings at the substitute
 * server on that port. It sends the database and local session folders to a new temporary folder.
 * Then it starts the server with the shared Estado. Tests enter fresh accounts with Entrar, act as
 * a second machine with OutroComputador, and poll with Esperar. Parallel runs are disabled because
 * all tests share this server, folder and static state.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using SIA3.Services;
using SiaServidor;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SIA3.Tests;

// O servidor substituto (stubs/SiaServidor) numa porta livre desta máquina, o SIA apontado
// para ele pelas configurações SIA_API_URL e SIA_TTS_URL, e os dados numa pasta temporária.
public static class Ambiente
{
    public static readonly Estado Servidor = new();
    public static string Url = "";

    /// <summary>
    /// Runs once when the test assembly loads, so the environment variables and folder overrides
    /// are in place before the first test builds a SiaApi or opens a database.
    /// </summary>
    [ModuleInitializer]
    public static void Iniciar()
    {
        // Port 0 lets the operating system choose a free port. The listener is stopped at once so
        // the substitute server can bind that same port below.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        Url = "http://localhost:" + ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        Environment.SetEnvironmentVariable("SIA_API_URL", Url + "/api/sia/v1");
        Environment.SetEnvironmentVariable("SIA_TTS_URL", Url + "/translate_tts");
        var pasta = Directory.CreateTempSubdirectory("sia-testes-").FullName;
        Database.PastaDadosOverride = pasta;
        SessaoLocal.PastaOverride = pasta;
        // Blocking here means the server is already listening when the first test sends a request.
        SiaServidor.Servidor.Criar(new[] { "--urls", Url, "--Logging:LogLevel:Default=Warning" }, Servidor)
            .StartAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// A new GUID per call gives each test its own account on the shared server, so state left by
    /// one test does not reach another.
    /// </summary>
    public static string NovoEmail() => $"t{Guid.NewGuid():N}@teste.example";

    // Entra numa conta nova pelo caminho do programa (Autenticacao.EntrarAsync).
    public static async Task<(SiaApi api, Autenticacao auth)> Entrar(string? email = null)
    {
        var api = new SiaApi();
        var auth = new Autenticacao(api);
        var r = await auth.EntrarAsync(email ?? NovoEmail(), "senha");
        Assert.True(r.Ok, r.Mensagem);
        return (api, auth);
    }

    // Outro computador da mesma conta, falando direto com o servidor.
    public static async Task<(HttpClient http, JsonNode login)> OutroComputador(string email, bool forcar = false)
    {
        // The trailing slash matters: relative paths such as "auth/login" are appended to v1/
        // instead of replacing it.
        var http = new HttpClient { BaseAddress = new Uri(Url + "/api/sia/v1/") };
        http.DefaultRequestHeaders.Add("X-SIA-Maquina", "OUTRO-PC");
        http.DefaultRequestHeaders.Add("X-SIA-Nome", "Caixa");
        var resp = await http.PostAsJsonAsync("auth/login", new { email, senha = "x", install_id = "outra", forcar });
        var login = JsonNode.Parse(await resp.Content.ReadAsStringAsync())!;
        // A refused login carries no access_token, so no header is set and the caller reads the
        // refusal from the returned login node.
        if (login["access_token"] is { } token)
            http.DefaultRequestHeaders.Authorization = new("Bearer", token.GetValue<string>());
        return (http, login);
    }

    public static async Task Esperar(Func<bool> condicao, int ms = 15000)
    {
        // Checks the condition every 20 ms and fails the test once the deadline passes with it
        // still false. With the default 15000 ms that is at most about 750 checks.
        for (var fim = Environment.TickCount64 + ms; !condicao(); await Task.Delay(20))
            Assert.True(Environment.TickCount64 < fim, "o tempo de espera acabou");
    }

    /// <summary>
    /// Lets a test chain .Json() straight onto GetAsync or PostAsync and get the parsed body.
    /// </summary>
    public static async Task<JsonNode> Json(this Task<HttpResponseMessage> resposta)
        => JsonNode.Parse(await (await resposta).Content.ReadAsStringAsync())!;
}
