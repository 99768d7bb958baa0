/*
 * Watches a document model for changes that should refresh the tiled marking view, and reports
 * each relevant change as a short reason string through the callback. Attach subscribes to the
 * model's item collection, its layer collection and the static shape-change event. RebindSources
 * then subscribes to PropertyChanged on the model, its bodies, layers, shapes, pen collection and
 * pens. Every handler reads thread-sensitive values on the raising thread and then goes through
 * Dispatch to the dispatcher thread, where a generation number drops work for an earlier document
 * or a disposed observer. The pen list is a plain List, so a 250 ms timer finds its edits by
 * comparing it with a snapshot.
 */
using System.Linq;

namespace TELVIBEX.Window;

internal sealed class TiledMarkingSourceObserver : System.IDisposable
{
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private readonly System.Action<string> _changed;
    /// <summary>
    /// Reference equality keeps objects that override Equals apart, so each instance is subscribed
    /// and unsubscribed once.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<System.ComponentModel.INotifyPropertyChanged> _sources = new(System.Collections.Generic.ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Last DisplaySignature seen per shape. A geometry change is reported only when the signature
    /// grows, which drops duplicate or stale notifications.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<TELVIBEX.Core.Shapes.Shape, long> _signatures = new(System.Collections.Generic.ReferenceEqualityComparer.Instance);
    private readonly System.Windows.Threading.DispatcherTimer _penStructureTimer;
    private TELVIBEX.Core.Topology.Model _document;
    private TELVIBEX.Core.PenConfigCollection _penCollection;
    private System.Collections.Generic.List<TELVIBEX.Core.PenConfig> _penList;
    /// <summary>
    /// Copy of the pen list taken at the last rebind. RefreshPenStructure compares against it item
    /// by item.
    /// </summary>
    private TELVIBEX.Core.PenConfig[] _penSnapshot = System.Array.Empty<TELVIBEX.Core.PenConfig>();
    /// <summary>
    /// Incremented on each document switch and on dispose. Queued callbacks capture it and do
    /// nothing once it has moved on.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Holds 0 or 1. Dispose sets it once with Interlocked, and other members read it with Volatile
    /// because Attach and the event handlers can run off the dispatcher thread.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Stays true while a rebind is pending, so a burst of structural changes produces one
    /// RebindSources call.
    /// </summary>
    private bool _rebindQueued;

    internal TiledMarkingSourceObserver(
        System.Windows.Threading.Dispatcher dispatcher,
        System.Action<string> changed)
    {
        _dispatcher = dispatcher
            ?? throw new System.ArgumentNullException(nameof(dispatcher));
        _changed = changed
            ?? throw new System.ArgumentNullException(nameof(changed));
        // Background priority keeps the poll below input and rendering. The timer starts only
        // after a document is attached.
        _penStructureTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background,
            dispatcher)
        {
            Interval = System.TimeSpan.FromMilliseconds(250)
        };
        _penStructureTimer.Tick += CheckPenStructure;
    }

    internal void Attach(TELVIBEX.Core.Topology.Model document)
    {
        if (System.Threading.Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        // Subscriptions and sets are touched only on the dispatcher thread. Calls from other
        // threads are forwarded synchronously, or dropped once dispatcher shutdown has begun.
        if (!_dispatcher.CheckAccess())
        {
            if (!_dispatcher.HasShutdownStarted
                && !_dispatcher.HasShutdownFinished)
            {
                _dispatcher.Invoke(() => Attach(document));
            }

            return;
        }
        // Attaching the same document again skips resubscribing and only refreshes the source set.
        if (!ReferenceEquals(_document, document))
        {
            DetachSources();
            // Invalidates callbacks queued for the previous document. The pending-rebind flag is
            // cleared so the new document can queue its own rebind.
            _generation++;
            _rebindQueued = false;
            _document = document;
            if (document is not null)
            {
                document.CollectionChanged += DocumentChanged;
                document.Layers.CollectionChanged += LayersChanged;
                // The event is static. DetachSources removes this handler before any re-add, which
                // keeps one subscription per observer.
                TELVIBEX.Core.Shapes.Shape.ShapeChanged += ShapeChanged;
            }
        }

        if (_document is null)
        {
            return;
        }

        RebindSources();
        _penStructureTimer.Start();
    }

    private void RebindSources()
    {
        if (_document is null || System.Threading.Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        // Builds the complete wanted set first and then diffs it against _sources. Unchanged
        // objects keep their single subscription, and only added or removed ones are touched.
        var next = new System.Collections.Generic.HashSet<
            System.ComponentModel.INotifyPropertyChanged>(
            System.Collections.Generic.ReferenceEqualityComparer.Instance);
        next.Add(_document);
        foreach (var body in _document.OfType<TELVIBEX.Core.Topology.Body>())
        {
            next.Add(body);
        }
        foreach (var layer in _document.Layers)
        {
            next.Add(layer);
        }
        foreach (var shape in _document.FindInstances<
            TELVIBEX.Core.Shapes.Shape>())
        {
            next.Add(shape);
            // Existing baselines are kept so a rebind cannot lower them. New shapes start at their
            // current signature, so only their next real change is reported.
            if (!_signatures.ContainsKey(shape))
            {
                _signatures.Add(shape, shape.DisplaySignature);
            }
        }
        _penCollection = _document.Pens;
        _penList = _penCollection?.Pens;
        // If the collection or its list is null, the snapshot is empty.
        _penSnapshot = _penList?.ToArray() ?? System.Array.Empty<TELVIBEX.Core.PenConfig>();
        if (_penCollection is not null)
        {
            next.Add(_penCollection);
        }
        foreach (var pen in _penSnapshot)
        {
            if (pen is not null)
            {
                next.Add(pen);
            }
        }
        // ToArray materialises the query first, because removing from _sources while the query
        // enumerates it would break the enumeration.
        foreach (var source in _sources
            .Where(source => !next.Contains(source))
            .ToArray())
        {
            source.PropertyChanged -= PropertyChanged;
            _sources.Remove(source);
            // Dropping the baseline of a departed shape means ShapeChanged treats it as new if it
            // comes back.
            if (source is TELVIBEX.Core.Shapes.Shape shapeSource)
            {
                _signatures.Remove(shapeSource);
            }
        }
        foreach (var source in next)
        {
            if (_sources.Add(source))
            {
                source.PropertyChanged += PropertyChanged;
            }
        }
    }

    private void QueueRebind()
    {
        // Queues at most one callback, at DataBind priority. The callback is skipped if the
        // document was switched or the observer disposed.
        if (_rebindQueued || _document is null
            || System.Threading.Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        _rebindQueued = true;
        int generation = _generation;
        _dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.DataBind,
            new System.Action(() =>
            {
                if (System.Threading.Volatile.Read(ref _disposed) != 0
                    || generation != _generation)
                {
                    return;
                }
                _rebindQueued = false;
                RebindSources();
            }));
    }

    private void PropertyChanged(
        object sender,
        System.ComponentModel.PropertyChangedEventArgs args)
    {
        // The runtime flag, the signature and the property name are read here on the raising
        // thread, because they describe the notification in progress and may differ by the time
        // the dispatcher runs.
        bool runtime = TELVIBEX.Core.Shapes.Shape.IsRuntimeChangeNotification;
        long signature = sender is TELVIBEX.Core.Shapes.Shape source
            ? source.DisplaySignature
            : 0;
        string property = args.PropertyName;
        Dispatch(() =>
        {
            // The sender may have been unsubscribed between raising and dispatching, and such late
            // events are dropped.
            if (sender is not System.ComponentModel.INotifyPropertyChanged notifying
                || !_sources.Contains(notifying))
            {
                return;
            }

            if (sender is TELVIBEX.Core.Shapes.Shape shape)
            {
                RememberSignature(shape, signature);
            }
            // Runtime notifications still advance the signature baseline, but they trigger neither
            // a rebind nor a report.
            if (runtime)
            {
                return;
            }

            // The rebind check runs before the ignore check. A property such as Body.Children
            // therefore rebinds but is not reported.
            if (NeedsRebind(sender, property))
            {
                QueueRebind();
            }

            if (IsIgnoredProperty(sender, property))
            {
                return;
            }

            // Uses the runtime type name. For example, a Layer raising IsOutputEnabled is reported
            // as "Layer.IsOutputEnabled".
            _changed(sender.GetType().Name + "." + property);
        });
    }

    /// <summary>
    /// A null or empty property name means all properties changed, so it always forces a rebind.
    /// Otherwise, only properties that can add or remove tracked objects do.
    /// </summary>
    private static bool NeedsRebind(object sender, string property)
    {
        return string.IsNullOrEmpty(property)
            || sender is TELVIBEX.Core.Topology.Model
                && property == nameof(TELVIBEX.Core.Topology.Model.Pens)
            || sender is TELVIBEX.Core.PenConfigCollection
                && property == nameof(TELVIBEX.Core.PenConfigCollection.Pens)
            || sender is TELVIBEX.Core.Topology.Body
                && (property == nameof(TELVIBEX.Core.Topology.Body.Shape)
                    || property == nameof(
                        TELVIBEX.Core.Topology.Body.RootShape)
                    || property == nameof(
                        TELVIBEX.Core.Topology.Body.Children)
                    || property == nameof(
                        TELVIBEX.Core.Topology.Body.ShapeEngraving)
                    || property == nameof(
                        TELVIBEX.Core.Topology.Body.Components))
            || sender is TELVIBEX.Core.Shapes.Shape
                && (property == nameof(
                        TELVIBEX.Core.Shapes.Shape.Body)
                    || property == nameof(
                        TELVIBEX.Core.Shapes.Shape.Predecessor)
                    || property == nameof(
                        TELVIBEX.Core.Shapes.Group2D.Children)
                    || property == nameof(
                        TELVIBEX.Core.Shapes.IEngravable.Engraving));
    }

    /// <summary>
    /// For layers, only IsOutputEnabled, IoSettings or an empty name are reported. For the model,
    /// only Pens or an empty name are reported. For other senders, the listed properties are
    /// suppressed and everything else is reported.
    /// </summary>
    private static bool IsIgnoredProperty(object sender, string property)
    {
        if (sender is TELVIBEX.Core.Topology.Layer)
        {
            return !string.IsNullOrEmpty(property)
                && !(property == nameof(
                        TELVIBEX.Core.Topology.Layer.IsOutputEnabled)
                    || property == nameof(
                        TELVIBEX.Core.Topology.Layer.IoSettings));
        }
        if (sender is TELVIBEX.Core.Topology.Model)
        {
            return property != nameof(TELVIBEX.Core.Topology.Model.Pens)
                && !string.IsNullOrEmpty(property);
        }
        return property == nameof(
                TELVIBEX.Core.Topology.Entity.HasErrors)
            || sender is TELVIBEX.Core.Shapes.Shape
                && (property == nameof(
                        TELVIBEX.Core.Shapes.Shape.BRep)
                    || property == nameof(
                        TELVIBEX.Core.Shapes.Shape.Body)
                    || property == nameof(
                        TELVIBEX.Core.Shapes.Shape.ShapeType))
            || sender is TELVIBEX.Core.Topology.Body
                && (property == nameof(
                        TELVIBEX.Core.Topology.Body.Children)
                    || property == nameof(
                        TELVIBEX.Core.Topology.Body.IsVisibleInDocumentExplorer)
                    || property == nameof(
                        TELVIBEX.Core.Topology.Body.ShapeEngraving))
            || sender is TELVIBEX.Core.Shapes.Group2D
                && property == nameof(
                    TELVIBEX.Core.Shapes.Group2D.SelectedChildIndex)
            || sender is TELVIBEX.Core.PenConfigCollection
                && property == nameof(TELVIBEX.Core.PenConfigCollection.CurrentIndex)
            || sender is TELVIBEX.Core.PenConfig
                && (property == nameof(TELVIBEX.Core.PenConfig.Name)
                    || property == nameof(TELVIBEX.Core.PenConfig.ColorArgb));
    }

    /// <summary>
    /// The event is static and fires for shapes of any document, so ownership is checked once the
    /// work reaches the dispatcher thread.
    /// </summary>
    private void ShapeChanged(TELVIBEX.Core.Shapes.Shape shape)
    {
        if (shape is null)
        {
            return;
        }
        bool runtime = TELVIBEX.Core.Shapes.Shape.IsRuntimeChangeNotification;
        long signature = shape.DisplaySignature;
        Dispatch(() =>
        {
            if (!ReferenceEquals(shape.OwnerDocument, _document))
            {
                return;
            }
            // A shape that is not yet tracked has appeared since the last rebind. Its baseline is
            // recorded, a rebind is queued, and the change is reported unless it is a runtime
            // notification.
            if (!_signatures.TryGetValue(shape, out long previous))
            {
                _signatures[shape] = signature;
                QueueRebind();
                if (!runtime)
                {
                    _changed(shape.GetType().Name + ".geometry");
                }
                return;
            }
            // For example, with a previous value of 7, a notification carrying 7 or 5 is ignored,
            // while one carrying 8 is stored and reported.
            if (signature <= previous)
            {
                return;
            }
            _signatures[shape] = signature;
            // A runtime change moves the baseline forward but is not reported and does not rebind.
            if (runtime)
            {
                return;
            }
            QueueRebind();
            _changed(shape.GetType().Name + ".geometry");
        });
    }

    /// <summary>
    /// Only raises a baseline and never lowers it, so notifications that are dispatched out of
    /// order cannot rewind it.
    /// </summary>
    private void RememberSignature(TELVIBEX.Core.Shapes.Shape shape, long signature)
    {
        if (!_signatures.TryGetValue(shape, out long previous)
            || signature > previous)
        {
            _signatures[shape] = signature;
        }
    }

    private void DocumentChanged(
        object sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
    {
        bool runtime = TELVIBEX.Core.Shapes.Shape.IsRuntimeChangeNotification;
        // A Replace that puts each item back in its own place at the same index counts as no
        // change. It is filtered out before any dispatch.
        bool replacement = args.Action
                == System.Collections.Specialized.NotifyCollectionChangedAction.Replace
            && args.NewStartingIndex == args.OldStartingIndex
            && args.NewItems is not null
            && args.OldItems is not null
            && args.NewItems.Count == args.OldItems.Count;
        if (replacement)
        {
            for (int i = 0; i < args.NewItems.Count; i++)
            {
                replacement &= ReferenceEquals(
                    args.NewItems[i],
                    args.OldItems[i]);
            }
        }
        if (replacement)
        {
            return;
        }
        // Yields reasons such as "document Add" or "document Reset".
        string reason = "document " + args.Action;
        Dispatch(() =>
        {
            if (!ReferenceEquals(sender, _document))
            {
                return;
            }
            QueueRebind();
            if (!runtime)
            {
                _changed(reason);
            }
        });
    }

    private void LayersChanged(
        object sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
    {
        Dispatch(() =>
        {
            if (!ReferenceEquals(sender, _document?.Layers))
            {
                return;
            }
            // Layer collection changes rebind immediately instead of queuing, and they are
            // reported whatever the runtime flag says.
            RebindSources();
            _changed("layer collection");
        });
    }

    private void CheckPenStructure(object sender, System.EventArgs args)
    {
        RefreshPenStructure();
    }

    /// <summary>
    /// Called by the timer and also directly. It rebinds when the collection object, the list
    /// object, the count or any item reference differs from the snapshot. For example, replacing
    /// the pen at index 2 with a new PenConfig keeps the count but fails the reference check at i =
    /// 2.
    /// </summary>
    internal void RefreshPenStructure()
    {
        if (_document is null || System.Threading.Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        TELVIBEX.Core.PenConfigCollection penCollection = _document.Pens;
        System.Collections.Generic.List<TELVIBEX.Core.PenConfig> penList =
            penCollection?.Pens;
        bool same = ReferenceEquals(penCollection, _penCollection)
            && ReferenceEquals(penList, _penList)
            && (penList?.Count ?? 0) == _penSnapshot.Length;
        // The counts already match, so indexing the snapshot by i stays in range.
        if (same && penList is not null)
        {
            for (int i = 0; i < penList.Count; i++)
            {
                same &= ReferenceEquals(penList[i], _penSnapshot[i]);
            }
        }
        if (same)
        {
            return;
        }
        RebindSources();
        _changed("pen collection");
    }

    /// <summary>
    /// Runs inline when the caller is already on the dispatcher thread, and otherwise queues at
    /// DataBind priority. The generation is captured at call time, so work queued before a document
    /// switch is discarded.
    /// </summary>
    private void Dispatch(System.Action action)
    {
        if (System.Threading.Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        int generation = System.Threading.Volatile.Read(ref _generation);
        void Run()
        {
            if (System.Threading.Volatile.Read(ref _disposed) != 0
                || generation != _generation
                || _document is null)
            {
                return;
            }
            action();
        }
        if (_dispatcher.CheckAccess())
        {
            Run();
            return;
        }
        // Once dispatcher shutdown has begun, the work is dropped instead of queued.
        if (!_dispatcher.HasShutdownStarted && !_dispatcher.HasShutdownFinished)
        {
            _dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.DataBind,
                (System.Action)Run);
        }
    }

    private void DetachSources()
    {
        // Attach starts the timer again when a document is present.
        _penStructureTimer.Stop();
        TELVIBEX.Core.Shapes.Shape.ShapeChanged -= ShapeChanged;
        if (_document is not null)
        {
            _document.CollectionChanged -= DocumentChanged;
            _document.Layers.CollectionChanged -= LayersChanged;
        }
        foreach (var source in _sources)
        {
            source.PropertyChanged -= PropertyChanged;
        }
        _sources.Clear();
        _signatures.Clear();
        _penCollection = null;
        _penList = null;
        _penSnapshot = System.Array.Empty<TELVIBEX.Core.PenConfig>();
    }

    public void Dispose()
    {
        // Only the first call gets past this check. Later or concurrent calls return at once.
        if (System.Threading.Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        void Cleanup()
        {
            // Moving the generation on makes any work already queued exit in Run.
            _generation++;
            _rebindQueued = false;
            DetachSources();
            _document = null;
            _penStructureTimer.Tick -= CheckPenStructure;
        }
        // After the dispatcher has finished shutting down it cannot run Invoke, so cleanup runs on
        // the calling thread.
        if (_dispatcher.CheckAccess() || _dispatcher.HasShutdownFinished)
        {
            Cleanup();
            return;
        }
        _dispatcher.Invoke(Cleanup);
    }
}
