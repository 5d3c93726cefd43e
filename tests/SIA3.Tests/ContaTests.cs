/*
 * Exercises account work against the substitute server through the program's own classes: login
 * conflicts, resuming and token renewal, heartbeat, logout, license, spaces and AI voices.
 * OutroComputador acts as a second machine of the same account, so tests can provoke a session in
 * use or a session ended elsewhere. The remaining tests start from a fresh account given by
 * Entrar. Each test uses a new e-mail so the shared server state does not collide between tests.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using SIA3.Services;
using static SIA3.Tests.Ambiente;

namespace SIA3.Tests;

// Os trabalhos da conta contra o servidor substituto, pelas classes do SIA.
public class ContaTests
{
    [Fact]
    public async Task Entrar_AbreOBancoDaConta_EOutraInstalacaoSoEntraForcando()
    {
        var email = NovoEmail();
        // The other machine logs in first, so the program's normal login finds the session taken.
        var (outro, _) = await OutroComputador(email);
        var auth = new Autenticacao(new SiaApi());

        var r = await auth.EntrarAsync(email, "senha");
        Assert.Equal("sessao_em_uso", r.Codigo);
        // The device name reported comes from the X-SIA-Nome header that OutroComputador sends.
        Assert.Equal("Caixa", r.Campo("sessao_atual")?.GetProperty("dispositivo").GetString());
        Assert.False(auth.Autenticado);

        r = await auth.EntrarAsync(email, "senha", forcar: true);
        Assert.True(auth.Autenticado);
        Assert.Equal(auth.ClienteId, Database.ContaId);
        // Each account gets its own database at PastaDados/contas/<id>/sia.db.
        Assert.Equal(Path.Combine(Database.PastaDados, "contas", auth.ClienteId.ToString(), "sia.db"), Database.DbPath);
        Assert.True(File.Exists(Database.DbPath));
        // After the forced login, the other machine's token is answered with sessao_encerrada.
        Assert.Equal("sessao_encerrada", (await outro.GetAsync("conta").Json())["codigo"]!.GetValue<string>());
    }

    [Fact]
    public async Task Retomar_Renovar_Bater_ESair()
    {
        var (api, auth) = await Entrar();
        // A new Autenticacao over a new SiaApi resumes from the session saved locally by Entrar.
        Assert.True(await new Autenticacao(new SiaApi()).RetomarAsync());

        // Token de acesso vencido: o SiaApi renova uma vez e repete o pedido.
        Servidor.VencerAcessos();
        // All access tokens are expired, so this call only succeeds if SiaApi renews the token and
        // repeats the request.
        Assert.True((await api.ContaAsync()).Ok);

        // O batimento traz o espaço e as pendências do servidor.
        var espaco = await api.CriarEspacoAsync("Recepção");
        // A site item with space 0 gives the heartbeat a pending change, which should make it ask
        // for a sync.
        Servidor.GravarNoSite(auth.ClienteId, "aviso", null, new JsonObject { ["nome"] = "Site" }, 0);
        (long id, string nome) informado = default;
        bool pediuSync = false;
        auth.EspacoInformado = (id, nome) => informado = (id, nome);
        auth.SincronizarAgora = () => pediuSync = true;
        // The private heartbeat is called once, by reflection, instead of waiting for its timer.
        await (Task)typeof(Autenticacao).GetMethod("BaterAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(auth, null)!;
        Assert.Equal((espaco.Campo("espaco")!.Value.GetProperty("id").GetInt64(), "Recepção"), informado);
        Assert.True(pediuSync);

        // The token is kept before logging out to prove that the server revoked it, not just that
        // it was forgotten locally.
        var token = SessaoLocal.AccessToken;
        await auth.SairAsync();
        Assert.False(auth.Autenticado);
        Assert.False(SessaoLocal.TemSessao);
        Assert.Equal(0, Database.ContaId);
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        Assert.Equal("token_invalido", (await http.GetAsync(Url + "/api/sia/v1/conta").Json())["codigo"]!.GetValue<string>());
    }

    [Fact]
    public async Task Licenca_RecusaComAMensagemDoServidor()
    {
        var (api, _) = await Entrar();
        await api.CriarEspacoAsync("Salão");
        var lic = new Licenca(api);

        await lic.ConsultarAsync();

        // The test server never issues licenses, so Bloqueado is set and the server's own message
        // is shown, while the usage counts still come through.
        Assert.True(lic.Bloqueado);
        Assert.Equal("Este servidor de testes não emite licenças: o SIA fica pausado.", lic.MensagemParaTela);
        Assert.Equal(1, lic.ComputadoresEmUso);
        Assert.Equal(1, lic.EspacosEmUso);
        Assert.Equal("Salão", lic.EspacoNome);
        Assert.False(lic.AiVoiceEnabled);
    }

    [Fact]
    public async Task Espacos_CriarVincularAssumir_EApelido()
    {
        var email = NovoEmail();
        var (outro, _) = await OutroComputador(email);
        // The space created from the other computer stays occupied by "Caixa", which VincularAsync
        // reports later unless told to force.
        await outro.PostAsync("espacos/criar", JsonContent("{\"nome\":\"Cozinha\"}"));
        var api = new SiaApi();
        Assert.True((await new Autenticacao(api).EntrarAsync(email, "senha", forcar: true)).Ok);
        var lic = new Licenca(api);
        var sync = new Sincronizacao(api);
        var est = new Estacao(api, lic, sync);

        var criado = await est.CriarAsync("Recepção");
        Assert.True(criado.Ok, criado.Mensagem);
        // O espaço novo sincroniza e ganha a programação de exemplo, que sobe antes da próxima troca.
        await Esperar(() => sync.UltimaOk != null);
        // Null means that nothing was left to send.
        Assert.Null(await est.EnviarPendenciasAsync());
        // If the license query fails, the comparison is against "" and the assertion fails.
        Assert.Equal("Recepção", (await lic.ConsultarAsync() ? lic.EspacoNome : ""));

        Assert.True(await est.CarregarEspacosAsync());
        var cozinha = est.Espacos.Single(e => e.Nome == "Cozinha");
        var r = await est.VincularAsync(cozinha, false);
        Assert.True(r.Ocupado, r.Mensagem);
        Assert.Equal("Caixa", r.Ocupante);
        Assert.True((await est.VincularAsync(cozinha, true)).Ok);
        Assert.Equal(cozinha.Id, est.EspacoAtualId);

        Assert.True(await est.CarregarAsync());
        Assert.Equal((null, true), await est.DefinirApelidoAsync("Balcão"));
        // The nickname applies to this machine's entry, which is found by Identidade.MachineId.
        Assert.Equal("Balcão", est.Lista.Single(c => c.Identificador == Identidade.MachineId).Apelido);
    }

    [Fact]
    public async Task VozesAI_CatalogoQuotaAmostraEGeracao()
    {
        var (api, _) = await Entrar();
        var voz = new SiaVoz(api);

        var vozes = await voz.ListarVozesAsync();
        Assert.Contains(vozes.Vozes, v => v.Id == "pt-br");
        Assert.NotEqual("", await voz.ObterPreviewUrlAsync("pt-br"));
        var g = await voz.GerarAsync("Bom dia", "pt-br");
        Assert.True(g.Ok, g.Erro);
        var wav = await voz.BaixarAudioAsync(g.Id);
        // A WAV file starts with the ASCII bytes "RIFF".
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav!, 0, 4));
        // 7 is the length of "Bom dia", the only text generated on this account.
        Assert.Equal(7, (await voz.ObterQuotaAsync()).Usado);
    }

    // ------------------------------------------------------------ regras

    [Fact]
    public async Task SessaoEncerradaNoServidor_LevaOProgramaParaOLogin()
    {
        var email = NovoEmail();
        var (api, auth) = await Entrar(email);
        string? motivo = null;
        auth.Encerrada += m => motivo = m;

        // A forced login elsewhere ends this session. The next request, here the license query,
        // finds that out and raises Encerrada.
        await OutroComputador(email, forcar: true);
        await new Licenca(api).ConsultarAsync();

        Assert.False(auth.Autenticado);
        Assert.False(SessaoLocal.TemSessao);
        Assert.Contains("outro computador", motivo);
    }

    [Fact]
    public async Task RenovacaoRecusada_LimpaASessao()
    {
        var (api, auth) = await Entrar();
        // Clearing every token under the server lock makes the renewal fail as well, not just the
        // access.
        lock (Servidor.Trava) Servidor.Tokens.Clear();

        var r = await api.ContaAsync();

        Assert.False(r.Ok);
        Assert.False(auth.Autenticado);
        Assert.False(SessaoLocal.TemSessao);
    }

    [Fact]
    public async Task SemEspacoEscolhido_AEscolhaViraObrigatoria()
    {
        var (api, _) = await Entrar();
        // Estacao is built before the call so it can react to the espaco_nao_escolhido answer.
        var est = new Estacao(api, new Licenca(api), new Sincronizacao(api));

        var r = await api.SincronizarBaixarAsync("");

        Assert.Equal("espaco_nao_escolhido", r.Codigo);
        Assert.True(est.EspacoObrigatorio);
        Assert.Equal("Escolha o espaço deste computador.", est.MensagemServidor);
    }

    private static StringContent JsonContent(string s) => new(s, System.Text.Encoding.UTF8, "application/json");
}
