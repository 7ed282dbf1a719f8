/*
 * Plays a one-second 440 Hz test tone through the OpenAL device picked in the combo box, at the
 * volume slider's level. The handler disables the button, opens an output, builds and submits the
 * tone on a worker thread, waits for playback, then reports the result. The button is re-enabled
 * on every exit path, and an opened output is disposed in the finally block.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using BraraTec.Audio;
using BraraTec.Cheats;
using BraraTec.Host;
using BraraTec.Input;
using BraraTec.Lobby.Protocol;
using BraraTec.Machine;
using BraraTec.Tas;
using Serilog;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class SettingsWindow : Window
{
    private async void OnTestAudio(object? sender, RoutedEventArgs e)
    {
        TestAudioButton.IsEnabled = false; TestAudioText.Text = "Playing a 1 s 440 Hz tone...";
        // The 500 is the buffer latency in milliseconds, the top of TryCreate's range; the tone
        // buffer below is sized independently of it.
        var output = BraraTec.Audio.OpenAlAudioOutput.TryCreate(500, (AudioDeviceCombo.SelectedItem as AudioDeviceOption)?.Name, out var error);
        if (output == null) { TestAudioText.Text = "OpenAL is unavailable: " + (error ?? "unknown error") + "."; TestAudioButton.IsEnabled = true; return; }
        try
        {
            // The slider value is clamped to 0..1 before it is used as the output gain.
            output.Volume = (float)Math.Clamp(VolumeSlider.Value, 0, 1);
            await Task.Run(() =>
            {
                // Setting frames equal to rate makes the buffer exactly one second long at the
                // output sample rate.
                const int rate = OpenAlAudioOutput.OutputSampleRate, frames = rate; var pcm = new StereoSampleFrame[frames];
                for (int i = 0; i < frames; i++)
                {
                    // The attack gain ramps from 0 to 1 over the first 15 ms, and the release gain
                    // falls to 0 over the last 80 ms, so the tone fades in and out instead of
                    // starting and stopping abruptly. At a 48000 Hz rate, for example, the attack
                    // would span 720 frames.
                    float attack = Math.Min(1f, i / (rate * 0.015f));
                    float release = Math.Min(1f, (frames - i) / (rate * 0.08f));
                    float value = (float)Math.Sin(2 * Math.PI * 440 * i / rate) * 0.25f * attack * release;
                    pcm[i] = new StereoSampleFrame(value, value);
                }
                output.Submit(pcm);
            }).ConfigureAwait(true);
            // Waiting 1.3 s keeps the output open past the tone's one-second length before the
            // finally block disposes it.
            await Task.Delay(1300).ConfigureAwait(true);
            TestAudioText.Text = "Test tone finished.";
        }
        catch (Exception ex) { Log.Warning(ex, "Audio test tone failed."); TestAudioText.Text = "Test tone failed: " + ex.Message; }
        finally { output.Dispose(); TestAudioButton.IsEnabled = true; }
    }
}
