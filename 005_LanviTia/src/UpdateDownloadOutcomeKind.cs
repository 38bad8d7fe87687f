namespace LanviTia;

internal enum UpdateDownloadOutcomeKind { }
