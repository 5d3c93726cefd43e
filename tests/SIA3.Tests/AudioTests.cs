/*
 * Drives AudioPlayer end to end against the substitute server, with the sound output swapped for
 * SaidaSubstituta. SaidaSubstituta's static Tocados list records each played clip, so tests can
 * count clips and measure their length and peak. Preparar enters a new account, lets a test change
 * server or local settings before the license is checked, and builds the player from real
 * collaborators. Private Scheduler steps are reached by reflection through Chamar. The last tests
 * check pure rules: text splitting and the public wording of voice messages. The constructor and
 * Dispose reset the static state that tests change.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using SIA3.Services;
using SIA3.Stubs;
using static SIA3.Tests.Ambiente;

namespace SIA3.Tests;

// O motor de voz (AudioPlayer) com a cadeia real e a saída de som substituta.
public class AudioTests : IDisposable
{
    public AudioTests()
    {
        // The factory makes each playback write to a substitute output. Tocados is static and
        // shared, so it is emptied under its own lock before every test.
        AudioPlayer.CriarSaida = () => new SaidaSubstituta();
        lock (SaidaSubstituta.Tocados) SaidaSubstituta.Tocados.Clear();
    }

    public void Dispose()
    {
        // xUnit builds a new instance for each test and disposes it afterwards. These resets keep
        // a slowed output or a disabled default voice from leaking into the next test.
        SaidaSubstituta.Ritmo = 0;
        Servidor.VozPadraoFora = false;
    }

    // antes: o que o site já fez na conta (recebe o id dela) antes de o SIA consultar a licença.
    private static async Task<(AudioPlayer player, SiaApi api)> Preparar(Action<int>? antes = null)
    {
        var (api, _) = await Entrar();
        // antes runs before ConsultarAsync so that changed character usage or limits are already
        // in place when the license is read.
        antes?.Invoke(Database.ContaId);
        var lic = new Licenca(api);
        await lic.ConsultarAsync();
        // MusicPlayer gets a new Licenca that has not been consulted, while AudioPlayer receives
        // lic, which has.
        return (new AudioPlayer(new MusicPlayer(new Licenca(api)), new StreamingController(), new SiaVoz(api), lic), api);
    }

    /// <summary>
    /// Looks up a non-public instance method by name and casts its result to Task. A wrong name
    /// ends in a NullReferenceException from the null-forgiving operator.
    /// </summary>
    private static Task Chamar(object alvo, string metodo, params object[] args)
        => (Task)alvo.GetType().GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(alvo, args)!;

    /// <summary>
    /// Returns the last 50 history rows. The tests read column 2 as the name, 3 as the event and 4
    /// as the detail.
    /// </summary>
    private static List<string[]> Historico() => Database.GetHistorico(50);

    [Fact]
    public async Task AnuncioNoHorario_FalaNaVozPadrao_EHistoricoDizExecutado()
    {
        var (player, _) = await Preparar();
        // Horario only holds HH:mm. Near the end of a minute the test waits 11 s so that the
        // announcement and the Tick fall in the same minute; at 10:14:55 it waits until 10:15:06.
        if (DateTime.Now.Second > 50) await Task.Delay(TimeSpan.FromSeconds(11));
        Database.AddAnuncio(new Anuncio { Nome = "Abertura", Horario = DateTime.Now.ToString("HH:mm"), Mensagem = "Bom dia, a academia está aberta." });

        // Calls the private Tick once, directly, instead of waiting for the scheduler's timer.
        typeof(Scheduler).GetMethod("Tick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(new Scheduler(player), null);

        await Esperar(() => Historico().Any(h => h[2] == "Abertura"));
        Assert.Equal("EXECUTADO", Historico().Single(h => h[2] == "Abertura")[3]);
        // A clip longer than one second shows that speech was played, not the 250–350 ms beep
        // checked in SemVozPadraoNemVozDoWindows_SoBipa.
        Assert.True(SaidaSubstituta.Tocados.Single().duracao > TimeSpan.FromSeconds(1));
        var geracao = Database.GetGeracoes().Single();
        // Generation column 3 holds the voice used and column 5 the provider or outcome.
        Assert.Equal(("Google pt-BR", "Google"), (geracao[3], geracao[5]));
    }

    [Fact]
    public async Task AvisoComArquivo_TocaOArquivo_ESemEleFalaOTextoEHistoricoDizFalhou()
    {
        var (player, _) = await Preparar();
        var arquivo = Guid.NewGuid().ToString("N") + ".wav";
        // Writes audio produced by the server's Falar under the import name that the aviso points
        // to.
        File.WriteAllBytes(AudioImport.CaminhoCompleto(arquivo), (await SiaServidor.Servidor.Falar("Sino", "pt-br"))!);
        var aviso = new Aviso { Id = 7, Nome = "Gravado", Mensagem = "Hora da água", Fonte = "arquivo", AudioArquivo = arquivo };
        var scheduler = new Scheduler(player);

        await Chamar(scheduler, "TocarAvisoAsync", aviso);
        // A file that plays adds no history row. Only the failure in the second call is recorded.
        Assert.Empty(Historico());
        File.Delete(AudioImport.CaminhoCompleto(arquivo));
        // The file is gone, so the player falls back to speaking Mensagem. That gives two clips in
        // total and one FALHOU row.
        await Chamar(scheduler, "TocarAvisoAsync", aviso);

        Assert.Equal(2, SaidaSubstituta.Tocados.Count);
        var h = Historico().Single();
        Assert.Equal(("Aviso · Gravado", "FALHOU"), (h[2], h[3]));
        Assert.Contains("arquivo de áudio não encontrado", h[4]);
    }

    [Fact]
    public async Task TestarVozAI_ComLicencaRecusada_FalaNaVozPadrao()
    {
        var (player, _) = await Preparar();

        // The test server grants no AI voices, so the "eleven" request is blocked. The default
        // Google voice speaks instead, and history still says EXECUTADO because something was
        // heard.
        var r = await player.TocarRegistroAsync("eleven", "pt-br", "", "Teste da voz", repeticoes: 1, vozNome: "Portuguese",
            tipoRegistro: "aviso", registroId: 0);

        Assert.Equal(SaidaAudio.VozGoogleTocada, r.Saida);
        Assert.Equal("EXECUTADO", r.EventoHistorico());
        Assert.Contains(Database.GetGeracoes(), g => g[5] == "Bloqueado" && g[6] == "Vozes AI indisponíveis para este texto — o SIA usa a voz padrão");
    }

    [Theory]
    [InlineData(4000, "limite interno de 80% atingido (uso atual 80%)")]
    [InlineData(5000, "franquia de caracteres da conta esgotada")]
    public async Task VozAI_NoLimiteInternoOuSemCaracteres_NaoGeraEFalaNaVozPadrao(int usados, string detalhe)
    {
        // The two cases imply a 5000-character franchise: 4000 used is exactly the 80% internal
        // limit, and 5000 used exhausts it.
        var (player, _) = await Preparar(conta =>
        {
            Servidor.Conta(conta).Caracteres = usados;
            // These settings are written after Entrar has opened the account database, so they
            // land in that account's configuration.
            Database.SetConfig("eleven_limite_interno", "80");
            Database.SetConfig("eleven_limite_bloqueia", "1");
        });

        var r = await player.TocarRegistroAsync("eleven", "pt-br", "", "Texto novo da Voz AI", vozNome: "Portuguese", tipoRegistro: "aviso");

        Assert.Equal(SaidaAudio.VozGoogleTocada, r.Saida);
        Assert.Contains(Database.GetGeracoes(), g => g[5] == "Bloqueado" && g[6] == detalhe);
        // The unchanged count proves that no characters were spent on the blocked text.
        Assert.Equal(usados, Servidor.Conta(Database.ContaId).Caracteres);
    }

    [Fact]
    public async Task CacheDeVersaoAnterior_TocaSemPedirAVoz_EImportadoFicaEmImportados()
    {
        var (player, _) = await Preparar();
        var texto = "Recado gravado pela versão anterior " + Guid.NewGuid().ToString("N");
        // Builds the cache name the way an earlier version stored it: lowercase hex SHA-256 of
        // "Google pt-BR|" plus the text, with an .mp3 extension even though the bytes are WAV.
        var antiga = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("Google pt-BR|" + texto)));
        var wav = (await SiaServidor.Servidor.Falar("Sino", "pt-br"))!;
        File.WriteAllBytes(Path.Combine(AudioStore.PastaCache, antiga + ".mp3"), wav);
        int pedidos = Servidor.PedidosVozPadrao;

        Assert.Equal(SaidaAudio.VozGoogleTocada, (await player.TocarRegistroAsync("padrao", "", "", texto)).Saida);
        // An unchanged request count shows that the clip came from the planted cache file and not
        // from the server.
        Assert.Equal(pedidos, Servidor.PedidosVozPadrao);
        Assert.Equal("Cache", Database.GetGeracoes().First()[5]);

        var arquivo = Guid.NewGuid().ToString("N") + ".wav";
        File.WriteAllBytes(AudioImport.CaminhoCompleto(arquivo), wav);
        // Saving a source of type "arquivo" keeps a reference under Importados instead of copying
        // the file into Salvos as aviso_9.wav.
        await player.SalvarAudioDefinitivoAsync("aviso", 9, "arquivo", "", "sino.wav", "Sino", arquivo);
        Assert.Equal(Path.Combine("Importados", arquivo), Database.GetAudioRegistro("aviso", 9)!.Arquivo);
        Assert.False(File.Exists(Path.Combine(AudioStore.PastaSalvos, "aviso_9.wav")));
        File.Delete(AudioImport.CaminhoCompleto(arquivo));
        // The import file was deleted just before, so this checks that Reinicializa brings it back
        // with the same bytes.
        AudioStore.Reinicializa();
        Assert.Equal(wav, File.ReadAllBytes(AudioImport.CaminhoCompleto(arquivo)));
    }

    [Fact]
    public async Task VozDoCelularEFalarAgora_TocamPelosDelegadosDoApp()
    {
        var (player, _) = await Preparar();
        // Both plays below receive the same captured session context.
        var contexto = SessaoLocal.Capturar();

        var celular = await player.PlayVozBytesAsync((await SiaServidor.Servidor.Falar("Recado", "pt-br"))!, 1, contexto);
        var agora = await player.TocarRegistroAsync("padrao", "", "", "Aula em cinco minutos", 1, "", "", 0, contexto);

        Assert.Equal(SaidaAudio.ArquivoTocado, celular.Saida);
        Assert.Equal(SaidaAudio.VozGoogleTocada, agora.Saida);
        Assert.Equal(2, SaidaSubstituta.Tocados.Count);
        // A peak above 0.01 shows that each clip carried sound, not silence.
        Assert.All(SaidaSubstituta.Tocados, t => Assert.True(t.pico > 0.01f));
    }

    [Fact]
    public async Task PreGeracao_EncheOCache_ELimpezaMantemOQueEstaEmUso()
    {
        var (player, _) = await Preparar();
        Database.PrimeiraSincronizacaoFeita();
        Database.AddAviso(new Aviso { Nome = "Toalha", Mensagem = "Use a toalha nos aparelhos." });
        // Only the first text belongs to an aviso. The second is left unused so that the cleanup
        // below has exactly one entry to remove.
        await player.PreGerarGoogleAsync(new[] { "Use a toalha nos aparelhos.", "Texto avulso." });
        int pedidos = Servidor.PedidosVozPadrao;

        Assert.Equal(SaidaAudio.VozGoogleTocada, (await player.TocarRegistroAsync("padrao", "", "", "Use a toalha nos aparelhos.")).Saida);
        Assert.Equal(pedidos, Servidor.PedidosVozPadrao);

        // Every cache key for the aviso's text must survive the cleanup, because the aviso still
        // uses it.
        Assert.Equal(1, AudioStore.LimpaCache().Removidos);
        Assert.All(AudioPlayer.ChavesCacheGoogle("Use a toalha nos aparelhos."), c => Assert.NotNull(AudioStore.LerCache(c)));
    }

    [Fact]
    public async Task Ajustes_SalvosERelidosDepoisDaConfigRecebida_EPararCancela()
    {
        var (player, api) = await Preparar();
        var conta = Database.ContaId;
        // Bass and treble are set locally before the sync. Speed and duck volume come from
        // settings instead: "130" becomes 1.3f and the server's "35" becomes 0.35f.
        player.BassDb = 6;
        player.TrebleDb = -3;
        Database.SetConfig("voz_velocidade", "130");
        Servidor.Conta(conta).Config["duckvol"] = "35";
        var espaco = (await api.CriarEspacoAsync("Som")).Campo("espaco")!.Value.GetProperty("id").GetInt64();
        var sync = new Sincronizacao(api);
        sync.InformarEspaco(conta, espaco);

        Assert.True(await sync.SincronizarAsync());

        Assert.Equal((0.35f, 1.3f, 6f, -3f), (player.DuckVol, player.Velocidade, player.BassDb, player.TrebleDb));
        // A non-zero Ritmo is used only for these stop checks and is reset in Dispose.
        SaidaSubstituta.Ritmo = 1;
        var tocando = player.TocarRegistroAsync("padrao", "", "", "Um texto comprido para dar tempo de parar a fala no meio.");
        // Stop is called only once output has started, so this case cancels mid-speech.
        await Esperar(() => SaidaSubstituta.Tocando);
        player.Stop();
        Assert.Equal(SaidaAudio.Cancelado, (await tocando).Saida);

        // Parar enquanto a voz padrão ainda baixa as partes: nada sai.
        var preparando = player.TocarRegistroAsync("padrao", "", "", string.Join(" ", Enumerable.Repeat("Frase longa que ainda vai ser baixada em partes.", 8)));
        // Stop comes right after the call, while the 8-sentence text is still being fetched in
        // parts. The single clip counted afterwards is the one from the first case.
        player.Stop();
        Assert.Equal(SaidaAudio.Cancelado, (await preparando).Saida);
        Assert.Single(SaidaSubstituta.Tocados);
    }

    // ------------------------------------------------------------ regras

    [Theory]
    [InlineData("", new string[0])]
    [InlineData("Curto.", new[] { "Curto." })]
    [InlineData("Primeira frase. Segunda frase", new[] { "Primeira frase.", "Segunda frase" })]
    [InlineData("um, dois tres", new[] { "um,", "dois", "tres" })]
    [InlineData("abcdefghijkl", new[] { "abcdefghij", "kl" })]
    public void DividirTextoTts_CortaNaFraseNaVirgulaNoEspacoENaPalavraLonga(string texto, string[] partes)
        => Assert.Equal(partes, AudioPlayer.DividirTextoTts(texto, texto.StartsWith("Primeira") ? 20 : texto.StartsWith("um") ? 6 : 10));

    [Fact]
    public async Task SemVozPadraoNemVozDoWindows_SoBipa()
    {
        var (player, _) = await Preparar();
        // The server refuses the default voice and no Windows voice is expected, so the only
        // output is the beep.
        Servidor.VozPadraoFora = true;

        var r = await player.TocarRegistroAsync("padrao", "", "", "Sem internet");

        Assert.Equal(SaidaAudio.ApenasBipe, r.Saida);
        Assert.Equal("FALHOU", r.EventoHistorico());
        Assert.InRange(SaidaSubstituta.Tocados.Single().duracao.TotalMilliseconds, 250, 350);
    }

    [Fact]
    public async Task Repeticoes_TocamOTextoTodoCadaVez()
    {
        var (player, _) = await Preparar();
        // Each sentence is 42 characters, so five of them with spaces make 214. That is over the
        // 180 limit and splits into two parts; three repetitions of two parts give the six clips
        // expected.
        var texto = string.Join(" ", Enumerable.Repeat("Frase de teste para partir em duas partes.", 5));

        await player.TocarRegistroAsync("padrao", "", "", texto, repeticoes: 3);

        Assert.Equal(2, AudioPlayer.DividirTextoTts(texto, 180).Count);
        Assert.Equal(6, SaidaSubstituta.Tocados.Count);
    }

    [Fact]
    public void TextoVozPublico_TraduzFornecedorMasMantemOTextoEntreAspas()
    {
        // The provider wording outside the quotes is translated, but the quoted text must stay
        // exactly as it is, even though it contains provider names.
        var t = TextoVozPublico.Traduzir("falado com a voz Google: “Google ElevenLabs”");
        Assert.DoesNotContain("voz Google:", t);
        Assert.Contains("“Google ElevenLabs”", t);
    }
}
