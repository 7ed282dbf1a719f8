using BraraTec.Frontend.Avalonia;
using BraraTec.Input;
using Xunit;

namespace BraraTec.Tests.Gui;

public sealed class RuntimePolicyTests
{
    [Fact]
    public void EscapeQuit_QuitsOnlyOnASecondPressWhilePaused()
    {
        var policy = new EscapeQuitPolicy();
        Assert.False(policy.ShouldQuit(running: true));   // first press: pause and arm
        Assert.True(policy.ShouldQuit(running: false));   // second press while paused: quit

        policy.Disarm();                                  // e.g. the game was resumed
        Assert.False(policy.ShouldQuit(running: false));
    }

    [Fact]
    public void FocusPause_ResumesOnlyAGameItPausedItself()
    {
        var policy = new FocusPausePolicy();
        Assert.True(policy.OnDeactivated(pauseOnFocusLoss: true, running: true));
        Assert.False(policy.OnDeactivated(pauseOnFocusLoss: true, running: false));
        Assert.True(policy.OnActivated(running: false));

        Assert.False(policy.OnDeactivated(pauseOnFocusLoss: false, running: true));
        Assert.False(policy.OnActivated(running: true));

        Assert.True(policy.OnDeactivated(pauseOnFocusLoss: true, running: true));
        policy.Clear();                                   // the user paused or resumed meanwhile
        Assert.False(policy.OnActivated(running: false));
    }

    [Fact]
    public void HotkeyRouter_ResolvesTheProfileBindingIgnoringCase()
    {
        var profile = InputProfile.CreateDefault();
        Assert.Equal(HotkeyAction.SaveState, HotkeyRouter.Resolve(profile, "f5"));
        Assert.Equal(HotkeyAction.SlotNext, HotkeyRouter.Resolve(profile, "F7"));
        Assert.Equal(HotkeyAction.None, HotkeyRouter.Resolve(profile, "Z"));
    }
}
