/*
 * Shows a 16-bit mask as one checkbox per bit and rebuilds the mask from the boxes when OK is
 * pressed. Cancel leaves ResultMask at the value passed in, and the checkbox entries raise change
 * notifications so bindings stay in step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// 16 位二进制掩码图形化选择对话框：一个位一个复选框。
/// </summary>
public partial class IoMaskDialog : System.Windows.Window
{
    public ushort ResultMask { get; private set; }

    private readonly List<BitEntry> _Bits = new();

    public IoMaskDialog(string title, ushort initialMask)
    {
        InitializeComponent();
        Title = title;
        ResultMask = initialMask;

        // Entries run from bit 15 down to 0, so the most significant bit is listed first; a mask
        // of 0x0005 starts with bits 0 and 2 checked.
        for (int i = 15; i >= 0; i--)
        {
            _Bits.Add(new BitEntry(i, (initialMask & (1 << i)) != 0));
        }
        BitsControl.ItemsSource = _Bits;
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Starts from zero so only the checked bits end up set.
        ushort v = 0;
        foreach (var b in _Bits)
        {
            if (b.IsChecked) v |= (ushort)(1 << b.Index);
        }
        ResultMask = v;
        DialogResult = true;
        Close();
    }

    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// 单个位项：索引 + 勾选状态。
    /// </summary>
    public class BitEntry : INotifyPropertyChanged
    {
        private bool _isChecked;

        public BitEntry(int index, bool isChecked)
        {
            Index = index;
            _isChecked = isChecked;
        }

        public int Index { get; }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Notifies only on an actual change, so setting the same value again raises
                // nothing.
                if (_isChecked != value)
                {
                    _isChecked = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
