namespace LanviTia;

public partial class MainWindow
{
    /// <summary>A miner line for the kernel-fault watch: a relaunch ends the run, a fault line marks it.</summary>
    private void HandleKfTransition(KernelRunTransition transition)
    {
        if (string.IsNullOrWhiteSpace(transition.Line)) return;
        NoteKernelFaultOutput(transition.Line, transition.CatalogCode);
    }
}
