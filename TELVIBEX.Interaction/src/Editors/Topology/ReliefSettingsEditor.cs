/*
 * Opens property panels for a relief settings component when its editor starts. Process mode zero
 * gets settings, plan, optional engraving and fill panels, each later one linked to the settings
 * panel; any other mode gets only the settings panel.
 */
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Interaction.Editors.Topology
{
    public sealed class ReliefSettingsEditor : Editor<ReliefSettingsComponent>
    {
        internal const int ReliefKey = 0xFFFB;
        internal const int EngravingKey = 0xFFFD;
        internal const int DelayKey = 0xFFFE;

        protected override void OnStart()
        {
            bool why = Entity.ProcessModeIndex == 0;
            // The settings panel's key depends on the mode: ReliefKey in mode zero, 0x40000
            // otherwise.
            var settings = CreatePanel<ReliefSettingsPropertyPanel>(Entity, why ? ReliefKey : 0x40000);
            if (!why) return;
            CreatePanel<ReliefProcessingPlanPropertyPanel>(Entity, 0xFFFC, page => { page.Settings = settings; });
            // The engraving panel is added only for mesh-shaped bodies that the workspace
            // controller reports as deep engraving models.
            if (Entity.Owner is Body body && body.Shape is TELVIBEX.Core.Shapes.MeshShape && WorkspaceController.IsDeepEngravingModel(body))
            {
                CreatePanel<ReliefModelEngravingPropertyPanel>(Entity, EngravingKey, page => { page.Settings = settings; });
            }
            CreatePanel<ReliefFillPropertyPanel>(Entity, 0xFFFF, page => { page.Settings = settings; });
        }

        [AutoRegister]
        internal static void Register() => RegisterEditor<ReliefSettingsEditor>();
    }
}
