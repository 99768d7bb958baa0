/*
 * Wraps one entry of a Group2D as a tree node, recording its owning body, its index among siblings
 * and the index path from the top group down to it. Nested groups expose their children lazily as
 * new wrappers with longer paths. Two wrappers are equal when they wrap the same entry object.
 */
using System.Collections.Generic;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Core.Topology
{
    public class GroupChildItem
    {
        public Group2D.ChildEntry _Entry;
        
        public string Name { get; }
        
        public ShapeType ShapeType { get; }
        
        public Shape Shape => _Entry?.Shape;
        
        public EngravingConfig ShapeEngraving => (Shape as IEngravable)?.Engraving;

        public Body ParentBody { get; }
        
        public int ChildIndex { get; }

        public IReadOnlyList<int> SelectionPath { get; }

        public GroupChildItem(Group2D.ChildEntry entry, Body parentBody, int childIndex, IReadOnlyList<int> selectionPath = null)
        {
            _Entry = entry;
            // A child with no shape gets ShapeType.Line as its type.
            ShapeType = entry.Shape?.ShapeType ?? ShapeType.Line;
            Name = !string.IsNullOrEmpty(entry.Name) ? entry.Name : Body.GetChineseDisplayName(entry.Shape?.GetType().Name ?? "Shape2D");
            ParentBody = parentBody;
            ChildIndex = childIndex;
            // With no path given, the item counts as a top-level child, so its path is just
            // [childIndex].
            SelectionPath = selectionPath ?? new List<int> { childIndex };
        }
        
        public IEnumerable<object> Children
        {
            get
            {
                if (_Entry?.Shape is Group2D nestedGroup)
                {
                    for (int i = 0; i < nestedGroup.Children.Count; i++)
                    {
                        var childEntry = nestedGroup.Children[i];
                        if (childEntry.Shape != null)
                        {
                            // Copies the parent path so the parent's list is left unchanged, e.g.
                            // [2,0] with i = 3 gives [2,0,3]. Entries with no shape are skipped,
                            // but i still counts them.
                            var newPath = new List<int>(SelectionPath) { i };
                            yield return new GroupChildItem(childEntry, ParentBody, i, newPath);
                        }
                    }
                }
            }
        }
        
        public override bool Equals(object obj)
        {
            if (obj is not GroupChildItem other) return false;
            return ReferenceEquals(_Entry, other._Entry);
        }
        
        /// <summary>
        /// Hashes by object identity to stay consistent with the reference comparison in Equals.
        /// </summary>
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(_Entry);
    }
}
