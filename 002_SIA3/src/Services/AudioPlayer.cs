using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace SIA3.Services;

// O que de fato saiu na caixa de som; Nenhuma (o padrão) é "não saiu som nenhum".
public enum SaidaAudio { Nenhuma, ArquivoTocado, ElevenTocado, VozElevenPadraoTocada, VozGoogleTocada, VozWindowsTocada, ApenasBipe, Cancelado, Falhou }

/// <summary>
/// Outcome of one playback request. Saida is what actually reached the speaker; Motivo carries the
/// fallback chain (for example why the requested voice was not used), and ArquivoNaoTocou marks a
/// file that was missing even when another voice covered for it.
/// </summary>
public sealed class ResultadoAudio
{
    public ResultadoAudio(SaidaAudio saida, string motivo = "", bool arquivoNaoTocou = false)
    {
        Saida = saida;
        Motivo = motivo ?? "";
        ArquivoNaoTocou = arquivoNaoTocou;
    }

    public SaidaAudio Saida { get; }
    public string Motivo { get; }
    public bool ArquivoNaoTocou { get; }

    /// <summary>
    /// Only real speech counts. ApenasBipe, Cancelado, Falhou and Nenhuma are all false, so a beep
    /// alone is never reported as having spoken.
    /// </summary>
    public bool Falou => Saida == SaidaAudio.ArquivoTocado
                      || Saida == SaidaAudio.ElevenTocado
                      || Saida == SaidaAudio.VozElevenPadraoTocada
                      || Saida == SaidaAudio.VozGoogleTocada
                      || Saida == SaidaAudio.VozWindowsTocada;

    public string Descricao => Saida switch
    {
        SaidaAudio.ArquivoTocado => "arquivo de áudio tocado",
        SaidaAudio.ElevenTocado => "falado com a Voz AI",
        SaidaAudio.VozElevenPadraoTocada => "falado com a Voz AI definida como padrão",
        SaidaAudio.VozGoogleTocada => "falado com a voz padrão",
        SaidaAudio.VozWindowsTocada => "falado com a voz de reserva",
        SaidaAudio.ApenasBipe => "tocou só o bipe",
        SaidaAudio.Cancelado => "reprodução interrompida",
        SaidaAudio.Falhou => "falha na reprodução",
        _ => "não saiu som nenhum"
    };

    /// <summary>
    /// Empty when there is no reason. The description is only repeated when a fallback or failure
    /// explains it.
    /// </summary>
    public string Detalhe => string.IsNullOrEmpty(Motivo) ? "" : Descricao + " — " + Motivo;

    public string DetalhePublico => TextoVozPublico.Traduzir(Detalhe);

    /// <summary>
    /// A missing audio file is logged as FALHOU even if the default voice then spoke the text, so
    /// the history still shows that the chosen file did not play.
    /// </summary>
    public string EventoHistorico(string eventoOk = "EXECUTADO")
        => ArquivoNaoTocou || !Falou ? "FALHOU" : eventoOk;
}

/// <summary>
/// Rewrites technical playback details into wording fit for public screens. Quoted customer text
/// passes through unchanged.
/// </summary>
public static class TextoVozPublico
{
    // O histórico técnico serve para diagnóstico, mas nunca pode chegar na
    // tela exibida para outras pessoas. Aqui fica a tradução de nomes de
    // fornecedor e termos internos para uma linguagem neutra de produto.
    private static Regex R(string padrao) => new Regex(padrao, Op);

    // O texto entre aspas (“ ”) é o que o cliente escreveu e fica intacto;
    // só o restante do detalhe é traduzido, regra por regra, na ordem abaixo.
    private static readonly RegexOptions Op = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>
    /// Order matters. Specific phrases ("voz padrão ElevenLabs", "voz Google") must run before the
    /// catch-all patterns that swallow any token containing eleven labs or google; otherwise those
    /// phrases would come out as "Voz Vozes AI" or "voz serviço".
    /// </summary>
    private static readonly (Regex Padrao, string Substituto)[] Regras =
    {
        // Complemento técnico de um bloqueio → explicação neutra do motivo.
        (R(@"\s*\(bloqueio ou erro — ver Consumo\)"), " no momento"),
        // ElevenLabs → "Voz AI".
        (R("voz padrão ElevenLabs"), "Voz AI padrão"),
        (R("vozes ElevenLabs"), "Vozes AI"),
        (R("voz ElevenLabs"), "Voz AI"),
        (R("[\\w.:/-]*eleven\\s*labs[\\w.:/-]*"), "Vozes AI"),
        // Google / Google Cloud (serviço de voz padrão).
        (R("voz Google"), "voz padrão"),
        (R("Google\\s*pt-BR"), "voz padrão"),
        (R("\\b(o|do)\\s+Google\\b"), "$1 serviço"),
        (R("[\\w.:/-]*google[\\w.:/-]*"), "serviço"),
        // Windows SAPI (voz de reserva).
        (R("vozes do Windows"), "vozes de reserva"),
        (R("voz do Windows"), "voz de reserva"),
        // Textos internos de limite e franquia → linguagem de uso.
        (R(@"limite interno de \d+% atingido \(uso atual [^)]*\)"), "limite de uso atingido"),
        (R("franquia de caracteres da conta esgotada"), "limite de uso atingido"),
        (R("franquia da conta esgotada"), "limite de uso atingido"),
        (R(@"\bfranquia\b"), "limite de uso"),
        (R(@"\s*\(gratuito\)"), ""),
        (R("ver Consumo"), "ver Relatórios"),
    };

    /// <summary>
    /// The capture group makes Regex.Split keep each quoted span as its own element at an odd
    /// index. For example, `falhou “Bom dia” agora` splits into ["falhou ", "“Bom dia”", " agora"].
    /// </summary>
    private static readonly Regex Citacao = new Regex("(“[^”]*”)", RegexOptions.CultureInvariant);

    public static string Traduzir(string? texto)
    {
        // Null becomes "" and empty stays empty, so callers can always concatenate the result.
        if (string.IsNullOrEmpty(texto)) return texto ?? "";
        string[] partes = Citacao.Split(texto);
        // Only even indices are translated. Odd indices hold the quoted customer text captured by
        // Citacao.
        for (int i = 0; i < partes.Length; i += 2)
        {
            string p = partes[i];
            if (p.Length == 0) continue;
            foreach ((Regex padrao, string subst) in Regras)
                p = padrao.Replace(p, subst);
            partes[i] = p;
        }
        // Concat of all parts, quoted and translated, restores the original order.
        return string.Concat(partes);
    }
}

// Filtro de dois bancos (grave e agudo) aplicado nas amostras float antes do WaveOut.
internal sealed class EqualizerSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly NAudio.Dsp.BiQuadFilter[] _filtersByChannel; // posição 2·canal: grave; 2·canal+1: agudo
    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>
    /// Each channel gets its own low shelf at 200 Hz and high shelf at 5 kHz, because a biquad
    /// keeps state between samples and sharing one filter across channels would blend them. Gains
    /// are in dB; AudioPlayer clamps them to ±12.
    /// </summary>
    public EqualizerSampleProvider(ISampleProvider source, float bassDb, float trebleDb)
    {
        _source = source;
        int channels = source.WaveFormat.Channels;
        int rate = source.WaveFormat.SampleRate;
        _filtersByChannel = new NAudio.Dsp.BiQuadFilter[channels * 2];
        for (int ch = 0; ch < channels; ch++)
        {
            _filtersByChannel[ch * 2] = NAudio.Dsp.BiQuadFilter.LowShelf(rate, 200f, 1f, bassDb);
            _filtersByChannel[ch * 2 + 1] = NAudio.Dsp.BiQuadFilter.HighShelf(rate, 5000f, 1f, trebleDb);
        }
    }

    /// <summary>
    /// Samples are interleaved, so i % channels gives the channel. This assumes every Read starts
    /// at a frame boundary.
    /// </summary>
    public int Read(Span<float> buffer)
    {
        int read = _source.Read(buffer);
        int channels = _source.WaveFormat.Channels;
        for (int i = 0; i < read; i++)
        {
            int ch = i % channels;
            float s = buffer[i];
            s = _filtersByChannel[ch * 2].Transform(s);
            s = _filtersByChannel[ch * 2 + 1].Transform(s);
            // Boost can push a sample past full scale. Clamping to ±1 keeps the float stream in
            // range before it reaches the meter and the output.
            if (s > 1f) s = 1f; else if (s < -1f) s = -1f;
            buffer[i] = s;
        }
        return read;
    }
}

// Motor de voz do SIA: uma instância para o processo, uma fala por vez (quem chega
// aguarda a vez). Enquanto fala, abaixa a música e o volume dos outros programas.
public sealed class AudioPlayer
{
    // Saída de som: o WaveOut do Windows. Um dispositivo substituto entra no lugar fora dele.
    public static Func<IWavePlayer> CriarSaida { get; set; } = () => new WaveOutEvent();

    // Voz padrão: o serviço gratuito de fala do Google ("Google pt-BR"), em partes de até 180
    // caracteres. O endereço é configurável (SIA_TTS_URL).
    private static readonly string UrlVozPadrao =
        Environment.GetEnvironmentVariable("SIA_TTS_URL") ?? "https://translate.google.com/translate_tts";
    /// <summary>
    /// These values feed ChaveGoogle. Changing any of them changes every Google cache key, and the
    /// existing cache entries are no longer found.
    /// </summary>
    private const string GoogleVoz = "pt-BR", GoogleModelo = "gtx", GoogleIdioma = "pt-BR", VozGoogleNome = "Google pt-BR";
    /// <summary>
    /// Each request to the default voice carries at most 180 characters. DividirTextoTts cuts
    /// longer text to this size.
    /// </summary>
    private const int GoogleMaxChars = 180;
    private const string ElevenModelo = "eleven_multilingual_v2", ElevenIdioma = "pt";
    private const string DetalheBloqueado = "Vozes AI indisponíveis para este texto — o SIA usa a voz padrão";
    /// <summary>
    /// One shared client for every download. Each request gives up after 15 s, and that exception
    /// becomes the "voz Google indisponível" reason.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly MusicPlayer _musica;
    private readonly StreamingController _streaming;
    private readonly SiaVoz _voz;
    private readonly Licenca _lic;
    /// <summary>
    /// Only one clip sequence plays at a time. TocarAsync waits here, so a second caller queues
    /// instead of overlapping.
    /// </summary>
    private readonly SemaphoreSlim _vez = new(1, 1);
    /// <summary>
    /// Replaced by Stop. Each playback keeps the token it captured at its start, so Stop cancels
    /// everything already under way without affecting later requests.
    /// </summary>
    private CancellationTokenSource _parar = new();
    private MedidorPicoVoz? _medidor;
    // Quantos pedem o som abaixado agora (fala, microfone, prévia), e o volume de cada
    // outro programa antes de abaixar.
    private int _abaixados;
    private bool _previa;
    private readonly Dictionary<uint, float> _volumesOriginais = new();
    private WaveInEvent? _mic;
    private IWavePlayer? _micSaida;
    private float _bass, _treble;
    // Limite interno da conta para gerar Vozes AI (% da franquia), e se ele bloqueia.
    private int _limiteInterno;
    private bool _limiteBloqueia;

    public AudioPlayer(MusicPlayer musica, StreamingController streaming, SiaVoz voz, Licenca lic)
    {
        _musica = musica;
        _streaming = streaming;
        _voz = voz;
        _lic = lic;
        Carregar();
        // Settings are stored per account, so they are reloaded whenever the account switches or
        // synchronisation brings in config.
        Database.ContaTrocada += Carregar;
        Sincronizacao.ConfigRecebida += Carregar;
    }

    public float Gain { get; set; } = 1f;
    public float Velocidade { get; set; } = 1f;
    public string VozNome { get; set; } = "google";
    public float DuckVol { get; set; } = 0.2f;
    public int DuckFadeMs { get; set; } = 500;
    public string VozPadraoProvedor { get; set; } = "google";
    public string VozPadraoElevenId { get; private set; } = "";
    public string VozPadraoElevenNome { get; private set; } = "";
    public string VozPadraoAiDispensadaId { get; set; } = "";
    public bool MicAoVivo { get; private set; }

    // Grave e agudo valem para a próxima fala e ficam salvos na hora.
    public float BassDb
    {
        get => _bass;
        // Stored with the invariant culture so that Carregar, which parses invariantly, reads 2.5
        // back as 2.5 on a machine with a comma decimal separator.
        set { _bass = Math.Clamp(value, -12f, 12f); Database.SetConfig("eq_grave", _bass.ToString(CultureInfo.InvariantCulture)); }
    }
    public float TrebleDb
    {
        get => _treble;
        set { _treble = Math.Clamp(value, -12f, 12f); Database.SetConfig("eq_agudo", _treble.ToString(CultureInfo.InvariantCulture)); }
    }

    /// <summary>
    /// Negative infinity means silence or no meter, when nothing has played yet.
    /// </summary>
    public double NivelVozDbfs => _medidor?.NivelDbfs ?? double.NegativeInfinity;

    // A voz padrão deste computador ainda é uma Voz AI de versão anterior (e não foi dispensada aqui).
    public bool VozPadraoLegadaAi => VozPadraoProvedor == "eleven" && VozPadraoElevenId != ""
                                     && VozPadraoElevenId != VozPadraoAiDispensadaId;
    // A voz padrão foi trocada neste computador numa versão anterior (uma voz do Windows).
    public bool VozPadraoLegadaLocal => !VozPadraoLegadaAi && VozNome != "" && VozNome != "google";
    /// <summary>
    /// True unless a legacy AI voice or a legacy Windows voice is still configured. The three
    /// Legada/EmUso properties are mutually exclusive.
    /// </summary>
    public bool VozGoogleEmUso => !VozPadraoLegadaAi && !VozPadraoLegadaLocal;

    public string DescricaoVozPadrao()
        => VozPadraoLegadaAi ? "Voz AI " + (VozPadraoElevenNome != "" ? VozPadraoElevenNome : VozPadraoElevenId)
         : VozPadraoLegadaLocal ? "voz escolhida neste computador"
         : "voz do SIA";

    // Lê as configurações da conta aberta (no início, na troca de conta e quando a descida traz config).
    private void Carregar()
    {
        try
        {
            // Missing or unparsable keys fall back to the default instead of throwing, so one bad
            // value does not discard the others.
            float Num(string chave, float padrao) => float.TryParse(Database.GetConfig(chave, ""), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var v) ? v : padrao;
            // Stored as a percentage. For example, 120 gives 1.2×, and the value is clamped to
            // 0.5–1.5×.
            Velocidade = Math.Clamp(Num("voz_velocidade", 100) / 100f, 0.5f, 1.5f);
            // Also a percentage: the default 20 lowers other audio to 0.2 of its level. Clamped to
            // 0–1.
            DuckVol = Math.Clamp(Num("duckvol", 20) / 100f, 0f, 1f);
            // Fade length in ms, 0–5000. 500 ms becomes 25 steps of 20 ms in VolumeDosOutros.
            DuckFadeMs = (int)Math.Clamp(Num("duckfade", 500), 0, 5000);
            _bass = Math.Clamp(Num("eq_grave", 0), -12f, 12f);
            _treble = Math.Clamp(Num("eq_agudo", 0), -12f, 12f);
            VozNome = Database.GetConfig("voz", "google");
            VozPadraoProvedor = Database.GetConfig("voz_padrao_provedor", "google");
            VozPadraoElevenId = Database.GetConfig("voz_padrao_eleven_id", "");
            VozPadraoElevenNome = Database.GetConfig("voz_padrao_eleven_nome", "");
            VozPadraoAiDispensadaId = Database.GetConfig("voz_padrao_ai_dispensada", "");
            // The internal limit is a percentage of the account quota. 0 disables it, as
            // LimiteDaVozAi shows.
            _limiteInterno = (int)Num("eleven_limite_interno", 0);
            var bloqueia = Database.GetConfig("eleven_limite_bloqueia", "");
            // Accepts "1" or "true" in any case. Anything else, including empty, does not block.
            _limiteBloqueia = bloqueia == "1" || string.Equals(bloqueia, "true", StringComparison.OrdinalIgnoreCase);
        }
        catch { }
    }

    // ================================================================ reprodução

    /// Fala ou toca um aviso/anúncio pela fonte dele; repeticoes é o número de vezes.
    public async Task<ResultadoAudio> TocarRegistroAsync(string fonte, string vozId, string audioArquivo, string texto,
        int repeticoes = 1, string vozNome = "", string tipoRegistro = "", long registroId = 0,
        SessaoLocal.Contexto? contexto = null)
    {
        // The token is taken before any await, so a Stop during the network fetch also cancels the
        // playback that follows it.
        var parar = _parar.Token;
        // Zero or negative repetitions still play once.
        int vezes = Math.Max(1, repeticoes);
        // A context that is no longer current means the account changed after the request was
        // made, so nothing is played for it.
        if (contexto is { Atual: false })
            return new ResultadoAudio(SaidaAudio.Cancelado, "a conta mudou antes de falar");
        if (fonte == "arquivo")
        {
            var caminho = AudioImport.CaminhoCompleto(audioArquivo);
            // The file in the import folder wins. If it is missing, the bytes kept for an imported
            // record are used, and LerDefinitivo also rewrites them to disk.
            byte[]? bytes = File.Exists(caminho) ? File.ReadAllBytes(caminho) : null;
            if (bytes == null && registroId > 0 && Database.GetAudioRegistro(tipoRegistro, registroId) is { Origem: "importado" } reg)
                bytes = AudioStore.LerDefinitivo(reg);
            if (bytes != null)
                return await TocarAsync(new[] { bytes }, vezes, SaidaAudio.ArquivoTocado, parar);
            var r = await FalarPadraoAsync(texto, vezes, contexto, parar);
            // The fallback speech still plays, but arquivoNaoTocou makes the history record
            // FALHOU.
            return new ResultadoAudio(r.Saida, "arquivo de áudio não encontrado" + (r.Motivo != "" ? "; " + r.Motivo : ""), arquivoNaoTocou: true);
        }
        // Without a voice id an "eleven" record falls through to the default voice, with no reason
        // attached.
        if (fonte == "eleven" && !string.IsNullOrWhiteSpace(vozId))
        {
            var (audio, motivo) = await AudioElevenAsync(texto, vozId, vozNome, tipoRegistro, registroId, contexto);
            if (audio != null)
                return await TocarAsync(new[] { audio }, vezes, SaidaAudio.ElevenTocado, parar);
            var r = await FalarPadraoAsync(texto, vezes, contexto, parar);
            // The fallback's own reason, if any, is appended after the AI reason. For example:
            // "voz ElevenLabs falhou: x; voz Google indisponível (y)".
            return new ResultadoAudio(r.Saida, motivo + (r.Motivo != "" ? "; " + r.Motivo : ""));
        }
        return await FalarPadraoAsync(texto, vezes, contexto, parar);
    }

    /// Aviso rápido (Tocar mensagem, SOS): a voz padrão, com a música abaixada.
    public Task<ResultadoAudio> AvisarAsync(string texto) => FalarPadraoAsync(texto, 1, null, _parar.Token);

    /// A voz do celular: WAV que chegou na descida.
    public async Task<ResultadoAudio> PlayVozBytesAsync(byte[] bytes, int repeticoes = 1, SessaoLocal.Contexto? contexto = null)
    {
        if (contexto is { Atual: false })
            return new ResultadoAudio(SaidaAudio.Cancelado, "a conta mudou antes de tocar");
        // The bytes are played as received. AbrirLeitor accepts WAV by its RIFF header and treats
        // anything else as MP3.
        return await TocarAsync(new[] { bytes }, Math.Max(1, repeticoes), SaidaAudio.ArquivoTocado, _parar.Token);
    }

    /// Prévia de um arquivo importado: termina quando o som termina; erro vira exceção.
    public async Task PlayFileAsync(string caminhoCompleto)
    {
        // A missing file throws from File.ReadAllBytes here, before any playback or ducking.
        var r = await TocarAsync(new[] { File.ReadAllBytes(caminhoCompleto) }, 1, SaidaAudio.ArquivoTocado, _parar.Token);
        // Only Falhou becomes an exception. A Stop during the preview returns normally.
        if (r.Saida == SaidaAudio.Falhou) throw new InvalidOperationException(r.Motivo);
    }

    public void Stop()
    {
        // Swaps in a fresh source before cancelling the old one, so a request arriving right after
        // Stop gets a token that is not already cancelled.
        var antigo = Interlocked.Exchange(ref _parar, new CancellationTokenSource());
        antigo.Cancel();
    }

    // A voz padrão: Voz AI antiga já pronta, voz do Windows escolhida antes, ou o Google
    // (cache ou download); sem ele, a voz de reserva do Windows; sem ela, um bipe.
    private async Task<ResultadoAudio> FalarPadraoAsync(string texto, int vezes, SessaoLocal.Contexto? contexto, CancellationToken parar)
    {
        // A legacy AI default voice is used only if its audio is already in the cache. This path
        // never generates new AI audio.
        if (VozPadraoLegadaAi && LerCache(VozPadraoElevenId, texto, ChaveEleven(VozPadraoElevenId, texto)) is { } pronto)
            return await TocarAsync(new[] { pronto }, vezes, SaidaAudio.VozElevenPadraoTocada, parar);
        string motivo = "";
        // When a Windows voice was chosen earlier, Google is skipped entirely and that voice is
        // used by name.
        if (!VozPadraoLegadaLocal)
        {
            var (partes, erro) = await PartesGoogleAsync(texto, contexto);
            if (partes != null)
                return await TocarAsync(partes, vezes, SaidaAudio.VozGoogleTocada, parar);
            motivo = "voz Google indisponível (" + erro + ")";
        }
        // An empty name lets VozWindows pick any pt-BR voice, or the first installed one.
        if (VozWindows(texto, VozPadraoLegadaLocal ? VozNome : "") is { } wav)
            return await TocarAsync(new[] { wav }, vezes, SaidaAudio.VozWindowsTocada, parar, motivo);
        // Last resort: one beep, never repeated. The reasons for each failed step stay in Motivo.
        return await TocarAsync(new[] { Bipe() }, 1, SaidaAudio.ApenasBipe, parar, motivo + "; sem vozes do Windows");
    }

    // As partes do texto na voz Google: do cache ou baixadas (e guardadas). Null se faltar alguma.
    private async Task<(List<byte[]>? partes, string erro)> PartesGoogleAsync(string texto, SessaoLocal.Contexto? contexto)
    {
        // All or nothing. If any part is missing, none are played, but parts already downloaded
        // stay in the cache for the next try.
        var partes = new List<byte[]>();
        bool baixou = false;
        foreach (var parte in DividirTextoTts(texto, GoogleMaxChars))
        {
            string chave = ChaveGoogle(parte);
            var audio = LerCache(VozGoogleNome, parte, chave);
            if (audio == null)
            {
                try { audio = await BaixarGoogleAsync(parte); }
                catch (Exception ex) { return (null, ex.Message); }
                // Checked after the await. If the account changed during the download, the result
                // is not saved, because the cache folder belongs to whichever account is open.
                if (contexto is { Atual: false }) return (null, "a conta mudou");
                AudioStore.SalvarCache(chave, audio);
                baixou = true;
            }
            partes.Add(audio);
        }
        // Empty or whitespace-only text gives no parts. The caller then falls back to the Windows
        // voice.
        if (partes.Count == 0) return (null, "texto vazio");
        // Logged once per text. The origin is "Google" if at least one part was downloaded, and
        // "Cache" if every part was already stored.
        Database.RegistraGeracao("padrao", VozGoogleNome, texto.Length, baixou ? "Google" : "Cache");
        return (partes, "");
    }

    private static async Task<byte[]> BaixarGoogleAsync(string parte)
    {
        // The part is URL-encoded, so punctuation and accents reach the service intact.
        var url = $"{UrlVozPadrao}?ie=UTF-8&client=tw-ob&tl={GoogleIdioma}&q={Uri.EscapeDataString(parte)}";
        var bytes = await Http.GetByteArrayAsync(url);
        // A reply shorter than 64 bytes is treated as empty and raised as an error, so it never
        // reaches the cache.
        if (bytes.Length < 64) throw new InvalidDataException("áudio vazio do Google");
        return bytes;
    }

    // O áudio da Voz AI do registro: o salvo dele, o cache, ou uma geração nova se o plano permitir.
    private async Task<(byte[]? audio, string motivo)> AudioElevenAsync(string texto, string vozId, string vozNome,
        string tipo, long id, SessaoLocal.Contexto? contexto)
    {
        // The key covers voice, model, language and text. Editing the text or changing the voice
        // misses both the saved audio and the cache.
        string chave = ChaveEleven(vozId, texto);
        string voz = vozNome != "" ? vozNome : vozId;
        byte[]? audio = null;
        string origem, detalhe = "";
        // Saved audio is used only while its stored key still matches. A record whose text was
        // edited regenerates instead of replaying the old text.
        if (id > 0 && Database.GetAudioRegistro(tipo, id) is { } reg && reg.Chave == chave && AudioStore.LerDefinitivo(reg) is { } salvo)
            (audio, origem) = (salvo, "Salvo");
        else if (LerCache(vozId, texto, chave) is { } cache)
            (audio, origem) = (cache, "Cache");
        else if (LimiteDaVozAi() is { } limite)
            (origem, detalhe) = ("Bloqueado", limite);
        else if (_lic.AiVoiceEnabled != true)
            (origem, detalhe) = ("Bloqueado", DetalheBloqueado);
        else
        {
            // The Id from GerarAsync is used only when Ok is true. A failed generation leaves
            // audio null and carries g.Erro as the reason.
            var g = await _voz.GerarAsync(texto, vozId, contexto);
            audio = g.Ok ? await _voz.BaixarAudioAsync(g.Id, contexto) : null;
            (origem, detalhe) = audio != null ? ("ElevenLabs", "") : ("Falhou", g.Erro ?? "");
            if (audio != null)
            {
                AudioStore.SalvarCache(chave, audio);
                // Stored as definitive only for a real record (id > 0). Previews and one-off texts
                // go only to the cache.
                if (id > 0) AudioStore.SalvarDefinitivo(RegistroEleven(tipo, id, vozId, vozNome, texto, chave, audio));
            }
        }
        // Every outcome is logged, including cache hits and blocks, so the usage report can tell
        // paid generations from replays.
        Database.RegistraGeracao(tipo, voz, texto.Length, origem, detalhe);
        // Blocked reasons are returned as they are. Other failures get the "voz ElevenLabs falhou"
        // prefix that TextoVozPublico later rewrites.
        return (audio, audio != null ? "" : origem == "Bloqueado" ? detalhe : "voz ElevenLabs falhou: " + detalhe);
    }

    // A franquia de caracteres da conta acabou, ou o uso chegou ao limite interno que bloqueia:
    // não gera (o que já está pronto continua tocando). Null = pode gerar.
    private string? LimiteDaVozAi()
    {
        // With no quota reported, neither the quota check nor the internal limit applies here. The
        // license flag is still checked afterwards.
        if (_lic.AiVoiceQuota <= 0) return null;
        if (_lic.AiVoiceRemaining <= 0) return "franquia de caracteres da conta esgotada";
        // Usage in percent, capped at 100. Math.Round rounds to even: 8,250 of 10,000 gives 82.5,
        // which becomes 82, so an internal limit of 83 does not block yet.
        int uso = Math.Min(100, (int)Math.Round((double)_lic.AiVoiceUsed / _lic.AiVoiceQuota * 100));
        return _limiteBloqueia && _limiteInterno > 0 && uso >= _limiteInterno
            ? $"limite interno de {_limiteInterno}% atingido (uso atual {uso}%)" : null;
    }

    /// <summary>
    /// The model and language must match ChaveEleven and the literals in AudioStore.ChavesEmUso, or
    /// the saved key no longer matches at playback.
    /// </summary>
    private static Database.AudioRegistro RegistroEleven(string tipo, long id, string vozId, string vozNome, string texto, string chave, byte[] audio)
        => new() { TipoRegistro = tipo, RegistroId = id, Nome = vozNome, Origem = "elevenlabs", Provedor = "eleven", VoiceId = vozId,
                   Modelo = ElevenModelo, Idioma = ElevenIdioma, Texto = texto, Formato = "mp3", Chave = chave, Mp3 = audio };

    /// Guarda o áudio do registro na hora em que ele é salvo.
    public async Task SalvarAudioDefinitivoAsync(string tipoRegistro, long registroId, string fonte, string vozId,
        string vozNome, string mensagem, string audioArquivo)
    {
        try
        {
            if (fonte == "eleven")
                await AudioElevenAsync(mensagem, vozId, vozNome, tipoRegistro, registroId, null);
            else if (fonte == "arquivo" && File.Exists(AudioImport.CaminhoCompleto(audioArquivo)))
                AudioStore.SalvarDefinitivo(new Database.AudioRegistro
                {
                    TipoRegistro = tipoRegistro, RegistroId = registroId, Nome = vozNome, Origem = "importado",
                    Arquivo = Path.Combine("Importados", audioArquivo),
                    Formato = Path.GetExtension(audioArquivo).TrimStart('.'), Mp3 = File.ReadAllBytes(AudioImport.CaminhoCompleto(audioArquivo)),
                });
            else
            {
                // A voz padrão acompanha a conta: nada definitivo, só o cache pronto.
                AudioStore.RemoveDefinitivo(tipoRegistro, registroId);
                // The default voice follows the account's current settings, so any definitive
                // audio left from a previous source is removed and only the cache is filled.
                await PreGerarGoogleAsync(new[] { mensagem });
            }
        }
        catch { }
    }

    /// Enche o cache da voz padrão com as partes que faltam; para na primeira falha de rede.
    public async Task PreGerarGoogleAsync(IEnumerable<string> textos)
    {
        // Blank texts are skipped and identical parts are downloaded only once across all texts.
        foreach (var parte in textos.Where(t => !string.IsNullOrWhiteSpace(t)).SelectMany(t => DividirTextoTts(t, GoogleMaxChars)).Distinct())
        {
            string chave = ChaveGoogle(parte);
            // A part found under the legacy key is skipped too; LerCacheLegado has already copied
            // it to the new key.
            if (File.Exists(AudioStore.CaminhoCache(chave)) || AudioStore.LerCacheLegado(VozGoogleNome, parte, chave) != null) continue;
            // Stops at the first failure. The remaining parts are fetched when they are next
            // played.
            try { AudioStore.SalvarCache(chave, await BaixarGoogleAsync(parte)); }
            catch { return; }
        }
    }

    // A voz de reserva do Windows (SAPI), em WAV; null sem vozes ou fora do Windows.
    private static byte[]? VozWindows(string texto, string nome)
    {
        try
        {
            using var sintese = new System.Speech.Synthesis.SpeechSynthesizer();
            var vozes = sintese.GetInstalledVoices().Where(v => v.Enabled).Select(v => v.VoiceInfo).ToList();
            // Prefers the named voice, then any pt-BR voice, then the first enabled voice.
            var voz = vozes.FirstOrDefault(v => v.Name == nome) ?? vozes.FirstOrDefault(v => v.Culture.Name == "pt-BR") ?? vozes.FirstOrDefault();
            if (voz == null) return null;
            sintese.SelectVoice(voz.Name);
            using var ms = new MemoryStream();
            sintese.SetOutputToWaveStream(ms);
            sintese.Speak(texto);
            // Detaches the synthesizer from the stream before its contents are read.
            sintese.SetOutputToNull();
            return ms.ToArray();
        }
        catch { return null; }
    }

    private static byte[] Bipe()
    {
        // A fixed 300 ms tone at 880 Hz and gain 0.2, mono 44.1 kHz, written as 16-bit WAV so
        // AbrirLeitor recognises it by the RIFF header.
        var sinal = new SignalGenerator(44100, 1) { Type = SignalGeneratorType.Sin, Frequency = 880, Gain = 0.2 }
            .Take(TimeSpan.FromMilliseconds(300));
        using var ms = new MemoryStream();
        WaveFileWriter.WriteWavFileToStream(ms, sinal.ToWaveProvider16());
        return ms.ToArray();
    }

    // Toca os clipes em ordem, "vezes" vezes, na vez de cada um e com o som dos outros abaixado.
    private async Task<ResultadoAudio> TocarAsync(IReadOnlyList<byte[]> clipes, int vezes, SaidaAudio saida, CancellationToken parar, string motivo = "")
    {
        // Waits for its turn before ducking. The counter then rises only for the clip that is
        // really playing, not for queued ones.
        await _vez.WaitAsync();
        await AbaixarAsync();
        try
        {
            // Plays the whole clip list once per repetition. For example, 2 repetitions of 3
            // Google parts gives 6 clips in order.
            for (int i = 0; i < vezes; i++)
                foreach (var clipe in clipes)
                {
                    // Cancellation is checked between clips. A clip already playing is stopped
                    // through the token registration in TocarClipeAsync.
                    if (parar.IsCancellationRequested) return new ResultadoAudio(SaidaAudio.Cancelado, motivo);
                    await TocarClipeAsync(clipe, parar);
                }
            // A Stop during the last clip still reports Cancelado, not success.
            return new ResultadoAudio(parar.IsCancellationRequested ? SaidaAudio.Cancelado : saida, motivo);
        }
        catch (Exception ex)
        {
            // The previous fallback reason is kept in front of the exception message.
            return new ResultadoAudio(SaidaAudio.Falhou, (motivo != "" ? motivo + "; " : "") + ex.Message);
        }
        finally
        {
            // Volume is restored before the turn is released, so the next speaker starts its own
            // ducking from a balanced counter.
            await SubirAsync();
            _vez.Release();
        }
    }

    private async Task TocarClipeAsync(byte[] clipe, CancellationToken parar)
    {
        // Each clip gets a fresh reader, meter and output, all disposed when the clip ends.
        using var leitor = AbrirLeitor(clipe);
        var medidor = new MedidorPicoVoz();
        // Points NivelVozDbfs at the clip now playing.
        _medidor = medidor;
        using var saida = CriarSaida();
        // Continuations run asynchronously so the rest of playback does not run on the audio
        // device's callback thread.
        var fim = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // PlaybackStopped fires both at the natural end and after Stop, so cancellation completes
        // normally. Only a device error faults the task.
        saida.PlaybackStopped += (_, e) => { if (e.Exception != null) fim.TrySetException(e.Exception); else fim.TrySetResult(); };
        saida.Init(Cadeia(leitor.ToSampleProvider(), medidor, Velocidade));
        saida.Play();
        // Stop on cancel raises PlaybackStopped, which releases the await below. The registration
        // is removed before the output is disposed.
        using (parar.Register(() => saida.Stop()))
            await fim.Task;
        medidor.Encerrar();
    }

    // WAV ou MP3, pelo cabeçalho.
    private static WaveStream AbrirLeitor(byte[] audio)
    {
        var ms = new MemoryStream(audio);
        // Only a "RIFF" header selects the WAV reader. Everything else, including Google and AI
        // downloads, is read as MP3.
        return audio.Length > 4 && audio[0] == 'R' && audio[1] == 'I' && audio[2] == 'F' && audio[3] == 'F'
            ? new WaveFileReader(ms) : new Mp3FileReader(ms);
    }

    // Volume → velocidade → grave/agudo (que limita em ±1) → medidor → saída. O microfone,
    // ao vivo, vai sem a velocidade (v = 1).
    private ISampleProvider Cadeia(ISampleProvider fonte, MedidorPicoVoz medidor, float v)
    {
        // Gain is applied first, so the equaliser's ±1 clamp works on the already scaled signal.
        ISampleProvider s = new VolumeSampleProvider(fonte) { Volume = Gain };
        // Speeds within 1% of normal skip resampling and pitch shifting entirely.
        if (Math.Abs(v - 1f) > 0.01f)
        {
            // Reamostra para tocar mais rápido (ou devagar) e devolve o tom com o pitch shift.
            int taxa = s.WaveFormat.SampleRate;
            // For v = 1.25 at 44,100 Hz, the audio is resampled to 35,280 Hz but declared as
            // 44,100 Hz, so it plays 1.25× faster and higher. PitchFactor 0.8 then brings the
            // pitch back down.
            s = new SmbPitchShiftingSampleProvider(new TaxaDeclarada(new WdlResamplingSampleProvider(s, (int)(taxa / v)), taxa))
            { PitchFactor = 1f / v };
        }
        // The meter sits after the equaliser, so it measures the level actually sent to the
        // output.
        return new MedidorVozSampleProvider(new EqualizerSampleProvider(s, BassDb, TrebleDb), medidor);
    }

    private sealed class TaxaDeclarada(ISampleProvider origem, int taxa) : ISampleProvider
    {
        /// <summary>
        /// Declares the original rate with the resampled samples. This relabelling is what changes
        /// the speed in Cadeia.
        /// </summary>
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(taxa, origem.WaveFormat.Channels);
        public int Read(Span<float> buffer) => origem.Read(buffer);
    }

    // ================================================================ microfone ao vivo

    /// Liga o microfone na saída (com volume, grave/agudo e medidor). Null = ligado; senão, o motivo.
    public string? LigarMic()
    {
        // Calling this while already live returns success without opening a second device.
        if (MicAoVivo) return null;
        try
        {
            if (WaveIn.DeviceCount == 0) return "nenhum microfone encontrado neste computador";
            // 48 kHz, 16-bit mono with 50 ms capture buffers keeps the delay between the
            // microphone and the speaker short.
            var mic = new WaveInEvent { WaveFormat = new WaveFormat(48000, 16, 1), BufferMilliseconds = 50 };
            // If the output falls behind, old samples are dropped instead of the buffer growing or
            // throwing.
            var buffer = new BufferedWaveProvider(mic.WaveFormat) { DiscardOnBufferOverflow = true };
            mic.DataAvailable += (_, e) => buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
            var saida = CriarSaida();
            _medidor = new MedidorPicoVoz();
            try
            {
                saida.Init(Cadeia(buffer.ToSampleProvider(), _medidor, 1f));
                mic.StartRecording();
                saida.Play();
            }
            catch { mic.Dispose(); saida.Dispose(); throw; }   // microfone ou saída recusados: solta os dois
            (_mic, _micSaida, MicAoVivo) = (mic, saida, true);
            // Ducking is fire-and-forget. DesligarMic balances this count with SubirAsync.
            _ = AbaixarAsync();
            return null;
        }
        catch (NAudio.MmException)
        {
            return "o Windows não liberou o microfone (privacidade do Windows ou outro programa usando)";
        }
        catch (Exception ex) { return ex.Message; }
    }

    public void DesligarMic()
    {
        if (!MicAoVivo) return;
        // Stop and dispose errors are swallowed so that the state below is always reset.
        try { _mic?.StopRecording(); _mic?.Dispose(); _micSaida?.Stop(); _micSaida?.Dispose(); } catch { }
        (_mic, _micSaida, MicAoVivo) = (null, null, false);
        // Closes the meter that LigarMic attached.
        _medidor?.Encerrar();
        _ = SubirAsync();
    }

    // ================================================================ som dos outros

    public void PreviewDucking(bool ligar)
    {
        // Repeated calls with the same value are ignored, which keeps the duck counter balanced.
        if (ligar == _previa) return;
        _previa = ligar;
        _ = ligar ? AbaixarAsync() : SubirAsync();
    }

    /// O nível mudou na tela: o que já está abaixado vai direto para o nível novo.
    public void AplicaDuckAoVivo()
    {
        // Only applies while something is ducked. Otherwise the new level waits for the next
        // AbaixarAsync.
        if (Volatile.Read(ref _abaixados) == 0) return;
        Musica(true);
        // A fade of 0 jumps straight to the new level. Originals are kept, so it still scales from
        // the volumes saved before ducking.
        _ = Task.Run(() => VolumeDosOutros(DuckVol, 0));
    }

    /// Fechamento: devolve na hora o volume dos outros programas e da música.
    public void RestaurarVolumesAoEncerrar()
    {
        // Runs synchronously with no fade, so volumes are back before the process exits. Pending
        // fades may still finish later.
        DesligarMic();
        // Resets the counter so that any later duck starts from zero.
        Interlocked.Exchange(ref _abaixados, 0);
        Musica(false);
        VolumeDosOutros(1f, 0);
    }

    private Task AbaixarAsync()
    {
        // Reference count. Only the 0→1 transition lowers the volume; nested requests such as
        // speech, microphone or preview only count.
        if (Interlocked.Increment(ref _abaixados) != 1) return Task.CompletedTask;
        Musica(true);
        return Task.Run(() => VolumeDosOutros(DuckVol, DuckFadeMs));
    }

    private Task SubirAsync()
    {
        // Only the last release (1→0) restores the volume.
        if (Interlocked.Decrement(ref _abaixados) != 0) return Task.CompletedTask;
        Musica(false);
        return Task.Run(() => VolumeDosOutros(1f, DuckFadeMs));
    }

    // A playlist e a janela de streaming, que tocam dentro do SIA, descem (ou voltam) juntas.
    private void Musica(bool abaixar)
    {
        // Each call is guarded separately, so a failure in the playlist does not stop the
        // streaming window from ducking.
        try { if (abaixar) _musica.Duck(DuckVol); else _musica.Unduck(); } catch { }
        try { if (abaixar) _streaming.Duck(DuckVol); else _streaming.Unduck(); } catch { }
    }

    // Leva o volume de cada outro programa (sessões WASAPI) a fator × o volume de antes, em
    // degraus de 20 ms ao longo de ms. Fator 1 devolve e esquece os volumes guardados.
    private void VolumeDosOutros(float fator, int ms)
    {
        // Runs on a worker thread for fades, because it sleeps 20 ms per step.
        try
        {
            using var dispositivos = new MMDeviceEnumerator();
            using var saida = dispositivos.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var gerente = saida.AudioSessionManager;
            gerente.RefreshSessions();
            var rampas = new List<(SimpleAudioVolume vol, float de, float para)>();
            lock (_volumesOriginais)
                for (int i = 0; i < gerente.Sessions.Count; i++)
                {
                    var sessao = gerente.Sessions[i];
                    // The system sounds session and this process's own session are never touched,
                    // so the SIA voice stays at full volume.
                    if (sessao.IsSystemSoundsSession || sessao.GetProcessID == (uint)Environment.ProcessId) continue;
                    var vol = sessao.SimpleAudioVolume;
                    // The original volume is recorded the first time a session is lowered. Later
                    // lowerings, such as AplicaDuckAoVivo, scale from it rather than from the
                    // already lowered volume.
                    if (!_volumesOriginais.TryGetValue(sessao.GetProcessID, out var original))
                    {
                        // When restoring, a session with no saved volume (one that started while
                        // ducked) is left as it is.
                        if (fator >= 1f) continue;
                        _volumesOriginais[sessao.GetProcessID] = original = vol.Volume;
                    }
                    // Every ramp starts from the current volume. For example, original 0.8, factor
                    // 0.2, current 0.8 gives a ramp to 0.16.
                    rampas.Add((vol, vol.Volume, original * fator));
                }
            // 500 ms gives 25 steps. Any value under 40 ms gives one step, which applies the
            // target at once.
            int passos = Math.Max(1, ms / 20);
            for (int p = 1; p <= passos; p++)
            {
                // Linear interpolation. The last step (p = passos) lands exactly on the target.
                foreach (var (vol, de, para) in rampas) vol.Volume = de + (para - de) * p / passos;
                if (p < passos) Thread.Sleep(20);
            }
            // Saved volumes are forgotten only after a full restore, so the next duck records
            // fresh originals.
            if (fator >= 1f) lock (_volumesOriginais) _volumesOriginais.Clear();
        }
        catch { /* sem WASAPI (fora do Windows ou sem placa de som): nada a abaixar */ }
    }

    // ================================================================ texto

    /// Partes de no máximo maxChars caracteres, na ordem: corta no fim de frase,
    /// depois na vírgula, depois no espaço; só palavra maior que o limite é partida.
    public static List<string> DividirTextoTts(string texto, int maxChars)
    {
        // Whitespace runs collapse to single spaces first. Null or blank text returns an empty
        // list.
        var partes = new List<string>();
        string resto = Regex.Replace(texto ?? "", @"\s+", " ").Trim();
        while (resto.Length > maxChars)
        {
            // Searches backwards from the last allowed index and cuts just after the punctuation
            // mark. For example, a '.' at index 150 with a 180 limit gives a 151-character part.
            int corte = resto.LastIndexOfAny(new[] { '.', '!', '?', ';', ':' }, maxChars - 1) + 1;
            if (corte <= 0) corte = resto.LastIndexOf(',', maxChars - 1) + 1;
            // The space search starts at index maxChars, which always exists inside this loop, and
            // cuts before the space. The part is at most maxChars long.
            if (corte <= 0) corte = resto.LastIndexOf(' ', maxChars);
            // No punctuation or space is found only in one long word, so it is cut at exactly
            // maxChars.
            if (corte <= 0) corte = maxChars;
            partes.Add(resto[..corte].Trim());
            resto = resto[corte..].Trim();
        }
        if (resto.Length > 0) partes.Add(resto);
        return partes;
    }

    /// <summary>
    /// Used by AudioStore to protect cache keys. It must split exactly as PartesGoogleAsync does,
    /// or protected keys would not match the files.
    /// </summary>
    public static IEnumerable<string> ChavesCacheGoogle(string texto)
        => DividirTextoTts(texto, GoogleMaxChars).Select(ChaveGoogle);

    // O cache pela chave nova ou, sem ele, pela chave das versões anteriores (voz|texto).
    private static byte[]? LerCache(string vozKeyAntiga, string texto, string chave)
        => AudioStore.LerCache(chave) ?? AudioStore.LerCacheLegado(vozKeyAntiga, texto, chave);

    /// <summary>
    /// Model and language are fixed here. AudioStore.ChavesEmUso repeats the same literals.
    /// </summary>
    private static string ChaveEleven(string vozId, string texto) => AudioStore.ChaveCache("eleven", vozId, ElevenModelo, ElevenIdioma, texto);

    private static string ChaveGoogle(string parte) => AudioStore.ChaveCache("google", GoogleVoz, GoogleModelo, GoogleIdioma, parte);
}
