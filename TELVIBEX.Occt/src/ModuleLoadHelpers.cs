// The C++/CLI module's own load-time helpers (its CRT implementation details, under the obfuscated
// name f that Module1 uses): the exceptions raised when the module fails to load and the list of
// handlers run when it is unloaded. These are managed classes, not native ones.
#pragma warning disable 1591

using System;
using System.Collections.Generic;

internal static class f
{
    internal class ModuleLoadException : Exception
    {
        public ModuleLoadException(string message) : base(message)
        {
        }

        public ModuleLoadException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Keeps the nested exception raised while handling the first one.
    /// </summary>
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        public Exception NestedException { get; }

        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
            : base(message, innerException)
        {
            NestedException = nestedException;
        }
    }

    /// <summary>
    /// Handlers added here run once when the process exits, the last added first.
    /// </summary>
    internal class ModuleUninitializer
    {
        internal static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();
        private readonly Stack<EventHandler> _handlers = new Stack<EventHandler>();

        private ModuleUninitializer()
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
            {
                lock (_handlers)
                    while (_handlers.Count > 0) _handlers.Pop()(sender, e);
            };
        }

        internal void AddHandler(EventHandler handler)
        {
            lock (_handlers) _handlers.Push(handler);
        }
    }
}

internal partial class Module1
{
    // The native startup state the module's load checks read. No DllMain call is in progress while
    // managed code runs here, so the reason is neither process attach (1) nor detach (0).
    internal static uint __scrt_native_dllmain_reason = uint.MaxValue;
    internal static int __scrt_current_native_startup_state;
    internal static bool cxi;
    internal static bool cxk;
    internal static bool cxr;
    internal static int cxg;
    internal static int cxm;
}
