/*
 * Small extension helpers. They add a sequence of a derived type to a collection of its base type,
 * call a getter only when the target is non-null, and run a getter or action while holding a lock
 * on a Monitor instance.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using TorteBex.Library;

namespace Dormevan.Opc.Ua {
  [ToLibrary("TorteBex.Library")]
  static class ListHlp {
    public static void AddRange<T, TBase>(
      this ICollection<TBase> collection,
      IEnumerable<T> elements) where T: TBase {
      foreach(var element in elements) {
        collection.Add(element);
      }
    }
  }

  [ToLibrary("TorteBex.Library")]
  static class Hlp {
    public static TResult SafeGet<T, TResult>(this T obj, Func<T, TResult> getter) {
      // Returns default(TResult) for a null target without calling the getter.
      return (obj == null) ? default(TResult) : getter(obj);
    }

    public static TResult LockedGet<TResult>(this Monitor monitor, Func<TResult> getter) {
      lock(monitor) {
        return getter();
      }
    }

    public static void LockedInvoke(this Monitor monitor, Action action) {
      lock(monitor) {
        action();
      }
    }
  }

  [ToLibrary("TorteBex.Library")]
  class Monitor{
    /// <summary>
    /// Has no members, serving only as the object that LockedGet and LockedInvoke lock on.
    /// </summary>
    public Monitor() {}
  }
}
