/*
 * Imports a user-chosen image file into the current document as one body. OnStart opens an
 * open-file dialog with the shared image filter and returns false. Only a confirmed selection
 * reaches ImportFile, which calls ImportImageFile and then stops the tool. ImportImageFile turns
 * the path into a loadable image path, wraps it in an ImageGeneratedShape and adds it to the
 * document.
 */
using Microsoft.Win32;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Interaction.Dialogs;
using System.IO;

namespace TELVIBEX.Interaction.Editors.Toolkits;

public class ImageImportTool : Tool
{
    protected override bool OnStart()
    {
        ShowFileSelectionDialog();
        return false;
    }

    private void ShowFileSelectionDialog()
    {
        var openFileDialog = new OpenFileDialog
        {
            Filter = ImageImportSupport.FileDialogFilter
        };

        if (openFileDialog.ShowDialog() == true)
        {
            ImportFile(openFileDialog.FileName);
        }
    }

    private void ImportFile(string filePath)
    {
        ImportImageFile(filePath);
        // Stop runs whether the import succeeded or not; a cancelled dialog never reaches this
        // point.
        Stop();
    }

    internal static bool ImportImageFile(string filePath)
    {
        var document = CoreContext.Current?.Document;
        if (document is null)
            return false;

        var shape = ReadBitmapShape(filePath);
        if (shape is null)
        {
            ErrorDialogs.CannotImportUnsupportedFormat(filePath);
            return false;
        }

        Body? imageBody = null;
        using (new ProcessingScope(null, "Generating Point Cloud..."))
        {
            imageBody = Body.Create(shape);
            imageBody.Position = new Pnt(0, 0, 0);
            imageBody.Name = Path.GetFileNameWithoutExtension(filePath);
            document.Add(imageBody);
            CoreContext.Current!.UndoHandler.Commit();
        }

        return true;
    }

    internal static ImageGeneratedShape? ReadBitmapShape(string filePath)
    {
        // NormalizeToLoadablePath yields null for a missing file, a failed decode or any
        // exception, and the caller reports all of these as an unsupported format.
        var image = ImageImportSupport.NormalizeToLoadablePath(filePath);
        if (image is not null)
        {
            return new ImageGeneratedShape { ImagePath = image };
        }

        return null;
    }
}
