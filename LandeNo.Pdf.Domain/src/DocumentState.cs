namespace LandeNo.Pdf.Domain;

/// <summary>
/// One open document: its current snapshot, where it stands in its lifecycle and which revision was
/// last saved.
/// </summary>
public sealed record DocumentState(
    DocumentId Id,
    DocumentLifecycle Lifecycle,
    DocumentSnapshot Current,
    DocumentRevision SavedRevision,
    SaveTarget? SaveTarget,
    RecoveryIdentity RecoveryIdentity)
{
    public bool IsDirty => Current.Revision != SavedRevision;
}
