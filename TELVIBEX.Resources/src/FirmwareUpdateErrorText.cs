/*
 * Turns a firmware-update exception into text for the operator. A package error code stored in the
 * exception's Data under PackageErrorContextKey selects a localized message, and anything else
 * goes to OperatorErrorText. Text comes first from the active language pack and then from the
 * embedded OperatorErrors resources.
 */
using System;
using System.Globalization;
using System.Resources;

namespace TELVIBEX.Resources.Localization;

public static class FirmwareUpdateErrorText
{
    public const string PackageErrorContextKey = "SOLROVIA.Ufw2.PackageError";

    private static readonly ResourceManager Resources =
        new("TELVIBEX.Resources.Strings.OperatorErrors", typeof(FirmwareUpdateErrorText).Assembly);

    public static string Format(Exception? error)
    {
        // A null error, a missing entry or a non-string value all give a null key, which matches
        // no code and falls through to OperatorErrorText.Format.
        string? key = error?.Data[PackageErrorContextKey] as string;
        if (key == "InvalidPackage" ||
            key == "UnsupportedFormat" ||
            key == "UnreadablePackage" ||
            key == "WrongProduct" ||
            key == "UntrustedSigningKey" ||
            key == "InvalidSignature" ||
            key == "MissingTrustKey" ||
            key == "InvalidTrustKey" ||
            key == "UnreadableTrustKey")
        {
            OperatorErrorText.RecordDiagnostic(error!.ToString());
            return T("FirmwarePackage_" + key);
        }

        return OperatorErrorText.Format(error);
    }

    public static string TargetUnavailableSuffix => T("FirmwareTargetUnavailableSuffix");

    public static string ConnectionNotRestored => T("FirmwareConnectionNotRestored");

    private static string T(string key)
    {
        // For example, FirmwarePackage_WrongProduct is first looked up in the pack as
        // OperatorError_FirmwarePackage_WrongProduct, and Get handing back that same string means
        // a miss.
        string localizationKey = "OperatorError_" + key;
        string value = LangManager.Get(localizationKey);
        return value != localizationKey
            ? value
            : Resources.GetString(
                  key,
                  CultureInfo.GetCultureInfo(LangManager.EmbeddedFallbackCultureName)) ??
              Resources.GetString(key, CultureInfo.InvariantCulture) ??
              OperatorErrorText.Format(null);
    }
}
