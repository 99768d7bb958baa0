/*
 * Builds in code a modal WPF window that edits one part of a production-log settings object: the
 * enabled events, the message format per event, or the log size limit, as chosen by the editor
 * mode. The constructor copies the settings, lays out the shared error text and OK/Cancel buttons,
 * then calls one builder that fills the scrolling body and keeps its controls in fields. OK runs
 * TryAccept, which writes only that mode's controls into the copy and, on success, publishes a
 * further copy as Result. In Formats mode, edited text is stored in the copy per event as the user
 * switches between events.
 */
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Resources.Localization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>Secondary editing surface for one production-log editor mode.</summary>
internal sealed class ProductionLogDetailsDialog : System.Windows.Window{
 /// <summary>
 /// Fixes the order of the event check boxes and the format combo items, since both builders
 /// iterate this array; SetFormat has a case for each entry.
 /// </summary>
 internal static readonly ProductionLogEvent[] EventKinds={ProductionLogEvent.DialogOpened,ProductionLogEvent.DialogClosed,ProductionLogEvent.MarkTime,ProductionLogEvent.MarkCount,ProductionLogEvent.ObjectInfo,ProductionLogEvent.Interrupted,ProductionLogEvent.ErrorOccurred,ProductionLogEvent.LayerInput,ProductionLogEvent.LayerOutput};
 /// <summary>
 /// Edits go to this copy, so closing with Cancel leaves the caller's settings untouched.
 /// </summary>
 private readonly ProductionLogSettings _draft;private readonly ProductionLogEditorMode _mode;
 private readonly Dictionary<ProductionLogEvent,CheckBox> _events=new();
 private readonly StackPanel _body=new(){Margin=new(22)};private readonly TextBlock _error=new(){Foreground=Brushes.Firebrick,TextWrapping=TextWrapping.Wrap,Visibility=Visibility.Collapsed};
 /// <summary>
 /// These fields are created only by the builder for the active mode and stay null otherwise, which
 /// is why TryAccept reads them only in the branch for _mode.
 /// </summary>
 private ComboBox _kind=null!;private TextBox _format=null!;private TextBox _lines=null!;private TextBox _bytes=null!;private TextBox _days=null!;
 private TextBlock _preview=null!;private RadioButton _lineMode=null!;private RadioButton _byteMode=null!;private RadioButton _dayMode=null!;private CheckBox _archive=null!;
 /// <summary>
 /// Event whose format is in the editor; it stays zero until the combo box first selects an item,
 /// and both Preview and the selection handler test for that.
 /// </summary>
 private ProductionLogEvent _selected;
 internal ProductionLogSettings Result{get;private set;}
 internal ProductionLogDetailsDialog(ProductionLogSettings settings,ProductionLogEditorMode mode){
  _draft=settings.Copy();_mode=mode;Title=Tr.T("ProdLog_"+mode);Width=mode==ProductionLogEditorMode.Formats?620:450;Height=mode==ProductionLogEditorMode.Formats?580:510;
  MinWidth=400;MinHeight=380;WindowStartupLocation=WindowStartupLocation.CenterOwner;ShowInTaskbar=false;Background=Brushes.White;FontFamily=new("Segoe UI, Microsoft YaHei UI");
  // Gives RegisterName in Named a scope to register into, because a window built without XAML has
  // none of its own.
  NameScope.SetNameScope(this,new NameScope());
  // Must be merged before the FindResource calls for the button and text box styles, which throw
  // when a key cannot be found.
  Resources.MergedDictionaries.Add(new(){Source=new("/TELVIBEX;component/Window/SystemParameters/SystemParamStyles.xaml",UriKind.Relative)});
  DockPanel root=new(){Background=Brushes.White};
  StackPanel actions=new(){Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
  Button ok=Named(new Button{Content=Tr.T("Common_OK"),MinWidth=86,Margin=new(8,8,0,0),IsDefault=true},"LogDetailsOk");ok.Style=(Style)FindResource("Sp.SecondaryButton");
  // The window stays open on a failed TryAccept so the user sees the error text.
  ok.Click+=(_,_)=>{if(TryAccept())DialogResult=true;};
  Button cancel=Named(new Button{Content=Tr.T("Common_Cancel"),MinWidth=86,Margin=new(8,8,0,0),IsCancel=true},"LogDetailsCancel");cancel.Style=(Style)FindResource("Sp.SecondaryButton");
  actions.Children.Add(ok);actions.Children.Add(cancel);
  StackPanel bottom=new(){Margin=new(22,8,22,18)};bottom.Children.Add(_error);bottom.Children.Add(actions);
  // The bottom bar is docked first so the ScrollViewer, added last, fills the remaining space.
  DockPanel.SetDock(bottom,Dock.Bottom);root.Children.Add(bottom);
  root.Children.Add(new ScrollViewer{Content=_body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
  Content=root;
  switch(mode){
   case ProductionLogEditorMode.Events:BuildEvents();break;case ProductionLogEditorMode.Formats:BuildFormats();break;default:BuildLimits();break;
  }
 }
 /// <summary>
 /// Assigns the name and registers it in the window's name scope; registering the same name twice
 /// throws, so every name must be unique.
 /// </summary>
 private T Named<T>(T control,string name) where T:FrameworkElement{control.Name=name;RegisterName(name,control);return control;}
 private void Hint(string key){_body.Children.Add(new TextBlock{Text=Tr.T(key),TextWrapping=TextWrapping.Wrap,Margin=new(0,12,0,8),Foreground=Brushes.DimGray});}
 private static string Label(ProductionLogEvent kind)=>Tr.T("ProdLog_Event_"+kind);
 private void BuildEvents(){
  foreach(ProductionLogEvent kind in EventKinds){
   // Events is a flag set, so a box starts checked when its bit is present in the draft.
   CheckBox item=Named(new CheckBox{Content=Label(kind),IsChecked=(_draft.Events&kind)!=0,Margin=new(0,0,0,14)},"Event"+kind);
   _events.Add(kind,item);_body.Children.Add(item);
  }
 }
 private void BuildFormats(){
  _kind=Named(new ComboBox{Margin=new(0,0,0,12),MinHeight=30},"LogFormatKind");
  foreach(ProductionLogEvent kind in EventKinds)_kind.Items.Add(new ComboBoxItem{Content=Label(kind),Tag=kind});
  _body.Children.Add(_kind);
  _format=Named(new TextBox{MinHeight=76,TextWrapping=TextWrapping.Wrap,AcceptsReturn=true,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Margin=new(0,0,0,8)},"LogFormatText");
  _body.Children.Add(_format);Hint("ProdLog_Sample");_preview=Named(new TextBlock{TextWrapping=TextWrapping.Wrap,Background=Brushes.WhiteSmoke,Padding=new(8)},"LogFormatPreview");_body.Children.Add(_preview);Hint("ProdLog_Tokens");Hint("ProdLog_IoTokens");
  // Saves the editor text under the previously selected event before loading the newly selected
  // one; the zero guard skips the save on the first selection, when no event was shown yet.
  _kind.SelectionChanged+=(_,_)=>{if(_selected!=0)SetFormat(_draft,_selected,_format.Text);_selected=(ProductionLogEvent)((ComboBoxItem)_kind.SelectedItem).Tag!;_format.Text=_draft.FormatFor(_selected);Preview();};
  // Setting SelectedIndex after the handler is attached loads the first event's format and
  // preview.
  _format.TextChanged+=(_,_)=>Preview();_kind.SelectedIndex=0;
 }
 private void Preview(){
  if(_selected==0)return;
  // A fixed sample record with a fixed timestamp keeps the preview the same on every run for a
  // given format text.
  ProductionLogRecord sample=new(_selected,new(2001,2,3,4,5,6,TimeSpan.Zero)){MarkCount=12,MarkTime=TimeSpan.FromSeconds(1.25),ObjectName=Tr.T("ProdLog_SampleObject"),ObjectAlias=Tr.T("ProdLog_SampleAlias"),Content="ABC123",Message=Tr.T("ProdLog_SampleMessage"),LayerName="Layer 1",LayerNumber=1,OutputTrigger="Before",InputMask=3,InputStates=0x5555,OutputStates=0xaaaa,OutputDelayMilliseconds=10,InputTimeoutMilliseconds=1000,ClearOutputAutomatically=true};
  _preview.Text=ProductionLogFormatter.Format(_format.Text,sample);
 }
 private void BuildLimits(){
  _lineMode=Mode("LogLimitLines","ProdLog_LineLimit",_draft.Limit==ProductionLogLimit.Lines);_lines=Number("LogMaximumLines",_draft.MaximumLines);
  _archive=Named(new CheckBox{Content=Tr.T("ProdLog_Archive"),IsChecked=_draft.ArchiveOnLineLimit,Margin=new(22,0,0,12)},"LogArchive");_body.Children.Add(_archive);
  _byteMode=Mode("LogLimitBytes","ProdLog_ByteLimit",_draft.Limit==ProductionLogLimit.Size);_bytes=Number("LogMaximumBytes",_draft.MaximumKilobytes);
  _dayMode=Mode("LogLimitDays","ProdLog_DayLimit",_draft.Limit==ProductionLogLimit.Days);_days=Number("LogMaximumDays",_draft.MaximumDays);
  // Only Checked is handled because checking one button in the group unchecks the others; the
  // direct call sets the enabled state for the initially selected mode.
  RoutedEventHandler changed=(_,_)=>UpdateLimits();_lineMode.Checked+=changed;_byteMode.Checked+=changed;_dayMode.Checked+=changed;UpdateLimits();Hint("ProdLog_LimitHint");
 }
 private RadioButton Mode(string name,string key,bool selected){RadioButton button=Named(new RadioButton{Content=Tr.T(key),GroupName="ProductionLogLimit",IsChecked=selected,Margin=new(0,8,0,6)},name);_body.Children.Add(button);return button;}
 private TextBox Number(string name,long value){TextBox box=Named(new TextBox{Text=value.ToString(CultureInfo.InvariantCulture),Width=160,HorizontalAlignment=HorizontalAlignment.Left,Margin=new(22,0,0,12)},name);box.Style=(Style)FindResource("Sp.TextBox");_body.Children.Add(box);return box;}
 /// <summary>
 /// The archive option belongs to the line limit, so it is enabled together with the line box.
 /// </summary>
 private void UpdateLimits(){_archive.IsEnabled=_lines.IsEnabled=_lineMode.IsChecked==true;_bytes.IsEnabled=_byteMode.IsChecked==true;_days.IsEnabled=_dayMode.IsChecked==true;}
 internal bool TryAccept(){
  // Cleared first so a failed attempt does not leave an earlier Result in place.
  Result=null;
  if(_mode==ProductionLogEditorMode.Events){
   // Rebuilt from zero so that unchecked boxes clear their bits.
   _draft.Events=0;foreach(var item in _events)if(item.Value.IsChecked==true)_draft.Events|=item.Key;
  }else if(_mode==ProductionLogEditorMode.Formats){
   // The editor text is otherwise saved only when the selection changes, so the current event's
   // text is stored here.
   SetFormat(_draft,_selected,_format.Text);
  }else{
   // When neither the line nor the byte option is checked, the day box is validated.
   bool lines=_lineMode.IsChecked==true,bytes=_byteMode.IsChecked==true;TextBox box=lines?_lines:bytes?_bytes:_days;
   // Kilobytes may go up to long.MaxValue/1024, the largest count whose 1024-fold still fits a
   // long; lines and days are capped at int.MaxValue because they are cast to int below.
   long ceiling=bytes?long.MaxValue/1024:int.MaxValue;
   // Examples: "0" fails the lower bound and "12a" fails the parse, and both show the message and
   // focus the box.
   if(!long.TryParse(box.Text,NumberStyles.Integer,CultureInfo.CurrentCulture,out long value)||value<1||value>ceiling){_error.Text=Tr.T("ProdLog_PositiveLimit");_error.Visibility=Visibility.Visible;box.Focus();return false;}
   _draft.Limit=lines?ProductionLogLimit.Lines:bytes?ProductionLogLimit.Size:ProductionLogLimit.Days;
   if(lines)_draft.MaximumLines=(int)value;else if(bytes)_draft.MaximumKilobytes=value;else _draft.MaximumDays=(int)value;
   // The archive flag is stored whichever limit is chosen.
   _draft.ArchiveOnLineLimit=_archive.IsChecked==true;
  }
  // Returns a further copy so the dialog's draft and the caller's Result never share an object.
  Result=_draft.Copy();return true;
 }
 /// <summary>
 /// Writes the text into the property for the given event; a kind outside these cases, such as
 /// zero, changes nothing.
 /// </summary>
 internal static void SetFormat(ProductionLogSettings settings,ProductionLogEvent kind,string value){switch(kind){
  case ProductionLogEvent.DialogOpened:settings.DialogOpenedFormat=value;break;
  case ProductionLogEvent.DialogClosed:settings.DialogClosedFormat=value;break;
  case ProductionLogEvent.MarkTime:settings.MarkTimeFormat=value;break;
  case ProductionLogEvent.MarkCount:settings.MarkCountFormat=value;break;
  case ProductionLogEvent.ObjectInfo:settings.ObjectInfoFormat=value;break;
  case ProductionLogEvent.Interrupted:settings.InterruptedFormat=value;break;
  case ProductionLogEvent.ErrorOccurred:settings.MachineErrorFormat=value;break;
  case ProductionLogEvent.LayerInput:settings.LayerInputFormat=value;break;
  case ProductionLogEvent.LayerOutput:settings.LayerOutputFormat=value;break;
 }}
}
