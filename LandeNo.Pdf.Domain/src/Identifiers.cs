namespace LandeNo.Pdf.Domain;

public readonly record struct DocumentId(Guid Value)
{
    public static DocumentId New() => new(Guid.NewGuid());
}

public readonly record struct PageId(Guid Value)
{
    public static PageId New() => new(Guid.NewGuid());
}

public readonly record struct SourceAssetId(Guid Value)
{
    public static SourceAssetId New() => new(Guid.NewGuid());
}

public readonly record struct OperationId(Guid Value)
{
    public static OperationId New() => new(Guid.NewGuid());
}

public readonly record struct RecoveryIdentity(Guid Value)
{
    public static RecoveryIdentity New() => new(Guid.NewGuid());
}

/// <summary>
/// Counts snapshots of one document; every applied operation moves it one step on.
/// </summary>
public readonly record struct DocumentRevision(long Value)
{
    public DocumentRevision Next() => new(Value + 1);
}
