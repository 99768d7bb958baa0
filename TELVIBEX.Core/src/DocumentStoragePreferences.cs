using System;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Core
{
    /// <summary>
    /// User policy for opening, retaining, closing, and recovering .TELVIBEX documents.
    /// </summary>
    [SerializeType]
    public sealed class DocumentStoragePreferences
    {
        /// <summary>
        /// Per-user application settings repository key for this value.
        /// </summary>
        public const string SettingsKey = "DocumentStoragePreferences";

        /// <summary>
        /// Takes effect only when EffectiveTimer receives a non-null workspace. Otherwise
        /// TimerEnabled and IntervalMinutes apply even when this is set.
        /// </summary>
        [SerializeMember]
        public bool UseSharedTimerSettings { get; set; }

        [SerializeMember]
        public bool TimerEnabled { get; set; }

        /// <summary>
        /// Defaults to 10, and Validate requires at least 1.
        /// </summary>
        [SerializeMember]
        public int IntervalMinutes { get; set; } = 10;

        [SerializeMember]
        public DocumentClosePolicy ClosePolicy { get; set; }

        /// <summary>
        /// Returns an independent snapshot suitable for an editor buffer.
        /// </summary>
        public DocumentStoragePreferences Copy() =>
            (DocumentStoragePreferences)MemberwiseClone();

        /// <summary>
        /// Verifies that a missing or corrupt settings value is never used as runtime policy.
        /// </summary>
        public void Validate()
        {
            // Rejects zero or negative intervals and any close policy number with no named member,
            // as can come from a corrupt settings value.
            if (IntervalMinutes < 1) throw new ArgumentOutOfRangeException(nameof(IntervalMinutes));
            if (!Enum.IsDefined(typeof(DocumentClosePolicy), ClosePolicy))
            {
                throw new ArgumentOutOfRangeException(nameof(ClosePolicy));
            }
        }

        /// <summary>
        /// Selects the timer read by AutoSaveDocumentSession.
        /// </summary>
        public (bool Enabled, int IntervalMinutes) EffectiveTimer(
            Workspace? workspace) => UseSharedTimerSettings && workspace is not null
                ? (workspace.AutoBackupEnabled, workspace.AutoBackupIntervalMinutes)
                : (TimerEnabled, IntervalMinutes);
    }
}
