/*
 * Translates the literal texts shown by a tree of Avalonia controls through
 * Localizer.TranslateText: window titles, text blocks, placeholders, string content and headers,
 * and string tooltips. Apply walks the logical tree and passes each control to LocalizeControl,
 * and every text goes through Translate. Translate keeps, per object and property, the source text
 * and the last translated text in a weak table. Properties with a binding, empty texts and
 * non-string content are skipped. Because the source text is remembered, calling Apply again
 * translates from it rather than translating a translation.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.LogicalTree;
using BraraTec.Localization;

namespace BraraTec.Frontend.Avalonia.Localization;

internal static class UiLocalizer
{
    /// <summary>
    /// ConditionalWeakTable keys do not keep controls alive, so entries disappear along with their
    /// controls.
    /// </summary>
    private static readonly ConditionalWeakTable<AvaloniaObject, Dictionary<AvaloniaProperty, LocalizedValue>> Originals = new();
    internal static void Apply(ILogical root)
    {
        ArgumentNullException.ThrowIfNull(root);
        var stack = new Stack<ILogical>();
        stack.Push(root);
        // An explicit stack gives a depth-first walk without recursion; a node's children are
        // pushed only after the node itself is localized.
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            if (node is Control control)
                LocalizeControl(control);
            foreach (var child in node.GetLogicalChildren())
                stack.Push(child);
        }
    }

    private static void LocalizeControl(Control control)
    {
        switch (control)
        {
            case Window window:
                SetText(window, Window.TitleProperty, window.Title, value => window.Title = value);
                break;
            case TextBlock block:
                SetText(block, TextBlock.TextProperty, block.Text, value => block.Text = value);
                break;
            case TextBox box:
                SetText(box, TextBox.PlaceholderTextProperty, box.PlaceholderText, value => box.PlaceholderText = value);
                break;
        }
        // These are separate ifs, not switch cases, so one control can have both its own text and
        // its content or header translated.
        if (control is ContentControl contentControl)
            SetObjectText(contentControl, ContentControl.ContentProperty, contentControl.Content, value => contentControl.Content = value);
        if (control is HeaderedContentControl headeredContent)
            SetObjectText(headeredContent, HeaderedContentControl.HeaderProperty, headeredContent.Header, value => headeredContent.Header = value);
        if (control is HeaderedItemsControl headeredItems)
            SetObjectText(headeredItems, HeaderedItemsControl.HeaderProperty, headeredItems.Header, value => headeredItems.Header = value);
        if (control is MenuItem menuItem)
            SetObjectText(menuItem, HeaderedItemsControl.HeaderProperty, menuItem.Header, value => menuItem.Header = value);
        // Tooltips are attached properties, so every control is checked regardless of its type.
        if (ToolTip.GetTip(control) is string tip && BindingOperations.GetBindingExpressionBase(control, ToolTip.TipProperty) is null)
        {
            var translatedTip = Translate(control, ToolTip.TipProperty, tip);
            if (!string.Equals(translatedTip, tip, StringComparison.Ordinal))
                ToolTip.SetTip(control, translatedTip);
        }
    }

    private static void SetText(AvaloniaObject target, AvaloniaProperty<string?> property, string? current, Action<string> setter)
    {
        // A bound value is left alone so the binding stays the owner of the property.
        if (string.IsNullOrEmpty(current) || BindingOperations.GetBindingExpressionBase(target, property) is not null)
            return;
        var translated = Translate(target, property, current);
        // The setter runs only when the text changes, avoiding needless property writes.
        if (!string.Equals(translated, current, StringComparison.Ordinal))
            setter(translated);
    }

    private static void SetObjectText(AvaloniaObject target, AvaloniaProperty property, object? current, Action<object?> setter)
    {
        if (current is not string text || text.Length == 0 || BindingOperations.GetBindingExpressionBase(target, property) is not null)
            return;
        var translated = Translate(target, property, text);
        if (!string.Equals(translated, text, StringComparison.Ordinal))
            setter(translated);
    }

    private static string Translate(AvaloniaObject target, AvaloniaProperty property, string current)
    {
        var properties = Originals.GetOrCreateValue(target);
        if (!properties.TryGetValue(property, out var entry))
        {
            entry = new LocalizedValue(current);
            properties.Add(property, entry);
        }
        else if (!string.Equals(current, entry.Original, StringComparison.Ordinal) &&
            !string.Equals(current, entry.Applied, StringComparison.Ordinal))
        {
            // A value matching neither the remembered source nor the last applied text was set
            // elsewhere, so it becomes the new source. For example, with source Open and applied
            // Öffnen, a current value of Öffnen translates Open again, while a current value of
            // Save makes Save the source.
            entry.Original = current;
        }
        // Translation always starts from Original, never from the text currently displayed.
        entry.Applied = Localizer.TranslateText(entry.Original);
        return entry.Applied;
    }

    private sealed class LocalizedValue
    {
        public LocalizedValue(string original)
        {
            Original = original;
            Applied = original;
        }
        public string Original { get; set; }
        public string Applied { get; set; }
    }
}
