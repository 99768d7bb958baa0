using System.Windows.Controls;

namespace TELVIBEX.Interaction;

/// <summary>
/// A HUD element showing one line of text.
/// </summary>
public class LabelHudElement : HudElement
{
    readonly TextBlock _TextBlock = CreateText();

    public LabelHudElement()
    {
        Content = _TextBlock;
    }

    public string Text
    {
        get => _TextBlock.Text;
        set => _TextBlock.Text = value ?? string.Empty;
    }

    public void SetValue(string text)
    {
        Text = text;
    }
}
