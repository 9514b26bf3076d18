/*
 * Internal lookup contract: key groups are enumerable, with a key check, group count and per-key
 * elements.
 */
using System.Collections.Generic;
using System.Linq;

namespace System.Linq
{
    interface ILookup<TKey, TElement> : IEnumerable<IGrouping<TKey, TElement>>
	{
		bool Contains(TKey key);
		int Count { get; }
		IEnumerable<TElement> this[TKey key] { get; }
	}
}
