/*
 * Previews the XYZ points of rotary surface segments in a window, leaving out motion-only
 * segments. A combo box picks a segment. Changing the selection or resizing either canvas calls
 * Refresh. Refresh collects the segment's point tracks, writes the point count and coordinate
 * ranges, and passes the tracks to Draw twice: once plotting X against Y and once plotting X
 * against Z. Draw fits each view to its canvas with one scale shared by both axes, so shapes keep
 * their proportions.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text; using System.Windows;
using System.Windows.Controls; using System.Windows.Media; using System.Windows.Shapes; using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser; using TELVIBEX.Occt; namespace TELVIBEX.Interaction.Panels.ExtensionAxis;
internal sealed class RotarySurfaceTrajectoryPreview:Window{private readonly RotarySurfaceSegment[] _segments;private readonly Canvas _xy,_xz;private readonly TextBlock _details;private readonly ComboBox _selector;
/// <summary>
/// Filtering here keeps selector indices equal to indices into _segments, which Refresh depends on.
/// </summary>
internal RotarySurfaceTrajectoryPreview(IReadOnlyList<RotarySurfaceSegment> segments){_xy=new(){Background=Brushes.White,ClipToBounds=true};_xz=new(){Background=Brushes.White,ClipToBounds=true};_details=new(){TextWrapping=TextWrapping.Wrap,Margin=new(0,8,0,8)};_selector=new(){MinWidth=180};_segments=[.. segments.Where(s=>!s.MotionOnly)];
Title="旋转曲面轨迹预览";Width=850;Height=590;MinWidth=640;MinHeight=420;WindowStartupLocation=WindowStartupLocation.CenterOwner;ShowInTaskbar=false;
var root=new DockPanel{Margin=new(16)};Content=root;var header=new StackPanel();DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);header.Children.Add(new TextBlock{Text="实际待编译 XYZ · 按分段查看",FontSize=18,FontWeight=FontWeights.SemiBold,Margin=new(0,0,0,8)});header.Children.Add(_selector);header.Children.Add(_details);
var footer=new StackPanel();DockPanel.SetDock(footer,Dock.Bottom);root.Children.Add(footer);footer.Children.Add(new TextBlock{Text="XY 为平面位置，XZ 为高度截面；各视图等比例显示。没有发出运动或激光指令。",TextWrapping=TextWrapping.Wrap,Margin=new(0,10,0,10)});
var close=new Button{Content="关闭",Width=90,HorizontalAlignment=HorizontalAlignment.Right,IsCancel=true};close.Click+=(_,_)=>Close();footer.Children.Add(close);
var grid=new Grid();grid.ColumnDefinitions.Add(new());grid.ColumnDefinitions.Add(new());root.Children.Add(grid);grid.Children.Add(Frame("XY / mm",_xy,0));grid.Children.Add(Frame("XZ / mm",_xz,1));
// Selecting index 0 last fires Refresh after all handlers are attached. If no segments exist,
// nothing is selected and Refresh exits at once.
foreach(var s in _segments)_selector.Items.Add(s.Label);_selector.SelectionChanged+=(_,_)=>Refresh();_xy.SizeChanged+=(_,_)=>Refresh();_xz.SizeChanged+=(_,_)=>Refresh();if(_segments.Length>0)_selector.SelectedIndex=0;}
private static GroupBox Frame(string label,Canvas canvas,int column){var box=new GroupBox{Header=label,Content=canvas,Margin=new(4),Padding=new(5)};Grid.SetColumn(box,column);return box;}
/// <summary>
/// Dropping tracks with null or empty Points lets Draw read line[0] without checks.
/// </summary>
private void Refresh(){if(_selector.SelectedIndex<0)return;var s=_segments[_selector.SelectedIndex];var tracks=s.Groups.SelectMany(g=>g.Tracks).Where(t=>!t.IsInputWait&&!t.IsOutputWrite&&(t.Points?.Count??0)>0).ToArray();var pts=tracks.SelectMany(t=>t.Points).ToArray();if(pts.Length==0){_xy.Children.Clear();_xz.Children.Clear();_details.Text=string.Empty;return;}
_details.Text=$"分段 {_selector.SelectedIndex+1}/{_segments.Length} · 旋转姿态 {s.AngleDegrees:0.######}° · {pts.Length} 个轨迹点\nX [{pts.Min(p=>p.X):0.###}, {pts.Max(p=>p.X):0.###}]  Y [{pts.Min(p=>p.Y):0.###}, {pts.Max(p=>p.Y):0.###}]  Z [{pts.Min(p => p.Z):0.###}, {pts.Max(p => p.Z):0.###}] mm";
Draw(_xy,tracks.Select(t=>t.Points).ToArray(),false);Draw(_xz,tracks.Select(t=>t.Points).ToArray(),true);}
/// <summary>
/// Before layout the canvases have zero size, so this exits and the later SizeChanged event
/// redraws.
/// </summary>
private static void Draw(Canvas canvas,IReadOnlyList<IReadOnlyList<Pnt>> lines,bool useZ){canvas.Children.Clear();if(canvas.ActualWidth<1||canvas.ActualHeight<1)return;
// The smaller of the two ratios wins. A 424×224 canvas with an X span of 100 and a height span of
// 20 gives min(4, 10) = 4 pixels per mm on both axes. The 0.001 floor avoids dividing by zero when
// all points share a value.
var all=lines.SelectMany(x=>x).ToArray();Func<Pnt,double> h=p=>useZ?p.Z:p.Y;double minX=all.Min(p=>p.X),maxX=all.Max(p=>p.X),minY=all.Min(h),maxY=all.Max(h);var scale=Math.Min((canvas.ActualWidth-24)/Math.Max(.001,maxX-minX),(canvas.ActualHeight-24)/Math.Max(.001,maxY-minY));
// The height is subtracted because WPF's Y axis grows downward. A one-point track gets a one-pixel
// stub so it stays visible.
Point P(Pnt p)=>new(canvas.ActualWidth/2+(p.X-(minX+maxX)/2)*scale,canvas.ActualHeight/2-(h(p)-(minY+maxY)/2)*scale);var geo=new StreamGeometry();using(var context=geo.Open())foreach(var line in lines){var p0=P(line[0]);context.BeginFigure(p0,false,false);if(line.Count==1)context.LineTo(new(p0.X+1,p0.Y),true,false);else for(int i=1;i<line.Count;i++)context.LineTo(P(line[i]),true,false);}geo.Freeze();
canvas.Children.Add(new Path{Data=geo,Stroke=useZ?Brushes.DarkOrange:Brushes.SteelBlue,StrokeThickness=1.2});}}
