using Microsoft.Data.Sqlite;

namespace SIA3.Services;

/// <summary>
/// A scheduled announcement. DesteEspaco is stored in the tocar_aqui column, while TocarAqui is
/// computed on read by Database.TocaAqui and is never stored.
/// </summary>
public class Anuncio
{
    public long Id { get; set; }
    public string Nome { get; set; } = "";
    public string Horario { get; set; } = "00:00";
    public string Mensagem { get; set; } = "";
    public string Dias { get; set; } = "";
    public string Tipo { get; set; } = "primario";
    public int Repetir { get; set; } = 1;
    public string Fonte { get; set; } = "padrao";
    public string VozId { get; set; } = "";
    public string VozNome { get; set; } = "";
    public string AudioArquivo { get; set; } = "";
    /// <summary>
    /// Ativo and DesteEspaco are written only when the record is created.
    /// </summary>
    public bool Ativo { get; set; } = true;
    // Se o anúncio pode tocar neste computador; por padrão todos tocam.
    public bool TocarAqui { get; set; } = true;
    // Se o anúncio pertence a este espaço.
    public bool DesteEspaco { get; set; } = true;
    // Rótulo do plano quando o item ficou sem dono por causa do plano; vazio nos demais casos.
    public string RecusaPlano { get; set; } = "";

    // Estado do espelho: Revisao vem do servidor; NoServidor = o registro já espelha o
    // servidor; ArquivoNoServidor = o áudio já foi confirmado pelo servidor. Tudo nasce falso.
    public long Revisao { get; set; }
    public bool NoServidor { get; set; }
    public bool ArquivoNoServidor { get; set; }
}

/// <summary>
/// Same layout and storage rules as Anuncio, except IntervaloMin (minutes between plays) and
/// Repeticoes.
/// </summary>
public class Aviso
{
    public long Id { get; set; }
    public string Nome { get; set; } = "";
    public int IntervaloMin { get; set; } = 30;
    public string Mensagem { get; set; } = "";
    public string Dias { get; set; } = "";
    public int Repeticoes { get; set; } = 1;
    public string Fonte { get; set; } = "padrao";
    public string VozId { get; set; } = "";
    public string VozNome { get; set; } = "";
    public string AudioArquivo { get; set; } = "";
    public bool Ativo { get; set; } = true;
    public bool TocarAqui { get; set; } = true;
    // Se o aviso pertence a este espaço.
    public bool DesteEspaco { get; set; } = true;
    // Rótulo do plano quando o item ficou sem dono por causa do plano; vazio nos demais casos.
    public string RecusaPlano { get; set; } = "";

    /// <summary>
    /// Revisao is zero until the server provides it.
    /// </summary>
    public long Revisao { get; set; }
    public bool NoServidor { get; set; }
    public bool ArquivoNoServidor { get; set; }
}

public class Faixa
{
    public long Id { get; set; }
    public string Caminho { get; set; } = "";
    public string Nome { get; set; } = "";
}
