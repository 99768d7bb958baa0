using System.Threading;
using System.Threading.Tasks;

namespace TELVIBEX.Core.ExtensionAxis;

/// <summary>
/// An extension-axis marking page as its host sees it: start and stop the mark, the steps run
/// before and after it, the return to zero, and the red-light preview. Closing a page stops its
/// red light and mark through these when its own stop commands could not.
/// </summary>
public interface IExtensionAxisMarkDialog
{
    Task StartMarkAsync(CancellationToken ct);

    void StopMark();

    void BeforeMark();

    void AfterMark();

    Task GoZeroAsync(CancellationToken ct);

    Task StartRedLightAsync();

    void StopRedLight();
}
