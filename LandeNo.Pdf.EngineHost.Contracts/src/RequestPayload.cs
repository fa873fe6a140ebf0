/*
 * Immutable request and result records come in pairs, one pair per operation: text, search,
 * bookmarks and validation. The first three requests identify a document by token, while
 * validation takes a file path and a Base64-encoded password.
 */
using System;
using System.Text.Json.Serialization;
using LandeNo.Pdf.EngineHost.Contracts;

namespace LandeNo.Pdf.EngineHost.Contracts;

public sealed record TextPayload(Guid DocumentToken, int PageIndex);
public sealed record TextResultPayload(string Text);

public sealed record SearchPayload(Guid DocumentToken, string Text, bool MatchCase, bool WholeWord);
public sealed record SearchResultItemPayload(int PageIndex, int Start, int Length, string ContextPreview);
public sealed record SearchResultPayload(SearchResultItemPayload[] Hits);

public sealed record BookmarkPayload(Guid DocumentToken);
/// <summary>
/// Children holds more of the same record, so bookmarks form a tree that can nest to any depth.
/// </summary>
public sealed record BookmarkItemPayload(string Title, int? PageIndex, BookmarkItemPayload[] Children);
public sealed record BookmarkResultPayload(BookmarkItemPayload[] Items);

public sealed record ValidatePayload(string Path, string PasswordBase64);
public sealed record ValidateResultPayload(bool IsValid, string[] Findings);
