using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SIA3.Services;

/// <summary>Liga os registros de horários programados ao player. Conferência a cada 15s;
/// o estado de "já tocou nesse minuto" fica em memória (age só enquanto o app está aberto).</summary>
public sealed class Scheduler : IDisposable {
	readonly AudioPlayer _player;
	Timer? _timer;
	/// <summary>Registro que está tocando RIGOROSAMENTE agora (anúncio), 0 se nenhum
	/// — o app vê cada tick e dá o BORA só para ele, não para o que aguarda a vez.</summary>
	static long _tocandoId;
	public static long TocandoId => Interlocked.Read(ref _tocandoId);
	readonly HashSet<string> _anunciosTocados = new();
	readonly Dictionary<long, DateTime> _proxAviso = new();
	readonly Dictionary<long, int> _intervaloAviso = new();
	readonly object _trava = new();
	string _ultimaFalha = "";
	readonly System.Collections.Concurrent.ConcurrentDictionary<long, string> _falhaAviso = new();
	int _preGerando;
	DateTime _proxPreGeracao = DateTime.MinValue;

	public Scheduler(AudioPlayer player) => _player = player;

	public void Start() {
		lock (_trava) {
			// A second Start while the timer exists does nothing. This keeps two timers from
			// ticking the same records.
			if (_timer != null) return;
			// Primeira pré-geração depois de um tempo do login — não no meio dos
			// pedidos iniciais (licença, helpers, receptor).
			_proxPreGeracao = DateTime.Now.AddMinutes(2);
			// Failure signatures are cleared on start, so the first failure after a restart is
			// logged again.
			_falhaAviso.Clear();
			// The first check runs 5s after Start, then every 15s. A playback can therefore start
			// up to 15s after the exact minute.
			_timer = new Timer(_ => Tick(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15));
		}
	}

	public void Parar() {
		Timer? t;
		// The timer is taken and nulled under the lock but disposed outside it. A later Start can
		// then create a new one.
		lock (_trava) { t = _timer; _timer = null; }
		try { t?.Dispose(); } catch { }
	}

	/// <summary>Passo da conferência.</summary>
	void Tick() {
		try {
			var now = DateTime.Now;
			int dow = (int)now.DayOfWeek; // 0=Dom..6=Sáb
			string hhmm = now.ToString("HH:mm");
			// Keeps only keys from the current minute, so the set stays small and a minute that
			// comes round again the next day can fire again. For example, at 08:31 the key
			// "7@08:30" is dropped.
			_anunciosTocados.RemoveWhere(k => !k.EndsWith("@" + hhmm));
			// Um horário cancelado não vira outro nesse mesmo minuto.
			var cancelados = Database.CanceladosHoje();
			var anuncios = Database.GetAnuncios();
			foreach (var a in anuncios)
				if (a.Ativo && a.TocarAqui && a.Horario == hhmm && Database.DiasContem(a.Dias, dow) && !cancelados.Contains(a.Id)
					&& _anunciosTocados.Add(a.Id + "@" + hhmm))
					_ = TocarAnuncioAsync(a);
			// Avisos escritos de um horário só (avisos do dia).
			foreach (var ad in Database.AvisosDiaPendentes())
				if (ad.Horario == hhmm && _anunciosTocados.Add("dia:" + ad.Id + "@" + hhmm))
					_ = TocarAvisoDiaAsync(ad);

			var avisos = Database.GetAvisos();
			var ativos = new HashSet<long>();
			foreach (var v in avisos) if (v.Ativo && v.TocarAqui) ativos.Add(v.Id);
			// Drops the countdown of any notice no longer active here, so reactivating it starts a
			// fresh interval.
			if (_proxAviso.Count > 0)
				foreach (var k in new List<long>(_proxAviso.Keys))
					if (!ativos.Contains(k)) { _proxAviso.Remove(k); _intervaloAviso.Remove(k); }
			foreach (var v in avisos) {
				if (!v.Ativo || !v.TocarAqui || !Database.DiasContem(v.Dias, dow)) continue;
				// An interval of zero or less is treated as 1 minute.
				int min = v.IntervaloMin < 1 ? 1 : v.IntervaloMin;
				// A notice seen for the first time is only scheduled, not played. With a 10 min
				// interval seen at 09:00:05, it plays on the first tick at or after 09:10:05.
				if (!_proxAviso.TryGetValue(v.Id, out var prox)) {
					_proxAviso[v.Id] = now.AddMinutes(min);
					_intervaloAviso[v.Id] = min;
				} else if (_intervaloAviso.TryGetValue(v.Id, out var antigo) && antigo != min) {
					_proxAviso[v.Id] = now.AddMinutes(min); _intervaloAviso[v.Id] = min;
				} else if (now >= prox) {
					_proxAviso[v.Id] = now.AddMinutes(min); _intervaloAviso[v.Id] = min;
					_ = TocarAvisoAsync(v);
				}
			}

			// Coletados dentro da conferência — sem passar pela trava, para a
			// concorrência entre o boot e os comandos de UI não zerar a janela.
			if (now >= _proxPreGeracao && Interlocked.CompareExchange(ref _preGerando, 1, 0) == 0) {
				_proxPreGeracao = now.AddMinutes(30);
				var lote = new List<string>();
				foreach (var a in anuncios)
					if (a.Ativo && a.TocarAqui && UsaVozPadrao(a.Fonte, a.VozId)) lote.Add(string.IsNullOrWhiteSpace(a.Mensagem) ? a.Nome : a.Mensagem);
				foreach (var v in avisos)
					if (v.Ativo && v.TocarAqui && UsaVozPadrao(v.Fonte, v.VozId)) lote.Add(string.IsNullOrWhiteSpace(v.Mensagem) ? v.Nome : v.Mensagem);
				_ = PreGerarAsync(lote);
			}
		} catch (Exception ex) { RegistrarNoLog(ex); }
		// Falha do player/banco aqui dentro não mata o agendador — anúncio/aviso precisam continuar disparando.
		// O catch vai para erros.log (não expõe detalhe ao operador): assim a falha é depurável mesmo em execução publicada.
	}

	void RegistrarNoLog(Exception ex) {
		try {
			string msg = ex.GetType().Name + ": " + ex.Message;
			// Only a consecutive repeat of the same type and message is skipped. A different error
			// in between makes it log again.
			if (msg == _ultimaFalha) return; // mesma falha repetindo a cada 15s: só loga a primeira
			_ultimaFalha = msg;
			string log = Path.Combine(Database.PastaDados, "erros.log");
			// Past 1,000,000 bytes the log is emptied before appending.
			if (File.Exists(log) && new FileInfo(log).Length > 1_000_000) File.WriteAllText(log, ""); // simples: estoura e recomeça
			File.AppendAllText(log, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} agendador: {msg}\n{ex.StackTrace}\n\n");
		} catch { /* se nem o log existir mais, segue do mesmo jeito */ }
	}

	async Task TocarAnuncioAsync(Anuncio a) {
		// A newer announcement overwrites the id. The CompareExchange in finally clears it only if
		// it still holds this one, so an earlier playback ending does not clear a later one.
		Interlocked.Exchange(ref _tocandoId, a.Id);
		try {
			var r = await _player.TocarRegistroAsync(a.Fonte, a.VozId, a.AudioArquivo, string.IsNullOrWhiteSpace(a.Mensagem) ? a.Nome : a.Mensagem, a.Repetir, a.VozNome, "anuncio", a.Id);
			// O detalhe público segue a resposta da voz canônica (já sintetizada
			// ou retida) — o que chegou pronto do receptor não vira falsa "retida".
			Database.RegistraHistorico(a.Id, a.Nome, a.Horario, r.EventoHistorico("EXECUTADO"), r.DetalhePublico);
		} catch (Exception ex) { Database.RegistraHistorico(a.Id, a.Nome, a.Horario, "FALHOU", ex.Message); }
		finally { Interlocked.CompareExchange(ref _tocandoId, 0, a.Id); }
	}

	async Task TocarAvisoAsync(Aviso v) {
		try {
			var r = await _player.TocarRegistroAsync(v.Fonte, v.VozId, v.AudioArquivo, string.IsNullOrWhiteSpace(v.Mensagem) ? v.Nome : v.Mensagem, v.Repeticoes, v.VozNome, "aviso", v.Id);
			string evento = r.EventoHistorico("EXECUTADO");
			// Success removes the stored signature, so the next failure of this notice is logged
			// again.
			if (evento == "EXECUTADO") { _falhaAviso.TryRemove(v.Id, out _); return; }
			// A repetição trava o som e as falas — uma falha por dia, não a cada
			// minuto. Qualquer outro aviso falhando no caminho é coberto igual:
			// a falha distinta de antes da troca de voz NÃO é um dispensado
			// retroativo, e um comportamento novo depois dela também importa.
			RegistraFalhaDeAviso(v, evento, r.DetalhePublico);
		} catch (Exception ex) { RegistrarNoLog(ex); RegistraFalhaDeAviso(v, "FALHOU", ex.Message); }
	}

	void RegistraFalhaDeAviso(Aviso v, string evento, string detalhe) {
		string assin = evento + "|" + detalhe; // o texto do aviso não entra: não é o que mudou
		// The same event and detail for this notice is logged once. A changed detail produces a
		// new history entry.
		if (_falhaAviso.TryGetValue(v.Id, out var antes) && antes == assin) return;
		_falhaAviso[v.Id] = assin;
		Database.RegistraHistorico(null, "Aviso · " + v.Nome, DateTime.Now.ToString("HH:mm"),
			evento, $"aviso a cada {v.IntervaloMin} min · {detalhe}");
	}

	async Task TocarAvisoDiaAsync(Database.AvisoDia ad) {
		// Marked before the attempt, so it stays marked even when playback fails or throws.
		Database.MarcaAvisoDiaTocado(ad.Id);
		try {
			var r = await _player.TocarRegistroAsync(ad.Fonte, ad.VozId, "", ad.Texto, 1, ad.VozNome);
			string det = r.DetalhePublico;
			if (r.Falou)
				Database.RegistraHistorico(null, "Aviso agendado", ad.Horario, "AVISO_CANCELAMENTO",
					$"tocado no horário programado: “{ad.Texto}”" + (det != "" ? " · " + det : ""));
			else
				Database.RegistraHistorico(null, "Aviso agendado", ad.Horario, "FALHOU",
					$"NÃO foi falado no horário programado ({det}): “{ad.Texto}”");
		} catch (Exception ex) { Database.RegistraHistorico(null, "Aviso agendado", ad.Horario, "FALHOU", ex.Message); }
	}

	/// <summary>
	/// Only the "arquivo" source is left out of pre-generation.
	/// </summary>
	static bool UsaVozPadrao(string fonte, string vozId) => fonte != "arquivo";

	async Task PreGerarAsync(List<string> textos) {
		try { await _player.PreGerarGoogleAsync(textos); }
		catch (Exception ex) { RegistrarNoLog(ex); }
		finally { Interlocked.Exchange(ref _preGerando, 0); }
	}

	public void Dispose() => Parar();
}
