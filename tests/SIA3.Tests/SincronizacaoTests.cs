/*
 * Runs Sincronizacao.SincronizarAsync against the substitute server and checks both directions.
 * Local items go up and gain an id and a revision, and site changes, removals and moves between
 * spaces come down. It also covers conflicts, plan refusals, immediate speech, the flush before
 * logout and space switches. Preparar creates an account and a space and tells the sync object
 * which pair it serves. Each test then changes the server with GravarNoSite, RemoverNoSite or
 * FalarAgora, or changes the local database, and runs one or more cycles. NoServidor reads an item
 * back from the server by its name.
 */
using System.Text.Json.Nodes;
using SIA3.Services;
using Item = SiaServidor.Item;
using static SIA3.Tests.Ambiente;

namespace SIA3.Tests;

// O ciclo de sincronização (Sincronizacao.SincronizarAsync) contra o servidor substituto.
public class SincronizacaoTests
{
    private static async Task<(SiaApi api, Autenticacao auth, Sincronizacao sync, int conta, long espaco)> Preparar()
    {
        var (api, auth) = await Entrar();
        var espaco = (await api.CriarEspacoAsync("Recepção")).Campo("espaco")!.Value.GetProperty("id").GetInt64();
        var sync = new Sincronizacao(api);
        // The sync object must know its account and space before the first cycle.
        sync.InformarEspaco(auth.ClienteId, espaco);
        return (api, auth, sync, auth.ClienteId, espaco);
    }

    private static JsonObject Aviso(string nome, string mensagem = "Beba água", string fonte = "padrao")
        => new() { ["nome"] = nome, ["mensagem"] = mensagem, ["intervalo_min"] = 20, ["fonte"] = fonte };

    private static Item NoServidor(int conta, string nome)
        => Servidor.Conta(conta).Itens.Single(i => (string?)i.Campos["nome"] == nome);

    [Fact]
    public async Task CriadosAqui_SobemEGanhamIdERevisao()
    {
        var (_, _, sync, conta, _) = await Preparar();
        var av = Database.AddAviso(new Aviso { Nome = "Hidratação", Mensagem = "Beba água", IntervaloMin = 20 });
        Database.AddAnuncio(new Anuncio { Nome = "Abertura", Horario = "08:00", Mensagem = "Bom dia" });
        int mudou = 0;
        sync.Mudou += () => mudou++;

        Assert.True(await sync.SincronizarAsync());

        Assert.NotNull(sync.UltimaOk);
        // Two items went up in this cycle, yet Mudou fired only once.
        Assert.Equal(1, mudou);
        var aviso = Database.GetAvisos().Single(a => a.Id == av);
        Assert.True(aviso.NoServidor);
        Assert.Equal(1, aviso.Revisao);
        Assert.Equal("Beba água", (string?)NoServidor(conta, "Hidratação").Campos["mensagem"]);
        Assert.Equal("08:00", (string?)NoServidor(conta, "Abertura").Campos["horario"]);
        // Zero means the server confirmed every pending upload.
        Assert.Equal(0, Sincronizacao.PendenciasNaoConfirmadas(Database.DbPath));
    }

    [Fact]
    public async Task MudancasDoSite_Descem_EItemDeOutroEspacoSai()
    {
        var (_, _, sync, conta, espaco) = await Preparar();
        var mudar = Servidor.GravarNoSite(conta, "aviso", null, Aviso("Alongamento"), espaco);
        var remover = Servidor.GravarNoSite(conta, "aviso", null, Aviso("Toalha"), espaco);
        var mover = Servidor.GravarNoSite(conta, "aviso", null, Aviso("Cozinha"), espaco);
        // This item belongs to another space, so it never comes down, and only three avisos
        // arrive.
        Servidor.GravarNoSite(conta, "aviso", null, Aviso("Outra casa"), espaco + 1000);
        Assert.True(await sync.SincronizarAsync());
        Assert.Equal(new[] { "Alongamento", "Cozinha", "Toalha" }, Database.GetAvisos().Select(a => a.Nome).Order());

        Servidor.GravarNoSite(conta, "aviso", mudar, new JsonObject { ["mensagem"] = "Alongue antes do treino" }, espaco);
        Servidor.RemoverNoSite(conta, "aviso", remover);
        // Moving the item to another space must remove it locally, just as the real removal does.
        // Only the edited aviso stays, at revision 2.
        Servidor.GravarNoSite(conta, "aviso", mover, new JsonObject(), espaco + 1000);
        Assert.True(await sync.SincronizarAsync());

        var aviso = Database.GetAvisos().Single();
        Assert.Equal("Alongue antes do treino", aviso.Mensagem);
        Assert.Equal(2, aviso.Revisao);
    }

    [Fact]
    public async Task EdicaoLocalContraRevisaoMaisNova_VenceOSite()
    {
        var (_, _, sync, conta, espaco) = await Preparar();
        var id = Servidor.GravarNoSite(conta, "aviso", null, Aviso("Horário"), espaco);
        Assert.True(await sync.SincronizarAsync());
        // The site edit raises the revision while the local copy is edited from the older one. The
        // site wins, one conflict is counted, and the server keeps its own text.
        Servidor.GravarNoSite(conta, "aviso", id, new JsonObject { ["mensagem"] = "Versão do site" }, espaco);
        var local = Database.GetAvisos().Single();
        local.Mensagem = "Versão daqui";
        Database.UpdateAviso(local);

        Assert.True(await sync.SincronizarAsync());

        Assert.Equal(1, sync.Conflitos);
        Assert.Equal("Versão do site", Database.GetAvisos().Single().Mensagem);
        Assert.Equal("Versão do site", (string?)NoServidor(conta, "Horário").Campos["mensagem"]);
    }

    [Fact]
    public async Task RecusadoPeloPlano_FicaAqui_EDesfazerTrazAVersaoDoSite()
    {
        var (_, _, sync, conta, espaco) = await Preparar();
        // The source "arquivo" means attached audio, which the account's plan refuses. A later
        // local edit is therefore rejected on upload.
        Servidor.GravarNoSite(conta, "aviso", null, Aviso("Anexo", "Do site", "arquivo"), espaco);
        Assert.True(await sync.SincronizarAsync());
        var local = Database.GetAvisos().Single();
        local.Mensagem = "Editado aqui";
        Database.UpdateAviso(local);

        await sync.SincronizarAsync();

        local = Database.GetAvisos().Single();
        Assert.Equal("Editado aqui", local.Mensagem);
        Assert.Equal("O plano da conta não inclui áudio anexado.", local.RecusaPlano);
        Assert.Equal(1, Database.ItensRecusadosPeloPlano());

        // Undo answers at once with (true, null). The site version then comes down separately, so
        // the test polls for it.
        Assert.Equal((true, (string?)null), await sync.DesfazerAlteracaoRecusadaAsync("aviso", local.Id));
        await Esperar(() => Database.GetAvisos().Single().Mensagem == "Do site");
        Assert.Equal("", Database.GetAvisos().Single().RecusaPlano);
    }

    [Fact]
    public async Task FalarAgoraEVozDoCelular_TocamUmaVezESaoConfirmados()
    {
        var (_, _, sync, conta, _) = await Preparar();
        var wav = await SiaServidor.Servidor.Falar("Atenção", "pt-br");
        Servidor.FalarAgora(conta, "Aula de spinning em cinco minutos");
        Servidor.FalarAgora(conta, "", wav);
        var falados = new List<string>();
        byte[]? tocado = null;
        // These delegates replace real playback. The list is locked because they may be called
        // from another thread.
        sync.FalarAgora = (texto, _) => { lock (falados) falados.Add(texto); return Task.FromResult((true, "")); };
        sync.TocarAudioAgora = (bytes, _) => { tocado = bytes; return Task.FromResult((true, "")); };

        await sync.SincronizarAsync();
        await Esperar(() => falados.Count == 1 && tocado != null);
        // Keeps running cycles, blocking inside the condition, until the server marks every
        // immediate request as confirmed.
        await Esperar(() =>
        {
            sync.SincronizarAsync().GetAwaiter().GetResult();
            lock (Servidor.Trava) return Servidor.Conta(conta).Agora.All(a => a.Confirmado);
        });

        // The second request has no text, only audio, so it reaches TocarAudioAgora instead of
        // FalarAgora.
        Assert.Equal(new[] { "Aula de spinning em cinco minutos" }, falados);
        Assert.Equal(wav, tocado);
    }

    [Fact]
    public async Task SairDaConta_EsvaziaAFilaAntes()
    {
        var (_, auth, sync, conta, _) = await Preparar();
        // Hooks the sync flush into logout so that the pending aviso goes up before the account
        // database is deleted.
        auth.SincronizarAntesDeSair = sync.SincronizarAntesDeSairAsync;
        Database.AddAviso(new Aviso { Nome = "Último", Mensagem = "Até amanhã" });

        await auth.SairAsync();

        Assert.Equal("Até amanhã", (string?)NoServidor(conta, "Último").Campos["mensagem"]);
        Assert.False(File.Exists(Path.Combine(Database.PastaDados, "contas", conta.ToString(), "sia.db")));
    }

    [Fact]
    public async Task TrocaDeEspaco_SincronizaOEspacoNovo()
    {
        var (api, _, sync, conta, espaco) = await Preparar();
        var lic = new Licenca(api);
        var est = new Estacao(api, lic, sync);
        await lic.ConsultarAsync();
        var outro = (await api.CriarEspacoAsync("Academia")).Campo("espaco")!.Value.GetProperty("id").GetInt64();
        // This computer is bound to the first space, and each space then gets one aviso.
        await api.VincularEspacoAsync(espaco, false);
        Servidor.GravarNoSite(conta, "aviso", null, Aviso("Da academia"), outro);
        Servidor.GravarNoSite(conta, "aviso", null, Aviso("Da recepção"), espaco);
        Assert.True(await sync.SincronizarAsync());
        Assert.Equal("Da recepção", Database.GetAvisos().Single(a => a.DesteEspaco).Nome);

        Assert.True(await est.CarregarEspacosAsync());
        Assert.True((await est.VincularAsync(est.Espacos.Single(e => e.Id == outro), false)).Ok);

        // Binding to the other space starts a sync in the background, so the test waits for its
        // result.
        await Esperar(() => Database.GetAvisos().Any(a => a.Nome == "Da academia"));
        Assert.DoesNotContain(Database.GetAvisos(), a => a.Nome == "Da recepção");
    }

    // ------------------------------------------------------------ regras

    [Fact]
    public async Task CursorDeOutroEspaco_RecomecaADescidaCompleta()
    {
        var (api, _, sync, conta, espaco) = await Preparar();
        var outro = (await api.CriarEspacoAsync("Piscina")).Campo("espaco")!.Value.GetProperty("id").GetInt64();
        await api.VincularEspacoAsync(espaco, false);
        Servidor.GravarNoSite(conta, "aviso", null, Aviso("Da piscina"), outro);
        Assert.True(await sync.SincronizarAsync());
        Assert.DoesNotContain(Database.GetAvisos(), a => a.Nome == "Da piscina");

        // The switch needs both the server binding and InformarEspaco. The cursor saved for the
        // first space must not hide the item that was skipped there.
        await api.VincularEspacoAsync(outro, false);
        sync.InformarEspaco(conta, outro);
        Assert.True(await sync.SincronizarAsync());

        Assert.Contains(Database.GetAvisos(), a => a.Nome == "Da piscina");
    }

    [Fact]
    public async Task Mais_BuscaAsPaginasSeguintesNoMesmoCiclo()
    {
        var (_, _, sync, conta, espaco) = await Preparar();
        for (var i = 0; i < 5; i++)
            Servidor.GravarNoSite(conta, "aviso", null, Aviso("Aviso " + i), espaco);
        // With pages of 2, the five items need three pages in a single cycle. finally restores 200
        // so that later tests see the normal page size.
        Servidor.TamanhoPagina = 2;
        try { Assert.True(await sync.SincronizarAsync()); }
        finally { Servidor.TamanhoPagina = 200; }

        Assert.Equal(5, Database.GetAvisos().Count);
    }

    [Fact]
    public async Task CicloOcupado_NaoRoda_ERodaDepoisDeSoltar()
    {
        var (_, _, sync, _, _) = await Preparar();
        Database.AddAviso(new Aviso { Nome = "Na fila" });

        // While the cycle is held, the inner SincronizarAsync returns without running. The pending
        // aviso still goes up after the hold is released.
        var (parado, rodou) = await sync.ExecutarComCicloParadoAsync(() => sync.SincronizarAsync(), TimeSpan.FromSeconds(5));

        Assert.True(parado);
        Assert.False(rodou);
        await Esperar(() => sync.UltimaOk != null);
        Assert.Equal(0, Sincronizacao.PendenciasNaoConfirmadas(Database.DbPath));
    }

    [Fact]
    public async Task DescidaDeOutraConta_NaoGravaNada()
    {
        var (_, _, sync, conta, espaco) = await Preparar();
        Servidor.GravarNoSite(conta, "aviso", null, Aviso("De outra conta"), espaco);
        // The local database now belongs to a different account than the token, so the downloaded
        // answer must be refused and nothing written.
        Database.UsarConta(conta + 5000);
        sync.InformarEspaco(conta + 5000, espaco);

        Assert.False(await sync.SincronizarAsync());

        Assert.Empty(Database.GetAvisos());
        Assert.Equal("A resposta do servidor não era desta conta; nada foi gravado.", sync.UltimoErro);
    }
}
