/*
 * Pairs a run intent with a revision number (zero by default) and an optional launch plan.
 */
using System.Text.Json;
using Torvovo.Control;
using Torvovo.ControlProtocol;

internal sealed record IntentState(RunIntent Intent, long Revision = 0, LaunchPlan? Launch = null)
{
}
