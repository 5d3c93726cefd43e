namespace SIA3.Services;

// Estado operacional da conexão com o servidor. Observável: a interface reage a
// mudanças para informar a checagem, a última comunicação confirmada e o
// progresso de sincronização, sem bloquear a navegação.
//
// Os resultados são atribuídos por ordem de recolhimento, nunca pela chegada ao
// retorno: um resultado mais antigo não desfaz o mais recente.
public sealed class EstadoComunicacao {
    // Trava única sobre consultas, sincronização, geração e contador de
    // sequência: a ordem de recolhimento é global.
    private readonly object _trava = new();
    /// <summary>
    /// Sequence numbers of queries still in flight. "Checando" stays true while any remains.
    /// </summary>
    private readonly HashSet<long> _consultas = new();
    /// <summary>
    /// Shared by queries and sync cycles and never reset, so numbers from an old context can't
    /// match new ones. Numbering starts at 1, which leaves 0 to mean "not registered".
    /// </summary>
    private long _sequencia;
    private long _ultimoResultado;
    private long _ciclo;
    /// <summary>
    /// Starts at -1 so that a context with generation 0 still counts as a change the first time it
    /// is seen.
    /// </summary>
    private long _geracao = -1;
    private int _conta;

    // Estado de consulta vigente para a conta. Inicia sem verificação e passa a
    // confirmada, sem conexão, sessão recusada ou falha.
    private ResultadoConsulta _resultado;
    private DateTimeOffset? _ultimaComunicacao;
    private DateTimeOffset? _ultimaSincronizacao;
    private bool _sincronizacaoPendente;

    public event Action? Mudou;

    // O retrato de leitura captura o contexto da sessão sob a trava de
    // identidade e reinicia o estado quando o contexto mudou.
    public Retrato Atual {
        get {
            lock (SessaoLocal.TravaIdentidade)
            {
                var c = SessaoLocal.Capturar();
                lock (_trava)
                {
                    GarantirContexto(c);
                    return new Retrato(
                        Checando: _consultas.Count > 0,
                        Resultado: _resultado,
                        UltimaComunicacao: _ultimaComunicacao,
                        Sincronizando: _ciclo != 0,
                        UltimaSincronizacao: _ultimaSincronizacao,
                        SincronizacaoPendente: _sincronizacaoPendente);
                }
            }
        }
    }

    /// <summary>
    /// On any change of generation or account, all state is dropped. Queries started under the old
    /// context are no longer in _consultas, so their ConcluirConsulta removes nothing and is
    /// ignored.
    /// </summary>
    private void GarantirContexto(SessaoLocal.Contexto contexto)
    {
        if (_geracao == contexto.Geracao && _conta == contexto.Conta) return;
        _geracao = contexto.Geracao;
        _conta = contexto.Conta;
        _consultas.Clear();
        _ultimoResultado = 0;
        _ciclo = 0;
        _resultado = ResultadoConsulta.NaoVerificada;
        _ultimaComunicacao = _ultimaSincronizacao = null;
        _sincronizacaoPendente = false;
    }

    /// <summary>
    /// The effect runs under _trava only while the context is still current. Mudou is raised after
    /// the lock is released, and only when the effect was applied.
    /// </summary>
    private void Alterar(SessaoLocal.Contexto contexto, Action efeito)
    {
        var acionar = SessaoLocal.AplicarSeAtual(contexto, () =>
        {
            lock (_trava)
            {
                GarantirContexto(contexto);
                efeito();
            }
        });
        if (!acionar) return;
        try
        {
            Mudou?.Invoke();
        }
        catch
        {
            // Uma assinatura da interface que falha não anula o estado do
            // servidor.
        }
    }

    /// <summary>
    /// Returns 0 when the context is stale. ConcluirConsulta treats 0 as nothing to conclude.
    /// </summary>
    internal long IniciarConsulta(SessaoLocal.Contexto contexto)
    {
        long s = 0;
        Alterar(contexto, () =>
        {
            _consultas.Add(s = ++_sequencia);
        });
        return s;
    }

    internal void ConcluirConsulta(SessaoLocal.Contexto contexto, long sequencia,
                                   Resposta resposta)
    {
        if (sequencia == 0) return;
        Alterar(contexto, () =>
        {
            // The sequence is removed before the age check, so a late result still clears
            // "Checando" even when it is discarded. For example, if query 5 ends after query 7, it
            // does not overwrite 7's result.
            if (!_consultas.Remove(sequencia) || sequencia < _ultimoResultado) return;
            _ultimoResultado = sequencia;
            // A null response, which happens when the send threw, falls through to Falha.
            _resultado = resposta?.SemConexao == true ? ResultadoConsulta.SemConexao
                       : resposta?.Status == 401 ? ResultadoConsulta.SessaoRecusada
                       : resposta?.Ok == true && resposta.Status >= 200 && resposta.Status < 300
                           ? ResultadoConsulta.Confirmada
                           : ResultadoConsulta.Falha;
            // Only a confirmed result updates the last-communication time. Failures keep the
            // previous time.
            if (_resultado == ResultadoConsulta.Confirmada)
                _ultimaComunicacao = DateTimeOffset.UtcNow;
        });
    }

    internal long IniciarSincronizacao(SessaoLocal.Contexto contexto)
    {
        long c = 0;
        // A new cycle replaces any running one. The older cycle's conclusion then fails the match
        // below and is ignored.
        Alterar(contexto, () => _ciclo = c = ++_sequencia);
        return c;
    }

    internal void ConcluirSincronizacao(SessaoLocal.Contexto contexto, long ciclo,
                                        bool completa)
    {
        if (ciclo == 0) return;
        Alterar(contexto, () =>
        {
            if (_ciclo != ciclo) return;
            _ciclo = 0;
            // An incomplete cycle sets the pending flag and keeps the previous sync time.
            _sincronizacaoPendente = !completa;
            if (completa) _ultimaSincronizacao = DateTimeOffset.UtcNow;
        });
    }

    public enum ResultadoConsulta
    {
        NaoVerificada,
        Confirmada,
        SemConexao,
        SessaoRecusada,
        Falha,
    }

    // Retrato imutável publicado à interface.
    public sealed record Retrato(
        bool Checando,
        ResultadoConsulta Resultado,
        DateTimeOffset? UltimaComunicacao,
        bool Sincronizando,
        DateTimeOffset? UltimaSincronizacao,
        bool SincronizacaoPendente);
}
