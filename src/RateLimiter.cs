using System;
using System.Collections.Generic;

namespace PeldeBex.Heimdall
{
    /// <summary>
    /// A per-key token bucket. Kept free of Unity so the tests can drive it with plain
    /// numbers.
    /// </summary>
    internal sealed class RateLimiter
    {
        /// <summary>
        /// How many keys to hold before forgetting the quiet ones. Forgetting a quiet key
        /// only means its next request refills from full, which is the same as any request
        /// arriving after a pause, so nothing is let through that was not let through before.
        /// </summary>
        public const int MaxKeys = 256;

        private readonly Dictionary<long, Bucket> _buckets = new Dictionary<long, Bucket>();
        private readonly double _capacity;
        private readonly double _perSecond;

        public RateLimiter(double capacity, double perSecond)
        {
            // Each take needs a whole token, so a capacity under 1 would never let a request
            // through.
            if (capacity < 1)
            {
                throw new ArgumentOutOfRangeException("capacity");
            }
            if (perSecond <= 0)
            {
                // A rate of zero or below would never refill a bucket.
                throw new ArgumentOutOfRangeException("perSecond");
            }
            _capacity = capacity;
            _perSecond = perSecond;
        }

        public int Count { get { return _buckets.Count; } }

        /// <summary>Returns false when the key is over its rate.</summary>
        public bool TryTake(long key, double now)
        {
            Bucket b;
            if (!_buckets.TryGetValue(key, out b))
            {
                // Pruning happens only when a new key arrives at the cap, never on a known key.
                if (_buckets.Count >= MaxKeys)
                {
                    Prune(now);
                }
                // A new key starts full, so its first request always passes.
                b = new Bucket { Tokens = _capacity, At = now };
                _buckets[key] = b;
            }

            var elapsed = now - b.At;
            // No elapsed time, or a clock that went back, adds nothing and leaves At unchanged.
            if (elapsed > 0)
            {
                // With capacity 1 and rate 1, a bucket emptied at t = 10 holds 0.6 at t = 10.6 and
                // is refused, then holds 1 at t = 11 and passes.
                b.Tokens = Math.Min(_capacity, b.Tokens + elapsed * _perSecond);
                b.At = now;
            }

            if (b.Tokens < 1)
            {
                return false;
            }

            b.Tokens -= 1;
            return true;
        }

        /// <summary>A disconnecting client gives its tokens back.</summary>
        public void Forget(long key)
        {
            _buckets.Remove(key);
        }

        private void Prune(double now)
        {
            var quiet = new List<long>();
            foreach (var pair in _buckets)
            {
                var b = pair.Value;
                // A bucket that would have refilled to full is out of date and unobservable.
                if (b.Tokens + (now - b.At) * _perSecond >= _capacity)
                {
                    quiet.Add(pair.Key);
                }
            }

            foreach (var k in quiet) { _buckets.Remove(k); }

            // If the cap is still hit, forget them all: that only resets the count, and they
            // are rate-limited again on their next request.
            if (_buckets.Count >= MaxKeys)
            {
                // Reached only when no quiet bucket could be dropped.
                _buckets.Clear();
            }
        }

        private sealed class Bucket
        {
            public double Tokens;
            public double At;
        }
    }
}
