/*
 * Holds a request budget as a current count and a maximum, taken either as two integers or from a
 * "current/max" string, and records when it was created. IsLimitReached reports a limit while a
 * deadline set by RetryAfter is still ahead. Otherwise it reports a limit only when the count is
 * within one of the maximum and the snapshot is younger than RateDelayMiliseconds.
 */
using System;

namespace Shopify.Client.Types
{
  class RateLimit
    {
        public static int RateDelayMiliseconds = 1000;
        DateTime ts;
        public int current_rate { get; set; }
        public int max_rate { get; set; }
        public DateTime? retry_after;
        public RateLimit(int current_rate, int max_rate)
        {
            this.current_rate = current_rate;
            this.max_rate = max_rate;
            this.ts = DateTime.Now;
            this.retry_after = DateTime.MinValue;
        }

        public RateLimit(string header)
        {
            // For example, "39/40" gives a current_rate of 39 and a max_rate of 40; a string with
            // no slash, or with a non-numeric part, throws.
            string[] vals = header.Split('/');
            this.current_rate = Int32.Parse(vals[0]);
            this.max_rate = Int32.Parse(vals[1]);
            this.ts = DateTime.Now;
            this.retry_after = null;
        }

        public bool IsLimitReached()
        {
            // A null retry_after compares false, and so does DateTime.MinValue, so both cases fall
            // through to the rate check.
            if (this.retry_after > DateTime.Now)
            {
                return true;
            }
            var dif = DateTime.Now - this.ts;
            // With 39/40, 39 >= 39 holds, so this returns true for 1000 ms after construction; a
            // max_rate of 0 never counts as reached.
            if (this.current_rate >= this.max_rate - 1 && this.max_rate > 0 && dif.TotalMilliseconds < RateDelayMiliseconds)
                return true;
            else
                return false;
        }

        public void RetryAfter(decimal seconds)
        {
            this.retry_after = DateTime.Now.AddSeconds((double)seconds);
        }

    }
}
