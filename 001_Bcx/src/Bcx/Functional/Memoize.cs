/*
 * Holds one concurrent dictionary for each closed pair of parameter and result types, shared
 * across the whole process.
 */
using System.Collections.Concurrent;

namespace Quanotra.Functional
{
    internal static class MemoizeCache<TParam, TResult>
    {
        public static readonly ConcurrentDictionary<TParam, TResult> Cache = new ConcurrentDictionary<TParam, TResult>();
    }
}
