/*
 * Renders the SIA's Blazor screens inside the bUnit context from Telas.Novo and drives them the
 * way a user would, running against the substitute server. Each test logs in first, either with
 * Entrar or with EntrarComLicenca, and some also bind synchronization to a space with NoEspaco. It
 * then clicks and types through Clicar and Agir and checks the markup, the singleton services and
 * the local Database. State outside the context is shared between tests: Servidor.ForaDoAr, the
 * Database and SaidaSubstituta.Tocados. That is why Dispose restores the server and Telas.Novo
 * clears the list of played audio.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using SIA3.Components;
using SIA3.Services;
using static SIA3.Tests.Ambiente;

namespace SIA3.Tests;

// As telas do SIA (Blazor) com os serviços do programa, contra o servidor substituto.
public class TelasTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own container and a
    /// Tocados list that Telas.Novo has just emptied.
    /// </summary>
    private readonly BunitContext _ctx = Telas.Novo();

    public void Dispose()
    {
        // ForaDoAr is static. It is reset before disposing so that a test failing while the server
        // is down does not leave it down for the next test.
        Servidor.ForaDoAr = false;
        _ctx.Dispose();
    }

    /// <summary>
    /// Resolves from the same container the rendered components use. Every service is a singleton,
    /// so the test sees the exact instance the screen changed.
    /// </summary>
    private T Servico<T>() where T : notnull => _ctx.Services.GetRequiredService<T>();

    [Fact]
    public async Task Inicio_SemServidorOfereceTentarDeNovo_EComSessaoRetoma()
    {
        // A session is opened before the outage, so that Raiz has something to resume once the
        // server comes back.
        await Entrar();
        Servidor.ForaDoAr = true;
        var raiz = _ctx.Render<Raiz>();
        // The ten-second wait covers Raiz trying the unreachable server before it shows the
        // offline message.
        raiz.WaitForAssertion(() => Assert.Contains("Sem conexão com o servidor", raiz.Markup), TimeSpan.FromSeconds(10));

        Servidor.ForaDoAr = false;
        raiz.Clicar("Tentar novamente");

        // "Verificar de novo" belongs to the blocking screen. Reaching it shows the retry resumed
        // the session and then hit the license refusal.
        raiz.WaitForAssertion(() => Assert.Contains("Verificar de novo", raiz.Markup), TimeSpan.FromSeconds(10));
        Assert.True(Servico<Autenticacao>().Autenticado);
    }

    [Fact]
    public async Task Login_ComOutraSessaoAberta_EncerraAOutraEEntra()
    {
        var email = NovoEmail();
        // Opens a session for the same e-mail from another machine. Clearing the local session
        // afterwards makes Raiz show the login form instead of resuming.
        await OutroComputador(email);
        SessaoLocal.Limpar(false);
        var raiz = _ctx.Render<Raiz>();
        // Raiz first checks for a saved session, so the email field only appears after a render
        // pass.
        raiz.WaitForAssertion(() => raiz.Find("input[type=email]"));

        raiz.Agir(() => raiz.Find("input[type=email]").Input(email));
        raiz.Agir(() => raiz.Find("input[type=password]").Input("senha"));
        raiz.Clicar("Entrar");
        // The login stops at the conflict step, which names the other device ("Caixa") rather than
        // entering.
        raiz.WaitForAssertion(() => Assert.Contains("Caixa", raiz.Markup));
        raiz.Clicar("Encerrar a outra sessão e entrar aqui");

        // Once the other session is ended, login completes and the license query is refused, which
        // leads to the blocking message.
        raiz.WaitForAssertion(() => Assert.Contains("Este servidor de testes não emite licenças", raiz.Markup), TimeSpan.FromSeconds(10));
        Assert.Equal(email, Servico<Autenticacao>().EmailUsuario);
    }

    [Fact]
    public async Task Bloqueio_MostraAMensagem_VerificaDeNovo_ESai()
    {
        await Entrar();
        // Session and license are settled before rendering, so the block message can be asserted
        // at once without waiting.
        await Servico<Autenticacao>().RetomarAsync();
        await Servico<Licenca>().ConsultarAsync();
        var tela = _ctx.Render<BloqueioView>();
        Assert.Contains("Este servidor de testes não emite licenças: o SIA fica pausado.", tela.Markup);

        // ConferidaEm changes only when a new license query runs. Comparing it proves the button
        // actually consulted the server again.
        var antes = Servico<Licenca>().ConferidaEm;
        tela.Clicar("Verificar de novo");
        tela.WaitForAssertion(() => Assert.NotEqual(antes, Servico<Licenca>().ConferidaEm));

        tela.Clicar("Sair");
        tela.WaitForAssertion(() => Assert.False(Servico<Autenticacao>().Autenticado));
        // Leaving must also remove the session saved on disk, not just the in-memory flag.
        Assert.False(SessaoLocal.TemSessao);
    }

    // Entra como o programa e consulta a licença (que recusa); as telas atrás dela são desenhadas direto.
    private async Task<int> EntrarComLicenca(string? email = null)
    {
        var auth = Servico<Autenticacao>();
        _ = Servico<Estacao>(); // ouve a licença, como no início do programa
        // forcar: true ends any other session for the e-mail, so login does not stop at the
        // conflict step. The returned ClienteId is the account key that Servidor.Conta expects.
        Assert.True((await auth.EntrarAsync(email ?? NovoEmail(), "senha", forcar: true)).Ok);
        await Servico<Licenca>().ConsultarAsync();
        return auth.ClienteId;
    }

    [Fact]
    public async Task Estacao_CriaOEspacoDesteComputador()
    {
        await EntrarComLicenca();
        // With the license consulted and no space chosen yet, Estacao requires this computer to
        // pick or create one.
        Assert.True(Servico<Estacao>().EspacoObrigatorio);
        var tela = _ctx.Render<EstacaoView>();

        tela.WaitForAssertion(() => tela.Find("input.login-inp"));
        tela.Agir(() => tela.Find("input.login-inp").Input("Recepção"));
        tela.Clicar("Criar e usar neste computador");

        tela.WaitForAssertion(() => Assert.True(Servico<Estacao>().EspacoAtualId > 0));
        // Once a space is set, the requirement is lifted.
        Assert.False(Servico<Estacao>().EspacoObrigatorio);
    }

    [Fact]
    public async Task Estacao_EscolheEspacoDeOutroComputador_EAssume()
    {
        var email = NovoEmail();
        var (outro, _) = await OutroComputador(email);
        // The space is created through the other computer's client, so it starts assigned to that
        // device. That is why the screen later reports it in use by "Caixa".
        await outro.PostAsync("espacos/criar", new StringContent("{\"nome\":\"Cozinha\"}", System.Text.Encoding.UTF8, "application/json"));
        await EntrarComLicenca(email);
        var tela = _ctx.Render<EstacaoView>();
        tela.WaitForAssertion(() => Assert.Contains("Cozinha", tela.Markup));

        // Selects the first listed space. Only "Cozinha" exists in this account.
        tela.Agir(() => tela.Find("button.est-item").Click());
        tela.Clicar("Usar “Cozinha” neste computador");
        tela.WaitForAssertion(() => Assert.Contains("em uso por Caixa", tela.Markup));
        tela.Clicar("Tirar o outro computador e usar este espaço aqui");

        tela.WaitForAssertion(() => Assert.True(Servico<Estacao>().EspacoAtualId > 0), TimeSpan.FromSeconds(5));
        var conta = Servidor.Conta(Servico<Autenticacao>().ClienteId);
        // After the takeover, this machine's device points to the account's single space, and the
        // other device's EspacoId drops to 0.
        Assert.Equal(conta.Espacos.Single().Id, conta.Dispositivos.Single(d => d.Maquina == Identidade.MachineId).EspacoId);
        Assert.Equal(0, conta.Dispositivos.Single(d => d.Maquina == "OUTRO-PC").EspacoId);
    }

    [Fact]
    public async Task Painel_ExecutaCancelaAnunciaComponhaEPara()
    {
        await EntrarComLicenca();
        Database.AddAnuncio(new Anuncio { Nome = "Spinning", Horario = "23:59", Mensagem = "Aula de spinning." });
        var tela = _ctx.Render<Dashboard>();
        Assert.Contains("Spinning", tela.Find(".row-av").TextContent);

        tela.Agir(() => tela.Find(".row-av").Click());
        tela.Clicar("Executar agora");
        // History rows are arrays, with index 2 holding the name and index 3 the event.
        tela.WaitForAssertion(() => Assert.Contains(Database.GetHistorico(10), h => h[2] == "Spinning" && h[3] == "EXECUTADO"));

        tela.Clicar("Cancelar (hoje)");
        tela.Clicar("Confirmar cancelamento");
        tela.Clicar("Sim, criar aviso");
        tela.Clicar("Tocar agora");
        tela.WaitForAssertion(() => Assert.Contains(Database.GetHistorico(10), h => h[3] == "AVISO_CANCELAMENTO"));
        Assert.Contains("Cancelado", tela.Find(".row-av").TextContent);

        tela.Agir(() => tela.Find("textarea.ta").Input("Recepção fecha em dez minutos."));
        tela.Clicar("Tocar mensagem");
        tela.WaitForAssertion(() => Assert.Contains("aviso concluído", tela.Markup));
        tela.Clicar("Parar");
        Assert.Contains("reprodução interrompida", tela.Markup);
        // Three audio plays are expected: the immediate run, the cancellation notice, and the
        // typed message. Parar does not add one.
        Assert.Equal(3, SIA3.Stubs.SaidaSubstituta.Tocados.Count);
    }

    private async Task<Sincronizacao> NoEspaco(int conta)
    {
        // The space id is read from the "espaco.id" field of the JSON response. InformarEspaco
        // then ties synchronization to this account and space.
        var espaco = (await Servico<SiaApi>().CriarEspacoAsync("Recepção")).Campo("espaco")!.Value.GetProperty("id").GetInt64();
        var sync = Servico<Sincronizacao>();
        sync.InformarEspaco(conta, espaco);
        return sync;
    }

    /// <summary>
    /// Takes the first row whose text contains the name, so names used here must not overlap.
    /// </summary>
    private static AngleSharp.Dom.IElement Linha<T>(IRenderedComponent<T> tela, string nome) where T : Microsoft.AspNetCore.Components.IComponent
        => tela.FindAll(".row-item").First(r => r.TextContent.Contains(nome));

    [Fact]
    public async Task Avisos_CriaTestaEditaExclui_EDesfazORecusado()
    {
        var conta = await EntrarComLicenca();
        var sync = await NoEspaco(conta);
        // Simulates an aviso created on the site in the account's only space. The first sync pulls
        // it in, and the second tries to push the local edit.
        Servidor.GravarNoSite(conta, "aviso", null, new() { ["nome"] = "Anexo", ["mensagem"] = "Do site", ["fonte"] = "arquivo" },
            Servidor.Conta(conta).Espacos.Single().Id);
        await sync.SincronizarAsync();
        var anexo = Database.GetAvisos().Single();
        anexo.Mensagem = "Editado aqui";
        Database.UpdateAviso(anexo);
        await sync.SincronizarAsync();
        var tela = _ctx.Render<AvisosView>();

        // Change fires the onchange binding that these fields use, where Input would fire oninput.
        tela.Agir(() => tela.Find("input[placeholder^='Ex.:']").Change("Hidratação"));
        tela.Agir(() => tela.Find("textarea[placeholder^='O que o SIA']").Change("Beba água"));
        tela.Clicar("Testar");
        tela.WaitForAssertion(() => Assert.Single(SIA3.Stubs.SaidaSubstituta.Tocados));
        tela.Clicar("Salvar aviso");
        // The row is looked up inside the wait, since it appears only after the save re-renders
        // the list.
        tela.WaitForAssertion(() => Assert.Contains("Hidratação", Linha(tela, "Hidratação").TextContent));

        tela.Agir(() => Linha(tela, "Hidratação").QuerySelector("button[title=Editar]")!.Click());
        tela.Agir(() => tela.Find("textarea[placeholder^='O que o SIA']").Change("Beba mais água"));
        tela.Clicar("Atualizar");
        Assert.Equal("Beba mais água", Database.GetAvisos().Single(a => a.Nome == "Hidratação").Mensagem);

        tela.Agir(() => Linha(tela, "Hidratação").QuerySelector("button[title=Excluir]")!.Click());
        tela.Clicar("Excluir");
        tela.WaitForAssertion(() => Assert.DoesNotContain(Database.GetAvisos(), a => a.Nome == "Hidratação"));

        // The local edit to the site's aviso was not accepted. Undoing it should bring back the
        // site's text.
        Assert.Contains("Não enviado ao site", Linha(tela, "Anexo").TextContent);
        tela.Clicar("Desfazer a alteração");
        // The first click is the row action and this one confirms the dialog. The restore goes
        // through the server, hence the longer wait.
        tela.Clicar("Desfazer");
        tela.WaitForAssertion(() => Assert.Equal("Do site", Database.GetAvisos().Single().Mensagem), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Anuncios_CriaETesta_EEditarNoPainelAbreOAnuncio()
    {
        await EntrarComLicenca();
        var anuncios = _ctx.Render<AnunciosView>();
        anuncios.Agir(() => anuncios.Find("input[placeholder^='Ex.:']").Change("Promoção"));
        anuncios.Agir(() => anuncios.Find("input[type=time]").Change("23:58:00"));
        anuncios.Agir(() => anuncios.Find("textarea[placeholder^='O que o SIA']").Change("Suco em dobro hoje."));
        anuncios.Clicar("Testar");
        anuncios.WaitForAssertion(() => Assert.Single(SIA3.Stubs.SaidaSubstituta.Tocados));
        anuncios.Clicar("Salvar anúncio");
        // The time entered with seconds is stored as HH:mm.
        Assert.Equal("23:58", Database.GetAnuncios().Single().Horario);

        // The panel shares the same singletons, so it lists the anúncio saved above.
        var painel = _ctx.Render<Dashboard>();
        painel.Agir(() => painel.Find(".row-av").Click());
        painel.Clicar("Editar");

        painel.WaitForAssertion(() => Assert.Contains("Editar anúncio", painel.Markup));
        // Editar from the panel opens the anúncio editor already filled with the saved values.
        Assert.Equal("Promoção", painel.Find("input[placeholder^='Ex.:']").GetAttribute("value"));
    }

    [Fact]
    public async Task FonteECatalogo_ArquivoEVozesAIFicamBloqueadosPeloPlano()
    {
        await EntrarComLicenca();
        var fonte = _ctx.Render<FonteAudioPicker>(p => p.Add(c => c.Fonte, "padrao").Add(c => c.TextoEstimativa, "Bom dia"));
        Assert.True(fonte.Find("option[value=arquivo]").HasAttribute("disabled"));
        Assert.True(fonte.Find("option[value=eleven]").HasAttribute("disabled"));
        Assert.Contains("Arquivo de áudio:", fonte.Markup);

        bool? visivel = null;
        // The VisivelChanged callback records what the modal reports, so closing it can be checked
        // without a parent component.
        var catalogo = _ctx.Render<VozCatalogoModal>(p => p.Add(c => c.Visivel, true).Add(c => c.VisivelChanged, v => visivel = v));
        Assert.Contains("As <b>Vozes AI</b> estão disponíveis nos planos <b>Pro</b> e <b>Pro Max</b>", catalogo.Markup);
        catalogo.Clicar("Entendi");
        Assert.False(visivel);
    }

    [Fact]
    public async Task Musica_PlaylistAtrasDoPlano_EStreamingPedeAJanela()
    {
        await EntrarComLicenca();
        var tela = _ctx.Render<MusicaView>();
        Assert.Contains("Playlist própria disponível nos planos Pro e Pro Max", tela.Markup);
        Assert.False(Servico<MusicPlayer>().Permitido);

        // O botão chega ao StreamingController, que abre a janela do WPF (só existe no Windows).
        var erro = Assert.ThrowsAny<FileNotFoundException>(() => tela.Find("button[title='Abrir Spotify no SIA']").Click());
        // The click gets as far as StreamingController.Abrir and fails inside it. The stack trace
        // proves the failure came from that method.
        Assert.Contains("StreamingController.Abrir", erro.StackTrace);
    }

    [Fact]
    public async Task Relatorios_MostraTotaisHistoricoEAudiosGerados()
    {
        await EntrarComLicenca();
        Database.AddAviso(new Aviso { Nome = "Toalha", Mensagem = "Use a toalha." });
        var id = Database.AddAnuncio(new Anuncio { Nome = "Fechamento", Horario = "23:57", Mensagem = "Vamos fechar." });
        // Plays and records the run the way a scheduled execution would, giving the reports one
        // history entry and one generated audio.
        var r = await Servico<AudioPlayer>().TocarRegistroAsync("padrao", "", "", "Vamos fechar.", 1, "", "anuncio", id);
        Database.RegistraHistorico(id, "Fechamento", "23:57", r.EventoHistorico(), r.DetalhePublico);

        var tela = _ctx.Render<RelatoriosView>();

        // The expected metric values follow from the one aviso, the one anúncio at 23:57 and the
        // one history entry created above.
        Assert.Equal(new[] { "1", "1", "1", "23:57" }, tela.FindAll(".met-v").Select(m => m.TextContent));
        Assert.Contains(">Executado<", tela.Markup);
        Assert.Contains("Voz padrão", tela.Markup);
        Assert.Contains("Gerado", tela.Markup);
    }

    [Fact]
    public async Task Ajustes_SomCacheApelidoEspacoSairEVozPadrao()
    {
        var conta = await EntrarComLicenca();
        await NoEspaco(conta);
        await Servico<Licenca>().ConsultarAsync();
        await Servico<Estacao>().CarregarAsync();
        Database.SetConfig("voz", "Microsoft Maria");
        Sincronizacao.Inicializa();
        var player = Servico<AudioPlayer>();
        player.VozNome = "Microsoft Maria";
        // Generates a cached audio for text that no aviso or anúncio uses. The cache cleanup later
        // counts exactly that one file.
        await player.PreGerarGoogleAsync(new[] { "Texto sem dono." });
        Database.PrimeiraSincronizacaoFeita();
        bool pediuSair = false;
        Servico<Autenticacao>().PedirSair += () => pediuSair = true;
        var tela = _ctx.Render<AjustesView>();

        // The range inputs are addressed by position: index 0 is the duck volume, index 2 bass and
        // index 3 treble. The slider value 40 is saved as "40" and applied as 0.4.
        tela.Agir(() => tela.FindAll("input[type=range]")[0].Input("40"));
        tela.Clicar("Ouvir prévia (com música tocando)");
        tela.Agir(() => tela.FindAll("input[type=range]")[2].Input("5"));
        tela.Agir(() => tela.FindAll("input[type=range]")[3].Input("-4"));
        Assert.Equal(("40", 0.4f, 5f, -4f), (Database.GetConfig("duckvol", ""), player.DuckVol, player.BassDb, player.TrebleDb));
        tela.Clicar("Parar prévia");

        // This number input is the cache retention in days, which is saved when the cleanup runs.
        tela.Agir(() => tela.Find("input[type=number]").Change("7"));
        tela.Clicar("Limpar áudios temporários agora");
        Assert.Equal("7", Database.GetConfig("audio_cache_dias", ""));
        Assert.Contains("1 arquivo(s) removido(s)", tela.Markup);

        tela.Agir(() => tela.Find("input[maxlength='120']").Change("Balcão"));
        tela.Clicar("Salvar apelido");
        tela.WaitForAssertion(() => Assert.Equal("Balcão", Servico<Estacao>().Este?.Apelido));

        tela.Clicar("Voltar à voz padrão do SIA");
        // The second click confirms the dialog. Returning to the default sets VozNome to "google".
        tela.Clicar("Voltar à voz padrão");
        tela.WaitForAssertion(() => Assert.Equal("google", player.VozNome));

        tela.Clicar("Trocar de espaço");
        tela.WaitForAssertion(() => Assert.True(Servico<Estacao>().EscolhaAberta));
        tela.Clicar("Sair da conta");
        // Sair da conta only raises PedirSair, leaving the actual logout to whoever listens.
        Assert.True(pediuSair);
    }

    [Fact]
    public async Task Confirmacao_EEsperaDaPrimeiraSincronizacao()
    {
        var dialogo = _ctx.Render<Confirmacao>();
        // PerguntarAsync runs on the renderer's dispatcher and its task stays pending until a
        // dialog button is clicked. Excluir completes it with true.
        var resposta = dialogo.InvokeAsync(() => dialogo.Instance.PerguntarAsync("Excluir “Toalha”?", "Não tem volta.", "Excluir"));
        dialogo.WaitForAssertion(() => Assert.Contains("Não tem volta.", dialogo.Markup));
        dialogo.Clicar("Excluir");
        Assert.True(await resposta);

        await EntrarComLicenca();
        var espera = _ctx.Render<SyncLoading>();
        Assert.Contains("Buscando seus avisos e anúncios no servidor…", espera.Markup);
        // Progress is checked through the inline width style that SyncLoading renders once the
        // login has happened.
        espera.WaitForAssertion(() => Assert.Contains("width:32%", espera.Markup));
    }
}
