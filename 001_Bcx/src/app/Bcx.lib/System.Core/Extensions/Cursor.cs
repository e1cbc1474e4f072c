/*
 * Wraps an enumerator so callers can check AtEnd before reading Current. The constructor and Reset
 * both move to the first element, and each MoveNext updates AtEnd from its result. GetCursor
 * builds a cursor over any sequence.
 */
using System.Collections;
using System.Collections.Generic;

namespace Quanotra
{
    public class Cursor<T> : ICursor<T>
    {
        readonly IEnumerator<T> inner;

        public Cursor(IEnumerator<T> inner)
        {
            this.inner = inner;
            // Advancing now means that a cursor over an empty sequence starts AtEnd. Otherwise
            // Current is valid without calling MoveNext first.
            this.AtEnd = !this.inner.MoveNext ();
        }

        public T Current => this.inner.Current;
        public bool AtEnd { get; private set; }

        #region IEnumerator<T> Members

        public bool MoveNext()
        {
            var moved = this.inner.MoveNext ();
            this.AtEnd = !moved;
            return moved;
        }

        public void Reset()
        {
            this.inner.Reset ();
            this.AtEnd = !this.inner.MoveNext ();
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            this.inner.Dispose ();
        }

        #endregion

        #region Standard Overrides

        public override string ToString() => this.inner.Current.ToString ();

        #endregion

        #region IEnumerator Members

        object IEnumerator.Current => this.inner.Current;

        #endregion
    }

    public static class ICursorExtensions
    {
        public static ICursor<T> GetCursor<T>(this IEnumerable<T> self)
        {
            return new Cursor<T> (self.GetEnumerator ());
        }
    }
}
