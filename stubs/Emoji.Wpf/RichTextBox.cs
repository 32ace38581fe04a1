// Stand-in for the Emoji.Wpf library's RichTextBox (a WPF RichTextBox that draws colour emoji).
// The program calls nothing emoji-specific on it, so the plain WPF RichTextBox does the work.
namespace Emoji.Wpf
{
    public class RichTextBox : System.Windows.Controls.RichTextBox
    {
    }
}
