/*
 * Shows a three-step wizard for calibrating the X or Y axis of a machine. The steps are capturing
 * a reference, moving to target distances and recording what was measured, then reviewing and
 * applying the result. It also has pages for the record list, more options and a simple ratio
 * correction. All state lives in a MechanicalXYCalibrationWorkflow obtained from _getWorkflow; the
 * dialog copies its text boxes into that workflow before each action (SaveText) and redraws every
 * control from it afterwards (Refresh). Page visibility is driven by a view index, where 0–2 are
 * the steps, 3 the records, 4 more options and 5 the ratio page. Closing is intercepted so that
 * unsaved work can be applied, kept or discarded.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

internal sealed class MechanicalXYCalibrationWizard : Dialog
{
    /// <summary>
    /// One grid row; Error is Measured minus Command, so command 50 and measured 49.98 gives -0.02.
    /// IsSample is true only for measurement rows with a nonzero command, and only those rows can
    /// be removed.
    /// </summary>
    private sealed class SampleRow { public double Command {get;init;} public double Measured{get;init;} public double Error=>Measured-Command; public string Kind{get;init;}=""; public bool IsSample{get;init;} }
    /// <summary>
    /// _getWorkflow receives true for the X axis and false for Y; _accept hands the edited workflow
    /// back to the caller.
    /// </summary>
    private readonly Func<bool, MechanicalXYCalibrationWorkflow> _getWorkflow; private readonly Action<MechanicalXYCalibrationWorkflow> _accept;
    private readonly ComboBox _axis; private readonly TextBox _command,_measured,_note,_ratioCommand,_ratioMeasured; private readonly TextBlock _reference,_status,_preview,_targetHint,_measureSummary,_count,_error,_resultHint,_ratioPreview; private readonly DataGrid _samples;
    /// <summary>
    /// _idleControls are enabled only while the workflow is not busy. _pages is indexed by the view
    /// number used in SetView.
    /// </summary>
    private readonly CheckBox _pause,_enabled; private readonly Button _capture,_rebase,_move,_retest,_add,_recordRetest,_remove,_stop,_back,_next,_apply; private readonly Button[] _steps=new Button[3]; private readonly List<Control> _idleControls=[]; private readonly List<FrameworkElement> _pages=[]; private readonly Grid _pageHost;
    /// <summary>
    /// _step is the highlighted wizard step (0–2) and _view the page actually shown (0–5). _sync
    /// suppresses the axis handler while it reverts its own selection, and _ratioInitialized makes
    /// the ratio fields copy the main fields only once per workflow.
    /// </summary>
    private bool _closing,_sync,_retestMode,_ratioInitialized; private int _step,_view;
    /// <summary>
    /// Assigned at the end of the constructor; until then Workflow is null, and SaveText and
    /// Refresh return early.
    /// </summary>
    internal int CurrentStep=>_step; internal int CurrentView=>_view; internal MechanicalXYCalibrationWorkflow Workflow {get;private set;} = null!;
    /// <summary>
    /// Task of the last button action, set on each click so that callers can await the operation
    /// still in progress.
    /// </summary>
    internal Task CurrentOperation {get;private set;}=Task.CompletedTask;
    private static string T(string key)=>AxisSettingsText.T(key);
    private static TextBlock Note(string text)=>new(){Text=text,TextWrapping=TextWrapping.Wrap,Foreground=MachiningPanelStyle.Hint,FontSize=13,Margin=new(0,4,0,6)};
    private void AddPage(FrameworkElement page){page.VerticalAlignment=VerticalAlignment.Top;_pages.Add(page);_pageHost.Children.Add(page);}
    /// <summary>
    /// Adds a label and a large readout to the given grid column and returns the readout so that
    /// Refresh can write into it.
    /// </summary>
    private TextBlock Statistic(Grid parent,int column,string key){StackPanel p=new();p.Children.Add(MachiningPanelStyle.FieldLabel(T(key)));TextBlock v=MachiningPanelStyle.Readout();v.FontSize=27;v.Margin=new Thickness(0,6,0,0);p.Children.Add(v);Grid.SetColumn(p,column);parent.Children.Add(p);return v;}
    /// <summary>
    /// Builds a three-column row: a fixed 120-unit label, a stretching input and an auto-sized
    /// column 2 where callers later place an action button. The input is registered by name and
    /// disabled while the workflow is busy.
    /// </summary>
    private Grid Field(Panel parent,string key,string name,out TextBox input){Grid grid=new();grid.Margin=new(0,4,0,8);grid.ColumnDefinitions.Add(new(){Width=new(120)});grid.ColumnDefinitions.Add(new());grid.ColumnDefinitions.Add(new(){Width=GridLength.Auto});grid.Children.Add(MachiningPanelStyle.FieldLabel(T(key)));input=new(){Name=name,Margin=new(0,0,8,0),VerticalAlignment=VerticalAlignment.Center};Grid.SetColumn(input,1);grid.Children.Add(input);parent.Children.Add(grid);RegisterName(name,input);_idleControls.Add(input);return grid;}
    /// <summary>
    /// Creates a named button whose click runs the action through Execute. With idle set, the
    /// button joins _idleControls and is disabled while busy; a null parent leaves placement to the
    /// caller.
    /// </summary>
    private Button Button(Panel? parent,string key,string name,Func<Task> action,bool idle=true,bool primary=false)
    {
        Button b=new(){Content=T(key),Name=name,Margin=new(0,4,6,4),HorizontalAlignment=HorizontalAlignment.Left};
        if(primary){b.Background=MachiningPanelStyle.Accent;b.Foreground=Brushes.White;}
        RegisterName(name,b);if(idle)_idleControls.Add(b);parent?.Children.Add(b);
        b.Click+=(_,_)=>CurrentOperation=Execute(action);
        return b;
    }
    internal void ShowStep(int step)
    {
        // Casting to uint makes negative steps huge, for example -1 becomes 4294967295, so one
        // comparison rejects everything outside 0–2.
        if((uint)step>2)throw new ArgumentOutOfRangeException(nameof(step));
        SaveText();
        // Entering the result step computes a candidate automatically, but only if none exists
        // yet, a reference is recorded and at least one sample has a nonzero command.
        if(step==2&&Workflow.Candidate is null&&Workflow.ReferencePulses is not null&&Workflow.Samples.Any(s=>s.CommandedDistanceMm!=0))Workflow.Compute();
        _step=step;_retestMode=false;SetView(step);
    }
    /// <summary>
    /// View 4 is the "more" page, and ShowRecords below uses view 3; _step is left unchanged, so
    /// Back can return to it.
    /// </summary>
    internal void ShowMore(){SaveText();SetView(4);}
    internal void ShowRecords(){SaveText();SetView(3);}
    /// <summary>
    /// On the first visit, the ratio fields are seeded from the current target and measured text;
    /// later visits keep whatever was typed there.
    /// </summary>
    internal void ShowRatio()
    {
        SaveText();
        if(!_ratioInitialized)
        {
            _ratioCommand.Text=_command.Text;
            _ratioMeasured.Text=_measured.Text;
            _ratioInitialized=true;
        }
        SetView(5);
    }
    /// <summary>
    /// Retest reuses the measure page (view 1): Refresh swaps the move and add buttons for retest
    /// and record buttons while _retestMode is set.
    /// </summary>
    internal void ShowRetest(){SaveText();_step=1;_retestMode=true;SetView(1);}
    /// <summary>
    /// From the ratio page, Back goes to "more". From records or "more", it returns to the current
    /// step, and through ShowStep when that is the result step so that a candidate can be computed.
    /// From a step page, it moves one step back, stopping at 0.
    /// </summary>
    private void Back(){if(_view==5){ShowMore();return;}if(_view>2){if(_step==2)ShowStep(2);else SetView(_step);return;}ShowStep(Math.Max(0,_step-1));}
    private void SetView(int view)
    {
        _view=view;
        for(int i=0;i<_pages.Count;i++)
            _pages[i].Visibility=i==view?Visibility.Visible:Visibility.Collapsed;
        Refresh();
    }
    /// <summary>
    /// SaveText runs first so that the action sees the latest typed values. Refresh right after the
    /// action starts, and before awaiting it, lets controls reflect the busy state during the wait.
    /// Exceptions, whether thrown at once or while awaited, are shown in the status line instead of
    /// propagating.
    /// </summary>
    internal async Task Execute(Func<Task> action)
    {
        SaveText();
        _status.Text="";
        _status.Foreground=MachiningPanelStyle.Hint;
        try{Task pending=action();Refresh();await pending;}
        catch(Exception ex){Failure(ex);}
        finally{Refresh();}
    }
    /// <summary>
    /// The pause flag counts as set only when its checkbox is visible, so a hidden but checked box
    /// saves false.
    /// </summary>
    private void SaveText(){if(Workflow is null)return;Workflow.CommandText=_command.Text;Workflow.MeasuredText=_measured.Text;Workflow.NoteText=_note.Text;Workflow.PauseBlockCompensation=_pause.Visibility==Visibility.Visible&&_pause.IsChecked==true;}
    private void LoadText(){_command.Text=Workflow.CommandText;_measured.Text=Workflow.MeasuredText;_note.Text=Workflow.NoteText;_pause.IsChecked=Workflow.PauseBlockCompensation;}
    /// <summary>
    /// The field name goes to ParseNumber along with the text; any exception it raises reaches the
    /// button action and is shown by Execute.
    /// </summary>
    private static double Read(TextBox text)=>MechanicalAxisSettingsDialog.ParseNumber(text.Text,text.Name);
    /// <summary>
    /// _enabled decides whether the applied candidate is switched on. The workflow is then passed
    /// to _accept and the status confirms the saved draft.
    /// </summary>
    internal void ApplyCandidate(){SaveText();Workflow.ApplyCandidate(_enabled.IsChecked==true);_accept(Workflow);_status.Foreground=MachiningPanelStyle.Hint;_status.Text=T("CalibrationDraftSaved");}
    private void Failure(Exception e){_status.Foreground=Brushes.Firebrick;_status.Text=OperatorErrorText.Format(e);}
    private void UpdateTargetHint(){if(_targetHint is null)return;_targetHint.Text=AxisSettingsText.F("CalibrationTargetDiagram",_command.Text);}
    /// <summary>
    /// Rebuilds the whole visible state from Workflow and is called after every action and view
    /// change.
    /// </summary>
    private void Refresh()
    {
        if(Workflow is null)return;
        foreach(Control c in _idleControls)c.IsEnabled=!Workflow.IsBusy;
        // These buttons are already in _idleControls, so their enabled state has just been reset
        // to "not busy"; &= adds the connection requirement on top of that. The same pattern is
        // used for _next, _apply and _remove further down.
        _capture.IsEnabled&=Workflow.CanRead;_rebase.IsEnabled&=Workflow.CanRead;_move.IsEnabled&=Workflow.CanMove;_retest.IsEnabled&=Workflow.CanMove;
        _stop.IsEnabled=Workflow.IsBusy;_stop.Visibility=Workflow.IsBusy?Visibility.Visible:Visibility.Collapsed;
        _back.Visibility=_view==0?Visibility.Collapsed:Visibility.Visible;
        // Next appears on the first page only after a reference is captured, always appears on the
        // measure page, and is hidden elsewhere.
        _next.Visibility=(_view==0&&Workflow.ReferencePulses is not null)||_view==1?Visibility.Visible:Visibility.Collapsed;
        _next.Content=T(_view==0?"CalibrationNext":_retestMode?"CalibrationReturnResult":"CalibrationViewResult");
        _apply.Visibility=_view==2?Visibility.Visible:Visibility.Collapsed;_apply.IsEnabled&=Workflow.Candidate is not null;
        // The pause option is offered only when the axis draft has compensation data or
        // compensation enabled.
        _pause.Visibility=Workflow.Draft.Split.Compensation is not null||Workflow.Draft.Split.CompensationEnabled?Visibility.Visible:Visibility.Collapsed;
        _move.Visibility=_add.Visibility=_retestMode?Visibility.Collapsed:Visibility.Visible;
        _retest.Visibility=_recordRetest.Visibility=_retestMode?Visibility.Visible:Visibility.Collapsed;
        for(int i=0;i<3;i++){_steps[i].Background=i==_step?MachiningPanelStyle.Accent:Brushes.White;_steps[i].Foreground=i==_step?Brushes.White:MachiningPanelStyle.Hint;}
        _reference.Text=Workflow.CanRead?Workflow.ReferencePulses is null?T("CalibrationReferencePending"):T("CalibrationReferenceRecorded"):T("CalibrationOffline");
        // Samples with a zero command are not counted. On the measure page, outside retest mode,
        // Next stays disabled until at least one counted sample exists.
        int count=Workflow.Samples.Count(s=>s.CommandedDistanceMm!=0);_next.IsEnabled&=_view!=1||_retestMode||count>0;
        _capture.Background=Workflow.ReferencePulses is null?MachiningPanelStyle.Accent:Brushes.White;_capture.Foreground=Workflow.ReferencePulses is null?Brushes.White:MachiningPanelStyle.Accent;_measureSummary.Text=AxisSettingsText.F("CalibrationRecordedCount",count);_count.Text=count.ToString(System.Globalization.CultureInfo.CurrentCulture);
        // Largest absolute error over all samples, including zero-command ones. For example,
        // samples (10, 10.02) and (20, 19.97) give 0.03 mm.
        _error.Text=count==0?"—":Workflow.Samples.Max(s=>Math.Abs(s.MeasuredDistanceMm-s.CommandedDistanceMm)).ToString("0.####",System.Globalization.CultureInfo.CurrentCulture)+" mm";
        _resultHint.Text=Workflow.Candidate is null?T("CalibrationResultMissing"):Workflow.Retests.Count==0?T("CalibrationResultReady"):AxisSettingsText.F("CalibrationRetestCount",Workflow.Retests.Count);
        // Samples sorted by command come first and retests are appended after them; retest rows
        // keep IsSample false and cannot be removed.
        _samples.ItemsSource=Workflow.Samples.OrderBy(s=>s.CommandedDistanceMm).Select(s=>new SampleRow{Command=s.CommandedDistanceMm,Measured=s.MeasuredDistanceMm,Kind=T("CalibrationSample"),IsSample=s.CommandedDistanceMm!=0}).Concat(Workflow.Retests.Select(s=>new SampleRow{Command=s.Item1,Measured=s.Item2,Kind=T("CalibrationRetestRow")})).ToArray();
        _remove.IsEnabled=!Workflow.IsBusy&&_samples.SelectedItem is SampleRow{IsSample:true};
        // Any exception from ValidateFor is turned into a mismatch line at the top of the preview
        // and is not rethrown.
        string validation="";if(Workflow.Candidate is not null){try{Workflow.Candidate.ValidateFor(Workflow.Axis.PulsesPerMm,Workflow.Axis.Reverse,Workflow.NativeAxis);}catch(Exception){validation=T("CalibrationBasisMismatch")+"\n";}}
        _preview.Text=validation+(Workflow.ReferencePulses is null?"":AxisSettingsText.F("CalibrationReferenceValue",Workflow.ReferenceMachineMm,Workflow.ReferencePulses.Value,Workflow.NativeAxis)+"\n")+$"{T("CalibrationExtrapolation")}\n"+AxisSettingsText.F(Workflow.PhysicalBoundsPreserved?"CalibrationLimitsPreview":"CalibrationLimitsUnverified",Workflow.Axis.MinimumMm,Workflow.Axis.MaximumMm);
        if(Workflow.LastSampleCommand is double last){_preview.Text+="\n"+AxisSettingsText.F("CalibrationActualCommand",last);}
        UpdateTargetHint();
    }
    /// <summary>
    /// Stop runs outside Execute, which is why it reports its own failure and refreshes afterwards.
    /// </summary>
    internal async Task StopAsync(){try{await Workflow.StopAsync();}catch(Exception ex){Failure(ex);}finally{Refresh();}}
    /// <summary>
    /// The first pass always cancels the close and decides asynchronously what to do. Once _closing
    /// is set, the close is re-issued through the dispatcher so that it runs after this handler has
    /// returned, and the early return then lets it complete.
    /// </summary>
    private async void OnClosing(object? sender,CancelEventArgs e)
    {
        if(_closing)return;e.Cancel=true;SaveText();
        // A dirty workflow implies reference is true, so the prompt appears whenever a reference
        // exists, work is unsaved or an operation is running.
        bool commission=Workflow.IsDirty,reference=commission||Workflow.ReferencePulses is not null,stop=Workflow.IsBusy;
        if(!commission&&!reference&&!stop){_closing=true;Dispatcher.BeginInvoke(new Action(Close));return;}
        MessageBoxResult result=System.Windows.MessageBox.Show(this,T("CalibrationUnsavedMessage"),T("CalibrationUnsavedTitle"),MessageBoxButton.YesNoCancel,MessageBoxImage.Warning,MessageBoxResult.Cancel);
        // With Cancel, the default button, the window stays open and nothing is saved.
        if(result==MessageBoxResult.Cancel)return;
        try
        {
            if(stop)await Workflow.StopAsync();
            // Yes applies the candidate, which also calls _accept. No still hands a workflow with
            // a reference to _accept but leaves the candidate unapplied. If stopping or applying
            // throws, the error is shown and _closing stays false, so the window remains open.
            if(result==MessageBoxResult.Yes)ApplyCandidate();
            else if(reference)_accept(Workflow);
            _closing=true;Dispatcher.BeginInvoke(new Action(Close));
        }
        catch(Exception ex){Failure(ex);}
    }
    internal MechanicalXYCalibrationWizard(Func<bool,MechanicalXYCalibrationWorkflow> getWorkflow,Action<MechanicalXYCalibrationWorkflow> accept,bool isX=true) : base((System.Windows.Window?)null)
    {
        // The name scope must exist before any RegisterName call made by Field, Button or the
        // constructor itself.
        _getWorkflow=getWorkflow;_accept=accept;Title=T("CalibrationTitle");Width=720;Height=560;MinWidth=680;MinHeight=520;WindowStartupLocation=WindowStartupLocation.CenterOwner;ShowInTaskbar=false;NameScope.SetNameScope(this,new NameScope());
        // The root grid has four rows: step navigation, page host, status line and action bar.
        var c=new Grid{Margin=new Thickness(12),Background=MachiningPanelStyle.Surface};MachiningPanelStyle.Apply(c);Content=c;c.RowDefinitions.Add(new(){Height=GridLength.Auto});c.RowDefinitions.Add(new());c.RowDefinitions.Add(new(){Height=GridLength.Auto});c.RowDefinitions.Add(new(){Height=GridLength.Auto});
        var navigation=new Grid{Margin=new(0,0,0,12)};for(int i=0;i<3;i++)navigation.ColumnDefinitions.Add(new());navigation.ColumnDefinitions.Add(new(){Width=GridLength.Auto});c.Children.Add(navigation);
        // The local copy of i gives each step button its own index; the label is then replaced
        // with a numbered text such as "1  " followed by the step title.
        for(int i=0;i<3;i++){int step=i;_steps[i]=Button(null,"CalibrationStep"+(i+1),"CalibrationStep"+(i+1),()=>{ShowStep(step);return Task.CompletedTask;});_steps[i].Content=(i+1)+"  "+T("CalibrationStep"+(i+1));_steps[i].HorizontalAlignment=HorizontalAlignment.Stretch;Grid.SetColumn(_steps[i],i);navigation.Children.Add(_steps[i]);}
        Button more=Button(null,"CalibrationMore","CalibrationMore",()=>{ShowMore();return Task.CompletedTask;});Grid.SetColumn(more,3);navigation.Children.Add(more);
        _pageHost=new(){};Grid.SetRow(_pageHost,1);c.Children.Add(_pageHost);
        _status=Note("");_status.Margin=new(4,0,4,6);RegisterName("CalibrationStatus",_status);Grid.SetRow(_status,2);c.Children.Add(_status);
        var actions=new DockPanel{};Grid.SetRow(actions,3);c.Children.Add(actions);
        // Stop is not an idle control: Refresh enables and shows it only while the workflow is
        // busy.
        _stop=Button(null,"CalibrationStop","CalibrationStop",StopAsync,idle:false,primary:false);_stop.Background=Brushes.Firebrick;_stop.Foreground=Brushes.White;DockPanel.SetDock(_stop,Dock.Left);actions.Children.Add(_stop);
        var r=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};actions.Children.Add(r);
        _back=Button(r,"CalibrationBack","CalibrationBack",()=>{Back();return Task.CompletedTask;});
        Button(r,"CalibrationClose","CalibrationClose",()=>{Close();return Task.CompletedTask;},idle:false,primary:false);
        // Both branches after the first go to the result step, so Next from the measure page or
        // from a retest shows the result.
        _next=Button(r,"CalibrationNext","CalibrationCompute",()=>{if(_step==0)ShowStep(1);else if(_retestMode)ShowStep(2);else ShowStep(2);return Task.CompletedTask;},primary:true);
        // ApplyCandidate runs before Close, so OnClosing then sees the state after applying.
        _apply=Button(r,"CalibrationApplyReturn","CalibrationApply",()=>{ApplyCandidate();Close();return Task.CompletedTask;},primary:true);
        var step1=new StackPanel();var axisGrid=new Grid{Margin=new(0,4,0,12)};axisGrid.ColumnDefinitions.Add(new(){Width=new(120)});axisGrid.ColumnDefinitions.Add(new());axisGrid.Children.Add(MachiningPanelStyle.FieldLabel(T("CalibrationAxis")));_axis=new(){Width=150,HorizontalAlignment=HorizontalAlignment.Left,ItemsSource=new[]{T("XAxis"),T("YAxis")},SelectedIndex=isX?0:1};RegisterName("CalibrationAxis",_axis);_idleControls.Add(_axis);Grid.SetColumn(_axis,1);axisGrid.Children.Add(_axis);step1.Children.Add(axisGrid);
        step1.Children.Add(Note(T("CalibrationReferenceShort")));
        // After a successful capture, the wizard moves straight to the measure step; if the
        // capture throws, Execute shows the error and the wizard stays on step one.
        _capture=Button(step1,"CalibrationCaptureShort","CalibrationCapture",async()=>{await Workflow.CaptureReferenceAsync();ShowStep(1);},idle:true,primary:true);
        _reference=Note("");RegisterName("CalibrationReference",_reference);step1.Children.Add(_reference);
        AddPage(MachiningPanelStyle.Section(step1,T("CalibrationStep1"),1,"CalibrationReferenceCard"));
        var step2=new StackPanel();
        Grid target=Field(step2,"CalibrationTargetDistance","CalibrationCommand",out _command);
        // The move and retest buttons share column 2 of the target row; Refresh shows only one of
        // them depending on _retestMode.
        _move=Button(null,"CalibrationMoveShort","CalibrationMove",async()=>{await Workflow.MoveSampleAsync(Read(_command));},primary:true);_retest=Button(null,"CalibrationRetestShort","CalibrationRetest",async()=>{await Workflow.MoveRetestAsync(Read(_command));},primary:true);
        Grid.SetColumn(_move,2);Grid.SetColumn(_retest,2);target.Children.Add(_move);target.Children.Add(_retest);
        _targetHint=Note("");_targetHint.Margin=new(120,0,0,4);step2.Children.Add(_targetHint);
        var hint=Note(T("CalibrationAbsoluteTarget"));hint.Margin=new(120,0,0,14);step2.Children.Add(hint);
        Grid inputRow=Field(step2,"CalibrationMeasuredShort","CalibrationMeasured",out _measured);
        // Both buttons parse the target and measured fields; a value that cannot be parsed ends up
        // in the status line through Execute.
        _add=Button(null,"CalibrationAddShort","CalibrationAdd",()=>{Workflow.AddMeasurement(Read(_command),Read(_measured));return Task.CompletedTask;});_recordRetest=Button(null,"CalibrationRecordShort","CalibrationRecordRetest",()=>{Workflow.AddRetest(Read(_command),Read(_measured));return Task.CompletedTask;});
        Grid.SetColumn(_add,2);Grid.SetColumn(_recordRetest,2);inputRow.Children.Add(_add);inputRow.Children.Add(_recordRetest);
        var result=new DockPanel{Margin=new(0,12,0,0)};Button records=Button(null,"CalibrationRecords","CalibrationRecords",()=>{ShowRecords();return Task.CompletedTask;});DockPanel.SetDock(records,Dock.Right);result.Children.Add(records);_measureSummary=Note("");_measureSummary.VerticalAlignment=VerticalAlignment.Center;result.Children.Add(_measureSummary);step2.Children.Add(result);
        AddPage(MachiningPanelStyle.Section(step2,T("CalibrationStep2"),2,"CalibrationMeasureCard"));
        var step3=new StackPanel();var stats=new Grid{Margin=new(0,8,0,16)};stats.ColumnDefinitions.Add(new());stats.ColumnDefinitions.Add(new());_count=Statistic(stats,0,"CalibrationPointCount");_error=Statistic(stats,1,"CalibrationOriginalError");step3.Children.Add(stats);
        _resultHint=Note("");step3.Children.Add(_resultHint);
        // The initial checked state is overwritten by LoadText once the workflow is assigned.
        _pause=new CheckBox{Content=new TextBlock{Text=T("CalibrationPauseShort"),TextWrapping=TextWrapping.Wrap},HorizontalContentAlignment=HorizontalAlignment.Stretch,IsChecked=true,Margin=new(0,12,0,12)};RegisterName("CalibrationPauseBlocks",_pause);_idleControls.Add(_pause);
        step3.Children.Add(_pause);
        var resultActions=new WrapPanel();step3.Children.Add(resultActions);
        Button(resultActions,"CalibrationCheckResult","CalibrationRetestEntry",()=>{ShowRetest();return Task.CompletedTask;});
        Button(resultActions,"CalibrationRecords","CalibrationResultRecords",()=>{ShowRecords();return Task.CompletedTask;});
        AddPage(MachiningPanelStyle.Section(step3,T("CalibrationStep3"),3,"CalibrationResultCard"));
        var samplePage=new Grid();samplePage.RowDefinitions.Add(new(){Height=GridLength.Auto});samplePage.RowDefinitions.Add(new());samplePage.RowDefinitions.Add(new(){Height=GridLength.Auto});
        samplePage.Children.Add(MachiningPanelStyle.SectionTitle(T("CalibrationRecords")));
        _samples=new(){AutoGenerateColumns=false,IsReadOnly=true,CanUserAddRows=false,HeadersVisibility=DataGridHeadersVisibility.Column,RowHeaderWidth=0,MinHeight=130};
        foreach((string header,string property) in new[]{("CalibrationTargetDistance","Command"),("CalibrationMeasuredShort","Measured"),("CalibrationError","Error"),("CalibrationRowKind","Kind")})
            _samples.Columns.Add(new DataGridTextColumn{Header=new TextBlock{Text=T(header),TextWrapping=TextWrapping.Wrap},Binding=new System.Windows.Data.Binding(property)});
        _samples.SizeChanged+=(_,e)=>
        {
            // The vertical scrollbar width and 2 units are subtracted, and the rest is split
            // evenly over the four columns; for example, 600 minus 17 minus 2 gives 581, or 145.25
            // per column.
            double available=Math.Max(0,e.NewSize.Width-System.Windows.SystemParameters.VerticalScrollBarWidth-2);
            if(available>0)foreach(var column in _samples.Columns)column.Width=new(available/_samples.Columns.Count);
        };
        RegisterName("CalibrationSamples",_samples);Grid.SetRow(_samples,1);samplePage.Children.Add(_samples);
        var rowActions=new StackPanel{Orientation=Orientation.Horizontal};Grid.SetRow(rowActions,2);samplePage.Children.Add(rowActions);
        // Measurements are removed by their command value, so the row's Command identifies which
        // sample goes.
        _remove=Button(rowActions,"CalibrationRemoveSelected","CalibrationRemove",()=>{if(_samples.SelectedItem is SampleRow {IsSample:true} row)Workflow.RemoveMeasurement(row.Command);return Task.CompletedTask;});
        // Keeps the remove button in step with the selection between Refresh calls; the null check
        // covers selection events raised before a workflow is assigned.
        _samples.SelectionChanged+=(_,_)=>{if(Workflow is not null)_remove.IsEnabled=!Workflow.IsBusy&&_samples.SelectedItem is SampleRow {IsSample:true};};
        AddPage(MachiningPanelStyle.Card(samplePage));
        _pages[3].VerticalAlignment=VerticalAlignment.Stretch;
        var details=new StackPanel();
        details.Children.Add(MachiningPanelStyle.SectionTitle(T("CalibrationMore")));Field(details,"CalibrationNote","CalibrationNote",out _note);
        var workflowActions=new WrapPanel{};details.Children.Add(workflowActions);
        // After a successful import, the text fields are reloaded from the imported workflow and
        // the result step is shown, which may compute a candidate. Read or import errors reach the
        // status line through Execute.
        Button(workflowActions,"CalibrationImport","CalibrationImport",()=>{OpenFileDialog dialog=new(){Filter="JSON (*.json)|*.json"};if(dialog.ShowDialog(this)==true){Workflow.Import(File.ReadAllText(dialog.FileName));LoadText();ShowStep(2);}return Task.CompletedTask;});
        Button(workflowActions,"CalibrationExport","CalibrationExport",()=>{SaveFileDialog dialog=new(){Filter="JSON (*.json)|*.json",FileName="XY-axis-calibration.json"};if(dialog.ShowDialog(this)==true)File.WriteAllText(dialog.FileName,Workflow.Export());return Task.CompletedTask;});
        _rebase=Button(details,"CalibrationRebaseShort","CalibrationRebase",async()=>{await Workflow.RebaseKnownReferenceAsync();});
        var maintenance=new WrapPanel{};details.Children.Add(maintenance);
        Button(maintenance,"CalibrationRatioTitle","CalibrationRatioEntry",()=>{ShowRatio();return Task.CompletedTask;});
        // Disabling is handed to _accept immediately, without going through the apply button.
        Button(maintenance,"CalibrationDisable","CalibrationDisable",()=>{Workflow.DisableExisting();_accept(Workflow);_status.Text=T("CalibrationDraftSaved");return Task.CompletedTask;});
        _enabled=new CheckBox{Content=T("CalibrationEnable"),IsChecked=true,Margin=new(0,8,0,8)};RegisterName("CalibrationEnable",_enabled);_idleControls.Add(_enabled);_preview=Note("");RegisterName("CalibrationPreview",_preview);
        var advanced=new StackPanel();
        advanced.Children.Add(_enabled);advanced.Children.Add(_preview);
        Expander detailsExpander=new() { Header = T("CalibrationDetails"), Content = advanced, IsExpanded = false, Margin = new(0,4,0,0) };
        RegisterName("CalibrationDetails",detailsExpander);
        details.Children.Add(detailsExpander);
        ScrollViewer moreScroll=new(){Content=MachiningPanelStyle.Card(details),VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,HorizontalContentAlignment=HorizontalAlignment.Stretch};
        RegisterName("CalibrationScroll",moreScroll);AddPage(moreScroll);
        var ratio=new StackPanel();
        ratio.Children.Add(MachiningPanelStyle.SectionTitle(T("CalibrationRatioTitle")));Field(ratio,"CalibrationTargetDistance","CalibrationRatioCommand",out _ratioCommand);Field(ratio,"CalibrationMeasuredShort","CalibrationRatioMeasured",out _ratioMeasured);
        var ratioActions=new WrapPanel();ratio.Children.Add(ratioActions);
        // Shows the current pulses per mm next to the value RatioPreview derives from the ratio
        // fields, without changing anything.
        Button(ratioActions,"CalibrationRatioPreviewShort","CalibrationRatioPreview",()=>{_ratioPreview.Text=AxisSettingsText.F("CalibrationRatioNumbers",Workflow.Axis.PulsesPerMm,Workflow.RatioPreview(Read(_ratioCommand),Read(_ratioMeasured)));return Task.CompletedTask;});
        // Applies the ratio, hands the workflow back and returns to the first step with a
        // confirmation.
        Button(ratioActions,"CalibrationRatioApply","CalibrationRatioApply",()=>{Workflow.ApplyRatio(Read(_ratioCommand),Read(_ratioMeasured));_accept(Workflow);ShowStep(0);_status.Text=T("CalibrationRatioApplied");return Task.CompletedTask;},primary:true);
        _ratioPreview=Note("");ratio.Children.Add(_ratioPreview);ratio.Children.Add(Note(T("CalibrationRatioShortHint")));
        AddPage(MachiningPanelStyle.Card(ratio));
        // The workflow is fetched only after every control exists, because LoadText and Refresh
        // write to all of them; LoadText must come before Refresh so that the restored text is
        // shown.
        Workflow=_getWorkflow(isX);LoadText();Refresh();SetView(0);
        // Keeps the target hint in step with the target text as it is typed.
        _command.TextChanged+=(_,_)=>UpdateTargetHint();
        // Switching axis saves the text into the old workflow, loads the other axis and resets
        // retest mode and ratio seeding. If that fails, the selection is set back to the current
        // workflow's axis, with _sync stopping that change from running this handler again.
        _axis.SelectionChanged+=(_,_)=>{if(_sync)return;try{SaveText();Workflow=_getWorkflow(_axis.SelectedIndex==0);LoadText();_retestMode=_ratioInitialized=false;Refresh();}catch(Exception ex){Failure(ex);_sync=true;_axis.SelectedIndex=Workflow.IsX?0:1;_sync=false;}};
        Closing+=OnClosing;
    }
}
