/*
 * Collects every keyboard shortcut that has a key and shows them in a modal dialog, grouped by
 * scope. The constructor fills Shortcuts from the current shortcut handler before
 * InitializeComponent runs. It then groups the list's default collection view by Scope, so views
 * bound to it show one section per scope.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using TELVIBEX.Common;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction.Dialogs
{
  public partial class ShortcutCheatSheet : TELVIBEX.Presentation.Dialog
  {
    public List<ShortcutInfo> Shortcuts { get; } = new();

    public ShortcutCheatSheet() : base((Window)null)
    {
      _CreateShortcutList();
      InitializeComponent();
    }

    private void _CreateShortcutList()
    {
      foreach (var scope in InteractiveContext.Current.ShortcutHandler.GetScopes())
      {
        var validShortcuts = from s in InteractiveContext.Current.ShortcutHandler.GetShortcutsForScope(scope)
                             where s.Key != global::System.Windows.Input.Key.None
                             select s;

        foreach (Shortcut shortcut in validShortcuts)
        {
          // The title falls back to the command header when GetTitle returns null, and scope names
          // are split into words for display.
          var info = new ShortcutInfo()
          {
            Scope = scope.CamelCaseToWords(),
            Title = shortcut.Command.GetTitle(shortcut.Parameter) ?? shortcut.Command.GetHeader(shortcut.Parameter),
            Description = shortcut.Command.GetDescription(shortcut.Parameter),
            Keys = shortcut.GetKeyStrings()
          };
          Shortcuts.Add(info);
        }
      }

      var collectionView = (CollectionView)CollectionViewSource.GetDefaultView(Shortcuts);
      var groupDescription = new PropertyGroupDescription("Scope");
      collectionView.GroupDescriptions.Add(groupDescription);
    }

    public static bool Execute(Window ownerWindow)
    {
      var dlg = new ShortcutCheatSheet() { Owner = ownerWindow };
      // True only when the dialog result was set to true; any other way of closing gives false.
      return dlg.ShowDialog() == true;
    }

    public struct ShortcutInfo
    {
      public string Scope { get; init; }
      public string Title { get; init; }
      public string Description { get; init; }
      public IEnumerable<string> Keys { get; init; }
    }
  }
}
