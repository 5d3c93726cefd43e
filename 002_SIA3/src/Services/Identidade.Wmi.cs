using System.Management;

namespace SIA3.Services;

public static partial class Identidade
{
    // Primeiro valor não vazio de "SELECT propriedade FROM classe"; "" sem WMI
    // (fora do Windows) ou sem valor. Nunca lança: MachineId não tem try.
    private static string ConsultarWmi(string classe, string propriedade)
    {
        // Any failure, including WMI being unavailable, yields "".
        try
        {
            using var busca = new ManagementObjectSearcher($"SELECT {propriedade} FROM {classe}");
            foreach (ManagementBaseObject item in busca.Get())
            {
                // Null and whitespace-only values are skipped, and the next instance is tried.
                string valor = item[propriedade]?.ToString()?.Trim() ?? "";
                if (valor != "") return valor;
            }
        }
        catch { }
        return "";
    }
}
