// Placeholder declaration so that the build passes its declaration phase; the part's issue writes it.
namespace Quarivio.Models
{
public abstract class ObservableObject : System.ComponentModel.INotifyPropertyChanged { public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged; }
}
