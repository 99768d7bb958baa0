using System;

namespace TELVIBEX.Window;

/// <summary>Builds the portal calibration-list URL.</summary>
internal static class CalibrationPortalLink
{
	internal const string Website = "https://calibration-portal.example/downloads/calibration";

	internal static Uri Create(string serialNumber)
	{
		// An empty normalized serial leaves out the sn parameter, giving "software=solrovia" only.
		var serial = LensSerialNumber.Normalize(serialNumber, true);
		var query = "software=solrovia";
		if (serial.Length > 0)
			query += "&sn=" + Uri.EscapeDataString(serial);
		return new Uri("https://calibration-portal.example/downloads/calibration?" + query, UriKind.Absolute);
	}
}
