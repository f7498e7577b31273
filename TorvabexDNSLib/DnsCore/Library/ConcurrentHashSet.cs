using System.Collections;
using System.Collections.Concurrent;

namespace Torvabex.DNS.Lib.DnsCore.Library
{
    /// <summary>A thread-safe hash set.</summary>
    public class ConcurrentHashSet<T> : IEnumerable<T>
    {
        private readonly ConcurrentDictionary<T, byte> _items;

        public ConcurrentHashSet()
        {
            _items = new ConcurrentDictionary<T, byte>();
        }

        public ConcurrentHashSet(int capacity)
        {
            _items = new ConcurrentDictionary<T, byte>(Environment.ProcessorCount, capacity);
        }

        public bool Add(T item) => _items.TryAdd(item, 0);

        public bool Contains(T item) => _items.ContainsKey(item);

        public bool Remove(T item) => _items.TryRemove(item, out _);

        public void Clear() => _items.Clear();

        public IEnumerator<T> GetEnumerator() => _items.Keys.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
