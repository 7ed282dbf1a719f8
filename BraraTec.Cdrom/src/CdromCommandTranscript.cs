using System.Globalization;
using System.Text;

namespace BraraTec.Cdrom;

/// <summary>
/// One CD-ROM command packet invocation.
/// </summary>
public sealed record CdromCommandEntry(
	long Frame,
	byte Opcode,
	byte[] Command,
	byte[] Status,
	byte Poll,
	byte DriveStatus)
{
	/// <summary>Write a canonical, compact, hash-stable representation.</summary>
	public string ToText()
	{
		var text = new StringBuilder();
		text.Append(CultureInfo.InvariantCulture, $"f={Frame} cmd={Opcode:x2}");
		// Skips the opcode byte already written as cmd, so only the parameters follow. For opcodes
		// 0x01 and params 0x02 0x03, this writes "cmd=01 02 03".
		foreach (var parameter in Command.AsSpan(1))
			text.Append(CultureInfo.InvariantCulture, $" {parameter:x2}");
		text.Append(" status=");
		// Status bytes are written together with no separators, as in "status=0a0b".
		foreach (var value in Status)
			text.Append(CultureInfo.InvariantCulture, $"{value:x2}");
		text.Append(CultureInfo.InvariantCulture, $" poll={Poll:x2} drive={DriveStatus:x2}");
		return text.ToString();
	}
}

/// <summary>
/// Captures real commands through CdromDevice.CommandCompleted.
/// </summary>
public sealed class CdromCommandTranscript
{
	private const uint FnvOffsetBasis = 2166136261;
	private const uint FnvPrime = 16777619;
	private readonly List<CdromCommandEntry> _entries = [];
	private readonly List<byte> _issuedOpcodes = [];
	private readonly List<ulong> _issuedCycles = [];
	private readonly List<uint> _issuedProgramCounters = [];
	private readonly List<long> _issuedInstructions = [];
	private uint _hash = FnvOffsetBasis;
	private uint _issuedHash = FnvOffsetBasis;
	private CdromDevice? _device;
	private int _issuedCount;
	private Action<byte>? _previousOpcodeObserver;
	private Action<byte>? _issuedObserver;
	private Action? _previousCompletedObserver;
	private Action? _completedObserver;

	/// <summary>Captured commands.</summary>
	public IReadOnlyList<CdromCommandEntry> Entries => _entries;
	/// <summary>Captured count.</summary>
	public int Count => _entries.Count;
	/// <summary>All BIOS CD-ROM command-packet writes, independent of the completion history.</summary>
	public int IssuedCount => _issuedCount;
	/// <summary>FNV-1a of every issued command opcode in issue order.</summary>
	public uint IssuedHash => _issuedHash;
	/// <summary>Issued command opcodes in hardware order.</summary>
	public IReadOnlyList<byte> IssuedOpcodes => _issuedOpcodes;
	/// <summary>Emulated cycle at each issued command-register write.</summary>
	public IReadOnlyList<ulong> IssuedCycles => _issuedCycles;
	/// <summary>Active CPU program counter at each command write when the host reports one.</summary>
	public IReadOnlyList<uint> IssuedProgramCounters => _issuedProgramCounters;
	/// <summary>Retired instruction count at each command write when the host reports one.</summary>
	public IReadOnlyList<long> IssuedInstructions => _issuedInstructions;

	/// <summary>Rolling hash: hash = (hash ^ opcode) * 16777619.</summary>
	public uint Hash => _hash;

	/// <summary>Attach to a device's command-completed event.</summary>
	public void Attach(CdromDevice device)
	{
		ArgumentNullException.ThrowIfNull(device);
		_device = device;
		var previousOpcodeObserver = device.CommandOpcodeObserver;
		_previousOpcodeObserver = previousOpcodeObserver;
		// Chains any observer already set so attaching does not silence it; the earlier observer
		// runs first.
		_issuedObserver = opcode =>
		{
			previousOpcodeObserver?.Invoke(opcode);
			CaptureIssued(opcode);
		};
		device.CommandOpcodeObserver = _issuedObserver;
		var previousCompletedObserver = device.CommandCompleted;
		_previousCompletedObserver = previousCompletedObserver;
		_completedObserver = () =>
		{
			previousCompletedObserver?.Invoke();
			Capture();
		};
		device.CommandCompleted = _completedObserver;
	}
	/// <summary>Detach from the device.</summary>
	public void Detach()
	{
		// Restore only if our delegate is still installed; if something chained after us,
		// overwriting would drop its observer, so the chain is left as is.
		if (_device is not null && _completedObserver is not null && ReferenceEquals(_device.CommandCompleted, _completedObserver))
			_device.CommandCompleted = _previousCompletedObserver;
		if (_device is not null && _issuedObserver is not null && ReferenceEquals(_device.CommandOpcodeObserver, _issuedObserver))
			_device.CommandOpcodeObserver = _previousOpcodeObserver;
		_device = null;
		_issuedObserver = null;
		_previousOpcodeObserver = null;
		_completedObserver = null;
		_previousCompletedObserver = null;
	}
	/// <summary>Clear history and hash.</summary>
	public void Clear()
	{
		_entries.Clear();
		_issuedOpcodes.Clear();
		_issuedCycles.Clear();
		_issuedProgramCounters.Clear();
		_issuedInstructions.Clear();
		_hash = FnvOffsetBasis;
		_issuedHash = FnvOffsetBasis;
		_issuedCount = 0;
	}

	/// <summary>Render as text: one line per entry ending with newline.</summary>
	public string ToText()
	{
		// An empty log gives an empty string rather than a lone newline.
		if (_entries.Count == 0) return string.Empty;
		var text = new StringBuilder();
		foreach (var entry in _entries)
			text.AppendLine(entry.ToText());
		return text.ToString();
	}

	private void CaptureIssued(byte opcode)
	{
		if (_device is null) return;
		_issuedOpcodes.Add(opcode);
		_issuedCycles.Add(_device.Cycles);
		// Hosts without a program counter or instruction provider record 0, so the issued lists
		// stay the same length as the opcode list.
		_issuedProgramCounters.Add(_device.ProgramCounterProvider?.Invoke() ?? 0U);
		_issuedInstructions.Add(_device.InstructionCountProvider?.Invoke() ?? 0L);
		_issuedCount++;
		// 32-bit FNV-1a step; the multiply wraps modulo 2^32 because the default context is
		// unchecked.
		_issuedHash = (_issuedHash ^ opcode) * FnvPrime;
	}

	private void Capture()
	{
		// Completions that arrive after Detach are ignored, so the entries stop growing once
		// detached.
		if (_device is null) return;
		// Frame is -1 when the host supplies no frame provider. Opcode is taken from the first
		// command byte, which throws if the command buffer is empty.
		var entry = new CdromCommandEntry(_device.FrameProvider?.Invoke() ?? -1,
			_device.CommandBytes[0], _device.CommandBytes.ToArray(), _device.StatusBytes.ToArray(),
			_device.Poll, _device.DriveStatus);
		_entries.Add(entry);
		_hash = (_hash ^ entry.Opcode) * FnvPrime;
	}
}
