using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace SIA3.Updater;

public static class Program
{
    /// <summary>
    /// Monta o trabalho a partir dos argumentos vindos do SIA: a pasta de
    /// instalação, o arquivo já baixado, o processo do SIA e o SHA-256
    /// esperado do pacote, que é obrigatório.
    /// </summary>
    internal static Atualizacao? CriarAtualizacao(string[] args, out string? erro)
    {
        erro = null;
        // The hash is checked before any path is touched. Without it nothing runs.
        if (args.Length < 4 || !Atualizacao.HashValido(args[3]))
        {
            erro = "Abra a atualização pelo SIA. O SHA-256 do pacote é obrigatório.";
            return null;
        }
        // A process id that doesn't parse becomes 0 instead of an error.
        var pid = int.TryParse(args[2], out var p) ? p : 0;
        try
        {
            return new Atualizacao(args[0], args[1], pid, args[3]);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException)
        {
            erro = $"Os caminhos da atualização são inválidos: {ex.Message}";
            return null;
        }
    }

    [STAThread]
    public static int Main(string[] args)
    {
        var trabalho = CriarAtualizacao(args, out var erro);
        if (trabalho is null)
        {
            MessageBox.Show(erro, "SIA — Atualizador", MessageBoxButton.OK, MessageBoxImage.Information);
            return 1;
        }

        // The process keeps running after a failure while the error is shown. It ends only through
        // Shutdown.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var janela = new JanelaAtualizacao();

        // This is the exit code if the window closes before the work starts.
        var resultado = new Atualizacao.Resultado(
            Atualizacao.Codigo.Falhou, "A atualização não chegou a começar.", null);

        var trabalhando = false;
        janela.Loaded += (_, _) =>
        {
            // O avisador de progresso é chamado no meio do trabalho (que roda em
            // outra thread), por isso o Invoke.
            trabalho.Passo += (texto, progresso) =>
                janela.Dispatcher.Invoke(() => janela.DefinirPasso(texto, progresso));

            // This is set before the task starts, so Closing is cancelled from the very beginning.
            trabalhando = true;
            _ = Task.Run(() =>
            {
                try
                {
                    resultado = trabalho.Executar();
                }
                catch (Exception ex)
                {
                    resultado = new Atualizacao.Resultado(
                        Atualizacao.Codigo.Falhou, "A atualização falhou de forma inesperada.", ex.Message);
                }
                // This is cleared before the result is dispatched. Otherwise Closing would cancel
                // the Close on success.
                trabalhando = false;

                janela.Dispatcher.Invoke(() =>
                {
                    if (resultado.Sucesso)
                    {
                        janela.Close();
                        app.Shutdown();
                    }
                    else
                    {
                        janela.MostrarErro(resultado.Mensagem, resultado.Detalhe);
                    }
                });
            });
        };

        // A janela não tem o X, mas o Alt+F4 ainda fecha: enquanto o trabalho roda ela
        // fica aberta, senão o processo acaba no meio da troca dos arquivos.
        janela.Closing += (_, e) => e.Cancel = trabalhando;
        janela.Closed += (_, _) => app.Shutdown();
        app.Run(janela);

        // The process exit code is the numeric value of Codigo.
        return (int)resultado.Codigo;
    }
}
