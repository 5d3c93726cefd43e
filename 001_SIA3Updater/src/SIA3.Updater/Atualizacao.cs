using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace SIA3.Updater;

// Confere o pacote, espera o SIA encerrar, guarda uma cópia da versão atual, troca os
// arquivos e reabre o programa; se algo falhar depois da cópia, devolve a versão anterior.
public sealed class Atualizacao(string zip, string pastaApp, int pid, string? sha256 = null)
{
    private readonly string _zip = Path.GetFullPath(zip);
    /// <summary>
    /// Trailing separator is removed so that appending ".backup." or a separator gives one form,
    /// e.g. "C:\SIA\" becomes "C:\SIA". A drive root keeps its separator, which the check before
    /// ConferirSemLinks relies on.
    /// </summary>
    private readonly string _pastaApp = Path.TrimEndingDirectorySeparator(Path.GetFullPath(pastaApp));
    private readonly int _pid = pid;
    private readonly string? _sha256 = sha256;
    // Conhecimento desta execução: se cada caminho substituído ou removido existia antes.
    private readonly Dictionary<string, bool> _alterados = new(StringComparer.OrdinalIgnoreCase);

    public enum Codigo { Ok, Falhou, VoltouParaAnterior, RestauracaoIncompleta }
    public sealed record Resultado(Codigo Codigo, string Mensagem, string? Detalhe = null)
    {
        public bool Sucesso => Codigo == Codigo.Ok;
    }

    /// <summary>Passos para a barra de progresso da UI.</summary>
    public event Action<string, double>? Passo;

    internal static bool HashValido(string? hash)
        => hash?.Length == 64 && hash.All(Uri.IsHexDigit);

    private void Avisar(string texto, double progresso = -1)
        => Passo?.Invoke(texto, progresso);

    public Resultado Executar()
    {
        // Nunca persiste entre execuções: a UI chama Executar uma vez, mas o objeto não é frágil.
        _alterados.Clear();

        if (!HashValido(_sha256))
            return new(Codigo.Falhou, "O SHA-256 do pacote não foi informado corretamente.", null);
        if (!File.Exists(_zip))
            return new(Codigo.Falhou, "O pacote da atualização não foi encontrado.", _zip);
        if (!Directory.Exists(_pastaApp))
            return new(Codigo.Falhou, "A pasta do programa não foi encontrada.", _pastaApp);
        // Identidade e cópia ficam do lado de fora: o backup com nome único não pode entrar
        // no próprio backup, e uma falha aqui não pode declarar rollback sem cópia válida.
        var backup = _pastaApp + ".backup." + Guid.NewGuid().ToString("N");
        var exe = Path.Combine(_pastaApp, "SIA3.exe");
        var backupValido = false;

        try
        {
            // A drive root has no parent to hold the backup sibling, and the cleanup below would
            // run over the whole disk.
            if (string.Equals(_pastaApp, Path.GetPathRoot(_pastaApp), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("A pasta do programa não pode ser a raiz do disco.");
            ConferirSemLinks(_pastaApp);

            // O pacote fica aberto por toda a troca: assim o hash conferido é exatamente o que será usado.
            using var fs = new FileStream(_zip, FileMode.Open, FileAccess.Read, FileShare.Read);
            Avisar("Conferindo o pacote", 0.05);
            // ToHexString yields uppercase, so the informed hash is accepted in either case.
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(fs)), _sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("O SHA-256 do pacote difere do informado pelo SIA.");
            // HashData read the stream to the end; the archive must start reading from the
            // beginning.
            fs.Position = 0;
            using var zip = new ZipArchive(fs, ZipArchiveMode.Read, leaveOpen: true);
            var destinosDoPacote = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var temExe = false;
            foreach (var entrada in zip.Entries)
            {
                var destino = Destino(entrada.FullName);
                // Comparison ignores case, so "A.dll" and "a.DLL" count as the same destination.
                if (!destinosDoPacote.Add(destino))
                    throw new InvalidDataException("Pacote com caminho duplicado: " + entrada.FullName);
                // Directory entries have an empty Name; only a file entry named SIA3.exe counts.
                if (!string.IsNullOrEmpty(entrada.Name)
                    && string.Equals(destino, exe, StringComparison.OrdinalIgnoreCase))
                    temExe = true;
            }
            if (!temExe)
                throw new InvalidDataException("O pacote não contém SIA3.exe na raiz.");

            Avisar("Aguardando o SIA encerrar", -1);
            if (_pid > 0)
            {
                try
                {
                    using var processo = Process.GetProcessById(_pid);
                    // Waits at most 30 s; returning here leaves the program untouched.
                    if (!processo.WaitForExit(30000))
                        return new(Codigo.Falhou,
                            "O SIA não encerrou a tempo.",
                            "Feche o programa e tente de novo.");
                }
                catch (ArgumentException) { /* já encerrado */ }
            }

            // Espera até que nenhuma outra instância do SIA continue em execução.
            const int tentativas = 20;
            // About 20 s in total (20 tries, 1 s apart). Any process named SIA3 counts, whatever
            // folder it runs from.
            for (var i = 0; i < tentativas; i++)
            {
                var teimosos = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe));
                var restam = teimosos.Length;
                foreach (var p in teimosos) p.Dispose();
                if (restam == 0) break;
                if (i == tentativas - 1)
                    return new(Codigo.Falhou,
                        $"Ainda há {restam} janela(s) do SIA aberta(s).",
                        "Feche todas e abra o programa de novo para atualizar.");
                Thread.Sleep(1000);
            }
            // Margem para o sistema liberar o executável antes da troca.
            Thread.Sleep(1500);

            Avisar("Guardando a versão atual", 0.1);
            var naoCopiados = CopiarPasta(_pastaApp, backup);
            // No file has been changed yet, so backupValido stays false and nothing is rolled
            // back.
            if (naoCopiados > 0)
                return new(Codigo.Falhou,
                    "Não consegui guardar uma cópia da versão atual.",
                    $"{naoCopiados} arquivo(s) não foram copiados. Pode ser falta de espaço em "
                    + "disco ou um arquivo em uso. O SIA não foi alterado. A cópia parcial foi "
                    + "mantida em:\n" + backup);
            // From here on, any exception goes to Reverter with this backup.
            backupValido = true;

            // Um arquivo que sumiu do pacote não pode sobreviver à troca: a nova versão
            // pode carregar uma DLL que exige outra que o pacote já não traz. Antes de
            // extrair, para que uma falha na troca também devolva o estado antigo.
            LimparRestosDaVersaoAnterior(destinosDoPacote);

            Avisar("Instalando a nova versão", 0.45);
            var total = zip.Entries.Count;
            var feitos = 0;
            foreach (var entrada in zip.Entries)
            {
                var destino = Destino(entrada.FullName);
                if (string.IsNullOrEmpty(entrada.Name))
                {
                    Directory.CreateDirectory(destino);
                    continue;
                }
                // Must run before extraction so that the recorded state is the pre-update one.
                // Files already deleted by the cleanup keep their first entry.
                Registrar(destino);
                Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
                entrada.ExtractToFile(destino, overwrite: true);
                feitos++;
                // Progress goes from 0.45 to 0.95, e.g. 4 of 10 entries gives 0.45 + 0.5 * 4 / 10
                // = 0.65.
                if (total > 0)
                    Avisar("Instalando a nova versão", 0.45 + 0.5 * feitos / total);
            }

            if (!File.Exists(exe))
                throw new FileNotFoundException("SIA3.exe não ficou no lugar após a extração.");

            Avisar("Concluindo", 0.97);
            Avisar("Reabrindo o SIA", 1);
            // Opening happens before the backup is removed, so a failed start still finds the copy
            // in Reverter.
            Abrir(exe);
            AtualizarVersaoNoWindows(exe);
            ApagarBackup(backup);
            return new(Codigo.Ok, "Atualização concluída.");
        }
        catch (Exception ex)
        {
            return backupValido
                ? Reverter(backup, exe, ex)
                : new(Codigo.Falhou,
                    "A atualização foi cancelada antes de alterar o programa.",
                    ex.Message
                    + (Directory.Exists(backup) ? "\nA cópia parcial foi mantida em:\n" + backup : ""));
        }
    }

    // A primeira alteração de um caminho expõe a versão anterior; as seguintes preservam-na.
    private void Registrar(string arquivo) => _alterados.TryAdd(arquivo, File.Exists(arquivo));

    /// <summary>Caminho de uma entrada do pacote na pasta do programa: sem raiz/drive, sem "." ou ".." e sem sair da pasta.</summary>
    private string Destino(string nome)
    {
        // These checks run on the raw entry name. ':' also excludes drive-relative names such as
        // "C:x".
        if (Path.IsPathRooted(nome) || nome.Contains(':') || nome.Split('/', '\\').Any(p => p is "." or ".."))
            throw new InvalidDataException("Pacote com caminho inválido: " + nome);
        var caminho = Path.GetFullPath(nome, _pastaApp);
        // The separator in the prefix keeps "C:\SIA2\x" from matching "C:\SIA". It also rejects a
        // name that resolves to the folder itself.
        if (!caminho.StartsWith(_pastaApp + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Pacote com caminho inválido: " + nome);
        // Every ancestor up to the root is checked, not only the final component.
        ConferirSemLinks(caminho);
        return caminho;
    }

    private static void ConferirSemLinks(string caminho)
    {
        var atual = caminho;
        while (atual != null)
        {
            // Missing components are skipped, so a path that is about to be created passes. The
            // loop ends when GetDirectoryName returns null at the root.
            if ((File.Exists(atual) || Directory.Exists(atual))
                && (File.GetAttributes(atual) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("A atualização não pode atravessar links ou pontos de junção: " + atual);
            atual = Path.GetDirectoryName(atual);
        }
    }

    private void ApagarBackup(string backup)
    {
        var esperada = _pastaApp + ".backup.";
        var backupCompleta = Path.GetFullPath(backup);
        // Recursive delete is limited to a sibling of the program folder named "<pasta>.backup.*".
        if (!backupCompleta.StartsWith(esperada, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(
                Path.GetDirectoryName(backup),
                Path.GetDirectoryName(_pastaApp),
                StringComparison.OrdinalIgnoreCase))
            throw new IOException("Caminho de backup fora da pasta esperada.");
        // Failing to delete the backup does not fail the update; the copy just stays on disk.
        try { ConferirSemLinks(backup); Directory.Delete(backup, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void Abrir(string exe)
    {
        var si = new ProcessStartInfo
        {
            FileName = exe,
            WorkingDirectory = _pastaApp,
            UseShellExecute = true
        };

        using var processo = Process.Start(si) ?? throw new IOException("O Windows não retornou o processo do SIA.");
        // A espera curta apenas separa erro imediato do início da abertura.
        if (processo.WaitForExit(800))
            throw new IOException("O SIA encerrou durante a abertura inicial.");
    }

    private Resultado Reverter(string backup, string exe, Exception causa)
    {
        try
        {
            Avisar("A atualização falhou. Restaurando a versão anterior", -1);
            if (!Directory.Exists(backup))
                return new(Codigo.RestauracaoIncompleta,
                    "A cópia anterior não está disponível.",
                    "Não foi possível confirmar a restauração. A pasta do programa pode conter "
                    + "arquivos da atualização.\n\nMotivo: " + causa.Message);
            // Restaura só o que esta execução alterou: arquivos preservados pelo usuário
            // não existiam no backup e não podem ser apagados por uma cópia espelhada.
            var naoRestaurados = 0;
            // Paths recorded as existing are copied back from the backup; paths that were new are
            // deleted.
            foreach (var (atual, existiaAntes) in _alterados)
            {
                try
                {
                    // O arquivo atual pode ter sido substituído por um link antes da falha final.
                    var relativo = Path.GetRelativePath(_pastaApp, atual);
                    // Destino validates the path again and refuses links along it.
                    var destino = Destino(relativo);
                    if (existiaAntes)
                    {
                        var origem = Path.Combine(backup, relativo);
                        ConferirSemLinks(origem);
                        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
                        File.Copy(origem, destino, overwrite: true);
                    }
                    else File.Delete(destino);
                }
                catch (IOException) { naoRestaurados++; }
                catch (UnauthorizedAccessException) { naoRestaurados++; }
            }
            if (naoRestaurados > 0)
                return new(Codigo.RestauracaoIncompleta,
                    $"A restauração ficou incompleta ({naoRestaurados} arquivo(s)).",
                    "O SIA pode não abrir. A cópia da versão anterior foi MANTIDA em:\n" + backup
                    + "\n\nFeche tudo, copie o conteúdo dessa pasta por cima da pasta do SIA "
                    + "e abra o programa. Se precisar, chame o suporte com esta mensagem.");
            // Files are already restored. If reopening fails, the backup is kept instead of
            // deleted.
            try { Abrir(exe); }
            catch (Exception erroAbertura)
            {
                return new(Codigo.VoltouParaAnterior,
                    "Os arquivos da versão anterior foram restaurados.",
                    $"Não foi possível reabrir o SIA: {erroAbertura.Message}\nA cópia anterior "
                    + "foi mantida em:\n" + backup + "\n\nMotivo da atualização: " + causa.Message);
            }
            ApagarBackup(backup);
            return new(Codigo.VoltouParaAnterior,
                "Os arquivos da versão anterior foram restaurados.",
                "A abertura inicial da versão anterior foi observada.\n\nMotivo: " + causa.Message);
        }
        catch (Exception ex)
        {
            return new(Codigo.RestauracaoIncompleta,
                "Não foi possível restaurar automaticamente.",
                "Verifique a cópia anterior em:\n" + backup
                + "\n\nDetalhe: " + ex.Message);
        }
    }

    // Remove os arquivos da versão anterior que o novo pacote não traz; os arquivos do
    // banco de dados nunca entram nessa limpeza.
    private void LimparRestosDaVersaoAnterior(HashSet<string> doPacote)
    {
        foreach (var velho in Directory.GetFiles(_pastaApp, "*", SearchOption.TopDirectoryOnly))
        {
            // Only root files on the closed list are candidates. Anything else in the folder is
            // never touched.
            if (!ArquivoDoPacoteNaRaiz(Path.GetFileName(velho))) continue;
            // doPacote holds full paths produced by Destino, so the comparison uses the full path
            // too.
            if (doPacote.Contains(Path.GetFullPath(velho))) continue;
            // Recorded before deleting so that rollback can restore it. A failed delete leaves the
            // file in place.
            Registrar(velho);
            try { File.Delete(velho); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        LimparPastaDoPacote(Path.Combine(_pastaApp, "runtimes"),
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".dll", ".so", ".dylib", ".a", ".wasm" }, doPacote);
        LimparPastaDoPacote(Path.Combine(_pastaApp, "wwwroot"),
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".html", ".css", ".js", ".json", ".png" }, doPacote);
    }

    /// <summary>
    /// Arquivo binário do pacote na raiz: lista FECHADA por prefixo e extensão. Arquivos
    /// do banco e do desinstalador ficam de fora.
    /// </summary>
    private static bool ArquivoDoPacoteNaRaiz(string nome)
    {
        var n = nome.ToLowerInvariant();
        if (n.StartsWith("sia.db", StringComparison.Ordinal)
            || n.StartsWith("unins", StringComparison.Ordinal)) return false;
        var binario = n.StartsWith("sia3.", StringComparison.Ordinal)
            || n.StartsWith("microsoft.", StringComparison.Ordinal)
            || n.StartsWith("system.", StringComparison.Ordinal)
            || n.StartsWith("naudio", StringComparison.Ordinal)
            || n.StartsWith("sqlitepclraw.", StringComparison.Ordinal)
            || n == "winrt.runtime.dll" || n == "webview2loader.dll"
            || n == "e_sqlite3.dll";
        var ext = Path.GetExtension(n);
        // For example, "System.Text.Json.dll" is a candidate, while "System.txt" and "sia.db" are
        // not.
        return binario && (ext is ".dll" or ".exe" or ".pdb" or ".json" or ".xml" or ".config");
    }

    private void LimparPastaDoPacote(string pasta, HashSet<string> extensoes, HashSet<string> doPacote)
    {
        FileSystemInfo[] entradas;
        try
        {
            var info = new DirectoryInfo(pasta);
            // A missing folder, or one that is itself a link, is left alone.
            if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0) return;
            entradas = info.GetFileSystemInfos();
        }
        catch { return; }

        foreach (var entrada in entradas)
        {
            try
            {
                // Linked entries are skipped, never followed.
                if ((entrada.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                if (entrada is DirectoryInfo sub) LimparPastaDoPacote(sub.FullName, extensoes, doPacote);
                else if (extensoes.Contains(entrada.Extension)
                         && !entrada.Name.StartsWith("sia.db", StringComparison.OrdinalIgnoreCase)
                         && !doPacote.Contains(Path.GetFullPath(entrada.FullName)))
                {
                    Registrar(entrada.FullName);
                    // A failed delete is ignored. The file was recorded as existing, so rollback
                    // copies it back over itself.
                    File.Delete(entrada.FullName);
                }
            }
            catch { }
        }
        try
        {
            // Non-recursive delete: it only removes the folder when the cleanup left it empty.
            if (Directory.GetFileSystemEntries(pasta).Length == 0) Directory.Delete(pasta);
        }
        catch { }
    }

    /// <summary>
    /// Atualiza a versão que o Windows mostra na lista de programas instalados.
    /// </summary>
    private static void AtualizarVersaoNoWindows(string exe)
    {
        try
        {
            var versao = FileVersionInfo.GetVersionInfo(exe).FileVersion;
            if (string.IsNullOrWhiteSpace(versao)) return;
            // DisplayVersion mostra "X.Y.Z", sem o quarto número quando ele é zero.
            var p = versao.Split('.');
            if (p.Length == 4 && p[3] == "0") versao = string.Join('.', p[..3]);
            using var chave = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{CB621500-CDD0-4740-AB99-026822C9E79C}_is1",
                writable: true);
            // If the key does not exist, nothing is written and the update still succeeds.
            chave?.SetValue("DisplayVersion", versao);
        }
        catch { }
    }

    private static int CopiarPasta(string de, string para)
    {
        Directory.CreateDirectory(para);
        var falhas = 0;
        foreach (var entrada in new DirectoryInfo(de).GetFileSystemInfos())
        {
            var destino = Path.Combine(para, entrada.Name);
            try
            {
                // A link is counted as a failure instead of being copied. Any link in the folder
                // therefore aborts the update before changes.
                if ((entrada.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    falhas++; continue;
                }
                // Failures from subfolders add up, so one uncopied file anywhere makes the total
                // non-zero.
                if (entrada is DirectoryInfo sub) falhas += CopiarPasta(sub.FullName, destino);
                else File.Copy(entrada.FullName, destino, overwrite: true);
            }
            catch (IOException) { falhas++; }
            catch (UnauthorizedAccessException) { falhas++; }
        }
        return falhas;
    }
}
