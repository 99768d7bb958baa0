/*
 * Serializable 3D area correction parameters stored together with SHA-256 strings identifying the
 * lens and grid they belong to.
 */
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Window;

[SerializeType]
public sealed class ThreeDLensAreaSettings
{
	[SerializeMember] public string LensSha256 { get; set; } = string.Empty;
	[SerializeMember] public string GridSha256 { get; set; } = string.Empty;
	[SerializeMember] public Cc3dAreaCorrectionParameters Parameters { get; set; } = new();
}
