using BraraTec.Core;

namespace BraraTec.Machine;

public sealed partial class BraraTecMachine
{
    // PBUS input is copied into MADAM's 256-byte queue once per field.
    private readonly byte[] _pbusData = new byte[256];

    /// <summary>
    /// Advances everything but the CPU by the ARM cycles just executed: the CD drive, the
    /// 44.1 kHz DSP ticks with CD audio mixed in, the CLIO timers and the video lines. The field
    /// ends when Quartz moves to the next field; <paramref name="skipFrame"/> leaves the lines
    /// undrawn and the frame unpublished.
    /// </summary>
    private void InternalFrame(int cycles, bool skipFrame)
    {
        Quartz.PushArmCycles((uint)cycles);
        Cdrom.Tick((uint)cycles);

        while (Quartz.QueueDsp())
        {
            var sample = AudioSample.FromPacked(Dsp.Loop());
            if (Cdrom.TryGetAudioSample(out var cd))
                sample = MixCdAudio(sample, cd, CdAudioMuted ? 0 : CdAudioVolume);
            AudioSink?.PushSample(sample.Packed);
            _audioSamplesProduced++;
        }

        while (Quartz.QueueTimer(out int slot))
        {
            if (Tuning.ClioTimers == ClioTimerMode.OperaScheduler) Clio.DoTimers(slot);
            else Clio.DoTimers();
        }

        while (Quartz.QueueVdl())
        {
            int line = Quartz.VdCurrLine;
            Clio.UpdateVcnt(line, Quartz.VdHalfFrame);
            // The vertical-line interrupts are FIQ reason bits 0 and 1.
            if (line == Clio.V0Line) Clio.GenerateFiq(1, 0);
            if (line == Clio.V1Line) Clio.GenerateFiq(2, 0);
            // Devices that still want service re-raise their FIQ once a line.
            Xbus.RaiseTickFiq();
            if (line == 0) EndField(secondField: Quartz.VdHalfFrame == 0, skipFrame);
            if (!skipFrame) Vdlp.DoLine(line, _frame);
        }
    }

    // Line 0 of a new field: the previous field is complete.
    private void EndField(bool secondField, bool skipFrame)
    {
        if (PbusSource is { } pbus)
        {
            int count = Math.Clamp(pbus.GetPbusData(_pbusData), 0, _pbusData.Length);
            Madam.KeyPressed(_pbusData.AsSpan(0, count));
        }

        FrameSink?.OnFrameTrigger();
        if (skipFrame) return;
        int scale = Compatibility.HighResolution ? 2 : 1;
        _frame.SourceWidth = RegionProfile.Width * scale;
        _frame.SourceHeight = RegionProfile.Height * scale;
        // Field pixels are square; Weave and Blend set their own aspect on the frames they compose.
        _frame.PixelAspect = 1.0;
        _presentedFrame = _interlace.Process(_frame, secondField);
        FrameSink?.OnFrame(Frame);
    }
}
