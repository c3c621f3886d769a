/*
 * One detection as a bindable object, covering the file, an optional container entry path with its
 * embedded hash, and name, severity and type. It also carries scores, a MITRE ATT&CK mapping, the
 * detector and hard IOC or YARA match flags. Public setters go through SetField so views refresh.
 * DetectedFileIdentity is an internal auto-property that raises no notice. A new instance reads
 * Informational severity and Unknown type until these are set.
 */
using System;
using Quarivio.Core.Analysis;

namespace Quarivio.Models
{
    public class ThreatInfo : ObservableObject
    {
        #region Backing Fields

        private string _filePath;
        private string _threatName;
        private ThreatSeverity _severity;
        /// <summary>
        /// Unknown means no type was assigned, which is distinct from Generic.
        /// </summary>
        private ThreatType _type;
        private string? _hash;
        private string? _containerEntryPath;
        private string? _embeddedHash;
        /// <summary>
        /// HeuristicScore and Confidence are independent doubles with no range enforced here.
        /// </summary>
        private double _heuristicScore;
        private DateTime _detectedAt;
        private string? _description;
        private bool _isQuarantined;
        /// <summary>
        /// Verdict is the only field given an explicit start value, so an unclassified threat reads
        /// as Suspicious.
        /// </summary>
        private ThreatVerdict _verdict = ThreatVerdict.Suspicious;
        private string? _mitreTechniqueId;
        private string? _mitreTactic;
        private string? _detector;
        private double _confidence;
        /// <summary>
        /// The hard-match flags are stored independently; setting them does not change Verdict or
        /// Confidence here.
        /// </summary>
        private bool _iocHardMatch;
        private bool _yaraHardMatch;

        #endregion

        #region Properties

        public string FilePath
        {
            get => _filePath;
            set => SetField(ref _filePath, value);
        }

        public string ThreatName
        {
            get => _threatName;
            set => SetField(ref _threatName, value);
        }

        public ThreatSeverity Severity
        {
            get => _severity;
            set => SetField(ref _severity, value);
        }

        public ThreatType Type
        {
            get => _type;
            set => SetField(ref _type, value);
        }

        public string? Hash
        {
            get => _hash;
            set => SetField(ref _hash, value);
        }

        public string? ContainerEntryPath
        {
            get => _containerEntryPath;
            set => SetField(ref _containerEntryPath, value);
        }

        public string? EmbeddedHash
        {
            get => _embeddedHash;
            set => SetField(ref _embeddedHash, value);
        }

        public double HeuristicScore
        {
            get => _heuristicScore;
            set => SetField(ref _heuristicScore, value);
        }

        public DateTime DetectedAt
        {
            get => _detectedAt;
            set => SetField(ref _detectedAt, value);
        }

        public string? Description
        {
            get => _description;
            set => SetField(ref _description, value);
        }

        /// <summary>
        /// A plain flag: setting it moves no file.
        /// </summary>
        public bool IsQuarantined
        {
            get => _isQuarantined;
            set => SetField(ref _isQuarantined, value);
        }

        public string? MitreTechniqueId
        {
            get => _mitreTechniqueId;
            set => SetField(ref _mitreTechniqueId, value);
        }

        public string? MitreTactic
        {
            get => _mitreTactic;
            set => SetField(ref _mitreTactic, value);
        }

        public string? Detector
        {
            get => _detector;
            set => SetField(ref _detector, value);
        }

        public ThreatVerdict Verdict
        {
            get => _verdict;
            set => SetField(ref _verdict, value);
        }

        public double Confidence
        {
            get => _confidence;
            set => SetField(ref _confidence, value);
        }

        public bool IocHardMatch
        {
            get => _iocHardMatch;
            set => SetField(ref _iocHardMatch, value);
        }

        public bool YaraHardMatch
        {
            get => _yaraHardMatch;
            set => SetField(ref _yaraHardMatch, value);
        }

        /// <summary>
        /// Internal, with no change notification, so bindings never see it change.
        /// </summary>
        internal Core.RemediationFileIdentity DetectedFileIdentity { get; set; }

        #endregion
    }
}
