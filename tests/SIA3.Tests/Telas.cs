using Bunit;
using Bunit.Rendering;
using Microsoft.Extensions.DependencyInjection;
using SIA3.Services;
using SIA3.Stubs;

namespace SIA3.Tests;

// Contexto do bUnit com os serviços do SIA registrados como o App.OnStartup os registra.
public static class Telas
{
    public static BunitContext Novo()
    {
        // Tocados is static, so it is cleared for each new context to make counts per test.
        AudioPlayer.CriarSaida = () => new SaidaSubstituta();
        lock (SaidaSubstituta.Tocados) SaidaSubstituta.Tocados.Clear();
        Database.EnsureCreated();
        AudioStore.Inicializa();
        Sincronizacao.Inicializa();
        var ctx = new BunitContext();
        // In Loose mode, JS calls that were not set up return defaults instead of failing.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var s = ctx.Services;
        // O MusicPlayer despacha a mudança de licença para o Application do WPF, que não carrega
        // aqui; com uma licença só dele (nunca consultada, logo sem o recurso), não interrompe os
        // outros ouvintes da licença do programa.
        s.AddSingleton(sp => new MusicPlayer(new Licenca(sp.GetRequiredService<SiaApi>())));
        s.AddSingleton<StreamingController>();
        s.AddSingleton<AudioPlayer>();
        s.AddSingleton<Scheduler>();
        s.AddSingleton<SiaApi>();
        s.AddSingleton<SiaVoz>();
        s.AddSingleton<Autenticacao>();
        s.AddSingleton<Sincronizacao>();
        s.AddSingleton<Atualizador>();
        s.AddSingleton<Licenca>();
        s.AddSingleton<Estacao>();
        return ctx;
    }

    public static void Clicar<T>(this IRenderedComponent<T> tela, string texto) where T : Microsoft.AspNetCore.Components.IComponent
        => tela.Agir(() =>
        {
            var botoes = tela.FindAll("button");
            (botoes.FirstOrDefault(b => b.TextContent.Trim() == texto) ?? botoes.First(b => b.TextContent.Contains(texto))).Click();
        });

    // A tela pode redesenhar entre achar o elemento e disparar o evento (respostas do servidor
    // chegando): acha de novo.
    public static void Agir<T>(this IRenderedComponent<T> tela, Action acao) where T : Microsoft.AspNetCore.Components.IComponent
    {
        // Tries at most five times; the fifth exception propagates.
        for (var tentativa = 1; ; tentativa++)
            try { acao(); return; }
            catch (UnknownEventHandlerIdException) when (tentativa < 5) { }
    }
}
