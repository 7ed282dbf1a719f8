using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BraraTec.Machine;

namespace BraraTec.Tas;

/// <summary>The outcome of <see cref="MovieFile.ValidateForPlayback"/>; Message says what does not match.</summary>
public sealed record MovieValidation(bool IsSuccess, string Message);

/// <summary>Reads and writes movie files (layout in <see cref="MovieFormat"/>) and checks a movie against the machine.</summary>
public static class MovieFile
{
    public const string Extension = ".5domovie";

    public static Movie Load(string path)
    {
        using FileStream stream = File.OpenRead(path);
        using BinaryReader reader = new(stream, Encoding.UTF8);
        // Cut-short reads and bad JSON are turned into InvalidDataException naming the file, so
        // callers handle a single exception type for bad files.
        try
        {
            // ReadBytes returns fewer bytes at end of file, so a file shorter than the magic fails
            // this comparison rather than raising EndOfStreamException.
            if (Encoding.ASCII.GetString(reader.ReadBytes(MovieFormat.Magic.Length)) != MovieFormat.Magic)
            {
                throw new InvalidDataException($"'{path}' is not a movie file.");
            }

            // A header whose JSON is the literal null deserializes to null and is rejected here.
            MovieHeader header = JsonSerializer.Deserialize(ReadBlock(reader), MovieJsonContext.Default.MovieHeader)
                ?? throw new InvalidDataException("The movie header is empty.");
            // This check runs before any frame data is read, so a file of another format version
            // is never parsed past its header.
            if (header.FormatVersion != MovieFormat.Version)
            {
                throw new InvalidDataException($"Movie format version {header.FormatVersion} is not supported.");
            }

            int count = reader.ReadInt32();
            // The stored count must equal the header's FrameCount, and a negative count is refused
            // before the array is allocated.
            if (count < 0 || count != header.FrameCount)
            {
                throw new InvalidDataException($"The movie holds {count} frames but its header says {header.FrameCount}.");
            }

            byte[][] frames = new byte[count][];
            for (int index = 0; index < count; index++)
            {
                // A uint16 is never negative, so only the upper bound needs checking.
                int length = reader.ReadUInt16();
                if (length > MovieFormat.MaxPacketLength)
                {
                    throw new InvalidDataException($"Frame {index} holds {length} bytes, more than {MovieFormat.MaxPacketLength}.");
                }

                frames[index] = ReadExactly(reader, length);
            }

            // The state block is read only when the header says one is present. A header of false
            // with a state appended then fails the trailing-data check below.
            byte[]? state = header.HasState ? ReadBlock(reader) : null;
            // Any byte after the last expected field rejects the file, so the layout must match
            // exactly.
            if (stream.Position != stream.Length)
            {
                throw new InvalidDataException("The movie file has data after its end.");
            }

            return new Movie(header, frames, state);
        }
        catch (EndOfStreamException exception)
        {
            // Both a short read inside BinaryReader and a short ReadExactly arrive here.
            throw new InvalidDataException($"The movie file '{path}' is cut short.", exception);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException($"The movie header in '{path}' is not valid: {exception.Message}", exception);
        }
    }

    public static void Save(string path, Movie movie)
    {
        ArgumentNullException.ThrowIfNull(movie);
        // The header always states what the file holds, so Load's checks pass for every saved movie.
        MovieHeader header = movie.Header with { FrameCount = movie.FrameCount, HasState = movie.HasState };
        // GetFullPath gives a bare file name its working directory. A root path has no parent, so
        // it gets no directory to create.
        string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        using FileStream stream = File.Create(path);
        using BinaryWriter writer = new(stream, Encoding.UTF8);
        // These are the eight ASCII bytes Load compares first.
        writer.Write(Encoding.ASCII.GetBytes(MovieFormat.Magic));
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(header, MovieJsonContext.Default.MovieHeader);
        // BinaryWriter writes the int32 little-endian, matching ReadInt32 in ReadBlock.
        writer.Write(json.Length);
        writer.Write(json);
        writer.Write(movie.FrameCount);
        foreach (byte[] frame in movie.Frames)
        {
            // The cast cannot truncate, because Movie refuses packets over 256 bytes.
            writer.Write((ushort)frame.Length);
            writer.Write(frame);
        }

        // This block is written exactly when HasState was set true above.
        if (movie.State is { } state)
        {
            writer.Write(state.Length);
            writer.Write(state);
        }
    }

    /// <summary>
    /// Checks made before playback starts. A movie with a start state gets its frame from that
    /// state, so only a movie without one must match the machine's frame already.
    /// </summary>
    public static MovieValidation ValidateForPlayback(Movie movie, BraraTecMachine machine, string biosMd5)
    {
        // The frame check is skipped only when a start state will set the frame. Only the first
        // problem is reported.
        IReadOnlyList<string> problems = Check(movie, machine, biosMd5, checkFrame: !movie.HasState);
        return problems.Count == 0 ? new MovieValidation(true, "ok") : new MovieValidation(false, problems[0]);
    }

    /// <summary>Checks the machine, with any start state already loaded, against the movie's start; empty when playback can begin.</summary>
    public static IReadOnlyList<string> Begin(Movie movie, BraraTecMachine machine, string biosMd5) =>
        Check(movie, machine, biosMd5, checkFrame: true);

    private static List<string> Check(Movie movie, BraraTecMachine machine, string biosMd5, bool checkFrame)
    {
        ArgumentNullException.ThrowIfNull(movie);
        ArgumentNullException.ThrowIfNull(machine);
        MovieHeader header = movie.Header;
        List<string> problems = [];
        if (header.FormatVersion != MovieFormat.Version)
        {
            problems.Add($"movie format version {header.FormatVersion} is not supported");
        }

        // The BIOS check is skipped when either hash is missing. It ignores case, so upper- and
        // lower-case hex digests compare equal.
        if (!string.IsNullOrEmpty(header.BiosMd5) && !string.IsNullOrEmpty(biosMd5)
            && !string.Equals(header.BiosMd5, biosMd5, StringComparison.OrdinalIgnoreCase))
        {
            problems.Add($"the movie was recorded with BIOS {header.BiosName ?? header.BiosMd5}, not the loaded one");
        }

        // StartFrame is a long and is compared directly with the machine's frame counter.
        if (checkFrame && machine.FramesExecuted != header.StartFrame)
        {
            problems.Add($"the movie starts at frame {header.StartFrame} but the machine is at frame {machine.FramesExecuted}");
        }

        return problems;
    }

    private static byte[] ReadBlock(BinaryReader reader)
    {
        // A negative length is refused; an over-long one ends in EndOfStreamException from
        // ReadExactly.
        int length = reader.ReadInt32();
        if (length < 0)
        {
            throw new InvalidDataException($"A block length of {length} is not valid.");
        }

        return ReadExactly(reader, length);
    }

    private static byte[] ReadExactly(BinaryReader reader, int length)
    {
        byte[] bytes = reader.ReadBytes(length);
        // A short read becomes EndOfStreamException, which Load reports as a cut-short file.
        return bytes.Length == length ? bytes : throw new EndOfStreamException();
    }
}

[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(MovieHeader))]
internal sealed partial class MovieJsonContext : JsonSerializerContext;
