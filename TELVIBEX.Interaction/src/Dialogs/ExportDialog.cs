/*
 * Shows a save dialog whose filter lists each registered exchanger of type T, then returns the
 * chosen path and an exporter found by the file's extension, falling back to the exchanger of the
 * selected filter. The filter choice is kept in a static field so the next call opens on it.
 */
using Microsoft.Win32;
using System.Linq;
using System.Windows;
using TELVIBEX.Common;
using TELVIBEX.Core;

namespace TELVIBEX.Interaction.Dialogs;

public static class ExportDialog
{
    /// <summary>
    /// SaveFileDialog filter indices are 1-based, so 1 selects the first exchanger.
    /// </summary>
    private static int _LastFilterIndex = 1;

    public static bool Execute<T>(out string fileName,out T exporter) where T : class, IExchanger
    {
        fileName = null;
        exporter = null;

        var arrExchanger = ExchangeRegistry.EnumerateExchanger<T>()?.ToArray();
        if (arrExchanger == null || arrExchanger.Length == 0)
        {
            return false;
       	} 

        var dialogFilter = string.Join("|", arrExchanger.Select(exchanger =>
        {
        	// Each exchanger adds a label and a pattern joined by a pipe; extensions "a" and "b"
        	// give "Desc (*.a;*.b)|*.a;*.b".
        	return $"{exchanger.Description} ({ string.Join(";", exchanger.Extensions.Select(s => "*." + s))})|{ string.Join(";", exchanger.Extensions.Select(s => "*." + s))}" ;
        }) );

        var dialog = new SaveFileDialog() 
        {
            Title = "Export...",
            CheckPathExists = true,
            OverwritePrompt = true,
            Filter =dialogFilter,
            FilterIndex = _LastFilterIndex
        };
        
        if (dialog.ShowDialog(Application.Current.MainWindow) == false)
        {
            return false;
        }

        fileName = dialog.FileName;
        
        var ext = PathUtils.GetExtensionWithoutPoint(fileName);

        if (!ext.IsNullOrEmpty())
        {
            exporter = ExchangeRegistry.FindExchanger<T>(ext);
        }

        if (exporter == null)
        {
            // The filter entries follow the array order, so the 1-based index minus one picks the
            // matching exchanger.
            exporter = arrExchanger[dialog.FilterIndex - 1];
        }
        
        _LastFilterIndex = dialog.FilterIndex;
        
        return true;
    }
}
