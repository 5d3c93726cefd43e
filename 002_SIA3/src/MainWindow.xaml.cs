/*
 * Defines the main window, a streaming window and a BlazorWebView subclass. Both windows ask DWM
 * for a dark title bar once their native handle exists. Closing the main window calls
 * App.EncerrarProcesso, which ends the process. StreamingWindow loads pages in WebView2 and
 * controls their media by injecting scripts. Duck saves each element's volume in a data attribute
 * and lowers it, and Unduck restores it from there. WebViewEmbutido serves static files from the
 * embedded wwwroot before the disk folder.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Microsoft.AspNetCore.Components.WebView.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.FileProviders.Embedded;
using SIA3.Services;
using BlazorWebView = Microsoft.AspNetCore.Components.WebView.Wpf.BlazorWebView;

namespace SIA3;

/// Janela principal: fechá-la encerra o processo inteiro (ver App.EncerrarProcesso).
public partial class MainWindow : Window
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int val, int size);
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Fechar destroi a janela e encerra o processo inteiro (ver App.EncerrarProcesso).
        base.OnClosing(e);
        // base.OnClosing raises the Closing handlers; if one set Cancel, the window stays and
        // nothing ends.
        if (e.Cancel) return; // outro cancelamento anterior — respeita
        App.EncerrarProcesso();
    }

    public MainWindow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) =>
        {
            // SourceInitialized is the first point where the HWND exists; 1 enables the attribute
            // and 4 is the size of the int.
            var v = 1; DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref v, 4);
        };
    }
}

/// Player de streaming em WebView2, com comandos de tocar/pausar e de baixar o volume.
public partial class StreamingWindow : Window
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int value, int size);
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private readonly StreamingController _ctrl;

    public StreamingWindow(StreamingController ctrl)
    {
        InitializeComponent();
        _ctrl = ctrl;
        SourceInitialized += (_, _) =>
        {
            var v = 1; DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref v, 4);
        };
        // Minimizar = esconder (a sessão continua)
        StateChanged += (_, _) => { if (WindowState == WindowState.Minimized) Hide(); };
        web.CoreWebView2InitializationCompleted += (_, e) =>
        {
            // If WebView2 failed to start, the popup handler is never attached.
            if (!e.IsSuccess) return;
            // Popup requests are opened in this same view instead of a new window.
            web.CoreWebView2.NewWindowRequested += (_, args) => { args.Handled = true; try { web.CoreWebView2.Navigate(args.Uri); } catch { } };
        };
    }

    public async void Navegar(string titulo, string url)
    {
        Title = "SIA · " + titulo;
        try
        {
            // Creates the WebView2 on first call, so Navegar works before the control has loaded;
            // callers cannot await this async void.
            await web.EnsureCoreWebView2Async();
            web.CoreWebView2.Navigate(url);
        }
        catch { }
    }

    /// Libera o controlador nativo do WebView2 ao fechar.
    protected override void OnClosed(EventArgs e)
    {
        // Disposing releases the native WebView2 controller when the window closes.
        try { web.Dispose(); } catch { }
        base.OnClosed(e);
    }

    public async void PlayPause()
    {
        // PlayPause, Duck and Unduck do nothing until WebView2 exists, for example after Navegar.
        if (web.CoreWebView2 == null) return;
        try
        {
            // If any element is playing, all are paused; otherwise all play. One playing and one
            // paused leads to both paused.
            await web.CoreWebView2.ExecuteScriptAsync(
                "(function(){var m=[...document.querySelectorAll('video,audio')];if(!m.length)return;var any=m.some(e=>!e.paused);m.forEach(e=>{try{if(any)e.pause();else e.play();}catch(x){}});})();");
        }
        catch { }
    }

    public async void Duck(double factor)
    {
        if (web.CoreWebView2 == null) return;
        try
        {
            // Invariant culture keeps a dot in the script: 0.3 becomes "0.30", while a comma
            // culture would give "0,30" and break the assignment.
            var f = factor.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            // Saves the volume only when none is stored, so repeated Duck calls keep the first
            // original level.
            await web.CoreWebView2.ExecuteScriptAsync(
                "document.querySelectorAll('video,audio').forEach(e=>{if(e.dataset._siav==null)e.dataset._siav=e.volume;e.volume=" + f + ";});");
        }
        catch { }
    }

    public async void Unduck()
    {
        if (web.CoreWebView2 == null) return;
        try
        {
            // Deleting the saved value lets the next Duck record the current volume again.
            await web.CoreWebView2.ExecuteScriptAsync(
                "document.querySelectorAll('video,audio').forEach(e=>{if(e.dataset._siav!=null){e.volume=parseFloat(e.dataset._siav);delete e.dataset._siav;}});");
        }
        catch { }
    }
}

/// BlazorWebView que junta os arquivos de wwwroot embutidos no assembly com os do provider
/// padrão (pasta no disco). O embutido vem primeiro; se o provider padrão falhar, fica só ele.
public sealed class WebViewEmbutido : BlazorWebView
{
    public override IFileProvider CreateFileProvider(string contentRootDir)
    {
        IFileProvider? doDisco = null;
        // If the default provider throws, only the embedded files are served.
        try { doDisco = base.CreateFileProvider(contentRootDir); } catch { }
        var embutido = new ManifestEmbeddedFileProvider(typeof(WebViewEmbutido).Assembly, "wwwroot");
        // CompositeFileProvider searches in order, so an embedded file shadows a disk file with
        // the same path.
        return doDisco != null ? new CompositeFileProvider(embutido, doDisco) : embutido;
    }
}
