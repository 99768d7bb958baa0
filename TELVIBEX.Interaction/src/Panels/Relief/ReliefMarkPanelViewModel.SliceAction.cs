/*
 * Wraps two delegates as a WPF command: Execute runs the action only while the availability check
 * passes, and Refresh lets bound controls re-query that state.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.Relief;

public sealed partial class ReliefMarkPanelViewModel : BaseObject
{
    private sealed partial class SliceAction : System.Windows.Input.ICommand
    {
        /// <summary>
        /// The check is repeated at run time, so a stale enabled control does nothing; parameter is
        /// ignored.
        /// </summary>
        public void Execute(object parameter) { if (_available()) _action(); }
        /// <summary>
        /// Null-conditional invoke, so nothing happens without subscribers.
        /// </summary>
        internal void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

}
