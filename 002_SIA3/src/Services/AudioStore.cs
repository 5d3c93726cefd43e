/*
 * Keeps each account's audio files on disk under one root folder, which holds three subfolders:
 * Salvos for the fixed audio of a record, Importados for files the user brought in, and Cache for
 * synthesized speech named by a SHA-256 key. Database keeps a copy of the bytes in
 * audios_registros, and this class mirrors those rows to disk, recreating a file from its blob
 * whenever it is missing. Inicializa creates the folders, moves content out of the old
 * LocalApplicationData folders, restores Salvos from the database and then prunes old cache files,
 * sparing the keys of registered announcements and notices. Every path is derived from
 * Database.ContaId, so Database.UsarConta calls Reinicializa after switching accounts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SIA3.Services;

public static class AudioStore
{
    /// <summary>
    /// Guards Inicializa: only the first call does work, until Reinicializa clears the flag.
    /// </summary>
    private static bool _inicializado;
    /// <summary>
    /// Recomputed on every access, so the folder follows the open account. With account 7 it is
    /// PastaDados/contas/7/Audio, beside that account's sia.db. With no account it is
    /// PastaDados/Audio.
    /// </summary>
    public static string Raiz =>
        Database.ContaId > 0
            ? Path.Combine(Database.PastaDados, "contas", Database.ContaId.ToString(), "Audio")
            : Path.Combine(Database.PastaDados, "Audio");
    public static string PastaSalvos => Path.Combine(Raiz, "Salvos");
    public static string PastaImportados => Path.Combine(Raiz, "Importados");
    public static string PastaCache => Path.Combine(Raiz, "Cache");
    // Maior áudio aceito na importação.
    public const int TamanhoMaximoAudioMb = 50;
    /// <summary>
    /// The 1024L forces long arithmetic: 50 × 1024 × 1024 = 52,428,800 bytes.
    /// </summary>
    public const long TamanhoMaximoAudioBytes = TamanhoMaximoAudioMb * 1024L * 1024L;

    public static void Inicializa()
    {
        if (_inicializado) return;
        // The flag is set before the work, so a failure partway through is not retried on the next
        // call; only Reinicializa tries again.
        _inicializado = true;
        try
        {
            Directory.CreateDirectory(PastaSalvos);
            Directory.CreateDirectory(PastaImportados);
            Directory.CreateDirectory(PastaCache);
            // Migration runs before the prune, so cache files moved in from the old folder are
            // also subject to the age limit.
            MigraPastasAntigas();
            RestauraDoBanco();
            // Config audio_cache_dias sets the age limit. A missing or non-numeric value gives 30
            // days, and zero or a negative value is raised to 1 day.
            int dias = int.TryParse(Database.GetConfig("audio_cache_dias", "30"), out var d) ? Math.Max(1, d) : 30;
            LimpaCache(TimeSpan.FromDays(dias));
        }
        catch { }
    }

    /// <summary>
    /// Needed after the account changes, because Raiz and the item lists that protect cache keys
    /// now point at another account.
    /// </summary>
    public static void Reinicializa()
    {
        _inicializado = false;
        Inicializa();
    }

    private static void MigraPastasAntigas()
    {
        // The old folders live under the user's LocalApplicationData, so when the data folder is
        // redirected there is nothing of this install to migrate.
        if (Database.PastaDadosOverride != null) return;
        string antiga = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SIA3");
        MoveConteudo(Path.Combine(antiga, "tts-cache"), PastaCache);
        MoveConteudo(Path.Combine(antiga, "avisos-audio"), PastaImportados);
    }

    /// <summary>
    /// Moves the files one by one and never overwrites: if the target already exists, the target
    /// copy wins and the source file is deleted. Each file fails on its own without stopping the
    /// others.
    /// </summary>
    private static void MoveConteudo(string de, string para)
    {
        try
        {
            if (!Directory.Exists(de)) return;
            foreach (string f in Directory.GetFiles(de))
            {
                string alvo = Path.Combine(para, Path.GetFileName(f));
                try
                {
                    if (!File.Exists(alvo)) File.Move(f, alvo);
                    else File.Delete(f);
                }
                catch { }
            }
            // A non-recursive delete only succeeds on an empty folder, so the folder stays if any
            // file could not be moved.
            try { Directory.Delete(de); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Hashes provider|voice|model|language|text as UTF-8 and returns 64 lowercase hex characters.
    /// A change to any one field, even a single letter of the text, gives a new key and so a new
    /// file to synthesize.
    /// </summary>
    public static string ChaveCache(string provedor, string voiceId, string modelo, string idioma, string texto)
    {
        using var sha = SHA256.Create();
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes($"{provedor}|{voiceId}|{modelo}|{idioma}|{texto}"));
        var sb = new StringBuilder();
        foreach (byte b in hash) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    /// <summary>
    /// The extension is always .mp3, whatever the content. LimpaCache and ChavesEmUso compare the
    /// file name without the extension against the key.
    /// </summary>
    public static string CaminhoCache(string chave) => Path.Combine(PastaCache, chave + ".mp3");

    public static byte[]? LerCache(string chave)
    {
        try
        {
            string p = CaminhoCache(chave);
            if (!File.Exists(p)) return null;
            // LimpaCache ages files by LastWriteTime, so every read counts as a use and keeps the
            // entry from being pruned. A failure to touch the file still returns the bytes.
            try { File.SetLastWriteTime(p, DateTime.Now); } catch { }
            return File.ReadAllBytes(p);
        }
        catch { return null; }
    }

    /// <summary>
    /// The old key hashed only voice|text. When a file is found under that key it is copied to the
    /// new key, so the next read hits LerCache directly. The old file is left where it is.
    /// </summary>
    public static byte[]? LerCacheLegado(string vozKeyAntiga, string texto, string chaveNova)
    {
        try
        {
            using var sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(vozKeyAntiga + "|" + texto));
            var hex = new StringBuilder();
            foreach (byte b in hash) hex.Append(b.ToString("x2"));
            string p = Path.Combine(PastaCache, hex + ".mp3");
            if (!File.Exists(p)) return null;
            byte[] audio = File.ReadAllBytes(p);
            SalvarCache(chaveNova, audio);
            return audio;
        }
        catch { return null; }
    }

    /// <summary>
    /// Null or empty bytes are ignored, so an empty file never poisons a key.
    /// </summary>
    public static void SalvarCache(string chave, byte[]? bytes)
    {
        try
        {
            if (bytes == null || bytes.Length == 0) return;
            string dest = CaminhoCache(chave);
            // Writes to a uniquely named temp file and then renames it with overwrite. A reader
            // therefore never sees half a file, and two writers of the same key do not clash on
            // the temp name. A failed rename deletes the temp file.
            string tmp = dest + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            try { File.Move(tmp, dest, true); }
            catch { try { File.Delete(tmp); } catch { } }
        }
        catch { }
    }

    // Entradas sem uso há mais tempo que o limite saem; as chaves dos anúncios e
    // avisos cadastrados nunca são apagadas, para não serem regeneradas (e cobradas).
    public static (int Removidos, long Bytes) LimpaCache(TimeSpan? maisVelhosQue = null)
    {
        int n = 0; long bytes = 0;
        try
        {
            var uso = ChavesEmUso();
            if (uso == null) return (0, 0); // inconclusivo → não apaga nada (fail-soft)
            // With no limit, the cutoff is DateTime.MaxValue, so every unprotected file counts as
            // old and is removed. With 30 days, a file last touched 31 days ago goes and one
            // touched 29 days ago stays.
            var corte = maisVelhosQue.HasValue ? DateTime.Now - maisVelhosQue.Value : DateTime.MaxValue;
            foreach (string f in Directory.GetFiles(PastaCache))
            {
                try
                {
                    // Case-insensitive match of file name to key, because the set is built with
                    // OrdinalIgnoreCase.
                    if (uso.Contains(Path.GetFileNameWithoutExtension(f))) continue;
                    var fi = new FileInfo(f);
                    if (fi.LastWriteTime < corte) { bytes += fi.Length; fi.Delete(); n++; }
                }
                catch { }
            }
        }
        catch { }
        return (n, bytes);
    }

    // Banco recém-criado ou qualquer erro de leitura devolve null, e o chamador
    // não apaga nada.
    private static HashSet<string>? ChavesEmUso()
    {
        if (Database.BancoRecemCriado) return null;
        try
        {
            var chaves = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string elevenPadrao = Database.GetConfig("voz_padrao_eleven_id", "");
            void Protege(string fonte, string vozId, string mensagem, string nome)
            {
                // A blank message falls back to the item's name. An item with neither protects
                // nothing.
                string texto = string.IsNullOrWhiteSpace(mensagem) ? nome : mensagem;
                if (string.IsNullOrWhiteSpace(texto)) return;
                // Protects every standard-voice part key, one per chunk of up to 180 characters as
                // split by AudioPlayer.
                foreach (string c in AudioPlayer.ChavesCacheGoogle(texto)) chaves.Add(c);
                // The model and language literals must equal AudioPlayer's ElevenModelo and
                // ElevenIdioma, otherwise the hash differs and the file being protected is not the
                // one played.
                if (fonte == "eleven" && !string.IsNullOrWhiteSpace(vozId))
                    chaves.Add(ChaveCache("eleven", vozId, "eleven_multilingual_v2", "pt", texto));
                // AudioPlayer's default-voice path reads the cache with the configured default AI
                // voice id, so that key is protected for every item's text as well.
                if (!string.IsNullOrWhiteSpace(elevenPadrao))
                    chaves.Add(ChaveCache("eleven", elevenPadrao, "eleven_multilingual_v2", "pt", texto));
            }
            foreach (Anuncio a in Database.GetAnuncios()) Protege(a.Fonte, a.VozId, a.Mensagem, a.Nome);
            foreach (Aviso a in Database.GetAvisos()) Protege(a.Fonte, a.VozId, a.Mensagem, a.Nome);
            return chaves;
        }
        catch { return null; }
    }

    /// <summary>
    /// Counts every file in the folder, leftover .tmp files included. Any error reports (0, 0).
    /// </summary>
    public static (int Arquivos, long Bytes) TamanhoCache()
    {
        try
        {
            var arquivos = Directory.GetFiles(PastaCache);
            return (arquivos.Length, arquivos.Sum(f => new FileInfo(f).Length));
        }
        catch { return (0, 0); }
    }

    /// <summary>
    /// Example: ("aviso", 12, ".mp3") gives Salvos/aviso_12.mp3, because the leading dot is
    /// trimmed.
    /// </summary>
    public static string CaminhoRelativo(string tipoRegistro, long registroId, string formato)
        => Path.Combine("Salvos", $"{tipoRegistro}_{registroId}.{formato.TrimStart('.')}");

    public static string CaminhoAbsoluto(string relativo) => Path.Combine(Raiz, relativo);

    public static void SalvarDefinitivo(Database.AudioRegistro a)
    {
        // Empty audio writes neither a file nor a row.
        if (a == null || a.Mp3 == null || a.Mp3.Length == 0) return;
        try
        {
            // An Arquivo that is already set is kept, such as the Importados/… path given to
            // imported files. Only generated audio gets the Salvos name.
            if (string.IsNullOrEmpty(a.Arquivo)) a.Arquivo = CaminhoRelativo(a.TipoRegistro, a.RegistroId, a.Formato);
            string abs = CaminhoAbsoluto(a.Arquivo);
            Directory.CreateDirectory(Path.GetDirectoryName(abs)!);
            // The file is written before the row. A failure on either one is swallowed, so the
            // caller cannot tell whether the row exists.
            File.WriteAllBytes(abs, a.Mp3);
            Database.SetAudioRegistro(a);
        }
        catch { }
    }

    /// <summary>
    /// Disk first. If the file is missing, it is rebuilt from the blob in the row and those bytes
    /// are returned. Null when neither exists.
    /// </summary>
    public static byte[]? LerDefinitivo(Database.AudioRegistro a)
    {
        try
        {
            string abs = CaminhoAbsoluto(a.Arquivo);
            if (File.Exists(abs)) return File.ReadAllBytes(abs);
            if (a.Mp3 != null && a.Mp3.Length > 0)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(abs)!);
                File.WriteAllBytes(abs, a.Mp3);
                return a.Mp3;
            }
        }
        catch { }
        return null;
    }

    public static void RemoveDefinitivo(string tipoRegistro, long registroId)
    {
        try
        {
            var a = Database.GetAudioRegistro(tipoRegistro, registroId);
            if (a != null && !string.IsNullOrEmpty(a.Arquivo))
            {
                string abs = CaminhoAbsoluto(a.Arquivo);
                // Only files inside Salvos are deleted. An imported file under Importados stays,
                // but its row is deleted in every case.
                if (abs.StartsWith(PastaSalvos, StringComparison.OrdinalIgnoreCase) && File.Exists(abs)) File.Delete(abs);
            }
            Database.DeleteAudioRegistro(tipoRegistro, registroId);
        }
        catch { }
    }

    /// <summary>
    /// Skips rows that lack a path or bytes, and never overwrites a file that already exists.
    /// </summary>
    private static void RestauraDoBanco()
    {
        foreach (var a in Database.GetAudiosRegistros())
        {
            try
            {
                if (string.IsNullOrEmpty(a.Arquivo) || a.Mp3 == null || a.Mp3.Length == 0) continue;
                string abs = CaminhoAbsoluto(a.Arquivo);
                if (!File.Exists(abs))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(abs)!);
                    File.WriteAllBytes(abs, a.Mp3);
                }
            }
            catch { }
        }
    }
}
