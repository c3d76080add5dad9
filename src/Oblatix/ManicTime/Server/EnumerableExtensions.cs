using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Oblatix.ManicTime.Server
{
  public static class EnumerableExtensions
  {
    /// <summary>
    /// Null counts as empty, so callers need no separate null check.
    /// </summary>
    public static bool IsNullOrEmpty<T>([NotNullWhen(false)] this IList<T> collection) => collection == null || collection.Count == 0;

    /// <summary>
    /// Removes each of the items from the list.
    /// </summary>
    public static void RemoveRange<T>(this List<T> list, IEnumerable<T> items)
    {
      foreach (T item in items)
        list.Remove(item);
    }
  }
}
