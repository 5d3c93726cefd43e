using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SIA3.Services;

/// <summary>
/// Checks the server for a new version, downloads the package, verifies its SHA-256 and RSA
/// signature, then hands the zip to a separate updater process and closes this one.
/// </summary>
public sealed class Atualizador
{
    /// <summary>
    /// Chave pública de assinatura codificada como RSAKeyValue XML.
    /// </summary>
    public const string CHAVE_PUBLICA_XML =
        "<RSAKeyValue><Modulus>wXbanVp6L8cgLl8zraOkYsrXk1rYhluc94UttpekDhGX8x5cUsx9txsPYqyelezlnoYWzaiUasr7op8o6qjFOAaeyL70pu1UCaUlI56vjFR3IGU5/vyEV5nPvi1SLGygXLQuELfyVUAcF474E0BwnkyBTQ+1fZJdtE2N7QQxYEkeJN1/ZN9WxzGMRyHaj89lF7N9yDa0LXmjBb9uxhl/h6allPQlUi9qe8+FiaJyqcp70iT0EUwmt5ftQ2Tyy14lj9w67WOZ2Dpqj5TDhNfo60nm2EAdDrFo/ZC66ukvRzcmuG9dbmB/VsGl0mAxADh9wIh5CXCo4YCKAw840eTLRkvi6Hel33jpLERNqocjW+i+h49LVlGgTe26PCxYQvMavfb6dKQsgtowRhhMpuZ8ec1OWdxpuWu8SrarrZ/jkiGrktr0Z7wlYyJXkKEpmYsRRiG6zozj/wvnfDXxN2x0uDGpbJYUQWJ0PfsOnDa7FjFBaearkrXcuHY0y0f8zAuN</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    private readonly SiaApi _api;
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Holds 0 or 1 and is swapped atomically, so timer ticks never run two checks at the same
    /// time.
    /// </summary>
    private int _checando;
    // A checagem lê o versao.json do servidor a cada 5 min.
    public static readonly TimeSpan IntervaloChecagem = TimeSpan.FromMinutes(5);

    public Atualizador(SiaApi api) { _api = api; }

    /// <summary>Indica que o instalador já foi iniciado e o programa está sendo encerrado.</summary>
    public static bool EmAtualizacao { get; private set; }

    public InfoVersao? Ultima { get; private set; }

    /// <summary>
    /// Ação de encerramento do programa depois de entregar o pacote ao Updater. Sem ela, Environment.Exit(0).
    /// </summary>
    public static Action? EncerrarPrograma { get; set; }

    public event Action<InfoVersao>? Disponivel;
    public event Action<string, int>? Progresso; // etapa, percentual

    /// <summary>Confere na internet a cada IntervaloChecagem.</summary>
    public void Iniciar()
    {
        // Calling this again keeps the first timer and creates no second one.
        if (_timer != null) return;
        // The first check runs after one interval, not at start. The callback runs on a
        // thread-pool thread, so Disponivel handlers may be called off the UI thread.
        _timer = new System.Threading.Timer(async _ => await ChecarSilenciosoAsync().ConfigureAwait(false), null, IntervaloChecagem, IntervaloChecagem);
    }

    private async Task ChecarSilenciosoAsync()
    {
        // If an earlier tick is still checking, this tick is skipped rather than queued.
        if (System.Threading.Interlocked.Exchange(ref _checando, 1) == 1) return;
        try { await ChecarAsync().ConfigureAwait(false); }
        // Falha de rede ou de API não pode abalar nada: o SIA segue funcionando do jeito que está
        // e a próxima checagem tenta de novo.
        catch { }
        finally { System.Threading.Interlocked.Exchange(ref _checando, 0); }
    }

    /// <summary>Pasta de trabalho da atualização, dentro da pasta de dados.</summary>
    private static string PastaTrabalho
    {
        get
        {
            // The folder is created on every read, so callers can write into it without checking
            // first.
            var p = Path.Combine(Database.PastaDados, "atualizacao");
            Directory.CreateDirectory(p);
            return p;
        }
    }

    public async Task<InfoVersao?> ChecarAsync()
    {
        var r = await _api.VersaoAsync().ConfigureAwait(false);
        // On a failed response, Ultima keeps its previous value and no event fires.
        if (!r.Ok) return null;
        // Missing text fields become empty strings. A flag is true only when the JSON value is
        // literally true, so a string "true" or the number 1 counts as false.
        var info = new InfoVersao
        {
            VersaoAtual = r.Texto("versao_atual") ?? "",
            MinimaSuportada = r.Texto("minima_suportada") ?? "",
            Notas = r.Texto("notas") ?? "",
            Obrigatoria = r.Campo("obrigatoria")?.ValueKind == JsonValueKind.True,
            Bloqueado = r.Campo("bloqueado")?.ValueKind == JsonValueKind.True,
            TemAtualizacao = r.Campo("tem_atualizacao")?.ValueKind == JsonValueKind.True,
        };
        var pacote = r.Campo("pacote");
        // The package fields keep their defaults when "pacote" is absent or is not an object.
        if (pacote != null && pacote.Value.ValueKind == JsonValueKind.Object)
        {
            info.Url = pacote.Value.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
            info.Sha256 = pacote.Value.TryGetProperty("sha256", out var h) ? h.GetString() ?? "" : "";
            info.Assinatura = pacote.Value.TryGetProperty("assinatura", out var assin) && assin.ValueKind == JsonValueKind.String ? assin.GetString() ?? "" : "";
            info.Tamanho = pacote.Value.TryGetProperty("tamanho", out var t) && t.ValueKind == JsonValueKind.Number ? t.GetInt64() : 0;
        }
        Ultima = info;
        // This fires on every check that reports an update, not only the first, so handlers must
        // tolerate repeats.
        if (info.TemAtualizacao) Disponivel?.Invoke(info);
        return info;
    }

    /// <summary>Baixa, confere a integridade (SHA-256) e a assinatura e instala. Devolve null em caso de sucesso.</summary>
    public async Task<string?> AtualizarAsync(InfoVersao i, CancellationToken ct = default)
    {
        if (i == null || string.IsNullOrEmpty(i.Url)) return "Pacote de atualização indisponível.";

        // Estas duas verificações NÃO podem ser removidas. URL tem que ser HTTPS. Hash e assinatura
        // precisam existir: sem eles o programa baixaria e instalaria o que chegou, do jeito que
        // chegou.
        if (!i.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return "O pacote precisa vir por HTTPS.";
        if (string.IsNullOrEmpty(i.Sha256) || string.IsNullOrEmpty(i.Assinatura))
            return "Esta versão não foi publicada com hash e assinatura. Instalação recusada.";

        string? destino = null;
        // criouArquivo começa falso: se a criação do arquivo ela mesma falhar (antivírus travado ou
        // disco cheio na hora), o catch abaixo não pode apagar um arquivo que não existe nem é meu.
        bool criouArquivo = false;
        // Once the updater holds the zip, nothing here deletes it, because the updater reads it
        // after this process exits.
        bool entregueAoUpdater = false;
        try
        {
            destino = Path.Combine(PastaTrabalho, $"SIA-{Guid.NewGuid():N}.zip");
            Progresso?.Invoke("Baixando", 0);
            // Timeout absoluto de 15 min como teto do pior caso.
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) })
            using (var resp = await http.GetAsync(i.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode) return $"Não foi possível baixar (HTTP {(int)resp.StatusCode}).";
                // Without a Content-Length header, the size from the version data is used. If both
                // are 0, no percentage is reported while downloading.
                var total = resp.Content.Headers.ContentLength ?? i.Tamanho;
                using var origem = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                // CreateNew with a fresh GUID name throws rather than overwrite an existing file.
                using var arq = new FileStream(destino, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                // Set as soon as the file exists, so any later failure deletes the partial
                // download.
                criouArquivo = true;
                var buf = new byte[81920];
                long lido = 0; int n;
                while ((n = await origem.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
                {
                    await arq.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                    lido += n;
                    // Multiplying before dividing keeps integer precision: 40 MB read of 80 MB
                    // gives 50.
                    if (total > 0) Progresso?.Invoke("Baixando", (int)(lido * 100 / total));
                }
            }

            Progresso?.Invoke("Verificando", 100);
            // The hash is taken only after the using block has closed the file, so every written
            // byte is included.
            var hash = HashArquivo(destino);
            if (!hash.Equals(i.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                Descarta(destino);
                return "O arquivo baixado está corrompido ou foi alterado. Atualização cancelada.";
            }
            // Assinatura ANTES de apagar qualquer coisa e ANTES de entregar ao Updater.
            // Sem isso, alguém que consiga apontar url/sha256 no banco faz o SIA baixar e instalar código dele.
            if (!AssinaturaValida(hash, i.Assinatura))
            {
                Descarta(destino);
                return "A assinatura do pacote não confere. Este arquivo NÃO foi publicado pela BravaTo. Atualização cancelada.";
            }

            Progresso?.Invoke("Instalando", 100);
            // The out flag tells whether the updater process started, and with it who now owns the
            // zip.
            var erro = Aplicar(destino, hash, out entregueAoUpdater);
            if (erro != null && criouArquivo && !entregueAoUpdater) Descarta(destino);
            // Em sucesso o zip fica para o Updater.
            return erro; // null em sucesso
        }
        catch (OperationCanceledException)
        {
            if (criouArquivo && !entregueAoUpdater) Descarta(destino!);
            return "Atualização cancelada.";
        }
        catch (Exception ex)
        {
            if (criouArquivo && !entregueAoUpdater) Descarta(destino!);
            return "Falha ao atualizar: " + ex.Message;
        }
    }

    private static void Descarta(string caminho)
    {
        try { if (File.Exists(caminho)) File.Delete(caminho); } catch { }
    }

    /// <summary>
    /// Returns 64 lowercase hex characters.
    /// </summary>
    public static string HashArquivo(string caminho)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(caminho);
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    public static bool AssinaturaValida(string sha256Hex, string assinaturaB64Url)
    {
        try
        {
            if (CHAVE_PUBLICA_XML.StartsWith("COLE_AQUI")) return false;
            // The signature covers the lowercase hex text of the hash as UTF-8, not the zip bytes,
            // so the server must sign exactly that string.
            var dados = Encoding.UTF8.GetBytes(sha256Hex.ToLowerInvariant());
            var assinatura = Base64UrlDecode(assinaturaB64Url);
            using var rsa = RSA.Create();
            rsa.FromXmlString(CHAVE_PUBLICA_XML);
            // Any exception, such as bad base64 or a bad key, yields false, so a malformed
            // signature counts as invalid.
            return rsa.VerifyData(dados, assinatura, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }

    private static byte[] Base64UrlDecode(string s)
    {
        // Converts base64url to base64 and restores padding. A 22-character input gives 22 % 4 =
        // 2, so "==" is added. A remainder of 1 gets nothing, and FromBase64String throws, which
        // the caller turns into false.
        s = s.Trim().Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }

    private string? Aplicar(string zip, string sha256Conferido, out bool entregueAoUpdater)
    {
        entregueAoUpdater = false;
        try
        {
            // Aplica fora do processo do programa: copia o Updater para uma pasta de trabalho
            // e delega a ele. Passa: zip, pasta-alvo, pid do SIA, hash já conferido.
            var alvo = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            var updSrc = Path.Combine(alvo, "SIA3.Updater.exe");
            if (!File.Exists(updSrc))
                return "O arquivo SIA3.Updater.exe nao esta na pasta do programa (" + alvo + "). Se o antivirus o removeu, restaure-o; senao, reinstale o SIA pelo site.";
            var pasta = Path.Combine(PastaTrabalho, "updater");
            Directory.CreateDirectory(pasta);
            // The updater and its companion files are copied out of the program folder, so the
            // files it replaces are not the ones it is running from.
            foreach (var f in Directory.GetFiles(alvo, "SIA3.Updater.*"))
                File.Copy(f, Path.Combine(pasta, Path.GetFileName(f)), overwrite: true);
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = Path.Combine(pasta, "SIA3.Updater.exe"),
                UseShellExecute = false,
                CreateNoWindow = false,
                ArgumentList = { zip, alvo, System.Environment.ProcessId.ToString(), sha256Conferido ?? "" },
            };
            System.Diagnostics.Process.Start(psi);
            // This is set only after Start returns. If Start throws, it stays false and the caller
            // deletes the zip.
            entregueAoUpdater = true;
            EmAtualizacao = true;

            // Encerra o programa para o Updater poder trocar os arquivos.
            System.Windows.Application.Current?.Dispatcher?.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                (EncerrarPrograma ?? (() => System.Environment.Exit(0)))();
            }));
            return null;
        }
        catch (Exception ex) { return "Nao consegui iniciar o instalador: " + ex.Message + " Feche o SIA por completo e tente de novo."; }
    }
}
