/*
 * Models a sixteen-slot bus controller in which a select register picks a slot, and poll, command,
 * status and data accesses go to the device attached there. Slot 0x0f, which Attach never fills,
 * is served by a built-in controller that gathers seven command bytes and answers command 0x83
 * with a twelve-byte status reply. FIQs reach the interrupt sink when a device reports one
 * pending, or when a ready bit in _pollDevice meets its enable bit in _poll. OperaSemantics
 * changes how several registers behave. Save and Load use one field order, so devices must be
 * attached before Load.
 */
using System;
using BraraTec.Core;

namespace BraraTec.Xbus;

public sealed class Xbus : IClioXbus, IStateSection
{
    public const int DeviceCount = 16;
    public const int BuiltInDevice = 0x0f;

    private IInterruptSink? _interrupts;
    private byte _select;
    private byte _selectHigh;
    private byte _poll;
    /// <summary>
    /// Upper nibble holds ready bits for the built-in controller (0x10 status, 0x20 data); the FIQ
    /// check and the Opera poll read merge it with _poll.
    /// </summary>
    private byte _pollDevice;
    /// <summary>
    /// Count of unread status bytes; the reply always starts at index 0.
    /// </summary>
    private byte _statusLength;
    private byte _commandPointer;

    private readonly IXbusDevice?[] _devices = new IXbusDevice?[DeviceCount];
    private readonly byte[] _statusFifo = new byte[255];
    /// <summary>
    /// Seven bytes, so every seventh command write runs ExecuteBuiltInCommand.
    /// </summary>
    private readonly byte[] _commandFifo = new byte[7];

    public Xbus() => Reset();

    public bool OperaSemantics { get; set; }
    public Action<uint>? MediaAccess { get; set; }
    public Action<byte>? FiqTrace { get; set; }

    public IInterruptSink? Interrupts
    {
        get => _interrupts;
        set => _interrupts = value;
    }

    public int SelectedDevice => _select;
    /// <summary>
    /// Keeps only bit 7 of the high nibble: SetSelect(0x8f) gives 0x8f, while SetSelect(0x4f) gives
    /// 0x0f.
    /// </summary>
    public uint SelectedDeviceAddress => (uint)((_selectHigh & 0x80) | _select);
    public uint Id => 8;
    public bool FiqPending => DeviceFiqPending() || (_select == BuiltInDevice && PollFiqPending());
    private const byte PollStatusMask = 0x01;
    private const byte PollDataMask = 0x02;
    private const byte PollStatus = 0x10;
    private const byte PollData = 0x20;

    /// <summary>
    /// Device FIQs are checked before the built-in poll, and at most one FIQ is raised per tick.
    /// </summary>
    public void RaiseTickFiq()
    {
        if (DeviceFiqPending())
        {
            RaiseFiq(1);
        }
        else if (_select == BuiltInDevice && PollFiqPending())
        {
            RaiseFiq(2);
        }
    }

    private bool DeviceFiqPending()
    {
        for (int index = 0; index < DeviceCount; index++)
        {
            if (_devices[index]?.FiqPending == true)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The source number reaches only FiqTrace; the sink always gets the same arguments.
    /// </summary>
    private void RaiseFiq(byte source)
    {
        FiqTrace?.Invoke(source);
        _interrupts?.GenerateFiq(4, 0);
    }

    public ushort Version => 1;

    /// <summary>
    /// Fills the first free slot from 0 to 14 and returns its index, or -1 when all fifteen are
    /// taken; attaching the same device twice uses two slots.
    /// </summary>
    public int Attach(IXbusDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        for (int index = 0; index < BuiltInDevice; index++)
        {
            if (_devices[index] != null)
            {
                continue;
            }
            _devices[index] = device;
            device.Initialize();
            return index;
        }
        return -1;
    }

    /// <summary>
    /// Unlike Reset, this leaves the devices alone and sets _poll to 0 rather than 0x0f.
    /// </summary>
    public void ResetController()
    {
        _select = 0;
        _selectHigh = 0;
        _poll = 0;
        _pollDevice = 0;
        _statusLength = 0;
        _commandPointer = 0;
        Array.Clear(_statusFifo);
        Array.Clear(_commandFifo);
    }

    public void Reset()
    {
        _select = 0;
        _selectHigh = 0;
        _poll = 0x0f;
        _pollDevice = 0;
        _statusLength = 0;
        _commandPointer = 0;
        Array.Clear(_statusFifo);
        Array.Clear(_commandFifo);
        for (int index = 0; index < DeviceCount; index++)
        {
            _devices[index]?.Reset();
        }
    }

    public void SetSelect(uint value)
    {
        // Low nibble picks the slot; the high nibble is kept for SelectedDeviceAddress and the
        // GetPoll mask.
        _select = (byte)(value & 0x0f);
        _selectHigh = (byte)(value & 0xf0);
    }

    public void SetPoll(uint value)
    {
        if (_select == BuiltInDevice)
        {
            // Under Opera, bit 0x08 clears the FIFOs and only bits 0 to 2 are stored, so writing
            // enables can raise an FIQ at once; otherwise bits 0 to 3 are stored. The upper nibble
            // of _poll is kept in both cases.
            if (OperaSemantics)
            {
                if ((value & 0x08) != 0) ClearBuiltInFifos();
                if ((value & 0x80) != 0) _pollDevice = (byte)(_pollDevice & 0x7f);
                _poll = (byte)((_poll & 0xf0) | (value & 0x07));
                if (PollFiqPending()) RaiseFiq(5);
            }
            else
            {
                _poll = (byte)((_poll & 0xf0) | (value & 0x0f));
            }
        }
        // Runs after the built-in handling, so a device in the selected slot also sees the write.
        IXbusDevice? device = GetSelectedDevice();
        if (device == null)
        {
            return;
        }

        LatchMediaAccess(device);
        device.SetPoll(value);
        if (device.FiqPending) RaiseFiq(4);
    }

    private void ClearBuiltInFifos()
    {
        _statusLength = 0;
        _commandPointer = 0;
        Array.Clear(_statusFifo);
        Array.Clear(_commandFifo);
        // Clearing both ready bits stops a stale FIQ after the FIFOs are emptied.
        _pollDevice = (byte)(_pollDevice & ~(PollStatus | PollData));
    }

    private bool PollFiqPending()
    {
        // An FIQ is pending when a ready bit and its enable are both set: 0x10 with 0x01, 0x20
        // with 0x02, or 0x40 with 0x04. For example, _poll 0x01 and _pollDevice 0x10 give 0x11,
        // which is pending.
        byte poll = (byte)(_poll | (_pollDevice & 0xf0));
        return ((poll & (PollStatus | PollStatusMask)) == (PollStatus | PollStatusMask))
            || ((poll & (PollData | PollDataMask)) == (PollData | PollDataMask))
            || ((poll & (0x40 | 0x04)) == (0x40 | 0x04));
    }

    private void LatchMediaAccess(IXbusDevice device)
    {
        if (OperaSemantics && device != null && device.HasMediaAccess)
        {
            MediaAccess?.Invoke(SelectedDeviceAddress);
        }
    }

    public void SetCommandFifo(uint value)
    {
        IXbusDevice? device = GetSelectedDevice();
        if (device != null)
        {
            LatchMediaAccess(device);
            device.SetCommand((byte)value);
            if (device.FiqPending) RaiseFiq(4);
            return;
        }
        // Command bytes for an empty slot other than 0x0f are dropped.
        if (_select != BuiltInDevice)
        {
            return;
        }

        if (_commandPointer < _commandFifo.Length)
        {
            _commandFifo[_commandPointer] = (byte)value;
            _commandPointer++;
        }
        // After the seventh byte the command runs and the pointer restarts. A first byte other
        // than 0x83 is discarded without a reply.
        if (_commandPointer >= _commandFifo.Length)
        {
            ExecuteBuiltInCommand();
            _commandPointer = 0;
        }
    }

    public void SetDataFifo(uint value) => GetSelectedDevice()?.SetData(value);

    public uint GetResult() => GetSelectedDevice()?.GetReserved() ?? 0;

    public uint GetPoll()
    {
        uint poll;
        if (_select == BuiltInDevice)
        {
            // Empty slots read as 0x30. Without Opera, address bit 7 masks the result to its low
            // nibble, so 0x35 reads as 0x05.
            poll = OperaSemantics ? (uint)(_poll | (_pollDevice & 0xf0)) : _poll;
        }
        else
        {
            poll = GetSelectedDevice()?.GetPoll() ?? 0x30;
        }
        if (!OperaSemantics && (_selectHigh & 0x80) != 0)
        {
            poll &= 0x0f;
        }
        return poll;
    }

    public uint GetStatusFifo()
    {
        IXbusDevice? device = GetSelectedDevice();
        if (device != null)
        {
            return device.GetStatus();
        }
        if (_select != BuiltInDevice || _statusLength == 0)
        {
            return 0;
        }

        // Pops from the front and shifts the remaining bytes down. With a twelve-byte reply, the
        // twelfth read brings the length to 0 and clears the status ready bit.
        byte value = _statusFifo[0];
        _statusLength--;
        if (_statusLength > 0)
        {
            Array.Copy(_statusFifo, 1, _statusFifo, 0, _statusLength);
        }
        else
        {
            _pollDevice &= unchecked((byte)~PollStatus);
        }
        return value;
    }

    public uint GetDataFifo() => GetSelectedDevice()?.GetData() ?? 0;

    public void Save(IStateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        writer.WriteByte(_select);
        writer.WriteByte(_selectHigh);
        writer.WriteByte(_poll);
        writer.WriteByte(_pollDevice);
        writer.WriteByte(_statusLength);
        writer.WriteByte(_commandPointer);
        writer.WriteBytes(_statusFifo);
        writer.WriteBytes(_commandFifo);

        // A presence flag comes before each device's state, and Load reads them in the same order.
        for (int index = 0; index < DeviceCount; index++)
        {
            writer.WriteBoolean(_devices[index] != null);
            _devices[index]?.SaveState(writer);
        }
    }

    public void Load(IStateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        _select = reader.ReadByte();
        _selectHigh = reader.ReadByte();
        _poll = reader.ReadByte();
        _pollDevice = reader.ReadByte();
        _statusLength = reader.ReadByte();
        _commandPointer = reader.ReadByte();
        reader.ReadBytes(_statusFifo);
        reader.ReadBytes(_commandFifo);

        for (int index = 0; index < DeviceCount; index++)
        {
            bool present = reader.ReadBoolean();
            if (!present)
            {
                continue;
            }
            // Loading fails if the saved state holds a device for a slot with nothing attached. An
            // attached device whose flag is false keeps its current state.
            IXbusDevice? device = _devices[index] ?? throw new InvalidStateException(
                $"XBUS state contains device slot {index}, but no device is attached.");
            device.LoadState(reader);
        }
    }

    private IXbusDevice? GetSelectedDevice()
        => _select < DeviceCount ? _devices[_select] : null;

    private void ExecuteBuiltInCommand()
    {
        if (_commandFifo[0] != 0x83)
        {
            return;
        }

        // Both modes build a twelve-byte reply starting with 0x83; Opera zeroes the buffer first,
        // and index 2 holds the slot count of 16.
        _statusLength = 12;
        if (OperaSemantics)
        {
            Array.Clear(_statusFifo);
            _statusFifo[0] = 0x83;
            _statusFifo[2] = DeviceCount;
            _statusFifo[4] = 0x01;
            _statusFifo[11] = 0xe1;
        }
        else
        {
            _statusFifo[0] = 0x83;
            for (int index = 1; index < 12; index++)
            {
                _statusFifo[index] = 1;
            }
        }
        _pollDevice |= PollStatus;
        // Without Opera, only the status and data pairs are checked; the 0x40/0x04 pair is not.
        if (OperaSemantics)
        {
            if (PollFiqPending()) RaiseFiq(3);
        }
        else if (((_pollDevice & PollStatus) != 0 && (_poll & PollStatusMask) != 0)
            || ((_pollDevice & PollData) != 0 && (_poll & PollDataMask) != 0))
        {
            RaiseFiq(3);
        }
    }
}
