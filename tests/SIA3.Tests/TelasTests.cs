using Bunit;
using Microsoft.Extensions.DependencyInjection;
using SIA3.Components;
using SIA3.Services;
using static SIA3.Tests.Ambiente;

namespace SIA3.Tests;

// As telas do SIA (Blazor) com os serviços do programa, contra o servidor substituto.
public class TelasTests : IDisposable
{
    private readonly BunitContext _ctx = Telas.Novo();

    public void Dispose()
    {
        Servidor.ForaDoAr = false;
        _ctx.Dispose();
    }

    private T Servico<T>() where T : notnull => _ctx.Services.GetRequiredService<T>();

    [Fact]
    public async Task Inicio_SemServidorOfereceTentarDeNovo_EComSessaoRetoma()
    {
        await Entrar();
        Servidor.ForaDoAr = true;
        var raiz = _ctx.Render<Raiz>();
        raiz.WaitForAssertion(() => Assert.Contains("Sem conexão com o servidor", raiz.Markup), TimeSpan.FromSeconds(10));

        Servidor.ForaDoAr = false;
        raiz.Clicar("Tentar novamente");

        raiz.WaitForAssertion(() => Assert.Contains("Verificar de novo", raiz.Markup), TimeSpan.FromSeconds(10));
        Assert.True(Servico<Autenticacao>().Autenticado);
    }

    [Fact]
    public async Task Login_ComOutraSessaoAberta_EncerraAOutraEEntra()
    {
        var email = NovoEmail();
        await OutroComputador(email);
        SessaoLocal.Limpar(false);
        var raiz = _ctx.Render<Raiz>();
        raiz.WaitForAssertion(() => raiz.Find("input[type=email]"));

        raiz.Find("input[type=email]").Input(email);
        raiz.Find("input[type=password]").Input("senha");
        raiz.Clicar("Entrar");
        raiz.WaitForAssertion(() => Assert.Contains("Caixa", raiz.Markup));
        raiz.Clicar("Encerrar a outra sessão e entrar aqui");

        raiz.WaitForAssertion(() => Assert.Contains("Este servidor de testes não emite licenças", raiz.Markup), TimeSpan.FromSeconds(10));
        Assert.Equal(email, Servico<Autenticacao>().EmailUsuario);
    }

    [Fact]
    public async Task Bloqueio_MostraAMensagem_VerificaDeNovo_ESai()
    {
        await Entrar();
        await Servico<Autenticacao>().RetomarAsync();
        await Servico<Licenca>().ConsultarAsync();
        var tela = _ctx.Render<BloqueioView>();
        Assert.Contains("Este servidor de testes não emite licenças: o SIA fica pausado.", tela.Markup);

        var antes = Servico<Licenca>().ConferidaEm;
        tela.Clicar("Verificar de novo");
        tela.WaitForAssertion(() => Assert.NotEqual(antes, Servico<Licenca>().ConferidaEm));

        tela.Clicar("Sair");
        tela.WaitForAssertion(() => Assert.False(Servico<Autenticacao>().Autenticado));
        Assert.False(SessaoLocal.TemSessao);
    }
}
