/*
 * Lazily projects each source element through a selector and yields only the non-null results.
 * Each GetEnumerator call opens a new source enumerator, so the selector runs again for every
 * element on each enumeration, and disposing the outer enumerator disposes the source one.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace W3
{
    internal sealed class SelectNotNullEnumerable<TSource, TResult> : IEnumerable<TResult> where TResult : class
    {
        private readonly IEnumerable<TSource> source;
        private readonly Func<TSource, TResult> selector;

        public SelectNotNullEnumerable(IEnumerable<TSource> source, Func<TSource, TResult> selectPredicate)
        {
            this.source = source;
            selector = selectPredicate;
        }

        public IEnumerator<TResult> GetEnumerator()
        {
            return new Enumerator(source.GetEnumerator(), selector);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal class Enumerator : IEnumerator<TResult>
        {
            private readonly IEnumerator<TSource> source;
            private readonly Func<TSource, TResult> selector;
            private TResult current;

            public Enumerator(IEnumerator<TSource> source, Func<TSource, TResult> selectPredicate)
            {
                this.source = source;
                selector = selectPredicate;
            }

            public void Dispose()
            {
                source.Dispose();
            }

            /// <summary>
            /// Keeps pulling source elements until the selector returns non-null; when the source
            /// ends, Current is set back to null and false is returned. Example: source 1, 2, 3
            /// with a selector returning null for 2 yields the results for 1 and 3.
            /// </summary>
            public bool MoveNext()
            {
                var enumerator = source; Func<TSource, TResult> select = selector;

                while (enumerator.MoveNext())
                {
                    TResult item = select(enumerator.Current);
                    if (item != null)
                    {
                        Current = item;
                        return true;
                    }
                }

                Current = default;
                return false;
            }

            /// <summary>
            /// Depends on the source enumerator supporting Reset; enumerators produced by iterator
            /// methods throw NotSupportedException there.
            /// </summary>
            public void Reset()
            {
                Current = default;
                source.Reset();
            }

            public TResult Current
            {
                get => current;
                private set => current = value;
            }

            object IEnumerator.Current => Current;
        }
    }
}
