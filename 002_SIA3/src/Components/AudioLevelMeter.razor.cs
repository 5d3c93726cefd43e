/*
 * Displays a 40-segment meter of the voice peak level, in dBFS, read from AudioPlayer.
 * OnInitialized starts a loop that polls the player every 100 ms on a PeriodicTimer. Each reading
 * is capped at 0, rounded to a whole dB, and triggers a re-render only when it changes. A
 * non-finite reading means no signal: no segments are lit and the text reads "Sem áudio". Dispose
 * clears _vivo and cancels the loop's token.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SIA3.Services;

namespace SIA3.Components;

public class AudioLevelMeter : ComponentBase, IDisposable
{
    private const int SegmentCount = 40;
    private CancellationTokenSource _cancelar = null!;
    [Inject] private AudioPlayer Player { get; set; } = null!;
    private double nivelVozDbfs = double.NegativeInfinity;
    private bool _vivo = true;

    private bool TemSinal => double.IsFinite(nivelVozDbfs);
    /// <summary>
    /// The value is clamped to -60..0, or is -60 with no signal. The same value drives
    /// aria-valuenow and the segment count.
    /// </summary>
    private double ValorAcessivel => TemSinal ? Math.Clamp(nivelVozDbfs, -60.0, 0.0) : -60.0;
    /// <summary>
    /// Example: -15 dB gives 45/60·40 = 30 lit segments. -59 dB gives ceil(0.67) = 1, and 0 dB
    /// lights all 40.
    /// </summary>
    private int SegmentosAcesos => TemSinal ? (int)Math.Ceiling((ValorAcessivel + 60.0) / 60.0 * SegmentCount) : 0;
    /// <summary>
    /// Levels below -60 get their own text, because the clamped value would show them as -60.
    /// </summary>
    private string TextoNivel => TemSinal ? nivelVozDbfs < -60.0 ? "< −60 dB" : $"{ValorAcessivel:0} dB" : "Sem áudio";

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "voice-meter-row");
        b.AddMarkupContent(2, "<span class=\"mix-l\">Nível da voz</span>\n    ");

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "voice-meter");
        b.AddAttribute(5, "role", "meter");
        b.AddAttribute(6, "aria-label", "Nível da voz");
        b.AddAttribute(7, "aria-valuemin", "-60");
        b.AddAttribute(8, "aria-valuemax", "0");
        b.AddAttribute(9, "aria-valuenow", ValorAcessivel);
        b.AddAttribute(10, "aria-valuetext", TextoNivel);
        b.AddAttribute(11, "title", "Pico digital da voz emitida pelo SIA; não mede o som das caixas nem a música do PC.");
        for (int i = 0; i < SegmentCount; i++)
        {
            var aceso = i < SegmentosAcesos ? "is-on" : "";
            // Segments 32 to 37 light only above -12 dB, and segments 38 and 39 only above -3 dB.
            var faixa = i >= 38 ? "is-limit" : i >= 32 ? "is-high" : "";
            b.OpenElement(12, "span");
            b.AddAttribute(13, "class", $"voice-meter-segment {aceso} {faixa}");
            b.AddAttribute(14, "aria-hidden", "true");
            b.CloseElement();
        }
        b.CloseElement();

        b.AddMarkupContent(15, "\n    ");
        b.OpenElement(16, "span");
        b.AddAttribute(17, "class", "voice-meter-value");
        b.AddAttribute(18, "aria-hidden", "true");
        b.AddContent(19, TextoNivel);
        b.CloseElement();
        b.AddMarkupContent(20, "\n    ");
        b.AddMarkupContent(21, "<div class=\"voice-meter-scale\" aria-hidden=\"true\"><span>−60</span><span>−45</span><span>−30</span><span>−15</span><span>0 dB</span></div>");
        b.CloseElement();
    }

    protected override void OnInitialized()
    {
        _cancelar = new CancellationTokenSource();
        // The task is discarded, and the loop stops through the token cancelled in Dispose.
        _ = AcompanharAsync(_cancelar.Token);
    }

    private async Task AcompanharAsync(CancellationToken cancelamento)
    {
        using var relogio = new PeriodicTimer(TimeSpan.FromMilliseconds(100));
        // Cancellation ends the wait with OperationCanceledException. The other two filtered
        // catches cover teardown races once _vivo is false. Any other exception faults the
        // discarded task.
        try
        {
            while (await relogio.WaitForNextTickAsync(cancelamento))
            {
                if (!_vivo) return;
                await InvokeAsync(() =>
                {
                    if (!_vivo) return;
                    var valor = Player.NivelVozDbfs;
                    var atual = double.IsFinite(valor) ? Math.Round(Math.Min(0.0, valor)) : double.NegativeInfinity;
                    // NegativeInfinity equals itself, so continued silence causes no repeated
                    // renders.
                    if (atual == nivelVozDbfs) return;
                    nivelVozDbfs = atual;
                    StateHasChanged();
                });
            }
        }
        catch (OperationCanceledException) when (cancelamento.IsCancellationRequested) { }
        catch (ObjectDisposedException) when (!_vivo) { }
        catch (InvalidOperationException) when (!_vivo) { }
    }

    public void Dispose()
    {
        _vivo = false;
        // Cancel runs before Dispose so that the pending WaitForNextTickAsync wakes and the loop
        // exits.
        _cancelar?.Cancel();
        _cancelar?.Dispose();
    }
}
