using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SIA3.Services;

public sealed class Resposta {
	public bool Ok;
	public int Status;
	public JsonElement Dados;
	public string Codigo = "";
	public string Mensagem = "";
	/// <summary>Sem conexão até o servidor — falha de rede ou timeout, não resposta do servidor.</summary>
	public bool SemConexao;

	/// <summary>
	/// Returns null when Dados is not a JSON object, including a default JsonElement, or when the
	/// property is absent.
	/// </summary>
	public JsonElement? Campo(string nome) =>
		Dados.ValueKind == JsonValueKind.Object && Dados.TryGetProperty(nome, out var el) ? el : null;

	public string? Texto(string nome) => Campo(nome) is { ValueKind: JsonValueKind.String } el ? el.GetString() : null;
}

/// <summary>Tokens persistidos cifrados pelo DPAPI (Windows Data Protection, escopo do usuário).</summary>
public static class SessaoLocal {
	// Formato 1 do sessao.dat: o email só persiste quando o usuário marca
	// "manter conectado", e a senha NUNCA mais é gravada no token (antes era,
	// mesmo sem o "manter").
	const int FormatoCredenciais = 1;

	sealed class Dados {
		public string? Access { get; set; }
		public string? Refresh { get; set; }
		public string? Email { get; set; }
		public string? Nome { get; set; }
		public string? UltimaSync { get; set; }
		public long ExpiraEm { get; set; }
		public bool SalvarCred { get; set; }
		// Gravado mesmo nulo: um "manter" desligado tem de APAGAR o valor antigo
		// em disco — de quem era o token anterior à mudança de formato.
		public string? Senha { get; set; }
		public int Formato { get; set; }
		public int HeartbeatSeg { get; set; } = 60; // persistido cifrado no sessao.dat, junto com os tokens
	}
	static readonly object Trava = new();
	static Dados? _d;

	// A identidade da sessão (tokens persistidos + base local da conta) muda
	// junto, na sequência ENTRE o efeito visto por outras janelas (Mudou) — a
	// interface da janela antiga troca de conta assim que renova o token, e a
	// próxima gravação já precisa do banco da nova conta, senão sai uma casa só.
	static long _geracao;

	/// <summary>Trava em que token e base da conta mudam — uma gravação da UI só
	/// ouve e escreve dentro dela, para a troca entre o add e o commit não pegar
	/// a conta errada.</summary>
	internal static object TravaIdentidade => Trava;

	/// <summary>Quem mandou fazer pode terminar depois — e aí precisa ser o da
	/// conta em que começou, não o da conta que está dona da tela agora: efeitos
	/// ficam atados à identidade em que nasceram.</summary>
	public static long Geracao {
		get { lock (Trava) return _geracao; }
	}

	public readonly struct Contexto {
		public readonly int Conta;
		public readonly long Geracao;
		internal Contexto(int conta, long geracao) { Conta = conta; Geracao = geracao; }
		/// <summary>
		/// Both the generation and the account must match. A logout and login back into the same
		/// account still invalidates old contexts.
		/// </summary>
		public bool Atual => SessaoLocal.Geracao == Geracao && Database.ContaId == Conta;
		/// <summary>Para o continuador de um assíncrono: fora do escopo, não reescreve
		/// a identidade nem grava nada na conta que virou.</summary>
		public void ExigirAtual() {
			if (!Atual) throw new OperationCanceledException("A conta ou sessão mudou durante a operação.");
		}
	}

	/// <summary>Registro da troca de identidade: capturar e aplicar o efeito
	/// acontecem sob a mesma trava da troca de conta — uma gravação antiga na
	/// thread de áudio vê a geração da conta atual ou não grava, nunca a mistura.</summary>
	public static Contexto Capturar() { lock (Trava) return new Contexto(Database.ContaId, _geracao); }
	/// <summary>
	/// The check and the effect run under the same lock, so identity cannot change between them.
	/// The effect runs while holding Trava, and the lock is reentrant, so it may call Salvar.
	/// </summary>
	public static bool AplicarSeAtual(Contexto contexto, Action efeito) {
		lock (Trava) {
			if (!contexto.Atual) return false;
			efeito();
			return true;
		}
	}
	public static event Action? Mudou;
	/// <summary>Pasta do sessao.dat — só os testes trocam. Não é configuração de produção.</summary>
	public static string? PastaOverride { get; set; }
	static string Pasta {
		get {
			string p = PastaOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SIA3");
			Directory.CreateDirectory(p);
			return p;
		}
	}
	static string Arquivo => Path.Combine(Pasta, "sessao.dat");

	static Dados Atual {
		get {
			lock (Trava) {
				if (_d != null) return _d;
				try {
					if (File.Exists(Arquivo)) {
						// A missing, unreadable or foreign-user file, or JSON that deserializes to
						// null, all yield a fresh record in the current format.
						var plain = ProtectedData.Unprotect(File.ReadAllBytes(Arquivo), null, DataProtectionScope.CurrentUser);
						_d = JsonSerializer.Deserialize<Dados>(Encoding.UTF8.GetString(plain));
					}
				} catch { /* corrompido/outra máquina → começa limpo */ }
				if (_d == null) _d = new Dados { Formato = FormatoCredenciais };
				else MigrarCredenciais(_d);
				return _d;
			}
		}
	}

	/// <summary>Token gravado ANTES da troca de formato: senha em claro e email
	/// persistido "sempre". Nada mais na app lê senha nem monta portador com ela —
	/// sem isto, o token antigo continuava nos arquivos de quem já tinha instalado
	/// e, sendo cifrado pelo DPAPI, nunca era varrido pelos rastreadores de segredo.</summary>
	static void MigrarCredenciais(Dados d) {
		if (d.Formato >= FormatoCredenciais) return;
		bool sujo = d.Senha != null || d.Email != null || d.SalvarCred;
		d.Senha = null;
		d.Email = null;
		d.SalvarCred = false;
		d.Formato = FormatoCredenciais;
		// Rewrites only when something was actually cleared. _d is already assigned here, so the
		// migrated record is what gets encrypted.
		if (sujo) Persistir(); // a revelação saiu do disco
	}

	static void Persistir() {
		lock (Trava) {
			try {
				// Cifra sempre o snapshot de UM instante: serializar `_d` por fora
				// com o Atual aberto deixava a serialização correr sem trava.
				var dados = _d ?? new Dados { Formato = FormatoCredenciais };
				var json = JsonSerializer.Serialize(dados);
				var cifrado = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
				File.WriteAllBytes(Arquivo, cifrado);
			} catch (Exception) { /* falha silenciosa: o usuário apenas terá de logar de novo */ }
		}
	}

	public static string? AccessToken => Atual.Access;
	public static string? RefreshToken => Atual.Refresh;
	public static string? Email => Atual.Email;
	public static string? Nome => Atual.Nome;
	public static bool TemSessao => !string.IsNullOrEmpty(Atual.Refresh);
	/// <summary>Intervalo do batimento do app. Faixa 30s–5min.</summary>
	public const int HeartbeatMinSeg = 30, HeartbeatMaxSeg = 300;
	public static int HeartbeatSegundos { get => NaFaixaDoBatimento(Atual.HeartbeatSeg); set { Atual.HeartbeatSeg = NaFaixaDoBatimento(value); Persistir(); } }
	/// <summary>
	/// Non-positive values become 60, others are clamped: 10 becomes 30, 600 becomes 300.
	/// </summary>
	static int NaFaixaDoBatimento(int seg) => seg > 0 ? Math.Clamp(seg, HeartbeatMinSeg, HeartbeatMaxSeg) : 60;
	/// <summary>Momento da última sincronização (PC SIA2 vinculado). Só referência de UI.</summary>
	public static string? UltimaSync { get => Atual.UltimaSync; set { Atual.UltimaSync = value; Persistir(); } }

	/// <summary>Atualiza só os tokens (renovação automática) mantendo email/nome/credenciais já salvas.</summary>
	public static void Salvar(string? access, string? refresh, long expiraEm) {
		lock (Trava) {
			var d = Atual;
			// Empty tokens and a non-positive expiry keep the stored values, so a refresh that
			// returns no new refresh token keeps the old one.
			if (!string.IsNullOrEmpty(access)) d.Access = access;
			if (!string.IsNullOrEmpty(refresh)) d.Refresh = refresh;
			if (expiraEm > 0) d.ExpiraEm = expiraEm;
			Persistir();
		}
	}

	/// <summary>Entrada na conta (login ou registro) troca a identidade: quem
	/// capturou o contexto antes já não grava no mesmo lugar que a interface.</summary>
	public static void Iniciar(string? access, string? refresh, long expiraEm) {
		// The generation bump and the token save happen in one lock. Mudou is raised outside it,
		// so handlers do not run holding Trava.
		lock (Trava) { _geracao++; Salvar(access, refresh, expiraEm); }
		Mudou?.Invoke();
	}
	public static void SalvarUsuario(string? email, string? nome) {
		// The email is stored only while "manter conectado" is on, so turn SalvarCredenciais on
		// before calling this.
		var d = Atual; d.Email = d.SalvarCred ? email : null; d.Nome = nome; Persistir();
	}

	/// <summary>Senha guardada — só existe no disco quando "manter conectado"
	/// está marcado, protegida pelo DPAPI no escopo do usuário. A senha de quem
	/// não marcou "manter" nem chega aqui.</summary>
	public static string? SenhaSalva => Atual.SalvarCred ? Atual.Senha : null;
	public static void GuardarSenha(string? senha) {
		var d = Atual;
		// Called before SalvarCredenciais is set to true, the password is dropped, not saved.
		if (!d.SalvarCred) return; // sem o "manter", a senha não chega perto do disco nunca
		d.Senha = senha; Persistir();
	}
	public static bool SalvarCredenciais {
		get => Atual.SalvarCred;
		set {
			var d = Atual;
			d.SalvarCred = value;
			// Null fields are still serialized, which overwrites the old values on disk.
			if (!value) { d.Email = null; d.Senha = null; } // gravar vazio APAGA em disco
			Persistir();
		}
	}

	public static void Limpar(bool manterSenhaSalva = false) {
		lock (Trava) {
			_geracao++; // sair corta gravações já prontas, mesmo entre uma conta e outra
			var d = Atual;
			d.Access = d.Refresh = null; d.ExpiraEm = 0;
			// With manterSenhaSalva, the password, flag and email survive. Only the tokens go.
			if (!manterSenhaSalva) { d.Senha = null; d.SalvarCred = false; d.Email = null; }
			Persistir();
		}
		Mudou?.Invoke();
	}
}
