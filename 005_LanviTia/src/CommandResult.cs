namespace LanviTia;

/// <summary>Captured result of one command invocation.</summary>
public sealed record CommandResult(int ExitCode, string Output, string Error);
