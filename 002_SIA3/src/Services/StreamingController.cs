using System.Windows;

namespace SIA3.Services;

/// A janela de streaming (Spotify, YouTube Music, YouTube): um serviço por vez, na thread
/// de interface do WPF. Minimizar esconde a janela, que continua aberta; fechar no X também avisa.
public sealed class StreamingController
{
    private StreamingWindow? _janela;

    public bool Aberto { get; private set; }
    public string Servico { get; private set; } = "";
    public event Action? OnChanged;

    public void Abrir(string servico, string url) => NaInterface(() =>
    {
        // Um serviço por vez: com outro aberto, ele volta para a frente.
        if (Aberto) { Mostrar(); return; }
        var janela = new StreamingWindow(this);
        janela.Closed += (_, _) =>
        {
            // Only the window still held in _janela may reset the state. A Closed event from any
            // other window changes nothing.
            if (_janela != janela) return;
            _janela = null;
            Aberto = false;
            Servico = "";
            OnChanged?.Invoke();
        };
        _janela = janela;
        Aberto = true;
        Servico = servico;
        janela.Navegar(servico, url);
        janela.Show();
        OnChanged?.Invoke();
    });

    public void Mostrar() => NaInterface(() =>
    {
        if (_janela == null) return;
        _janela.Show();
        if (_janela.WindowState == WindowState.Minimized) _janela.WindowState = WindowState.Normal;
        _janela.Activate();
        OnChanged?.Invoke();
    });

    public void Fechar() => NaInterface(() => _janela?.Close());
    public void PlayPause() => NaInterface(() => _janela?.PlayPause());
    public void Duck(double fator) => NaInterface(() => _janela?.Duck(fator));
    public void Unduck() => NaInterface(() => _janela?.Unduck());

    private static void NaInterface(Action acao)
    {
        // With no Application, or when already on the UI thread, the action runs right away on the
        // caller's thread. Otherwise Invoke blocks until the UI thread has run it.
        var d = Application.Current?.Dispatcher;
        if (d == null || d.CheckAccess()) acao();
        else d.Invoke(acao);
    }
}
