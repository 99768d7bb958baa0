/*
 * Validates a maintenance snapshot returned by the driver and turns it into a write plan for one
 * control card. FromSnapshot reads the "status", "probe" and, when resuming, "record" objects
 * through the CC3DFactoryJson accessors, checks them against the chosen device and scope, and
 * copies the probe values into a CC3DFactoryPlan. Most accessors throw InvalidDataException naming
 * the bad field, while Text and OptionalHex return null for an absent value. CC3DFactoryException
 * pairs an IO error with the manifest path.
 */
using System;
using System.IO;
using System.Text.Json;

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>维护进度</summary>
internal sealed record CC3DFactoryProgress(string Message, uint Done = 0, uint Total = 0,
	string Unit = "status", bool CommitIsCritical = false);
/// <summary>驱动返回的经过校验的状态数据</summary>
internal sealed class CC3DFactoryResult
{
	/// <summary>操作</summary>
	internal required CC3DFactoryOperation Operation { get; init; }
	/// <summary>清单路径</summary>
	internal string? ManifestPath { get; init; }
	/// <summary>设备路径</summary>
	internal required string DevicePath { get; init; }
	/// <summary>期望卡序列号</summary>
	internal required string ExpectedSerial { get; init; }
	/// <summary>卡状态</summary>
	internal required JsonElement Snapshot { get; init; }
	/// <summary>操作结果</summary>
	internal required JsonElement Completion { get; init; }
}
/// <summary>维护计划</summary>
internal sealed record CC3DFactoryPlan
{
	/// <summary>协议常量</summary>
	public string Schema { get; init; } = "solrovia.cc3d-factory-plan/v1";
	/// <summary>设备路径</summary>
	public required string DevicePath { get; init; }
	/// <summary>期望卡序列号</summary>
	public required string ExpectedSerial { get; init; }
	/// <summary>范围</summary>
	public uint Scope { get; init; } = 1;
	/// <summary>Golden 版本</summary>
	public uint GoldenVersion { get; init; }
	/// <summary>卡物理序列号</summary>
	public required string Cid { get; init; }
	/// <summary>扇区数量</summary>
	public uint CardSectors { get; init; }
	/// <summary>区域 SHA256</summary>
	public string? ManagedSha256 { get; init; }
	/// <summary>区域 SHA256</summary>
	public string? UserSha256 { get; init; }
	/// <summary>区域 SHA256</summary>
	public string? UfpSha256 { get; init; }
	/// <summary>恢复时必须匹配的标识</summary>
	public string? PreviousOperationNonce { get; init; }

	/// <summary>从状态快照、设备和资源生成写卡计划</summary>
	internal static CC3DFactoryPlan FromSnapshot(
		CC3DFactoryResult result, string devicePath, uint scope, UfuPackage? package, bool resume)
	{
		ArgumentNullException.ThrowIfNull(result);
		var root = result.Snapshot;
		// Object throws if "status" or "probe" is missing or is not a JSON object, so a malformed
		// snapshot fails before any value is compared.
		var status = CC3DFactoryJson.Object(root, "status");
		var probe = CC3DFactoryJson.Object(root, "probe");
		// The snapshot must report role 1, protocol 2 and the requested scope. For example, asking
		// for scope 2 with a snapshot taken at scope 1 is rejected.
		if (CC3DFactoryJson.UInt(status, "role") != 1
			|| CC3DFactoryJson.UInt(probe, "protocol") != 2
			|| CC3DFactoryJson.UInt(probe, "scope") != scope) {
			throw new InvalidDataException("请先读取所选范围的 Golden 维护状态。");
		}

		// The path is compared case-insensitively with the normalized form. The serial must equal,
		// ordinally, the serial derived from that normalized path.
		var normalized = CC3DUfuUpdateService.NormalizeDevicePath(devicePath);
		if (!CC3DFactoryJson.Same(result.DevicePath, normalized)
			|| result.ExpectedSerial != CC3DUfuUpdateService.UsbSerial(normalized)) {
			throw new InvalidDataException("维护状态不属于所选控制卡，请重新读取。");
		}

		string? resumeNonce = null;
		// Resuming requires a "record" object with a nonzero 16-byte nonce. Otherwise the nonce
		// stays null and "record" is never read.
		if (resume) {
			resumeNonce = CC3DFactoryJson.Hex(
				CC3DFactoryJson.Object(root, "record"), "operation_nonce", 16, true);
		}

		// Cid must be 16 bytes and each hash 32 bytes. UfpSha256 is null when no package is given.
		return new() {
			DevicePath = normalized, ExpectedSerial = CC3DUfuUpdateService.UsbSerial(normalized),
			Scope = scope, GoldenVersion = CC3DFactoryJson.UInt(probe, "golden_version"),
			Cid = CC3DFactoryJson.Hex(probe, "cid", 16),
			CardSectors = CC3DFactoryJson.UInt(probe, "card_sectors"),
			ManagedSha256 = CC3DFactoryJson.OptionalHex(probe, "managed_sha256", 32),
			UserSha256 = CC3DFactoryJson.OptionalHex(probe, "user_sha256", 32),
			UfpSha256 = package?.Sha256,
			PreviousOperationNonce = resumeNonce
		};
	}
}
/// <summary>带清单路径的写卡异常</summary>
internal sealed class CC3DFactoryException(string message, string? manifestPath, Exception? inner = null)
	: IOException(message, inner)
{
	/// <summary>驱动生成的清单路径</summary>
	internal string? ManifestPath { get; } = manifestPath;
}
/// <summary>维护 JSON 的只读字段访问器</summary>
internal static class CC3DFactoryJson
{
	internal static JsonElement Object(JsonElement owner, string name)
		=> owner.ValueKind == JsonValueKind.Object && owner.TryGetProperty(name, out var value)
			&& value.ValueKind == JsonValueKind.Object ? value : throw Invalid(name);
	internal static string? Text(JsonElement owner, string name)
		=> owner.ValueKind == JsonValueKind.Object && owner.TryGetProperty(name, out var value)
			&& value.ValueKind == JsonValueKind.String ? value.GetString() : null;
	/// <summary>
	/// TryGetUInt32 rejects negative, fractional and too-large numbers, such as 4294967296, so each
	/// of these throws.
	/// </summary>
	internal static uint UInt(JsonElement owner, string name)
		=> owner.ValueKind == JsonValueKind.Object && owner.TryGetProperty(name, out var value)
			&& value.ValueKind == JsonValueKind.Number && value.TryGetUInt32(out var result)
			? result : throw Invalid(name);
	internal static bool Bool(JsonElement owner, string name)
		=> owner.ValueKind == JsonValueKind.Object && owner.TryGetProperty(name, out var value)
			&& value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean()
			: throw Invalid(name);
	/// <summary>
	/// Text yields null for an absent or non-string value, and RequireHex then throws, so the
	/// returned text is never null.
	/// </summary>
	internal static string Hex(JsonElement owner, string name, int bytes, bool nonzero = false)
	{
		var text = Text(owner, name);
		RequireHex(text, bytes, name, nonzero);
		return text!;
	}
	/// <summary>
	/// An absent or non-string value gives null. A present string must still pass the full hex
	/// check.
	/// </summary>
	internal static string? OptionalHex(JsonElement owner, string name, int bytes)
		=> Text(owner, name) is null ? null : Hex(owner, name, bytes);
	internal static void RequireHex(string? text, int bytes, string name, bool nonzero = false)
	{
		// The length must be exactly two characters per byte, so 16 bytes needs 32 characters.
		if (text is null || text.Length != bytes * 2) throw Invalid(name);
		var any = false;
		foreach (var ch in text) {
			// Uri.IsHexDigit accepts both upper and lower case, so case is not normalized here.
			if (!Uri.IsHexDigit(ch)) throw Invalid(name);
			any |= ch != '0';
		}
		// With nonzero set, a string made only of '0' characters is rejected even when its length
		// is correct.
		if (nonzero && !any) throw Invalid(name);
	}
	/// <summary>
	/// Returns false if either value is null, including when both are null.
	/// </summary>
	internal static bool Same(string? first, string? second)
		=> first is not null && second is not null
			&& string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
	internal static InvalidDataException Invalid(string field)
		=> new($"维护结果缺失或不符合协议：{field}。请保留操作记录。");
}
