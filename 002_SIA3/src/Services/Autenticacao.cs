using System;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SIA3.Services;

// Estado de sessão do programa: login, heartbeat periódico e logoff.
public sealed class Autenticacao
{
    // Tempo máximo sem confirmação do servidor antes de encerrar a sessão.
    public static readonly TimeSpan ToleranciaOffline = TimeSpan.FromHours(12);

    /// <summary>
    /// Heartbeat timer. It is null while the session is stopped, and Iniciar always disposes the
    /// previous one first.
    /// </summary>
    private readonly SiaApi _api;
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Set during SairAsync, so a close in the middle of logout finishes with the same reason
    /// instead of starting a fresh logout.
    /// </summary>
    private volatile bool _saidaEmCurso;

    public bool Autenticado { get; private set; }
    public string NomeUsuario { get; private set; } = "";
    public string EmailUsuario { get; private set; } = "";
    public string PlanoRotulo { get; private set; } = "";
    public string AssinaturaAteLabel { get; private set; } = "";
    public int ClienteId { get; private set; }
    public DateTime? AssinaturaExpira { get; private set; }

    // true enquanto o servidor não pode ser alcançado mas a sessão ainda vale dentro da
    // tolerância offline.
    public bool SemConexao { get; private set; }

    public event Action<string>? Encerrada;
    public event Action? Mudou;

    // Último momento em que o servidor confirmou a sessão, no relógio monotônico do
    // sistema (ms); -1 enquanto não houve confirmação. Não persiste entre aberturas.
    private long _ultimoContatoTicks = -1;
    /// <summary>
    /// Time left before an unconfirmed session is dropped. For example, a last confirmation 11 h
    /// ago leaves 1 h.
    /// </summary>
    public TimeSpan RestanteOffline
    {
        get
        {
            // Before any confirmation, nothing remains, so a failure at that point drops the
            // session at once.
            if (_ultimoContatoTicks < 0) return TimeSpan.Zero;
            // TickCount64 is monotonic, so changing the system clock neither extends nor shortens
            // the tolerance.
            TimeSpan r = ToleranciaOffline - TimeSpan.FromMilliseconds(Environment.TickCount64 - _ultimoContatoTicks);
            return r > TimeSpan.Zero ? r : TimeSpan.Zero;
        }
    }

    public Autenticacao(SiaApi api)
    {
        _api = api;
        // Any session loss reported by the API takes the same path as a failed heartbeat.
        _api.SessaoPerdida += msg => Derrubar(msg);
    }

    // Restauração da sessão salva no arranque. Sem conexão, marca SemConexao e devolve false.
    public async Task<bool> RetomarAsync()
    {
        if (!SessaoLocal.TemSessao) return false;
        // A saved session is checked against the server once. Only a successful answer starts the
        // heartbeat.
        Resposta r = await _api.ContaAsync().ConfigureAwait(false);
        if (r.Ok)
        {
            AplicarConta(r);
            Iniciar();
            return true;
        }
        // Offline at startup, the session is not marked authenticated and no timer starts. Only
        // the flag is raised for the interface.
        if (r.SemConexao) { SemConexao = true; Mudou?.Invoke(); return false; }
        return false;
    }

    public async Task<Resposta> EntrarAsync(string email, string senha, bool forcar = false)
    {
        Resposta r = await _api.LoginAsync(email, senha, forcar).ConfigureAwait(false);
        if (!r.Ok) return r;
        AplicarConta(r);
        SessaoLocal.SalvarUsuario(EmailUsuario, NomeUsuario);
        Iniciar();
        return r;
    }

    // Pedido de saída feito pela interface; o subscritor cuida de fechar a janela.
    public event Action? PedirSair;
    public void PedirSaida() => PedirSair?.Invoke();

    // Sincronização antes do logoff: só com retorno positivo a base local pode ser esvaziada.
    public Func<Task<bool>>? SincronizarAntesDeSair { get; set; }

    // Pedido sob demanda de sincronização (p.ex. quando o heartbeat indica pendências).
    public Action? SincronizarAgora { get; set; }

    // Espaço informado pelo servidor na resposta do heartbeat (id, nome).
    public Action<long, string>? EspacoInformado { get; set; }

    /// <summary>
    /// Order matters. Upload first while the session is still valid, then stop the heartbeat, log
    /// out and clear the local session, and only after all that discard or release the account
    /// data.
    /// </summary>
    public async Task SairAsync(string motivo = "usuario")
    {
        _saidaMotivo = motivo;
        _saidaEmCurso = true;
        bool tudoSubiu = false;
        // With no sync hook, everything counts as uploaded. An exception counts as not uploaded,
        // so the local data is kept.
        try { tudoSubiu = SincronizarAntesDeSair == null || await SincronizarAntesDeSair().ConfigureAwait(false); }
        catch { tudoSubiu = false; }
        Parar();
        try { await _api.LogoutAsync(motivo, false).ConfigureAwait(false); } catch { }
        SessaoLocal.Limpar(false);
        _saidaEmCurso = false;
        // Só esvazia os espelhos da conta depois de confirmar o envio E de encerrar a sessão.
        // Se o sync falhar, o banco local continua guardando os dados até a próxima tentativa.
        if (tudoSubiu) Database.DescartarDadosDaConta();
        else Database.SoltarConta();
        ClienteId = 0;
        Autenticado = false;
        Mudou?.Invoke();
    }

    private string _saidaMotivo = "usuario";

    // Última saída antes de fechar o aplicativo. Usa tempo curto porque esperar
    // demais poderia travar o encerramento do Windows.
    public void EncerrarPorFechamento()
    {
        Parar();
        if (_saidaEmCurso)
        {
            // Each wait is capped at 2.5 s so an unreachable server cannot hold up closing the
            // program.
            try { _api.LogoutAsync(_saidaMotivo, false).Wait(TimeSpan.FromSeconds(2.5)); } catch { }
            try { SessaoLocal.Limpar(false); } catch { }
            return;
        }
        try { _api.LogoutAsync("usuario", true).Wait(TimeSpan.FromSeconds(2.5)); } catch { }
        try { SessaoLocal.Limpar(true); } catch { }
    }

    private void AplicarConta(Resposta r)
    {
        JsonElement? u = r.Campo("usuario");
        if (u != null)
        {
            NomeUsuario = u.Value.TryGetProperty("nome", out var n) ? n.GetString() ?? "" : "";
            EmailUsuario = u.Value.TryGetProperty("email", out var em) ? em.GetString() ?? "" : "";
            // O id do servidor liga a base local à conta.
            if (u.Value.TryGetProperty("id", out var d) && d.TryGetInt32(out int cid) && cid > 0)
            {
                ClienteId = cid;
                Database.UsarConta(cid);
            }
        }
        // The labels are reset before the subscription is applied, so a response without it does
        // not leave the previous account's plan on screen.
        AssinaturaAteLabel = "";
        PlanoRotulo = ""; AssinaturaExpira = null;
        AplicarAssinatura(r.Campo("assinatura"));

        // ClienteId and the database switch happen above, before Mudou fires, so listeners already
        // read the new account's data.
        Autenticado = true;
        SemConexao = false;
        // Sessão confirmada agora: o relógio de tolerância offline recomeça aqui.
        _ultimoContatoTicks = Environment.TickCount64;
        Mudou?.Invoke();
    }

    // Vencimento e plano vêm do contrato do servidor; a validade real continua sendo
    // decidida no servidor.
    private void AplicarAssinatura(JsonElement? a)
    {
        if (a == null || a.Value.ValueKind != JsonValueKind.Object) return;
        AssinaturaAteLabel = "";
        if (a.Value.TryGetProperty("plano_rotulo", out var pl) && pl.ValueKind == JsonValueKind.String)
            PlanoRotulo = pl.GetString() ?? "";
        // expira_em is parsed with the current culture and also fills AssinaturaExpira.
        if (a.Value.TryGetProperty("expira_em", out var ei) && ei.ValueKind == JsonValueKind.String
            && DateTime.TryParse(ei.GetString(), out var exp))
        {
            AssinaturaExpira = exp;
            AssinaturaAteLabel = exp.ToString("dd/MM/yyyy");
        }
        // When present, expira_ate (yyyy-MM-dd) overrides the label taken from expira_em, but not
        // AssinaturaExpira.
        if (a.Value.TryGetProperty("expira_ate", out var ea) && ea.ValueKind == JsonValueKind.String
            && DateTime.TryParseExact(ea.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var at))
            AssinaturaAteLabel = at.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
    }

    private void Iniciar()
    {
        Parar();
        // The interval is never less than 30 s, whatever SessaoLocal provides.
        int seg = Math.Max(30, SessaoLocal.HeartbeatSegundos);
        // The first beat comes one interval after login, not immediately. Exceptions cannot leave
        // BaterAsync, so the timer callback never crashes.
        _timer = new System.Threading.Timer(async _ => await BaterAsync().ConfigureAwait(false), null,
            TimeSpan.FromSeconds(seg), TimeSpan.FromSeconds(seg));
    }

    private void Parar()
    {
        try { _timer?.Dispose(); } catch { }
        _timer = null;
    }

    private async Task BaterAsync()
    {
        // A dropped session stops beating, even if a tick was already queued.
        if (!Autenticado) return;
        bool confirmado = false;
        try
        {
            // A success restarts the offline tolerance, clears SemConexao and applies subscription
            // and sync hints.
            Resposta r = await _api.HeartbeatAsync().ConfigureAwait(false);
            if (r.Ok)
            {
                _ultimoContatoTicks = Environment.TickCount64; confirmado = true;
                if (SemConexao)
                {
                    SemConexao = false;
                    Mudou?.Invoke();
                }
                AplicarAssinatura(r.Campo("assinatura"));
                // O servidor indica no heartbeat quando há pendências a sincronizar.
                JsonElement? syncPendente = r.Campo("sync_pendente");
                if (syncPendente != null && syncPendente.Value.ValueKind == JsonValueKind.True)
                {
                    try { SincronizarAgora?.Invoke(); } catch { }
                }
                // Espaço atual informado na resposta do heartbeat; o subscritor filtra o
                // repetido e só age na mudança.
                JsonElement? esp = r.Campo("espaco");
                if (esp != null && esp.Value.ValueKind == JsonValueKind.Object)
                {
                    long eid = 0; string enome = "";
                    if (esp.Value.TryGetProperty("id", out var eidEl)) eidEl.TryGetInt64(out eid);
                    if (esp.Value.TryGetProperty("nome", out var enomeEl) && enomeEl.ValueKind == JsonValueKind.String)
                        enome = enomeEl.GetString() ?? "";
                    if (eid > 0)
                    {
                        try { EspacoInformado?.Invoke(eid, enome); } catch { }
                    }
                }
            }
            else if (Autenticado)
            {
                // A computer with no space chosen keeps playing its stored programme until the
                // offline tolerance runs out.
                if (r.Codigo == "espaco_nao_escolhido")
                {
                    // Só derruba quando a tolerância offline já acabou; até lá o cliente
                    // continua tocando o que já tem armazenado.
                    if (RestanteOffline == TimeSpan.Zero)
                        Derrubar("Este computador ainda não está em nenhum espaço da conta. Entre novamente e escolha o espaço para o SIA voltar a tocar aqui.");
                }
                else if (r.Codigo == "assinatura_vencida" || r.Codigo == "sem_assinatura"
                         || r.Codigo == "conta_bloqueada"
                         || (r.Status == 402 && r.Codigo != "" && r.Codigo != "resposta_invalida"))
                {
                    // Subscription or account refusals drop the session at once, using the
                    // server's message when there is one.
                    Derrubar(string.IsNullOrWhiteSpace(r.Mensagem)
                        ? "O servidor não autorizou o uso do SIA nesta conta. Entre novamente para ver o motivo."
                        : r.Mensagem);
                }
                else if (r.Codigo == "token_invalido" || r.Codigo == "sem_token" || r.Codigo == "refresh_invalido")
                {
                    Derrubar(string.IsNullOrWhiteSpace(r.Mensagem)
                        ? "Sua sessão expirou. Faça login novamente para continuar."
                        : r.Mensagem);
                }
                else
                {
                    // Falha transitória (rede, timeout): só encerra se o servidor ficar sem
                    // confirmar a sessão por toda a tolerância offline.
                    NaoConfirmado(r.SemConexao);
                }
            }
        }
        catch (Exception) // rede/IO: nunca deixa exceção escapar do timer
        {
            // Only an exception before confirmation counts as unconfirmed. An error after a
            // successful beat does not.
            try { if (!confirmado && Autenticado) NaoConfirmado(false); } catch (Exception) { }
        }
    }

    private void NaoConfirmado(bool semRede)
    {
        if (!SemConexao) { SemConexao = true; Mudou?.Invoke(); }
        // Drops the session only once the tolerance is exhausted. Until then, SemConexao just
        // tells the interface.
        if (RestanteOffline == TimeSpan.Zero)
            Derrubar(semRede
                ? "Sem conexão com o servidor há muito tempo. Entre novamente para continuar usando o SIA."
                : "O servidor não confirmou esta sessão há muito tempo. Entre novamente para continuar usando o SIA.");
    }

    /// <summary>
    /// Stops the heartbeat first, so no later tick can act on a dropped session.
    /// </summary>
    private void Derrubar(string mensagem)
    {
        Parar();
        Autenticado = false;
        Encerrada?.Invoke(mensagem);
        Mudou?.Invoke();
    }
}
