/*
 * Records incoming frames and audio into an MP4 file. Raw BGRA frames are piped into one FFmpeg
 * process, and when recording ends a second FFmpeg pass joins the encoded video with a WAV file
 * written by the audio sink. Start validates the inputs and creates a private temp directory. The
 * first OnFrame launches the encoder at a size fixed by that frame, and later frames of other
 * sizes are scaled to it. Complete, which Dispose calls if needed, runs once after the last frame:
 * it closes the encoder's input, waits for it, muxes into the output path and deletes the temp
 * directory.
 */
using System.Diagnostics;
using System.Globalization;
using BraraTec.Core;
using BraraTec.Audio;
using BraraTec.Video;

namespace BraraTec.Host;
public sealed class Mp4Recorder : BraraTec.Core.IFrameSink, System.IDisposable
{
    /// <summary>
    /// Checked in this order against FFmpeg's encoder list; the first name found wins, and mpeg4 is
    /// used when none appear.
    /// </summary>
    private static readonly string[] EncoderPreference = ["libx264", "h264_nvenc", "h264_qsv", "h264_amf", "h264_videotoolbox"];
    /// <summary>
    /// AAC audio bitrate in bits per second; the timeout bounds each wait for the encoder or mux
    /// process to exit.
    /// </summary>
    private const int AudioBitrate = 192_000, ProcessTimeoutMilliseconds = 120_000;
    private readonly string _outputPath,_ffmpegPath,_tempDirectory,_videoPath,_audioPath;
    private readonly int _frameRateNumerator,_frameRateDenominator,_maxFrames;
    private readonly VideoRecordingQuality _quality;
    private readonly WavAudioSink _audio;
    /// <summary>
    /// Last stderr lines from each FFmpeg run, capped at 32; concurrent because ErrorDataReceived
    /// is raised on another thread.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<string> _videoErrors=new(),_muxErrors=new();
    private System.Diagnostics.Process? _videoProcess;
    private System.IO.Stream? _videoInput;
    private BraraTec.Core.FrameBuffer? _frameBuffer,_scalingBuffer;
    /// <summary>
    /// _width and _height are set once from the first frame and define the raw frame size FFmpeg
    /// expects for the whole recording.
    /// </summary>
    private int _width,_height,_capturedFrames;
    private bool _completed,_failed;

    private Mp4Recorder(string outputPath,string ffmpegPath,string tempDirectory,int frameRateNumerator,int frameRateDenominator,int maxFrames,VideoRecordingQuality quality)
    {
        (_outputPath,_ffmpegPath,_tempDirectory)=(outputPath,ffmpegPath,tempDirectory);
        _videoPath=System.IO.Path.Combine(tempDirectory,"video.mp4");
        _audioPath=System.IO.Path.Combine(tempDirectory,"audio.wav");
        (_frameRateNumerator,_frameRateDenominator,_maxFrames,_quality)=(frameRateNumerator,frameRateDenominator,maxFrames,quality);
        const int sampleRate=44100;
        // Audio is capped at the duration of maxFrames video frames at 44100 Hz, and zero means no
        // cap. Example: 300 frames at 30000/1001 fps gives ceil(300*44100*1001/30000) = 441441
        // samples.
        long maximumSamples=maxFrames>0?(long)System.Math.Ceiling(maxFrames*(double)sampleRate*frameRateDenominator/frameRateNumerator):0;
        _audio=new WavAudioSink(_audioPath,maximumSamples);
    }

    public BraraTec.Core.IAudioSink AudioSink=>_audio;
    public string OutputPath=>_outputPath;
    public int CapturedFrames=>_capturedFrames;
    public int Width=>_width;
    public int Height=>_height;
    public string? Failure{get;private set;}

    public static string? FindFfmpeg()=>FfmpegProvisioner.FindUsable();

    /// <summary>
    /// sourceFramesPerSecond is only checked to be positive; the encoded frame rate comes from
    /// frameRateNumerator/frameRateDenominator.
    /// </summary>
    public static Mp4Recorder Start(string outputPath,double sourceFramesPerSecond,int frameRateNumerator,int frameRateDenominator,int maxFrames=0,VideoRecordingQuality quality=VideoRecordingQuality.Medium,string? ffmpegPath=null)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        System.ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(sourceFramesPerSecond,0);
        System.ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(frameRateNumerator,0);
        System.ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(frameRateDenominator,0);
        System.ArgumentOutOfRangeException.ThrowIfNegative(maxFrames);
        string? ffmpeg=ffmpegPath??FindFfmpeg();if(string.IsNullOrWhiteSpace(ffmpeg)||!System.IO.File.Exists(ffmpeg))
            throw new System.InvalidOperationException("FFmpeg was not found. Install it from Configuration > Install FFmpeg, run '5do ffmpeg install', place ffmpeg beside 5DO, or set BRARATEC_FFMPEG to its executable path.");
        string output=System.IO.Path.GetFullPath(outputPath);
        string? directory=System.IO.Path.GetDirectoryName(output);if(!string.IsNullOrEmpty(directory))System.IO.Directory.CreateDirectory(directory);
        // A unique temp directory per recording holds video.mp4 and audio.wav, so concurrent
        // recordings do not collide.
        string temp=System.IO.Path.Combine(System.IO.Path.GetTempPath(),"5do-mp4-"+System.Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(temp);
        // If the constructor, which creates the audio sink, throws, the temp directory is removed
        // before the exception is rethrown.
        try{return new Mp4Recorder(output,System.IO.Path.GetFullPath(ffmpeg),temp,frameRateNumerator,frameRateDenominator,maxFrames,quality);}
        catch{try{System.IO.Directory.Delete(temp,true);}catch(System.IO.IOException){}catch(System.UnauthorizedAccessException){}throw;}
    }

    public void OnFrameTrigger(){}
    public void OnFrame(BraraTec.Core.VdlFrame frame)
    {
        System.ArgumentNullException.ThrowIfNull(frame);
        // Frames after completion, after a failure, or past the maxFrames cap are dropped
        // silently.
        if(_completed||_failed||(_maxFrames>0&&_capturedFrames>=_maxFrames))return;
        // The encoder starts lazily so that its input size can come from the first frame. If it
        // cannot start, Failure is set and this frame and every later one are dropped.
        if(_videoProcess is null&&!StartVideo(frame))return;
        int sourceWidth=System.Math.Max(1,frame.SourceWidth),sourceHeight=System.Math.Max(1,frame.SourceHeight);
        BraraTec.Core.FrameBuffer destination=_frameBuffer!;
        // Frames matching the encoder size are assembled straight into the output buffer. Other
        // sizes go through _scalingBuffer, which is reallocated only when the source size changes.
        // A first frame 321 wide makes every frame of that same size take the scaling path,
        // because the encoder width was rounded down to 320.
        if(sourceWidth==_width&&sourceHeight==_height) FrameAssembler.Assemble(frame,destination,sourceWidth,sourceHeight);
        else
        {
            if(_scalingBuffer is null||_scalingBuffer.Width!=sourceWidth||_scalingBuffer.Height!=sourceHeight)
                _scalingBuffer=new BraraTec.Core.FrameBuffer(sourceWidth,sourceHeight);
            FrameAssembler.Assemble(frame,_scalingBuffer,sourceWidth,sourceHeight);
            ScaleNearest(_scalingBuffer,destination);
        }
        // An IOException here marks the recorder failed, so later frames are skipped and the
        // message is kept in Failure.
        try{_videoInput!.Write(destination.PixelSpan);_capturedFrames++;}
        catch(System.IO.IOException exception){_failed=true;Failure="The FFmpeg video encoder stopped accepting frames: "+exception.Message;}
    }

    public void Complete()
    {
        if(_completed)return;
        // This flag is set before any work, so a second call, including the one from Dispose, does
        // nothing even if this one throws.
        _completed=true;
        // The finally block disposes the audio and deletes the temp directory whether or not
        // muxing succeeded.
        try
        {
            // With no frames there is nothing to mux; an earlier failure message is preferred over
            // the generic one.
            if(_videoProcess is null||_capturedFrames==0)throw new System.InvalidOperationException(Failure??"No video frames were captured.");
            // Order matters: the encoder must finish video.mp4 and the audio sink must be disposed
            // before Mux reads DataBytes and both files.
            CloseVideoEncoder();
            _audio.Dispose();
            Mux();
        }
        finally{_audio.Dispose();Cleanup();}
    }
    /// <summary>
    /// The token only prevents the task from starting; once Complete is running it cannot be
    /// cancelled.
    /// </summary>
    public System.Threading.Tasks.Task CompleteAsync(System.Threading.CancellationToken cancellationToken=default)=>System.Threading.Tasks.Task.Run(Complete,cancellationToken);

    public void Dispose()
    {
        if(!_completed)
        {
            // Only I/O, invalid-operation and process-start errors are absorbed here. Their
            // message goes to Failure unless one is already set, and the encoder is killed before
            // cleanup; other exceptions propagate.
            try{Complete();}
            catch(System.Exception exception) when(exception is System.IO.IOException or System.InvalidOperationException or System.ComponentModel.Win32Exception)
            {Failure??=exception.Message;KillVideoProcess();_audio.Dispose();Cleanup();}
        }
        _audio.Dispose();
    }

    private bool StartVideo(BraraTec.Core.VdlFrame frame)
    {
        // Clearing the low bit rounds each dimension down to even, with a minimum of 2, because
        // yuv420p output needs even sizes; for example, 321x241 becomes 320x240.
        _width=System.Math.Max(2,frame.SourceWidth&~1);_height=System.Math.Max(2,frame.SourceHeight&~1);
        _frameBuffer=new BraraTec.Core.FrameBuffer(_width,_height);
        var startInfo=new System.Diagnostics.ProcessStartInfo{FileName=_ffmpegPath,RedirectStandardInput=true,RedirectStandardError=true,RedirectStandardOutput=false,UseShellExecute=false,CreateNoWindow=true};
        try
        {
            string encoder=SelectEncoder(_ffmpegPath);
            AddArguments(startInfo,"-hide_banner","-loglevel","error","-y");
            // FFmpeg reads raw BGRA frames of exactly this size from stdin at the given rational
            // frame rate, with no audio. Both values are formatted with invariant culture.
            AddArguments(startInfo,"-f","rawvideo","-pixel_format","bgra","-video_size",string.Create(CultureInfo.InvariantCulture,$"{_width}x{_height}"),
                "-framerate",string.Create(CultureInfo.InvariantCulture,$"{_frameRateNumerator}/{_frameRateDenominator}"),"-i","pipe:0","-an","-c:v",encoder);
            AddQualityArguments(startInfo,encoder);AddArguments(startInfo,"-pix_fmt","yuv420p",_videoPath);
            var process=new System.Diagnostics.Process{StartInfo=startInfo};
            // Keeps only the last 32 non-empty stderr lines for error messages.
            process.ErrorDataReceived+=(_,args)=>{if(!string.IsNullOrEmpty(args.Data)){_videoErrors.Enqueue(args.Data);while(_videoErrors.Count>32)_videoErrors.TryDequeue(out var _);}};
            if(!process.Start())throw new System.InvalidOperationException("FFmpeg did not start.");
            process.BeginErrorReadLine();
            // Frames are written to the base stream as raw bytes, bypassing the text writer.
            _videoProcess=process;_videoInput=process.StandardInput.BaseStream;
            return true;
        }
        catch(System.Exception exception) when(exception is System.IO.IOException or System.InvalidOperationException or System.ComponentModel.Win32Exception)
        {_failed=true;Failure="Could not start the FFmpeg video encoder: "+exception.Message;return false;}
    }

    private void CloseVideoEncoder()
    {
        // Closing stdin signals end of input so FFmpeg can finalize the file. An IOException from
        // an already-exited process is ignored, and the exit code decides the outcome.
        try{_videoInput?.Dispose();}catch(System.IO.IOException){}
        var process=_videoProcess;if(process is null)return;
        // On timeout the whole process tree is killed before throwing.
        if(!process.WaitForExit(ProcessTimeoutMilliseconds)){process.Kill(true);process.WaitForExit(10_000);throw new System.InvalidOperationException("The FFmpeg video encoder did not finish in time.");}
        if(process.ExitCode!=0)throw new System.InvalidOperationException("The FFmpeg video encoder failed: "+LastError(_videoErrors));
    }

    private void Mux()
    {
        long audioBytes=_audio.DataBytes;
        // The mux writes to a uniquely named file beside the target and moves it over the target
        // only on success, so an existing output is never replaced by a partial file.
        string temporaryOutput=System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_outputPath)??string.Empty,System.IO.Path.GetFileNameWithoutExtension(_outputPath)+"."+System.Guid.NewGuid().ToString("N")+".mp4");
        var startInfo=new System.Diagnostics.ProcessStartInfo{FileName=_ffmpegPath,RedirectStandardError=true,RedirectStandardOutput=false,UseShellExecute=false,CreateNoWindow=true};
        AddArguments(startInfo,"-hide_banner","-loglevel","error","-y","-nostdin","-i",_videoPath);
        // Without audio data the output holds only the video stream; with it, video from input 0
        // and audio from input 1 are mapped.
        if(audioBytes>0)AddArguments(startInfo,"-i",_audioPath,"-map","0:v:0","-map","1:a:0");
        else AddArguments(startInfo,"-map","0:v:0");
        // Video is copied without re-encoding; only the display aspect ratio is set to 4:3.
        AddArguments(startInfo,"-c:v","copy","-aspect","4:3");
        // -shortest ends the file at the shorter of the two streams.
        if(audioBytes>0)AddArguments(startInfo,"-c:a","aac","-b:a",AudioBitrate.ToString(CultureInfo.InvariantCulture),"-shortest");
        // +faststart moves the MP4 index to the front of the file.
        AddArguments(startInfo,"-movflags","+faststart",temporaryOutput);
        // On any failure the partial temporary output is deleted, delete errors are ignored, and
        // the original exception is rethrown.
        try{RunMux(startInfo);System.IO.File.Move(temporaryOutput,_outputPath,true);}
        catch{try{if(System.IO.File.Exists(temporaryOutput))System.IO.File.Delete(temporaryOutput);}catch(System.IO.IOException){}catch(System.UnauthorizedAccessException){}throw;}
    }

    private void RunMux(System.Diagnostics.ProcessStartInfo startInfo)
    {
        using var process=new System.Diagnostics.Process{StartInfo=startInfo};
        process.ErrorDataReceived+=(_,args)=>{if(!string.IsNullOrEmpty(args.Data)){_muxErrors.Enqueue(args.Data);while(_muxErrors.Count>32)_muxErrors.TryDequeue(out var _);}};
        if(!process.Start())throw new System.InvalidOperationException("FFmpeg did not start for the MP4 mux.");
        process.BeginErrorReadLine();
        if(!process.WaitForExit(ProcessTimeoutMilliseconds)){process.Kill(true);process.WaitForExit(10_000);throw new System.InvalidOperationException("The FFmpeg MP4 mux did not finish in time.");}
        if(process.ExitCode!=0)throw new System.InvalidOperationException("The FFmpeg MP4 mux failed: "+LastError(_muxErrors));
    }

    private string SelectEncoder(string ffmpeg)
    {
        string encoders=RunFfmpegCapture(ffmpeg,["-hide_banner","-encoders"]);
        // This is a plain substring search, so a name appearing anywhere in the output counts as
        // available.
        foreach(string candidate in EncoderPreference)if(encoders.Contains(candidate,System.StringComparison.Ordinal))return candidate;
        return "mpeg4";
    }

    private static string RunFfmpegCapture(string ffmpeg,System.Collections.Generic.IReadOnlyList<string> arguments)
    {
        using var process=new System.Diagnostics.Process{StartInfo=new System.Diagnostics.ProcessStartInfo
        {FileName=ffmpeg,RedirectStandardOutput=true,RedirectStandardError=true,UseShellExecute=false,CreateNoWindow=true}};
        process.StartInfo.ArgumentList.Add("-nostdin");
        foreach(string argument in arguments)process.StartInfo.ArgumentList.Add(argument);
        if(!process.Start())return string.Empty;
        // stdout and stderr are drained concurrently so neither pipe can fill and block the
        // process. A start failure or the 10-second timeout returns an empty string, which makes
        // SelectEncoder fall back to mpeg4.
        var outputTask=process.StandardOutput.ReadToEndAsync();
        var errorTask=process.StandardError.ReadToEndAsync();
        if(!process.WaitForExit(10_000))
        {
            try{process.Kill(true);process.WaitForExit(5_000);}
            catch(System.Exception exception) when(exception is System.InvalidOperationException or System.ComponentModel.Win32Exception){}
            return string.Empty;
        }
        System.Threading.Tasks.Task.WaitAll(outputTask,errorTask);
        return outputTask.Result+errorTask.Result;
    }

    private void AddQualityArguments(System.Diagnostics.ProcessStartInfo startInfo,string encoder)
    {
        // Low, default and High map to 30, 23 and 18; for x264-style rate control a lower value
        // means higher quality.
        int crf=_quality switch{VideoRecordingQuality.Low=>30,VideoRecordingQuality.High=>18,_=>23};
        string value=crf.ToString(CultureInfo.InvariantCulture);
        switch(encoder)
        {
            case "libx264":AddArguments(startInfo,"-preset","veryfast","-crf",value);break;
            case "h264_nvenc":AddArguments(startInfo,"-preset","p4","-cq",value,"-b:v","0");break;
            case "h264_qsv":AddArguments(startInfo,"-global_quality",value);break;
            case "h264_amf":AddArguments(startInfo,"-quality","balanced","-qp_i",value,"-qp_p",value);break;
            // VideoToolbox gets a target bitrate of 4, 8 or 16 Mbit/s instead of a quality value.
            case "h264_videotoolbox":AddArguments(startInfo,"-b:v",_quality switch{VideoRecordingQuality.Low=>"4M",VideoRecordingQuality.High=>"16M",_=>"8M"});break;
            // The mpeg4 fallback uses -q:v, where lower values give higher quality.
            default:AddArguments(startInfo,"-q:v",_quality switch{VideoRecordingQuality.Low=>"6",VideoRecordingQuality.High=>"2",_=>"3"});break;
        }
    }

    /// <summary>
    /// ArgumentList passes each item as a separate argument, so paths with spaces need no quoting.
    /// </summary>
    private static void AddArguments(System.Diagnostics.ProcessStartInfo startInfo,params string[] arguments){foreach(string argument in arguments)startInfo.ArgumentList.Add(argument);}

    private static string LastError(System.Collections.Concurrent.ConcurrentQueue<string> errors)
    {
        string text=string.Join(System.Environment.NewLine,errors.ToArray()).Trim();
        // Returns the last 800 characters of the joined lines, or "unknown error" when nothing was
        // captured.
        return text.Length<=800?(text.Length==0?"unknown error":text):text[^800..];
    }

    private void KillVideoProcess()
    {
        // Kills the encoder's process tree if it is still running, then clears the fields so
        // Cleanup does not touch the disposed process.
        var process=_videoProcess;if(process is null)return;
        try{if(!process.HasExited){process.Kill(true);process.WaitForExit(10_000);}}
        catch(System.InvalidOperationException){}catch(System.ComponentModel.Win32Exception){}
        finally{process.Dispose();_videoProcess=null;_videoInput=null;}
    }

    private void Cleanup()
    {
        _audio.Dispose();
        _videoInput?.Dispose();_videoInput=null;_videoProcess?.Dispose();_videoProcess=null;
        // Failures to delete the temp directory are ignored and do not change the result.
        try{if(System.IO.Directory.Exists(_tempDirectory))System.IO.Directory.Delete(_tempDirectory,true);}catch(System.IO.IOException){}catch(System.UnauthorizedAccessException){}
    }

    private static void ScaleNearest(BraraTec.Core.FrameBuffer source,BraraTec.Core.FrameBuffer destination)
    {
        var sourcePixels=source.PixelSpan;var destinationPixels=destination.PixelSpan;
        for(int y=0;y<destination.Height;y++)
        {
            // Nearest-neighbour mapping uses integer division, clamped to the last row and column.
            // For example, when scaling 640 wide to 320, destination x=10 reads source x=20.
            // Offsets are in bytes, 4 per BGRA pixel, and Stride gives the row length.
            int sourceRow=System.Math.Min(source.Height-1,y*source.Height/destination.Height)*source.Stride;
            int destinationRow=y*destination.Stride;
            for(int x=0;x<destination.Width;x++)
            {
                int sourceX=System.Math.Min(source.Width-1,x*source.Width/destination.Width);
                sourcePixels.Slice(sourceRow+sourceX*4,4).CopyTo(destinationPixels.Slice(destinationRow+x*4));
            }
        }
    }
}
