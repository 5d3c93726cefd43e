/*
 * Renders a login card that either shows the e-mail/password form or, when the server says the
 * account is already in use, a prompt to take over that other session. The Enter key, the Entrar
 * button and the takeover button all lead to TentarAsync. TentarAsync marks the component busy,
 * calls Auth.EntrarAsync and turns the response code into a banner or the takeover prompt; on
 * success it invokes AoEntrar. The _conflito field decides which branch BuildRenderTree draws, and
 * Cancelar clears it to go back to the form. OnInitialized fills the fields from SessaoLocal, and
 * the "remember" choice is written back to it before each attempt.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SIA3.Services;

namespace SIA3.Components;

/// <summary>
/// Tela "Entrar na conta" (e-mail + senha), com copy pt-BR, ícones Bootstrap e
/// classes .login-*. Faz o sign-in inteiro: chama Auth.EntrarAsync, trata os
/// códigos de erro visíveis em pt-BR e dispara AoEntrar para o pai prosseguir.
/// </summary>
public class LoginView : ComponentBase
{
    /// <summary>
    /// Blazor injects this before any lifecycle method runs, so the null! placeholder is never
    /// read.
    /// </summary>
    [Inject] private Autenticacao Auth { get; set; } = null!;

    /// <summary>Acionado quando o sign-in é bem-sucedido.</summary>
    [Parameter] public EventCallback AoEntrar { get; set; }

    /// <summary>Mensagem que explica porque a tela apareceu.</summary>
    [Parameter] public string MensagemInicial { get; set; } = "";

    private string _email = "";
    private string _senha = "";
    /// <summary>
    /// An empty string means no banner; _erroGrave picks the error style with an octagon icon over
    /// the attention style with an info icon.
    /// </summary>
    private string _erro = "";
    private bool _erroGrave;
    /// <summary>
    /// Only the two subscription codes set this, and every new attempt resets it.
    /// </summary>
    private bool _mostrarLinkAssinatura;
    /// <summary>
    /// While true, every input and button is disabled and TeclaAsync ignores Enter, so a second
    /// request cannot start while one is pending.
    /// </summary>
    private bool _ocupado;
    private bool _lembrar;

    /// <summary>Quem está ocupando a conta — não-null = mostrando a pergunta de "tirar".</summary>
    private Conflito? _conflito;

    /// <summary>
    /// Only whitespace counts as empty here: a password of "  " keeps the button disabled, while "
    /// x " passes and is sent untrimmed.
    /// </summary>
    private bool Preenchido =>
        !string.IsNullOrWhiteSpace(_email) && !string.IsNullOrWhiteSpace(_senha);

    /// <summary>
    /// The sequence numbers are fixed constants the renderer uses to match frames between renders;
    /// the conflict branch uses 5–32 and the form uses 33–78, so the two never share numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "login-wrap");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "login-card");
        builder.AddMarkupContent(4,
            "<div class=\"login-marca\"><div class=\"login-logo\"><i class=\"bi bi-broadcast\"></i></div>\n" +
            "      <div><div class=\"login-titulo\">SIA</div>\n" +
            "        <div class=\"login-sub\">Sistema Integrado de Avisos</div></div></div>");

        // Inside the same card, the takeover prompt replaces the whole form, including any banner.
        if (_conflito != null)
            RenderizarConflito(builder, _conflito);
        else
            RenderizarFormulario(builder);

        // Closes login-card first, then login-wrap, matching the two OpenElement calls above.
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shows the other device's name, an optional system line, the humanized last-activity text and
    /// an explanation, followed by two buttons that are both disabled while a request runs.
    /// </summary>
    private void RenderizarConflito(RenderTreeBuilder builder, Conflito conflito)
    {
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "login-aviso login-aviso-atencao");
        builder.AddMarkupContent(7,
            "<div class=\"login-aviso-tit\"><i class=\"bi bi-display\"></i> Sua conta já está sendo utilizada em outro computador</div>\n          ");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "login-conflito");

        builder.OpenElement(10, "div");
        builder.OpenElement(11, "b");
        builder.AddContent(12, conflito.Dispositivo);
        builder.CloseElement();
        builder.CloseElement();

        // Sistema defaults to "", so this line is left out when the server sent no system name.
        if (!string.IsNullOrWhiteSpace(conflito.Sistema))
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "login-conflito-l");
            builder.AddContent(15, conflito.Sistema);
            builder.CloseElement();
        }

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "login-conflito-l");
        builder.AddMarkupContent(18, "Última atividade: ");
        builder.AddContent(19, conflito.UltimaAtividade);
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(20, "\n          ");
        builder.AddMarkupContent(21,
            "<p class=\"login-conflito-p\">\n" +
            "            O servidor mantém esta conta em uso em um computador de cada vez. Se aquele\n" +
            "            computador não está mais sendo usado, você pode assumir aqui — ele será\n" +
            "            desconectado.\n" +
            "          </p>");
        builder.CloseElement();

        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "class", "login-btn");
        builder.AddAttribute(24, "disabled", _ocupado);
        // Taking over calls TentarAsync(true) with the same _email and _senha, which are still set
        // because the password is cleared only after success.
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AssumirAsync));
        builder.AddContent(26, _ocupado ? "Assumindo…" : "Encerrar a outra sessão e entrar aqui");
        builder.CloseElement();

        builder.AddMarkupContent(27, "\n        ");

        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "class", "login-btn-sec");
        builder.AddAttribute(30, "disabled", _ocupado);
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancelar));
        builder.AddContent(32, "Cancelar");
        builder.CloseElement();
    }

    private void RenderizarFormulario(RenderTreeBuilder builder)
    {
        // MensagemInicial also appears here, copied into _erro by OnInitialized with the attention
        // style.
        if (!string.IsNullOrEmpty(_erro))
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "login-aviso " + (_erroGrave ? "login-aviso-erro" : "login-aviso-atencao"));
            builder.OpenElement(35, "i");
            builder.AddAttribute(36, "class", "bi " + (_erroGrave ? "bi-exclamation-octagon" : "bi-info-circle"));
            builder.CloseElement();
            builder.AddMarkupContent(37, "\n            ");
            builder.OpenElement(38, "span");
            builder.AddContent(39, _erro);
            builder.CloseElement();
            if (_mostrarLinkAssinatura)
            {
                builder.AddMarkupContent(40,
                    "<div class=\"login-conflito-p\">\n" +
                    "                Renove em <b>assinaturas.example</b> e entre novamente.\n" +
                    "              </div>");
            }
            builder.CloseElement();
        }

        builder.AddMarkupContent(41, "<label class=\"login-lbl\">E-mail</label>\n        ");
        builder.OpenElement(42, "input");
        builder.AddAttribute(43, "class", "login-inp");
        builder.AddAttribute(44, "type", "email");
        builder.AddAttribute(45, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, TeclaAsync));
        builder.AddAttribute(46, "disabled", _ocupado);
        builder.AddAttribute(47, "autofocus");
        // Together with the binder and SetUpdatesAttributeName, this matches what @bind with the
        // oninput event produces: each keystroke updates _email, so the Entrar button enables as
        // soon as both fields are filled. A null value is stored as "".
        builder.AddAttribute(48, "value", BindConverter.FormatValue(_email));
        builder.AddAttribute(49, "oninput",
            EventCallback.Factory.CreateBinder(this, valor => _email = valor ?? "", _email));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.AddMarkupContent(50, "<label class=\"login-lbl\">Senha</label>\n        ");
        builder.OpenElement(51, "input");
        builder.AddAttribute(52, "class", "login-inp");
        builder.AddAttribute(53, "type", "password");
        builder.AddAttribute(54, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, TeclaAsync));
        builder.AddAttribute(55, "disabled", _ocupado);
        builder.AddAttribute(56, "value", BindConverter.FormatValue(_senha));
        builder.AddAttribute(57, "oninput",
            EventCallback.Factory.CreateBinder(this, valor => _senha = valor ?? "", _senha));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.OpenElement(58, "label");
        builder.AddAttribute(59, "class", "login-check");
        builder.OpenElement(60, "input");
        builder.AddAttribute(61, "type", "checkbox");
        builder.AddAttribute(62, "checked", _lembrar);
        builder.AddAttribute(63, "onchange",
            EventCallback.Factory.Create<ChangeEventArgs>(this, e => _lembrar = e.Value is true));
        builder.AddAttribute(64, "disabled", _ocupado);
        builder.CloseElement();
        builder.AddMarkupContent(65, "\n          ");
        builder.AddMarkupContent(66, "<span>Salvar credenciais neste computador</span>");
        builder.CloseElement();

        builder.OpenElement(67, "button");
        builder.AddAttribute(68, "class", "login-btn");
        builder.AddAttribute(69, "disabled", _ocupado || !Preenchido);
        builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EntrarAsync));
        builder.AddContent(71, _ocupado ? "Entrando…" : "Entrar");
        builder.CloseElement();

        builder.OpenElement(72, "div");
        builder.AddAttribute(73, "class", "login-rodape");
        builder.AddMarkupContent(74, "<span>Use a mesma conta do site.</span>\n          ");
        builder.OpenElement(75, "span");
        builder.AddAttribute(76, "class", "login-versao");
        builder.AddMarkupContent(77, "Versão ");
        builder.AddContent(78, Identidade.Versao);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs once before the first render: the fields are filled only when saving was turned on in
    /// an earlier session, and the initial message shows as a non-severe banner.
    /// </summary>
    protected override void OnInitialized()
    {
        _lembrar = SessaoLocal.SalvarCredenciais;
        if (_lembrar)
        {
            _email = SessaoLocal.Email ?? "";
            _senha = SessaoLocal.SenhaSalva ?? "";
        }

        if (!string.IsNullOrEmpty(MensagemInicial))
        {
            _erro = MensagemInicial;
            _erroGrave = false;
        }
    }

    private async Task TeclaAsync(KeyboardEventArgs e)
    {
        // Both inputs route Enter here; the guard repeats the Entrar button's disabled condition.
        if (e.Key == "Enter" && Preenchido && !_ocupado)
            await EntrarAsync();
    }

    private Task EntrarAsync() => TentarAsync(false);

    private Task AssumirAsync() => TentarAsync(true);

    /// <summary>
    /// Returns to the form without touching the typed e-mail, password or checkbox.
    /// </summary>
    private void Cancelar()
    {
        _conflito = null;
        _erro = "";
    }

    /// <summary>
    /// forcar is false from the form and true from the takeover prompt.
    /// </summary>
    private async Task TentarAsync(bool forcar)
    {
        _ocupado = true;
        _erro = "";
        _mostrarLinkAssinatura = false;
        // Re-renders before the await, so "Entrando…" and the disabled controls show while the
        // request is pending.
        StateHasChanged();

        // Grava a preferência antes de entrar, para que o login já respeite o
        // que o usuário marcou.
        SessaoLocal.SalvarCredenciais = _lembrar;

        // Only the e-mail is trimmed; the password is sent exactly as typed.
        var r = await Auth.EntrarAsync(_email.Trim(), _senha, forcar);
        _ocupado = false;

        if (r.Ok)
        {
            // The password is stored only after a successful login with the box checked, then
            // cleared from the field.
            if (_lembrar) SessaoLocal.GuardarSenha(_senha);
            _senha = ""; // limpa a senha da tela
            _conflito = null;
            // The return skips the final StateHasChanged; the parent takes over once AoEntrar
            // completes.
            await AoEntrar.InvokeAsync();
            return;
        }

        // For example, "sessao_em_uso" opens the takeover prompt with no banner, "sem_assinatura"
        // shows a severe banner plus the renewal note, "timeout" shows an attention banner, and an
        // unknown code with a blank message shows the fallback text as severe.
        switch (r.Codigo)
        {
            case "sessao_em_uso":
                // _erro was already cleared at the start, so after Cancelar the form comes back
                // with no banner.
                _conflito = LerConflito(r); // faz a pergunta
                break;
            case "assinatura_vencida":
            case "sem_assinatura":
                _erro = r.Mensagem;
                _erroGrave = true;
                _mostrarLinkAssinatura = true;
                break;
            case "muitas_tentativas":
                _erro = r.Mensagem;
                _erroGrave = true;
                break;
            case "resposta_invalida":
            case "sem_conexao":
            case "timeout":
                _erro = r.Mensagem;
                _erroGrave = false;
                break;
            default:
                _erro = string.IsNullOrWhiteSpace(r.Mensagem) ? "Não foi possível entrar." : r.Mensagem;
                _erroGrave = true;
                break;
        }

        // Needed after the await so the busy state drops and the outcome shows.
        StateHasChanged();
    }

    /// <summary>
    /// The field defaults are what the prompt shows when the server leaves a value out.
    /// </summary>
    private sealed class Conflito
    {
        public string Dispositivo = "Computador";
        public string Sistema = "";
        public string UltimaAtividade = "—";
    }

    /// <summary>
    /// If "sessao_atual" is missing or not a JSON object, every default stays. Each property is
    /// taken only when it is a JSON string, and an unparseable timestamp leaves "—".
    /// </summary>
    private static Conflito LerConflito(Resposta r)
    {
        var c = new Conflito();
        var atual = r.Campo("sessao_atual");
        if (atual is { } a)
        {
            if (a.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                if (a.TryGetProperty("dispositivo", out var d) && d.ValueKind == System.Text.Json.JsonValueKind.String)
                    c.Dispositivo = d.GetString() ?? c.Dispositivo;
                if (a.TryGetProperty("sistema", out var s) && s.ValueKind == System.Text.Json.JsonValueKind.String)
                    c.Sistema = s.GetString() ?? "";
                if (a.TryGetProperty("ultima_atividade", out var u)
                    && u.ValueKind == System.Text.Json.JsonValueKind.String
                    && DateTime.TryParse(u.GetString(), out var dt))
                    c.UltimaAtividade = Humanizar(dt.ToLocalTime());
            }
        }
        return c;
    }

    /// <summary>
    /// For example, 90 seconds ago gives "agora mesmo", 45 minutes ago gives "há 45 minutos", three
    /// hours earlier today gives "hoje às HH:mm", and an earlier day gives the full date. A future
    /// time gives a negative delta and so also "agora mesmo".
    /// </summary>
    private static string Humanizar(DateTime dt)
    {
        var agora = DateTime.Now;
        var delta = agora - dt;
        if (delta.TotalMinutes < 2) return "agora mesmo";
        // The cast truncates, so 59.9 minutes shows as 59.
        if (delta.TotalHours < 1) return $"há {(int)delta.TotalMinutes} minutos";
        // A time 90 minutes ago but before midnight fails this check and falls through to the full
        // date.
        if (dt.Date == agora.Date) return $"hoje às {dt:HH:mm}";
        return dt.ToString("dd/MM/yyyy HH:mm");
    }
}
