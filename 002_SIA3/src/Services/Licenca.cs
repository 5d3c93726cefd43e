using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;

namespace SIA3.Services;

/// <summary>
/// Estado da licença desta conta no servidor. Serve para duas coisas
/// diferentes: mostrar um recado de cobrança na barra e, com a conta já
/// conferida, dizer o que a conta pode usar.
///
/// Uma resposta sem conexão, com erro do servidor ou com a sessão encerrada
/// não apaga o estado anterior nem autoriza nada.
/// O valor de retorno de uma consulta diz apenas se A RESPOSTA foi
/// interpretada. Quem quer saber o que a licença decidiu lê Permitido e
/// Bloqueado, atualizados quando a resposta traz o campo permitido, tanto na
/// verificação de fundo de 15 em 15 minutos quanto em Interpretar.
/// </summary>
public sealed class Licenca
{
    /// <summary>
    /// The same value is both the first delay and the period, so the first background check runs 15
    /// minutes after Iniciar, not at once.
    /// </summary>
    public static readonly TimeSpan Intervalo = TimeSpan.FromMinutes(15);

    private readonly object _trava = new object();
    private readonly SiaApi _api;
    private System.Threading.Timer? _timer;
    private TaskCompletionSource<bool>? _emVoo;
    private SessaoLocal.Contexto? _origemEmVoo;
    private SessaoLocal.Contexto _contextoEstado;
    /// <summary>
    /// Raised on every forget. A reply whose captured generation no longer matches is discarded,
    /// and its task ends with false.
    /// </summary>
    private long _geracao;
    private bool _rotaAusente;
    /// <summary>
    /// Stopwatch timestamp of when the current query asked the server. Zero means none is pending.
    /// </summary>
    private long _inicioConsulta;

    /// <summary>
    /// Starts true so nothing is blocked before the server has answered.
    /// </summary>
    private bool _permitido = true;
    public bool Permitido => _permitido;
    public string Mensagem { get; private set; } = "";
    public string Motivo { get; private set; } = "";
    public string Plano { get; private set; } = "";
    public string PlanoNome { get; private set; } = "";
    public string EstadoAssinatura { get; private set; } = "";
    public string EstadoFinanceiro { get; private set; } = "";
    public string ExpiraEm { get; private set; } = "";
    /// <summary>
    /// Quantos computadores esta conta pode ter na licença, e quantos estão
    /// registrados neste momento. Chegam na mesma resposta do servidor.
    /// </summary>
    public int ComputadoresLimite { get; private set; } = -1;
    public int ComputadoresEmUso { get; private set; } = -1;

    /// <summary>
    /// Nome de exibição do espaço reservado da conta e contagem de espaços.
    /// São lidos a cada resposta interpretada; se o campo vier ausente, o
    /// valor volta ao vazio (nome "" e contagens -1).
    /// </summary>
    public string EspacoNome { get; private set; } = "";
    public int EspacosLimite { get; private set; } = -1;
    public int EspacosEmUso { get; private set; } = -1;
    /// <summary>
    /// Becomes true only after a reply with a boolean permitido was accepted. It goes back to false
    /// when the account or session changes.
    /// </summary>
    public bool Conhecida { get; private set; }
    public bool EspacoInformado { get; private set; }
    public long EspacoId { get; private set; }
    public long ConsultaIniciadaEm { get; private set; }
    public bool? AudioAnexado { get; private set; }
    public bool? AiVoiceEnabled { get; private set; }
    public int AiVoiceQuota { get; private set; }
    public int AiVoiceUsed { get; private set; }
    public int AiVoiceRemaining { get; private set; }
    public bool? SosEnabled { get; private set; }
    public bool? PlaylistEnabled { get; private set; }
    public IReadOnlyList<string> AudioAnexadoPlanos { get; private set; } = Array.Empty<string>();
    public DateTime? ConferidaEm { get; private set; }
    /// <summary>
    /// É verdade somente depois que o servidor respondeu e permitido veio FALSO. Antes
    /// disso, e quando a rota não existe ou o servidor saiu do ar, ninguém
    /// fica trancado na licença.
    /// </summary>
    public bool Bloqueado => Conhecida && !_permitido;
    /// <summary>
    /// A reply with motivo "ok" never shows a billing note, even when it brings a message.
    /// </summary>
    public bool TemRecado => Conhecida && _permitido
        && !string.IsNullOrWhiteSpace(Mensagem) && Motivo != "ok";
    /// <summary>
    /// O texto que a tela de bloqueio mostra ao usuário. Quando o servidor não
    /// manda texto (manda motivo=cliente_nao_cadastrado, por exemplo) não sobra nada
    /// além de um valor técnico, e cair nele na caixa faria o bloqueio
    /// parecer erro de sistema em vez de conta a regularizar.
    /// </summary>
    public string MensagemParaTela => string.IsNullOrWhiteSpace(Mensagem)
        ? "O servidor não autorizou o uso do SIA nesta conta agora. "
            + "Entre em assinaturas.example, em Minha conta, para ver a situação da sua assinatura."
        : Mensagem;
    public event Action? Mudou;

    public Licenca(SiaApi api)
    {
        _api = api;
        _contextoEstado = SessaoLocal.Capturar();
        Database.ContaTrocada += Esquecer;
        SessaoLocal.Mudou += ReconciliarSessao;
    }

    public void Iniciar()
    {
        // Disposing any previous timer first keeps a second Iniciar from leaving two timers
        // polling.
        Parar();
        _timer = new System.Threading.Timer(async _ =>
        {
            await ConsultarAsync().ConfigureAwait(false);
        }, null, Intervalo, Intervalo);
    }

    public void Parar()
    {
        try { _timer?.Dispose(); } catch { }
        _timer = null;
    }

    public void Esquecer()
    {
        var contexto = SessaoLocal.Capturar();
        // Runs only while the captured session is still current. Otherwise nothing is reset and
        // Mudou is not raised.
        if (!SessaoLocal.AplicarSeAtual(contexto, () =>
        {
            lock (_trava)
            {
                EsquecerEstado();
                _contextoEstado = contexto;
            }
        }))
        {
            return;
        }
        // Raised outside the lock so handlers that read the properties or start a query do not run
        // holding _trava.
        Disparar();
    }

    private void ReconciliarSessao()
    {
        var contexto = SessaoLocal.Capturar();
        bool mudou = false;
        SessaoLocal.AplicarSeAtual(contexto, () =>
        {
            lock (_trava)
            {
                mudou = ReconciliarContexto(contexto);
            }
        });
        if (mudou) Disparar();
    }

    private bool ReconciliarContexto(SessaoLocal.Contexto contexto)
    {
        // Same account and same session generation: the state still belongs to this session and is
        // kept.
        if (_contextoEstado.Conta == contexto.Conta && _contextoEstado.Geracao == contexto.Geracao)
            return false;
        EsquecerEstado();
        _contextoEstado = contexto;
        return true;
    }

    private void EsquecerEstado()
    {
        // Makes any query already running stale, so its reply cannot repopulate the cleared state.
        _geracao++;
        // Callers waiting on the old query are released with false instead of hanging.
        _emVoo?.TrySetResult(false);
        _emVoo = null;
        _origemEmVoo = null;
        _inicioConsulta = 0;
        Conhecida = false;
        _permitido = true;
        Mensagem = Motivo = Plano = PlanoNome = EstadoAssinatura = EstadoFinanceiro = ExpiraEm = "";
        ComputadoresLimite = ComputadoresEmUso = -1;
        EspacoInformado = false;
        EspacoId = 0;
        EspacoNome = "";
        EspacosLimite = EspacosEmUso = -1;
        AudioAnexado = null;
        AudioAnexadoPlanos = Array.Empty<string>();
        AiVoiceEnabled = null;
        AiVoiceQuota = 0;
        AiVoiceUsed = 0;
        AiVoiceRemaining = 0;
        SosEnabled = null;
        PlaylistEnabled = null;
        ConsultaIniciadaEm = 0;
        ConferidaEm = null;
        // Cleared so the first reply for the new session is always logged.
        _ultimoRegistro = "";
        _rotaAusente = false;
    }

    private void Disparar()
    {
        // A throwing handler stops the remaining handlers, but its exception never reaches the
        // query or the session code.
        try { Mudou?.Invoke(); } catch { }
    }

    public Task<bool> ConsultarAsync()
    {
        var contexto = SessaoLocal.Capturar();
        return Coalescer(geracao => PerguntarAoServidorAsync(geracao, contexto), contexto);
    }

    private async Task<bool> PerguntarAoServidorAsync(long geracao, SessaoLocal.Contexto contexto)
    {
        // The session was replaced before the call, so the server is not asked.
        if (!contexto.Atual) return false;
        // Taken before the await so ConsultaIniciadaEm marks when the question was asked, not when
        // the answer arrived.
        var inicio = Stopwatch.GetTimestamp();
        var resposta = await _api.LicencaAsync().ConfigureAwait(false);
        bool interpretou = false;
        SessaoLocal.AplicarSeAtual(contexto, () =>
        {
            lock (_trava)
            {
                // State was forgotten during the await, so this reply belongs to a previous
                // session and is dropped.
                if (geracao != _geracao) return;
                _inicioConsulta = inicio;
                interpretou = InterpretarEstado(resposta);
            }
        });
        if (interpretou) Disparar();
        return interpretou;
    }

    /// <summary>
    /// Roda o trabalho dado sem repetir uma consulta que já está em andamento
    /// para a mesma sessão: quem chama nesse intervalo recebe a mesma tarefa.
    /// Se a sessão mudou, a tarefa anterior é encerrada com falso.
    /// </summary>
    public Task<bool> Coalescer(Func<Task<bool>> trabalho)
        => Coalescer(_ => trabalho(), SessaoLocal.Capturar());

    /// <summary>
    /// Concurrent calls for the same account and generation share one task. A call from another
    /// session replaces the pending one, which then ends with false.
    /// </summary>
    private Task<bool> Coalescer(Func<long, Task<bool>> trabalho, SessaoLocal.Contexto contexto)
    {
        TaskCompletionSource<bool>? meu = null;
        Task<bool>? compartilhada = null;
        long geracao = 0;
        bool mudouContexto = false;
        if (!SessaoLocal.AplicarSeAtual(contexto, () =>
        {
            lock (_trava)
            {
                // Reconciling first clears state from another session before deciding whether the
                // pending query can be shared.
                mudouContexto = ReconciliarContexto(contexto);
                if (_emVoo != null && _origemEmVoo is { } origem
                    && origem.Conta == contexto.Conta && origem.Geracao == contexto.Geracao)
                {
                    compartilhada = _emVoo.Task;
                    return;
                }
                // A pending query from another session is released with false before being
                // replaced.
                _emVoo?.TrySetResult(false);
                meu = _emVoo = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                _origemEmVoo = contexto;
                geracao = _geracao;
            }
        }))
        {
            // Session no longer current: no work is started and the caller gets false.
            return Task.FromResult(false);
        }
        if (compartilhada != null)
        {
            if (mudouContexto) Disparar();
            return compartilhada;
        }
        // Not awaited. ExecutarAsync catches every exception, so the discarded task never faults.
        _ = ExecutarAsync(() => trabalho(geracao)!, meu!, geracao);
        if (mudouContexto) Disparar();
        return meu!.Task;
    }

    private async Task ExecutarAsync(Func<Task<bool>> trabalho, TaskCompletionSource<bool> meu, long geracao)
    {
        bool resultado = false;
        try
        {
            resultado = await trabalho().ConfigureAwait(false);
        }
        catch
        {
            resultado = false;
        }
        finally
        {
            lock (_trava)
            {
                // Cleared only if the slot still holds this query. A newer query may already have
                // taken it.
                if (ReferenceEquals(_emVoo, meu))
                {
                    _emVoo = null;
                    _origemEmVoo = null;
                }
                // True only when the work succeeded and no forget happened meanwhile.
                meu.TrySetResult(geracao == _geracao && resultado);
            }
        }
    }

    public bool Interpretar(Resposta r)
    {
        bool interpretou;
        // Public entry for a reply obtained elsewhere. The same acceptance rules apply, without a
        // generation check.
        lock (_trava) interpretou = InterpretarEstado(r);
        if (interpretou) Disparar();
        return interpretou;
    }

    private bool InterpretarEstado(Resposta r)
    {
        try
        {
            if (r is null) return false;
            // These codes return false without touching the current state.
            if (r.Codigo == "sessao_encerrada" || r.Codigo == "dispositivo_revogado" ||
                r.Codigo == "conta_bloqueada" || r.Codigo == "versao_incompativel")
                return false;
            // Logged once. The flag is reset by the next accepted reply or by a forget, so a later
            // 404 is logged again.
            if (r.Status == 404 || r.Codigo == "rota_desconhecida")
            {
                // O servidor ainda não tem a rota nova. Nada muda.
                if (!_rotaAusente)
                {
                    _rotaAusente = true;
                    RegistrarNoLog("servidor sem a rota /licenca (404) — nada é bloqueado por isso");
                }
                return false;
            }
            // No connection or a 5xx keeps the previous decision in place.
            if (r.SemConexao || r.Status >= 500) return false;

            // Sem o campo booleano a resposta não serve.
            var permitidoBruto = r.Campo("permitido");
            // Only a JSON true or false is accepted here. Unlike the other booleans, 0 or 1 makes
            // the whole reply unusable.
            if (permitidoBruto is not { ValueKind: JsonValueKind.True or JsonValueKind.False })
                return false;

            _rotaAusente = false;
            _permitido = permitidoBruto.Value.ValueKind == JsonValueKind.True;
            // Every field is overwritten. A missing string becomes "" and a missing number becomes
            // -1, so nothing carries over from the previous reply.
            Plano = Texto(r, "plano");
            PlanoNome = Texto(r, "plano_nome");
            EstadoAssinatura = Texto(r, "assinatura");
            EstadoFinanceiro = Texto(r, "financeiro");
            ExpiraEm = Texto(r, "expira_em");
            Motivo = Texto(r, "motivo");
            Mensagem = Texto(r, "mensagem");
            ComputadoresLimite = Inteiro(r, "computadores_limite");
            ComputadoresEmUso = Inteiro(r, "computadores_em_uso");
            LerEspaco(r);
            EspacosLimite = Inteiro(r, "espacos_limite");
            EspacosEmUso = Inteiro(r, "espacos_em_uso");
            LerAudioAnexado(r);
            LerAiVoice(r);
            // Falls back to the current time when no query start was recorded, as when Interpretar
            // is called directly.
            ConsultaIniciadaEm = _inicioConsulta > 0 ? _inicioConsulta : Stopwatch.GetTimestamp();
            _inicioConsulta = 0;
            Conhecida = true;
            // Só aqui, depois do servidor ter respondido de verdade. Uma falha
            // de rede ou o 404 não chegam a este ponto e, portanto, não
            // preenchem nada.
            ConferidaEm = DateTime.Now;
            RegistrarMudanca();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Lê o objeto espaco, quando a resposta traz um. Um null explícito conta
    /// como informado, sem espaço; a ausência do campo não informa nada.
    /// </summary>
    private void LerEspaco(Resposta r)
    {
        // Reset first so a reply without espaco clears the previous space.
        EspacoInformado = false;
        EspacoId = 0;
        EspacoNome = "";
        var caminhos = r.Campo("espaco");
        if (caminhos is null) return;
        if (caminhos.Value.ValueKind == JsonValueKind.Null)
        {
            EspacoInformado = true;
            return;
        }
        // An object whose id is missing, not an integer, or not above zero leaves the space not
        // informed. For example, {"id":0} informs nothing.
        if (caminhos.Value.ValueKind != JsonValueKind.Object) return;
        if (caminhos.Value.TryGetProperty("id", out var idElemento)
            && idElemento.ValueKind == JsonValueKind.Number
            && idElemento.TryGetInt64(out var id)
            && id > 0)
        {
            EspacoInformado = true;
            EspacoId = id;
            EspacoNome = caminhos.Value.TryGetProperty("nome", out var nomeElemento)
                && nomeElemento.ValueKind == JsonValueKind.String
                    ? nomeElemento.GetString() ?? "" : "";
        }
    }

    /// <summary>
    /// Lê audio_anexado, que é um dos limites do espaço. Tanto em bool quanto em
    /// 0/1, como os outros campos booleanos deste JSON.
    /// </summary>
    private void LerAudioAnexado(Resposta r)
    {
        // Any other value, such as 2 or "1", leaves the flag null.
        AudioAnexado = null;
        AudioAnexadoPlanos = Array.Empty<string>();
        var crudo = r.Campo("audio_anexado");
        if (crudo != null)
        {
            if (crudo.Value.ValueKind == JsonValueKind.True) AudioAnexado = true;
            else if (crudo.Value.ValueKind == JsonValueKind.False) AudioAnexado = false;
            else if (crudo.Value.ValueKind == JsonValueKind.Number && crudo.Value.TryGetInt32(out var n)
                     && (n == 0 || n == 1)) AudioAnexado = n == 1;
        }

        var planos = r.Campo("audio_anexado_planos");
        if (planos != null && planos.Value.ValueKind == JsonValueKind.Array)
        {
            var lista = new List<string>();
            foreach (var item in planos.Value.EnumerateArray())
                if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                    lista.Add(item.GetString()!.Trim());
            // Entries are trimmed. Blanks and non-strings are dropped. A missing or non-array
            // field leaves the list empty.
            AudioAnexadoPlanos = lista;
        }
    }

    /// <summary>
    /// Lê os recursos de voz por IA, SOS e playlist da resposta. O objeto
    /// capabilities tem prioridade; se ele não vier, os campos são lidos da
    /// raiz da resposta.
    /// </summary>
    private void LerAiVoice(Resposta r)
    {
        AiVoiceEnabled = null;
        AiVoiceQuota = 0;
        AiVoiceUsed = 0;
        AiVoiceRemaining = 0;
        SosEnabled = null;
        PlaylistEnabled = null;

        JsonElement? fonte = null;
        var capabilities = r.Campo("capabilities");
        // Once capabilities is an object, keys it lacks are not looked up at the root.
        if (capabilities is { ValueKind: JsonValueKind.Object }) fonte = capabilities;
        else if (r.Dados.ValueKind == JsonValueKind.Object) fonte = r.Dados;
        if (fonte is not { } objeto) return;

        SosEnabled = BooleanoCapability(objeto, "sos_enabled");
        PlaylistEnabled = BooleanoCapability(objeto, "custom_playlist_enabled");
        if (objeto.TryGetProperty("ai_voice_enabled", out var enabled))
        {
            if (enabled.ValueKind == JsonValueKind.True) AiVoiceEnabled = true;
            else if (enabled.ValueKind == JsonValueKind.False) AiVoiceEnabled = false;
            else if (enabled.ValueKind == JsonValueKind.Number && enabled.TryGetInt32(out var n)
                && (n == 0 || n == 1)) AiVoiceEnabled = n == 1;
        }
        if (objeto.TryGetProperty("ai_voice_quota", out var quota)
            && quota.ValueKind == JsonValueKind.Number && quota.TryGetInt32(out var q))
            AiVoiceQuota = Math.Max(0, q);
        if (objeto.TryGetProperty("ai_voice_used", out var used)
            && used.ValueKind == JsonValueKind.Number && used.TryGetInt32(out var u))
            AiVoiceUsed = Math.Max(0, u);
        if (objeto.TryGetProperty("ai_voice_remaining", out var remaining)
            && remaining.ValueKind == JsonValueKind.Number && remaining.TryGetInt32(out var restante))
            AiVoiceRemaining = Math.Max(0, restante);
    }

    private static bool? BooleanoCapability(JsonElement objeto, string nome)
    {
        if (!objeto.TryGetProperty(nome, out var valor)) return null;
        if (valor.ValueKind == JsonValueKind.True) return true;
        if (valor.ValueKind == JsonValueKind.False) return false;
        if (valor.ValueKind == JsonValueKind.Number && valor.TryGetInt32(out var n)
            && (n == 0 || n == 1)) return n == 1;
        return null;
    }

    private string _ultimoRegistro = "";

    private void RegistrarMudanca()
    {
        // "—" means no espaco field, "nenhum" means an explicit null, otherwise the id.
        var configuracao = EspacoInformado
                ? (EspacoId <= 0 ? "nenhum" : EspacoId.ToString(CultureInfo.InvariantCulture))
                : "—";
        var configuracaoMudou = configuracao;
        // Computer and space counts are left out of the key, so a change only in those writes no
        // log line.
        var assinatura = $"{_permitido}|{Motivo}|{EstadoAssinatura}|{EstadoFinanceiro}|{Plano}|{ExpiraEm}|{configuracaoMudou}";
        if (assinatura == _ultimoRegistro) return;
        _ultimoRegistro = assinatura;
        RegistrarNoLog($"permitido={_permitido} plano={(Plano == "" ? "—" : Plano)} " +
                       $"motivo={(Motivo == "" ? "—" : Motivo)} " +
                       $"assinatura={(EstadoAssinatura == "" ? "—" : EstadoAssinatura)} " +
                       $"financeiro={(EstadoFinanceiro == "" ? "—" : EstadoFinanceiro)} " +
                       $"expira={(ExpiraEm == "" ? "—" : ExpiraEm)} " +
                       $"computadores={ComputadoresEmUso}/{ComputadoresLimite} " +
                       $"espaco={configuracaoMudou} espacos={EspacosEmUso}/{EspacosLimite}");
    }

    /// <summary>
    /// Escreve em erros.log o que a consulta entendeu. Registrar o que toda
    /// consulta devolveu deixaria o log com uma linha a cada consulta sem
    /// mudança nenhuma; registrar só as mudanças responde a pergunta que
    /// importa, o servidor passou a dizer o que e quando, sem inundar o
    /// arquivo.
    /// </summary>
    private static void RegistrarNoLog(string texto)
    {
        try
        {
            var arquivo = Path.Combine(Database.PastaDados, "erros.log");
            // Past about 1,000,000 bytes the file is emptied before appending, which keeps it from
            // growing without limit.
            if (File.Exists(arquivo) && new FileInfo(arquivo).Length > 1_000_000)
                File.WriteAllText(arquivo, "");
            File.AppendAllText(arquivo,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} licenca: {texto}\n");
        }
        catch { }
    }

    private static string Texto(Resposta r, string campo)
    {
        var e = r.Campo(campo);
        return e != null && e.Value.ValueKind == JsonValueKind.String ? e.Value.GetString() ?? "" : "";
    }

    private static int Inteiro(Resposta r, string campo)
    {
        var e = r.Campo(campo);
        // Missing, fractional or out-of-range values all give -1. For example, 3000000000 gives
        // -1.
        return e != null && e.Value.ValueKind == JsonValueKind.Number && e.Value.TryGetInt32(out var v) ? v : -1;
    }
}
