using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SIA3.Services;

namespace SIA3.Components;

public partial class AvisosView : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private Licenca Lic { get; set; } = null!;
    [Inject] private Sincronizacao Sync { get; set; } = null!;
    [Inject] private AudioPlayer Player { get; set; } = null!;

    private bool testando;

    private async Task Testar()
    {
        // Blocks a second click while a test is still playing, and skips the player entirely when
        // the message has no text to speak.
        if (testando || string.IsNullOrWhiteSpace(mensagem)) return;
        testando = true; erro = "";
        try
        {
            var res = await Player.TocarRegistroAsync(fonte, vozId, audioArquivo,
                mensagem.Trim(), repeticoes: 1, vozNome: vozNome,
                tipoRegistro: "aviso", registroId: editId);
            // Um teste que não saiu como prometia não pode passar por "gostei, ficou bom".
            var evento = res.EventoHistorico("EXECUTADO");
            // Any event other than EXECUTADO counts as a failed test. The public detail from the
            // result is shown so the operator does not approve a test that only seemed to work.
            if (evento != "EXECUTADO")
                erro = "O teste não saiu como devia: " + res.DetalhePublico;
        }
        catch (Exception ex) { erro = "Não saiu som nenhum: " + ex.Message; }
        finally { testando = false; }
    }

    private List<Aviso> itens = new();
    private string nome = "", mensagem = "", erro = "";
    private string fonte = "padrao", vozId = "", vozNome = "", audioArquivo = "";
    private int intervalo = 30;
    private HashSet<int> dias = new();
    private string[] nomesDia = { "Dom", "Seg", "Ter", "Qua", "Qui", "Sex", "Sáb" };
    private bool _vivo = true;

    private Confirmacao? confirmar;

    // Desfazer uma alteração que o site recusou. Ele devolve o aviso ao que está no
    // servidor, sem levar embora o arquivo de áudio que já está lá.
    private bool desfazendo;    // evita pedidos em duplicidade enquanto o site responde

    private async Task Desfazer(Aviso v)
    {
        // The confirmation dialog reference is only set once it has been rendered. Until then the
        // undo does nothing.
        if (desfazendo || confirmar == null) return;
        var nome = string.IsNullOrWhiteSpace(v.Nome) ? "este aviso" : "\"" + v.Nome + "\"";
        bool sim = await confirmar.PerguntarAsync("Desfazer a alteração de " + nome + "?",
            "A alteração feita neste computador é descartada e o aviso volta a ficar como está no site, " +
            "com o mesmo arquivo de áudio. A alteração não tem como ser recuperada.", "Desfazer");
        // The question awaits the operator, and the view may have been disposed meanwhile, so
        // nothing runs after disposal.
        if (!sim || !_vivo) return;               // o operador desistiu, ou saiu da tela
        desfazendo = true; erro = "";
        try
        {
            (bool ok, string detalhe) = await Sync.DesfazerAlteracaoRecusadaAsync("aviso", v.Id);
            if (!ok) erro = detalhe;
            else if (v.Id == editId) Cancelar();  // não deixa o formulário com o desfeito como editável
        }
        catch (Exception ex) { erro = "Não foi possível desfazer agora: " + ex.Message; }
        finally { desfazendo = false; }
        // The list is reloaded whether the undo succeeded or failed, so it always reflects the
        // database. This is skipped if the view is gone.
        if (_vivo) Carregar();
    }

    protected override void OnInitialized()
    {
        Carregar();
        // Heartbeat do site trouxe mudança: o aviso recusado ganha explicação,
        // ou o mesmo registro passa a aceitar outro áudio.
        Sync.Mudou += AoSincronizar;
    }

    private void AoSincronizar()
    {
        // Mudou can be raised outside the renderer's context. InvokeAsync runs the reload there,
        // and because the task is discarded, every exception is handled inside.
        _ = InvokeAsync(() =>
        {
            // Dispose may run between queuing and running this callback.
            if (!_vivo) return;
            try { Carregar(); StateHasChanged(); }
            catch (Exception ex)
            {
                // Failures are appended to erros.log in the data folder instead of being thrown. A
                // failure to write the log is also ignored.
                try { File.AppendAllText(Path.Combine(Database.PastaDados, "erros.log"),
                          $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} AvisosView.AoSincronizar: {ex}\n"); }
                catch { }
            }
        });
    }

    public void Dispose()
    {
        _vivo = false;
        // Unsubscribing stops Sync from calling back into a disposed view.
        Sync.Mudou -= AoSincronizar;
    }
    private void Carregar() { itens = Database.GetAvisosDesteEspaco(); }
    /// <summary>
    /// Remove returns false when the day is absent, so the same call turns the day on or off.
    /// </summary>
    private void ToggleDia(int d) { if (!dias.Remove(d)) dias.Add(d); }

    private long editId;           // 0 = novo; >0 = editando

    // A fonte vem do aviso (padrao/eleven/arquivo), como no menu Avisos do SIA2.
    private void Editar(Aviso v)
    {
        editId = v.Id; nome = v.Nome; mensagem = v.Mensagem; intervalo = v.IntervaloMin;
        fonte = v.Fonte; vozId = v.VozId; vozNome = v.VozNome; audioArquivo = v.AudioArquivo;
        dias = new HashSet<int>();
        // Days are stored as text like "1,3,5", which becomes {1, 3, 5}. A null value counts as no
        // days, and entries that are not numbers are dropped.
        foreach (var d in (v.Dias ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            if (int.TryParse(d, out int n)) dias.Add(n);
    }

    private void Cancelar()
    {
        // These reset values match the field initialisers, so a cleared form is the same as a new
        // one.
        editId = 0; nome = ""; mensagem = ""; intervalo = 30; dias = new HashSet<int>(); erro = "";
        fonte = "padrao"; vozId = ""; vozNome = ""; audioArquivo = "";
    }

    private void Salvar()
    {
        erro = "";
        // Fonte "arquivo" exige plano Pro/Pro Max (mesma regra do Frases);
        var motivoFonte = AudioImport.MotivoParaNaoSalvar(Lic, fonte);
        if (motivoFonte != "") { erro = motivoFonte; return; }
        if (string.IsNullOrWhiteSpace(nome)) { erro = "Digite um nome para o aviso."; return; }
        if (string.IsNullOrWhiteSpace(mensagem)) { erro = "Digite a mensagem que o SIA vai falar."; return; }
        // Um registro que já era Vozes AI pode mudar nome, horário ou dias sem precisar do
        // plano: o que o plano impede é deixar de ser padrão e virar voz.
        if (fonte == "eleven" && !Lic.AiVoiceEnabled.GetValueOrDefault())
        {
            // For a new record editId is 0 and no item matches, so a new AI-voice aviso is refused
            // without the plan.
            var atual = itens.FirstOrDefault(x => x.Id == editId);
            if (atual?.Fonte != "eleven")
            {
                erro = "Vozes AI fazem parte dos planos Pro e Pro Max. Escolha a voz padrão.";
                return;
            }
        }
        if (fonte == "eleven" && string.IsNullOrEmpty(vozId)) { erro = "Escolha uma Voz AI antes de salvar."; return; }
        if (fonte == "arquivo" && string.IsNullOrEmpty(audioArquivo))
        { erro = "Importe o arquivo de áudio (ou mude a fonte)."; return; }
        // An interval below 1, such as 0 or -5, is saved as 1 minute.
        var av = new Aviso { Id = editId, Nome = nome.Trim(),
            IntervaloMin = intervalo < 1 ? 1 : intervalo, Mensagem = mensagem?.Trim() ?? "",
            Dias = string.Join(",", dias),
            Fonte = fonte, VozId = vozId, VozNome = vozNome, AudioArquivo = audioArquivo };
        long regId;
        // A new record only gets its id from AddAviso, and the audio is stored under that id.
        if (editId > 0) { Database.UpdateAviso(av); regId = editId; }
        else { regId = Database.AddAviso(av); }
        // Áudio fica guardado na hora que o registro é salvo. Sem isso, o SIA só procurava o
        // arquivo no minuto em que o aviso batia — e, se o aviso saísse dos dias marcados,
        // o cache anterior era apagado e aquela nota virava nada na hora de sair.
        _ = Player.SalvarAudioDefinitivoAsync("aviso", regId, av.Fonte, av.VozId, av.VozNome,
                                              av.Mensagem, av.AudioArquivo);
        Cancelar(); Carregar();
    }

    // --- Site recusou a alteração: explicar o que foi recusado e oferecer o Desfazer ---

    // Quando já existe versão do aviso no servidor e o arquivo está lá, desfazer a alteração
    // não baixa o arquivo nem lida com ele — o registro volta ao que o servidor tem. Fora
    // disso desfazer não resolve, então oferecer o botão seria prometer o que não existe.
    private static bool PodeDesfazer(Aviso v)
        => !string.IsNullOrEmpty(v.RecusaPlano) && v.Fonte == "arquivo" && v.NoServidor && v.ArquivoNoServidor;

    // O segundo parágrafo só descreve o que de fato vale para este registro, e só diz que o
    // desfazer é oferecido quando o servidor realmente tem a versão do arquivo.
    private static string ComplementoRecusa(Aviso v)
    {
        if (v.Fonte != "arquivo")
            return "Ele continua guardado neste computador e é enviado de novo no próximo ciclo.";
        if (v.NoServidor && v.ArquivoNoServidor)
            return "A alteração feita aqui não chegou ao site: neste computador ele continua " +
                "tocando com o arquivo anexado, e no site fica a versão anterior. Enquanto a " +
                "alteração estiver pendente, a troca de espaço espera. Para voltar à versão do " +
                "site sem perder o arquivo, use Desfazer a alteração.";
        if (v.NoServidor)
            return "A alteração feita aqui não chegou ao site e, enquanto usar o arquivo anexado, " +
                "ele não toca neste computador. Com outra fonte de áudio a alteração é enviada e " +
                "ele volta a tocar.";
        return "Ele continua guardado neste computador, mas não toca aqui enquanto usar o " +
            "arquivo anexado. Com outra fonte de áudio ele volta a tocar e é enviado.";
    }

    private async Task Excluir(long id)
    {
        // Aviso que usa o arquivo de áudio importado: confirma avisando que ele vai ser apagado.
        var av = itens.FirstOrDefault(x => x.Id == id);
        bool temAudio = av != null && !string.IsNullOrEmpty(av.AudioArquivo);
        var nome = string.IsNullOrWhiteSpace(av?.Nome) ? "este aviso" : "\"" + av!.Nome + "\"";
        var msgArquivo = temAudio
            ? "O áudio que você importou para ele será APAGADO do computador e não tem como recuperar."
            : "";
        var sim = await confirmar!.PerguntarAsync("Excluir " + nome + "?", msgArquivo, "Excluir");
        if (!sim) return;

        // Clears the form when the aviso being edited is deleted, so a later save cannot update a
        // row that no longer exists.
        if (id == editId) Cancelar();
        Database.DeleteAviso(id); Carregar();
    }
}
