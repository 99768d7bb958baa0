/*
 * Collects warning-level and higher reader messages and folds identical ones into counted entries,
 * keeping at most a fixed number of distinct entries. Capture builds each entry's key from the
 * severity and a length-capped text made of the title and the detail lines. Entries past the cap
 * are only tallied in an omitted counter. ToDiagnostics turns the counts into import diagnostics,
 * either all as warnings for a successful import or with non-warnings as errors. Failure reuses
 * that list to pick a short headline, logs every entry, and returns the failed result.
 */
using System.Text;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;

namespace TELVIBEX.Exchange.Dxf;

/// <summary>Deterministically collects bounded DXF reader diagnostics.</summary>
internal sealed class DxfImportDiagnostics
{
    /// <summary>
    /// The key includes the severity, so the same text at two severities is counted as two separate
    /// entries.
    /// </summary>
    private readonly Dictionary<(MessageSeverity Severity, string Text), long> _Counts = new();
    private long _OmittedCount;

    internal const int MaximumDetails = 32;
    internal const int MaximumMessageLength = 2048;

    public void Capture(MessageItem message)
    {
        if (message.Severity < MessageSeverity.Warning)
        {
            return;
        }
        StringBuilder text = new(MaximumMessageLength);
        Append(message.Title);
        if (message.Detail is not null)
        {
            // The message's detail holds its explanations, one per line.
            foreach (string explanation in message.Detail.Split('\n'))
            {
                // Stops once the cap is reached; Append also cuts a part short, so the text never
                // grows past MaximumMessageLength.
                if (text.Length == MaximumMessageLength)
                {
                    break;
                }
                Append("\n");
                Append(explanation);
            }
        }
        (MessageSeverity Severity, string Text) key = (message.Severity, text.ToString());
        if (_Counts.TryGetValue(key, out long count))
        {
            _Counts[key] = count + 1;
        }
        else if (_Counts.Count < MaximumDetails)
        {
            _Counts.Add(key, 1);
        }
        else
        {
            _OmittedCount++;
        }

        void Append(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            // Example: with 2040 characters already built and a 20-character value, only 8
            // characters are appended.
            int length = Math.Min(value.Length, MaximumMessageLength - text.Length);
            text.Append(value, 0, length);
        }
    }

    public ModelImportResult Failure(string code, string fallbackMessage)
    {
        ModelImportDiagnostic[] diagnostics = ToDiagnostics(false).ToArray();
        // With imported false, every non-warning entry becomes an Error, so this picks the first
        // of them in enumeration order.
        string message = diagnostics.FirstOrDefault(d => d.Severity == ModelImportDiagnosticSeverity.Error)?.Message ?? fallbackMessage;
        int messageBreak = message.IndexOfAny(['\r', '\n']);
        if (messageBreak >= 0)
        {
            message = message[..messageBreak];
        }
        // Example: a 300-character line becomes its first 253 characters plus "...", which is 256
        // in total.
        if (message.Length > 256)
        {
            message = message[..253] + "...";
        }
        Dictionary<string, object?> details = new() { ["code"] = code };
        // The omitted-count summary, if present, is logged as the last detail.
        for (int i = 0; i < diagnostics.Length; i++)
        {
            details["detail" + i] = diagnostics[i].Message;
        }

        HardwareRuntimeLog.Write("Dxf.ImportFailed", message, details);
        return ModelImportResult.Failure(code, message);
    }

    public IEnumerable<ModelImportDiagnostic> ToDiagnostics(bool imported)
    {
        foreach (KeyValuePair<(MessageSeverity Severity, string Text), long> pair in _Counts)
        {
            // After a successful import, errors are reported as warnings.
            ModelImportDiagnosticSeverity severity = imported || pair.Key.Severity == MessageSeverity.Warning
                ? ModelImportDiagnosticSeverity.Warning : ModelImportDiagnosticSeverity.Error;
            string message = pair.Key.Text;
            if (pair.Value > 1)
            {
                message += $" ({pair.Value} occurrences)";
            }
            yield return new ModelImportDiagnostic(severity, "DXF_IMPORT_DIAGNOSTIC", message);
        }
        if (_OmittedCount > 0)
        {
            yield return new ModelImportDiagnostic(imported ? ModelImportDiagnosticSeverity.Warning : ModelImportDiagnosticSeverity.Error,
                "DXF_DIAGNOSTICS_OMITTED", $"{_OmittedCount} additional DXF diagnostics omitted after {MaximumDetails} distinct details.");
        }
    }
}
