/*
 * Hosts the 2.5D machining workflow behind a loading placeholder. It builds the heavy control only
 * after the host is loaded and the dispatcher has drained its render and input work. A generation
 * counter, bumped by TryClose and by each initialization start, lets a stale async continuation
 * detect that it belongs to an older state and stop before mounting anything. Once built, the
 * workflow is kept: TryClose only detaches it, and Resume reattaches it. Content changes refresh
 * the UI Automation tree of the host and its nearest ancestor with a peer, so automation clients
 * see the swap from placeholder to workflow.
 */
namespace TELVIBEX.Window;

using System;
using System.Diagnostics;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Resources.Localization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

/// <summary>Host that creates the 2.5D machining workflow on demand and keeps it across close and resume.</summary>
public sealed class ReliefWizardHost:ContentControl{
 private bool _closed,_scheduled,_automationRefreshQueued;
 private int _initializationGeneration;
 private readonly TextBlock _loadingText;
 public ThreeDMachiningControl?Workflow{get;private set;}
 /// <summary>Run once on the workflow when it is built (a page asked for before the wizard rendered).</summary>
 internal Action<ThreeDMachiningControl>?WorkflowBuilt{get;set;}
 public ReliefWizardHost(){
  HorizontalContentAlignment=HorizontalAlignment.Stretch;VerticalContentAlignment=VerticalAlignment.Stretch;
  AutomationProperties.SetAutomationId(this,"ReliefWizardHost");
  _loadingText=new(){Text=Tr.T("EngP_Loading"),FontSize=14,Foreground=new SolidColorBrush(Color.FromRgb(86,102,118)),Margin=new(0,0,0,12),TextWrapping=TextWrapping.Wrap};
  var loading=new StackPanel{Margin=new(18)};loading.Children.Add(_loadingText);loading.Children.Add(new ProgressBar{IsIndeterminate=true,Height=6});
  AutomationProperties.SetAutomationId(loading,"ReliefWizardLoading");Content=loading;
  Loaded+=InitializeAfterRender;
  Loaded+=(_,_)=>QueueAutomationRefresh();
 }
 protected override AutomationPeer OnCreateAutomationPeer()
  => new ReliefWizardHostPeer(this);
 protected override void OnContentChanged(object oldContent,object?newContent){
  base.OnContentChanged(oldContent,newContent);
  // Refreshes the host's own peer synchronously and queues a deferred refresh for after layout.
  RefreshAutomationPeer(UIElementAutomationPeer.FromElement(this));
  QueueAutomationRefresh();
 }
 private void QueueAutomationRefresh(){
  // The flag merges several content changes in one dispatcher pass into a single queued refresh;
  // the refresh is skipped entirely during dispatcher shutdown.
  if(_automationRefreshQueued||Dispatcher.HasShutdownStarted)return;
  _automationRefreshQueued=true;
  Dispatcher.BeginInvoke(DispatcherPriority.Loaded,new Action(()=>{
   _automationRefreshQueued=false;
   RefreshAutomationPeer(UIElementAutomationPeer.FromElement(this));
   // Walks up the visual tree and refreshes only the first ancestor that already has a peer, so
   // the parent's child list picks up the new content.
   for(DependencyObject?parent=VisualTreeHelper.GetParent(this);
    parent is not null;parent=VisualTreeHelper.GetParent(parent)){
    if(parent is UIElement element){
     var peer=UIElementAutomationPeer.FromElement(element);
     if(peer is not null){RefreshAutomationPeer(peer);break;}
    }
   }
  }));
 }
 private static void RefreshAutomationPeer(AutomationPeer?peer){
  if(peer is null)return;peer.ResetChildrenCache();peer.InvalidatePeer();
 }
 private sealed class ReliefWizardHostPeer:FrameworkElementAutomationPeer{
  public ReliefWizardHostPeer(ReliefWizardHost owner):base(owner){}
  protected override string GetClassNameCore()=>nameof(ReliefWizardHost);
  protected override AutomationControlType GetAutomationControlTypeCore()=>AutomationControlType.Pane;
  protected override bool IsControlElementCore()=>true;
  protected override bool IsContentElementCore()=>true;
 }
 private async void InitializeAfterRender(object sender,RoutedEventArgs e){
  if(_closed||_scheduled)return;_scheduled=true;
  // Any Resume/close generation invalidates the async continuation before it
  // can mount or publish a workflow that belongs to an older state.
  int generation=++_initializationGeneration;
  try{
   // Yields at Render priority and then at Input priority, letting the loading placeholder draw
   // and pending input run before the expensive workflow constructor blocks the UI thread.
   await Dispatcher.InvokeAsync(()=>{},DispatcherPriority.Render);
   await Dispatcher.InvokeAsync(()=>{},DispatcherPriority.Input);
   // After the awaits, the host may have been closed, unloaded or re-initialized; any of these
   // abandons this run.
   if(_closed||!IsLoaded||generation!=_initializationGeneration)return;
   var stopwatch=Stopwatch.StartNew();
   // Reuses an existing workflow so that close and resume keep its state.
   Workflow??=new ThreeDMachiningControl();
   HardwareRuntimeLog.Write("UI.25D.WizardControlsCreated",
    "elapsedMs=" + stopwatch.ElapsedMilliseconds);
   Content=Workflow;
   WorkflowBuilt?.Invoke(Workflow);WorkflowBuilt=null;
  }catch(Exception ex){
   _loadingText.Text=OperatorErrorText.Format(ex);
   HardwareRuntimeLog.Write("UI.25D.WizardLoadFailed",ex.Message,null,ex);
  }finally{
   // Clears the scheduled flag only when this run is still current and produced no workflow, such
   // as after an exception or an unload. A later Loaded event can then retry; a superseded run
   // leaves the flag to the newer run.
   if(generation==_initializationGeneration&&!_closed&&Workflow is null)_scheduled=false;
  }
 }
 /// <summary>
 /// Returns 33% of the available width clamped to 320..440, or 380 when the width is unusable. For
 /// example, 1200 gives 396, 600 gives 320, and 2000 gives 440.
 /// </summary>
 internal static double WidthForAvailableSpace(double available)
  => !double.IsFinite(available)||available<=0?380:Math.Clamp(available*.33,320,440);
 public void Resume(){
  _closed=false;
  if(Workflow is not null){Content=Workflow;return;}
  // When the host is not loaded, the Loaded handler starts initialization instead; resetting the
  // flag lets it run again.
  _scheduled=false;if(IsLoaded)InitializeAfterRender(this,new RoutedEventArgs());
 }
 public bool TryClose(){
  // Refuses to close while the wizard is busy, except during its own initialization.
  if(Workflow?.IsWizardBusy==true&&!Workflow.IsWizardInitializing){
   Workflow.ShowWizardMessage(Tr.T("Wizard_StopBeforeClose"));return false;
  }
  // Bumping the generation invalidates any in-flight initialization. The workflow instance is kept
  // so that Resume can reattach it.
  _closed=true;_initializationGeneration++;Workflow?.CloseToolWindows();
  Content=null;return true;
 }
}
