/*
 * Shows the reports screen: it loads totals, today's announcements, the playback history and the
 * audio generation records from Database, and works out the next scheduled time. Carregar runs
 * once on init and again on each Sync.Mudou event, which arrives through AoSincronizar on the
 * renderer's context. The static helpers turn raw origin, voice and event codes into display
 * labels, colors and user-facing detail text. Dispose unsubscribes and marks the component dead so
 * that queued refreshes do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using SIA3.Services;

namespace SIA3.Components;

public partial class RelatoriosView : IDisposable
{
    private List<Anuncio> hoje = new();
    private List<string[]> historico = new();
    private List<string[]> geracoes = new();
    private string prox = "—";
    /// <summary>
    /// Cleared in Dispose; callbacks already queued through InvokeAsync check it so they don't
    /// reload or render after disposal.
    /// </summary>
    private bool _vivo = true;
    [Inject] private Sincronizacao Sync { get; set; } = null!;

    private int totAn, totAv;

    private const string VozPadraoInterna = "Google pt-BR";

    protected override void OnInitialized()
    {
        Carregar();
        Sync.Mudou += AoSincronizar;
    }

    private void AoSincronizar()
    {
        _ = InvokeAsync(() =>
        {
            if (!_vivo) return;
            try { Carregar(); StateHasChanged(); }
            catch (Exception ex)
            {
                // A failed refresh is appended to erros.log in the data folder instead of
                // propagating, and any error while writing the log is itself ignored.
                try { System.IO.File.AppendAllText(System.IO.Path.Combine(Database.PastaDados, "erros.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} RelatoriosView.AoSincronizar: {ex}\n"); } catch { }
            }
        });
    }
    public void Dispose() { _vivo = false; Sync.Mudou -= AoSincronizar; }

    private void Carregar()
    {
        totAn = Database.GetAnuncios().Count;
        totAv = Database.GetAvisos().Count;
        hoje = Database.AnunciosDeHoje();
        historico = Database.GetHistorico(200);
        geracoes = Database.GetGeracoes(150);

        string agora = DateTime.Now.ToString("HH:mm");
        // Times are compared as zero-padded "HH:mm" strings, so text order matches clock order; at
        // 14:05 with 09:00, 14:30 and 18:00 scheduled, 14:30 is picked.
        var proximo = hoje.Where(a => string.Compare(a.Horario, agora) >= 0)
                          .OrderBy(a => a.Horario).FirstOrDefault();
        // With nothing left today, the last entry in list order is shown; with no announcements at
        // all, a dash.
        prox = proximo?.Horario ?? (hoje.Count > 0 ? hoje[^1].Horario : "—");
    }

    private static string CorOrigem(string o) => o switch
    {
        "ElevenLabs" => "#5a8cff",
        "Cache" => "#2eb46a",
        "Bloqueado" => "#e6af28",
        "Falhou" => "#e05555",
        _ => "inherit",
    };
    private static string RotuloVoz(string voz)
        => voz == VozPadraoInterna ? "Voz padrão" : "Voz AI · " + voz;
    private static string RotuloOrigem(string o) => o switch
    {
        // O motor que entregou o áudio é detalhe interno.
        "Google" or "ElevenLabs" => "Gerado",
        "Cache" => "Reutilizado",
        "Salvo" => "Salvo",
        "Bloqueado" => "Bloqueado",
        "Falhou" => "Falhou",
        _ => TextoVozPublico.Traduzir(o),
    };

    /// <summary>
    /// Detalhe exibido na tela de relatórios. Falhas e bloqueios da voz AI
    /// aparecem como uma explicação útil, sem texto técnico.
    /// </summary>
    private static string DetalheGeracao(string voz, string origem, string detalhe)
    {
        // Only AI-voice failures and blocks get fixed friendly text: a block keeps the exact
        // unavailability message, and any other block becomes the usage-limit message.
        if (voz != VozPadraoInterna && (origem == "Falhou" || origem == "Bloqueado"))
            return origem == "Falhou"
                ? "não foi possível gerar o áudio com a Voz AI"
                : (detalhe == "Vozes AI indisponíveis para este texto — o SIA usa a voz padrão"
                    ? detalhe
                    : "limite de uso das Vozes AI atingido — os áudios já gerados continuam tocando");
        return TextoVozPublico.Traduzir(detalhe);
    }

    /// <summary>Histórico de reproduções: eventos do sistema podem trazer linguagem técnica.</summary>
    private static string DetalheHistorico(string evento, string detalhe)
    {
        // Only these three events are translated; other events show their detail unchanged.
        return evento == "EXECUTADO" || evento == "FALHOU" || evento == "AVISO_CANCELAMENTO"
            ? TextoVozPublico.Traduzir(detalhe)
            : detalhe;
    }

    private static string FmtData(string iso)
    {
        // Input that isn't exactly year-month-day is returned unchanged; a match is shown as
        // day/month only.
        return DateTime.TryParseExact(iso, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out var d)
            ? d.ToString("dd/MM") : iso;
    }
    private static string RotuloEvento(string e) => e switch
    {
        "EXECUTADO" => "Executado",
        "FALHOU" => "Falhou",
        "CANCELADO" => "Cancelado",
        "REATIVADO" => "Reativado",
        "AVISO_CANCELAMENTO" => "Aviso de cancelamento",
        _ => e,
    };
    private static string CorEvento(string e) => e switch
    {
        "EXECUTADO" => "#2eb46a",
        "FALHOU" => "#e05555",
        "CANCELADO" => "#e05555",
        "REATIVADO" => "#e6af28",
        "AVISO_CANCELAMENTO" => "#5a8cff",
        _ => "inherit",
    };
}
