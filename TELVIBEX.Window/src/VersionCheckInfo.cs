/*
 * Serializable record of an update check: whether an update exists, where to fetch it, the
 * installer's expected hash and size, the forced or mandatory update settings, and the title and
 * notes text.
 */
using System;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Window
{
    [SerializeType]
    class VersionCheckInfo
    {
        [SerializeMember]
        public bool UpdateAvailable { get; set; }

        /// <summary>
        /// Defaults to DateTime.MinValue, which is earlier than any real check time.
        /// </summary>
        [SerializeMember]
        public DateTime OnlineCheck { get; set; } = DateTime.MinValue;

        [SerializeMember]
        public string LocalVersion { get; set; } = "0.0.0.0";

        [SerializeMember]
        public string UpdateVersion { get; set; } = "0.0.0.0";

        [SerializeMember]
        public string UpdateUrl { get; set; } = string.Empty;

        /// <summary>
        /// Stored as text; UpdateSecurity.NormalizeSha256 turns a valid 64-digit value into
        /// uppercase hex and any other value into an empty string.
        /// </summary>
        [SerializeMember]
        public string InstallerSha256 { get; set; } = string.Empty;

        [SerializeMember]
        public long InstallerSizeBytes { get; set; } = 0;

        [SerializeMember]
        public string MinimumVersion { get; set; } = string.Empty;

        [SerializeMember]
        public bool ForceUpdate { get; set; } = false;

        [SerializeMember]
        public bool IsMandatoryUpdate { get; set; } = false;

        [SerializeMember]
        public string ForceUpdateVersions { get; set; } = string.Empty;

        [SerializeMember]
        public string UpdateTitle { get; set; } = string.Empty;

        [SerializeMember]
        public string ReleaseNotes { get; set; } = string.Empty;
    }
}
