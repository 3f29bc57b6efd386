// Stand-in for WPF's PresentationCore: the System.Windows.Input types the plug-in names, as shells.
// Key itself comes from WindowsBase.
namespace System.Windows.Input
{
    public class KeyEventArgs : EventArgs
    {
        public Key Key { get; }
        public bool Handled { get; set; }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);
}
