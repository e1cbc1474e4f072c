namespace Quanotra
{
    // Avoid using System.Func<T> because it comes from a namespace that is way to often in use to require using.
    // Also more concise anyway.

    public static class Funcs
    {
        /// <summary>
        /// Each overload ignores its arguments, so it fits as a method group wherever a constant
        /// predicate of that arity is needed.
        /// </summary>
        public static bool True() => true;
        public static bool True<T1>(T1 p1) => true;
        public static bool True<T1, T2>(T1 p1, T2 p2) => true;

        public static bool False() => false;
        public static bool False<T1>(T1 p1) => false;
        public static bool False<T1, T2>(T1 p1, T2 p2) => false;
    }
}
