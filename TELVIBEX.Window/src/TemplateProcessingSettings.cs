using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Window
{
    /// <summary>
    /// The template processing defaults, kept as the local settings "SOLROVIA.TemplateProcessing"
    /// and read strictly, like the shape defaults.
    /// </summary>
    [SerializeType]
    public sealed class TemplateProcessingSettings : BaseObject
    {
    }
}
