/*
 * Names the steps of a save and the statuses a committed save can report.
 */
namespace LandeNo.Pdf.Module.SafeSave;

public enum SaveStep { Prepare, WriteSameVolumeTemp, FlushToDisk, ReopenAndValidate, ReplaceAtomically, VerifyTarget, CommitJournal, Cleanup }
/// <summary>
/// CommittedAuditPending shares CommittedJournalPending's value, so the two compare equal.
/// </summary>
public enum SaveCommitStatus { CommittedAndJournaled, CommittedJournalPending, CommittedAuditPending = CommittedJournalPending }
