/*
 * Pairs a revision number with a list of GpuOcSetting changes.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using Task = System.Threading.Tasks.Task;

namespace LanviTia;

/// <summary>
/// Record equality compares Changes by list reference, not by the items it holds.
/// </summary>
public sealed record DeferredManualOcEdit(long Revision, List<GpuOcSetting> Changes);
