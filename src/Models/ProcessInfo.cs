/*
 * One running process as a bindable row, with each setter raising change notices through SetField.
 */
namespace Quarivio.Models
{
    public class ProcessInfo : ObservableObject
    {
        #region Backing Fields

        private int _pid;
        /// <summary>
        /// Name stays null until set, despite its non-nullable type.
        /// </summary>
        private string _name;
        private string? _path;
        private long _memoryUsage;
        /// <summary>
        /// Memory and CPU figures are stored as given; no unit or range is enforced here.
        /// </summary>
        private double _cpuUsage;
        private bool _isSuspicious;
        /// <summary>
        /// SuspicionReason is set independently of IsSuspicious. Nothing here keeps them
        /// consistent, so clearing the flag leaves any earlier reason in place.
        /// </summary>
        private string? _suspicionReason;

        #endregion

        #region Properties

        public int Pid
        {
            get => _pid;
            set => SetField(ref _pid, value);
        }

        public string Name
        {
            get => _name;
            set => SetField(ref _name, value);
        }

        public string? Path
        {
            get => _path;
            set => SetField(ref _path, value);
        }

        public long MemoryUsage
        {
            get => _memoryUsage;
            set => SetField(ref _memoryUsage, value);
        }

        public double CpuUsage
        {
            get => _cpuUsage;
            set => SetField(ref _cpuUsage, value);
        }

        public bool IsSuspicious
        {
            get => _isSuspicious;
            set => SetField(ref _isSuspicious, value);
        }

        public string? SuspicionReason
        {
            get => _suspicionReason;
            set => SetField(ref _suspicionReason, value);
        }

        #endregion
    }
}
