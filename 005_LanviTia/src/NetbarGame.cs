/*
 * One game entry with init-only properties; defaults keep Name, Category and Exes non-null.
 */
using System;
using System.Collections.Generic;

namespace LanviTia;

public sealed class NetbarGame
{
    public bool DefaultChecked { get; init; }

    public bool Custom { get; init; }

    public string Name { get; init; } = "";

    public IReadOnlyList<string> Exes { get; init; } = Array.Empty<string>();

    public string Category { get; init; } = "";
}
