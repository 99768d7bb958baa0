/*
 * Declares one internal contract: capturing a PropertyPageApplyAllState for a given Model.
 */
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Panels;

namespace TELVIBEX.Interaction.Editors.Shapes;

internal interface IRoundPropertyPage
{
    PropertyPageApplyAllState CaptureRoundApplyAll(Model owner);
}
