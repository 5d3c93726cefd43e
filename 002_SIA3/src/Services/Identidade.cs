/*
 * Supplies identifiers and descriptive strings about this installation and computer. InstallId
 * reads a GUID from a per-user DPAPI-protected file in the roaming AppData folder, and creates and
 * stores a new one when that fails. MachineId hashes the processor, baseboard and BIOS values from
 * ConsultarWmi into a grouped hex code. Both are cached in static fields after the first read. The
 * remaining properties return the machine name, an OS label and the assembly version, each falling
 * back to a fixed string on exception.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace SIA3.Services;

// Identidade estável desta instalação/máquina: InstallId = GUID gerado na 1ª
// execução e guardado no AppData; MachineId = hash estável de hardware
// (CPU+placa+BIOS).
public static partial class Identidade
{
    private static string? _installId;
    private static string? _machineId;

    /// <summary>
    /// The folder is created on every access so that the later read or write of the file finds it.
    /// </summary>
    private static string Pasta
    {
        get
        {
            var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SIA3");
            Directory.CreateDirectory(p);
            return p;
        }
    }

    private static string ArquivoInstall => Path.Combine(Pasta, "install.dat");

    public static string InstallId
    {
        get
        {
            if (_installId != null) return _installId;
            try
            {
                // Protegido por DPAPI com escopo de usuário: o Unprotect falha
                // fora deste usuário/máquina, caindo no fallback abaixo.
                if (File.Exists(ArquivoInstall))
                {
                    byte[] cifrado = File.ReadAllBytes(ArquivoInstall);
                    byte[] claro = ProtectedData.Unprotect(
                        cifrado, optionalEntropy: null, DataProtectionScope.CurrentUser);
                    if (Guid.TryParse(Encoding.UTF8.GetString(claro).Trim(), out var g))
                        return _installId = g.ToString();
                }
            }
            catch { /* regenera abaixo */ }
            // Reached when the file is missing, cannot be unprotected or holds no valid GUID; the
            // new value replaces the file's content.
            _installId = Guid.NewGuid().ToString();
            Salvar(_installId);
            return _installId;
        }
    }

    /// <summary>
    /// If saving fails, nothing is stored, so the next process generates a different InstallId.
    /// </summary>
    private static void Salvar(string id)
    {
        try
        {
            byte[] claro = Encoding.UTF8.GetBytes(id);
            byte[] cifrado = ProtectedData.Protect(
                claro, optionalEntropy: null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(ArquivoInstall, cifrado);
        }
        catch (Exception)
        {
            // proteção DPAPI indisponível: fica o GUID desta execução.
        }
    }

    public static string MachineId
    {
        get
        {
            if (_machineId != null) return _machineId;
            string cpu = ConsultarWmi("Win32_Processor", "ProcessorId");
            string placa = ConsultarWmi("Win32_BaseBoard", "SerialNumber");
            string bios = ConsultarWmi("Win32_BIOS", "SerialNumber");
            string bruto = $"{cpu}|{placa}|{bios}";
            using var sha = SHA256.Create();
            var h = sha.ComputeHash(Encoding.UTF8.GetBytes(bruto));
            // SHA-256 gives 32 bytes, or 64 uppercase hex digits; only the first 16 are kept, so
            // "A1B2C3D4E5F6A7B8…" becomes "A1B2-C3D4-E5F6-A7B8".
            string hex = BitConverter.ToString(h).Replace("-", "").Substring(0, 16);
            // Formato XXXX-XXXX-XXXX-XXXX.
            return _machineId = $"{hex.Substring(0, 4)}-{hex.Substring(4, 4)}-{hex.Substring(8, 4)}-{hex.Substring(12, 4)}";
        }
    }

    public static string NomeComputador
    {
        get { try { return Environment.MachineName; } catch { return "Computador"; } }
    }

    public static string SistemaOperacional
    {
        get
        {
            try
            {
                var v = Environment.OSVersion.Version;
                // Major version 10 with build 22000 or higher is labelled Windows 11, so
                // 10.0.19045 gives "Windows 10".
                string nome = v.Major < 10 || v.Build < 22000
                    ? "Windows " + v.Major
                    : "Windows 11";
                return nome + " (" + (Environment.Is64BitOperatingSystem ? "64" : "32") + " bits)";
            }
            catch { return "Windows"; }
        }
    }

    public static string Versao
    {
        get
        {
            try
            {
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                return v == null ? "3.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
            }
            catch { return "3.0.0"; }
        }
    }
}
