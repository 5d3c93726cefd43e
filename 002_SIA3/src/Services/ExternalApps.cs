using System.Diagnostics;

namespace SIA3.Services;

// Abre apps EXTERNOS (Spotify, YouTube Music, YouTube).
// Spotify: URI nativa `spotify:`; fallback web.
// YouTube Music e YouTube: abertos no navegador padrão.
public static class ExternalApps
{
    private static void Abrir(string alvo)
    {
        try { Process.Start(new ProcessStartInfo(alvo) { UseShellExecute = true }); }
        catch { /* app ausente e fallback bloqueado: silêncio */ }
    }

    public static void Spotify()
    {
        // UseShellExecute lets the shell resolve the spotify: scheme. If no handler is registered,
        // Start throws and the web player opens instead.
        try { Process.Start(new ProcessStartInfo("spotify:") { UseShellExecute = true }); }
        catch { Abrir("https://open.spotify.com"); }
    }

    public static void YouTubeMusic() => Abrir("https://music.youtube.com");

    public static void YouTube() => Abrir("https://www.youtube.com");
}
