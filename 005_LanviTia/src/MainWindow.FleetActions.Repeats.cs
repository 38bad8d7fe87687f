using System.Windows.Controls;

namespace LanviTia;

// Repeats of members kept in another built file; moved here unchanged from MainWindow.FleetActions.cs. Not compiled.
public partial class MainWindow
{
    private sealed partial class FleetActions
    {

        /// <summary>Exact live snapshot used to seat and roll back a miner-config transaction.</summary>
        private sealed record SelectionSnapshot(string Coin, string Family, string Pool, string Miner,
            string Version, string Wallet, bool? WalletLocked, Settings Settings,
            Dictionary<string, string> Wallets, bool WasStarting);
    }
}
