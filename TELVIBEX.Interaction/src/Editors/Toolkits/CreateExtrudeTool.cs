/*
 * A one-shot tool that extrudes a closed 2D area body. If that body had no relief settings before,
 * it attaches a ReliefSettingsComponent seeded through the shared relief panel view model. OnStart
 * does all the work, stops the tool and returns false, so the tool never stays active.
 */
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Core.Relief;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Toolkits;

public sealed class CreateExtrudeTool : Tool {

    private readonly Body _TargetBody;

    public CreateExtrudeTool( Body targetBody ) {
        _TargetBody = targetBody;
    }

    protected override bool OnStart() {
        if ( _TargetBody == null || _TargetBody.Shape?.ShapeType != ShapeType.Area ) {
            Messages.Error( Tr.T( "Extrude_SelectClosed2D" ) );
            return false;
        }

        // 记录本次操作前实体是否已含有浮雕设置
        bool hadRelief = _TargetBody.FindComponent<ReliefSettingsComponent>( false ) != null;

        // Nothing is committed when Extrude.Create returns null, but the viewport is still
        // invalidated.
        var body = Extrude.Create( _TargetBody );
        if ( body != null ) {
            // 首次在区域上执行拉伸、成功构造出实体后，自动为其追加浮雕设置
            if ( !hadRelief ) {
                var rs = _TargetBody.FindComponent<ReliefSettingsComponent>( false );
                if ( rs == null ) {
                    rs = new ReliefSettingsComponent();
                    _TargetBody.AddComponent( rs );
                }
                ReliefMarkPanelViewModel.Shared.SeedComponentForBody( _TargetBody, rs, true );
            }

            CommitChanges();
        }

        WorkspaceController.Invalidate();
        
        Stop(); // 退出工具状态

        return false;
    }
}
