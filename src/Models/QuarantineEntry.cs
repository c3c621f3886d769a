/*
 * Tracks one quarantined file as a bindable object: its original and isolated paths, the threat it
 * was held for, and how far a restore has gone. RestoreState drives three derived UI values:
 * status text, action label and whether deletion is allowed. Its setter raises change notices for
 * all three only when the state actually changes. The internal Restore* members hold volume
 * serial, file index, link count, length and last-write time. They are plain fields with no change
 * notices, visible only inside the assembly.
 */
using System;
using Quarivio.Core;

namespace Quarivio.Models
{
    public class QuarantineEntry : ObservableObject
    {
        #region Backing Fields

        private string _id;
        private string _originalPath;
        private string _quarantinePath;
        private string _threatName;
        private ThreatSeverity _severity;
        private DateTime _quarantinedAt;
        private long _fileSize;
        private string _fileHash;
        private QuarantineRestoreState _restoreState;
        private uint _restoreVolumeSerialNumber;
        private ulong _restoreFileIndex;
        private uint _restoreNumberOfLinks;
        private long _restoreLength;
        private long _restoreLastWriteFileTimeUtc;

        #endregion

        #region Properties

        public string Id
        {
            get => _id;
            set => SetField(ref _id, value);
        }

        public string OriginalPath
        {
            get => _originalPath;
            set => SetField(ref _originalPath, value);
        }

        public string QuarantinePath
        {
            get => _quarantinePath;
            set => SetField(ref _quarantinePath, value);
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

        public DateTime QuarantinedAt
        {
            get => _quarantinedAt;
            set => SetField(ref _quarantinedAt, value);
        }

        public long FileSize
        {
            get => _fileSize;
            set => SetField(ref _fileSize, value);
        }

        public string FileHash
        {
            get => _fileHash;
            set => SetField(ref _fileHash, value);
        }

        public QuarantineRestoreState RestoreState
        {
            get => _restoreState;
            set
            {
                if (SetField(ref _restoreState, value))
                {
                    OnPropertyChanged(nameof(ContainmentStatusText));
                    OnPropertyChanged(nameof(RestoreActionText));
                    OnPropertyChanged(nameof(CanDelete));
                }
            }
        }

        /// <summary>
        /// PlaintextPublished maps to cleanup pending and Prepared to transaction pending. Every
        /// other state, None included, shows ISOLATED.
        /// </summary>
        public string ContainmentStatusText
            => RestoreState == QuarantineRestoreState.PlaintextPublished
                ? "RESTORED - CLEANUP PENDING"
                : RestoreState == QuarantineRestoreState.Prepared
                    ? "RESTORE TRANSACTION PENDING"
                    : "ISOLATED";

        /// <summary>
        /// Any state other than None offers Resolve rather than Restore, so a pending restore is
        /// never presented as a fresh one.
        /// </summary>
        public string RestoreActionText => RestoreState == QuarantineRestoreState.None
            ? "Restore"
            : "Resolve";

        /// <summary>
        /// Deletion is allowed only while no restore is underway, that is, in state None.
        /// </summary>
        public bool CanDelete => RestoreState == QuarantineRestoreState.None;

        /// <summary>
        /// Setting these does not notify bindings, unlike the public properties above.
        /// </summary>
        internal uint RestoreVolumeSerialNumber
        {
            get => _restoreVolumeSerialNumber;
            set => _restoreVolumeSerialNumber = value;
        }

        internal ulong RestoreFileIndex
        {
            get => _restoreFileIndex;
            set => _restoreFileIndex = value;
        }

        internal uint RestoreNumberOfLinks
        {
            get => _restoreNumberOfLinks;
            set => _restoreNumberOfLinks = value;
        }

        internal long RestoreLength
        {
            get => _restoreLength;
            set => _restoreLength = value;
        }

        internal long RestoreLastWriteFileTimeUtc
        {
            get => _restoreLastWriteFileTimeUtc;
            set => _restoreLastWriteFileTimeUtc = value;
        }

        #endregion
    }
}
