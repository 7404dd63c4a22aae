// Stand-in for the exploration engine's collections (Microsoft.ExtendedReflection.Collections):
// thin wrappers over the BCL's. Enumerating one walks a snapshot, so callers may change it while
// they walk it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.ExtendedReflection.Collections
{
    public struct SafeKeyValuePair<TKey, TValue>
    {
        public SafeKeyValuePair(TKey key, TValue value) { Key = key; Value = value; }
        public TKey Key { get; }
        public TValue Value { get; }
    }

    public interface IFiniteSet<T> : IEnumerable<T>
    {
        int Count { get; }
    }

    public interface IFiniteMap<TKey, TValue> : IEnumerable<SafeKeyValuePair<TKey, TValue>>
    {
        bool TryGetValue(TKey key, out TValue value);
        IFiniteSet<TKey> Keys { get; }
        IEnumerable<TValue> Values { get; }
    }

    public class SafeSet<T> : IFiniteSet<T>
    {
        private readonly HashSet<T> items;

        public SafeSet() { items = new HashSet<T>(); }
        public SafeSet(IEnumerable<T> items) { this.items = new HashSet<T>(items); }

        public int Count { get { return items.Count; } }
        public bool Add(T item) { return items.Add(item); }
        public bool Remove(T item) { return items.Remove(item); }
        public bool Contains(T item) { return items.Contains(item); }

        /// <summary>The items in an order shuffled by the given generator.</summary>
        public IEnumerable<T> GetPermutation(Random random)
        {
            var list = items.ToList();
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                T t = list[i]; list[i] = list[j]; list[j] = t;
            }
            return list;
        }

        public IEnumerator<T> GetEnumerator() { return items.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SafeDictionary<TKey, TValue> : IFiniteMap<TKey, TValue>
    {
        private readonly IDictionary<TKey, TValue> items;

        public SafeDictionary() : this(new Dictionary<TKey, TValue>()) { }
        protected SafeDictionary(IDictionary<TKey, TValue> items) { this.items = items; }

        public int Count { get { return items.Count; } }
        public TValue this[TKey key] { get { return items[key]; } set { items[key] = value; } }
        public void Add(TKey key, TValue value) { items.Add(key, value); }
        public bool Remove(TKey key) { return items.Remove(key); }
        public bool ContainsKey(TKey key) { return items.ContainsKey(key); }
        public bool TryGetValue(TKey key, out TValue value) { return items.TryGetValue(key, out value); }
        public IFiniteSet<TKey> Keys { get { return new SafeSet<TKey>(items.Keys); } }
        public IEnumerable<TValue> Values { get { return items.Values.ToList(); } }

        public IEnumerator<SafeKeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return items.Select(kv => new SafeKeyValuePair<TKey, TValue>(kv.Key, kv.Value)).ToList().GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SafeIntDictionary<TValue> : SafeDictionary<int, TValue> { }

    public class SafeEquatableDictionary<TKey, TValue> : SafeDictionary<TKey, TValue> where TKey : IEquatable<TKey> { }

    /// <summary>Enumerates in ascending key order.</summary>
    public class SafeSortedDictionary<TKey, TValue> : SafeDictionary<TKey, TValue>
    {
        public SafeSortedDictionary() : base(new SortedDictionary<TKey, TValue>()) { }
    }

    public static class Set
    {
        public static IFiniteSet<T> Empty<T>() { return new SafeSet<T>(); }
    }

    public static class Map
    {
        public static IFiniteMap<TKey, TValue> Empty<TKey, TValue>() { return new SafeDictionary<TKey, TValue>(); }
        public static IEnumerable<TKey> GetKeys<TKey, TValue>(IFiniteMap<TKey, TValue> map) { return map.Keys; }
    }

    public static class FiniteCollectionExtensions
    {
        public static T FirstOrDefault<T>(this IFiniteSet<T> set)
        {
            foreach (T item in set)
                return item;
            return default(T);
        }

        public static IEnumerable<TValue> GetValues<TKey, TValue>(this IFiniteMap<TKey, TValue> map)
        {
            return map.Values;
        }
    }
}
