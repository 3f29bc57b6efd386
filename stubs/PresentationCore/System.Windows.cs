// Stand-in for WPF's PresentationCore: the System.Windows types the plug-in names, as shells.
// Point, Rect, Size and the rest come from WindowsBase.

namespace System.Windows
{
    // What every WPF member that draws, measures text, renders or routes input throws here.
    internal static class Wpf
    {
        internal static NotSupportedException Off() => new NotSupportedException("WPF does not run here");
    }

    public enum FlowDirection { LeftToRight = 0 }

    public enum TextTrimming { CharacterEllipsis = 1 }

    public struct FontWeight
    {
        // The OpenType weight: 400 normal, 700 bold.
        private readonly int weight;

        internal FontWeight(int weight) => this.weight = weight;
    }

    public static class FontWeights
    {
        public static FontWeight Normal => new FontWeight(400);
        public static FontWeight Medium => new FontWeight(500);
        public static FontWeight SemiBold => new FontWeight(600);
        public static FontWeight Bold => new FontWeight(700);
    }

    public struct FontStyle { }

    public static class FontStyles
    {
        public static FontStyle Normal => default;
    }

    public struct FontStretch { }

    public static class FontStretches
    {
        public static FontStretch Normal => default;
    }

    public sealed class RoutedEvent
    {
        internal RoutedEvent() { }
    }

    public class UIElement
    {
        public static readonly RoutedEvent KeyDownEvent = new RoutedEvent();
        public static readonly RoutedEvent PreviewKeyDownEvent = new RoutedEvent();

        public void AddHandler(RoutedEvent routedEvent, Delegate handler, bool handledEventsToo) => throw Wpf.Off();
    }
}
