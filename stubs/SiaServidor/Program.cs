// SUBSTITUTO (stub) do servidor do produto SIA ("sia-api", rotas em /api/sia/v1), que não
// pode ser obtido aqui. Programa pequeno, com o estado em memória, que responde ao SIA do jeito
// que ele lê (ver o README na raiz). Não emite licença: GET /licenca sempre recusa, e nenhuma
// conta ou configuração muda isso. A fala (Vozes AI, voz padrão e áudio do celular) é feita de
// verdade pelo espeak-ng (pacote do Debian), em WAV.
// Uso: dotnet run --project stubs/SiaServidor --urls http://localhost:5080
// e no SIA: SIA_API_URL=http://localhost:5080/api/sia/v1  SIA_TTS_URL=http://localhost:5080/translate_tts
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;

namespace SiaServidor;

public static class Programa
{
    public static void Main(string[] args) => Servidor.Criar(args, new Estado()).Run();
}

public sealed class Conta
{
    public int Id;
    public string Email = "", Nome = "";
    public Sessao? Ativa;
    public readonly List<Dispositivo> Dispositivos = new();
    public readonly List<Espaco> Espacos = new();
    public readonly List<Item> Itens = new();
    public readonly Dictionary<string, string> Config = new();
    public readonly List<Agora> Agora = new();
    public long Seq;
    public int Caracteres;
    public readonly Dictionary<long, byte[]> Audios = new();
}

public sealed class Sessao
{
    public string Access = "", Refresh = "", InstallId = "", Maquina = "";
    public bool Encerrada, AcessoVencido;
    public Conta Conta = null!;
}

public sealed class Dispositivo
{
    public int Id;
    public string Maquina = "", Nome = "", Sistema = "", Versao = "", Apelido = "";
    public DateTime UltimoUso = DateTime.Now;
    public long EspacoId;
}

public sealed class Espaco
{
    public long Id;
    public string Nome = "";
}

public sealed class Item
{
    public long Id, Revisao, Seq, EspacoId;
    public string Tipo = "";
    public bool Removido;
    public JsonObject Campos = new();
}

// Aviso imediato do site: um texto ("falar agora") ou a gravação do celular (Wav).
public sealed class Agora
{
    public long Id, EspacoId;
    public string Mensagem = "";
    public byte[]? Wav;
    public bool Confirmado;
}

// Tudo o que o servidor guarda. Os testes põem aqui o que o site poria.
public sealed class Estado
{
    public readonly object Trava = new();
    public readonly Dictionary<string, Conta> Contas = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, Sessao> Tokens = new();
    public int TamanhoPagina = 200, LimiteEspacos = 3, QuotaVoz = 5000;
    // A voz padrão (no lugar do Google): quantos pedidos chegaram, e se está fora do ar.
    public int PedidosVozPadrao;
    public bool VozPadraoFora;
    // Servidor fora do ar: toda conexão cai sem resposta.
    public bool ForaDoAr;
    private long _seq;

    public long Novo() => Interlocked.Increment(ref _seq);
    public Conta Conta(int id) { lock (Trava) return Contas.Values.First(c => c.Id == id); }

    /// Grava um aviso ou anúncio como o site gravaria (criar com id null).
    public long GravarNoSite(int conta, string tipo, long? id, JsonObject campos, long espacoId)
    {
        lock (Trava)
        {
            var c = Conta(conta);
            var it = c.Itens.FirstOrDefault(i => i.Id == id && i.Tipo == tipo);
            if (it == null) c.Itens.Add(it = new Item { Id = Novo(), Tipo = tipo, EspacoId = espacoId });
            foreach (var (k, v) in campos) it.Campos[k] = v?.DeepClone();
            it.EspacoId = espacoId;
            it.Revisao++;
            it.Seq = ++c.Seq;
            return it.Id;
        }
    }

    public void RemoverNoSite(int conta, string tipo, long id)
    {
        lock (Trava)
        {
            var c = Conta(conta);
            var it = c.Itens.First(i => i.Id == id && i.Tipo == tipo);
            it.Removido = true;
            it.Revisao++;
            it.Seq = ++c.Seq;
        }
    }

    public long FalarAgora(int conta, string mensagem, byte[]? wav = null, long espacoId = 0)
    {
        lock (Trava)
        {
            var a = new Agora { Id = Novo(), Mensagem = mensagem, Wav = wav, EspacoId = espacoId };
            Conta(conta).Agora.Add(a);
            return a.Id;
        }
    }

    /// O token de acesso de todas as sessões passa da validade (o de renovação continua).
    public void VencerAcessos()
    {
        lock (Trava) foreach (var s in Tokens.Values) s.AcessoVencido = true;
    }
}

public static class Servidor
{
    public static readonly string[] CamposAviso = { "nome", "mensagem", "dias", "fonte", "voz_id", "voz_nome", "ativo", "intervalo_min", "repeticoes" };
    public static readonly string[] CamposAnuncio = { "nome", "mensagem", "dias", "fonte", "voz_id", "voz_nome", "ativo", "horario", "tipo", "repetir" };

    public static WebApplication Criar(string[] args, Estado estado)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        app.Use(async (ctx, proximo) => { if (estado.ForaDoAr) ctx.Abort(); else await proximo(); });
        var api = app.MapGroup("/api/sia/v1");
        var t = estado.Trava;

        // ------------------------------------------------------------ sessão
        api.MapPost("/auth/login", async (HttpContext ctx) =>
        {
            var b = await Corpo(ctx);
            string email = Texto(b, "email").Trim(), senha = Texto(b, "senha"), install = Texto(b, "install_id");
            bool forcar = b?["forcar"]?.GetValue<bool>() == true;
            if (email == "" || senha == "")
                return Erro(400, "dados_invalidos", "Informe o e-mail e a senha.");
            lock (t)
            {
                if (!estado.Contas.TryGetValue(email, out var c))
                    estado.Contas[email] = c = new Conta { Id = estado.Contas.Count + 1, Email = email, Nome = email.Split('@')[0] };
                if (c.Ativa is { Encerrada: false } outra && outra.InstallId != install)
                {
                    if (!forcar)
                    {
                        var d = c.Dispositivos.FirstOrDefault(x => x.Maquina == outra.Maquina);
                        return Erro(409, "sessao_em_uso", "Esta conta já está aberta em outro computador.", new JsonObject
                        {
                            ["sessao_atual"] = new JsonObject
                            {
                                ["dispositivo"] = d?.Nome ?? "", ["sistema"] = d?.Sistema ?? "",
                                ["ultima_atividade"] = (d?.UltimoUso ?? DateTime.Now).ToString("s"),
                            },
                        });
                    }
                    outra.Encerrada = true;
                }
                var s = new Sessao { Conta = c, InstallId = install, Maquina = ctx.Request.Headers["X-SIA-Maquina"].ToString() };
                if (c.Ativa != null) c.Ativa.Encerrada = true;
                c.Ativa = s;
                Dispositivo(c, ctx);
                return Json(Tokens(estado, s, new JsonObject { ["heartbeat_seg"] = 60, ["usuario"] = Usuario(c), ["assinatura"] = Assinatura() }));
            }
        });
        api.MapPost("/auth/refresh", async (HttpContext ctx) =>
        {
            var refresh = Texto(await Corpo(ctx), "refresh_token");
            lock (t)
            {
                if (!estado.Tokens.TryGetValue("r:" + refresh, out var s) || s.Encerrada)
                    return Erro(401, "refresh_invalido", "Sua sessão expirou. Entre de novo.");
                estado.Tokens.Remove("a:" + s.Access);
                estado.Tokens.Remove("r:" + s.Refresh);
                s.AcessoVencido = false;
                return Json(Tokens(estado, s, new JsonObject()));
            }
        });
        api.MapPost("/auth/logout", (HttpContext ctx) => ComSessao(estado, ctx, (c, s, d) =>
        {
            s.Encerrada = true;
            estado.Tokens.Remove("a:" + s.Access);
            estado.Tokens.Remove("r:" + s.Refresh);
            if (c.Ativa == s) c.Ativa = null;
            return Json(new JsonObject());
        }));
        api.MapGet("/conta", (HttpContext ctx) => ComSessao(estado, ctx, (c, s, d) =>
            Json(new JsonObject { ["usuario"] = Usuario(c), ["assinatura"] = Assinatura() })));
        api.MapPost("/sessao/heartbeat", async (HttpContext ctx) =>
        {
            var desde = Texto(await Corpo(ctx), "desde");
            return ComSessao(estado, ctx, (c, s, d) =>
            {
                long.TryParse(desde, out var cursor);
                bool pendente = c.Itens.Any(i => i.Seq > cursor) || c.Agora.Any(a => !a.Confirmado);
                return Json(new JsonObject { ["assinatura"] = Assinatura(), ["sync_pendente"] = pendente, ["espaco"] = EspacoDe(c, d) });
            });
        });

        // ------------------------------------------------------------ licença e versão
        api.MapGet("/licenca", (HttpContext ctx) => ComSessao(estado, ctx, (c, s, d) => Json(new JsonObject
        {
            ["permitido"] = false,
            ["motivo"] = "sem_licenca",
            ["mensagem"] = "Este servidor de testes não emite licenças: o SIA fica pausado.",
            ["plano"] = "teste", ["plano_nome"] = "Servidor de testes", ["assinatura"] = "inativa",
            ["computadores_limite"] = 1, ["computadores_em_uso"] = c.Dispositivos.Count,
            ["espacos_limite"] = estado.LimiteEspacos, ["espacos_em_uso"] = c.Espacos.Count,
            ["espaco"] = EspacoDe(c, d),
            ["audio_anexado"] = false, ["audio_anexado_planos"] = new JsonArray(),
            ["capabilities"] = new JsonObject
            {
                ["sos_enabled"] = false, ["custom_playlist_enabled"] = false, ["ai_voice_enabled"] = false,
                ["ai_voice_quota"] = estado.QuotaVoz, ["ai_voice_used"] = c.Caracteres,
                ["ai_voice_remaining"] = Math.Max(0, estado.QuotaVoz - c.Caracteres),
            },
        })));
        api.MapGet("/versao", (HttpContext ctx) => Json(new JsonObject
        {
            // Sem a chave do fabricante não há pacote assinado: nunca há atualização.
            ["versao_atual"] = ctx.Request.Headers["X-SIA-Versao"].ToString(),
            ["tem_atualizacao"] = false, ["obrigatoria"] = false, ["bloqueado"] = false, ["notas"] = "",
        }));

        // ------------------------------------------------------------ computadores e espaços
        api.MapGet("/dispositivos", (HttpContext ctx) => ComSessao(estado, ctx, (c, s, d) => Json(new JsonObject
        {
            ["dispositivos"] = new JsonArray(c.Dispositivos.Select(x => (JsonNode)new JsonObject
            {
                ["id"] = x.Id, ["nome"] = x.Nome, ["apelido"] = x.Apelido, ["sistema"] = x.Sistema, ["versao"] = x.Versao,
                ["identificador"] = x.Maquina, ["revogado"] = false, ["este"] = x == d, ["ultimo_uso"] = x.UltimoUso.ToString("s"),
            }).ToArray()),
        })));
        api.MapPost("/dispositivos/apelido", async (HttpContext ctx) =>
        {
            var b = await Corpo(ctx);
            return ComSessao(estado, ctx, (c, s, d) =>
            {
                var alvo = c.Dispositivos.FirstOrDefault(x => x.Id == (b?["dispositivo_id"]?.GetValue<int>() ?? 0));
                if (alvo == null) return Erro(404, "nao_encontrado", "Computador não encontrado.");
                alvo.Apelido = Texto(b, "apelido").Trim();
                return Json(new JsonObject());
            });
        });
        api.MapGet("/espacos", (HttpContext ctx) => ComSessao(estado, ctx, (c, s, d) => Json(new JsonObject
        {
            ["espacos"] = new JsonArray(c.Espacos.Select(e =>
            {
                var o = new JsonObject
                {
                    ["id"] = e.Id, ["nome"] = e.Nome, ["ativo"] = true,
                    ["itens"] = new JsonObject
                    {
                        ["avisos"] = c.Itens.Count(i => !i.Removido && i.Tipo == "aviso" && i.EspacoId == e.Id),
                        ["anuncios"] = c.Itens.Count(i => !i.Removido && i.Tipo == "anuncio" && i.EspacoId == e.Id),
                    },
                };
                if (c.Dispositivos.FirstOrDefault(x => x.EspacoId == e.Id) is { } dono)
                    o["computador"] = new JsonObject { ["nome"] = dono.Nome, ["este"] = dono == d, ["ultimo_uso"] = dono.UltimoUso.ToString("s") };
                return (JsonNode)o;
            }).ToArray()),
            ["limite"] = estado.LimiteEspacos, ["em_uso"] = c.Espacos.Count,
        })));
        api.MapPost("/espacos/criar", async (HttpContext ctx) =>
        {
            var nome = Texto(await Corpo(ctx), "nome").Trim();
            return ComSessao(estado, ctx, (c, s, d) =>
            {
                if (nome == "") return Erro(400, "dados_invalidos", "Dê um nome ao espaço.");
                if (c.Espacos.Count >= estado.LimiteEspacos)
                    return Erro(409, "limite_espacos", "A conta já usa todos os espaços do plano.");
                var e = new Espaco { Id = estado.Novo(), Nome = nome };
                c.Espacos.Add(e);
                d.EspacoId = e.Id;
                return Json(new JsonObject { ["espaco"] = EspacoDe(c, d) });
            });
        });
        api.MapPost("/espacos/vincular", async (HttpContext ctx) =>
        {
            var b = await Corpo(ctx);
            return ComSessao(estado, ctx, (c, s, d) =>
            {
                var e = c.Espacos.FirstOrDefault(x => x.Id == (b?["espaco_id"]?.GetValue<long>() ?? 0));
                if (e == null) return Erro(404, "nao_encontrado", "Espaço não encontrado.");
                var ocupante = c.Dispositivos.FirstOrDefault(x => x != d && x.EspacoId == e.Id);
                if (ocupante != null && b?["assumir"]?.GetValue<bool>() != true)
                    return Erro(409, "espaco_ocupado", "Outro computador está neste espaço.",
                        new JsonObject { ["ocupante"] = ocupante.Nome, ["computador"] = new JsonObject { ["nome"] = ocupante.Nome } });
                if (ocupante != null) ocupante.EspacoId = 0;
                d.EspacoId = e.Id;
                return Json(new JsonObject { ["espaco"] = EspacoDe(c, d) });
            });
        });

        // ------------------------------------------------------------ sincronização
        api.MapGet("/sync", (HttpContext ctx) => ComSessao(estado, ctx, (c, s, d) =>
        {
            if (d.EspacoId == 0)
                return Erro(409, "espaco_nao_escolhido", "Escolha o espaço deste computador.");
            string desde = ctx.Request.Query["desde"].ToString();
            long.TryParse(desde, out var cursor);
            var mudados = c.Itens.Where(i => i.Seq > cursor && (desde != "" || !i.Removido)).OrderBy(i => i.Seq).ToList();
            var pagina = mudados.Take(estado.TamanhoPagina).ToList();
            bool mais = mudados.Count > pagina.Count;
            JsonArray Lista(string tipo) => new(pagina.Where(i => i.Tipo == tipo).Select(i =>
            {
                var o = (JsonObject)i.Campos.DeepClone();
                o["id"] = i.Id;
                o["revisao"] = i.Revisao;
                if (i.Removido) o["removido"] = true;
                else o["para_mim"] = i.EspacoId == d.EspacoId;
                return (JsonNode)o;
            }).ToArray());
            var agora = c.Agora.Where(a => !a.Confirmado && (a.EspacoId == 0 || a.EspacoId == d.EspacoId)).ToList();
            return Json(new JsonObject
            {
                ["conta"] = c.Id,
                ["avisos"] = Lista("aviso"), ["anuncios"] = Lista("anuncio"),
                ["config"] = new JsonArray(c.Config.Select(kv => (JsonNode)new JsonObject { ["chave"] = kv.Key, ["valor"] = kv.Value }).ToArray()),
                ["agora"] = new JsonArray(agora.Where(a => a.Wav == null).Select(a => (JsonNode)new JsonObject { ["id"] = a.Id, ["mensagem"] = a.Mensagem }).ToArray()),
                ["agora_audio"] = new JsonArray(agora.Where(a => a.Wav != null).Select(a => (JsonNode)new JsonObject { ["id"] = a.Id }).ToArray()),
                ["proximo_desde"] = (mais ? pagina[^1].Seq : c.Seq).ToString(CultureInfo.InvariantCulture),
                ["mais"] = mais,
            });
        }));
        api.MapPost("/sync", async (HttpContext ctx) =>
        {
            var b = await Corpo(ctx);
            return ComSessao(estado, ctx, (c, s, d) =>
            {
                var recusados = new JsonArray();
                var resposta = new JsonObject { ["recusados_plano"] = recusados };
                foreach (var (lista, tipo, campos) in new[] { ("avisos", "aviso", CamposAviso), ("anuncios", "anuncio", CamposAnuncio) })
                {
                    var eco = new JsonArray();
                    resposta[lista] = eco;
                    foreach (var node in b?[lista]?.AsArray() ?? new JsonArray())
                    {
                        if (node is not JsonObject env) continue;
                        long local = env["local_id"]?.GetValue<long>() ?? 0;
                        long? id = env["id"]?.GetValue<long>();
                        var it = c.Itens.FirstOrDefault(i => i.Id == id && i.Tipo == tipo);
                        if (env["removido"]?.GetValue<bool>() == true)
                        {
                            if (it is { Removido: false }) { it.Removido = true; it.Revisao++; it.Seq = ++c.Seq; }
                            eco.Add(new JsonObject { ["local_id"] = local, ["removido"] = true });
                        }
                        else if (Texto(env, "fonte") == "arquivo")
                            recusados.Add(new JsonObject
                            {
                                ["local_id"] = local, ["tipo"] = tipo, ["motivo"] = "audio_anexado",
                                ["mensagem"] = "O plano da conta não inclui áudio anexado.",
                            });
                        else if (id != null && (it == null || it.Removido || (env["revisao"]?.GetValue<long>() ?? 0) < it.Revisao))
                            eco.Add(new JsonObject { ["local_id"] = local, ["id"] = id, ["conflito"] = true, ["revisao"] = it?.Revisao ?? 0 });
                        else
                        {
                            if (it == null) c.Itens.Add(it = new Item { Id = estado.Novo(), Tipo = tipo, EspacoId = d.EspacoId });
                            foreach (var k in campos) it.Campos[k] = env[k]?.DeepClone();
                            it.Revisao++;
                            it.Seq = ++c.Seq;
                            eco.Add(new JsonObject { ["local_id"] = local, ["id"] = it.Id, ["revisao"] = it.Revisao });
                        }
                    }
                }
                foreach (var cfg in b?["config"]?.AsArray() ?? new JsonArray())
                    if (Texto(cfg, "chave") != "") c.Config[Texto(cfg, "chave")] = Texto(cfg, "valor");
                resposta["aplicados"] = b?["aplicados"]?.AsArray().Count ?? 0;
                foreach (var (campo, confirmados) in new[] { ("agora", "agora_confirmados"), ("agora_audio", "agora_audio_confirmados") })
                {
                    var ids = (b?[campo]?.AsArray() ?? new JsonArray()).Select(n => n!.GetValue<long>()).ToHashSet();
                    var feitos = c.Agora.Where(a => ids.Contains(a.Id)).ToList();
                    feitos.ForEach(a => a.Confirmado = true);
                    resposta[confirmados] = new JsonArray(feitos.Select(a => (JsonNode)a.Id).ToArray());
                }
                return Json(resposta);
            });
        });
        api.MapPost("/sync/conferir", async (HttpContext ctx) =>
        {
            var b = await Corpo(ctx);
            return ComSessao(estado, ctx, (c, s, d) =>
            {
                var resposta = new JsonObject { ["conta"] = c.Id };
                foreach (var (lista, tipo) in new[] { ("avisos", "aviso"), ("anuncios", "anuncio") })
                {
                    var ids = (b?[lista]?.AsArray() ?? new JsonArray()).Select(n => n!.GetValue<long>()).ToList();
                    bool Da(long id) => c.Itens.Any(i => i.Id == id && i.Tipo == tipo);
                    resposta[lista] = new JsonObject
                    {
                        ["da_conta"] = new JsonArray(ids.Where(Da).Select(i => (JsonNode)i).ToArray()),
                        ["fora_da_conta"] = new JsonArray(ids.Where(i => !Da(i)).Select(i => (JsonNode)i).ToArray()),
                    };
                }
                return Json(resposta);
            });
        });
        api.MapGet("/agora/audio", (HttpContext ctx) => ComSessao(estado, ctx, (c, s, d) =>
            c.Agora.FirstOrDefault(a => a.Id.ToString(CultureInfo.InvariantCulture) == ctx.Request.Query["id"].ToString())?.Wav is { } wav
                ? Results.Bytes(wav, "audio/wav")
                : Erro(404, "nao_encontrado", "Áudio não encontrado.")));

        // ------------------------------------------------------------ Vozes AI (espeak-ng)
        api.MapGet("/voz/vozes", (HttpContext ctx) => ComSessao(estado, ctx, (c, s, d) => Json(new JsonObject
        {
            ["vozes"] = new JsonArray(Vozes().Select(v => (JsonNode)new JsonObject
            {
                ["id"] = v.id, ["nome"] = v.nome, ["descricao"] = "Voz do espeak-ng", ["categoria"] = "espeak",
                ["idioma"] = v.id, ["preview_url"] = Amostra(ctx, v.id), ["categorias"] = new JsonArray("espeak"), ["acesso"] = "liberado",
            }).ToArray()),
        })));
        api.MapGet("/voz/quota", (HttpContext ctx) => ComSessao(estado, ctx, (c, s, d) => Json(new JsonObject
        {
            ["habilitado"] = true, ["quota"] = estado.QuotaVoz, ["usado"] = c.Caracteres,
            ["restante"] = Math.Max(0, estado.QuotaVoz - c.Caracteres), ["periodo"] = DateTime.Now.ToString("yyyy-MM"),
            ["plano_nome"] = "Servidor de testes",
        })));
        api.MapGet("/voz/preview", (HttpContext ctx) => ComSessao(estado, ctx, (c, s, d) =>
            Vozes().Any(v => v.id == ctx.Request.Query["voice_id"].ToString())
                ? Json(new JsonObject { ["preview_url"] = Amostra(ctx, ctx.Request.Query["voice_id"].ToString()) })
                : Erro(404, "nao_encontrado", "Voz não encontrada.")));
        api.MapGet("/voz/amostra", async (string voice_id) =>
            await Falar("Olá! Esta é uma amostra da voz.", voice_id) is { } wav ? Results.Bytes(wav, "audio/wav") : Results.NotFound());
        api.MapPost("/voz/gerar", async (HttpContext ctx) =>
        {
            var b = await Corpo(ctx);
            string texto = Texto(b, "texto").Trim(), voz = Texto(b, "voice_id");
            var recusa = ComSessao(estado, ctx, (c, s, d) =>
                texto == "" || !Vozes().Any(v => v.id == voz) ? Erro(400, "dados_invalidos", "Texto ou voz inválidos.")
                : c.Caracteres + texto.Length > estado.QuotaVoz ? Erro(429, "quota_excedida", "Limite mensal de Vozes AI atingido.")
                : null!);
            if (recusa != null) return recusa;
            var wav = await Falar(texto, voz);
            if (wav == null) return Erro(502, "geracao_falhou", "O espeak-ng não gerou o áudio.");
            return ComSessao(estado, ctx, (c, s, d) =>
            {
                long id = estado.Novo();
                c.Audios[id] = wav;
                c.Caracteres += texto.Length;
                return Json(new JsonObject { ["id"] = id, ["history_item_id"] = "espeak-" + id, ["bytes"] = wav.Length, ["cache"] = false });
            });
        });
        api.MapGet("/voz/stream", (HttpContext ctx) => ComSessao(estado, ctx, (c, s, d) =>
            long.TryParse(ctx.Request.Query["id"], out var id) && c.Audios.TryGetValue(id, out var wav)
                ? Results.Bytes(wav, "audio/wav")
                : Erro(404, "nao_encontrado", "Áudio não encontrado.")));

        // ------------------------------------------------------------ voz padrão (no lugar do Google)
        app.MapGet("/translate_tts", async (string q, string? tl) =>
        {
            Interlocked.Increment(ref estado.PedidosVozPadrao);
            return !estado.VozPadraoFora && await Falar(q, (tl ?? "pt-BR").ToLowerInvariant()) is { } wav
                ? Results.Bytes(wav, "audio/wav") : Results.StatusCode(503);
        });
        return app;
    }

    // ------------------------------------------------------------ apoio

    private static IResult ComSessao(Estado estado, HttpContext ctx, Func<Conta, Sessao, Dispositivo, IResult> acao)
    {
        var cab = ctx.Request.Headers.Authorization.ToString();
        if (!cab.StartsWith("Bearer ", StringComparison.Ordinal))
            return Erro(401, "sem_token", "Entre na conta.");
        lock (estado.Trava)
        {
            if (!estado.Tokens.TryGetValue("a:" + cab[7..], out var s) || s.AcessoVencido)
                return Erro(401, "token_invalido", "Sessão expirada.");
            if (s.Encerrada)
                return Erro(401, "sessao_encerrada", "Sua sessão foi encerrada porque a conta entrou em outro computador.");
            return acao(s.Conta, s, Dispositivo(s.Conta, ctx));
        }
    }

    private static Dispositivo Dispositivo(Conta c, HttpContext ctx)
    {
        string maquina = ctx.Request.Headers["X-SIA-Maquina"].ToString();
        var d = c.Dispositivos.FirstOrDefault(x => x.Maquina == maquina);
        if (d == null) c.Dispositivos.Add(d = new Dispositivo { Id = c.Dispositivos.Count + 1, Maquina = maquina });
        d.Nome = ctx.Request.Headers["X-SIA-Nome"].ToString();
        d.Sistema = ctx.Request.Headers["X-SIA-SO"].ToString();
        d.Versao = ctx.Request.Headers["X-SIA-Versao"].ToString();
        d.UltimoUso = DateTime.Now;
        return d;
    }

    private static JsonObject Tokens(Estado estado, Sessao s, JsonObject o)
    {
        s.Access = Guid.NewGuid().ToString("N");
        s.Refresh = Guid.NewGuid().ToString("N");
        estado.Tokens["a:" + s.Access] = s;
        estado.Tokens["r:" + s.Refresh] = s;
        o["access_token"] = s.Access;
        o["refresh_token"] = s.Refresh;
        o["expira_em"] = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
        return o;
    }

    private static JsonObject Usuario(Conta c) => new() { ["id"] = c.Id, ["nome"] = c.Nome, ["email"] = c.Email };

    private static JsonObject Assinatura() => new() { ["plano_rotulo"] = "Servidor de testes" };

    private static JsonNode? EspacoDe(Conta c, Dispositivo d)
        => c.Espacos.FirstOrDefault(e => e.Id == d.EspacoId) is { } e ? new JsonObject { ["id"] = e.Id, ["nome"] = e.Nome } : null;

    private static string Amostra(HttpContext ctx, string voz)
        => $"{ctx.Request.Scheme}://{ctx.Request.Host}/api/sia/v1/voz/amostra?voice_id={Uri.EscapeDataString(voz)}";

    private static async Task<JsonNode?> Corpo(HttpContext ctx)
    {
        try { return await JsonNode.ParseAsync(ctx.Request.Body); }
        catch { return null; }
    }

    private static string Texto(JsonNode? o, string campo)
        => o is JsonObject obj && obj[campo] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    private static IResult Json(JsonObject o)
    {
        o["ok"] = true;
        return Results.Text(o.ToJsonString(), "application/json");
    }

    private static IResult Erro(int status, string codigo, string mensagem, JsonObject? extra = null)
    {
        var o = extra ?? new JsonObject();
        o["ok"] = false;
        o["codigo"] = codigo;
        o["mensagem"] = mensagem;
        return Results.Text(o.ToJsonString(), "application/json", statusCode: status);
    }

    // As vozes de português do espeak-ng (sem as do mbrola, que pedem outro pacote).
    private static List<(string id, string nome)> Vozes()
    {
        try
        {
            var p = Process.Start(new ProcessStartInfo("espeak-ng", "--voices=pt") { RedirectStandardOutput = true })!;
            var linhas = p.StandardOutput.ReadToEnd().Split('\n').Skip(1);
            p.WaitForExit();
            return linhas.Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Where(c => c.Length >= 5 && !c[4].StartsWith("mb/", StringComparison.Ordinal))
                .Select(c => (c[1], c[3].Replace('_', ' '))).DistinctBy(v => v.Item1).ToList();
        }
        catch { return new(); }
    }

    public static async Task<byte[]?> Falar(string texto, string voz)
    {
        var arquivo = Path.GetTempFileName();
        try
        {
            var psi = new ProcessStartInfo("espeak-ng") { RedirectStandardError = true };
            foreach (var a in new[] { "-v", voz, "-w", arquivo, "--", texto }) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            await p.WaitForExitAsync();
            var wav = await File.ReadAllBytesAsync(arquivo);
            return p.ExitCode == 0 && wav.Length > 44 ? wav : null;
        }
        catch { return null; }
        finally { File.Delete(arquivo); }
    }
}
