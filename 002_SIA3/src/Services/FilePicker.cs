using System.IO;
using Microsoft.Win32;

namespace SIA3.Services;

// Seletores de pasta/arquivo do SO.
// OpenFileDialog/OpenFolderDialog (Microsoft.Win32, WPF) têm Filter em sintaxe
// .NET ("Nome|*.ext;*.ext2").
public static class FilePicker
{
    // Extensões de música que o player toca.
    private static readonly string[] _exts =
        [".mp3", ".wav", ".m4a", ".aac", ".wma", ".flac"];

    public static string[] EscolherAudios()
        => NoDispatcher(() =>
        {
            var dlg = new OpenFileDialog
            {
                Title = "Escolher músicas",
                Multiselect = true,
                Filter = "Áudio (mp3, wav, m4a, aac, wma, flac)|*.mp3;*.wav;*.m4a;*.aac;*.wma;*.flac|Todos os arquivos|*.*",
            };
            // Cancel or close yields an empty array, never null.
            return dlg.ShowDialog() == true ? dlg.FileNames : [];
        });

    public static string? EscolherAudio()
    {
        var arquivos = NoDispatcher(() =>
        {
            var dlg = new OpenFileDialog
            {
                Title = "Escolher arquivo de áudio",
                Multiselect = false,
                Filter = "Áudio (mp3, wav, m4a, aac, wma)|*.mp3;*.wav;*.m4a;*.aac;*.wma|Todos os arquivos|*.*",
            };
            return dlg.ShowDialog() == true ? new[] { dlg.FileName } : [];
        });
        // Null means the dialog was cancelled.
        return arquivos.Length > 0 ? arquivos[0] : null;
    }

    // Pasta escolhida + todos os arquivos de áudio suportados do nível de topo
    // dela, ordenados por nome.
    public static string[] EscolherPastaAudios()
        => NoDispatcher(() =>
        {
            var dlg = new OpenFolderDialog { Title = "Escolher pasta de músicas" };
            if (dlg.ShowDialog() != true) return [];
            // An unreadable or vanished folder yields an empty list, the same as a cancel.
            try
            {
                return Directory.EnumerateFiles(dlg.FolderName, "*.*", SearchOption.TopDirectoryOnly)
                    .Where(f => _exts.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
            catch { return []; }
        });

    // Os diálogos do sistema rodam no Dispatcher da UI quando há aplicação
    // ativa; sem ela, rodam direto no thread chamador.
    private static string[] NoDispatcher(Func<string[]> run)
    {
        var despachante = System.Windows.Application.Current?.Dispatcher;
        // Invoke blocks until the dialog closes, so callers on any thread get the result
        // synchronously.
        return despachante is null ? run() : despachante.Invoke(run);
    }
}
