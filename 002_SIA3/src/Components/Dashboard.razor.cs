/*
 * Code-behind of a dashboard Razor component. It lists today's announcements with their status and
 * the next time due, shows the license card and the communication and sync state, and runs the
 * audio actions: quick message, AI voice, live microphone, SOS and music controls. OnInitialized
 * subscribes to events from the injected services and static sources and starts a one-second
 * timer, and Dispose removes each of those subscriptions. Background handlers go through
 * InvokeAsync and check _vivo before rerendering. Audio actions share the generation counter
 * _geracaoAcaoAudio, so only the latest action may write its result to Status or move focus.
 * Selecting an announcement opens an action modal that can run it, cancel its pending group for
 * today and then play or schedule a spoken cancellation notice.
 */
using Microsoft.AspNetCore.Components;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SIA3.Services;

namespace SIA3
{
    public partial class Dashboard : IDisposable
    {
        /// <summary>
        /// Current section. Only "painel" reloads the announcement list, refreshes cancellations on
        /// each tick and allows focus after an audio failure; Nav changes it.
        /// </summary>
        private string Secao = "painel";
        private string Mensagem = "";
        private string compFonte = "padrao";      // 'padrao' | 'eleven'
        /// <summary>
        /// Id of the AI voice picked in the catalog. Tocar takes the AI path only when this is not
        /// empty.
        /// </summary>
        private string compVozId = "";
        private string compVozNome = "";
        private bool compModal = false;
        private SIA3.Components.VozCatalogoModal compCatalogo;
        /// <summary>
        /// Incremented whenever the source select must show compFonte again: after a refused
        /// "eleven" choice, so it returns to the previous option, and after a voice is chosen.
        /// </summary>
        private int compVersao = 0;
        private bool conferindoVoz = false;
        private string msgVoz = "";
        private bool compositorOcupado = false;
        /// <summary>
        /// True while Status is reporting an audio failure; it gates the focus request and is
        /// cleared by the music controls and Parar.
        /// </summary>
        private bool falhaAudioVisivel = false;
        /// <summary>
        /// Element that receives focus in OnAfterRenderAsync after a visible audio failure.
        /// </summary>
        private Microsoft.AspNetCore.Components.ElementReference _mixerStatus;
        /// <summary>
        /// Generation of the latest audio action. It is read and incremented only through
        /// Interlocked, and any result carrying an older number is dropped.
        /// </summary>
        private long _geracaoAcaoAudio = 0;
        /// <summary>
        /// Generation whose failure should take focus on the next render; it is consumed once.
        /// </summary>
        private long? _focoFalhaAudio = null;
        /// <summary>
        /// Voz and Vel are percentages divided by 100 for Player.Gain and Player.Velocidade, so Vel
        /// 120 gives 1.2f. PcVol holds the value read from SystemControl.
        /// </summary>
        private int Voz = 100, Vel = 100, PcVol = 50;

        [Inject] SiaApi Api { get; set; } = null!;
        [Inject] Licenca Lic { get; set; } = null!;
        [Inject] Sincronizacao Sync { get; set; } = null!;
        [Inject] Autenticacao Auth { get; set; } = null!;
        [Inject] StreamingController Stream { get; set; } = null!;
        [Inject] AudioPlayer Player { get; set; } = null!;
        private string Status = "pronto";
        private DateTime Agora = DateTime.Now;
        /// <summary>
        /// Today's announcements as loaded by CarregarPainel; the timer does not reload this list.
        /// </summary>
        private List<SIA3.Services.Anuncio> Hoje = new();
        private int AvisosCount = 0, AvisosTotal = 0;
        /// <summary>
        /// Stays "—" only when today has no announcements.
        /// </summary>
        private string Proximo = "—";
        private string LicTitulo = "", LicDetalhe = "";
        private System.Threading.Timer? _clock;
        /// <summary>
        /// Cleared first in Dispose; queued callbacks check it before touching state or rendering.
        /// </summary>
        private bool _vivo = true;

        private SIA3.Services.Anuncio? selAnuncio;
        /// <summary>
        /// executando blocks a second ExecutarAgora while one runs; tocandoCancel blocks
        /// FecharAcoes while the spoken cancellation notice plays.
        /// </summary>
        private bool executando, tocandoCancel;
        /// <summary>
        /// Group of the selected announcement. Its last element supplies the event time in
        /// HorarioEvento.
        /// </summary>
        private List<SIA3.Services.Anuncio> grupoHoje = new();
        private HashSet<long> canceladosHoje = new();
        private HashSet<long> falhasHoje = new();
        /// <summary>
        /// Modal step: "menu" on opening, "pergunta" after a cancellation is confirmed.
        /// </summary>
        private string modalEtapa = "menu";
        private string textoCancel = "";

        [Parameter]
        public SIA3.Services.Atualizador? AtualizadorEventos { get; set; }

        private bool sairAberto = false, saindo = false;
        private string? sairAviso;

        /// Ícone da consulta comum: setas girando em processo → wifi riscado
        /// sem rede → escudo com sessão recusada → informação no resto.
        private static string IconeComunicacao(EstadoComunicacao.Retrato comunicacao)
            => comunicacao.Checando
                ? "bi-arrow-repeat"
                : comunicacao.Resultado switch
                {
                    EstadoComunicacao.ResultadoConsulta.SemConexao => "bi-wifi-off",
                    EstadoComunicacao.ResultadoConsulta.SessaoRecusada => "bi-shield-exclamation",
                    _ => "bi-info-circle"
                };

        /// <summary>
        /// Checking takes precedence over the stored result; a confirmed result includes the
        /// formatted time of the last communication.
        /// </summary>
        private static string TextoComunicacao(EstadoComunicacao.Retrato comunicacao)
            => comunicacao.Checando
                ? "Checando comunicação…"
                : comunicacao.Resultado switch
                {
                    EstadoComunicacao.ResultadoConsulta.Confirmada => "Última comunicação confirmada em " + HorarioComunicacao(comunicacao.UltimaComunicacao),
                    EstadoComunicacao.ResultadoConsulta.SemConexao => "Sem conexão na última tentativa",
                    EstadoComunicacao.ResultadoConsulta.SessaoRecusada => "Sessão recusada pelo servidor",
                    EstadoComunicacao.ResultadoConsulta.Falha => "Última tentativa sem confirmação do servidor",
                    _ => "Sem confirmação de conexão"
                };

        /// <summary>
        /// Priority: sync in progress, then pending, then never confirmed, and otherwise the time
        /// of the last sync.
        /// </summary>
        private static string TextoSincronizacao(EstadoComunicacao.Retrato comunicacao)
            => comunicacao.Sincronizando
                ? "Sincronizando alterações…"
                : comunicacao.SincronizacaoPendente
                    ? "Sincronização pendente"
                    : comunicacao.UltimaSincronizacao is null
                        ? "Sincronização ainda não confirmada"
                        : "Última sincronização em " + HorarioComunicacao(comunicacao.UltimaSincronizacao);

        /// <summary>
        /// The communication notice is needed in every state except a confirmed, idle one with
        /// nothing left to sync.
        /// </summary>
        private static bool PrecisaMostrarComunicacao(EstadoComunicacao.Retrato comunicacao)
            => comunicacao.Checando
               || comunicacao.Resultado != EstadoComunicacao.ResultadoConsulta.Confirmada
               || comunicacao.Sincronizando
               || comunicacao.SincronizacaoPendente;

        /// <summary>
        /// Builds the short summary from the same texts, joined with " · ". For example, checking
        /// plus SemConexao yields "Checando comunicação… · Sem conexão na última tentativa".
        /// </summary>
        private static string ResumoComunicacao(EstadoComunicacao.Retrato comunicacao)
        {
            var partes = new List<string>();
            if (comunicacao.Checando) partes.Add("Checando comunicação…");
            if (comunicacao.Resultado != EstadoComunicacao.ResultadoConsulta.Confirmada)
                partes.Add(TextoComunicacao(comunicacao with { Checando = false }));
            if (comunicacao.Sincronizando || comunicacao.SincronizacaoPendente)
                partes.Add(TextoSincronizacao(comunicacao));
            return string.Join(" · ", partes);
        }

        /// <summary>
        /// A null instant gives "—"; otherwise local time in pt-BR as dd/MM/yyyy HH:mm:ss.
        /// </summary>
        private static string? HorarioComunicacao(DateTimeOffset? instante)
            => instante?.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss", PT) ?? "—";

        /// <summary>
        /// Raised by service events that may fire outside the render context; InvokeAsync marshals
        /// the call and _vivo avoids rendering after Dispose.
        /// </summary>
        private void AoMudarComunicacao()
            => InvokeAsync(() => { if (_vivo) StateHasChanged(); });

        /// <summary>
        /// The pending request is cleared before it is checked, so it is tried at most once. A
        /// rejected context or a JSException leaves no retry for later renders.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (_focoFalhaAudio is not { } acao) return;
            _focoFalhaAudio = null;

            if (!ContextoFocoAudioValido(acao)) return;
            try
            {
                await _mixerStatus.FocusAsync();
            }
            catch (Microsoft.JSInterop.JSException)
            {
            }
        }

        /// <summary>
        /// Starts an audio action: it drops any pending focus and the failure flag, then returns
        /// the new generation that the result must match.
        /// </summary>
        private long IniciarAcaoAudio()
        {
            _focoFalhaAudio = null;
            falhaAudioVisivel = false;
            return Interlocked.Increment(ref _geracaoAcaoAudio);
        }

        /// <summary>
        /// Bumps the generation without starting an action, so a result still in flight for the old
        /// number is ignored and cannot take focus.
        /// </summary>
        private void InvalidarFocoAudio()
        {
            Interlocked.Increment(ref _geracaoAcaoAudio);
            _focoFalhaAudio = null;
        }

        /// <summary>
        /// Focus is allowed only for the latest action while the component is alive, on the painel,
        /// and with the exit dialog, voices modal and announcement modal all closed.
        /// </summary>
        private bool ContextoFocoAudioValido(long acao)
            => _vivo
               && acao == Interlocked.Read(ref _geracaoAcaoAudio)
               && Secao == "painel"
               && !sairAberto
               && !compModal
               && selAnuncio == null;

        private void PedirFocoFalhaAudio(long acao)
        {
            if (ContextoFocoAudioValido(acao))
                _focoFalhaAudio = acao;
        }

        /// <summary>
        /// A cancelled output counts as an interruption, not a failure. For any other silent
        /// result, Status shows DetalhePublico when it is not empty and Descricao otherwise.
        /// </summary>
        private void ExibirResultadoAudio(long acao, ResultadoAudio resultado)
        {
            if (!_vivo || acao != Interlocked.Read(ref _geracaoAcaoAudio)) return;
            falhaAudioVisivel = !resultado.Falou && resultado.Saida != SIA3.Services.SaidaAudio.Cancelado;
            Status = resultado.Falou ? "aviso concluído · música restaurada" :
                resultado.Saida == SIA3.Services.SaidaAudio.Cancelado ? "reprodução interrompida" :
                "não falou: " + (resultado.DetalhePublico != "" ? resultado.DetalhePublico : resultado.Descricao);
            if (falhaAudioVisivel) PedirFocoFalhaAudio(acao);
        }

        /// <summary>
        /// OperationCanceledException is reported as an interruption; any other exception is a
        /// visible failure with its message.
        /// </summary>
        private void ExibirFalhaAudio(long acao, Exception erro)
        {
            if (!_vivo || acao != Interlocked.Read(ref _geracaoAcaoAudio)) return;
            falhaAudioVisivel = erro is not OperationCanceledException;
            Status = falhaAudioVisivel ? "não saiu som nenhum: " + erro.Message : "reprodução interrompida";
            if (falhaAudioVisivel) PedirFocoFalhaAudio(acao);
        }

        /// <summary>
        /// When an update is available or the version is blocked, the pending audio focus is
        /// invalidated.
        /// </summary>
        private void AoAtualizacaoDisponivel(SIA3.Services.InfoVersao info)
        {
            if (info?.TemAtualizacao is true || info?.Bloqueado is true)
                InvalidarFocoAudio();
        }

        protected override void OnInitialized()
        {
            // Every subscription here has a matching removal in Dispose.
            Stream.OnChanged += OnStream;
            Auth.PedirSair += AbrirSair;
            Sync.Mudou += AoSincronizar;
            Api.Comunicacao.Mudou += AoMudarComunicacao;
            SessaoLocal.Mudou += AoMudarComunicacao;
            Database.ContaTrocada += AoMudarComunicacao;
            Lic.Mudou += AoMudarLicenca;
            if (AtualizadorEventos is not null)
                AtualizadorEventos.Disponivel += AoAtualizacaoDisponivel;
            // First tick after one second, then once per second.
            _clock = new System.Threading.Timer(_ => Tick(), null, 1000, 1000);
            PcVol = SystemControl.GetPcVolume();
            // The player's gain follows Voz, while Vel is read back from the player; a speed of
            // 1.25 becomes 125.
            Player.Gain = Voz / 100f;
            Vel = (int)Math.Round(Player.Velocidade * 100f);
            // Falls back to the voice name "google" when the player has none.
            if (string.IsNullOrEmpty(Player.VozNome)) Player.VozNome = "google";
            CalcLic();
            CarregarPainel();
        }

        /// <summary>
        /// Both fields are reset first. With a known license the title is "Teste grátis" for an
        /// allowed "ok_teste", otherwise "Plano" plus the plan name. An expiry in yyyy-MM-dd is
        /// shown as dd/MM/yyyy, and any other text is shown unchanged.
        /// </summary>
        private void CalcLic()
        {
            LicTitulo = ""; LicDetalhe = "";
            if (Lic.Conhecida)
            {
                LicTitulo = Lic.Permitido && Lic.Motivo == "ok_teste" ? "Teste grátis" :
                            (string.IsNullOrWhiteSpace(Lic.PlanoNome) ? "Plano" : "Plano " + Lic.PlanoNome);
                if (!string.IsNullOrWhiteSpace(Lic.ExpiraEm))
                    LicDetalhe = "até " + (DateOnly.TryParseExact(Lic.ExpiraEm, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d.ToString("dd/MM/yyyy") : Lic.ExpiraEm);
            }
            // Sem conexão / ainda não consultado: a PRÓPRIA sessão pode informar o
            // plano (assinatura manual da matriz). Sem nada disso o cartão fica em
            // branco — como antes.
            else if (!string.IsNullOrWhiteSpace(Auth.AssinaturaAteLabel))
            {
                LicTitulo = string.IsNullOrWhiteSpace(Auth.PlanoRotulo) ? "Plano" : "Plano " + Auth.PlanoRotulo;
                LicDetalhe = "até " + Auth.AssinaturaAteLabel;
            }
        }

        /// <summary>
        /// Errors while recalculating are swallowed so a license change never breaks the render
        /// loop.
        /// </summary>
        private void AoMudarLicenca()
        {
            InvokeAsync(() =>
            {
                if (!_vivo) return;
                try { CalcLic(); StateHasChanged(); } catch { }
            });
        }

        /// <summary>
        /// Opening the exit dialog invalidates audio focus, because focus is not allowed while the
        /// dialog is open.
        /// </summary>
        private void AbrirSair()
        {
            InvalidarFocoAudio();
            sairAberto = true;
            sairAviso = null;
            InvokeAsync(StateHasChanged);
        }

        // SEMPRE sai (o usuário pode estar em outro PC, não ver que falta net daqui).
        // Se der para avisar ANTES (servidor respondeu agora), o servidor libera o
        // slot desta máquina na hora; se a internet sumiu no meio do caminho, a
        // sessão antiga só se encerra sozinha quando o slot for tomado — o aviso
        // de "sem conexão" deixa isso claro.
        private async Task SairAsync()
        {
            // Two-click exit when offline: the first click only sets sairAviso, and because it is
            // then non-null the second click goes through.
            if (Auth.SemConexao && sairAviso is null)
            {
                sairAviso = "Sem conexão agora, então o servidor não fica sabendo na hora e a sessão antiga só se encerra sozinha depois. Se precisar usar outro computador já, faça isso pelo site em Minha conta → Dispositivos e sessões. Clique de novo para sair mesmo assim.";
                StateHasChanged();
                return;
            }
            saindo = true;
            StateHasChanged();
            // Errors from signing out are ignored so the dialog always closes.
            try { await Auth.SairAsync("usuario"); }
            catch { }
            saindo = false;
            sairAberto = false;
        }

        /// <summary>
        /// A reload failure is appended to erros.log in Database.PastaDados with a timestamp; a
        /// failure while writing the log is ignored too.
        /// </summary>
        private void AoSincronizar()
        {
            InvokeAsync(() =>
            {
                if (!_vivo) return;
                try { CarregarPainel(); StateHasChanged(); }
                catch (Exception ex)
                {
                    try { File.AppendAllText(Path.Combine(Database.PastaDados, "erros.log"),
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} Dashboard.AoSincronizar: {ex}\n"); } catch { }
                }
            });
        }

        /// <summary>
        /// Reloads the lists and counters from Database. Proximo is the earliest non-cancelled time
        /// not before the current HH:mm; the string comparison works because times are zero-padded.
        /// For example, at 14:05 with 08:00, 14:30 (cancelled) and 18:00 it gives 18:00. With none
        /// left it falls back to the last item's time.
        /// </summary>
        private void CarregarPainel()
        {
            Hoje = Database.AnunciosDeHoje();
            AvisosCount = Database.AvisosQueTocamAqui().Count;
            AvisosTotal = Database.GetAvisosDesteEspaco().Count;
            canceladosHoje = Database.CanceladosHoje();
            falhasHoje = Database.FalhasDeHoje();
            var agora = DateTime.Now.ToString("HH:mm");
            var prox = Hoje.Where(a => string.Compare(a.Horario, agora) >= 0 && !canceladosHoje.Contains(a.Id)).OrderBy(a => a.Horario).FirstOrDefault();
            Proximo = prox?.Horario ?? (Hoje.Count > 0 ? Hoje[^1].Horario : "—");
        }

        // Status do anúncio de HOJE.
        private string StatusDe(SIA3.Services.Anuncio a)
        {
            if (canceladosHoje.Contains(a.Id)) return "Cancelado";
            if (Scheduler.TocandoId == a.Id) return "Em reprodução";
            if (falhasHoje.Contains(a.Id)) return "Falhou";
            if (!Passou(a.Horario)) return "Pendente";
            return "Executado";
        }

        /// <summary>
        /// "Pendente" and "Executado" get no inline style.
        /// </summary>
        private static string EstiloPill(string st) => st switch
        {
            "Cancelado" => "background:rgba(224,85,85,.16);color:#e05555",
            "Em reprodução" => "background:rgba(80,140,255,.18);color:#5a8cff",
            "Falhou" => "background:rgba(224,85,85,.16);color:#e05555",
            _ => ""
        };

        // ---- ações do anúncio ----
        private void AbrirAcoes(SIA3.Services.Anuncio a)
        {
            InvalidarFocoAudio();
            selAnuncio = a;
            grupoHoje = Database.GrupoDeHoje(a);
            modalEtapa = "menu";
            textoCancel = "";
        }
        /// <summary>
        /// Refused while the cancellation notice plays; closing reloads the panel.
        /// </summary>
        private void FecharAcoes()
        {
            if (tocandoCancel) return;
            selAnuncio = null;
            CarregarPainel();
        }

        // nome de evento sem o sufixo " — 10min"/" — 5min"/" — agora"
        private string NomeEvento()
        {
            var raw = (selAnuncio!.Nome ?? "").Trim();
            var limpo = System.Text.RegularExpressions.Regex.Replace(raw, @"\s*[—–-]\s*(10\s*min(utos)?|5\s*min(utos)?|agora)\s*$", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
            return string.IsNullOrEmpty(limpo) ? selAnuncio.Nome : limpo;
        }
        private string HorarioEvento() => grupoHoje.Count > 0 ? grupoHoje[^1].Horario : selAnuncio!.Horario;
        /// <summary>
        /// Pending means the time has not passed and the item is not cancelled today.
        /// </summary>
        private List<SIA3.Services.Anuncio> PendentesDoGrupo() =>
            grupoHoje.Where(x => !Passou(x.Horario) && !canceladosHoje.Contains(x.Id)).ToList();

        /// <summary>
        /// Reloads the announcement by id; if it is no longer in today's list, the modal closes.
        /// The outcome goes only to the history, with the text taken from Mensagem, or Nome when
        /// Mensagem is blank; Status is not changed.
        /// </summary>
        private async Task ExecutarAgora()
        {
            if (executando || selAnuncio == null) return;
            // recarrega o anúncio pelo id para ter Fonte/VozId/AudioArquivo corretos
            var a = Database.AnunciosDeHoje().FirstOrDefault(x => x.Id == selAnuncio.Id);
            if (a == null) { selAnuncio = null; CarregarPainel(); return; }
            executando = true;
            try
            {
                var r = await Player.TocarRegistroAsync(a.Fonte, a.VozId, a.AudioArquivo, string.IsNullOrWhiteSpace(a.Mensagem) ? a.Nome : a.Mensagem, 1, a.VozNome, "anuncio", a.Id);
                Database.RegistraHistorico(a.Id, a.Nome, a.Horario, r.EventoHistorico("EXECUTADO"), "execução manual pelo painel" + (r.DetalhePublico != "" ? " · " + r.DetalhePublico : ""));
            }
            catch (Exception ex) { Database.RegistraHistorico(a.Id, a.Nome, a.Horario, "FALHOU", "manual: " + ex.Message); }
            finally { executando = false; }
        }
        /// <summary>
        /// The id is handed over through UiBus.EditarAnuncioId before switching section.
        /// </summary>
        private void IrParaEdicao()
        {
            SIA3.Services.UiBus.EditarAnuncioId = selAnuncio!.Id;
            selAnuncio = null;
            Nav("anuncios");
        }
        private void IrParaHistorico() { selAnuncio = null; Nav("relatorios"); }

        /// <summary>
        /// Cancels only the pending items of the group; the ones already past are listed in the
        /// history as kept. It then builds the spoken notice, where 14:30 becomes "14 horas e 30
        /// minutos", and moves the modal to "pergunta".
        /// </summary>
        private void ConfirmarCancelamento()
        {
            var pend = PendentesDoGrupo();
            var jaExec = grupoHoje.Where(x => Passou(x.Horario) && !canceladosHoje.Contains(x.Id)).ToList();
            Database.CancelaHoje(pend.Select(p => p.Id), false, "");
            Database.RegistraHistorico(selAnuncio!.Id, NomeEvento(), HorarioEvento(), "CANCELADO",
                "cancelados hoje: " + string.Join(", ", pend.Select(p => p.Horario + " " + p.Nome)) +
                (jaExec.Count > 0 ? " · já executados (mantidos): " + string.Join(", ", jaExec.Select(p => p.Horario)) : ""));
            canceladosHoje = Database.CanceladosHoje();
            textoCancel = $"Atenção. A aula de {NomeEvento()} das {HoraFalada(HorarioEvento())} foi cancelada excepcionalmente hoje.";
            modalEtapa = "pergunta";
        }

        /// <summary>
        /// Reactivation covers the whole group, not only the items cancelled a moment ago.
        /// </summary>
        private void ReativarHoje()
        {
            Database.ReativaHoje(grupoHoje.Select(g => g.Id));
            Database.RegistraHistorico(selAnuncio!.Id, NomeEvento(), HorarioEvento(), "REATIVADO", "cancelamento de hoje desfeito pelo painel");
            canceladosHoje = Database.CanceladosHoje();
            FecharAcoes();
        }

        // voz padrão (lida o app todo) + registra na base para ficar na Música/KPIs
        private async Task TocarAvisoCancelamento()
        {
            if (tocandoCancel || string.IsNullOrWhiteSpace(textoCancel)) return;
            tocandoCancel = true;
            var t = textoCancel.Trim();
            bool falou = false; string detalhe = "";
            var anuncioOrigem = selAnuncio!;
            try
            {
                var rg = await Player.TocarRegistroAsync("padrao", "", "", t);
                falou = rg.Falou;
                detalhe = rg.DetalhePublico != "" ? rg.DetalhePublico : (falou ? "" : rg.Descricao);
            }
            catch (Exception ex) { detalhe = "não saiu som nenhum — " + ex.Message; }
            finally
            {
                Database.CancelaHoje(grupoHoje.Where(x => canceladosHoje.Contains(x.Id)).Select(x => x.Id), true, t);
                if (falou)
                    Database.RegistraHistorico(anuncioOrigem.Id, NomeEvento(), HorarioEvento(), "AVISO_CANCELAMENTO", "tocado na hora: “" + t + "”" + (detalhe != "" ? " · " + detalhe : ""));
                else
                    Database.RegistraHistorico(null, NomeEvento(), HorarioEvento(), "FALHOU", $"aviso de cancelamento NÃO foi falado ({detalhe}): “{t}”");
                // Must be cleared before FecharAcoes, which returns early while tocandoCancel is
                // set.
                tocandoCancel = false;
                FecharAcoes();
            }
        }
        /// <summary>
        /// Schedules the notice for the event time with the default voice, marks the cancellations
        /// with the text, records the history and closes the modal.
        /// </summary>
        private void AgendarAvisoCancelamento()
        {
            if (string.IsNullOrWhiteSpace(textoCancel)) return;
            var anuncioOrigem = selAnuncio!;
            Database.AgendaAvisoDia(HorarioEvento(), textoCancel.Trim(), "padrao", "", "");
            Database.CancelaHoje(grupoHoje.Where(x => canceladosHoje.Contains(x.Id)).Select(x => x.Id), true, textoCancel.Trim());
            Database.RegistraHistorico(anuncioOrigem.Id, NomeEvento(), HorarioEvento(), "AVISO_CANCELAMENTO", $"agendado para tocar às {HorarioEvento()}: “{textoCancel.Trim()}”");
            FecharAcoes();
        }

        /// <summary>
        /// Unparsable text is returned unchanged. Hour 1 is singular, and minutes are added only
        /// when not zero: "09:00" gives "9 horas".
        /// </summary>
        private static string HoraFalada(string hhmm)
        {
            if (!TimeOnly.TryParse(hhmm, out var t)) return hhmm;
            var h = t.Hour == 1 ? "1 hora" : $"{t.Hour} horas";
            return t.Minute == 0 ? h : $"{h} e {t.Minute} minutos";
        }
        /// <summary>
        /// Strictly earlier than the current HH:mm, so an item due this minute still counts as
        /// pending.
        /// </summary>
        private bool Passou(string hhmm) => string.Compare(hhmm, DateTime.Now.ToString("HH:mm")) < 0;

        /// <summary>
        /// Any navigation invalidates audio focus; the panel reloads only when entering "painel".
        /// </summary>
        private void Nav(string s) { InvalidarFocoAudio(); Secao = s; if (s == "painel") CarregarPainel(); }
        private void Prev() { InvalidarFocoAudio(); SystemControl.MediaPrev(); falhaAudioVisivel = false; Status = "música: faixa anterior"; }
        private void Next() { InvalidarFocoAudio(); SystemControl.MediaNext(); falhaAudioVisivel = false; Status = "música: próxima faixa"; }
        /// <summary>
        /// Goes to the stream player when it is open, otherwise to the system media key.
        /// </summary>
        private void PlayPause() { InvalidarFocoAudio(); if (Stream.Aberto) Stream.PlayPause(); else SystemControl.MediaPlayPause(); falhaAudioVisivel = false; Status = "música: play / pause"; }
        private void MuteToggle() { InvalidarFocoAudio(); SystemControl.Mute(); falhaAudioVisivel = false; Status = "mudo alternado"; }
        /// <summary>
        /// ParseInt turns an unparsable value into 0, which becomes a gain of 0.
        /// </summary>
        private void OnVoz(ChangeEventArgs e) { Voz = ParseInt(e.Value); Player.Gain = Voz / 100f; }
        /// <summary>
        /// Unparsable input is ignored. Other values are clamped to 50–150 and saved as
        /// "voz_velocidade", so 200 becomes 150 and a speed of 1.5f.
        /// </summary>
        private void OnVel(ChangeEventArgs e)
        {
            if (!int.TryParse(e.Value?.ToString(), out var v)) return;
            Vel = Math.Clamp(v, 50, 150);
            Player.Velocidade = Vel / 100f;
            SIA3.Services.Database.SetConfig("voz_velocidade", Vel.ToString());
        }
        private void OnPc(ChangeEventArgs e) { PcVol = ParseInt(e.Value); SystemControl.SetPcVolume(PcVol); }

        /// <summary>
        /// compositorOcupado blocks reentry. The AI voice is used only with source "eleven", AI
        /// voices enabled and a chosen voice; otherwise the text goes through Reproduzir. The
        /// finally block also runs after the early return.
        /// </summary>
        private async Task Tocar()
        {
            if (compositorOcupado || string.IsNullOrWhiteSpace(Mensagem)) return;
            compositorOcupado = true;
            try
            {
                // Voz AI do compositor: gera e toca SEM salvar (botão "Tocar mensagem")
                if (compFonte == "eleven" && Lic.AiVoiceEnabled == true && !string.IsNullOrEmpty(compVozId))
                {
                    var acao = IniciarAcaoAudio();
                    Status = "gerando áudio com a Voz AI…";
                    await InvokeAsync(StateHasChanged);
                    try
                    {
                        var rg = await Player.TocarRegistroAsync("eleven", compVozId, "", Mensagem.Trim(), vozNome: compVozNome);
                        ExibirResultadoAudio(acao, rg);
                    }
                    catch (Exception ex) { ExibirFalhaAudio(acao, ex); }
                    return;
                }
                await Reproduzir(Mensagem);
            }
            finally
            {
                compositorOcupado = false;
                if (_vivo) await InvokeAsync(StateHasChanged);
            }
        }
        // Avisar ao vivo: abre o microfone na hora; se falhar, o motivo aparece no
        // status. Clicar de novo desliga sozinho.
        private async Task Avisar()
        {
            if (Player.MicAoVivo)
            {
                InvalidarFocoAudio();
                Player.DesligarMic();
                falhaAudioVisivel = false;
                Status = "microfone desligado · música restaurada";
                return;
            }
            var acao = IniciarAcaoAudio();
            Status = "abrindo o microfone…";
            await InvokeAsync(StateHasChanged);
            string? falhou = null;
            try { falhou = Player.LigarMic(); }
            catch (Exception ex) { falhou = ex.Message; }
            Status = falhou != null ? "microfone: " + falhou : "falando ao vivo — clique em Avisar de novo para encerrar";
            falhaAudioVisivel = falhou != null;
            if (falhou != null) PedirFocoFalhaAudio(acao);
        }
        private string RotuloVozCompositor()
            => compFonte == "eleven" && !string.IsNullOrEmpty(compVozNome)
                ? "Voz AI · " + compVozNome
                : (Lic.AiVoiceEnabled == true ? "Vozes AI" : "Vozes AI — Pro e Pro Max");
        private void DefinirModalVozes(bool visivel)
        {
            if (visivel) InvalidarFocoAudio();
            compModal = visivel;
        }
        /// <summary>
        /// Choosing "eleven" does not set compFonte here: it opens the voices modal, and the source
        /// changes only when a voice is picked. Without AI voices or a catalog reference, the
        /// version bump reverts the select. Other values apply directly.
        /// </summary>
        private async Task TrocarFonteCompositor(ChangeEventArgs e)
        {
            var v = e.Value?.ToString() ?? "padrao";
            if (v == "eleven" && compFonte != "eleven")
            {
                // Planos sem vozes AI: a seleção não é aplicada e o select
                // volta à escolha anterior.
                if (Lic.AiVoiceEnabled != true || compCatalogo == null) { compVersao++; return; }
                DefinirModalVozes(true);
                return;
            }
            compFonte = v;
        }
        // Abre o catálogo e relê o perfil (uma consulta rápida, em paralelo) para
        // o botão já refletir o plano certo.
        private void AbrirCatalogoCompositor()
        {
            DefinirModalVozes(true);
            // The license query runs without being awaited.
            _ = Lic.ConsultarAsync();
        }
        private async Task VozCompositorEscolhida(SIA3.Services.VozSia v)
        {
            // A null voice or one with an empty id is ignored.
            if (v == null || string.IsNullOrEmpty(v.Id)) return;
            compVozId = v.Id;
            compVozNome = v.Nome;
            compFonte = "eleven";
            compVersao++; // reconstrói o select (mostra a voz AI escolhida)
            await InvokeAsync(StateHasChanged);
        }

        // Botão "Conferir agora": faz uma busca ao servidor e mostra o resultado
        // ali mesmo. Sem isto, o usuário que acabou de mudar de plano fica olhando
        // um botão "vozes AI" apagado até a próxima consulta.
        private async Task ConferirVozAsync()
        {
            // The conferindoVoz flag blocks a second query while one is running. A false result, a
            // result with AI voices and one without each give their own message, and an exception
            // gives a generic one.
            if (conferindoVoz) return;
            conferindoVoz = true;
            msgVoz = "";
            await InvokeAsync(StateHasChanged);
            try
            {
                try
                {
                    bool ok = await Lic.ConsultarAsync();
                    msgVoz = !ok
                        ? "O servidor não respondeu agora. Confira a internet e tente de novo."
                        : Lic.AiVoiceEnabled == true
                            ? "Plano confirmado: Vozes AI liberadas."
                            : "Conferido agora: este plano não inclui Vozes AI.";
                }
                catch
                {
                    msgVoz = "Não foi possível conferir agora.";
                }
            }
            finally
            {
                conferindoVoz = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        private bool PodeSos => !Lic.Bloqueado && Lic.SosEnabled == true;
        /// <summary>
        /// When not allowed, it still starts a new action so older results are discarded, and it
        /// shows the message as a failure without asking for focus.
        /// </summary>
        private async Task Sos()
        {
            if (!PodeSos)
            {
                IniciarAcaoAudio();
                falhaAudioVisivel = true;
                Status = "SOS disponível nos planos Pro e Pro Max. Confirme o acesso da sua conta.";
                return;
            }
            await Reproduzir("Atenção. Situação de emergência. Dirijam-se às saídas com calma.", sos: true);
        }

        // Único caminho de um aviso rápido (Tocar mensagem, SOS).
        private async Task Reproduzir(string texto, bool sos = false)
        {
            if (string.IsNullOrWhiteSpace(texto)) return;
            var acao = IniciarAcaoAudio();
            Status = "abaixando a música e tocando o aviso…";
            await InvokeAsync(StateHasChanged);
            if (sos && !PodeSos)
            {
                falhaAudioVisivel = true;
                Status = "O acesso ao SOS mudou. Confira o plano da sua conta.";
                return;
            }
            ResultadoAudio resultado;
            try
            {
                resultado = await Player.AvisarAsync(texto);
            }
            catch (Exception ex)
            {
                // Este catch mantém o contrato do botão em Status.
                ExibirFalhaAudio(acao, ex);
                return;
            }
            ExibirResultadoAudio(acao, resultado);
        }
        /// <summary>
        /// Stops playback and invalidates focus, so a result arriving late is dropped.
        /// </summary>
        private void Parar()
        {
            InvalidarFocoAudio();
            Player.Stop();
            falhaAudioVisivel = false;
            Status = "reprodução interrompida";
        }

        private static int ParseInt(object? v) => int.TryParse(v?.ToString(), out var i) ? i : 0;
        private void OnStream() => InvokeAsync(StateHasChanged);
        /// <summary>
        /// Runs on a timer thread, so all work goes through InvokeAsync. Cancellations and failures
        /// are refreshed only on the panel with no modal open, and Proximo is recomputed from the
        /// current Hoje.
        /// </summary>
        private void Tick()
        {
            InvokeAsync(() =>
            {
                Agora = DateTime.Now;
                PcVol = SystemControl.GetPcVolume();
                if (Secao == "painel" && selAnuncio == null) { canceladosHoje = Database.CanceladosHoje(); falhasHoje = Database.FalhasDeHoje(); }
                RecalcProximo();
                StateHasChanged();
            });
        }
        /// <summary>
        /// Same rule as in CarregarPainel, but measured against Agora.
        /// </summary>
        private void RecalcProximo()
        {
            var agora = Agora.ToString("HH:mm");
            var prox = Hoje.Where(a => string.Compare(a.Horario, agora) >= 0 && !canceladosHoje.Contains(a.Id)).OrderBy(a => a.Horario).FirstOrDefault();
            Proximo = prox?.Horario ?? (Hoje.Count > 0 ? Hoje[^1].Horario : "—");
        }

        private static readonly CultureInfo PT = new("pt-BR");
        /// <summary>
        /// Capitalizes the pt-BR weekday name, which is lower case, so "segunda-feira" becomes
        /// "Segunda-feira".
        /// </summary>
        private string CapWeekday()
        {
            var d = Agora.ToString("dddd", PT);
            return d.Length == 0 ? d : char.ToUpper(d[0]) + d[1..];
        }

        /// <summary>
        /// _vivo is cleared first so callbacks already queued do nothing; then every subscription
        /// from OnInitialized is removed and the timer is disposed.
        /// </summary>
        public void Dispose()
        {
            _vivo = false;
            InvalidarFocoAudio();
            Stream.OnChanged -= OnStream;
            Auth.PedirSair -= AbrirSair;
            Sync.Mudou -= AoSincronizar;
            Api.Comunicacao.Mudou -= AoMudarComunicacao;
            SessaoLocal.Mudou -= AoMudarComunicacao;
            Database.ContaTrocada -= AoMudarComunicacao;
            Lic.Mudou -= AoMudarLicenca;
            if (AtualizadorEventos is not null)
                AtualizadorEventos.Disponivel -= AoAtualizacaoDisponivel;
            _clock?.Dispose();
        }
    }
}
