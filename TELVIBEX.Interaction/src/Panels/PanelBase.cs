/*
 * Base UserControl for panels. It raises PropertyChanged, forwards dependency-property changes to
 * an overridable instance method and exposes the current InteractiveContext.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace TELVIBEX.Interaction.Panels
{
    public class PanelBase : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name when no name is passed.
        /// </summary>
        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Static so it can be passed as a DependencyProperty change callback; objects that are not
        /// a PanelBase are ignored.
        /// </summary>
        protected static void PropertyChangedStaticCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs eventArgs)
        {
            (dependencyObject as PanelBase)?.PropertyChangedCallback(eventArgs);
        }

        protected virtual void PropertyChangedCallback(DependencyPropertyChangedEventArgs eventArgs)
        {
        }

        public virtual InteractiveContext Context
        {
            get
            {
                return InteractiveContext.Current;
            }
        }
    }
}
