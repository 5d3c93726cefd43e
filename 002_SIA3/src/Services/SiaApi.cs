using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SIA3.Services;

/// <summary>
/// Tudo que o cliente fala com a <c>sia-api</c>. A autenticação, a renovação automática da
/// sessão e o heartbeat ficam escondidos aqui — quem chama só pede a rota e lê a resposta.
/// </summary>
public sealed class SiaApi
{
    /// <summary>
    /// The route is appended as-is, so every route must start with "/".
    /// </summary>
    public static readonly string BaseUrl = Environment.GetEnvironmentVariable("SIA_API_URL") ?? "https://servidor.example/api/sia/v1";

    /// <summary>Disparado quando a sessão deixa de valer (aparelho revogado, etc.).</summary>
    public event Action<string>? SessaoPerdida;

    /// <summary>Disparado quando o servidor recusa esta versão do app (abaixo da mínima).</summary>
    public event Action<string>? VersaoRecusada;

    /// <summary>Disparado quando o servidor pede que um espaço seja escolhido antes do comando.</summary>
    public event Action<string, long>? EspacoNaoEscolhido;

    // Única instância, de vida do processo: evita esgotar portas e reaproveita conexões.
    // Sem redirecionamento automático: senão um "302 para login" de algum provedor vira uma
    // resposta 200 falsa da página de login.
    private static readonly HttpClient Http = CriarHttp();

    private static HttpClient CriarHttp()
    {
        var handler = new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.GZip
                                     | System.Net.DecompressionMethods.Deflate,
            AllowAutoRedirect = false,
            SslProtocols = System.Security.Authentication.SslProtocols.Tls12
                           | System.Security.Authentication.SslProtocols.Tls13,
        };

        // The per-call CancellationTokenSource is the only deadline. When it expires, the call
        // surfaces as TaskCanceledException.
        var http = new HttpClient(handler)
        {
            // O tempo de espera vem de CancellationTokenSource em cada chamada, com `using`.
            Timeout = Timeout.InfiniteTimeSpan,
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"SIA/{Identidade.Versao}");
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return http;
    }

    // Um refresh por vez: várias chamadas pegando 401 ao mesmo tempo disparariam
    // vários refreshes simultâneos — com rotação de refresh token, uma invalidava a outra,
    // e o efeito era o usuário ser deslogado sem motivo. Quem chega depois encontra o token
    // que o primeiro buscou e aproveita.
    private static readonly SemaphoreSlim TravaRefresh = new(1, 1);

    // Leitura sem diferenciar maiúsculas de minúsculas.
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    // ------------------------------------------------------------------ voz

    public Task<Resposta> GetAsync(string rota, bool autenticado = true, SessaoLocal.Contexto? origem = null)
        => EnviarAsync(HttpMethod.Get, rota, null, autenticado, origem: origem);

    public Task<Resposta> PostAsync(string rota, object corpo, bool autenticado = true, SessaoLocal.Contexto? origem = null)
        => EnviarAsync(HttpMethod.Post, rota, corpo, autenticado, origem: origem);

    /// <summary>Geração de voz: mais demorada que o resto do protocolo.</summary>
    public Task<Resposta> GerarVozAsync(object corpo, SessaoLocal.Contexto? origem = null) =>
        EnviarAsync(HttpMethod.Post, "/voz/gerar", corpo, autenticado: true, jaRenovou: false,
                    timeout: TimeSpan.FromSeconds(60), repetirRede: false, origem: origem);

    /// <summary>
    /// Baixa o conteúdo de uma rota autenticada como bytes. O token é o mesmo das demais
    /// chamadas, com a mesma renovação.
    /// </summary>
    public async Task<byte[]?> BaixarBytesAsync(string rota, SessaoLocal.Contexto? origem = null)
    {
        var contexto = origem ?? SessaoLocal.Capturar();
        // At most two attempts. The second happens only after the first got a 401 and the refresh
        // succeeded.
        for (var tentativa = 0; tentativa < 2; tentativa++)
        {
            if (!contexto.Atual) return null;
            using var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + rota);
            req.Headers.TryAddWithoutValidation("X-SIA-Versao", Identidade.Versao);
            req.Headers.TryAddWithoutValidation("X-SIA-Maquina", Identidade.MachineId);
            req.Headers.TryAddWithoutValidation("X-SIA-SO", Identidade.SistemaOperacional);
            req.Headers.TryAddWithoutValidation("X-SIA-Nome", Identidade.NomeComputador);
            // Read on each attempt, so the retry after a refresh sends the new token.
            var token = SessaoLocal.AccessToken;
            if (!string.IsNullOrEmpty(token))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            try
            {
                using var prazo = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                using var resp = await Http.SendAsync(req, prazo.Token).ConfigureAwait(false);
                // Checked again after the await, because the session may have changed while
                // waiting.
                if (!contexto.Atual) return null;
                if (resp.IsSuccessStatusCode)
                {
                    var bytes = await resp.Content.ReadAsByteArrayAsync(prazo.Token).ConfigureAwait(false);
                    // Resposta que terminou depois de uma troca de sessão não serve mais: devolver
                    // bytes deixaria o chamador gravar o espaço antigo dentro do usuário/espaço
                    // atualmente aberto. Nulo é "não houve conteúdo válido", nunca um erro de rede.
                    return contexto.Atual ? bytes : null;
                }
                var texto = await resp.Content.ReadAsStringAsync(prazo.Token).ConfigureAwait(false);
                var r = Interpretar((int)resp.StatusCode, texto);
                // The token sent is passed as the refused one. If another caller already renewed,
                // the new token is reused without spending the refresh token.
                if (tentativa == 0 && r.Status == 401
                    && (r.Codigo is "token_invalido" or "sem_token")
                    && (await RenovarDetalhadoAsync(contexto, token).ConfigureAwait(false)).Item1
                    && contexto.Atual)
                    continue;
                // Any failure other than a retried 401 still goes through the session effects.
                // Exceptions return null without applying anything.
                AplicarRespostaDeSessao(r, Stopwatch.GetTimestamp(), contexto);
                return null;
            }
            catch { return null; }
        }
        return null;
    }

    /// <summary>
    /// Envia uma requisição, com renovação automática do token uma única vez em caso de 401.
    /// </summary>
    private async Task<Resposta> EnviarAsync(HttpMethod metodo, string rota, object? corpo,
                                             bool autenticado, bool jaRenovou = false,
                                             TimeSpan? timeout = null, bool repetirRede = true,
                                             SessaoLocal.Contexto? origem = null)
    {
        var contexto = origem ?? SessaoLocal.Capturar();
        // Registra antes do envio e conclui no finally: sucesso, recusa, rede, cancelamento ou
        // exceção durante o parse. Comando sem autenticação não entra nessa janela.
        var consulta = autenticado ? Comunicacao.IniciarConsulta(contexto) : 0L;
        Resposta? concluida = null;
        try
        {
            concluida = await EnviarNucleoAsync(
                metodo, rota, corpo, autenticado, jaRenovou, timeout, repetirRede, contexto)
                .ConfigureAwait(false);
        }
        finally
        {
            Comunicacao.ConcluirConsulta(contexto, consulta, concluida);
        }
        // Reached only when the core did not throw, so concluida is set. After a context change
        // the caller gets "sessao_alterada" even if the request succeeded.
        return contexto.Atual ? concluida! : SessaoObsoleta();
    }

    private async Task<Resposta> EnviarNucleoAsync(HttpMethod metodo, string rota, object? corpo,
                                                    bool autenticado, bool jaRenovou,
                                                    TimeSpan? timeout, bool repetirRede,
                                                    SessaoLocal.Contexto? origem)
    {
        var contexto = origem ?? SessaoLocal.Capturar();
        if (!contexto.Atual) return SessaoObsoleta();
        var token = SessaoLocal.AccessToken;
        // Taken before sending and passed to EspacoNaoEscolhido as the request's start.
        var inicio = Stopwatch.GetTimestamp();
        var r = await BrutoAsync(metodo, rota, corpo, autenticado, timeout, repetirRede, contexto, token).ConfigureAwait(false);

        if (!contexto.Atual) return SessaoObsoleta();

        // jaRenovou limits this to one refresh and one resend per call, so repeated 401s cannot
        // loop.
        if (!r.Ok && r.Status == 401 && autenticado && !jaRenovou
            && r.Codigo is "token_invalido" or "sem_token")
        {
            var (renovou, recusa) = await RenovarDetalhadoAsync(contexto, token).ConfigureAwait(false);
            if (renovou)
                return await EnviarNucleoAsync(metodo, rota, corpo, autenticado,
                    jaRenovou: true, timeout, repetirRede, contexto).ConfigureAwait(false);
            // A refresh that failed for network reasons returns that result, not the 401, so
            // callers and EstadoComunicacao see SemConexao. Other refusals fall through with the
            // original 401.
            if (recusa is { SemConexao: true })
                return recusa;
        }

        if (autenticado && !contexto.Atual) return SessaoObsoleta();
        AplicarRespostaDeSessao(r, inicio, contexto);
        return r;
    }

    private static Resposta SessaoObsoleta() => new()
    {
        Codigo = "sessao_alterada",
        Mensagem = "A conta ou sessão mudou durante a operação."
    };

    /// <summary>
    /// Aplica ao estado global apenas o que ainda pertence à sessão/pasta de origem. Erros humanos
    /// continuam acontecendo no formulário atual; só efeitos de sessão atrasados ficam calados —
    /// um "encerrada em outra máquina" de uma resposta atrasada não derruba a sessão nova.
    /// </summary>
    private void AplicarRespostaDeSessao(Resposta r, long inicio, SessaoLocal.Contexto contexto)
    {
        // Nothing below runs unless the originating context is still current.
        SessaoLocal.AplicarSeAtual(contexto, () =>
        {
            // Servidor recusando versão antiga: a aplicação desce para o aviso.
            if (!r.Ok && r.Codigo == "versao_incompativel")
            {
                VersaoRecusada?.Invoke(string.IsNullOrWhiteSpace(r.Mensagem)
                    ? "Esta versão do SIA não é mais aceita. Atualize para continuar." : r.Mensagem);
                // A version refusal returns here and skips the session codes below.
                return;
            }
            // Espaço não escolhido: quem ouve o evento converte em erro visível.
            if (!r.Ok && r.Codigo == "espaco_nao_escolhido")
            {
                // A failing subscriber here does not stop the session checks below.
                try { EspacoNaoEscolhido?.Invoke(r.Mensagem, inicio); } catch { }
            }
            if (!r.Ok && r.Codigo is "sessao_encerrada" or "dispositivo_revogado" or "conta_bloqueada")
            {
                // The argument is the same flag LogoutAsync passes as manterSenhaSalva. It is true
                // only for an expired session.
                SessaoLocal.Limpar(SessaoSoExpirou(r));
                SessaoPerdida?.Invoke(string.IsNullOrWhiteSpace(r.Mensagem)
                    ? "Sua sessão foi encerrada. Faça login novamente para continuar."
                    : r.Mensagem);
            }
        });
    }

    private async Task<Resposta> BrutoAsync(HttpMethod metodo, string rota, object? corpo, bool autenticado,
                                            TimeSpan? timeout = null, bool repetirRede = true,
                                            SessaoLocal.Contexto? contexto = null, string? token = null)
    {
        // With repetirRede, timeouts and HttpRequestException get one retry after 1.2 s. Other
        // exceptions never retry.
        for (var tentativa = 0; tentativa < (repetirRede ? 2 : 1); tentativa++)
        {
            // Checked on each attempt, so a retry is not sent after a session change.
            if (contexto is { Atual: false }) return SessaoObsoleta();
            try
            {
                using var req = new HttpRequestMessage(metodo, BaseUrl + rota);
                // Versão + identidade do aparelho, em todo pedido.
                req.Headers.TryAddWithoutValidation("X-SIA-Versao", Identidade.Versao);
                req.Headers.TryAddWithoutValidation("X-SIA-Maquina", Identidade.MachineId);
                req.Headers.TryAddWithoutValidation("X-SIA-SO", Identidade.SistemaOperacional);
                req.Headers.TryAddWithoutValidation("X-SIA-Nome", Identidade.NomeComputador);

                if (autenticado)
                {
                    // Without an explicit token, the current one is read at send time.
                    var acesso = token ?? SessaoLocal.AccessToken;
                    if (!string.IsNullOrEmpty(acesso))
                        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", acesso);
                }

                if (corpo is not null)
                {
                    var texto = JsonSerializer.Serialize(corpo);
                    req.Content = new StringContent(texto, Encoding.UTF8, "application/json");
                }

                using var prazo = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(20));
                using var resp = await Http.SendAsync(req, prazo.Token).ConfigureAwait(false);
                // The body is read under the same deadline as the send.
                var conteudo = await resp.Content.ReadAsStringAsync(prazo.Token).ConfigureAwait(false);
                return Interpretar((int)resp.StatusCode, conteudo);
            }
            catch (TaskCanceledException)
            {
                if (repetirRede && tentativa == 0) { await Task.Delay(1200).ConfigureAwait(false); }
                else return new Resposta { Ok = false, SemConexao = true, Codigo = "timeout",
                    Mensagem = "O servidor demorou para responder. Verifique sua internet." };
            }
            catch (HttpRequestException)
            {
                if (repetirRede && tentativa == 0) { await Task.Delay(1200).ConfigureAwait(false); }
                else return new Resposta { Ok = false, SemConexao = true, Codigo = "sem_conexao",
                    Mensagem = "Sem conexão com o servidor. Verifique sua internet." };
            }
            catch (Exception ex)
            {
                // Local errors, such as a serialization failure, are not marked SemConexao and are
                // not retried.
                return new Resposta { Ok = false, Codigo = "erro_local", Mensagem = ex.Message };
            }
        }
        return new Resposta { Ok = false, SemConexao = true, Codigo = "sem_conexao",
            Mensagem = "Sem conexão com o servidor." };
    }

    /// <summary>
    /// Lê a resposta do servidor. Quando o texto não é JSON (por exemplo, a página de um portal
    /// de acesso), vira uma mensagem útil em português, sem cair como exceção no formulário.
    /// </summary>
    internal static Resposta Interpretar(int status, string? texto)
    {
        var r = new Resposta { Status = status };
        try
        {
            // An empty body parses as {}, which gives Ok false and Codigo "".
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(texto) ? "{}" : texto);
            // Cloned because the document is disposed when this block ends.
            r.Dados = doc.RootElement.Clone();
            // Only a literal JSON true sets Ok. A missing "ok" or a value of 1 leaves it false.
            if (r.Dados.TryGetProperty("ok", out var ok)) r.Ok = ok.ValueKind == JsonValueKind.True;
            if (r.Dados.TryGetProperty("codigo", out var cod) && cod.ValueKind == JsonValueKind.String)
                r.Codigo = cod.GetString() ?? "";
            if (r.Dados.TryGetProperty("mensagem", out var msg) && msg.ValueKind == JsonValueKind.String)
                r.Mensagem = msg.GetString() ?? "";
        }
        catch
        {
            r.Ok = false;
            r.Codigo = "resposta_invalida";
            r.Mensagem = "Resposta inesperada do servidor. Verifique se a internet não está " +
                         "atrás de um portal de acesso.";
        }
        return r;
    }

    // ------------------------------------------------------------------ sessão

    /// <summary>
    /// Entra na conta. <paramref name="forcar"/> segue junto com o pedido ao servidor.
    /// </summary>
    public async Task<Resposta> LoginAsync(string email, string senha, bool forcar = false)
    {
        var contexto = SessaoLocal.Capturar();
        // Sent unauthenticated, so the login is not counted as a query in EstadoComunicacao.
        var r = await PostAsync("/auth/login", new { email, senha, install_id = Identidade.InstallId, forcar }, autenticado: false, origem: contexto).ConfigureAwait(false);
        // If the context changed during login, the tokens are not stored and the caller gets
        // "sessao_alterada" even on success.
        if (r.Ok && !SessaoLocal.AplicarSeAtual(contexto, () =>
        {
            SessaoLocal.Iniciar(r.Texto("access_token"), r.Texto("refresh_token"), Epoch(r, "expira_em"));
            // The heartbeat interval is replaced only when the field is a number that fits in an
            // int.
            if (r.Campo("heartbeat_seg") is { ValueKind: JsonValueKind.Number } hb && hb.TryGetInt32(out var s))
                SessaoLocal.HeartbeatSegundos = s;
        }))
            return SessaoObsoleta();
        return r;
    }

    /// <summary>
    /// A missing field, or one that is not an integer, gives 0.
    /// </summary>
    private static long Epoch(Resposta r, string campo) =>
        r.Campo(campo) is { ValueKind: JsonValueKind.Number } n && n.TryGetInt64(out var v) ? v : 0;

    /// <summary>
    /// Sessão encerrada (ou refresh inválido) com o estado "EXPIRED": o refresh passou da
    /// validade e nenhuma chamada o reabilita.
    /// </summary>
    private static bool SessaoSoExpirou(Resposta r)
        => r.Codigo is "sessao_encerrada" or "refresh_invalido"
           && string.Equals(r.Texto("estado"), "EXPIRED", StringComparison.Ordinal);

    /// <summary>
    /// Desfecho que não é uma decisão do servidor sobre a sessão: erro 5xx, excesso de pedidos,
    /// resposta sem código, ilegível ou erro local.
    /// </summary>
    private static bool ServidorNaoDecidiu(Resposta r)
        => r.Status >= 500 || r.Status == 429 || r.Codigo is "" or "resposta_invalida" or "erro_local";

    /// <summary>Compatível com quem não olha o motivo.</summary>
    public async Task<bool> RenovarAsync()
        => (await RenovarDetalhadoAsync().ConfigureAwait(false)).Item1;

    private async Task<(bool, Resposta?)> RenovarDetalhadoAsync(SessaoLocal.Contexto? origem = null,
                                                               string? tokenRecusado = null)
    {
        var contexto = origem ?? SessaoLocal.Capturar();
        var recusado = tokenRecusado ?? SessaoLocal.AccessToken;
        // Without a refresh token, the semaphore is never taken.
        if (string.IsNullOrEmpty(SessaoLocal.RefreshToken)) return (false, null);

        // Serialized, so concurrent 401s don't each spend the refresh token.
        await TravaRefresh.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!contexto.Atual) return (false, SessaoObsoleta());
            // Quem perdeu a corrida contra outro consumidor do 401 não pode consumir o refresh
            // que o vencedor acabou de rotacionar.
            var atual = SessaoLocal.AccessToken;
            // If the token differs from the one refused, another caller already renewed. For
            // example, A and B both get a 401 on token T, A renews to T2, and B sees T2 and
            // returns true.
            if (!string.IsNullOrEmpty(atual) && !string.Equals(recusado, atual, StringComparison.Ordinal))
                return (true, null);
            var refresh = SessaoLocal.RefreshToken;
            if (string.IsNullOrEmpty(refresh)) return (false, null);

            // Bruto e sem repetir na rede, ciente do contexto para nunca gravar a sessão nova
            // em outra sessão.
            var r = await BrutoAsync(HttpMethod.Post, "/auth/refresh",
                new { refresh_token = refresh }, autenticado: false, repetirRede: false, contexto: contexto)
                .ConfigureAwait(false);
            if (!contexto.Atual) return (false, SessaoObsoleta());
            if (r.Ok)
            {
                var gravado = SessaoLocal.AplicarSeAtual(contexto, () => SessaoLocal.Salvar(
                    r.Texto("access_token"), r.Texto("refresh_token"), Epoch(r, "expira_em")));
                // A success that could not be stored because the context changed reports false
                // with "sessao_alterada".
                return (gravado, gravado ? null : SessaoObsoleta());
            }

            // Sem conexão, a sessão fica como está.
            if (!r.SemConexao)
                SessaoLocal.AplicarSeAtual(contexto, () =>
                {
                    SessaoLocal.Limpar(SessaoSoExpirou(r) || ServidorNaoDecidiu(r));
                    SessaoPerdida?.Invoke(string.IsNullOrWhiteSpace(r.Mensagem)
                        ? "Sua sessão expirou. Faça login novamente." : r.Mensagem);
                });
            return (false, r);
        }
        finally { TravaRefresh.Release(); }
    }

    public async Task<Resposta> LogoutAsync(string motivo = "usuario", bool manterSenhaSalva = false)
    {
        var contexto = SessaoLocal.Capturar();
        var r = await PostAsync("/auth/logout", new { motivo }, origem: contexto).ConfigureAwait(false);
        // The local session is cleared whatever the server answered, but only if the context is
        // unchanged.
        SessaoLocal.AplicarSeAtual(contexto, () => SessaoLocal.Limpar(manterSenhaSalva));
        return r;
    }

    /// <summary>
    /// Prova de vida, com a posição de sincronização do espaço
    /// (<see cref="Sincronizacao.CursorAtual"/>).
    /// </summary>
    public Task<Resposta> HeartbeatAsync() => PostAsync("/sessao/heartbeat",
        new { desde = Sincronizacao.CursorAtual });

    /// <summary>Posição atual da conta.</summary>
    public Task<Resposta> ContaAsync() => GetAsync("/conta");

    /// <summary>Versão do servidor; não exige sessão.</summary>
    public Task<Resposta> VersaoAsync() => GetAsync("/versao", autenticado: false);

    /// <summary>Os aparelhos da conta.</summary>
    public Task<Resposta> DispositivosAsync() => GetAsync("/dispositivos");

    /// <summary>A licença da conta.</summary>
    public Task<Resposta> LicencaAsync() => GetAsync("/licenca");

    public Task<Resposta> DefinirApelidoAsync(int dispositivoId, string apelido)
        => PostAsync("/dispositivos/apelido", new { dispositivo_id = dispositivoId, apelido });

    /// <summary>Os espaços de publicação da conta.</summary>
    public Task<Resposta> EspacosAsync() => GetAsync("/espacos");

    public Task<Resposta> VincularEspacoAsync(long espacoId, bool assumir) =>
        VincularEspacoAsync(espacoId, assumir, null);

    /// <summary>Com <paramref name="origem"/>, a resposta vale só para o contexto informado.</summary>
    public Task<Resposta> VincularEspacoAsync(long espacoId, bool assumir, SessaoLocal.Contexto? origem) =>
        PostAsync("/espacos/vincular", new { espaco_id = espacoId, assumir }, origem: origem);

    public Task<Resposta> CriarEspacoAsync(string nome) => CriarEspacoAsync(nome, null);

    /// <summary>Com <paramref name="origem"/>, a resposta vale só para o contexto informado.</summary>
    public Task<Resposta> CriarEspacoAsync(string nome, SessaoLocal.Contexto? origem) =>
        PostAsync("/espacos/criar", new { nome }, origem: origem);

    /// <summary>
    /// Sincronização delta: mudanças desde o cursor. Com <paramref name="origem"/>, a resposta
    /// vale só para o contexto informado.
    /// </summary>
    public Task<Resposta> SincronizarBaixarAsync(string desdeIso, SessaoLocal.Contexto? origem = null) =>
        GetAsync("/sync" + (string.IsNullOrEmpty(desdeIso)
            ? "" : "?desde=" + Uri.EscapeDataString(desdeIso)), origem: origem);

    public Task<Resposta> SincronizarEnviarAsync(object lote, SessaoLocal.Contexto? origem = null) =>
        PostAsync("/sync", lote, origem: origem);

    /// <summary>Backup: envia as falas ao servidor.</summary>
    public Task<Resposta> HistoricoAsync(System.Collections.Generic.IEnumerable<object> itens) =>
        PostAsync("/historico", new { itens });

    public EstadoComunicacao Comunicacao { get; } = new();
}

// ------------------------------------------------------------------ tipos

/// <summary>Uma voz disponível, já junto da categoria e do idioma a que pertence.</summary>
public sealed class VozSia
{
    public string Id { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Descricao { get; set; } = "";
    public string Categoria { get; set; } = "";
    public string Idioma { get; set; } = "";
    public System.Collections.Generic.List<string> Categorias { get; set; } = new();
    public string Acesso { get; set; } = "";
    public string PreviewUrl { get; set; } = "";
}

/// <summary>O quanto a conta ainda pode gerar.</summary>
public sealed class QuotaVozSia
{
    public bool Ok { get; set; }
    public bool Habilitado { get; set; }
    public int Quota { get; set; }
    public int Usado { get; set; }
    public int Restante { get; set; }
    public string Erro { get; set; } = "";
    public string Periodo { get; set; } = "";
    public string PlanoNome { get; set; } = "";
}

/// <summary>O que chegou da geração de voz.</summary>
public sealed class GeracaoSia
{
    public bool Ok { get; set; }
    public long Id { get; set; }
    public string HistoryItemId { get; set; } = "";
    public long? Bytes { get; set; }
    public bool Cache { get; set; }
    public string Erro { get; set; } = "";
}

/// <summary>A lista de vozes do servidor, já no formato que as telas usam.</summary>
public sealed class VozesSia
{
    public bool Ok { get; set; }
    public string Erro { get; set; } = "";
    public System.Collections.Generic.List<VozSia> Vozes { get; set; } = new();
}
