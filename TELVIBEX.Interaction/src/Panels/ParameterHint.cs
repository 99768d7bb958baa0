/*
 * Shows a hint for the control the user is working with. The ParameterHint.Text attached property
 * wires focus and mouse-enter handlers that copy the element's text into the shared
 * ParameterHintService.Current, which bindings can observe through PropertyChanged.
 */
using System.ComponentModel;
using System.Windows;

namespace TELVIBEX.Interaction.Panels
{
    public sealed class ParameterHintService : INotifyPropertyChanged
    {
        public static ParameterHintService Instance { get; } = new ParameterHintService();
        private string _current = "";

        public string Current
        {
            get { return _current; }
            set
            {
                // Notifies only on an actual change, so entering the same control again raises
                // nothing.
                if (_current != value)
                {
                    _current = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Current"));
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }

    public static class ParameterHint
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.RegisterAttached("Text", typeof(string), typeof(ParameterHint),
                new PropertyMetadata(null, OnTextChanged));

        public static void SetText(DependencyObject o, string v) { o.SetValue(TextProperty, v); }
        public static string GetText(DependencyObject o) { return (string)o.GetValue(TextProperty); }

        private static void OnTextChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            if (!(o is UIElement el)) return;
            // Handlers are removed before any re-adding, so changing the text never stacks
            // duplicate subscriptions. Setting null or empty text leaves them removed.
            el.GotFocus -= _Show;
            el.MouseEnter -= _Show;
            string s = e.NewValue as string;
            if (s != null && s.Length > 0)
            {
                el.GotFocus += _Show;
                el.MouseEnter += _Show;
            }
        }

        private static void _Show(object sender, RoutedEventArgs e)
        {
            DependencyObject d = sender as DependencyObject;
            if (d != null)
            {
                string t = GetText(d);
                // Reads the text when the event fires, so a later SetText takes effect without
                // rewiring; empty text never replaces the current hint.
                if (!string.IsNullOrEmpty(t)) ParameterHintService.Instance.Current = t;
            }
        }
    }
}
