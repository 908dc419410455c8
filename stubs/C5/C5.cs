// Stands in for the C5 generic collections library: only the members the service calls, each
// handed on to the BCL's SortedSet, SortedDictionary and Dictionary.
using System.Collections;
using System.Collections.Generic;

namespace C5
{
	public struct KeyValuePair<K, V>
	{
		public K Key;
		public V Value;

		public KeyValuePair(K key, V value)
		{
			Key = key;
			Value = value;
		}
	}

	/// <summary>
	/// A sorted set; items the comparer calls equal are one item.
	/// </summary>
	public class TreeSet<T>
	{
		private SortedSet<T> _set;

		public TreeSet(IComparer<T> comparer)
		{
			_set = new SortedSet<T>(comparer);
		}

		public int Count { get { return _set.Count; } }

		public bool Add(T item) { return _set.Add(item); }

		public bool Remove(T item) { return _set.Remove(item); }

		public T FindMin() { return _set.Min; }

		public T DeleteMin()
		{
			T min = FindMin();
			_set.Remove(min);
			return min;
		}
	}

	public class HashDictionary<K, V> : IEnumerable<KeyValuePair<K, V>>
	{
		private Dictionary<K, V> _dictionary = new Dictionary<K, V>();

		public IEnumerable<V> Values { get { return _dictionary.Values; } }

		public void Add(K key, V value) { _dictionary.Add(key, value); }

		public bool Remove(K key) { return _dictionary.Remove(key); }

		public bool Find(ref K key, out V value) { return _dictionary.TryGetValue(key, out value); }

		public IEnumerator<KeyValuePair<K, V>> GetEnumerator()
		{
			foreach (var pair in _dictionary)
				yield return new KeyValuePair<K, V>(pair.Key, pair.Value);
		}

		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}

	/// <summary>
	/// A dictionary enumerated in key order.
	/// </summary>
	public class TreeDictionary<K, V> : IEnumerable<KeyValuePair<K, V>>
	{
		private SortedDictionary<K, V> _dictionary = new SortedDictionary<K, V>();

		public V this[K key]
		{
			get { return _dictionary[key]; }
			set { _dictionary[key] = value; }
		}

		public int Count { get { return _dictionary.Count; } }

		public bool Contains(K key) { return _dictionary.ContainsKey(key); }

		/// <summary>
		/// The entry with the greatest key strictly less than the given key.
		/// </summary>
		public bool TryPredecessor(K key, out KeyValuePair<K, V> result)
		{
			result = default(KeyValuePair<K, V>);
			bool found = false;
			foreach (var pair in _dictionary)
			{
				if (_dictionary.Comparer.Compare(pair.Key, key) >= 0)
					break;
				result = new KeyValuePair<K, V>(pair.Key, pair.Value);
				found = true;
			}
			return found;
		}

		/// <summary>
		/// The entry with the least key strictly greater than the given key.
		/// </summary>
		public bool TrySuccessor(K key, out KeyValuePair<K, V> result)
		{
			foreach (var pair in _dictionary)
			{
				if (_dictionary.Comparer.Compare(pair.Key, key) > 0)
				{
					result = new KeyValuePair<K, V>(pair.Key, pair.Value);
					return true;
				}
			}
			result = default(KeyValuePair<K, V>);
			return false;
		}

		public IEnumerator<KeyValuePair<K, V>> GetEnumerator()
		{
			foreach (var pair in _dictionary)
				yield return new KeyValuePair<K, V>(pair.Key, pair.Value);
		}

		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}
}
