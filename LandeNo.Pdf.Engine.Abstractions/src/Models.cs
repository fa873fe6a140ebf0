/*
 * Value records passed to and from the engines; record equality compares list members by
 * reference, not by contents.
 */
namespace LandeNo.Pdf.Engine.Abstractions;

public sealed record SearchQuery(string Text, bool MatchCase, bool WholeWord);
public sealed record SearchHit(int PageIndex, int Start, int Length, string ContextPreview);
public sealed record BookmarkNode(string Title, int? PageIndex, IReadOnlyList<BookmarkNode> Children);
public sealed record StructureValidation(bool IsValid, IReadOnlyList<string> Findings);
/// <summary>
/// Both lists default to null when omitted.
/// </summary>
public sealed record BuildCopyRequest(
    string SourcePath,
    ReadOnlyMemory<byte>? PasswordUtf8,
    string OutputStagingPath,
    ResourceBudget Budget,
    IReadOnlyList<int>? SourcePageIndices = null,
    IReadOnlyList<int>? PageRotationsQuarterTurns = null);
/// <summary>
/// Length and Sha256 describe the file written at StagingPath.
/// </summary>
public sealed record OutputArtifact(string StagingPath, long Length, string Sha256);
