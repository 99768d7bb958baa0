using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core
{
    /// <summary>
    /// The application-wide context: the current document and workspace, the message sink and the
    /// local settings. The interactive application derives from it and replaces Current; the
    /// base keeps local settings for the session only.
    /// </summary>
    public partial class CoreContext : INotifyPropertyChanged
    {
        private static readonly AsyncLocal<DetachedDocumentScope> _DetachedScope = new();
        private readonly Dictionary<string, string> _SessionSettings = new(StringComparer.Ordinal);
        private Model _Document;
        private Workspace _Workspace;

        public CoreContext()
        {
            Current ??= this;
        }

        public static CoreContext Current { get; set; }

        /// <summary>
        /// Cancels geometry built for a detached document (marking snapshots); CancellationToken.None
        /// outside such a build.
        /// </summary>
        public static CancellationToken DetachedGeometryCancellation =>
            _DetachedScope.Value?.Cancellation ?? CancellationToken.None;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The document being edited. Setting it also makes its first workspace current.
        /// </summary>
        public Model Document
        {
            get => _Document;
            set
            {
                if (ReferenceEquals(_Document, value))
                    return;
                _Document = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(Layers));
                RaisePropertyChanged(nameof(UndoHandler));
                Workspace = value?.Workspaces.Count > 0 ? value.Workspaces[0] : null;
            }
        }

        public Workspace Workspace
        {
            get => _Workspace;
            set
            {
                if (ReferenceEquals(_Workspace, value))
                    return;
                _Workspace = value;
                RaisePropertyChanged();
            }
        }

        public LayerCollection Layers => _Document?.Layers;

        public UndoHandler UndoHandler => _Document?.UndoHandler;

        public MessageHandler MessageHandler { get; } = new();

        public ParameterSets Parameters { get; } = new();

        /// <summary>
        /// Where documents are backed up; read from the local settings on first use.
        /// </summary>
        public DocumentStoragePreferences StoragePreferences
        {
            get => _StoragePreferences ??= LoadLocalSettings<DocumentStoragePreferences>(nameof(DocumentStoragePreferences)) ?? new DocumentStoragePreferences();
            private set => _StoragePreferences = value;
        }

        private DocumentStoragePreferences _StoragePreferences;

        public void ApplyStoragePreferences(DocumentStoragePreferences preferences)
        {
            ArgumentNullException.ThrowIfNull(preferences);
            SaveLocalSettings(nameof(DocumentStoragePreferences), preferences);
            StoragePreferences = preferences;
            RaisePropertyChanged(nameof(StoragePreferences));
        }

        /// <summary>
        /// Whether the user edits the model on its drawing plane; only the interactive context
        /// knows, the core never does.
        /// </summary>
        public virtual bool IsEditingOnDrawingPlane(Model model) => false;

        public virtual T LoadLocalSettings<T>(string name) where T : class
        {
            try
            {
                return _SessionSettings.TryGetValue(name, out var text)
                    ? Serializer.Deserialize<T>(text, new SerializationContext(SerializationScope.SaveFileWithoutVersion))
                    : null;
            }
            catch (Exception exception)
            {
                Messages.Exception($"Local settings '{name}' could not be read.", exception);
                return null;
            }
        }

        public virtual void SaveLocalSettings(string name, object obj)
        {
            if (!TrySaveLocalSettings(name, obj, out var error))
                Messages.Warning($"Local settings '{name}' could not be saved.", error);
        }

        public virtual bool TrySaveLocalSettings(string name, object value, out string error)
        {
            error = null;
            try
            {
                ArgumentNullException.ThrowIfNull(value);
                var context = new SerializationContext(SerializationScope.SaveFileWithoutVersion);
                var text = Serializer.Serialize(value, context);
                if (context.HasErrors || string.IsNullOrWhiteSpace(text))
                    throw new InvalidOperationException("The settings could not be serialized.");
                _SessionSettings[name] = text;
                return true;
            }
            catch (Exception exception)
            {
                error = exception.GetBaseException().Message;
                return false;
            }
        }

        public virtual void LogException(Exception exception)
        {
            Messages.Exception(exception?.Message ?? "Exception", exception);
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Marks a build on a detached copy of a document: geometry code reads the cancellation
        /// through DetachedGeometryCancellation while the scope is open on this flow.
        /// </summary>
        public sealed class DetachedDocumentScope : IDisposable
        {
            private readonly DetachedDocumentScope _Outer;
            private bool _Disposed;

            public DetachedDocumentScope(CancellationToken cancellation)
            {
                Cancellation = cancellation;
                _Outer = _DetachedScope.Value;
                _DetachedScope.Value = this;
            }

            public CancellationToken Cancellation { get; }

            /// <summary>
            /// The detached document the build works on.
            /// </summary>
            public Model Model { get; set; }

            public void Dispose()
            {
                if (_Disposed)
                    return;
                _Disposed = true;
                if (ReferenceEquals(_DetachedScope.Value, this))
                    _DetachedScope.Value = _Outer;
            }
        }
    }
}
