using Windows.UI.ViewManagement;

using UIElementType = Windows.UI.ViewManagement.UIElementType;

namespace FenlaTor.Shell
{
    /// <summary>
    /// The system colours a high-contrast user has chosen, read from the OS so the
    /// renderer's painted surfaces, focus rings, and status colours honour the theme
    /// instead of whatever the page baked in. Off when the user has not asked for it.
    /// </summary>
    internal static class Contrast
    {
        /// <summary>
        /// Both settings objects are created once, when the class is first used, and shared by
        /// every read.
        /// </summary>
        private static readonly AccessibilitySettings A11y = new();
        private static readonly UISettings Ui = new();

        public static bool On
        {
            get
            {
                // A failed read counts as high contrast being off, so callers fall back to the
                // normal theme rather than fail.
                try { return A11y.HighContrast; }
                catch { return false; }
            }
        }

        /// <summary>
        /// These colours are read on every access, so a theme change shows up on the next read;
        /// they are read whether or not high contrast is on.
        /// </summary>
        public static Windows.UI.Color Window => Ui.UIElementColor(UIElementType.Window);

        public static Windows.UI.Color WindowText => Ui.UIElementColor(UIElementType.WindowText);

        public static Windows.UI.Color Highlight => Ui.UIElementColor(UIElementType.Highlight);

        public static Windows.UI.Color GrayText => Ui.UIElementColor(UIElementType.GrayText);
    }
}
