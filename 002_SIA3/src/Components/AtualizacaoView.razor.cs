/*
 * Shows a modal update card when the injected Atualizador reports a newer version, or reports that
 * this version is blocked. Otherwise it renders nothing. On init it subscribes to the service's
 * progress and availability events, starts the service and runs one check. Every result, whether
 * from that check or from a background notice, passes through Filtrar, which hides an optional
 * update the user postponed. "Atualizar agora" hands the current info to the service, shows
 * progress from Progresso events and shows any returned error. Dispose clears _vivo and
 * unsubscribes, so late callbacks do nothing.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SIA3.Services;
namespace SIA3.Components;

public class AtualizacaoView : ComponentBase, IDisposable
{
    [Inject] private Atualizador Atu { get; set; } = null!;

    private InfoVersao? _info;
    private bool _ocupado;
    private string _etapa = "";
    private int    _pct;
    private string? _erro;
    /// <summary>
    /// DateTime.MinValue means no postponement is active, because DateTime.Now is always later, so
    /// Filtrar never hides anything.
    /// </summary>
    private string _versaoAdiada = "";
    private DateTime _adiadoAte = DateTime.MinValue;
    /// <summary>
    /// The event handlers check this flag because the service may raise events after the component
    /// is gone.
    /// </summary>
    private bool _vivo = true;

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // Setting _info to null, as Depois and Filtrar can, removes the whole card from the page.
        if (_info is null || (!_info.TemAtualizacao && !_info.Bloqueado)) return;

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "atu-fundo");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "atu-card");

        if (_erro is not null)
        {
            b.OpenElement(4, "div");
            b.AddAttribute(5, "class", "atu-erro");
            b.AddMarkupContent(6, "<i class=\"bi bi-exclamation-octagon\"></i> ");
            b.AddContent(7, _erro);
            b.CloseElement();
        }

        b.OpenElement(8, "div");
        b.AddAttribute(9, "class", "atu-topo");
        b.AddMarkupContent(10, "<div class=\"atu-ico\"><i class=\"bi bi-arrow-up-circle\"></i></div>\n        ");
        b.OpenElement(11, "div");
        b.OpenElement(12, "div");
        b.AddAttribute(13, "class", "atu-tit");
        b.AddContent(14, _info.Bloqueado ? "Atualização necessária" : "Nova atualização disponível");
        b.CloseElement();
        b.AddMarkupContent(15, "\n          ");
        b.OpenElement(16, "div");
        b.AddAttribute(17, "class", "atu-sub");
        b.AddMarkupContent(18, "Versão ");
        b.AddContent(19, _info.VersaoAtual);
        b.AddMarkupContent(20, " &nbsp;·&nbsp; você está na ");
        b.AddContent(21, Identidade.Versao);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        if (_info.Bloqueado)
            b.AddMarkupContent(22, "<div class=\"atu-aviso\">\n          Esta versão do SIA não é mais compatível com o servidor.\n          Atualize para continuar usando o programa.\n        </div>");

        if (!string.IsNullOrWhiteSpace(_info.Notas))
        {
            b.OpenElement(23, "div");
            b.AddAttribute(24, "class", "atu-notas");
            b.AddMarkupContent(25, "<div class=\"atu-notas-tit\">Novidades</div>");
            // Carriage returns are stripped so CRLF notes split cleanly, and blank lines are
            // dropped. Leading dashes, spaces and bullets are then trimmed, so "- Corrige som"
            // shows as "Corrige som".
            foreach (var linha in _info.Notas.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                b.OpenElement(26, "div");
                b.AddAttribute(27, "class", "atu-nota");
                b.AddContent(28, linha.TrimStart('-', ' ', '•'));
                b.CloseElement();
            }
            b.CloseElement();
        }

        if (_ocupado)
        {
            b.OpenElement(29, "div");
            b.AddAttribute(30, "class", "atu-prog-txt");
            b.AddContent(31, _etapa);
            b.AddContent(32, " ");
            // The percentage is shown only once it is above zero, so the opening "Preparando" step
            // appears alone.
            b.AddContent(33, _pct > 0 ? $"{_pct}%" : "");
            b.CloseElement();
            b.AddMarkupContent(34, "\n        ");
            b.OpenElement(35, "div");
            b.AddAttribute(36, "class", "atu-prog");
            b.OpenElement(37, "div");
            b.AddAttribute(38, "class", "atu-prog-bar");
            b.AddAttribute(39, "style", $"width:{_pct}%");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(40, "\n        ");
            b.AddMarkupContent(41, "<div class=\"atu-obs\">O programa será fechado e reaberto sozinho. Não desligue o computador.</div>");
        }
        else
        {
            b.OpenElement(42, "button");
            b.AddAttribute(43, "class", "atu-btn");
            b.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AtualizarAsync));
            b.AddContent(45, "Atualizar agora");
            b.CloseElement();
            // Postponing is offered only for updates that are neither blocked nor mandatory,
            // matching Filtrar, which never hides those two kinds.
            if (!_info.Bloqueado && !_info.Obrigatoria)
            {
                b.OpenElement(46, "button");
                b.AddAttribute(47, "class", "atu-btn-sec");
                b.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Depois));
                b.AddContent(49, "Lembrar depois");
                b.CloseElement();
            }
        }

        b.CloseElement();
        b.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        Atu.Progresso  += AoProgredir;
        Atu.Disponivel += AoDisponivel;
        Atu.Iniciar();
        // A failed check is swallowed: _info stays null and the card stays hidden.
        try { _info = Filtrar(await Atu.ChecarAsync()); } catch { }
        StateHasChanged();
    }

    /// <summary>Checagem em segundo plano achou atualização nova: mostra aqui e agora.</summary>
    private void AoDisponivel(InfoVersao i)
    {
        if (!_vivo) return;
        // The event can arrive off the renderer's thread. InvokeAsync moves the work onto it, and
        // _vivo is checked again inside because Dispose may run in between.
        _ = InvokeAsync(() =>
        {
            if (!_vivo) return;
            try { var f = Filtrar(i); if (f is not null) { _info = f; StateHasChanged(); } } catch { }
        });
    }

    /// <summary>Aplica o "lembrar depois" na atualização encontrada.</summary>
    private InfoVersao? Filtrar(InfoVersao? i)
    {
        if (i is null || (!i.TemAtualizacao && !i.Bloqueado)) return null;
        if (i.Obrigatoria || i.Bloqueado) return i;
        // Postponement is tied to one version. If "3.2.0" is postponed at 14:00, a 14:30 check for
        // 3.2.0 returns null. At 15:01, or for any other version, the info is shown again.
        return i.VersaoAtual == _versaoAdiada && DateTime.Now < _adiadoAte ? null : i;
    }

    private void AoProgredir(string etapa, int pct)
    {
        if (!_vivo) return;
        // The fields are written on the caller's thread, and only the re-render is marshalled
        // through InvokeAsync.
        _etapa = etapa; _pct = pct;
        _ = InvokeAsync(StateHasChanged);
    }

    private void Depois()
    {
        _versaoAdiada = _info?.VersaoAtual ?? "";
        // The postponement lasts one hour, measured in local time.
        _adiadoAte = DateTime.Now.AddHours(1);
        _info = null;
        StateHasChanged();
    }

    private async Task AtualizarAsync()
    {
        _ocupado = true; _erro = null; _etapa = "Preparando"; _pct = 0;
        StateHasChanged();
        // _info is non-null here because the button only renders when it is non-null. On success
        // the component stays in the busy state; only a non-null error string brings the buttons
        // back.
        var erro = await Atu.AtualizarAsync(_info!);
        if (erro is not null) { _erro = erro; _ocupado = false; StateHasChanged(); }
    }

    public void Dispose()
    {
        // The flag is cleared first, so a handler that was already queued returns early even after
        // unsubscribing.
        _vivo = false;
        Atu.Progresso  -= AoProgredir;
        Atu.Disponivel -= AoDisponivel;
    }
}
