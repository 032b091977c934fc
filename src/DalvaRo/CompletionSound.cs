/*
 * Keeps one preloaded completion sound and plays it on request, restarting it if it is still
 * playing and quietly ignoring playback failures of the listed kinds.
 */
using System.ComponentModel;
using System.IO;
using System.Media;
using System.Windows;

namespace DalvaRo.Desktop;

internal static class CompletionSound
{
    private static SoundPlayer? player;
    private static Stream? clip;

    internal static void Load()
    {
        if (player is not null)
        {
            return;
        }

        var resource = Application.GetResourceStream(new Uri("pack://application:,,,/DalvaRo;component/Assets/Audio/success.wav"))
            ?? throw new IOException("The completion sound resource is missing.");
        // The stream stays open for the player's lifetime rather than being disposed here.
        clip = resource.Stream;
        var loaded = new SoundPlayer(clip);
        try
        {
            loaded.Load();
            player = loaded;
        }
        catch
        {
            // On a failed load both are disposed and player stays null, so a later Load tries
            // again.
            loaded.Dispose();
            clip.Dispose();
            clip = null;
            throw;
        }
    }

    public static void Play()
    {
        try
        {
            Load();
            player!.Stop();
            player.Play();
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or TimeoutException or Win32Exception or NotSupportedException)
        {
        }
    }
}
