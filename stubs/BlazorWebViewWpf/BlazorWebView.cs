// SUBSTITUTO (stub) do pacote Microsoft.AspNetCore.Components.WebView.Wpf, que o NuGet daqui
// não serve. Só o que o SIA usa: BlazorWebView (HostPage, Services, RootComponents,
// CreateFileProvider), RootComponent e AddWpfBlazorWebView. O trabalho de verdade é do
// WebViewManager (pacote Microsoft.AspNetCore.Components.WebView), que serve a página, os
// arquivos e o _framework/blazor.webview.js, e do controle WPF do WebView2, que mostra tudo.
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.FileProviders;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WpfDispatcher = System.Windows.Threading.Dispatcher;

namespace Microsoft.AspNetCore.Components.WebView.Wpf
{
    /// Componente raiz: o tipo e o seletor do elemento da página onde ele é desenhado.
    public class RootComponent
    {
        /// <summary>
        /// Root components always start with ParameterView.Empty here, since this stub has no
        /// Parameters. The library's RootComponent carries a Parameters dictionary.
        /// </summary>
        public string Selector { get; set; } = "";
        public Type ComponentType { get; set; } = null!;
    }

    public class RootComponentsCollection : ObservableCollection<RootComponent> { }

    /// Controle WPF que hospeda componentes Blazor num WebView2.
    public class BlazorWebView : ContentControl
    {
        // Endereço interno da página: os pedidos a ele são respondidos aqui, sem rede.
        private const string Origem = "https://0.0.0.1/";

        public static readonly DependencyProperty HostPageProperty = DependencyProperty.Register(
            nameof(HostPage), typeof(string), typeof(BlazorWebView), new PropertyMetadata(null, AoMudar));
        public static readonly DependencyProperty ServicesProperty = DependencyProperty.Register(
            nameof(Services), typeof(IServiceProvider), typeof(BlazorWebView), new PropertyMetadata(null, AoMudar));

        private readonly WebView2 _web = new();
        private Gerente? _gerente;

        public BlazorWebView()
        {
            Content = _web;
            Loaded += (_, _) => Iniciar();
            Dispatcher.ShutdownStarted += async (_, _) => { if (_gerente != null) await _gerente.DisposeAsync(); _web.Dispose(); };
        }

        public string HostPage { get => (string)GetValue(HostPageProperty); set => SetValue(HostPageProperty, value); }
        public IServiceProvider Services { get => (IServiceProvider)GetValue(ServicesProperty); set => SetValue(ServicesProperty, value); }
        public RootComponentsCollection RootComponents { get; } = new();

        public virtual IFileProvider CreateFileProvider(string contentRootDir)
            => Directory.Exists(contentRootDir) ? new PhysicalFileProvider(contentRootDir) : new NullFileProvider();

        private static void AoMudar(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((BlazorWebView)d).Iniciar();

        // Começa quando o controle está na tela e já tem página e serviços (o Services chega por DynamicResource).
        private async void Iniciar()
        {
            if (_gerente != null || !IsLoaded || string.IsNullOrEmpty(HostPage) || Services == null) return;
            var pagina = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, HostPage));
            var arquivos = CreateFileProvider(Path.GetDirectoryName(pagina)!);
            await _web.EnsureCoreWebView2Async();
            var core = _web.CoreWebView2;
            if (_gerente != null) return;
            var gerente = _gerente = new Gerente(core, Services, new DespachanteWpf(Dispatcher), new Uri(Origem), arquivos, Path.GetFileName(pagina));
            core.AddWebResourceRequestedFilter(Origem + "*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, e) =>
            {
                if (gerente.Responder(e.Request.Uri, out var status, out var texto, out var conteudo, out var cabecalhos))
                    e.Response = core.Environment.CreateWebResourceResponse(conteudo, status, texto,
                        string.Join("\r\n", cabecalhos.Select(c => c.Key + ": " + c.Value)));
            };
            // O blazor.webview.js conversa por window.external; no WebView2 isso é o chrome.webview.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                "window.external={sendMessage:m=>window.chrome.webview.postMessage(m)," +
                "receiveMessage:f=>window.chrome.webview.addEventListener('message',e=>f(e.data))};");
            core.WebMessageReceived += (_, e) => gerente.Receber(new Uri(e.Source), e.TryGetWebMessageAsString());
            // Link para fora abre no navegador do sistema.
            core.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                try { Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true }); } catch { }
            };
            // The collection is read once, at start. Components added or removed later are not
            // picked up here, unlike the library's control, which follows the collection's
            // changes.
            foreach (var raiz in RootComponents)
                await gerente.AddRootComponentAsync(raiz.ComponentType, raiz.Selector, ParameterView.Empty);
            gerente.Navigate("/");
        }

        private sealed class Gerente(CoreWebView2 core, IServiceProvider servicos, Dispatcher despachante, Uri origem,
                                     IFileProvider arquivos, string paginaInicial)
            : WebViewManager(servicos, despachante, origem, arquivos, new JSComponentConfigurationStore(), paginaInicial)
        {
            protected override void NavigateCore(Uri absoluteUri) => core.Navigate(absoluteUri.ToString());
            protected override void SendMessage(string message) => core.PostWebMessageAsString(message);

            public bool Responder(string uri, out int status, out string texto, out Stream conteudo, out IDictionary<string, string> cabecalhos)
                // O recurso é achado pelo caminho, sem a consulta (?…) nem o fragmento (#…), como num servidor web.
                => TryGetResponseContent(uri.Split('?', '#')[0], true, out status, out texto, out conteudo, out cabecalhos);

            public void Receber(Uri fonte, string mensagem) => MessageReceived(fonte, mensagem);
        }

        // Despachante do Blazor sobre a thread de interface do WPF.
        private sealed class DespachanteWpf(WpfDispatcher wpf) : Dispatcher
        {
            public override bool CheckAccess() => wpf.CheckAccess();
            public override Task InvokeAsync(Action trabalho) => wpf.InvokeAsync(trabalho).Task;
            public override Task InvokeAsync(Func<Task> trabalho) => wpf.InvokeAsync(trabalho).Task.Unwrap();
            public override Task<T> InvokeAsync<T>(Func<T> trabalho) => wpf.InvokeAsync(trabalho).Task;
            public override Task<T> InvokeAsync<T>(Func<Task<T>> trabalho) => wpf.InvokeAsync(trabalho).Task.Unwrap();
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        /// Os serviços do Blazor para o BlazorWebView do WPF.
        public static IServiceCollection AddWpfBlazorWebView(this IServiceCollection services)
        {
            services.AddBlazorWebView();
            return services;
        }
    }
}
