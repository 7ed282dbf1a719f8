using Avalonia.Controls;
using Avalonia.Interactivity;
using Serilog;
using System;
using System.Net.Mail;
using System.Threading.Tasks;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class DonationEmailWindow : Window
{
    public DonationEmailWindow()
    {
        InitializeComponent();
        EmailBox.TextChanged += OnEmailChanged;
        // Focus waits for Opened because the text box can't take focus before the window is shown.
        Opened += (_, _) =>
        {
            EmailBox.Focus();
            EmailBox.SelectAll();
        };
    }

    public DonationEmailWindow(string? email) : this()
    {
        EmailBox.Text = email ?? string.Empty;
    }

    public string? Email { get; private set; }

    /// <summary>
    /// Opens the donation email dialog. Return 'null' if the user cancels, or return
    /// a validated email address if the user confirms.
    /// </summary>
    public static async Task<string?> ShowAsync(Window owner, string? currentEmail)
    {
        ArgumentNullException.ThrowIfNull(owner);
        try
        {
            var dialog = new DonationEmailWindow(currentEmail);
            await dialog.ShowDialog(owner).ConfigureAwait(true);
            return dialog.Email;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Log.Error(exception, "The donation email dialog failed.");
            throw;
        }
    }

    /// <summary>
    /// Validates the email and closes if successful.
    /// If the email is invalid, display an error message and do not close.
    /// </summary>
    /// <param name="sender">The object that triggered the event.</param>
    /// <param name="e">Event arguments.</param>
    private void OnCheck(object? sender, RoutedEventArgs e)
    {
        // Trimming before validation means stray spaces around a pasted address don't cause an
        // error, and the trimmed form is what gets stored.
        var email = EmailBox.Text?.Trim() ?? string.Empty;
        if (!IsValidEmail(email))
        {
            ValidationText.IsVisible = true;
            EmailBox.Focus();
            return;
        }
        // Email is set only on a valid confirm, so Cancel, Escape or closing the window leaves it
        // null.
        Email = email;
        Close();
    }

    /// <summary>
    /// Close the window.
    /// </summary>
    /// <param name="sender">The object that triggered the event.</param>
    /// <param name="e">Event Arguments.</param>
    private void OnCancel(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Clear the validation error.
    /// </summary>
    /// <param name="sender">The object that triggered the event.</param>
    /// <param name="e">Event arguments</param>
    private void OnEmailChanged(object? sender, TextChangedEventArgs e) => ValidationText.IsVisible = false;

    private static bool IsValidEmail(string email)
    {
        // 254 matches the TextBox MaxLength, so pasted or preset text longer than the box allows
        // still fails here.
        if (email.Length is 0 or > 254)
        {
            return false;
        }
        return MailAddress.TryCreate(email, out var address)
            && string.Equals(address.Address, email, StringComparison.OrdinalIgnoreCase);
    }
}
