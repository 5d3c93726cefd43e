using System.IO;
using System.Threading;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace SIA3.Services;

// Repetição da playlist; a interface alterna com % 3.
public enum RepeatMode { Off, All, One }

/// <summary>Reprodutor de playlist com NAudio. Sem máscara: a lista é o mesmo
/// conteúdo (base local da conta) que a interface mostra.</summary>
public sealed class MusicPlayer : IDisposable {
	Licenca _lic;
	SessaoLocal.Contexto _origemPlaylist;
	public SessaoLocal.Contexto OrigemPlaylist => _origemPlaylist;
	/// <summary>
	/// Counts revocations. A Reproducao stamped with an older count fails SaidaPermitida.
	/// </summary>
	long _revogacoes;

	/// <summary>Reproduzir som de fundo segue a licença: bloqueada ou sem o recurso,
	/// não toca, pausa o que estiver tocando e não carrega faixas.</summary>
	public bool Permitido => !_disposed && !_lic.Bloqueado && _lic.PlaylistEnabled == true;
	bool _disposed;

	public List<Faixa> Playlist { get; private set; } = new();
	public int Index { get; private set; } = -1;
	public Faixa? Atual => Index >= 0 && Index < Playlist.Count ? Playlist[Index] : null;
	public bool Tocando { get; private set; }
	public bool Shuffle { get; private set; }
	public RepeatMode Repeat { get; private set; }
	public int VolumePct => (int)Math.Round(_userVol * 100);
	public double PosSec => _reader?.CurrentTime.TotalSeconds ?? 0;
	public double DurSec => _reader?.TotalTime.TotalSeconds ?? 0;

	public event Action? OnChanged;

	void Notify() => OnChanged?.Invoke();

	WaveOutEvent? _out;
	AudioFileReader? _reader;
	VolumeSampleProvider? _vol;
	float _userVol = 0.8f;
	float _duckFactor = 0.2f;
	bool _stopManual;
	bool _ducked;
	readonly Random _rng = new();

	public MusicPlayer(Licenca lic) {
		_lic = lic;
		Carregar();
		_lic.Mudou += AoMudarLicenca;
	}

	// Licença caiu/voltou: efeitos sobre NAudio falam com o estado do SO e, ainda
	// por cima, a queda vem da thread de rede. Ela só AGENDA — tudo o mais
	// acontece na thread de UI — e a troca de janela é atômica: o efeito de cima
	// não pode desfazer a volta do de baixo por erro de ordem.
	void AoMudarLicenca() {
		var reproducao = Volatile.Read(ref _reproducao);
		// Revoked when the license no longer permits playback, or when the live playback's origin
		// context is gone.
		bool revogado = !Permitido || (reproducao is { Origem.Atual: false });
		if (revogado) Interlocked.Increment(ref _revogacoes);
		// The target is captured now, so the dispatched action stops only the playback live at
		// revocation. One started after it is left alone.
		Reproducao? alvo = revogado ? reproducao : null;
		Despachar(() => {
			if (_disposed) return;
			if (alvo != null && Volatile.Read(ref _reproducao) == alvo) Parar();
			Carregar();
		});
	}

	/// <summary>
	/// Under WPF the action is always queued on the dispatcher. Elsewhere it runs inline, unless
	/// this thread holds the identity lock.
	/// </summary>
	static void Despachar(Action acao) {
		var d = System.Windows.Application.Current?.Dispatcher;
		if (d != null) { d.BeginInvoke(acao); return; }
		// Fora do WPF: quem tem a trava da identidade aguarda na fila já
		// serializada — “aqui mesmo” o objetivo de que o efeito visto seja o
		// final inverteria a ordem e travaria.
		if (Monitor.IsEntered(SessaoLocal.TravaIdentidade)) {
			ThreadPool.QueueUserWorkItem(_ => {
				// The empty lock waits until the holder releases the identity lock. The action
				// itself then runs without holding it.
				lock (SessaoLocal.TravaIdentidade) { }
				acao();
			});
			return;
		}
		acao();
	}

	public void AdicionarArquivos(IEnumerable<string> caminhos, SessaoLocal.Contexto? origem = null) {
		if (!Permitido) return;
		var onde = origem ?? SessaoLocal.Capturar();
		foreach (var c in caminhos) {
			// Conferir conta E geração do token: a do próprio arquivo não basta,
			// porque sair e entrar de novo na mesma conta recriaria gêmeos com o
			// mesmo arquivo_key — e a gravação ia no almanaque errado.
			if (!SessaoLocal.AplicarSeAtual(onde, () => {
				// Relê o permitido DENTRO do efeito: a pergunta já feita antes
				// pode ter ficado velha (licença caiu entre as duas), e a
				// gravação na base não pode esperar uma próxima troca de janela.
				if (Permitido) Database.AddMusica(c, Path.GetFileNameWithoutExtension(c));
			})) break;
			// Stops adding the remaining files once the license drops mid-loop.
			if (!Permitido) break;
		}
		Carregar();
	}

	public void Remover(long id, SessaoLocal.Contexto? origem = null) {
		if (!Permitido) return;
		SessaoLocal.AplicarSeAtual(origem ?? _origemPlaylist, () => {
			if (Permitido) Database.DeleteMusica(id);
		});
		Carregar();
	}

	/// <summary>
	/// The playlist and its origin are replaced only if the captured context is still current.
	/// Notify is raised either way.
	/// </summary>
	public void Carregar() {
		var alvo = SessaoLocal.Capturar();
		SessaoLocal.AplicarSeAtual(alvo, () => {
			var atual = Atual;
			Playlist = Database.GetMusicas();
			_origemPlaylist = alvo;
			// A faixa atual continua a mesma se a lista mudou antes dela.
			if (atual != null && Playlist.FindIndex(f => f.Id == atual.Id) is var i and >= 0) Index = i;
			// Clamps the index after the list shrank. An empty list gives -1, so Atual is null.
			if (Index >= Playlist.Count) Index = Playlist.Count - 1;
		});
		Notify();
	}

	public void Tocar(int index) {
		if (!Permitido) return;
		if (!_origemPlaylist.Atual) {
			Carregar();
			return;
		}
		if (index < 0 || index >= Playlist.Count) return;
		var origem = _origemPlaylist;
		// Cada reprodução é uma concessão com a origem e a revogação do instante
		// em que começou — um add antigo morto depois não toca a nova faixa.
		long rev = Interlocked.Read(ref _revogacoes);
		LimparSaida(manual: true);
		Index = index;
		try {
			_reader = new AudioFileReader(Playlist[index].Caminho);
			_vol = new VolumeSampleProvider(_reader) { Volume = Efetivo() };
			_out = new WaveOutEvent();
			_out.Init(_vol);
			_out.PlaybackStopped += OnStopped;
			_stopManual = false;
			// A reprodução existe como concessão antes de tocar, mas só VALE
			// depois de conferida: uma janela que virou no meio do Init
			// derrubaria a viva sem parar a saída criada logo antes.
			Volatile.Write(ref _reproducao, new Reproducao {
				Saida = _out, Origem = origem, Revogacao = rev,
			});
			// When this returns false, SaidaPermitida has already called Parar, which tears down
			// the output just created.
			if (!SaidaPermitida()) return;
			_out.Play();
			Tocando = true;
			// O play() acima foi feito na identidade daquele instante; o efeito
			// dado a Tocando depende de a saída ainda valer agora — a revogação
			// pode entrar depois do play(), e a barra ficaria viva sozinha.
			if (!SaidaPermitida()) return;
		} catch { Tocando = false; }
		Notify();
	}

	public void PlayPause() {
		if (!SaidaPermitida()) return;
		// With no output yet, this starts the current track, or the first track when none is
		// selected.
		if (_out == null) { if (Playlist.Count > 0) Tocar(Index >= 0 ? Index : 0); return; }
		if (Tocando) { _out.Pause(); Tocando = false; } else { _out.Play(); Tocando = true; }
		Notify();
	}

	public void Proxima() {
		if (!Permitido) return;
		if (Playlist.Count == 0) return;
		Tocar(Shuffle ? IndiceAleatorio() : (Index + 1) % Playlist.Count);
	}

	public void Anterior() {
		if (!Permitido) return;
		if (Playlist.Count == 0) return;
		// Se já passou de 3s, volta pro início da faixa atual (comportamento iTunes).
		if (PosSec > 3 && Atual != null) { Tocar(Index); return; }
		// Wraps backwards. For example, index 0 of 5 tracks gives (0 - 1 + 5) % 5 = 4.
		Tocar(Shuffle ? IndiceAleatorio() : (Index - 1 + Playlist.Count) % Playlist.Count);
	}

	public void Parar() { LimparSaida(manual: true); Tocando = false; Notify(); }

	public void Seek(double sec) {
		if (!SaidaPermitida()) return;
		try { if (_reader != null) _reader.CurrentTime = TimeSpan.FromSeconds(Math.Clamp(sec, 0, DurSec)); } catch { }
		Notify();
	}

	public void SetVolume(int pct) {
		if (!SaidaPermitida()) return;
		_userVol = Math.Clamp(pct, 0, 100) / 100f;
		if (_vol != null) _vol.Volume = Efetivo();
	}

	public void ToggleShuffle() { if (!Permitido) return; Shuffle = !Shuffle; Notify(); }
	/// <summary>
	/// Cycles Off → All → One → Off.
	/// </summary>
	public void CycleRepeat() { if (!Permitido) return; Repeat = (RepeatMode)(((int)Repeat + 1) % 3); Notify(); }

	/// <summary>Reduz o volume efetivo (ex.: 0.2 abaixa para 20%) enquanto um anúncio/aviso fala.</summary>
	public void Duck(float factor) { _duckFactor = Math.Clamp(factor, 0f, 1f); _ducked = true; if (_vol != null) _vol.Volume = Efetivo(); }
	public void Unduck() { _ducked = false; if (_vol != null) _vol.Volume = Efetivo(); }

	/// <summary>
	/// For example, user volume 0.8 ducked by 0.2 gives an effective volume of 0.16.
	/// </summary>
	float Efetivo() => _userVol * (_ducked ? _duckFactor : 1f);

	int IndiceAleatorio() {
		// With 0 or 1 tracks this returns 0. Otherwise it never repeats the current index.
		if (Playlist.Count <= 1) return 0;
		int n;
		do { n = _rng.Next(Playlist.Count); } while (n == Index);
		return n;
	}

	public void Dispose() {
		_disposed = true;
		_lic.Mudou -= AoMudarLicenca;
		LimparSaida(manual: true);
	}

	/// <summary>Uma saída viva e a autorização em que foi criada: o auto-avanço
	/// de quem já perdeu a permissão não pode alimentar a próxima faixa.</summary>
	sealed class Reproducao {
		public WaveOutEvent Saida = null!;
		public SessaoLocal.Contexto Origem;
		public long Revogacao;
	}
	Reproducao? _reproducao;

	void LimparSaida(bool manual) {
		// Retirar antes: o callback de outra thread que ainda não entrou vê a
		// reprodução como trocada e não faz nada.
		Volatile.Write(ref _reproducao, null);
		// Stays true until Tocar has wired a new output and sets it back to false.
		_stopManual = manual;
		// Tirar o handler antes do dispose impede o auto-avanço virar loop infinito de faixas com erro.
		try { if (_out != null) _out.PlaybackStopped -= OnStopped; } catch { }
		try { _out?.Stop(); } catch { }
		try { _out?.Dispose(); } catch { }
		try { _reader?.Dispose(); } catch { }
		_out = null; _reader = null; _vol = null;
	}

	void OnStopped(object? sender, StoppedEventArgs e) {
		// Troca de faixa na mão (LimparSaida) não é fim de faixa: senão pular na
		// faixa errada e auto-avança consumindo a repetição/aleatório.
		if (_stopManual) return;
		// O callback pode vir de uma saída que a interface DESISTIU de tocar
		// (licença caiu, lista trocada, conta saiu): o auto-avanço não pode
		// alimentar a playlist seguinte com a fonte criada pela conta anterior.
		var concluida = Volatile.Read(ref _reproducao);
		// Only the output of the live playback may auto-advance. Stops from replaced outputs are
		// dropped.
		if (concluida == null || !ReferenceEquals(concluida.Saida, sender)) return;
		// O disparo do PlaybackStopped sai da thread de áudio: passar pela
		// trava da identidade e pela thread de UI antes de redecidir — o
		// avanço interativo não pode ser engolido por uma conta antiga.
		Despachar(() => {
			if (!_disposed && ReferenceEquals(Volatile.Read(ref _reproducao), concluida)) AvancarAuto();
		});
	}

	void AvancarAuto() {
		if (!SaidaPermitida()) return;
		if (Playlist.Count == 0) { Tocando = false; Notify(); return; }
		// Repeat One replays the same track even when shuffle is on.
		if (Repeat == RepeatMode.One) { Tocar(Index); return; }
		if (Shuffle) { Tocar(IndiceAleatorio()); return; }
		var prox = Index + 1;
		if (prox < Playlist.Count) { Tocar(prox); return; }
		if (Repeat == RepeatMode.All) { Tocar(0); return; }
		Parar();
	}

	/// <summary>A saída pode tocar até a queda da licença CHEGAR à interface; ao
	/// falar e terminar de qualquer forma, cada estágio volta a perguntar — e o
	/// aval em si precisa valer na identidade e na autorização deste instante,
	/// não no de antes do Play. Parar cala a fonte ativa pelo caminho certo.</summary>
	bool SaidaPermitida() {
		var rep = Volatile.Read(ref _reproducao);
		// With no live playback, only the license is checked.
		if (Permitido && (rep == null || (rep.Origem.Atual && rep.Revogacao == Interlocked.Read(ref _revogacoes)))) return true;
		Parar();
		return false;
	}
}
