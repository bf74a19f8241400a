/*
 * Holds at most one value under a lock: a caller reads Generation before fetching, passes it to
 * Store, and Invalidate raises the generation so a fetch started earlier cannot refill the cleared
 * slot.
 */
using System;


namespace SytaRa.Licensing
{
    /// <summary>
    /// One-slot age/generation cache for a signed-in <see cref="AccountView"/>.
    /// </summary>
    public sealed class AccountViewCache<T> where T : class {
        private readonly object gate = new object();
        private readonly TimeSpan maxAge;
        private readonly Func<DateTime> clock;
        private T? cached;
        private DateTime storedAtUtc;
        private int generation;

        public AccountViewCache(TimeSpan maxAge, Func<DateTime>? clock = null) {
            this.maxAge = maxAge;
            this.clock = clock ?? (() => DateTime.UtcNow);
        }

        public int Generation {
            get { lock (gate) return generation; }
        }

        public T? Recent() {
            lock (gate) {
                if (this.cached is null) {
                    return null;
                }
                // A negative age, from a clock that moved backwards, counts as expired just like
                // one past maxAge.
                var age = clock() - storedAtUtc;
                return age >= TimeSpan.Zero && age <= maxAge
                    ? this.cached
                    : null;
            }
        }

        public void Store(T view, int generation) {
            lock (gate) {
                // For example, a fetch that read generation 3 is dropped if Invalidate has since
                // raised it to 4.
                if (generation != this.generation) {
                    return;
                }
                this.cached = view;
                storedAtUtc = clock();
            }
        }

        public void Invalidate() {
            lock (gate) {
                generation++;
                cached = null;
            }
        }
    }
}
