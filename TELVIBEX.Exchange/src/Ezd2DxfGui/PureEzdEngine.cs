/*
 * Reads one EZD file into a ConvertResult. The file bytes are read once; guides and pens are read
 * from them directly, and the decompressed entity block is passed with the pen map to
 * PureEzdEntityParser. The resulting entity tree is flattened into a single curve list. Any
 * exception becomes a result with Success false instead of propagating.
 */
namespace Ezd2DxfGui;

public class ConvertResult
{
    public bool Success { get; set; }

    public string Message { get; set; } = "";

    public string SuggestedName { get; set; } = "";

    public List<EntityInfo> Entities { get; set; } = new();

    /// <summary>
    /// Holds the point list of each entry in TypedCurves, in the same order, so index i in both
    /// lists refers to the same curve.
    /// </summary>
    public List<List<Point2D>> Curves { get; set; } = new();

    public List<TypedCurve> TypedCurves { get; set; } = new();

    public List<double> HorizontalGuides { get; set; } = new();

    public List<double> VerticalGuides { get; set; } = new();

    /// <summary>
    /// Sums over Curves, so it is 0 for a failed result, whose lists keep their empty defaults.
    /// </summary>
    public int TotalPoints => Curves.Sum(curve => curve.Count);
}

public sealed class PureEzdEngine
{
    public ConvertResult Convert(string ezdPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(ezdPath))
            {
                throw new ArgumentException("EZD path is empty.", nameof(ezdPath));
            }

            byte[] fileData = File.ReadAllBytes(ezdPath);
            (List<double> horizontalGuides, List<double> verticalGuides) = PureEzdFile.ReadGuides(fileData);
            IReadOnlyDictionary<int, MarkingParametersInfo> parameters = PureEzdFile.ReadPens(fileData);
            byte[] entityData = PureEzdFile.DecompressEntityBlock(fileData);
            var parser = new PureEzdEntityParser(entityData, parameters);
            List<EntityInfo> entities = parser.ParseTopLevelEntities();
            List<TypedCurve> typedCurves = new();
            foreach (EntityInfo entity in entities)
            {
                CollectCurves(entity, typedCurves);
            }
            return new ConvertResult
            {
                Success = true,
                Message = "OK (pure managed EZD reader)",
                SuggestedName = Path.GetFileNameWithoutExtension(ezdPath),
                Entities = entities,
                TypedCurves = typedCurves,
                Curves = typedCurves.Select(curve => curve.Points).ToList(),
                HorizontalGuides = horizontalGuides,
                VerticalGuides = verticalGuides
            };
        }
        catch (Exception ex)
        {
            // A null or blank path also ends up here through the ArgumentException above; the ??
            // keeps SuggestedName from being built from null.
            return new ConvertResult
            {
                Success = false,
                Message = "纯托管 EZD 解析失败: " + ex.Message,
                SuggestedName = Path.GetFileNameWithoutExtension(ezdPath ?? string.Empty)
            };
        }
    }

    private static void CollectCurves(EntityInfo entity, List<TypedCurve> result)
    {
        // Adds a node's own curves before its children's, so the flattened list is in depth-first
        // pre-order; a null Children list is treated as a leaf.
        result.AddRange(entity.SourceCurves);
        if (entity.Children != null)
        {
            foreach (EntityInfo child in entity.Children)
            {
                CollectCurves(child, result);
            }
        }
    }
}
