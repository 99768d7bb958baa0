/*
 * Lets the user choose a radix and the characters used for digits 0 to radix-1, and lists each
 * digit's character. The constructor clamps the radix to 2..64, normalizes the characters and
 * fills the fields. Changing the radix through MaxRadixDialog keeps the typed text, and OK
 * normalizes it again.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TELVIBEX.Interaction.Dialogs;

/// <summary>
///     CustomRadixDialog.xaml 的交互逻辑
/// </summary>
public partial class CustomRadixDialog : Window
{
    /// <summary>
    /// Holds 64 distinct characters, enough to fill any radix up to 64 after the user's own
    /// characters.
    /// </summary>
    private const string DefaultChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz+/";

    public CustomRadixDialog(int maxRadix = 16, string radixChars = null)
    {
        InitializeComponent();
        MaxRadix = ClampRadix(maxRadix);
        RadixChars = NormalizeChars(radixChars, MaxRadix);
        RefreshMappings();
    }

    public int MaxRadix { get; private set; }

    public string RadixChars { get; private set; }

    private void BtnMaxRadix_Click(object sender, RoutedEventArgs e)
    {
        // Read before the inner dialog opens, so characters typed but not yet confirmed survive a
        // radix change.
        var requestedChars = TbRadixChars.Text;
        var dialog = new MaxRadixDialog(MaxRadix) {Owner = this};
        if (dialog.ShowDialog() ?? false)
        {
            MaxRadix = dialog.MaxRadix;
            RadixChars = NormalizeChars(requestedChars, MaxRadix);
            RefreshMappings();
        }
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        RadixChars = NormalizeChars(TbRadixChars.Text, MaxRadix);
        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void RefreshMappings()
    {
        TbMaxRadix.Text = MaxRadix.ToString();
        TbRadixChars.Text = RadixChars;
        LbMappings.Items.Clear();
        for (var i = 0; i < MaxRadix; i++)
        {
            LbMappings.Items.Add($"{i} --> {RadixChars[i]}");
        }
    }

    private static int ClampRadix(int value)
    {
        if (value < 2)
            return 2;
        if (value > 64)
            return 64;
        return value;
    }

    private static string NormalizeChars(string chars, int maxRadix)
    {
        var distinct = new string((chars + DefaultChars).Distinct().ToArray());
        // Duplicates are dropped and first occurrences kept, then the result is padded from
        // DefaultChars; a null chars gives the defaults. For example, "ba" with radix 3 gives
        // "ba0", and "01" with radix 4 gives "0123".
        return distinct.Length >= maxRadix ? distinct[..maxRadix] : (distinct + DefaultChars)[..maxRadix];
    }
}
