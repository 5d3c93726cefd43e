using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SIA3.Components;
using SIA3.Services;

namespace SIA3;

/// <summary>
/// Root component. It picks a single screen in this order: version block, "Conectando…", login,
/// license block, space choice, sync loading, and finally the app shell. Every service event
/// subscribed to in OnInitializedAsync is unsubscribed in Dispose.
/// </summary>
public class Raiz : ComponentBase, IDisposable
{
    private bool _semConexao;
    private bool _versaoBloqueada;
    // Mensagem opcional pra tela de login (ex.: "sessão encerrada…").
    private string _mensagem;
    // Primeira sync pós-login: o nav fica travado até terminar
    // (ou exceder 30 s, caso em que a Dashboard carrega do cache).
    private bool _sincronizando;
    /// <summary>
    /// This is the instant the initial wait began. Any Sync.UltimaOk at or after it ends that wait.
    /// </summary>
    private System.DateTime _syncInicio;
    // Sync disparada pela troca de espaço: bloqueia o nav até concluir ou expirar.
    private bool _sincronizandoTroca;
    /// <summary>
    /// This is the timestamp of the space change being waited on. Any Sync.UltimaOk at or after it
    /// ends that wait.
    /// </summary>
    private System.DateTime _trocaAlvo;
    /// <summary>
    /// This is the last space change already handled. Repeated MudouEspaco events for the same
    /// change don't re-arm the wait.
    /// </summary>
    private System.DateTime? _trocaVista;
    /// <summary>
    /// Stays false until the first license query after login has finished, whether it succeeded or
    /// failed. AjustarAgendador never starts the scheduler before then.
    /// </summary>
    private bool _licencaPerguntada;

    [Inject]
    private Atualizador Atu { get; set; }

    [Inject]
    private Estacao Est { get; set; }

    [Inject]
    private Licenca Lic { get; set; }

    [Inject]
    private Scheduler Sched { get; set; }

    [Inject]
    private SiaApi Api { get; set; }

    [Inject]
    private Sincronizacao Sync { get; set; }

    [Inject]
    private Autenticacao Auth { get; set; }

    /// <summary>
    /// Starts true so the first render shows "Conectando…" and not the login form while
    /// RetomarAsync is still deciding.
    /// </summary>
    private bool _carregando = true;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Bloqueio de versão antiga: única tela que o cliente vê quando a
        // API responde "atualize-o". Vem antes de QUALQUER outra coisa —
        // nem tenta sincronizar com contrato velho.
        if (_versaoBloqueada)
        {
            __builder.OpenComponent<AtualizacaoView>(0);
            __builder.CloseComponent();
        return;
        }

        if (_carregando)
        {
            __builder.OpenElement(1, "div");
            __builder.AddAttribute(2, "class", "login-wrap");

            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "login-card login-card-slim");
            __builder.AddMarkupContent(5, "<div class=\"login-marca\"><div class=\"login-logo\"><i class=\"bi bi-broadcast\"></i></div>\n          <div><div class=\"login-titulo\">SIA</div><div class=\"login-sub\">Conectando…</div></div></div>");
            if (_semConexao)
            {
            __builder.AddMarkupContent(6, "<div class=\"login-aviso login-aviso-atencao\"><i class=\"bi bi-wifi-off\"></i>\n            <span>Sem conexão com o servidor. Verifique sua internet — vamos tentar de novo.</span></div>\n          ");
            __builder.OpenElement(7, "button");
            __builder.AddAttribute(8, "class", "login-btn");
            // Re-runs the whole RetomarAsync sequence.
            __builder.AddAttribute(9, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(TentarNovamenteAsync)));
            __builder.AddContent(10, "Tentar novamente");
            __builder.CloseElement();
            }

            __builder.CloseElement();

            __builder.CloseElement();
        }
        else
        {
        if (Auth.Autenticado)
        {
            // Bloqueio total de acesso (licença inválida) → página dedicada
            // em vez do app.
            if (Lic.Bloqueado)
            {
                __builder.OpenComponent<AtualizacaoView>(14);
                __builder.CloseComponent();
            __builder.AddMarkupContent(15, "\n    ");
            __builder.OpenComponent<BloqueioView>(16);
                    __builder.CloseComponent();
            }
            else
            {
            // Escolha de espaço aberta → perguntar qual é antes de mostrar
            // o app.
            if (Est.EscolhaAberta)
            {
                __builder.OpenComponent<AtualizacaoView>(17);
                    __builder.CloseComponent();
            __builder.AddMarkupContent(18, "\n    ");
            __builder.OpenComponent<EstacaoView>(19);
                    __builder.CloseComponent();
            }
            else
            {

        // Mostra loading de espera até UltimaOk >= _syncInicio ou o countdown
        // de segurança expirar em 30 s (deixa Dashboard carregar do cache).
        if (_sincronizando || _sincronizandoTroca)
        {
                    __builder.OpenComponent<AtualizacaoView>(20);
                    __builder.CloseComponent();
            __builder.AddMarkupContent(21, "\n    ");
            __builder.OpenComponent<SyncLoading>(22);
                    __builder.CloseComponent();
            }
            else
            {
            __builder.OpenComponent<AtualizacaoView>(23);
            __builder.CloseComponent();

                __builder.OpenElement(24, "div");
                __builder.AddAttribute(25, "class", "sia-shell");

                // Faixa de contexto no topo do app:
                //   — sem conexão confirmada,
                //   — licença pedindo atenção,
                //   — sincronizando.
                if (Auth.SemConexao || MostrarRecadoSuperior || Sync.Sincronizando)
                {
                // One shared live region holds all three bars, and it exists only when at least
                // one of them applies.
                __builder.OpenElement(26, "div");
                __builder.AddAttribute(27, "class", "sia-barras");
                __builder.AddAttribute(28, "role", "status");
                __builder.AddAttribute(29, "aria-live", "polite");
                if (Sync.Sincronizando)
                {
                    __builder.AddMarkupContent(30, "<div class=\"sia-sync-bar\"><i class=\"bi bi-arrow-repeat spin\"></i>\n              Sincronizando seus avisos e anúncios…\n            </div>");
                }

                if (Auth.SemConexao)
                {
                    __builder.AddMarkupContent(31, "<div class=\"sia-offline-bar\"><i class=\"bi bi-wifi-off\"></i>\n              Sem confirmação do servidor. A programação local continua disponível; alterações do site podem aguardar. Verifique a conexão ou tente novamente mais tarde.\n            </div>");
                }

                // Shown only when Lic.TemRecado is set and Lic.Motivo is not "ok_teste".
                if (MostrarRecadoSuperior)
                {
                    __builder.OpenElement(32, "div");
                    __builder.AddAttribute(33, "class", "sia-recado-bar");
                    __builder.AddMarkupContent(34, "<i class=\"bi bi-exclamation-circle\"></i>\n              ");
                    __builder.OpenElement(35, "span");
                    __builder.AddContent(36, Lic.Mensagem);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }

                __builder.CloseElement();
                }

                __builder.OpenComponent<Dashboard>(37);
                    __builder.AddComponentParameter(38, "AtualizadorEventos", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<SIA3.Services.Atualizador>(Atu));
                    __builder.CloseComponent();

                __builder.CloseElement();
            }
            }
            }
        }
        else
        {
        __builder.OpenComponent<LoginView>(11);
            __builder.AddComponentParameter(12, "AoEntrar", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new System.Func<System.Threading.Tasks.Task>(EntrouAsync))));
            // Cleared by EntrouAsync, and set again by the logout callback or AoEncerrar.
            __builder.AddComponentParameter(13, "MensagemInicial", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_mensagem));
            __builder.CloseComponent();
        }
        }
    }

    // Aviso discreto quando a licença pede atenção. Some quando válida de novo.
    private bool MostrarRecadoSuperior => Lic.TemRecado && Lic.Motivo != "ok_teste";

    protected override async Task OnInitializedAsync()
    {
        // This list must match Dispose exactly. A handler left attached keeps being invoked after
        // this component is gone.
        Auth.Mudou += AoMudar;
        Auth.Encerrada += AoEncerrar;
        Api.VersaoRecusada += AoVersaoRecusada;
        Lic.Mudou += AoMudarLicenca;
        Est.MudouEspaco += AoMudarEspaco;
        Sync.Mudou += AoMudarSync;
        // Both sync events lead to the same check against the active waits.
        Sync.EstadoMudou += AoMudarSync;
        // Logout: tenta mandar o que ficou na fila antes de sair. Se não deu,
        // avisa na tela de login que os dados ficaram guardados aqui.
        Auth.SincronizarAntesDeSair = async () =>
        {
            // The continuation may run off the renderer. This lambda only sets _mensagem and does
            // not render.
            bool enviado = await Sync.SincronizarAntesDeSairAsync().ConfigureAwait(false);
            if (!enviado)
            {
                _mensagem = "Você saiu da conta, mas não foi possível confirmar que tudo o que foi feito neste computador chegou ao servidor. Por segurança, esses dados ficaram guardados aqui e são enviados na próxima vez que esta conta entrar neste computador, com internet.";
            }
            return enviado;
        };
        Auth.SincronizarAgora = () => Sync.PedirAgora();
        // The adoption task is not awaited, so the callback returns at once.
        Auth.EspacoInformado = (id, nome) => _ = Est.AdotarEspacoRemotoAsync(id, nome);

        // Runs last so that events raised while resuming already find the handlers and callbacks
        // in place.
        await RetomarAsync();
    }

    private void AoVersaoRecusada(string motivo)
    {
        // Only the first refusal stops sync and re-renders. Later refusals do nothing.
        if (_versaoBloqueada)
        {
            return;
        }

        _versaoBloqueada = true;
        Sync.Parar();
        // Events can arrive outside the renderer's context, so the render is marshalled through
        // InvokeAsync.
        _ = InvokeAsync(StateHasChanged);
    }

    // Retomar pode ser instantâneo (token válido em cache) ou demorar
    // se a rede está fora. _carregando vira tela dedicada de "Conectando…",
    // com _semConexao + botão "Tentar novamente" mexendo só no texto/botão.
    private async Task RetomarAsync()
    {
        _carregando = true;
        _semConexao = false;
        // Renders before the await so "Conectando…" is visible while resuming.
        StateHasChanged();

        bool entrou = await Auth.RetomarAsync();
        // The loading screen stays up only when the failure was a lack of connection. Any other
        // outcome leaves it and lets Auth.Autenticado choose between login and app.
        _semConexao = !entrou && Auth.SemConexao;
        _carregando = _semConexao;
        if (entrou)
        {
            Sync.Iniciar();
            await DepoisDeEntrarAsync();
            // Must come after DepoisDeEntrarAsync, because it reads Lic.Bloqueado and
            // Est.EspacoObrigatorio, which that call refreshes.
            IniciarEsperaSyncSePreciso();
        }
        StateHasChanged();
    }

    // A licença/espaço é resolvida de novo a cada entrada na conta.
    private async Task DepoisDeEntrarAsync()
    {
        // Clears the previous account's space and license so a new login never inherits them.
        Est.EsquecerEspaco();
        Lic.Esquecer();
        // A failed query is swallowed. The flow continues with whatever license state Esquecer
        // left.
        try
        {
            await Lic.ConsultarAsync();
        }
        catch
        {
        }
        // Set even after a failure so the scheduler decision isn't stuck waiting on the license.
        _licencaPerguntada = true;
        Lic.Iniciar();
        AjustarAgendador();
        if (Lic.Bloqueado)
        {
            // Sem licença válida → página "Programa bloqueado", sem consultar
            // espaço nem mostrar escolhas.
            return;
        }

        try
        {
            await Est.AvaliarAsync();
        }
        catch
        {
            // falha na identificação do espaço não trava a sessão.
        }
        await InvokeAsync(StateHasChanged);
    }

    private void AoMudarLicenca()
    {
        AjustarAgendador();
        _ = InvokeAsync(StateHasChanged);
    }

    private void AoMudarEspaco()
    {
        AjustarAgendador();
        IniciarEsperaTrocaSePreciso();
        _ = InvokeAsync(StateHasChanged);
    }

    private void AoMudarSync()
    {
        // Comparar contra o início desta espera pega o pulso posterior a ele.
        if (_sincronizando && Sync.UltimaOk is { } okAp && okAp >= _syncInicio)
        {
            // A null UltimaOk means no sync has succeeded yet, so the wait goes on.
            _sincronizando = false;
        }

        // Mesma lógica para a troca de espaço — comparar contra _trocaAlvo.
        if (_sincronizandoTroca && Sync.UltimaOk is { } okTroca && okTroca >= _trocaAlvo)
        {
            _sincronizandoTroca = false;
        }

        _ = InvokeAsync(StateHasChanged);
    }

    // Detecta que a troca acabou de salvar um espaço novo e arma o sync acima.
    private void IniciarEsperaTrocaSePreciso()
    {
        // Nothing to do when no change has been recorded or when this one was already handled.
        if (Est.UltimaTrocaConcluida is not { } troca
            || _trocaVista == troca)
        {
            return;
        }

        // Marked as seen before the checks below, so a change they turn away is never
        // reconsidered. For example, a change recorded 91 s before this event is ignored by the 90
        // s rule.
        _trocaVista = troca;
        // Troca com mais de 90 s: não dispara outro loading sozinha.
        if (DateTime.Now - troca > TimeSpan.FromSeconds(90))
        {
            return;
        }

        // Logado de verdade, sem tela de bloqueio nem escolha por cima.
        if (!Auth.Autenticado || Lic.Bloqueado
            || Est.EspacoObrigatorio
            || Est.EscolhaAberta)
        {
            return;
        }

        // A wait already running keeps its original _trocaAlvo.
        if (_sincronizandoTroca)
        {
            return;
        }

        _sincronizandoTroca = true;
        _trocaAlvo = troca;
        // Not awaited. The loop clears the flag itself when it ends.
        _ = AguardarSyncTrocaAsync();
    }

    // Espera a sync pós-troca responder (UltimaOk >= _trocaAlvo), falhar ou
    // 30 s. Mesmo padrão de AguardarSyncInicialAsync.
    private async Task AguardarSyncTrocaAsync()
    {
        TimeSpan limite = TimeSpan.FromSeconds(30);
        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.Elapsed < limite)
        {
            // The loop runs off the renderer, so its final render goes through InvokeAsync.
            await Task.Delay(500).ConfigureAwait(false);

            // The flag was cleared by AoMudarSync or by logout. Those paths already render, so
            // this returns without rendering.
            if (!_sincronizandoTroca)
            {
                return;
            }

            if (Sync.UltimaOk is { } oki && oki >= _trocaAlvo)
            {
                break;
            }

            // Early exit needs sync to be idle, an error recorded and more than 8 s elapsed, which
            // gives the sync just requested time to start. With 500 ms ticks, the earliest such
            // exit is around 8.5 s.
            if (!Sync.Sincronizando
                && sw.Elapsed > TimeSpan.FromSeconds(8)
                && Sync.UltimoErro is not null)
            {
                break;
            }
        }

        // Reached on success, on error or at 30 s. The loading screen is released in every case.
        _sincronizandoTroca = false;
        await InvokeAsync(StateHasChanged);
    }

    // Só precisa da espera quando a base local está vazia de verdade
    // (nem avisos nem anúncios).
    private bool BaseLocalVazia()
    {
        try
        {
            return Database.GetAvisos().Count + Database.GetAnuncios().Count == 0;
        }
        catch
        {
            // A read failure counts as not empty, so no wait is started.
            return false;
        }
    }

    private void IniciarEsperaSyncSePreciso()
    {
        // The block and space screens replace the app, so a loading screen would never be seen.
        if (Lic.Bloqueado || Est.EspacoObrigatorio)
        {
            return;
        }

        if (!BaseLocalVazia())
        {
            return;
        }

        // A wait already in progress keeps its original _syncInicio.
        if (_sincronizando)
        {
            return;
        }

        // Marca o instante do disparo ANTES de mandar sincronizar, pra detectar
        // "UltimaOk >= aqui" no AoMudarSync.
        _sincronizando = true;
        _syncInicio = DateTime.Now;

        Sync.PedirAgora();
        _ = AguardarSyncInicialAsync();
    }

    // Espera UltimaOk avançar ou 30 s — o que vier primeiro. Em ambos os
    // casos libera a Dashboard.
    private async Task AguardarSyncInicialAsync()
    {
        TimeSpan limite = TimeSpan.FromSeconds(30);
        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.Elapsed < limite)
        {
            await Task.Delay(500).ConfigureAwait(false);

            if (!_sincronizando)
            {
                return;
            }

            if (Sync.UltimaOk is { } oki && oki >= _syncInicio)
            {
                break;
            }

            // Sync falhou (rede fora / contrato velho): encerra espera mais
            // cedo, mantém cache local visível + faixa de "Sem conexão".
            if (!Sync.Sincronizando && sw.Elapsed > TimeSpan.FromSeconds(8)
                && Sync.UltimoErro is not null)
            {
                break;
            }
        }

        _sincronizando = false;
        await InvokeAsync(StateHasChanged);
    }

    // Agendador só roda com a autenticação no ar, a licença já consultada
    // e válida, e sem espaço pendente.
    private void AjustarAgendador()
    {
        if (Auth.Autenticado && _licencaPerguntada && !Lic.Bloqueado && !Est.EspacoObrigatorio)
        {
            Sched.Start();
        }
        else
        {
            Sched.Parar();
        }
    }

    private Task TentarNovamenteAsync() => RetomarAsync();

    private async Task EntrouAsync()
    {
        // Prevents an old logout message from showing again on the next login screen.
        _mensagem = null;
        Sync.Iniciar();
        await DepoisDeEntrarAsync();
        IniciarEsperaSyncSePreciso();
        await InvokeAsync(StateHasChanged);
    }

    // Qualquer mudança de sessão: troca o conteúdo de acordo com
    // Auth.Autenticado.
    private void AoMudar()
    {
        if (!Auth.Autenticado)
        {
            // Sessão encerrada: espera/indicador da troca de espaço também
            // param — senão fica só o loading por cima vazio.
            _licencaPerguntada = false;
            // _licencaPerguntada is reset first so AjustarAgendador below stops the scheduler
            // until the next login queries the license again.
            _sincronizando = false;
            _sincronizandoTroca = false;
            _trocaVista = null;
            Sync.Parar();
            Lic.Parar();
            Lic.Esquecer();
            Est.EsquecerEspaco();
        }

        AjustarAgendador();
        _ = InvokeAsync(StateHasChanged);
    }

    // Sessão encerrada pelo aplicativo: a tela de login substitui a principal
    // e mostra a mensagem recebida.
    private void AoEncerrar(string msg)
    {
        _sincronizando = false;
        _sincronizandoTroca = false;
        _trocaVista = null;
        Sync.Parar();
        Lic.Parar();
        Lic.Esquecer();
        Est.EsquecerEspaco();
        // Passed to LoginView as MensagemInicial.
        _mensagem = msg;
        _ = InvokeAsync(StateHasChanged);
    }
    public void Dispose()
    {
        Auth.Mudou -= AoMudar;
        Auth.Encerrada -= AoEncerrar;
        Api.VersaoRecusada -= AoVersaoRecusada;
        Lic.Mudou -= AoMudarLicenca;
        Est.MudouEspaco -= AoMudarEspaco;
        Sync.Mudou -= AoMudarSync;
        Sync.EstadoMudou -= AoMudarSync;
    }
}
