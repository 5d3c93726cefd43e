/*
 * Reads and sets the master volume of the default playback device through NAudio's WASAPI wrapper,
 * and sends media keys as a simulated press and release. Each volume call opens a fresh enumerator
 * and endpoint, runs one action and disposes both; every failure is swallowed, so reads fall back
 * to 0.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace SIA3.Services;

/// O volume geral do computador (saída padrão, WASAPI) e as teclas de mídia do Windows.
public static class SystemControl
{
    [DllImport("user32.dll")] private static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);
    private const uint KEYEVENTF_KEYUP = 2;

    public static void MediaPrev() => Tecla(0xB1);
    public static void MediaNext() => Tecla(0xB0);
    public static void MediaPlayPause() => Tecla(0xB3);
    public static void Mute() => ComVolume(v => v.Mute = !v.Mute);

    /// 0–100; lido a cada segundo pelo Painel, nunca lança (sem saída de som, 0).
    public static int GetPcVolume()
    {
        int pct = 0;
        // The scalar runs from 0.0 to 1.0, so 0.456 gives 46.
        ComVolume(v => pct = (int)Math.Round(v.MasterVolumeLevelScalar * 100));
        return pct;
    }

    /// <summary>
    /// Out-of-range input is clamped first: 150 sets 1.0.
    /// </summary>
    public static void SetPcVolume(int pct) => ComVolume(v => v.MasterVolumeLevelScalar = Math.Clamp(pct, 0, 100) / 100f);

    private static void ComVolume(Action<AudioEndpointVolume> acao)
    {
        try
        {
            using var dispositivos = new MMDeviceEnumerator();
            using var saida = dispositivos.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            acao(saida.AudioEndpointVolume);
        }
        catch { }
    }

    private static void Tecla(byte vk)
    {
        try
        {
            keybd_event(vk, 0, 0, UIntPtr.Zero);
            // The key-up must follow the key-down, or the key stays held.
            keybd_event(vk, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
        }
        catch { }
    }
}
