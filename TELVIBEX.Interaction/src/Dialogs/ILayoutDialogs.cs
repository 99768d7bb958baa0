/*
 * Layout option sets: what selected objects align to, the operation done on each axis, and the
 * area that distribution spans.
 */
namespace TELVIBEX.Interaction.Dialogs;

enum LayoutAlignmentTarget
{
    LastSelected,
    PageEdge,
    PageCenter
}

enum LayoutAxisOperation
{
    None,
    Minimum,
    Center,
    Maximum,
    Spacing
}

enum LayoutDistributionArea
{
    Selection,
    Page,
    Margins
}
