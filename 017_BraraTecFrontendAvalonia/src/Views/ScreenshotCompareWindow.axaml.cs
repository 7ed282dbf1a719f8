using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using BraraTec.Host;
namespace BraraTec.Frontend.Avalonia.Views;

/// <summary>Shows two screenshots side by side for comparison.</summary>
public class ScreenshotCompareWindow : Window
{
    private Bitmap? _left;
    private Bitmap? _right;

    internal global::Avalonia.Controls.Image LeftImage = null!;
    internal global::Avalonia.Controls.TextBlock LeftCaption = null!;
    internal global::Avalonia.Controls.Image RightImage = null!;
    internal global::Avalonia.Controls.TextBlock RightCaption = null!;
    internal global::Avalonia.Controls.TextBlock StatusText = null!;

    public ScreenshotCompareWindow()
    {
        InitializeComponent();
        StatusText.Text = "Select two screenshots in the gallery to compare them.";
        Closed += (_, _) => DisposeImages();
    }

    public ScreenshotCompareWindow(ScreenshotEntry left, ScreenshotEntry right) : this()
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        _left = Load(left);
        _right = Load(right);
        LeftImage.Source = _left;
        RightImage.Source = _right;
        LeftCaption.Text = left.Caption;
        RightCaption.Text = right.Caption;
        StatusText.Text = "Compare the two captures. Close the window to return to the gallery.";
    }

    private static Bitmap? Load(ScreenshotEntry entry)
    {
        try
        {
            using var file = System.IO.File.OpenRead(entry.Path);
            return Bitmap.DecodeToWidth(file, 1600, BitmapInterpolationMode.HighQuality);
        }
        catch (Exception exception) when (exception is System.IO.IOException or System.UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Serilog.Log.Debug(exception, "Screenshot {Path} could not be decoded for comparison.", entry.Path);
            return null;
        }
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();

    private void DisposeImages()
    {
        _left?.Dispose();
        _right?.Dispose();
        _left = null;
        _right = null;
    }

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.2.1.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
        var __nameScope = this.FindNameScope();
        LeftImage = __nameScope?.Find<global::Avalonia.Controls.Image>("LeftImage")!;
        LeftCaption = __nameScope?.Find<global::Avalonia.Controls.TextBlock>("LeftCaption")!;
        RightImage = __nameScope?.Find<global::Avalonia.Controls.Image>("RightImage")!;
        RightCaption = __nameScope?.Find<global::Avalonia.Controls.TextBlock>("RightCaption")!;
        StatusText = __nameScope?.Find<global::Avalonia.Controls.TextBlock>("StatusText")!;
    }
}
