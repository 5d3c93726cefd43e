/*
 * Renders a music page as a hand-built Blazor render tree. It shows a bar for an open external
 * streaming window, buttons that open one of three streaming services, and a local playlist with
 * transport buttons, volume and position sliders and a track list. All displayed state is read
 * from two injected services, StreamingController and MusicPlayer, and every button calls their
 * methods directly. The component re-renders when either service raises OnChanged, and every half
 * second while music is playing. OnInitialized subscribes to both events and starts the timer, and
 * Dispose undoes both.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SIA3.Services;

namespace SIA3.Components;

/// <summary>
/// Implements IDisposable so that Blazor calls Dispose when the component leaves the page, which is
/// where the event handlers and the timer are released.
/// </summary>
public class MusicaView : ComponentBase, IDisposable
{
    [Inject] private StreamingController Stream { get; set; } = default!;
    [Inject] private MusicPlayer Music { get; set; } = default!;
    /// <summary>
    /// Periodic refresh timer created in OnInitialized. It stays null until then, which is why
    /// Dispose uses a null-conditional call.
    /// </summary>
    private System.Threading.Timer? _tick;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Wraps a plain Action in an EventCallback bound to this component, so Blazor re-renders
        // the component automatically after each button handler runs.
        EventCallback<MouseEventArgs> Click(Action acao) => EventCallback.Factory.Create<MouseEventArgs>(this, acao);

        // Sequence numbers are fixed literals, one per call site, and Blazor uses them to diff
        // renders. New calls need numbers that do not collide with existing ones in this method.
        builder.AddMarkupContent(0, "<style>\n    .playlist-local button:focus-visible { outline:2px solid var(--accent); outline-offset:2px; }\n    .playlist-local button:disabled, .playlist-local input:disabled { opacity:.5; cursor:default; }\n    .playlist-local:disabled .pl-item { cursor:default; }\n    .playlist-local:disabled .pl-item:hover { background:transparent; }\n    .playlist-local .pl-item:focus-within .pl-del { opacity:1; }\n</style>\n\n");
        builder.AddMarkupContent(1, "<div class=\"view-title\">Música</div>\n");
        builder.AddMarkupContent(2, "<div class=\"muted\" style=\"margin:2px 0 10px\">Abra seu serviço. A playlist local está disponível nos planos Pro e Pro Max. Um serviço por vez — pra trocar, feche o atual.</div>");

        // Barra do serviço de streaming aberto
        if (Stream.Aberto)
        {
            // The bar appears only while Stream.Aberto is true. It shows the service name passed
            // to Abrir, plus buttons that bring the window forward or close it.
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "stream-bar");
            builder.AddMarkupContent(5, "<span class=\"eq\"><span></span><span></span><span></span><span></span></span>\n        ");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "grow");
            builder.OpenElement(8, "strong");
            builder.AddContent(9, Stream.Servico);
            builder.CloseElement();
            builder.AddContent(10, " ");
            builder.AddMarkupContent(11, "<span class=\"muted\">tocando em janela separada</span>");
            builder.CloseElement();
            builder.AddMarkupContent(12, "\n        ");
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "class", "act ghost");
            builder.AddAttribute(15, "style", "padding:6px 11px;font-size:12px;flex:none");
            builder.AddAttribute(16, "onclick", Click(() => Stream.Mostrar()));
            builder.AddMarkupContent(17, "<i class=\"bi bi-box-arrow-up-right\"></i> Mostrar");
            builder.CloseElement();
            builder.AddMarkupContent(18, "\n        ");
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "class", "act danger");
            builder.AddAttribute(21, "style", "padding:6px 11px;font-size:12px;flex:none");
            builder.AddAttribute(22, "onclick", Click(() => Stream.Fechar()));
            builder.AddMarkupContent(23, "<i class=\"bi bi-x-lg\"></i> Fechar");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Serviços disponíveis
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "svc-row");
        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "class", "svc");
        builder.AddAttribute(28, "title", "Abrir Spotify no SIA");
        // Abrir receives the display name shown in the stream bar and the address to load.
        builder.AddAttribute(29, "onclick", Click(() => Stream.Abrir("Spotify", "https://open.spotify.com")));
        builder.AddMarkupContent(30, "<img src=\"img/spotify.png\" alt=\"Spotify\">");
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n    ");
        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "class", "svc");
        builder.AddAttribute(34, "title", "Abrir YouTube Music no SIA");
        builder.AddAttribute(35, "onclick", Click(() => Stream.Abrir("YouTube Music", "https://music.youtube.com")));
        builder.AddMarkupContent(36, "<img src=\"img/ytmusic.png\" alt=\"YouTube Music\">");
        builder.CloseElement();
        builder.AddMarkupContent(37, "\n    ");
        builder.OpenElement(38, "button");
        builder.AddAttribute(39, "class", "svc yt");
        builder.AddAttribute(40, "title", "Abrir YouTube no SIA");
        builder.AddAttribute(41, "onclick", Click(() => Stream.Abrir("YouTube", "https://www.youtube.com")));
        builder.AddMarkupContent(42, "<i class=\"bi bi-youtube\"></i> YouTube");
        builder.CloseElement();
        builder.CloseElement();

        if (!Music.Permitido)
        {
            // The id here is the target of the aria-describedby set on the fieldset below, so
            // assistive technology reads this notice as the reason the playlist is disabled.
            builder.AddMarkupContent(43, "<div class=\"muted\" id=\"playlist-permissao\" role=\"status\" style=\"margin-top:13px\">Playlist própria disponível nos planos Pro e Pro Max. Seu acervo continua guardado.</div>");
        }

        // Playlist local
        builder.OpenElement(44, "fieldset");
        builder.AddAttribute(45, "class", "card playlist-local");
        // A disabled fieldset natively disables every descendant button and input, so one
        // attribute turns off the add buttons, transport, sliders and track list. With false,
        // Blazor omits the attribute entirely.
        builder.AddAttribute(46, "disabled", !Music.Permitido);
        builder.AddAttribute(47, "aria-label", "Playlist local");
        // A null value makes Blazor leave the attribute out, so the description link exists only
        // while the permission notice above is rendered.
        builder.AddAttribute(48, "aria-describedby", !Music.Permitido ? "playlist-permissao" : null);
        builder.AddAttribute(49, "style", "margin-top:13px;flex:1 1 0;min-height:0;min-width:0;display:flex;flex-direction:column");

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "card-h");
        builder.AddMarkupContent(52, "<span><i class=\"bi bi-hdd\"></i> Playlist local (offline)</span>\n        ");
        builder.OpenElement(53, "span");
        builder.AddAttribute(54, "style", "display:flex;gap:8px");
        builder.OpenElement(55, "button");
        builder.AddAttribute(56, "class", "act ghost");
        builder.AddAttribute(57, "style", "padding:7px 11px;font-size:12px;flex:none");
        builder.AddAttribute(58, "onclick", Click(AddArquivos));
        builder.AddMarkupContent(59, "<i class=\"bi bi-file-earmark-music\"></i> Músicas");
        builder.CloseElement();
        builder.AddMarkupContent(60, "\n            ");
        builder.OpenElement(61, "button");
        builder.AddAttribute(62, "class", "act primary");
        builder.AddAttribute(63, "style", "padding:7px 11px;font-size:12px;flex:none");
        builder.AddAttribute(64, "onclick", Click(AddPasta));
        builder.AddMarkupContent(65, "<i class=\"bi bi-folder-plus\"></i> Pasta");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(66, "\n\n    ");

        // Player
        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "player-box");
        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "class", "transport");
        builder.OpenElement(71, "button");
        builder.AddAttribute(72, "class", "ico " + (Music.Shuffle ? "accent" : ""));
        builder.AddAttribute(73, "title", "Aleatório");
        builder.AddAttribute(74, "onclick", Click(() => Music.ToggleShuffle()));
        builder.AddMarkupContent(75, "<i class=\"bi bi-shuffle\"></i>");
        builder.CloseElement();
        builder.AddMarkupContent(76, "\n            ");
        builder.OpenElement(77, "button");
        builder.AddAttribute(78, "class", "ico");
        builder.AddAttribute(79, "title", "Anterior");
        builder.AddAttribute(80, "onclick", Click(() => Music.Anterior()));
        builder.AddMarkupContent(81, "<i class=\"bi bi-skip-start-fill\"></i>");
        builder.CloseElement();
        builder.AddMarkupContent(82, "\n            ");
        builder.OpenElement(83, "button");
        builder.AddAttribute(84, "class", "ico accent");
        builder.AddAttribute(85, "title", "Tocar / pausar");
        builder.AddAttribute(86, "onclick", Click(() => Music.PlayPause()));
        builder.OpenElement(87, "i");
        builder.AddAttribute(88, "class", "bi " + (Music.Tocando ? "bi-pause-fill" : "bi-play-fill"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(89, "\n            ");
        builder.OpenElement(90, "button");
        builder.AddAttribute(91, "class", "ico");
        builder.AddAttribute(92, "title", "Próxima");
        builder.AddAttribute(93, "onclick", Click(() => Music.Proxima()));
        builder.AddMarkupContent(94, "<i class=\"bi bi-skip-end-fill\"></i>");
        builder.CloseElement();
        builder.AddMarkupContent(95, "\n            ");
        builder.OpenElement(96, "button");
        // Any mode other than Off highlights the button. The icon switches to the repeat-once
        // glyph only for RepeatMode.One, so the other modes share the plain repeat icon.
        builder.AddAttribute(97, "class", "ico " + (Music.Repeat != RepeatMode.Off ? "accent" : ""));
        builder.AddAttribute(98, "title", "Repetir");
        builder.AddAttribute(99, "onclick", Click(() => Music.CycleRepeat()));
        builder.OpenElement(100, "i");
        builder.AddAttribute(101, "class", "bi " + (Music.Repeat == RepeatMode.One ? "bi-repeat-1" : "bi-repeat"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(102, "\n            ");
        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "np");
        builder.OpenElement(105, "div");
        builder.AddAttribute(106, "class", "np-nome");
        // With no current track, Atual is null and the placeholder text is shown instead of a
        // name.
        builder.AddContent(107, Music.Atual?.Nome ?? "Nada tocando");
        builder.CloseElement();
        builder.AddMarkupContent(108, "\n                ");
        builder.OpenElement(109, "div");
        builder.AddAttribute(110, "class", "np-sub");
        if (Music.Tocando)
        {
            builder.AddMarkupContent(111, "<span class=\"eq eq-sm\" style=\"vertical-align:-1px;margin-right:5px\"><span></span><span></span><span></span></span>");
        }
        // Three states: playing, paused with a loaded track, or nothing selected yet.
        builder.AddContent(112, Music.Tocando ? "Tocando" : Music.Atual != null ? "Pausado" : "Selecione uma música");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(113, "\n            <i class=\"bi bi-volume-down\" style=\"color:#8a8aa0\"></i>\n            ");
        builder.OpenElement(114, "input");
        builder.AddAttribute(115, "type", "range");
        builder.AddAttribute(116, "aria-label", "Volume da playlist");
        builder.AddAttribute(117, "min", "0");
        builder.AddAttribute(118, "max", "100");
        builder.AddAttribute(119, "step", "1");
        // The value is pushed one way from VolumePct. Changes come back through oninput, which
        // fires on every drag step and not only on release.
        builder.AddAttribute(120, "value", Music.VolumePct);
        builder.AddAttribute(121, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnVol));
        builder.AddAttribute(122, "style", "width:110px;flex:none");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(123, "\n        ");

        builder.OpenElement(124, "div");
        builder.AddAttribute(125, "class", "seek-row");
        builder.OpenElement(126, "span");
        builder.AddAttribute(127, "class", "seek-t");
        builder.AddContent(128, Fmt(Music.PosSec));
        builder.CloseElement();
        builder.AddMarkupContent(129, "\n            ");
        builder.OpenElement(130, "input");
        builder.AddAttribute(131, "type", "range");
        builder.AddAttribute(132, "aria-label", "Posição da música");
        builder.AddAttribute(133, "min", "0");
        // The maximum is at least 1 so the slider has a valid range when the duration is zero or
        // not yet known. For example, DurSec 0 gives max 1, and 185.7 is truncated to 185.
        builder.AddAttribute(134, "max", Math.Max(1, (int)Music.DurSec));
        builder.AddAttribute(135, "step", "1");
        // Position is truncated to whole seconds to match the step of 1. The timer re-render keeps
        // it moving during playback.
        builder.AddAttribute(136, "value", (int)Music.PosSec);
        builder.AddAttribute(137, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSeek));
        builder.CloseElement();
        builder.AddMarkupContent(138, "\n            ");
        builder.OpenElement(139, "span");
        builder.AddAttribute(140, "class", "seek-t");
        builder.AddContent(141, Fmt(Music.DurSec));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(142, "\n\n    ");

        // Lista de faixas
        builder.OpenElement(143, "div");
        builder.AddAttribute(144, "class", "pl-list");
        // An empty playlist shows a hint pointing to the two add buttons instead of the list.
        if (Music.Playlist.Count == 0)
        {
            builder.AddMarkupContent(145, "<div class=\"empty\"><i class=\"bi bi-music-note-list\"></i>\n                <div>Nenhuma música ainda</div>\n                <div style=\"font-size:11px;margin-top:4px\">Use \"Músicas\" ou \"Pasta\" pra montar sua playlist offline</div></div>");
        }
        else
        {
            for (int i = 0; i < Music.Playlist.Count; i++)
            {
                // Copies the loop counter, because a lambda capturing i itself would see its final
                // value on every row. With the copy, each row's click plays its own index.
                int idx = i;
                Faixa f = Music.Playlist[i];
                // OrigemPlaylist is read when the row is drawn and captured in the remove lambda.
                // The click therefore passes the value that was current at render time, not at
                // click time.
                SessaoLocal.Contexto origem = Music.OrigemPlaylist;

                builder.OpenElement(146, "div");
                // The row at Music.Index gets the highlight class whether or not it is playing.
                // The equalizer animation below additionally requires Tocando.
                builder.AddAttribute(147, "class", "pl-item " + (idx == Music.Index ? "on" : ""));
                builder.OpenElement(148, "button");
                builder.AddAttribute(149, "type", "button");
                builder.AddAttribute(150, "class", "ico");
                builder.AddAttribute(151, "style", "flex:1;justify-content:flex-start;gap:10px;text-align:left;background:transparent");
                builder.AddAttribute(152, "aria-label", "Tocar " + f.Nome);
                builder.AddAttribute(153, "onclick", Click(() => Music.Tocar(idx)));
                if (idx == Music.Index && Music.Tocando)
                    builder.AddMarkupContent(154, "<span class=\"eq eq-sm\"><span></span><span></span><span></span></span>");
                else
                    builder.AddMarkupContent(155, "<i class=\"bi bi-music-note\"></i>");
                builder.OpenElement(156, "span");
                builder.AddAttribute(157, "class", "pl-nome");
                builder.AddContent(158, f.Nome);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(159, "\n                    ");
                builder.OpenElement(160, "button");
                builder.AddAttribute(161, "class", "ico danger pl-del");
                builder.AddAttribute(162, "title", "Remover");
                builder.AddAttribute(163, "aria-label", "Remover " + f.Nome);
                // Stops the browser click on the trash button from bubbling to enclosing elements.
                builder.AddEventStopPropagationAttribute(164, "onclick", true);
                // Removal identifies the track by its Id rather than by the row index, so the
                // intended track is targeted even if positions shift before the click.
                builder.AddAttribute(165, "onclick", Click(() => Remover(f.Id, origem)));
                builder.AddMarkupContent(166, "<i class=\"bi bi-trash\"></i>");
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Subscribes to both services so any change they report re-renders this view.
    /// </summary>
    protected override void OnInitialized()
    {
        Music.OnChanged += Atualizar;
        Stream.OnChanged += Atualizar;
        // The callback runs on a thread-pool thread every 500 ms, starting 500 ms after creation.
        // It therefore goes through InvokeAsync to reach the renderer's dispatcher, and it
        // re-renders only while playing so the position text and slider advance.
        _tick = new System.Threading.Timer(_ =>
        {
            if (Music.Tocando) InvokeAsync(StateHasChanged);
        }, null, 500, 500);
    }

    /// <summary>
    /// Detaches both handlers so the services stop calling into a disposed component, and disposes
    /// the timer so its callback stops firing.
    /// </summary>
    public void Dispose()
    {
        Music.OnChanged -= Atualizar;
        Stream.OnChanged -= Atualizar;
        _tick?.Dispose();
    }
    /// <summary>
    /// Services may raise OnChanged from any thread, so the re-render is dispatched through
    /// InvokeAsync instead of calling StateHasChanged directly.
    /// </summary>
    private void Atualizar() => InvokeAsync(StateHasChanged);

    private void OnVol(ChangeEventArgs e)
    {
        // The range input reports its value as a string such as "37". A null value or one that
        // fails to parse is ignored, leaving the volume unchanged.
        if (int.TryParse(e.Value?.ToString(), out var v)) Music.SetVolume(v);
    }
    private void OnSeek(ChangeEventArgs e)
    {
        // The slider range is in seconds, so the parsed number is passed straight to Seek as a
        // position in seconds. Unparsable input is ignored.
        if (double.TryParse(e.Value?.ToString(), out var v)) Music.Seek(v);
    }

    private void AddArquivos()
    {
        // Checks Permitido in the handler itself instead of relying only on the disabled fieldset
        // in the markup.
        if (!Music.Permitido) return;
        // The SessaoLocal context is captured before the file dialog opens and is handed to
        // AdicionarArquivos together with the chosen files.
        var origem = SessaoLocal.Capturar();
        Music.AdicionarArquivos(FilePicker.EscolherAudios(),
            origem);
    }

    private void AddPasta()
    {
        // Same permission guard and context capture as AddArquivos; only the picker differs,
        // choosing a folder instead of individual files.
        if (!Music.Permitido) return;
        var origem = SessaoLocal.Capturar();
        Music.AdicionarArquivos(FilePicker.EscolherPastaAudios(), origem);
    }

    /// <summary>
    /// Forwards the Id and the context captured at render time unchanged to the player.
    /// </summary>
    private void Remover(long id, SessaoLocal.Contexto origem)
        => Music.Remover(id, origem);

    /// <summary>
    /// Formats seconds as minutes and zero-padded seconds. Minutes do not roll over into hours, so
    /// 3725 seconds becomes "62:05".
    /// </summary>
    private static string Fmt(double sec)
    {
        // Negative and NaN inputs, such as an unknown duration, are clamped to 0 and display as
        // "0:00".
        if (sec < 0 || double.IsNaN(sec)) sec = 0;
        var t = TimeSpan.FromSeconds(sec);
        // Fractional seconds are dropped rather than rounded. For example, 185.7 becomes a
        // TimeSpan of 3 minutes and 5.7 seconds, which prints "3:05".
        return $"{(int)t.TotalMinutes}:{t.Seconds:00}";
    }
}
