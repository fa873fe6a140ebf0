using LandeNo.Pdf.Application.Abstractions;
using System.Threading;
using System.Threading.Tasks;

namespace LandeNo.Pdf.Module.SafeSave;

/// <summary>Optional sidecar for operations that cannot commit target replacement and journal atomically.</summary>
public interface ISaveCommitJournal
{
    /// <summary>
    /// Journaling comes after the target is replaced, so a failure here leaves a committed save
    /// without its journal entry.
    /// </summary>
    Task AppendCommittedAsync(CommitReceipt receipt, CancellationToken cancellationToken);
}
