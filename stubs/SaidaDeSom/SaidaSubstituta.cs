// SUBSTITUTO (stub) da saída de som do Windows (WaveOut), que não existe fora dele: um
// IWavePlayer que puxa as amostras por toda a cadeia do SIA até o fim (o mais rápido possível,
// ou no ritmo do relógio com Ritmo = 1), avisa PlaybackStopped e anota o que saiu.
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace SIA3.Stubs;

public sealed class SaidaSubstituta : IWavePlayer
{
    public static readonly List<(TimeSpan duracao, float pico)> Tocados = new();
    public static double Ritmo;
    public static volatile bool Tocando;

    private IWaveProvider? _origem;
    private readonly CancellationTokenSource _parar = new();

    public float Volume { get; set; } = 1f;
    public PlaybackState PlaybackState { get; private set; }
    public WaveFormat OutputWaveFormat => _origem!.WaveFormat;
    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider waveProvider) => _origem = waveProvider;

    public void Play()
    {
        PlaybackState = PlaybackState.Playing;
        var parar = _parar.Token;
        Task.Run(async () =>
        {
            var formato = _origem!.WaveFormat;
            var bloco = new byte[formato.AverageBytesPerSecond / 10 / formato.BlockAlign * formato.BlockAlign];
            long total = 0;
            float pico = 0;
            Exception? erro = null;
            Tocando = true;
            try
            {
                for (int n; !parar.IsCancellationRequested && (n = _origem.Read(bloco)) > 0; total += n)
                {
                    if (formato.Encoding == WaveFormatEncoding.IeeeFloat)
                        foreach (var f in MemoryMarshal.Cast<byte, float>(bloco.AsSpan(0, n))) pico = Math.Max(pico, Math.Abs(f));
                    if (Ritmo > 0) await Task.Delay((int)(100 / Ritmo));
                }
            }
            catch (Exception ex) { erro = ex; }
            lock (Tocados) Tocados.Add((TimeSpan.FromSeconds((double)total / formato.AverageBytesPerSecond), pico));
            Tocando = false;
            PlaybackState = PlaybackState.Stopped;
            PlaybackStopped?.Invoke(this, new StoppedEventArgs(erro));
        });
    }

    public void Stop() => _parar.Cancel();
    public void Pause() { }
    public void Dispose() => _parar.Cancel();
}
