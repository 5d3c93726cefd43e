/*
 * Lets the user pick where a record's audio comes from (the account default voice, an AI voice, or
 * an imported audio file) and hands each choice back to the parent through the matching Changed
 * callbacks. The parent is the one that stores the choice. Every render re-reads the plan
 * permission from the injected license, and license change events trigger a re-render. When a
 * change is refused, the select element is rebuilt under a new key so it shows the current Fonte
 * again. Switching to an AI voice goes through the voice catalog modal. Leaving a chosen AI voice,
 * or leaving a file the plan no longer allows, goes through the confirmation dialog first. Async
 * handlers check `_vivo` and the captured session before writing state, because the component may
 * be disposed or the session swapped while they await.
 */
using Microsoft.AspNetCore.Components;
using SIA3.Services;

namespace SIA3.Components;

/// <summary>Escolha da fonte de áudio de um registro: voz padrão da conta, uma Voz AI ou um arquivo de áudio
/// importado. Quem usa o componente recebe a Fonte/VozId de volta e é responsável por gravar na entidade.</summary>
public class FonteAudioPicker : ComponentBase, IDisposable
{
    /// <summary>
    /// True while an import is running; it disables both the import and replace buttons, and
    /// ImportarArquivo returns at once if it is already set.
    /// </summary>
    private bool importando;
    /// <summary>
    /// Keeps the preview button disabled while playback is awaited, so the same file cannot be
    /// started twice.
    /// </summary>
    private bool tocandoPrevia;
    /// <summary>
    /// Guards ConferirPlanoAsync against running twice and switches the check button to its
    /// hourglass state.
    /// </summary>
    private bool conferindoPlano;
    /// <summary>
    /// Used as the key of the select element. Each increment makes Blazor discard the old select
    /// and build a new one from Fonte, which undoes a choice the user made in the browser that the
    /// code refused.
    /// </summary>
    private int versaoSelect;
    /// <summary>
    /// Captured by reference during render, so it is null until the first render finishes; the
    /// handlers treat null as "cannot ask" and refuse the change.
    /// </summary>
    private Confirmacao confirmar;
    /// <summary>
    /// Captured like `confirmar`; MudaFonte refuses to switch to an AI voice while this is null.
    /// </summary>
    private VozCatalogoModal catalogo;
    /// <summary>
    /// Two-way bound to the catalog modal's Visivel, so the modal can close itself and write false
    /// back here.
    /// </summary>
    private bool modalVisivel;
    /// <summary>
    /// True while a source-change confirmation is open; a second change made in the meantime is
    /// rejected instead of opening a second dialog.
    /// </summary>
    private bool perguntandoTroca;

    /// <summary>
    /// Builds the select, then a block of details for the current Fonte, then the confirmation
    /// dialog and the catalog modal, which are always present so their references get captured.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Evaluated once per render, so the disabled states, labels and lock notices below all
        // agree with each other within a single render.
        var __perm = AudioImport.PermissaoDoPlano(Lic);
        __builder.AddMarkupContent(0, "<label class=\"fld-l\">Voz / fonte do áudio</label>\n");
        __builder.OpenElement(1, "select");
        __builder.AddAttribute(2, "class", "fld");
        __builder.AddAttribute(3, "value", Fonte);
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(4, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, MudaFonte));
        // The key is set on the select itself, so a bump of versaoSelect replaces only this
        // element and its options.
        __builder.SetKey(versaoSelect);
        __builder.OpenElement(5, "option");
        __builder.AddAttribute(6, "value", "padrao");
        __builder.AddMarkupContent(7, "Voz padrão — ");
        __builder.AddContent(8, Player.DescricaoVozPadrao());
        __builder.CloseElement();
        __builder.AddMarkupContent(9, "\n    ");
        __builder.OpenElement(10, "option");
        __builder.AddAttribute(11, "value", "eleven");
        // The AI voice option stays enabled when it is already the current source; otherwise a
        // select showing an unavailable current value would look wrong.
        __builder.AddAttribute(12, "disabled", !PodeEscolherVozAi());
        __builder.AddContent(13, RotuloOpcaoVozAi());
        __builder.CloseElement();
        __builder.AddMarkupContent(14, "\n    ");
        __builder.OpenElement(15, "option");
        __builder.AddAttribute(16, "value", "arquivo");
        // Same rule for files: disabled only when the plan forbids it and the record is not
        // already using a file.
        __builder.AddAttribute(17, "disabled", !PodeEscolherArquivo(__perm));
        __builder.AddContent(18, RotuloOpcaoArquivo(__perm));
        __builder.CloseElement();
        __builder.CloseElement();
        // Shows the lock notice and the manual plan check when the plan blocks files and the
        // record currently uses some other source. With Fonte "arquivo", the fuller notice further
        // down takes over.
        if ((Fonte != "arquivo" && !__perm.Pode))
        {
            __builder.OpenElement(19, "div");
            __builder.AddAttribute(20, "class", "muted");
            __builder.AddAttribute(21, "style", "font-size:11px;margin-top:6px;line-height:1.5");
            __builder.AddMarkupContent(22, "<i class=\"bi bi-lock\"></i> Arquivo de áudio: ");
            __builder.AddContent(23, __perm.Motivo);
            // A non-empty AudioArquivo while Fonte is not "arquivo" means the user has just
            // switched away from a stored file that the plan would not let them pick again.
            if (!string.IsNullOrEmpty(AudioArquivo))
            {
                __builder.AddMarkupContent(24, "<span> Este registro tem um arquivo de áudio guardado que o plano atual não deixa voltar a usar. Se você trocou a fonte agora sem querer, não salve: cancele a edição (o X no alto do formulário) e o registro fica como estava.</span>");
            }

            __builder.CloseElement();
            __builder.AddMarkupContent(25, "\n    ");
            __builder.OpenElement(26, "div");
            __builder.AddAttribute(27, "style", "display:flex;align-items:center;gap:8px;margin-top:6px;flex-wrap:wrap");
            __builder.OpenElement(28, "button");
            __builder.AddAttribute(29, "type", "button");
            __builder.AddAttribute(30, "class", "act ghost");
            __builder.AddAttribute(31, "style", "padding:4px 10px;font-size:12px");
            // The same plan-check button appears again in the file branch; both call
            // ConferirPlanoAsync and share `conferindoPlano` and `msgConferir`.
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(32, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ConferirPlanoAsync));
            __builder.AddAttribute(33, "disabled", conferindoPlano);
            __builder.OpenElement(34, "i");
            __builder.AddAttribute(35, "class", "bi " + (conferindoPlano ? "bi-hourglass-split" : "bi-arrow-clockwise"));
            __builder.CloseElement();
            __builder.AddMarkupContent(36, "\n            ");
            __builder.AddContent(37, conferindoPlano ? "Conferindo…" : "Já mudei de plano — conferir agora");
            __builder.CloseElement();
            if (!string.IsNullOrEmpty(msgConferir))
            {
                __builder.OpenElement(38, "span");
                __builder.AddAttribute(39, "class", "muted");
                __builder.AddAttribute(40, "style", "font-size:11px");
                __builder.AddContent(41, msgConferir);
                __builder.CloseElement();
            }

            __builder.CloseElement();
        }

        // Fonte is compared against the literal values "padrao", "eleven" and "arquivo". Any other
        // value renders only the select and the dialogs.
        if (Fonte == "padrao")
        {
            __builder.AddMarkupContent(42, "<div class=\"muted\" style=\"font-size:11px;margin-top:6px\"><i class=\"bi bi-link-45deg\"></i> Este registro acompanha a voz padrão da conta. Se ela mudar,\n        este áudio muda junto.\n    </div>");
            if (!string.IsNullOrWhiteSpace(TextoEstimativa))
            {
                var __t = TextoEstimativa.Trim();
                // The part count is only shown when Player reports the Google voice, with pieces
                // of up to 180 characters. If DividirTextoTts returns 3 pieces, the note reads "em
                // 3 partes"; with any other voice, or a single piece, it stays empty.
                var __p = Player.VozGoogleEmUso ? AudioPlayer.DividirTextoTts(__t, 180).Count : 1;
                __builder.OpenElement(43, "div");
                __builder.AddAttribute(44, "class", "muted");
                __builder.AddAttribute(45, "style", "font-size:11px;margin-top:6px");
                __builder.AddMarkupContent(46, "\n            Texto: ");
                __builder.OpenElement(47, "b");
                __builder.AddContent(48, __t.Length);
                __builder.AddContent(49, " caracteres");
                __builder.CloseElement();
                // The second branch is an empty string, so nothing is appended when the text fits
                // in one part.
                __builder.AddContent(50, __p > 1
                    ? $" · vai ser falado em {__p} partes, uma logo depois da outra"
                    : "");
                __builder.CloseElement();
            }
        }
        else if (Fonte == "eleven")
        {
            __builder.OpenElement(51, "div");
            __builder.AddAttribute(52, "style", "display:flex;align-items:center;gap:10px;margin-top:8px;flex-wrap:wrap");
            if (!string.IsNullOrEmpty(VozId))
            {
                __builder.OpenElement(53, "span");
                __builder.AddAttribute(54, "style", "background:rgba(80,140,255,.15);border:1px solid rgba(80,140,255,.4);border-radius:14px;padding:4px 12px;font-size:12px");
                __builder.AddMarkupContent(55, "<i class=\"bi bi-stars\"></i> Voz AI · ");
                __builder.AddContent(56, string.IsNullOrEmpty(VozNome) ? "voz escolhida" : VozNome);
                __builder.CloseElement();
            }
            else
            {
                __builder.AddMarkupContent(57, "<span class=\"muted\" style=\"font-size:12px\">Nenhuma Voz AI escolhida</span>");
            }

            // Only a license with AI voices enabled offers the button to choose or change the
            // voice. A record that kept a voice from a plan without AI voices shows the chip
            // without this button.
            if (Lic.AiVoiceEnabled.GetValueOrDefault())
            {
                __builder.OpenElement(58, "button");
                __builder.AddAttribute(59, "type", "button");
                __builder.AddAttribute(60, "class", "act ghost");
                __builder.AddAttribute(61, "style", "padding:4px 10px;font-size:12px");
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(62, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, AbrirCatalogo));
                __builder.AddMarkupContent(63, "<i class=\"bi bi-arrow-repeat\"></i> ");
                __builder.AddContent(64, string.IsNullOrEmpty(VozId) ? "Escolher voz" : "Trocar voz");
                __builder.CloseElement();
            }

            __builder.CloseElement();
            // Usage is shown only when AI voices are on and the quota is positive; this also keeps
            // the percentage from dividing by zero.
            if (Lic.AiVoiceEnabled.GetValueOrDefault() && Lic.AiVoiceQuota > 0)
            {
                __builder.OpenElement(65, "div");
                __builder.AddAttribute(66, "class", "muted");
                __builder.AddAttribute(67, "style", "font-size:11px;margin-top:6px;line-height:1.5");
                __builder.AddMarkupContent(68, "<i class=\"bi bi-bar-chart\"></i>\n            Uso mensal: ");
                __builder.OpenElement(69, "b");
                __builder.AddContent(70, FormatarNumero(Lic.AiVoiceUsed));
                __builder.CloseElement();
                __builder.AddContent(71, " de ");
                __builder.OpenElement(72, "b");
                __builder.AddContent(73, FormatarNumero(Lic.AiVoiceQuota));
                __builder.CloseElement();
                __builder.AddMarkupContent(74, " caracteres\n            (");
                __builder.AddContent(75, quotaPercentual);
                __builder.AddMarkupContent(76, "%).\n        ");
                __builder.CloseElement();
            }

            // Two texts explain what happens with a chosen voice: it is regenerated with the
            // license active, and it falls back to the default voice without it.
            if (!string.IsNullOrEmpty(VozId))
            {
                __builder.OpenElement(77, "div");
                __builder.AddAttribute(78, "class", "muted");
                __builder.AddAttribute(79, "style", "font-size:11px;margin-top:6px;line-height:1.5");
                __builder.AddMarkupContent(80, "<i class=\"bi bi-pin-angle\"></i>");
                if (Lic.AiVoiceEnabled.GetValueOrDefault())
                {
                    __builder.AddMarkupContent(81, "Este registro fala com a Voz AI escolhida. Se o texto for alterado, um novo áudio é gerado automaticamente.");
                }
                else
                {
                    __builder.AddMarkupContent(82, "Este registro usa uma Voz AI escolhida numa versão anterior do SIA e continua tocando o áudio que já tem nessa voz. Se o texto for alterado, o texto novo sai com a ");
                    __builder.AddMarkupContent(83, "<b>voz padrão</b>.");
                }

                __builder.AddMarkupContent(84, "            Trocar para outra fonte não tem volta nesta edição.\n        ");
                __builder.CloseElement();
            }
            else if (!Lic.AiVoiceEnabled.GetValueOrDefault())
            {
                // AI source with no voice chosen and no AI license: an error-styled notice telling
                // the user to switch to the default voice in order to save.
                __builder.AddMarkupContent(85, "<div class=\"form-erro\" style=\"margin-top:8px\"><i class=\"bi bi-info-circle\"></i>\n            <span>\n                Este registro está marcado com Voz AI, mas sem voz escolhida: ele fala com a <b>voz padrão</b>.\n                Vozes AI fazem parte dos planos Pro e Pro Max — para salvar, troque a fonte para a voz padrão.\n            </span></div>");
            }
        }
        else if (Fonte == "arquivo")
        {
            __builder.OpenElement(86, "div");
            __builder.AddAttribute(87, "style", "margin-top:8px");
            // With no file, only the import button is shown; once a file is set, the row with
            // name, duration, preview, replace and remove appears instead.
            if (string.IsNullOrEmpty(AudioArquivo))
            {
                __builder.OpenElement(88, "button");
                __builder.AddAttribute(89, "type", "button");
                __builder.AddAttribute(90, "class", "act ghost");
                __builder.AddAttribute(91, "style", "width:100%");
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(92, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ImportarArquivo));
                __builder.AddAttribute(93, "disabled", (importando || !__perm.Pode));
                __builder.OpenElement(94, "i");
                __builder.AddAttribute(95, "class", "bi " + (importando ? "bi-hourglass-split" : (__perm.Pode ? "bi-file-earmark-music" : "bi-lock")));
                __builder.CloseElement();
                __builder.AddMarkupContent(96, "\n                ");
                __builder.AddContent(97, importando ? "Importando…" : "Importar arquivo de áudio…");
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(98, "div");
                __builder.AddAttribute(99, "style", "display:flex;align-items:center;gap:8px;border:1px solid rgba(128,128,140,.35);border-radius:8px;padding:8px 10px");
                __builder.AddMarkupContent(100, "<i class=\"bi bi-file-earmark-music\" style=\"font-size:18px\"></i>\n                ");
                __builder.OpenElement(101, "div");
                __builder.AddAttribute(102, "style", "flex:1;min-width:0");
                __builder.OpenElement(103, "div");
                __builder.AddAttribute(104, "style", "font-size:13px;overflow:hidden;text-overflow:ellipsis;white-space:nowrap");
                // Shows the original file name when VozNome holds one, otherwise the internal file
                // name.
                __builder.AddContent(105, string.IsNullOrEmpty(VozNome) ? AudioArquivo : VozNome);
                __builder.CloseElement();
                __builder.AddMarkupContent(106, "\n                    ");
                __builder.OpenElement(107, "div");
                __builder.AddAttribute(108, "class", "muted");
                __builder.AddAttribute(109, "style", "font-size:11px");
                __builder.AddMarkupContent(110, "Duração: ");
                // Reuses the duration captured at import time when the same file is still shown;
                // any other file name goes through DuracaoLabel on each render.
                __builder.AddContent(111, AudioArquivo == arquivoDuracaoCache ? duracaoCache : AudioImport.DuracaoLabel(AudioArquivo));
                __builder.AddMarkupContent(112, " · cópia interna do SIA");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(113, "\n                ");
                __builder.OpenElement(114, "button");
                __builder.AddAttribute(115, "type", "button");
                __builder.AddAttribute(116, "class", "ico");
                __builder.AddAttribute(117, "title", "Ouvir prévia");
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(118, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, PreviaArquivo));
                __builder.AddAttribute(119, "disabled", tocandoPrevia);
                __builder.AddMarkupContent(120, "<i class=\"bi bi-play-fill\"></i>");
                __builder.CloseElement();
                __builder.AddMarkupContent(121, "\n                ");
                __builder.OpenElement(122, "button");
                __builder.AddAttribute(123, "type", "button");
                __builder.AddAttribute(124, "class", "ico");
                __builder.AddAttribute(125, "title", (__perm.Pode ? "Substituir arquivo" : "Substituir arquivo — indisponível sem áudio anexado no plano"));
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(126, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ImportarArquivo));
                // Replacing needs the plan permission, like importing. The remove button below is
                // never disabled, so deletion stays possible under any plan.
                __builder.AddAttribute(127, "disabled", (importando || !__perm.Pode));
                __builder.OpenElement(128, "i");
                __builder.AddAttribute(129, "class", "bi " + (__perm.Pode ? "bi-arrow-repeat" : "bi-lock"));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(130, "\n                ");
                __builder.OpenElement(131, "button");
                __builder.AddAttribute(132, "type", "button");
                __builder.AddAttribute(133, "class", "ico danger");
                __builder.AddAttribute(134, "title", "Remover");
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(135, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RemoverArquivo));
                __builder.AddMarkupContent(136, "<i class=\"bi bi-trash\"></i>");
                __builder.CloseElement();
                __builder.CloseElement();
            }

            // File source with the plan not allowing files: explains the lock and offers the
            // manual plan check, with wording that depends on whether the plan has been confirmed.
            if (!__perm.Pode)
            {
                __builder.OpenElement(137, "div");
                // Error styling when no file is present, because the record then cannot be kept as
                // it is; only muted styling when an existing file keeps playing.
                __builder.AddAttribute(138, "class", (string.IsNullOrEmpty(AudioArquivo) ? "form-erro" : "muted"));
                __builder.AddAttribute(139, "style", "margin-top:8px;font-size:12px;line-height:1.5");
                __builder.AddMarkupContent(140, "<i class=\"bi bi-lock\"></i>\n                ");
                __builder.OpenElement(141, "span");
                if (string.IsNullOrEmpty(AudioArquivo))
                {
                    __builder.AddMarkupContent(142, "\n                            O arquivo de áudio deste registro não está neste computador — o arquivo anexado fica só no\n                            computador onde foi anexado —, e aqui ele fala o texto com a voz padrão.\n                            ");
                    // `Confirmada` separates "the plan says no" from "the server has not answered
                    // yet", and each sentence is worded for one of these two cases.
                    __builder.AddContent(143, __perm.Confirmada ? "No plano atual" : "Enquanto o servidor não confirmar o plano,");
                    __builder.AddMarkupContent(144, "\n                            não dá para anexar arquivo nem ");
                    __builder.AddMarkupContent(145, "<b>alterar este registro</b> enquanto ele usar arquivo.\n                            A única alteração aceita é trocar a fonte de áudio, e ela vale para ");
                    __builder.AddMarkupContent(146, "<b>todos os computadores</b>\n                            deste registro: o computador que tem o arquivo deixa de tocá-lo e\n                            ");
                    __builder.AddContent(147, __perm.Confirmada ? "no plano atual não dá para voltar." : "não dá para voltar sem essa confirmação.");
                    __builder.AddMarkupContent(148, "\n                            Para não mudar nada, cancele a edição (o X no alto do formulário).\n                        ");
                }
                else
                {
                    __builder.AddMarkupContent(149, "\n                            Este registro usa um arquivo anexado e continua tocando como está gravado.\n                            ");
                    __builder.AddContent(150, __perm.Confirmada ? "No plano atual ele" : "Enquanto o servidor não confirmar o plano, ele");
                    __builder.AddMarkupContent(151, "\n                            ");
                    __builder.AddMarkupContent(152, "<b>não pode ser alterado</b> enquanto usar o arquivo — nem o texto, os dias ou o horário —, e o\n                            arquivo não pode ser substituído: o servidor não aceita a alteração. Para mantê-lo tocando,\n                            cancele a edição (o X no alto do formulário). Excluir e trocar para outra fonte de áudio\n                            continuam valendo.\n                        ");
                }

                // The permission's own reason is appended after the fixed explanation inside the
                // same span.
                __builder.AddContent(153, __perm.Motivo);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(154, "\n            ");
                __builder.OpenElement(155, "div");
                __builder.AddAttribute(156, "style", "display:flex;align-items:center;gap:8px;margin-top:6px;flex-wrap:wrap");
                __builder.OpenElement(157, "button");
                __builder.AddAttribute(158, "type", "button");
                __builder.AddAttribute(159, "class", "act ghost");
                __builder.AddAttribute(160, "style", "padding:4px 10px;font-size:12px");
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(161, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ConferirPlanoAsync));
                __builder.AddAttribute(162, "disabled", conferindoPlano);
                __builder.OpenElement(163, "i");
                __builder.AddAttribute(164, "class", "bi " + (conferindoPlano ? "bi-hourglass-split" : "bi-arrow-clockwise"));
                __builder.CloseElement();
                __builder.AddMarkupContent(165, "\n                    ");
                __builder.AddContent(166, conferindoPlano ? "Conferindo…" : "Já mudei de plano — conferir agora");
                __builder.CloseElement();
                if (!string.IsNullOrEmpty(msgConferir))
                {
                    __builder.OpenElement(167, "span");
                    __builder.AddAttribute(168, "class", "muted");
                    __builder.AddAttribute(169, "style", "font-size:11px");
                    __builder.AddContent(170, msgConferir);
                    __builder.CloseElement();
                }

                __builder.CloseElement();
            }

            // Import and preview failures land in `erroArquivo`, which is shown only inside the
            // file branch.
            if (!string.IsNullOrEmpty(erroArquivo))
            {
                __builder.OpenElement(171, "div");
                __builder.AddAttribute(172, "class", "form-erro");
                __builder.AddAttribute(173, "style", "margin-top:8px");
                __builder.AddMarkupContent(174, "<i class=\"bi bi-exclamation-circle\"></i> ");
                __builder.AddContent(175, erroArquivo);
                __builder.CloseElement();
            }

            __builder.CloseElement();
        }

        // The dialog is rendered without parameters; MudaFonte and RemoverArquivo drive it through
        // PerguntarAsync.
        __builder.OpenComponent<SIA3.Components.Confirmacao>(176);
        __builder.AddComponentReferenceCapture(177, __value => {
                confirmar = (SIA3.Components.Confirmacao)__value;
        }
        );
        __builder.CloseComponent();
        __builder.AddMarkupContent(178, "\n");
        // The currently selected voice id is passed in, and the choice comes back through
        // VozEscolhida; the modal only opens when `modalVisivel` becomes true.
        __builder.OpenComponent<SIA3.Components.VozCatalogoModal>(179);
        __builder.AddComponentParameter(180, "VozSelecionadaId", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(VozId));
        __builder.AddComponentParameter(181, "OnEscolhida", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<SIA3.Services.VozSia>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<SIA3.Services.VozSia>(this, VozEscolhida)));
        __builder.AddComponentParameter(182, "Visivel", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(modalVisivel));
        // The callback writes the new visibility into `modalVisivel`, which is what lets the modal
        // close itself.
        __builder.AddComponentParameter(183, "VisivelChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Boolean>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Boolean>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => modalVisivel = __value, modalVisivel))));
        __builder.AddComponentReferenceCapture(184, __value => {
                         catalogo = (SIA3.Components.VozCatalogoModal)__value;
        }
        );
        __builder.CloseComponent();
    }

    /// <summary>
    /// The four Changed callbacks are how each bound value reaches the parent; the local property
    /// is also set first, so this component re-renders correctly before the parent passes the value
    /// back.
    /// </summary>
    [Parameter]
    public EventCallback<string> FonteChanged { get; set; }

    [Parameter]
    public EventCallback<string> VozIdChanged { get; set; }

    [Parameter]
    public EventCallback<string> VozNomeChanged { get; set; }

    [Parameter]
    public EventCallback<string> AudioArquivoChanged { get; set; }

    /// <summary>
    /// Expected values are "padrao", "eleven" and "arquivo"; MudaFonte also treats a null select
    /// value as "padrao".
    /// </summary>
    [Parameter]
    public string Fonte { get; set; } = "padrao";

    [Parameter]
    public string VozId { get; set; } = "";

    [Parameter]
    public string VozNome { get; set; } = "";

    [Parameter]
    public string AudioArquivo { get; set; } = "";

    /// <summary>
    /// Only read for the character count and the part estimate under the default voice; it is
    /// trimmed before counting.
    /// </summary>
    [Parameter]
    public string TextoEstimativa { get; set; } = "";

    [Inject]
    private SiaVoz Voz { get; set; }

    /// <summary>
    /// Source of AI voice flags and quota and input to AudioImport.PermissaoDoPlano; its Mudou
    /// event drives re-renders.
    /// </summary>
    [Inject]
    private Licenca Lic { get; set; }

    [Inject]
    private AudioPlayer Player { get; set; }

    // estado do picker de arquivo
    private string erroArquivo = "";

    /// <summary>
    /// Holds the internal file name whose duration is stored in `duracaoCache`, so the cached
    /// duration is used only while AudioArquivo still matches it.
    /// </summary>
    private string arquivoDuracaoCache = "";
    private string duracaoCache = ""; // duração lida do arquivo em cache
    private string msgConferir = ""; // resultado da checagem manual do plano

    /// <summary>
    /// Rounded usage percentage capped at 100, and 0 when no quota is set. For example, 1,500 of
    /// 10,000 gives 15, and 12,000 of 10,000 gives 120, which is shown as 100.
    /// </summary>
    private int quotaPercentual =>
        Lic.AiVoiceQuota <= 0
            ? 0
            : Math.Min(100, (int)Math.Round((double)Lic.AiVoiceUsed / Lic.AiVoiceQuota * 100));

    /// <summary>
    /// Subscribes to license changes; Dispose removes the same handler.
    /// </summary>
    protected override void OnInitialized()
    {
        Lic.Mudou += AoMudarLicenca;
    }

    /// <summary>
    /// Cleared on disposal; every continuation after an await checks it before touching state or
    /// calling StateHasChanged.
    /// </summary>
    private bool _vivo = true;
    public void Dispose()
    {
        // The flag is cleared through AplicarSeAtual with a freshly captured session. If that call
        // reports false, the flag is cleared directly, so disposal always ends with `_vivo` false
        // whichever path ran.
        bool sessaoTrocou = !SessaoLocal.AplicarSeAtual(
            SessaoLocal.Capturar(),
            () => _vivo = false
        );
        if (sessaoTrocou)
            _vivo = false;
        // Without this, the license would keep a reference to the disposed component and call it
        // on the next change.
        Lic.Mudou -= AoMudarLicenca;
    }
    private void AoMudarLicenca()
    {
        // The license event may fire outside the renderer's context, so the re-render is
        // dispatched through InvokeAsync.
        InvokeAsync(() =>
        {
            if (!_vivo)
                return;

            // A render request that races with disposal is discarded instead of surfacing as an
            // error.
            try { StateHasChanged(); } catch { }
        });
    }

    /// <summary>
    /// The current file source stays selectable even without permission, matching the option's
    /// disabled state.
    /// </summary>
    private bool PodeEscolherArquivo(PermissaoAnexo p) => p.Pode || Fonte == "arquivo";

    /// <summary>
    /// A suffix appears only when the option is disabled: "not included" once the plan is
    /// confirmed, "waiting for confirmation" otherwise.
    /// </summary>
    private string RotuloOpcaoArquivo(PermissaoAnexo p) =>
        "Arquivo de áudio (MP3, WAV…)"
        + (PodeEscolherArquivo(p) ? ""
            : p.Confirmada ? " — não incluído no seu plano"
            : " — aguardando confirmar o plano");

    /// <summary>
    /// With an AI voice already active, the option shows the voice name; otherwise the label
    /// advertises availability or the plans that include it.
    /// </summary>
    private string RotuloOpcaoVozAi()
    {
        if (Fonte == "eleven")
            return "Voz AI" + (string.IsNullOrEmpty(VozNome) ? "" : " · " + VozNome);

        return Lic.AiVoiceEnabled.GetValueOrDefault()
            ? "Vozes AI"
            : "Vozes AI — Pro e Pro Max";
    }

    /// <summary>
    /// Mirrors the file rule: the current AI source stays selectable even when the license has AI
    /// voices off.
    /// </summary>
    private bool PodeEscolherVozAi() =>
        Fonte == "eleven"
        || Lic.AiVoiceEnabled.GetValueOrDefault();

    /// <summary>
    /// Decides whether a change made in the select is accepted. A refused change bumps versaoSelect
    /// so the select redraws with the old Fonte. An accepted change sets Fonte and notifies the
    /// parent, and both only happen at the end.
    /// </summary>
    private async Task MudaFonte(ChangeEventArgs e)
    {
        // A missing select value is treated as the default voice.
        var v = e.Value?.ToString() ?? "padrao";
        // Fonte is never set to "eleven" here; this only opens the catalog, and VozEscolhida makes
        // the switch once a voice is actually picked.
        if (v == "eleven" && Fonte != "eleven")
        {
            // Without AI voices in the license, or before the modal reference exists, the choice
            // is simply reverted.
            if (!Lic.AiVoiceEnabled.GetValueOrDefault() || catalogo == null)
            {
                versaoSelect++;
                return;
            }
            // O select volta à fonte atual; só vira Voz AI quando uma voz for escolhida
            versaoSelect++;
            // The select is reset first and the modal opened; closing the modal without choosing
            // leaves the previous source untouched.
            modalVisivel = true;
            return;
        }
        // Entering the file source needs plan permission; staying on it, or leaving it, is handled
        // further down.
        if (v == "arquivo" && Fonte != "arquivo")
        {
            var p = AudioImport.PermissaoDoPlano(Lic);
            if (!p.Pode)
            {
                versaoSelect++;
                return;
            }
        }

        // Leaving an AI source that has a voice chosen always asks first, whatever the plan,
        // because after saving the voice may not be choosable again.
        if (Fonte == "eleven" && v != "eleven" && !string.IsNullOrEmpty(VozId))
        {
            // Perder a voz AI é o problema mais provável de ser clicado sem querer
            // num seletor junto com nome, horário ou texto.
            if (perguntandoTroca || confirmar == null)
            {
                versaoSelect++;
                return;
            }

            // Fonte and VozId are recorded before the dialog, so a change pushed by the parent
            // during the await can be detected afterwards.
            var fonteAntes = Fonte;
            var vozAntes = VozId;
            // Set before awaiting and cleared in finally, so a failed or thrown dialog cannot
            // leave further changes blocked.
            perguntandoTroca = true;
            bool ok;
            try
            {
                ok = await confirmar.PerguntarAsync(
                    "Trocar a voz deste registro?",
                    "Este registro usa uma Voz AI. Depois de salvar com outra fonte, não dá para voltar para esta voz se o seu plano não incluir Vozes AI. A troca vale para todos os computadores deste registro. Para manter tudo como está, cancele.",
                    "Trocar");
            }
            catch
            {
                ok = false;
            }
            finally
            {
                perguntandoTroca = false;
            }

            // The change is dropped if the user cancelled, the component was disposed, or the
            // bound values changed while the dialog was open. The redraw is only requested while
            // the component is still alive.
            if (!ok || !_vivo || Fonte != fonteAntes || VozId != vozAntes)
            {
                versaoSelect++;
                if (_vivo)
                {
                    try { StateHasChanged(); } catch { }
                }
                return;
            }
        }

        // Leaving a file source asks for confirmation only when the plan does not allow files,
        // because only then is there no way back to the file.
        if (Fonte == "arquivo" && v != "arquivo")
        {
            var p = AudioImport.PermissaoDoPlano(Lic);
            if (!p.Pode)
            {
                if (perguntandoTroca || confirmar == null)
                {
                    versaoSelect++;
                    return;
                }

                // Same snapshot-and-recheck pattern as the AI branch, this time watching
                // AudioArquivo instead of VozId.
                var fonteAntes = Fonte;
                var arquivoAntes = AudioArquivo;
                perguntandoTroca = true;
                bool ok;
                try
                {
                    ok = await confirmar.PerguntarAsync(
                        "Trocar a fonte de áudio deste registro?",
                        "Este registro usa um arquivo de áudio anexado. "
                            + (p.Confirmada
                                ? "O plano atual não inclui áudio anexado: depois de salvar, não dá para voltar para o arquivo. "
                                : "Sem confirmar o plano com o servidor, não dá para voltar para o arquivo depois de salvar. ")
                            + "E a troca vale para todos os computadores deste registro: o computador onde o arquivo foi anexado deixa de tocá-lo e passa a usar a fonte escolhida. Para manter tudo como está, cancele.",
                        "Trocar");
                }
                catch
                {
                    ok = false;
                }
                finally
                {
                    perguntandoTroca = false;
                }

                // Rejects the change on cancel, disposal, or when Fonte or AudioArquivo changed
                // during the dialog, and restores the select.
                if (!ok || !_vivo || Fonte != fonteAntes || AudioArquivo != arquivoAntes)
                {
                    versaoSelect++;
                    if (_vivo)
                    {
                        try { StateHasChanged(); } catch { }
                    }
                    return;
                }
            }
        }

        // Reached only when no check refused the change; the local value is set before the parent
        // is told, so the next render already uses it.
        Fonte = v;
        await FonteChanged.InvokeAsync(v);
    }

    /// <summary>
    /// Called by the catalog modal with the chosen voice. It sets the voice id and name, then
    /// switches Fonte to "eleven", notifying the parent of each value in that order.
    /// </summary>
    private async Task VozEscolhida(VozSia v)
    {
        // A null voice or one without an id is ignored, which leaves the source and the current
        // voice unchanged.
        if (v == null || string.IsNullOrEmpty(v.Id)) return;
        VozId = v.Id;
        VozNome = v.Nome;
        await VozIdChanged.InvokeAsync(VozId);
        await VozNomeChanged.InvokeAsync(VozNome);
        // The source becomes "eleven" only here, after a voice exists, so an AI source is never
        // set with an empty voice id through this path.
        if (Fonte != "eleven")
        {
            Fonte = "eleven";
            await FonteChanged.InvokeAsync("eleven");
        }
        // The select was reset when the modal opened, so it is rebuilt again here to show
        // "eleven".
        versaoSelect++;
        if (_vivo)
        {
            try { StateHasChanged(); } catch { }
        }
    }

    /// <summary>
    /// Groups thousands with the Brazilian convention, so 12345 becomes "12.345".
    /// </summary>
    private static string FormatarNumero(int n) => n.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));

    /// <summary>
    /// Opens the catalog and starts a license query without awaiting it, so the modal opens right
    /// away. The result of that query is not observed here.
    /// </summary>
    private async Task AbrirCatalogo()
    {
        modalVisivel = true;
        _ = Lic.ConsultarAsync();
    }

    /// <summary>Repete a checagem do plano sob demanda. Útil depois de atualizar o plano
    /// com a conta já logada.</summary>
    private async Task ConferirPlanoAsync()
    {
        // A second click while a check is running does nothing.
        if (conferindoPlano)
            return;
        conferindoPlano = true;
        msgConferir = "";
        // Renders right away so the spinner and the cleared message show during the wait.
        StateHasChanged();
        try
        {
            // ConsultarAsync returns false when the server could not be reached, which selects the
            // "no answer" message below.
            var verificou = await Lic.ConsultarAsync();
            if (!_vivo)
                return;
            var p = AudioImport.PermissaoDoPlano(Lic);
            // A permission that now allows files clears the message, and the lock notices
            // disappear on the next render. Otherwise the message says whether the plan was
            // confirmed without files or is still unknown.
            msgConferir = !verificou
                ? "O servidor não respondeu agora. Confira a internet e tente de novo em instantes."
                : p.Pode ? ""
                : p.Confirmada
                    ? "Conferido agora com o servidor: o plano desta conta continua sem áudio anexado."
                    : "O servidor respondeu, mas ainda não informa se o plano inclui áudio anexado.";
        }
        catch
        {
            msgConferir = "Não foi possível conferir agora. Tente de novo em instantes.";
        }
        finally
        {
            // Runs even after the early return for a disposed component, but renders only while
            // the component is alive.
            conferindoPlano = false;
            if (_vivo)
                try { StateHasChanged(); } catch { }
        }
    }

    /// <summary>
    /// Imports an audio file chosen by the user into internal storage and binds it to the record.
    /// Each step after a wait is applied only if the captured session is still current and the
    /// component is alive.
    /// </summary>
    private async Task ImportarArquivo()
    {
        if (importando || !_vivo)
            return;
        // The session is captured before any wait; every later write goes through AplicarSeAtual
        // with this context, so results from an older session are not applied.
        var contextoOperacao = SessaoLocal.Capturar();

        erroArquivo = "";
        var p = AudioImport.PermissaoDoPlano(Lic);
        // Returns quietly when the plan blocks files, because the lock notice already explains
        // this.
        if (!p.Pode)
            return;
        // An empty result, treated as the dialog being cancelled, ends the import without changing
        // anything.
        var origem = FilePicker.EscolherAudio();
        if (string.IsNullOrEmpty(origem) || !_vivo || !contextoOperacao.Atual)
            return;
        // Set only after a file was picked, so cancelling the picker never shows the hourglass.
        importando = true;
        StateHasChanged();
        ImportacaoAudio importacao = null;
        try
        {
            // The copy runs on the thread pool so the UI stays responsive; the returned receipt is
            // kept in `importacao` so finally can dispose of it on every path.
            var resultado = await Task.Run(() =>
                AudioImport.ImportarComRecibo(origem, Lic, contextoOperacao));
            importacao = resultado;
            if (!_vivo || !contextoOperacao.Atual)
                return;

            var arq = resultado.Arquivo;
            var nomeOriginal = resultado.NomeOriginal;
            var dur = resultado.Duracao;
            // Durations of an hour or more include hours: 75 minutes shows as "1:15:00", while 245
            // seconds shows as "4:05".
            var duracao = dur.TotalHours >= 1 ? dur.ToString(@"h\:mm\:ss") : dur.ToString(@"m\:ss");
            Task arquivoBinding = null;
            // The duration cache, the file and the name are applied together inside the session
            // check. A null `arquivoBinding` means the check or `_vivo` stopped the update, so the
            // import ends there.
            if (!SessaoLocal.AplicarSeAtual(contextoOperacao, () =>
            {
                if (!_vivo)
                    return;
                arquivoDuracaoCache = arq;
                duracaoCache = duracao;
                AudioArquivo = arq;
                VozNome = nomeOriginal;
                arquivoBinding = AudioArquivoChanged.InvokeAsync(arq);
            }) || arquivoBinding == null)
            {
                return;
            }
            // The parent has to accept the file before the name is sent, keeping the two bound
            // values in the same order the parent sees them.
            await arquivoBinding;

            Task nomeBinding = null;
            // The name goes through the same session and liveness check, since the session could
            // have changed while the file callback was awaited.
            if (!SessaoLocal.AplicarSeAtual(contextoOperacao, () =>
            {
                if (_vivo)
                    nomeBinding = VozNomeChanged.InvokeAsync(nomeOriginal);
            }) || nomeBinding == null)
            {
                return;
            }
            await nomeBinding;
            // ConfirmarUso is reached only after both parent callbacks finished in the same
            // session; any earlier exit disposes the receipt without confirming it.
            SessaoLocal.AplicarSeAtual(contextoOperacao, () =>
            {
                if (!_vivo)
                    return;
                importacao.ConfirmarUso();
            });
        }
        catch (Exception ex)
        {
            // An error is shown only while the plan still allows files; if the permission was lost
            // mid-import, the lock notice covers it and the message stays empty.
            SessaoLocal.AplicarSeAtual(contextoOperacao, () =>
            {
                if (_vivo)
                    erroArquivo = AudioImport.PermissaoDoPlano(Lic).Pode ? ex.Message : "";
            });
        }
        finally
        {
            // Always runs; it also clears `importando`, and the render that follows the event
            // handler shows the button as ready again.
            importacao?.Dispose();
            importando = false;
        }
    }

    /// <summary>
    /// Plays the stored file after checking that it exists on disk, and reports a missing file or a
    /// playback error in `erroArquivo`.
    /// </summary>
    private async Task PreviaArquivo()
    {
        if (tocandoPrevia || string.IsNullOrEmpty(AudioArquivo))
            return;
        tocandoPrevia = true;
        try
        {
            // AudioArquivo holds an internal name, which CaminhoCompleto turns into the path that
            // is checked and played.
            var full = AudioImport.CaminhoCompleto(AudioArquivo);
            if (File.Exists(full))
                await Player.PlayFileAsync(full);
            else
                erroArquivo = "Arquivo interno não encontrado — importe novamente.";
        }
        catch (Exception ex)
        {
            erroArquivo = "Erro ao reproduzir: " + ex.Message;
        }
        finally
        {
            tocandoPrevia = false;
        }
    }

    /// <summary>
    /// Deletes the stored file, then clears the file and name bindings locally and in the parent.
    /// When the plan does not allow files, it asks first.
    /// </summary>
    private async Task RemoverArquivo()
    {
        // The target is recorded before any dialog, so a file swapped in during the wait is not
        // the one deleted.
        var alvo = AudioArquivo;
        if (string.IsNullOrEmpty(alvo))
            return;
        // With files allowed, removal happens without a question, since another file can be
        // imported afterwards.
        if (!AudioImport.PermissaoDoPlano(Lic).Pode)
        {
            // Apagar o arquivo de um registro que usa ele é a única coisa que continua
            // possível com o plano sem anexos — mas então o registro só volta a poder
            // ser salvo se a fonte de áudio for trocada, e não dá para voltar atrás.
            if (confirmar == null || !await confirmar.PerguntarAsync(
                    "Apagar o arquivo de áudio deste registro?",
                    "O arquivo é apagado deste computador e não tem como recuperar, e o plano atual não permite anexar outro no lugar. Depois de apagar, este registro só pode ser salvo com outra fonte de áudio. Para só deixar de usá-lo, escolha outra voz acima: o arquivo fica guardado.",
                    "Apagar"))
                return;
            // Stops if the component was disposed, or if the record points to a different file
            // after the dialog closed.
            if (!_vivo || AudioArquivo != alvo)
                return;
        }
        // The file is deleted before the bindings are cleared, so the parent is only told about
        // the removal once the deletion call has returned.
        AudioImport.Remover(alvo);
        AudioArquivo = "";
        VozNome = "";
        erroArquivo = "";
        await AudioArquivoChanged.InvokeAsync("");
        await VozNomeChanged.InvokeAsync("");
    }
}
