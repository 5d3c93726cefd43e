using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace SIA3.Services;

/// <summary>
/// O computador e o espaço onde a licença o colocou. O espaço é da CONTA: várias
/// estações de rádio cadastradas na mesma conta aparecem para este computador, que pode
/// escolher qualquer uma ou criar outra na hora. O espaço escolhido é informado à
/// sincronização e amarra o que este computador toca e registra.
///
/// Quem decide se a escolha é obrigatória é a LICENÇA (espaco_id informado ou não) e a
/// resposta espaco_nao_escolhido do servidor. Nada local se APAGA SOZINHO: trocar de espaço
/// só zera o cursor da descida do espaço novo, e a próxima descida vem inteira.
/// </summary>
public sealed class Estacao
{
    public const int NomeMaximo = 120;

    private readonly SiaApi _api;
    private readonly Licenca _lic;
    private readonly Sincronizacao _sync;
    private static Estacao? _atual;

    public Estacao(SiaApi api, Licenca lic, Sincronizacao sync)
    {
        _api = api;
        _lic = lic;
        _sync = sync;
        // On an account switch, Esquecer clears the computer list and the whole space state.
        Database.ContaTrocada += Esquecer;
        // O servidor recusou por falta de espaço escolhido: a escolha vira obrigatória.
        _api.EspacoNaoEscolhido += RegistrarEvidencia;
        // A licença autenticada é quem CORRIGE a escolha — no espaço informado e no "não está
        // em nenhum". A Licenca segue sem conhecer a Estacao.
        _lic.Mudou += AplicarLicenca;
        // The static PedirTrocaDeEspaco uses the instance constructed most recently.
        _atual = this;
    }

    // ---------------------------------------------------------------- fonte única de verdade

    private readonly object _travaEspaco = new();
    /// <summary>
    /// Stopwatch tick at which the last accepted state change started. RegistrarEvidencia and
    /// AplicarLicenca drop any input whose start tick is not strictly later than this one. Their
    /// inicio must therefore also come from Stopwatch.GetTimestamp, or it is compared on the wrong
    /// scale.
    /// </summary>
    private long _instanteEstado;
    private long _espacoId;

    /// <summary>Mensagem do servidor explicando o espaco_nao_escolhido — vazia fora da escolha
    /// obrigatória.</summary>
    public string MensagemServidor { get; private set; } = "";

    public List<Espaco> Espacos { get; private set; } = new List<Espaco>();

    public int EspacosLimite { get; private set; } = -1;

    public int EspacosEmUso { get; private set; } = -1;

    public string ErroEspacos { get; private set; } = "";

    /// <summary>O servidor respondeu espaco_nao_escolhido: a escolha vira OBRIGATÓRIA e o
    /// espaço deste computador é zerado. Respostas que pediram antes da última aplicada são
    /// ignoradas.</summary>
    public void RegistrarEvidencia(string mensagem, long inicio)
    {
        bool novo, mudou;
        lock (_travaEspaco)
        {
            // A resposta aplicada por último é a última que foi feita: a que terminou depois
            // mas pediu antes não escurece nem reabre a escolha.
            if (inicio <= _instanteEstado)
            {
                return;
            }

            _instanteEstado = inicio;
            novo = !EspacoObrigatorio;
            // Disparar only fires when something the window shows changes: entering the mandatory
            // state, closing an open switch, or a new message. A repeated identical answer only
            // moves the mark.
            mudou = novo || TrocaAberta || MensagemServidor != (mensagem ?? "");
            // A fonte única de verdade: da escolha obrigatória para baixo, NADA considera o
            // espaço deste computador "escolhido".
            EspacoObrigatorio = true;
            TrocaAberta = false;
            MensagemServidor = mensagem ?? "";
            _espacoId = 0;
            _espacoNome = "";
            InformarSync();
        }
        // The log write and the event run outside the lock, so file I/O and event handlers never
        // hold _travaEspaco.
        if (novo)
        {
            RegistrarNoLog("o servidor respondeu espaco_nao_escolhido: este computador não toca nada até escolher um espaço (nada local foi apagado)");
        }
        if (mudou)
        {
            Disparar();
        }
    }

    /// <summary>A licença SABE o espaço deste computador: o id que ela traz é quem manda.
    /// Informado escolhe; "este computador não está em nenhum espaço" abre a escolha
    /// obrigatória. É chamado no fim de toda consulta de licença (Licenca.Mudou, inscrito no
    /// construtor).</summary>
    private void AplicarLicenca()
    {
        try
        {
            // An unknown licence, or one that does not report a space, leaves the current choice
            // untouched.
            if (!_lic.Conhecida || !_lic.EspacoInformado)
            {
                return;
            }
            long inicio = _lic.ConsultaIniciadaEm;
            // 0 or less means no query start was recorded, so the answer cannot be ordered against
            // the others and is skipped.
            if (inicio <= 0)
            {
                return;
            }
            bool mudou;
            bool primeiroAviso = false;
            lock (_travaEspaco)
            {
                // Mesma ordem do RegistrarEvidencia: a última a pedir é que manda, mesmo se a
                // atendida terminar depois.
                if (inicio <= _instanteEstado)
                {
                    return;
                }

                _instanteEstado = inicio;
                if (_lic.EspacoId > 0)
                {
                    string novoNome = _lic.EspacoNome ?? "";
                    // "já está" cobre id E nome.
                    mudou = EspacoObrigatorio || _espacoId != _lic.EspacoId || _espacoNome != novoNome;
                    EspacoObrigatorio = false;
                    MensagemServidor = "";
                    _espacoId = _lic.EspacoId;
                    _espacoNome = novoNome;
                }
                else
                {
                    // O "não está em nenhum": a escolha passa a ser obrigatória.
                    primeiroAviso = !EspacoObrigatorio;
                    // MensagemServidor is kept as it was; only RegistrarEvidencia sets or replaces
                    // it.
                    mudou = primeiroAviso || TrocaAberta;
                    EspacoObrigatorio = true;
                    TrocaAberta = false;
                    _espacoId = 0;
                    _espacoNome = "";
                }
                InformarSync();
            }
            if (primeiroAviso)
            {
                RegistrarNoLog("a licença informou que este computador não está em nenhum espaço: a escolha é obrigatória");
            }
            if (mudou)
            {
                Disparar();
            }
        }
        catch (Exception e)
        {
            RegistrarNoLog("leitura do espaço na licença falhou: " + e.Message);
        }
    }

    /// <summary>Troca de conta: nada que dependa da estação anterior sobra — a
    /// da conta seguinte começa pela escolha do espaço e pela licença dela.</summary>
    public void EsquecerEspaco()
    {
        lock (_travaEspaco)
        {
            // Moving the mark to now makes every evidence or licence answer that started under the
            // previous account compare as older, so it is dropped. Nothing from the old account
            // can then reopen or fill the choice.
            _instanteEstado = Stopwatch.GetTimestamp();
            EspacoObrigatorio = false;
            TrocaAberta = false;
            MensagemServidor = "";
            _espacoId = 0;
            _espacoNome = "";
            Espacos = new List<Espaco>();
            EspacosLimite = -1;
            EspacosEmUso = -1;
            ErroEspacos = "";
            PendenciasTroca = 0;
            RecusadosTroca = 0;
            InformarSync();
        }
        Disparar();
    }

    private void InformarSync()
    {
        try
        {
            _sync.InformarEspaco(Database.ContaId, _espacoId);
        }
        catch
        {
            // O aviso é cache em memória; falhar aqui não pode atrapalhar a escolha.
        }
    }

    /// <summary>
    /// Pedido pelo botão da tela quando este computador já está num espaço e quer ir para
    /// outro. Só ABRE a escolha — não registra nada no banco nem no servidor.
    /// </summary>
    public static void PedirTrocaDeEspaco()
    {
        (_atual ?? throw new InvalidOperationException("Estacao ainda não foi criada pelo programa."))
            .AbrirTroca();
    }

    private void AbrirTroca()
    {
        // Without an account this throws, and PedirTrocaDeEspaco lets the exception reach its
        // caller.
        if (Database.ContaId <= 0)
        {
            throw new InvalidOperationException("Nenhuma conta ligada ao banco local: não há espaço para trocar.");
        }

        // A janela precisa SABER e AVISAR o que ainda não chegou ao servidor antes da troca.
        // -1 = a fila local não se deixou conferir.
        long pendenciasTroca = Sincronizacao.PendenciasNaoConfirmadas(Database.DbPath);
        // The refused count is read for -1 too, since only an exact 0 means nothing is waiting.
        int recusados = pendenciasTroca == 0 ? 0 : Database.ItensRecusadosPeloPlano();
        lock (_travaEspaco)
        {
            // Sob o cadeado: a troca nunca figura com a escolha obrigatória no estado.
            if (!EspacoObrigatorio)
            {
                TrocaAberta = true;
            }
            PendenciasTroca = pendenciasTroca;
            RecusadosTroca = recusados;
        }
        if (pendenciasTroca != 0)
        {
            RegistrarNoLog("troca de espaço pedida com " + (pendenciasTroca < 0 ? "a fila local impossível de conferir" : pendenciasTroca.ToString(CultureInfo.InvariantCulture) + " pendência(s)") + ": a escolha abre esperando o envio");
        }
        Disparar();
    }

    public void FecharTroca()
    {
        // Só fecha a troca: a escolha obrigatória não é baixada por aqui.
        lock (_travaEspaco)
        {
            TrocaAberta = false;
        }
        Disparar();
    }

    /// <summary>A escolha foi aberta pelo botão (troca de espaço deliberada): tenta esvaziar
    /// na hora a fila deste computador. Devolve a mensagem que a janela mostra se a fila
    /// ficou pendente, ou null se não sobrou nada.</summary>
    public async Task<string?> EnviarPendenciasAsync()
    {
        string? recusa;
        try
        {
            (bool enviado, string mensagem) = await _sync.EnviarPendenciasAntesDeTrocarAsync().ConfigureAwait(false);
            // A failure with a blank message gets the fixed text.
            recusa = enviado ? null : string.IsNullOrWhiteSpace(mensagem) ? "a fila não esvaziou" : mensagem;
        }
        catch (Exception e)
        {
            recusa = e.Message;
        }
        // Mesmo quando o envio tocou numa recusa, recheca o que ainda está pendente: a janela
        // precisa mostrar o que SOBROU, não o contador velho.
        long restantes = Sincronizacao.PendenciasNaoConfirmadas(Database.DbPath);
        int recusadosAgora = restantes == 0 ? 0 : Database.ItensRecusadosPeloPlano();
        lock (_travaEspaco)
        {
            PendenciasTroca = restantes;
            RecusadosTroca = recusadosAgora;
        }
        Disparar();
        // The answer follows the recount, not the send result. It is null only when nothing is
        // left, even if the send reported a refusal. If something remains after a successful send,
        // the fixed text is returned.
        return restantes == 0 ? null : recusa ?? "a fila não esvaziou";
    }

    /// <summary>Lista os espaços da conta e quem está em cada um.</summary>
    public async Task<bool> CarregarEspacosAsync()
    {
        try
        {
            int conta = Database.ContaId;
            Resposta r = await _api.EspacosAsync().ConfigureAwait(false);
            // An answer that arrives after an account switch is dropped, so the old account's
            // spaces never show under the new one.
            if (Database.ContaId != conta)
            {
                return false;
            }
            return AplicarEspacos(r);
        }
        catch (Exception e)
        {
            ErroEspacos = "Não foi possível ler os espaços da conta: " + e.Message;
            return false;
        }
    }

    public bool AplicarEspacos(Resposta r)
    {
        if (r == null)
        {
            return false;
        }
        if (!r.Ok)
        {
            ErroEspacos = r.Status == 404 || r.Codigo == "rota_desconhecida"
                ? "Este servidor ainda não sabe listar os espaços da conta. Tente de novo em alguns minutos."
                : string.IsNullOrWhiteSpace(r.Mensagem) ? "Não foi possível ler os espaços da conta." : r.Mensagem;
            return false;
        }
        // Either "espacos" or "lista" is accepted, "espacos" first.
        JsonElement? lista = r.Campo("espacos") ?? r.Campo("lista");
        if (lista is not { ValueKind: JsonValueKind.Array })
        {
            ErroEspacos = "A resposta do servidor não trouxe a lista de espaços. Tente de novo em alguns minutos.";
            return false;
        }
        var recebidos = new List<Espaco>();
        foreach (var item in lista.Value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            long id = Long(item, "id");
            // Items without a positive numeric id are skipped.
            if (id <= 0)
            {
                continue;
            }
            var espaco = new Espaco { Id = id, Nome = Str(item, "nome") };
            if (item.TryGetProperty("ativo", out var ativo))
            {
                // Only JSON false or the number 0 marks a space inactive. Any other value,
                // including a string or null, leaves it active, and an absent field keeps the
                // default true.
                espaco.Ativo = ativo.ValueKind != JsonValueKind.False && !(ativo.ValueKind == JsonValueKind.Number && ativo.TryGetInt32(out int n) && n == 0);
            }
            if (item.TryGetProperty("computador", out var comp) && comp.ValueKind == JsonValueKind.Object)
            {
                espaco.Ocupado = true;
                espaco.ComputadorNome = Str(comp, "nome");
                espaco.ComputadorEste = Bool(comp, "este");
                if (comp.TryGetProperty("ultimo_uso", out var uso) && uso.ValueKind == JsonValueKind.String
                    && DateTime.TryParse(uso.GetString(), out var dt))
                {
                    espaco.ComputadorUltimoUso = dt;
                }
            }
            if (item.TryGetProperty("itens", out var itens) && itens.ValueKind == JsonValueKind.Object)
            {
                espaco.Avisos = IntOu(itens, "avisos", -1);
                espaco.Anuncios = IntOu(itens, "anuncios", -1);
            }
            recebidos.Add(espaco);
        }
        // The list is replaced by a new instance rather than edited, so a reader holding the
        // previous list never sees it change mid-iteration.
        Espacos = recebidos;
        // -1 means the server sent no integer value; the same holds for em_uso.
        EspacosLimite = r.Campo("limite") is { ValueKind: JsonValueKind.Number } l && l.TryGetInt32(out int lim)
            ? lim
            : -1;
        EspacosEmUso = r.Campo("em_uso") is { ValueKind: JsonValueKind.Number } u && u.TryGetInt32(out int emUso)
            ? emUso
            : -1;
        ErroEspacos = "";
        return true;
    }

    /// <summary>Vincula este computador a um espaço JÁ cadastrado. Se o espaço estiver em uso
    /// por OUTRO computador, o servidor recusa com espaco_ocupado; repetir com assumir=true
    /// toma o espaço do outro computador.</summary>
    public Task<ResultadoEspaco> VincularAsync(Espaco espaco, bool assumir)
    {
        if (espaco == null || espaco.Id <= 0)
        {
            return Task.FromResult(Falha("Escolha um espaço da lista."));
        }
        return MudarDeEspacoAsync(
            origem => _api.VincularEspacoAsync(espaco.Id, assumir, origem),
            espaco.Id,
            espaco.Nome,
            assumir ? "vínculo assumindo o espaço" : "vínculo");
    }

    /// <summary>Cria o espaço com o nome e o deixa em USO por este computador, escolhendo-o
    /// na hora.</summary>
    public Task<ResultadoEspaco> CriarAsync(string nome)
    {
        // Trimmed before the checks, so a name made only of spaces is refused. Past 120 characters
        // it is cut to the first 120, e.g. 130 → 120.
        nome = (nome ?? "").Trim();
        if (nome.Length == 0)
        {
            return Task.FromResult(Falha("Dê um nome ao espaço — por exemplo, Restaurante, Academia ou Recepção."));
        }
        if (nome.Length > NomeMaximo)
        {
            nome = nome.Substring(0, NomeMaximo);
        }
        return MudarDeEspacoAsync(
            origem => _api.CriarEspacoAsync(nome, origem),
            0,
            nome,
            "espaço criado neste computador");
    }

    /// <summary>Toda troca de espaço (criar, vincular) começa pelo pedido ao servidor, com o
    /// ciclo de sincronização parado (até 30 s), e só muda o estado LOCAL depois que ele
    /// responde OK: o cursor do espaço novo volta a zero e uma sincronização é pedida em
    /// seguida. Fora da escolha obrigatória, pendências não confirmadas pelo servidor impedem
    /// a troca. Se a resposta se perdeu, a licença é consultada para saber se a troca chegou.</summary>
    private async Task<ResultadoEspaco> MudarDeEspacoAsync(Func<SessaoLocal.Contexto, Task<Resposta>> pedido, long idEscolhido, string nomeEscolhido, string oQue)
    {
        SessaoLocal.Contexto origem = SessaoLocal.Capturar();
        bool pedirCiclo = false;
        long? espacoDoCiclo = null;
        try
        {
            // Read once, before the cycle is paused. The pending-queue check below follows this
            // snapshot even if the mandatory state changes while waiting.
            bool obrigatorio = EspacoObrigatorio;
            int conta = origem.Conta;
            if (conta <= 0)
            {
                return Falha("Nenhuma conta está ligada a este computador. Entre de novo.");
            }
            // Built from the account captured in origem, not from Database.DbPath. The pending
            // check and the cursor reset therefore use the database of the account that started
            // the switch, even if the current account changes meanwhile.
            string bancoOrigem = Path.Combine(Database.PastaDados, "contas", conta.ToString(CultureInfo.InvariantCulture), "sia.db");
            bool filaMudou = false;
            bool semResposta = false;
            long espacoAntes = EspacoAtualId;
            (bool cicloOk, ResultadoEspaco resultado) = await _sync.ExecutarComCicloParadoAsync(
                async () =>
                {
                    if (!origem.Atual)
                    {
                        return Falha("A conta deste computador mudou durante a escolha. Entre de novo.");
                    }
                    if (!obrigatorio)
                    {
                        // Fila não confirmada pelo servidor = -1 (banco ilegível) ou > 0: o
                        // pedido não é feito, e a janela AVISA do que está em risco.
                        long pend = Sincronizacao.PendenciasNaoConfirmadas(bancoOrigem);
                        // -1 (unreadable) blocks just like a positive count; only an exact 0 lets
                        // the request go out.
                        if (pend != 0)
                        {
                            int recusados = RecusadosNoBanco(bancoOrigem);
                            if (!SessaoLocal.AplicarSeAtual(origem, () => { lock (_travaEspaco) { PendenciasTroca = pend; RecusadosTroca = recusados; } }))
                            {
                                return Falha("A conta deste computador mudou durante a escolha. Entre de novo.");
                            }
                            filaMudou = true;
                            return Falha(pend < 0
                                ? "Não foi possível conferir se tudo deste computador já chegou ao servidor, e por isso a troca não foi feita."
                                : "Ainda há alterações deste computador que não chegaram ao servidor, e por isso a troca não foi feita. Envie antes de trocar.");
                        }
                    }

                    Resposta r = await pedido(origem).ConfigureAwait(false);
                    if (!origem.Atual)
                    {
                        return Falha("A conta deste computador mudou durante a escolha. Entre de novo.");
                    }
                    if (!r.Ok)
                    {
                        // Only a lost answer (SemConexao) goes on to the licence check below; any
                        // other refusal is translated and returned.
                        semResposta = r.SemConexao;
                        return Traduzir(r);
                    }
                    // O instante do PEDIDO desempata: quem terminou depois mas pediu
                    // antes fica atrás do que já foi aplicado.
                    long instante = Stopwatch.GetTimestamp();
                    // Espaço e cursor viram JUNTOS.
                    (long id, string nome) = EspacoDaResposta(r, idEscolhido, nomeEscolhido);
                    espacoDoCiclo = id > 0 ? id : null;
                    // The cursor is reset before the new space is published under the lock, so the
                    // sync never sees the new space paired with the old space's cursor.
                    bool cursorZerado = Sincronizacao.RecomecarDescida(origem, bancoOrigem, id);
                    if (!SessaoLocal.AplicarSeAtual(origem, () =>
                    {
                        lock (_travaEspaco)
                        {
                            _instanteEstado = instante;
                            EspacoObrigatorio = false;
                            TrocaAberta = false;
                            MensagemServidor = "";
                            _espacoId = id;
                            _espacoNome = nome;
                            PendenciasTroca = 0;
                            RecusadosTroca = 0;
                            UltimaTrocaConcluida = DateTime.Now;
                            InformarSync();
                        }
                    }))
                    {
                        return Falha("A conta deste computador mudou durante a escolha. Entre de novo.");
                    }
                    RegistrarNoLog("este computador entrou no espaço " + (id > 0 ? id.ToString(CultureInfo.InvariantCulture) : "(id não informado na resposta)") + " — " + oQue + (cursorZerado ? "; descida completa pedida" : "; o cursor não pôde ser apagado agora — a próxima descida confere o espaço e recomeça completa"));
                    return new ResultadoEspaco { Ok = true };
                }, TimeSpan.FromSeconds(30)).ConfigureAwait(false);
            // Disparar runs here, after the cycle has resumed, not inside the paused callback.
            if (filaMudou)
            {
                Disparar();
            }
            // False means the sync cycle could not be paused within the 30 s given, and the
            // request was never sent.
            if (!cicloOk)
            {
                return Falha("A sincronização deste computador ainda está em andamento. Aguarde alguns segundos e tente de novo.");
            }

            // origem.Atual must still hold; after an account switch the failure is returned as it
            // stands.
            if (!resultado.Ok && semResposta && origem.Atual)
            {
                // A resposta não chegou: a licença diz se a troca foi feita no servidor.
                bool respondeu = false;
                try
                {
                    respondeu = await _lic.ConsultarAsync().ConfigureAwait(false);
                }
                catch
                {
                    // Sem licença, vale a falta de resposta.
                }
                long agora = EspacoAtualId;
                bool confirmou = false;
                // If AplicarSeAtual returns false, the account changed and nothing is confirmed.
                // confirmou is only set inside the callback.
                if (respondeu && SessaoLocal.AplicarSeAtual(origem, () =>
                {
                    lock (_travaEspaco)
                    {
                        // Confirmation needs a positive id that differs from the one held before
                        // the request. For a link (idEscolhido > 0) it must also equal the chosen
                        // id; a creation passes 0, so any new positive id counts. Example: before
                        // 4, chose 5, licence says 4 → not confirmed; licence says 5 → confirmed.
                        if (_espacoId <= 0 || _espacoId == espacoAntes || (idEscolhido > 0 && _espacoId != idEscolhido))
                        {
                            return;
                        }
                        agora = _espacoId;
                        TrocaAberta = false;
                        PendenciasTroca = 0;
                        RecusadosTroca = 0;
                        UltimaTrocaConcluida = DateTime.Now;
                        confirmou = true;
                    }
                }) && confirmou)
                {
                    RegistrarNoLog("a resposta do pedido de espaço não chegou, mas a licença confirmou este computador no espaço " + agora.ToString(CultureInfo.InvariantCulture) + " — " + oQue + "; a descida recomeça completa");
                    pedirCiclo = true;
                    espacoDoCiclo = agora;
                    Disparar();
                    return new ResultadoEspaco { Ok = true };
                }
                RegistrarNoLog("pedido de espaço sem resposta (" + oQue + "); a licença " + (respondeu ? "não mostrou a troca" : "também não respondeu"));
                return Falha("O servidor não respondeu a tempo, e não deu para confirmar se a escolha chegou até ele. Se chegou, este computador passa a tocar o conteúdo do espaço escolhido assim que o servidor confirmar. Confira a internet e tente de novo em instantes.");
            }
            if (resultado.Ok)
            {
                // A consulta da licença roda ao fundo; a sincronização no espaço novo vai no finally.
                pedirCiclo = true;
                // Not awaited: the result returns without waiting for the licence.
                _ = _lic.ConsultarAsync();
                Disparar();
            }
            return resultado;
        }
        catch (Exception e)
        {
            RegistrarNoLog("escolha de espaço falhou: " + e.Message);
            return Falha("Não foi possível concluir a escolha agora. Tente de novo em instantes.");
        }
        finally
        {
            // Runs from finally, so the follow-up sync is queued on every success path, including
            // the one confirmed through the licence. Task.Run keeps it from delaying the result.
            // espacoDoCiclo stays null when no id was known.
            if (pedirCiclo)
            {
                _ = Task.Run(() => _sync.SincronizarAposTrocaAsync(origem, espacoDoCiclo));
            }
        }
    }

    /// <summary>Quantos itens deste computador o plano recusou, no banco da conta indicada.
    /// 0 se o banco não puder ser lido.</summary>
    private static int RecusadosNoBanco(string caminho)
    {
        try
        {
            // Opened read-only. Any failure yields 0, so 0 can also mean the database could not be
            // read.
            var csb = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder { DataSource = caminho, Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly };
            using var conn = new Microsoft.Data.Sqlite.SqliteConnection(csb.ToString());
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Só conta itens marcados para tocar neste computador (tocar_aqui=1).
            cmd.CommandText = @"SELECT COUNT(*) FROM sync_recusados r
                                 WHERE (r.tipo='aviso' AND r.local_id IN (SELECT id FROM avisos WHERE tocar_aqui=1))
                                    OR (r.tipo='anuncio' AND r.local_id IN (SELECT id FROM anuncios WHERE tocar_aqui=1))";
            return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
        catch
        {
            return 0;
        }
    }

    private static ResultadoEspaco Traduzir(Resposta r)
    {
        var resultado = new ResultadoEspaco { Mensagem = r.Mensagem ?? "" };
        if (r.Codigo == "espaco_ocupado")
        {
            resultado.Ocupado = true;
            // O código espaco_ocupado traz o "ocupante" (ou "computador") com o NOME do outro
            // computador, e a tela monta o convite para assumir o espaço.
            resultado.Ocupante = Ocupante(r);
        }
        // The server's own message wins; the fixed texts apply only when it is blank.
        if (string.IsNullOrWhiteSpace(resultado.Mensagem))
        {
            // An unknown route is checked before espaco_ocupado, so it takes that text even for an
            // occupied space.
            if (r.Status == 404 || r.Codigo == "rota_desconhecida")
            {
                resultado.Mensagem = "Este servidor ainda não sabe guardar espaços. Tente de novo em alguns minutos.";
            }
            else if (resultado.Ocupado)
            {
                resultado.Mensagem = "Este espaço já está em uso por outro computador.";
            }
            else if (r.Codigo == "limite_espacos")
            {
                resultado.Mensagem = "O plano desta conta não permite mais espaços.";
            }
            else
            {
                resultado.Mensagem = "O servidor não aceitou a escolha agora. Tente de novo em instantes.";
            }
        }
        return resultado;
    }

    private static string Ocupante(Resposta r)
    {
        // "ocupante" is tried before "computador". Each may be a non-blank string or an object
        // with a non-blank "nome"; the result is an empty string when neither fits.
        foreach (string campo in (string[])["ocupante", "computador"])
        {
            if (r.Campo(campo) is JsonElement e)
            {
                if (e.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(e.GetString()))
                {
                    return e.GetString()!.Trim();
                }
                if (e.ValueKind == JsonValueKind.Object)
                {
                    string nome = Str(e, "nome");
                    if (!string.IsNullOrWhiteSpace(nome))
                    {
                        return nome.Trim();
                    }
                }
            }
        }
        return "";
    }

    /// <summary>O espaço que o servidor confirmou (id e nome), com o que foi PEDIDO na falta.</summary>
    private static (long id, string nome) EspacoDaResposta(Resposta r, long idEscolhido, string nomeEscolhido)
    {
        if (r.Campo("espaco") is { ValueKind: JsonValueKind.Object } e)
        {
            long id = Long(e, "id");
            if (id > 0)
            {
                string nome = Str(e, "nome");
                // A blank name from the server falls back to the requested name.
                return (id, string.IsNullOrWhiteSpace(nome) ? nomeEscolhido ?? "" : nome);
            }
        }
        // espaco_id is read only when no id was chosen beforehand, as in a creation. Example:
        // linking with idEscolhido=5 and the answer {"espaco_id": 9} returns (5, name). Creating
        // with idEscolhido=0 and the same answer returns (9, name). With neither, the id is 0.
        if (idEscolhido <= 0 && r.Campo("espaco_id") is { ValueKind: JsonValueKind.Number } n && n.TryGetInt64(out long idDireto) && idDireto > 0)
        {
            return (idDireto, nomeEscolhido ?? "");
        }
        return (idEscolhido > 0 ? idEscolhido : 0, nomeEscolhido ?? "");
    }

    private static ResultadoEspaco Falha(string mensagem) => new ResultadoEspaco { Mensagem = mensagem };

    /// <summary>O servidor informou que este computador já está NOUTRO espaço (troca feita
    /// pelo site): depois de uma sincronização, este computador ADOTA esse espaço, zera o
    /// cursor da descida e pede nova sincronização e consulta de licença. Não faz nada com
    /// escolha aberta ou se o espaço mudou no meio do caminho.</summary>
    public async Task AdotarEspacoRemotoAsync(long id, string nome)
    {
        if (id <= 0)
        {
            return;
        }
        long antes;
        lock (_travaEspaco)
        {
            // Nothing is adopted while a choice is open, and the same id is a no-op.
            if (id == _espacoId || EspacoObrigatorio || TrocaAberta)
            {
                return;
            }
            antes = _espacoId;
        }
        int conta = Database.ContaId;
        if (conta <= 0)
        {
            return;
        }
        try
        {
            try
            {
                // This sync runs while the old space is still the one given to the sync, before
                // the switch below.
                await _sync.SincronizarAsync().ConfigureAwait(false);
            }
            catch
            {
                // A adoção segue mesmo se esta sincronização falhar.
            }
            if (Database.ContaId != conta)
            {
                return;
            }
            lock (_travaEspaco)
            {
                // Reconfere o espaço atual: outra escolha pode ter acontecido durante o
                // ciclo de sincronização.
                if (Database.ContaId != conta || _espacoId != antes || EspacoObrigatorio || TrocaAberta)
                {
                    return;
                }
                _instanteEstado = Stopwatch.GetTimestamp();
                _espacoId = id;
                _espacoNome = nome ?? "";
                PendenciasTroca = 0;
                RecusadosTroca = 0;
                UltimaTrocaConcluida = DateTime.Now;
                InformarSync();
            }
            RegistrarNoLog("o site moveu este computador para o espaço " + id.ToString(CultureInfo.InvariantCulture) + "; descida completa pedida");
            Sincronizacao.RecomecarDescida(conta, id);
            _ = Task.Run(() => _sync.SincronizarAposTrocaAsync());
            try { _lic.ConsultarAsync(); } catch { /* a leitura nunca derruba */ }
            Disparar();
        }
        catch (Exception e)
        {
            RegistrarNoLog("adoção do espaço remoto falhou: " + e.Message);
        }
    }

    private void Disparar()
    {
        try
        {
            MudouEspaco?.Invoke();
        }
        catch
        {
            // Janela fechando ou em outra troca de página.
        }
    }

    private static void RegistrarNoLog(string texto)
    {
        try
        {
            string arquivo = Path.Combine(Database.PastaDados, "erros.log");
            // Above 1,000,000 bytes the log is emptied before the append, so it stays near that
            // size plus one line.
            if (File.Exists(arquivo) && new FileInfo(arquivo).Length > 1_000_000)
            {
                File.WriteAllText(arquivo, "");
            }
            File.AppendAllText(arquivo, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} estacao: {texto}\n");
        }
        catch
        {
            // O registro não pode ser o que derruba o aviso.
        }
    }

    public event Action? MudouEspaco;

    /// <summary>Este computador precisa de uma escolha de espaço antes de qualquer
    /// reprodução. Não troca a página sozinho — quem decide a hora é a tela principal.</summary>
    public bool EspacoObrigatorio { get; private set; }

    public bool TrocaAberta { get; private set; }

    /// <summary>Há uma escolha aberta (obrigatória ou troca).</summary>
    public bool EscolhaAberta => EspacoObrigatorio || TrocaAberta;

    public static string EspacoAtualNome => _espacoNome ?? "";

    public long EspacoAtualId
    {
        get
        {
            lock (_travaEspaco)
            {
                return _espacoId;
            }
        }
    }

    /// <summary>Pendências ainda não confirmadas pelo servidor na última conferência da
    /// troca. -1 = a conferência não foi possível.</summary>
    public long PendenciasTroca { get; private set; }

    /// <summary>Das PendenciasTroca, quantas o plano recusou — 0 quando não há
    /// pendência.</summary>
    public int RecusadosTroca { get; private set; }

    /// <summary>Quando a última escolha de espaço foi concluída.</summary>
    public DateTime? UltimaTrocaConcluida { get; private set; }

    /// <summary>
    /// Outside the mandatory choice, -1 blocks as well as a positive count; only 0 lets the user
    /// choose.
    /// </summary>
    public bool PodeEscolher => EspacoObrigatorio || PendenciasTroca == 0;

    // ---------------------------------------------------------------- computadores da conta

    public List<Computador> Lista { get; private set; } = new List<Computador>();

    public string UltimoErro { get; private set; } = "";

    public bool SuportaApelido { get; private set; }

    public Computador? Este { get; private set; }

    public static string Sugestao => Identidade.NomeComputador;

    /// <summary>Lê do servidor a lista de computadores da conta; o erro fica em UltimoErro.</summary>
    public async Task AvaliarAsync()
    {
        UltimoErro = "";
        try { await CarregarAsync().ConfigureAwait(false); }
        catch (Exception ex) { UltimoErro = ex.Message; }
    }

    public async Task<bool> CarregarAsync()
    {
        Resposta r = await _api.DispositivosAsync().ConfigureAwait(false);
        return Aplicar(r);
    }

    public bool Aplicar(Resposta r)
    {
        if (r == null) return false;
        if (!r.Ok)
        {
            UltimoErro = string.IsNullOrWhiteSpace(r.Mensagem) ? "Não foi possível ler a lista de computadores." : r.Mensagem;
            return false;
        }

        if (r.Campo("dispositivos") is not { ValueKind: JsonValueKind.Array } lista) return false;

        var recebidos = new List<Computador>();
        bool suportaPronto = false;
        foreach (var item in lista.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            var c = new Computador
            {
                Id = Int(item, "id"),
                Nome = Str(item, "nome"),
                Apelido = "",
                Sistema = Str(item, "sistema"),
                Versao = Str(item, "versao"),
                Identificador = Str(item, "identificador"),
                Revogado = Bool(item, "revogado"),
                Este = Bool(item, "este"),
            };
            if (item.TryGetProperty("apelido", out var ap))
            {
                // The mere presence of "apelido" on any item, even with a null value, marks
                // nicknames as supported.
                suportaPronto = true;
                c.Apelido = ap.ValueKind == JsonValueKind.String ? ap.GetString() ?? "" : "";
            }
            if (item.TryGetProperty("ultimo_uso", out var uso) && uso.ValueKind == JsonValueKind.String
                && DateTime.TryParse(uso.GetString(), out var dt))
            {
                c.UltimoUso = dt;
            }
            recebidos.Add(c);
        }
        Lista = recebidos;
        // The first item flagged "este" is taken; the result is null when none is flagged.
        Este = recebidos.FirstOrDefault(x => x.Este);
        SuportaApelido = suportaPronto;
        return true;
    }

    /// <summary>Grava o nome curto deste computador na conta. Devolve a mensagem de erro
    /// (null em caso de sucesso).</summary>
    public async Task<(string? erro, bool suporta)> DefinirApelidoAsync(string apelido)
    {
        apelido = (apelido ?? "").Trim();
        if (apelido.Length > NomeMaximo) apelido = apelido.Substring(0, NomeMaximo);
        if (Este == null)
        {
            return ("O servidor ainda não reconheceu este computador. Tente de novo em alguns instantes.", false);
        }
        Resposta r = await _api.DefinirApelidoAsync(Este.Id, apelido).ConfigureAwait(false);
        // Checked before r.Ok, so an unknown route also switches SuportaApelido off.
        if (r.Status == 404 || r.Codigo == "rota_desconhecida")
        {
            SuportaApelido = false;
            return ("Este servidor ainda não guarda o apelido do computador. Você pode dar o nome pelo site, em Minha conta → Computadores.", false);
        }
        if (!r.Ok)
        {
            return (string.IsNullOrWhiteSpace(r.Mensagem) ? "Não foi possível salvar o nome deste computador." : r.Mensagem, false);
        }
        // On success the list is reread, and suporta reports whether that reread worked.
        bool leu = await CarregarAsync().ConfigureAwait(false);
        return (null, leu);
    }

    private void Esquecer()
    {
        Lista = new List<Computador>();
        Este = null;
        SuportaApelido = false;
        UltimoErro = "";
        // Espaço, lista e erros antigos pertencem à conta anterior.
        EsquecerEspaco();
    }

    /// <summary>
    /// Missing or wrong-typed fields give "", 0 or the given default instead of throwing.
    /// </summary>
    private static string Str(JsonElement o, string campo) => o.TryGetProperty(campo, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    private static int Int(JsonElement o, string campo) => o.TryGetProperty(campo, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? n : 0;
    private static int IntOu(JsonElement o, string campo, int padrao) => o.TryGetProperty(campo, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? n : padrao;
    private static long Long(JsonElement o, string campo) => o.TryGetProperty(campo, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long n) ? n : 0;
    /// <summary>
    /// True or the number 1 count as true; strings such as "1" do not.
    /// </summary>
    private static bool Bool(JsonElement o, string campo) => o.TryGetProperty(campo, out var v) && (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) && n == 1));

    private static volatile string _espacoNome = "";

    public sealed class Computador
    {
        public int Id;
        public string Nome = "";
        public string Apelido = "";
        public string Sistema = "";
        public string Versao = "";
        public string Identificador = "";
        public DateTime? UltimoUso;
        public bool Revogado;
        public bool Este;

        /// <summary>
        /// The nickname comes first, then the name, then the fixed "Computador".
        /// </summary>
        public string Exibicao => !string.IsNullOrWhiteSpace(Apelido)
            ? Apelido
            : string.IsNullOrWhiteSpace(Nome)
                ? "Computador"
                : Nome;
    }

    public sealed class Espaco
    {
        public long Id;
        public string Nome = "";
        public bool Ativo = true;
        public bool Ocupado;
        public string ComputadorNome = "";
        public DateTime? ComputadorUltimoUso;
        public bool ComputadorEste;

        /// <summary>Avisos cadastrados no espaço (-1 = o servidor não informou).</summary>
        public int Avisos = -1;

        /// <summary>Idem para os anúncios.</summary>
        public int Anuncios = -1;

        /// <summary>
        /// False when the occupant is this computer.
        /// </summary>
        public bool OcupadoPorOutro => Ocupado && !ComputadorEste;

        public string Exibicao => string.IsNullOrWhiteSpace(Nome) ? "Espaço sem nome" : Nome;
    }

    public sealed class ResultadoEspaco
    {
        public bool Ok;
        public bool Ocupado;
        public string Mensagem = "";
        public string Ocupante = "";
    }
}
