/*
 * Draws the screen where this computer picks which of the account's spaces it belongs to, or
 * creates a new one, using a hand-written render tree instead of markup. The injected Estacao
 * supplies almost everything shown and receives every action. A few private fields hold the
 * screen's own state: the chosen space, busy and sending flags, and a pending takeover
 * confirmation. The render shows one of three middle sections, checked in order: the takeover
 * confirmation, then the upload queue that blocks switching, then the space list with capacity and
 * creation. Handlers set _ocupado to disable the buttons while a call runs. On failure they
 * usually reload the list, and Dispose stops later redraws through _vivo.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SIA3.Services;
using System.Globalization;

namespace SIA3.Components;

/// <summary>
/// Troca de espaco deste computador: escolher a qual espaco este computador passa a pertencer.
/// </summary>
public class EstacaoView : ComponentBase, IDisposable
{
    /// <summary>
    /// Used only by SairAsync, to log the user out of the account.
    /// </summary>
    [Inject] Autenticacao Auth { get; set; } = default!;
    /// <summary>
    /// Capacity source used only when Estacao reports no limit of its own; its query is started
    /// without being awaited during initialization.
    /// </summary>
    [Inject] Licenca Lic { get; set; } = default!;
    /// <summary>
    /// Its flags (EspacoObrigatorio, PodeEscolher) choose which sections render, and its
    /// MudouEspaco event drives redraws from outside this screen.
    /// </summary>
    [Inject] Estacao Est { get; set; } = default!;

    /// <summary>
    /// Space selected in the list; null until a click, and re-resolved by Id after each reload,
    /// becoming null again if that space is gone.
    /// </summary>
    Estacao.Espaco? _escolhido;
    /// <summary>
    /// Error line shown under every section; each action clears it when it starts, and so do
    /// selecting a space and cancelling the confirmation.
    /// </summary>
    string? _erro;
    /// <summary>
    /// Bound to the new-space input; it starts empty, so the create button starts disabled.
    /// </summary>
    string? _nomeNovo = "";
    /// <summary>
    /// True while a link, create or logout call is in flight; it disables the buttons and makes the
    /// handlers return early if clicked again.
    /// </summary>
    bool _ocupado;
    /// <summary>
    /// While true, the list area shows only the loading line, ahead of any list error.
    /// </summary>
    bool _carregando;

    // A propria vinda a esta tela dispara o envio das pendencias do espaco antigo. Sem esta fila
    // visivel, aparece “Enviando…” e, se o servidor recusar (“espaco deste plano ja esta em uso”),
    // some sem nada: ninguem sabe se o que foi feito chegou ou se ainda esta so neste computador.
    bool _enviando;
    /// <summary>
    /// Reason returned by EnviarPendenciasAsync, or an exception message; a null or empty value
    /// shows nothing.
    /// </summary>
    string? _motivoFila;

    // O computador ocupado nunca cai sozinho: ninguem tira outro computador porque entendeu o
    // contrario — quem tira e o clique seguinte, sabendo quem sai e quem entra.
    Confirmar? _confirmar;
    /// <summary>
    /// One-shot request, consumed in OnAfterRenderAsync, to focus the Cancel button after the
    /// confirmation first renders.
    /// </summary>
    bool _focarCancelar;
    /// <summary>
    /// Filled by AddElementReferenceCapture each time the Cancel button renders; it is meaningful
    /// only while the confirmation is shown.
    /// </summary>
    ElementReference _cancelarRef;
    /// <summary>
    /// Set false in Dispose so that event callbacks and awaits finishing after the component is
    /// gone do not call StateHasChanged.
    /// </summary>
    bool _vivo = true;

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer can diff frames; new elements
    /// need new unique constants. Inside the foreach the same numbers repeat for each space, and
    /// because no keys are set, rows are matched by position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "login-wrap");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "login-card est-card");

        // Cabecalho: titulo e em qual espaco o computador esta hoje.
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "login-marca");
        builder.AddMarkupContent(6, "<div class=\"login-logo\"><i class=\"bi bi-geo-alt\"></i></div>\n      ");
        builder.OpenElement(7, "div");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "login-titulo");
        // Mandatory mode asks where the computer is; a voluntary visit reads as a switch.
        builder.AddContent(10, Est.EspacoObrigatorio ? "Em qual espaço fica este computador?" : "Trocar de espaço");
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n        ");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "login-sub");
        // The current space name is read from the Estacao type itself, not the injected instance,
        // and is shown only on a voluntary visit when it is not blank.
        if (Est.EspacoObrigatorio)
        {
            builder.AddMarkupContent(14, "Cada espaço tem os próprios avisos e anúncios");
        }
        else if (!string.IsNullOrWhiteSpace(Estacao.EspacoAtualNome))
        {
            builder.AddMarkupContent(15, "Hoje este computador está em ");
            builder.OpenElement(16, "b");
            builder.AddContent(17, Estacao.EspacoAtualNome);
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(18, "Cada espaço tem os próprios avisos e anúncios");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Explicacao do que a escolha faz.
        if (Est.EspacoObrigatorio)
        {
            // The server's message is shown only when a choice is mandatory.
            if (!string.IsNullOrWhiteSpace(Est.MensagemServidor))
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "login-aviso login-aviso-atencao");
                builder.AddMarkupContent(21, "<i class=\"bi bi-info-circle\"></i>\n          ");
                builder.OpenElement(22, "span");
                builder.AddContent(23, Est.MensagemServidor);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.AddMarkupContent(24, "<div class=\"muted est-texto\">\n        Enquanto nenhum espaço for escolhido, o SIA não toca avisos nem anúncios neste computador.\n        Nada do que está guardado aqui é apagado. Escolha um espaço da conta ou crie um novo.\n      </div>");
        }
        else
        {
            builder.AddMarkupContent(25, "<div class=\"muted est-texto\">\n        Depois da troca, este computador toca só os avisos e anúncios do espaço escolhido. Nada é\n        apagado da conta: o que é do espaço de agora continua lá. O arquivo de áudio anexado não\n        acompanha o espaço — ele fica guardado só no computador onde foi anexado.\n      </div>");
        }

        if (_confirmar is not null)
        {
            // Confirmacao de tirar o outro computador do espaco.
            var quem = string.IsNullOrWhiteSpace(_confirmar.Ocupante) ? "que está nele" : _confirmar.Ocupante;

            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "login-aviso login-aviso-atencao");
            builder.AddMarkupContent(28, "<div class=\"login-aviso-tit\"><i class=\"bi bi-pc-display\"></i> Este espaço já tem um computador</div>\n        ");
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "login-conflito");
            builder.OpenElement(31, "div");
            builder.OpenElement(32, "b");
            builder.AddContent(33, _confirmar.Espaco.Exibicao);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(34, "\n          ");
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "login-conflito-l");
            builder.AddContent(37, "em uso por ");
            // A separate fallback for the conflict line, which needs a noun phrase instead.
            builder.AddContent(38, string.IsNullOrWhiteSpace(_confirmar.Ocupante) ? "outro computador" : _confirmar.Ocupante);
            builder.CloseElement();
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(_confirmar.Mensagem))
            {
                builder.OpenElement(39, "p");
                builder.AddAttribute(40, "class", "login-conflito-p");
                builder.AddContent(41, _confirmar.Mensagem);
                builder.CloseElement();
            }
            builder.OpenElement(42, "p");
            builder.AddAttribute(43, "class", "login-conflito-p");
            builder.AddMarkupContent(44, "\n          Se você continuar, o computador ");
            builder.OpenElement(45, "b");
            builder.AddContent(46, quem);
            builder.CloseElement();
            builder.AddMarkupContent(47, " deixa de usar este espaço: a sessão dele é\n          encerrada e ele para de tocar os avisos e anúncios daqui até alguém escolher um espaço nele.\n        ");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(48, "button");
            builder.AddAttribute(49, "class", "login-btn-sec");
            builder.AddAttribute(50, "disabled", _ocupado);
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelarConfirmacao));
            // Keeps the reference that OnAfterRenderAsync focuses.
            builder.AddElementReferenceCapture(52, valor => _cancelarRef = valor);
            builder.AddContent(53, "Cancelar");
            builder.CloseElement();
            builder.AddMarkupContent(54, "\n      ");
            builder.OpenElement(55, "button");
            builder.AddAttribute(56, "class", "login-btn");
            builder.AddAttribute(57, "disabled", _ocupado);
            builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AssumirAsync));
            builder.AddContent(59, _ocupado ? "Entrando…" : "Tirar o outro computador e usar este espaço aqui");
            builder.CloseElement();
        }
        else if (!Est.PodeEscolher)
        {
            // Pendencias a enviar antes de poder trocar.
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "login-aviso login-aviso-atencao");
            builder.AddMarkupContent(62, "<i class=\"bi bi-cloud-upload\"></i>\n        ");
            builder.OpenElement(63, "span");
            // A negative count means the check itself failed, so no number is shown.
            if (Est.PendenciasTroca < 0)
            {
                builder.AddMarkupContent(64, "Não foi possível conferir se tudo o que foi feito neste computador já chegou ao servidor.");
            }
            else
            {
                builder.AddMarkupContent(65, "Há ");
                builder.OpenElement(66, "b");
                builder.AddContent(67, Est.PendenciasTroca);
                builder.CloseElement();
                builder.AddContent(68, " ");
                // Singular and plural follow the count: 1 gives "alteração ... chegou", and 3
                // gives "alterações ... chegaram".
                builder.AddContent(69, Est.PendenciasTroca == 1
                    ? "alteração feita neste computador que ainda não chegou"
                    : "alterações feitas neste computador que ainda não chegaram");
                builder.AddContent(70, " ao servidor.");
            }
            builder.AddMarkupContent(71, "          A troca espera o envio terminar: trocar antes mandaria o que não subiu para o espaço errado.\n");
            // The rejected-items note appears only for a positive count.
            if (Est.RecusadosTroca > 0)
            {
                builder.AddMarkupContent(72, "<br><br>");
                builder.OpenElement(73, "b");
                builder.AddContent(74, Est.RecusadosTroca);
                builder.CloseElement();
                builder.AddContent(75, " ");
                builder.AddContent(76, Est.RecusadosTroca == 1 ? "item não foi aceito" : "itens não foram aceitos");
                builder.AddMarkupContent(77, "\n              pelo servidor por causa do plano da conta, e não sobem sozinhos. Em Avisos e Anúncios eles aparecem\n              marcados \"Não enviado ao site\": desfaça a alteração (quando o botão aparecer), mude a fonte de áudio\n              ou exclua para liberar a troca.\n            ");
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(78, "\n      ");
            builder.OpenElement(79, "button");
            builder.AddAttribute(80, "class", "login-btn");
            // Disabled while a send runs, so a second click cannot start another send; EnviarAsync
            // checks the same flag.
            builder.AddAttribute(81, "disabled", _enviando || _ocupado);
            builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EnviarAsync));
            builder.OpenElement(83, "i");
            builder.AddAttribute(84, "class", "bi " + (_enviando ? "bi-hourglass-split" : "bi-cloud-upload"));
            builder.CloseElement();
            builder.AddMarkupContent(85, "\n        ");
            builder.AddContent(86, _enviando ? "Enviando…" : "Enviar agora");
            builder.CloseElement();
            // The reason is hidden during a send; EnviarAsync also clears it when it starts.
            if (!string.IsNullOrEmpty(_motivoFila) && !_enviando)
            {
                builder.OpenElement(87, "div");
                builder.AddAttribute(88, "class", "muted est-texto");
                builder.AddAttribute(89, "style", "margin-top:8px");
                builder.AddMarkupContent(90, "Não terminou: ");
                builder.AddContent(91, _motivoFila);
                builder.CloseElement();
            }
        }
        else
        {
            // Capacidade do plano: o que o Estacao trouxe vale antes do que a licenca sabe.
            var limite = Est.EspacosLimite > 0 ? Est.EspacosLimite : Lic.EspacosLimite;
            var emUso = Est.EspacosLimite > 0 ? Est.EspacosEmUso : Lic.EspacosEmUso;
            var cheio = limite > 0 && emUso >= 0 && emUso >= limite;

            // A negative in-use count, or a limit of zero, is treated as unknown: no capacity line
            // is drawn and cheio stays false.
            if (limite > 0 && emUso >= 0)
            {
                // This can be negative if more are in use than the limit allows; any value of zero
                // or less reads "sem vaga livre".
                var livres = limite - emUso;
                builder.OpenElement(92, "div");
                builder.AddAttribute(93, "class", "muted est-texto");
                builder.AddMarkupContent(94, "Espaços da licença: ");
                builder.OpenElement(95, "b");
                builder.AddContent(96, emUso);
                builder.AddContent(97, " de ");
                builder.AddContent(98, limite);
                builder.CloseElement();
                builder.AddMarkupContent(99, " utilizados · ");
                builder.AddContent(100, livres > 0
                    ? $"{livres} {(livres == 1 ? "vaga livre" : "vagas livres")}"
                    : "sem vaga livre");
                builder.CloseElement();
            }

            if (_carregando)
            {
                builder.AddMarkupContent(101, "<div class=\"muted est-texto\"><i class=\"bi bi-hourglass-split\"></i> Carregando os espaços da conta…</div>");
            }
            else if (!string.IsNullOrEmpty(Est.ErroEspacos))
            {
                builder.OpenElement(102, "div");
                builder.AddAttribute(103, "class", "form-erro");
                builder.AddMarkupContent(104, "<i class=\"bi bi-exclamation-circle\"></i> ");
                builder.AddContent(105, Est.ErroEspacos);
                builder.CloseElement();
                builder.AddMarkupContent(106, "\n        ");
                builder.OpenElement(107, "button");
                builder.AddAttribute(108, "class", "login-btn");
                builder.AddAttribute(109, "disabled", _ocupado);
                builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RecarregarAsync));
                builder.AddContent(111, "Tentar de novo");
                builder.CloseElement();
            }
            else
            {
                // An empty list still falls through to the create section below when the choice is
                // mandatory.
                if (Est.Espacos.Count == 0)
                {
                    builder.AddMarkupContent(112, "<div class=\"muted est-texto\">Esta conta ainda não tem nenhum espaço. Crie o primeiro abaixo.</div>");
                }
                else
                {
                    builder.OpenElement(113, "div");
                    builder.AddAttribute(114, "class", "est-lista");
                    foreach (var e in Est.Espacos)
                    {
                        // Matched by Id, so the mark survives a reload that returns new row
                        // objects.
                        var marcado = _escolhido is not null && _escolhido.Id == e.Id;
                        // On a voluntary switch, the space this computer already uses is disabled;
                        // when the choice is mandatory, even that row can be picked.
                        var jaAqui = !Est.EspacoObrigatorio && e.ComputadorEste;

                        builder.OpenElement(115, "button");
                        builder.AddAttribute(116, "type", "button");
                        builder.AddAttribute(117, "class", "est-item " + (marcado ? "on" : ""));
                        builder.AddAttribute(118, "disabled", _ocupado || jaAqui);
                        // A C# foreach gives each iteration its own variable, so each button's
                        // lambda selects its own space.
                        builder.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Escolher(e)));
                        builder.OpenElement(120, "i");
                        builder.AddAttribute(121, "class", "bi " + (marcado ? "bi-check-circle-fill" : "bi-circle"));
                        builder.CloseElement();
                        builder.AddMarkupContent(122, "\n                ");
                        builder.OpenElement(123, "span");
                        builder.AddAttribute(124, "class", "est-txt");
                        builder.OpenElement(125, "span");
                        builder.AddAttribute(126, "class", "est-nome");
                        builder.AddContent(127, e.Exibicao);
                        builder.CloseElement();
                        builder.AddMarkupContent(128, "\n                  ");
                        builder.OpenElement(129, "span");
                        builder.AddAttribute(130, "class", "est-sub");
                        builder.AddContent(131, Descricao(e));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    // The confirm button exists only after a row is picked; clicking a row alone
                    // calls nothing on the server.
                    if (_escolhido is not null)
                    {
                        builder.OpenElement(132, "button");
                        builder.AddAttribute(133, "class", "login-btn");
                        builder.AddAttribute(134, "disabled", _ocupado);
                        builder.AddAttribute(135, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EntrarAsync));
                        builder.OpenElement(136, "i");
                        builder.AddAttribute(137, "class", "bi " + (_ocupado ? "bi-hourglass-split" : "bi-box-arrow-in-right"));
                        builder.CloseElement();
                        builder.AddMarkupContent(138, "\n              ");
                        builder.AddContent(139, _ocupado ? "Entrando…" : "Usar “" + _escolhido.Exibicao + "” neste computador");
                        builder.CloseElement();
                    }
                }

                // Creating a space is offered only when a choice is mandatory, and never on a
                // voluntary switch.
                if (Est.EspacoObrigatorio)
                {
                    builder.AddMarkupContent(140, "<label class=\"login-lbl\" style=\"margin-top:22px\">Criar um espaço novo</label>");
                    // A full plan replaces the input and button with the explanation, showing the
                    // limit number.
                    if (cheio)
                    {
                        builder.OpenElement(141, "div");
                        builder.AddAttribute(142, "class", "muted est-texto");
                        builder.AddMarkupContent(143, "\n              Todos os ");
                        builder.AddContent(144, limite);
                        builder.AddMarkupContent(145, " espaços que o plano permite já estão em uso. Para criar outro, remova um\n              espaço pelo site, em Minha conta → Computadores — ou use um espaço da lista.\n            ");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(146, "input");
                        builder.AddAttribute(147, "class", "login-inp");
                        builder.AddAttribute(148, "maxlength", 120);
                        builder.AddAttribute(149, "placeholder", "Restaurante, Academia, Recepção…");
                        builder.AddAttribute(150, "disabled", _ocupado);
                        builder.AddAttribute(151, "value", BindConverter.FormatValue(_nomeNovo, (CultureInfo?)null));
                        // Binding on oninput updates _nomeNovo on each keystroke, so the create
                        // button enables as soon as a non-blank name is typed;
                        // SetUpdatesAttributeName tells the renderer that this event updates
                        // "value".
                        builder.AddAttribute(152, "oninput", EventCallback.Factory.CreateBinder(this, valor => _nomeNovo = valor, _nomeNovo, (CultureInfo?)null));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.AddMarkupContent(153, "\n            ");
                        builder.OpenElement(154, "button");
                        builder.AddAttribute(155, "class", "login-btn");
                        builder.AddAttribute(156, "disabled", _ocupado || string.IsNullOrWhiteSpace(_nomeNovo));
                        builder.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CriarAsync));
                        builder.AddMarkupContent(158, "<i class=\"bi bi-plus-lg\"></i> Criar e usar neste computador\n            ");
                        builder.CloseElement();
                    }
                }
            }
        }

        // Drawn after whichever middle section was chosen, so errors from any action appear in the
        // same place.
        if (!string.IsNullOrEmpty(_erro))
        {
            builder.OpenElement(159, "div");
            builder.AddAttribute(160, "class", "form-erro");
            builder.AddMarkupContent(161, "<i class=\"bi bi-exclamation-circle\"></i> ");
            builder.AddContent(162, _erro);
            builder.CloseElement();
        }

        // The bottom button depends on mode: a voluntary visit can leave without switching, while
        // a mandatory one can only log out.
        if (!Est.EspacoObrigatorio)
        {
            builder.OpenElement(163, "button");
            builder.AddAttribute(164, "class", "login-btn-sec");
            builder.AddAttribute(165, "disabled", _ocupado);
            builder.AddAttribute(166, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Voltar));
            builder.AddContent(167, "Voltar sem trocar");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(168, "button");
            builder.AddAttribute(169, "class", "login-btn-sec");
            builder.AddAttribute(170, "disabled", _ocupado);
            builder.AddAttribute(171, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SairAsync));
            builder.AddContent(172, "Sair da conta");
            builder.CloseElement();
        }

        builder.AddMarkupContent(173, "<div class=\"muted\" style=\"margin-top:12px;font-size:11px;text-align:center\">\n      Os espaços da conta também podem ser renomeados e removidos pelo site, em Minha conta → Computadores.\n    </div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(174, "\n\n");
        builder.AddMarkupContent(175, "<style>\n  .est-card{max-width:520px;max-height:calc(100vh - 48px);overflow-y:auto}\n  .est-texto{font-size:12px;line-height:1.6;margin-bottom:12px}\n  .est-lista{display:flex;flex-direction:column;gap:8px}\n  .est-item{display:flex;align-items:center;gap:10px;text-align:left;width:100%;\n            background:transparent;border:1px solid var(--border);border-radius:10px;\n            padding:10px 12px;color:var(--text);cursor:pointer}\n  .est-item:hover:not(:disabled){background:var(--chip)}\n  .est-item:disabled{opacity:.6;cursor:default}\n  .est-item.on{border-color:var(--accent);background:rgba(124,108,255,.10)}\n  .est-item i{font-size:16px;flex:none}\n  .est-txt{display:flex;flex-direction:column;min-width:0}\n  .est-nome{font-size:.9rem;font-weight:600}\n  .est-sub{font-size:.72rem;color:var(--text-muted);overflow:hidden;text-overflow:ellipsis;white-space:nowrap}\n</style>");
    }

    // Acompanha o Estacao: a primeira lista pode chegar depois, e o aviso vem de fora desta tela
    // quando outro trecho manda trocar de espaco enquanto ela esta aberta.
    protected override async Task OnInitializedAsync()
    {
        // Must be paired with the unsubscribe in Dispose, or Estacao would keep calling into a
        // disposed component.
        Est.MudouEspaco += AoMudar;

        // Capacidade e troca andam juntas agora: o contador de licencas aqui e a mesma
        // verdade do servidor que passa a valer quando o espaco novo entrar, nao o do espaco antigo.
        _ = Lic.ConsultarAsync();

        // Started before the send below so the list load and the upload run at the same time; it
        // is awaited last, so an exception from it surfaces from initialization.
        var lista = RecarregarAsync();

        // Vindo da propria tela: ir embora com o que nao subiu ainda dispara o envio, como a
        // troca disparada daqui sempre fez — o que estava guardado neste computador nao tem
        // de ser deixado para tras pela navegacao.
        if (!Est.EspacoObrigatorio && Est.PendenciasTroca != 0)
            await EnviarAsync();

        await lista;
    }

    /// <summary>
    /// The event may be raised outside the renderer's context, so InvokeAsync moves the redraw onto
    /// it; the _vivo check and the swallowed exception cover a raise that lands after disposal. The
    /// returned task is not awaited.
    /// </summary>
    void AoMudar() => InvokeAsync(() =>
    {
        if (!_vivo) return;
        try { StateHasChanged(); } catch { }
    });

    public void Dispose()
    {
        // Cleared before unsubscribing, so a callback already queued through InvokeAsync finds it
        // false and skips the redraw.
        _vivo = false;
        Est.MudouEspaco -= AoMudar;
    }

    // Unico foco calculado, dado de uma vez que a troca aparece — nunca entre fora e o botao
    // principal pegando o foco de quem ja olha a confirmacao aberta.
    protected override async Task OnAfterRenderAsync(bool primeiro)
    {
        // The flag is reset before the await, so later renders while the confirmation stays open
        // never pull focus back to Cancel.
        if (_focarCancelar && _confirmar is not null)
        {
            _focarCancelar = false;
            try { await _cancelarRef.FocusAsync(); }
            catch { /* o elemento pode ter saido da tela neste mesmo instante */ }
        }
    }

    /// <summary>
    /// Every handler redraws through this so that work finishing after disposal does not touch the
    /// renderer.
    /// </summary>
    void Redesenhar() { if (_vivo) StateHasChanged(); }

    async Task RecarregarAsync()
    {
        // An exception from CarregarEspacosAsync still resets the flag in finally and then
        // propagates to the caller; failures the screen shows come from Est.ErroEspacos.
        _carregando = true;
        Redesenhar();
        try
        {
            await Est.CarregarEspacosAsync();
        }
        finally
        {
            _carregando = false;
            // A lista nova pode ser outra instancia das mesmas linhas: a escolha segue valendo
            // pelo Id, nao pela referencia da linha guardada.
            if (_escolhido is not null)
                _escolhido = Est.Espacos.FirstOrDefault(x => x.Id == _escolhido.Id);
            Redesenhar();
        }
    }

    async Task EnviarAsync()
    {
        // A re-entry guard: a send already running makes further calls return at once, including
        // the automatic one from initialization.
        if (_enviando) return;
        _enviando = true;
        _motivoFila = null;
        // Clears the general error as well, so only the queue reason describes this attempt.
        _erro = null;
        Redesenhar();

        try
        {
            // The returned string is the reason the queue did not finish; an exception message is
            // shown in the same place instead of escaping the handler.
            _motivoFila = await Est.EnviarPendenciasAsync();
        }
        catch (Exception ex)
        {
            _motivoFila = ex.Message;
        }
        finally
        {
            _enviando = false;
            Redesenhar();
        }
    }

    static string Descricao(Estacao.Espaco e)
    {
        // A propria contagem do servidor te mostra, antes de trocar, o tamanho do espaco em
        // que vai cair, sem abrir Avisos e Anuncios primeiro.
        var sufixo = e.Avisos >= 0 && e.Anuncios >= 0
            ? $" · {e.Avisos} {(e.Avisos == 1 ? "aviso" : "avisos")} · {e.Anuncios} {(e.Anuncios == 1 ? "anúncio" : "anúncios")}"
            : "";

        string texto;
        // The order is: who holds the space, then the last-use time, then the counts, then the
        // inactive note. For example, a row held by an unnamed computer with 2 notices, 1 ad and
        // Ativo false reads "em uso por outro computador · visto em … · 2 avisos · 1 anúncio ·
        // inativo (fora do limite do plano)".
        if (e.ComputadorEste)
            texto = "este computador";
        else if (e.Ocupado)
            texto = "em uso por "
                  + (string.IsNullOrWhiteSpace(e.ComputadorNome) ? "outro computador" : e.ComputadorNome)
                  + (e.ComputadorUltimoUso is not null
                        ? " · visto em " + e.ComputadorUltimoUso.Value.ToString("dd/MM/yyyy HH:mm")
                        : "");
        else
            texto = "livre — nenhum computador";

        texto += sufixo;
        if (!e.Ativo) texto += " · inativo (fora do limite do plano)";
        return texto;
    }

    /// <summary>
    /// Selecting only marks the row and clears the error; the server is contacted when the "Usar"
    /// button is clicked.
    /// </summary>
    void Escolher(Estacao.Espaco e) { _escolhido = e; _erro = null; }

    // O espaco em uso por OUTRO computador pede uma segunda confirmacao honesta antes de ser
    // assumido. Desta vez a tela nao volta sozinha: o clique para ou prossegue, nunca os dois.
    async Task EntrarAsync()
    {
        // A space the list already marks as held by another computer opens the confirmation
        // locally without calling the server; otherwise it links without taking over.
        if (_escolhido is null || _ocupado) return;

        if (_escolhido.OcupadoPorOutro)
        {
            _confirmar = new Confirmar
            {
                Espaco = _escolhido,
                Ocupante = _escolhido.ComputadorNome,
            };
            _focarCancelar = true;
            _erro = null;
            return;
        }

        await VincularAsync(_escolhido, assumir: false);
    }

    async Task AssumirAsync()
    {
        // Runs only from the confirmation, always asking the server to take the space over from
        // its current holder.
        if (_confirmar is null || _ocupado) return;
        await VincularAsync(_confirmar.Espaco, assumir: true);
    }

    void CancelarConfirmacao()
    {
        // Returns to the list without clearing _escolhido, so the same row stays marked.
        _confirmar = null;
        _erro = null;
    }

    async Task VincularAsync(Estacao.Espaco e, bool assumir)
    {
        // Outcomes: on Ok the confirmation closes and nothing reloads; when the server reports the
        // space held and this was not a takeover, the confirmation opens with the server's
        // occupant and message; any other refusal shows its message and reloads; an exception
        // shows an error without reloading. The early returns still run finally.
        _ocupado = true;
        _erro = null;
        Redesenhar();

        var recarregar = false;

        try
        {
            var r = await Est.VincularAsync(e, assumir);

            if (r.Ok)
            {
                _confirmar = null;
                return;
            }

            if (r.Ocupado && !assumir)
            {
                _confirmar = new Confirmar { Espaco = e, Ocupante = r.Ocupante, Mensagem = r.Mensagem };
                _focarCancelar = true;
                recarregar = true;
                return;
            }

            _confirmar = null;
            _erro = r.Mensagem;
            recarregar = true;
        }
        catch (Exception ex)
        {
            _confirmar = null;
            _erro = "Não foi possível concluir a escolha: " + ex.Message;
        }
        finally
        {
            _ocupado = false;
            Redesenhar();
        }

        // So recarrega o fundo se outra confirmacao nao tomou a tela logo em seguida.
        if (recarregar && _vivo && _confirmar is null)
            await RecarregarAsync();
    }

    async Task CriarAsync()
    {
        // The name is sent as typed, without trimming here; the blank check matches the button's
        // disabled rule.
        if (_ocupado || string.IsNullOrWhiteSpace(_nomeNovo)) return;

        _ocupado = true;
        _erro = null;
        // Any open takeover confirmation is dropped, because creating a space replaces that flow.
        _confirmar = null;
        Redesenhar();

        var recarregar = false;

        try
        {
            var r = await Est.CriarAsync(_nomeNovo!);

            // On success only _ocupado is reset and the screen redraws; a refusal shows the
            // server's message and reloads the list, while an exception shows an error and does
            // not reload.
            if (r.Ok) return;

            _erro = r.Mensagem;
            recarregar = true;
        }
        catch (Exception ex)
        {
            _erro = "Não foi possível criar o espaço: " + ex.Message;
        }
        finally
        {
            _ocupado = false;
            Redesenhar();
        }

        if (recarregar && _vivo)
            await RecarregarAsync();
    }

    void Voltar()
    {
        // The same guard as the disabled button, in case a click arrives while a call is still
        // running.
        if (_ocupado) return;
        Est.FecharTroca();
    }

    async Task SairAsync()
    {
        // On success nothing else happens here; a failure leaves the user on this screen with the
        // exception message.
        if (_ocupado) return;
        _ocupado = true;
        _erro = null;
        Redesenhar();

        try
        {
            await Auth.SairAsync("usuario");
        }
        catch (Exception ex)
        {
            _erro = "Não foi possível sair agora: " + ex.Message;
        }
        finally
        {
            _ocupado = false;
            Redesenhar();
        }
    }

    /// <summary>
    /// Snapshot of the space awaiting takeover and who holds it; Mensagem is filled only from the
    /// server's refusal, so the path from the list leaves it empty and hides that paragraph.
    /// </summary>
    sealed class Confirmar
    {
        public Estacao.Espaco Espaco = null!;
        public string Ocupante = "";
        public string Mensagem = "";
    }
}
