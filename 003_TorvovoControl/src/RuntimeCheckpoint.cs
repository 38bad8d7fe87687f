/*
 * Bundles a revision number with a run intent and a launch plan, compared by value.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Torvovo.Control;

public sealed record RuntimeCheckpoint(long Revision, RunIntent Intent, LaunchPlan Launch);
