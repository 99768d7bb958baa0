using System;
using System.Windows.Input;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    /// <summary>
    /// The divide-line preview of the rotary panels: a right click hands the axis position under the
    /// pointer to <see cref="AddDivideLineAt"/>, a right click with Ctrl to <see cref="RemoveDivideLineAt"/>.
    /// </summary>
    public class RotaryDivideLinePreview : DivideLinePreview
    {
        public Action<double>? AddDivideLineAt { get; set; }

        public Action<double>? RemoveDivideLineAt { get; set; }

        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonUp(e);
            double position = ScreenToWorldX(e.GetPosition(this));
            var handler = (Keyboard.Modifiers & ModifierKeys.Control) != 0 ? RemoveDivideLineAt : AddDivideLineAt;
            if (handler == null) return;
            handler(position);
            e.Handled = true;
        }
    }
}
