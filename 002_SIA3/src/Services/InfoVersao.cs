/*
 * Sealed data holder with public version fields; the strings default to empty, the flags to false
 * and Tamanho to zero.
 */
namespace SIA3.Services
{
    public sealed class InfoVersao
    {
        public string VersaoAtual = "";
        public string MinimaSuportada = "";
        public string Notas = "";
        public string Url = "";
        public string Sha256 = "";
        public string Assinatura = "";
        public bool Obrigatoria;
        public bool Bloqueado;
        public bool TemAtualizacao;
        public long Tamanho;
    }
}
