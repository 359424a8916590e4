using System;

namespace DalsaNia
{
    // Framework-free countdown state. The caller decides when to commit; this
    // class only makes the countdown one-shot and counts it down from elapsed
    // seconds.
    public sealed class DepartureGate
    {
        public bool Committed { get; private set; }
        public double Remaining { get; private set; }

        public bool TryCommit(double seconds)
        {
            if (Committed) return false;
            Committed = true;
            // A negative duration commits with 0 remaining.
            Remaining = Math.Max(0.0, seconds);
            return true;
        }

        /// <summary>
        /// A negative elapsed value is ignored, so Remaining never grows.
        /// </summary>
        public void Tick(double seconds) => Remaining = Math.Max(0.0, Remaining - Math.Max(0.0, seconds));
        public void Reset() { Committed = false; Remaining = 0; }
    }
}
