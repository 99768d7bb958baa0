namespace TELVIBEX.Presentation;

/// <summary>
/// An element that draws at device pixels and must redraw when the DPI it is shown at changes
/// (for example when its window moves to another monitor).
/// </summary>
public interface IEffectiveDpiAware
{
    void OnEffectiveDpiChanged();
}
