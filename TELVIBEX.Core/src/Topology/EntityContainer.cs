/*
 * A generic, serializable container of child entities that keeps them in an ordered list, answers
 * membership queries and raises collection-change notifications. Membership checks use a hash set
 * built lazily from the list and dropped whenever the list is replaced, shrunk or reset. A
 * revision counter is bumped alongside those invalidations, and during deserialization lookups
 * fall back to a linear list scan. Prepared lists can be installed through the property setter,
 * with reset notifications handed one handler at a time to a caller-supplied dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Core.Topology
{
    [SerializeType]
    public class EntityContainer<T> :
        Entity,
        IEnumerable<T>,
        INotifyCollectionChanged
        where T : Entity
    {
        private List<T> _EntityList;
        /// <summary>
        /// Lazy lookup cache mirroring EntityList; null means it must be rebuilt on the next
        /// ContainsEntity call outside deserialization.
        /// </summary>
        private HashSet<T> _Membership;
        private long _MembershipRevision;

        public EntityContainer()
        {
            EntityList = new List<T>();
        }

        [SerializeMember(SortKey = 1000)]
        private List<T> EntityList
        {
            get => _EntityList;
            // Every assignment, including the one made by deserialization and
            // InstallPreparedEntityList, discards the cache so it cannot describe a previous list.
            set
            {
                _EntityList = value;
                _Membership = null;
                InvalidateMembership();
            }
        }

        internal long MembershipRevision => _MembershipRevision;

        internal bool IsMembershipStable => !IsDeserializing;

        internal void InvalidateMembership()
        {
            _MembershipRevision++;
        }

        /// <summary>
        /// While deserializing, the list may still be filling, so a cache is neither built nor
        /// used; otherwise the set is built once from the list and reused until invalidated.
        /// </summary>
        internal bool ContainsEntity(T entity)
        {
            if (IsDeserializing)
            {
                return EntityList.Contains(entity);
            }

            var membership = _Membership ??= new HashSet<T>(EntityList);
            return membership.Contains(entity);
        }

        public override void OnBeginDeserializing(SerializationContext context)
        {
            _Membership = null;
            InvalidateMembership();
            base.OnBeginDeserializing(context);
        }

        public override void OnDeserialized(SerializationContext context)
        {
            _Membership = null;
            InvalidateMembership();
            base.OnDeserialized(context);
        }

        internal List<T> PreparedEntityList => EntityList;

        internal void InstallPreparedEntityList(List<T> entities)
        {
            EntityList = entities;
        }

        /// <summary>
        /// Each subscriber is wrapped in its own closure and passed to notify, so the caller
        /// decides when and on which context each handler runs; nothing is sent if there are no
        /// subscribers. The membership cache is not touched here.
        /// </summary>
        internal void PublishPreparedCollectionReset(
            Action<Action> notify)
        {
            if (CollectionChanged == null)
            {
                return;
            }

            var args = new NotifyCollectionChangedEventArgs(
                NotifyCollectionChangedAction.Reset);
            foreach (NotifyCollectionChangedEventHandler
                handler in CollectionChanged.GetInvocationList())
            {
                notify(() => handler(this, args));
            }
        }

        public int EntityCount => EntityList.Count;

        public virtual void Add(
            T entity,
            bool update = true)
        {
            EntityList.Add(entity);
            // The cache is only extended if it already exists; if null, it will be built later
            // from the list, which now includes the entity.
            _Membership?.Add(entity);
            InvalidateMembership();
            if (update)
            {
                // The new item sits at the end, so its index is Count - 1: a list of 3 becomes 4
                // and reports index 3.
                RaiseCollectionChanged(
                    new NotifyCollectionChangedEventArgs(
                        NotifyCollectionChangedAction.Add,
                        entity,
                        EntityList.Count - 1));
            }
        }

        public virtual void Remove(
            T entity,
            bool update = true)
        {
            // An entity not in the list is ignored without raising an event or calling
            // entity.Remove.
            int index = EntityList.IndexOf(entity);
            if (index < 0)
            {
                return;
            }

            EntityList.RemoveAt(index);
            // The cache is dropped rather than edited; the next lookup rebuilds it from the list.
            _Membership = null;
            InvalidateMembership();
            entity.Remove();

            if (update)
            {
                RaiseCollectionChanged(
                    new NotifyCollectionChangedEventArgs(
                        NotifyCollectionChangedAction.Remove,
                        entity,
                        index));
            }
        }

        /// <summary>
        /// Same detaching steps as Remove, but the entity gets DetachForUndo instead of Remove.
        /// </summary>
        protected void DetachForUndo(
            T entity,
            bool update = true)
        {
            int index = EntityList.IndexOf(entity);
            if (index < 0)
            {
                return;
            }

            EntityList.RemoveAt(index);
            _Membership = null;
            InvalidateMembership();
            entity.DetachForUndo();

            if (update)
            {
                RaiseCollectionChanged(
                    new NotifyCollectionChangedEventArgs(
                        NotifyCollectionChangedAction.Remove,
                        entity,
                        index));
            }
        }

        public virtual T Get(int index)
        {
            return EntityList[index];
        }

        public virtual int IndexOf(T entity)
        {
            return EntityList.IndexOf(entity);
        }

        public virtual bool MoveToIndex(T entity, int insertIndex)
        {
            int oldIndex = EntityList.IndexOf(entity);
            if (oldIndex < 0)
                return false;

            EntityList.RemoveAt(oldIndex);
            // Clamping uses the count after removal: in a list of 5, moving index 1 to insertIndex
            // 10 leaves 4 items, so the entity is inserted at 4, the end.
            insertIndex = Math.Max(0, Math.Min(insertIndex, EntityList.Count));
            EntityList.Insert(insertIndex, entity);

            RaiseCollectionChanged(
                new NotifyCollectionChangedEventArgs(
                    NotifyCollectionChangedAction.Move,
                    entity,
                    insertIndex,
                    oldIndex));
            return true;
        }

        public virtual bool Reorder(IList<T> newOrder)
        {
            // newOrder is accepted only as a permutation of the current items: same count, no
            // nulls, every item already present, none repeated.
            if (newOrder == null || newOrder.Count != EntityList.Count)
                return false;

            var existing = new HashSet<T>(EntityList);
            var seen = new HashSet<T>();
            for (int i = 0; i < newOrder.Count; i++)
            {
                var entity = newOrder[i];
                if (entity == null || !existing.Contains(entity) || !seen.Add(entity))
                    return false;
            }

            bool changed = false;
            // Items are compared by reference; an unchanged order returns false and raises no
            // reset.
            for (int i = 0; i < newOrder.Count; i++)
            {
                if (!ReferenceEquals(EntityList[i], newOrder[i]))
                {
                    changed = true;
                    break;
                }
            }
            if (!changed)
                return false;

            // The existing list object is refilled rather than replaced, so the PreparedEntityList
            // reference stays valid.
            EntityList.Clear();
            EntityList.AddRange(newOrder);
            RaiseCollectionReset();
            return true;
        }

        public override void Remove()
        {
            // Each child is removed before the list is cleared and before the container's own
            // removal.
            EntityList.ForEach(e => e.Remove());
            EntityList.Clear();
            _Membership = null;
            InvalidateMembership();
            base.Remove();
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Enumerates the live list, so adding or removing while iterating makes List<T> throw.
            return EntityList.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return EntityList.GetEnumerator();
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        protected void RaiseCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            CollectionChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Besides notifying, this clears the membership cache, so any caller that rebuilt the list
        /// gets fresh lookups.
        /// </summary>
        public void RaiseCollectionReset()
        {
            _Membership = null;
            InvalidateMembership();
            RaiseCollectionChanged(
                new NotifyCollectionChangedEventArgs(
                    NotifyCollectionChangedAction.Reset));
        }
    }
}
