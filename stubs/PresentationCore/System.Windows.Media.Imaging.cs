// Stand-in for WPF's PresentationCore: the System.Windows.Media.Imaging types the plug-in names, as shells.
namespace System.Windows.Media.Imaging
{
    public sealed class RenderTargetBitmap
    {
        public RenderTargetBitmap(int pixelWidth, int pixelHeight, double dpiX, double dpiY, PixelFormat pixelFormat)
        {
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
        }

        public int PixelWidth { get; }
        public int PixelHeight { get; }

        public void Render(Visual visual) => throw Wpf.Off();

        public void CopyPixels(Array pixels, int stride, int offset) => throw Wpf.Off();
    }
}
