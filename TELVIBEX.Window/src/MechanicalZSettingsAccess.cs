/*
 * Saves mechanical Z axis settings for a user allowed to edit all settings. The live config is
 * round-tripped through the serializer into a separate copy. The draft is applied to that copy,
 * which is then saved locally. Only after the save succeeds is the same draft applied to the live
 * config and the change callback raised.
 */
using System.IO;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

internal static class MechanicalZSettingsAccess {
	internal static void SaveAndApply(ExtensionAxisConfig live, MechanicalZAxisDraft draft, CoreContext? context, Action configurationChanged) {
		ArgumentNullException.ThrowIfNull(live);
		ArgumentNullException.ThrowIfNull(draft);
		ArgumentNullException.ThrowIfNull(configurationChanged);
		if (!UserSession.HasPermission(UserPermission.EditAllSettings)) throw new UnauthorizedAccessException(Tr.T("UserAccess_NoPermission"));
		if (context is null) throw new InvalidOperationException(Tr.T("Core_LocalSettingsSaveUnavailable"));
		var serializeContext = new SerializationContext(SerializationScope.All);
		var payload = Serializer.Serialize(live, serializeContext);
		if (serializeContext.HasErrors || string.IsNullOrWhiteSpace(payload))
			throw new InvalidDataException("The mechanical Z settings could not be serialized.");
		var copyContext = new SerializationContext(SerializationScope.All);
		// The round trip gives a copy the save can change, so a failed save leaves the live config
		// untouched.
		var savedCopy = Serializer.Deserialize<ExtensionAxisConfig>(payload, copyContext);
		if (copyContext.HasErrors || savedCopy is null)
			throw new InvalidDataException("The mechanical Z settings could not be copied.");
		// One clone is applied to both configs, so the saved and live settings receive the same
		// values.
		var saveDraft = draft.Clone();
		MechanicalZAxisConfiguration.Apply(saveDraft, savedCopy);
		if (!context.TrySaveLocalSettings("ZAxisConfig", savedCopy, out var error))
			throw new IOException(string.IsNullOrWhiteSpace(error) ? Tr.T("Core_LocalSettingsSaveUnavailable") : error);
		MechanicalZAxisConfiguration.Apply(saveDraft, live);
		configurationChanged();
	}
}
