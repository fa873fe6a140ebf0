/*
 * Drives the save-as, overwrite and split workflows against a test engine and committer inside a
 * per-test temp folder. The engine treats a PDF as the text "PDF n" with n pages: builds write the
 * count of selected page indices, validation checks the prefix and open parses the count back, so
 * page-count checks work without real PDFs. The committer moves or replaces staging files and
 * returns a SHA-256 receipt. It can be set to report weaker atomicity or to fail after a given
 * number of commits. After each run the tests check outputs, commit journal lines and that no
 * dot-named files remain.
 */
using System.Security.Cryptography;
using LandeNo.Pdf.Application.Abstractions;
using LandeNo.Pdf.Domain;
using LandeNo.Pdf.Engine.Abstractions;
using LandeNo.Pdf.Module.SafeSave;

namespace LandeNo.Pdf.Core.Tests;

/// <summary>
/// xUnit makes a new instance per test, so each test gets its own temp folder, engine and
/// committer, and Dispose removes the folder.
/// </summary>
public class SafeSaveTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly FakeEngine _engine = new();
    private readonly FakeCommitter _committer = new();

    /// <summary>
    /// The source holds three pages in the engine's text format.
    /// </summary>
    public SafeSaveTests() => File.WriteAllText(_dir.File("source.pdf"), "PDF 3");
    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// The engine serves as both validation engines. The journal defaults to journal/commits.jsonl,
    /// a subfolder, so Directory.GetFiles on the test folder never lists it.
    /// </summary>
    private SafeSaveService Service(string? journal = null) =>
        new(_engine, new EngineOutputValidationService(_engine, _engine), _committer, new FileSaveCommitJournal(journal ?? _dir.File("journal/commits.jsonl")));

    /// <summary>
    /// Selects source pages 0 and 2 with rotations 1 and 0, so a build writes "PDF 2" and the
    /// expected page count of 2 matches.
    /// </summary>
    private SafeSaveRequest Request(string target, bool overwrite = false, SignaturePresence signatures = SignaturePresence.None) =>
        new(_dir.File("source.pdf"), null, _dir.File(target), overwrite, 2, signatures, false, ResourceBudget.QpdfDefault, [0, 2], [1, 0]);

    /// <summary>
    /// Lists dot-named files in the test folder. Every test expects none after a save, so such
    /// files must be gone on both success and failure.
    /// </summary>
    private string[] Leftovers() => [.. Directory.GetFiles(_dir.Path, ".*")];

    [Fact]
    public async Task Save_as_builds_validates_commits_and_journals()
    {
        var result = await Service().SaveAsync(Request("out.pdf"), CancellationToken.None);
        Assert.True(result.IsSuccess);
        Assert.Equal("PDF 2", File.ReadAllText(_dir.File("out.pdf")));
        Assert.Equal(SaveCommitStatus.CommittedAndJournaled, result.Value.CommitStatus);
        // The trace must list the steps in this order: the temp file is flushed and revalidated
        // before the atomic replace, and the journal is written only after the target is verified.
        Assert.Equal([SaveStep.Prepare, SaveStep.WriteSameVolumeTemp, SaveStep.FlushToDisk, SaveStep.ReopenAndValidate, SaveStep.ReplaceAtomically, SaveStep.VerifyTarget, SaveStep.CommitJournal, SaveStep.Cleanup], result.Value.Trace.Select(t => t.Step));
        // The receipt's SHA-256 hex, computed by FakeCommitter from the committed file, must
        // appear in the journal.
        Assert.Contains(result.Value.Receipt.Sha256, File.ReadAllText(_dir.File("journal/commits.jsonl")));
        // Rotations reach the engine unchanged.
        Assert.Equal([1, 0], _engine.LastRotations);
        Assert.Empty(Leftovers());
    }

    [Fact]
    public async Task Overwrite_needs_an_atomic_location_and_keeps_no_backup()
    {
        File.WriteAllText(_dir.File("out.pdf"), "old");
        // A location that can only create files cannot replace one atomically, so the overwrite is
        // refused and the old content stays.
        _committer.Level = AtomicityLevel.SameVolumeCreateOnly;
        var refused = await Service().SaveAsync(Request("out.pdf", overwrite: true), CancellationToken.None);
        Assert.Equal(AppErrorCode.AtomicOverwriteUnsupported, refused.Error.Code);
        Assert.Equal("old", File.ReadAllText(_dir.File("out.pdf")));

        _committer.Level = AtomicityLevel.Atomic;
        // With full atomicity the same request succeeds and the new content replaces the old.
        Assert.True((await Service().SaveAsync(Request("out.pdf", overwrite: true), CancellationToken.None)).IsSuccess);
        Assert.Equal("PDF 2", File.ReadAllText(_dir.File("out.pdf")));
        Assert.Empty(Leftovers());
    }

    [Fact]
    public async Task Save_refuses_unconfirmed_or_failed_work_and_leaves_no_staging()
    {
        File.WriteAllText(_dir.File("exists.pdf"), "old");
        // Runs one request through a fresh service and returns only its error code.
        async Task<AppErrorCode> Code(SafeSaveRequest request) => (await Service().SaveAsync(request, CancellationToken.None)).Error.Code;

        // Saving a document with signatures needs confirmation, as does writing over an existing
        // file without the overwrite flag.
        Assert.Equal(AppErrorCode.ConfirmationRequired, await Code(Request("new.pdf", signatures: SignaturePresence.Present)));
        Assert.Equal(AppErrorCode.ConfirmationRequired, await Code(Request("exists.pdf")));
        // Overwriting a file that does not exist is its own error rather than a plain create.
        Assert.Equal(AppErrorCode.DestinationMissing, await Code(Request("missing.pdf", overwrite: true)));
        // The build writes two pages, so expecting three fails the reopen check after the staging
        // file was written.
        Assert.Equal(AppErrorCode.VerificationFailed, await Code(Request("new.pdf") with { ExpectedPageCount = 3 }));
        _engine.BuildFailure = EngineErrorCode.WrongPassword;
        // The engine's WrongPassword is mapped to the application's PasswordIncorrect.
        Assert.Equal(AppErrorCode.PasswordIncorrect, await Code(Request("new.pdf")));
        // None of the failed attempts created the target, changed the existing file or left
        // dot-named files behind.
        Assert.False(File.Exists(_dir.File("new.pdf")));
        Assert.Equal("old", File.ReadAllText(_dir.File("exists.pdf")));
        Assert.Empty(Leftovers());
    }

    [Fact]
    public async Task Journal_failure_keeps_the_committed_save()
    {
        // A plain file named blocker stands where the journal's folder would go, so the journal
        // cannot be written.
        File.WriteAllText(_dir.File("blocker"), "");
        var result = await Service(_dir.File("blocker/commits.jsonl")).SaveAsync(Request("out.pdf"), CancellationToken.None);
        // The file is already committed when the journal fails. The save still succeeds, reports
        // the audit as pending and carries a diagnostic id.
        Assert.Equal(SaveCommitStatus.CommittedAuditPending, result.Value.CommitStatus);
        Assert.NotNull(result.Value.JournalWarningDiagnosticId);
        Assert.True(File.Exists(_dir.File("out.pdf")));
    }

    /// <summary>
    /// Built from the same engine, validation, committer and journal as Service.
    /// </summary>
    private PdfSplitBatchService Splitter() =>
        new(_engine, new EngineOutputValidationService(_engine, _engine), _committer, new FileSaveCommitJournal(_dir.File("journal/commits.jsonl")));

    /// <summary>
    /// Two parts: part 1 takes pages 0 and 1, and part 2 takes page 2 with one quarter turn.
    /// </summary>
    private PdfSplitBatchRequest Split(SignaturePresence signatures = SignaturePresence.None) =>
        new(_dir.File("source.pdf"), null, _dir.Path, "source.pdf", signatures, false, ResourceBudget.QpdfDefault,
            [new(1, [0, 1]), new(2, [2], [1])]);

    [Fact]
    public async Task Split_commits_every_part_under_a_free_name()
    {
        // Occupies the first part's default name so the split has to pick another.
        File.WriteAllText(_dir.File("source_001.pdf"), "taken");
        var result = await Splitter().SplitAsync(Split(), CancellationToken.None);
        Assert.True(result.IsSuccess);
        // The taken name gets a " (2)" suffix while the second part keeps its default name.
        // Outputs come back in part order.
        Assert.Equal([_dir.File("source_001 (2).pdf"), _dir.File("source_002.pdf")], result.Value.Outputs.Select(o => o.Path));
        Assert.Equal([2, 1], result.Value.Outputs.Select(o => o.PageCount));
        Assert.Equal("PDF 1", File.ReadAllText(_dir.File("source_002.pdf")));
        // Each committed part adds one journal line.
        Assert.Equal(2, File.ReadAllLines(_dir.File("journal/commits.jsonl")).Length);
        Assert.Empty(Leftovers());
    }

    [Fact]
    public async Task Split_failure_leaves_no_new_output()
    {
        // Trace: the committer's counter is 0 for the first part, which commits, and 1 for the
        // second, which fails. The check after the split shows that even the committed first part
        // is gone.
        _committer.FailAfter = 1;
        var failed = await Splitter().SplitAsync(Split(), CancellationToken.None);
        Assert.False(failed.IsSuccess);
        Assert.Equal(["source.pdf"], Directory.GetFiles(_dir.Path).Select(Path.GetFileName));

        // A signed source, an output folder that does not exist and an engine reporting drifted
        // page indices each map to their own application error.
        Assert.Equal(AppErrorCode.InvalidRequest, (await Splitter().SplitAsync(Split(SignaturePresence.Present), CancellationToken.None)).Error.Code);
        Assert.Equal(AppErrorCode.FileNotFound, (await Splitter().SplitAsync(Split() with { OutputDirectory = _dir.File("nope") }, CancellationToken.None)).Error.Code);
        _engine.BuildFailure = EngineErrorCode.PageIndexDrifted;
        Assert.Equal(AppErrorCode.PageStructureChanged, (await Splitter().SplitAsync(Split(), CancellationToken.None)).Error.Code);
        // None of these refusals wrote any file.
        Assert.Equal(["source.pdf"], Directory.GetFiles(_dir.Path).Select(Path.GetFileName));
    }

    /// <summary>Engine stand-in for the tests: a "PDF" here is the text "PDF n" with n pages.</summary>
    private sealed class FakeEngine : IPdfStructureEngine, IPdfReadEngine
    {
        /// <summary>
        /// When set, every build fails with this code before writing anything.
        /// </summary>
        public EngineErrorCode? BuildFailure { get; set; }
        /// <summary>
        /// Holds the rotations of the latest successful build, so tests can check they were passed
        /// through.
        /// </summary>
        public IReadOnlyList<int>? LastRotations { get; private set; }
        private static Task<Outcome<T, EngineError>> Ok<T>(T value) => Task.FromResult(Outcome<T, EngineError>.Success(value));

        public Task<Outcome<OutputArtifact, EngineError>> BuildCopyAsync(BuildCopyRequest request, CancellationToken cancellationToken)
        {
            if (BuildFailure is { } code) return Task.FromResult(Outcome<OutputArtifact, EngineError>.Failure(new(code, "d")));
            LastRotations = request.PageRotationsQuarterTurns;
            // A null index list is written as 3 pages, matching the source.
            File.WriteAllText(request.OutputStagingPath, $"PDF {request.SourcePageIndices?.Count ?? 3}");
            return Ok(new OutputArtifact(request.OutputStagingPath, 5, ""));
        }

        /// <summary>
        /// Only the "PDF " prefix counts as valid structure.
        /// </summary>
        public Task<Outcome<StructureValidation, EngineError>> ValidateAsync(string path, ReadOnlyMemory<byte>? passwordUtf8, ResourceBudget budget, CancellationToken cancellationToken) =>
            Ok(new StructureValidation(File.ReadAllText(path).StartsWith("PDF "), []));

        /// <summary>
        /// Parses the page count after the four-character "PDF " prefix, so reopening a built file
        /// yields the count the build wrote.
        /// </summary>
        public Task<Outcome<PdfOpenResult, EngineError>> OpenAsync(PdfOpenRequest request, CancellationToken cancellationToken) =>
            Ok(new PdfOpenResult(new(Guid.NewGuid()), int.Parse(File.ReadAllText(request.Path)[4..]), EncryptionState.None, SignaturePresence.None));

        public Task<Outcome<Unit, EngineError>> CloseAsync(EngineDocumentToken document, CancellationToken cancellationToken) => Ok(Unit.Value);
        /// <summary>
        /// These members throw; none of the tests here needs them.
        /// </summary>
        public Task<Outcome<EngineCapabilities, EngineError>> GetCapabilitiesAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<Outcome<PdfPageInfo, EngineError>> GetPageInfoAsync(EngineDocumentToken document, int pageIndex, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<Outcome<RenderPageResult, EngineError>> RenderPageAsync(RenderPageRequest request, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<Outcome<TextPage, EngineError>> GetTextPageAsync(EngineDocumentToken document, int pageIndex, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<Outcome<IReadOnlyList<SearchHit>, EngineError>> FindAsync(EngineDocumentToken document, SearchQuery query, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<Outcome<IReadOnlyList<BookmarkNode>, EngineError>> GetBookmarksAsync(EngineDocumentToken document, CancellationToken cancellationToken) => throw new NotSupportedException();
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private sealed class FakeCommitter : IAtomicFileCommitter
    {
        /// <summary>
        /// Reported for every target path; tests lower it to make overwrites refused.
        /// </summary>
        public AtomicityLevel Level { get; set; } = AtomicityLevel.Atomic;
        /// <summary>
        /// The number of commits that succeed before CommitNewAsync starts failing. The default
        /// never fails.
        /// </summary>
        public int FailAfter { get; set; } = int.MaxValue;
        private int _commits;

        public AtomicReplaceCapabilities InspectCapabilities(string targetPath) => new(Level);

        public Task<Outcome<CommitReceipt, AppError>> CommitNewAsync(ValidatedStagingFile staging, string targetPath, CancellationToken cancellationToken)
        {
            // The post-increment compares the count of earlier commits. With FailAfter 1, the
            // first commit passes and the second fails with StorageUnavailable.
            if (_commits++ >= FailAfter) return Task.FromResult(Outcome<CommitReceipt, AppError>.Failure(new(AppErrorCode.StorageUnavailable, "c", "full")));
            // Moving the file empties the staging path, so a leftover staging file would show up
            // in the tests' checks.
            File.Move(staging.StagingPath, targetPath);
            return Receipt(targetPath);
        }

        public Task<Outcome<CommitReceipt, AppError>> ReplaceExistingAsync(ValidatedStagingFile staging, string targetPath, string backupPath, CancellationToken cancellationToken)
        {
            File.Replace(staging.StagingPath, targetPath, backupPath);
            return Receipt(targetPath);
        }

        /// <summary>
        /// Hashes the file as it now sits at the target, so the receipt reflects what was
        /// committed.
        /// </summary>
        private static Task<Outcome<CommitReceipt, AppError>> Receipt(string path) =>
            Task.FromResult(Outcome<CommitReceipt, AppError>.Success(new(path, new FileInfo(path).Length, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))), DateTimeOffset.UtcNow)));
    }
}
