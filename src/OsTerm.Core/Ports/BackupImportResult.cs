namespace OsTerm.Core.Ports;

/// <summary>How a backup import ended. A wrong password reads as Corrupt.</summary>
public enum BackupImportResult
{
    Imported,
    Cancelled,
    Corrupt,
}
