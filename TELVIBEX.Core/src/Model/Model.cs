using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Core.Topology
{
    /// <summary>
    /// The document: its bodies in drawing order, its layers, pens and workspaces, the registry
    /// that finds every entity of the document by Guid, its undo history and its unsaved state.
    /// Documents are stored as serializer text (.xd) that starts with the document's file version.
    /// </summary>
    [SerializeType]
    public partial class Model : EntityContainer<InteractiveEntity>, IDocument
    {
        /// <summary>
        /// The version written into saved documents. A file of a higher version is refused.
        /// </summary>
        public const int CurrentFileVersion = 1;

        public const string FileExtension = "xd";

        private Dictionary<Guid, WeakReference<Entity>> _Instances = new();
        private Dictionary<string, int> _NameSuffices = new(StringComparer.Ordinal);
        private LayerCollection _Layers;
        private List<Workspace> _Workspaces;
        private int _FileVersion = CurrentFileVersion;
        private string _FilePath;
        private bool _HasUnsavedChanges;
        private long _ChangeStamp;

        public Model()
        {
            UndoHandler = new UndoHandler(this);
            _Layers = new LayerCollection();
            _Layers.Add(new Layer { Name = "0" }, false);
            _Layers.AssignToDocument(this);
            _Workspaces = new List<Workspace> { new Workspace(this) };
            InitializeParts();
        }

        /// <summary>
        /// Creates the document parts that live outside the core model (pens).
        /// </summary>
        partial void InitializeParts();

        /// <summary>
        /// Gives an entity that joins the document, and everything it owns, to the document.
        /// </summary>
        partial void AttachEntity(InteractiveEntity entity);

        /// <summary>
        /// Written first, so a reader can refuse a newer file before reading the rest.
        /// </summary>
        [SerializeMember(SortKey = -10000)]
        public int FileVersion
        {
            get => _FileVersion;
            set => _FileVersion = value;
        }

        public UndoHandler UndoHandler { get; }

        [SerializeMember(SortKey = 100)]
        public LayerCollection Layers
        {
            get => _Layers;
            set
            {
                _Layers = value;
                if (!IsDeserializing)
                    _Layers?.AssignToDocument(this);
            }
        }

        [SerializeMember(SortKey = 300)]
        public List<Workspace> Workspaces
        {
            get => _Workspaces;
            set => _Workspaces = value;
        }

        /// <summary>
        /// The file the document was loaded from or last saved to.
        /// </summary>
        public string FilePath
        {
            get => _FilePath;
            set
            {
                if (_FilePath != value)
                {
                    _FilePath = value;
                    RaisePropertyChanged();
                }
            }
        }

        public bool HasUnsavedChanges => _HasUnsavedChanges;

        /// <summary>
        /// Counts every change of the document; code comparing two stamps can tell whether anything
        /// changed in between.
        /// </summary>
        public long ChangeStamp => _ChangeStamp;

        /// <summary>
        /// The error of the last failed SaveToFile or WriteRecoveryCopy.
        /// </summary>
        public Exception LastSaveException { get; private set; }

        /// <summary>
        /// Every entity registered with the document, by Guid.
        /// </summary>
        internal Dictionary<Guid, WeakReference<Entity>> Instances => _Instances;

        internal Dictionary<string, int> PreparedNameSuffices => _NameSuffices;

        #region Registry

        public void RegisterInstance(Entity entity)
        {
            if (entity == null || ReferenceEquals(entity, this))
                return;
            _Instances[entity.Guid] = new WeakReference<Entity>(entity);
        }

        public void UnregisterInstance(Entity entity)
        {
            if (entity == null)
                return;
            // Only the entity itself is removed; a newer instance registered under the same Guid
            // stays.
            if (_Instances.TryGetValue(entity.Guid, out var reference)
                && (!reference.TryGetTarget(out var registered) || ReferenceEquals(registered, entity)))
            {
                _Instances.Remove(entity.Guid);
            }
        }

        /// <summary>
        /// Returns the entity registered under the Guid, the document itself for its own Guid, and
        /// null for an unknown or collected one.
        /// </summary>
        public Entity FindInstance(Guid instanceGuid)
        {
            if (instanceGuid == Guid)
                return this;
            return _Instances.TryGetValue(instanceGuid, out var reference)
                   && reference.TryGetTarget(out var entity)
                ? entity
                : null;
        }

        public IEnumerable<T> FindInstances<T>() where T : Entity
        {
            foreach (var reference in _Instances.Values.ToArray())
            {
                if (reference.TryGetTarget(out var entity) && entity is T instance)
                    yield return instance;
            }
        }

        /// <summary>
        /// Tells the listeners that an entity of the document changed in a way its own properties
        /// do not show.
        /// </summary>
        public void InstanceChanged(Entity entity)
        {
            InstanceChangedEvent?.Invoke(this, entity);
        }

        public event Action<Model, Entity> InstanceChangedEvent;

        /// <summary>
        /// Installs a prepared registry and name counters without notification.
        /// </summary>
        internal void InstallPreparedImportState(
            Dictionary<Guid, WeakReference<Entity>> registry,
            Dictionary<string, int> nameSuffices)
        {
            _Instances = registry;
            _NameSuffices = nameSuffices;
        }

        internal Dictionary<string, int> CaptureImportNameSuffices() => new(_NameSuffices, StringComparer.Ordinal);

        #endregion

        #region Entities

        public bool Contains(InteractiveEntity entity) => entity != null && ContainsEntity(entity);

        /// <summary>
        /// Adds an entity, gives it to the document and, with addHistory, records it for undo.
        /// </summary>
        public override void Add(InteractiveEntity entity, bool addHistory = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            if (addHistory && !UndoHandler.IsRestoring)
                UndoHandler.AddTopologyChange(this, entity, added: true);
            base.Add(entity, true);
            entity.Document = this;
            AttachEntity(entity);
            if (entity.Layer == null && Layers?.ActiveLayer is { } layer)
                entity.SetTopologyLayer(layer, this);
            MarkAsUnsaved();
        }

        /// <summary>
        /// Removes an entity. With addHistory the entity is only detached, so undo can put it back.
        /// </summary>
        public override void Remove(InteractiveEntity entity, bool addHistory = true)
        {
            if (entity == null || !Contains(entity))
                return;
            if (addHistory && !UndoHandler.IsRestoring)
            {
                UndoHandler.AddTopologyChange(this, entity, added: false);
                DetachForUndo(entity);
            }
            else
            {
                base.Remove(entity);
            }
            MarkAsUnsaved();
        }

        /// <summary>
        /// Adds a body whose topology was built for this document (layer and names already set),
        /// without history.
        /// </summary>
        public void AddOwnedTopology(InteractiveEntity entity) => Add(entity, false);

        /// <summary>
        /// Removes the entities as one undoable change; the caller commits.
        /// </summary>
        public void SafeDelete(IEnumerable<InteractiveEntity> entities)
        {
            foreach (var entity in entities?.ToArray() ?? Array.Empty<InteractiveEntity>())
                Remove(entity, true);
        }

        internal void Detach(InteractiveEntity entity)
        {
            DetachForUndo(entity);
            MarkAsUnsaved();
        }

        internal void Restore(InteractiveEntity entity, int index)
        {
            base.Add(entity, true);
            MoveToIndex(entity, index);
            entity.Document = this;
            AttachEntity(entity);
            MarkAsUnsaved();
        }

        /// <summary>
        /// Records the current order for undo, then reorders.
        /// </summary>
        public override bool Reorder(IList<InteractiveEntity> newOrder)
        {
            var undo = new ModelOrderUndoAction(this);
            if (!base.Reorder(newOrder))
                return false;
            UndoHandler.AddAction(undo);
            MarkAsUnsaved();
            return true;
        }

        /// <summary>
        /// Returns the name with the next free numeric suffix ("Rectangle_3") and counts it.
        /// </summary>
        public string AddNextNameSuffix(string name)
        {
            name ??= string.Empty;
            int next = _NameSuffices.TryGetValue(name, out var current) ? current + 1 : 1;
            _NameSuffices[name] = next;
            return $"{name}_{next}";
        }

        /// <summary>
        /// Rebuilds the name counters from the loaded names, so new names stay unique.
        /// </summary>
        private void RebuildNameSuffices()
        {
            _NameSuffices = new Dictionary<string, int>(StringComparer.Ordinal);
            var pattern = new Regex(@"^(.*)_(\d+)$");
            foreach (var entity in this)
            {
                var match = entity?.Name == null ? null : pattern.Match(entity.Name);
                if (match is { Success: true } && int.TryParse(match.Groups[2].Value, out int number))
                {
                    var prefix = match.Groups[1].Value;
                    if (!_NameSuffices.TryGetValue(prefix, out var current) || current < number)
                        _NameSuffices[prefix] = number;
                }
            }
        }

        public override void Remove()
        {
            base.Remove();
            _Layers?.Remove();
            foreach (var workspace in _Workspaces ?? new List<Workspace>())
                workspace.Dispose();
            _Instances.Clear();
        }

        #endregion

        #region Unsaved state

        public void MarkAsUnsaved()
        {
            _ChangeStamp++;
            if (!_HasUnsavedChanges)
            {
                _HasUnsavedChanges = true;
                RaisePropertyChanged(nameof(HasUnsavedChanges));
            }
        }

        public void ResetUnsavedChanges()
        {
            if (_HasUnsavedChanges)
            {
                _HasUnsavedChanges = false;
                RaisePropertyChanged(nameof(HasUnsavedChanges));
            }
        }

        #endregion

        #region Persistence

        /// <summary>
        /// Saves the document and, on success, takes the path as its file and clears the unsaved
        /// state. On failure the error is kept in LastSaveException and false returned.
        /// </summary>
        public bool SaveToFile(string path)
        {
            if (!WriteFile(path, SerializationScope.Document))
                return false;
            FilePath = path;
            ResetUnsavedChanges();
            return true;
        }

        /// <summary>
        /// Writes a copy for crash recovery; path and unsaved state stay as they are.
        /// </summary>
        public bool WriteRecoveryCopy(string path) => WriteFile(path, SerializationScope.Full);

        private bool WriteFile(string path, SerializationScope scope)
        {
            try
            {
                LastSaveException = null;
                _FileVersion = CurrentFileVersion;
                var writer = new Writer();
                if (!Serializer.Serialize(writer, this, new SerializationContext(scope)))
                    throw new InvalidDataException("The document could not be serialized.");
                var text = writer.ToSerializedText()
                    ?? throw new InvalidDataException("The document could not be serialized.");
                // Written beside the target first, so a failed write leaves the old file intact.
                var temp = path + ".tmp";
                using (var stream = new StreamWriter(temp, false, new UTF8Encoding(false)))
                    text.WriteTo(stream);
                File.Move(temp, path, overwrite: true);
                return true;
            }
            catch (Exception exception)
            {
                LastSaveException = exception;
                return false;
            }
        }

        /// <summary>
        /// Loads a document. Returns null when the file cannot be read; the reason is in the
        /// context: NewerFormat for a file of a newer version, LegacyPlaintext for text that is not
        /// a document, otherwise its errors.
        /// </summary>
        public static Model CreateFromFile(string path, SerializationContext context)
        {
            context ??= new SerializationContext(SerializationScope.Document);
            string text;
            try
            {
                text = File.ReadAllText(path, Encoding.UTF8).TrimStart('\uFEFF');
            }
            catch (Exception exception)
            {
                context.AddErrors(exception.Message);
                return null;
            }

            var version = ReadFileVersion(text);
            if (version == null)
            {
                context.Result = SerializationResult.LegacyPlaintext;
                context.AddErrors("The file is not a document.");
                return null;
            }
            if (version > CurrentFileVersion)
            {
                context.Result = SerializationResult.NewerFormat;
                context.AddErrors($"The document was saved by a newer version (file version {version}, supported {CurrentFileVersion}).");
                return null;
            }

            Model model;
            try
            {
                model = Serializer.Deserialize<Model>(new Reader(ref text), context);
            }
            catch (Exception exception)
            {
                context.AddErrors(exception.Message);
                return null;
            }
            if (model == null)
                return null;
            model.FilePath = path;
            model.ResetUnsavedChanges();
            return model;
        }

        /// <summary>
        /// Reads the FileVersion entry of a document before the document itself: the text must be
        /// '!', the document's type alias and its map, in which FileVersion stands before the
        /// entities. Null when the text is not a document.
        /// </summary>
        private static int? ReadFileVersion(string text)
        {
            try
            {
                var reader = new Reader(ref text);
                reader.EatWhiteSpaces();
                if (reader.PeekChar() != Serializer.NamedObjectMarker)
                    return null;
                reader.ReadChar();
                var alias = reader.ReadValueString();
                if (alias == null || Serializer.ResolveNamespaceAlias(alias) != typeof(Model).FullName)
                    return null;
                if (!reader.BeginMap())
                    return null;
                while (reader.BeginMapKey())
                {
                    var key = reader.ReadValueString();
                    if (!reader.BeginMapValue())
                        return null;
                    if (key == nameof(FileVersion))
                        return int.TryParse(reader.ReadValueString(), out var version) ? version : null;
                    reader.SkipListOrMapValue();
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public override void OnBeginDeserializing(SerializationContext context)
        {
            base.OnBeginDeserializing(context);
            context.SetInstance(this);
            context.SetInstance<IDocument>(this);
        }

        public override void OnDeserialized(SerializationContext context)
        {
            base.OnDeserialized(context);
            _Layers ??= new LayerCollection();
            if (_Layers.Count == 0)
                _Layers.Add(new Layer { Name = "0" }, false);
            _Layers.AssignToDocument(this);
            _Workspaces ??= new List<Workspace>();
            if (_Workspaces.Count == 0)
                _Workspaces.Add(new Workspace(this));
            foreach (var workspace in _Workspaces)
                workspace.Model = this;
            OnPartsDeserialized();
            foreach (var entity in this)
            {
                entity.Document = this;
                AttachEntity(entity);
            }
            RebuildNameSuffices();
        }

        partial void OnPartsDeserialized();

        #endregion
    }
}
