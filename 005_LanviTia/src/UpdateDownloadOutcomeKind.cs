namespace LanviTia;

internal enum UpdateDownloadOutcomeKind { Unavailable, Downloaded, RetryAfter }
