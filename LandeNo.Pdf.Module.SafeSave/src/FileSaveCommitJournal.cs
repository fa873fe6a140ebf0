/*
 * Appends one line of JSON to the journal file for each committed save. Each line records a format
 * version and the receipt's length, SHA-256 and commit time. Records accumulate in call order
 * because the file is only appended to.
 */
using System.Text.Json;
using LandeNo.Pdf.Application.Abstractions;

namespace LandeNo.Pdf.Module.SafeSave;

public sealed class FileSaveCommitJournal : ISaveCommitJournal
{
    private readonly string _journalPath;

    public FileSaveCommitJournal(string journalPath)
    {
        _journalPath = journalPath;
    }

    public async Task AppendCommittedAsync(CommitReceipt receipt, CancellationToken cancellationToken)
    {
        // A path with no parent directory yields null, which becomes InvalidOperationException;
        // creating an existing directory does nothing.
        Directory.CreateDirectory(Path.GetDirectoryName(_journalPath)
                                  ?? throw new InvalidOperationException());
        string record = JsonSerializer.Serialize(new
        {
            version = 1,
            outputBytes = receipt.Length,
            outputSha256 = receipt.Sha256,
            committedAt = receipt.CommittedAt
        }) + Environment.NewLine;
        await File.AppendAllTextAsync(_journalPath, record, cancellationToken).ConfigureAwait(false);
    }
}
