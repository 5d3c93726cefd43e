using System.Collections.Generic;
using System.Linq;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace SIA3.Services;

/// <summary>
/// Decisão de anexar áudio a avisos/anúncios: se a importação pode prosseguir e, se não, qual mensagem mostrar.
/// </summary>
public sealed class PermissaoAnexo
{
    /// <summary>True só quando eu sei com certeza que o plano inclui a opção.</summary>
    public bool Pode { get; init; }

    /// <summary>False quando a resposta do servidor não foi confirmada.</summary>
    public bool Confirmada { get; init; }

    /// <summary>
    /// If Pode and Confirmada are both false, the answer is unknown. If Confirmada is true and Pode
    /// is false, the answer is a definite no.
    /// </summary>
    public string Motivo { get; init; } = "";
}

/// <summary>
/// Um arquivo de áudio copiado para a pasta de importados e ainda não confirmado:
/// o Dispose apaga o arquivo se ConfirmarUso não foi chamado.
/// </summary>
public sealed class ImportacaoAudio : System.IDisposable
{
    /// <summary>
    /// Holds the path until it is confirmed or disposed. The atomic swaps mean a race between the
    /// two ends in exactly one outcome.
    /// </summary>
    private string? _caminhoPendente;
    public string Arquivo { get; }
    public System.TimeSpan Duracao { get; }
    public string NomeOriginal { get; }
    internal ImportacaoAudio(string arquivo, System.TimeSpan duracao, string nomeOriginal, string caminhoCriado)
    {
        Arquivo = arquivo; Duracao = duracao; NomeOriginal = nomeOriginal; _caminhoPendente = caminhoCriado;
    }
    /// <summary>
    /// After this call, Dispose deletes nothing, because the file belongs to the record that
    /// references it.
    /// </summary>
    public void ConfirmarUso() => System.Threading.Interlocked.Exchange(ref _caminhoPendente, null);
    public void Dispose()
    {
        // The swap makes Dispose idempotent: a second call sees null.
        var caminho = System.Threading.Interlocked.Exchange(ref _caminhoPendente, null);
        if (caminho == null) return; // ja confirmado, nada a apagar
        try { System.IO.File.Delete(caminho); }
        catch (System.Exception) { }
    }
}

public static class AudioImport
{
    private const string SiteCurto = "mirelin.com";

    /// <summary>Confere se o plano da licença inclui áudio anexado.</summary>
    public static PermissaoAnexo PermissaoDoPlano(Licenca? licenca)
    {
        try
        {
            // An unknown licence gives an unconfirmed refusal, and the message asks the user to
            // retry rather than change plan.
            if (licenca == null || !licenca.Conhecida)
            {
                return new PermissaoAnexo
                {
                    Motivo = "Ainda não foi possível confirmar com o servidor se o plano desta conta inclui áudio anexado, "
                           + "e sem essa confirmação o SIA não anexa arquivo novo. Confira a internet e tente de novo em instantes.",
                };
            }

            // A blocked licence shows its own message instead of any text about audio.
            if (!licenca.Permitido)
                return new PermissaoAnexo { Confirmada = true, Motivo = licenca.MensagemParaTela };

            // A null here means the server has not answered, which is treated as not allowed and
            // unconfirmed.
            if (licenca.AudioAnexado is null)
            {
                return new PermissaoAnexo
                {
                    Motivo = "O servidor ainda não informou se o plano desta conta inclui áudio anexado, "
                           + "e sem essa confirmação o SIA não anexa arquivo novo.",
                };
            }

            if (licenca.AudioAnexado == true) return new PermissaoAnexo { Pode = true, Confirmada = true };

            var plano = string.IsNullOrWhiteSpace(licenca.PlanoNome) ? "O plano desta conta" : "O plano " + licenca.PlanoNome.Trim();

            // Os planos que incluem vêm do servidor, não de nomes fixos no programa.
            var planos = (licenca.AudioAnexadoPlanos ?? System.Array.Empty<string>())
                .Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).ToList();
            // Blank names are dropped and the rest trimmed first. For example, ["A","B","C"] reads
            // "A, B e C".
            var quaisPlanos = planos.Count switch
            {
                0 => "Os planos que incluem estão em mirelin.com, na página de planos.",
                1 => "Ele faz parte do plano " + planos[0] + ".",
                _ => "Ele faz parte dos planos " + string.Join(", ", planos.Take(planos.Count - 1)) + " e " + planos[^1] + ".",
            };
            return new PermissaoAnexo
            {
                Confirmada = true,
                Motivo = plano + " não inclui áudio anexado. " + quaisPlanos,
            };
        }
        catch
        {
            // Any exception gives an unconfirmed refusal, never a permission.
            return new PermissaoAnexo { Motivo = "Não foi possível conferir o plano desta conta agora. Tente de novo em instantes." };
        }
    }

    /// <summary>
    /// Motivo de NÃO salvar um Aviso ou Anúncio com fonte "arquivo", ou string vazia se posso prosseguir com o salvar.
    /// </summary>
    public static string MotivoParaNaoSalvar(Licenca? licenca, string fonte)
    {
        try
        {
            // Only the "arquivo" source needs the plan check. The comparison is ordinal and
            // case-sensitive.
            if (!string.Equals(fonte, "arquivo", System.StringComparison.Ordinal)) return "";
            var p = PermissaoDoPlano(licenca);
            if (p.Pode) return "";
            // A blocked licence returns its message without the extra editing instructions.
            if (licenca != null && licenca.Conhecida && !licenca.Permitido) return p.Motivo;
            if (!p.Confirmada)
                return p.Motivo + " Sem essa confirmação, o SIA também não salva aviso ou anúncio com arquivo de áudio anexado. "
                     + "Para manter o registro como está gravado, cancele a edição (o X no alto do formulário). "
                     + "Excluir e trocar para outra fonte de áudio continuam valendo.";
            return "No plano atual, aviso ou anúncio com arquivo de áudio anexado não pode ser criado nem alterado "
                 + "— nem o texto, os dias ou o horário: o servidor não aceita a alteração. O que já está gravado continua tocando como está. "
                 + p.Motivo + " Para manter o registro como está gravado, cancele a edição (o X no alto do formulário). "
                 + "Excluir e trocar para outra fonte de áudio continuam valendo.";
        }
        catch
        {
            // If the check itself throws, other sources still save and only the file source is
            // refused.
            return string.Equals(fonte, "arquivo", System.StringComparison.Ordinal)
                ? "Não foi possível conferir o plano desta conta agora, e sem isso o SIA não salva aviso ou anúncio com arquivo de áudio anexado. Tente de novo em instantes."
                : "";
        }
    }

    public static string Pasta
    {
        get
        {
            var p = AudioStore.PastaImportados;
            System.IO.Directory.CreateDirectory(p);
            return p;
        }
    }

    /// <summary>
    /// A blank name returns "" rather than the folder path.
    /// </summary>
    public static string CaminhoCompleto(string nomeArquivo) =>
        string.IsNullOrWhiteSpace(nomeArquivo) ? "" : System.IO.Path.Combine(Pasta, nomeArquivo);

    /// <summary>
    /// Copia o arquivo para a pasta de importados e converte para WAV se necessário.
    /// Devolve (arquivo interno, duração, nome original).
    /// </summary>
    public static (string Arquivo, System.TimeSpan Duracao, string NomeOriginal) Importar(
        string origem, Licenca? licenca, SessaoLocal.Contexto? sessaoOrigem = null)
    {
        // Captura a sessão no início; o arquivo só é confirmado se ela ainda for a atual.
        var origemSessao = sessaoOrigem ?? SessaoLocal.Capturar();
        // The file is confirmed inside AplicarSeAtual. If the session changed, the finally's
        // Dispose deletes it.
        var recibo = ImportarComRecibo(origem, licenca, origemSessao);
        try
        {
            if (!SessaoLocal.AplicarSeAtual(origemSessao, recibo.ConfirmarUso))
                throw new System.OperationCanceledException("A conta ou sessão mudou durante a importação.");
            // The finally still calls Dispose, but after ConfirmarUso it deletes nothing.
            return (recibo.Arquivo, recibo.Duracao, recibo.NomeOriginal);
        }
        finally { recibo.Dispose(); }
    }

    /// <summary>Falha se a conta ou sessão mudou desde a captura.</summary>
    private static void ExigirContextoAtual(SessaoLocal.Contexto contexto)
    {
        if (!SessaoLocal.AplicarSeAtual(contexto, () => { }))
            throw new System.OperationCanceledException("A conta ou sessão mudou durante a importação.");
    }

    /// <summary>
    /// Mesma importação de <see cref="Importar"/>, entregando o arquivo criado por confirmar. A origem é validada de novo pelo chamador imediatamente antes
    /// de gravar o registro que vai referenciar o arquivo, encerrando a janela de corrida.
    /// </summary>
    public static ImportacaoAudio ImportarComRecibo(
        string origem, Licenca? licenca, SessaoLocal.Contexto? sessaoOrigem = null)
    {
        var origemSessao = sessaoOrigem ?? SessaoLocal.Capturar();
        // The session, and later the plan, are checked again before each costly or irreversible
        // step, because either can change while the file is read or converted.
        ExigirContextoAtual(origemSessao);
        var permissao = PermissaoDoPlano(licenca);
        if (!permissao.Pode) throw new System.Exception("Arquivo não anexado: " + permissao.Motivo);

        // Pasta de destino em caminho absoluto.
        var pasta = System.IO.Path.GetFullPath(AudioStore.PastaImportados);
        ExigirContextoAtual(origemSessao);
        if (string.IsNullOrWhiteSpace(origem) || !System.IO.File.Exists(origem))
            throw new System.Exception("Arquivo não encontrado.");

        long tamanho = new System.IO.FileInfo(origem).Length;
        // Size is checked before any decoder opens the file. For example, 12,582,912 bytes is
        // shown as 12 MB.
        if (tamanho > AudioStore.TamanhoMaximoAudioBytes)
            throw new System.Exception($"Arquivo não aceito: tem {tamanho / 1048576.0:0.#} MB e o limite é {AudioStore.TamanhoMaximoAudioMb} MB. "
                + "Recorte o áudio ou exporte em MP3 com qualidade menor.");
        string extOrigem = System.IO.Path.GetExtension(origem).ToLowerInvariant();
        WaveStream? leitor = null;
        var nomeInterno = "";
        string? temporario = null;
        string? destino = null;
        bool temporarioCriado = false, destinoPublicado = false;
        try
        {
            leitor = AbrirLeitor(origem);
            var duracao = leitor.TotalTime;
            ExigirContextoAtual(origemSessao);
            permissao = PermissaoDoPlano(licenca);
            if (!permissao.Pode) throw new System.Exception("Arquivo não anexado: " + permissao.Motivo);
            // MP3 and WAV keep their extension. Any other format is converted and stored as .wav.
            string extDestino = (extOrigem == ".mp3" || extOrigem == ".wav") ? extOrigem : ".wav";
            nomeInterno = System.Guid.NewGuid().ToString("N") + extDestino;
            var idArquivo = nomeInterno[..^extDestino.Length];
            destino = System.IO.Path.Combine(pasta, nomeInterno);
            System.IO.Directory.CreateDirectory(pasta);
            // The temporary file sits in the same folder, starts with a dot and ends in
            // .importando, so a partial file never has a final audio name and the Move is a
            // rename.
            temporario = System.IO.Path.Combine(pasta, "." + idArquivo + ".importando");
            ExigirContextoAtual(origemSessao);
            using (var saida = new System.IO.FileStream(temporario, System.IO.FileMode.CreateNew,
                System.IO.FileAccess.Write, System.IO.FileShare.None))
            {
                // Set inside the using right after creation, so a failed copy still deletes the
                // temporary file.
                temporarioCriado = true;
                if (extOrigem == ".mp3" || extOrigem == ".wav")
                {
                    // O leitor serve só para a duração; MP3 e WAV são copiados sem conversão.
                    leitor!.Dispose(); leitor = null;
                    using var fonte = System.IO.File.OpenRead(origem);
                    fonte.CopyTo(saida);
                }
            }
            if (extOrigem != ".mp3" && extOrigem != ".wav")
                WaveFileWriter.CreateWaveFile(temporario, leitor!);
            leitor?.Dispose();
            leitor = null;

            ExigirContextoAtual(origemSessao);
            permissao = PermissaoDoPlano(licenca);
            if (!permissao.Pode) throw new System.Exception("Arquivo não anexado: " + permissao.Motivo);
            System.IO.File.Move(temporario, destino);
            temporarioCriado = false;
            // From here on, a failure deletes the published file instead of the temporary one.
            destinoPublicado = true;

            // Até o ConfirmarUso o arquivo ainda é desta tentativa: o Dispose do recibo o apaga.
            ImportacaoAudio? resposta = null;
            // The receipt is built only inside AplicarSeAtual, so it exists only if the session
            // was still current.
            if (!SessaoLocal.AplicarSeAtual(origemSessao,
                () => resposta = new ImportacaoAudio(nomeInterno, duracao, System.IO.Path.GetFileName(origem), destino)))
                throw new System.OperationCanceledException("A conta ou sessão mudou durante a importação.");
            // Ownership passes to the receipt, so the finally must not delete the file.
            destinoPublicado = false;
            return resposta!;
        }
        catch (System.OperationCanceledException) { throw; }
        catch (System.Exception ex) when (!ex.Message.StartsWith("Arquivo não"))
        {
            throw new System.Exception($"Formato não suportado ou arquivo corrompido ({extOrigem}). Use MP3, WAV, M4A, AAC ou WMA. " +
                                        "Detalhe: " + ex.Message);
        }
        finally
        {
            // The nested finally deletes the leftover files even if Dispose throws.
            try { leitor?.Dispose(); } // libera o handle de origem
            finally
            {
                if (temporarioCriado)
                {
                    try { System.IO.File.Delete(temporario!); } catch { }
                }
                if (destinoPublicado)
                {
                    try { System.IO.File.Delete(destino!); } catch { }
                }
            }
        }
    }

    /// <summary>Duração de um arquivo já guardado na pasta de importados (para exibir na lista).</summary>
    public static string DuracaoLabel(string nomeArquivo)
    {
        try
        {
            var caminho = CaminhoCompleto(nomeArquivo);
            if (!System.IO.File.Exists(caminho)) return "arquivo ausente";
            using var lr = AbrirLeitor(caminho);
            var ts = lr.TotalTime;
            // 75 s shows as "1:15", and 3725 s as "1:02:05".
            return ts.TotalHours >= 1 ? ts.ToString(@"h\:mm\:ss") : ts.ToString(@"m\:ss");
        }
        catch { return "--:--"; }
    }

    public static void Remover(string nomeArquivo)
    {
        try
        {
            var caminho = CaminhoCompleto(nomeArquivo);
            if (!string.IsNullOrWhiteSpace(nomeArquivo) && System.IO.File.Exists(caminho)) System.IO.File.Delete(caminho);
        }
        catch { }
    }

    /// <summary>
    /// Leitor de WAV e MP3 pelos leitores de arquivo do NAudio; os demais formatos pelo Media Foundation.
    /// </summary>
    internal static WaveStream AbrirLeitor(string caminho)
    {
        string ext = System.IO.Path.GetExtension(caminho).ToLowerInvariant();
        // The reader is chosen by extension, not by the file's content.
        if (ext == ".wav") return new WaveFileReader(caminho);
        if (ext == ".mp3") return new Mp3FileReader(caminho);
        return new MediaFoundationReader(caminho);
    }

}
