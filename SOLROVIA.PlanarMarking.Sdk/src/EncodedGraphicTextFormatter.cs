namespace SOLROVIA.PlanarMarking.Sdk;

/// <summary>
/// Resolves the caption printed with an encoded graphic: the custom template when it is enabled,
/// otherwise the encoder's readable text (with its check characters when ShowChecksum is set) or
/// the plain content.
/// </summary>
internal static class EncodedGraphicTextFormatter
{
    internal static string Resolve(EncodedGraphicState encoded, EncodedGraphicTextOptions options)
    {
        ArgumentNullException.ThrowIfNull(encoded);
        ArgumentNullException.ThrowIfNull(options);
        if (options.CustomDisplayEnabled) return options.CustomDisplayTemplate;
        var content = encoded.Content.Value;
        if (!options.ShowChecksum) return content;
        return ProductBarcodeEncoder.TryEncode(content, encoded.Options, out _, out var readable)
            ? readable
            : content;
    }
}
