/*
 * Lays horizontal children out left to right and wraps them onto new rows when a row would
 * overflow; vertical orientation keeps ordinary StackPanel behaviour.
 */
namespace TELVIBEX.Window;using System.Windows;using System.Windows.Controls;using System;
/// <summary>
/// Document toolbars are measured against the width limit, others unconstrained. With limit 300 and
/// widths 120, 120, 100, the third starts row two, giving 240 wide and both row heights tall; 0.5
/// absorbs rounding.
/// </summary>
public sealed class WrappingToolbarPanel:StackPanel{protected override Size MeasureOverride(Size availableSize){if(Orientation!=Orientation.Horizontal)return base.MeasureOverride(availableSize);double maximum=Math.Min(availableSize.Width,MaxWidth),row=0,best=0,rowHeight=0,height=0;foreach(UIElement child in InternalChildren){child.Measure(new Size(child is MainWindowDocumentToolbar?maximum:double.PositiveInfinity,availableSize.Height));if(child.Visibility==Visibility.Collapsed)continue;var size=child.DesiredSize;if(row>0&&row+size.Width>maximum+0.5){best=Math.Max(best,row);height+=rowHeight;row=rowHeight=0;}row+=size.Width;rowHeight=Math.Max(rowHeight,size.Height);}return new(Math.Max(best,row),height+rowHeight);}
/// <summary>
/// Wraps against the final width rather than the measured limit.
/// </summary>
protected override Size ArrangeOverride(Size finalSize){if(Orientation!=Orientation.Horizontal)return base.ArrangeOverride(finalSize);double x=0,y=0,rowHeight=0;foreach(UIElement child in InternalChildren){if(child.Visibility==Visibility.Collapsed)continue;var size=child.DesiredSize;if(x>0&&x+size.Width>finalSize.Width+0.5){y+=rowHeight;x=rowHeight=0;}child.Arrange(new Rect(x,y,size.Width,size.Height));x+=size.Width;rowHeight=Math.Max(rowHeight,size.Height);}return finalSize;}}
