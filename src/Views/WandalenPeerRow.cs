/*
 * Plain row objects for list bindings: peer, chat, process and transfer entries. Only the transfer
 * row raises PropertyChanged, for Progress, Total and Status, so a bound progress display updates
 * as those setters run on a row already shown. Every other property, and the other three classes,
 * give a bound view no change notice after binding.
 */
using System.Windows.Media;

namespace Quarivio.Views
{
    public class KnownPeerRow
    {
        public string DeviceId { get; set; }
        public string DisplayName { get; set; }
        public string Detail { get; set; }
        public string StatusText { get; set; }
        public Brush StatusBrush { get; set; }
        public string MacAddress { get; set; }
        public System.Windows.Visibility WakeButtonVisibility { get; set; }
    }

    public class ChatViewItem
    {
        public string FromLabel { get; set; }
        public string Text { get; set; }
    }

    public class ProcessViewItem
    {
        public int Pid { get; set; }
        public string Name { get; set; }
        public string RamText { get; set; }
    }

    public class TransferViewItem : System.ComponentModel.INotifyPropertyChanged
    {
        public string FileId { get; set; }
        public string Name { get; set; }
        private long _progress;
        public long Progress { get { return _progress; } set { _progress = value; OnChanged("Progress"); } }
        private long _total;
        public long Total { get { return _total; } set { _total = value; OnChanged("Total"); } }
        private string _status;
        public string Status { get { return _status; } set { _status = value; OnChanged("Status"); } }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Passes the name as written in each setter; renaming a property without changing its
        /// string would stop its binding from updating.
        /// </summary>
        private void OnChanged(string n) { PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n)); }
    }
}
