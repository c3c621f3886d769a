// Placeholder declaration so that the build passes its declaration phase; the part's issue writes it.
namespace Quarivio.Views
{
public class RemoteSupportView : System.Windows.Controls.UserControl { }
}
