using System;
using System.Threading;

namespace TELVIBEX.Core
{
  /// <summary>
  /// Marks a piece of work the user started (a command, an import, an export) for as long as it
  /// runs: the innermost scope of the running flow is <see cref="Current"/>, and disposing a scope
  /// makes the one it was opened in current again.
  /// </summary>
  public sealed class ProcessingScope : IDisposable
  {
    private static readonly AsyncLocal<ProcessingScope> _Current = new();

    private readonly ProcessingScope _Outer;
    private bool _Disposed;

    /// <summary>
    /// The innermost open scope; null when no work runs.
    /// </summary>
    public static ProcessingScope Current => _Current.Value;

    public object Owner { get; }

    public string Description { get; }

    public MessageHandler.ProcessingKind Kind { get; }

    public string Detail { get; }

    public ProcessingScope(object owner, string description,
      MessageHandler.ProcessingKind kind = MessageHandler.ProcessingKind.Job, string detail = null)
    {
      Owner = owner;
      Description = description;
      Kind = kind;
      Detail = detail;
      _Outer = _Current.Value;
      _Current.Value = this;
    }

    public void Dispose()
    {
      if (_Disposed)
        return;
      _Disposed = true;
      if (ReferenceEquals(_Current.Value, this))
        _Current.Value = _Outer;
    }

    /// <summary>
    /// Runs the work in a scope. An exception it throws is reported to the user under the
    /// description and gives false, as does the work returning false.
    /// </summary>
    public static bool ExecuteWithGuards(object owner, string description, Func<bool> work)
    {
      using (new ProcessingScope(owner, description))
      {
        try
        {
          return work();
        }
        catch (Exception exception)
        {
          Messages.Exception(description, exception, owner);
          return false;
        }
      }
    }
  }
}
