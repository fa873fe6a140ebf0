/*
 * Reasons a domain rule rejected a request, carried by DomainInvariantException.
 */
namespace LandeNo.Pdf.Domain;

public enum DomainErrorCode
{
    RevisionConflict,
    DocumentMustContainPage,
    DuplicatePageId,
    UnknownPage,
    UnknownSourceAsset,
    SourcePageOutOfRange,
    InvalidTargetIndex,
    InvalidOperation,
    InvalidTransition
}
