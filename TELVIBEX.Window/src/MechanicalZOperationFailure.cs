/*
 * Turns an exception into operator text, adding one line for each stop or cleanup failure attached
 * to the exception's Data under two fixed keys. Collect walks the error, its inner exception and
 * every branch of an AggregateException, using a seen set so an exception reached twice, or
 * through a cycle, is read only once. When nothing is attached, Format returns the plain operator
 * message, or the stopped text for an expected cancellation. Otherwise it records one combined
 * diagnostic and returns the joined lines.
 */
using System.Text;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

internal static class MechanicalZOperationFailure {
	internal static bool HasOwnedFailure(Exception error) {
		var failures = new List<(string Name, Exception Value)>();
		Collect(error, new HashSet<Exception>(), failures);
		return failures.Count != 0;
	}
	internal static string Format(Exception error, bool expectedCancellation = false) {
		var failures = new List<(string Name, Exception Value)>();
		Collect(error, new HashSet<Exception>(), failures);
		if (failures.Count == 0)
			return expectedCancellation ? MechanicalZControlText.T("Stopped") : OperatorErrorText.Format(error);
		var diagnostic = new StringBuilder("Mechanical Z operation and owned cleanup failures:\n").Append(error);
		var lines = new List<string>();
		// An expected cancellation drops the main error line, so only the attached failures are
		// reported.
		if (!expectedCancellation)
			lines.Add(OperatorErrorText.Format(error));
		foreach (var failure in failures) {
			diagnostic.Append('\n').Append(failure.Name).Append(": ").Append(failure.Value);
			// Only the two keys that Collect reads can appear here, so anything that is not the
			// stop key is a cleanup failure.
			var key = failure.Name == "CC3D.XY.StopFailure" ? "OwnedStopFailure" : "OwnedCleanupFailure";
			lines.Add(MechanicalZControlText.F(key, OperatorErrorText.Format(failure.Value)));
		}
		OperatorErrorText.RecordDiagnostic(diagnostic.ToString());
		return string.Join(Environment.NewLine, lines);
	}
	private static void Collect(Exception? error, HashSet<Exception> seen, List<(string, Exception)> failures) {
		if (error is null || !seen.Add(error)) return;
		foreach (var key in new[] { "CC3D.XY.StopFailure", "CC3D.XY.CleanupFailure" })
			if (error.Data[key] is Exception failure) failures.Add((key, failure));
		if (error is AggregateException aggregate)
			foreach (var inner in aggregate.InnerExceptions) Collect(inner, seen, failures);
		else Collect(error.InnerException, seen, failures);
	}
}
