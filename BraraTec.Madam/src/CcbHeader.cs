namespace BraraTec.Madam;

/// <summary>
/// The decoded header of one cel control block (CCB).
/// </summary>
public struct CcbHeader
{
    /// <summary>
    /// Gets or sets the guest RAM address of this CCB.
    /// </summary>
    public uint Address { get; set; }

    /// <summary>
    /// Gets or sets the decoded control flags from the first CCB word.
    /// </summary>
    public CcbControl Flags { get; set; }

    /// <summary>
    /// Gets or sets the byte address of this CCB's body (its data words),
    /// which follow the header in RAM.
    /// </summary>
    public uint BodyAddress { get; set; }

    /// <summary>
    /// Gets or sets the guest address of the next CCB in the list.
    /// </summary>
    public uint NextCcb { get; set; }

    /// <summary>
    /// Gets or sets the PDAT pointer.
    /// </summary>
    public uint PData { get; set; }

    /// <summary>
    /// Gets or sets the cached PDAT cursor.
    /// </summary>
    public uint PDataCursor { get; set; }

    /// <summary>
    /// Gets or sets the cached PLUT-data pointer.
    /// </summary>
    public uint PlutData { get; set; }

    /// <summary>
    /// Gets or sets the Preamble0 word.
    /// </summary>
    public uint Pre0 { get; set; }

    /// <summary>
    /// Gets or sets the Preamble1 word.
    /// </summary>
    public uint Pre1 { get; set; }

    /// <summary>
    /// Gets or sets the X position.
    /// </summary>
    public int XPosition { get; set; }

    /// <summary>
    /// Gets or sets the Y position.
    /// </summary>
    public int YPosition { get; set; }

    /// <summary>
    /// Gets or sets the horizontal X delta.
    /// </summary>
    public int Hdx { get; set; }

    /// <summary>
    /// Gets or sets the horizontal Y delta.
    /// </summary>
    public int Hdy { get; set; }

    /// <summary>
    /// Gets or sets the vertical X delta.
    /// </summary>
    public int Vdx { get; set; }

    /// <summary>
    /// Gets or sets the vertical Y delta.
    /// </summary>
    public int Vdy { get; set; }

    /// <summary>
    /// Gets or sets the curve second-order X increment (HDDX).
    /// </summary>
    public int Hddx { get; set; }

    /// <summary>
    /// Gets or sets the curve second-order Y increment (HDDY).
    /// </summary>
    public int Hddy { get; set; }

    /// <summary>
    /// Gets or sets the pixel-processing control word.
    /// </summary>
    public uint PixelControl { get; set; }

    /// <summary>
    /// Gets or sets whether the next-CCB selection ends the list.
    /// </summary>
    public bool NextIsLast { get; set; }

    /// <summary>
    /// Gets or sets whether the CCB's PDAT value does not address usable RAM.
    /// </summary>
    public bool PDataInvalid { get; set; }

    /// <summary>
    /// Gets or sets whether the CCB's PLUT-data pointer does not address
    /// usable RAM.
    /// </summary>
    public bool PlutDataInvalid { get; set; }

    /// <summary>
    /// Gets whether the list terminates after this CCB: the LAST flag is set
    /// or the next-CCB selection ends the list.
    /// </summary>
    public readonly bool IsLast => (Flags & CcbControl.Last) != 0 || NextIsLast;

    /// <summary>
    /// Gets whether the SKIP flag is set (the CCB is not drawn).
    /// </summary>
    public readonly bool IsSkipped => (Flags & CcbControl.Skip) != 0;

    /// <summary>
    /// Gets whether the PACKED flag is set (CODED source pixels).
    /// </summary>
    public readonly bool IsPacked => (Flags & CcbControl.Packed) != 0;

    /// <summary>
    /// Gets whether the LOAD_PLUT flag is set (reload the PLUT from PDAT).
    /// </summary>
    public readonly bool LoadsPlut => (Flags & CcbControl.LoadPlut) != 0;

    /// <summary>
    /// Gets the raw selector held in flag bits 8:7.
    /// </summary>
    public readonly uint PixelOverMode => (uint)(Flags & CcbControl.PixelOverMask);

    /// <summary>
    /// Gets the PLUT block offset held in the low nibble of the flags.
    /// </summary>
    public readonly uint PlutOffset => (uint)(Flags & CcbControl.PlutOffsetMask);
}
