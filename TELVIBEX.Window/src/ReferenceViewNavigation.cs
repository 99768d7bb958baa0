/*
 * Provides a small navigation pad for the 3D reference viewport. It has pan or rotate arrows,
 * zoom, fit-all, and a step-factor slider. Each button click is sent through the navigate delegate
 * along with the current slider value. Before forwarding, the click checks the availability
 * predicate. A 250 ms background timer, which runs only while the control is loaded, re-evaluates
 * that predicate and enables or disables every button together. The default delegate,
 * ApplyToViewport, turns the action and factor into concrete pan, rotate or zoom amounts on the
 * current viewport controller.
 */
namespace TELVIBEX.Window;

using TELVIBEX.Resources.Localization;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;

/// <summary>Navigation pad for the 3D reference viewport.</summary>
public sealed class ReferenceViewNavigation:UserControl{
 /// <summary>
 /// Holds the pad buttons in creation order so RefreshAvailability can toggle them as one set; the
 /// last entry is the Fit button.
 /// </summary>
 private readonly List<Button>_buttons=[];
 private readonly RadioButton _rotate;
 private readonly Slider _factor;
 private readonly Func<bool>_available;
 private readonly Action<ReferenceViewAction,double>_navigate;
 private readonly DispatcherTimer _refresh;
 /// <summary>
 /// The parameterless constructor targets the current interactive viewport. The pad counts as
 /// available only when that viewport has a render window and is not locked to a plane; the same
 /// test ApplyToViewport repeats.
 /// </summary>
 public ReferenceViewNavigation():this(ApplyToViewport,()=>
  TELVIBEX.Interaction.InteractiveContext.Current?.ViewportController is{HasRenderWindow:true,LockedToPlane:false}){}
 internal ReferenceViewNavigation(
  Action<ReferenceViewAction,double>navigate,Func<bool>available){
  _navigate=navigate;_available=available;
  StackPanel root=new(){Margin=new(8)};
  // Builds a group name unique to this instance, so the Move/Rotate pair of one pad never joins
  // the radio group of another pad.
  string group="ViewNavigation_"+Guid.NewGuid().ToString("N");
  var mode=new WrapPanel{Margin=new(0,0,0,8)};
  mode.Children.Add(new RadioButton{Content=Tr.T("P3D_MoveMode"),IsChecked=true,GroupName=group,Margin=new(0,0,12,4)});
  _rotate=new RadioButton{Content=Tr.T("P3D_RotateMode"),GroupName=group,Margin=new(0,0,0,4)};
  AutomationProperties.SetAutomationId(_rotate,"ReferenceViewRotate");mode.Children.Add(_rotate);
  root.Children.Add(mode);
  var pad=new Grid{HorizontalAlignment=HorizontalAlignment.Left};
  // Lays out a 3x4 grid. The arrows form a cross in columns 0 to 2, and column 3, which is 50 wide
  // instead of 40, holds zoom in, zoom out and fit.
  for(int r=0;r<3;r++)pad.RowDefinitions.Add(new(){Height=new(40)});
  for(int c=0;c<4;c++)pad.ColumnDefinitions.Add(new(){Width=new(c==3?50:40)});
  // The direction lambdas read the Rotate radio button at click time, so switching mode changes
  // what the next click does without rebuilding the buttons.
  Button(pad,"↑","ReferenceViewUp",0,1,()=>_rotate.IsChecked==true
   ?ReferenceViewAction.RotateUp:ReferenceViewAction.PanUp);
  Button(pad,"←","ReferenceViewLeft",1,0,()=>_rotate.IsChecked==true
   ?ReferenceViewAction.RotateLeft:ReferenceViewAction.PanLeft);
  Button(pad,"→","ReferenceViewRight",1,2,()=>_rotate.IsChecked==true
   ?ReferenceViewAction.RotateRight:ReferenceViewAction.PanRight);
  Button(pad,"↓","ReferenceViewDown",2,1,()=>_rotate.IsChecked==true
   ?ReferenceViewAction.RotateDown:ReferenceViewAction.PanDown);
  Button(pad,"+","ReferenceViewZoomIn",0,3,()=>ReferenceViewAction.ZoomIn);
  Button(pad,"−","ReferenceViewZoomOut",1,3,()=>ReferenceViewAction.ZoomOut);
  Button(pad,"□","ReferenceViewFit",2,3,()=>ReferenceViewAction.Fit);
  // Fit is the most recently added button, so [^1] selects it for the tooltip.
  _buttons[^1].ToolTip=Tr.T("VwTb_FitAll");root.Children.Add(pad);
  // The factor snaps to 0.25 steps between 0.5 and 20. It scales every pan, rotate and zoom step
  // linearly; 1 is the neutral step.
  _factor=new(){Minimum=.5,Maximum=20,Value=1,TickFrequency=.25,IsSnapToTickEnabled=true,Margin=new(0,8,0,2)};
  AutomationProperties.SetAutomationId(_factor,"ReferenceViewFactor");
  var value=new TextBlock{TextAlignment=TextAlignment.Center};
  void RefreshFactorText()=>value.Text=Tr.T("ReferenceUi_ViewFactor")+"  "
   +_factor.Value.ToString("0.##",System.Globalization.CultureInfo.CurrentCulture);
  _factor.ValueChanged+=(_,_)=>RefreshFactorText();
  RefreshFactorText();
  root.Children.Add(_factor);root.Children.Add(value);Content=root;
  // Polls availability because the predicate reads external viewport state that raises no change
  // notification here.
  _refresh=new(DispatcherPriority.Background){Interval=TimeSpan.FromMilliseconds(250)};
  _refresh.Tick+=(_,_)=>RefreshAvailability();
  Loaded+=(_,_)=>{RefreshAvailability();_refresh.Start();};
  // Stops the timer once the pad leaves the tree and sets the initial enabled state before the
  // first Loaded event.
  Unloaded+=(_,_)=>_refresh.Stop();RefreshAvailability();
 }
 private void Button(Grid pad,string text,string id,int row,int column,Func<ReferenceViewAction>action){
  var button=new Button{Content=text,FontSize=22,FontWeight=FontWeights.Bold,Margin=new(2),Padding=new(0),MinWidth=0};
  AutomationProperties.SetAutomationId(button,id);
  // Re-checks availability on click, because the viewport can change between two timer ticks.
  button.Click+=(_,_)=>{if(_available())_navigate(action(),_factor.Value);};
  Grid.SetRow(button,row);Grid.SetColumn(button,column);pad.Children.Add(button);_buttons.Add(button);
 }
 internal void RefreshAvailability(){bool enabled=_available();foreach(var button in _buttons)button.IsEnabled=enabled;}
 private static void ApplyToViewport(ReferenceViewAction action,double factor){
  var viewport=TELVIBEX.Interaction.InteractiveContext.Current?.ViewportController;
  // Does nothing when there is no render window or the view is locked to a plane, matching the
  // default availability test.
  if(viewport is not{HasRenderWindow:true,LockedToPlane:false})return;
  double viewScale=viewport.Viewport.Scale;
  bool panning=action is ReferenceViewAction.PanLeft or ReferenceViewAction.PanRight or ReferenceViewAction.PanUp or ReferenceViewAction.PanDown;
  // Panning divides by the viewport scale, so a zero, negative, NaN or infinite scale aborts the
  // pan instead of producing an invalid offset.
  if(panning&&(!double.IsFinite(viewScale)||viewScale<=0))return;
  // The pan step is in view units. For example, a factor of 2 at scale 4 gives 20*2/4 = 10. A
  // factor of 0.5 gives a 2.5 degree rotation and a zoom of 0.1.
  double screenStep=panning?20*factor/viewScale:0,angle=5*factor;
  switch(action){
   case ReferenceViewAction.PanLeft:viewport.Pan(-screenStep,0);break;
   case ReferenceViewAction.PanRight:viewport.Pan(screenStep,0);break;
   case ReferenceViewAction.PanUp:viewport.Pan(0,screenStep);break;
   case ReferenceViewAction.PanDown:viewport.Pan(0,-screenStep);break;
   case ReferenceViewAction.RotateLeft:viewport.Rotate(-angle,0,0);break;
   case ReferenceViewAction.RotateRight:viewport.Rotate(angle,0,0);break;
   case ReferenceViewAction.RotateUp:viewport.Rotate(0,-angle,0);break;
   case ReferenceViewAction.RotateDown:viewport.Rotate(0,angle,0);break;
   case ReferenceViewAction.ZoomIn:viewport.Zoom(.2*factor);break;
   case ReferenceViewAction.ZoomOut:viewport.Zoom(-.2*factor);break;
   case ReferenceViewAction.Fit:viewport.ZoomFitAll();break;
  }
 }
}
