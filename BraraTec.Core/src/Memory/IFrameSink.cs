namespace BraraTec.Core;

public interface IFrameSink
{
    /// <summary>
    /// Receives the frame built from the VDL chain; OnFrameTrigger fires on every VBL, whether or
    /// not this is called.
    /// </summary>
    void OnFrame(VdlFrame frame);

    /// <summary>
    /// Called on every VBL interrupt, even when the program did not install a VDL chain.
    /// A frontend uses this to publish a black/empty frame so the output is cleared
    /// instead of freezing on the last frame the program displayed.
    /// </summary>
    void OnFrameTrigger()
    {
    }
}
