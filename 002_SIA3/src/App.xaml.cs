/*
 * Runs the app as one copy per session, logs unhandled errors, initializes storage and sync,
 * builds the service container and handles shutdown. OnStartup holds a named mutex. A later launch
 * finds that mutex, restores the existing window and quits before any setup. The container is kept
 * in Application resources under "services". AudioPlayer is also kept in a static field, so the
 * exit paths can restore other programs' volume. EncerrarProcesso and OnExit both end the
 * authenticated session unless an update is running.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using SIA3.Services;
using SessaoContexto = SIA3.Services.SessaoLocal.Contexto;

namespace SIA3;

public partial class App : Application
{
    /// <summary>
    /// Static so the mutex, owned from creation, stays referenced for the whole process lifetime.
    /// </summary>
    private static Mutex? _unica;
    private const int SW_RESTORE = 9;

    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);

    protected override void OnStartup(StartupEventArgs e)
    {
        // Instância única: um segundo "SIA3.exe" só traz o que já está aberto para a frente
        // e sai.
        _unica = new Mutex(true, @"Local\SIA3_InstanciaUnica", out var primeiraInstancia);
        // False when the named mutex already existed in this session, meaning another copy holds
        // it.
        if (!primeiraInstancia)
        {
            TrazerExistenteParaFrente();
            // Returning here skips all setup below, so the second copy never touches the database
            // or the container.
            Shutdown();
            return;
        }

        // Set before any WebView2 is created, since the runtime reads it when a controller starts.
        Environment.SetEnvironmentVariable("WEBVIEW2_DEFAULT_BACKGROUND_COLOR", "FF0B0B12");

        // UI exceptions are logged and marked handled so the dispatcher keeps running; AppDomain
        // ones can only be logged; task faults are marked observed.
        DispatcherUnhandledException += (_, ev) => { Registrar("interface", ev.Exception); ev.Handled = true; };
        AppDomain.CurrentDomain.UnhandledException += (_, ev) => Registrar("fatal", ev.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, ev) => { Registrar("tarefa", ev.Exception); ev.SetObserved(); };

        // Lets Atualizador end the process through the same path as closing the main window.
        Atualizador.EncerrarPrograma = EncerrarProcesso;
        // These static setups run before the container exists, so services constructed below find
        // them done.
        Database.EnsureCreated();
        AudioStore.Inicializa();
        Sincronizacao.Inicializa();

        var services = new ServiceCollection();
        services.AddWpfBlazorWebView();
        services.AddSingleton<MusicPlayer>();
        services.AddSingleton<StreamingController>();
        services.AddSingleton<AudioPlayer>();
        services.AddSingleton<Scheduler>();
        services.AddSingleton<SiaApi>();
        services.AddSingleton<SiaVoz>();
        services.AddSingleton<Autenticacao>();
        services.AddSingleton<Sincronizacao>();
        services.AddSingleton<Atualizador>();
        services.AddSingleton<Licenca>();
        services.AddSingleton<Estacao>();
        var provider = services.BuildServiceProvider();
        // EncerrarProcesso and OnExit read the container back from this key.
        Resources.Add("services", provider);

        // Inicia serviços
        provider.GetRequiredService<MusicPlayer>(); // garante inicializado
        provider.GetRequiredService<Scheduler>();
        _audio = provider.GetRequiredService<AudioPlayer>();

        var sync = provider.GetRequiredService<Sincronizacao>();
        // Speaks text with the "padrao" record. The message is DetalhePublico when non-empty;
        // otherwise it is empty on success and Descricao on failure. For example, Falou false with
        // empty DetalhePublico returns Descricao. Exceptions become (false, message).
        sync.FalarAgora = async (texto, contexto) =>
        {
            try
            {
                var r = await _audio.TocarRegistroAsync("padrao", "", "", texto, 1, "", "", 0, contexto);
                return (r.Falou, r.DetalhePublico != "" ? r.DetalhePublico : (r.Falou ? "" : r.Descricao));
            }
            catch (Exception ex) { return (false, ex.Message); }
        };
        // Same contract for raw audio bytes, passing DetalhePublico through unchanged.
        sync.TocarAudioAgora = async (bytes, contexto) =>
        {
            try
            {
                var r = await _audio.PlayVozBytesAsync(bytes, 1, contexto);
                return (r.Falou, r.DetalhePublico);
            }
            catch (Exception ex) { return (false, ex.Message); }
        };

        // Devolve o volume dos outros programas em qualquer encerramento do processo.
        AppDomain.CurrentDomain.ProcessExit += (_, __) => DevolverVolumeDosOutrosProgramas();

        // Resolving these forces their constructors to run now instead of on first use.
        provider.GetRequiredService<Autenticacao>();
        provider.GetRequiredService<Licenca>();
        provider.GetRequiredService<Estacao>();

        base.OnStartup(e);
    }

    private static void Registrar(string origem, Exception? ex)
    {
        // An ExceptionObject that is not an Exception arrives as null and is dropped.
        if (ex == null) return;
        try
        {
            var arq = Path.Combine(Database.PastaDados, "erros.log");
            var txt = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{origem}] {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}\n\n";
            // Once the log passes 1,000,000 bytes it is emptied before appending, so it stays near
            // that size plus one entry.
            if (File.Exists(arq) && new FileInfo(arq).Length > 1_000_000) File.WriteAllText(arq, "");
            File.AppendAllText(arq, txt);
        }
        catch { }
    }

    // ========= Instância única =========

    private static void TrazerExistenteParaFrente()
    {
        try
        {
            // Procura outro processo com o mesmo nome que tenha janela principal e a restaura.
            var atual = System.Diagnostics.Process.GetCurrentProcess();
            // Matches processes by this executable's name; the first other one with a main window
            // is restored and focused, then the loop stops.
            foreach (var p in System.Diagnostics.Process.GetProcessesByName(atual.ProcessName))
            {
                // Processes without a main window handle cannot be restored and are skipped.
                if (p.Id == atual.Id || p.MainWindowHandle == IntPtr.Zero) continue;
                ShowWindow(p.MainWindowHandle, SW_RESTORE);
                SetForegroundWindow(p.MainWindowHandle);
                break;
            }
        }
        catch { }
    }

    // ========= Encerramento =========

    /// Encerra o processo INTEIRO, de qualquer ponto: devolve o volume dos outros programas,
    /// encerra a sessão autenticada (fora de uma atualização) e termina com Environment.Exit.
    public static void EncerrarProcesso()
    {
        // Runs before the session step, so volumes come back even if that step throws.
        DevolverVolumeDosOutrosProgramas();
        try
        {
            // During an update the session is left open.
            if (!Atualizador.EmAtualizacao)
            {
                // Current may be null during teardown; the null-conditionals then skip the logout.
                var sp = (Current?.Resources["services"] as IServiceProvider);
                if (sp?.GetService(typeof(Autenticacao)) is Autenticacao aut && aut.Autenticado)
                    aut.EncerrarPorFechamento();
            }
        }
        catch { }
        // Environment.Exit still raises ProcessExit, so the volume handler registered in OnStartup
        // runs again there.
        Environment.Exit(0);
    }

    /// Motor de áudio compartilhado (estático como o resto do App).
    private static AudioPlayer? _audio;

    private static void DevolverVolumeDosOutrosProgramas()
    {
        // A no-op while _audio is still null, before startup assigned it.
        try { _audio?.RestaurarVolumesAoEncerrar(); }
        catch { }
    }

    // Ao sair da aplicação: encerra a sessão autenticada, como no encerramento de usuário.
    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // Same rule as EncerrarProcesso: no logout while an update is in progress.
            if (!Atualizador.EmAtualizacao)
            {
                var sp = (Resources["services"] as IServiceProvider);
                if (sp?.GetService(typeof(Autenticacao)) is Autenticacao aut && aut.Autenticado)
                    aut.EncerrarPorFechamento();
            }
        }
        catch { }
        base.OnExit(e);
    }
}
