namespace GalreVik.Application.Common;

/// <summary>ملف نسخة احتياطية مكتشف في مجلد النسخ.</summary>
public sealed record BackupInfo(string FilePath, DateTime CreatedAt, long SizeBytes, bool Automatic,
    string? AppVersion, int Records);
