/*
 * Shows a hover card with the name and layer of the entity under the pointer in one viewport, and
 * for a Body also its position and size. Connect subscribes to the workspace controller's hover
 * event, to workspace setting changes and to window deactivation, and Disconnect undoes this.
 * Hover stores the pointer in device-independent units. For the same entity it only moves the
 * card; for a new valid entity it records the entry time from Clock and starts the background
 * timer. Reset is the shared way out: it stops the timer, collapses the card, unhooks the entity
 * and clears the text.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Utilities;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels;

public sealed partial class ObjectInformationOverlay : Canvas
{
    /// <summary>
    /// Setting Viewport calls Connect, which first disconnects from the previous controller, so
    /// switching viewports never leaves old handlers attached.
    /// </summary>
    public static readonly DependencyProperty ViewportProperty=DependencyProperty.Register(nameof(Viewport),typeof(ViewportController),typeof(ObjectInformationOverlay),new PropertyMetadata(null,(d,_)=>((ObjectInformationOverlay)d).Connect()));
    public ViewportController Viewport {get=>(ViewportController)GetValue(ViewportProperty);set=>SetValue(ViewportProperty,value);}
    /// <summary>
    /// Background-priority timer firing every 25 ms; each tick calls Pulse.
    /// </summary>
    private readonly DispatcherTimer _timer=new(DispatcherPriority.Background){Interval=TimeSpan.FromMilliseconds(25)};
    private readonly Border _card;private readonly TextBlock _name;private readonly TextBlock _details;private WorkspaceController? _owner;private InteractiveEntity? _entity;private Window? _window;private Point _point;private double _entered,_shown;private bool _expired;
    internal bool IsInformationVisible=>_card.Visibility==Visibility.Visible;internal string InformationText=>_name.Text+"\n"+_details.Text;internal FrameworkElement InformationCard=>_card;
    /// <summary>
    /// Converts Stopwatch ticks to milliseconds, e.g. a timestamp of 20,000,000 at a frequency of
    /// 10,000,000 gives 2000 ms; it is settable so another time source can be supplied.
    /// </summary>
    internal Func<double> Clock{get;set;}=()=>Stopwatch.GetTimestamp()*1000.0/Stopwatch.Frequency;
    /// <summary>
    /// The overlay is not hit-testable, so pointer input reaches the viewport underneath; the card
    /// starts collapsed, and every resize re-places it.
    /// </summary>
    public ObjectInformationOverlay(){IsHitTestVisible=false;ClipToBounds=true;_name=new TextBlock{FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap};_details=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,4,0,0)};var panel=new StackPanel();panel.Children.Add(_name);panel.Children.Add(_details);_card=new Border{Child=panel,Padding=new Thickness(8,6,8,6),Visibility=Visibility.Collapsed,BorderThickness=new Thickness(1),BorderBrush=Brushes.Gray,ClipToBounds=true};Children.Add(_card);_timer.Tick+=(_,_)=>Pulse();Loaded+=(_,_)=>Connect();Unloaded+=(_,_)=>Disconnect();IsVisibleChanged+=(_,_)=>{if(!IsVisible)Reset();};SizeChanged+=(_,_)=>PlaceCard();}
    /// <summary>
    /// Disconnect runs first so repeated calls never subscribe twice; nothing is hooked until the
    /// overlay is loaded and has a Viewport with a workspace controller.
    /// </summary>
    private void Connect(){Disconnect();if(!IsLoaded||Viewport is null)return;_owner=Viewport.WorkspaceController;if(_owner==null)return;_owner.ObjectHoverChanged+=Hover;_owner.Workspace.PropertyChanged+=SettingsChanged;_window=Window.GetWindow(this);if(_window is not null)_window.Deactivated+=WindowDeactivated;}
    private void Disconnect(){Reset();if(_owner!=null){_owner.ObjectHoverChanged-=Hover;_owner.Workspace.PropertyChanged-=SettingsChanged;}if(_window is not null)_window.Deactivated-=WindowDeactivated;_window=null;_owner=null;}
    private void WindowDeactivated(object? sender,EventArgs e)=>Reset();
    /// <summary>
    /// Any setting whose name starts with "ObjectInfo", or a change of ruler unit, hides the card,
    /// because these affect whether it shows, where it sits or how its numbers read.
    /// </summary>
    private void SettingsChanged(object? sender,PropertyChangedEventArgs e){if((e.PropertyName?.StartsWith("ObjectInfo",StringComparison.Ordinal)??false)||e.PropertyName==nameof(TELVIBEX.Core.Workspace.RulerUnit))Reset();}
    private void EntityChanged(object? sender,PropertyChangedEventArgs e)=>Reset();
    /// <summary>
    /// A null entity or a hover from another viewport hides the card. Dividing by DpiScale (1 when
    /// not positive) turns (300,150) at 1.5 into (200,100). A new entity is subscribed for
    /// PropertyChanged, so edits to it hide the card, and it is dropped at once if it fails
    /// ValidTarget.
    /// </summary>
    private void Hover(ViewportController source,InteractiveEntity? entity,Point point){if(source!=Viewport||entity==null){Reset();return;}double a=source.DpiScale>0?source.DpiScale:1;_point=new Point(point.X/a,point.Y/a);if(entity==_entity){PlaceCard();return;}Reset();_entity=entity;_entity.PropertyChanged+=EntityChanged;if(!ValidTarget()){Reset();return;}_entered=Clock();_timer.Start();Pulse();}
    /// <summary>
    /// The entity qualifies only if it still belongs to the current document, the viewport and
    /// controller are the current interactive context, input is possible, and no navigation,
    /// selection, suspended rendering or hover-suppressing tool is active.
    /// </summary>
    private bool ValidTarget()
    {
        var document=_owner?.Workspace.Model;
        return IsLoaded && IsVisible && _entity is not null && _owner?.IsDisposed==false && (Viewport?.CanProcessInput??false) && Viewport.HasRenderWindow && !Viewport.IsRenderingSuspended && !_owner.IsRenderingSuspended && !Viewport.IsPointerNavigationActive && !_owner.IsSelecting
               && _owner.CurrentTool?.SuppressHoverHighlight!=true && InteractiveContext.Current?.WorkspaceController==_owner && InteractiveContext.Current?.ViewportController==Viewport && document!=null && _entity.OwnerDocument==document && document.FindInstance(_entity.Guid)==_entity && _entity.IsVisible && _entity.Layer?.IsVisible!=false && _owner.Workspace.ObjectInfoEnabled;
    }
    private void BuildInformation()
    {
        // An empty or null name shows the localized "none" text instead.
        _name.Text=string.IsNullOrEmpty(_entity!.Name)?Tr.T("Common_None"):_entity.Name;
        _details.Text=Tr.T("OptInfo_Layer")+": "+(_entity.Layer?.Name??"—");
        if(_entity is not Body body)return;
        // With inch units, millimetre values are divided by 25.4, e.g. 50.8 becomes "2";
        // non-finite values show as a dash, and the invariant culture gives at most three
        // decimals.
        double factor=_owner!.Workspace.RulerUnit==TELVIBEX.Core.Workspace.RulerUnits.In?25.4:1;
        string Number(double v)=>double.IsFinite(v)?(v/factor).ToString("0.###",System.Globalization.CultureInfo.InvariantCulture):"—";
        string unit=factor==1?"mm":"in";
        var position=body.Position;_details.Text+=$"\n{Tr.T("OptInfo_Position")}: X {Number(position.X)}  Y {Number(position.Y)}  Z {Number(position.Z)} {unit}";
        if(_owner.VisualObjects.Get(body,false) is VisualShape visual)
        {
            // The lightweight solid box is preferred; the rendered bounds are tried only if that
            // fails.
            bool found=LightweightBoundsHelper.TryGetSolidWorldBox(body,out var box) || visual.TryGetRenderedWorldBounds(out box);
            // The using block disposes the box even when neither lookup found bounds. Each size is
            // the max corner minus the min corner on that axis.
            using(box){if(!found)return;var min=box.CornerMin();var max=box.CornerMax();_details.Text+=$"\n{Tr.T("OptInfo_Size")}: X {Number(max.X-min.X)}  Y {Number(max.Y-min.Y)}  Z {Number(max.Z-min.Z)} {unit}";}
        }
    }
    private void PlaceCard()
    {
        // Placement needs a visible card and an overlay that has already been laid out.
        if(!IsInformationVisible||ActualWidth<=0||ActualHeight<=0)return;
        // With the shade setting on, a 4-unit margin is kept from every edge.
        double edge=_owner?.Workspace.ObjectInfoShade==true?4:0;
        double availableWidth=Math.Max(0,ActualWidth-edge*2),availableHeight=Math.Max(0,ActualHeight-edge*2);
        // Width is capped at 340 and the card is measured within the remaining space, so
        // DesiredSize can be used below.
        _card.MaxWidth=Math.Min(340,availableWidth);_card.MaxHeight=availableHeight;_card.Measure(new Size(_card.MaxWidth,_card.MaxHeight));
        var size=_card.DesiredSize;double left=_point.X+16,top=_point.Y+20;
        // The card sits 16 right and 20 below the pointer, and flips to the other side when it
        // would overflow. Example: pointer X 500, width 600, card 200 gives 516, and 716 > 600, so
        // left becomes 500-200-12 = 288.
        if(left+size.Width>ActualWidth)left=_point.X-size.Width-12;if(top+size.Height>ActualHeight)top=_point.Y-size.Height-12;
        // Math.Max keeps the clamp's upper bound from falling below edge when the card is wider
        // than the space left.
        Canvas.SetLeft(_card,Math.Clamp(left,edge,Math.Max(edge,ActualWidth-size.Width-edge)));
        Canvas.SetTop(_card,Math.Clamp(top,edge,Math.Max(edge,ActualHeight-size.Height-edge)));
    }
    /// <summary>
    /// Safe to call repeatedly: it unhooks the entity's handler before dropping the reference, so
    /// that entity can no longer reset the card.
    /// </summary>
    internal void Reset()
    {_timer.Stop();_card.Visibility=Visibility.Collapsed;_expired=false;if(_entity!=null)_entity.PropertyChanged-=EntityChanged;_entity=null;_name.Text=_details.Text="";}
}
