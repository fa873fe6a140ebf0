/*
 * Pairs the snapshots before and after an operation for undo and redo.
 */
namespace LandeNo.Pdf.Domain;

public sealed record OperationApplyResult(
    DocumentSnapshot Before,
    DocumentSnapshot After,
    DocumentOperation Operation
);
