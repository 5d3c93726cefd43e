/*
 * Shows a sync loading message with a fake progress value that a 300 ms timer moves from 30 up to
 * 90 in steps of 2, about nine seconds. It also re-renders on each Sync.EstadoMudou event, and
 * Dispose unsubscribes and stops the timer.
 */
using System;
using System.Threading;
using Microsoft.AspNetCore.Components;
using SIA3.Services;

namespace SIA3.Components;

public partial class SyncLoading : IDisposable
{
    [Inject] private Sincronizacao Sync { get; set; } = null!;
    private string Mensagem = "Buscando seus avisos e anúncios no servidor…";
    private Timer? _timer;
    private int _pct = 30;

    protected override void OnInitialized()
    {
        Sync.EstadoMudou += AoMudar;
        _timer = new Timer(_ => InvokeAsync(() =>
        {
            // Progress stops at 90, since 30 plus thirty steps of 2 is exactly 90.
            if (_pct < 90) _pct += 2;
            StateHasChanged();
        }), null, TimeSpan.FromMilliseconds(300), TimeSpan.FromMilliseconds(300));
    }

    private void AoMudar()
    {
        _ = InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        Sync.EstadoMudou -= AoMudar;
        try { _timer?.Dispose(); } catch { }
    }
}
