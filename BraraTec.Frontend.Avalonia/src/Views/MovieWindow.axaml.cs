/*
 * Builds the rows of a movie timeline. Each row keeps a frame index and the Player 1 controller
 * state, and precomputes their display text once in the constructor, so the read-only properties
 * never change afterwards.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using BraraTec.Frontend.Avalonia.ViewModels;
using BraraTec.Host.Netplay;
using BraraTec.Input;
using BraraTec.Machine;
using BraraTec.Tas;

namespace BraraTec.Frontend.Avalonia.Views;

/// <summary>One row in the movie timeline list.</summary>
public sealed class MovieFrameRow
{
    public MovieFrameRow(int index, ControllerState player1)
    {
        this.Index = index;
        this.Player1 = player1;
        // The invariant culture keeps the frame number's text the same whatever the user's locale
        // is.
        this.FrameText = index.ToString(CultureInfo.InvariantCulture);
        // A state with no pressed buttons gets a fixed placeholder caption instead of the
        // decoder's formatted button list.
        this.Caption = player1.IsPressed ? PbusDecoder.FormatButtons(player1) : "(no buttons)";
    }

    /// <summary>Frame index.</summary>
    public int Index { get; }

    /// <summary>Raw Player 1 controller state.</summary>
    public ControllerState Player1 { get; }

    public string FrameText { get; }
    public string Caption { get; }
}
