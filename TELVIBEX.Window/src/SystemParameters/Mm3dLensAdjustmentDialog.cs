/*
 * A WPF dialog for adjusting one lens. It edits the lens geometry (field, offset, scale, rotation,
 * distortion, trapezoid and parallelogram) and the settings for a trial mark, and it builds its
 * whole layout in code. Text boxes are parsed into a validated clone of the session geometry,
 * which is then copied into `Session.Geometry`. Trial runs, stops, child pages and library saves
 * all go through callback properties set by the host. The flags `_busy`, `_openingChild`,
 * `_openingNewLens`, `_stopFailed` and `_stopTask` gate every action, and `UpdateEnabled`
 * recomputes the controls from them. Unfinished input survives in JSON draft files keyed by a hash
 * of `DraftIdentity`, and fingerprints detect unsaved changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using Microsoft.Win32;
using System.Windows.Input;

namespace TELVIBEX.Window.SystemParameters {
/// <summary>
/// `_bowGeometryRevision` is raised each time a bow result is adopted. `InvokeChildAsync` compares
/// it with a snapshot to decide whether the distortion boxes may be reverted after a child page
/// closes.
/// </summary>
internal sealed class Mm3dLensAdjustmentDialog:System.Windows.Window{int _bowGeometryRevision;

/// <summary>
/// These are the four distortion keys that `AdoptBowGeometryResult` writes. When the revision has
/// moved, the draft restore in `InvokeChildAsync` skips exactly these keys.
/// </summary>
static bool IsBowGeometryField(string key)=>key is "DistortionX" or "DistortionXN" or "DistortionY" or "DistortionYN";

/// <summary>
/// Builds a validated geometry from the current text without touching `Session`. Unlike
/// `ReadGeometryInputs`, a box that does not parse falls back to the session value instead of
/// throwing. Only `Validate` can still throw here.
/// </summary>
internal Mm3dLensGeometry ReadBowGeometryDraft(){
 Mm3dLensGeometry g=Session.Geometry.Clone();
 g.FieldMm=ReadBowValue("FieldMm",g.FieldMm);
 g.OffsetX=ReadBowValue("OffsetX",g.OffsetX);
 g.OffsetY=ReadBowValue("OffsetY",g.OffsetY);
 g.ScaleX=ReadBowValue("ScaleX",g.ScaleX,true);
 g.ScaleY=ReadBowValue("ScaleY",g.ScaleY,true);
 g.RotateAngle=ReadBowValue("RotateAngle",g.RotateAngle);
 g.RotateCenterX=ReadBowValue("RotateCenterX",g.RotateCenterX);
 g.RotateCenterY=ReadBowValue("RotateCenterY",g.RotateCenterY);
 g.DistortionX=ReadBowValue("DistortionX",g.DistortionX);
 g.DistortionXN=ReadBowValue("DistortionXN",g.DistortionXN);
 g.DistortionY=ReadBowValue("DistortionY",g.DistortionY);
 g.DistortionYN=ReadBowValue("DistortionYN",g.DistortionYN);
 g.TrapezoidX=ReadBowValue("TrapezoidX",g.TrapezoidX);
 g.TrapezoidY=ReadBowValue("TrapezoidY",g.TrapezoidY);
 g.OrthoX=ReadBowValue("OrthoX",g.OrthoX);
 g.OrthoY=ReadBowValue("OrthoY",g.OrthoY);
 g.UseDistortionAdvance=_advanced.IsChecked==true;
 g.Validate();
 return g;
}

/// <summary>
/// For the scale keys, text that still equals the presented string returns the exact stored ratio,
/// so display rounding never leaks in. Otherwise the percent text is divided by 100, so "99.5"
/// becomes 0.995. Unparsable, NaN or infinite text returns `accepted` unchanged.
/// </summary>
double ReadBowValue(string key,double accepted,bool scale=false){
 string text=_geometryInputs[key].Text;
 if(scale&&_scalePresentation.TryGetValue(key,out var presented)&&text==presented.text)return presented.ratio;
 if(!double.TryParse(text,NumberStyles.Float,CultureInfo.CurrentCulture,out double value)||!double.IsFinite(value))return accepted;
 return scale?value/100:value;
}

/// <summary>
/// Copies only the four distortion values and the advance flag into the live session geometry, then
/// shows them in the boxes. The other geometry fields and the typed text for them stay as they are.
/// </summary>
internal void AdoptBowGeometryResult(Mm3dLensGeometry result){
 ArgumentNullException.ThrowIfNull(result);
 result.Validate();
 // The previous `_loading` value is kept rather than reset to false, because this can run inside
 // another `_loading` section. Setting `_loading` keeps the `TextChanged` mirroring in
 // `GeometryInput` from overwriting the negative boxes.
 bool old=_loading;
 _loading=true;
 try{
  Mm3dLensGeometry g=Session.Geometry;
  g.DistortionX=result.DistortionX;
  g.DistortionXN=result.DistortionXN;
  g.DistortionY=result.DistortionY;
  g.DistortionYN=result.DistortionYN;
  g.UseDistortionAdvance=result.UseDistortionAdvance;
  // Round-trip ("R") formatting lets `ReadGeometryInputs` parse back the exact double that was
  // adopted.
  foreach(var item in new[]{("DistortionX",result.DistortionX),("DistortionXN",result.DistortionXN),("DistortionY",result.DistortionY),("DistortionYN",result.DistortionYN)})_geometryInputs[item.Item1].Text=item.Item2.ToString("R",CultureInfo.CurrentCulture);
  _advanced.IsChecked=result.UseDistortionAdvance;
  // Wrap-around on overflow is harmless here, because the revision is only ever compared for
  // equality.
  unchecked{++_bowGeometryRevision;}
  LastError=null;
  _status.Text="七线结果已回填，请保存镜头校正。";
 }finally{_loading=old;UpdateEnabled();}
}

/// <summary>
/// The current draft scope. It is part of `DraftIdentity`, and so it decides which draft files are
/// used.
/// </summary>
internal string LensSerialScope=>_draftScope;
/// <summary>
/// A new scope changes `DraftIdentity` and with it both draft paths. Native options are re-saved
/// under the new path. The raw draft is rewritten there only if one existed at the old path, which
/// is why that check runs before `_draftScope` changes. The old files are left in place.
/// </summary>
internal void RebindLensSerialScope(string serial){
 if(_draftScope==serial)return;
 bool hadRawDraft=!string.IsNullOrWhiteSpace(SavedDraftPath)&&File.Exists(SavedDraftPath);
 _draftScope=serial;
 SaveNativeOutputOptions();
 if(hadRawDraft)SaveRawDraft();
}
 static readonly System.Windows.Media.FontFamily UiFont=new("Microsoft YaHei UI");
	static readonly System.Windows.Media.FontFamily NumberFont=new("Segoe UI");
	/// <summary>
	/// Named floating-point literals let NaN and infinity in the trial settings serialize without a
	/// `JsonException`.
	/// </summary>
	static readonly JsonSerializerOptions DraftJson=new(){NumberHandling=JsonNumberHandling.AllowNamedFloatingPointLiterals};
 /// <summary>
 /// Keyed by property name. `GeometryInput` and `TrialInput` fill these during construction, and
 /// the other methods index them by those same strings.
 /// </summary>
 readonly Dictionary<string,TextBox> _geometryInputs=new(),_trialInputs=new();
 /// <summary>
 /// For ScaleX and ScaleY this holds the exact ratio and the text shown for it. Text the user has
 /// not edited then maps back to the ratio with no parse loss.
 /// </summary>
 readonly Dictionary<string,(double ratio,string text)> _scalePresentation=new();
 /// <summary>
 /// `_trialInputBaseline` holds the trial box texts at the last `CaptureTrialInputBaseline`.
 /// `_pendingNativeTrialText` holds the texts captured before a child page opens, and
 /// `UpdateTrialSettings` may put them back.
 /// </summary>
 readonly Dictionary<string,string> _trialInputBaseline=new(),_pendingNativeTrialText=new();
 /// <summary>
 /// The settings value that each pending text produced when captured. `UpdateTrialSettings`
 /// compares it to decide whether the pending text is still current.
 /// </summary>
 readonly Dictionary<string,double> _pendingNativeTrialValues=new();
 /// <summary>
 /// The captions of the two negative distortion boxes, greyed out by `UpdateEnabled` when advanced
 /// mode is off.
 /// </summary>
 readonly List<TextBlock> _negativeLabels=new();
 readonly CheckBox _useCorrection,_advanced,_preview,_cw,_uvEnergyMode;
 readonly ComboBox _correction,_speedMode;
 readonly FrameworkElement _markSpeedRow,_sprayStepRow,_sprayDelayRow,_sprayCorners;
 readonly Button _adjust,_height,_trial,_stop,_leave,_save,_saveAs,_remarks,_newLens;
 readonly Grid _top,_geometryPanel;
 readonly StackPanel _trialFields;
 readonly TextBlock _status;
 readonly CalibrationActivityIndicator _activity=new();
 /// <summary>
 /// `_savedFingerprint` is the state of the last package export; `SaveDraft` compares against it.
 /// `_initialNativeOptions` is the JSON of the native options at construction, so unchanged
 /// defaults are never written to disk.
 /// </summary>
 string _draftScope,_draftStorageRoot,_savedFingerprint,_initialNativeOptions;
 /// <summary>
 /// `_loading` silences the event handlers during programmatic updates. `_stopFailed` keeps
 /// everything except Stop and Leave disabled until a stop succeeds. `_forceSave` makes the next
 /// `SaveDraft` export. `_preserveRawDraft` turns `ClearRawDraft` into a no-op.
 /// </summary>
 bool _baselineCw,_baselineUvPowerDuty,_nativeOptionsHaveSavedState,_loading,_busy,_openingChild,_previewing,_closingAfterStop,
	_stopFailed,_forceSave,_confirmingClose,_preserveRawDraft;
 /// <summary>
 /// A new cancellation source is created per trial run and disposed when the run ends or the window
 /// closes.
 /// </summary>
 CancellationTokenSource? _cancellation;
 /// <summary>
 /// The most recent stop attempt. While it is incomplete, every action is refused and
 /// `UpdateEnabled` reports not ready.
 /// </summary>
 Task _stopTask=Task.CompletedTask;
 /// <summary>
 /// Completed in the `finally` of `RunTrialAsync`. `OnClosing` awaits it, so the window closes only
 /// after the trial method has fully unwound.
 /// </summary>
 TaskCompletionSource? _trialFinished;
 /// <summary>
 /// `_independentPulseText` keeps the user's pulse text while the computed UV pulse is shown in its
 /// place. A null `_lastLibrarySavedFingerprint` never matches, so the lens counts as unsaved.
 /// </summary>
 string? _saveAsNameDraft,_saveAsRemarksDraft,_independentPulseText,_lastLibrarySavedFingerprint,_savedTrialEditorFingerprint;bool _showingAutomaticPulse,_openingNewLens;

 public Mm3dLensAdjustmentSession Session{get;private set;}
 public Mm3dWizardTrialSettings TrialSettings{get;private set;}
 public Mm3dLensPackage? ResultPackage{get;private set;}
 public bool ResultSaveRequested{get;private set;}
 public bool IsBusy=>_busy;
 public bool PreviewRequested=>_preview.IsChecked==true;
 internal bool PreviewCorrectionFileEnabled=>_useCorrection.IsChecked==true;
 /// <summary>
 /// Falls back to the current device type when the settings carry none. The constructor fills the
 /// type in up front, so this fallback matters only for settings replaced later.
 /// </summary>
 LaserPhysicalType TrialLaserType=>TrialSettings.LaserType??LaserDeviceState.CurrentType;
 public Exception? LastError{get;private set;}
 public string? SavedDraftPath{get;private set;}
 internal string? SavedNativeOptionsPath{get;private set;}
 /// <summary>
 /// When any of these host callbacks is null, the related action throws an
 /// `InvalidOperationException`, and its message is shown in the status line.
 /// </summary>
 public Func<Mm3dLensAdjustmentDialog,Task>? OpenCorrectionRequested{get;set;}
 internal Func<Mm3dLensAdjustmentDialog,Task>? OpenHeightRequested{get;set;}
 internal Func<Mm3dLensAdjustmentDialog,Task>? OpenBowRequested{get;set;}
 public Func<Mm3dLensAdjustmentDialog,Task>? ImportCorrectionRequested{get;set;}
 public Func<bool,CancellationToken,Task>? TrialRequested{get;set;}
 public Func<Task>? StopRequested{get;set;}
 internal Func<bool?>? SaveConfirmationRequested{get;set;}
 internal Action<Mm3dLensAdjustmentDialog>? SaveToLibraryRequested{get;set;}
 internal Func<Mm3dLensAdjustmentDialog,Mm3dLensPackage,Mm3dLensPackage?>? HeightParametersSaveRequested{get;set;}
 internal Func<Mm3dLensAdjustmentDialog,string?,string?,string?,Mm3dLensAdjustmentSession?>? SaveAsRequested{get;set;}

 /// <summary>
 /// Builds the UI and wires the events, then fills the inputs from the session. Fingerprints and
 /// the trial baseline are taken before the native options and raw draft are restored. That way
 /// restored input counts as a change against the saved state.
 /// </summary>
 internal Mm3dLensAdjustmentDialog(Mm3dLensAdjustmentSession session,Mm3dWizardTrialSettings trialSettings,
	string? draftScope=null,string? draftStorageRoot=null) {
	 _draftScope=draftScope;_draftStorageRoot=draftStorageRoot;
	 Session=session??throw new ArgumentNullException(nameof(session));
	 // The settings are copied, so editing them here does not change the caller's object.
	 TrialSettings=CopyTrial(trialSettings??throw new ArgumentNullException(nameof(trialSettings)));
	 TrialSettings.LaserType??=LaserDeviceState.CurrentType;
	 Title="镜头校正: "+Session.DisplayName;
	 // The height is capped at the work-area height minus 48, but never below 400. The window
	 // opens at no more than 600.
	 Width=960;MaxHeight=Math.Max(400,System.Windows.SystemParameters.WorkArea.Height-48);Height=Math.Min(600,MaxHeight);ResizeMode=ResizeMode.NoResize;
	 WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=SystemColors.ControlBrush;
	 FontFamily=UiFont;FontSize=15;Foreground=System.Windows.Media.Brushes.Black;UseLayoutRounding=true;SnapsToDevicePixels=true;
	 TextOptions.SetTextFormattingMode(this,TextFormattingMode.Display);TextOptions.SetTextRenderingMode(this,System.Windows.Media.TextRenderingMode.ClearType);
	 AutomationProperties.SetAutomationId(this,"Mm3dLensAdjustmentDialog");
	 var root=new Grid{Margin=new Thickness(12)};
	 root.RowDefinitions.Add(new RowDefinition{Height=new GridLength(50)});root.RowDefinitions.Add(new RowDefinition());
	 root.RowDefinitions.Add(new RowDefinition{Height=new GridLength(48)});root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
	 Content=root;
	 _top=new Grid();
	 // A width of 0 marks the star column, so the correction-file combo box takes whatever width
	 // is left over.
	 foreach(double width in new[]{86,108,48,140,0,148,128})_top.ColumnDefinitions.Add(new ColumnDefinition{Width=width==0?new GridLength(1,GridUnitType.Star):new GridLength(width)});
	 root.Children.Add(_top);
	 Top(Label("雕刻范围:"),0);Top(GeometryInput("FieldMm",0),1);Top(Label("毫米"),2);
	 _useCorrection=new CheckBox{Content="使用校正档:",VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(6,0,0,0)};
	 Id(_useCorrection,"NativeLensUseCorrection");Top(_useCorrection,3);
	 _correction=new ComboBox{Height=34,Margin=new Thickness(0,0,12,0),VerticalContentAlignment=VerticalAlignment.Center};
	 Id(_correction,"NativeLensCorrectionFile");Top(_correction,4);
	 _adjust=Button("调整校正档...","NativeLensAdjustCorrection");Top(_adjust,5);
	 _height=Button("2.5D校正...","NativeLensHeightCorrection");_height.Margin=new Thickness(8,0,0,0);Top(_height,6);
	 // dialog body
	 var body=new Grid();Grid.SetRow(body,1);root.Children.Add(body);
	 body.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(540)});
	 body.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(12)});
	 body.ColumnDefinitions.Add(new ColumnDefinition());
	 _geometryPanel=new Grid();
	 var geometryScroll=new ScrollViewer{Content=_geometryPanel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
	 Id(geometryScroll,"NativeLensGeometryScroll");
	 var bodyFrame=new Grid();
	 bodyFrame.RowDefinitions.Add(new RowDefinition());
	 bodyFrame.Children.Add(geometryScroll);
	 body.Children.Add(bodyFrame);
	 // Row 0 holds offset and scale, row 2 rotation, row 4 the distortion groups. Rows 1 and 3 are
	 // 6-pixel spacers.
	 foreach(double height in new[]{110,6,66,6,160})_geometryPanel.RowDefinitions.Add(new RowDefinition{Height=new GridLength(height)});
	 var rowOne=new Grid();rowOne.ColumnDefinitions.Add(new ColumnDefinition());rowOne.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(8)});rowOne.ColumnDefinitions.Add(new ColumnDefinition());
	 _geometryPanel.Children.Add(rowOne);
	 var origin=FormGrid(34,116,44);Row(origin,0,"X:",GeometryInput("OffsetX",0),"毫米");Row(origin,1,"Y:",GeometryInput("OffsetY",0),"毫米");
	 foreach(RowDefinition row in origin.RowDefinitions)row.Height=new GridLength(36);
	 rowOne.Children.Add(GeometryGroup("原点偏移",origin));
	 var scale=new Grid();scale.RowDefinitions.Add(new RowDefinition{Height=new GridLength(36)});scale.RowDefinitions.Add(new RowDefinition{Height=new GridLength(36)});
	 // Each scale row has a label, a percent box that starts at 100, a calculator button and a "%"
	 // caption. The calculator writes its result back into the same box.
	 foreach(var(axis,rowIndex) in new[]{("X",0),("Y",1)}){
	  var line=new Grid();foreach(double width in new[]{30,116,34,28})line.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(width)});
	  Grid.SetRow(line,rowIndex);scale.Children.Add(line);Put(line,Label(axis+":"),0);
	  Put(line,GeometryInput("Scale"+axis,100),1);
	  var calculator=Button("…","NativeLensScale"+axis+"Calculator");
	  calculator.Width=30;calculator.Padding=new Thickness(0);
	  calculator.Click+=(_,_)=>ShowScaleCalculator(axis);
	  Put(line,calculator,2);Put(line,Label("%"),3);
	 }
	 var scaleGroup=GeometryGroup("放缩比例",scale);Grid.SetColumn(scaleGroup,2);rowOne.Children.Add(scaleGroup);
	 var rotation=new Grid();rotation.RowDefinitions.Add(new RowDefinition{Height=new GridLength(36)});
	 for(int i=0;i<3;i++)rotation.ColumnDefinitions.Add(new ColumnDefinition());
	 int column=0;
	 foreach(var item in new[]{("角度:","RotateAngle"),("中心 X:","RotateCenterX"),("中心 Y:","RotateCenterY")}){
	  var line=new Grid();line.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(62)});line.ColumnDefinitions.Add(new ColumnDefinition());
	  Put(line,Label(item.Item1),0);var input=GeometryInput(item.Item2,0);input.Margin=new Thickness(0,0,10,0);Put(line,input,1);
	  Grid.SetColumn(line,column++);rotation.Children.Add(line);
	 }
	 var rotationGroup=GeometryGroup("旋转",rotation);Grid.SetRow(rotationGroup,2);_geometryPanel.Children.Add(rotationGroup);
	 var distortion=new Grid();distortion.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(244)});
	 distortion.ColumnDefinitions.Add(new ColumnDefinition());distortion.ColumnDefinitions.Add(new ColumnDefinition());
	 var pincushion=new Grid();pincushion.RowDefinitions.Add(new RowDefinition{Height=new GridLength(34)});
	 pincushion.RowDefinitions.Add(new RowDefinition{Height=new GridLength(36)});pincushion.RowDefinitions.Add(new RowDefinition{Height=new GridLength(36)});
	 foreach(double width in new[]{34,72,34,72})pincushion.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(width)});
	 _advanced=new CheckBox{Content="进阶",VerticalAlignment=VerticalAlignment.Center};
	 Id(_advanced,"NativeLensDistortionAdvanced");
	 Grid.SetColumnSpan(_advanced,4);pincushion.Children.Add(_advanced);
	 // Each tuple is (row, caption, geometry key, column). The negative captions are kept so
	 // `UpdateEnabled` can dim them while advanced mode is off.
	 foreach(var item in new[]{(1,"− X:","DistortionXN",0),(1,"+ X:","DistortionX",2),(2,"− Y:","DistortionYN",0),(2,"+ Y:","DistortionY",2)}){
	  var caption=Label(item.Item2);Grid.SetRow(caption,item.Item1);Grid.SetColumn(caption,item.Item4);
	  pincushion.Children.Add(caption);
	  if(item.Item3 is "DistortionXN" or "DistortionYN")_negativeLabels.Add(caption);
	  var input=GeometryInput(item.Item3,0);Grid.SetRow(input,item.Item1);Grid.SetColumn(input,item.Item4+1);
	  pincushion.Children.Add(input);
	 }
	 // The path data draws the small outline icon shown beside the group heading.
	 distortion.Children.Add(GeometryGroup(GeometryHeading("桶形 / 枕形","M2,2 L30,2 C22,10 22,22 30,30 L2,30 C10,22 10,10 2,2"),pincushion));
	 foreach(var item in new[]{(1,"梯形","Trapezoid","M8,2 L24,2 L30,30 L2,30 Z"),(2,"平行四边形","Ortho","M10,2 L30,2 L22,30 L2,30 Z")}){
	  var shape=FormGrid(26,80,0);Row(shape,0,"X:",GeometryInput(item.Item3+"X",0));Row(shape,1,"Y:",GeometryInput(item.Item3+"Y",0));
	  foreach(RowDefinition row in shape.RowDefinitions)row.Height=new GridLength(36);
	  shape.Margin=new Thickness(0,34,0,0);
	  var group=GeometryGroup(GeometryHeading(item.Item2,item.Item4),shape);group.Margin=new Thickness(8,0,0,0);
	  Grid.SetColumn(group,item.Item1);distortion.Children.Add(group);
	 }
	 Grid.SetRow(distortion,4);_geometryPanel.Children.Add(distortion);
	 var trialPanel=new Grid();Grid.SetColumn(trialPanel,2);body.Children.Add(trialPanel);
	 _trialFields=new StackPanel();
	 // The combo index is the `SpeedMode` enum value. `UpdateEnabled` and the raw draft treat
	 // index 1 as spray mode.
	 _speedMode=new ComboBox{ItemsSource=new[]{"一般模式","喷点模式"},SelectedIndex=(int)TrialSettings.SpeedMode,Height=34,};
	 Id(_speedMode,"NativeLensSpeedMode");DualRow("速度模式:",_speedMode,"");
	 var laser=TrialLaserType;
	 // Both UV laser types show the CW checkbox. Only plain `Uv` also shows the energy-mode
	 // checkbox.
	 bool uv=laser is LaserPhysicalType.Uv or LaserPhysicalType.UvGalvo;
	 _cw=new CheckBox{Content="连续出光 (CW)",IsChecked=TrialSettings.ContinuousWave,Height=34,Margin=new Thickness(0,0,18,0),VerticalContentAlignment=VerticalAlignment.Center};
	 Id(_cw,"NativeLensTrialContinuousWave");
	 _uvEnergyMode=new CheckBox{Content="按能量调节",IsChecked=TrialSettings.UvPowerDuty,MinHeight=34,VerticalContentAlignment=VerticalAlignment.Center,
	  ToolTip="取消连续出光后，按频率和能量自动计算脉宽；取消此项可独立设置脉宽。"};
	 Id(_uvEnergyMode,"NativeLensTrialUvPowerDuty");
	 if(uv){
	  var mode=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,0,0,4)};
	  mode.Children.Add(_cw);
	  if(TrialLaserType==LaserPhysicalType.Uv)mode.Children.Add(_uvEnergyMode);
	  _trialFields.Children.Add(mode);
	 }
	 DualRow("能量:",TrialInput("PowerPercent",TrialSettings.PowerPercent),"%");
	 _markSpeedRow=DualRow("速度:",TrialInput("MarkSpeedMmPerSecond",TrialSettings.MarkSpeedMmPerSecond),"mm/sec");
	 _sprayStepRow=DualRow("步长:",TrialInput("SprayStepMm",TrialSettings.SprayStepMm),"毫米");
	 _sprayDelayRow=DualRow("延迟:",TrialInput("SprayDelayMilliseconds",TrialSettings.SprayDelayMilliseconds),"毫秒");
	 DualRow("频率:",TrialInput("FrequencyKhz",TrialSettings.FrequencyKhz),"kHz");
	 // The pulse width is held in ns and edited in μs, so 20000 ns shows as "20". The row is
	 // collapsed for fiber lasers, where the "more parameters" dialog edits it instead.
	 var pulseRow=DualRow(uv?"脉冲宽度:":"触发高宽:",TrialInput("PulseWidthUs",TrialSettings.PulseWidthNs/1000.0),"μs");
	 if(TrialLaserType==LaserPhysicalType.Fiber)pulseRow.Visibility=Visibility.Collapsed;
	 var corners=Button("更多参数...","NativeLensSprayCorners");_sprayCorners=corners;
	 corners.HorizontalAlignment=HorizontalAlignment.Left;corners.Margin=new Thickness(0,2,0,4);
	 _trialFields.Children.Add(corners);
	 // The spray-corner dialog works on the live `TrialSettings`, and its result is applied only
	 // when it returns true.
	 corners.Click+=(_,_)=>{var dialog=CreateTrialParametersDialog();dialog.Owner=this;if(dialog.ShowDialog()==true)ApplyTrialParametersDialog(dialog);};
	 var trialArea=new Grid();trialArea.RowDefinitions.Add(new RowDefinition());trialArea.RowDefinitions.Add(new RowDefinition{Height=new GridLength(50)});
	 var trialScroll=new ScrollViewer{Content=_trialFields,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
	 Id(trialScroll,"NativeLensTrialScroll");trialArea.Children.Add(trialScroll);
	 var commands=new Grid();commands.ColumnDefinitions.Add(new ColumnDefinition());commands.ColumnDefinitions.Add(new ColumnDefinition());
	 Grid.SetRow(commands,1);trialArea.Children.Add(commands);
	 _trial=Button("试刻","NativeLensTrial");_trial.Margin=new Thickness(0,8,8,0);_trial.Height=38;commands.Children.Add(_trial);
	 _preview=new CheckBox{Content="预览",VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,8,0,0)};
	 Id(_preview,"NativeLensPreview");
	 Grid.SetColumn(_preview,1);commands.Children.Add(_preview);
	 var trialGroup=Group("试刻参数",trialArea);
	 trialGroup.Template=CreateBoundedTrialGroupTemplate();
	 Id(trialGroup,"NativeLensTrialGroup");
	 trialPanel.Children.Add(trialGroup);
	 var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
	 Grid.SetRow(actions,2);root.Children.Add(actions);
	 _newLens=Button("新建镜头档...","NativeLensNewLens");_newLens.Width=136;_newLens.Height=38;
	 _newLens.Margin=new Thickness(0,8,24,0);actions.Children.Add(_newLens);
	 _newLens.Click+=async(_,_)=>await RequestNewLensAsync();
	 _remarks=Button("备注...","NativeLensRemarks");_remarks.Width=100;_remarks.Height=38;_remarks.Margin=new Thickness(0,8,8,0);actions.Children.Add(_remarks);
	 _save=Button("保存","NativeLensSave");_save.Width=100;_save.Height=38;_save.Margin=new Thickness(0,8,8,0);actions.Children.Add(_save);
	 _saveAs=Button("另存为...","NativeLensSaveAs");_saveAs.Width=112;_saveAs.Height=38;_saveAs.Margin=new Thickness(0,8,8,0);actions.Children.Add(_saveAs);
	 _stop=Button("停止","NativeLensStop");_stop.Width=108;_stop.Height=38;_stop.Margin=new Thickness(0,8,8,0);actions.Children.Add(_stop);
	 _leave=Button("离开","NativeLensLeave");_leave.Width=108;_leave.Height=38;_leave.Margin=new Thickness(0,8,0,0);actions.Children.Add(_leave);
	 _status=new TextBlock{FontSize=14,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,0),Foreground=System.Windows.Media.Brushes.Black};
	 Id(_status,"NativeLensStatus");Id(_activity,"NativeLensTrialActivity");
	 var statusPanel=new StackPanel();statusPanel.Children.Add(_status);statusPanel.Children.Add(_activity);
	 Grid.SetRow(statusPanel,3);root.Children.Add(statusPanel);
	 _useCorrection.Checked+=(_,_)=>UpdateEnabled();_useCorrection.Unchecked+=(_,_)=>UpdateEnabled();
	 // A speed-mode change is written into `TrialSettings` at once, not on the next read. A
	 // negative index (no selection) is ignored.
	 _speedMode.SelectionChanged+=(_,_)=>{if(_loading||_speedMode.SelectedIndex<0)return;TrialSettings.SpeedMode=(Mm3dWizardSpeedMode)_speedMode.SelectedIndex;UpdateEnabled();};
	 // Leaving advanced mode copies the positive distortion into the negative boxes, so both sides
	 // become symmetric again.
	 void AdvancedChanged(object sender,RoutedEventArgs args){if(_loading)return;if(_advanced.IsChecked!=true)MirrorPositiveDistortion();UpdateEnabled();}
	 _advanced.Checked+=AdvancedChanged;_advanced.Unchecked+=AdvancedChanged;
	 // Index 1 is the "import" entry. The selection is reset to 0 under `_loading`, so this
	 // handler does not run again for that change, and then the import callback is invoked.
	 _correction.SelectionChanged+=async(_,_)=>{
		if(_loading||_correction.SelectedIndex!=1)return;
		_loading=true;_correction.SelectedIndex=0;_loading=false;
		await InvokeChildAsync(ImportCorrectionRequested,"导入校正档入口尚未连接。");};
	 _adjust.Click+=async(_,_)=>await InvokeChildAsync(OpenCorrectionRequested,"调整校正档入口尚未连接。");
	 _height.Click+=async(_,_)=>await OpenHeightPageAsync();
	 _trial.Click+=async(_,_)=>await RunTrialAsync(false);
	 // Checking Preview starts a preview run. The programmatic uncheck in `RunTrialAsync` happens
	 // under `_loading`, so it does not trigger a stop.
	 _preview.Checked+=async(_,_)=>{if(!_loading)await RunTrialAsync(true);};
	 _preview.Unchecked+=async(_,_)=>{if(!_loading&&_previewing)await RequestStopAsync();};
	 // For plain UV, CW and energy mode exclude each other. Checking CW clears energy mode here,
	 // and checking energy mode clears CW two lines below.
	 _cw.Checked+=(_,_)=>{if(!_loading&&TrialLaserType==LaserPhysicalType.Uv)_uvEnergyMode.IsChecked=false;UpdateEnabled();};
	 _cw.Unchecked+=(_,_)=>UpdateEnabled();
	 _uvEnergyMode.Checked+=(_,_)=>{if(!_loading){TrialSettings.UvPowerDuty=true;_cw.IsChecked=false;}UpdateEnabled();};
	 _uvEnergyMode.Unchecked+=(_,_)=>{if(!_loading)TrialSettings.UvPowerDuty=false;UpdateEnabled();};
	 _stop.Click+=async(_,_)=>await RequestStopAsync();
	 // Ignored while the close confirmation is already showing, so no second close starts.
	 _leave.Click+=(_,_)=>{if(!_confirmingClose)Close();};
	 _save.Click+=(_,_)=>{if(CompleteSaveDecision(true))_status.Text="镜头档已保存。";};
	 _remarks.Click+=(_,_)=>EditRemarks();_saveAs.Click+=(_,_)=>SaveAs();
	 Closing+=OnClosing;
	 // Disposes whatever token source is still held when the window finally closes.
	 Closed+=(_,_)=>_cancellation?.Dispose();
	 void Top(FrameworkElement element,int column){Grid.SetColumn(element,column);_top.Children.Add(element);}
	 // The order matters. `RefreshFromSession` fills the boxes, the fingerprints record the clean
	 // state, the baseline and initial options are captured, and only then are the drafts applied.
	 RefreshFromSession();
	 _savedFingerprint=Fingerprint();
	 _lastLibrarySavedFingerprint=_savedFingerprint;
	 CaptureTrialInputBaseline();_initialNativeOptions=JsonSerializer.Serialize(NativeOutputOptions.Capture(TrialSettings),DraftJson);
	 RestoreNativeOutputOptions();
	 _savedTrialEditorFingerprint=TrialEditorFingerprint();
	 RestoreRawDraft();
}

 /// <summary>
 /// Adds a labelled trial row to the trial stack and returns it, so the caller can hide it later.
 /// </summary>
 FrameworkElement DualRow(string caption,FrameworkElement editor,string unit=""){
	 var grid=FormGrid(100,116,70);Row(grid,0,caption,editor,unit);grid.RowDefinitions[0].Height=new GridLength(36);
	 _trialFields.Children.Add(grid);return grid;
 }

 /// <summary>
 /// Refused during a trial. `ReadGeometryInputs` throws on any invalid box before anything is
 /// copied, so `Session.Geometry` is either fully updated or left unchanged.
 /// </summary>
 public void ReadGeometryDraft(){if(_busy)throw new InvalidOperationException("请先停止当前试刻。");CopyGeometry(ReadGeometryInputs(),Session.Geometry);Session.UseCorrectionFile=_useCorrection.IsChecked==true;}
 /// <summary>
 /// A strict read: `Number` throws on an unparsable or non-finite box, and `Validate` checks the
 /// assembled geometry. Working on a clone keeps the session intact when either one fails.
 /// </summary>
 Mm3dLensGeometry ReadGeometryInputs(){
	 var g=Session.Geometry.Clone();
	 g.FieldMm=Read("FieldMm");g.OffsetX=Read("OffsetX");g.OffsetY=Read("OffsetY");
	 g.ScaleX=ReadScaleRatio("ScaleX");g.ScaleY=ReadScaleRatio("ScaleY");
	 g.RotateAngle=Read("RotateAngle");g.RotateCenterX=Read("RotateCenterX");g.RotateCenterY=Read("RotateCenterY");
	 g.DistortionX=Read("DistortionX");g.DistortionY=Read("DistortionY");
	 g.DistortionXN=Read("DistortionXN");g.DistortionYN=Read("DistortionYN");
	 g.TrapezoidX=Read("TrapezoidX");g.TrapezoidY=Read("TrapezoidY");
	 g.OrthoX=Read("OrthoX");g.OrthoY=Read("OrthoY");
	 g.UseDistortionAdvance=_advanced.IsChecked==true;
	 g.Validate();
	 return g;
 }

 /// <summary>
 /// Rewrites every input from the session under `_loading`, so no handler reacts. This drops
 /// uncommitted text; `InvokeChildAsync` snapshots that text first when it needs to keep it.
 /// </summary>
 public void RefreshFromSession(){
	 _loading=true;
	 try{
	  Title="镜头校正: "+Session.DisplayName;
	  var g=Session.Geometry;
	  // These fields use "G" formatting. The scale fields go through `PresentScale` instead, which
	  // records the exact ratio behind its text.
	  foreach(var item in new[]{("FieldMm",g.FieldMm),("OffsetX",g.OffsetX),("OffsetY",g.OffsetY),
	   ("RotateAngle",g.RotateAngle),("RotateCenterX",g.RotateCenterX),("RotateCenterY",g.RotateCenterY),
	   ("DistortionX",g.DistortionX),("DistortionY",g.DistortionY),("DistortionXN",g.DistortionXN),("DistortionYN",g.DistortionYN),
	   ("TrapezoidX",g.TrapezoidX),("TrapezoidY",g.TrapezoidY),("OrthoX",g.OrthoX),
	   ("OrthoY",g.OrthoY)})_geometryInputs[item.Item1].Text=item.Item2.ToString("G",CultureInfo.CurrentCulture);
	  PresentScale("ScaleX",g.ScaleX);PresentScale("ScaleY",g.ScaleY);
	  _advanced.IsChecked=g.UseDistortionAdvance;
	  _useCorrection.IsChecked=Session.UseCorrectionFile;
	  // The list is rebuilt with the session's correction base name at index 0 and the import
	  // entry at index 1, matching the selection handler.
	  _correction.Items.Clear();_correction.Items.Add(Session.CurrentPackage.Lens.CorrectionBaseName);
	  _correction.Items.Add("导入...");_correction.SelectedIndex=0;
	 }finally{_loading=false;UpdateEnabled();}
 }

 /// <summary>
 /// Replaces the session object. `_forceSave` makes the next `SaveDraft` export even when the new
 /// session's fingerprint equals the old saved one.
 /// </summary>
 public void ReplaceSession(Mm3dLensAdjustmentSession importedSession){
	 if(_busy)throw new InvalidOperationException("请先停止当前试刻。");
	 Session=importedSession??throw new ArgumentNullException(nameof(importedSession));
	 _forceSave=true;RefreshFromSession();
 }

 internal Task OpenCorrectionPageAsync()=>InvokeChildAsync(OpenCorrectionRequested,"调整校正档入口尚未连接。");
 /// <summary>
 /// Height and bow pages pass `preserveGeometryDraft`. The geometry text is not committed before
 /// they open, and it is put back after they close.
 /// </summary>
 internal Task OpenHeightPageAsync()=>InvokeChildAsync(OpenHeightRequested,"2.5D校正入口尚未连接。",true);
 internal Task OpenBowPageAsync()=>InvokeChildAsync(OpenBowRequested,"七线逼近入口尚未连接。",true);
 /// <summary>
 /// After adopting the child package, `SaveDraft` commits the refreshed boxes and exports a new
 /// package if the fingerprint changed.
 /// </summary>
 internal void AdoptCorrectionChildResult(Mm3dLensPackage package){ Session.AdoptChildResult(package,true);RefreshFromSession();SaveDraft(); }
 /// <summary>
 /// Acts only when the child asked to apply a result and has a package. If that package is the very
 /// object the child auto-saved for height parameters, it is also saved to the library. Afterwards
 /// the code checks whether the library copy now matches the whole session.
 /// </summary>
 internal void AcceptCalibrationChildResult(Mm3dCalibrationWizard child){
	ArgumentNullException.ThrowIfNull(child);
	if(!child.ResultApplyRequested||child.ResultPackage==null)return;
	var package=child.ResultPackage;bool autoSaved=ReferenceEquals(package,child.HeightParameterAutoSaveResult);
	AdoptCorrectionChildResult(package);
	if(!autoSaved)return;
	try{
	 if(HeightParametersSaveRequested==null)throw new InvalidOperationException("高度参数已记住，但镜头库保存入口尚未连接。");
	 var saved=HeightParametersSaveRequested(this,package);
	 if(saved==null){LastError=null;_status.Text="高度已记住，需保存当前幅面校正后启用。";return;}
	 // The scope is "serial|display name" when a serial scope exists, otherwise the lens path.
	 child.NativeHeightParameterScope=string.IsNullOrWhiteSpace(LensSerialScope)?Session.LensPath:LensSerialScope+"|"+Session.DisplayName;child.PersistNativeHeightParameters(saved.LensPath);
	 // "Applied" requires that the geometry JSON, the correction flag, the remarks and the height
	 // domain all match, and that the final correction bytes equal the saved grid file byte for
	 // byte. Only then are both fingerprints marked clean.
	 bool applied=JsonSerializer.Serialize(Session.Geometry)==JsonSerializer.Serialize(Mm3dLensGeometry.FromLens(saved.Lens))&&Session.UseCorrectionFile==saved.Lens.UseCorrectionFile
		 &&Session.Remarks==saved.Lens.Remarks&&Session.MatchesHeightParameterDomain(saved)&&Session.BuildFinalCor().AsSpan().SequenceEqual((ReadOnlySpan<byte>)File.ReadAllBytes(saved.GridPath));
	 if(applied)_lastLibrarySavedFingerprint=_savedFingerprint=Fingerprint();
	 ResultSaveRequested=true;LastError=null;_status.Text=applied?"聚焦高度参数已保存并启用。":"聚焦高度参数已保存并启用；其他校正修改仍保留在当前窗口。";
	}catch(Exception ex){ShowError(new IOException("高度参数已记住，但镜头库保存或启用失败；当前校正草稿保留。",ex));}
 }

	 /// <summary>
	 /// Commits the geometry and exports a package only when needed. An export is skipped when
	 /// nothing forces it, the fingerprint matches the last export, and either no publish was asked
	 /// for or a package already exists. So `publishUnchanged` with no `ResultPackage` still
	 /// exports. Both paths clear the raw draft.
	 /// </summary>
	 public Mm3dLensPackage SaveDraft(bool publishUnchanged=false){
	 ReadGeometryDraft();string digest=Fingerprint();
	 if(!_forceSave&&!Session.NeedsRecoveredDomainSave&&digest==_savedFingerprint&&(!publishUnchanged||ResultPackage!=null)){ClearRawDraft();return ResultPackage!;}
	 var package=Session.ExportNewPackage();ResultPackage=package;_savedFingerprint=Fingerprint();_forceSave=false;ClearRawDraft();return package;}

 /// <summary>
 /// Refused while a trial, child, stop or failed stop is pending. With `preserveGeometryDraft`, the
 /// box texts, scale presentation and checkboxes are snapshotted and restored in `finally`. This
 /// undoes the `RefreshFromSession` after the callback, so uncommitted typing survives the child
 /// page.
 /// </summary>
 async Task InvokeChildAsync(Func<Mm3dLensAdjustmentDialog,Task>? callback,string unavailable,bool preserveGeometryDraft=false){
	 if(_busy||_openingChild||_stopFailed||!_stopTask.IsCompleted)return;
	 Action? restoreGeometryDraft = null;
	 bool wasPreservingRawDraft = _preserveRawDraft;
	 string? savedDraftPath = SavedDraftPath;
	 int bowGeometryRevision = _bowGeometryRevision;
	 if(preserveGeometryDraft){
	  var geometry=new Dictionary<string,string>();
	  foreach(var input in _geometryInputs)geometry.Add(input.Key,input.Value.Text);
	  var presentation=new Dictionary<string,(double,string)>(_scalePresentation);
	  bool? useCorrection=_useCorrection.IsChecked,advanced=_advanced.IsChecked;
	  // The distortion boxes and the advanced flag are restored only if no bow result arrived
	  // meanwhile, that is, if the revision is unchanged. Otherwise the adopted values stay.
	  restoreGeometryDraft=()=>{bool old=_loading;_loading=true;try{foreach(var item in geometry)if(_bowGeometryRevision==bowGeometryRevision||!IsBowGeometryField(item.Key))_geometryInputs[item.Key].Text=item.Value;_scalePresentation.Clear();foreach(var item in presentation)_scalePresentation.Add(item.Key,item.Value);_useCorrection.IsChecked=useCorrection;if(_bowGeometryRevision==bowGeometryRevision)_advanced.IsChecked=advanced;}finally{_loading=old;}};
	 }
	 try{
	 LastError=null;
	 // While preserving, `ClearRawDraft` does nothing. A `SaveDraft` inside the child, for example
	 // from `AdoptCorrectionChildResult`, then cannot delete the user's raw draft.
	 if(preserveGeometryDraft)_preserveRawDraft=true;
	 // Without preserving, invalid geometry throws here before the child opens. The trial texts
	 // are recorded as pending, so `UpdateTrialSettings` can keep them if the host replaces the
	 // settings.
	 if(!preserveGeometryDraft)ReadGeometryDraft();CaptureNativeTrialInputs(true);
	 if(callback==null)throw new InvalidOperationException(unavailable);
	 _openingChild=true;UpdateEnabled();
	 await callback(this);
	 RefreshFromSession();
	 }catch(Exception ex){ShowError(ex);}finally{
	  _preserveRawDraft=wasPreservingRawDraft;
	  // `SavedDraftPath` is put back as well, because a child-triggered save may have cleared or
	  // changed it.
	  if(preserveGeometryDraft)SavedDraftPath=savedDraftPath;
	  restoreGeometryDraft?.Invoke();
	  // Pending texts live only as long as the child, so they are cleared here.
	  _openingChild=false;_pendingNativeTrialText.Clear();_pendingNativeTrialValues.Clear();UpdateEnabled();
	 }
 }

 /// <summary>
 /// Commits geometry and trial input (invalid input is shown, and the run does not start) and
 /// exports a package with `SaveDraft`. Then it marks the dialog busy and calls the host with a
 /// fresh token. A cancellation from Stop ends in the "stopped" status rather than an error.
 /// </summary>
 public async Task RunTrialAsync(bool preview){
	 if(_busy||_openingChild||_stopFailed||!_stopTask.IsCompleted)return;
	 try{
	 LastError=null;ReadGeometryDraft();ReadTrialDraft(preview);
	 if(TrialRequested==null)throw new InvalidOperationException("试刻执行入口尚未连接。");
	 SaveDraft();
	 _cancellation=new CancellationTokenSource();_trialFinished=new();_busy=true;_previewing=preview;_status.Text=preview?"正在预览":"正在试刻";UpdateEnabled();
	 _activity.SetBusy(true);
	 // Yields at render priority so the busy status and activity indicator paint before the host
	 // callback runs. The token check after it catches a stop pressed during that yield.
	 if(IsVisible)await Dispatcher.Yield(DispatcherPriority.Render);
	 _cancellation.Token.ThrowIfCancellationRequested();
	 await TrialRequested(preview,_cancellation.Token);_status.Text=preview?"预览已结束":"试刻已完成";
	 }catch(OperationCanceledException){_status.Text="已停止";}catch(Exception ex){ShowError(ex);}finally{
	 // Preview is unchecked under `_loading`, so its `Unchecked` handler does not request another
	 // stop. `_trialFinished` completes last, after the state is fully reset.
	 _busy=false;_previewing=false;_loading=true;_preview.IsChecked=false;_loading=false;_activity.SetBusy(false);_cancellation?.Dispose();_cancellation=null;
		 UpdateEnabled();
		 _trialFinished?.TrySetResult();
	 }
 }

 /// <summary>
 /// Concurrent requests share one stop: while one is pending, the same task is returned. A new stop
 /// that completes synchronously refreshes the controls at once. Otherwise the controls refresh
 /// after it finishes, since readiness depends on `_stopTask.IsCompleted`.
 /// </summary>
 public Task RequestStopAsync(){
	if(!_stopTask.IsCompleted)return _stopTask;
		 _stopTask=StopCoreAsync();
		 if(_stopTask.IsCompleted)
		 {
			 UpdateEnabled();
			 return _stopTask;
		 }
		 return RefreshAfterStopAsync(_stopTask);
	 }

 async Task RefreshAfterStopAsync(Task stopping)
 {
	 await stopping;
	 UpdateEnabled();
 }

 /// <summary>
 /// Does nothing when idle with no earlier failure. The token is cancelled first, so a running
 /// trial ends with `OperationCanceledException`. A failing host stop sets `_stopFailed`, which
 /// keeps Stop enabled for a retry and the rest disabled.
 /// </summary>
 async Task StopCoreAsync(){
 if(!_busy&&!_stopFailed)return;
 try{_cancellation?.Cancel();
	 if(StopRequested==null)throw new InvalidOperationException("停止执行入口尚未连接。");
	 await StopRequested();_stopFailed=false;}
 catch(Exception ex){_stopFailed=true;ShowError(ex);}
 finally{UpdateEnabled();}
}

 /// <summary>
 /// `Cancel` must be set before the first await, because the closing event reads it synchronously.
 /// During a trial, close is cancelled, the trial is stopped and awaited, and `Close` is called
 /// again, so the second pass reaches the save prompt. `_closingAfterStop` keeps repeated close
 /// requests from stacking.
 /// </summary>
 async void OnClosing(object? sender,CancelEventArgs args){
	 if(_confirmingClose){args.Cancel=true;return;}
	 if(_openingChild||_openingNewLens){args.Cancel=true;return;}
	 if(_busy||_stopFailed||!_stopTask.IsCompleted){
	 args.Cancel=true;if(_closingAfterStop)return;_closingAfterStop=true;
	 try{await RequestStopAsync();if(!_stopFailed){if(_trialFinished!=null)await _trialFinished.Task;Close();}}
	 finally{_closingAfterStop=false;}return;}
	 _confirmingClose=true;
	 try{
	 // No prompt is shown when neither the lens state nor the trial editor differ from their saved
	 // fingerprints.
	 if(!HasUnsavedLensChanges()&&TrialEditorFingerprint()==_savedTrialEditorFingerprint)return;
	 // The host callback wins. Otherwise the built-in prompt is used when the window is visible,
	 // and a hidden window is treated as "don't save".
	 bool? save=SaveConfirmationRequested!=null?SaveConfirmationRequested()
		 :IsVisible?ConfirmSaveAndLeave():false;
	 args.Cancel=!CompleteSaveDecision(save);
	 }finally{_confirmingClose=false;}
}

	 /// <summary>
	 /// null means cancel and returns false. false discards: it deletes the raw draft and allows
	 /// leaving. true commits the trial input, ensures a `ResultPackage` with `SaveDraft(true)`,
	 /// saves native options, and keeps a raw draft if any trial text was not fully taken into the
	 /// settings. Then it calls the library save and marks everything clean.
	 /// </summary>
	 internal bool CompleteSaveDecision(bool? save){
	 if(_busy||_openingChild||_stopFailed||!_stopTask.IsCompleted)return false;
	 if(save==null)return false;
	 ResultSaveRequested=false;
	 if(save==false){ClearRawDraft();return true;}
	 try{CaptureNativeTrialInputs(false);SaveDraft(true);
	 SaveNativeOutputOptions();
	 PreserveUnconsumedTrialText();SaveToLibraryRequested?.Invoke(this);
	 _lastLibrarySavedFingerprint=Fingerprint();
	 _savedTrialEditorFingerprint=TrialEditorFingerprint();
	 ResultSaveRequested=true;LastError=null;return true;}
	 catch(OperationCanceledException ex){LastError=null;_status.Text=ex.Message;return false;}
	 catch(Exception ex){ShowError(ex);
	  // On a failed save the input is written to a raw draft so nothing is lost. If that write
	  // also fails, both errors are reported together.
	  try{SaveRawDraft(); }catch(Exception rawEx){ShowError(new AggregateException("镜头档保存失败，输入草稿也无法写入；请保留当前窗口重试。",ex,rawEx));}
	  return false;}
 }

 /// <summary>
 /// A modal three-way prompt. It returns true for save, false for discard, and null for Cancel or
 /// closing the prompt. `beforeNewLens` only changes the wording.
 /// </summary>
 bool? ConfirmSaveAndLeave(bool beforeNewLens=false){
	 bool? choice=null;var dialog=new System.Windows.Window{Title="保存镜头校正",Width=520,Height=230,
		 MaxHeight=Math.Max(200,System.Windows.SystemParameters.WorkArea.Height-48),Owner=this,
		 WindowStartupLocation=WindowStartupLocation.CenterOwner,ResizeMode=ResizeMode.NoResize,ShowInTaskbar=false,
		 Background=SystemColors.ControlBrush,
		 FontFamily=UiFont,FontSize=15,Foreground=System.Windows.Media.Brushes.Black,
		 UseLayoutRounding=true,SnapsToDevicePixels=true};
	 dialog.Height=Math.Min(dialog.Height,dialog.MaxHeight);
	 Id(dialog,"NativeLensSaveConfirmation");
	 var root=new Grid{Margin=new Thickness(16)};root.RowDefinitions.Add(new RowDefinition());root.RowDefinitions.Add(new RowDefinition{Height=new GridLength(48)});
	 dialog.Content=root;
	 var prompt=new TextBlock{Text=beforeNewLens
		 ?"当前镜头“"+Session.DisplayName+"”有未保存的修改。\n\n可先保存再新建，或保留当前窗口的草稿并新建独立镜头档。"
		 :"是否保存镜头“"+Session.DisplayName+"”的校正结果？\n\n保存成功后返回镜头列表。选择“不保存”将保留原有镜头档。",
		 TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,4,0,8)};
	 Id(prompt,"NativeLensSaveConfirmationText");
	 root.Children.Add(new ScrollViewer{Content=prompt,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
	 var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,
		 VerticalAlignment=VerticalAlignment.Center};
	 Grid.SetRow(actions,1);root.Children.Add(actions);
	 var save=Button(beforeNewLens?"保存后新建":"保存并离开","NativeLensSaveAccept");save.Width=136;save.Margin=new Thickness(0,0,10,0);
	 var discard=Button(beforeNewLens?"保留草稿新建":"不保存","NativeLensSaveDiscard");discard.Width=136;discard.Margin=new Thickness(0,0,10,0);
	 var cancel=Button("取消","NativeLensSaveCancel");cancel.Width=96;cancel.Margin=new Thickness(0);cancel.IsCancel=true;
	 save.Click+=(_,_)=>{choice=true;dialog.Close();};
	 discard.Click+=(_,_)=>{choice=false;dialog.Close();};
	 cancel.Click+=(_,_)=>dialog.Close();
	 actions.Children.Add(save);actions.Children.Add(discard);actions.Children.Add(cancel);
	 dialog.ShowDialog();
	 return choice;
 }

 /// <summary>
 /// `Session.Remarks` changes only on OK. Remarks are part of `Fingerprint`, so an edit counts as
 /// an unsaved lens change.
 /// </summary>
 void EditRemarks(){
	 var dialog=MetadataDialog("镜头备注","NativeLensRemarksDialog",out var root,out var actions);
	 var text=RemarksEditor(Session.Remarks,"NativeLensRemarksText");root.Children.Add(text);
	 var ok=MetadataButton("确定","NativeLensRemarksAccept",actions);
	 var cancel=MetadataButton("取消","NativeLensRemarksCancel",actions);cancel.IsCancel=true;
	 ok.Click+=(_,_)=>{Session.Remarks=text.Text;dialog.Close();};cancel.Click+=(_,_)=>dialog.Close();
	 dialog.ShowDialog();
 }

 /// <summary>
 /// The name and remarks typed here are kept in fields, so reopening after a cancelled file dialog
 /// shows them again. A name that is empty after trimming, or that contains a character invalid in
 /// file names, is rejected in place.
 /// </summary>
 void SaveAs(){
	 var dialog=MetadataDialog("镜头另存为","NativeLensSaveAsDialog",out var root,out var actions);
	 var stack=new StackPanel();root.Children.Add(new ScrollViewer{Content=stack,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
	 stack.Children.Add(Label("新镜头名称:"));
	 var name=Input(_saveAsNameDraft??Session.DisplayName+"-副本");Id(name,"NativeLensSaveAsName");
	 stack.Children.Add(name);
	 stack.Children.Add(new TextBlock{Text="备注:",Margin=new Thickness(0,10,0,5)});
	 var remarks=RemarksEditor(_saveAsRemarksDraft??Session.Remarks,"NativeLensSaveAsRemarks");remarks.Height=96;stack.Children.Add(remarks);
	 var error=new TextBlock{TextWrapping=TextWrapping.Wrap,Foreground=System.Windows.Media.Brushes.Firebrick};stack.Children.Add(error);
	 var choose=MetadataButton("选择保存位置...","NativeLensSaveAsAccept",actions);choose.Width=164;
	 var cancel=MetadataButton("取消","NativeLensSaveAsCancel",actions);cancel.IsCancel=true;
	 bool accepted=false;string? path=null;
	 choose.Click+=(_,_)=>{
	  string newName=name.Text.Trim();
	  if(newName.Length==0||newName.IndexOfAny(Path.GetInvalidFileNameChars())>=0){error.Text="请输入有效的镜头名称。";return;}
	  _saveAsNameDraft=newName;_saveAsRemarksDraft=remarks.Text;
	  accepted=true;
	  dialog.Close();
	 };
	 cancel.Click+=(_,_)=>dialog.Close();
	 dialog.ShowDialog();
	 if(!accepted)return;
	 var file=LensExportFileDialog.Create("另存为镜头档",_saveAsNameDraft);
	 if(file.ShowDialog(this)!=true)return;
	 // The chosen name is resolved using the selected filter. If the resolved path differs from
	 // the typed name, the user must confirm before saving.
	 path=LensExportFileDialog.ResolvePath(file.FileName,file.FilterIndex);
	 if(!LensExportFileDialog.ConfirmChangedTarget(this,file.FileName,path))return;
	 CompleteSaveAs(_saveAsNameDraft,_saveAsRemarksDraft,path);
 }

 /// <summary>
 /// Commits geometry and trial input, then lets the host create the new lens. The returned session
 /// replaces the current one, and all saved fingerprints are taken from it afterwards. A null
 /// result is treated as an error.
 /// </summary>
 internal bool CompleteSaveAs(string? name,string? remarks,string? path){
 if(_busy||_openingChild||_stopFailed||!_stopTask.IsCompleted)return false;
 try{
	ReadGeometryDraft();CaptureNativeTrialInputs(false);
	if(SaveAsRequested==null)throw new InvalidOperationException("镜头档另存为入口尚未连接。");
	var saved=SaveAsRequested(this,name,remarks,path)?? throw new InvalidOperationException("另存为没有返回完整镜头档。");
	Session=saved;ResultPackage=saved.CurrentPackage;_forceSave=false;RefreshFromSession();
	_savedFingerprint=Fingerprint();
	SaveNativeOutputOptions();PreserveUnconsumedTrialText();
	_lastLibrarySavedFingerprint=Fingerprint();
	_savedTrialEditorFingerprint=TrialEditorFingerprint();
	// The name and remarks drafts are reset only after success, so a failed attempt keeps them for
	// the next try.
	ResultSaveRequested=true;LastError=null;_saveAsNameDraft=_saveAsRemarksDraft=null;
	_status.Text="已另存为："+path;return true;
 }catch(OperationCanceledException ex){LastError=null;_status.Text=ex.Message;return false;}
 catch(Exception ex){ShowError(ex);return false;}
}

/// <summary>
/// Shared frame for the remarks and save-as dialogs: a content row on top, a right-aligned button
/// row below, and a height capped to the work area.
/// </summary>
System.Windows.Window MetadataDialog(string title,string id,out Grid root,out StackPanel actions){
	 var dialog=new System.Windows.Window{Title=title,Width=520,Height=344,
		 MaxHeight=Math.Max(240,System.Windows.SystemParameters.WorkArea.Height-48),
		 Owner=this,WindowStartupLocation=WindowStartupLocation.CenterOwner,
		 ResizeMode=ResizeMode.NoResize,ShowInTaskbar=false,Background=SystemColors.ControlBrush,FontFamily=UiFont,FontSize=15};
	 dialog.Height=Math.Min(dialog.Height,dialog.MaxHeight);
	 Id(dialog,id);
	 root=new Grid{Margin=new Thickness(16)};root.RowDefinitions.Add(new RowDefinition());root.RowDefinitions.Add(new RowDefinition{Height=new GridLength(48)});
	 dialog.Content=root;actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Center};
	 Grid.SetRow(actions,1);root.Children.Add(actions);return dialog;
}

static TextBox RemarksEditor(string? text,string id){var box=new TextBox{Text=text??"",AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,FontSize=15,Padding=new Thickness(6)};Id(box,id);return box;}
static Button MetadataButton(string text,string id,StackPanel actions){var button=Button(text,id);button.Width=108;button.Margin=new Thickness(10,0,0,0);actions.Children.Add(button);return button;}

 /// <summary>
 /// Replaces the trial settings with a copy and rewrites the boxes. It resets the automatic pulse
 /// state and takes a new baseline. Pending texts recorded before a child page are then put back,
 /// but only where they were invalid or where the new setting still equals the value they produced.
 /// </summary>
 public void UpdateTrialSettings(Mm3dWizardTrialSettings settings){
	 if(_busy)throw new InvalidOperationException("请先停止当前试刻。");
	 TrialSettings=CopyTrial(settings??throw new ArgumentNullException(nameof(settings)));
	 _loading=true;
	 try{
	 _showingAutomaticPulse=false;_independentPulseText=null;
	 foreach(var item in new[]{("PowerPercent",TrialSettings.PowerPercent),("MarkSpeedMmPerSecond",TrialSettings.MarkSpeedMmPerSecond),
	  ("FrequencyKhz",TrialSettings.FrequencyKhz),("PulseWidthUs",TrialSettings.PulseWidthNs/1000),
	  ("SprayStepMm",TrialSettings.SprayStepMm),("SprayDelayMilliseconds",TrialSettings.SprayDelayMilliseconds)})
	  if(_trialInputs.TryGetValue(item.Item1,out TextBox? valueInput))
	   valueInput.Text=item.Item2.ToString("G",CultureInfo.CurrentCulture);
	 _cw.IsChecked=TrialSettings.ContinuousWave;_uvEnergyMode.IsChecked=TrialSettings.UvPowerDuty;_speedMode.SelectedIndex=(int)TrialSettings.SpeedMode;CaptureTrialInputBaseline();
	 // Example: a pending "abc" is put back, so the unfinished input is not lost. A pending "30"
	 // stays if the setting is still 30, and gives way if the host changed it to 40.
	 foreach(var pending in _pendingNativeTrialText){
		bool invalid=!double.TryParse(pending.Value,NumberStyles.Float,CultureInfo.CurrentCulture,out double invalidValue)||!double.IsFinite(invalidValue);
		if(_trialInputs.TryGetValue(pending.Key,out var value)&&(invalid||_pendingNativeTrialValues.TryGetValue(pending.Key,out double expectedValue)&&TrialValue(pending.Key)==expectedValue))value.Text=pending.Value;
	 }
	 }finally{_loading=false;UpdateEnabled();}
 }

 /// <summary>
 /// Works on a copy and assigns it only at the end, so a `Number` failure leaves `TrialSettings`
 /// unchanged. A preview reads neither speed nor power. Spray mode reads step and delay; normal
 /// mode reads the mark speed.
 /// </summary>
 void ReadTrialDraft(bool preview){var v=CopyTrial(TrialSettings);v.SpeedMode=(Mm3dWizardSpeedMode)_speedMode.SelectedIndex;
	 if(!preview&&v.SpeedMode==Mm3dWizardSpeedMode.Spray){v.SprayStepMm=TrialNumber("SprayStepMm");v.SprayDelayMilliseconds=TrialNumber("SprayDelayMilliseconds");}
	 else if(!preview)v.MarkSpeedMmPerSecond=TrialNumber("MarkSpeedMmPerSecond");
	 // Pulse width is read only when the settings say the laser type uses it. The μs text becomes
	 // ns, so "12.5" gives 12500.
	 v.FrequencyKhz=TrialNumber("FrequencyKhz");v.ContinuousWave=_cw.IsChecked==true;v.UvPowerDuty=_uvEnergyMode.IsChecked==true;if(v.UsesPulseWidth(TrialLaserType))v.PulseWidthNs=TrialNumber("PulseWidthUs")*1000;
	 // Power is read unless the laser is plain UV in CW or without energy mode, or UV galvo in CW.
	 // These are the same cases where `UpdateEnabled` disables or ignores the power box.
	 if(!preview&&(TrialLaserType!=LaserPhysicalType.Uv||(v.UvPowerDuty&&!v.ContinuousWave))&&(TrialLaserType!=LaserPhysicalType.UvGalvo||!v.ContinuousWave))v.PowerPercent=TrialNumber("PowerPercent");
	 TrialSettings=v;}
 /// <summary>
 /// The single place that turns the state flags into enabled, visible and read-only settings.
 /// "Ready" means no trial, child page, new-lens request, failed stop or pending stop.
 /// </summary>
 void UpdateEnabled(){bool ready=!_busy&&!_openingChild&&!_openingNewLens&&!_stopFailed&&_stopTask.IsCompleted;_top.IsEnabled=_geometryPanel.IsEnabled=_trialFields.IsEnabled=ready;
	 bool spray=_speedMode.SelectedIndex==1;_markSpeedRow.Visibility=spray?Visibility.Collapsed:Visibility.Visible;
	 _sprayStepRow.Visibility=_sprayDelayRow.Visibility=spray?Visibility.Visible:Visibility.Collapsed;_sprayCorners.Visibility=Visibility.Visible;
	 _correction.IsEnabled=ready&&_useCorrection.IsChecked==true;_height.IsEnabled=ready;
	 // The correction file can be adjusted only while it is in use and its base name equals the
	 // lens name, compared case-insensitively.
	 _adjust.IsEnabled=ready&&_useCorrection.IsChecked==true&&string.Equals(Session.CurrentPackage.Lens.CorrectionBaseName,Session.LensName,StringComparison.OrdinalIgnoreCase);
	 // The negative distortion boxes are read-only with a grey background unless advanced mode is
	 // on. In that state their values come from the positive boxes.
	 foreach(string property in new[]{"DistortionXN","DistortionYN"})if(_geometryInputs.TryGetValue(property,out TextBox? box)){
		box.IsReadOnly=_advanced.IsChecked!=true;box.IsEnabled=ready&&!box.IsReadOnly;box.Background=box.IsReadOnly?SystemColors.ControlBrush:System.Windows.Media.Brushes.White;}
	 foreach(TextBlock label in _negativeLabels){
		 label.IsEnabled=ready&&_advanced.IsChecked==true;
		 label.Foreground=_advanced.IsChecked==true?System.Windows.Media.Brushes.Black:System.Windows.Media.Brushes.DimGray;
	 }
	 bool continuous=_cw.IsChecked==true;if(_uvEnergyMode!=null)_uvEnergyMode.IsEnabled=!continuous;
	 // For both UV types, CW disables the power box. For plain UV, automatic energy mode also
	 // disables the pulse box, since that value is computed.
	 if(_trialInputs.TryGetValue("PowerPercent",out TextBox? power))power.IsEnabled=!(continuous&&TrialLaserType is LaserPhysicalType.Uv or LaserPhysicalType.UvGalvo);
	 if(_trialInputs.TryGetValue("PulseWidthUs",out TextBox? pulse))pulse.IsEnabled=!continuous&&(TrialLaserType!=LaserPhysicalType.Uv||_uvEnergyMode?.IsChecked!=true);
	 RefreshUvPulsePresentation();
	 _trial.IsEnabled=ready;
	 // Preview stays enabled during a preview run, so unchecking it can stop the run. Leave stays
	 // enabled during a trial, because closing then stops the trial first.
	 _preview.IsEnabled=ready||(_busy&&_previewing);_save.IsEnabled=_remarks.IsEnabled=_saveAs.IsEnabled=ready;if(_newLens!=null)_newLens.IsEnabled=ready;_stop.IsEnabled=_busy||_stopFailed;_leave.IsEnabled=!_openingChild;}
 /// <summary>
 /// Runs under `_loading`, so the copies do not trigger any other handler.
 /// </summary>
 void MirrorPositiveDistortion(){_loading=true;try{_geometryInputs["DistortionXN"].Text=_geometryInputs["DistortionX"].Text;_geometryInputs["DistortionYN"].Text=_geometryInputs["DistortionY"].Text;}finally{_loading=false;}}

 /// <summary>
 /// Registers the box under its property name. While advanced mode is off, typing in a positive
 /// distortion box copies the text into its negative partner.
 /// </summary>
 TextBox GeometryInput(string property,double initial){
	 var box=Input(initial.ToString("G",CultureInfo.CurrentCulture));Id(box,"NativeLens"+property);_geometryInputs.Add(property,box);
	 box.TextChanged+=(_,_)=>{if(_loading||_advanced==null||_advanced.IsChecked==true)return;
		 if(property=="DistortionX"&&_geometryInputs.TryGetValue("DistortionXN",out TextBox? negativeX))negativeX.Text=box.Text;
		 if(property=="DistortionY"&&_geometryInputs.TryGetValue("DistortionYN",out TextBox? negativeY))negativeY.Text=box.Text;};
	 return box;
 }

 /// <summary>
 /// Registers the box under its property name. For plain UV only, editing power while CW is off
 /// switches energy mode on. Power and frequency edits recompute the shown pulse.
 /// </summary>
 TextBox TrialInput(string property,double initial){
	 var box=Input(initial.ToString("G",CultureInfo.CurrentCulture));
	 Id(box,"NativeLensTrial"+property);_trialInputs.Add(property,box);
	 box.TextChanged+=(_,_)=>{if(_loading||_uvEnergyMode==null||TrialLaserType!=LaserPhysicalType.Uv)return;
		if(property=="PowerPercent"&&_cw.IsChecked!=true){_uvEnergyMode.IsChecked=true;TrialSettings.UvPowerDuty=true;}
		if(property is "PowerPercent" or "FrequencyKhz")RefreshUvPulsePresentation();};
	 return box;
 }

	 /// <summary>
	 /// Plain UV only. The pulse is automatic when CW is off and energy mode is on. On entering
	 /// automatic mode the user's text is saved; on leaving it, that text is put back. Invalid or
	 /// out-of-range power (0 to 100) or frequency (above 0) shows a dash.
	 /// </summary>
	 void RefreshUvPulsePresentation(){
	 if(_loading||TrialLaserType!=LaserPhysicalType.Uv||!_trialInputs.TryGetValue("PulseWidthUs",out TextBox? pulse))return;
	 bool automatic=_cw.IsChecked!=true&&_uvEnergyMode?.IsChecked==true;
	 if(!automatic){
		 if(_showingAutomaticPulse)pulse.Text=_independentPulseText??(TrialSettings.PulseWidthNs/1000).ToString("G",CultureInfo.CurrentCulture);
		 _showingAutomaticPulse=false;
		 pulse.ToolTip=null;
		 return;
	 }
	 if(!_showingAutomaticPulse)_independentPulseText=pulse.Text;
	 _showingAutomaticPulse=true;pulse.ToolTip="由频率和能量自动计算；取消“按能量调节”可独立设置脉宽。";
	 if(!double.TryParse(_trialInputs["PowerPercent"].Text,NumberStyles.Float,CultureInfo.CurrentCulture,out double power)
		 ||!double.TryParse(_trialInputs["FrequencyKhz"].Text,NumberStyles.Float,CultureInfo.CurrentCulture,out double frequency)
		 ||!double.IsFinite(power)||power<0||power>100||!double.IsFinite(frequency)||frequency<=0){
		 pulse.Text="—";return;}
	 // The period in μs is 1000 divided by the kHz value, rounded. A power code from 0 to 1023
	 // scales the period. Example: 30 kHz and 50% give period 33 and code 512 (511.5 rounded up),
	 // so the width is 33×512/1024 = 16.5, rounded to 17, then clamped to 1..32.
	 double period=Math.Round(1000/frequency,MidpointRounding.AwayFromZero);
	 double code=Math.Round(power*1023/100,MidpointRounding.AwayFromZero);
	 // A code of 1023 (100% power) uses the whole period without clamping. Zero power shows "0"
	 // regardless of the computed width.
	 double width=code==1023?period:Math.Clamp(
		 Math.Round(period*code/1024,MidpointRounding.AwayFromZero),
		 1,Math.Max(1,period-1));
	 pulse.Text=power==0?"0":width.ToString("G",CultureInfo.CurrentCulture);
 }

 /// <summary>
 /// A strict read: it throws on invalid text, unlike `ReadBowValue`.
 /// </summary>
 double Read(string property)=>Number(_geometryInputs[property].Text);

 /// <summary>
 /// Returns the exact stored ratio while the text is unedited. Otherwise it parses the percent
 /// strictly and divides by 100.
 /// </summary>
 double ReadScaleRatio(string property){
	 string text=_geometryInputs[property].Text;
	 return _scalePresentation.TryGetValue(property,out var presented)&&text==presented.text?presented.ratio:Number(text)/100;
 }

 /// <summary>
 /// Shows the shortest "G" precision whose parsed value, divided by 100, reproduces the ratio
 /// exactly. Between equal lengths it prefers text without an exponent, and round-trip text is the
 /// fallback. Example: ratio 1 shows "100" rather than "1E+02". The pair is recorded for
 /// `ReadScaleRatio`.
 /// </summary>
 void PresentScale(string property,double ratio){
	 double percent=ratio*100;
	 string shown=percent.ToString("R",CultureInfo.CurrentCulture);
	 for(int precision=1;precision<=17;precision++){
		 string candidate=percent.ToString("G"+precision,CultureInfo.CurrentCulture);
		 if(double.TryParse(candidate,NumberStyles.Float,CultureInfo.CurrentCulture,out double parsed)&&parsed/100==ratio&&(candidate.Length<shown.Length||candidate.Length==shown.Length&&!candidate.Contains('E')&&!candidate.Contains('e')))shown=candidate;
	 }
	 _scalePresentation[property]=(ratio,shown);
	 _geometryInputs[property].Text=shown;
 }

	 double TrialNumber(string property)=>Number(_trialInputs[property].Text);
	 /// <summary>
	 /// Rejects unparsable, NaN and infinite text with an `InvalidOperationException`. The box text
	 /// is left as it is, and callers show the message.
	 /// </summary>
	 static double Number(string text){
	 if(!double.TryParse(text,NumberStyles.Float,CultureInfo.CurrentCulture,out double value)||!double.IsFinite(value))
	  throw new InvalidOperationException("请输入有效数值，当前输入已保留。");
	 return value;
 }
	 void ShowError(Exception error){LastError=error;_status.Text=Mm3dCalibrationErrorText.Format(error);}

 /// <summary>
 /// Serializes the geometry, the correction flag, the remarks, the source hashes and a SHA-256 of
 /// the final correction bytes. Any change to one of them changes the string.
 /// </summary>
 string Fingerprint()=>JsonSerializer.Serialize(new{Session.Geometry,Session.UseCorrectionFile,Session.Remarks,lens=Session.CurrentPackage.Lens.SourceSha256,
	 cor=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Session.BuildFinalCor())),
	 stf=Session.CurrentPackage.Stf?.SourceSha256,cfg=Session.CurrentPackage.FocusConfig?.SourceSha256});
 static Mm3dWizardTrialSettings CopyTrial(Mm3dWizardTrialSettings settings)=>settings.Snapshot();
 /// <summary>
 /// Spray step and delay are always written to the raw draft and always restored from it, whatever
 /// their baseline.
 /// </summary>
 static bool NativeTrialInput(string key)=>key is "SprayStepMm" or "SprayDelayMilliseconds";

 /// <summary>
 /// Records the trial texts and checkbox states that `SaveRawDraft` and `RestoreRawDraft` compare
 /// against.
 /// </summary>
 void CaptureTrialInputBaseline(){_trialInputBaseline.Clear();foreach(var item in _trialInputs)_trialInputBaseline[item.Key]=item.Value.Text;_baselineCw=_cw.IsChecked==true;_baselineUvPowerDuty=_uvEnergyMode.IsChecked==true;}
 /// <summary>
 /// Writes the checkboxes, the speed mode and every parseable trial text into `TrialSettings`;
 /// invalid text leaves the old value. While the computed pulse is shown, the user's own pulse text
 /// is used instead. A pulse whose ns value would overflow is skipped. `preserveUnfinished` also
 /// records the texts and resulting values as pending.
 /// </summary>
 void CaptureNativeTrialInputs(bool preserveUnfinished){
	 if(preserveUnfinished){_pendingNativeTrialText.Clear();_pendingNativeTrialValues.Clear();}
	 TrialSettings.SpeedMode=(Mm3dWizardSpeedMode)_speedMode.SelectedIndex;
	 TrialSettings.ContinuousWave=_cw.IsChecked==true;TrialSettings.UvPowerDuty=_uvEnergyMode.IsChecked==true;
	 foreach(var item in _trialInputs){
		string text=item.Key=="PulseWidthUs"&&_showingAutomaticPulse
		 ?_independentPulseText??(TrialSettings.PulseWidthNs/1000).ToString("G",CultureInfo.CurrentCulture):item.Value.Text;
		 if(double.TryParse(text,NumberStyles.Float,CultureInfo.CurrentCulture,out double value)&&double.IsFinite(value))switch(item.Key){
			 case "PowerPercent":TrialSettings.PowerPercent=value;break;
			 case "MarkSpeedMmPerSecond":TrialSettings.MarkSpeedMmPerSecond=value;break;
			 case "FrequencyKhz":TrialSettings.FrequencyKhz=value;break;
			 case "PulseWidthUs":if(double.IsFinite(value*1000))TrialSettings.PulseWidthNs=value*1000;break;
			 case "SprayStepMm":TrialSettings.SprayStepMm=value;break;
			 case "SprayDelayMilliseconds":TrialSettings.SprayDelayMilliseconds=value;break;}
		if(preserveUnfinished){_pendingNativeTrialText[item.Key]=text;_pendingNativeTrialValues[item.Key]=TrialValue(item.Key);}
	 }
 }
 /// <summary>
 /// Unknown keys give NaN, which never compares equal, so their pending text is never matched by
 /// value.
 /// </summary>
 double TrialValue(string key)=>key switch{"PowerPercent"=>TrialSettings.PowerPercent,"MarkSpeedMmPerSecond"=>TrialSettings.MarkSpeedMmPerSecond,"FrequencyKhz"=>TrialSettings.FrequencyKhz,"PulseWidthUs"=>TrialSettings.PulseWidthNs/1000,"SprayStepMm"=>TrialSettings.SprayStepMm,"SprayDelayMilliseconds"=>TrialSettings.SprayDelayMilliseconds,_=>double.NaN};

 /// <summary>
 /// The subset of trial settings stored in the native-options file and inside raw drafts. Capture
 /// and Apply copy the corner list, so a stored copy does not share it with live settings. Apply
 /// ignores an undefined `SpeedMode`.
 /// </summary>
 public sealed class NativeOutputOptions{
	public Mm3dWizardSpeedMode SpeedMode{get;set;}public double SprayStepMm{get;set;}public double SprayDelayMilliseconds{get;set;}
	public int SprayPulseCount{get;set;}public double SprayIntervalMilliseconds{get;set;}
	public bool NativeZeroJumpBypass{get;set;}public double NativeHomeXmm{get;set;}public double NativeHomeYmm{get;set;}public double NativeHomeZmm{get;set;}
	public List<Mm3dNativeSprayAngleScale>? SprayCornerTable{get;set;}public bool SprayForceCornerReset{get;set;}public bool SpraySuppressCornerReset{get;set;}
internal static NativeOutputOptions Capture(Mm3dWizardTrialSettings source)=>new(){SpeedMode=source.SpeedMode,SprayStepMm=source.SprayStepMm,SprayDelayMilliseconds=source.SprayDelayMilliseconds,SprayPulseCount=source.SprayPulseCount,SprayIntervalMilliseconds=source.SprayIntervalMilliseconds,NativeZeroJumpBypass=source.NativeZeroJumpBypass,NativeHomeXmm=source.NativeHomeXmm,NativeHomeYmm=source.NativeHomeYmm,NativeHomeZmm=source.NativeHomeZmm,
	SprayCornerTable=source.SprayCornerTable==null?null:new List<Mm3dNativeSprayAngleScale>(source.SprayCornerTable),SprayForceCornerReset=source.SprayForceCornerReset,SpraySuppressCornerReset=source.SpraySuppressCornerReset};
	internal void Apply(Mm3dWizardTrialSettings target){if(Enum.IsDefined(SpeedMode))target.SpeedMode=SpeedMode;target.SprayStepMm=SprayStepMm;target.SprayDelayMilliseconds=SprayDelayMilliseconds;target.SprayPulseCount=SprayPulseCount;target.SprayIntervalMilliseconds=SprayIntervalMilliseconds;target.NativeZeroJumpBypass=NativeZeroJumpBypass;target.NativeHomeXmm=NativeHomeXmm;target.NativeHomeYmm=NativeHomeYmm;target.NativeHomeZmm=NativeHomeZmm;
	target.SprayCornerTable=SprayCornerTable==null?null:new List<Mm3dNativeSprayAngleScale>(SprayCornerTable);target.SprayForceCornerReset=SprayForceCornerReset;target.SpraySuppressCornerReset=SpraySuppressCornerReset;}
 } // NativeOutputOptions
	 public sealed class NativeOutputDocument{public int Version{get;set;}=1;public string? Source{get;set;}public NativeOutputOptions? Options{get;set;}}
	 /// <summary>
	 /// Stored next to the raw draft with the same hashed name, so it follows the same identity and
	 /// scope changes.
	 /// </summary>
	 string NativeOptionsPath=>Path.ChangeExtension(RawDraftPath,".native.json");
	 /// <summary>
	 /// When nothing was saved or restored before, the options still equal the initial ones, and no
	 /// file exists, the write is skipped. That keeps untouched defaults off the disk.
	 /// </summary>
	 void SaveNativeOutputOptions(){var options=NativeOutputOptions.Capture(TrialSettings);string path=NativeOptionsPath;if(!_nativeOptionsHaveSavedState&&JsonSerializer.Serialize(options,DraftJson)==_initialNativeOptions&&!File.Exists(path))return;WriteDraftFile(path,JsonSerializer.Serialize(new NativeOutputDocument{Source=DraftIdentity,Options=options},DraftJson));SavedNativeOptionsPath=path;_nativeOptionsHaveSavedState=true;}
	 /// <summary>
	 /// Applies only a version 1 document whose source matches the current identity. I/O, access
	 /// and JSON errors are shown in the status line, not thrown out of the constructor.
	 /// </summary>
	 void RestoreNativeOutputOptions(){try{string path=NativeOptionsPath;if(!File.Exists(path))return;var draft=JsonSerializer.Deserialize<NativeOutputDocument>(File.ReadAllText(path),DraftJson);if(draft?.Version!=1||draft.Source!=DraftIdentity||draft.Options==null)return;ApplyNativeOutputOptions(draft.Options);SavedNativeOptionsPath=path;_nativeOptionsHaveSavedState=true;}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException){ShowError(ex);}}
	 /// <summary>
	 /// Updates the speed combo and spray boxes under `_loading`, so the combo handler does not
	 /// fire again.
	 /// </summary>
	 void ApplyNativeOutputOptions(NativeOutputOptions options){options.Apply(TrialSettings);_loading=true;try{_speedMode.SelectedIndex=(int)TrialSettings.SpeedMode;_trialInputs["SprayStepMm"].Text=TrialSettings.SprayStepMm.ToString("R",CultureInfo.CurrentCulture);_trialInputs["SprayDelayMilliseconds"].Text=TrialSettings.SprayDelayMilliseconds.ToString("R",CultureInfo.CurrentCulture);}finally{_loading=false;UpdateEnabled();}}
 /// <summary>
 /// Writes to a uniquely named pending file and then moves it over the target, so the target is
 /// never left half-written. If the move fails, `finally` removes the pending file. The text is
 /// UTF-8 without a byte-order mark.
 /// </summary>
 static void WriteDraftFile(string path,string contents){Directory.CreateDirectory(Path.GetDirectoryName(path)!);string pending=path+"."+Guid.NewGuid().ToString("N")+".pending";try{File.WriteAllText(pending,contents,new UTF8Encoding(false));File.Move(pending,path,true);}finally{if(File.Exists(pending))File.Delete(pending);}}

 /// <summary>
 /// Scope plus lens name (or the lens path without a scope) plus the hashes of lens, grid, stf and
 /// focus files. A change to any of these makes older drafts stop matching.
 /// </summary>
 string DraftIdentity=>(string.IsNullOrWhiteSpace(_draftScope)?Session.LensPath:_draftScope+"\n"+Session.LensName)+"\n"+Session.CurrentPackage.Lens.SourceSha256+"\n"+Session.CurrentPackage.Grid.SourceSha256+"\n"+Session.CurrentPackage.Stf?.SourceSha256+"\n"+Session.CurrentPackage.FocusConfig?.SourceSha256;
 /// <summary>
 /// Saves a raw draft as soon as one box's text does not parse to exactly the value held in the
 /// settings. It stops at the first mismatch. The pulse box is skipped while it shows a computed
 /// value.
 /// </summary>
 void PreserveUnconsumedTrialText(){foreach(var item in _trialInputs)if(item.Key!="PulseWidthUs"||!_showingAutomaticPulse){
	 double expected=item.Key switch{"PowerPercent"=>TrialSettings.PowerPercent,"MarkSpeedMmPerSecond"=>TrialSettings.MarkSpeedMmPerSecond,"SprayStepMm"=>TrialSettings.SprayStepMm,"SprayDelayMilliseconds"=>TrialSettings.SprayDelayMilliseconds,"FrequencyKhz"=>TrialSettings.FrequencyKhz,"PulseWidthUs"=>TrialSettings.PulseWidthNs/1000,_=>double.NaN};
	 if(!double.TryParse(item.Value.Text,NumberStyles.Float,CultureInfo.CurrentCulture,out double parsed)||!double.IsFinite(parsed)||parsed!=expected){SaveRawDraft();return;}}}
 /// <summary>
 /// Uses the given root, then the application's local data folder, then a temp folder. The file
 /// name is the hex SHA-256 of `DraftIdentity`.
 /// </summary>
 string RawDraftPath{get{string? root=_draftStorageRoot??AppContext.Current?.LocalAppDataDirectory;
	 if(string.IsNullOrWhiteSpace(root))root=Path.Combine(Path.GetTempPath(),"SOLROVIA-ParentLensDrafts");
	 return Path.Combine(root,"Settings","LensAdjustmentDrafts",Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(DraftIdentity)))+".json");}}
	 /// <summary>
	 /// Commits parseable trial text first, then writes a version 2 draft. All geometry texts are
	 /// kept. Trial texts are kept only where they differ from the baseline, except the two spray
	 /// fields. Baselines are stored so a later restore can tell whether the defaults have since
	 /// changed.
	 /// </summary>
	 void SaveRawDraft(){
	 CaptureNativeTrialInputs(false);
	 var draft=new RawDraft{Version=2,Source=DraftIdentity,UseCorrection=_useCorrection.IsChecked==true,Advanced=_advanced.IsChecked==true,
	  Remarks=Session.Remarks,ContinuousWave=_cw.IsChecked==true,ContinuousWaveBaseline=_baselineCw,
	  ContinuousWaveEdited=_cw.IsChecked!=_baselineCw,
	  UvPowerDuty=_uvEnergyMode.IsChecked==true,UvPowerDutyBaseline=_baselineUvPowerDuty,TrialLaserType=TrialSettings.LaserType,
	  NativeOutput=NativeOutputOptions.Capture(TrialSettings),SpeedMode=(Mm3dWizardSpeedMode)_speedMode.SelectedIndex};
	 foreach(var item in _geometryInputs)draft.Geometry[item.Key]=item.Value.Text;foreach(var item in _trialInputs)
		{string text=item.Key=="PulseWidthUs"&&_showingAutomaticPulse
		 ?_independentPulseText??(TrialSettings.PulseWidthNs/1000).ToString("G",CultureInfo.CurrentCulture):item.Value.Text;
		 if(!NativeTrialInput(item.Key)&&_trialInputBaseline.TryGetValue(item.Key,out string? baseline)&&text==baseline)continue;
		 draft.Trial[item.Key]=text;if(_trialInputBaseline.TryGetValue(item.Key,out string? trialBaseline))draft.TrialBaselines[item.Key]=trialBaseline;}
	 string path=RawDraftPath;WriteDraftFile(path,JsonSerializer.Serialize(draft,DraftJson));SavedDraftPath=path;
 }

 /// <summary>
 /// Ignores drafts for another identity. It applies native options first, then geometry text. A
 /// trial text is restored when it is a spray field, an invalid value from a version 1 draft, or,
 /// for version 2 with the same laser type, when its stored baseline equals the current one.
 /// </summary>
 void RestoreRawDraft(){
 try{string path=RawDraftPath;
	 if(!File.Exists(path))return;
	 var draft=JsonSerializer.Deserialize<RawDraft>(File.ReadAllText(path),DraftJson);
	 bool sameOptions=draft?.TrialLaserType==TrialSettings.LaserType;
	  if(draft?.Source!=DraftIdentity)return;
	 if(draft.NativeOutput!=null)ApplyNativeOutputOptions(draft.NativeOutput);
	 _loading=true;
	 foreach(var item in draft.Geometry??new())if(_geometryInputs.TryGetValue(item.Key,out TextBox? box))box.Text=item.Value;
	 foreach(var item in draft.Trial??new())
		{bool oldValue=draft.Version<2&&(!double.TryParse(item.Value,NumberStyles.Float,CultureInfo.CurrentCulture,out double oldParsed)||!double.IsFinite(oldParsed));
		 bool legacyBaseline=draft.Version==2&&sameOptions&&draft.TrialBaselines!=null&&draft.TrialBaselines.TryGetValue(item.Key,out string? draftBaseline)&&_trialInputBaseline.TryGetValue(item.Key,out string? currentBaseline)&&draftBaseline==currentBaseline;
		 if((NativeTrialInput(item.Key)||oldValue||legacyBaseline)&&_trialInputs.TryGetValue(item.Key,out TextBox? value))value.Text=item.Value;}
	 _useCorrection.IsChecked=draft.UseCorrection;_advanced.IsChecked=draft.Advanced;
	 if(draft.Remarks!=null)Session.Remarks=draft.Remarks;
	 // CW is restored only if it was edited in the draft and its baseline has not changed since.
	 // Energy mode is never restored together with CW.
	 if(draft.Version==2&&sameOptions&&draft.ContinuousWaveEdited&&draft.ContinuousWaveBaseline==_baselineCw)_cw.IsChecked=draft.ContinuousWave;
	 if(draft.Version==2&&sameOptions&&draft.UvPowerDuty is {} savedUvMode&&draft.UvPowerDutyBaseline==_baselineUvPowerDuty){
		 _uvEnergyMode.IsChecked=savedUvMode&&_cw.IsChecked!=true;
		 TrialSettings.UvPowerDuty=_uvEnergyMode.IsChecked==true;}
	 if(Enum.IsDefined(draft.SpeedMode)){_speedMode.SelectedIndex=(int)draft.SpeedMode;TrialSettings.SpeedMode=draft.SpeedMode;}
	 _status.Text="已恢复上次未完成的输入。";SavedDraftPath=path;
	}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException){ShowError(ex);}
	 finally{_loading=false;UpdateEnabled();}
 }
	 /// <summary>
	 /// Does nothing while a child page preserves the draft. A failed delete is only noted in the
	 /// status line, since the save itself already succeeded.
	 /// </summary>
	 void ClearRawDraft(){if(_preserveRawDraft)return;string path=RawDraftPath;try{if(File.Exists(path))File.Delete(path);SavedDraftPath=null;}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){_status.Text="校正已保存，旧输入草稿未能清理："+ex.Message;}}

 /// <summary>
 /// The raw draft file format. Version 2 adds the laser type, the baselines and the CW and UV edit
 /// markers that `RestoreRawDraft` checks.
 /// </summary>
 public sealed class RawDraft{public int Version{get;set;}public string? Source{get;set;}
	 public Dictionary<string,string> Geometry{get;set;}=new();
	 public Dictionary<string,string> Trial{get;set;}=new();
	 public bool UseCorrection{get;set;}
	 public bool Advanced{get;set;}public string? Remarks{get;set;}public bool ContinuousWave{get;set;}public Mm3dWizardSpeedMode SpeedMode{get;set;}
	 public NativeOutputOptions? NativeOutput{get;set;}
	 public LaserPhysicalType? TrialLaserType{get;set;}
	 public bool ContinuousWaveEdited{get;set;}
	 public bool ContinuousWaveBaseline{get;set;}
	 public bool? UvPowerDuty{get;set;}
	 public Dictionary<string,string> TrialBaselines{get;set;}=new();
	 public bool UvPowerDutyBaseline{get;set;}
}
 /// <summary>
 /// Reads the field and the current scale percent strictly, so invalid boxes throw before the
 /// dialog exists. The new percent is current × marked size ÷ measured size. Example: 100% with a
 /// 100 mm field measured at 98 mm gives 102.040816.
 /// </summary>
 public System.Windows.Window CreateScaleCalculator(string axis) {
	 if(axis is not("X"or"Y"))throw new ArgumentOutOfRangeException(nameof(axis));
	 double field=Read("FieldMm"),current=Read("Scale"+axis);
	 var dialog=new System.Windows.Window{Title=axis+" 比例计算",Width=430,Height=310,Owner=IsVisible?this:null,
		 MaxHeight=Math.Max(220,System.Windows.SystemParameters.WorkArea.Height-48),WindowStartupLocation=
		 WindowStartupLocation.CenterOwner,ResizeMode=ResizeMode.NoResize,Background=SystemColors.ControlBrush,FontFamily=UiFont,
		 FontSize=15,Foreground=System.Windows.Media.Brushes.Black,UseLayoutRounding=true,
		 SnapsToDevicePixels=true};
	 dialog.Height=Math.Min(dialog.Height,dialog.MaxHeight);
	 TextOptions.SetTextFormattingMode(dialog,TextFormattingMode.Display);
	 Id(dialog,"NativeLensScaleCalculator");
 var root=new Grid{Margin=new Thickness(14)};dialog.Content=root;root.RowDefinitions.Add(new());root.RowDefinitions.Add(new(){Height=GridLength.Auto});root.RowDefinitions.Add(new(){Height=new GridLength(48)});
	 var stack=new StackPanel();var scroll=new ScrollViewer{Content=stack,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};Id(scroll,"NativeLensScaleScroll");root.Children.Add(scroll);
	 var mark=Input(field.ToString("G",CultureInfo.CurrentCulture));mark.IsReadOnly=true;Id(mark,"NativeLensScaleMarkArea");
	 var actual=Input("");Id(actual,"NativeLensScaleTrueArea");var output=Input("");output.IsReadOnly=true;Id(output,"NativeLensScaleResult");
	 foreach((string text,TextBox input,string unit) in new[] {("标刻尺寸:",mark,"毫米"),("实际尺寸:",actual,"毫米"),("新的比例:",output,"%")}){
		 var row=FormGrid(110,180,48);row.Margin=new Thickness(0,0,0,8);Row(row,0,text,input,unit);stack.Children.Add(row);
	 }
	 var warning=new TextBlock{Foreground=System.Windows.Media.Brushes.Firebrick,TextWrapping=TextWrapping.Wrap,FontSize=14,
		 Visibility=Visibility.Collapsed,Margin=new Thickness(0,4,0,0)};Id(warning,"NativeLensScaleError");
	 Grid.SetRow(warning,1);root.Children.Add(warning);
	 var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,
		 Margin=new Thickness(0,10,0,0)};
	 var confirm=Button("确定","NativeLensScaleConfirm");confirm.Width=98;confirm.Margin=new Thickness(0,0,10,0);
	 var cancel=Button("取消","NativeLensScaleCancel");cancel.Width=98;cancel.Margin=new Thickness(0);
	 actions.Children.Add(confirm);actions.Children.Add(cancel);
	 Id(actions,"NativeLensScaleActions");
	 Grid.SetRow(actions,2);root.Children.Add(actions);
	 double Compute(){
		 double value=Number(actual.Text);
		 // Only the measured size can be non-positive once the field has passed here, because a
		 // field of zero or less is rejected too.
		 if(field<=0||value<=0)throw new InvalidOperationException("实际尺寸须大于零。");
		 double percent=current*field/value;
		 if(!double.IsFinite(percent)||percent==0)throw new InvalidOperationException("比例计算结果无效。");
		 return percent;
	 }
	 // Shows the result live. Any error just blanks the output, and the message appears only on
	 // confirm.
	 actual.TextChanged+=(_,_)=>{
		 try{output.Text=Compute().ToString("F6",CultureInfo.CurrentCulture);warning.Text="";warning.Visibility=Visibility.Collapsed;}
		 catch{output.Text="";}
	 };
	 confirm.Click+=(_,_)=>{
		 // The "F6" text no longer matches the presented scale text, so `ReadScaleRatio` parses it
		 // instead of using the stored ratio.
		 try{_geometryInputs["Scale"+axis].Text=Compute().ToString("F6",CultureInfo.CurrentCulture);
			 if(dialog.IsVisible)dialog.DialogResult=true;else dialog.Close();
		 }catch(Exception ex){warning.Text=ex.Message;warning.Visibility=Visibility.Visible;}
	 };
	 cancel.Click+=(_,_)=>dialog.Close();
	 return dialog;
 }

 /// <summary>
 /// Errors from building the calculator, such as an invalid field box, go to the status line.
 /// </summary>
 void ShowScaleCalculator(string axis) {
	 try{CreateScaleCalculator(axis).ShowDialog();}
	 catch(Exception ex){ShowError(ex);}
 }

 /// <summary>
 /// Copies field by field, so `Session.Geometry` keeps its identity and only its values change.
 /// </summary>
 static void CopyGeometry(Mm3dLensGeometry source,Mm3dLensGeometry target){
	 target.FieldMm=source.FieldMm;target.OffsetX=source.OffsetX;target.OffsetY=source.OffsetY;target.ScaleX=source.ScaleX;target.ScaleY=source.ScaleY;
	 target.RotateAngle=source.RotateAngle;target.RotateCenterX=source.RotateCenterX;target.RotateCenterY=source.RotateCenterY;
	 target.DistortionX=source.DistortionX;target.DistortionY=source.DistortionY;target.DistortionXN=source.DistortionXN;target.DistortionYN=source.DistortionYN;
	 target.TrapezoidX=source.TrapezoidX;target.TrapezoidY=source.TrapezoidY;target.OrthoX=source.OrthoX;target.OrthoY=source.OrthoY;
	 target.UseDistortionAdvance=source.UseDistortionAdvance;
 }

 static TextBox Input(string value)=>new(){Text=value,Height=34,FontFamily=NumberFont,FontSize=15,Foreground=System.Windows.Media.Brushes.Black,
	 Background=System.Windows.Media.Brushes.White,
	 Padding=new Thickness(5,2,5,2),VerticalContentAlignment=VerticalAlignment.Center};
 static TextBlock Label(string text)=>new(){Text=text,FontSize=15,Foreground=System.Windows.Media.Brushes.Black,VerticalAlignment=VerticalAlignment.Center};
 static Button Button(string text,string id){var button=new Button{Content=text,Height=36,FontFamily=UiFont,FontSize=15,Padding=new Thickness(5,2,5,2),Foreground=System.Windows.Media.Brushes.Black};Id(button,id);return button;}
 static void Id(DependencyObject element,string id)=>AutomationProperties.SetAutomationId(element,id);
 static GroupBox Group(object title,UIElement content){
 var group=new GroupBox{Header=title,Content=content,FontSize=15,Padding=new Thickness(10,4,10,8),
	 BorderBrush=System.Windows.Media.Brushes.Gray,VerticalAlignment=VerticalAlignment.Stretch,
	 VerticalContentAlignment=VerticalAlignment.Stretch,HorizontalContentAlignment=HorizontalAlignment.Stretch};
 return group;}
 static GroupBox GeometryGroup(object title,UIElement content){
	 var group=Group(title,content);
	 group.Padding=new Thickness(10,2,10,4);
	 return group;
 }

 static Grid FormGrid(double label,double editor,double unit){var grid=new Grid();grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(label)});grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(editor)});grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(unit)});return grid;}
 /// <summary>
 /// Adds 44-pixel rows until the requested row exists, then puts the caption, editor and unit into
 /// columns 0 to 2.
 /// </summary>
 static void Row(Grid grid,int row,string caption,FrameworkElement editor,string unit=""){while(grid.RowDefinitions.Count<=row)grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(44)});var label=Label(caption);Grid.SetRow(label,row);grid.Children.Add(label);Grid.SetColumn(editor,1);Grid.SetRow(editor,row);grid.Children.Add(editor);var u=Label(unit);u.Margin=new Thickness(7,0,0,0);Grid.SetColumn(u,2);Grid.SetRow(u,row);grid.Children.Add(u);}
 static void Put(Grid grid,FrameworkElement element,int column){Grid.SetColumn(element,column);grid.Children.Add(element);}
 static object GeometryHeading(string text,string shape){
	 var panel=new StackPanel{Orientation=Orientation.Horizontal};
	 panel.Children.Add(new System.Windows.Shapes.Path{Data=System.Windows.Media.Geometry.Parse(shape),Stroke=System.Windows.Media.Brushes.Black,
		 StrokeThickness=1.5,Width=22,Height=22,Stretch=System.Windows.Media.Stretch.Uniform,Margin=new Thickness(0,0,6,0)});
	 panel.Children.Add(Label(text));
	 return panel;
 }
 /// <summary>
 /// A bordered header above a bordered content area, with the content stretched to the group's
 /// size. The header background comes from a dynamic resource.
 /// </summary>
 static ControlTemplate CreateBoundedTrialGroupTemplate()=>(ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"\r\n                 xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"\r\n                 TargetType=\"{x:Type GroupBox}\">\r\n    <Grid SnapsToDevicePixels=\"true\">\r\n        <Grid.RowDefinitions>\r\n            <RowDefinition Height=\"Auto\" />\r\n            <RowDefinition Height=\"*\" />\r\n        </Grid.RowDefinitions>\r\n        <Border BorderThickness=\"1,1,1,0\" CornerRadius=\"2,2,0,0\"\r\n                BorderBrush=\"{TemplateBinding BorderBrush}\"\r\n                Background=\"{DynamicResource TELVIBEX.Brushes.Panel.Header.Background}\">\r\n            <ContentPresenter ContentSource=\"Header\" Margin=\"5,2\"\r\n                              SnapsToDevicePixels=\"{TemplateBinding SnapsToDevicePixels}\"\r\n                              RecognizesAccessKey=\"False\" />\r\n        </Border>\r\n        <Border Grid.Row=\"1\" Margin=\"0,0,0,2\" BorderThickness=\"1,0,1,1\"\r\n                BorderBrush=\"{TemplateBinding BorderBrush}\">\r\n            <ContentPresenter Margin=\"{TemplateBinding Padding}\"\r\n                              HorizontalAlignment=\"{TemplateBinding HorizontalContentAlignment}\"\r\n                              VerticalAlignment=\"{TemplateBinding VerticalContentAlignment}\"\r\n                              SnapsToDevicePixels=\"{TemplateBinding SnapsToDevicePixels}\" />\r\n        </Border>\r\n    </Grid>\r\n</ControlTemplate>");


internal Func<Mm3dLensAdjustmentDialog,Task>? NewLensRequested{get;set;}
/// <summary>
/// A null fingerprint never equals `Fingerprint()`, so the lens stays unsaved until a library save.
/// </summary>
internal void MarkAsNewLens(){_lastLibrarySavedFingerprint=null;}
/// <summary>
/// Uses the same gates as the other actions plus its own flag. Both are cleared in `finally`, even
/// when the host callback throws.
/// </summary>
internal async Task RequestNewLensAsync(){
if(_busy||_openingChild||_openingNewLens||_stopFailed||!_stopTask.IsCompleted)return;
try{
LastError=null;if(NewLensRequested==null)throw new InvalidOperationException("新建镜头档入口尚未连接。");
_openingNewLens=true;UpdateEnabled();await NewLensRequested(this);
}catch(Exception ex){ShowError(ex);}finally{_openingNewLens=false;UpdateEnabled();}
}
/// <summary>
/// The typed field size when it is a finite number above zero, otherwise the session's committed
/// field size.
/// </summary>
internal double NewLensFieldSuggestion=>double.TryParse(_geometryInputs["FieldMm"].Text,NumberStyles.Float,CultureInfo.CurrentCulture,out double value)&&double.IsFinite(value)&&value>0?value:Session.Geometry.FieldMm;
/// <summary>
/// Returns true when there are no changes, when the user chose to keep the draft, or when the save
/// succeeded. Keeping the draft does not delete the raw draft file.
/// </summary>
internal bool PrepareForNewLens(){
	if(!HasUnsavedLensChanges())return true;
	bool? save=SaveConfirmationRequested!=null?SaveConfirmationRequested():ConfirmSaveAndLeave(beforeNewLens:true);
	return save==false||(save==true&&CompleteSaveDecision(true));
}
internal Mm3dWizardTrialSettings CaptureNewLensTrialSettings(){CaptureNativeTrialInputs(false);return TrialSettings.Snapshot();}

/// <summary>
/// Counts as unsaved when a save is forced, a recovered domain is pending, or the state differs
/// from the last library save. Text that differs from the committed geometry, and input that cannot
/// be parsed, count as well.
/// </summary>
bool HasUnsavedLensChanges(){
	bool result=_forceSave||Session.NeedsRecoveredDomainSave||Fingerprint()!=_lastLibrarySavedFingerprint;
	try{if(!result&&(JsonSerializer.Serialize(ReadGeometryInputs())!=JsonSerializer.Serialize(Session.Geometry)||_useCorrection.IsChecked!=Session.UseCorrectionFile))result=true;}
	catch(Exception ex) when(ex is InvalidOperationException or ArgumentException){result=true;}
	return result;
}
/// <summary>
/// Compares the box texts, checkboxes, speed index and native options. This catches trial edits not
/// yet written into the settings.
/// </summary>
string TrialEditorFingerprint()=>JsonSerializer.Serialize(new{Inputs=_trialInputs.ToDictionary(pair=>pair.Key,pair=>pair.Value.Text),Cw=_cw.IsChecked==true,UvPowerDuty=_uvEnergyMode.IsChecked==true,SpeedMode=_speedMode.SelectedIndex,NativeOptions=NativeOutputOptions.Capture(TrialSettings)},DraftJson);
/// <summary>
/// Fiber lasers hide the pulse row, so their pulse text is edited in this dialog instead.
/// </summary>
internal Mm3dSprayCornerDialog CreateTrialParametersDialog()=>new(TrialSettings,TrialLaserType==LaserPhysicalType.Fiber?_trialInputs["PulseWidthUs"].Text:null);
/// <summary>
/// Applies nothing unless the dialog was accepted with a result. Then it copies the spray, corner
/// and home settings, and for fiber the pulse text.
/// </summary>
internal void ApplyTrialParametersDialog(Mm3dSprayCornerDialog dialog){
	if(!dialog.Accepted||dialog.Result==null)return;
	TrialSettings.SprayCornerTable=dialog.Result.SprayCornerTable;
	TrialSettings.SprayForceCornerReset=dialog.Result.SprayForceCornerReset;
	TrialSettings.SpraySuppressCornerReset=dialog.Result.SpraySuppressCornerReset;
	TrialSettings.SprayPulseCount=dialog.Result.SprayPulseCount;
	TrialSettings.SprayIntervalMilliseconds=dialog.Result.SprayIntervalMilliseconds;
	TrialSettings.NativeHomeXmm=dialog.Result.NativeHomeXmm;
	TrialSettings.NativeHomeYmm=dialog.Result.NativeHomeYmm;
	TrialSettings.NativeHomeZmm=dialog.Result.NativeHomeZmm;
	TrialSettings.NativeZeroJumpBypass=dialog.Result.NativeZeroJumpBypass;
	if(TrialLaserType==LaserPhysicalType.Fiber&&dialog.PulseWidthText!=null)_trialInputs["PulseWidthUs"].Text=dialog.PulseWidthText;
}
	}
}
