/*
 * Keeps the program's SQLite store and picks which sia.db file every call uses: the root file when
 * no account is open, or contas/<id>/sia.db when one is. Each method opens its own connection from
 * Cs, so once _contaId changes, every later read and write goes to the new file. UsarConta runs
 * account entry in a fixed order: set the id, adopt the legacy database, EnsureCreated,
 * Sincronizacao.Inicializa, orphan-audio cleanup, AudioStore.Reinicializa, and finally the
 * ContaTrocada event. SoltarConta and DescartarDadosDaConta undo it under the same
 * SessaoLocal.TravaIdentidade lock. The rest offers reads and writes for announcements, notices,
 * music, config, day cancellations, history, the generation log, per-record audio and one-off
 * notices for the day.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SIA3.Services;

/// <summary>
/// Entirely static: _contaId, BancoRecemCriado and AdotouLegado are shared by the whole process.
/// </summary>
public static class Database
{
    // Permite apontar a pasta de dados para outro lugar em vez da pasta do usuário.
    public static string? PastaDadosOverride { get; set; }

    // Onde o banco será guardado. Algumas instalações não podem escrever junto
    // da aplicação, então ele vai para a pasta do próprio usuário.
    public static string PastaDados
    {
        // Creates the folder on every read, so callers can write into it right away.
        get
        {
            var pasta = PastaDadosOverride
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SIA3");
            Directory.CreateDirectory(pasta);
            return pasta;
        }
    }

    // Cada conta tem a própria agenda. Enquanto não existe conta entrada,
    // vale o banco da raiz da pasta de dados.
    private static int _contaId;

    /// <summary>Conta cujo espaço está aberto neste aparelho (0 = nenhuma).</summary>
    public static int ContaId => _contaId;

    /// <summary>
    /// O espaço mudou — outra conta entrou ou a atual saiu. Quem mostra a agenda
    /// inscreve aqui para recarregar, em vez de ler um banco que deixou de ser o certo.
    /// </summary>
    public static event Action? ContaTrocada;

    /// <summary>
    /// O espaço em uso. Sem conta, é o caminho de sempre; com conta, é uma
    /// pasta para ela — e trocar de conta troca de pasta, sem misturar nada.
    /// Toda leitura e gravação passa por aqui, não calcula o caminho por conta própria.
    /// </summary>
    public static string DbPath => _contaId <= 0
        ? Path.Combine(PastaDados, "sia.db")
        : Path.Combine(PastaContas, _contaId.ToString(CultureInfo.InvariantCulture), "sia.db");

    private static string PastaContas
    {
        get
        {
            // Created on access, which also lets AdotarBancoLegado append its log under contas/.
            var pasta = Path.Combine(PastaDados, "contas");
            Directory.CreateDirectory(pasta);
            return pasta;
        }
    }

    /// <summary>
    /// A stored value that starts with this prefix is followed by the base64 of the DPAPI output.
    /// GetConfig uses the prefix to tell protected values from older plain ones.
    /// </summary>
    private const string PrefixoProtegido = "dpapi:"; // prefixo + base64(DPAPI bytes)

    // Linha de áudio cujo aviso/anúncio já não existe.
    private const string CondicaoOrfao = "((tipo_registro = 'aviso'   AND registro_id NOT IN (SELECT id FROM avisos)) OR (tipo_registro = 'anuncio' AND registro_id NOT IN (SELECT id FROM anuncios)))";

    /// <summary>
    /// Built on every use, so it always points at the current DbPath.
    /// </summary>
    private static string Cs => $"Data Source={DbPath}";

    /// <summary>True só quando o banco da conta acabou de ser criado (nem existia, nem foi adotado do legado).</summary>
    public static bool BancoRecemCriado { get; private set; }

    /// <summary>Chamado quando uma pessoa entra: o espaço passa a ser o dela.</summary>
    public static void UsarConta(int clienteId)
    {
        // The same lock as SessaoLocal's identity work, so entering, releasing and discarding an
        // account never interleave.
        lock (SessaoLocal.TravaIdentidade)
        {
        // A non-positive id, or the account already open, does nothing at all and raises no event.
        if (clienteId <= 0 || clienteId == _contaId)
            return;
        // The id is set first, because DbPath, AdotarBancoLegado and EnsureCreated all derive
        // their paths from it.
        _contaId = clienteId;

        var pasta = Path.GetDirectoryName(DbPath)!;
        Directory.CreateDirectory(pasta);
        // Checked before the adoption, so an adopted file does not count as one that was already
        // there.
        bool jaTinhaBanco = File.Exists(DbPath);

        // O banco legado da raiz, se tiver programação, passa a ser o desta conta.
        AdotouLegado = false;
        AdotarBancoLegado();

        // True only for a brand-new, empty file. Example: a first login with no legacy programming
        // gives true, and AudioStore's prune then deletes nothing, because ChavesEmUso returns
        // null.
        BancoRecemCriado = !jaTinhaBanco && !AdotouLegado;
        // MigraBancoAntigo inside it returns at once, because _contaId is no longer 0.
        EnsureCreated();
        Sincronizacao.Inicializa();
        // Depois do esquema existir: a limpeza lê a tabela audios_registros.
        LimparAudiosOrfaos(clienteId);
        // Runs after the schema and the cleanup, so the folders follow the new Raiz and the cache
        // prune reads the new account's items.
        AudioStore.Reinicializa();
        // Raised last, after everything is ready, so subscribers that reload find the new database
        // complete.
        ContaTrocada?.Invoke();
        }
    }

    // Fecha o espaço da conta sem apagar nada.
    public static void SoltarConta()
    {
        lock (SessaoLocal.TravaIdentidade)
        {
            // Releases the pooled file handles of the account's database before the path falls
            // back to the root sia.db. The account's files are kept on disk.
            SqliteConnection.ClearAllPools();
            _contaId = 0;
            BancoRecemCriado = false;
            AdotouLegado = false;
            ContaTrocada?.Invoke();
        }
    }

    // Uma sincronização que entregou dados confirma o ramo local vivo.
    public static void PrimeiraSincronizacaoFeita() => BancoRecemCriado = false;

    // Ao sair, fecha o espaço da conta e apaga o cache local. Se a fila local
    // tem pendências ainda não confirmadas pelo servidor (ou não dá para
    // conferir), o cache é mantido: é a única cópia dessas gravações.
    public static void DescartarDadosDaConta()
    {
        lock (SessaoLocal.TravaIdentidade)
        {
            try
            {
                // Captured before the reset, because DbPath changes as soon as _contaId becomes 0.
                var caminho = DbPath;
                var conta = _contaId;

                SqliteConnection.ClearAllPools();
                _contaId = 0;
                BancoRecemCriado = false;
                AdotouLegado = false;
                // Subscribers are told before the deletion is decided. From here on they read the
                // root database.
                ContaTrocada?.Invoke();

                // Three cases: no account gives -1 (cannot check), no file gives 0, otherwise the
                // count comes from Sincronizacao. Any non-zero result keeps the files and only
                // logs. Example: 3 unconfirmed items log "3 pendência(s)" and nothing is deleted.
                var pendentes = conta <= 0 ? -1 : !File.Exists(caminho) ? 0 : Sincronizacao.PendenciasNaoConfirmadas(caminho);
                if (pendentes != 0)
                {
                    RegistrarNoLog(
                        pendentes < 0
                            ? $"logout da conta {conta}: não foi possível conferir a fila local; o cache foi mantido"
                            : $"logout da conta {conta}: {pendentes} pendência(s) ainda não confirmadas pelo servidor; o cache foi mantido");
                    return;
                }
                SqliteConnection.ClearAllPools();            // o conector não solta o arquivo sozinho
                // Removes the main file and the SQLite WAL and shared-memory companions, so no
                // stale journal is replayed later over a new file.
                foreach (var arq in new[] { caminho, caminho + "-wal", caminho + "-shm" })
                    if (File.Exists(arq))
                        File.Delete(arq);
            }
            catch (Exception ex) { RegistrarNoLog("descarte do cache local falhou: " + ex.Message); }
        }
    }

    /// <summary>
    /// Appends one timestamped line to erros.log in the data folder. A failure to write is
    /// swallowed.
    /// </summary>
    private static void RegistrarNoLog(string texto)
    {
        try { File.AppendAllText(Path.Combine(PastaDados, "erros.log"),
            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} db: {texto}\n"); } catch { }
    }

    /// <summary>
    /// Set by AdotarBancoLegado and read by UsarConta to compute BancoRecemCriado.
    /// </summary>
    private static bool AdotouLegado;

    // A instalação anterior sempre gravou em sia.db na raiz da pasta de dados.
    // Quando entra a primeira pessoa, esse arquivo vira o espaço dela em vez de
    // ela começar vazia; sendo um só, serve apenas a esse primeiro login.
    private static void AdotarBancoLegado()
    {
        try
        {
            var legado = Path.Combine(PastaDados, "sia.db");
            // Only when the root sia.db exists and the account has no file of its own yet. Since
            // the file is moved, only one account can ever adopt it.
            if (!File.Exists(legado) || File.Exists(DbPath))
                return;
            long avisos = 0, anuncios = 0, personalizados = 0;
            {
                using var conn = new SqliteConnection($"Data Source={legado}");
                long Conta(string sql)
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = sql;
                    var v = cmd.ExecuteScalar();
                    // COUNT(*) never yields null, but a null or DBNull result still reads as 0.
                    return v == null || v == DBNull.Value ? 0 : Convert.ToInt64(v, CultureInfo.InvariantCulture);
                }
                conn.Open();
                avisos = Conta("SELECT COUNT(*) FROM avisos");
                anuncios = Conta("SELECT COUNT(*) FROM anuncios");
                // Excludes the two names from SementeAnuncios, so the sample programming alone
                // does not count as the user's own.
                personalizados = Conta("SELECT COUNT(*) FROM anuncios WHERE nome NOT IN ('encerramento30Min','encerramento20Min')");
            }
            // Só a programação de exemplo (ou nada): não herda.
            if (avisos == 0 && personalizados == 0)
                return;
            // A pooled connection to the legacy file would keep it open and make the move fail.
            SqliteConnection.ClearAllPools();             // solta o conector antes de mover
            File.Move(legado, DbPath);
            AdotouLegado = true;
            // The log goes to contas/adocao.log with the counts that justified the adoption.
            File.AppendAllText(Path.Combine(PastaDados, "contas", "adocao.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} sia.db herdado adotado pela conta {_contaId} " +
                $"(avisos={avisos}, anuncios={anuncios}, nao-padrao={personalizados})\n");
        }
        catch { }
    }

    // Versões antigas gravavam sia.db ao lado do executável. Sem conta aberta,
    // copia esse banco uma vez para a pasta de dados, conferindo a integridade
    // antes e depois da cópia.
    private static void MigraBancoAntigo()
    {
        // Only without an account. With an account, UsarConta has already set the id before
        // EnsureCreated calls this.
        if (_contaId != 0)
            return;
        try
        {
            var antigo = Path.Combine(AppContext.BaseDirectory, "sia.db");
            // Copies only once: an existing data-folder file stops every later attempt.
            if (!File.Exists(antigo) || File.Exists(DbPath))
                return;

            using (var c0 = new SqliteConnection($"Data Source={antigo}"))
            {
                c0.Open();
                using var q = c0.CreateCommand();
                q.CommandText = "PRAGMA quick_check";
                // quick_check must return exactly "ok". Any other result leaves both files
                // untouched.
                if (q.ExecuteScalar() as string != "ok")
                    return;          // antigo íntegro primeiro; o resto depende dele
            }
            SqliteConnection.ClearAllPools();
            // overwrite: false, so an existing file is never replaced even if one appeared in the
            // meantime.
            File.Copy(antigo, DbPath, overwrite: false);
            using (var c = new SqliteConnection($"Data Source={DbPath}"))
            {
                c.Open();
                using var chk = c.CreateCommand();
                // The full check on the copy catches damage caused by the copy itself.
                chk.CommandText = "PRAGMA integrity_check";
                if (chk.ExecuteScalar() as string != "ok")
                {
                    c.Close();
                    // The connection is returned to the pool on close. Clearing that pool releases
                    // the file so the delete can succeed.
                    SqliteConnection.ClearPool(c);   // solta o arquivo antes de apagar
                    File.Delete(DbPath);       // cópia ruim é descartada
                    return;
                }
            }
            // The rename stops the old file from being offered again. If the rename fails, the
            // copy still exists, so the File.Exists(DbPath) check above already prevents another
            // copy.
            try { File.Move(antigo, antigo + ".migrado", overwrite: true); } catch { }
        }
        catch (Exception)
        {
            // Nunca bloqueia abrir o programa: falhou = segue com o caminho novo.
        }
    }

    /// <summary>
    /// Safe to call on every account entry: the tables use IF NOT EXISTS and the columns are added
    /// only when missing.
    /// </summary>
    public static void EnsureCreated()
    {
        MigraBancoAntigo();

        using var conn = new SqliteConnection(Cs);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS anuncios (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  nome TEXT NOT NULL,
  horario TEXT NOT NULL DEFAULT '00:00',
  mensagem TEXT NOT NULL DEFAULT '',
  dias TEXT NOT NULL DEFAULT '',
  tipo TEXT NOT NULL DEFAULT 'primario',
  repetir INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE IF NOT EXISTS avisos (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  nome TEXT NOT NULL,
  intervalo_min INTEGER NOT NULL DEFAULT 30,
  mensagem TEXT NOT NULL DEFAULT '',
  dias TEXT NOT NULL DEFAULT '',
  repeticoes INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE IF NOT EXISTS musicas (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  caminho TEXT NOT NULL,
  nome TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS config (
  chave TEXT PRIMARY KEY,
  valor TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS cancelamentos_dia (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  data TEXT NOT NULL,                -- aaaa-MM-dd
  anuncio_id INTEGER NOT NULL,
  criado_em TEXT NOT NULL,
  aviso_emitido INTEGER NOT NULL DEFAULT 0,
  texto_aviso TEXT NOT NULL DEFAULT '',
  UNIQUE(data, anuncio_id)
);
CREATE TABLE IF NOT EXISTS historico (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  data TEXT NOT NULL,                -- aaaa-MM-dd
  horario TEXT NOT NULL,             -- HH:mm do anúncio
  anuncio_id INTEGER,
  nome TEXT NOT NULL,
  evento TEXT NOT NULL,              -- OK | FALHOU
  detalhe TEXT NOT NULL DEFAULT '',
  criado_em TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS eleven_geracoes (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  data TEXT NOT NULL,                -- aaaa-MM-dd
  hora TEXT NOT NULL,                -- HH:mm:ss
  tipo TEXT NOT NULL,                -- aviso | anuncio | manual | preview
  voz TEXT NOT NULL,
  caracteres INTEGER NOT NULL,
  origem TEXT NOT NULL,              -- quem pediu
  detalhe TEXT NOT NULL DEFAULT ''
);
CREATE TABLE IF NOT EXISTS audios_registros (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  tipo_registro TEXT NOT NULL,       -- aviso | anuncio
  registro_id INTEGER NOT NULL,
  nome TEXT NOT NULL DEFAULT '',
  origem TEXT NOT NULL,              -- elevenlabs | importado
  provedor TEXT NOT NULL DEFAULT '',
  voice_id TEXT NOT NULL DEFAULT '',
  modelo TEXT NOT NULL DEFAULT '',
  idioma TEXT NOT NULL DEFAULT '',
  texto TEXT NOT NULL DEFAULT '',
  formato TEXT NOT NULL DEFAULT 'mp3',
  chave TEXT NOT NULL DEFAULT '',
  arquivo TEXT NOT NULL DEFAULT '',
  gerado_em TEXT NOT NULL,
  mp3 BLOB NOT NULL,
  UNIQUE(tipo_registro, registro_id)
);
CREATE TABLE IF NOT EXISTS avisos_dia (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  data TEXT NOT NULL,                -- aaaa-MM-dd (dia de validade)
  horario TEXT NOT NULL,             -- HH:mm de disparo
  texto TEXT NOT NULL,
  fonte TEXT NOT NULL DEFAULT 'padrao',
  voz_id TEXT NOT NULL DEFAULT '',
  voz_nome TEXT NOT NULL DEFAULT '',
  tocado INTEGER NOT NULL DEFAULT 0,
  criado_em TEXT NOT NULL
);";
        cmd.ExecuteNonQuery();
        // Migração: colunas acrescentadas depois da primeira versão do esquema.
        bool mudouEsquema = false;
        // Both tables get the same seven columns. ativo and tocar_aqui default to 1, so older rows
        // stay active and local.
        foreach (var t in new[] { "avisos", "anuncios" })
        {
            AddColunaSeFaltar(conn, t, "fonte", "TEXT NOT NULL DEFAULT 'padrao'");
            AddColunaSeFaltar(conn, t, "voz_id", "TEXT NOT NULL DEFAULT ''");
            AddColunaSeFaltar(conn, t, "voz_nome", "TEXT NOT NULL DEFAULT ''");
            AddColunaSeFaltar(conn, t, "audio_arquivo", "TEXT NOT NULL DEFAULT ''");
            AddColunaSeFaltar(conn, t, "ativo", "INTEGER NOT NULL DEFAULT 1");
            AddColunaSeFaltar(conn, t, "tocar_aqui", "INTEGER NOT NULL DEFAULT 1");
            // Only the revisao column marks a schema change that requires a full download. The
            // other columns have defaults that need no server data.
            if (AddColunaSeFaltar(conn, t, "revisao", "INTEGER NOT NULL DEFAULT 0"))
                mudouEsquema = true;
        }
        // A coluna de revisão acabou de nascer: as revisões locais são todas
        // zero, então a próxima sincronização tem de baixar tudo de novo.
        if (mudouEsquema)
            ForcarDescidaCompleta(conn);
    }

    // Marca de que a programação de exemplo já foi tratada neste espaço.
    private static string MarcaSemente => Path.Combine(Path.GetDirectoryName(DbPath)!, "semente.feita");

    /// <summary>
    /// Semeia a programação de exemplo uma única vez por espaço, quando nem o
    /// servidor nem o banco local têm programação.
    /// </summary>
    /// <param name="servidorTemConteudo">
    /// O servidor já entregou programação: nada é semeado, só a marca é gravada.
    /// </param>
    public static void SemearSeVazio(bool servidorTemConteudo)
    {
        try
        {
            // The marker file sits beside sia.db. Once it exists, seeding is never considered
            // again for that account, even if the tables are later emptied.
            bool teveInicio = File.Exists(MarcaSemente);
            if (teveInicio)
                return;                          // já foi tratado
        }
        catch { }
        // The server already has programming: only the marker is written and nothing is inserted.
        if (servidorTemConteudo)
        {
            GravarMarcaSemente();
            return;
        }
        // Já há programação local: não semeia.
        using (var conn = new SqliteConnection(Cs))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            // The sum of both counts. Any local row at all, announcement or notice, blocks the
            // seeding.
            cmd.CommandText = "SELECT (SELECT COUNT(*) FROM anuncios) + (SELECT COUNT(*) FROM avisos)";
            if (Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) != 0)
            {
                GravarMarcaSemente();
                return;
            }
        }
        // Inserts the two samples with empty dias (every day) and the defaults of Anuncio, such as
        // fonte padrao, ativo and tocar_aqui.
        foreach (var (nome, horario, msg) in SementeAnuncios)
        {
            AddAnuncio(new Anuncio { Nome = nome, Horario = horario, Tipo = "primario", Mensagem = msg });
        }
        GravarMarcaSemente();
    }

    /// <summary>True se nome, horário e mensagem são os de um anúncio da programação de exemplo.</summary>
    internal static bool EhSementeDeExemplo(string? nome, string? horario, string? mensagem)
    {
        // Trims the inputs and compares ordinally and case-sensitively. All three fields must
        // match the same sample entry.
        foreach (var (sn, sh, sm) in SementeAnuncios)
            if (string.Equals((nome ?? "").Trim(), sn, StringComparison.Ordinal)
                && string.Equals((horario ?? "").Trim(), sh, StringComparison.Ordinal)
                && string.Equals((mensagem ?? "").Trim(), sm, StringComparison.Ordinal))
                return true;
        return false;
    }

    private static void GravarMarcaSemente()
    {
        // Only the file's existence is checked. The timestamp inside is informative.
        try { File.WriteAllText(MarcaSemente, DateTime.Now.ToString("s", CultureInfo.InvariantCulture)); } catch { }
    }

    // ALTER ... ADD COLUMN só se a coluna ainda não existir (banco antigo).
    private static bool AddColunaSeFaltar(SqliteConnection conn, string tabela, string coluna, string ddl)
    {
        // Returns true only when the column was added now. That is how EnsureCreated notices the
        // new revisao column.
        using var check = conn.CreateCommand();
        check.CommandText = $"PRAGMA table_info({tabela})";
        using (var r = check.ExecuteReader())
            while (r.Read())
                if (string.Equals(r.GetString(1), coluna, StringComparison.OrdinalIgnoreCase))
                    return false;
        using var add = conn.CreateCommand();
        // The table, column and DDL come from the literals in EnsureCreated, because ALTER TABLE
        // does not accept parameters.
        add.CommandText = $"ALTER TABLE {tabela} ADD COLUMN {coluna} {ddl}";
        add.ExecuteNonQuery();
        return true;
    }

    // Apaga o cursor da sincronização para a próxima descida ser completa.
    // Sem a tabela sync_estado ainda, não há cursor a apagar.
    private static void ForcarDescidaCompleta(SqliteConnection conn)
    {
        try
        {
            using var checar = conn.CreateCommand();
            // sync_estado is not among the tables EnsureCreated creates, so it may not exist yet.
            // In that case there is no cursor to erase.
            checar.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='sync_estado'";
            if (Convert.ToInt64(checar.ExecuteScalar(), CultureInfo.InvariantCulture) == 0)
                return;
            using var forcar = conn.CreateCommand();
            forcar.CommandText = "DELETE FROM sync_estado WHERE chave='cursor'";
            forcar.ExecuteNonQuery();
        }
        catch (Exception) { }
    }

    public static List<Anuncio> GetAnuncios()
    {
        var list = new List<Anuncio>();
        using var conn = new SqliteConnection(Cs);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Fourteen fixed columns (0–13), followed by the four columns from ColunasRecusa at
        // indexes 14–17. The sort is on the horario text, which orders times correctly as long as
        // they are zero-padded "HH:mm".
        cmd.CommandText = "SELECT a.id,a.nome,a.horario,a.mensagem,a.dias,a.tipo,a.repetir,a.fonte,a.voz_id,a.voz_nome,a.audio_arquivo,a.ativo,a.tocar_aqui,a.revisao,"
                        + ColunasRecusa(conn, "anuncios", "anuncio")
                        + " ORDER BY a.horario";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var a = new Anuncio
            {
                Id = r.GetInt64(0), Nome = r.GetString(1), Horario = r.GetString(2),
                Mensagem = r.GetString(3), Dias = r.GetString(4), Tipo = r.GetString(5), Repetir = r.GetInt32(6),
                Fonte = r.GetString(7), VozId = r.GetString(8), VozNome = r.GetString(9), AudioArquivo = r.GetString(10),
                Ativo = r.GetInt32(11) != 0, DesteEspaco = r.GetInt32(12) != 0, Revisao = r.GetInt64(13)
            };
            // Index 14 is the refused flag and 15 the server's message. When the item is not
            // refused, RecusaPlano stays empty.
            a.RecusaPlano = r.GetInt64(14) != 0 ? TextoRecusa(r.GetString(15)) : "";
            a.NoServidor = r.GetInt64(16) != 0;
            a.ArquivoNoServidor = r.GetInt64(17) != 0;
            // Nunca entra na execução o que o servidor já disse que não vai tocar.
            a.TocarAqui = TocaAqui(a.DesteEspaco, a.RecusaPlano, a.Fonte, a.ArquivoNoServidor);
            list.Add(a);
        }
        return list;
    }

    // O que a grade mostra: o que é desta casa.
    public static List<Anuncio> GetAnunciosDesteEspaco()
        => GetAnuncios().Where(a => a.DesteEspaco).ToList();

    // Colunas de recusa do plano e de presença no servidor, com os LEFT JOIN.
    // Sem as tabelas de sincronização ainda (banco antigo), vale zero em tudo:
    // nada recusado, nada no servidor.
    private static string ColunasRecusa(SqliteConnection c, string tabela, string tipo)
    {
        // If either sync table is missing, the four columns are literal zeros over the plain
        // table, so the reader indexes stay the same.
        if (!TemTabela(c, "sync_recusados") || !TemTabela(c, "sync_itens"))
            return "0, '', 0, 0 FROM " + tabela + " a";
        // fonte_servidor: o que o SERVIDOR registrou como origem do áudio.
        var anexoNoServidor = TemColuna(c, "sync_itens", "fonte_servidor")
            ? "(COALESCE(s.fonte_servidor,'') = 'arquivo')" : "0";
        // LEFT JOIN keeps items that have no sync row. Example: anuncio 5 with no sync_itens row
        // has a null s.remoto_id, so NoServidor is false. tipo comes from the fixed literals
        // "anuncio" and "aviso" passed by the callers.
        return "(r.local_id IS NOT NULL), COALESCE(r.mensagem,''), (s.remoto_id IS NOT NULL), " + anexoNoServidor
            + $" FROM {tabela} a "
            + $"LEFT JOIN sync_recusados r ON r.tipo='{tipo}' AND r.local_id=a.id "
            + $"LEFT JOIN sync_itens s ON s.tipo='{tipo}' AND s.local_id=a.id";
    }

    /// <summary>
    /// Any error reads as "column absent".
    /// </summary>
    private static bool TemColuna(SqliteConnection c, string tabela, string coluna)
    {
        try
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = "PRAGMA table_info(" + tabela + ")";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                if (string.Equals(r.GetString(1), coluna, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// Any error reads as "table absent", so callers fall back to the zero columns.
    /// </summary>
    private static bool TemTabela(SqliteConnection c, string nome)
    {
        try
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@n";
            cmd.Parameters.AddWithValue("@n", nome);
            return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// A server message that is blank or only whitespace is replaced by the default explanation.
    /// Any other message is trimmed.
    /// </summary>
    private static string TextoRecusa(string doServidor)
    {
        // Texto escrito pelo servidor; sem ele, vale uma explicação padrão.
        if (string.IsNullOrWhiteSpace(doServidor))
            return "O servidor não aceitou este item porque o plano desta conta não inclui o recurso usado nele (áudio anexado).";
        return doServidor.Trim();
    }

    // Item de outro espaço não toca aqui. Item recusado pelo plano que usa
    // arquivo de áudio só toca se o servidor tem esse arquivo.
    private static bool TocaAqui(bool desteEspaco, string recusa, string fonte, bool arquivoNoServidor)
    {
        // Examples: an item of another space is false. A refused item with fonte arquivo follows
        // ArquivoNoServidor. A refused item with any other source still plays.
        if (!desteEspaco)
            return false;
        if (recusa != "" && string.Equals(fonte, "arquivo", StringComparison.Ordinal))
            return arquivoNoServidor;
        return true;
    }

    // Quantos itens programados para tocar aqui foram recusados pelo plano.
    public static int ItensRecusadosPeloPlano()
    {
        try
        {
            using var c = new SqliteConnection(Cs);
            c.Open();
            if (!TemTabela(c, "sync_recusados"))
                return 0;
            using var cmd = c.CreateCommand();
            // Counts only refusals whose item still exists locally with tocar_aqui = 1. Refusals
            // for deleted items, or items of other spaces, are left out.
            cmd.CommandText =
                "SELECT COUNT(*) FROM sync_recusados r\n" +
                "                     WHERE (r.tipo='aviso'   AND r.local_id IN (SELECT id FROM avisos   WHERE tocar_aqui = 1))\n" +
                "                        OR (r.tipo='anuncio' AND r.local_id IN (SELECT id FROM anuncios WHERE tocar_aqui = 1))";
            return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
        catch { return 0; }
    }

    // Item salvo sem arquivo de áudio já não depende do recurso recusado:
    // esquece a recusa, na mesma conexão da gravação.
    private static void EsquecerRecusaSeSemArquivo(SqliteConnection c, string tipo, long id, string fonte)
    {
        // Only an item whose source is arquivo still uses the refused feature, so its refusal is
        // kept.
        if (string.Equals(fonte, "arquivo", StringComparison.Ordinal))
            return;
        try
        {
            if (!TemTabela(c, "sync_recusados"))
                return;
            using var cmd = c.CreateCommand();
            cmd.CommandText = "DELETE FROM sync_recusados WHERE tipo=@t AND local_id=@id";
            cmd.Parameters.AddWithValue("@t", tipo);
            cmd.Parameters.AddWithValue("@id", id);
            // Runs on the connection the update used, right after the UPDATE.
            cmd.ExecuteNonQuery();
        }
        catch { }
    }

    public static List<Anuncio> AnunciosDeHoje()
    {
        // DayOfWeek numbers Sunday as 0, the same encoding that DiasContem and _nomes use.
        var dow = (int)DateTime.Now.DayOfWeek; // 0=Dom
        var list = new List<Anuncio>();
        // Keeps items that are active, allowed to play here (TocarAqui, which already covers space
        // and refusal) and scheduled for today.
        foreach (var a in GetAnuncios())
            if (a.Ativo && a.TocarAqui && DiasContem(a.Dias, dow))
                list.Add(a);
        return list;
    }

    public static long AddAnuncio(Anuncio a)
    {
        using var conn = new SqliteConnection(Cs);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // The INSERT and last_insert_rowid run in one command, so the id returned is the new
        // row's. revisao keeps its default of 0.
        cmd.CommandText = @"INSERT INTO anuncios (nome,horario,mensagem,dias,tipo,repetir,fonte,voz_id,voz_nome,audio_arquivo,ativo,tocar_aqui)
                            VALUES (@n,@h,@m,@d,@t,@r,@f,@vi,@vn,@aa,@at,@ta); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@at", a.Ativo ? 1 : 0);
        cmd.Parameters.AddWithValue("@ta", a.DesteEspaco ? 1 : 0);
        cmd.Parameters.AddWithValue("@n", a.Nome);
        cmd.Parameters.AddWithValue("@h", a.Horario);
        cmd.Parameters.AddWithValue("@m", a.Mensagem);
        cmd.Parameters.AddWithValue("@d", a.Dias);
        cmd.Parameters.AddWithValue("@t", a.Tipo);
        cmd.Parameters.AddWithValue("@r", a.Repetir);
        // A null fonte is stored as padrao and the voice and file fields as empty, matching the
        // NOT NULL columns.
        cmd.Parameters.AddWithValue("@f", a.Fonte ?? "padrao");
        cmd.Parameters.AddWithValue("@vi", a.VozId ?? "");
        cmd.Parameters.AddWithValue("@vn", a.VozNome ?? "");
        cmd.Parameters.AddWithValue("@aa", a.AudioArquivo ?? "");
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    public static void UpdateAnuncio(Anuncio a)
    {
        using var conn = new SqliteConnection(Cs);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Leaves ativo, tocar_aqui and revisao as they were. Only the content fields change here.
        cmd.CommandText = "UPDATE anuncios SET nome=@n,horario=@h,mensagem=@m,dias=@d,tipo=@t,repetir=@r,fonte=@f,voz_id=@vi,voz_nome=@vn,audio_arquivo=@aa WHERE id=@id";
        cmd.Parameters.AddWithValue("@n", a.Nome);
        cmd.Parameters.AddWithValue("@h", a.Horario);
        cmd.Parameters.AddWithValue("@m", a.Mensagem);
        cmd.Parameters.AddWithValue("@d", a.Dias);
        cmd.Parameters.AddWithValue("@t", a.Tipo);
        cmd.Parameters.AddWithValue("@r", a.Repetir);
        cmd.Parameters.AddWithValue("@f", a.Fonte ?? "padrao");
        cmd.Parameters.AddWithValue("@vi", a.VozId ?? "");
        cmd.Parameters.AddWithValue("@vn", a.VozNome ?? "");
        cmd.Parameters.AddWithValue("@aa", a.AudioArquivo ?? "");
        cmd.Parameters.AddWithValue("@id", a.Id);
        cmd.ExecuteNonQuery();
        // An item edited to no longer use a file drops its refusal, so the next read plays it
        // again.
        EsquecerRecusaSeSemArquivo(conn, "anuncio", a.Id, a.Fonte ?? "padrao");
    }

    public static void DeleteAnuncio(long id)
    {
        // The imported file name must be read before the row is gone, since afterwards it can no
        // longer be looked up.
        var antigo = GetAnuncios().FirstOrDefault(x => x.Id == id)?.AudioArquivo;
        using (var conn = new SqliteConnection(Cs))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM anuncios WHERE id=@id";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }
        // Removes the stored audio row of the item and its Salvos file.
        AudioStore.RemoveDefinitivo("anuncio", id);
        // The imported file is passed on by its stored name, only when the item had one.
        if (!string.IsNullOrEmpty(antigo)) AudioImport.Remover(antigo);
    }

    public static List<Aviso> GetAvisos()
    {
        var list = new List<Aviso>();
        using var conn = new SqliteConnection(Cs);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Same layout as GetAnuncios with one column fewer: fixed columns 0–12 and the sync
        // columns at 13–16. The sort is by name.
        cmd.CommandText = "SELECT a.id,a.nome,a.intervalo_min,a.mensagem,a.dias,a.repeticoes,a.fonte,a.voz_id,a.voz_nome,a.audio_arquivo,a.ativo,a.tocar_aqui,a.revisao,"
                        + ColunasRecusa(conn, "avisos", "aviso")
                        + " ORDER BY a.nome";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var a = new Aviso
            {
                Id = r.GetInt64(0), Nome = r.GetString(1), IntervaloMin = r.GetInt32(2),
                Mensagem = r.GetString(3), Dias = r.GetString(4), Repeticoes = r.GetInt32(5), Fonte = r.GetString(6), VozId = r.GetString(7), VozNome = r.GetString(8), AudioArquivo = r.GetString(9), Ativo = r.GetInt32(10) != 0, DesteEspaco = r.GetInt32(11) != 0, Revisao = r.GetInt64(12)
            };
            a.RecusaPlano = r.GetInt64(13) != 0 ? TextoRecusa(r.GetString(14)) : "";
            a.NoServidor = r.GetInt64(15) != 0;
            a.ArquivoNoServidor = r.GetInt64(16) != 0;
            // The same rule as for announcements: another space, or a refused file-based item
            // without its file on the server, does not play here.
            a.TocarAqui = TocaAqui(a.DesteEspaco, a.RecusaPlano, a.Fonte, a.ArquivoNoServidor);
            list.Add(a);
        }
        return list;
    }

    public static List<Aviso> GetAvisosDesteEspaco()
        => GetAvisos().Where(a => a.DesteEspaco).ToList();

    /// <summary>Os que este espaço executa de verdade: ativo E programado para cá.</summary>
    public static List<Aviso> AvisosQueTocamAqui()
        => GetAvisos().Where(a => a.Ativo && a.TocarAqui).ToList();

    public static long AddAviso(Aviso a)
    {
        using var conn = new SqliteConnection(Cs);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Returns the new id in the same command. A missing fonte defaults to padrao.
        cmd.CommandText = @"INSERT INTO avisos (nome,intervalo_min,mensagem,dias,repeticoes,fonte,voz_id,voz_nome,audio_arquivo,ativo,tocar_aqui)
                            VALUES (@n,@i,@m,@d,@r,@f,@vi,@vn,@aa,@at,@ta); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@at", a.Ativo ? 1 : 0);
        cmd.Parameters.AddWithValue("@ta", a.DesteEspaco ? 1 : 0);
        cmd.Parameters.AddWithValue("@n", a.Nome);
        cmd.Parameters.AddWithValue("@i", a.IntervaloMin);
        cmd.Parameters.AddWithValue("@m", a.Mensagem);
        cmd.Parameters.AddWithValue("@d", a.Dias);
        cmd.Parameters.AddWithValue("@r", a.Repeticoes);
        cmd.Parameters.AddWithValue("@f", a.Fonte ?? "padrao");
        cmd.Parameters.AddWithValue("@vi", a.VozId ?? "");
        cmd.Parameters.AddWithValue("@vn", a.VozNome ?? "");
        cmd.Parameters.AddWithValue("@aa", a.AudioArquivo ?? "");
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    public static void UpdateAviso(Aviso a)
    {
        using var conn = new SqliteConnection(Cs);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Content fields only. The active flag, the local flag and the revision are not touched.
        cmd.CommandText = "UPDATE avisos SET nome=@n,intervalo_min=@i,mensagem=@m,dias=@d,repeticoes=@r,fonte=@f,voz_id=@vi,voz_nome=@vn,audio_arquivo=@aa WHERE id=@id";
        cmd.Parameters.AddWithValue("@n", a.Nome);
        cmd.Parameters.AddWithValue("@i", a.IntervaloMin);
        cmd.Parameters.AddWithValue("@m", a.Mensagem);
        cmd.Parameters.AddWithValue("@d", a.Dias);
        cmd.Parameters.AddWithValue("@r", a.Repeticoes);
        cmd.Parameters.AddWithValue("@f", a.Fonte ?? "padrao");
        cmd.Parameters.AddWithValue("@vi", a.VozId ?? "");
        cmd.Parameters.AddWithValue("@vn", a.VozNome ?? "");
        cmd.Parameters.AddWithValue("@aa", a.AudioArquivo ?? "");
        cmd.Parameters.AddWithValue("@id", a.Id);
        cmd.ExecuteNonQuery();
        // Runs on the same connection, after the update.
        EsquecerRecusaSeSemArquivo(conn, "aviso", a.Id, a.Fonte ?? "padrao");
    }

    public static void DeleteAviso(long id)
    {
        // Read before the delete, for the same reason as DeleteAnuncio.
        var antigo = GetAvisos().FirstOrDefault(x => x.Id == id)?.AudioArquivo;
        using (var conn = new SqliteConnection(Cs))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM avisos WHERE id=@id";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }
        AudioStore.RemoveDefinitivo("aviso", id);
        if (!string.IsNullOrEmpty(antigo)) AudioImport.Remover(antigo);
    }

    public static List<Faixa> GetMusicas()
    {
        var list = new List<Faixa>();
        using var conn = new SqliteConnection(Cs);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Ordered by id, so the list follows the order of insertion.
        cmd.CommandText = "SELECT id,caminho,nome FROM musicas ORDER BY id";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new Faixa { Id = r.GetInt64(0), Caminho = r.GetString(1), Nome = r.GetString(2) });
        return list;
    }

    public static void AddMusica(string caminho, string nome)
    {
        using var conn = new SqliteConnection(Cs);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // No duplicate check: adding the same path twice creates two rows.
        cmd.CommandText = "INSERT INTO musicas (caminho,nome) VALUES (@c,@n)";
        cmd.Parameters.AddWithValue("@c", caminho);
        cmd.Parameters.AddWithValue("@n", nome);
        cmd.ExecuteNonQuery();
    }

    public static void DeleteMusica(long id)
    {
        using var conn = new SqliteConnection(Cs);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM musicas WHERE id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    // ---------- Config (chave/valor) ----------

    // A chave da ElevenLabs vive em config como `elevenkey`. Evita texto puro
    // numa inspeção casual do arquivo: gravação protegida com DPAPI (escopo do
    // usuário atual) e base64 no SQLite. Leitura: compatível com valores antigos
    // em texto puro.
    private static readonly string[] ChavesSensiveis = { "elevenkey" };

    /// <summary>
    /// An exact, case-sensitive match against the list.
    /// </summary>
    private static bool Sensivel(string chave) =>
        Array.IndexOf(ChavesSensiveis, chave) >= 0;

    private static string Proteger(string valor)
    {
        // An empty value is stored as is, without the prefix. Reading it back then takes the
        // plain-value path, which rewrites the same empty string.
        if (string.IsNullOrEmpty(valor)) return valor;
        // CurrentUser scope: only the same Windows user can unprotect it, so a copied database
        // opened under another user falls back to the default.
        var protegido = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(valor), null, DataProtectionScope.CurrentUser);
        return PrefixoProtegido + Convert.ToBase64String(protegido);
    }

    private static string? Desproteger(string gravado)
    {
        try
        {
            // Removes the prefix before decoding the base64.
            var bytes = Convert.FromBase64String(gravado[PrefixoProtegido.Length..]);
            // Bad base64 or a failed unprotect, for example under another user, gives null, and
            // GetConfig then returns padrao.
            var aberto = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(aberto);
        }
        catch { return null; }
    }

    /// <summary>
    /// Any error, including a missing config table or a missing file, returns padrao instead of
    /// throwing.
    /// </summary>
    public static string GetConfig(string chave, string padrao)
    {
        try
        {
            using var conn = new SqliteConnection(Cs);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT valor FROM config WHERE chave=@k";
            cmd.Parameters.AddWithValue("@k", chave);
            var v = cmd.ExecuteScalar();
            if (v == null || v is DBNull) return padrao;
            var cru = v.ToString()!;
            // Settings that are not sensitive come back exactly as stored.
            if (!Sensivel(chave)) return cru;
            if (cru.StartsWith(PrefixoProtegido, StringComparison.Ordinal))
                return Desproteger(cru) ?? padrao;
            // Valor legado em texto puro: usa e já reescreve protegido.
            try { SetConfig(chave, cru); } catch { }
            return cru;
        }
        catch { return padrao; }
    }

    public static void SetConfig(string chave, string valor)
    {
        using var conn = new SqliteConnection(Cs);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // An upsert on the chave key, so each key has at most one row. Unlike GetConfig, errors
        // propagate to the caller.
        cmd.CommandText = "INSERT INTO config (chave,valor) VALUES (@k,@v) ON CONFLICT(chave) DO UPDATE SET valor=@v";
        cmd.Parameters.AddWithValue("@k", chave);
        cmd.Parameters.AddWithValue("@v", Sensivel(chave) ? Proteger(valor) : valor);
        cmd.ExecuteNonQuery();
    }

    // ---------- Cancelamentos do dia (no formato "volta sozinho amanhã") ----------

    /// <summary>
    /// Marca estes anúncios como cancelados hoje, guardando se o aviso de
    /// cancelamento foi emitido e com qual texto. Um anúncio já cancelado hoje
    /// só tem esses dois campos atualizados.
    /// </summary>
    public static void CancelaHoje(IEnumerable<long> anuncioIds, bool avisoEmitido = false, string textoAviso = "")
    {
        // The date key is local "yyyy-MM-dd", the same form that CanceladosHoje and ReativaHoje
        // use.
        var hoje = DateTime.Now.ToString("yyyy-MM-dd");
        var agora = DateTime.Now.ToString("HH:mm:ss");
        // One connection for the whole list, disposed in finally even if one insert throws. Ids
        // processed before the error stay cancelled.
        var conn = new SqliteConnection(Cs);
        try
        {
            conn.Open();
            foreach (var id in anuncioIds)
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"INSERT INTO cancelamentos_dia (data, anuncio_id, criado_em, aviso_emitido, texto_aviso)
                                    VALUES (@d,@a,@c,@e,@t)
                                    ON CONFLICT(data, anuncio_id) DO UPDATE SET aviso_emitido=@e, texto_aviso=@t";
                cmd.Parameters.AddWithValue("@d", hoje);
                cmd.Parameters.AddWithValue("@a", id);
                cmd.Parameters.AddWithValue("@c", agora);
                cmd.Parameters.AddWithValue("@e", avisoEmitido ? 1 : 0);
                cmd.Parameters.AddWithValue("@t", textoAviso ?? "");
                cmd.ExecuteNonQuery();
            }
        }
        finally { conn.Dispose(); }
    }

    /// <summary>
    /// Any error gives an empty set, meaning nothing is cancelled.
    /// </summary>
    public static HashSet<long> CanceladosHoje()
    {
        var ids = new HashSet<long>();
        try
        {
            using var conn = new SqliteConnection(Cs);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT anuncio_id FROM cancelamentos_dia WHERE data=@d";
            cmd.Parameters.AddWithValue("@d", DateTime.Now.ToString("yyyy-MM-dd"));
            using var r = cmd.ExecuteReader();
            while (r.Read())
                ids.Add(r.GetInt64(0));
        }
        catch { }
        return ids;
    }

    /// <summary>Desfaz o cancelamento de hoje destes anúncios.</summary>
    public static void ReativaHoje(IEnumerable<long> anuncioIds)
    {
        using var conn = new SqliteConnection(Cs);
        conn.Open();
        foreach (var id in anuncioIds)
        {
            using var cmd = conn.CreateCommand();
            // Deletes only today's row. Cancellations for other dates are left as they are.
            cmd.CommandText = "DELETE FROM cancelamentos_dia WHERE data=@d AND anuncio_id=@a";
            cmd.Parameters.AddWithValue("@d", DateTime.Now.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@a", id);
            cmd.ExecuteNonQuery();
        }
    }

    public static void RegistraHistorico(long? anuncioId, string nome, string horario, string evento, string detalhe = "")
    {
        try
        {
            using var conn = new SqliteConnection(Cs);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO historico (data, horario, anuncio_id, nome, evento, detalhe, criado_em)
                                    VALUES (@d,@h,@a,@n,@e,@x,@c)";
            cmd.Parameters.AddWithValue("@d", DateTime.Now.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@h", horario ?? "");
            // A null id is stored as NULL. Such rows never appear in FalhasDeHoje, because that
            // query requires anuncio_id.
            cmd.Parameters.AddWithValue("@a", (object?)anuncioId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@n", nome ?? "");
            cmd.Parameters.AddWithValue("@e", evento ?? "");
            cmd.Parameters.AddWithValue("@x", detalhe ?? "");
            cmd.Parameters.AddWithValue("@c", DateTime.Now.ToString("HH:mm:ss"));
            cmd.ExecuteNonQuery();
        }
        catch { }
    }

    public static List<string[]> GetHistorico(int limite = 300)
    {
        var lista = new List<string[]>();
        try
        {
            using var conn = new SqliteConnection(Cs);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT data, horario, nome, evento, detalhe, criado_em
                                    FROM historico ORDER BY id DESC LIMIT @l";
            cmd.Parameters.AddWithValue("@l", limite);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                lista.Add([r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5)]);
        }
        catch { }
        return lista;
    }

    /// <summary>IDs dos anúncios com falha hoje, estritamente de evento=FALHOU.</summary>
    public static HashSet<long> FalhasDeHoje()
    {
        var ids = new HashSet<long>();
        try
        {
            using var conn = new SqliteConnection(Cs);
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Only rows whose event is exactly FALHOU and that carry an announcement id, for
            // today's date.
            cmd.CommandText = "SELECT anuncio_id FROM historico WHERE data=@d AND evento='FALHOU' AND anuncio_id IS NOT NULL";
            cmd.Parameters.AddWithValue("@d", DateTime.Now.ToString("yyyy-MM-dd"));
            using var r = cmd.ExecuteReader();
            while (r.Read())
                ids.Add(r.GetInt64(0));
        }
        catch { }
        return ids;
    }

    // ---------- Áudio de anúncios/avisos automáticos ----------

    public class AudioRegistro
    {
        public string TipoRegistro { get; set; } = "";
        public long RegistroId { get; set; }
        public string Nome { get; set; } = "";
        public string Origem { get; set; } = "";       // elevenlabs | importado
        public string Provedor { get; set; } = "";
        public string VoiceId { get; set; } = "";
        public string Modelo { get; set; } = "";
        public string Idioma { get; set; } = "";
        public string Texto { get; set; } = "";
        public string Formato { get; set; } = "mp3";
        /// <summary>
        /// The cache key the audio was made with. AudioPlayer plays the saved audio only while this
        /// equals the key of the current text and voice.
        /// </summary>
        public string Chave { get; set; } = "";
        public string Arquivo { get; set; } = "";
        public string GeradoEm { get; set; } = "";
        /// <summary>
        /// Holds the audio bytes whatever Formato says, a WAV import included.
        /// </summary>
        public byte[]? Mp3 { get; set; }
    }

    // Grava (ou substitui) o áudio de um aviso/anúncio.
    public static void SetAudioRegistro(AudioRegistro a)
    {
        using var conn = new SqliteConnection(Cs);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Upserts on (tipo_registro, registro_id), so each record has one audio row and the newest
        // one replaces the old.
        cmd.CommandText = @"
INSERT INTO audios_registros (tipo_registro, registro_id, nome, origem, provedor, voice_id,
    modelo, idioma, texto, formato, chave, arquivo, gerado_em, mp3)
VALUES (@t,@r,@n,@o,@p,@v,@m,@i,@x,@f,@c,@a,@g,@b)
ON CONFLICT(tipo_registro, registro_id) DO UPDATE SET
    nome=@n, origem=@o, provedor=@p, voice_id=@v, modelo=@m, idioma=@i,
    texto=@x, formato=@f, chave=@c, arquivo=@a, gerado_em=@g, mp3=@b";
        cmd.Parameters.AddWithValue("@t", a.TipoRegistro);
        cmd.Parameters.AddWithValue("@r", a.RegistroId);
        cmd.Parameters.AddWithValue("@n", a.Nome ?? "");
        cmd.Parameters.AddWithValue("@o", a.Origem ?? "");
        cmd.Parameters.AddWithValue("@p", a.Provedor ?? "");
        cmd.Parameters.AddWithValue("@v", a.VoiceId ?? "");
        cmd.Parameters.AddWithValue("@m", a.Modelo ?? "");
        cmd.Parameters.AddWithValue("@i", a.Idioma ?? "");
        cmd.Parameters.AddWithValue("@x", a.Texto ?? "");
        cmd.Parameters.AddWithValue("@f", a.Formato ?? "mp3");
        cmd.Parameters.AddWithValue("@c", a.Chave ?? "");
        cmd.Parameters.AddWithValue("@a", a.Arquivo ?? "");
        // gerado_em is always the moment of this write, never a value from the caller.
        cmd.Parameters.AddWithValue("@g", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        // The mp3 column is NOT NULL, so missing bytes are stored as an empty blob.
        cmd.Parameters.AddWithValue("@b", a.Mp3 ?? Array.Empty<byte>());
        cmd.ExecuteNonQuery();
    }

    public static AudioRegistro? GetAudioRegistro(string tipoRegistro, long registroId)
    {
        try
        {
            using var conn = new SqliteConnection(Cs);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT nome, origem, provedor, voice_id, modelo, idioma, texto,
                                           formato, chave, arquivo, gerado_em, mp3
                                    FROM audios_registros WHERE tipo_registro=@t AND registro_id=@r";
            cmd.Parameters.AddWithValue("@t", tipoRegistro);
            cmd.Parameters.AddWithValue("@r", registroId);
            using var r = cmd.ExecuteReader();
            // No row returns null. So does any error.
            if (!r.Read()) return null;
            return new AudioRegistro
            {
                TipoRegistro = tipoRegistro,
                RegistroId = registroId,
                Nome = r.GetString(0),
                Origem = r.GetString(1),
                Provedor = r.GetString(2),
                VoiceId = r.GetString(3),
                Modelo = r.GetString(4),
                Idioma = r.GetString(5),
                Texto = r.GetString(6),
                Formato = r.GetString(7),
                Chave = r.GetString(8),
                Arquivo = r.GetString(9),
                GeradoEm = r.GetString(10),
                Mp3 = (byte[])r["mp3"],
            };
        }
        catch { return null; }
    }

    /// <summary>Todos os áudios salvos, com tipo, registro, arquivo, formato e MP3.</summary>
    public static List<AudioRegistro> GetAudiosRegistros()
    {
        var lista = new List<AudioRegistro>();
        try
        {
            using var conn = new SqliteConnection(Cs);
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Loads only the fields AudioStore.RestauraDoBanco needs. Nome, Chave and the other
            // fields stay at their defaults.
            cmd.CommandText = "SELECT tipo_registro, registro_id, arquivo, formato, mp3 FROM audios_registros";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                lista.Add(new AudioRegistro
                {
                    TipoRegistro = r.GetString(0),
                    RegistroId = r.GetInt64(1),
                    Arquivo = r.GetString(2),
                    Formato = r.GetString(3),
                    Mp3 = (byte[])r["mp3"],
                });
            }
        }
        catch { }
        return lista;
    }

    public static void DeleteAudioRegistro(string tipoRegistro, long registroId)
    {
        using var conn = new SqliteConnection(Cs);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM audios_registros WHERE tipo_registro=@t AND registro_id=@r";
        cmd.Parameters.AddWithValue("@t", tipoRegistro);
        cmd.Parameters.AddWithValue("@r", registroId);
        cmd.ExecuteNonQuery();
    }

    // Remove as linhas de áudio cujo aviso/anúncio já não existe, só enquanto
    // a conta pedida continua aberta. Importados sem arquivo no disco ganham de
    // volta os bytes guardados; em Salvos, o arquivo é apagado se nenhuma linha
    // viva o usa. Caminho fora dessas pastas não é tocado.
    public static void LimparAudiosOrfaos(int conta)
    {
        // Adds a separator before the prefix test, so …\Salvos2\x does not count as inside
        // …\Salvos.
        bool Dentro(string abs, string pasta)
        {
            return abs.StartsWith(pasta.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                                  StringComparison.OrdinalIgnoreCase);
        }
        // Runs only for the account that is open now. If another account took over, this is
        // skipped.
        if (conta <= 0 || _contaId != conta) return;
        try
        {
            var cs = Cs;
            var raiz = AudioStore.Raiz;
            var salvos = Path.GetFullPath(AudioStore.PastaSalvos);
            var importados = Path.GetFullPath(AudioStore.PastaImportados);

            // Checked again after the paths were computed, in case the account changed meanwhile.
            if (_contaId != conta) return;
            using var conn = new SqliteConnection(cs);
            conn.Open();
            var orfaos = new List<(long Id, string Arquivo)>();
            using (var q = conn.CreateCommand())
            {
                // Rows whose aviso or anuncio id no longer exists in its table.
                q.CommandText = "SELECT id, arquivo FROM audios_registros WHERE " + CondicaoOrfao;
                using var r = q.ExecuteReader();
                while (r.Read())
                    orfaos.Add((r.GetInt64(0), r.IsDBNull(1) ? "" : r.GetString(1)));
            }

            foreach (var (linhaId, nomeArquivo) in orfaos)
            {
                try
                {
                    // A row without a file name is left as it is. Its row is not deleted.
                    if (string.IsNullOrWhiteSpace(nomeArquivo)) continue;
                    var abs = Path.GetFullPath(Path.Combine(raiz, nomeArquivo));

                    // For an orphan import, the file on disk is restored from the stored bytes if
                    // missing, then the row is deleted while the file remains.
                    if (Dentro(abs, importados))
                    {
                        // Importado sem arquivo no disco: devolve os bytes guardados.
                        if (!File.Exists(abs))
                        {
                            byte[]? guardado;
                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.CommandText = "SELECT mp3 FROM audios_registros WHERE id=@id";
                                cmd.Parameters.AddWithValue("@id", linhaId);
                                guardado = cmd.ExecuteScalar() as byte[];
                            }
                            // Skipping here also skips the row delete below, so a row without
                            // bytes stays in the table.
                            if (guardado == null || guardado.Length == 0) continue; // ficar como está
                            Directory.CreateDirectory(Path.GetDirectoryName(abs)!);
                            File.WriteAllBytes(abs, guardado);
                        }
                    }
                    else if (Dentro(abs, salvos))
                    {
                        // Só apaga o arquivo se nenhuma outra linha viva o usa.
                        using (var cmd = conn.CreateCommand())
                        {
                            // Counts other live rows that point at the same file. Only when none
                            // do is the Salvos file deleted.
                            cmd.CommandText = "SELECT COUNT(*) FROM audios_registros WHERE arquivo=@a AND id<>@id AND NOT " + CondicaoOrfao;
                            cmd.Parameters.AddWithValue("@a", nomeArquivo);
                            cmd.Parameters.AddWithValue("@id", linhaId);
                            if (Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) <= 0
                                && File.Exists(abs))
                                File.Delete(abs);
                        }
                    }
                    else continue; // caminho fora de onde mora áudio: nem toca na tabela

                    using var del = conn.CreateCommand();
                    // Repeats the orphan condition, so a row whose item came back in the meantime
                    // survives.
                    del.CommandText = "DELETE FROM audios_registros WHERE id=@id AND " + CondicaoOrfao;
                    del.Parameters.AddWithValue("@id", linhaId);
                    del.ExecuteNonQuery();
                }
                catch (Exception ex) { RegistrarNoLog($"áudio órfão {linhaId} não foi limpo: {ex.Message}"); }
            }
        }
        catch (Exception ex) { RegistrarNoLog("limpeza de áudio órfão não rodou: " + ex.Message); }
    }

    // ---------- Gauge de consumo ElevenLabs ----------

    public static void RegistraGeracao(string tipo, string voz, int caracteres, string origem, string detalhe = "")
    {
        try
        {
            using var conn = new SqliteConnection(Cs);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO eleven_geracoes (data,hora,tipo,voz,caracteres,origem,detalhe)
                                    VALUES (@d,@h,@t,@v,@n,@o,@x)";
            cmd.Parameters.AddWithValue("@d", DateTime.Now.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@h", DateTime.Now.ToString("HH:mm:ss"));
            cmd.Parameters.AddWithValue("@t", tipo ?? "");
            cmd.Parameters.AddWithValue("@v", voz ?? "");
            cmd.Parameters.AddWithValue("@n", caracteres);
            cmd.Parameters.AddWithValue("@o", origem ?? "");
            cmd.Parameters.AddWithValue("@x", detalhe ?? "");
            cmd.ExecuteNonQuery();
        }
        catch { }
    }

    public static List<string[]> GetGeracoes(int limite = 150)
    {
        var lista = new List<string[]>();
        try
        {
            using var conn = new SqliteConnection(Cs);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT data,hora,tipo,voz,caracteres,origem,detalhe
                                    FROM eleven_geracoes ORDER BY id DESC LIMIT @l";
            cmd.Parameters.AddWithValue("@l", limite);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                lista.Add([r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
                           r.GetInt64(4).ToString(), r.GetString(5), r.GetString(6)]);
        }
        catch { }
        return lista;
    }

    // ---------- Aviso único do dia (Texto para hoje) ----------

    public static void AgendaAvisoDia(string horario, string texto, string fonte, string vozId, string vozNome)
    {
        using var conn = new SqliteConnection(Cs);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO avisos_dia (data,horario,texto,fonte,voz_id,voz_nome,criado_em)
                                VALUES (@d,@h,@t,@f,@vi,@vn,@c)";
        // Stored with today's date only. AvisosDiaPendentes reads only today, so a notice not
        // played by midnight is no longer returned.
        cmd.Parameters.AddWithValue("@d", DateTime.Now.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("@h", horario ?? "");
        cmd.Parameters.AddWithValue("@t", texto ?? "");
        cmd.Parameters.AddWithValue("@f", fonte ?? "padrao");
        cmd.Parameters.AddWithValue("@vi", vozId ?? "");
        cmd.Parameters.AddWithValue("@vn", vozNome ?? "");
        cmd.Parameters.AddWithValue("@c", DateTime.Now.ToString("HH:mm:ss"));
        cmd.ExecuteNonQuery();
    }

    public class AvisoDia
    {
        public long Id { get; set; }
        public string Horario { get; set; } = "";
        public string Texto { get; set; } = "";
        public string Fonte { get; set; } = "padrao";
        public string VozId { get; set; } = "";
        public string VozNome { get; set; } = "";
    }

    public static List<AvisoDia> AvisosDiaPendentes()
    {
        var lista = new List<AvisoDia>();
        try
        {
            using var conn = new SqliteConnection(Cs);
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Today's rows not yet played, in no particular order.
            cmd.CommandText = "SELECT id,horario,texto,fonte,voz_id,voz_nome FROM avisos_dia WHERE data=@d AND tocado=0";
            cmd.Parameters.AddWithValue("@d", DateTime.Now.ToString("yyyy-MM-dd"));
            using var r = cmd.ExecuteReader();
            while (r.Read())
                lista.Add(new AvisoDia { Id = r.GetInt64(0), Horario = r.GetString(1), Texto = r.GetString(2),
                    Fonte = r.GetString(3), VozId = r.GetString(4), VozNome = r.GetString(5) });
        }
        catch { }
        return lista;
    }

    public static void MarcaAvisoDiaTocado(long id)
    {
        using var conn = new SqliteConnection(Cs);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Sets tocado, which takes the row out of AvisosDiaPendentes.
        cmd.CommandText = "UPDATE avisos_dia SET tocado=1 WHERE id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    // ---------- Múltiplos horários: grupamento de anúncios da mesma programação ----------

    // Nome "evento" sem o sufixo de regra ("— 10 min", "— 5 min", "— agora").
    // Dois anúncios cujos nomes diferem só nesse sufixo são o mesmo evento, repetido em horários distintos.
    public static string ChaveEvento(string? nome)
    {
        if (string.IsNullOrWhiteSpace(nome)) return "";
        // Strips a trailing dash suffix (em dash, en dash or hyphen) followed by "10 min", "5
        // min", "10 minutos" or "agora", then trims and lowercases. Example: "Fechamento — 10 min"
        // and "Fechamento - agora" both give "fechamento".
        return Regex.Replace(nome.Trim(), @"\s*[—–-]\s*(10\s*min(utos)?|5\s*min(utos)?|agora)\s*$", "",
                             RegexOptions.IgnoreCase).Trim().ToLowerInvariant();
    }

    // O próprio cartão + qualquer outro do mesmo evento (ChaveEvento igual) que
    // esteja programado para hoje, em ordem de horário.
    public static List<Anuncio> GrupoDeHoje(Anuncio a)
    {
        var chave = ChaveEvento(a.Nome);
        var grupo = new List<Anuncio>();
        // Matches by id or by the same non-empty key, but only among today's announcements. An "a"
        // that is not scheduled today is not in its own group.
        foreach (var x in AnunciosDeHoje())
            if (x.Id == a.Id || (chave != "" && ChaveEvento(x.Nome) == chave)) grupo.Add(x);
        // Ordered by the horario text, which gives chronological order for zero-padded "HH:mm".
        return grupo.OrderBy(x => x.Horario).ToList();
    }
    // ---------- Util ----------

    public static bool DiasContem(string dias, int weekday)
    {
        // Empty means every day. Example: "1,3,5" with weekday 3 gives true. Tokens that are not
        // numbers are skipped.
        if (string.IsNullOrWhiteSpace(dias)) return true;
        foreach (var p in dias.Split(',', StringSplitOptions.RemoveEmptyEntries))
            if (int.TryParse(p.Trim(), out var d) && d == weekday) return true;
        return false;
    }

    /// <summary>
    /// The index is the DayOfWeek number, with 0 for Sunday.
    /// </summary>
    private static readonly string[] _nomes = { "Dom", "Seg", "Ter", "Qua", "Qui", "Sex", "Sáb" };
    public static string DiasLabel(string dias)
    {
        if (string.IsNullOrWhiteSpace(dias)) return "Todos os dias";
        var partes = new List<string>();
        foreach (var p in dias.Split(',', StringSplitOptions.RemoveEmptyEntries))
            if (int.TryParse(p.Trim(), out var d) && d is >= 0 and <= 6) partes.Add(_nomes[d]);
        return partes.Count == 0 ? "Todos os dias" : string.Join(", ", partes);
    }

    // Programação de exemplo: (nome, horário, mensagem).
    internal static readonly (string Nome, string Horario, string Mensagem)[] SementeAnuncios =
    {
        ("encerramento30Min", "22:30", "Senhores clientes, faltam 30 minutos para o encerramento."),
        ("encerramento20Min", "22:40", "Faltam 20 minutos para o encerramento. Encaminhem-se aos caixas."),
    };
}
