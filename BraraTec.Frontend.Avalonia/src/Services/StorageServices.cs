/*
 * Opens the window's platform open and save pickers and converts the chosen item into a local
 * file-system path. Both pickers start in the given directory only when it exists on disk,
 * resolving it through the storage provider; otherwise the platform picks the start location. A
 * cancelled dialog, or an item that has no local path, yields null.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace BraraTec.Frontend.Avalonia;

/// <summary>File pickers of a window that hand back local paths (null when cancelled or not a local file).</summary>
internal static class StorageServices
{
    public static async Task<string?> PickFileAsync(TopLevel topLevel, string title, string? directory, IReadOnlyList<FilePickerFileType> filters)
    {
        ArgumentNullException.ThrowIfNull(topLevel);
        var storage = topLevel.StorageProvider;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = filters,
            SuggestedStartLocation = await FolderAsync(storage, directory).ConfigureAwait(true),
        }).ConfigureAwait(true);
        // AllowMultiple is false, so the first entry is the user's choice, and an empty list means
        // the dialog was cancelled.
        return files.Count == 0 ? null : files[0].TryGetLocalPath();
    }

    public static async Task<string?> SaveFileAsync(TopLevel topLevel, string title, string? directory, string? suggestedFileName, IReadOnlyList<FilePickerFileType> filters)
    {
        ArgumentNullException.ThrowIfNull(topLevel);
        var storage = topLevel.StorageProvider;
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedFileName,
            FileTypeChoices = filters,
            SuggestedStartLocation = await FolderAsync(storage, directory).ConfigureAwait(true),
        }).ConfigureAwait(true);
        // The save picker gives null when cancelled, which passes straight through as a null path.
        return file?.TryGetLocalPath();
    }

    private static async Task<IStorageFolder?> FolderAsync(IStorageProvider storage, string? directory) =>
        string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)
            ? null
            : await storage.TryGetFolderFromPathAsync(directory).ConfigureAwait(true);
}
