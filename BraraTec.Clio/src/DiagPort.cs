using BraraTec.Core;

namespace BraraTec.Clio;

/// <summary>
/// Diagnostic test port communication: toggle bits of the Interrupt Register (channel 3).
/// The Test Transmit Register (channel 2) just connects to the DAC...
/// </summary>
public sealed class DiagPort : IDiagPort
{
	// Stores the feedback bits as a FIFO register
	private ushort _receiveFifo0;
	private ushort _receiveFifo1;

	// Pointers into the FIFO registers, stepping down from [15] to [0] repeatedly...
	private ushort _getPointer;
	private ushort _sendPointer;

	public DiagPort() => Reset(-1);

	public void Reset(int testCode)
	{
		_getPointer = 0x10;
		_sendPointer = 0x10;

		// Generate the test code in the 16-bit registers...
		if (testCode >= 0)
		{
			// Low byte is inverted and 0xA000 is set; e.g. test code 0x12 becomes 0xA0ED.
			testCode ^= 0xFF;
			testCode |= 0xA000;
		}
		else
		{
			// Negative codes, as from the constructor, give an all-zero register.
			testCode = 0x0000;
		}

		// The same test code is stored in the registers..
		_receiveFifo0 = (ushort)testCode;
		_receiveFifo1 = (ushort)testCode;
	}

	public void Send(uint value)		// Host "transmits" data (Write to Error Register)
	{
		if (_getPointer != 0x10)
		{
			_getPointer = 0x10;
			_sendPointer = 0x10;
		}

		_sendPointer--;

		if (_sendPointer == 0)
			_sendPointer = 0x10;
	}

	public uint Get()					// Host "receives" data, i.e. requests DAVDATA interrupt (Read from Interrupt Register)
	{
		// Any pending Send switches direction, so both pointers restart at 0x10.
		if (_sendPointer != 0x10)
		{
			_getPointer = 0x10;
			_sendPointer = 0x10;
		}

		// Return the two bits in the receive FIFO, then step the get pointer...
		int bits = (_receiveFifo0 >> (_getPointer-1) & 0x01) | (_receiveFifo1 >> (_getPointer-1) & 0x01) << 1;
		_getPointer--;

		if (_getPointer == 0)
			_getPointer = 0x10;

		return (uint)bits;
	}
}
