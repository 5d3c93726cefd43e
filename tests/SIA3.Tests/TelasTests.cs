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

    // Entra como o programa e consulta a licença (que recusa); as telas atrás dela são desenhadas direto.
    private async Task<int> EntrarComLicenca(string? email = null)
    {
        var auth = Servico<Autenticacao>();
        _ = Servico<Estacao>(); // ouve a licença, como no início do programa
        Assert.True((await auth.EntrarAsync(email ?? NovoEmail(), "senha", forcar: true)).Ok);
        await Servico<Licenca>().ConsultarAsync();
        return auth.ClienteId;
    }

    [Fact]
    public async Task Estacao_CriaOEspacoDesteComputador()
    {
        await EntrarComLicenca();
        Assert.True(Servico<Estacao>().EspacoObrigatorio);
        var tela = _ctx.Render<EstacaoView>();

        tela.WaitForAssertion(() => tela.Find("input.login-inp"));
        tela.Find("input.login-inp").Input("Recepção");
        tela.Clicar("Criar e usar neste computador");

        tela.WaitForAssertion(() => Assert.True(Servico<Estacao>().EspacoAtualId > 0));
        Assert.False(Servico<Estacao>().EspacoObrigatorio);
    }

    [Fact]
    public async Task Estacao_EscolheEspacoDeOutroComputador_EAssume()
    {
        var email = NovoEmail();
        var (outro, _) = await OutroComputador(email);
        await outro.PostAsync("espacos/criar", new StringContent("{\"nome\":\"Cozinha\"}", System.Text.Encoding.UTF8, "application/json"));
        await EntrarComLicenca(email);
        var tela = _ctx.Render<EstacaoView>();
        tela.WaitForAssertion(() => Assert.Contains("Cozinha", tela.Markup));

        tela.Find("button.est-item").Click();
        tela.Clicar("Usar “Cozinha” neste computador");
        tela.WaitForAssertion(() => Assert.Contains("em uso por Caixa", tela.Markup));
        tela.Clicar("Tirar o outro computador e usar este espaço aqui");

        tela.WaitForAssertion(() => Assert.True(Servico<Estacao>().EspacoAtualId > 0), TimeSpan.FromSeconds(5));
        var conta = Servidor.Conta(Servico<Autenticacao>().ClienteId);
        Assert.Equal(conta.Espacos.Single().Id, conta.Dispositivos.Single(d => d.Maquina == Identidade.MachineId).EspacoId);
        Assert.Equal(0, conta.Dispositivos.Single(d => d.Maquina == "OUTRO-PC").EspacoId);
    }

    [Fact]
    public async Task Painel_ExecutaCancelaAnunciaComponhaEPara()
    {
        await EntrarComLicenca();
        Database.AddAnuncio(new Anuncio { Nome = "Spinning", Horario = "23:59", Mensagem = "Aula de spinning." });
        var tela = _ctx.Render<Dashboard>();
        Assert.Contains("Spinning", tela.Find(".row-av").TextContent);

        tela.Find(".row-av").Click();
        tela.Clicar("Executar agora");
        tela.WaitForAssertion(() => Assert.Contains(Database.GetHistorico(10), h => h[2] == "Spinning" && h[3] == "EXECUTADO"));

        tela.Clicar("Cancelar (hoje)");
        tela.Clicar("Confirmar cancelamento");
        tela.Clicar("Sim, criar aviso");
        tela.Clicar("Tocar agora");
        tela.WaitForAssertion(() => Assert.Contains(Database.GetHistorico(10), h => h[3] == "AVISO_CANCELAMENTO"));
        Assert.Contains("Cancelado", tela.Find(".row-av").TextContent);

        tela.Find("textarea.ta").Input("Recepção fecha em dez minutos.");
        tela.Clicar("Tocar mensagem");
        tela.WaitForAssertion(() => Assert.Contains("aviso concluído", tela.Markup));
        tela.Clicar("Parar");
        Assert.Contains("reprodução interrompida", tela.Markup);
        Assert.Equal(3, SIA3.Stubs.SaidaSubstituta.Tocados.Count);
    }
}
