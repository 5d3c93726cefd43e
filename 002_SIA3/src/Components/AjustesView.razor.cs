/*
 * Renders the settings screen as a hand-built Blazor render tree in two columns. The left column
 * holds the default-voice notice, the AI-voice quota, the music ducking and tone sliders, and
 * audio cache cleanup; the right column holds account and license, workspace, computer nickname,
 * theme and version. OnInitializedAsync seeds the fields from the injected services and the config
 * store. Each slider or input handler clamps its value, pushes it into the audio player and in
 * several cases persists it with Database.SetConfig. Two Confirmacao components are captured by
 * reference so the voice and workspace actions can await a yes/no answer before acting, and a
 * license event re-renders the screen until Dispose unsubscribes.
 */
using System;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SIA3.Services;

namespace SIA3.Components;

/// <summary>
/// State lives in plain fields. Handlers wired through EventCallback.Factory make Blazor re-render
/// this component after they finish, so most handlers change fields without calling StateHasChanged
/// themselves.
/// </summary>
public class AjustesView : ComponentBase, IDisposable
{
    /// <summary>
    /// The framework fills these before OnInitializedAsync runs; the null-forgiving initializers
    /// only silence nullable warnings.
    /// </summary>
    [Inject] private Estacao Estacao { get; set; } = null!;
    [Inject] private Licenca Lic { get; set; } = null!;
    [Inject] private Autenticacao Auth { get; set; } = null!;
    [Inject] private AudioPlayer Player { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// Fallback expiry label taken from the authentication service. It is shown only while the
    /// license service does not yet know the plan (Lic.Conhecida false) and the label is not empty.
    /// </summary>
    string expira = "";
    string apelido = "";
    /// <summary>
    /// True while a nickname save is pending; it disables the save button and swaps its icon and
    /// text.
    /// </summary>
    bool salvandoApelido;
    /// <summary>
    /// Re-entry guard for TrocarDeEspaco. It also disables the workspace button until the
    /// confirmation and the request have both finished.
    /// </summary>
    bool pedindoTroca;
    /// <summary>
    /// An error message takes precedence over the success text at render time, so only one of the
    /// two is ever shown.
    /// </summary>
    string erroApelido = "";
    string okApelido = "";
    string erroEspaco = "";
    /// <summary>
    /// Filled by the component reference capture during rendering. It stays null until the first
    /// render has run, which is why callers check it before awaiting a question.
    /// </summary>
    Confirmacao? confirmarTroca;
    /// <summary>
    /// One dialog is shared by both voice actions; only one of them can be pending, because
    /// trocandoVoz blocks the other.
    /// </summary>
    Confirmacao? confirmarVoz;
    /// <summary>
    /// Shared guard for both voice buttons: while one action waits for confirmation, clicks on
    /// either button are ignored and the button shows an hourglass.
    /// </summary>
    bool trocandoVoz;
    string erroVoz = "";

    /// <summary>
    /// Starts at "dark" and is replaced after the first render by the theme the page's script
    /// reports.
    /// </summary>
    string tema = "dark";
    /// <summary>
    /// Days of non-use before cached audio may be removed. The value is kept within 1..365 and
    /// stored under audio_cache_dias.
    /// </summary>
    int cacheDias = 30;
    /// <summary>
    /// Text of the cache size row, refreshed at startup and after each cleanup.
    /// </summary>
    string cacheInfo = "—";
    string msgLimpeza = "";

    // Música (ducking) — em %.
    int duckPct = 20;
    /// <summary>
    /// Ducking fade in milliseconds. The slider offers 0..3000 in steps of 100, and 0 is displayed
    /// as instantaneous.
    /// </summary>
    int fadeMs = 500;
    /// <summary>
    /// Bass and treble gain in whole dB, -12..+12, rounded from the player's values when the screen
    /// opens.
    /// </summary>
    int graveDb, agudoDb;
    /// <summary>
    /// True while the ducking preview plays; it drives the button style and is switched off in
    /// Dispose.
    /// </summary>
    bool previa;

    /// <summary>
    /// Cleared in Dispose. Code after awaited confirmations and queued license re-renders checks
    /// it, so a closed screen neither writes settings nor renders.
    /// </summary>
    bool _vivo = true;

    /// <summary>
    /// Compact row style used for the three quota lines.
    /// </summary>
    const string EstiloQuota = "padding:4px 0;border:none;font-size:12px";

    /// <summary>
    /// Sequence numbers are fixed literals that are unique within this method, so the renderer can
    /// diff one render against the next. Helpers such as Linha and Faixa receive a single number
    /// here and open a region, which lets their own numbering restart at 0 without clashing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.AddMarkupContent(0, "<div class=\"view-title\">Ajustes</div>\n");
        b.AddMarkupContent(1, "<div class=\"muted\" style=\"margin:2px 0 10px\">Conta, aparência e preferências.</div>\n\n");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "aj-cols");

        // Coluna da esquerda: voz, música, tom e arquivos.
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "aj-col");

        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "card");
        b.AddMarkupContent(8, "<div class=\"card-h\"><span>Voz padrão</span></div>\n        ");
        b.AddMarkupContent(9, "<div class=\"muted\" style=\"line-height:1.5\">\n            Avisos, anúncios, cancelamentos, testes e o botão Avisar falam com a <b>voz padrão</b>,\n            incluída em todos os planos. Ela continua falando mesmo quando a internet cai.\n        </div>");
        // The legacy AI default is checked first. If both legacy flags are set, only the AI notice
        // and its button appear.
        if (Player.VozPadraoLegadaAi)
        {
            b.OpenElement(10, "div");
            b.AddAttribute(11, "class", "login-aviso login-aviso-atencao");
            b.AddAttribute(12, "style", "margin-top:10px");
            b.AddMarkupContent(13, "<i class=\"bi bi-stars\"></i>\n                ");
            b.OpenElement(14, "span");
            b.AddMarkupContent(15, "\n                    Neste computador, a voz padrão ainda é a Voz AI ");
            b.OpenElement(16, "b");
            b.AddContent(17, NomeVozAiPadrao());
            b.CloseElement();
            b.AddMarkupContent(18, ", escolhida numa versão\n                    anterior do SIA. Ela fala só os textos que já têm áudio pronto nessa voz; texto novo ou alterado\n                    sai com a voz padrão do SIA se o seu plano atual não incluir Vozes AI.\n                ");
            b.CloseElement();
            b.CloseElement();
            BotaoVoz(b, 19, "Usar a voz padrão do SIA", UsarVozPadraoDoSia);
        }
        else if (Player.VozPadraoLegadaLocal)
        {
            b.AddMarkupContent(20, "<div class=\"login-aviso login-aviso-atencao\" style=\"margin-top:10px\"><i class=\"bi bi-info-circle\"></i>\n                <span>Neste computador, a voz padrão foi trocada numa versão anterior do SIA e continua assim até você voltar.</span></div>\n            ");
            BotaoVoz(b, 21, "Voltar à voz padrão do SIA", VoltarVozPadraoNesteComputador);
        }
        // Voice errors render inside this card whichever branch ran above, including when neither
        // notice is shown.
        if (!string.IsNullOrEmpty(erroVoz))
            MensagemErro(b, 22, erroVoz);
        b.CloseElement();

        b.OpenElement(23, "div");
        b.AddAttribute(24, "class", "card");
        b.OpenElement(25, "div");
        b.AddAttribute(26, "class", "card-h");
        b.AddMarkupContent(27, "<span>Vozes AI</span>");
        // Tri-state value: true shows the active pill and the quota, false shows the upgrade text,
        // and null means the license query has not answered yet.
        bool? vozesAi = Lic.AiVoiceEnabled;
        if (vozesAi == true)
            b.AddMarkupContent(28, "<span class=\"pill\" style=\"background:var(--success)\">ativa</span>");
        else if (vozesAi == false)
            b.AddMarkupContent(29, "<span class=\"pill\">Pro e Pro Max</span>");
        else
            b.AddMarkupContent(30, "<span class=\"pill\">verificando</span>");
        b.CloseElement();
        b.OpenElement(31, "div");
        b.AddAttribute(32, "class", "muted");
        b.AddAttribute(33, "style", "line-height:1.5");
        if (vozesAi == true)
        {
            b.AddMarkupContent(34, "\n                    As <b>Vozes AI</b> estão ativas no seu plano.\n                    Escolha a Voz AI na edição de avisos e anúncios.\n                ");
            // The usage rows and the bar appear only when a positive limit is reported. Otherwise
            // the card shows just the active text.
            if (Lic.AiVoiceQuota > 0)
            {
                b.OpenElement(35, "div");
                b.AddAttribute(36, "style", "margin-top:10px");
                // "N0" formats with the current culture's digit grouping and no decimals.
                Linha(b, 37, "Usado", Lic.AiVoiceUsed.ToString("N0") + " caracteres", EstiloQuota);
                Linha(b, 38, "Limite", Lic.AiVoiceQuota.ToString("N0") + " caracteres", EstiloQuota);
                Linha(b, 39, "Restante", Lic.AiVoiceRemaining.ToString("N0") + " caracteres", EstiloQuota);
                b.OpenElement(40, "div");
                b.AddAttribute(41, "class", "progress");
                b.AddAttribute(42, "style", "height:6px;background:var(--border);border-radius:3px;overflow:hidden;margin-top:6px");
                b.OpenElement(43, "div");
                // The bar switches to the warning colour at 90% or more. For example, 9,000 used
                // of 10,000 gives 90 and adds bg-warning.
                b.AddAttribute(44, "class", "progress-bar " + (QuotaPercentual >= 90 ? "bg-warning" : ""));
                b.AddAttribute(45, "role", "progressbar");
                b.AddAttribute(46, "style", "width:" + QuotaPercentual.ToString() + "%");
                b.CloseElement();
                b.CloseElement();
                b.AddMarkupContent(47, "<div class=\"muted\" style=\"font-size:10px;margin-top:4px\">A quota reseta no primeiro dia de cada mês.</div>");
                b.CloseElement();
            }
        }
        else if (vozesAi == false)
        {
            b.AddMarkupContent(48, "\n                    As <b>Vozes AI</b> fazem parte dos planos <b>Pro</b> e <b>Pro Max</b>. Faça upgrade da sua\n                    assinatura para usar vozes realistas em avisos e anúncios.\n                ");
        }
        else
        {
            b.AddMarkupContent(49, "Verificando se o seu plano inclui Vozes AI…");
        }
        b.CloseElement();
        b.CloseElement();

        // Rendered once here and captured into confirmarVoz; both default-voice buttons await this
        // dialog.
        b.OpenComponent<Confirmacao>(50);
        b.AddComponentReferenceCapture(51, valor => confirmarVoz = (Confirmacao)valor);
        b.CloseComponent();

        b.OpenElement(52, "div");
        b.AddAttribute(53, "class", "card");
        b.AddMarkupContent(54, "<div class=\"card-h\"><span>Música durante os avisos</span></div>\n        ");
        // Slider from 0 to 100 in steps of 5, shown as a percent; SetDuck converts it to the
        // player's 0..1 fraction.
        Faixa(b, 55, "Volume da música", 0, 100, 5, duckPct, SetDuck, duckPct + "%");
        // The label reads "instantâneo" at 0; otherwise it shows the number, for example "500 ms".
        Faixa(b, 56, "Suavidade (fade)", 0, 3000, 100, fadeMs, SetFade, fadeMs == 0 ? "instantâneo" : $"{fadeMs} ms");
        b.AddMarkupContent(57, "<div class=\"muted\" style=\"margin-top:10px;line-height:1.5\">\n            Quando o SIA fala um aviso, a música desce <b>gradualmente</b> até esse volume e,\n            no fim, sobe de volta ao nível em que estava. <b>0%</b> = silêncio total; <b>~20%</b> deixa\n            a música baixinha ao fundo. O <b>fade</b> controla a suavidade da descida/subida.\n            Ajuste e ouça no botão abaixo.\n        </div>\n        ");
        b.OpenElement(58, "button");
        b.AddAttribute(59, "class", "act " + (previa ? "danger" : "ghost"));
        b.AddAttribute(60, "style", "margin-top:12px;width:100%");
        // Each click flips the preview on or off; the label and icon follow previa on the
        // re-render after the click.
        b.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePrevia));
        b.OpenElement(62, "i");
        b.AddAttribute(63, "class", "bi " + (previa ? "bi-stop-fill" : "bi-play-fill"));
        b.CloseElement();
        b.AddContent(64, " ");
        b.AddContent(65, previa ? "Parar prévia" : "Ouvir prévia (com música tocando)");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(66, "div");
        b.AddAttribute(67, "class", "card");
        b.AddMarkupContent(68, "<div class=\"card-h\"><span>Tom da voz</span></div>\n        ");
        // Both tone sliders cover -12..+12 in 1 dB steps, and TextoDb adds an explicit plus sign
        // for positive values.
        Faixa(b, 69, "Grave", -12, 12, 1, graveDb, SetGrave, TextoDb(graveDb));
        Faixa(b, 70, "Agudo", -12, 12, 1, agudoDb, SetAgudo, TextoDb(agudoDb));
        b.AddMarkupContent(71, "<div class=\"muted\" style=\"margin-top:10px;line-height:1.5\">\n            Ajuste fino do som da voz dos avisos. Vale na hora, para todas as vozes.\n        </div>");
        b.CloseElement();

        b.OpenElement(72, "div");
        b.AddAttribute(73, "class", "card");
        b.AddMarkupContent(74, "<div class=\"card-h\"><span>Arquivos de áudio</span></div>\n        ");
        Linha(b, 75, "Áudios temporários (cache)", cacheInfo);
        b.OpenElement(76, "div");
        b.AddAttribute(77, "class", "set-row");
        b.AddMarkupContent(78, "<span>Apagar cache não usado há</span>\n            ");
        b.OpenElement(79, "span");
        b.AddAttribute(80, "style", "display:flex;align-items:center;gap:6px");
        b.OpenElement(81, "input");
        b.AddAttribute(82, "class", "fld");
        b.AddAttribute(83, "type", "number");
        b.AddAttribute(84, "min", "1");
        b.AddAttribute(85, "max", "365");
        b.AddAttribute(86, "style", "width:70px;margin:0;text-align:center");
        // The browser min and max only constrain the spinner. Typed values still reach
        // SetCacheDias, which clamps them.
        b.AddAttribute(87, "value", cacheDias);
        b.AddAttribute(88, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetCacheDias));
        b.CloseElement();
        b.AddMarkupContent(89, " dias\n            ");
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(90, "button");
        b.AddAttribute(91, "class", "act ghost");
        b.AddAttribute(92, "style", "margin-top:10px;width:100%");
        // Removes only cached or temporary audio through AudioStore and then refreshes the size
        // row.
        b.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LimparTemporarios));
        b.AddMarkupContent(94, "<i class=\"bi bi-trash3\"></i> Limpar áudios temporários agora\n        ");
        b.CloseElement();
        if (!string.IsNullOrEmpty(msgLimpeza))
            MensagemOk(b, 95, msgLimpeza);
        b.AddMarkupContent(96, "<div class=\"muted\" style=\"margin-top:8px;line-height:1.5;font-size:12px\">\n            Tudo fica na pasta de áudio <b>desta conta</b>, dentro de <b>%LocalAppData%\\SIA3</b>\n            (cada conta tem a sua, separada): <b>Salvos</b> (áudios definitivos dos\n            Avisos/Anúncios — também guardados no banco e restaurados sozinhos se o arquivo sumir),\n            <b>Importados</b> (seus MP3/WAV) e <b>Cache</b> (testes e voz padrão, reutilizáveis).\n            A limpeza <b>nunca</b> toca nos Salvos/Importados.\n        </div>");
        b.CloseElement();
        b.CloseElement();

        // Coluna da direita: conta, espaço, computador, aparência e versão.
        b.OpenElement(97, "div");
        b.AddAttribute(98, "class", "aj-col");

        b.OpenElement(99, "div");
        b.AddAttribute(100, "class", "card");
        b.AddMarkupContent(101, "<div class=\"card-h\"><span>Conta e plano</span></div>\n        ");
        // Falls back to the e-mail when the user name is blank or whitespace.
        Linha(b, 102, "Conectado como",
            string.IsNullOrWhiteSpace(Auth.NomeUsuario) ? Auth.EmailUsuario : Auth.NomeUsuario,
            classeValor: "conta-mail");
        Linha(b, 103, "E-mail", Auth.EmailUsuario, classeValor: "conta-mail");
        if (Lic.Conhecida)
        {
            if (!string.IsNullOrWhiteSpace(Lic.PlanoNome))
                Linha(b, 104, "Plano", Lic.PlanoNome);
            if (!string.IsNullOrWhiteSpace(Lic.ExpiraEm))
                Linha(b, 105, "Válido até", Lic.ExpiraEm);

            // A positive workspace limit takes precedence over the computer limit. For example,
            // EspacosLimite 3 with EspacosEmUso 2 shows "2 de 3 utilizados", and a negative in-use
            // count shows just "3". When both limits are 0 or less the row is skipped.
            bool porEspaco = Lic.EspacosLimite > 0;
            int limite = porEspaco ? Lic.EspacosLimite : Lic.ComputadoresLimite;
            int emUso = porEspaco ? Lic.EspacosEmUso : Lic.ComputadoresEmUso;
            if (limite > 0)
                Linha(b, 106, "Computadores da licença", emUso >= 0 ? $"{emUso} de {limite} utilizados" : limite.ToString());

            // The license service's own message is added as text content, not markup, under a
            // warning icon.
            if (Lic.TemRecado)
            {
                b.OpenElement(107, "div");
                b.AddAttribute(108, "class", "login-aviso login-aviso-atencao");
                b.AddAttribute(109, "style", "margin-top:10px");
                b.AddMarkupContent(110, "<i class=\"bi bi-exclamation-circle\"></i>\n                    ");
                b.OpenElement(111, "span");
                b.AddContent(112, Lic.Mensagem);
                b.CloseElement();
                b.CloseElement();
            }
        }
        else if (!string.IsNullOrEmpty(expira))
        {
            Linha(b, 113, "Válido até", expira);
        }
        b.OpenElement(114, "button");
        b.AddAttribute(115, "class", "act ghost");
        b.AddAttribute(116, "style", "margin-top:12px;width:100%");
        // The button only asks the authentication service to start signing out; this screen does
        // nothing else.
        b.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Auth.PedirSaida(); }));
        b.AddMarkupContent(118, "<i class=\"bi bi-box-arrow-right\"></i> Sair da conta\n        ");
        b.CloseElement();
        b.AddMarkupContent(119, "<div class=\"muted\" style=\"margin-top:8px;line-height:1.5;font-size:12px\">\n            O plano é da sua conta, não deste computador. Seus avisos, anúncios e preferências\n            ficam guardados nela — o computador que entrar num espaço recebe os avisos e anúncios\n            daquele espaço.\n        </div>");
        b.CloseElement();

        b.OpenElement(120, "div");
        b.AddAttribute(121, "class", "card");
        b.AddMarkupContent(122, "<div class=\"card-h\"><span>Espaço deste computador</span></div>");
        // A blank name means the server has not confirmed the workspace yet, and a placeholder is
        // shown instead.
        string? espaco = Estacao.EspacoAtualNome;
        b.OpenElement(123, "div");
        b.AddAttribute(124, "class", "set-row");
        b.AddMarkupContent(125, "<span>Espaço</span>");
        if (string.IsNullOrWhiteSpace(espaco))
        {
            b.AddMarkupContent(126, "<span class=\"muted\">ainda não confirmado pelo servidor</span>");
        }
        else
        {
            b.OpenElement(127, "span");
            b.AddAttribute(128, "class", "conta-mail");
            // The title attribute repeats the full name so a truncated display can still be read
            // on hover.
            b.AddAttribute(129, "title", espaco);
            b.AddContent(130, espaco);
            b.CloseElement();
        }
        b.CloseElement();
        b.OpenElement(131, "button");
        b.AddAttribute(132, "class", "act ghost");
        b.AddAttribute(133, "style", "margin-top:12px;width:100%");
        b.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TrocarDeEspaco));
        // Disabled while a change request or its confirmation is pending, matching the
        // pedindoTroca guard in the handler.
        b.AddAttribute(135, "disabled", pedindoTroca);
        b.OpenElement(136, "i");
        b.AddAttribute(137, "class", "bi " + (pedindoTroca ? "bi-hourglass-split" : "bi-arrow-left-right"));
        b.CloseElement();
        b.AddMarkupContent(138, " Trocar de espaço\n        ");
        b.CloseElement();
        if (!string.IsNullOrEmpty(erroEspaco))
            MensagemErro(b, 139, erroEspaco);
        b.AddMarkupContent(140, "<div class=\"muted\" style=\"margin-top:8px;line-height:1.5;font-size:12px\">\n            Cada espaço tem os próprios avisos e anúncios, e este computador toca só os do espaço\n            em que está. Ao trocar, os avisos e anúncios que são só do espaço de agora saem deste\n            computador; no servidor e no site eles continuam guardados no espaço deles, e voltam se\n            este computador voltar para lá. Se houver alteração ainda não enviada ao servidor, a troca\n            espera o envio terminar. A voz padrão e a música valem para a conta toda, em qualquer espaço.\n            O arquivo de áudio anexado não acompanha o espaço: ele fica só no computador onde foi\n            anexado, e outro computador toca aquele aviso ou anúncio com a voz padrão. Aviso ou anúncio\n            com arquivo anexado aqui que sai deste computador na troca para de tocar aqui, mas o arquivo\n            fica guardado neste computador e volta a ser usado se ele voltar para cá ainda com o arquivo —\n            desde que você não saia da conta neste computador antes disso. Quando houver arquivo anexado\n            neste espaço, o SIA pergunta antes de trocar.\n        </div>");
        b.CloseElement();

        // Captured into confirmarTroca; TrocarDeEspaco uses it only when attached audio files
        // exist in this workspace.
        b.OpenComponent<Confirmacao>(141);
        b.AddComponentReferenceCapture(142, valor => confirmarTroca = (Confirmacao)valor);
        b.CloseComponent();

        // The whole nickname card is omitted unless the workstation service supports nicknames and
        // knows this computer.
        if (Estacao.SuportaApelido && Estacao.Este != null)
        {
            b.OpenElement(143, "div");
            b.AddAttribute(144, "class", "card");
            b.AddMarkupContent(145, "<div class=\"card-h\"><span>Este computador</span></div>\n        ");
            Linha(b, 146, "Nome no Windows", Estacao.Este.Nome);
            b.AddMarkupContent(147, "<label class=\"fld-l\" style=\"margin-top:8px\">Apelido (é o que aparece no site)</label>\n        ");
            b.OpenElement(148, "input");
            b.AddAttribute(149, "class", "fld");
            b.AddAttribute(150, "maxlength", "120");
            b.AddAttribute(151, "placeholder", Estacao.Sugestao);
            // Manual two-way binding. The value is formatted with BindConverter, onchange writes
            // the text back into apelido, and SetUpdatesAttributeName tells the renderer that the
            // browser itself updates the value attribute. Nothing is sent until the save button is
            // clicked.
            b.AddAttribute(152, "value", BindConverter.FormatValue(apelido));
            b.AddAttribute(153, "onchange", EventCallback.Factory.CreateBinder(this, (string valor) => apelido = valor, apelido));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.OpenElement(154, "button");
            b.AddAttribute(155, "class", "act ghost");
            b.AddAttribute(156, "style", "margin-top:8px;width:100%");
            b.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SalvarApelidoAsync));
            b.AddAttribute(158, "disabled", salvandoApelido);
            b.OpenElement(159, "i");
            b.AddAttribute(160, "class", "bi " + (salvandoApelido ? "bi-hourglass-split" : "bi-check2"));
            b.CloseElement();
            b.AddMarkupContent(161, "\n            ");
            b.AddContent(162, salvandoApelido ? "Salvando…" : "Salvar apelido");
            b.CloseElement();
            // An error hides any earlier success text, because SalvarApelidoAsync clears both
            // messages at the start.
            if (!string.IsNullOrEmpty(erroApelido))
                MensagemErro(b, 163, erroApelido);
            else if (!string.IsNullOrEmpty(okApelido))
                MensagemOk(b, 164, okApelido);
            // This note always uses the computer limit, even when the license row above was driven
            // by the workspace limit.
            if (Lic.Conhecida && Lic.ComputadoresLimite > 0)
            {
                b.OpenElement(165, "div");
                b.AddAttribute(166, "class", "muted");
                b.AddAttribute(167, "style", "margin-top:8px;line-height:1.5;font-size:12px");
                b.AddMarkupContent(168, "\n                Seu plano permite o SIA vinculado e funcionando em até ");
                b.OpenElement(169, "b");
                b.AddContent(170, Lic.ComputadoresLimite);
                b.CloseElement();
                b.AddMarkupContent(171, "\n                ");
                // Singular for exactly 1, plural otherwise.
                b.AddContent(172, Lic.ComputadoresLimite == 1 ? " computador" : " computadores");
                b.AddMarkupContent(173, " nesta conta, cada um no seu espaço.\n                Todos os computadores da conta aparecem no site, em <b>Minha conta → Computadores</b>.\n            ");
                b.CloseElement();
            }
            b.CloseElement();
        }

        b.OpenElement(174, "div");
        b.AddAttribute(175, "class", "card");
        b.AddMarkupContent(176, "<div class=\"card-h\"><span>Aparência</span></div>\n        ");
        b.AddMarkupContent(177, "<label class=\"fld-l\">Tema</label>\n        ");
        b.OpenElement(178, "div");
        b.AddAttribute(179, "class", "dias");
        b.OpenElement(180, "button");
        b.AddAttribute(181, "class", "dia " + (tema == "dark" ? "on" : ""));
        // Each theme button passes its fixed value to SetTema; the "on" class marks whichever
        // matches tema.
        b.AddAttribute(182, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTema("dark")));
        b.AddMarkupContent(183, "<i class=\"bi bi-moon-stars\"></i> Escuro");
        b.CloseElement();
        b.AddMarkupContent(184, "\n            ");
        b.OpenElement(185, "button");
        b.AddAttribute(186, "class", "dia " + (tema == "light" ? "on" : ""));
        b.AddAttribute(187, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTema("light")));
        b.AddMarkupContent(188, "<i class=\"bi bi-brightness-high\"></i> Claro");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(189, "<div class=\"muted\" style=\"margin-top:12px\">Salvo automaticamente e aplicado em todo o app.</div>");
        b.CloseElement();

        b.OpenElement(190, "div");
        b.AddAttribute(191, "class", "card");
        b.AddMarkupContent(192, "<div class=\"card-h\"><span>Sobre o SIA</span></div>\n        ");
        b.OpenElement(193, "div");
        b.AddAttribute(194, "class", "set-row");
        b.AddMarkupContent(195, "<span>Versão do programa</span>");
        b.OpenElement(196, "span");
        b.AddContent(197, "SIA ");
        b.AddContent(198, Identidade.Versao);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }

    // Linha "rótulo · valor" dos cartões.
    static void Linha(RenderTreeBuilder b, int seq, string rotulo, string? valor,
        string? estilo = null, string? classeValor = null)
    {
        // The region gives the row its own sequence-number space, so this helper can be called
        // many times with different seq values. Its internal numbers 0..7 never collide with the
        // caller's numbers.
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "set-row");
        // Optional attributes are simply skipped when null; inside a region the fixed numbers stay
        // stable either way.
        if (estilo != null) b.AddAttribute(2, "style", estilo);
        b.OpenElement(3, "span");
        b.AddContent(4, rotulo);
        b.CloseElement();
        b.OpenElement(5, "span");
        if (classeValor != null) b.AddAttribute(6, "class", classeValor);
        b.AddContent(7, valor);
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    // Controle deslizante com o valor mostrado ao lado.
    void Faixa(RenderTreeBuilder b, int seq, string rotulo, int min, int max, int passo, int valor,
        Action<ChangeEventArgs> aoMudar, string exibido)
    {
        // Limits are written in invariant culture so the browser always gets plain digits. The
        // handler is attached to oninput, so it runs on every drag step rather than only on
        // release.
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "mix-row");
        b.AddAttribute(2, "style", "margin-top:6px");
        b.OpenElement(3, "span");
        b.AddAttribute(4, "class", "mix-l");
        b.AddContent(5, rotulo);
        b.CloseElement();
        b.OpenElement(6, "input");
        b.AddAttribute(7, "type", "range");
        b.AddAttribute(8, "min", min.ToString(CultureInfo.InvariantCulture));
        b.AddAttribute(9, "max", max.ToString(CultureInfo.InvariantCulture));
        b.AddAttribute(10, "step", passo.ToString(CultureInfo.InvariantCulture));
        b.AddAttribute(11, "value", valor);
        // Creating the callback with this component as receiver re-renders after each step, which
        // updates the displayed value next to the slider.
        b.AddAttribute(12, "oninput", EventCallback.Factory.Create(this, aoMudar));
        b.CloseElement();
        b.OpenElement(13, "span");
        b.AddAttribute(14, "class", "mix-v");
        b.AddContent(15, exibido);
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    // Botão de troca da voz padrão, desabilitado enquanto uma troca está em andamento.
    void BotaoVoz(RenderTreeBuilder b, int seq, string texto, Func<Task> acao)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "button");
        b.AddAttribute(1, "class", "act ghost");
        b.AddAttribute(2, "style", "margin-top:8px;width:100%");
        b.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, acao));
        // Both voice buttons share trocandoVoz, so either one stays disabled while any voice
        // action is pending.
        b.AddAttribute(4, "disabled", trocandoVoz);
        b.OpenElement(5, "i");
        b.AddAttribute(6, "class", "bi " + (trocandoVoz ? "bi-hourglass-split" : "bi-arrow-counterclockwise"));
        b.CloseElement();
        b.AddContent(7, " " + texto);
        b.CloseElement();
        b.CloseRegion();
    }

    static void MensagemErro(RenderTreeBuilder b, int seq, string texto)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "form-erro");
        b.AddAttribute(2, "style", "margin-top:8px");
        b.AddMarkupContent(3, "<i class=\"bi bi-exclamation-circle\"></i> ");
        b.AddContent(4, texto);
        b.CloseElement();
        b.CloseRegion();
    }

    static void MensagemOk(RenderTreeBuilder b, int seq, string texto)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "muted");
        b.AddAttribute(2, "style", "margin-top:8px;font-size:12px");
        b.AddMarkupContent(3, "<i class=\"bi bi-check-circle\"></i> ");
        b.AddContent(4, texto);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Adds an explicit plus sign for positive values: 3 gives "+3 dB", 0 gives "0 dB" and -4 gives
    /// "-4 dB".
    /// </summary>
    static string TextoDb(int db) => (db > 0 ? "+" : "") + db + " dB";

    /// <summary>
    /// Percent of the AI-voice quota already used, rounded and capped at 100, and 0 when there is
    /// no positive limit. For example, 1,234 of 10,000 gives 12.34, which rounds to 12, and 12,000
    /// of 10,000 is capped at 100.
    /// </summary>
    int QuotaPercentual =>
        Lic.AiVoiceQuota <= 0
            ? 0
            : Math.Min(100, (int)Math.Round((double)Lic.AiVoiceUsed / Lic.AiVoiceQuota * 100d));

    /// <summary>
    /// Runs before the first render. It subscribes to license changes, starts a live plan query
    /// without awaiting it, and copies the persisted settings into the fields that the sliders and
    /// inputs display.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        expira = Auth.AssinaturaAteLabel;
        Lic.Mudou += AoMudarLicenca;
        // The returned task is discarded, so the query's outcome reaches the screen only through
        // the Mudou event handled by AoMudarLicenca.
        Lic.ConsultarAsync();   // status ao vivo do plano → mostra/oculta as Vozes AI
        apelido = Estacao.Este?.Apelido ?? "";
        // A missing or unparsable value falls back to 30. A stored 0 becomes 1 and a stored 500
        // becomes 365.
        cacheDias = int.TryParse(Database.GetConfig("audio_cache_dias", "30"), out var d)
            ? Math.Clamp(d, 1, 365) : 30;
        AtualizaCacheInfo();
        // DuckVol is a 0..1 fraction; for example, 0.2 becomes 20 for the slider.
        duckPct = (int)Math.Round(Player.DuckVol * 100f);
        fadeMs = Player.DuckFadeMs;
        graveDb = (int)Math.Round(Player.BassDb);
        agudoDb = (int)Math.Round(Player.TrebleDb);

        // A blank voice name is set to the same value that VoltarVozPadraoNesteComputador writes
        // for the default voice.
        if (string.IsNullOrEmpty(Player.VozNome))
            Player.VozNome = "google";
    }

    /// <summary>
    /// Input that is not a whole number is ignored, and the previous setting stays.
    /// </summary>
    void SetDuck(ChangeEventArgs e)
    {
        if (int.TryParse(e.Value?.ToString(), out var v))
        {
            duckPct = Math.Clamp(v, 0, 100);
            // Example: 35 on the slider becomes 0.35 for the player and is stored as "35" under
            // duckvol.
            Player.DuckVol = duckPct / 100f;             // (0..100 → 0..1, 100 = sem ducking)
            Database.SetConfig("duckvol", duckPct.ToString());
            // Called after DuckVol is updated, so the player applies the new level while something
            // may already be ducked.
            Player.AplicaDuckAoVivo();
        }
    }

    void SetFade(ChangeEventArgs e)
    {
        if (int.TryParse(e.Value?.ToString(), out var v))
        {
            // The clamp allows up to 5000, wider than the slider's 3000 maximum; the stored value
            // is the clamped one.
            fadeMs = Math.Clamp(v, 0, 5000);
            Player.DuckFadeMs = fadeMs;
            Database.SetConfig("duckfade", fadeMs.ToString());
        }
    }

    void SetGrave(ChangeEventArgs e)
    {
        if (int.TryParse(e.Value?.ToString(), out var v))
        {
            // Setting BassDb is the only step here. This component writes no config key for tone,
            // so storing the value is left to the player property.
            graveDb = Math.Clamp(v, -12, 12);
            Player.BassDb = graveDb;                      // aplica e salva na hora
        }
    }
    void SetAgudo(ChangeEventArgs e)
    {
        if (int.TryParse(e.Value?.ToString(), out var v))
        {
            agudoDb = Math.Clamp(v, -12, 12);
            Player.TrebleDb = agudoDb;
        }
    }

    /// <summary>
    /// Flips the flag first so the player receives the new state; starting from off, previa becomes
    /// true and the preview starts.
    /// </summary>
    void TogglePrevia()
    {
        previa = !previa;
        Player.PreviewDucking(previa);
    }

    /// <summary>
    /// Clearing _vivo first turns pending confirmations and queued license re-renders into no-ops.
    /// Unsubscribing stops further events, and a running preview is stopped so it does not outlive
    /// the screen.
    /// </summary>
    public void Dispose()
    {
        _vivo = false;
        Lic.Mudou -= AoMudarLicenca;
        if (previa) { previa = false; Player.PreviewDucking(false); }
    }

    // Escritor de erros da parte de voz — escreve sozinho, nunca relança. O mesmo arquivo
    // de log de erros que já existe na pasta de dados.
    static void RegistrarErroVoz(string onde, Exception ex)
    {
        // Each entry is one timestamped line with the method tag and the full exception text. Any
        // failure while writing is swallowed, so logging can never throw out of a catch block.
        try
        {
            File.AppendAllText(Path.Combine(Database.PastaDados, "erros.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} AjustesView.{onde}: {ex}\n");
        }
        catch { }
    }

    /// <summary>
    /// License events may arrive off the renderer's context, so the re-render is marshalled through
    /// InvokeAsync and its task is discarded. The _vivo check and the empty catch stop a late event
    /// after disposal from failing.
    /// </summary>
    private void AoMudarLicenca() => _ = InvokeAsync(() => { if (_vivo) { try { StateHasChanged(); } catch { } } });

    async Task SalvarApelidoAsync()
    {
        // Clears both messages and renders right away, so the disabled button and "Salvando…" show
        // during the wait.
        salvandoApelido = true; erroApelido = ""; okApelido = "";
        StateHasChanged();
        try
        {
            // The service returns an error text or null, plus a flag for whether the computer list
            // was re-read; the success text depends on that flag.
            var (erro, lida) = await Estacao.DefinirApelidoAsync(apelido);
            // Returning here still runs the finally block, which clears the busy flag and
            // re-renders with the error.
            if (erro != null) { erroApelido = erro; return; }

            if (lida)
            {
                // Shows the nickname as it was read back, not as it was typed, so an empty result
                // means the nickname was removed.
                apelido = Estacao.Este?.Apelido ?? "";
                okApelido = string.IsNullOrWhiteSpace(apelido)
                    ? "Apelido removido — o nome do Windows volta a aparecer no site."
                    : "Salvo. No site este computador aparece como “" + apelido + "”.";
            }
            else
            {
                okApelido = "Salvo. Não consegui reler a lista agora — confira no site, em Minha conta → Computadores.";
            }
        }
        catch (Exception ex) { erroApelido = "Não foi possível salvar: " + ex.Message; }
        finally { salvandoApelido = false; StateHasChanged(); }
    }

    /// <summary>
    /// Pede a troca de espaco deste computador. Se houver avisos ou anuncios com arquivo
    /// de audio anexado neste espaco, pergunta antes de trocar.
    /// </summary>
    async Task TrocarDeEspaco()
    {
        // A second click while the confirmation dialog is open does nothing.
        if (pedindoTroca) return;
        erroEspaco = ""; pedindoTroca = true;
        try
        {
            // Counts only items that use an attached file, as defined by UsaArquivoAnexado; the
            // dialog is skipped when both counts are zero.
            var (avisosComArquivoAnexado, anunciosComArquivoAnexado) = ItensComArquivoAnexado();
            if (avisosComArquivoAnexado + anunciosComArquivoAnexado > 0)
            {
                // Without a captured dialog, the change is refused with a message rather than
                // performed without asking.
                if (confirmarTroca == null)
                {
                    erroEspaco = "Não foi possível abrir a troca de espaço agora. Tente de novo em instantes.";
                    return;
                }

                bool confirmou = await confirmarTroca.PerguntarAsync(
                    "Trocar de espaço com áudio anexado?",
                    TextoPerguntaTroca(avisosComArquivoAnexado, anunciosComArquivoAnexado),
                    "Trocar mesmo assim");
                // Cancelling, or the screen closing while the dialog was open, leaves the
                // workspace as it is.
                if (!confirmou || !_vivo) return;
            }

            // The overload chosen depends on the return type of PedirTrocaDeEspaco. Either way the
            // call is awaited here, so its exceptions reach the catch below.
            await AguardarPedido(() => Estacao.PedirTrocaDeEspaco());
        }
        catch (Exception ex)
        {
            // Se o pedido falhar, o clique nao pode virar erro nao tratado: o SIA continua no espaço atual e avisa.
            erroEspaco = "Não foi possível abrir a troca de espaço agora. Tente de novo em instantes.";
            // Same log file and line format as RegistrarErroVoz, written inline with its own empty
            // catch.
            try { File.AppendAllText(Path.Combine(Database.PastaDados, "erros.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} AjustesView.TrocarDeEspaco: {ex}\n"); } catch { }
        }
        finally { pedindoTroca = false; }
    }

    /// <summary>
    /// A void request runs synchronously and is reported as already completed.
    /// </summary>
    static Task AguardarPedido(Action pedido) { pedido(); return Task.CompletedTask; }
    /// <summary>
    /// A null task from the request counts as completed, so awaiting it never fails.
    /// </summary>
    static Task AguardarPedido(Func<Task> pedido) => pedido() ?? Task.CompletedTask;

    /// <summary>
    /// Returns the two counts separately so the dialog text can name avisos and anúncios with their
    /// own singular or plural forms.
    /// </summary>
    static (int avisos, int anuncios) ItensComArquivoAnexado() =>
        (Database.GetAvisosDesteEspaco().Count(v => UsaArquivoAnexado(v.Fonte, v.AudioArquivo)),
         Database.GetAnunciosDesteEspaco().Count(a => UsaArquivoAnexado(a.Fonte, a.AudioArquivo)));

    /// <summary>
    /// Requires an exact, case-sensitive "arquivo" source and a non-blank file name. For example,
    /// source "Arquivo", or a file name of only spaces, does not count as attached.
    /// </summary>
    internal static bool UsaArquivoAnexado(string fonte, string arquivo) =>
        string.Equals(fonte, "arquivo", StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(arquivo);

    /// <summary>
    /// Builds the confirmation text. For example, 2 avisos and 1 anúncio give "2 avisos e 1
    /// anúncio" with the verb "usam", while a single item of either kind uses "usa".
    /// </summary>
    string TextoPerguntaTroca(int avisos, int anuncios)
    {
        var partes = new System.Collections.Generic.List<string>();
        if (avisos > 0) partes.Add(avisos == 1 ? "1 aviso" : $"{avisos} avisos");
        if (anuncios > 0) partes.Add(anuncios == 1 ? "1 anúncio" : $"{anuncios} anúncios");

        string lista = string.Join(" e ", partes);
        string verbo = avisos + anuncios == 1 ? "usa" : "usam";
        // The closing clause has three cases: the plan allows attached audio, the plan is
        // confirmed not to allow it, or the plan has not been confirmed by the server yet.
        var permissao = AudioImport.PermissaoDoPlano(Lic);
        string depoisDaTroca = permissao.Pode
            ? "é preciso anexar o arquivo de novo."
            : permissao.Confirmada
                ? "o plano atual não inclui áudio anexado para anexar o arquivo de novo."
                : "anexar o arquivo de novo depende de o plano incluir áudio anexado, e isso ainda não foi confirmado com o servidor.";

        return $"Neste espaço, {lista} {verbo} arquivo de áudio anexado neste computador. " +
            "Os que forem só deste espaço saem deste computador na troca e param de tocar aqui. " +
            "O arquivo continua guardado neste computador, na pasta Importados, e volta a ser usado sozinho se o aviso ou anúncio voltar para este computador ainda com o arquivo. " +
            $"Se você sair da conta neste computador antes disso, a ligação com o arquivo se perde e {depoisDaTroca} " +
            "Os que também forem do espaço escolhido, ou de todos os espaços, ficam como estão.";
    }

    /// <summary>
    /// Example: 3 files totalling 1,536 bytes show "3 arquivo(s) · 2 KB", because 1.5 rounds to 2.
    /// </summary>
    void AtualizaCacheInfo()
    {
        var (n, bytes) = AudioStore.TamanhoCache();
        cacheInfo = $"{n} arquivo(s) · {Math.Round(bytes / 1024.0)} KB";
    }

    /// <summary>
    /// Non-numeric input is ignored. Otherwise the value is clamped to 1..365 and saved right away;
    /// typing 0 stores 1.
    /// </summary>
    void SetCacheDias(ChangeEventArgs e)
    {
        if (int.TryParse(e.Value?.ToString(), out var v))
        {
            cacheDias = Math.Clamp(v, 1, 365);
            Database.SetConfig("audio_cache_dias", cacheDias.ToString());
        }
    }

    /// <summary>
    /// Shows how many files and how many KB were removed, then refreshes the size row so it
    /// reflects what remains.
    /// </summary>
    void LimparTemporarios()
    {
        var (n, bytes) = AudioStore.LimpaCache();     // só o cache/temporário — NUNCA os salvos
        msgLimpeza = $"{n} arquivo(s) removido(s) · {Math.Round(bytes / 1024.0)} KB liberados. " +
            "Os áudios dos avisos e anúncios cadastrados são mantidos — é com eles que o SIA fala sem internet.";
        AtualizaCacheInfo();
    }

    /// <summary>
    /// Falls back to the voice id when the display name is empty.
    /// </summary>
    private string NomeVozAiPadrao() =>
        string.IsNullOrEmpty(Player.VozPadraoElevenNome)
            ? Player.VozPadraoElevenId
            : Player.VozPadraoElevenNome;

    /// <summary>
    /// Troca da Voz AI antiga para a voz padrao do SIA, confirmando com o cliente
    /// antes. So aparece na secao "Voz padrao" quando a voz padrao deste computador
    /// ainda e uma Voz AI.
    /// </summary>
    async Task UsarVozPadraoDoSia()
    {
        // Shared guard with the other voice action; the finally block always releases it.
        if (trocandoVoz) return;
        erroVoz = ""; trocandoVoz = true;
        try
        {
            // Without a captured dialog, the change is refused with a message instead of being
            // applied unconfirmed.
            if (confirmarVoz == null)
            {
                erroVoz = "Não foi possível trocar a voz agora. Tente de novo em instantes.";
                return;
            }

            // A Voz AI em uso na hora da tela aberta: se ela mudar no meio da confirmacao,
            // a troca nao grava por cima.
            string vozAntes = Player.VozPadraoElevenId;

            bool confirmou = await confirmarVoz.PerguntarAsync(
                "Usar a voz padrão do SIA?",
                "Neste computador, a voz padrão deixa de ser a Voz AI “" + NomeVozAiPadrao() + "” e passa a ser a voz padrão do SIA. Se a conta tiver outros computadores que ainda mostram este aviso em Ajustes, faça a troca em cada um deles. Se o seu plano não incluir Vozes AI, não dá para voltar para esta voz depois de trocar. Avisos e anúncios que têm Voz AI própria não mudam.",
                "Usar a voz padrão");
            // Nothing is written if the user cancels, if the screen closed, if no AI voice id was
            // set, or if the id changed while the dialog was open. For example, a different id set
            // meanwhile leaves both settings untouched.
            if (!confirmou || !_vivo || string.IsNullOrEmpty(vozAntes)
                || Player.VozPadraoElevenId != vozAntes)
                return;

            // Anota a Voz AI dispensada antes de trocar o provedor da voz padrao.
            Database.SetConfig("voz_padrao_ai_dispensada", vozAntes);
            // The config key is written before the player property, so the dismissed id is already
            // stored even if a later step throws.
            Player.VozPadraoAiDispensadaId = vozAntes;
            // The provider switch has its own try. A failure there is only logged, with no message
            // on screen, while the dismissed voice id stays recorded.
            try
            {
                Database.SetConfig("voz_padrao_provedor", "google");
                Player.VozPadraoProvedor = "google";
            }
            catch (Exception ex)
            {
                RegistrarErroVoz("UsarVozPadraoDoSia (voz_padrao_provedor)", ex);
            }
        }
        catch (Exception ex)
        {
            // Failures before or during the confirmation land here and show the generic message.
            erroVoz = "Não foi possível trocar a voz agora. Tente de novo em instantes.";
            RegistrarErroVoz("UsarVozPadraoDoSia", ex);
        }
        finally
        {
            trocandoVoz = false;
        }
    }

    /// <summary>
    /// Leva os avisos e anuncios que usam a voz padrao deste computador de volta a voz
    /// padrao do SIA, depois da confirmacao na tela.
    /// </summary>
    async Task VoltarVozPadraoNesteComputador()
    {
        // Same guard and dialog rules as UsarVozPadraoDoSia.
        if (trocandoVoz) return;
        erroVoz = ""; trocandoVoz = true;
        try
        {
            if (confirmarVoz == null)
            {
                erroVoz = "Não foi possível trocar a voz agora. Tente de novo em instantes.";
                return;
            }

            bool confirmou = await confirmarVoz.PerguntarAsync(
                "Voltar à voz padrão do SIA?",
                "Neste computador, os avisos e anúncios que usam a voz padrão passam a falar com a voz padrão do SIA, a mesma dos outros computadores. Pela tela não dá para voltar à voz escolhida antes.",
                "Voltar à voz padrão");
            // Cancelling, or closing the screen while the dialog was open, writes nothing.
            if (!confirmou || !_vivo) return;

            // The config key is written first and the live player name second, both with the same
            // value used at startup for a blank voice name.
            Database.SetConfig("voz", "google");
            Player.VozNome = "google";
        }
        catch (Exception ex)
        {
            erroVoz = "Não foi possível trocar a voz agora. Tente de novo em instantes.";
            RegistrarErroVoz("VoltarVozPadraoNesteComputador", ex);
        }
        finally
        {
            trocandoVoz = false;
        }
    }

    /// <summary>
    /// Script interop cannot run before the first render, so the stored theme is read here. The
    /// explicit StateHasChanged then highlights the matching button, and any failure keeps "dark".
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (first)
        {
            try
            {
                tema = await JS.InvokeAsync<string>("siaGetTheme");
                StateHasChanged();
            }
            catch { }
        }
    }

    /// <summary>
    /// The field changes before the interop call, so the button highlight follows the click even if
    /// the script call fails and is swallowed.
    /// </summary>
    async Task SetTema(string t)
    {
        tema = t;
        try { await JS.InvokeVoidAsync("siaSetTheme", t); } catch { }
    }
}
