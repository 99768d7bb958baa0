/*
 * Edits a calibration sample by launching this application's executable again as a separate editor
 * process, and handles that editor mode when this instance was started that way. EditAsync passes
 * the sample path as an argument and a fresh temporary exchange file path through an environment
 * variable, then waits for the process to exit. In the editor process, Install hides the ribbon
 * and processing bar, blocks F1 and F2, and adds a save-and-return toolbar. When that window
 * closes, the saved document path is written to the exchange file as JSON. The launcher reads that
 * path back, or keeps the original path if no file was written.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using TELVIBEX.Window;
using System.Media;
using System.Threading.Tasks;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Topology;
using TELVIBEX.Common;
using TELVIBEX.Resources;
using SkiaSharp;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>校正样档是独立子软件窗口；编辑器只提供目标样档。</summary>
internal static class Mm3dCalibrationSampleEditor
{
    /// <summary>
    /// Name of the variable that carries the exchange file path into the editor process; the
    /// launching side and the Closing handler both read this same constant.
    /// </summary>
    internal const string ReturnEnvironment = "SOLROVIA_CALIBRATION_SAMPLE_RETURN";

    internal static ProcessStartInfo CreateStartInfo(string executable,string samplePath,string returnPath)
    {
        // Environment variables are applied only when UseShellExecute is false. Paths are made
        // absolute because the working directory becomes the executable's folder, where relative
        // paths would resolve differently.
        return new(executable)
        {
            UseShellExecute=false,
            WorkingDirectory=Path.GetDirectoryName(Path.GetFullPath(executable)),
            ArgumentList={"-calibrationsampleeditor","-nowelcome",Path.GetFullPath(samplePath)},
            Environment={[ReturnEnvironment]=Path.GetFullPath(returnPath)}
        };
    }

    internal static string ResolveExecutable(string directory,string? processPath)
    {
        // Trimming the trailing separator lets this compare equal to Path.GetDirectoryName output,
        // e.g. "C:\App\" becomes "C:\App".
        directory=Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        // The running executable is reused only if it sits in the given directory and is named
        // SOLROVIA.exe or TELVIBEX.exe. Otherwise SOLROVIA.exe is probed before TELVIBEX.exe.
        if(!string.IsNullOrWhiteSpace(processPath)&&File.Exists(processPath)&&
            string.Equals(Path.GetDirectoryName(Path.GetFullPath(processPath)),directory,StringComparison.OrdinalIgnoreCase)&&
            (string.Equals(Path.GetFileName(processPath),"SOLROVIA.exe",StringComparison.OrdinalIgnoreCase)||
             string.Equals(Path.GetFileName(processPath),"TELVIBEX.exe",StringComparison.OrdinalIgnoreCase)))
            return Path.GetFullPath(processPath);
        foreach(var name in new[]{"SOLROVIA.exe","TELVIBEX.exe"})
        {
            string candidate=Path.Combine(directory,name);
            if(File.Exists(candidate))return candidate;
        }
        throw new FileNotFoundException("找不到当前版本的图档编辑器。");
    }

    internal static async Task<string> EditAsync(string samplePath)
    {
        // The "N" format gives 32 hex digits with no hyphens, so each edit gets its own exchange
        // file.
        string exchange=Path.Combine(Path.GetTempPath(),"SOLROVIA-SampleEditor-"+Guid.NewGuid().ToString("N")+".json");
        string executable=ResolveExecutable(AppDomain.CurrentDomain.BaseDirectory,Environment.ProcessPath);
        try
        {
            using var process=Process.Start(CreateStartInfo(executable,samplePath,exchange))
                ?? throw new IOException("无法打开校正样档编辑器。");
            await process.WaitForExitAsync();
            // A non-zero exit throws, and the finally block still removes any exchange file.
            if(process.ExitCode!=0)throw new IOException("校正样档编辑器未正常关闭；请检查已保存的图档。");
            // A missing exchange file means no saved path was reported, so the caller keeps the
            // original sample path.
            return File.Exists(exchange)?ReadReturnPath(exchange):samplePath;
        }
        finally
        {
            if(File.Exists(exchange))File.Delete(exchange);
        }
    }

    internal static string ReadReturnPath(string exchange)
    {
        // The file holds one JSON string; a JSON null throws instead of returning null, and the
        // result is normalised to a full path.
        return Path.GetFullPath(JsonSerializer.Deserialize<string>(File.ReadAllText(exchange))
            ?? throw new InvalidDataException("未收到已保存的校正样档。"));
    }

    internal static void Install(MainWindow main)
    {
        // Only an instance started with the editor flag is changed; a window whose content is not
        // a DockPanel is left untouched.
        if(AppContext.CommandLine?.CalibrationSampleEditor!=true)return;
        if(main.Content is not DockPanel content)return;
        main.Title="2.5D 校正样档";
        // 标签主页的动作本身带有设备语义；此窗口只允许保存图样。
        if(main.FindName("MainFunctionEntries") is FrameworkElement ribbon)ribbon.Visibility=Visibility.Collapsed;
        if(main.Docking?.FindName("GlobalProcessingBarLayer") is FrameworkElement processing)
            processing.Visibility=Visibility.Collapsed;
        // Marking the keys handled stops their normal actions, and the user is told to save and
        // return instead.
        main.PreviewKeyDown+=(_,e)=>{if(e.Key is Key.F1 or Key.F2){e.Handled=true;MarkingOperationFeedback.Publish("请保存并返回校正页试打。",false);}};
        var bar=CreateToolbar(()=>SaveAndReturn(main));
        DockPanel.SetDock(bar,Dock.Top);
        // Inserting at index 0 with Dock.Top docks the toolbar before the existing children, so it
        // sits above them.
        content.Children.Insert(0,bar);
        main.Closing+=(_,e)=>{
            // If another handler already cancelled closing, the window stays open and nothing is
            // reported yet.
            if(e.Cancel)return;
            // Only a document that has a file on disk is reported; otherwise no exchange file is
            // written.
            if(AppContext.Current?.Document is not {FilePath:var path} || string.IsNullOrWhiteSpace(path) || !File.Exists(path))return;
            try
            {
                string? exchange=Environment.GetEnvironmentVariable(ReturnEnvironment);
                if(!string.IsNullOrWhiteSpace(exchange))File.WriteAllText(exchange,JsonSerializer.Serialize(path));
            }
            catch(Exception ex)
            {
                // 关闭必须继续；不能再用 Cancel 阻止校正窗口本身关闭。
                HardwareRuntimeLog.Write("Calibration.SampleReturnFailed",ex.ToString());
            }
        };
    }

    internal static FrameworkElement CreateToolbar(Action saveAndReturn)
    {
        // LastChildFill lets the hint text take the width left after the button docks right.
        var grid=new DockPanel{Margin=new Thickness(12,8,12,8),LastChildFill=true};
        var save=new Button{Content="保存并返回校正",Padding=new Thickness(16,6,16,6),MinHeight=34,Margin=new Thickness(12,0,0,0)};
        System.Windows.Automation.AutomationProperties.SetAutomationId(save,"SaveCalibrationSampleAndReturn");
        save.Click+=(_,_)=>saveAndReturn();
        DockPanel.SetDock(save,Dock.Right);
        grid.Children.Add(save);
        grid.Children.Add(new TextBlock{
            Text="找焦图形：__Mark1    比例图形：__Mark2\n保留对象名称；按原图尺寸编辑，试打尺寸由校正页设置。",
            VerticalAlignment=VerticalAlignment.Center,
            TextWrapping=TextWrapping.Wrap
        });
        var panel=new Border{Background=new SolidColorBrush(Color.FromRgb(235,242,250))};
        panel.Child=grid;
        System.Windows.Automation.AutomationProperties.SetAutomationId(panel,"CalibrationSampleEditorBar");
        return panel;
    }

    private static void SaveAndReturn(MainWindow main)
    {
        try
        {
            // The window closes only after a successful save. That close runs the Closing handler,
            // which writes the saved path back to the launcher.
            if(AppContext.Current?.Document is not {} document || !AppContext.Current.DocumentController.SaveModel(document))return;
            main.Close();
        }
        catch(Exception ex)
        {
            // On failure the error is logged and shown, and the window stays open so the save can
            // be retried.
            HardwareRuntimeLog.Write("Calibration.SampleSaveFailed",ex.ToString());
            System.Windows.MessageBox.Show(main,"校正样档未保存完成："+ex.Message,
                "校正样档",MessageBoxButton.OK,MessageBoxImage.Warning);
        }
    }
}
