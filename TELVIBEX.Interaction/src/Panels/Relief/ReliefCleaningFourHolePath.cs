namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// 清洗路径的四孔（荷包蛋）形状：形状与清洗角度共用一个参数，整数角度即形状值。
/// </summary>
public static class ReliefCleaningFourHolePath
{
    /// <summary>每个形状的整数值就是写入 CleaningAngleDeg 的角度。</summary>
    public enum RealtimeFourHoleShape
    {
        /// <summary>无荷包形状：角度按普通清洗/蛇形角度解释。</summary>
        None = 0,
        /// <summary>-72 度：偏上三角形，下 2/3 不出光。</summary>
        UpperTriangle = -72,
    }

    /// <summary>
    /// Only an integer angle that names a shape selects it; any other angle is a plain cleaning
    /// angle and gives None.
    /// </summary>
    public static RealtimeFourHoleShape ResolveFourHoleShape(double cleaningAngleDeg)
    {
        if (!double.IsFinite(cleaningAngleDeg) || cleaningAngleDeg != System.Math.Round(cleaningAngleDeg))
            return RealtimeFourHoleShape.None;
        var shape = (RealtimeFourHoleShape)(int)cleaningAngleDeg;
        return System.Enum.IsDefined(shape) ? shape : RealtimeFourHoleShape.None;
    }

    public static string GetFourHoleShapeChineseSummary(RealtimeFourHoleShape shape) => shape switch
    {
        RealtimeFourHoleShape.UpperTriangle => "偏上三角形（下 2/3 不出光）",
        _ => "无荷包形状",
    };
}
