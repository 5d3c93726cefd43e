/*
 * Renders and runs the announcements screen: a form to create or edit one announcement next to the
 * list of announcements stored for this computer's space. The form fields and `editId` together
 * hold the item being edited; an `editId` of 0 means a new item. `OnInitialized` loads the list,
 * may open one item for editing, and subscribes to `Sync.Mudou` so the list reloads after a sync.
 * `Salvar` validates, writes through `Database`, asks `Player` to prepare the audio, then clears
 * the form and reloads. `Excluir` and `Desfazer` ask through the captured `Confirmacao` modal
 * first, and `Dispose` unsubscribes and marks the component dead so late callbacks do nothing.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SIA3.Services;

namespace SIA3.Components;

/// <summary>
/// Implements IDisposable so the `Sync.Mudou` handler added in `OnInitialized` is removed when the
/// component goes away.
/// </summary>
public class AnunciosView : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private Licenca Lic { get; set; } = default!;
    [Inject] private Sincronizacao Sync { get; set; } = default!;
    [Inject] private AudioPlayer Player { get; set; } = default!;
    /// <summary>
    /// Current list shown on screen; `Salvar` also reads it to learn the previous `Fonte` of the
    /// item being edited, and `Excluir` reads it for the confirmation label.
    /// </summary>
    private List<Anuncio> itens = new();
    /// <summary>
    /// `tipo` holds only the option values "primario" or "secundario" from the select; the list
    /// shows anything that is not "secundario" as Primário.
    /// </summary>
    private string nome = "", mensagem = "", tipo = "primario";
    private string erro = "";
    // Fonte de áudio salva junto com o anúncio.
    private string fonte = "padrao";
    /// <summary>
    /// Kept in sync with `FonteAudioPicker` through its Changed callbacks; only meaningful when
    /// `fonte` is "eleven".
    /// </summary>
    private string vozId = "", vozNome = "";
    private string audioArquivo = "";
    /// <summary>
    /// Default time for a new item; `Cancelar` resets to the same 12:00.
    /// </summary>
    private TimeOnly horario = new(12, 0);
    /// <summary>
    /// Day indexes 0 to 6, matching the positions in `nomesDia` (0 = Dom); an empty set means every
    /// day, as the header text says.
    /// </summary>
    private HashSet<int> dias = new();
    private string[] nomesDia = { "Dom", "Seg", "Ter", "Qua", "Qui", "Sex", "Sáb" };

    /// <summary>
    /// 0 while creating; otherwise the Id of the item loaded by `Editar`, which switches the title,
    /// the save button and the highlighted row.
    /// </summary>
    private long editId;

    // Confirmação de exclusão (modal próprio).
    private Confirmacao confirmar = default!;

    /// <summary>
    /// Set to false in `Dispose`; async paths check it after awaiting so they do not reload or
    /// render a component that is already gone.
    /// </summary>
    private bool _vivo = true;

    /// <summary>
    /// Sequence numbers are literal constants and must keep the same position between renders for
    /// the diff to match elements; inside the loops the same numbers repeat for every iteration.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.AddMarkupContent(0, "<div class=\"view-title\">Anúncios</div>\n");
        b.AddMarkupContent(1, "<div class=\"muted\" style=\"margin:2px 0 10px\">Tocam num horário específico. Nenhum dia marcado = todos os dias.</div>\n\n");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "views");

        // Formulário
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "card");
        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "card-h");
        b.OpenElement(8, "span");
        b.AddContent(9, editId > 0 ? "Editar anúncio" : "Novo anúncio");
        b.CloseElement();
        if (editId > 0)
        {
            b.OpenElement(10, "button");
            b.AddAttribute(11, "class", "ico");
            b.AddAttribute(12, "title", "Cancelar edição");
            // The cancel button exists only in edit mode and simply calls `Cancelar` to drop the
            // loaded values.
            b.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancelar));
            b.AddMarkupContent(14, "<i class=\"bi bi-x-lg\"></i>");
            b.CloseElement();
        }
        b.CloseElement();

        b.AddMarkupContent(15, "<label class=\"fld-l\">Nome</label>\n");
        b.OpenElement(16, "input");
        b.AddAttribute(17, "class", "fld");
        b.AddAttribute(18, "placeholder", "Ex.: Promoção do dia");
        // Value plus onchange binder plus `SetUpdatesAttributeName` is the manual form of a
        // two-way bind: the field updates when the input loses focus, not on each keystroke.
        b.AddAttribute(19, "value", BindConverter.FormatValue(nome));
        b.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder(this, v => { nome = v; }, nome));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();

        b.OpenElement(21, "div");
        b.AddAttribute(22, "style", "display:flex;gap:10px");
        b.OpenElement(23, "div");
        b.AddAttribute(24, "style", "flex:1");
        b.AddMarkupContent(25, "<label class=\"fld-l\">Horário</label>\n");
        b.OpenElement(26, "input");
        b.AddAttribute(27, "class", "fld");
        b.AddAttribute(28, "type", "time");
        // The time input is formatted and parsed with "HH:mm:ss" in the invariant culture so the
        // browser value round-trips into `horario` regardless of the machine's locale.
        b.AddAttribute(29, "value", BindConverter.FormatValue(horario, "HH:mm:ss", CultureInfo.InvariantCulture));
        b.AddAttribute(30, "onchange", EventCallback.Factory.CreateBinder(this, v => { horario = v; }, horario, "HH:mm:ss", CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(31, "div");
        b.AddAttribute(32, "style", "flex:1");
        b.AddMarkupContent(33, "<label class=\"fld-l\">Tipo</label>\n");
        b.OpenElement(34, "select");
        b.AddAttribute(35, "class", "fld");
        b.AddAttribute(36, "value", BindConverter.FormatValue(tipo));
        b.AddAttribute(37, "onchange", EventCallback.Factory.CreateBinder(this, v => { tipo = v; }, tipo));
        b.SetUpdatesAttributeName("value");
        b.OpenElement(38, "option");
        b.AddAttribute(39, "value", "primario");
        b.AddMarkupContent(40, "Primário (tela + áudio)");
        b.CloseElement();
        b.OpenElement(41, "option");
        b.AddAttribute(42, "value", "secundario");
        b.AddMarkupContent(43, "Secundário (só áudio)");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(44, "<label class=\"fld-l\">Mensagem</label>\n");
        b.OpenElement(45, "textarea");
        b.AddAttribute(46, "class", "fld");
        b.AddAttribute(47, "style", "min-height:60px;resize:none");
        b.AddAttribute(48, "placeholder", "O que o SIA vai falar…");
        b.AddAttribute(49, "value", BindConverter.FormatValue(mensagem));
        b.AddAttribute(50, "onchange", EventCallback.Factory.CreateBinder(this, v => { mensagem = v; }, mensagem));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();

        // Each parameter is paired with a Changed callback that writes back to the matching field,
        // so the picker edits `fonte`, `vozId`, `vozNome` and `audioArquivo` directly; the message
        // text is passed for its estimate.
        b.OpenComponent<FonteAudioPicker>(51);
        b.AddComponentParameter(52, "TextoEstimativa", mensagem);
        b.AddComponentParameter(53, "Fonte", fonte);
        b.AddComponentParameter(54, "FonteChanged", EventCallback.Factory.Create<string>(this, v => { fonte = v; }));
        b.AddComponentParameter(55, "VozId", vozId);
        b.AddComponentParameter(56, "VozIdChanged", EventCallback.Factory.Create<string>(this, v => { vozId = v; }));
        b.AddComponentParameter(57, "VozNome", vozNome);
        b.AddComponentParameter(58, "VozNomeChanged", EventCallback.Factory.Create<string>(this, v => { vozNome = v; }));
        b.AddComponentParameter(59, "AudioArquivo", audioArquivo);
        b.AddComponentParameter(60, "AudioArquivoChanged", EventCallback.Factory.Create<string>(this, v => { audioArquivo = v; }));
        b.CloseComponent();

        b.AddMarkupContent(61, "<label class=\"fld-l\">Dias da semana</label>\n");
        b.OpenElement(62, "div");
        b.AddAttribute(63, "class", "dias");
        for (int i = 0; i < 7; i++)
        {
            // Copies the loop counter because a `for` variable is shared across iterations;
            // capturing `i` directly would make every button toggle day 7.
            int dd = i;
            b.OpenElement(64, "button");
            b.AddAttribute(65, "type", "button");
            b.AddAttribute(66, "class", "dia " + (dias.Contains(dd) ? "on" : ""));
            b.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleDia(dd)));
            b.AddContent(68, nomesDia[dd]);
            b.CloseElement();
        }
        b.CloseElement();

        if (!string.IsNullOrEmpty(erro))
        {
            b.OpenElement(69, "div");
            b.AddAttribute(70, "class", "form-erro");
            b.AddMarkupContent(71, "<i class=\"bi bi-exclamation-circle\"></i> ");
            b.AddContent(72, erro);
            b.CloseElement();
        }

        b.OpenElement(73, "div");
        b.AddAttribute(74, "style", "display:flex;gap:10px;margin-top:16px");
        b.OpenElement(75, "button");
        b.AddAttribute(76, "class", "act ghost");
        b.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Testar));
        // Disabled while a test runs or while the message is blank, matching the guard at the
        // start of `Testar`.
        b.AddAttribute(78, "disabled", testando || string.IsNullOrWhiteSpace(mensagem));
        b.OpenElement(79, "i");
        b.AddAttribute(80, "class", "bi " + (testando ? "bi-hourglass-split" : "bi-volume-up"));
        b.CloseElement();
        b.AddContent(81, " ");
        b.AddContent(82, testando ? "Testando…" : "Testar");
        b.CloseElement();
        b.OpenElement(83, "button");
        b.AddAttribute(84, "class", "act primary");
        b.AddAttribute(85, "style", "flex:1");
        b.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Salvar));
        b.OpenElement(87, "i");
        b.AddAttribute(88, "class", "bi " + (editId > 0 ? "bi-check-lg" : "bi-plus-lg"));
        b.CloseElement();
        b.AddContent(89, " ");
        b.AddContent(90, editId > 0 ? "Atualizar" : "Salvar anúncio");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // Lista
        b.OpenElement(91, "div");
        b.AddAttribute(92, "class", "card list-card");
        b.OpenElement(93, "div");
        b.AddAttribute(94, "class", "card-h");
        b.AddMarkupContent(95, "<span>Cadastrados</span>");
        b.OpenElement(96, "span");
        b.AddAttribute(97, "class", "muted");
        b.AddContent(98, itens.Count);
        b.AddContent(99, " no total");
        b.CloseElement();
        b.CloseElement();

        if (itens.Count == 0)
        {
            b.AddMarkupContent(100, "<div class=\"empty\"><i class=\"bi bi-broadcast\"></i><div>Nenhum anúncio ainda</div></div>");
        }
        else
        {
            foreach (var a in itens)
            {
                b.OpenElement(101, "div");
                // The row whose Id equals `editId` gets the "editing" class; with `editId` 0, no
                // stored row matches.
                b.AddAttribute(102, "class", "row-item " + (a.Id == editId ? "editing" : ""));
                b.OpenElement(103, "span");
                b.AddAttribute(104, "class", "time");
                b.AddContent(105, a.Horario);
                b.CloseElement();

                b.OpenElement(106, "div");
                b.AddAttribute(107, "style", "flex:1;min-width:0");
                b.OpenElement(108, "div");
                b.AddAttribute(109, "class", "ri-nome");
                b.AddContent(110, a.Nome);
                b.CloseElement();
                b.OpenElement(111, "div");
                b.AddAttribute(112, "class", "ri-sub");
                b.AddContent(113, Database.DiasLabel(a.Dias));
                b.AddMarkupContent(114, " · ");
                b.AddContent(115, a.Tipo == "secundario" ? "Secundário" : "Primário");
                // Source label: "eleven" adds the AI voice tag plus its name when one is stored,
                // "arquivo" adds the file tag, any other source adds nothing.
                b.AddContent(116, a.Fonte == "eleven"
                    ? " · 🎙 Voz AI" + (string.IsNullOrEmpty(a.VozNome) ? "" : " · " + a.VozNome)
                    : a.Fonte == "arquivo" ? " · 🎵 arquivo" : "");
                b.CloseElement();

                if (!a.Ativo)
                    b.AddMarkupContent(117, "<div class=\"ri-sub\" style=\"margin-top:4px\"><span class=\"pill\">Desativado pelo site</span>\n<span> não toca em nenhum computador desta conta.</span></div>");

                // A non-empty `RecusaPlano` holds the reason a change was not sent to the site;
                // the pill, that reason and the text from `ComplementoRecusa` are shown together.
                if (!string.IsNullOrEmpty(a.RecusaPlano))
                {
                    b.OpenElement(118, "div");
                    b.AddAttribute(119, "class", "ri-sub");
                    b.AddAttribute(120, "style", "margin-top:4px");
                    b.AddMarkupContent(121, "<span class=\"pill\">Não enviado ao site</span>\n");
                    b.OpenElement(122, "span");
                    b.AddContent(123, a.RecusaPlano);
                    b.CloseElement();
                    b.AddMarkupContent(124, "\n");
                    b.OpenElement(125, "span");
                    b.AddContent(126, ComplementoRecusa(a));
                    b.CloseElement();
                    b.CloseElement();
                    if (PodeDesfazer(a))
                    {
                        b.OpenElement(127, "button");
                        b.AddAttribute(128, "class", "act ghost");
                        b.AddAttribute(129, "style", "margin-top:6px;padding:5px 10px;font-size:12px");
                        // One `desfazendo` flag disables every undo button on the list while any
                        // undo is in progress.
                        b.AddAttribute(130, "disabled", desfazendo);
                        b.AddAttribute(131, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Desfazer(a)));
                        b.AddMarkupContent(132, "<i class=\"bi bi-arrow-counterclockwise\"></i> Desfazer a alteração\n");
                        b.CloseElement();
                    }
                }

                if (!string.IsNullOrWhiteSpace(a.Mensagem))
                {
                    b.OpenElement(133, "div");
                    b.AddAttribute(134, "class", "ri-msg");
                    b.AddMarkupContent(135, "“");
                    b.AddContent(136, a.Mensagem);
                    b.AddMarkupContent(137, "”");
                    b.CloseElement();
                }
                b.CloseElement();

                b.OpenElement(138, "button");
                b.AddAttribute(139, "class", "ico");
                b.AddAttribute(140, "title", "Editar");
                b.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Editar(a)));
                b.AddMarkupContent(142, "<i class=\"bi bi-pencil\"></i>");
                b.CloseElement();
                b.OpenElement(143, "button");
                b.AddAttribute(144, "class", "ico danger");
                b.AddAttribute(145, "title", "Excluir");
                // Only the Id is passed; `Excluir` looks the item up again in `itens` to build its
                // warning.
                b.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Excluir(a.Id)));
                b.AddMarkupContent(147, "<i class=\"bi bi-trash\"></i>");
                b.CloseElement();
                b.CloseElement();
            }
        }
        b.CloseElement();
        b.CloseElement();

        // The modal is rendered once at the end; its reference is stored in `confirmar` and used
        // by `Excluir` and `Desfazer` to ask before acting.
        b.OpenComponent<Confirmacao>(148);
        b.AddComponentReferenceCapture(149, r => { confirmar = (Confirmacao)r; });
        b.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // The list must be loaded before the lookup below, or a pending edit request would never
        // find its item.
        Carregar();
        if (UiBus.EditarAnuncioId > 0)
        {
            var a = itens.FirstOrDefault(x => x.Id == UiBus.EditarAnuncioId);
            // The shared request is cleared before use so it is consumed once; an Id not present
            // in this space's list is dropped silently.
            UiBus.EditarAnuncioId = 0;
            if (a is not null) Editar(a);
        }
        Sync.Mudou += AoSincronizar;
    }
    /// <summary>
    /// The sync event may fire outside the renderer's context, so the work is marshalled through
    /// `InvokeAsync`; after `Dispose`, the `_vivo` check skips it.
    /// </summary>
    private void AoSincronizar() => InvokeAsync(() =>
    {
        if (!_vivo) return;
        // A failure while reloading is appended with a timestamp to erros.log in
        // `Database.PastaDados`; a failure while writing that log is swallowed so the handler
        // never throws.
        try { Carregar(); StateHasChanged(); } catch (Exception e) { try { File.AppendAllText(Path.Combine(Database.PastaDados, "erros.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} AnunciosView.AoSincronizar: {e}\n"); } catch { } }
    });
    public void Dispose() { _vivo = false; Sync.Mudou -= AoSincronizar; }
    // Cada computador mostra e gerencia só os anúncios do seu espaço.
    private void Carregar() => itens = Database.GetAnunciosDesteEspaco();

    // Anúncio: toca a MENSAGEM (texto digitado), no horário marcado.
    private void ToggleDia(int d) { if (!dias.Remove(d)) dias.Add(d); }

    /// <summary>
    /// True while `Testar` awaits playback; drives the disabled state, the hourglass icon and the
    /// "Testando…" label.
    /// </summary>
    private bool testando;

    // Testa com a fonte escolhida na tela — reflete o que está digitado na hora.
    private async Task Testar()
    {
        // Repeated clicks while a test is already playing return here instead of starting a second
        // playback.
        if (testando || string.IsNullOrWhiteSpace(mensagem)) return;
        testando = true; erro = "";
        try
        {
            // Plays what the form currently holds, with the message trimmed, even if it has not
            // been saved; `editId` is 0 for an unsaved item.
            var r = await Player.TocarRegistroAsync(fonte, vozId, audioArquivo, mensagem.Trim(), 1, vozNome, "anuncio", editId);
            // Any history event other than "EXECUTADO" is reported in the form, using the result's
            // public detail.
            if (r.EventoHistorico("EXECUTADO") != "EXECUTADO") erro = "O teste não saiu como devia: " + r.DetalhePublico;
        }
        catch (Exception e) { erro = "Não saiu som nenhum: " + e.Message; }
        finally { testando = false; }
    }

    /// <summary>
    /// Copies the stored item into the form fields; if `Horario` does not parse, the previous
    /// `horario` value stays in place.
    /// </summary>
    private void Editar(Anuncio a)
    {
        editId = a.Id; nome = a.Nome; mensagem = a.Mensagem; tipo = a.Tipo;
        fonte = a.Fonte; vozId = a.VozId; vozNome = a.VozNome; audioArquivo = a.AudioArquivo;
        if (TimeOnly.TryParse(a.Horario, out var ht)) horario = ht;
        // Rebuilds the day set from the stored comma list, e.g. "1,3,5" gives {1, 3, 5}; empty or
        // non-numeric parts are skipped, and a null `Dias` gives an empty set, meaning all days.
        dias = new HashSet<int>();
        foreach (var p in (a.Dias ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            if (int.TryParse(p, out var n)) dias.Add(n);
    }

    /// <summary>
    /// Resets every form field to the same defaults as the field initializers and leaves edit mode;
    /// `Salvar`, `Excluir` and `Desfazer` reuse it.
    /// </summary>
    private void Cancelar()
    {
        editId = 0; nome = ""; mensagem = ""; tipo = "primario";
        horario = new TimeOnly(12, 0); dias = new HashSet<int>(); erro = "";
        fonte = "padrao"; vozId = ""; vozNome = ""; audioArquivo = "";
    }

    /// <summary>
    /// Checks run in order and the first failure sets `erro` and returns, so nothing is written
    /// until every check passes.
    /// </summary>
    private void Salvar()
    {
        erro = "";
        // An empty string from `MotivoParaNaoSalvar` means the chosen source is allowed; any other
        // text is shown as the error.
        var recusa = AudioImport.MotivoParaNaoSalvar(Lic, fonte);
        if (recusa != "") { erro = recusa; return; }
        if (string.IsNullOrWhiteSpace(nome)) { erro = "Digite um nome para o anúncio."; return; }
        if (string.IsNullOrWhiteSpace(mensagem)) { erro = "Digite a mensagem que o SIA vai falar."; return; }
        // Voz AI é recurso Pro: sem ele, só passa o anúncio que já estava assim.
        if (fonte == "eleven" && !(Lic.AiVoiceEnabled ?? false)
            && itens.FirstOrDefault(x => x.Id == editId)?.Fonte != "eleven")
        { erro = "Vozes AI fazem parte dos planos Pro e Pro Max. Escolha a voz padrão."; return; }
        if (fonte == "eleven" && string.IsNullOrEmpty(vozId)) { erro = "Escolha uma Voz AI antes de salvar."; return; }
        if (fonte == "arquivo" && string.IsNullOrEmpty(audioArquivo)) { erro = "Importe o arquivo de áudio (ou mude a fonte)."; return; }
        var anuncio = new Anuncio
        {
            Id = editId, Nome = nome.Trim(), Horario = horario.ToString("HH:mm"),
            Mensagem = mensagem?.Trim() ?? "", Tipo = tipo, Dias = string.Join(",", dias),
            Fonte = fonte, VozId = vozId, VozNome = vozNome, AudioArquivo = audioArquivo
        };
        long id;
        // An update reuses `editId`; an insert takes the Id returned by `AddAnuncio`, so the audio
        // below is tied to the right row either way.
        if (editId > 0) { Database.UpdateAnuncio(anuncio); id = editId; }
        else id = Database.AddAnuncio(anuncio);
        // Gera o áudio desta fonte já, para não depender de ele ser tocado no palco antes.
        Player.SalvarAudioDefinitivoAsync("anuncio", id, anuncio.Fonte, anuncio.VozId, anuncio.VozNome, anuncio.Mensagem, anuncio.AudioArquivo);
        // The form is cleared before reloading so the new or updated item appears without an
        // "editing" highlight.
        Cancelar();
        Carregar();
    }

    /// <summary>
    /// Builds the confirmation from the item found in `itens`; a missing item or blank name falls
    /// back to "este anúncio", and an imported audio file adds the warning that it will be erased.
    /// </summary>
    private async Task Excluir(long id)
    {
        var a = itens.FirstOrDefault(x => x.Id == id);
        var temAudio = a != null && !string.IsNullOrEmpty(a.AudioArquivo);
        var rotulo = string.IsNullOrWhiteSpace(a?.Nome) ? "este anúncio" : "\"" + a.Nome + "\"";
        var aviso = temAudio ? "O áudio que você importou para ele será APAGADO do computador e não tem como recuperar." : "";
        if (!await confirmar.PerguntarAsync("Excluir " + rotulo + "?", aviso, "Excluir")) return;
        // If the item being deleted is the one in the form, the form is cleared so `editId` does
        // not point at a removed row.
        if (id == editId) Cancelar();
        Database.DeleteAnuncio(id);
        Carregar();
    }

    /// <summary>
    /// Picks the explanation for a refused change. A source other than "arquivo" is simply resent.
    /// With "arquivo", the text depends on whether the item and its file are already on the server:
    /// both, only the item, or neither.
    /// </summary>
    private static string ComplementoRecusa(Anuncio a)
    {
        if (a.Fonte != "arquivo")
            return "Ele continua guardado neste computador e é enviado de novo no próximo ciclo.";
        if (a.NoServidor && a.ArquivoNoServidor)
            return "A alteração feita aqui não chegou ao site: neste computador ele continua tocando com o arquivo anexado, e no site fica a versão anterior. Enquanto a alteração estiver pendente, a troca de espaço espera. Para voltar à versão do site sem perder o arquivo, use Desfazer a alteração.";
        if (a.NoServidor)
            return "A alteração feita aqui não chegou ao site e, enquanto usar o arquivo anexado, ele não toca neste computador. Com outra fonte de áudio a alteração é enviada e ele volta a tocar.";
        return "Ele continua guardado neste computador, mas não toca aqui enquanto usar o arquivo anexado. Com outra fonte de áudio ele volta a tocar e é enviado.";
    }

    // Desfazer só faz sentido quando há uma versão válida no site para voltar.
    private static bool PodeDesfazer(Anuncio a) =>
        !string.IsNullOrEmpty(a.RecusaPlano) && a.Fonte == "arquivo" && a.NoServidor && a.ArquivoNoServidor;

    /// <summary>
    /// Returns at once while another undo is running or before the modal reference has been
    /// captured.
    /// </summary>
    private async Task Desfazer(Anuncio a)
    {
        if (desfazendo || confirmar is null) return;
        var rotulo = string.IsNullOrWhiteSpace(a.Nome) ? "este anúncio" : "\"" + a.Nome + "\"";
        if (!await confirmar.PerguntarAsync("Desfazer a alteração de " + rotulo + "?",
            "A alteração feita neste computador é descartada e o anúncio volta a ficar como está no site, com o mesmo arquivo de áudio. A alteração não tem como ser recuperada.",
            "Desfazer")) return;
        // The confirmation awaits user input, so the component may have been disposed meanwhile;
        // nothing more is done then.
        if (!_vivo) return;
        desfazendo = true; erro = "";
        try
        {
            // The sync service returns a success flag and a message; on failure the message
            // becomes the form error, and on success a form holding this item is cleared.
            var (ok, msg) = await Sync.DesfazerAlteracaoRecusadaAsync("anuncio", a.Id);
            if (!ok) erro = msg;
            else if (a.Id == editId) Cancelar();
        }
        catch (Exception e) { erro = "Não foi possível desfazer agora: " + e.Message; }
        finally { desfazendo = false; }
        // Reloads whether the undo succeeded or failed, but only while the component is still
        // alive.
        if (_vivo) Carregar();
    }

    /// <summary>
    /// Set by `Desfazer` around the sync call and reset in its `finally` block, so an exception
    /// does not leave the undo buttons disabled.
    /// </summary>
    private bool desfazendo;
}
