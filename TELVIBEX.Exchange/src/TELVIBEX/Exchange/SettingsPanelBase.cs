/*
 * Base WPF user control that raises PropertyChanged for its own properties and forwards
 * dependency-property change callbacks to an overridable instance method.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

using System.Windows;
using System.Windows.Controls;

#nullable enable

namespace TELVIBEX.Exchange;

public class SettingsPanelBase : UserControl, INotifyPropertyChanged
{
	///<inheritdoc/>
    public event PropertyChangedEventHandler? PropertyChanged;

	/// <summary>
	/// CallerMemberName fills in the calling property's name when none is passed.
	/// </summary>
	protected virtual void RaisePropertyChanged(
		[CallerMemberName] string propertyName = "")
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}

	/// <summary>
	/// Static so it can serve as a dependency property callback; objects that are not a
	/// SettingsPanelBase are ignored.
	/// </summary>
	protected static void PropertyChangedStaticCallback(
		DependencyObject dependencyObject,
		DependencyPropertyChangedEventArgs eventArgs)
	{
		if (dependencyObject is SettingsPanelBase Panel)
			Panel.PropertyChangedCallback(eventArgs);

	}

	protected virtual void PropertyChangedCallback(
		DependencyPropertyChangedEventArgs eventArgs)
	{
	}
}
