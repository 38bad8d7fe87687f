namespace LanviTia
{
    // The running ledger of kernel watchdog relaunches seen in the miner output: each relaunch
    // is counted, and filed as a wedge restart, as explained by a recent non-OC kernel exit,
    // or as neither.
    public sealed class KernelRelaunchLedger
    {
        public const int ExplainedExitWindowLines = 50;

        bool _wedgePending;      // a wedge-restart line is waiting for its relaunch
        int _explainedLinesLeft; // lines left in which a relaunch still counts as explained
        public int All { get; private set; }
        public int Wedge { get; private set; }
        public int Explained { get; private set; }
        /// <summary>
        /// Wedge restarts are not subtracted here, so they also count as OC-suspect.
        /// </summary>
        public int OcSuspect => All - Explained;
        public int NonWedge => All - Wedge - Explained;

        public void Note(string line)
        {
            // The wedge flag survives any number of unrelated lines and is cleared only by the
            // next relaunch, which it claims as a wedge restart.
            if (OcTrialPolicy.IsWedgeRestartLine(line)) { _wedgePending = true; return; }
            if (OcTrialPolicy.IsNonOcKernelExitLine(line)) { _explainedLinesLeft = ExplainedExitWindowLines; return; }
            if (!OcTrialPolicy.IsKernelRelaunchLine(line))
            {
                // The explained window shrinks only on lines that are neither exits nor
                // relaunches. A new non-OC exit resets it to the full 50.
                if (_explainedLinesLeft > 0) _explainedLinesLeft--;
                return;
            }
            All++;
            if (_wedgePending) { Wedge++; _wedgePending = false; }
            else if (_explainedLinesLeft > 0) Explained++;
            // Any relaunch closes the window, so one non-OC exit explains at most one relaunch.
            _explainedLinesLeft = 0;
        }
    }
}
