using System;
using System.Diagnostics;
using NAudio.Wave;

namespace SIA3.Services;

/// <summary>
/// Observa o pico bruto das amostras de voz que passam pelo medidor. O medidor
/// não guarda áudio e descarta a leitura sozinho quando o fluxo para (sem
/// bloco novo em 0,35 s); assim o nível nunca depende de um evento
/// obrigatório de "parado".
/// </summary>
internal sealed class MedidorPicoVoz
{
    private readonly object _trava = new();
    private bool _ativo = true;
    private double _nivelDbfs = double.NegativeInfinity;
    private long _ultimoBloco;

    public double NivelDbfs
    {
        get
        {
            lock (_trava)
            {
                // Stale after 0.35 s without a block, measured in Stopwatch ticks (Frequency ×
                // 0.35).
                bool vivo = _ativo
                    && Stopwatch.GetTimestamp() - _ultimoBloco
                    <= Stopwatch.Frequency * 0.35;
                return vivo ? _nivelDbfs : double.NegativeInfinity;
            }
        }
    }

    internal void Observar(ReadOnlySpan<float> buffer)
    {
        var pico = 0f;
        for (var i = 0; i < buffer.Length; i++)
        {
            var valor = buffer[i];
            // NaN and infinity are skipped so one bad sample cannot make the peak NaN.
            if (float.IsFinite(valor))
                pico = Math.Max(pico, Math.Abs(valor));
        }
        // A peak of 0.5 gives about -6.02 dBFS. Peaks above 1.0 are clamped to 0, and silence
        // gives negative infinity.
        var dbfs = pico > 0f ? Math.Min(0d, 20d * Math.Log10(pico)) : double.NegativeInfinity;
        lock (_trava)
        {
            // After Encerrar, later blocks are ignored for good.
            if (!_ativo) return;
            _nivelDbfs = dbfs;
            _ultimoBloco = Stopwatch.GetTimestamp();
        }
    }

    internal void Encerrar()
    {
        lock (_trava)
        {
            _ativo = false;
            _nivelDbfs = double.NegativeInfinity;
        }
    }
}

/// <summary>
/// Wrapper mínimo: repassa os floats da origem sem copiar, normalizar ou
/// distorcer a amostra, e entrega cada bloco lido ao medidor.
/// </summary>
internal sealed class MedidorVozSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _origem;
    private readonly MedidorPicoVoz _medidor;

    public WaveFormat WaveFormat => _origem.WaveFormat;

    public MedidorVozSampleProvider(ISampleProvider origem, MedidorPicoVoz medidor)
    {
        _origem = origem;
        _medidor = medidor;
    }

    public int Read(Span<float> buffer)
    {
        try
        {
            var lidos = _origem.Read(buffer);
            // Only the filled part of the buffer is measured.
            if (lidos > 0) _medidor.Observar(buffer[..lidos]);
            return lidos;
        }
        catch
        {
            // Com a origem em erro, o medidor deixa de mostrar nível e o
            // erro segue para quem lê.
            _medidor.Encerrar();
            throw;
        }
    }
}
