using System.Text;

namespace LanviTia;

/// <summary>
/// The recent output of the fault heartbeat helper, kept for the report written when the helper
/// exits. Output events arrive on pool threads, so every access takes the lock. Only the newest
/// lines are kept, up to MaxLines lines and MaxChars characters.
/// </summary>
internal sealed class FaultTransportOutput
{
    private const int MaxLines = 40;
    private const int MaxChars = 16 * 1024;
    private readonly Queue<string> _lines = new();
    private int _chars;

    internal void Append(string stream, string line)
    {
        var entry = stream + ": " + line;
        lock (_lines)
        {
            _lines.Enqueue(entry);
            _chars += entry.Length;
            while (_lines.Count > MaxLines || (_chars > MaxChars && _lines.Count > 1))
                _chars -= _lines.Dequeue().Length;
        }
    }

    /// <summary>The kept lines, oldest first, one per line.</summary>
    internal string Snapshot()
    {
        lock (_lines)
        {
            var text = new StringBuilder();
            foreach (var line in _lines) text.Append(line).Append('\n');
            return text.ToString().TrimEnd('\n');
        }
    }
}
