using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SIA3.Services
{
    public sealed partial class Sincronizacao
    {
        private readonly SiaApi _api;

        private System.Threading.Timer _timer;

        private bool _respostasDoCicloConfirmadas;

        /// <summary>
        /// 1 = a cycle was requested while busy or too soon. Accessed through Interlocked.
        /// </summary>
        private int _pedido;
        private int _falhasSeguidas;
        private readonly SemaphoreSlim _trava = new SemaphoreSlim(1, 1);
        public static readonly TimeSpan Intervalo = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Environment.TickCount64 when the last cycle ended.
        /// </summary>
        private long _fimUltimoCicloTicks = -1; // -1 = nunca rodou
        private int _recebidosNaDescida;
        private bool _descidaSemConexao;
        private bool _descidaSemEspaco;
        private string _falhaDescida;
        // Sair não pode ficar preso num ciclo de internet ruim: avisos e
        // anúncios pendentes ficam guardados e sobem na próxima abertura.
        private static readonly TimeSpan EsperaTravaAoSair = TimeSpan.FromSeconds(25);

        /// <summary>
        /// Total limit for emptying the queue at exit or before a space change.
        /// </summary>
        private static readonly TimeSpan PrazoTotalAoSair = TimeSpan.FromSeconds(60);
        private const int MaxVoltasAoSair = 20;

        // O desde gerado para um espaço e aplicado noutro esconde eventos reais:
        // o espaço guarda com quem a descida válida terminou.
        private const string ChaveCursorEspaco = "cursor_espaco";
        private int _contaEspacoConhecido;
        private long _espacoConhecido;
        private readonly object _travaEspacoConhecido = new object();

        private const string ChaveAcervoMarcado = "acervo_marcado";
        // Teto das tentativas de conferência. Sem teto, essa conferência
        // poderia adiar para sempre as criações deste banco.
        private const string ChaveTentativasAcervo = "acervo_tentativas";
        private const int TetoConferencia = 12;
        private const string ChaveVinculosConferidos = "vinculos_conferidos";
        private const int LoteConferenciaVinculos = 500;
        // Confirmações ainda não aceitas pelo servidor: itens aplicados, textos e áudios imediatos.
        private const string SqlConfirmacoesPendentes = "SELECT (SELECT COUNT(*) FROM sync_aplicados) + (SELECT COUNT(*) FROM sync_agora_feito) + (SELECT COUNT(*) FROM sync_agora_audio_feito)";

        /// <summary>
        /// Guarded by _agoraTrava, like _agoraAudioFalando.
        /// </summary>
        private readonly HashSet<long> _agoraFalando = new HashSet<long>();
        private readonly object _agoraTrava = new object();
        private readonly HashSet<long> _agoraAudioFalando = new HashSet<long>();

        public Sincronizacao(SiaApi api)
        {
            _api = api;
        }

        private void RegistrarRespostaParaIndicador(Resposta resposta)
        {
            // Any failed or non-2xx response clears the flag for the rest of the cycle.
            // SincronizarAsync sets it back to true at the start of each cycle.
            _respostasDoCicloConfirmadas &=
                resposta.Ok && resposta.Status is >= 200 and < 300;
        }

        public int Conflitos { get; private set; }
        public DateTime? UltimaOk { get; private set; }
        public string UltimoErro { get; private set; }
        public long EdicoesRetidas { get; private set; }
        private bool _reconciliarTudo;
        public event Action Mudou;
        public event Action EstadoMudou;
        public bool Sincronizando { get; private set; }

        private void DefinirSincronizando(bool valor)
        {
            if (Sincronizando == valor) return;
            Sincronizando = valor;
            // Fires only on a real change. A subscriber's exception is swallowed so it cannot
            // break the cycle's finally.
            try { EstadoMudou?.Invoke(); } catch { }
        }
        // Configuração recebida na descida e gravada no banco: a leitura em
        // memória precisa ser refeita.
        public static event Action ConfigRecebida;
        // Caminho absoluto do banco.
        private static string Cs => "Data Source=" + Database.DbPath;

        private static readonly string[] ConfigSincronizavel = new string[]
        {
            "voz_padrao_provedor", "voz_padrao_eleven_id", "voz_padrao_eleven_nome",
            "duckvol", "duckfade", "eleven_limite_interno", "eleven_limite_bloqueia",
        };

        /// <summary>
        /// Creates the sync tables and triggers, and marks once-only migrations. It can run at
        /// every opening without harm: each step either checks first or uses IF NOT EXISTS or ON
        /// CONFLICT.
        /// </summary>
        public static void Inicializa()
        {
            using (var c = new SqliteConnection(Cs))
            {
                c.Open();
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText =
                        @"
CREATE TABLE IF NOT EXISTS sync_estado (
    chave TEXT PRIMARY KEY,
    valor TEXT NOT NULL
);

-- Uma linha por registro local: se precisa subir, e qual é o id no servidor.
CREATE TABLE IF NOT EXISTS sync_itens (
    tipo      TEXT    NOT NULL,          -- 'aviso' | 'anuncio'
    local_id  INTEGER NOT NULL,
    remoto_id INTEGER,
    alterado  INTEGER NOT NULL DEFAULT 1,
    removido  INTEGER NOT NULL DEFAULT 0,
    fonte_servidor TEXT,                 -- a fonte que o SERVIDOR tem gravada; NULL = não sei (ver Inicializa)
    PRIMARY KEY (tipo, local_id)
);
CREATE INDEX IF NOT EXISTS ix_sync_pend  ON sync_itens(alterado);
CREATE INDEX IF NOT EXISTS ix_sync_remoto ON sync_itens(tipo, remoto_id);

-- ACK da descida: o que este computador JÁ APLICOU, e em que revisão. Sobe no
-- POST seguinte (vetor `aplicados`) e vira `sia_item_estado` no servidor, que é
-- o que faz o painel do site dizer 'Aplicado às 14:02' em vez de chutar.
-- Mora em TABELA e não em memória de propósito: se o programa fechar entre a
-- descida e o envio, o ACK não se perde e o site não fica mentindo 'Pendente'
-- para um computador que já aplicou.
CREATE TABLE IF NOT EXISTS sync_aplicados (
    tipo      TEXT    NOT NULL,          -- 'aviso' | 'anuncio'
    remoto_id INTEGER NOT NULL,
    revisao   INTEGER NOT NULL,
    PRIMARY KEY (tipo, remoto_id)
);

-- AVISAR AGORA: o imediato que JÁ FALOU aqui e o
-- servidor ainda não confirmou. Tabela e não memória: fechar entre falar e
-- confirmar não perde o ACK — e serve de dedução (reentrega do mesmo id não
-- fala de novo). feito_em em segundos Unix: linha sem confirmação sai sozinha
-- com 48 h (espaço removido no meio do caminho nunca confirma).
CREATE TABLE IF NOT EXISTS sync_agora_feito (
    remoto_id INTEGER NOT NULL PRIMARY KEY,
    feito_em  INTEGER NOT NULL DEFAULT (strftime('%s','now'))
);

-- VOZ IMEDIATA DO CELULAR: o WAV que JA TOCOU aqui e o servidor
-- ainda não confirmou. Mesma disciplina da tabela acima.
CREATE TABLE IF NOT EXISTS sync_agora_audio_feito (
    remoto_id INTEGER NOT NULL PRIMARY KEY,
    feito_em  INTEGER NOT NULL DEFAULT (strftime('%s','now'))
);

-- RECUSADOS PELO PLANO: item que o servidor
-- NÃO gravou porque o plano da conta não tem o recurso (hoje: áudio anexado).
-- O item continua no banco local e continua PENDENTE em sync_itens — nada é
-- descartado, e ele sobe sozinho no dia em que o plano permitir ou a fonte mudar.
-- Esta tabela existe só para a tela dizer POR QUE ele não chegou ao site, e para
-- o agendador não tocar neste computador o arquivo que o servidor recusou (ver
-- Database.GetAnuncios, `TocarAqui`). Vive enquanto a pendência viver: ver
-- LerPendentes.
CREATE TABLE IF NOT EXISTS sync_recusados (
    tipo      TEXT    NOT NULL,          -- 'aviso' | 'anuncio'
    local_id  INTEGER NOT NULL,
    motivo    TEXT    NOT NULL DEFAULT '',
    mensagem  TEXT    NOT NULL DEFAULT '',
    em        TEXT    NOT NULL DEFAULT '',
    PRIMARY KEY (tipo, local_id)
);

-- ARQUIVO ANEXADO DE ITEM QUE SAIU DO ESPAÇO. O marcador de outro
-- espaço apaga a cópia local, mas o MP3 anexado
-- NESTE computador fica no disco — e o nome dele só existia na linha
-- apagada, porque o arquivo nunca trafega. Sem guardar o nome, o item que o site
-- devolve a este espaço desceria sem arquivo e nunca mais tocaria o áudio que o
-- cliente anexou aqui. Guarda só o nome do arquivo DESTE disco (nada do conteúdo
-- do outro espaço); sai quando o item volta ou quando vira lápide.
CREATE TABLE IF NOT EXISTS sync_audio_local (
    tipo          TEXT    NOT NULL,      -- 'aviso' | 'anuncio'
    remoto_id     INTEGER NOT NULL,
    audio_arquivo TEXT    NOT NULL,
    PRIMARY KEY (tipo, remoto_id)
);
";
                    cmd.ExecuteNonQuery();
                }

                CriaTriggers(c);

                try
                {
                    // CREATE TABLE IF NOT EXISTS does not add columns to an existing table, so
                    // older databases get fonte_servidor here. ALTER and backfill share one
                    // transaction. If anything fails, the column is not left half filled, and
                    // TemFonteServidor retries at the next opening.
                    if (!TemFonteServidor(c))
                    {
                        using var tx = c.BeginTransaction();
                        using (var cmd = c.CreateCommand())
                        {
                            cmd.CommandText = "ALTER TABLE sync_itens ADD COLUMN fonte_servidor TEXT";
                            cmd.ExecuteNonQuery();
                        }
                        using (var cmd = c.CreateCommand())
                        {
                            // Only rows already uploaded and unchanged can be assumed to hold on
                            // the server the source they have locally. Pending rows stay NULL,
                            // meaning unknown.
                            cmd.CommandText = @"
UPDATE sync_itens
   SET fonte_servidor = CASE tipo
         WHEN 'aviso'   THEN (SELECT t.fonte FROM avisos   t WHERE t.id = sync_itens.local_id)
         WHEN 'anuncio' THEN (SELECT t.fonte FROM anuncios t WHERE t.id = sync_itens.local_id)
       END
 WHERE alterado = 0 AND remoto_id IS NOT NULL";
                            cmd.ExecuteNonQuery();
                        }
                        tx.Commit();
                    }
                }
                catch (Exception ex)
                {
                    RegistrarNoLog($"a coluna fonte_servidor não pôde ser criada agora (tenta na próxima abertura; até lá, item recusado pelo plano com arquivo anexado não toca aqui): {ex.Message}");
                }
                using (var cmd = c.CreateCommand())
                {
                    // The flag is reset on every open. A crash between setting '1' and committing
                    // would otherwise leave the triggers silent for good, and local edits would
                    // stop being queued.
                    cmd.CommandText = "INSERT INTO sync_estado(chave, valor) VALUES('aplicando','0') ON CONFLICT(chave) DO UPDATE SET valor='0'";
                    cmd.ExecuteNonQuery();
                }
                using (var cmd = c.CreateCommand())
                {
                    // Created once per database and never replaced (DO NOTHING). It goes up as
                    // origem_uid with every item.
                    cmd.CommandText = "INSERT INTO sync_estado(chave, valor) VALUES('banco_uid', $u) ON CONFLICT(chave) DO NOTHING";
                    cmd.Parameters.AddWithValue("$u", Guid.NewGuid().ToString("N"));
                    cmd.ExecuteNonQuery();
                }

                try
                {
                    using var tx = c.BeginTransaction();
                    long editados;
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = @"
SELECT COUNT(*) FROM sync_itens s
 WHERE s.alterado = 1 AND s.removido = 0 AND s.remoto_id IS NOT NULL
   AND ((s.tipo = 'aviso'   AND EXISTS (SELECT 1 FROM avisos   t WHERE t.id = s.local_id AND t.revisao = 0))
     OR (s.tipo = 'anuncio' AND EXISTS (SELECT 1 FROM anuncios t WHERE t.id = s.local_id AND t.revisao = 0)))";
                        editados = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                    }
                    // The cursor is cleared, forcing a full descent, only when no pending linked
                    // edit has revisao 0, since that descent would overwrite such edits. Otherwise
                    // nothing is marked and the check repeats at the next opening.
                    if (editados == 0)
                    {
                        using var cmd = c.CreateCommand();
                        cmd.CommandText = "INSERT INTO sync_estado(chave, valor) VALUES('descida_espacos','1') ON CONFLICT(chave) DO NOTHING";
                        // ON CONFLICT DO NOTHING makes this return 1 only the first time the key
                        // is written, so the cursor is cleared once per database, not on every
                        // opening.
                        if (cmd.ExecuteNonQuery() == 1)
                        {
                            using var limpar = c.CreateCommand();
                            limpar.CommandText = "DELETE FROM sync_estado WHERE chave='cursor'";
                            limpar.ExecuteNonQuery();
                        }
                    }
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    RegistrarNoLog($"descida completa do 3.4.0 não pôde ser marcada agora (tenta na próxima abertura): {ex.Message}");
                }
            }
        }

        private static void CriaTriggers(SqliteConnection c)
        {
            // Triggers fire only while sync_estado 'aplicando' is not '1'. Every write that
            // applies server data sets it to '1' inside its transaction, so applied rows are not
            // queued to go back up as local edits. If the flag stayed at '1', no local edit would
            // ever become pending.
            const string quando = "WHEN COALESCE((SELECT valor FROM sync_estado WHERE chave='aplicando'),'0') <> '1'";
            var sql = new StringBuilder();
            foreach (var (tabela, tipo) in new[] { ("avisos", "aviso"), ("anuncios", "anuncio") })
            {
                // Dropped and recreated on every opening, so the trigger bodies always match this
                // code. Insert and update also set removido = 0, which revives a row that was
                // deleted before.
                sql.Append($@"
DROP TRIGGER IF EXISTS trg_{tabela}_sync_ins;
CREATE TRIGGER trg_{tabela}_sync_ins AFTER INSERT ON {tabela} {quando}
BEGIN
    INSERT INTO sync_itens(tipo, local_id, alterado, removido) VALUES('{tipo}', NEW.id, 1, 0)
      ON CONFLICT(tipo, local_id) DO UPDATE SET alterado=1, removido=0;
END;

DROP TRIGGER IF EXISTS trg_{tabela}_sync_upd;
CREATE TRIGGER trg_{tabela}_sync_upd AFTER UPDATE ON {tabela} {quando}
BEGIN
    INSERT INTO sync_itens(tipo, local_id, alterado, removido) VALUES('{tipo}', NEW.id, 1, 0)
      ON CONFLICT(tipo, local_id) DO UPDATE SET alterado=1, removido=0;
END;

DROP TRIGGER IF EXISTS trg_{tabela}_sync_del;
CREATE TRIGGER trg_{tabela}_sync_del AFTER DELETE ON {tabela} {quando}
BEGIN
    -- exclusão vira PENDÊNCIA, não some: o servidor precisa saber que apagou,
    -- senão o outro computador continuaria tocando o aviso removido
    INSERT INTO sync_itens(tipo, local_id, alterado, removido) VALUES('{tipo}', OLD.id, 1, 1)
      ON CONFLICT(tipo, local_id) DO UPDATE SET alterado=1, removido=1;
END;
");
            }
            using var cmd = c.CreateCommand();
            cmd.CommandText = sql.ToString();
            cmd.ExecuteNonQuery();
        }

        private static string Estado(SqliteConnection c, string chave)
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT valor FROM sync_estado WHERE chave=$k";
            cmd.Parameters.AddWithValue("$k", chave);
            // Null when the key is absent; callers turn that into "" where needed.
            return cmd.ExecuteScalar() as string;
        }

        private static void Estado(SqliteConnection c, string chave, string valor)
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = "INSERT INTO sync_estado(chave,valor) VALUES($k,$v) ON CONFLICT(chave) DO UPDATE SET valor=$v";
            cmd.Parameters.AddWithValue("$k", chave);
            // valor is NOT NULL, so null is stored as "".
            cmd.Parameters.AddWithValue("$v", valor ?? "");
            cmd.ExecuteNonQuery();
        }

        private static bool TemFonteServidor(SqliteConnection c)
        {
            try
            {
                using var cmd = c.CreateCommand();
                cmd.CommandText = "PRAGMA table_info(sync_itens)";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    if (string.Equals(r.GetString(1), "fonte_servidor", StringComparison.OrdinalIgnoreCase))
                        return true;
                return false;
            }
            catch { return false; }
        }

        private static void GravarFonteServidor(SqliteConnection c, bool temColuna, string tipo, long localId, string fonte)
        {
            // Without the column the source is simply not recorded.
            if (!temColuna) return;
            Exec(c, "UPDATE sync_itens SET fonte_servidor=$f WHERE tipo=$t AND local_id=$l",
                ("$f", fonte ?? (object)DBNull.Value), ("$t", tipo), ("$l", localId));
        }

        public static string CursorAtual
        {
            get
            {
                try
                {
                    using var c = new SqliteConnection(Cs);
                    c.Open();
                    // "" both when no cursor is stored and when the database cannot be read.
                    return Estado(c, "cursor") ?? "";
                }
                catch { return ""; }
            }
        }

        public static string HashAudio(string fonte, string vozId, string texto)
        {
            using var sha = SHA256.Create();
            // SHA-256 over "fonte|vozId|texto" in UTF-8, as 64 lowercase hex characters. Any
            // change to the source, the voice or the text gives a different hash.
            return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes($"{fonte}|{vozId}|{texto}"))).ToLowerInvariant();
        }

        public void Iniciar()
        {
            // Any earlier timer is disposed first, so only one ever runs.
            Parar();
            // The first run is 8 s after start, then every Intervalo.
            _timer = new System.Threading.Timer(async _ => await SincronizarAsync().ConfigureAwait(false),
                null, TimeSpan.FromSeconds(8), Intervalo);
        }

        public void Parar()
        {
            try { _timer?.Dispose(); } catch { }
            _timer = null;
        }

        private TimeSpan EsperaMinima()
        {
            // After a success a manual request must still wait 45 s from the end of the last
            // cycle.
            if (_falhasSeguidas == 0) return TimeSpan.FromSeconds(45);
            // Backoff by consecutive failures: 1 → 60 s, 2 → 120 s, 3 → 240 s, 4 or more → 480 s,
            // capped at Intervalo (300 s).
            var degrau = TimeSpan.FromSeconds(60 * Math.Pow(2, Math.Min(_falhasSeguidas, 4) - 1));
            return degrau < Intervalo ? degrau : Intervalo;
        }

        private bool PodeAtenderPedido()
        {
            // -1 means no cycle has ended yet, so the first request always runs.
            if (_fimUltimoCicloTicks < 0) return true;
            return TimeSpan.FromMilliseconds(Environment.TickCount64 - _fimUltimoCicloTicks)
                   >= EsperaMinima();
        }

        /// <summary>
        /// After a failure nothing reruns at the end of a cycle. Pending requests wait for the
        /// timer or a request that passes the backoff.
        /// </summary>
        private bool PodeReexecutarNoFim()
        {
            return _falhasSeguidas == 0;
        }

        public void PedirAgora()
        {
            // The flag is set before the check, so a request refused by the backoff is not lost:
            // the next cycle clears it when it starts.
            Interlocked.Exchange(ref _pedido, 1);
            if (PodeAtenderPedido())
                _ = Task.Run(() => SincronizarAsync());
        }

        // Toca na hora o aviso imediato que chegou na descida.
        public Func<string, SessaoLocal.Contexto, Task<(bool ok, string detalhe)>> FalarAgora { get; set; }
        // Toca na hora o WAV que chegou na descida.
        public Func<byte[], SessaoLocal.Contexto, Task<(bool ok, string detalhe)>> TocarAudioAgora { get; set; }

        public async Task<bool> SincronizarAsync()
            => (await SincronizarAsync(TimeSpan.Zero, null, null).ConfigureAwait(false)).Item1;

        // Um ciclo: confere vínculos e acervo, sobe o que está pendente e desce o que mudou.
        // Devolve se o ciclo completou e quantas edições ficaram retidas neste computador.
        private async Task<(bool completo, long retidas)> SincronizarAsync(TimeSpan esperaTrava, SessaoLocal.Contexto? origem,
                                                                          long? espacoEsperado)
        {
            // A timer tick arrives with a zero wait, so it never queues behind a running cycle. It
            // leaves a request instead, which that cycle honours when it ends.
            if (!await _trava.WaitAsync(esperaTrava).ConfigureAwait(false))
            {
                Interlocked.Exchange(ref _pedido, 1);
                return (false, 0);
            }
            // Cleared only once the lock is held. A request made during this cycle sets it again
            // and triggers a rerun at the end.
            Interlocked.Exchange(ref _pedido, 0);
            var contexto = origem ?? SessaoLocal.Capturar();
            int conta = contexto.Conta;
            long ciclo = 0, retidas = 0;
            bool ok = false;
            try
            {
                // These early returns do not count as failures, but the finally still runs and
                // marks the cycle end time.
                if (conta <= 0 || !contexto.Atual) return (false, 0);
                if (espacoEsperado.HasValue && EspacoConhecido(conta) != espacoEsperado.Value) return (false, 0);
                DefinirSincronizando(true);
                ciclo = _api.Comunicacao.IniciarSincronizacao(contexto);
                _respostasDoCicloConfirmadas = true;
                _recebidosNaDescida = 0;
                _descidaSemConexao = false;
                _descidaSemEspaco = false;
                _falhaDescida = null;

                // Enquanto os vínculos não fecharem, a edição de item que já existe no site espera.
                bool segurar = !await ConferirVinculosAsync(conta, contexto).ConfigureAwait(false);
                // A database created just now has no local holdings that could duplicate server
                // items, so it is marked checked without a full descent.
                if (!AcervoConferido(conta) && Database.BancoRecemCriado)
                    MarcarAcervoConferido(conta);
                else if (!AcervoConferido(conta))
                {
                    // Descida completa que reconcilia o acervo local; as criações esperam por ela.
                    bool esgotada = ConferenciaEsgotada(conta);
                    // Order matters. Linked items go up first, so the cursor can be cleared. The
                    // full descent with reconciliar=true then links local rows that match server
                    // items. Only after that does ConferirAcervo mark the rows still unlinked as
                    // creations, so matching items are not created twice on the site. While the
                    // attempts are not exhausted, only linked items are sent here.
                    if (!await EnviarAsync(conta, !esgotada, segurar, contexto).ConfigureAwait(false))
                        ConferenciaNaoFechou(conta, "o envio do que já tem vínculo não completou");
                    else if (!ZerarCursor(conta, segurar, out var soPorRetidas))
                        ConferenciaNaoFechou(conta, soPorRetidas ? TextoRetidas(-1) : "há alterações esperando envio");
                    else if (!await BaixarAsync(conta, true, null, contexto).ConfigureAwait(false))
                        ConferenciaNaoFechou(conta, _falhaDescida ?? "a descida completa não completou");
                    else
                        ConferirAcervo(conta);
                }
                // Creations wait for the holdings check, unless the check has failed
                // TetoConferencia (12) times.
                bool soComVinculo = !AcervoConferido(conta) && !ConferenciaEsgotada(conta);
                ok = await EnviarAsync(conta, soComVinculo, segurar, contexto).ConfigureAwait(false)
                     && await BaixarAsync(conta, false, null, contexto).ConfigureAwait(false);
                // The descent may have queued ACKs or played immediate items. A second upload
                // sends them in the same cycle.
                if (ok && TemAckPendente())
                    ok = await EnviarAsync(conta, soComVinculo, segurar, contexto).ConfigureAwait(false);
                ok &= contexto.Atual;
                // Held edits are counted only while links are unconfirmed; otherwise they go up
                // normally.
                retidas = EdicoesRetidas = segurar ? ContarRetidas(conta) : 0;
                if (ok)
                {
                    UltimaOk = DateTime.Now;
                    _falhasSeguidas = 0;
                    UltimoErro = null;
                    Database.PrimeiraSincronizacaoFeita();
                    Database.SemearSeVazio(_recebidosNaDescida > 0);
                    try { Mudou?.Invoke(); } catch { }
                }
                else
                {
                    _falhasSeguidas++;
                    // With no connection the error is cleared. Otherwise an error already set by
                    // the upload is kept, and the descent failure is used only when none was set.
                    if (_falhaDescida != null)
                        UltimoErro = _descidaSemConexao ? null : string.IsNullOrWhiteSpace(UltimoErro) ? _falhaDescida : UltimoErro;
                }
                return (ok, retidas);
            }
            catch (Exception ex)
            {
                _falhasSeguidas++;
                RegistrarNoLog("o ciclo de sincronização falhou: " + ex.Message);
                return (false, retidas);
            }
            finally
            {
                // TickCount64 is monotonic, so the backoff is not affected by clock changes.
                _fimUltimoCicloTicks = Environment.TickCount64;
                // The indicator is confirmed only if the cycle completed, every response was 2xx,
                // and the local queue has nothing unconfirmed.
                if (ciclo != 0)
                    _api.Comunicacao.ConcluirSincronizacao(contexto, ciclo,
                        ok && _respostasDoCicloConfirmadas && FilaConfirmadaParaIndicador(contexto));
                DefinirSincronizando(false);
                _trava.Release();
                if (PodeReexecutarNoFim() && Interlocked.Exchange(ref _pedido, 0) == 1)
                    _ = Task.Run(() => SincronizarAsync());
            }
        }

        public async Task<bool> SincronizarAposTrocaAsync()
        {
            try
            {
                return (await SincronizarAsync(TimeSpan.FromSeconds(45), null, null).ConfigureAwait(false)).Item1;
            }
            catch { return false; }
        }

        public async Task<bool> SincronizarAposTrocaAsync(SessaoLocal.Contexto origem, long? espacoEsperado)
        {
            try
            {
                return (await SincronizarAsync(TimeSpan.FromSeconds(45), origem, espacoEsperado).ConfigureAwait(false)).Item1;
            }
            catch { return false; }
        }

        private static bool FilaConfirmadaParaIndicador(SessaoLocal.Contexto contexto)
        {
            bool confirmada = false;
            try
            {
                SessaoLocal.AplicarSeAtual(contexto, () =>
                {
                    // Both conditions must hold: no local change unconfirmed, and no ACK waiting.
                    // A -1 (unreadable) from PendenciasNaoConfirmadas also counts as not
                    // confirmed.
                    if (PendenciasNaoConfirmadas(Database.DbPath) != 0) return;
                    using var c = new SqliteConnection(Cs);
                    c.Open();
                    using var cmd = c.CreateCommand();
                    cmd.CommandText = SqlConfirmacoesPendentes;
                    confirmada = Convert.ToInt64(cmd.ExecuteScalar()) == 0;
                });
            }
            catch { }
            return confirmada;
        }

        public string MotivoCacheMantido { get; private set; }

        public async Task<bool> SincronizarAntesDeSairAsync()
        {
            MotivoCacheMantido = null;
            var (ok, erro) = await EsvaziarFilaAsync("de saída").ConfigureAwait(false);
            return ok || ManterCache(erro);
        }

        public async Task<(bool ok, string erro)> EnviarPendenciasAntesDeTrocarAsync()
        {
            var (ok, erro) = await EsvaziarFilaAsync("antes da troca de espaço").ConfigureAwait(false);
            if (!ok)
                RegistrarNoLog("troca de espaço esperando a fila: " + erro);
            return (ok, erro);
        }

        /// <summary>
        /// Runs cycles until the local queue is confirmed empty, within the round and time limits.
        /// </summary>
        private async Task<(bool ok, string erro)> EsvaziarFilaAsync(string finalidade)
        {
            try
            {
                int conta = Database.ContaId;
                if (conta <= 0)
                    return (false, "nenhuma conta ligada ao banco local");
                long antes = PendenciasNaoConfirmadas(Database.DbPath);
                if (antes < 0)
                    return (false, "não foi possível conferir a fila local");
                long inicio = Environment.TickCount64;
                // Ends when the queue reaches zero. It fails if a round does not shrink it, after
                // 20 rounds, or after 60 s in total. Example: 10 pending → 4 after round 1 →
                // continue; still 4 after round 2 → fail.
                for (int volta = 1; volta <= MaxVoltasAoSair; volta++)
                {
                    var resta = PrazoTotalAoSair - TimeSpan.FromMilliseconds(Environment.TickCount64 - inicio);
                    if (resta <= TimeSpan.Zero)
                        return (false, $"a sincronização {finalidade} passou de {(int)PrazoTotalAoSair.TotalSeconds} s; {antes} pendência(s) ficam guardadas neste computador");
                    // Each round waits for the lock at most 25 s, or less if less of the 60 s
                    // remains.
                    var (completo, retidas) = await SincronizarAsync(resta < EsperaTravaAoSair ? resta : EsperaTravaAoSair, null, null).ConfigureAwait(false);
                    // Pending counts from another account's database are not comparable, so an
                    // account change ends the loop.
                    if (Database.ContaId != conta)
                        return (false, "a conta trocou durante a sincronização " + finalidade);
                    long agora = PendenciasNaoConfirmadas(Database.DbPath);
                    if (agora < 0)
                        return (false, "não foi possível conferir a fila local");
                    // An incomplete cycle is final only when nothing was held. With held edits,
                    // the count comparison below decides, and it reports the held edits.
                    if (!completo && retidas == 0)
                        return (false, $"a sincronização {finalidade} não completou ({UltimoErro ?? "sem conexão ou ciclo ocupado"}); {agora} pendência(s) ficam guardadas neste computador");
                    if (agora == 0)
                        return (true, null);
                    if (agora >= antes)
                        return (false, retidas != 0
                            ? $"{TextoRetidas(retidas)} ({agora} pendência(s) ficam guardadas neste computador)"
                            : $"{agora} pendência(s) não diminuíram entre duas voltas");
                    antes = agora;
                }
                return (false, $"a fila não esvaziou em {MaxVoltasAoSair} voltas");
            }
            catch (Exception ex)
            {
                return (false, "erro na sincronização " + finalidade + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Runs the action holding the cycle lock, so no cycle runs at the same time. Returns false
        /// without running it if the lock is not free within espera.
        /// </summary>
        public async Task<(bool ok, T resultado)> ExecutarComCicloParadoAsync<T>(Func<Task<T>> acao, TimeSpan espera)
        {
            if (!await _trava.WaitAsync(espera).ConfigureAwait(false))
                return (false, default);
            try
            {
                var resultado = await acao().ConfigureAwait(false);
                return (true, resultado);
            }
            finally
            {
                _trava.Release();
                // Requests that arrived while the action held the lock are run right away, without
                // the backoff check.
                if (Interlocked.Exchange(ref _pedido, 0) == 1)
                    _ = Task.Run(() => SincronizarAsync());
            }
        }

        /// <summary>
        /// Clears the cursor of that account's own database file, not the open one.
        /// </summary>
        public static bool RecomecarDescida(int conta, long espacoId)
        {
            try
            {
                var contexto = SessaoLocal.Capturar();
                if (conta <= 0 || contexto.Conta != conta) return false;
                var caminho = Path.Combine(Database.PastaDados, "contas",
                    conta.ToString(CultureInfo.InvariantCulture), "sia.db");
                return RecomecarDescida(contexto, caminho, espacoId);
            }
            catch { return false; }
        }

        public static bool RecomecarDescida(SessaoLocal.Contexto contexto, string caminhoBanco, long espacoId)
        {
            // The empty action only checks that the session is still current.
            if (contexto.Conta <= 0 || !SessaoLocal.AplicarSeAtual(contexto, () => { }))
                return false;
            try
            {
                var cs = new SqliteConnectionStringBuilder();
                cs.DataSource = caminhoBanco;
                // ReadWrite does not create a missing file, so a wrong path fails instead of
                // creating an empty database.
                cs.Mode = SqliteOpenMode.ReadWrite;
                using var c = new SqliteConnection(cs.ToString());
                c.Open();
                // Cursor and its space change together, so BaixarAsync never sees a cleared cursor
                // tied to the old space.
                using var tx = c.BeginTransaction();
                Estado(c, "cursor", "");
                // A non-positive id stores "", meaning a space not yet confirmed.
                Estado(c, ChaveCursorEspaco, espacoId > 0 ? espacoId.ToString(CultureInfo.InvariantCulture) : "");
                tx.Commit();
                return true;
            }
            catch (Exception ex)
            {
                if (contexto.Atual)
                    RegistrarNoLog("troca de espaço: o cursor não pôde ser apagado agora (" + ex.Message +
                                   "); a próxima descida confere o espaço do cursor e recomeça completa");
                return false;
            }
        }

        public static bool RecomecarDescida(int conta) => RecomecarDescida(conta, 0);

        public async Task<(bool ok, string erro)> DesfazerAlteracaoRecusadaAsync(string tipo, long localId)
        {
            try
            {
                if ((tipo != "aviso" && tipo != "anuncio") || localId <= 0)
                    return (false, "Item inválido.");
                var conta = Database.ContaId;
                if (conta <= 0)
                    return (false, "Nenhuma conta está ligada a este computador. Entre de novo.");
                var (parado, resultado) = await ExecutarComCicloParadoAsync(
                    () => Task.FromResult(DesfazerComCicloParado(conta, tipo, localId)),
                    TimeSpan.FromSeconds(30)).ConfigureAwait(false);
                if (!parado)
                    return (false, "A sincronização deste computador está em andamento. Aguarde alguns segundos e tente de novo.");
                if (resultado.ok)
                {
                    _ = Task.Run(() => SincronizarAsync());
                    try { Mudou?.Invoke(); } catch { }
                }
                return resultado;
            }
            catch (Exception ex)
            {
                RegistrarNoLog("desfazer alteração recusada falhou: " + ex.Message);
                return (false, "Não foi possível desfazer agora. Tente de novo em instantes.");
            }
        }

        /// <summary>
        /// Runs with the cycle stopped. Drops a plan-refused edit of an attached file, so the full
        /// descent brings back the site version.
        /// </summary>
        private static (bool ok, string erro) DesfazerComCicloParado(int conta, string tipo, long localId)
        {
            if (Database.ContaId != conta)
                return (false, "A conta deste computador mudou. Entre de novo.");
            var tabela = tipo == "aviso" ? "avisos" : "anuncios";
            using var c = new SqliteConnection(Cs);
            c.Open();
            // Without the column there is no way to confirm that the server holds an attached file
            // for this item.
            if (!TemFonteServidor(c))
                return (false, "Este computador ainda não sabe como o item está gravado no site. Tente de novo depois da próxima sincronização.");
            // Serializable, so the checks and the changes below see one consistent state.
            using var tx = c.BeginTransaction(System.Data.IsolationLevel.Serializable);
            var remoto = ExecScalar(c,
                @"SELECT COALESCE(s.remoto_id, 0) FROM sync_itens s
                                             JOIN " + tabela + @" t ON t.id = s.local_id
                                             JOIN sync_recusados r ON r.tipo = s.tipo AND r.local_id = s.local_id
                                            WHERE s.tipo=$t AND s.local_id=$l AND s.alterado = 1 AND s.removido = 0
                                              AND COALESCE(s.fonte_servidor, '') = 'arquivo' AND t.fonte = 'arquivo'",
                ("$t", tipo), ("$l", localId));
            if (remoto <= 0)
                return (false, "Este item não tem mais uma alteração recusada para desfazer. A lista é atualizada em instantes.");
            // A full descent overwrites any pending linked edit whose revisao is 0 (see
            // AplicarBaixados). Because this method clears the cursor, it refuses while another
            // such edit is waiting.
            if (ExecScalar(c, @"
SELECT COUNT(*) FROM sync_itens s
 WHERE s.alterado = 1 AND s.removido = 0 AND s.remoto_id IS NOT NULL
   AND NOT (s.tipo = $t AND s.local_id = $l)
   AND ((s.tipo = 'aviso'   AND EXISTS (SELECT 1 FROM avisos   t WHERE t.id = s.local_id AND t.revisao = 0))
     OR (s.tipo = 'anuncio' AND EXISTS (SELECT 1 FROM anuncios t WHERE t.id = s.local_id AND t.revisao = 0)))",
                ("$t", tipo), ("$l", localId)) > 0)
                return (false, "Há outra alteração deste computador esperando envio, e desfazer agora poderia apagá-la. Tente de novo depois da próxima sincronização.");
            // With alterado = 0 the refused edit is no longer sent. Clearing the cursor makes the
            // full descent overwrite the row with the site version.
            Exec(c, "UPDATE sync_itens SET alterado=0 WHERE tipo=$t AND local_id=$l", ("$t", tipo), ("$l", localId));
            Exec(c, "DELETE FROM sync_recusados WHERE tipo=$t AND local_id=$l", ("$t", tipo), ("$l", localId));
            Estado(c, "cursor", "");
            tx.Commit();
            RegistrarNoLog($"{tipo} local {localId.ToString(CultureInfo.InvariantCulture)} / servidor {remoto.ToString(CultureInfo.InvariantCulture)}: a pessoa desfez a alteração recusada pelo plano; " +
                           "a descida completa traz a versão do site.");
            return (true, null);
        }

        public void InformarEspaco(int conta, long espacoId)
        {
            lock (_travaEspacoConhecido)
            {
                _contaEspacoConhecido = conta;
                // Non-positive ids are stored as 0, meaning no known space.
                _espacoConhecido = conta > 0 && espacoId > 0 ? espacoId : 0;
            }
        }

        private long EspacoConhecido(int conta)
        {
            lock (_travaEspacoConhecido)
                return conta > 0 && _contaEspacoConhecido == conta ? _espacoConhecido : 0;
        }

        private bool ManterCache(string motivo)
        {
            // Always false, so SincronizarAntesDeSairAsync returns true only when the queue
            // emptied.
            MotivoCacheMantido = motivo;
            RegistrarNoLog($"saída sem descartar o cache local: {motivo}");
            return false;
        }

        public static long PendenciasNaoConfirmadas(string caminhoBanco)
        {
            try
            {
                // -1 means "could not check", never "empty".
                if (string.IsNullOrEmpty(caminhoBanco) || !File.Exists(caminhoBanco)) return -1;
                var cs = new SqliteConnectionStringBuilder();
                cs.DataSource = caminhoBanco;
                // Read-only, so a check on a database that is not open here cannot create or
                // change it.
                cs.Mode = SqliteOpenMode.ReadOnly;
                using var c = new SqliteConnection(cs.ToString());
                c.Open();
                using var cmd = c.CreateCommand();
                // Counts local content rows that lack an uploaded, unchanged link (new, edited or
                // never linked), plus linked deletions not yet confirmed. Example: 2 new avisos +
                // 1 edited anuncio + 1 deleted linked aviso = 4.
                cmd.CommandText = @"
SELECT
  (SELECT COUNT(*) FROM avisos t
    WHERE NOT EXISTS (SELECT 1 FROM sync_itens s
                       WHERE s.tipo = 'aviso' AND s.local_id = t.id
                         AND s.alterado = 0 AND s.remoto_id IS NOT NULL))
+ (SELECT COUNT(*) FROM anuncios t
    WHERE NOT EXISTS (SELECT 1 FROM sync_itens s
                       WHERE s.tipo = 'anuncio' AND s.local_id = t.id
                         AND s.alterado = 0 AND s.remoto_id IS NOT NULL))
+ (SELECT COUNT(*) FROM sync_itens s
    WHERE s.tipo = 'aviso' AND s.alterado = 1 AND s.remoto_id IS NOT NULL
      AND (s.removido = 1 OR NOT EXISTS (SELECT 1 FROM avisos t WHERE t.id = s.local_id)))
+ (SELECT COUNT(*) FROM sync_itens s
    WHERE s.tipo = 'anuncio' AND s.alterado = 1 AND s.remoto_id IS NOT NULL
      AND (s.removido = 1 OR NOT EXISTS (SELECT 1 FROM anuncios t WHERE t.id = s.local_id)))";
                var v = cmd.ExecuteScalar();
                return v == null || v == DBNull.Value ? -1 : Convert.ToInt64(v, CultureInfo.InvariantCulture);
            }
            catch { return -1; }
        }

        private static bool AcervoConferido(int conta)
        {
            // A cycle started for another account reports the holdings as checked, so it never
            // starts a reconcile on the database now open.
            if (Database.ContaId != conta) return true;
            try
            {
                using var c = new SqliteConnection(Cs);
                c.Open();
                return Estado(c, ChaveAcervoMarcado) == "1";
            }
            catch { return false; }
        }

        private static void MarcarAcervoConferido(int conta)
        {
            if (Database.ContaId != conta) return;
            try
            {
                using var c = new SqliteConnection(Cs);
                c.Open();
                Estado(c, ChaveAcervoMarcado, "1");
            }
            catch { }
        }

        private static bool ConferenciaEsgotada(int conta)
        {
            // For the same reason a stale account never counts as exhausted.
            if (Database.ContaId != conta) return false;
            try
            {
                using var c = new SqliteConnection(Cs);
                c.Open();
                return int.TryParse(Estado(c, ChaveTentativasAcervo), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var n) && n >= TetoConferencia;
            }
            catch { return false; }
        }

        /// <summary>
        /// Counts one failed holdings check and logs how creations are treated from now on.
        /// </summary>
        private static void ConferenciaNaoFechou(int conta, string motivo)
        {
            if (Database.ContaId != conta) return;
            int tentativa = -1;
            try
            {
                using var c = new SqliteConnection(Cs);
                c.Open();
                int.TryParse(Estado(c, ChaveTentativasAcervo), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var n);
                // Unreadable or negative counts restart at 1. Example: stored "11" → attempt 12,
                // which hits TetoConferencia, and from the next cycle creations go up without
                // waiting.
                tentativa = Math.Max(n, 0) + 1;
                Estado(c, ChaveTentativasAcervo, tentativa.ToString(CultureInfo.InvariantCulture));
            }
            catch { tentativa = -1; }
            // -1 means the attempt could not be counted or stored.
            var txt = tentativa < 0
                ? $"conferência do acervo local pendente (o ciclo não pôde ser contado): {motivo}."
                : tentativa < TetoConferencia
                    ? $"conferência do acervo local pendente ({tentativa}/{TetoConferencia}): {motivo}. " +
                      "O que foi criado neste computador espera a conferência para subir."
                    : tentativa == TetoConferencia
                        ? $"conferência do acervo local não fechou em {TetoConferencia} ciclos: {motivo}. " +
                          "A partir do próximo ciclo o que foi criado neste computador sobe sem esperar (pode " +
                          "repetir no site um item que já existia lá); a conferência segue sendo tentada."
                        : $"conferência do acervo local ainda pendente ({tentativa}º ciclo): {motivo}. " +
                          "As criações já sobem sem esperar.";
            RegistrarNoLog(txt);
        }

        /// <summary>
        /// Clears the cursor (forcing a full descent) only when that descent cannot overwrite a
        /// pending change. soPorRetidas tells whether only held edits blocked it.
        /// </summary>
        private static bool ZerarCursor(int conta, bool segurarVinculados, out bool soPorRetidas)
        {
            soPorRetidas = false;
            if (Database.ContaId != conta) return false;
            try
            {
                using var c = new SqliteConnection(Cs);
                c.Open();
                using (var cmd = c.CreateCommand())
                {
                    // The cursor is cleared only when a full descent cannot overwrite a pending
                    // change. Linked edits with revisao > 0 are allowed, because AplicarBaixados
                    // keeps them while the server revision is not higher. Linked edits with
                    // revisao <= 0, pending deletions and rows whose content is gone all block.
                    // Column 0 counts the blockers that are not held; column 1 counts held edits
                    // (only when $sv = 1). Example: one pending edit at revisao 3 → (0, 0), cursor
                    // cleared. One at revisao 0 with holding on → (0, 1), refused and soPorRetidas
                    // = true.
                    cmd.CommandText = @"
SELECT COALESCE(SUM(CASE WHEN q.edicao = 1 AND q.rev > 0 THEN 0
                         WHEN q.edicao = 1 AND $sv = 1 THEN 0
                         ELSE 1 END), 0),
       COALESCE(SUM(CASE WHEN q.edicao = 1 AND q.rev <= 0 AND $sv = 1 THEN 1 ELSE 0 END), 0)
  FROM (SELECT (s.removido = 0 AND (av.id IS NOT NULL OR an.id IS NOT NULL)) AS edicao,
               COALESCE(av.revisao, an.revisao, 0) AS rev
          FROM sync_itens s
          LEFT JOIN avisos   av ON s.tipo = 'aviso'   AND av.id = s.local_id
          LEFT JOIN anuncios an ON s.tipo = 'anuncio' AND an.id = s.local_id
         WHERE s.alterado = 1 AND s.remoto_id IS NOT NULL) q";
                    cmd.Parameters.AddWithValue("$sv", segurarVinculados ? 1 : 0);
                    using var r = cmd.ExecuteReader();
                    if (!r.Read()) return false;
                    var seguras = r.GetInt64(0);
                    var retidas = r.GetInt64(1);
                    if (seguras > 0 || retidas > 0)
                    {
                        soPorRetidas = seguras == 0;
                        return false;
                    }
                }
                Estado(c, "cursor", "");
                return true;
            }
            catch { soPorRetidas = false; return false; }
        }

        /// <summary>
        /// -1 on a read error.
        /// </summary>
        private static long ContarRetidas(int conta)
        {
            if (Database.ContaId != conta) return 0;
            try
            {
                using var c = new SqliteConnection(Cs);
                c.Open();
                using var cmd = c.CreateCommand();
                cmd.CommandText = @"
SELECT COUNT(*) FROM sync_itens s
 WHERE s.alterado = 1 AND s.removido = 0 AND s.remoto_id IS NOT NULL
   AND ((s.tipo = 'aviso'   AND EXISTS (SELECT 1 FROM avisos   t WHERE t.id = s.local_id))
     OR (s.tipo = 'anuncio' AND EXISTS (SELECT 1 FROM anuncios t WHERE t.id = s.local_id)))";
                return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
            catch { return -1; }
        }

        private static string TextoRetidas(long retidas)
            => (retidas > 0 ? retidas.ToString(CultureInfo.InvariantCulture) + " alteração(ões) em item(ns) que já existe(m) no site"
                            : "alterações em itens que já existem no site")
               + " aguardam uma conferência deste computador com o servidor e ainda não foram enviadas; " +
               "nada foi perdido: elas ficam guardadas aqui e sobem assim que a conferência terminar";

        /// <summary>
        /// Marks all unlinked rows as creations and the holdings as checked, both in one
        /// transaction.
        /// </summary>
        private static bool ConferirAcervo(int conta)
        {
            if (Database.ContaId != conta) return false;
            try
            {
                using var c = new SqliteConnection(Cs);
                c.Open();
                using var tx = c.BeginTransaction(System.Data.IsolationLevel.Serializable);
                MarcarSemVinculo(c);
                Estado(c, ChaveAcervoMarcado, "1");
                tx.Commit();
                return true;
            }
            catch (Exception ex)
            {
                RegistrarNoLog("conferência do acervo local não concluiu; tenta de novo no próximo ciclo: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// True only when every link is confirmed as this account's. Until then, edits to linked
        /// items are held.
        /// </summary>
        private async Task<bool> ConferirVinculosAsync(int conta, SessaoLocal.Contexto? origem = null)
        {
            var contexto = origem ?? SessaoLocal.Capturar();
            if (conta <= 0 || contexto.Conta != conta) return false;
            try
            {
                List<(string tipo, long remoto)> vinculos = null;
                bool conferidos = false;
                if (!SessaoLocal.AplicarSeAtual(contexto, () =>
                {
                    using var c = new SqliteConnection(Cs);
                    c.Open();
                    conferidos = Estado(c, ChaveVinculosConferidos) == "1";
                    if (!conferidos) vinculos = LerVinculos(c);
                }))
                    return false;
                // Once marked, the check never runs again for this database.
                if (conferidos)
                    return true;
                // With no links there is nothing to ask the server. The empty call only marks the
                // check done.
                if (vinculos.Count == 0)
                    return RemoverVinculosDeOutraConta(conta, vinculos, true, contexto);
                var (ok, fora, motivo, desconhecido) = await ConfirmarDonoAsync(conta, vinculos, contexto).ConfigureAwait(false);
                if (!contexto.Atual) return false;
                if (!ok)
                {
                    // An unknown state (no connection, not a timeout) is not logged, to avoid one
                    // line per offline cycle.
                    if (!desconhecido)
                        RegistrarNoLog($"conferência dos vínculos deste banco com o servidor não fechou ({motivo}). " +
                                       "Nada foi apagado; até ela fechar, a alteração de item que já existe no site " +
                                       "espera neste computador (criação e exclusão seguem). Tenta de novo no próximo ciclo.");
                    return false;
                }
                return RemoverVinculosDeOutraConta(conta, fora, true, contexto);
            }
            catch (Exception ex)
            {
                RegistrarNoLog($"conferência dos vínculos deste banco não rodou (tenta de novo no próximo ciclo): {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// After a complete descent, asks about links the listing left out, and removes only those
        /// the server confirms belong to another account.
        /// </summary>
        private async Task ConferirAusentesDaDescidaAsync(int conta, HashSet<(string tipo, long id)> listados,
                                                          SessaoLocal.Contexto? origem = null)
        {
            var contexto = origem ?? SessaoLocal.Capturar();
            if (contexto.Conta != conta) return;
            try
            {
                var ausentes = new List<(string tipo, long id)>();
                if (!SessaoLocal.AplicarSeAtual(contexto, () =>
                {
                    using var c = new SqliteConnection(Cs);
                    c.Open();
                    foreach (var v in LerVinculos(c))
                        if (!listados.Contains(v)) ausentes.Add(v);
                }))
                    return;
                if (ausentes.Count == 0) return;
                var (ok, fora, motivo, desconhecido) = await ConfirmarDonoAsync(conta, ausentes, contexto).ConfigureAwait(false);
                if (!contexto.Atual) return;
                if (!ok)
                {
                    RegistrarNoLog($"descida completa: {ausentes.Count.ToString(CultureInfo.InvariantCulture)} vínculo(s) deste " +
                                   $"computador não vieram na lista do servidor, e a confirmação não fechou ({motivo}). Nada foi " +
                                   "apagado; a próxima descida completa confere de novo.");
                    return;
                }
                // Ids the server lists for this account stay, even though the descent did not list
                // them.
                if (fora.Count < ausentes.Count)
                    RegistrarNoLog($"descida completa: {(ausentes.Count - fora.Count).ToString(CultureInfo.InvariantCulture)} vínculo(s) não vieram " +
                                   "na lista do servidor, mas ele confirmou que são desta conta; ficam como estão.");
                if (fora.Count > 0)
                    RemoverVinculosDeOutraConta(conta, fora, false, contexto);
            }
            catch (Exception ex)
            {
                RegistrarNoLog($"descida completa: a conferência dos vínculos não rodou (tenta na próxima): {ex.Message}");
            }
        }

        private static List<(string tipo, long remoto)> LerVinculos(SqliteConnection c)
        {
            var lista = new List<(string tipo, long remoto)>();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT DISTINCT tipo, remoto_id FROM sync_itens WHERE remoto_id IS NOT NULL AND remoto_id > 0 AND tipo IN ('aviso','anuncio') ORDER BY tipo, remoto_id";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                lista.Add((r.GetString(0), r.GetInt64(1)));
            return lista;
        }

        /// <summary>
        /// Asks the server which linked ids belong to this account. Fails as a whole on any doubt,
        /// so nothing is removed on a partial answer.
        /// </summary>
        private async Task<(bool ok, List<(string tipo, long remoto)> fora, string motivo, bool desconhecido)> ConfirmarDonoAsync(
            int conta, List<(string tipo, long remoto)> vinculos, SessaoLocal.Contexto contexto)
        {
            var avisos = new List<long>();
            var anuncios = new List<long>();
            foreach (var (tipo, remoto) in vinculos)
                (tipo == "aviso" ? avisos : anuncios).Add(remoto);
            var fora = new List<(string tipo, long remoto)>();
            // Both lists advance by the same index, so the number of requests is ceil(max(avisos,
            // anuncios) / 500). Example: 1200 avisos and 300 anuncios → 3 posts of (500, 300),
            // (500, 0) and (200, 0).
            for (int i = 0; i < Math.Max(avisos.Count, anuncios.Count); i += LoteConferenciaVinculos)
            {
                if (!contexto.Atual)
                    return (false, null, "a sessão mudou durante a conferência", false);
                // Math.Min on the start and Math.Max(0, …) on the count give an empty range once a
                // list runs out, instead of throwing.
                var loteAv = avisos.GetRange(Math.Min(i, avisos.Count), Math.Max(0, Math.Min(LoteConferenciaVinculos, avisos.Count - i)));
                var loteAn = anuncios.GetRange(Math.Min(i, anuncios.Count), Math.Max(0, Math.Min(LoteConferenciaVinculos, anuncios.Count - i)));
                var r = await _api.PostAsync("/sync/conferir", new { avisos = loteAv, anuncios = loteAn }, true, contexto).ConfigureAwait(false);
                if (!contexto.Atual)
                    return (false, null, "a sessão mudou durante a conferência", false);
                RegistrarRespostaParaIndicador(r);
                // A network failure other than a timeout is reported as an unknown state (the last
                // value).
                if (!r.Ok)
                    return (false, null,
                        (r.Status > 0 ? "HTTP " + r.Status.ToString(CultureInfo.InvariantCulture) + " " : "") +
                        (string.IsNullOrWhiteSpace(r.Codigo) ? "sem código" : r.Codigo),
                        r.SemConexao && r.Codigo != "timeout");
                if (Database.ContaId != conta)
                    return (false, null, "a conta deste computador trocou durante a conferência", false);
                var contaResposta = r.Campo("conta");
                // The answer must name this account as a number, or none of its classification is
                // used.
                if (!(contaResposta.HasValue && contaResposta.Value.ValueKind == JsonValueKind.Number
                      && contaResposta.Value.TryGetInt64(out var contaServidor) && contaServidor == conta))
                    return (false, null, "a resposta não disse que é desta conta", false);
                if (!LerClassificacao(r, "avisos", loteAv, out var foraAv) || !LerClassificacao(r, "anuncios", loteAn, out var foraAn))
                    return (false, null, "resposta incompleta ou ambígua", false);
                foreach (var id in foraAv) fora.Add(("aviso", id));
                foreach (var id in foraAn) fora.Add(("anuncio", id));
            }
            return (true, fora, null, false);
        }

        private static bool LerClassificacao(Resposta r, string campo, List<long> pedidos, out List<long> fora)
        {
            fora = new List<long>();
            var obj = r.Campo(campo);
            if (!obj.HasValue || obj.Value.ValueKind != JsonValueKind.Object) return false;
            var pedidosSet = new HashSet<long>(pedidos);
            var vistos = new HashSet<long>();
            foreach (var (lista, ehFora) in new[] { ("da_conta", false), ("fora_da_conta", true) })
            {
                if (!obj.Value.TryGetProperty(lista, out var arr) || arr.ValueKind != JsonValueKind.Array) return false;
                foreach (var el in arr.EnumerateArray())
                {
                    if (el.ValueKind != JsonValueKind.Number || !el.TryGetInt64(out var id)) return false;
                    // The answer must classify every requested id exactly once, with nothing
                    // extra. Asked {5, 7}: da_conta [5] plus fora_da_conta [7] is accepted. [5,
                    // 5], an unrequested id, or a missing 7 rejects the whole answer, and nothing
                    // is removed.
                    if (!pedidosSet.Contains(id) || !vistos.Add(id)) return false;
                    if (ehFora) fora.Add(id);
                }
            }
            return vistos.Count == pedidosSet.Count;
        }

        /// <summary>
        /// Removes local links (and their copies) that the server said belong to another account,
        /// in one serializable transaction.
        /// </summary>
        private static bool RemoverVinculosDeOutraConta(int conta, List<(string tipo, long remoto)> fora, bool marcarConferidos,
                                                        SessaoLocal.Contexto? origem = null)
        {
            var contexto = origem ?? SessaoLocal.Capturar();
            if (contexto.Conta != conta) return false;
            bool removeu = false;
            // The single & evaluates both sides. The result is true only if the session was still
            // current and the cleanup committed.
            return SessaoLocal.AplicarSeAtual(contexto, () => { removeu = Remover(); }) & removeu;

            bool Remover()
            {
                var cs = Cs;
                if (Database.ContaId != conta) return false;
                int copias = 0;
                var registro = new List<string>();
                try
                {
                    using var c = new SqliteConnection(cs);
                    c.Open();
                    try
                    {
                        using var tx = c.BeginTransaction(System.Data.IsolationLevel.Serializable);
                        // With the flag at '1', deleting another account's copy leaves no pending
                        // tombstone behind. Without it, the next upload would ask this account to
                        // delete an id the server says is not its own.
                        Estado(c, "aplicando", "1");
                        foreach (var (tipo, remoto) in fora)
                        {
                            var tabela = tipo == "aviso" ? "avisos" : "anuncios";
                            var locais = new List<(long local, bool alterado)>();
                            using (var cmd = c.CreateCommand())
                            {
                                cmd.CommandText = "SELECT local_id, alterado FROM sync_itens WHERE tipo=$t AND remoto_id=$r";
                                cmd.Parameters.AddWithValue("$t", tipo);
                                cmd.Parameters.AddWithValue("$r", remoto);
                                using var r = cmd.ExecuteReader();
                                while (r.Read())
                                    locais.Add((r.GetInt64(0), r.GetInt64(1) == 1));
                            }
                            foreach (var (local, alterado) in locais)
                            {
                                object audio;
                                using (var cmd = c.CreateCommand())
                                {
                                    cmd.CommandText = "SELECT audio_arquivo FROM " + tabela + " WHERE id=$i";
                                    cmd.Parameters.AddWithValue("$i", local);
                                    audio = cmd.ExecuteScalar();
                                }
                                // A content row is deleted only when its audio_arquivo read back
                                // as non-null. Otherwise only the link goes.
                                bool tinhaCopia = audio != null && audio != DBNull.Value;
                                if (tinhaCopia)
                                {
                                    Exec(c, "DELETE FROM " + tabela + " WHERE id=$i", ("$i", local));
                                    copias++;
                                }
                                Exec(c, "DELETE FROM sync_itens WHERE tipo=$t AND local_id=$l", ("$t", tipo), ("$l", local));
                                Exec(c, "DELETE FROM sync_recusados WHERE tipo=$t AND local_id=$l", ("$t", tipo), ("$l", local));
                                registro.Add(
                                    $"{tipo} local {local.ToString(CultureInfo.InvariantCulture)} / servidor {remoto.ToString(CultureInfo.InvariantCulture)}: o servidor confirmou que este id não é desta " +
                                    $"conta ({conta.ToString(CultureInfo.InvariantCulture)}) — nem item ativo nem excluído dela; o " +
                                    "vínculo foi herdado de outro banco (tipicamente o de antes da separação por conta). " +
                                    (tinhaCopia ? "A cópia local saiu deste computador e nada dela é enviado para esta conta."
                                                : "Só o vínculo saiu (a linha de conteúdo já não existia aqui).") +
                                    (tinhaCopia && alterado ? " Havia uma alteração feita aqui ainda não enviada: foi descartada junto, porque enviá-la criaria nesta conta o conteúdo de outra." : "") +
                                    (tinhaCopia && (audio as string ?? "") != "" ? " O arquivo de áudio anexado a ela continua no disco." : ""));
                            }
                            // ACKs and saved file names for that server id are dropped whether or
                            // not a local row existed.
                            Exec(c, "DELETE FROM sync_aplicados WHERE tipo=$t AND remoto_id=$r", ("$t", tipo), ("$r", remoto));
                            Exec(c, "DELETE FROM sync_audio_local WHERE tipo=$t AND remoto_id=$r", ("$t", tipo), ("$r", remoto));
                        }
                        if (marcarConferidos)
                            Estado(c, ChaveVinculosConferidos, "1");
                        Estado(c, "aplicando", "0");
                        tx.Commit();
                    }
                    finally
                    {
                        // This runs after the transaction's using scope has ended, so it is
                        // committed (or rolled back) by then. The flag is written again on its
                        // own, so it ends at '0' even when the body threw.
                        Estado(c, "aplicando", "0");
                    }
                }
                catch (Exception ex)
                {
                    RegistrarNoLog("vínculos de outra conta: a limpeza não pôde ser gravada agora (nada foi apagado; tenta de novo): " + ex.Message);
                    return false;
                }
                // Log lines are written only after the commit, so they never describe a cleanup
                // that was rolled back.
                foreach (var linha in registro)
                    RegistrarNoLog(linha);
                // Attached files are not deleted with the rows. Orphan cleanup runs only when a
                // row actually went.
                if (copias > 0)
                    Database.LimparAudiosOrfaos(conta);
                return true;
            }
        }

        /// <summary>
        /// Uploads pending items, config, ACKs and played immediate items in one request, then
        /// applies the answer in a single transaction. Returns false if the session changed or the
        /// request failed.
        /// </summary>
        private async Task<bool> EnviarAsync(int conta, bool soComVinculo = false, bool segurarVinculados = false,
                                             SessaoLocal.Contexto? origem = null)
        {
            var contexto = origem ?? SessaoLocal.Capturar();
            if (contexto.Conta != conta) return false;
            string csOrigem = null;
            // Cs follows Database.DbPath, which changes when the account changes. The path is
            // captured once, so the read and the apply hit the same database.
            if (!SessaoLocal.AplicarSeAtual(contexto, () => { csOrigem = Cs; }))
                return false;

            var avisos = new List<object>();
            var anuncios = new List<object>();
            var mapaAviso = new Dictionary<long, Enviado>();
            var mapaAnuncio = new Dictionary<long, Enviado>();
            var config = new List<object>();
            var aplicados = new List<object>();
            var aplicadosChaves = new List<(string tipo, long remoto)>();
            var agora = new List<object>();
            var agoraIds = new List<long>();
            var agoraAudio = new List<object>();
            var agoraAudioIds = new List<long>();
            using (var c = new SqliteConnection(csOrigem))
            {
                c.Open();
                LerPendentes(c, "aviso", avisos, mapaAviso, soComVinculo, segurarVinculados);
                LerPendentes(c, "anuncio", anuncios, mapaAnuncio, soComVinculo, segurarVinculados);
                LerAplicados(c, aplicados, aplicadosChaves);
                LerAgoraFeitos(c, agora, agoraIds);
                LerAgoraAudioFeitos(c, agoraAudio, agoraAudioIds);
                foreach (var chave in ConfigSincronizavel)
                {
                    using var cmd = c.CreateCommand();
                    cmd.CommandText = "SELECT valor FROM config WHERE chave=$k";
                    cmd.Parameters.AddWithValue("$k", chave);
                    var valor = cmd.ExecuteScalar() as string;
                    // Empty values are not sent, so an empty local value never overwrites the
                    // server's.
                    if (!string.IsNullOrEmpty(valor))
                        config.Add(new { chave, valor });
                }
            }
            if (!contexto.Atual) return false;
            // With nothing to send there is no request, and the upload counts as done.
            if (avisos.Count == 0 && anuncios.Count == 0 && config.Count == 0 && aplicados.Count == 0 &&
                agora.Count == 0 && agoraAudio.Count == 0)
                return true;

            var r = await _api.SincronizarEnviarAsync(
                new { avisos, anuncios, config, aplicados, agora, agora_audio = agoraAudio }, contexto).ConfigureAwait(false);
            if (!SessaoLocal.AplicarSeAtual(contexto, () =>
            {
                RegistrarRespostaParaIndicador(r);
                if (!r.Ok)
                    UltimoErro = r.SemConexao ? null : r.Mensagem;
            }))
                return false;
            if (!r.Ok) return false;
            if (!contexto.Atual) return false;

            int copiasRemovidas = 0;
            var registroRecusa = new List<string>();
            return SessaoLocal.AplicarSeAtual(contexto, () =>
            {
                var recusados = LerRecusadosPlano(r, mapaAviso, mapaAnuncio);
                using (var c = new SqliteConnection(csOrigem))
                {
                    c.Open();
                    try
                    {
                        using var tx = c.BeginTransaction(System.Data.IsolationLevel.Serializable);
                        // The flag must be '1' before AplicarRetorno writes revisao into
                        // avisos/anuncios. Otherwise the AFTER UPDATE trigger would set alterado=1
                        // again, and the same item would be re-sent every cycle.
                        Estado(c, "aplicando", "1");
                        bool temFonte = TemFonteServidor(c);
                        AplicarRetorno(c, r, "avisos", "aviso", recusados, mapaAviso, temFonte, ref copiasRemovidas);
                        AplicarRetorno(c, r, "anuncios", "anuncio", recusados, mapaAnuncio, temFonte, ref copiasRemovidas);
                        GravarRecusados(c, recusados, registroRecusa, ref copiasRemovidas);
                        // The ACK rows sent are deleted only when the server accounted for all of
                        // them.
                        if (AckConfirmado(r, aplicadosChaves.Count))
                            ApagarAplicados(c, aplicadosChaves);
                        var confirmados = r.Campo("agora_confirmados");
                        // Only ids this upload sent are deleted. Any other id in the answer is
                        // ignored.
                        if (confirmados.HasValue && confirmados.Value.ValueKind == JsonValueKind.Array && agoraIds.Count > 0)
                            foreach (var el in confirmados.Value.EnumerateArray())
                                if (el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var id) && agoraIds.Contains(id))
                                    Exec(c, "DELETE FROM sync_agora_feito WHERE remoto_id=$r", ("$r", id));
                        var audioConfirmados = r.Campo("agora_audio_confirmados");
                        if (audioConfirmados.HasValue && audioConfirmados.Value.ValueKind == JsonValueKind.Array && agoraAudioIds.Count > 0)
                            foreach (var el in audioConfirmados.Value.EnumerateArray())
                                if (el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var id) && agoraAudioIds.Contains(id))
                                    Exec(c, "DELETE FROM sync_agora_audio_feito WHERE remoto_id=$r", ("$r", id));
                        // Set by AplicarRetorno after a conflict or a duplicate link; clearing the
                        // cursor makes the next descent complete.
                        if (_reconciliarTudo)
                        {
                            Estado(c, "cursor", "");
                            _reconciliarTudo = false;
                        }
                        Estado(c, "aplicando", "0");
                        tx.Commit();
                    }
                    finally
                    {
                        // Same rule as in the removal path: the flag ends at '0' whether or not
                        // the transaction committed.
                        Estado(c, "aplicando", "0");
                    }
                }
                foreach (var linha in registroRecusa)
                    RegistrarNoLog(linha);
                if (copiasRemovidas > 0)
                    Database.LimparAudiosOrfaos(conta);
            });
        }

        private static Dictionary<(string tipo, long local), Recusa> LerRecusadosPlano(
            Resposta r, Dictionary<long, Enviado> avisos, Dictionary<long, Enviado> anuncios)
        {
            var saida = new Dictionary<(string tipo, long local), Recusa>();
            try
            {
                var campo = r.Campo("recusados_plano");
                if (!campo.HasValue)
                    return saida;
                // Accepted formats: an array (bare local ids or objects with their own tipo), or
                // an object with "avisos" and "anuncios" arrays. A read error keeps what was
                // parsed so far.
                if (campo.Value.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in campo.Value.EnumerateArray())
                        AdicionarRecusa(saida, el, null, avisos, anuncios);
                }
                else if (campo.Value.ValueKind == JsonValueKind.Object)
                {
                    foreach (var (lista, tipo) in new[] { ("avisos", "aviso"), ("anuncios", "anuncio") })
                    {
                        if (campo.Value.TryGetProperty(lista, out var arr) && arr.ValueKind == JsonValueKind.Array)
                            foreach (var el in arr.EnumerateArray())
                                AdicionarRecusa(saida, el, tipo, avisos, anuncios);
                    }
                }
            }
            catch (Exception ex)
            {
                RegistrarNoLog("recusados_plano ilegível na resposta do envio: " + ex.Message);
            }
            return saida;
        }

        private static void AdicionarRecusa(Dictionary<(string tipo, long local), Recusa> saida, JsonElement el, string tipoDaLista,
                                            Dictionary<long, Enviado> avisos, Dictionary<long, Enviado> anuncios)
        {
            long? local = null;
            long? remoto = null;
            string tipo = tipoDaLista;
            var recusa = new Recusa();
            if (el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var n))
            {
                local = n;
            }
            else if (el.ValueKind == JsonValueKind.Object)
            {
                // local_id wins when both ids are present; the server id is used only to search
                // the sent items.
                if (el.TryGetProperty("local_id", out var lid) && lid.ValueKind == JsonValueKind.Number && lid.TryGetInt64(out var l))
                    local = l;
                if (el.TryGetProperty("id", out var rid) && rid.ValueKind == JsonValueKind.Number && rid.TryGetInt64(out var rv))
                    remoto = rv;
                if (tipo == null && el.TryGetProperty("tipo", out var tp) && tp.ValueKind == JsonValueKind.String)
                    tipo = NormalizarTipo(tp.GetString());
                recusa.Motivo = TextoDe(el, "motivo");
                // "recurso" is used when no "motivo" is given.
                if (recusa.Motivo == "")
                    recusa.Motivo = TextoDe(el, "recurso");
                recusa.Mensagem = TextoDe(el, "mensagem");
            }
            else
            {
                return;
            }
            // An entry with neither id cannot be tied to anything sent.
            if (!local.HasValue && !remoto.HasValue) return;

            var achados = new List<(string tipo, long local, Enviado env)>();
            foreach (var (t, mapa) in new[] { ("aviso", avisos), ("anuncio", anuncios) })
            {
                if (tipo != null && tipo != t) continue;
                if (local.HasValue)
                {
                    // Only items sent with content can be refused. Tombstones are stored with
                    // Fonte null and are never matched.
                    if (mapa.TryGetValue(local.Value, out var env) && env.Fonte != null)
                        achados.Add((t, local.Value, env));
                }
                else
                {
                    foreach (var kv in mapa)
                        if (kv.Value.Fonte != null && kv.Value.Remoto == remoto)
                            achados.Add((t, kv.Key, kv.Value));
                }
            }
            // With no type given, one server id can match a sent aviso and a sent anuncio. In that
            // case only the 'arquivo' sources are taken as refused.
            if (tipo == null && achados.Count > 1 && achados.Exists(x => x.env.Fonte == "arquivo"))
                achados.RemoveAll(x => x.env.Fonte != "arquivo");
            foreach (var a in achados)
                saida[(a.tipo, a.local)] = recusa;
        }

        private static string NormalizarTipo(string t)
        {
            t = (t ?? "").Trim().ToLowerInvariant();
            switch (t)
            {
                case "aviso":
                case "avisos":
                    return "aviso";
                case "anuncio":
                case "anuncios":
                case "anúncio":
                case "anúncios":
                    return "anuncio";
                // An unknown type becomes null, which searches both kinds, the same as no type.
                default:
                    return null;
            }
        }

        private static string TextoDe(JsonElement o, string campo)
        {
            if (!o.TryGetProperty(campo, out var v) || v.ValueKind != JsonValueKind.String) return "";
            return (v.GetString() ?? "").Trim();
        }

        /// <summary>
        /// Records plan refusals, or discards copies that no longer belong to this space.
        /// </summary>
        private static void GravarRecusados(SqliteConnection c, Dictionary<(string tipo, long local), Recusa> recusados,
                                            List<string> registro, ref int copiasRemovidas)
        {
            foreach (var par in recusados)
            {
                var (tipo, local) = par.Key;
                var tabela = tipo == "aviso" ? "avisos" : "anuncios";
                // tocar_aqui = 0 on a linked row is what the descent writes when a pending item
                // has left this space. Such an item refused by the plan has nothing left to wait
                // for here, so its copy is discarded instead of being recorded as refused.
                long remoto = ExecScalar(c, "SELECT COALESCE(s.remoto_id, 0) FROM sync_itens s JOIN " + tabela + @" t ON t.id = s.local_id
                                                    WHERE s.tipo=$t AND s.local_id=$l AND t.tocar_aqui = 0",
                    ("$t", tipo), ("$l", local));
                if (remoto > 0)
                {
                    var arquivo = DescartarCopiaDeOutroEspaco(c, tabela, tipo, local, remoto);
                    copiasRemovidas++;
                    registro.Add($"{tipo} local {local.ToString(CultureInfo.InvariantCulture)} / servidor {remoto.ToString(CultureInfo.InvariantCulture)}: não é do espaço deste computador e a edição " +
                                 "feita aqui foi recusada pelo plano da conta. A cópia local e essa edição foram descartadas; no site continua a versão anterior, no espaço dele." +
                                 (arquivo == "" ? "" : " O arquivo de áudio anexado aqui (" + arquivo + ") continua no disco e volta a ser usado se o item voltar para este espaço."));
                }
                else
                {
                    // The refusal is logged only the first time. Later cycles just update motivo,
                    // mensagem and time.
                    long jaRecusado = ExecScalar(c, "SELECT COUNT(*) FROM sync_recusados WHERE tipo=$t AND local_id=$l",
                        ("$t", tipo), ("$l", local));
                    Exec(c, @"INSERT INTO sync_recusados(tipo, local_id, motivo, mensagem, em) VALUES($t,$l,$m,$x,$e)
                          ON CONFLICT(tipo, local_id) DO UPDATE SET motivo=$m, mensagem=$x, em=$e",
                        ("$t", tipo), ("$l", local), ("$m", par.Value.Motivo), ("$x", par.Value.Mensagem),
                        ("$e", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
                    if (jaRecusado == 0)
                        registro.Add($"{tipo} local {local.ToString(CultureInfo.InvariantCulture)} recusado pelo plano da conta " +
                                     $"(motivo: {(par.Value.Motivo == "" ? "não informado" : par.Value.Motivo)}). Continua neste computador " +
                                     "e pendente de envio; o servidor confere de novo a cada ciclo.");
                }
            }
        }

        private static void LerAplicados(SqliteConnection c, List<object> destino, List<(string tipo, long remoto)> chaves)
        {
            using var cmd = c.CreateCommand();
            // At most 300 ACKs per send; the rest go in later sends.
            cmd.CommandText = "SELECT tipo, remoto_id, revisao FROM sync_aplicados LIMIT 300";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var tipo = r.GetString(0);
                var remoto = r.GetInt64(1);
                destino.Add(new { tipo, id = remoto, revisao = r.GetInt64(2) });
                chaves.Add((tipo, remoto));
            }
        }

        private static bool AckConfirmado(Resposta r, int enviados)
        {
            // No ACK sent means nothing to confirm.
            if (enviados == 0) return true;
            var semDispositivo = r.Campo("aplicados_sem_dispositivo");
            // When the server reports no device for these ACKs, they are kept for a later send.
            if (semDispositivo.HasValue && semDispositivo.Value.ValueKind == JsonValueKind.True)
                return false;
            var aplicados = r.Campo("aplicados");
            if (!aplicados.HasValue || aplicados.Value.ValueKind != JsonValueKind.Number || !aplicados.Value.TryGetInt64(out var total))
                return false;
            var recusados = r.Campo("aplicados_recusados");
            if (recusados.HasValue && recusados.Value.ValueKind == JsonValueKind.Number &&
                recusados.Value.TryGetInt64(out var rec) && rec > 0)
                total += rec;
            // Server-side applied plus refused must cover every ACK sent, or all of them are kept
            // and sent again. Example: sent 300, aplicados 295 + aplicados_recusados 5 → deleted.
            // Aplicados 295 alone → kept.
            return total >= enviados;
        }

        private static bool TemAckPendente()
        {
            try
            {
                using var c = new SqliteConnection(Cs);
                c.Open();
                using var cmd = c.CreateCommand();
                cmd.CommandText = SqlConfirmacoesPendentes;
                return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
            }
            catch { return false; }
        }

        private static bool JaFalouAgora(long id)
        {
            try
            {
                using var c = new SqliteConnection(Cs);
                c.Open();
                using var cmd = c.CreateCommand();
                cmd.CommandText = "SELECT 1 FROM sync_agora_feito WHERE remoto_id=$r";
                cmd.Parameters.AddWithValue("$r", id);
                return cmd.ExecuteScalar() != null;
            }
            catch { return false; }
        }

        private static void MarcarAgoraFeito(long id)
        {
            try
            {
                using var c = new SqliteConnection(Cs);
                c.Open();
                using var cmd = c.CreateCommand();
                cmd.CommandText = "INSERT OR IGNORE INTO sync_agora_feito(remoto_id) VALUES($r)";
                cmd.Parameters.AddWithValue("$r", id);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                RegistrarNoLog("marcar imediato " + id.ToString() + " como feito falhou: " + ex.Message);
            }
        }

        /// <summary>
        /// Plays an immediate text once per id and records it for the ACK.
        /// </summary>
        private async Task FalarAgoraDescidoAsync(int conta, long id, string texto)
        {
            var contexto = SessaoLocal.Capturar();
            try
            {
                lock (_agoraTrava)
                {
                    // The same id can arrive again while it is still playing. This in-memory set
                    // stops a second concurrent play, and the table stops it after it has played.
                    if (!_agoraFalando.Add(id)) return;
                }
                try
                {
                    if (contexto.Conta != conta || !contexto.Atual) return;
                    // Also true after a restart, since the table survives until the server
                    // confirms.
                    if (JaFalouAgora(id)) return;
                    var falar = FalarAgora;
                    if (falar == null) return;
                    var (ok, detalhe) = await falar(texto, contexto).ConfigureAwait(false);
                    if (!contexto.Atual) return;
                    if (!ok)
                    {
                        RegistrarNoLog("aviso imediato " + id.ToString() + " não falado" + (detalhe != "" ? ": " + detalhe : ""));
                        return;
                    }
                    // The item is marked only after it played successfully and the session is
                    // still the same. A failed play is not marked, so the same id is played if it
                    // arrives again.
                    if (!SessaoLocal.AplicarSeAtual(contexto, () =>
                    {
                        // This row is the ACK sent in agora on the next upload.
                        MarcarAgoraFeito(id);
                        try
                        {
                            Database.RegistraHistorico(null, "Aviso imediato do site", DateTime.Now.ToString("HH:mm"), "AVISO_AGORA",
                                "falado na hora: \"" + texto + "\"" + (detalhe != "" ? " · " + detalhe : ""));
                        }
                        catch { }
                    }))
                        return;
                    // A cycle is requested so the ACK goes up soon, subject to the backoff in
                    // PodeAtenderPedido.
                    PedirAgora();
                }
                finally
                {
                    lock (_agoraTrava)
                        _agoraFalando.Remove(id);
                }
            }
            catch (Exception ex)
            {
                RegistrarNoLog("aviso imediato " + id.ToString() + " falhou: " + ex.Message);
            }
        }

        private static void LerAgoraFeitos(SqliteConnection c, List<object> destino, List<long> ids)
        {
            try
            {
                using (var limpar = c.CreateCommand())
                {
                    // 172800 s = 48 h. Older entries are dropped before reading, so an id the
                    // server never confirms does not stay forever.
                    limpar.CommandText = "DELETE FROM sync_agora_feito WHERE feito_em < strftime('%s','now') - 172800";
                    limpar.ExecuteNonQuery();
                }
                using var cmd = c.CreateCommand();
                // Oldest first, at most 200 per send; the rest go in later sends.
                cmd.CommandText = "SELECT remoto_id FROM sync_agora_feito ORDER BY feito_em ASC LIMIT 200";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    long id = r.GetInt64(0);
                    destino.Add(id);
                    ids.Add(id);
                }
            }
            catch (Exception ex)
            {
                RegistrarNoLog("ler imediatos falados falhou: " + ex.Message);
            }
        }

        /// <summary>
        /// Downloads and plays an immediate WAV once per id and records it for the ACK.
        /// </summary>
        private async Task TocarAgoraAudioDescidoAsync(int conta, long id)
        {
            var contexto = SessaoLocal.Capturar();
            try
            {
                lock (_agoraTrava)
                {
                    if (!_agoraAudioFalando.Add(id)) return;
                }
                try
                {
                    if (contexto.Conta != conta || !contexto.Atual) return;
                    if (JaFalouAgoraAudio(id)) return;
                    var tocar = TocarAudioAgora;
                    if (tocar == null) return;
                    var wav = await _api.BaixarBytesAsync("/agora/audio?id=" + id.ToString(), null).ConfigureAwait(false);
                    if (!contexto.Atual) return;
                    // 44 bytes is the size of a canonical RIFF/WAVE header. Anything shorter
                    // cannot be a playable WAV.
                    if (wav == null || wav.Length < 44) return;
                    var (ok, detalhe) = await tocar(wav, contexto).ConfigureAwait(false);
                    if (!contexto.Atual) return;
                    if (!ok)
                    {
                        RegistrarNoLog("voz imediata " + id.ToString() + " não tocada" + (detalhe != "" ? ": " + detalhe : ""));
                        return;
                    }
                    if (!SessaoLocal.AplicarSeAtual(contexto, () =>
                    {
                        MarcarAgoraAudioFeito(id);
                        try
                        {
                            Database.RegistraHistorico(null, "Voz imediata do celular", DateTime.Now.ToString("HH:mm"), "AVISO_AGORA",
                                "voz do celular tocada na hora");
                        }
                        catch { }
                    }))
                        return;
                    PedirAgora();
                }
                finally
                {
                    lock (_agoraTrava)
                        _agoraAudioFalando.Remove(id);
                }
            }
            catch (Exception ex)
            {
                RegistrarNoLog("voz imediata " + id.ToString() + " falhou: " + ex.Message);
            }
        }

        private static bool JaFalouAgoraAudio(long id)
        {
            try
            {
                using var c = new SqliteConnection(Cs);
                c.Open();
                using var cmd = c.CreateCommand();
                cmd.CommandText = "SELECT 1 FROM sync_agora_audio_feito WHERE remoto_id=$r";
                cmd.Parameters.AddWithValue("$r", id);
                return cmd.ExecuteScalar() != null;
            }
            catch { return false; }
        }

        private static void MarcarAgoraAudioFeito(long id)
        {
            try
            {
                using var c = new SqliteConnection(Cs);
                c.Open();
                using var cmd = c.CreateCommand();
                cmd.CommandText = "INSERT OR IGNORE INTO sync_agora_audio_feito(remoto_id) VALUES($r)";
                cmd.Parameters.AddWithValue("$r", id);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                RegistrarNoLog("marcar voz imediata " + id.ToString() + " como feita falhou: " + ex.Message);
            }
        }

        private static void LerAgoraAudioFeitos(SqliteConnection c, List<object> destino, List<long> ids)
        {
            try
            {
                using (var limpar = c.CreateCommand())
                {
                    // Same 48 h expiry as the spoken list.
                    limpar.CommandText = "DELETE FROM sync_agora_audio_feito WHERE feito_em < strftime('%s','now') - 172800";
                    limpar.ExecuteNonQuery();
                }
                using var cmd = c.CreateCommand();
                cmd.CommandText = "SELECT remoto_id FROM sync_agora_audio_feito ORDER BY feito_em ASC LIMIT 200";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    long id = r.GetInt64(0);
                    destino.Add(id);
                    ids.Add(id);
                }
            }
            catch (Exception ex)
            {
                RegistrarNoLog("ler vozes imediatas feitas falhou: " + ex.Message);
            }
        }

        private static void ApagarAplicados(SqliteConnection c, List<(string tipo, long remoto)> chaves)
        {
            foreach (var (tipo, remoto) in chaves)
                Exec(c, "DELETE FROM sync_aplicados WHERE tipo=$t AND remoto_id=$r", ("$t", tipo), ("$r", remoto));
        }

        /// <summary>
        /// Collects pending rows of one type and records for each what was sent, so the answer can
        /// be matched back.
        /// </summary>
        private static void LerPendentes(SqliteConnection c, string tipo, List<object> destino, Dictionary<long, Enviado> mapaLocal,
                                         bool soComVinculo = false, bool segurarVinculados = false)
        {
            var tabela = tipo == "aviso" ? "avisos" : "anuncios";
            var origemUid = Estado(c, "banco_uid") ?? "";
            using (var cmd = c.CreateCommand())
            {
                // A row created and deleted here before ever being linked has nothing to tell the
                // server, so its queue entry is dropped.
                cmd.CommandText = @"
DELETE FROM sync_itens
 WHERE tipo = $t
   AND remoto_id IS NULL
   AND local_id NOT IN (SELECT id FROM " + tabela + ")";
                cmd.Parameters.AddWithValue("$t", tipo);
                cmd.ExecuteNonQuery();
            }
            using (var cmd = c.CreateCommand())
            {
                // A refusal lives only while its item exists and still has a pending, non-deleted
                // edit.
                cmd.CommandText = @"
DELETE FROM sync_recusados
 WHERE tipo = $t
   AND (local_id NOT IN (SELECT id FROM " + tabela + @")
        OR local_id NOT IN (SELECT local_id FROM sync_itens WHERE tipo = $t AND alterado = 1 AND removido = 0))";
                cmd.Parameters.AddWithValue("$t", tipo);
                cmd.ExecuteNonQuery();
            }
            using var sel = c.CreateCommand();
            // $so = 1 sends only linked rows, so creations wait for the holdings check. $sv = 1
            // holds linked content edits while still sending creations, deletions and rows whose
            // content is gone. At most 250 rows per type per send; the rest go in later sends.
            sel.CommandText = @"
SELECT s.local_id, s.remoto_id, s.removido, t.*
  FROM sync_itens s LEFT JOIN " + tabela + @" t ON t.id = s.local_id
 WHERE s.tipo = $t AND s.alterado = 1
   AND ($so = 0 OR s.remoto_id IS NOT NULL)
   AND ($sv = 0 OR s.remoto_id IS NULL OR s.removido = 1 OR t.id IS NULL)
 LIMIT 250";
            sel.Parameters.AddWithValue("$t", tipo);
            sel.Parameters.AddWithValue("$so", soComVinculo ? 1 : 0);
            sel.Parameters.AddWithValue("$sv", segurarVinculados ? 1 : 0);
            using var r = sel.ExecuteReader();

            string S(string nome)
            {
                int i = r.GetOrdinal(nome);
                return r.IsDBNull(i) ? "" : r.GetString(i);
            }
            int I(string nome, int pad)
            {
                int i = r.GetOrdinal(nome);
                return r.IsDBNull(i) ? pad : r.GetInt32(i);
            }
            long L(string nome)
            {
                int i = r.GetOrdinal(nome);
                return r.IsDBNull(i) ? 0 : r.GetInt64(i);
            }

            while (r.Read())
            {
                long local = r.GetInt64(0);
                long? remoto = r.IsDBNull(1) ? null : r.GetInt64(1);
                // A tombstone, or a row whose content is gone, goes up as a deletion only if it is
                // linked. An unlinked one has nothing to delete on the server. Column 3 is the
                // first column of the content row; NULL there is taken as no content row found by
                // the LEFT JOIN.
                if (r.GetInt32(2) == 1 || r.IsDBNull(3))
                {
                    if (remoto.HasValue)
                    {
                        mapaLocal[local] = new Enviado(remoto, null);
                        destino.Add(new { id = remoto, removido = true, local_id = local });
                    }
                    continue;
                }
                var fonte = S("fonte");
                var vozId = S("voz_id");
                var mensagem = S("mensagem");
                var item = new Dictionary<string, object>
                {
                    ["id"] = remoto,
                    ["local_id"] = local,
                    ["origem_uid"] = origemUid,
                    ["nome"] = S("nome"),
                    ["mensagem"] = mensagem,
                    ["dias"] = S("dias"),
                    ["fonte"] = fonte,
                    ["voz_id"] = vozId,
                    ["voz_nome"] = S("voz_nome"),
                    ["audio_hash"] = HashAudio(fonte, vozId, mensagem),
                    ["ativo"] = I("ativo", 1) != 0,
                };
                if (tipo == "aviso")
                {
                    item["intervalo_min"] = I("intervalo_min", 30);
                    item["repeticoes"] = I("repeticoes", 1);
                }
                else
                {
                    item["horario"] = S("horario");
                    item["tipo"] = S("tipo");
                    item["repetir"] = I("repetir", 1);
                }
                long revisao = L("revisao");
                // A linked item with revisao 0 is sent without the field. New items always carry
                // it, even 0.
                if (revisao > 0 || !remoto.HasValue)
                    item["revisao"] = revisao;
                mapaLocal[local] = new Enviado(remoto, fonte ?? "");
                destino.Add(item);
            }
        }

        /// <summary>
        /// Applies the server's answer for one kind: links, revisions, refusals and conflicts. An
        /// item not answered keeps its pending state.
        /// </summary>
        private void AplicarRetorno(SqliteConnection c, Resposta r, string campo, string tipo,
                                    Dictionary<(string tipo, long local), Recusa> recusados, Dictionary<long, Enviado> enviados,
                                    bool temFonteServidor, ref int copiasRemovidas)
        {
            var lista = r.Campo(campo);
            if (!lista.HasValue || lista.Value.ValueKind != JsonValueKind.Array) return;
            var tabela = tipo == "aviso" ? "avisos" : "anuncios";
            foreach (var it in lista.Value.EnumerateArray())
            {
                if (!it.TryGetProperty("local_id", out var lid) || lid.ValueKind != JsonValueKind.Number) continue;
                long local = lid.GetInt64();
                long? remoto = it.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number ? idEl.GetInt64() : null;
                bool removido = it.TryGetProperty("removido", out var rm) && rm.ValueKind == JsonValueKind.True;
                bool conflito = it.TryGetProperty("conflito", out var cf) && cf.ValueKind == JsonValueKind.True;
                long? revisao = it.TryGetProperty("revisao", out var rv) && rv.ValueKind == JsonValueKind.Number ? rv.GetInt64() : null;

                // An item flagged in its own entry is added to the refusals unless recusados_plano
                // already listed it.
                if (!removido && it.TryGetProperty("recusado_plano", out var rp) && rp.ValueKind == JsonValueKind.True &&
                    !recusados.ContainsKey((tipo, local)))
                    recusados[(tipo, local)] = new Recusa { Motivo = TextoDe(it, "motivo"), Mensagem = TextoDe(it, "mensagem") };
                // A refused item keeps alterado = 1 and no new link, so it goes up again next
                // cycle.
                if (!removido && recusados.ContainsKey((tipo, local)))
                    continue;
                // Without an id and with no reason given, the row is left pending and resent.
                if (!removido && !remoto.HasValue)
                {
                    RegistrarNoLog(tipo + " local " + local.ToString(CultureInfo.InvariantCulture) +
                                   ": o servidor respondeu sem id e sem dizer por quê; a pendência fica e o item sobe de novo no próximo ciclo.");
                    continue;
                }
                if (!removido)
                {
                    long outro = ExecScalar(c, "SELECT local_id FROM sync_itens WHERE tipo=$t AND remoto_id=$r AND local_id<>$l LIMIT 1",
                        ("$t", tipo), ("$r", remoto.Value), ("$l", local));
                    if (outro > 0)
                    {
                        var rotulo = $"{tipo} local {local.ToString(CultureInfo.InvariantCulture)} e local {outro.ToString(CultureInfo.InvariantCulture)} / servidor {remoto.Value.ToString(CultureInfo.InvariantCulture)}";
                        // Two local rows cannot share one server id. If the other row has a
                        // pending edit, this answer is left unapplied and its row stays pending.
                        // Otherwise the other copy is deleted and a full descent is forced to
                        // restore the server version.
                        if (ExecScalar(c, "SELECT alterado FROM sync_itens WHERE tipo=$t AND local_id=$l", ("$t", tipo), ("$l", outro)) != 0)
                        {
                            RegistrarNoLog("vínculo duplicado (" + rotulo + "): a outra linha tem edição pendente; esta fica sem vínculo por enquanto e é conferida no próximo ciclo.");
                            continue;
                        }
                        Exec(c, "DELETE FROM " + tabela + " WHERE id=$i", ("$i", outro));
                        Exec(c, "DELETE FROM sync_itens WHERE tipo=$t AND local_id=$l", ("$t", tipo), ("$l", outro));
                        copiasRemovidas++;
                        _reconciliarTudo = true;
                        RegistrarNoLog($"vínculo duplicado ({rotulo}): a cópia local {outro.ToString(CultureInfo.InvariantCulture)}, " +
                                       "sem edição pendente, foi apagada; a próxima descida traz a versão do servidor.");
                    }
                }
                using (var cmd = c.CreateCommand())
                {
                    if (removido)
                    {
                        cmd.CommandText = "DELETE FROM sync_itens WHERE tipo=$t AND local_id=$l";
                    }
                    else
                    {
                        cmd.CommandText = "UPDATE sync_itens SET alterado=0, remoto_id=$r WHERE tipo=$t AND local_id=$l";
                        cmd.Parameters.AddWithValue("$r", (object)remoto ?? DBNull.Value);
                    }
                    cmd.Parameters.AddWithValue("$t", tipo);
                    cmd.Parameters.AddWithValue("$l", local);
                    cmd.ExecuteNonQuery();
                }
                Exec(c, "DELETE FROM sync_recusados WHERE tipo=$t AND local_id=$l", ("$t", tipo), ("$l", local));
                // On a conflict the server kept its own version, so the source stored there is
                // unknown and NULL is written.
                if (!removido)
                    GravarFonteServidor(c, temFonteServidor, tipo, local,
                        !conflito && enviados.TryGetValue(local, out var env) && env.Fonte != null ? env.Fonte : null);
                // A conflict still clears alterado above. The local edit is dropped, and the
                // forced full descent brings the site version.
                if (conflito)
                {
                    Conflitos++;
                    _reconciliarTudo = true;
                    RegistrarNoLog($"conflito #{Conflitos}: {tipo} local {local} / servidor {(remoto.HasValue ? remoto.Value.ToString(CultureInfo.InvariantCulture) : "?")} " +
                                   $"recusado; revisao do servidor = {(revisao.HasValue ? revisao.Value.ToString(CultureInfo.InvariantCulture) : "?")}. " +
                                   "A edição feita neste computador foi descartada em favor da versão do site.");
                }
                if (!removido && revisao.HasValue)
                    Exec(c, "UPDATE " + tabela + " SET revisao=$rv WHERE id=$i", ("$rv", revisao.Value), ("$i", local));
            }
        }

        private static void RegistrarNoLog(string texto)
        {
            try
            {
                // Logging failures are swallowed so they never interrupt a sync.
                File.AppendAllText(Path.Combine(Database.PastaDados, "erros.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} sync: {texto}\n");
            }
            catch { }
        }

        /// <summary>
        /// Downloads changes since the cursor. A page is applied only while the session is current,
        /// and it commits data and cursor together.
        /// </summary>
        private async Task<bool> BaixarAsync(int conta, bool reconciliar, HashSet<(string tipo, long id)> listados = null,
                                             SessaoLocal.Contexto? origem = null)
        {
            var contexto = origem ?? SessaoLocal.Capturar();
            if (contexto.Conta != conta) return false;
            string csOrigem = null;
            long espaco = 0;
            string desde = null;
            bool cursorDesteEspaco = false;
            if (!SessaoLocal.AplicarSeAtual(contexto, () =>
            {
                // Same reason: the path is fixed for the whole descent, including later pages.
                csOrigem = Cs;
                _descidaSemConexao = false;
                _descidaSemEspaco = false;
                _falhaDescida = null;
                espaco = EspacoConhecido(conta);
                using var c = new SqliteConnection(csOrigem);
                c.Open();
                desde = Estado(c, "cursor") ?? "";
                var cursorEspaco = Estado(c, ChaveCursorEspaco) ?? "";
                var espacoTxt = espaco.ToString(CultureInfo.InvariantCulture);
                cursorDesteEspaco = espaco > 0 && cursorEspaco == espacoTxt;
                // A cursor from another space, or from an unknown space once 'descida_espacos' is
                // set, would hide that space's events. It is dropped so the descent starts
                // complete. With espaco 0 the cursor is kept as it is.
                if (espaco > 0 && desde != "" && !cursorDesteEspaco &&
                    (cursorEspaco != "" || Estado(c, "descida_espacos") == "1"))
                {
                    Estado(c, "cursor", "");
                    RegistrarNoLog("o cursor da descida era " +
                                   (cursorEspaco == "" ? "de um espaço não confirmado" : "do espaço " + cursorEspaco) +
                                   " e este computador está no espaço " + espacoTxt + ": a descida recomeça completa");
                    desde = "";
                }
            }))
                return false;
            // A new set is made only on the first page of a complete descent. Continuation pages
            // receive it from the caller.
            if (desde == "")
                listados = new HashSet<(string tipo, long id)>();

            Resposta r = await _api.SincronizarBaixarAsync(desde, contexto).ConfigureAwait(false);
            bool processou = false;
            if (!SessaoLocal.AplicarSeAtual(contexto, () => { processou = AplicarDescida(); }) || !processou)
                return false;

            var mais = r.Campo("mais");
            // Pages are chained by recursion. Each page commits its own cursor, so an interruption
            // resumes from the last applied page.
            if (mais.HasValue && mais.Value.ValueKind == JsonValueKind.True)
                return await BaixarAsync(conta, reconciliar, listados, contexto).ConfigureAwait(false);
            // Only a complete listing (desde "" on the first page) is used to look for links the
            // server did not list.
            if (listados != null)
                await ConferirAusentesDaDescidaAsync(conta, listados, contexto).ConfigureAwait(false);
            return contexto.Atual;

            bool AplicarDescida()
            {
                RegistrarRespostaParaIndicador(r);
                if (!r.Ok)
                {
                    UltimoErro = r.SemConexao ? null : r.Mensagem;
                    _descidaSemConexao = r.SemConexao && r.Codigo != "timeout";
                    _descidaSemEspaco = r.Codigo == "espaco_nao_escolhido";
                    _falhaDescida = string.IsNullOrWhiteSpace(r.Mensagem) ? r.Codigo : r.Mensagem;
                    return false;
                }
                if (Database.ContaId != conta) return false;
                var contaResposta = r.Campo("conta");
                // When the answer names an account, it must be this one. Otherwise nothing from
                // this page is written, and the cursor stays where it was.
                if (contaResposta.HasValue &&
                    !(contaResposta.Value.ValueKind == JsonValueKind.Number &&
                      contaResposta.Value.TryGetInt64(out var contaServidor) && contaServidor == conta))
                {
                    _falhaDescida = "a descida respondeu por outra conta";
                    UltimoErro = "A resposta do servidor não era desta conta; nada foi gravado.";
                    RegistrarNoLog("descida recusada: o servidor respondeu por outra conta que não a deste banco local (" +
                                   conta.ToString(CultureInfo.InvariantCulture) + "); nada foi gravado e o cursor ficou onde estava.");
                    return false;
                }
                // Without an account in the answer the listing cannot be trusted, so the absence
                // check after a full descent is skipped.
                if (!contaResposta.HasValue)
                    listados = null;

                int removidos = 0;
                bool configMudou = false;
                var registro = new List<string>();
                using (var c = new SqliteConnection(csOrigem))
                {
                    c.Open();
                    try
                    {
                        using var tx = c.BeginTransaction(System.Data.IsolationLevel.Serializable);
                        // Rows inserted, updated or deleted from the server's listing must not
                        // fire the sync triggers. A deleted row would otherwise turn into a
                        // pending deletion sent back to the server.
                        Estado(c, "aplicando", "1");
                        _recebidosNaDescida += AplicarBaixados(c, r.Campo("avisos"), "aviso", reconciliar, ref removidos, registro);
                        _recebidosNaDescida += AplicarBaixados(c, r.Campo("anuncios"), "anuncio", reconciliar, ref removidos, registro);
                        configMudou = AplicarConfig(c, r.Campo("config"));
                        var proximo = r.Texto("proximo_desde");
                        if (!string.IsNullOrEmpty(proximo))
                        {
                            Estado(c, "cursor", proximo);
                            // The cursor's space is recorded only when that is known to be true:
                            // on a complete descent, or when continuing a cursor already tied to
                            // this space. A complete descent with no known space stores ""
                            // (unconfirmed).
                            if (espaco > 0 && (desde == "" || cursorDesteEspaco))
                                Estado(c, ChaveCursorEspaco, espaco.ToString(CultureInfo.InvariantCulture));
                            else if (desde == "")
                                Estado(c, ChaveCursorEspaco, "");
                        }
                        Estado(c, "aplicando", "0");
                        tx.Commit();
                    }
                    finally
                    {
                        // Same rule: the flag ends at '0' even if applying the page threw.
                        Estado(c, "aplicando", "0");
                    }
                }
                foreach (var linha in registro)
                    RegistrarNoLog(linha);
                if (configMudou && Database.ContaId == conta)
                {
                    try { ConfigRecebida?.Invoke(); }
                    catch (Exception ex) { RegistrarNoLog("config recebida na descida, mas não foi relida em memória: " + ex.Message); }
                }
                if (!contexto.Atual) return false;
                if (removidos > 0)
                    Database.LimparAudiosOrfaos(conta);

                var agora = r.Campo("agora");
                if (agora.HasValue && agora.Value.ValueKind == JsonValueKind.Array && Database.ContaId == conta)
                {
                    foreach (var el in agora.Value.EnumerateArray())
                    {
                        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty("id", out var idEl) ||
                            idEl.ValueKind != JsonValueKind.Number || !idEl.TryGetInt64(out var id) || id <= 0)
                            continue;
                        var mensagem = "";
                        if (el.TryGetProperty("mensagem", out var m) && m.ValueKind == JsonValueKind.String)
                            mensagem = (m.GetString() ?? "").Trim();
                        if (mensagem == "") continue;
                        // Text longer than 600 characters is cut before it is spoken.
                        if (mensagem.Length > 600)
                            mensagem = mensagem.Substring(0, 600);
                        // Fired without awaiting, so the descent is not held up while the message
                        // plays.
                        _ = FalarAgoraDescidoAsync(conta, id, mensagem);
                    }
                }
                var agoraAudio = r.Campo("agora_audio");
                if (agoraAudio.HasValue && agoraAudio.Value.ValueKind == JsonValueKind.Array && Database.ContaId == conta)
                {
                    foreach (var el in agoraAudio.Value.EnumerateArray())
                    {
                        long id = 0;
                        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var n))
                            id = n;
                        else if (el.ValueKind == JsonValueKind.Object && el.TryGetProperty("id", out var idEl) &&
                                 idEl.ValueKind == JsonValueKind.Number && idEl.TryGetInt64(out var n2))
                            id = n2;
                        if (id > 0)
                            _ = TocarAgoraAudioDescidoAsync(conta, id);
                    }
                }
                // If any listed entry has no numeric id, the listing is incomplete. Checking
                // absences against it could remove valid links, so the check is dropped.
                if (listados != null && !AnotarListados(r, listados))
                    listados = null;
                return true;
            }
        }

        /// <summary>
        /// Adds every listed id from one page. False if the page cannot be read as a full list.
        /// </summary>
        private static bool AnotarListados(Resposta r, HashSet<(string tipo, long id)> listados)
        {
            foreach (var (campo, tipo) in new[] { ("avisos", "aviso"), ("anuncios", "anuncio") })
            {
                var lista = r.Campo(campo);
                if (!lista.HasValue || lista.Value.ValueKind != JsonValueKind.Array) return false;
                foreach (var it in lista.Value.EnumerateArray())
                {
                    if (it.ValueKind != JsonValueKind.Object || !it.TryGetProperty("id", out var idEl) ||
                        idEl.ValueKind != JsonValueKind.Number || !idEl.TryGetInt64(out var id))
                        return false;
                    listados.Add((tipo, id));
                }
            }
            return true;
        }

        /// <summary>
        /// Applies one kind of item from a descent page. Returns how many entries had an id. It
        /// must run inside the caller's transaction with 'aplicando' = '1'.
        /// </summary>
        private static int AplicarBaixados(SqliteConnection c, JsonElement? lista, string tipo, bool reconciliar,
                                           ref int removidos, List<string> registro)
        {
            if (!lista.HasValue || lista.Value.ValueKind != JsonValueKind.Array) return 0;
            var tabela = tipo == "aviso" ? "avisos" : "anuncios";
            int recebidos = 0;
            bool temFonte = TemFonteServidor(c);
            // Tombstones are collected only in reconcile mode.
            var lapides = reconciliar ? new List<(long remoto, JsonElement it)>() : null;
            foreach (var it in lista.Value.EnumerateArray())
            {
                string T(string nome) =>
                    it.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";
                int N(string nome, int pad) =>
                    it.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : pad;

                if (!it.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.Number) continue;
                long remoto = idEl.GetInt64();
                // Every entry with a numeric id counts as received, including removals.
                recebidos++;
                // Either a true removido or a non-blank removido_em marks a removal.
                bool removido = (it.TryGetProperty("removido", out var rm) && rm.ValueKind == JsonValueKind.True) ||
                                (it.TryGetProperty("removido_em", out var re) && re.ValueKind == JsonValueKind.String &&
                                 !string.IsNullOrWhiteSpace(re.GetString()));
                long? local = LocalDe(c, tipo, remoto);
                // Only an explicit false or 0 in para_mim puts an item outside this space. A
                // missing field counts as in it.
                bool foraDoEspaco = !removido && Booleano(it, "para_mim") == 0;

                if (foraDoEspaco)
                {
                    // An item outside this space that has no copy here needs nothing.
                    if (!local.HasValue) continue;
                    long? revServidor = it.TryGetProperty("revisao", out var rv) && rv.ValueKind == JsonValueKind.Number &&
                                        rv.TryGetInt64(out var rvv) ? rvv : null;
                    var (pendente, semConteudo, revLocal) = SituacaoPendente(c, tabela, tipo, local.Value);
                    var rotulo = $"{tipo} local {local.Value.ToString(CultureInfo.InvariantCulture)} / servidor {remoto.ToString(CultureInfo.InvariantCulture)}";
                    // A pending deletion, or a row without content, is left for the upload to
                    // finish.
                    if (semConteudo) continue;
                    // An item outside this space is kept here only while it has a local edit that
                    // is not older than the site's version: local revisao 0, server revisao
                    // unknown, or server <= local. It stops playing here (tocar_aqui = 0) and goes
                    // up on the next upload. Example: local 4, server 4 → kept. Server 5 → the
                    // copy and the edit are discarded.
                    if (pendente && (revLocal <= 0 || !revServidor.HasValue || revServidor.Value <= revLocal))
                    {
                        Exec(c, "UPDATE " + tabela + " SET tocar_aqui=0 WHERE id=$i", ("$i", local.Value));
                        registro?.Add(rotulo + ": o item não é do espaço deste computador, mas há edição feita aqui ainda não enviada. Ele parou de tocar aqui; a edição sobe no próximo envio e a cópia local sai depois.");
                        continue;
                    }
                    if (pendente && registro != null)
                        registro.Add($"{rotulo}: havia edição neste computador ainda não enviada, mas o site mudou o item depois " +
                                     $"(revisão {revServidor.Value.ToString(CultureInfo.InvariantCulture)} > {revLocal.ToString(CultureInfo.InvariantCulture)}) e ele não é do espaço deste computador. " +
                                     "Vale a versão do site; a cópia local e a edição foram descartadas.");
                    DescartarCopiaDeOutroEspaco(c, tabela, tipo, local.Value, remoto);
                    removidos++;
                }
                else if (removido)
                {
                    // A removed item will not come back to this space, so any saved file name for
                    // it is dropped.
                    Exec(c, "DELETE FROM sync_audio_local WHERE tipo=$t AND remoto_id=$r", ("$t", tipo), ("$r", remoto));
                    if (local.HasValue)
                    {
                        Exec(c, "DELETE FROM " + tabela + " WHERE id=$i", ("$i", local.Value));
                        Exec(c, "DELETE FROM sync_itens WHERE tipo=$t AND local_id=$l", ("$t", tipo), ("$l", local.Value));
                        Exec(c, "DELETE FROM sync_aplicados WHERE tipo=$t AND remoto_id=$r", ("$t", tipo), ("$r", remoto));
                        Exec(c, "DELETE FROM sync_recusados WHERE tipo=$t AND local_id=$l", ("$t", tipo), ("$l", local.Value));
                        removidos++;
                    }
                    else
                    {
                        // An unlinked deletion matters only in reconcile mode, where it may match
                        // a local row (see ConferirLapide).
                        lapides?.Add((remoto, it));
                    }
                }
                else
                {
                    bool vinculouAgora = false;
                    if (!local.HasValue && reconciliar)
                    {
                        local = tipo == "aviso"
                            ? LocalSemVinculo(c, tabela, tipo, "intervalo_min", N("intervalo_min", 30), T("nome"), T("mensagem"))
                            : LocalSemVinculo(c, tabela, tipo, "horario", T("horario"), T("nome"), T("mensagem"));
                        vinculouAgora = local.HasValue;
                    }
                    var ativoLido = Booleano(it, "ativo");
                    // A missing or unreadable ativo keeps the local value (COALESCE below) on
                    // update and becomes 1 on insert.
                    object ativo = ativoLido.HasValue ? ativoLido.Value : null;
                    int paraMim = Booleano(it, "para_mim") ?? 1;
                    object revisao = it.TryGetProperty("revisao", out var rev) && rev.ValueKind == JsonValueKind.Number
                        ? rev.GetInt64() : null;

                    bool manterEdicao = false;
                    // A row matched just now is a local creation with no server revision of its
                    // own, so the site version is applied to it.
                    if (local.HasValue && !vinculouAgora && revisao is long revServ)
                    {
                        using var cmd = c.CreateCommand();
                        cmd.CommandText = @"SELECT s.alterado, s.removido, t.revisao
                                          FROM sync_itens s JOIN " + tabela + @" t ON t.id = s.local_id
                                         WHERE s.tipo = $t AND s.local_id = $l";
                        cmd.Parameters.AddWithValue("$t", tipo);
                        cmd.Parameters.AddWithValue("$l", local.Value);
                        using var rd = cmd.ExecuteReader();
                        if (rd.Read() && rd.GetInt64(0) == 1 && rd.GetInt64(1) == 0 && !rd.IsDBNull(2))
                        {
                            long revLocal = rd.GetInt64(2);
                            var rotulo = $"{tipo} local {local.Value.ToString(CultureInfo.InvariantCulture)} / servidor {remoto.ToString(CultureInfo.InvariantCulture)}";
                            // A pending local edit survives the descent only if it has its own
                            // revision and the server's is not newer. Local 5 vs server 5 → kept.
                            // Local 5 vs server 6 → the site version overwrites it and the drop is
                            // logged. Local 0 → overwritten without a log line.
                            if (revLocal > 0 && revServ <= revLocal)
                                manterEdicao = true;
                            else if (revLocal > 0)
                                registro?.Add($"{rotulo}: havia edição neste computador ainda não enviada, mas o site mudou o item " +
                                              $"depois (revisão {revServ.ToString(CultureInfo.InvariantCulture)} > {revLocal.ToString(CultureInfo.InvariantCulture)}). Vale a versão do site; a edição local foi descartada.");
                        }
                    }

                    if (manterEdicao)
                    {
                        Exec(c, "UPDATE " + tabela + " SET tocar_aqui=$ta WHERE id=$i", ("$ta", paraMim), ("$i", local.Value));
                        GravarFonteServidor(c, temFonte, tipo, local.Value, T("fonte"));
                        continue;
                    }

                    if (local.HasValue)
                    {
                        // Every field comes from the server; ativo and revisao keep their local
                        // values when the server sent none.
                        if (tipo == "aviso")
                            Exec(c, @"UPDATE avisos SET nome=$n, intervalo_min=$iv, mensagem=$m, dias=$d,
                                   repeticoes=$rp, fonte=$f, voz_id=$vi, voz_nome=$vn,
                                   ativo=COALESCE($at, ativo), tocar_aqui=$ta, revisao=COALESCE($rev, revisao)
                                 WHERE id=$i",
                                ("$n", T("nome")), ("$iv", N("intervalo_min", 30)), ("$m", T("mensagem")), ("$d", T("dias")),
                                ("$rp", N("repeticoes", 1)), ("$f", T("fonte")), ("$vi", T("voz_id")), ("$vn", T("voz_nome")),
                                ("$at", ativo), ("$ta", paraMim), ("$rev", revisao), ("$i", local.Value));
                        else
                            Exec(c, @"UPDATE anuncios SET nome=$n, horario=$h, mensagem=$m, dias=$d, tipo=$tp,
                                   repetir=$rp, fonte=$f, voz_id=$vi, voz_nome=$vn,
                                   ativo=COALESCE($at, ativo), tocar_aqui=$ta, revisao=COALESCE($rev, revisao)
                                 WHERE id=$i",
                                ("$n", T("nome")), ("$h", T("horario")), ("$m", T("mensagem")), ("$d", T("dias")),
                                ("$tp", T("tipo")), ("$rp", N("repetir", 1)), ("$f", T("fonte")), ("$vi", T("voz_id")),
                                ("$vn", T("voz_nome")), ("$at", ativo), ("$ta", paraMim), ("$rev", revisao), ("$i", local.Value));
                        // A row matched just now gets its link here, with alterado = 0, so it does
                        // not go up as a creation.
                        if (vinculouAgora)
                            Exec(c, @"INSERT INTO sync_itens(tipo, local_id, remoto_id, alterado, removido)
                                  VALUES($t,$l,$r,0,0)
                                  ON CONFLICT(tipo,local_id) DO UPDATE SET remoto_id=$r, alterado=0, removido=0",
                                ("$t", tipo), ("$l", local.Value), ("$r", remoto));
                        GravarFonteServidor(c, temFonte, tipo, local.Value, T("fonte"));
                    }
                    else
                    {
                        long novo;
                        if (tipo == "aviso")
                            novo = ExecScalar(c, @"INSERT INTO avisos (nome, intervalo_min, mensagem, dias, repeticoes,
                                                  fonte, voz_id, voz_nome, ativo, tocar_aqui, revisao)
                                                 VALUES ($n,$iv,$m,$d,$rp,$f,$vi,$vn,COALESCE($at,1),$ta,COALESCE($rev,0)); SELECT last_insert_rowid();",
                                ("$n", T("nome")), ("$iv", N("intervalo_min", 30)), ("$m", T("mensagem")), ("$d", T("dias")),
                                ("$rp", N("repeticoes", 1)), ("$f", T("fonte")), ("$vi", T("voz_id")), ("$vn", T("voz_nome")),
                                ("$at", ativo), ("$ta", paraMim), ("$rev", revisao));
                        else
                            novo = ExecScalar(c, @"INSERT INTO anuncios (nome, horario, mensagem, dias, tipo, repetir,
                                                  fonte, voz_id, voz_nome, ativo, tocar_aqui, revisao)
                                                 VALUES ($n,$h,$m,$d,$tp,$rp,$f,$vi,$vn,COALESCE($at,1),$ta,COALESCE($rev,0)); SELECT last_insert_rowid();",
                                ("$n", T("nome")), ("$h", T("horario")), ("$m", T("mensagem")), ("$d", T("dias")),
                                ("$tp", T("tipo")), ("$rp", N("repetir", 1)), ("$f", T("fonte")), ("$vi", T("voz_id")),
                                ("$vn", T("voz_nome")), ("$at", ativo), ("$ta", paraMim), ("$rev", revisao));
                        Exec(c, @"INSERT INTO sync_itens(tipo, local_id, remoto_id, alterado, removido)
                              VALUES($t,$l,$r,0,0)
                              ON CONFLICT(tipo,local_id) DO UPDATE SET remoto_id=$r, alterado=0, removido=0",
                            ("$t", tipo), ("$l", novo), ("$r", remoto));
                        GravarFonteServidor(c, temFonte, tipo, novo, T("fonte"));
                        // On a new row only, an empty audio_arquivo is filled from the name saved
                        // when the item left this space. The saved name is then dropped, as it is
                        // below, whether or not it was used.
                        if (T("fonte") == "arquivo")
                            Exec(c, "UPDATE " + tabela + @"
                                      SET audio_arquivo = (SELECT audio_arquivo FROM sync_audio_local WHERE tipo=$t AND remoto_id=$r)
                                    WHERE id=$i AND audio_arquivo = ''
                                      AND EXISTS (SELECT 1 FROM sync_audio_local WHERE tipo=$t AND remoto_id=$r)",
                                ("$t", tipo), ("$r", remoto), ("$i", novo));
                        Exec(c, "DELETE FROM sync_audio_local WHERE tipo=$t AND remoto_id=$r", ("$t", tipo), ("$r", remoto));
                    }
                    // The ACK is queued only when the server sent a revision, and never for an
                    // edit kept above.
                    if (revisao != null)
                        Exec(c, @"INSERT INTO sync_aplicados(tipo, remoto_id, revisao) VALUES($t,$r,$rev)
                              ON CONFLICT(tipo,remoto_id) DO UPDATE SET revisao=$rev",
                            ("$t", tipo), ("$r", remoto), ("$rev", revisao));
                }
            }
            // Tombstones are checked after the whole list. Live items in the same page link their
            // matching local rows first, and LocalSemVinculo skips linked rows, so a row is tied
            // to a live item rather than to a deleted one.
            if (lapides != null)
                foreach (var (remoto, it) in lapides)
                    ConferirLapide(c, it, tipo, tabela, remoto, ref removidos, registro);
            return recebidos;
        }

        /// <summary>
        /// Reconcile only: ties a local row equal to a deleted site item to that deletion, or
        /// deletes it outright if it is an example item.
        /// </summary>
        private static void ConferirLapide(SqliteConnection c, JsonElement it, string tipo, string tabela, long remoto,
                                           ref int removidos, List<string> registro)
        {
            string T(string nome) =>
                it.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

            var nome = T("nome");
            var mensagem = T("mensagem");
            // Without a name, a message and the key field, a tombstone cannot be matched safely to
            // anything, so it is ignored.
            if (nome == null || mensagem == null) return;
            bool exemplo = tipo == "anuncio" && Database.EhSementeDeExemplo(nome, T("horario"), mensagem);
            long? local;
            string quando;
            if (tipo == "aviso")
            {
                if (!it.TryGetProperty("intervalo_min", out var iv) || iv.ValueKind != JsonValueKind.Number || !iv.TryGetInt32(out var minutos))
                    return;
                // Only rows without pending changes can match a tombstone here.
                local = LocalSemVinculo(c, tabela, tipo, "intervalo_min", minutos, nome, mensagem, true);
                quando = $"a cada {minutos} min";
            }
            else
            {
                var horario = T("horario");
                if (horario == null) return;
                // Example items (see EhSementeDeExemplo) may match even with pending changes,
                // because they are deleted outright below.
                local = LocalSemVinculo(c, tabela, tipo, "horario", horario, nome, mensagem, !exemplo);
                quando = "às " + horario;
            }
            if (!local.HasValue) return;
            var localTxt = local.Value.ToString(CultureInfo.InvariantCulture);
            var remotoTxt = remoto.ToString(CultureInfo.InvariantCulture);
            if (exemplo)
            {
                Exec(c, "DELETE FROM " + tabela + " WHERE id=$i", ("$i", local.Value));
                Exec(c, "DELETE FROM sync_itens WHERE tipo=$t AND local_id=$l", ("$t", tipo), ("$l", local.Value));
                removidos++;
                registro?.Add($"conferência do acervo: {tipo} local {localTxt} era o exemplo \"{nome}\" {quando}, " +
                              $"excluído no site (id {remotoTxt}); a exclusão foi aplicada aqui também e ele não sobe de novo.");
                return;
            }
            // Linking the local row to the deleted server id with alterado=0 keeps it from
            // uploading as a new item. The next full descent lists this id as removed again, and
            // the removal branch then deletes the linked row.
            Exec(c, @"INSERT INTO sync_itens(tipo, local_id, remoto_id, alterado, removido)
                      VALUES($t,$l,$r,0,0)
                      ON CONFLICT(tipo,local_id) DO UPDATE SET remoto_id=$r, alterado=0, removido=0",
                ("$t", tipo), ("$l", local.Value), ("$r", remoto));
            registro?.Add($"conferência do acervo: {tipo} local {localTxt} (\"{nome}\" {quando}) é igual a um item EXCLUÍDO " +
                          $"no site (id {remotoTxt}). Não foi apagado nem sobe de novo: ficou ligado àquela exclusão e sai " +
                          "deste computador no próximo Sair ou na próxima descida completa. Se ainda deve tocar, recrie pelo site.");
        }

        private static bool AplicarConfig(SqliteConnection c, JsonElement? lista)
        {
            if (!lista.HasValue || lista.Value.ValueKind != JsonValueKind.Array) return false;
            bool mudou = false;
            foreach (var it in lista.Value.EnumerateArray())
            {
                if (!it.TryGetProperty("chave", out var ch) || ch.ValueKind != JsonValueKind.String) continue;
                var chave = ch.GetString() ?? "";
                // Only keys in ConfigSincronizavel are accepted; anything else the server sends is
                // ignored.
                if (Array.IndexOf(ConfigSincronizavel, chave) < 0) continue;
                // A missing or non-string valor is written as "", replacing the local value.
                var valor = it.TryGetProperty("valor", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT valor FROM config WHERE chave=$k";
                    cmd.Parameters.AddWithValue("$k", chave);
                    // A change is reported only when the stored text differs ordinally. Writing
                    // the same value does not trigger a reload.
                    if (!string.Equals(cmd.ExecuteScalar() as string, valor, StringComparison.Ordinal))
                        mudou = true;
                }
                Exec(c, "INSERT INTO config(chave,valor) VALUES($k,$v) ON CONFLICT(chave) DO UPDATE SET valor=$v",
                    ("$k", chave), ("$v", valor));
            }
            return mudou;
        }

        private static int? Booleano(JsonElement it, string nome)
        {
            if (!it.TryGetProperty(nome, out var v)) return null;
            switch (v.ValueKind)
            {
                case JsonValueKind.True:
                    return 1;
                case JsonValueKind.False:
                    return 0;
                // Accepts true/false, numbers (non-zero = 1), and the strings "1" or "true" (any
                // case). Any other string is 0. An absent field, or any other kind, is null.
                case JsonValueKind.Number:
                    return v.GetInt32() != 0 ? 1 : 0;
                case JsonValueKind.String:
                    var s = v.GetString();
                    return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Deletes a local copy and everything keyed to it, keeping only the attached file name.
        /// Returns that name, or "".
        /// </summary>
        private static string DescartarCopiaDeOutroEspaco(SqliteConnection c, string tabela, string tipo, long local, long remoto)
        {
            string arquivo;
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT audio_arquivo FROM " + tabela + " WHERE id=$i";
                cmd.Parameters.AddWithValue("$i", local);
                arquivo = cmd.ExecuteScalar() as string ?? "";
            }
            // The file name is saved under the server id before the row is deleted, because only
            // the row held it. If this remote id comes back to this space, the insert branch below
            // restores it.
            Exec(c, @"INSERT INTO sync_audio_local(tipo, remoto_id, audio_arquivo)
                       SELECT $t, $r, t.audio_arquivo FROM " + tabela + @" t
                        WHERE t.id = $i AND t.audio_arquivo <> ''
                       ON CONFLICT(tipo, remoto_id) DO UPDATE SET audio_arquivo = excluded.audio_arquivo",
                ("$t", tipo), ("$r", remoto), ("$i", local));
            Exec(c, "DELETE FROM " + tabela + " WHERE id=$i", ("$i", local));
            Exec(c, "DELETE FROM sync_itens WHERE tipo=$t AND local_id=$l", ("$t", tipo), ("$l", local));
            Exec(c, "DELETE FROM sync_aplicados WHERE tipo=$t AND remoto_id=$r", ("$t", tipo), ("$r", remoto));
            Exec(c, "DELETE FROM sync_recusados WHERE tipo=$t AND local_id=$l", ("$t", tipo), ("$l", local));
            return arquivo;
        }

        /// <summary>
        /// Reads the pending state of one local row as (pending, without content, local revision).
        /// </summary>
        private static (bool pendente, bool removido, long revisao) SituacaoPendente(SqliteConnection c, string tabela, string tipo, long local)
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = @"SELECT s.alterado, s.removido, t.revisao
                                  FROM sync_itens s LEFT JOIN " + tabela + @" t ON t.id = s.local_id
                                 WHERE s.tipo = $t AND s.local_id = $l";
            cmd.Parameters.AddWithValue("$t", tipo);
            cmd.Parameters.AddWithValue("$l", local);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return (false, false, 0);
            bool alterado = r.GetInt64(0) == 1;
            bool semConteudo = r.IsDBNull(2);
            // A pending deletion, or a linked row with no content, is reported as not pending but
            // without content (the second value), so the caller leaves it alone.
            if (alterado && (r.GetInt64(1) == 1 || semConteudo))
                return (false, true, 0);
            return (alterado, false, semConteudo ? 0 : r.GetInt64(2));
        }

        private static long? LocalDe(SqliteConnection c, string tipo, long remoto)
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT local_id FROM sync_itens WHERE tipo=$t AND remoto_id=$r";
            cmd.Parameters.AddWithValue("$t", tipo);
            cmd.Parameters.AddWithValue("$r", remoto);
            var v = cmd.ExecuteScalar();
            return v != null && v != DBNull.Value ? Convert.ToInt64(v, CultureInfo.InvariantCulture) : null;
        }

        /// <summary>
        /// Finds an unlinked local row with the same name, message and key field.
        /// </summary>
        private static long? LocalSemVinculo(SqliteConnection c, string tabela, string tipo, string colunaChave, object valorChave,
                                             string nome, string mensagem, bool foraDaFila = false)
        {
            // The local text is trimmed of space, tab, LF, VT and CR, and cut to 160 (name) and
            // 4000 (message) characters. It is then compared with the server value as received.
            // When several rows match, the lowest id wins.
            const string brancos = "' '||char(9)||char(10)||char(11)||char(13)";
            using var cmd = c.CreateCommand();
            cmd.CommandText = $@"
SELECT t.id FROM {tabela} t
 WHERE substr(TRIM(t.nome, {brancos}), 1, 160) = $n
   AND substr(TRIM(t.mensagem, {brancos}), 1, 4000) = $m
   AND t.{colunaChave} = $k
   AND NOT EXISTS (SELECT 1 FROM sync_itens s
                    WHERE s.tipo = $t AND s.local_id = t.id AND s.remoto_id IS NOT NULL)
   AND ($ff = 0 OR NOT EXISTS (SELECT 1 FROM sync_itens p
                                WHERE p.tipo = $t AND p.local_id = t.id AND p.alterado = 1))
 ORDER BY t.id
 LIMIT 1";
            cmd.Parameters.AddWithValue("$n", nome ?? "");
            cmd.Parameters.AddWithValue("$m", mensagem ?? "");
            cmd.Parameters.AddWithValue("$k", valorChave ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$t", tipo);
            // foraDaFila = 1 also skips rows with a pending change, so they are not tied to a
            // deletion.
            cmd.Parameters.AddWithValue("$ff", foraDaFila ? 1 : 0);
            var v = cmd.ExecuteScalar();
            return v != null && v != DBNull.Value ? Convert.ToInt64(v, CultureInfo.InvariantCulture) : null;
        }

        private static void Exec(SqliteConnection c, string sql, params (string nome, object valor)[] ps)
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (nome, valor) in ps)
                cmd.Parameters.AddWithValue(nome, valor ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        private static long ExecScalar(SqliteConnection c, string sql, params (string nome, object valor)[] ps)
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (nome, valor) in ps)
                cmd.Parameters.AddWithValue(nome, valor ?? DBNull.Value);
            var v = cmd.ExecuteScalar();
            // No row and NULL both come back as 0. Callers rely on real ids being > 0 to tell "not
            // found".
            return v == null || v == DBNull.Value ? 0 : Convert.ToInt64(v, CultureInfo.InvariantCulture);
        }

        private static void MarcarSemVinculo(SqliteConnection c)
        {
            foreach (var (tabela, tipo) in new[] { ("avisos", "aviso"), ("anuncios", "anuncio") })
            {
                // Every local row without a server link becomes a pending creation. This runs only
                // after the reconciling descent has linked what matched.
                Exec(c, $@"INSERT INTO sync_itens(tipo, local_id, alterado, removido)
                           SELECT '{tipo}', t.id, 1, 0 FROM {tabela} t
                           WHERE NOT EXISTS (SELECT 1 FROM sync_itens s
                                              WHERE s.tipo = '{tipo}' AND s.local_id = t.id
                                                AND s.remoto_id IS NOT NULL)
                           ON CONFLICT(tipo,local_id) DO UPDATE SET alterado=1, removido=0");
            }
        }

        /// <summary>
        /// Fonte null marks a tombstone that was sent; "" or text means content was sent.
        /// </summary>
        private readonly record struct Enviado(long? Remoto, string Fonte);

        /// <summary>
        /// Filled with "" defaults. AdicionarRecusa may store one instance under several keys.
        /// </summary>
        private sealed class Recusa
        {
            public string Motivo = "";
            public string Mensagem = "";
        }
    }
}
