using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction.Editors.Shapes;

/// <summary>
/// Property editor for engraving settings shared by the selected shapes.
/// 用于编辑所选图形共同雕刻设置的属性编辑器。
/// </summary>
public partial class ObjectEngravingPropertyPanel : PropertyPanel, IPropertyTopologyDraftPage
{
    private sealed partial record SavedProgramDraft
    {
        /// <summary>
        /// The draft applies only while its sources are exactly the current targets, each with an
        /// unchanged stage program; with no sources and no targets it matches.
        /// </summary>
        internal bool MatchesSources(ObjectEngravingPropertyPanel page)
        {
            // Before is indexed in step with Sources, so each saved program is compared with its
            // own source.
            return Sources.Length == page._TargetSources.Count &&
                Sources.Select((source, index) =>
                    page._TargetSources.Values.Contains(source) && source.OrderedProgram.Equals(Before[index]))
                    .All(value => value);
        }

        /// <summary>
        /// The stage seeds saved with the draft, each with the config it belongs to.
        /// </summary>
        internal IEnumerable<(EngravingConfig Source, ObjectEngravingProgram Seed)> Seeds =>
            State.Seeds.Select(static pair => (pair.Key, pair.Value));
    }
}
