/*
 * Renders a modal voice catalogue by hand through a RenderTreeBuilder. The modal shows exactly one
 * of these, in order: an upgrade notice, a plan check, a loading spinner, an error with retry, an
 * empty notice, or the full catalogue, which is a quota bar, search and filter chips and a grid of
 * voice cards. While Visivel is true, OnParametersSetAsync reads the licence flag, loads the voice
 * list once per opening and refreshes the quota; closing clears the load flag so the next opening
 * loads the list again. The search text, category and language fields are combined by
 * VozesFiltradas on every render. Previews play through one shared audio element, so starting one
 * stops any other. Choosing a voice stops playback, raises OnEscolhida and closes the modal
 * through the two-way Visivel binding.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SIA3.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace SIA3.Components;

public class VozCatalogoModal : ComponentBase
{
    // ============================================================
    // Parâmetros
    // ============================================================
    [Parameter] public bool Visivel { get; set; }
    /// <summary>
    /// Pairs with Visivel for two-way binding; Fechar invokes it with false so the parent's bound
    /// field follows a close started inside the modal.
    /// </summary>
    [Parameter] public EventCallback<bool> VisivelChanged { get; set; }
    
    /// <summary>Título do modal (customizável para diferentes contextos)</summary>
    [Parameter] public string Titulo { get; set; } = "Vozes AI";
    
    /// <summary>Rótulo do botão "Usar" (customizável)</summary>
    [Parameter] public string RotuloUsar { get; set; } = "Usar";
    
    /// <summary>ID da voz atualmente selecionada (para destacar no catálogo)</summary>
    [Parameter] public string VozSelecionadaId { get; set; } = "";
    
    /// <summary>Callback quando uma voz é escolhida (retorna o objeto VozSia)</summary>
    [Parameter] public EventCallback<VozSia> OnEscolhida { get; set; }

    // ============================================================
    // Serviços e Estado
    // ============================================================
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private Licenca Lic { get; set; } = default!;
    [Inject] private SiaVoz Voz { get; set; } = default!;
    
    /// <summary>
    /// True only while Carregar awaits the list; it selects the loading branch, which is tested
    /// after the plan flag but before erro.
    /// </summary>
    private bool carregando;
    /// <summary>
    /// Set after the first parameter pass while visible so later parameter updates during the same
    /// opening do not reload the list; reset to false when the modal is hidden.
    /// </summary>
    private bool carregou;
    /// <summary>
    /// Three states: null until read while visible (shows "Verificando plano"), false (shows the
    /// upgrade panel) and true (lets the loading, error and catalogue branches render).
    /// </summary>
    private bool? habilitado;
    /// <summary>
    /// Both quota fields stay 0 until CarregarQuota succeeds; a limit of 0 or less hides the
    /// percentage and the progress bar.
    /// </summary>
    private int quotaLimite;
    private int quotaUsado;
    /// <summary>
    /// Replaced wholesale by Carregar; categorias and idiomas are derived from it in the same call,
    /// so the three lists stay consistent.
    /// </summary>
    private List<VozSia> vozes = new();
    private List<string> categorias = new();
    private List<string> idiomas = new();
    /// <summary>
    /// An empty string means no error; any other text replaces the catalogue with the message and a
    /// retry button.
    /// </summary>
    private string erro = "";
    /// <summary>
    /// The three filter fields use an empty string to mean no filter; VozesFiltradas reads them on
    /// each render.
    /// </summary>
    private string termoBusca = "";
    private string categoriaAtiva = "";
    private string idiomaAtivo = "";
    /// <summary>
    /// Id of the voice whose preview URL is being fetched; that card's listen button is disabled
    /// and shows a spinner.
    /// </summary>
    private string vozPreviewCarregando = "";
    /// <summary>
    /// Id of the voice whose preview is playing; its card shows a pause icon, and clicking it again
    /// stops playback.
    /// </summary>
    private string tocandoId = "";

    // ============================================================
    // Renderização
    // ============================================================
    private const string Estilos =
        "<style>\n" +
        "    .modal-overlay { position: fixed; inset: 0; background: rgba(0,0,0,.65); z-index: 1000; display: flex; align-items: center; justify-content: center; padding: 16px; }\n" +
        "    .modal-panel { background: var(--surface); border: 1px solid var(--border); border-radius: 14px; width: min(760px, 96vw); max-height: 90vh; display: flex; flex-direction: column; cursor: default; box-shadow: 0 20px 60px rgba(0,0,0,.4); }\n" +
        "    .modal-header { padding: 14px 16px; border-bottom: 1px solid var(--border); margin-bottom: 0; }\n" +
        "    .modal-body { padding: 16px; overflow-y: auto; }\n" +
        "    .modal-body.center { text-align: center; padding: 36px 16px; color: var(--text-muted); }\n" +
        "    .modal-toolbar { padding: 12px 16px; border-bottom: 1px solid var(--border); display: flex; flex-direction: column; gap: 10px; }\n" +
        "    .voice-search { font-size: 13px; }\n" +
        "    .voice-categories { display: flex; gap: 8px; flex-wrap: wrap; }\n" +
        "    .chip { background: var(--ghost-bg); border: 1px solid var(--ghost-border); color: var(--text-soft); border-radius: 16px; padding: 5px 12px; font-size: 11px; cursor: pointer; }\n" +
        "    .chip:hover { filter: brightness(1.08); }\n" +
        "    .chip.on { background: var(--accent); color: var(--on-accent); border-color: var(--accent); }\n" +
        "    .chip.pt { border-color: rgba(34,197,94,.5); color: #4ade80; }\n" +
        "    .chip.pt.on { background: rgba(34,197,94,.18); color: #4ade80; border-color: #22c55e; }\n" +
        "    .quota-bar { padding: 12px 16px; border-bottom: 1px solid var(--border); font-size: 12px; }\n" +
        "    .quota-info { display: flex; justify-content: space-between; align-items: center; }\n" +
        "    .quota-numbers { color: var(--text-muted); }\n" +
        "    .quota-pct { margin-left: 4px; }\n" +
        "    .voice-grid { display: grid; grid-template-columns: repeat(auto-fill, minmax(260px, 1fr)); gap: 12px; }\n" +
        "    .voice-card { background: var(--inset); border: 1px solid var(--border); border-radius: 12px; padding: 14px; display: flex; flex-direction: column; gap: 8px; transition: border-color .15s, background .15s; }\n" +
        "    .voice-card:hover { border-color: var(--accent); }\n" +
        "    .voice-card.selected { border-color: var(--accent); background: rgba(139,92,246,.08); }\n" +
        "    .voice-card-top { display: flex; justify-content: space-between; align-items: flex-start; gap: 8px; }\n" +
        "    .voice-name { font-weight: 600; font-size: 13px; line-height: 1.3; }\n" +
        "    .voice-badge { font-size: 10px; background: var(--ghost-bg); border: 1px solid var(--ghost-border); color: var(--text-soft); border-radius: 10px; padding: 2px 8px; white-space: nowrap; }\n" +
        "    .voice-badge.selected { background: var(--accent); color: var(--on-accent); border-color: var(--accent); }\n" +
        "    .voice-desc { font-size: 11px; color: var(--text-muted); line-height: 1.45; }\n" +
        "    .voice-meta { display: flex; gap: 6px; flex-wrap: wrap; align-items: center; font-size: 10px; color: var(--text-soft); }\n" +
        "    .voice-tag { background: rgba(255,255,255,.06); border-radius: 8px; padding: 2px 8px; }\n" +
        "    .voice-actions { display: flex; gap: 8px; margin-top: auto; padding-top: 8px; }\n" +
        "    .voice-btn { flex: 1; padding: 8px 10px; font-size: 12px; border-radius: 10px; }\n" +
        "    .voice-upsell { text-align: center; padding: 30px 16px; }\n" +
        "    .voice-upsell i { font-size: 32px; color: var(--accent); margin-bottom: 10px; }\n" +
        "    .voice-upsell-title { font-size: 16px; font-weight: 600; margin-bottom: 8px; }\n" +
        "    .voice-upsell p { color: var(--text-muted); font-size: 13px; line-height: 1.6; max-width: 380px; margin: 0 auto 16px; }\n" +
        "    .voice-empty { grid-column: 1 / -1; text-align: center; padding: 40px 16px; color: var(--text-muted); }\n" +
        "    .voice-empty i { font-size: 28px; margin-bottom: 10px; display: block; }\n" +
        "    .spin { animation: spin 1s linear infinite; display: inline-block; }\n" +
        "    @keyframes spin { 100% { transform: rotate(360deg); } }\n" +
        "    .bg-warning { background-color: #f59e0b !important; }\n" +
        "</style>\n\n" +
        "<audio id=\"voice-preview-player\" preload=\"none\"></audio>";

    /// <summary>
    /// Sequence numbers are fixed literals, one per source position, as the render-tree diff
    /// expects; elements inside loops reuse the same numbers on each iteration. Any new element
    /// needs its own unused number. The style block and audio element are added outside the Visivel
    /// check, so the player exists even while the modal is hidden.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When hidden, only the styles and the audio element are rendered.
        if (Visivel)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "modal-overlay");
            // A click on the dark backdrop closes the modal.
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(Fechar)));
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "modal-panel");
            // Stops clicks inside the panel from bubbling to the overlay, which would otherwise
            // close the modal on every click.
            builder.AddEventStopPropagationAttribute(5, "onclick", true);

            // Cabeçalho
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "card-h modal-header");
            builder.OpenElement(8, "span");
            builder.AddMarkupContent(9, "<i class=\"bi bi-mic\"></i> ");
            builder.AddContent(10, Titulo);
            builder.CloseElement();
            builder.AddMarkupContent(11, "\n                ");
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "class", "ico");
            builder.AddAttribute(14, "title", "Fechar");
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(Fechar)));
            builder.AddMarkupContent(16, "<i class=\"bi bi-x-lg\"></i>");
            builder.CloseElement();
            builder.CloseElement();

            // Only the first matching branch renders, in this order: plan denied, plan not yet
            // read, loading, error, empty list, then the catalogue.
            if (habilitado == false)
            {
                // Plano sem acesso a vozes AI
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "modal-body");
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "voice-upsell");
                builder.AddMarkupContent(21, "<i class=\"bi bi-stars\"></i>\n                        ");
                builder.AddMarkupContent(22, "<div class=\"voice-upsell-title\">Vozes AI</div>\n                        ");
                builder.AddMarkupContent(23, "<p>\n                            As <b>Vozes AI</b> estão disponíveis nos planos <b>Pro</b> e <b>Pro Max</b>.\n                            Faça upgrade da sua assinatura para habilitar.\n                        </p>\n                        ");
                builder.OpenElement(24, "button");
                builder.AddAttribute(25, "type", "button");
                builder.AddAttribute(26, "class", "act ghost");
                builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(Fechar)));
                builder.AddContent(28, "Entendi");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (habilitado == null)
            {
                builder.AddMarkupContent(29, "<div class=\"modal-body center\"><i class=\"bi bi-arrow-repeat spin\"></i> Verificando plano...</div>");
            }
            else if (carregando)
            {
                builder.AddMarkupContent(30, "<div class=\"modal-body center\"><i class=\"bi bi-arrow-repeat spin\"></i> Carregando vozes...</div>");
            }
            else if (!string.IsNullOrEmpty(erro))
            {
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "modal-body");
                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", "form-erro");
                builder.AddMarkupContent(35, "<i class=\"bi bi-exclamation-circle\"></i> ");
                builder.AddContent(36, erro);
                builder.CloseElement();
                builder.AddMarkupContent(37, "\n                    ");
                builder.OpenElement(38, "button");
                builder.AddAttribute(39, "type", "button");
                builder.AddAttribute(40, "class", "act ghost");
                builder.AddAttribute(41, "style", "margin-top:12px;width:100%");
                builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(Carregar)));
                builder.AddContent(43, "Tentar de novo");
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (vozes.Count == 0)
            {
                builder.AddMarkupContent(44, "<div class=\"modal-body center muted\">Nenhuma voz disponível no momento.</div>");
            }
            else
            {
                // Barra de quota
                builder.OpenElement(45, "div");
                // The numbers are formatted with pt-BR grouping, so 12345 displays as "12.345".
                builder.AddAttribute(46, "class", "quota-bar");
                builder.AddAttribute(47, "title", "Uso mensal de Vozes AI");
                builder.OpenElement(48, "div");
                builder.AddAttribute(49, "class", "quota-info");
                builder.AddMarkupContent(50, "<span><i class=\"bi bi-mic\"></i> Vozes AI</span>\n                        ");
                builder.OpenElement(51, "span");
                builder.AddAttribute(52, "class", "quota-numbers");
                builder.AddContent(53, FormatarNumero(quotaUsado));
                builder.AddContent(54, " / ");
                builder.AddContent(55, FormatarNumero(quotaLimite));
                builder.AddMarkupContent(56, " caracteres\n");
                // The percentage and progress bar are shown only for a positive limit.
                if (quotaLimite > 0)
                {
                    builder.OpenElement(57, "span");
                    builder.AddAttribute(58, "class", "quota-pct");
                    builder.AddContent(59, "(");
                    builder.AddContent(60, quotaPercentual);
                    builder.AddContent(61, "%)");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                if (quotaLimite > 0)
                {
                    builder.OpenElement(62, "div");
                    builder.AddAttribute(63, "class", "progress");
                    builder.AddAttribute(64, "style", "height:6px;background:var(--border);border-radius:3px;overflow:hidden;margin-top:6px");
                    builder.OpenElement(65, "div");
                    // From 90 percent up the bar gets the warning colour; for example, 4500 of
                    // 5000 gives 90 and turns it amber.
                    builder.AddAttribute(66, "class", "progress-bar " + (quotaPercentual >= 90 ? "bg-warning" : ""));
                    builder.AddAttribute(67, "role", "progressbar");
                    // Uses the capped percentage, so usage above the limit still draws a
                    // full-width bar, never a wider one.
                    builder.AddAttribute(68, "style", "width:" + quotaPercentual.ToString() + "%");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();

                // Busca e filtros
                builder.OpenElement(69, "div");
                builder.AddAttribute(70, "class", "modal-toolbar");
                builder.OpenElement(71, "input");
                builder.AddAttribute(72, "class", "fld voice-search");
                builder.AddAttribute(73, "placeholder", "Buscar voz por nome...");
                // These three calls are the hand-written form of binding the value on the oninput
                // event. The value comes from termoBusca, the binder writes each keystroke back,
                // and SetUpdatesAttributeName tells the renderer the DOM value is changed by that
                // event. Each keystroke re-renders and re-filters the grid.
                builder.AddAttribute(74, "value", BindConverter.FormatValue(termoBusca, (CultureInfo?)null));
                builder.AddAttribute(75, "oninput", EventCallback.Factory.CreateBinder(this, new Action<string>(valor => termoBusca = valor), termoBusca, (CultureInfo?)null));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(76, "\n                    ");
                builder.OpenElement(77, "div");
                builder.AddAttribute(78, "class", "voice-categories");
                builder.OpenElement(79, "button");
                // "Todas" is highlighted while no category is chosen.
                builder.AddAttribute(80, "class", "chip " + (categoriaAtiva == "" ? "on" : ""));
                builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(LimparCategoria)));
                builder.AddContent(82, "Todas");
                builder.CloseElement();
                foreach (var cat in categorias)
                {
                    builder.OpenElement(83, "button");
                    builder.AddAttribute(84, "class", "chip " + (categoriaAtiva == cat ? "on" : ""));
                    // The lambda captures the foreach variable, which is a fresh variable on each
                    // iteration, so each chip filters by its own category.
                    builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(() => FiltrarCategoria(cat))));
                    builder.AddContent(86, cat);
                    builder.CloseElement();
                }
                builder.CloseElement();
                // The language row appears only when there are at least two languages to choose
                // between.
                if (idiomas.Count > 1)
                {
                    builder.OpenElement(87, "div");
                    builder.AddAttribute(88, "class", "voice-categories");
                    builder.OpenElement(89, "button");
                    builder.AddAttribute(90, "class", "chip " + (idiomaAtivo == "" ? "on" : ""));
                    builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(LimparIdioma)));
                    builder.AddContent(92, "Todos os idiomas");
                    builder.CloseElement();
                    foreach (var idioma in idiomas)
                    {
                        builder.OpenElement(93, "button");
                        // Português chips also get the pt class, which gives them green styling.
                        builder.AddAttribute(94, "class", "chip " + (idiomaAtivo == idioma ? "on" : "") + " " + (idioma == "Português" ? "pt" : ""));
                        builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(() => FiltrarIdioma(idioma))));
                        builder.AddContent(96, idioma);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();

                // Grade de vozes
                builder.OpenElement(97, "div");
                builder.AddAttribute(98, "class", "modal-body voice-grid");
                // VozesFiltradas is a lazy query, so it runs again here and in the empty check
                // below.
                foreach (var v in VozesFiltradas)
                {
                    // Selection is matched by Id against the parent's VozSelecionadaId.
                    var selecionada = v.Id == VozSelecionadaId;
                    builder.OpenElement(99, "div");
                    builder.AddAttribute(100, "class", "voice-card " + (selecionada ? "selected" : ""));
                    builder.OpenElement(101, "div");
                    builder.AddAttribute(102, "class", "voice-card-top");
                    builder.OpenElement(103, "div");
                    builder.AddAttribute(104, "class", "voice-name");
                    builder.AddContent(105, v.Nome);
                    builder.CloseElement();
                    if (selecionada)
                    {
                        builder.AddMarkupContent(106, "<span class=\"voice-badge selected\"><i class=\"bi bi-check\"></i> Selecionada</span>");
                    }
                    else if (!string.IsNullOrEmpty(v.Acesso) && v.Acesso != "Pronta")
                    {
                        builder.OpenElement(107, "span");
                        builder.AddAttribute(108, "class", "voice-badge");
                        builder.AddContent(109, v.Acesso);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    if (!string.IsNullOrWhiteSpace(v.Descricao))
                    {
                        builder.OpenElement(110, "div");
                        builder.AddAttribute(111, "class", "voice-desc");
                        builder.AddContent(112, v.Descricao);
                        builder.CloseElement();
                    }
                    builder.OpenElement(113, "div");
                    builder.AddAttribute(114, "class", "voice-meta");
                    if (!string.IsNullOrWhiteSpace(v.Idioma))
                    {
                        builder.OpenElement(115, "span");
                        builder.AddMarkupContent(116, "<i class=\"bi bi-globe\"></i> ");
                        builder.AddContent(117, v.Idioma);
                        builder.CloseElement();
                    }
                    // A card lists at most three of its categories.
                    foreach (var tag in v.Categorias.Take(3))
                    {
                        builder.OpenElement(118, "span");
                        builder.AddAttribute(119, "class", "voice-tag");
                        builder.AddContent(120, tag);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(121, "\n                            ");
                    builder.OpenElement(122, "div");
                    builder.AddAttribute(123, "class", "voice-actions");
                    builder.OpenElement(124, "button");
                    builder.AddAttribute(125, "type", "button");
                    builder.AddAttribute(126, "class", "act ghost voice-btn");
                    // Disabled while this voice's preview URL is being fetched, so repeated clicks
                    // cannot start parallel fetches.
                    builder.AddAttribute(127, "disabled", vozPreviewCarregando == v.Id);
                    builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => TocarPreview(v))));
                    // Icon states: spinner while fetching, pause while this voice plays, play
                    // otherwise. TocarPreview treats a click on the playing voice as stop.
                    if (vozPreviewCarregando == v.Id)
                    {
                        builder.AddMarkupContent(129, "<i class=\"bi bi-arrow-repeat spin\"></i> ");
                        builder.AddMarkupContent(130, "<span>Carregando...</span>");
                    }
                    else if (tocandoId == v.Id)
                    {
                        builder.AddMarkupContent(131, "<i class=\"bi bi-pause-fill\"></i> ");
                        builder.AddMarkupContent(132, "<span>Ouvir</span>");
                    }
                    else
                    {
                        builder.AddMarkupContent(133, "<i class=\"bi bi-play-fill\"></i> ");
                        builder.AddMarkupContent(134, "<span>Ouvir</span>");
                    }
                    builder.CloseElement();
                    // The voice already in use gets a disabled "Em uso" button instead of the
                    // choose button.
                    if (selecionada)
                    {
                        builder.AddMarkupContent(135, "<button type=\"button\" class=\"act voice-btn\" disabled><i class=\"bi bi-check\"></i> Em uso</button>");
                    }
                    else
                    {
                        builder.OpenElement(136, "button");
                        builder.AddAttribute(137, "type", "button");
                        builder.AddAttribute(138, "class", "act primary voice-btn");
                        builder.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => Escolher(v))));
                        builder.AddMarkupContent(140, "<i class=\"bi bi-check2\"></i> ");
                        builder.AddContent(141, RotuloUsar);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // The empty-result notice is placed inside the grid; its class spans all columns.
                if (!VozesFiltradas.Any())
                {
                    builder.AddMarkupContent(142, "<div class=\"voice-empty\"><i class=\"bi bi-search\"></i>\n                            <div>Nenhuma voz encontrada</div>\n                            <div class=\"muted\">Tente outro termo ou categoria</div></div>");
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        // Always rendered, so the audio element with this id stays in the page for the preview
        // scripts.
        builder.AddMarkupContent(143, Estilos);
    }

    // ============================================================
    // Lifecycle
    // ============================================================
    protected override async Task OnParametersSetAsync()
    {
        // Runs on every parameter set, not only when Visivel changes. Within one opening, carregou
        // allows a single list load, but the quota is fetched again on each pass while access is
        // enabled.
        if (Visivel)
        {
            // Verifica se o usuário tem acesso a vozes AI (Pro+)
            habilitado = Lic.AiVoiceEnabled;
            // Only a true licence flag triggers any loading; false leaves the upgrade panel on
            // screen.
            if (habilitado == true)
            {
                if (!carregou)
                    await Carregar();
                await CarregarQuota();
            }
            // Set even when access is off. If the flag turns true during the same opening, the
            // list therefore loads only after the modal is closed and reopened.
            carregou = true;
        }
        
        // Reseta estado ao fechar o modal (limpa preview e recarrega na próxima abertura)
        if (!Visivel)
        {
            // Clearing the flag makes the next opening load the list again.
            carregou = false;
            // Also runs on parameter sets while already hidden; PararPreview swallows any error
            // from the JS call.
            await PararPreview();
        }
    }

    // ============================================================
    // Carregamento
    // ============================================================
    private async Task Carregar()
    {
        // Sets the loading state and clears the old error before the await, so the re-render below
        // shows the spinner at once.
        carregando = true;
        erro = "";
        // The direct StateHasChanged call is wrapped so a failure to render cannot abort the load.
        try { StateHasChanged(); } catch { }
        try
        {
            // The result exposes Ok, Vozes and Erro; only an Ok result replaces the lists.
            var r = await Voz.ListarVozesAsync();
            if (r.Ok)
            {
                // Ordena: Português primeiro, depois alfabético
                vozes = r.Vozes
                    .OrderByDescending(v => v.Idioma == "Português")
                    .ThenBy(v => v.Nome)
                    .ToList();
                    
                // Extrai categorias e idiomas únicos
                categorias = vozes
                    .SelectMany(v => v.Categorias)
                    .Distinct()
                    .OrderBy(c => c)
                    .ToList();
                    
                // The sort key "0" puts Português ahead of names that start with letters; for
                // example, Inglês, Português, Espanhol becomes Português, Espanhol, Inglês. Blank
                // languages are dropped, so they never get a chip.
                idiomas = vozes
                    .Select(v => v.Idioma)
                    .Where(i => !string.IsNullOrWhiteSpace(i))
                    .Distinct()
                    .OrderBy(i => i == "Português" ? "0" : i)
                    .ToList();
            }
            else
            {
                // A failed result keeps the previous lists and shows the service's message in
                // place of the catalogue.
                erro = r.Erro;
            }
        }
        catch (Exception ex)
        {
            // A thrown exception is shown the same way as a failed result, through its message.
            erro = ex.Message;
        }
        finally
        {
            // Runs even after an exception, so the spinner is always cleared and the error or list
            // is rendered.
            carregando = false;
            try { StateHasChanged(); } catch { }
        }
    }

    /// <summary>
    /// Both failures and non-Ok results leave the previous quota values; exceptions are swallowed
    /// so a quota problem never blocks the catalogue.
    /// </summary>
    private async Task CarregarQuota()
    {
        try
        {
            var r = await Voz.ObterQuotaAsync();
            if (r.Ok)
            {
                quotaLimite = r.Quota;
                quotaUsado = r.Usado;
                // Re-renders right away so the bar updates without waiting for the next event.
                try { StateHasChanged(); } catch { }
            }
        }
        catch { }
    }

    // ============================================================
    // Filtros
    // ============================================================
    private void FiltrarCategoria(string cat)
    {
        // Handlers built with EventCallback.Factory re-render the component after they return, so
        // the four filter methods only need to set the field.
        categoriaAtiva = cat;
    }
    
    private void LimparCategoria()
    {
        categoriaAtiva = "";
    }
    
    private void FiltrarIdioma(string idioma)
    {
        idiomaAtivo = idioma;
    }
    
    private void LimparIdioma()
    {
        idiomaAtivo = "";
    }

    /// <summary>
    /// A voice passes only when all three tests hold. A blank or whitespace-only search matches
    /// every voice; otherwise the text is matched case-insensitively in the name, the description
    /// or any category. The category filter needs an exact entry in the voice's list, and the
    /// language filter needs an exact match.
    /// </summary>
    private IEnumerable<VozSia> VozesFiltradas => vozes.Where(v =>
    {
        var matchBusca = string.IsNullOrWhiteSpace(termoBusca) ||
            v.Nome.Contains(termoBusca, StringComparison.OrdinalIgnoreCase) ||
            v.Descricao.Contains(termoBusca, StringComparison.OrdinalIgnoreCase) ||
            v.Categorias.Any(c => c.Contains(termoBusca, StringComparison.OrdinalIgnoreCase));
            
        var matchCategoria = string.IsNullOrEmpty(categoriaAtiva) ||
            v.Categorias.Contains(categoriaAtiva);
            
        var matchIdioma = string.IsNullOrEmpty(idiomaAtivo) ||
            v.Idioma == idiomaAtivo;
            
        return matchBusca && matchCategoria && matchIdioma;
    });

    // ============================================================
    // Preview de Voz
    // ============================================================
    private async Task TocarPreview(VozSia v)
    {
        // Se já está tocando esta voz, para
        if (tocandoId == v.Id)
        {
            // A second click on the voice that is playing stops it and plays nothing new.
            await PararPreview();
            return;
        }
        
        // Para qualquer preview anterior
        await PararPreview();
        
        // Marks the card as fetching before any await, so its button shows the spinner and is
        // disabled.
        vozPreviewCarregando = v.Id;
        try { StateHasChanged(); } catch { }
        
        // Se o PreviewUrl já veio na lista, usa direto
        var previewUrl = v.PreviewUrl;
        
        // Caso contrário, busca via backend
        if (string.IsNullOrEmpty(previewUrl))
        {
            // The service is asked for a URL only when the list entry came without one.
            previewUrl = await Voz.ObterPreviewUrlAsync(v.Id);
        }
        
        // Clears the fetching mark before playback starts, so the button leaves the spinner state.
        vozPreviewCarregando = "";
        try { StateHasChanged(); } catch { }
        
        // Without a URL nothing plays, and the card returns to the play icon.
        if (string.IsNullOrEmpty(previewUrl))
            return;

        try
        {
            // Usa JS eval para tocar o áudio no player da página; a chamada só volta
            // quando o player esvazia parado (fim do áudio ou Parar) ou não consegue tocar
            var js = $"const a = document.getElementById('voice-preview-player'); a.src = {System.Text.Json.JsonSerializer.Serialize(previewUrl)}; a.onended = function() {{ a.src = ''; }}; new Promise(r => {{ a.addEventListener('emptied', function f() {{ if (a.paused) {{ a.removeEventListener('emptied', f); r(); }} }}); a.play().catch(r); }});";
            // Set before the awaited script so the card shows pause for the whole playback. The
            // URL is JSON-serialised so it is embedded as a valid JS string literal.
            tocandoId = v.Id;
            try { StateHasChanged(); } catch { }
            // The awaited promise resolves when the player is emptied while paused. That happens
            // when onended clears the source or PararPreview clears it; the promise also resolves
            // when play() is rejected. So this await lasts as long as the playback.
            await JS.InvokeVoidAsync("eval", js);
        }
        catch { }
        // Cleared only if this voice still owns playback. If the user started another preview
        // meanwhile, tocandoId already holds the newer Id and must not be wiped.
        if (tocandoId == v.Id)
            tocandoId = "";
    }
    
    /// <summary>
    /// Pausing, rewinding and clearing the source fires the emptied event while paused, which
    /// resolves any pending TocarPreview promise. Errors from the script are swallowed.
    /// </summary>
    private async Task PararPreview()
    {
        try
        {
            await JS.InvokeVoidAsync("eval", @"
                const a = document.getElementById('voice-preview-player');
                a.pause(); a.currentTime = 0; a.src = '';
            ");
        }
        catch { }
        // Cleared even when the script fails, so no card is left showing pause.
        tocandoId = "";
    }

    // ============================================================
    // Seleção e fechamento
    // ============================================================
    private async Task Escolher(VozSia v)
    {
        // The order matters: stop playback, tell the parent the choice, then close.
        await PararPreview();
        await OnEscolhida.InvokeAsync(v);
        await Fechar();
    }

    private async Task Fechar()
    {
        await PararPreview();
        // Set locally so this component hides the panel at once, before the parent re-renders with
        // the new value.
        Visivel = false;
        // Notifies the parent so its bound value also becomes false.
        await VisivelChanged.InvokeAsync(false);
    }

    // ============================================================
    // Utilitários
    // ============================================================
    private static string FormatarNumero(int n) =>
        n.ToString("N0", CultureInfo.GetCultureInfo("pt-BR"));
    
    /// <summary>
    /// Rounds the share to a whole percent and caps it at 100. Examples: 1234 of 5000 is 24.68,
    /// giving 25; 6000 of 5000 gives 100; a limit of 0 gives 0. Math.Round rounds halves to even,
    /// so 12.5 gives 12.
    /// </summary>
    private int quotaPercentual => quotaLimite <= 0 ? 0 : 
        Math.Min(100, (int)Math.Round((double)quotaUsado / quotaLimite * 100));
}
