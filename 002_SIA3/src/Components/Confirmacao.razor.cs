/*
 * Shows a modal yes/no confirmation on demand and returns the answer as a Task<bool>. A caller
 * holding a reference to the component awaits PerguntarAsync, which stores the texts, opens the
 * box and hands out a TaskCompletionSource. Responder later completes it with true for the confirm
 * button, or with false for Cancel, Escape or a click on the background. Only one question is
 * pending at a time, because a new question or disposal resolves the previous task with false.
 * After the render that opens the box, focus moves to the Cancel button.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SIA3.Components;

public class Confirmacao : ComponentBase, IDisposable
{
    private bool _aberto;
    private string _titulo = "";
    private string _detalhe = "";
    private string _rotuloConfirmar = "Excluir";
    /// <summary>
    /// Holds the pending answer. It is null when no question is open, and after the question has
    /// been answered or the component disposed.
    /// </summary>
    private TaskCompletionSource<bool>? _resposta;
    private ElementReference _botaoCancelar;
    /// <summary>
    /// Set on each opening and cleared at the first focus attempt, so focus moves once per question
    /// and not on every re-render.
    /// </summary>
    private bool _focar;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // While closed the component renders nothing, so the host can keep it mounted all the
        // time.
        if (!_aberto) return;

        // Fundo: clicar fora ou apertar Escape cancela.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "conf-fundo");
        // A tabindex of -1 makes the background div focusable, so it can receive key events.
        builder.AddAttribute(2, "tabindex", "-1");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Responder(false)));
        builder.AddAttribute(4, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, AoTeclar));
        builder.AddEventPreventDefaultAttribute(5, "onkeydown", false);

        // Caixa da pergunta.
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "card conf-caixa");
        // Stops clicks inside the box from bubbling to the background, where they would cancel the
        // question.
        builder.AddEventStopPropagationAttribute(8, "onclick", true);

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "card-h");
        builder.OpenElement(11, "span");
        builder.AddMarkupContent(12, "<i class=\"bi bi-exclamation-triangle\" style=\"color:var(--danger)\"></i> ");
        builder.AddContent(13, _titulo);
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(_detalhe))
        {
            builder.OpenElement(14, "p");
            builder.AddAttribute(15, "class", "conf-detalhe");
            builder.AddContent(16, _detalhe);
            builder.CloseElement();
        }

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "conf-botoes");

        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "class", "act ghost");
        builder.AddAttribute(21, "style", "flex:1");
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Responder(false)));
        builder.AddElementReferenceCapture(23, referencia => _botaoCancelar = referencia);
        builder.AddMarkupContent(24, "\n                    Cancelar\n                ");
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n                ");

        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "class", "act danger");
        builder.AddAttribute(28, "style", "flex:1");
        builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Responder(true)));
        builder.AddMarkupContent(30, "<i class=\"bi bi-trash\"></i> ");
        builder.AddContent(31, _rotuloConfirmar);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    public Task<bool> PerguntarAsync(string titulo, string detalhe = "", string rotuloConfirmar = "Excluir")
    {
        _titulo = titulo;
        _detalhe = detalhe;
        _rotuloConfirmar = rotuloConfirmar;
        _aberto = true;
        _focar = true;
        _resposta?.TrySetResult(false);   // a pergunta anterior, ainda aberta, fica como cancelada
        // RunContinuationsAsynchronously keeps the caller's code after the await from running
        // inline inside TrySetResult, in the middle of Responder or Dispose.
        _resposta = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        StateHasChanged();
        return _resposta.Task;
    }

    private void AoTeclar(KeyboardEventArgs e)
    {
        if (e.Key == "Escape") Responder(false);
    }

    public void Dispose()
    {
        _resposta?.TrySetResult(false);
        _resposta = null;
    }

    private void Responder(bool ok)
    {
        // The box is closed and a render queued before the answer is released. The field is nulled
        // afterwards, so a later click finds nothing to complete.
        _aberto = false;
        StateHasChanged();
        _resposta?.TrySetResult(ok);
        _resposta = null;
    }

    /// <summary>
    /// Joga o foco pro botão Cancelar quando a janela abre. Feito AQUI —
    /// depois da renderização, com o nó já em pé.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool primeiro)
    {
        if (_focar && _aberto)
        {
            _focar = false;
            try { await _botaoCancelar.FocusAsync(); }
            catch { /* foco é comodidade; nunca derruba a tela */ }
        }
    }
}
