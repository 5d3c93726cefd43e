/*
 * Wraps a SiaApi client to expose the voice features: listing voices, reading the quota, fetching
 * a preview URL, requesting a generation and downloading audio bytes. Each public method first
 * checks the static ServicoHabilitado switch, then calls one server path. On failure it turns the
 * Resposta into a user-facing message through MensagemAmigavel. Successful JSON payloads are read
 * through the Str, Int and Long helpers, which fall back to an empty string or zero instead of
 * throwing when a field is absent or has another kind.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace SIA3.Services
{
    // Integração C# ↔ servidor para vozes SIA AI.
    public sealed class SiaVoz
    {
        /// <summary>
        /// Shared by every method; the constructor rejects null, so no method checks it again.
        /// </summary>
        private readonly SiaApi _api;

        public SiaVoz(SiaApi api)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
        }

        /// <summary>
        /// Only the code matters here: MensagemAmigavel matches servico_indisponivel first and
        /// returns "Vozes AI indisponíveis no momento.", so this Mensagem text is never shown.
        /// </summary>
        private static Resposta RespostaIndisponivel()
        {
            return new Resposta
            {
                Ok = false,
                Codigo = "servico_indisponivel",
                Mensagem = "Vozes AI ainda não está disponível. O recurso será liberado em breve.",
            };
        }

        public async Task<VozesSia> ListarVozesAsync()
        {
            if (!ServicoHabilitado)
                return new VozesSia { Ok = false, Erro = MensagemAmigavel(RespostaIndisponivel()) };

            var r = await _api.GetAsync("/voz/vozes").ConfigureAwait(false);
            // Ok copies the server result, and Erro is filled only on failure.
            var lista = new VozesSia { Ok = r.Ok };
            if (!r.Ok)
            {
                lista.Erro = MensagemAmigavel(r);
                return lista;
            }

            // If "vozes" is missing or is not an array, the result still has Ok true but no
            // entries.
            if (r.Dados.TryGetProperty("vozes", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var v in arr.EnumerateArray())
                {
                    var categorias = new List<string>();
                    if (v.TryGetProperty("categorias", out var cats) && cats.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var c in cats.EnumerateArray())
                        {
                            // Only non-blank strings are kept; for example, ["narração", "", 3]
                            // yields a single category.
                            if (c.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(c.GetString()))
                                categorias.Add(c.GetString()!);
                        }
                    }

                    // Each field goes through Str, so a missing or non-string value becomes ""
                    // rather than null.
                    lista.Vozes.Add(new VozSia
                    {
                        Id = Str(v, "id"),
                        Nome = Str(v, "nome"),
                        Descricao = Str(v, "descricao"),
                        Categoria = Str(v, "categoria"),
                        Idioma = Str(v, "idioma"),
                        PreviewUrl = Str(v, "preview_url"),
                        Categorias = categorias,
                        Acesso = Str(v, "acesso"),
                    });
                }
            }

            return lista;
        }

        public async Task<QuotaVozSia> ObterQuotaAsync()
        {
            if (!ServicoHabilitado)
                return new QuotaVozSia { Ok = false, Erro = MensagemAmigavel(RespostaIndisponivel()) };

            var r = await _api.GetAsync("/voz/quota").ConfigureAwait(false);
            var quota = new QuotaVozSia { Ok = r.Ok };
            if (!r.Ok)
            {
                quota.Erro = MensagemAmigavel(r);
                return quota;
            }

            // Only a literal JSON true enables the quota; the string "true" or the number 1 gives
            // false.
            quota.Habilitado = r.Dados.TryGetProperty("habilitado", out var hab)
                && hab.ValueKind == JsonValueKind.True;
            // Int returns 0 when the field is absent, non-numeric, fractional or outside Int32, so
            // a 0 here can also mean missing data.
            quota.Quota = Int(r.Dados, "quota");
            quota.Usado = Int(r.Dados, "usado");
            quota.Restante = Int(r.Dados, "restante");
            quota.Periodo = Str(r.Dados, "periodo");
            quota.PlanoNome = Str(r.Dados, "plano_nome");

            return quota;
        }

        public async Task<string> ObterPreviewUrlAsync(string voiceId)
        {
            // Returns "" for a disabled service, a blank id or a failed request alike, so callers
            // cannot tell these cases apart.
            if (!ServicoHabilitado || string.IsNullOrWhiteSpace(voiceId)) return "";

            // EscapeDataString percent-encodes the id, so characters such as & or spaces cannot
            // alter the query string.
            var r = await _api.GetAsync("/voz/preview?voice_id=" + Uri.EscapeDataString(voiceId))
                .ConfigureAwait(false);
            if (!r.Ok) return "";
            return Str(r.Dados, "preview_url");
        }

        public async Task<GeracaoSia> GerarAsync(string texto, string voiceId, SessaoLocal.Contexto? origem = null)
        {
            if (!ServicoHabilitado)
                return new GeracaoSia { Ok = false, Erro = MensagemAmigavel(RespostaIndisponivel()) };

            // Both checks return before any network call, with fixed text in Erro that does not
            // pass through MensagemAmigavel.
            if (string.IsNullOrWhiteSpace(texto))
                return new GeracaoSia { Erro = "Texto vazio." };
            if (string.IsNullOrWhiteSpace(voiceId))
                return new GeracaoSia { Erro = "Nenhuma voz escolhida." };

            // The anonymous type's property names, texto and voice_id, become the payload fields
            // handed to GerarVozAsync along with the optional origem.
            var body = new { texto, voice_id = voiceId };
            var r = await _api.GerarVozAsync(body, origem).ConfigureAwait(false);

            var g = new GeracaoSia { Ok = r.Ok };
            if (!r.Ok)
            {
                g.Erro = MensagemAmigavel(r);
                return g;
            }

            g.Id = Long(r.Dados, "id");
            g.HistoryItemId = Str(r.Dados, "history_item_id");
            // Bytes keeps its default unless the field is a JSON number.
            if (r.Dados.TryGetProperty("bytes", out var b) && b.ValueKind == JsonValueKind.Number)
                g.Bytes = b.GetInt64();
            // Like habilitado, cache is true only for a literal JSON true.
            g.Cache = r.Dados.TryGetProperty("cache", out var c) && c.ValueKind == JsonValueKind.True;

            return g;
        }

        public async Task<byte[]?> BaixarAudioAsync(long id, SessaoLocal.Contexto? origem = null)
        {
            // Ids of zero or below return null without contacting the server.
            if (!ServicoHabilitado || id <= 0)
                return null;
            // The id is a long, so its decimal text needs no escaping in the query.
            return await _api.BaixarBytesAsync("/voz/stream?id=" + id, origem).ConfigureAwait(false);
        }

        private static string MensagemAmigavel(Resposta r)
        {
            // Checked before the code, so a lost connection always gives the connectivity message,
            // whatever Codigo holds.
            if (r.SemConexao)
                return "Sem conexão com o servidor. Verifique sua internet.";

            switch (r.Codigo)
            {
                case "recurso_bloqueado":
                    return "Vozes AI não estão incluídas no seu plano.";
                case "plano_nao_permite":
                    return "Seu plano não permite Vozes AI.";
                case "quota_excedida":
                    return "Limite mensal de Vozes AI atingido.";
                case "limite_global":
                    return "Plataforma atingiu o limite de Vozes AI deste mês.";
                // Both rate-limit codes map to the same wait message.
                case "too_many_requests":
                case "rate_limit_exceeded":
                    return "Muitas gerações de voz em pouco tempo. Aguarde um minuto.";
                case "servico_indisponivel":
                    return "Vozes AI indisponíveis no momento.";
                case "dados_invalidos":
                    return "Pedido inválido para Vozes AI.";
                case "nao_encontrado":
                    return "Áudio não encontrado.";
                // Prefers the server's own text. The default branch does the same, so an unknown
                // code with Mensagem "Erro interno" returns "Erro interno".
                case "geracao_falhou":
                    if (!string.IsNullOrWhiteSpace(r.Mensagem)) return r.Mensagem!;
                    return "Não foi possível gerar o áudio.";
                default:
                    if (!string.IsNullOrWhiteSpace(r.Mensagem)) return r.Mensagem!;
                    return "Vozes AI indisponíveis no momento.";
            }
        }

        /// <summary>
        /// Each guard returns "": for example, {"id": 5} gives "" for "id" because the value is a
        /// number, not a string.
        /// </summary>
        private static string Str(JsonElement e, string prop)
        {
            if (e.ValueKind != JsonValueKind.Object) return "";
            if (!e.TryGetProperty(prop, out var v)) return "";
            if (v.ValueKind != JsonValueKind.String) return "";
            return v.GetString() ?? "";
        }

        /// <summary>
        /// TryGetInt64 fails for fractional values such as 2.5, so those yield 0.
        /// </summary>
        private static long Long(JsonElement e, string prop)
        {
            if (e.ValueKind != JsonValueKind.Object) return 0;
            if (!e.TryGetProperty(prop, out var v)) return 0;
            if (v.ValueKind != JsonValueKind.Number || !v.TryGetInt64(out var n)) return 0;
            return n;
        }

        private static int Int(JsonElement e, string prop)
        {
            if (e.ValueKind != JsonValueKind.Object) return 0;
            if (!e.TryGetProperty(prop, out var v)) return 0;
            if (v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out var n)) return 0;
            return n;
        }

        /// <summary>
        /// Static, so it is shared by all instances; setting it to false makes every method return
        /// early without a request.
        /// </summary>
        public static bool ServicoHabilitado { get; set; } = true;
   }
}
