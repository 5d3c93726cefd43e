using System.IO.Compression;
using System.Security.Cryptography;
using SIA3.Updater;

namespace SIA3.Tests;

// O trabalho do atualizador, pelos argumentos que o SIA passa (Program.CriarAtualizacao).
public class AtualizacaoTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own empty root.
    /// </summary>
    private readonly string _raiz = Directory.CreateTempSubdirectory("sia-atu-").FullName;
    private string Pasta => Path.Combine(_raiz, "SIA");

    public AtualizacaoTests()
    {
        Directory.CreateDirectory(Pasta);
        Executavel(Path.Combine(Pasta, "SIA3.exe"), "antigo");
        File.WriteAllText(Path.Combine(Pasta, "SIA3.Velho.dll"), "velho");
        File.WriteAllText(Path.Combine(Pasta, "sia.db"), "dados");
    }

    public void Dispose()
    {
        // Cleanup errors are ignored so they never fail a test.
        try { Directory.Delete(_raiz, true); } catch { }
    }

    // No Linux, o "SIA3.exe" é um script que fica aberto alguns segundos (ou sai na hora).
    private static string Script(string marca, bool fica = true)
        => $"#!/bin/sh\n# {marca}\n{(fica ? "sleep 3" : "exit 0")}\n";

    private static void Executavel(string caminho, string marca, bool fica = true)
    {
        File.WriteAllText(caminho, Script(marca, fica));
        // 0b111_101_101 is 0755: rwx for the owner, r-x for group and others. SetUnixFileMode is
        // not supported on Windows.
        File.SetUnixFileMode(caminho, (UnixFileMode)0b111_101_101);
    }

    private string Pacote(params (string nome, string conteudo)[] entradas)
    {
        var zip = Path.Combine(_raiz, "pacote.zip");
        // ZipFile.Open in Create mode refuses an existing file. The "hash" case builds a package
        // twice.
        File.Delete(zip);
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var (nome, conteudo) in entradas)
            {
                var e = z.CreateEntry(nome);
                // The high 16 bits of ExternalAttributes carry the Unix mode, so the extracted
                // SIA3.exe keeps its execute bit.
                if (nome == "SIA3.exe") e.ExternalAttributes = 0b111_101_101 << 16;
                using var w = new StreamWriter(e.Open());
                w.Write(conteudo);
            }
        return zip;
    }

    private static string Hash(string zip) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip)));

    private Atualizacao.Resultado Executar(string zip, string? hash = null)
    {
        // The fourth argument defaults to the package's real SHA-256, so only cases that pass a
        // hash test a mismatch.
        var trabalho = Program.CriarAtualizacao(new[] { zip, Pasta, "0", hash ?? Hash(zip) }, out var erro);
        Assert.Null(erro);
        return trabalho!.Executar();
    }

    [Fact]
    public void Atualiza_TrocaArquivos_RemoveDllAntiga_MantemBanco()
    {
        var zip = Pacote(("SIA3.exe", Script("novo")), ("SIA3.dll", "nova"), ("wwwroot/index.html", "<html>"));

        var r = Executar(zip);

        Assert.Equal(Atualizacao.Codigo.Ok, r.Codigo);
        Assert.Contains("novo", File.ReadAllText(Path.Combine(Pasta, "SIA3.exe")));
        Assert.Equal("nova", File.ReadAllText(Path.Combine(Pasta, "SIA3.dll")));
        Assert.False(File.Exists(Path.Combine(Pasta, "SIA3.Velho.dll")));
        Assert.Equal("dados", File.ReadAllText(Path.Combine(Pasta, "sia.db")));
        Assert.Empty(Directory.GetDirectories(_raiz, "SIA.backup.*"));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("abc")]
    [InlineData("zz00000000000000000000000000000000000000000000000000000000000000")]
    public void Argumentos_SemHashValido_NaoCriamTrabalho(string? hash)
    {
        // Three refusals: the hash argument is missing, it is too short, or it has 64 characters
        // but starts with non-hex "zz".
        var args = hash == null ? new[] { "p.zip", Pasta, "0" } : new[] { "p.zip", Pasta, "0", hash };
        Assert.Null(Program.CriarAtualizacao(args, out var erro));
        Assert.Contains("SHA-256", erro);
    }

    [Theory]
    [InlineData("hash")]
    [InlineData("sem-exe")]
    [InlineData("../fora.txt")]
    [InlineData("/etc/fora.txt")]
    public void PacoteRecusado_NaoAlteraOPrograma(string caso)
    {
        var zip = caso switch
        {
            "hash" or "sem-exe" => Pacote(("SIA3.dll", "nova")),
            _ => Pacote(("SIA3.exe", Script("novo")), (caso, "x")),
        };
        // Rebuilt with a valid SIA3.exe, so the all-zero hash is the only reason for refusal.
        // "sem-exe" lacks SIA3.exe, and the path cases write outside the folder.
        if (caso == "hash") zip = Pacote(("SIA3.exe", Script("novo")));
        var hash = caso == "hash" ? new string('0', 64) : null;

        var r = Executar(zip, hash);

        Assert.Equal(Atualizacao.Codigo.Falhou, r.Codigo);
        Assert.Contains("antigo", File.ReadAllText(Path.Combine(Pasta, "SIA3.exe")));
        Assert.True(File.Exists(Path.Combine(Pasta, "SIA3.Velho.dll")));
    }

    [Fact]
    public void FalhaDepoisDaCopia_VoltaParaAVersaoAnterior()
    {
        // A nova versão sai na abertura: a troca é desfeita e a anterior reaberta.
        var zip = Pacote(("SIA3.exe", Script("novo", fica: false)), ("SIA3.dll", "nova"));

        var r = Executar(zip);

        Assert.Equal(Atualizacao.Codigo.VoltouParaAnterior, r.Codigo);
        Assert.Contains("antigo", File.ReadAllText(Path.Combine(Pasta, "SIA3.exe")));
        Assert.Equal("velho", File.ReadAllText(Path.Combine(Pasta, "SIA3.Velho.dll")));
        // SIA3.dll came only from the new package, so undoing the swap must also remove files it
        // added.
        Assert.False(File.Exists(Path.Combine(Pasta, "SIA3.dll")));
    }
}
