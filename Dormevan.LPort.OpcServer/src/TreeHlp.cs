/*
 * Provides a lazy breadth-first enumeration over a forest given its roots and a function that
 * returns an element's children.
 */
using System.Collections.Generic;
using TorteBex.Library;

namespace Dormevan.LPort.OpcServer
{
    static class TreeHlp
    {
        // =========================
        // Обходит дерево в ширину
        // =========================
        public static IEnumerable<T> EnumerateTree<T>(this IEnumerable<T> roots, Getter<IEnumerable<T>, T> childrenGetter)
        {
            var queue = new Queue<T>(roots);
            while (queue.Count > 0)
            {
                T element = queue.Dequeue();
                yield return element;
                // An element's children are requested and queued only after the element itself has
                // been yielded, so every element of one level comes out before any element of the
                // next.
                foreach (T child in childrenGetter(element))
                    queue.Enqueue(child);
            }
        }
    }
}
