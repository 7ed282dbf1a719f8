/*
 * Disposable contract for sending packets from spans and polling received packets into caller
 * buffers.
 */
namespace BraraTec.Host.Netplay;

public interface INetplayTransport : IDisposable
{
    bool HasRemote { get; }
    void Send(ReadOnlySpan<byte> packet);
    bool TryReceive(Span<byte> destination, out int length);
}
