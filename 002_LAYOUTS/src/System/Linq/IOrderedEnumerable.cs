using System;
using System.Collections.Generic;
using System.Linq;

namespace System.Linq
{
    /// <summary>
    /// Internal contract for a sorted sequence that can add a further ordering key, ascending or
    /// descending.
    /// </summary>
    interface IOrderedEnumerable<TElement> : IEnumerable<TElement>
	{
		IOrderedEnumerable<TElement> CreateOrderedEnumerable<TKey>(
			Func<TElement, TKey> keySelector,
			IComparer<TKey> comparer,
			bool descending);
	}
}
