/*
 * Provides Open CASCADE identity lookups over shape collections: membership by IsSame, membership
 * by IsPartner, and first index by IsSame. A null query matches a null entry instead of calling a
 * method on null. Every lookup scans in order and stops at the first match.
 */
using System.Collections.Generic;
using TELVIBEX.Occt;

namespace TELVIBEX.Core
{
    /// <summary>
    /// ListExt
    /// </summary>
    public static class ListExtensions
    {
        /// <summary>
        /// Check <see cref="TopoDS_Shape"/> is ContainSame
        /// </summary>
        public static bool ContainsSame<T>(this IEnumerable<T> list, TopoDS_Shape shape)
            where T : TopoDS_Shape
        {
            // A null query has no instance to call IsSame on, so it only looks for a null element
            // in the list.
            if (shape == null)
            {
                foreach (var item in list)
                {
                    if (item == null) return true;
                }
                return false;
            }
            foreach (var item in list)
            {
                // IsSame is true when both shapes share the same underlying TShape and Location,
                // whatever their orientation.
                if (shape.IsSame(item)) return true;
            }
            return false;
        }

        /// <summary>
        /// Determines whether the specified collection contains an element partnered with the given shape.
        /// </summary>
        public static bool ContainsPartner<T>(this IEnumerable<T> list, TopoDS_Shape shape)
            where T : TopoDS_Shape
        {
            if (shape == null)
            {
                foreach (var item in list)
                {
                    if (item == null) return true;
                }
                return false;
            }

            foreach (var item in list)
            {
                // IsPartner is looser than IsSame: only the underlying TShape must match, so the
                // same geometry at a different location still counts.
                if (shape.IsPartner(item)) return true;
            }
            return false;
        }

        /// <summary>
        /// Check <see cref="TopoDS_Shape"/> IndexOf Same
        /// </summary>
        public static int IndexOfSame<T>(this IList<T> list, TopoDS_Shape item)
            where T : TopoDS_Shape
        {
            // The count is read once and indexes are returned zero-based. A miss returns -1, and
            // with duplicates the lowest matching index wins.
            int count = list.Count;
            if (item == null)
            {
                for (int i = 0; i < count; i++)
                {
                    if (list[i] == null) return i;
                }
                return -1;
            }
            for (int i = 0; i < count; i++)
            {
                if (item.IsSame(list[i])) return i;
            }
            return -1;
        }
    }
}
