/*
 * Shows a modal password prompt for an encrypted package and tests each entered password against
 * the package bytes before the dialog may close. The Open handler passes the raw content to
 * SsisEncryptedPackageReader.Read. Only a successful decryption stores a result carrying the
 * password and decrypted content; a failure cancels the click and leaves the dialog up. The method
 * hands back that result only when the dialog ends on its primary button.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using DtsxParser;
using DtsxParser.Models;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Pygmy.Win.Packages;
using Pygmy.Win.Profiling;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Pygmy.Win
{
public sealed partial class MainWindow : Window
{
    private async Task<PackagePasswordDialogResult?> ShowPackagePasswordDialogAsync(byte[] content, string filePath)
    {
        var passwordBox = new PasswordBox
        {
            Header = "Password",
            MinWidth = 360
        };
        // One shared message block, hidden until the first failed attempt, so each failure
        // overwrites the previous reason.
        var validationMessage = new TextBlock
        {
            Foreground = new SolidColorBrush(Colors.Firebrick),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };
        // WinUI 3 content dialogs need a XamlRoot to know which window to appear in, so it is
        // taken from the main grid.
        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = "Package password",
            PrimaryButtonText = "Open",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };
        var panel = new StackPanel
        {
            Spacing = 12
        };
        panel.Children.Add(new TextBlock
        {
            Text = "Enter the password to open " + Path.GetFileName(filePath) + ".",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(passwordBox);
        panel.Children.Add(validationMessage);
        dialog.Content = panel;
        // Captured by the click handler and stays null unless some password decrypts the package.
        PackagePasswordDialogResult? result = null;
        // Focus is moved on Opened, so typing goes straight to the password box.
        dialog.Opened += delegate {
            passwordBox.Focus(FocusState.Programmatic);
        };
        // An empty password, or one that does not decrypt the package, keeps the dialog open with
        // the reason; a decrypting one becomes the result.
        dialog.PrimaryButtonClick += delegate (ContentDialog sender, ContentDialogButtonClickEventArgs args) {
            if (string.IsNullOrWhiteSpace(passwordBox.Password))
            {
                validationMessage.Text = "Enter a password before you continue.";
                validationMessage.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }

            var readResult = SsisEncryptedPackageReader.Read(content, passwordBox.Password);
            if (readResult.Status != EncryptedPackageReadStatus.Decrypted)
            {
                // A generic wrong-password message is shown when the reader reports failure
                // without its own text.
                validationMessage.Text = readResult.ErrorMessage ?? "The password is incorrect. Try again with a different password.";
                validationMessage.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }

            result = new PackagePasswordDialogResult(passwordBox.Password, readResult.Content, null);
        };
        var dialogResult = await dialog.ShowAsync();
        // Cancel, Escape or any non-primary close returns null, even if a result was set.
        return dialogResult == ContentDialogResult.Primary ? result : null;
    }

    /// <summary>
    /// Sequential layout fixes the field order as X then Y, as marshaling to native code expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;

        public int Y;
    }
}
}
