namespace SIA3.Services;

// Recados entre telas: o "Editar" do Painel entrega o anúncio à tela de Anúncios.
public static class UiBus
{
    /// <summary>
    /// Plain static field, so the last writer wins and the value stays until someone overwrites it.
    /// </summary>
    public static long EditarAnuncioId;
}
