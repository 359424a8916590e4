namespace DalsaNia
{
    // One wall-clock income tick. The clock advances by real elapsed duration
    // and fires once per full second of continuous eligibility.
    public sealed class IncomeClock
    {
        private double elapsed;

        public bool Step(bool eligible, double deltaSeconds)
        {
            // Any ineligible step resets progress, so the second must be continuous.
            if (!eligible) { elapsed = 0; return false; }
            if (deltaSeconds <= 0 || double.IsNaN(deltaSeconds) || double.IsInfinity(deltaSeconds)) return false;
            elapsed += deltaSeconds;
            // The tolerance absorbs float drift, so 0.5 + 0.4999995 fires. Any excess past one
            // second is discarded, not carried over.
            if (elapsed + 0.000001 < 1) return false;
            elapsed = 0;
            return true;
        }
    }
}
