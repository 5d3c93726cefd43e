using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using NAudio.Wave;

namespace SIA3.Services;

// O que de fato saiu na caixa de som; Nenhuma (o padrão) é "não saiu som nenhum".
public enum SaidaAudio { Nenhuma, ArquivoTocado, ElevenTocado, VozElevenPadraoTocada, VozGoogleTocada, VozWindowsTocada, ApenasBipe, Cancelado, Falhou }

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

    public string Detalhe => string.IsNullOrEmpty(Motivo) ? "" : Descricao + " — " + Motivo;

    public string DetalhePublico => TextoVozPublico.Traduzir(Detalhe);

    public string EventoHistorico(string eventoOk = "EXECUTADO")
        => ArquivoNaoTocou || !Falou ? "FALHOU" : eventoOk;
}

public static class TextoVozPublico
{
    // O histórico técnico serve para diagnóstico, mas nunca pode chegar na
    // tela exibida para outras pessoas. Aqui fica a tradução de nomes de
    // fornecedor e termos internos para uma linguagem neutra de produto.
    private static Regex R(string padrao) => new Regex(padrao, Op);

    // O texto entre aspas (“ ”) é o que o cliente escreveu e fica intacto;
    // só o restante do detalhe é traduzido, regra por regra, na ordem abaixo.
    private static readonly RegexOptions Op = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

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

    private static readonly Regex Citacao = new Regex("(“[^”]*”)", RegexOptions.CultureInvariant);

    public static string Traduzir(string? texto)
    {
        if (string.IsNullOrEmpty(texto)) return texto ?? "";
        string[] partes = Citacao.Split(texto);
        for (int i = 0; i < partes.Length; i += 2)
        {
            string p = partes[i];
            if (p.Length == 0) continue;
            foreach ((Regex padrao, string subst) in Regras)
                p = padrao.Replace(p, subst);
            partes[i] = p;
        }
        return string.Concat(partes);
    }
}

// Filtro de dois bancos (grave e agudo) aplicado nas amostras float antes do WaveOut.
internal sealed class EqualizerSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly NAudio.Dsp.BiQuadFilter[] _filtersByChannel; // posição 2·canal: grave; 2·canal+1: agudo
    public WaveFormat WaveFormat => _source.WaveFormat;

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
            if (s > 1f) s = 1f; else if (s < -1f) s = -1f;
            buffer[i] = s;
        }
        return read;
    }
}

// Motor de voz do SIA: uma instância para o processo, uma fala por vez.
public sealed partial class AudioPlayer
{
    // Voz padrão: "Google pt-BR (gratuito)", em partes de até 180 caracteres.
    private const string GoogleVoz = "pt-BR", GoogleModelo = "gtx", GoogleIdioma = "pt-BR";
    private const int GoogleMaxChars = 180;

    /// Partes de no máximo maxChars caracteres, na ordem: corta no fim de frase,
    /// depois na vírgula, depois no espaço; só palavra maior que o limite é partida.
    public static List<string> DividirTextoTts(string texto, int maxChars)
    {
        var partes = new List<string>();
        string resto = Regex.Replace(texto ?? "", @"\s+", " ").Trim();
        while (resto.Length > maxChars)
        {
            int corte = resto.LastIndexOfAny(new[] { '.', '!', '?', ';', ':' }, maxChars - 1) + 1;
            if (corte <= 0) corte = resto.LastIndexOf(',', maxChars - 1) + 1;
            if (corte <= 0) corte = resto.LastIndexOf(' ', maxChars);
            if (corte <= 0) corte = maxChars;
            partes.Add(resto[..corte].Trim());
            resto = resto[corte..].Trim();
        }
        if (resto.Length > 0) partes.Add(resto);
        return partes;
    }

    public static IEnumerable<string> ChavesCacheGoogle(string texto)
        => DividirTextoTts(texto, GoogleMaxChars).Select(p => AudioStore.ChaveCache("google", GoogleVoz, GoogleModelo, GoogleIdioma, p));
}
