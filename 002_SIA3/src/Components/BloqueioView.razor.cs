/*
 * Renders the screen shown while the licence is blocked. It reads the server's message, plan,
 * expiry and last check time from the injected Licenca service, and the account email from
 * Autenticacao. Two private fields drive the view: _ocupado disables both buttons and swaps the
 * first button's icon and text while a call runs, and _recado holds a note from the last check.
 * VerificarAsync asks Licenca to consult again and re-renders before and after the call, while
 * SairAsync hands sign-out to Autenticacao.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SIA3.Services;
namespace SIA3.Components;

/// <summary>
/// Tela de bloqueio por falta de licença.
///
/// Mostra o que o servidor disse sobre a licença e deixa tentar de novo
/// ou Sair da conta.
/// </summary>
public class BloqueioView : ComponentBase
{
    /// <summary>Botão "Verificar de novo" ocupado.</summary>
    private bool _ocupado;

    /// <summary>Recado curto da última tentativa.</summary>
    private string? _recado;

    [Inject]
    private Autenticacao Auth { get; set; } = default!;

    [Inject]
    private Licenca Lic { get; set; } = default!;

    /// <summary>
    /// Each sequence number is tied to its place in the code, not to the order of the output, so
    /// Blazor can diff renders. The optional blocks keep their own numbers (18 to 28 and 30 to 35),
    /// so skipping them does not shift the numbers of the elements that follow.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "login-wrap");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "login-card");

        // Cabeçalho: ícone, título e conta.
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "login-marca");
        builder.AddMarkupContent(6, "<div class=\"login-logo\" style=\"background:rgba(239,68,68,.16);color:#ef6b6b\"><i class=\"bi bi-pause-circle\"></i></div>\n      ");
        builder.OpenElement(7, "div");
        builder.AddMarkupContent(8, "<div class=\"login-titulo\">SIA pausado</div>\n        ");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "login-sub");
        // A null, empty or whitespace email falls back to the generic label, so the subtitle is
        // never blank.
        var conta = string.IsNullOrWhiteSpace(Auth.EmailUsuario) ? "Sua conta" : Auth.EmailUsuario;
        builder.AddContent(11, conta);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n\n    ");

        // Mensagem do servidor.
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "login-aviso login-aviso-erro");
        builder.AddMarkupContent(15, "<i class=\"bi bi-exclamation-octagon\"></i>\n      ");
        builder.OpenElement(16, "span");
        builder.AddContent(17, Lic.MensagemParaTela);
        builder.CloseElement();
        builder.CloseElement();

        // Plano e validade, quando o servidor informou.
        var temPlano = !string.IsNullOrWhiteSpace(Lic.PlanoNome);
        var temValidade = !string.IsNullOrWhiteSpace(Lic.ExpiraEm);
        // The wrapper div is emitted only when at least one of the two values is present. An
        // answer with neither plan nor expiry leaves no empty box, and an answer with only one of
        // them shows a single line.
        if (temPlano || temValidade)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "muted");
            builder.AddAttribute(20, "style", "margin-top:12px;font-size:12px;line-height:1.6");
            if (temPlano)
            {
                builder.OpenElement(21, "div");
                builder.AddContent(22, "Plano: ");
                builder.OpenElement(23, "b");
                builder.AddContent(24, Lic.PlanoNome);
                builder.CloseElement();
                builder.CloseElement();
            }
            if (temValidade)
            {
                builder.OpenElement(25, "div");
                builder.AddContent(26, "Validade informada pelo servidor: ");
                builder.OpenElement(27, "b");
                builder.AddContent(28, Lic.ExpiraEm);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.AddMarkupContent(29, "<div class=\"muted\" style=\"margin-top:14px;font-size:12px;line-height:1.6\">\n      Os avisos e anúncios <b>não estão tocando</b> enquanto isto durar. Nada do que\n      você cadastrou foi apagado — está guardado na sua conta e volta assim que o\n      acesso for liberado.\n    </div>");

        // _recado is set only by VerificarAsync and cleared at the start of each new check, so the
        // note always reflects the latest attempt.
        if (!string.IsNullOrEmpty(_recado))
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "login-aviso login-aviso-atencao");
            builder.AddAttribute(32, "style", "margin-top:12px");
            builder.AddMarkupContent(33, "<i class=\"bi bi-info-circle\"></i>");
            builder.OpenElement(34, "span");
            builder.AddContent(35, _recado);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Botão "Verificar de novo".
        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "class", "login-btn");
        builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, VerificarAsync));
        // Both buttons share _ocupado, so neither can be clicked again while a check or a sign-out
        // is in progress.
        builder.AddAttribute(39, "disabled", _ocupado);
        builder.OpenElement(40, "i");
        builder.AddAttribute(41, "class", "bi " + (_ocupado ? "bi-hourglass-split" : "bi-arrow-clockwise"));
        builder.CloseElement();
        builder.AddMarkupContent(42, "\n      ");
        builder.AddContent(43, _ocupado ? "Verificando…" : "Verificar de novo");
        builder.CloseElement();
        builder.AddMarkupContent(44, "\n    ");

        // Botão "Sair da conta".
        builder.OpenElement(45, "button");
        builder.AddAttribute(46, "class", "login-btn-sec");
        builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SairAsync));
        builder.AddAttribute(48, "disabled", _ocupado);
        builder.AddMarkupContent(49, "<i class=\"bi bi-box-arrow-right\"></i> Sair da conta\n    ");
        builder.CloseElement();
        builder.AddMarkupContent(50, "\n\n    ");

        // Rodapé: quando a situação foi conferida.
        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "muted");
        builder.AddAttribute(53, "style", "margin-top:14px;font-size:11px;text-align:center");
        builder.AddMarkupContent(54, "\n      Situação conferida em ");
        // ConferidaEm is nullable. With no recorded check the footer shows a dash; otherwise it
        // shows day/month/year and 24-hour time.
        builder.AddContent(55, Lic.ConferidaEm?.ToString("dd/MM/yyyy HH:mm") ?? "—");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Re-renders once before the await so the button shows the busy state. The finally block
    /// clears that state and re-renders whether the consult returned true, returned false or threw.
    /// </summary>
    private async Task VerificarAsync()
    {
        _ocupado = true;
        _recado = null;
        StateHasChanged();
        try
        {
            var ligado = await Lic.ConsultarAsync();
            // A false result alone is not enough. The note appears only when Licenca still reports
            // Bloqueado, so a false result with the block lifted shows no note.
            if (!ligado && Lic.Bloqueado)
            {
                // Servidor esteve fora do ar: o que estava em pé continua.
                _recado = "Não consegui confirmar com o servidor agora — pode ser a sua internet ou uma instabilidade nossa. Tente de novo em alguns instantes.";
            }
        }
        catch
        {
            // Any exception from the consult is swallowed and turned into a short note, and the
            // finally block still re-enables the buttons.
            _recado = "Não consegui falar com o servidor agora.";
        }
        finally
        {
            _ocupado = false;
            StateHasChanged();
        }
    }

    private async Task SairAsync()
    {
        _ocupado = true;
        StateHasChanged();
        // Exceptions from sign-out are swallowed, so the line below always runs and _ocupado is
        // reset even when the call fails.
        try { await Auth.SairAsync("usuario"); }
        catch { /* mesmo com a rede caída, volta à tela de login */ }
        _ocupado = false;
    }
}
