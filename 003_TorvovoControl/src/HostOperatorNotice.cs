/*
 * One operator notice for a command: optional preset, text, read flag and time.
 */
using System;

namespace Torvovo.Control;

public sealed record HostOperatorNotice(string CommandId, string? Preset, string Text, bool Read, DateTimeOffset At);
