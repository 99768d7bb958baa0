/*
 * Form the root of the JSON document: version and generator strings, guide positions on each axis,
 * and the top-level entity list. Every member starts empty, so a missing key reads as an empty
 * string or an empty list rather than null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace TELVIBEX.Exchange.Ezd;
public class McfDocument
{
    [JsonPropertyName("Version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("Generator")]
    public string Generator { get; set; } = "";

    [JsonPropertyName("HorizontalGuides")]
    public List<double> HorizontalGuides { get; set; } = new List<double>();

    [JsonPropertyName("VerticalGuides")]
    public List<double> VerticalGuides { get; set; } = new List<double>();

    [JsonPropertyName("Entities")]
    public List<McfEntity> Entities { get; set; } = new List<McfEntity>();
}
