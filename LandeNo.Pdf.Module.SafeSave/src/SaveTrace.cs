/*
 * Immutable record of one save step and when it happened.
 */
namespace LandeNo.Pdf.Module.SafeSave;

public sealed record SaveTrace(SaveStep Step, DateTimeOffset At);
