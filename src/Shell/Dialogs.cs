using System;
using System.Threading;
using System.Threading.Tasks;

using FenlaTor.Core;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace FenlaTor.Shell
{
    /// <summary>
    /// The operator's prompts as themed ContentDialogs, so they carry the app's dark
    /// theme instead of system message boxes. One dialog is live at a time: a second
    /// prompt waits its turn rather than throwing on the already shown ContentDialog.
    /// </summary>
    internal static class Dialogs
    {
        /// <summary>
        /// One permit: a prompt waits here until the live dialog closes, since only one
        /// ContentDialog may be open at a time.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new(1, 1);

        public static async Task<bool> ConfirmAsync(
            XamlRoot root, string title, string message, string confirmLabel, bool danger, string cancelLabel = "Cancel")
        {
            // Without a visual root, false is returned straight away, the same as a cancel.
            if (root is null) return false;

            await Gate.WaitAsync();
            try
            {
                ContentDialog dialog = new()
                {
                    XamlRoot = root,
                    // Pin the dialog to the app's own dark theme.
                    RequestedTheme = ElementTheme.Dark,
                    Title = Trim(title, 120),
                    Content = Body(message),
                    PrimaryButtonText = Trim(confirmLabel, 40),
                    CloseButtonText = Trim(cancelLabel, 40),
                    DefaultButton = danger ? ContentDialogButton.Close : ContentDialogButton.Primary,
                };
                // Only the primary button confirms; closing by Escape or the close button gives
                // false.
                return await dialog.ShowAsync() == ContentDialogResult.Primary;
            }
            catch (Exception e)
            {
                // A confirm that throws is logged, so it does not look identical to one
                // the operator cancelled.
                Log.Write("Confirm dialog failed: " + e.GetType().Name);
                return false;
            }
            finally
            {
                // Release is in finally so a thrown dialog never leaves later prompts blocked.
                Gate.Release();
            }
        }

        public static async Task AlertAsync(XamlRoot root, string title, string message, bool error)
        {
            // Without a visual root there is nothing to host the dialog on.
            if (root is null) return;

            await Gate.WaitAsync();
            try
            {
                ContentDialog dialog = new()
                {
                    XamlRoot = root,
                    RequestedTheme = ElementTheme.Dark,
                    Title = Trim(title, 120),
                    Content = Body(message),
                    CloseButtonText = "OK",
                    DefaultButton = ContentDialogButton.Close,
                };
                await dialog.ShowAsync();
            }
            catch (Exception e)
            {
                // The error flag only shapes the log line; the dialog looks the same either way.
                Log.Write("Alert failed (" + (error ? "error" : "info") + "): " + e.GetType().Name);
            }
            finally
            {
                Gate.Release();
            }
        }

        private static Microsoft.UI.Xaml.Controls.TextBlock Body(string message) => new()
        {
            Text = Trim(message, 2000),
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
        };

        /// <summary>
        /// Text past max characters is cut and an ellipsis added, so the result may be max + 1
        /// characters long.
        /// </summary>
        private static string Trim(string s, int max) => s.Length <= max ? s : string.Concat(s.AsSpan(0, max), "…");
    }
}
