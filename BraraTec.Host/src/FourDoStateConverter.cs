namespace BraraTec.Host;

using System.Buffers.Binary;
using BraraTec.Core;

/// <summary>Converts between 4DO save states and 5DO state documents.</summary>
public static class FourDoStateConverter {
    private const int WordSize = 4;
    private const int DspInstTraSize = 64 * 1024;
    private const int DspRegConvSize = 256;
    private const int DspBrCondTabSize = 256 * WordSize;
    private const int DspNMemSize = 4096;
    private const int DspIMemSize = 2048;
    private const int DspRegisterStageSize = 20;
    private const int DspInterpreterStageSize = 21;
    private const int DspCpuSupplySize = 16;
    /// <summary>
    /// 7489 bytes: the part of the 4DO DSP record after its leading word and 64 KiB instruction
    /// cache, 256 + 1024 + 4096 + 2048 + 20 + 21 + 4 + 4 + 16. WriteDsp finds every field of this
    /// part by counting back from the record's end, and BuildDsp sizes its output as 65536 + 4 +
    /// 7489 = 73029 bytes.
    /// </summary>
    private const int DspFixedTailSize = DspRegConvSize + DspBrCondTabSize + DspNMemSize + DspIMemSize +
        DspRegisterStageSize + DspInterpreterStageSize + 4 + 4 + DspCpuSupplySize;
    private const int MadamRegisterCount = 2112;
    private const int MadamPlutCount = 32;
    /// <summary>
    /// The 5DO queue holds 64 words (256 bytes) and the 4DO record only 5 (20 bytes); import
    /// zero-pads to 256 and export keeps the first 20 bytes.
    /// </summary>
    private const int MadamPbusQueueSize = 64 * WordSize;
    private const int MadamLegacyPbusQueueSize = 5 * WordSize;
    private const int ClioRegisterCount = 65536;
    private const int ClioInputFifoCount = 13;
    private const int ClioOutputFifoCount = 4;
    /// <summary>
    /// The 4DO XBUS record is 4 bytes, 255 status bytes, a read cursor at 259, 7 command bytes at
    /// 260, and a write cursor at 267, so 268 bytes are meaningful.
    /// </summary>
    private const int XbusStatusFifoSize = 255;
    private const int XbusCommandFifoSize = 7;
    /// <summary>
    /// Written as the seed on every import; BuildClio warns only when a state's seed differs from
    /// it, so states that came through import export without that note.
    /// </summary>
    private const uint ClioDefaultRandomSeed = 0xDEAD_BEEFu;

    /// <summary>
    /// Import throws if the base state lacks any of these ids, before any section is replaced. Ids
    /// 9u and 11u are listed by their raw values.
    /// </summary>
    private static readonly uint[] RequiredBaseSections = [
        StateSectionIds.Cpu,
        StateSectionIds.Memory,
        StateSectionIds.Madam,
        StateSectionIds.Clio,
        StateSectionIds.Dsp,
        StateSectionIds.Sport,
        StateSectionIds.Vdlp,
        StateSectionIds.Xbus,
        9u,
        11u,
    ];

    /// <summary>
    /// Word counts of the consecutive ARM register groups, 44 words (176 bytes) in all. WriteCpu
    /// and BuildArm walk the same groups, then one more word and three flag bytes, giving a
    /// 183-byte layout; the words are copied in order, so the grouping only shapes the loops.
    /// </summary>
    private static readonly int[] CpuRegisterGroups = [
        16, 7, 2, 2, 7, 2, 2, 6,
    ];

    /// <summary>
    /// Both inputs are parsed and the required sections checked before the first Replace. The
    /// numbers passed to Replace are the section versions the new payloads follow: CPU 1, memory 4,
    /// MADAM 4, CLIO 3, DSP 1, SPORT 1, VDLP 4, Quartz 3. XBUS keeps the base version.
    /// </summary>
    public static byte[] Import(
        ReadOnlySpan<byte> fourDoData,
        ReadOnlySpan<byte> baseBraraTecState,
        out IReadOnlyList<string> warnings) {
        var fourDo = FourDoSaveState.Parse(fourDoData);
        var document = BraraTecStateDocument.Parse(baseBraraTecState);
        // Starts from the 4DO parser's own warnings; WriteVdlp and WriteQuartz append theirs, then
        // the fixed notes below follow.
        var notes = new List<string>(fourDo.Warnings);
        foreach (var id in RequiredBaseSections) {
            if (document.Find(id) == null) {
                throw new InvalidStateException(
                    $"The base 5DO state is missing the required section {StateSectionIds.GetName(id)} (0x{id:X8}).");
            }
        }

        document.Replace(StateSectionIds.Cpu, 1, WriteCpu(fourDo));
        document.Replace(StateSectionIds.Memory, 4, WriteMemory(fourDo));
        document.Replace(StateSectionIds.Madam, 4, WriteMadam(fourDo));
        document.Replace(StateSectionIds.Clio, 3, WriteClio(fourDo));
        document.Replace(StateSectionIds.Dsp, 1, WriteDsp(fourDo));
        document.Replace(StateSectionIds.Sport, 1, WriteSport(fourDo));
        document.Replace(StateSectionIds.Vdlp, 4, WriteVdlp(fourDo, notes));
        document.Replace(StateSectionIds.Quartz, 3, WriteQuartz(fourDo, notes));
        // Runs after the replacements and merges into the base XBUS payload instead of replacing
        // it, so trailing base bytes survive.
        PatchXbus(document, fourDo);

        notes.Add("4DO does not save the CD-ROM drive or derived video frame; those sections were kept from the base 5DO state.");
        notes.Add("4DO saves a raw 3 MB DRAM/VRAM image; the stock 5DO high-resolution mirror planes were rebuilt from the VRAM bank.");
        notes.Add("4DO saves no controller-device state; the base state's controller chain was kept.");
        notes.Add("4DO saves a decoded DSP instruction cache and convolution tables; 5DO decodes its DSP program from IMem, so those records were ignored.");

        warnings = notes;
        return document.Write(withChecksum: true);
    }

    /// <summary>
    /// Every needed section is fetched up front through Require, so a missing one throws before any
    /// record is built.
    /// </summary>
    public static byte[] Export(ReadOnlySpan<byte> braraTecData, out IReadOnlyList<string> warnings) {
        var document = BraraTecStateDocument.Parse(braraTecData);
        var notes = new List<string>();
        var cpu = Require(document, StateSectionIds.Cpu);
        var memory = Require(document, StateSectionIds.Memory);
        var madam = Require(document, StateSectionIds.Madam);
        var clio = Require(document, StateSectionIds.Clio);
        var dsp = Require(document, StateSectionIds.Dsp);
        var sport = Require(document, StateSectionIds.Sport);
        var vdl = Require(document, StateSectionIds.Vdlp);
        var quartz = Require(document, StateSectionIds.Quartz);
        var xbus = Require(document, StateSectionIds.Xbus);

        // Parsed first because BuildArm embeds RAM, ROM and NVRAM in the ARM record.
        var memoryImage = ParseMemory(memory, notes);
        // Each record's directory slot follows its position here: ARM, VDL, DSP, CLIO, Quartz,
        // SPORT, MADAM, XBUS.
        var sections = new List<byte[]> {
            BuildArm(cpu, memoryImage, notes),
            BuildVdl(vdl, notes),
            BuildDsp(dsp, notes),
            BuildClio(clio, notes),
            BuildQuartz(quartz, notes),
            BuildSport(sport),
            BuildMadam(madam, notes),
            BuildXbus(xbus, notes),
        };

        // Directory word 0 is the fixed leading value, words 1–8 are the start offsets, word 9 is
        // the end offset (the total length), and bytes 40–63 stay zero. Example: ARM starts at 64
        // and is 5_275_843 bytes, so VDL starts at 5_275_907.
        var directory = new byte[64];
        BinaryPrimitives.WriteUInt32LittleEndian(directory, 0x9797_0101u);
        var offset = directory.Length;
        for (var index = 0; index < sections.Count; index++) {
            BinaryPrimitives.WriteInt32LittleEndian(
                directory.AsSpan(WordSize + index * WordSize), offset);
            offset += sections[index].Length;
        }
        BinaryPrimitives.WriteInt32LittleEndian(
            directory.AsSpan(WordSize + sections.Count * WordSize), offset);

        var output = new byte[offset];
        directory.CopyTo(output, 0);
        // Reset to the directory size so each copy lands at the offset recorded for it above.
        offset = directory.Length;
        foreach (var section in sections) {
            section.CopyTo(output, offset);
            offset += section.Length;
        }

        notes.Add("4DO does not store the CD-ROM drive, derived video frame, machine options, or controller attachments; those were omitted from the export.");
        notes.Add("The ARM pointer fields are written as zero; 4DO ignores them and rebinds its own buffers when loading.");
        warnings = notes;
        return output;
    }

    /// <summary>
    /// Returns the section or throws, naming it and its hex id.
    /// </summary>
    private static BraraTecStateSection Require(BraraTecStateDocument document, uint id) =>
        document.Find(id) ?? throw new InvalidStateException(
            $"The 5DO state is missing the {StateSectionIds.GetName(id)} section (0x{id:X8}).");

    /// <summary>
    /// Copies the 44 grouped words and the one after them verbatim, then turns the flag bytes at
    /// 180, 181 and 182 into booleans, the order BuildArm reads back.
    /// </summary>
    private static byte[] WriteCpu(FourDoSaveState fourDo) {
        var arm = fourDo.ArmRegisters;
        var writer = new StateWriter(220);
        var offset = 0;
        foreach (var count in CpuRegisterGroups) {
            for (var index = 0; index < count; index++) {
                writer.WriteUInt32(BinaryPrimitives.ReadUInt32LittleEndian(arm[offset..]));
                offset += WordSize;
            }
        }
        writer.WriteUInt32(BinaryPrimitives.ReadUInt32LittleEndian(arm[offset..]));
        offset += WordSize;

        var newFiq = arm[offset++] != 0;
        var legacyIrq = arm[offset++] != 0;
        var legacyFiq = arm[offset] != 0;
        writer.WriteBoolean(newFiq);
        writer.WriteBoolean(legacyIrq);
        writer.WriteBoolean(legacyFiq);

        // Recompute the structure's internal bank and privilege pointers on
        // load. 4DO's CPU save format has no explicit 5DO field for them.
        writer.WriteUInt32(0);
        writer.WriteInt32(0);
        writer.WriteInt32(0);
        writer.WriteInt32(0);
        return writer.ToArray();
    }

    private static byte[] WriteMemory(FourDoSaveState fourDo) {
        var output = new StateWriter(22_052_864);
        // Byte 181 of the ARM record is the second of the three flag bytes WriteCpu reads (176
        // register bytes plus one word put the flags at 180–182).
        output.WriteByte(fourDo.ArmRegisters[181] != 0 ? (byte)1 : (byte)0);
        output.WriteBoolean(false);
        output.WriteBoolean(false);
        output.WriteByte((byte)MemoryConfiguration.Dram2MbVram1Mb);
        // Allocation size 22 MiB and stored size 19 MiB; ParseMemory rejects any other allocation
        // size.
        output.WriteInt32(23_068_672);
        output.WriteInt32(19_922_944);

        // 19 MiB = 3 MiB of DRAM plus VRAM from 4DO, then 16 copies of the 1 MiB VRAM bank. Plane
        // 15 starts at 18_874_368 and ends exactly at 19_922_944.
        var backing = new byte[19_922_944];
        // Throws if the 4DO RAM is shorter than 3 MiB; each 4-byte group is reversed on the way.
        CopySwappedWords(fourDo.ArmRam, backing.AsSpan(0, 3_145_728));
        var vram = backing.AsSpan(2_097_152, 1_048_576);
        // Copies come from the already swapped VRAM, so every plane is in 5DO byte order.
        for (var plane = 0; plane < 16; plane++) {
            vram.CopyTo(backing.AsSpan(3_145_728 + plane * 1_048_576));
        }
        output.WriteBytes(backing);

        var rom = new byte[2_097_152];
        CopySwappedWords(fourDo.ArmRom, rom);
        output.WriteBytes(rom);
        // NVRAM goes through unswapped, just as BuildArm copies it back.
        output.WriteBytes(fourDo.ArmNvram);
        return output.ToArray();
    }

    /// <summary>
    /// Version-4 MADAM: registers, PLUT and the 5 queue words the imported record keeps (the rest of
    /// the 64-word queue stays zero), then three words. The timing extensions start at zero; whether MCTL
    /// was written follows the MCTL register, as the MADAM loader does for older sections.
    /// </summary>
    private static byte[] WriteMadam(FourDoSaveState fourDo) {
        var source = fourDo.Madam;
        var writer = new StateWriter(FourDoSaveState.MadamSize + MadamPbusQueueSize + 64);
        var offset = 0;
        for (var index = 0; index < MadamRegisterCount; index++) {
            writer.WriteUInt32(BinaryPrimitives.ReadUInt32LittleEndian(source[offset..]));
            offset += WordSize;
        }
        // MCTL is register 8 (byte offset 0x20), read from the register block already copied
        // above.
        var mctl = BinaryPrimitives.ReadUInt32LittleEndian(source[(0x008 * WordSize)..]);
        for (var index = 0; index < MadamPlutCount; index++) {
            writer.WriteUInt16(BinaryPrimitives.ReadUInt16LittleEndian(source[offset..]));
            offset += 2;
        }
        // A fresh zeroed array, so the 59 words beyond the legacy five are zero.
        var pbusQueue = new byte[MadamPbusQueueSize];
        source.Slice(offset, MadamLegacyPbusQueueSize).CopyTo(pbusQueue);
        offset += MadamLegacyPbusQueueSize;
        writer.WriteBytes(pbusQueue);
        // Two signed words and an unsigned word follow the queue; BuildMadam writes the same three
        // back after its truncated queue.
        writer.WriteInt32(BinaryPrimitives.ReadInt32LittleEndian(source[offset..]));
        offset += WordSize;
        writer.WriteInt32(BinaryPrimitives.ReadInt32LittleEndian(source[offset..]));
        offset += WordSize;
        writer.WriteUInt32(BinaryPrimitives.ReadUInt32LittleEndian(source[offset..]));
        writer.WriteDouble(0);
        writer.WriteDouble(0);
        writer.WriteDouble(0);
        writer.WriteDouble(0);
        writer.WriteUInt32(0);
        writer.WriteUInt64(0);
        writer.WriteUInt64(0);
        writer.WriteBoolean(mctl != 0);
        return writer.ToArray();
    }

    /// <summary>
    /// Version-3 CLIO: 65536 register words and three counters from 4DO, four zeroed fields, the
    /// seed, then 13 input and 4 output channels, each an address word followed by its FIFO.
    /// </summary>
    private static byte[] WriteClio(FourDoSaveState fourDo) {
        var source = fourDo.Clio;
        var writer = new StateWriter(262_560);
        var offset = 0;
        for (var index = 0; index < ClioRegisterCount; index++) {
            writer.WriteUInt32(BinaryPrimitives.ReadUInt32LittleEndian(source[offset..]));
            offset += WordSize;
        }
        // Three counters that BuildClio reads back as input count, output count and strobe flags.
        writer.WriteInt32(BinaryPrimitives.ReadInt32LittleEndian(source[offset..]));
        offset += WordSize;
        writer.WriteInt32(BinaryPrimitives.ReadInt32LittleEndian(source[offset..]));
        offset += WordSize;
        writer.WriteInt32(BinaryPrimitives.ReadInt32LittleEndian(source[offset..]));
        offset += WordSize;

        // BuildClio reads and discards these four fields.
        writer.WriteInt32(0);
        writer.WriteInt32(0);
        writer.WriteInt32(0);
        writer.WriteUInt32(0);
        writer.WriteUInt32(ClioDefaultRandomSeed);

        // 4DO keeps all 17 address words before the FIFOs; 5DO stores each address with its FIFO.
        var fifoOffset = offset + (ClioInputFifoCount + ClioOutputFifoCount) * WordSize;
        // offset walks the 17-word address table while fifoOffset walks the FIFO block 68 bytes
        // later. Channels 0–12 are input and 13–16 output, the order BuildClio reads.
        for (var index = 0; index < ClioInputFifoCount + ClioOutputFifoCount; index++) {
            writer.WriteInt32(BinaryPrimitives.ReadInt32LittleEndian(source[offset..]));
            offset += WordSize;
            WriteFifo(writer, source, ref fifoOffset);
        }
        return writer.ToArray();
    }

    /// <summary>
    /// Copies one 16-byte FIFO: start address, start length, next address, next length. It advances
    /// the caller's offset so successive calls walk the block.
    /// </summary>
    private static void WriteFifo(StateWriter writer, ReadOnlySpan<byte> source, ref int offset) {
        writer.WriteUInt32(BinaryPrimitives.ReadUInt32LittleEndian(source[offset..]));
        offset += WordSize;
        writer.WriteInt32(BinaryPrimitives.ReadInt32LittleEndian(source[offset..]));
        offset += WordSize;
        writer.WriteUInt32(BinaryPrimitives.ReadUInt32LittleEndian(source[offset..]));
        offset += WordSize;
        writer.WriteInt32(BinaryPrimitives.ReadInt32LittleEndian(source[offset..]));
        offset += WordSize;
    }

    private static byte[] WriteDsp(FourDoSaveState fourDo) {
        var source = fourDo.Dsp;
        // Measured from the end, so the length of the leading word and instruction cache is not
        // assumed; for a 73029-byte record this is 65540.
        var fixedOffset = source.Length - DspFixedTailSize;
        // Skips the tables, NMem, IMem and the word that follows IMem, landing on the 20-byte
        // register stage.
        var controlOffset = fixedOffset + DspRegConvSize +
            DspBrCondTabSize + DspNMemSize + DspIMemSize + WordSize;
        var writer = new StateWriter(7617);

        // One word, then eight halfwords at 4–18, together 20 bytes.
        var registers = source.Slice(controlOffset, DspRegisterStageSize);
        writer.WriteUInt32(BinaryPrimitives.ReadUInt32LittleEndian(registers));
        writer.WriteUInt16(BinaryPrimitives.ReadUInt16LittleEndian(registers[4..]));
        writer.WriteUInt16(BinaryPrimitives.ReadUInt16LittleEndian(registers[6..]));
        writer.WriteUInt16(BinaryPrimitives.ReadUInt16LittleEndian(registers[8..]));
        writer.WriteUInt16(BinaryPrimitives.ReadUInt16LittleEndian(registers[10..]));
        writer.WriteUInt16(BinaryPrimitives.ReadUInt16LittleEndian(registers[12..]));
        writer.WriteUInt16(BinaryPrimitives.ReadUInt16LittleEndian(registers[14..]));
        writer.WriteUInt16(BinaryPrimitives.ReadUInt16LittleEndian(registers[16..]));
        writer.WriteUInt16(BinaryPrimitives.ReadUInt16LittleEndian(registers[18..]));

        // Four halfwords, a word at 8, bytes 12–13 skipped (BuildDsp writes zero there), halfwords
        // at 14 and 16, a byte at 18 and flags at 19 and 20: 21 bytes.
        var interpreter = source.Slice(controlOffset + DspRegisterStageSize, DspInterpreterStageSize);
        writer.WriteUInt16(BinaryPrimitives.ReadUInt16LittleEndian(interpreter));
        writer.WriteUInt16(BinaryPrimitives.ReadUInt16LittleEndian(interpreter[2..]));
        writer.WriteUInt16(BinaryPrimitives.ReadUInt16LittleEndian(interpreter[4..]));
        writer.WriteUInt16(BinaryPrimitives.ReadUInt16LittleEndian(interpreter[6..]));
        writer.WriteInt32(BinaryPrimitives.ReadInt32LittleEndian(interpreter[8..]));
        writer.WriteUInt16(BinaryPrimitives.ReadUInt16LittleEndian(interpreter[14..]));
        writer.WriteUInt16(BinaryPrimitives.ReadUInt16LittleEndian(interpreter[16..]));
        writer.WriteByte(interpreter[18]);
        writer.WriteBoolean(interpreter[19] != 0);
        writer.WriteBoolean(interpreter[20] != 0);

        // Word 0 of the record, ahead of the instruction cache; BuildDsp stores its pc2 value
        // there.
        writer.WriteUInt32(BinaryPrimitives.ReadUInt32LittleEndian(source));
        var sharedControlOffset = fixedOffset + DspRegConvSize +
            DspBrCondTabSize + DspNMemSize + DspIMemSize;
        // The word between IMem and the register stage, where BuildDsp writes dato2.
        writer.WriteInt32(BinaryPrimitives.ReadInt32LittleEndian(source[sharedControlOffset..]));
        // The word just before the 16 supply bytes, where BuildDsp writes the timer.
        writer.WriteUInt32(BinaryPrimitives.ReadUInt32LittleEndian(source[(source.Length - DspCpuSupplySize - 4)..]));
        var supplyOffset = source.Length - DspCpuSupplySize;
        for (var index = 0; index < DspCpuSupplySize; index++) {
            writer.WriteBoolean(source[supplyOffset + index] != 0);
        }
        // NMem then IMem go out raw; with the fields above this is exactly the order BuildDsp
        // reads.
        writer.WriteBytes(source.Slice(fixedOffset + DspRegConvSize + DspBrCondTabSize, DspNMemSize));
        writer.WriteBytes(source.Slice(fixedOffset + DspRegConvSize + DspBrCondTabSize + DspNMemSize, DspIMemSize));
        return writer.ToArray();
    }

    /// <summary>
    /// Copies the first three words of the 4DO SPORT record; BuildSport is the inverse.
    /// </summary>
    private static byte[] WriteSport(FourDoSaveState fourDo) {
        var data = fourDo.Sport;
        var writer = new StateWriter(3 * WordSize);
        writer.WriteUInt32(BinaryPrimitives.ReadUInt32LittleEndian(data));
        writer.WriteUInt32(BinaryPrimitives.ReadUInt32LittleEndian(data[4..]));
        writer.WriteUInt32(BinaryPrimitives.ReadUInt32LittleEndian(data[8..]));
        return writer.ToArray();
    }

    private static byte[] WriteVdlp(FourDoSaveState fourDo, List<string> notes) {
        const int standardColorCountersSize = 96;

        var source = fourDo.Vdl;
        var output = new StateWriter(160);
        // The first 96 bytes have the same layout in both formats and are copied raw.
        output.WriteBytes(source.Slice(0, standardColorCountersSize));
        // 4DO order is status, control, DMA control, current line, address, data, half and
        // remaining from byte 96, with the VDL count at 128; the 5DO order written below differs.
        var status = BinaryPrimitives.ReadUInt32LittleEndian(source[96..]);
        var control = BinaryPrimitives.ReadUInt32LittleEndian(source[100..]);
        var dmaControl = BinaryPrimitives.ReadUInt32LittleEndian(source[104..]);
        var currentLine = BinaryPrimitives.ReadUInt32LittleEndian(source[108..]);
        var currentAddress = BinaryPrimitives.ReadUInt32LittleEndian(source[112..]);
        var currentData = BinaryPrimitives.ReadUInt32LittleEndian(source[116..]);
        var currentHalf = BinaryPrimitives.ReadUInt32LittleEndian(source[120..]);
        var remaining = BinaryPrimitives.ReadUInt32LittleEndian(source[124..]);
        var vdlCount = BinaryPrimitives.ReadInt32LittleEndian(source[128..]);

        output.WriteUInt32(status);
        // Force-line field; 4DO has none, so it starts at zero.
        output.WriteInt32(0);
        output.WriteUInt32(currentLine);
        output.WriteUInt32(control);
        // The successor cursor is set to the current line. BuildVdl then sees no mismatch, so an
        // imported state exports without its omission note.
        output.WriteUInt32(currentLine);
        output.WriteUInt32(dmaControl);
        output.WriteUInt32(currentAddress);
        output.WriteUInt32(currentData);
        output.WriteUInt32(currentHalf);
        output.WriteUInt32(remaining);
        output.WriteInt32(vdlCount);
        // The first count keeps its sign, the second is clamped at zero: -1 gives -1 then 0, and 5
        // gives 5 twice.
        output.WriteInt32(vdlCount > 0 ? vdlCount : 0);
        notes.Add("4DO does not store a separate successor VDL cursor; 5DO resumes from the current cursor recorded in the state.");
        return output.ToArray();
    }

    private static byte[] WriteQuartz(FourDoSaveState fourDo, List<string> notes) {
        var source = fourDo.Quartz;
        var sourceBitRate = BinaryPrimitives.ReadUInt32LittleEndian(source);
        var pulseCycle = BinaryPrimitives.ReadUInt32LittleEndian(source[4..]);
        var timerClock = BinaryPrimitives.ReadUInt32LittleEndian(source[8..]);
        var divider = BinaryPrimitives.ReadUInt32LittleEndian(source[12..]);
        // Offset 16 is not read; BuildQuartz fills 16, 24 and 28 with fixed values.
        var timerControl = BinaryPrimitives.ReadUInt32LittleEndian(source[20..]);
        // Keeps the 24 fraction bits of the 8.24 value and scales them by 12_500_000. Example:
        // 0x800000 (one half) gives 6_250_000; the integer part in the top byte is dropped.
        var rational = pulseCycle & 0x00FF_FFFFu;
        var fraction = (uint)(rational * 12_500_000UL >> 24);
        var output = new StateWriter(48);
        output.WriteUInt32(sourceBitRate);
        output.WriteUInt32(fraction);
        output.WriteUInt32(timerClock);
        output.WriteUInt32(divider);
        output.WriteUInt32(timerControl);
        output.WriteUInt64(0);
        output.WriteUInt32(0);
        output.WriteUInt32(0);
        notes.Add("4DO stores 8.24 DSP/VDL fractions and no exact timer-slot accumulator; 5DO converts the fractions and restarts the timer slot at zero.");
        return output.ToArray();
    }

    private static void PatchXbus(BraraTecStateDocument document, FourDoSaveState fourDo) {
        var section = document.Find(StateSectionIds.Xbus) ??
            throw new InvalidStateException("The base 5DO state has no XBUS section.");
        // Writes go to a copy; the base section's payload array is left alone until Replace
        // installs the copy.
        var payload = (byte[])section.Payload.Clone();
        if (payload.Length < 6) {
            throw new InvalidStateException("The base 5DO XBUS section is truncated.");
        }

        var xbus = fourDo.Xbus;
        // 259 and 267 in the 4DO record.
        const int commandReadOffset = 4 + XbusStatusFifoSize;
        const int commandWriteOffset = commandReadOffset + 1 + XbusCommandFifoSize;
        payload[0] = xbus[0];
        payload[1] = xbus[1];
        payload[2] = xbus[2];
        payload[3] = xbus[3];
        // 5DO keeps both cursors at 4 and 5, ahead of the FIFOs.
        payload[4] = xbus[commandReadOffset];
        payload[5] = xbus[commandWriteOffset];
        // The 5DO status FIFO occupies bytes 6–260, so the command FIFO starts at 261.
        xbus.Slice(4, XbusStatusFifoSize).CopyTo(payload.AsSpan(6, Math.Min(XbusStatusFifoSize, payload.Length - 6)));
        // With a payload of 268 bytes or more all 7 command bytes are copied; a 264-byte payload
        // gets 3. Bytes past the command FIFO keep their base values.
        var copiedCommands = Math.Min(XbusCommandFifoSize, payload.Length - 6 - XbusStatusFifoSize);
        if (copiedCommands > 0) {
            xbus.Slice(commandReadOffset + 1, copiedCommands).CopyTo(payload.AsSpan(261, copiedCommands));
        }
        document.Replace(StateSectionIds.Xbus, section.Version, payload);
    }

    /// <summary>
    /// Ram is the whole stored backing (declaredSize bytes); export uses only its first 3 MiB.
    /// </summary>
    private sealed record MemoryImage(byte[] Ram, byte[] Rom, byte[] Nvram);
    /// <summary>
    /// Field order matches the four-word FIFO layout both formats share.
    /// </summary>
    private sealed record Fifo(uint StartAddress, int StartLength, uint NextAddress, int NextLength);

    private static MemoryImage ParseMemory(BraraTecStateSection section, List<string> notes) {
        var reader = new StateReader(section.Payload);
        if (section.Version < 4) {
            throw new NotSupportedException(
                $"4DO export requires a version-4 memory section; the state has version {section.Version}.");
        }

        // Flag byte and two booleans; the ARM flags come from the CPU section instead, so these
        // are discarded.
        _ = reader.ReadByte();
        _ = reader.ReadBoolean();
        _ = reader.ReadBoolean();
        var configuration = (MemoryConfiguration)reader.ReadByte();
        var declaredAllocationSize = reader.ReadInt32();
        var declaredSize = reader.ReadInt32();
        if (declaredAllocationSize != 23_068_672) {
            throw new InvalidStateException(
                $"The memory section declares a {declaredAllocationSize}-byte backing store; " +
                $"expected {23_068_672}.");
        }
        // The size must be non-negative, fit the allocation, and be word-aligned: 19_922_942 fails
        // because its low two bits are 2.
        if (declaredSize < 0 || declaredSize > declaredAllocationSize || (declaredSize & 3) != 0) {
            throw new InvalidStateException($"The memory section stored size {declaredSize} is invalid.");
        }

        var backing = new byte[declaredSize];
        reader.ReadBytes(backing);
        var rom = new byte[2_097_152];
        reader.ReadBytes(rom);
        var nvram = new byte[32_768];
        reader.ReadBytes(nvram);

        if (configuration != MemoryConfiguration.Dram2MbVram1Mb) {
            notes.Add(
                $"The state uses the {configuration} memory layout; 4DO always stores the " +
                $"stock 2 MB DRAM / 1 MB VRAM image, so expanded DRAM or VRAM was not exported.");
        }
        // Checked after the reads; BuildArm needs at least the 3 MiB of DRAM and VRAM to copy.
        if (declaredSize < 3_145_728) {
            throw new InvalidStateException(
                $"The memory section stores only {declaredSize} bytes; at least {3_145_728} are needed for a 4DO export.");
        }

        return new MemoryImage(
            backing,
            rom,
            nvram);
    }

    private static byte[] BuildArm(
        BraraTecStateSection cpu,
        MemoryImage memory,
        List<string> notes) {
        if (cpu.Version != 1) {
            throw new NotSupportedException($"Unsupported CPU state version {cpu.Version}.");
        }

        var reader = new StateReader(cpu.Payload);
        // 4 × 44 + 4 + 3 = 183 bytes, the layout WriteCpu reads.
        var header = new byte[WordSize * CpuRegisterGroups.Sum() + WordSize + 3];
        var headerOffset = 0;
        foreach (var count in CpuRegisterGroups) {
            for (var index = 0; index < count; index++) {
                BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(headerOffset), reader.ReadUInt32());
                headerOffset += WordSize;
            }
        }
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(headerOffset), reader.ReadUInt32());
        headerOffset += WordSize;
        header[headerOffset++] = reader.ReadBoolean() ? (byte)1 : (byte)0;
        header[headerOffset++] = reader.ReadBoolean() ? (byte)1 : (byte)0;
        header[headerOffset] = reader.ReadBoolean() ? (byte)1 : (byte)0;

        // 12 + 183 + 3 MiB RAM + 2 MiB ROM + 32 KiB NVRAM = 5_275_843. The first 12 bytes stay
        // zero, as Export's closing note states.
        var state = new byte[5_275_843];
        header.CopyTo(state, 12);
        var image = 12 + header.Length;
        // Swapped back into 4DO byte order; CopySwappedWords is its own inverse.
        CopySwappedWords(memory.Ram.AsSpan(0, 3_145_728), state.AsSpan(image, 3_145_728));
        CopySwappedWords(memory.Rom, state.AsSpan(image + 3_145_728, 2_097_152));
        memory.Nvram.CopyTo(state, image + 3_145_728 + 2_097_152);

        notes.Add(
            $"Exported the {image}-byte 32-bit ARM " +
            $"structure (4DO's reference build is x86).");
        return state;
    }

    private static byte[] BuildVdl(BraraTecStateSection section, List<string> notes) {
        if (section.Version < 4) {
            throw new NotSupportedException(
                $"4DO export requires a version-4 VDLP section; found {section.Version}.");
        }

        var reader = new StateReader(section.Payload);
        const int standardColorCountersSize = 96;
        // 96 raw bytes plus nine words in 4DO order, 132 bytes.
        var destination = new byte[132];
        reader.ReadBytes(destination.AsSpan(0, standardColorCountersSize));
        var status = reader.ReadUInt32();
        var forceLine = reader.ReadInt32();
        var currentLine = reader.ReadUInt32();
        var control = reader.ReadUInt32();
        var nextLine = reader.ReadUInt32();
        var dmaControl = reader.ReadUInt32();
        var currentAddress = reader.ReadUInt32();
        var currentData = reader.ReadUInt32();
        var currentHalf = reader.ReadUInt32();
        var remaining = reader.ReadUInt32();
        var vdlCount = reader.ReadInt32();
        // The clamped second VDL count has no 4DO field.
        _ = reader.ReadInt32();

        BinaryPrimitives.WriteUInt32LittleEndian(destination.AsSpan(standardColorCountersSize), status);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.AsSpan(standardColorCountersSize + 4), control);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.AsSpan(standardColorCountersSize + 8), dmaControl);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.AsSpan(standardColorCountersSize + 12), currentLine);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.AsSpan(standardColorCountersSize + 16), currentAddress);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.AsSpan(standardColorCountersSize + 20), currentData);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.AsSpan(standardColorCountersSize + 24), currentHalf);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.AsSpan(standardColorCountersSize + 28), remaining);
        BinaryPrimitives.WriteInt32LittleEndian(destination.AsSpan(standardColorCountersSize + 32), vdlCount);
        // Silent for states that came from import, which writes forceLine 0 and nextLine equal to
        // currentLine.
        if (forceLine != 0 || nextLine != currentLine) {
            notes.Add("4DO has no force-line or successor-cursor field; both were omitted.");
        }
        return destination;
    }

    private static byte[] BuildDsp(BraraTecStateSection section, List<string> notes) {
        if (section.Version != 1) {
            throw new NotSupportedException($"Unsupported DSP state version {section.Version}.");
        }

        var reader = new StateReader(section.Payload);
        // Reads fields in exactly the order WriteDsp writes them.
        var pca = reader.ReadUInt32();
        var pc = reader.ReadUInt16();
        var r14 = reader.ReadUInt16();
        var r15 = reader.ReadUInt16();
        var ramp = reader.ReadUInt16();
        var acc = reader.ReadUInt16();
        var mod = reader.ReadUInt16();
        var remain = reader.ReadUInt16();
        var flags = reader.ReadUInt16();
        var pload = reader.ReadUInt16();
        var dload = reader.ReadUInt16();
        var a1 = reader.ReadUInt16();
        var a2 = reader.ReadUInt16();
        var dato = reader.ReadInt32();
        var tima = reader.ReadUInt16();
        var ctrl2 = reader.ReadUInt16();
        var waitpc = reader.ReadByte();
        var running = reader.ReadBoolean();
        var irq = reader.ReadBoolean();
        var pc2 = reader.ReadUInt32();
        var dato2 = reader.ReadInt32();
        var timer = reader.ReadUInt32();
        var supply = new byte[DspCpuSupplySize];
        for (var index = 0; index < supply.Length; index++) {
            supply[index] = reader.ReadBoolean() ? (byte)1 : (byte)0;
        }
        var nmem = new byte[DspNMemSize];
        reader.ReadBytes(nmem);
        var imem = new byte[DspIMemSize];
        reader.ReadBytes(imem);

        var output = new byte[DspInstTraSize + WordSize + DspFixedTailSize];
        var offset = 0;
        // pc2 goes to word 0; the offset then skips the 64 KiB instruction cache, the word after
        // it, and the register-conversion and branch tables, all left zero.
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(offset), pc2);
        offset += DspInstTraSize + WordSize + DspRegConvSize + DspBrCondTabSize;
        nmem.CopyTo(output, offset);
        offset += DspNMemSize;
        imem.CopyTo(output, offset);
        offset += DspIMemSize;
        // The word after IMem, which WriteDsp reads back as dato2.
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(offset), dato2);
        offset += WordSize;
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(offset), pca);
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(offset + 4), pc);
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(offset + 6), r14);
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(offset + 8), r15);
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(offset + 10), ramp);
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(offset + 12), acc);
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(offset + 14), mod);
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(offset + 16), remain);
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(offset + 18), flags);
        offset += DspRegisterStageSize;
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(offset), pload);
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(offset + 2), dload);
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(offset + 4), a1);
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(offset + 6), a2);
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(offset + 8), dato);
        // Bytes 12–13 of the interpreter stage have no 5DO field and are written as zero.
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(offset + 12), 0);
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(offset + 14), tima);
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(offset + 16), ctrl2);
        output[offset + 18] = waitpc;
        output[offset + 19] = running ? (byte)1 : (byte)0;
        output[offset + 20] = irq ? (byte)1 : (byte)0;
        offset += DspInterpreterStageSize;
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(offset), timer);
        offset += WordSize;
        supply.CopyTo(output, offset);
        notes.Add("4DO's decoded DSP instruction cache, register-conversion table, and branch condition table were zeroed; 5DO rebuilds them from IMem at run time.");
        return output;
    }

    private static byte[] BuildClio(BraraTecStateSection section, List<string> notes) {
        if (section.Version < 3) {
            throw new NotSupportedException(
                $"4DO export requires a version-3 CLIO section; found {section.Version}.");
        }

        var reader = new StateReader(section.Payload);
        var registers = new uint[ClioRegisterCount];
        for (var index = 0; index < registers.Length; index++) {
            registers[index] = reader.ReadUInt32();
        }
        // Input count, output count and strobe flags; the next four fields, zeroed by import, are
        // discarded.
        var inputCount = reader.ReadInt32();
        var outputCount = reader.ReadInt32();
        var strobeFlags = reader.ReadInt32();
        _ = reader.ReadInt32();
        _ = reader.ReadInt32();
        _ = reader.ReadInt32();
        _ = reader.ReadUInt32();
        var randomSeed = reader.ReadUInt32();
        var inputAddresses = new int[ClioInputFifoCount];
        var outputAddresses = new int[ClioOutputFifoCount];
        var inputFifos = new Fifo[ClioInputFifoCount];
        var outputFifos = new Fifo[ClioOutputFifoCount];
        for (var index = 0; index < inputAddresses.Length; index++) {
            inputAddresses[index] = reader.ReadInt32();
            inputFifos[index] = ReadFifo(reader);
        }
        for (var index = 0; index < outputAddresses.Length; index++) {
            outputAddresses[index] = reader.ReadInt32();
            outputFifos[index] = ReadFifo(reader);
        }

        // 65536 × 4 + 12 + 17 × 20 = 262_496 bytes: registers, three counters, 17 address words,
        // then 17 FIFOs.
        var output = new byte[ClioRegisterCount * WordSize + 3 * WordSize +
            (ClioInputFifoCount + ClioOutputFifoCount) * 5 * WordSize];
        var offset = 0;
        foreach (var register in registers) {
            BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(offset), register);
            offset += WordSize;
        }
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(offset), inputCount);
        offset += WordSize;
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(offset), outputCount);
        offset += WordSize;
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(offset), strobeFlags);
        offset += WordSize;
        // 4DO groups all addresses before all FIFOs, undoing the per-channel pairing WriteClio
        // builds.
        foreach (var address in inputAddresses) {
            BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(offset), address);
            offset += WordSize;
        }
        foreach (var address in outputAddresses) {
            BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(offset), address);
            offset += WordSize;
        }
        foreach (var fifo in inputFifos) {
            WriteFifo(output, ref offset, fifo);
        }
        foreach (var fifo in outputFifos) {
            WriteFifo(output, ref offset, fifo);
        }
        if (randomSeed != ClioDefaultRandomSeed) {
            notes.Add("The CLIO PRNG seed is a 5DO diagnostic extension and has no 4DO field; 4DO will restart its own sequence.");
        }
        return output;
    }

    /// <summary>
    /// C# evaluates arguments left to right, so the four reads fill the fields in payload order.
    /// </summary>
    private static Fifo ReadFifo(StateReader reader) =>
        new(reader.ReadUInt32(), reader.ReadInt32(), reader.ReadUInt32(), reader.ReadInt32());

    /// <summary>
    /// Array twin of the StateWriter overload: same four words, same order, offset advanced by 16.
    /// </summary>
    private static void WriteFifo(byte[] destination, ref int offset, Fifo fifo) {
        BinaryPrimitives.WriteUInt32LittleEndian(destination.AsSpan(offset), fifo.StartAddress);
        offset += WordSize;
        BinaryPrimitives.WriteInt32LittleEndian(destination.AsSpan(offset), fifo.StartLength);
        offset += WordSize;
        BinaryPrimitives.WriteUInt32LittleEndian(destination.AsSpan(offset), fifo.NextAddress);
        offset += WordSize;
        BinaryPrimitives.WriteInt32LittleEndian(destination.AsSpan(offset), fifo.NextLength);
        offset += WordSize;
    }

    private static byte[] BuildQuartz(BraraTecStateSection section, List<string> notes) {
        var reader = new StateReader(section.Payload);
        var bitRate = reader.ReadUInt32();
        var pulseCycle = reader.ReadUInt32();
        var timerClock = reader.ReadUInt32();
        var divider = reader.ReadUInt32();
        var timerControl = reader.ReadUInt32();
        // Version 2 and later store the scaled value; this converts it back to an 8.24 fraction,
        // e.g. 6_250_000 becomes 0x800000. The division truncates. Version 1 values are copied as
        // read.
        if (section.Version >= 2) {
            pulseCycle = (uint)((((ulong)pulseCycle) << 24) / 12_500_000UL);
        }
        var output = new byte[32];
        BinaryPrimitives.WriteUInt32LittleEndian(output, bitRate);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(4), pulseCycle);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(8), timerClock);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(12), divider);
        // Offsets 16, 24 and 28 get fixed values rather than section data, and WriteQuartz does
        // not read them back.
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(16), 15_780);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(20), timerControl);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(24), 263);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(28), 526);
        if (section.Version >= 3) {
            notes.Add("The exact timer-slot accumulator is a 5DO extension and has no 4DO field; 4DO restarts its timer slot from zero.");
        }
        return output;
    }

    /// <summary>
    /// Only the first three words are read; any further payload is ignored.
    /// </summary>
    private static byte[] BuildSport(BraraTecStateSection section) {
        var reader = new StateReader(section.Payload);
        var output = new byte[3 * WordSize];
        BinaryPrimitives.WriteUInt32LittleEndian(output, reader.ReadUInt32());
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(4), reader.ReadUInt32());
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(8), reader.ReadUInt32());
        return output;
    }

    private static byte[] BuildMadam(BraraTecStateSection section, List<string> notes) {
        if (section.Version < 4) {
            throw new NotSupportedException(
                $"4DO export requires a version-4 MADAM section; found {section.Version}.");
        }

        var reader = new StateReader(section.Payload);
        // 8448 register bytes + 64 PLUT bytes + 20 queue bytes + 12 = 8544.
        var output = new byte[MadamRegisterCount * WordSize + MadamPlutCount * 2 +
            MadamLegacyPbusQueueSize + 3 * WordSize];
        var offset = 0;
        for (var index = 0; index < MadamRegisterCount; index++) {
            BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(offset), reader.ReadUInt32());
            offset += WordSize;
        }
        for (var index = 0; index < MadamPlutCount; index++) {
            BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(offset), reader.ReadUInt16());
            offset += 2;
        }
        var pbusQueue = new byte[MadamPbusQueueSize];
        // The full 64-word queue is read to keep the reader in step; only its first 5 words are
        // kept.
        reader.ReadBytes(pbusQueue);
        pbusQueue.AsSpan(0, MadamLegacyPbusQueueSize).CopyTo(output.AsSpan(offset));
        offset += MadamLegacyPbusQueueSize;
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(offset), reader.ReadInt32());
        offset += WordSize;
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(offset), reader.ReadInt32());
        offset += WordSize;
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(offset), reader.ReadUInt32());
        // The timing-extension fields are read only to consume them; none has a 4DO counterpart.
        _ = reader.ReadDouble();
        _ = reader.ReadDouble();
        _ = reader.ReadDouble();
        _ = reader.ReadDouble();
        _ = reader.ReadUInt32();
        _ = reader.ReadUInt64();
        _ = reader.ReadUInt64();
        _ = reader.ReadBoolean();
        notes.Add("MADAM matrix result registers and CEL busy-cycle counters are 5DO timing extensions; 4DO has no fields for them.");
        return output;
    }

    private static byte[] BuildXbus(BraraTecStateSection section, List<string> notes) {
        var reader = new StateReader(section.Payload);
        // Only bytes 0–267 get data; bytes 268–331 stay zero.
        var output = new byte[332];
        output[0] = reader.ReadByte();
        output[1] = reader.ReadByte();
        output[2] = reader.ReadByte();
        output[3] = reader.ReadByte();
        // 5DO stores both cursors before the FIFOs; 4DO puts them around the command FIFO, at 259
        // and 267.
        var commandReadCursor = reader.ReadByte();
        var commandWriteCursor = reader.ReadByte();
        reader.ReadBytes(output.AsSpan(4, XbusStatusFifoSize));
        // The command FIFO lands at 260, one byte past the status FIFO's end, leaving 259 for the
        // read cursor.
        reader.ReadBytes(output.AsSpan(4 + XbusStatusFifoSize + 1, XbusCommandFifoSize));
        output[4 + XbusStatusFifoSize] = commandReadCursor;
        output[4 + XbusStatusFifoSize + 1 + XbusCommandFifoSize] = commandWriteCursor;
        notes.Add("4DO input devices are host-side; attached controller state was not exported.");
        return output;
    }

    /// <summary>
    /// Reverses the bytes of each 4-byte group, so 11 22 33 44 becomes 44 33 22 11; applied twice
    /// it restores the input, and both directions use it. Every caller's destination is 3 MiB or 2
    /// MiB, a multiple of 4. Only the first destination.Length source bytes are read.
    /// </summary>
    private static void CopySwappedWords(ReadOnlySpan<byte> source, Span<byte> destination) {
        if (source.Length < destination.Length) {
            throw new InvalidDataException(
                $"A 4DO memory image is {source.Length} bytes; {destination.Length} were requested.");
        }
        for (var offset = 0; offset < destination.Length; offset += 4) {
            destination[offset] = source[offset + 3];
            destination[offset + 1] = source[offset + 2];
            destination[offset + 2] = source[offset + 1];
            destination[offset + 3] = source[offset];
        }
    }
}
