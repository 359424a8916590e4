namespace DalsaNia
{
    // Pure one-run state. A started teleporter ends income for the current
    // stage until the gate is reset.
    public sealed class IncomeStageGate
    {
        private bool teleporterStarted;

        /// <summary>
        /// Sticky: a later false never clears a started teleporter, only Reset does.
        /// </summary>
        public void ObserveTeleporter(bool started) => teleporterStarted |= started;

        public bool AllowsIncome(bool purchasableLoot, bool longstandingSolitude)
            => !teleporterStarted && purchasableLoot && !longstandingSolitude;

        public void Reset() => teleporterStarted = false;
    }
}
