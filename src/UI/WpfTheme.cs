/*
 * Supplies a fixed palette of solid-colour brushes shared by the add-in's WPF windows, each built
 * once by the static initializer and frozen.
 */
using System.Windows.Media;

namespace ElroRia.UI
{
    // WpfTheme — shared brush palette for the add-in's WPF surfaces.
    internal static class WpfTheme
    {
        private static Brush Frozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            // Freezing makes the shared brush immutable, which lets the single static instance be
            // used from any thread and by every window.
            brush.Freeze();
            return brush;
        }

        public static readonly Brush AccentBrush     = Frozen(Color.FromRgb(0x37, 0xa6, 0x6b));
        public static readonly Brush AccentDarkBrush = Frozen(Color.FromRgb(0x14, 0x53, 0x2d));
        public static readonly Brush AccentSoftBrush = Frozen(Color.FromRgb(0xea, 0xf7, 0xf0));
        public static readonly Brush SuccessBrush    = Frozen(Color.FromRgb(0x16, 0x65, 0x34));
        public static readonly Brush WarningBrush    = Frozen(Color.FromRgb(0x92, 0x40, 0x0e));
        public static readonly Brush ErrorBrush      = Frozen(Color.FromRgb(0x99, 0x1b, 0x1b));
        public static readonly Brush TextMutedBrush  = Frozen(Color.FromRgb(0x4b, 0x55, 0x63));
    }
}
