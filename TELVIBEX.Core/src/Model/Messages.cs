using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core
{
    /// <summary>
    /// Reports to the user: each call hands one message to the current context's MessageHandler,
    /// which the interface lists and shows.
    /// </summary>
    public static class Messages
    {
        public static void Info(string title, string detail = null, object target = null)
            => Add(MessageSeverity.Info, title, detail, target, null);

        public static void Warning(string title, string detail = null, object target = null)
            => Add(MessageSeverity.Warning, title, detail, target, null);

        public static void Error(string title, string detail = null, object target = null)
            => Add(MessageSeverity.Error, title, detail, target, null);

        public static void Exception(string title, Exception exception, object target = null)
            => Add(MessageSeverity.Error, title, exception?.Message, target, exception);

        public static void Show(string title)
            => Add(MessageSeverity.Info, title, null, null, null);

        private static void Add(MessageSeverity severity, string title, string detail, object target, Exception exception)
        {
            var item = new MessageItem(severity, title, detail, target, exception, DateTime.Now);
            var handler = CoreContext.Current?.MessageHandler;
            if (handler != null)
                handler.Add(item);
            else
                Trace.WriteLine($"{severity}: {title} {detail}");
        }
    }

    public enum MessageSeverity
    {
        Info,
        Warning,
        Error
    }

    public sealed record MessageItem(
        MessageSeverity Severity, string Title, string Detail, object Target, Exception Exception, DateTime Time);

    /// <summary>
    /// Collects the messages of the session. Messages about entities of a detached geometry preview
    /// (a copy of the document built for marking or preview) are dropped while such a preview runs,
    /// so the user does not see errors of objects that are not in the document.
    /// </summary>
    public class MessageHandler
    {
        public enum ProcessingKind
        {
            Job,
            Modify,
            ProgressOnly
        }

        private readonly List<MessageItem> _Messages = new();
        private int _DetachedPreviews;
        private Action<MessageItem> _Capture;

        public event Action<MessageItem> MessageAdded;

        public IReadOnlyList<MessageItem> Messages
        {
            get
            {
                lock (_Messages)
                    return _Messages.ToArray();
            }
        }

        public void Add(MessageItem item)
        {
            if (item.Target != null && System.Threading.Volatile.Read(ref _DetachedPreviews) > 0)
                return;
            if (_Capture is { } capture)
            {
                capture(item);
                return;
            }
            lock (_Messages)
                _Messages.Add(item);
            MessageAdded?.Invoke(item);
        }

        /// <summary>
        /// Drops the messages about the entity, e.g. when it is removed or rebuilt.
        /// </summary>
        public void ClearEntityMessages(Entity entity)
        {
            lock (_Messages)
                _Messages.RemoveAll(item => ReferenceEquals(item.Target, entity));
        }

        /// <summary>
        /// Routes the messages to capture instead of the list until the scope is disposed.
        /// </summary>
        public IDisposable BeginImportDiagnosticCapture(Action<MessageItem> capture)
        {
            var outer = _Capture;
            _Capture = capture;
            return new EndScope(() => _Capture = outer);
        }

        private sealed class EndScope : IDisposable
        {
            private Action _End;

            public EndScope(Action end) => _End = end;

            public void Dispose()
            {
                _End?.Invoke();
                _End = null;
            }
        }

        public IDisposable BeginDetachedGeometryPreview()
        {
            System.Threading.Interlocked.Increment(ref _DetachedPreviews);
            return new PreviewScope(this);
        }

        private sealed class PreviewScope : IDisposable
        {
            private MessageHandler _Owner;

            public PreviewScope(MessageHandler owner) => _Owner = owner;

            public void Dispose()
            {
                if (_Owner != null)
                    System.Threading.Interlocked.Decrement(ref _Owner._DetachedPreviews);
                _Owner = null;
            }
        }
    }
}
