// Stand-in for System.Windows.Visibility (PresentationCore): the shown/hidden state of an element.
namespace System.Windows
{
    public enum Visibility : byte
    {
        Visible = 0,
        Hidden = 1,
        Collapsed = 2,
    }
}
