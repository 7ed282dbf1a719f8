/*
 * Tests SaveSlotsWindow with a machine that has run three frames of the red-frame ROM.
 * SaveCurrentButton calls the save callback, which writes the machine into the index the window
 * passes in. The first row of the slot list must then show that slot's number, name, frame count,
 * time and path. The slot folder is deleted in the finally block.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using BraraTec.Frontend.Avalonia.Views;
using BraraTec.Host;
using BraraTec.Machine;
using Xunit;

namespace BraraTec.Tests.Gui;

public sealed class SaveSlotsWindowTests
{
    [Fact]
    public void SaveCurrentFillsTheSlotRowWithItsNameFramesTimeAndPath()
    {
        var folder = Directory.CreateTempSubdirectory("brara-slots-").FullName;
        var machine = new BraraTecMachine();
        machine.LoadBios(TestRom.Build(TestRom.RedFrame));
        machine.RunFrames(3);
        var slots = new SaveStateSlotManager(folder, 4);
        try
        {
            var (row, slot) = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(SaveSlotsWindowTests).Assembly).Dispatch(() =>
            {
                // Only the save callback does anything; it saves the machine under "GAME01" with
                // the name "Red", and the other two callbacks ignore their argument.
                var window = new SaveSlotsWindow(slots, index => slots.Save(machine, "GAME01", "Red", index, null), _ => { }, _ => { });
                window.Show();
                window.FindControl<Button>("SaveCurrentButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // Without this layout pass the list would not have created the container that
                // ContainerFromIndex(0) needs.
                window.UpdateLayout();
                var list = window.FindControl<ListBox>("SlotList")!;
                var texts = list.ContainerFromIndex(0)!.GetVisualDescendants().OfType<TextBlock>().Select(text => text.Text).ToList();
                window.Close();
                return (texts, slots.GetInfo(0));
            }, CancellationToken.None).GetAwaiter().GetResult();
            // Index 0 shows as "1", the frame count "3" comes from RunFrames(3), and the time and
            // path must match what GetInfo reports for that slot.
            Assert.Equal(["1", "Red", "3", slot.DisplaySavedAt, slot.StatePath], row);
            // Stops the time comparison from passing just because both values are empty.
            Assert.NotEqual(string.Empty, slot.DisplaySavedAt);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
