using System.Windows;
using System.Windows.Media;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction.Panels;

public sealed partial class ObjectInformationOverlay
{
    /// <summary>
    /// One tick of the hover timer: the card shows once the pointer has rested on the entity for
    /// the workspace's delay, and hides (until the pointer enters another entity) after its
    /// duration. A target that no longer qualifies drops the card.
    /// </summary>
    private void Pulse()
    {
        if (!ValidTarget())
        {
            Reset();
            return;
        }
        if (_expired)
            return;
        var workspace = _owner!.Workspace;
        double now = Clock();
        if (!IsInformationVisible)
        {
            if (now - _entered < workspace.ObjectInfoDelayMs)
                return;
            BuildInformation();
            _card.Background = new SolidColorBrush(workspace.ObjectInfoBackground.ToWpfColor());
            _card.Visibility = Visibility.Visible;
            _shown = now;
            PlaceCard();
            return;
        }
        if (now - _shown >= workspace.ObjectInfoDurationMs)
        {
            _timer.Stop();
            _card.Visibility = Visibility.Collapsed;
            _expired = true;
        }
    }
}
