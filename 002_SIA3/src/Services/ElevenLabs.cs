/*
 * Wraps the ElevenLabs HTTP API for account quota, the voice catalogs (account voices and the
 * public shared library), adding a shared voice, sample downloads and text-to-speech. Most calls
 * go through RequisitarAsync, which returns a status code and a body and uses negative codes for
 * local failures; TraduzErro turns these into Portuguese messages. Three static values are shared:
 * Conta caches the last account read, LimiteOficialAtingido is raised by TraduzErro and lowered by
 * ObterContaAsync or EsquecerConta, and UltimoErro reports synthesis and add failures. Because
 * RedeDesligada is true, RequisitarAsync, PreviewAsync and SynthAsync all return their
 * "unavailable" result without touching the network.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace SIA3.Services;

/// <summary>
/// Uma voz do catálogo oficial ElevenLabs (pré-fabricadas ou da biblioteca pública).
/// </summary>
public class VozEleven
{
    /// <summary>
    /// Both catalog readers drop entries whose id is empty, and the id is pasted directly into the
    /// add and text-to-speech URL paths.
    /// </summary>
    public string VoiceId { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Categoria { get; set; } = "";   // premade | professional | cloned | generated
    public string Idioma { get; set; } = "";
    public string Sotaque { get; set; } = "";
    public string Genero { get; set; } = "";
    public string Idade { get; set; } = "";
    public string Uso { get; set; } = "";
    public string Descricao { get; set; } = "";
    public string PreviewUrl { get; set; } = "";  // amostra mp3 (grátis, sem API)
    /// <summary>
    /// Only BibliotecaAsync sets this to true; voices read from the account keep the default false.
    /// </summary>
    public bool Compartilhada { get; set; }        // veio da biblioteca pública
    /// <summary>
    /// Filled from public_owner_id and passed with VoiceId as the two path segments of
    /// AdicionarCompartilhadaAsync.
    /// </summary>
    public string OwnerId { get; set; } = "";      // dono da voz (para adicionar)
}

/// <summary>
/// Estado da conta: caracteres usados e limite do plano, plano e renovação.
/// </summary>
public class ElevenConta
{
    /// <summary>
    /// True only after a 200 response parsed without an exception; every failed read leaves it
    /// false and fills Erro instead.
    /// </summary>
    public bool Ok { get; set; }
    public string Erro { get; set; } = "";
    /// <summary>
    /// Usado and Limite stay 0 when the subscription fields are missing or not numeric, so Pct and
    /// Restante then report 0.
    /// </summary>
    public long Usado { get; set; }
    public long Limite { get; set; }
    public string Plano { get; set; } = "";
    public string StatusConta { get; set; } = "";
    /// <summary>
    /// Converted from Unix seconds to local time; stays null when the reset field is absent.
    /// </summary>
    public DateTime? Renovacao { get; set; }
    /// <summary>
    /// Stamped when each read starts, failed ones included; the 10-minute cache in ObterContaAsync
    /// measures age from here.
    /// </summary>
    public DateTime AtualizadoEm { get; set; }

    /// <summary>% do plano consumido (0–100). 0 quando o limite não é medido.</summary>
    public double Pct => Limite <= 0 ? 0 : Usado * 100.0 / Limite;

    /// <summary>
    /// Clamped at zero, e.g. Limite 10000 and Usado 10500 gives 0 rather than -500; an unmeasured
    /// limit of 0 also gives 0.
    /// </summary>
    public long Restante => Math.Max(0, Limite - Usado);
}

/// <summary>
/// Vozes AI na conta ElevenLabs: conta (cota e plano), biblioteca oficial
/// (vozes da conta + biblioteca pública) e síntese de texto em áudio.
/// </summary>
public static class ElevenLabs
{
    /// <summary>
    /// Prefixed to every relative path, both in RequisitarAsync and in the direct POST of
    /// SynthAsync.
    /// </summary>
    const string Base = "https://api.elevenlabs.io";

    /// <summary>
    /// Última leitura da conta (caracteres usados/limite + plano + renovação).
    /// </summary>
    public static ElevenConta Conta { get; private set; }

    /// <summary>Verdadeiro quando o serviço acusou que o limite do plano acabou.</summary>
    public static bool LimiteOficialAtingido { get; private set; }

    /// <summary>Último erro de uma síntese, já traduzido (vazio = nenhum).</summary>
    public static string UltimoErro { get; private set; } = "";

    /// <summary>
    /// Rede BLOQUEADA: as chamadas retornam "indisponível" sem
    /// encostar na rede.
    /// </summary>
    static readonly bool RedeDesligada = true;

    /// <summary>
    /// Esquece a leitura de cota da conta em memória (chave apagada ou trocada).
    /// </summary>
    public static void EsquecerConta()
    {
        // Clearing Conta makes the next ObterContaAsync go to the server even without forcar, and
        // clearing the flag forgets a quota hit from the old key.
        Conta = null;
        UltimoErro = "";
        LimiteOficialAtingido = false;
    }

    /// <summary>
    /// Recomputed on each access; the file lives in an SIA3 folder under the user's local
    /// application data.
    /// </summary>
    static string LogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SIA3", "elevenlabs.log");

    /// <summary>
    /// A fresh client per call with a 30-second timeout; the key is trimmed, and a blank key sends
    /// no auth header, leaving the server's refusal to be translated.
    /// </summary>
    static HttpClient Novo(string apiKey)
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        if (!string.IsNullOrWhiteSpace(apiKey))
            http.DefaultRequestHeaders.TryAddWithoutValidation("xi-api-key", apiKey.Trim());
        return http;
    }

    /// <summary>
    /// Returns the real HTTP status, or -2 when the network is blocked, -1 on timeout and 0 on any
    /// other exception; the body is empty in all three local cases.
    /// </summary>
    static async Task<(int Http, string Corpo)> RequisitarAsync(
        string apiKey, HttpMethod metodo, string caminho, string? jsonBody = null)
    {
        // Rede bloqueada: nada de HttpClient; (-2) vira "indisponível" em TraduzErro.
        if (RedeDesligada) return (-2, "");
        try
        {
            using var http = Novo(apiKey);
            using var req = new HttpRequestMessage(metodo, Base + caminho);
            if (jsonBody != null)
                req.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            // With a 30-second client timeout, an expired wait surfaces as TaskCanceledException,
            // caught below.
            using var resp = await http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            // Only failures are logged; the body is still returned so TraduzErro can read its
            // detail.status.
            if (!resp.IsSuccessStatusCode) Log(caminho, (int)resp.StatusCode, body);
            return ((int)resp.StatusCode, body);
        }
        catch (TaskCanceledException)
        {
            // This catch must stay ahead of the general one, since TaskCanceledException is also
            // an Exception and would otherwise be reported as code 0.
            Log(caminho, -1, "timeout");
            return (-1, "");
        }
        catch (Exception ex)
        {
            // Any other failure, such as a refused connection, becomes code 0, which TraduzErro
            // reports as no connection.
            Log(caminho, 0, ex.Message);
            return (0, "");
        }
    }

    static void Log(string endpoint, int http, string corpo)
    {
        // Every error is swallowed so that a failure to write the log can never break the request
        // that triggered it.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            // Carriage returns and newlines become spaces so each entry stays on one line of the
            // file.
            var linha = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {endpoint} | HTTP {http} | " +
                        (corpo ?? "").Replace("\r", " ").Replace("\n", " ");
            // Entries are cut at 700 characters, which bounds the size of large error bodies.
            if (linha.Length > 700) linha = linha[..700];
            File.AppendAllText(LogPath, linha + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Traduz o código de erro da ElevenLabs em mensagem amigável. SEM link:
    /// os textos são de cliente final leigo em API.
    /// </summary>
    public static string TraduzErro(int http, string corpo)
    {
        // Status comes from detail.status when detail is an object; empty or non-JSON bodies, such
        // as those of codes -2, -1 and 0, throw on parse and leave it empty.
        string status = "";
        try
        {
            using var doc = JsonDocument.Parse(corpo ?? "");
            if (doc.RootElement.TryGetProperty("detail", out var det)
                && det.ValueKind == JsonValueKind.Object)
                status = Str(det, "status");
        }
        catch { }

        // A recognized status wins over the HTTP code, e.g. a 401 whose detail.status is
        // quota_exceeded returns the limit message, not the authorization one.
        switch (status)
        {
            case "api_key_id_used_as_api_key":
            case "invalid_api_key":
            case "unauthorized":
            case "missing_permissions":
            case "only_for_creator_plus":
                return "Vozes AI indisponíveis neste computador (autorização recusada).";
            case "quota_exceeded":
                // The only place that raises the flag; it stays up until a successful account read
                // shows usage below the limit, or until EsquecerConta.
                LimiteOficialAtingido = true;
                return "Limite de uso das Vozes AI atingido — os áudios já gerados continuam tocando.";
            case "voice_not_found":
                return "A Voz AI deste registro não está mais disponível.";
            case "model_not_found":
                return "Voz AI incompatível ou inexistente.";
            case "too_many_concurrent_requests":
            case "system_busy":
                return "Vozes AI ocupadas no momento — tente de novo em alguns segundos.";
            case "voice_limit_reached":
                return "Limite de Vozes AI atingido.";
            case "payment_required":
            case "paid_plan_required":
                return "Esta Voz AI não está disponível.";
        }

        // Fallback when no status matched, e.g. 503 gives the "falha no momento" message and 418
        // gives "indisponíveis (HTTP 418)".
        return http switch
        {
            -2 => "Vozes AI indisponíveis — verifique sua conexão.",
            -1 => "As Vozes AI demoraram demais para responder.",
            0 => "Sem conexão com as Vozes AI (verifique a internet).",
            400 => "Pedido recusado pelas Vozes AI (HTTP 400).",
            401 => "Vozes AI indisponíveis neste computador (autorização recusada).",
            402 => "Esta Voz AI não está disponível (HTTP 402).",
            403 => "Vozes AI indisponíveis neste computador (HTTP 403).",
            404 => "Voz AI não encontrada (HTTP 404).",
            422 => "Pedido inválido para as Vozes AI (HTTP 422).",
            429 => "Muitos pedidos às Vozes AI — aguarde um pouco.",
            _ when http >= 500 => "Vozes AI com falha no momento — tente novamente em instantes.",
            _ => $"Vozes AI indisponíveis (HTTP {http})."
        };
    }

    // ------------------------------------------------------------------
    //  CONTA (cota, plano, validação)
    // ------------------------------------------------------------------

    /// <summary>
    /// Lê /v1/user e devolve a conta normalizada (usado/limite + plano + renovação).
    /// `forcar` ignora cache curto para refletir consumo recém-feito.
    /// </summary>
    public static async Task<ElevenConta> ObterContaAsync(string apiKey, bool forcar = false)
    {
        // Only a successful read under 10 minutes old is reused; failed reads are never served
        // from cache, so each call retries them, and forcar skips the cache entirely.
        if (!forcar && Conta != null && Conta.Ok &&
            DateTime.Now - Conta.AtualizadoEm < TimeSpan.FromMinutes(10))
            return Conta;

        var conta = new ElevenConta { AtualizadoEm = DateTime.Now };
        // A blank key makes no request, yet it still replaces Conta with a failed entry.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            conta.Erro = "Vozes AI indisponíveis neste computador.";
            Conta = conta;
            return conta;
        }

        // While the network is blocked this returns -2, so Erro becomes the "verifique sua
        // conexão" message.
        var (http, body) = await RequisitarAsync(apiKey, HttpMethod.Get, "/v1/user");
        // Any status other than exactly 200, other 2xx codes included, counts as failure.
        if (http != 200)
        {
            conta.Erro = TraduzErro(http, body);
            Conta = conta;
            return conta;
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            // A body without subscription still counts as success, leaving Plano empty and all
            // numbers at zero.
            if (doc.RootElement.TryGetProperty("subscription", out var sub))
            {
                conta.Plano = Str(sub, "tier");
                if (sub.TryGetProperty("character_count", out var cc) &&
                    cc.ValueKind == JsonValueKind.Number) conta.Usado = cc.GetInt64();
                if (sub.TryGetProperty("character_limit", out var cl) &&
                    cl.ValueKind == JsonValueKind.Number) conta.Limite = cl.GetInt64();
                if (sub.TryGetProperty("next_character_count_reset_unix", out var nr) &&
                    nr.ValueKind == JsonValueKind.Number)
                    conta.Renovacao = DateTimeOffset.FromUnixTimeSeconds(nr.GetInt64())
                                                    .ToLocalTime().DateTime;
                conta.StatusConta = Str(sub, "status");
            }
            // Ok is set before the quota check; the flag is only lowered here, never raised, even
            // when Usado has reached Limite.
            conta.Ok = true;
            // Cota disponível de novo: o limite deixa de valer.
            if (conta.Limite > 0 && conta.Usado < conta.Limite)
                LimiteOficialAtingido = false;
        }
        catch (Exception ex)
        {
            // A parse or number-read failure leaves Ok false, though fields read before the
            // exception stay filled.
            conta.Erro = "Resposta inesperada das Vozes AI: " + ex.Message;
        }

        // Conta is replaced on every path, so a failed refresh overwrites an earlier good reading.
        Conta = conta;
        return conta;
    }

    /// <summary>Testa a chave e grava a conta (para a página Configurações).</summary>
    public static async Task<(bool ok, string msg)> TestarAsync(string apiKey)
    {
        // Forces a fresh read, so Conta also ends up holding the result of the test.
        var conta = await ObterContaAsync(apiKey, forcar: true);
        if (!conta.Ok) return (false, conta.Erro);
        return (true, "Vozes AI conectadas.");
    }

    // ------------------------------------------------------------------
    //  BIBLIOTECA (vozes premade + catálogo público)
    // ------------------------------------------------------------------

    /// <summary>
    /// Vozes do próprio usuário (pré-fabricadas + clones): /v1/voices.
    /// </summary>
    public static async Task<List<VozEleven>> VozesDaContaAsync(string apiKey)
    {
        // Failure is reported by throwing an Exception whose message is already translated, so
        // callers must catch it.
        var (http, body) = await RequisitarAsync(apiKey, HttpMethod.Get, "/v1/voices");
        if (http != 200) throw new Exception(TraduzErro(http, body));

        var lista = new List<VozEleven>();
        // A malformed 200 body throws a raw JsonException here, not a translated message.
        using var doc = JsonDocument.Parse(body);
        if (!doc.RootElement.TryGetProperty("voices", out var arr)) return lista;
        foreach (var item in arr.EnumerateArray())
        {
            var v = new VozEleven
            {
                VoiceId = Str(item, "voice_id"),
                Nome = Str(item, "name"),
                Categoria = Str(item, "category"),
                Descricao = Str(item, "description"),
                PreviewUrl = Str(item, "preview_url")
            };
            if (item.TryGetProperty("labels", out var labels) &&
                labels.ValueKind == JsonValueKind.Object)
            {
                v.Sotaque = Str(labels, "accent");
                v.Genero = Str(labels, "gender");
                v.Idade = Str(labels, "age");
                v.Uso = Str(labels, "use_case");
                // Accepts both "use_case" and "use case" as label keys, the first taking priority.
                if (v.Uso == "") v.Uso = Str(labels, "use case");
                v.Idioma = Str(labels, "language");
                // The label description is used only when the top-level description is empty.
                if (v.Descricao == "") v.Descricao = Str(labels, "description");
            }
            // sem label de idioma, pega dos idiomas verificados da voz
            if (v.Idioma == "" && item.TryGetProperty("verified_languages", out var vl) &&
                vl.ValueKind == JsonValueKind.Array)
                foreach (var idi in vl.EnumerateArray())
                {
                    // A language starting with "pt" wins and stops the loop; otherwise the first
                    // entry is kept, e.g. ["en","pt-BR"] gives "pt-BR" and ["en","es"] gives "en".
                    var l = Str(idi, "language");
                    if (l.StartsWith("pt", StringComparison.OrdinalIgnoreCase)) { v.Idioma = l; break; }
                    if (v.Idioma == "") v.Idioma = l;
                }
            // Entries without an id are skipped, so the list may be shorter than the response
            // array.
            if (v.VoiceId != "") lista.Add(v);
        }
        return lista;
    }

    /// <summary>
    /// Biblioteca pública da ElevenLabs: vozes compartilhadas que NÃO aparecem
    /// em /v1/voices. Filtros no servidor; "trending" = mais usadas no momento.
    /// </summary>
    public static async Task<(List<VozEleven> vozes, bool temMais)> BibliotecaAsync(
        string apiKey, string idioma = "pt", string busca = "",
        string genero = "", string sotaque = "", string uso = "", int pagina = 0)
    {
        // Fixed page size of 100 sorted by trending; pagina is a zero-based page index.
        var qs = new StringBuilder("?page_size=100&sort=trending&page=").Append(pagina);
        // Only non-blank filters are appended, each URI-escaped; passing "" for idioma removes the
        // default Portuguese filter.
        if (!string.IsNullOrWhiteSpace(idioma)) qs.Append("&language=").Append(Uri.EscapeDataString(idioma));
        if (!string.IsNullOrWhiteSpace(busca)) qs.Append("&search=").Append(Uri.EscapeDataString(busca));
        if (!string.IsNullOrWhiteSpace(genero)) qs.Append("&gender=").Append(Uri.EscapeDataString(genero));
        if (!string.IsNullOrWhiteSpace(sotaque)) qs.Append("&accent=").Append(Uri.EscapeDataString(sotaque));
        if (!string.IsNullOrWhiteSpace(uso)) qs.Append("&use_cases=").Append(Uri.EscapeDataString(uso));

        var (http, body) = await RequisitarAsync(apiKey, HttpMethod.Get, "/v1/shared-voices" + qs);
        if (http != 200) throw new Exception(TraduzErro(http, body));

        var lista = new List<VozEleven>();
        using var doc = JsonDocument.Parse(body);
        // True only when has_more is the JSON literal true; a missing field or any other value
        // means no further pages.
        var temMais = doc.RootElement.TryGetProperty("has_more", out var hm) && hm.ValueKind == JsonValueKind.True;
        if (!doc.RootElement.TryGetProperty("voices", out var arr)) return (lista, temMais);
        foreach (var item in arr.EnumerateArray())
        {
            var v = new VozEleven
            {
                VoiceId = Str(item, "voice_id"),
                Nome = Str(item, "name"),
                Categoria = Str(item, "category"),
                Idioma = Str(item, "language"),
                Sotaque = Str(item, "accent"),
                Genero = Str(item, "gender"),
                Idade = Str(item, "age"),
                Uso = Str(item, "use_case"),
                Descricao = Str(item, "description"),
                PreviewUrl = Str(item, "preview_url"),
                Compartilhada = true,
                OwnerId = Str(item, "public_owner_id")
            };
            // Falls back to the "descriptive" field when description is empty.
            if (v.Descricao == "") v.Descricao = Str(item, "descriptive");
            if (v.VoiceId != "") lista.Add(v);
        }
        return (lista, temMais);
    }

    /// <summary>
    /// Adiciona a voz compartilhada à biblioteca da conta (POST /voices/add).
    /// Devolve o voice_id usável na síntese, ou null em caso de erro.
    /// </summary>
    public static async Task<string?> AdicionarCompartilhadaAsync(
        string apiKey, string ownerId, string voiceId, string nome)
    {
        // A blank name is replaced by "Voz SIA"; JsonStr escapes the name so quotes or newlines
        // can't break the body.
        var json = "{\"new_name\":" + JsonStr(string.IsNullOrWhiteSpace(nome) ? "Voz SIA" : nome) + "}";
        var (http, body) = await RequisitarAsync(apiKey, HttpMethod.Post,
            "/v1/voices/add/" + ownerId + "/" + voiceId, json);
        // Failure is reported through UltimoErro plus a null return; a success leaves any earlier
        // UltimoErro in place.
        if (http != 200) { UltimoErro = TraduzErro(http, body); return null; }
        try
        {
            using var doc = JsonDocument.Parse(body);
            var id = Str(doc.RootElement, "voice_id");
            // Falls back to the shared voiceId when the reply has no voice_id or is not valid
            // JSON.
            return id == "" ? voiceId : id;
        }
        catch { return voiceId; }
    }

    /// <summary>Baixa a amostra de áudio da voz (mp3 pequeno, sem consumir API).</summary>
    public static async Task<byte[]?> PreviewAsync(string previewUrl)
    {
        // Skips RequisitarAsync and sends no key; it returns null for a blank URL, a blocked
        // network or any failure, and logs nothing.
        if (string.IsNullOrWhiteSpace(previewUrl) || RedeDesligada) return null;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            return await http.GetByteArrayAsync(previewUrl);
        }
        catch { return null; }
    }

    // ------------------------------------------------------------------
    //  SÍNTESE (texto → áudio)
    // ------------------------------------------------------------------

    /// <summary>
    /// Texto → MP3 com o modelo multilíngue. Null em caso de erro (ver `UltimoErro`).
    /// </summary>
    public static async Task<byte[]?> SynthAsync(string apiKey, string voiceId, string texto)
    {
        // Cleared first, so after a successful call UltimoErro is empty and after a null return it
        // always explains why.
        UltimoErro = "";
        // Checks run in order network, key, voice, so a blocked network hides a missing key or
        // voice.
        if (RedeDesligada)
        {
            UltimoErro = TraduzErro(-2, "");
            return null;
        }
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            UltimoErro = "Vozes AI indisponíveis neste computador.";
            return null;
        }
        if (string.IsNullOrWhiteSpace(voiceId))
        {
            UltimoErro = "Nenhuma Voz AI escolhida.";
            return null;
        }

        // The model id is fixed; only the text varies and is escaped by JsonStr.
        var body = "{\"text\":" + JsonStr(texto) + ",\"model_id\":\"eleven_multilingual_v2\"}";
        try
        {
            using var http = Novo(apiKey);
            using var conteudo = new StringContent(body, Encoding.UTF8, "application/json");
            // Posts directly instead of via RequisitarAsync because success must be read as bytes;
            // the audio format is set in the query string.
            using var httpResp = await http.PostAsync(
                Base + "/v1/text-to-speech/" + voiceId + "?output_format=mp3_44100_128", conteudo);
            // Error bodies are read as text so they can be logged and translated the same way as
            // in RequisitarAsync.
            if (!httpResp.IsSuccessStatusCode)
            {
                var err = await httpResp.Content.ReadAsStringAsync();
                Log("/v1/text-to-speech/" + voiceId, (int)httpResp.StatusCode, err);
                UltimoErro = TraduzErro((int)httpResp.StatusCode, err);
                return null;
            }
            return await httpResp.Content.ReadAsByteArrayAsync();
        }
        catch (TaskCanceledException)
        {
            // Uses the same -1 and 0 codes as RequisitarAsync, so users see the same timeout and
            // no-connection messages.
            Log("/v1/text-to-speech/" + voiceId, -1, "timeout");
            UltimoErro = TraduzErro(-1, "");
            return null;
        }
        catch (Exception ex)
        {
            Log("/v1/text-to-speech/" + voiceId, 0, ex.Message);
            UltimoErro = TraduzErro(0, "");
            return null;
        }
    }

    // ------------------------------------------------------------------
    //  utilidades
    // ------------------------------------------------------------------

    static string Str(JsonElement e, string prop)
    {
        // Returns "" for a non-object element, a missing property, or a non-string value, e.g.
        // "age": 30 or "age": null both give "".
        if (e.ValueKind != JsonValueKind.Object) return "";
        if (!e.TryGetProperty(prop, out var v)) return "";
        return v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";
    }

    /// <summary>
    /// Produces a quoted JSON string literal with quote, backslash, newline, carriage return and
    /// tab escaped.
    /// </summary>
    static string JsonStr(string s)
    {
        var sb = new StringBuilder("\"");
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 32) sb.Append($"\\u{(int)c:x4}");
                    else sb.Append(c);
                    break;
            }
        }
        // The closing quote is appended last, so an empty input yields "" including both quotes.
        return sb.Append('"').ToString();
    }
}
