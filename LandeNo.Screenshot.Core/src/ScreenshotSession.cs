/*
 * Shared enums for editing tools, trial state and scroll-stitch results; FreeHand aliases Pen.
 */
namespace LandeNo.Screenshot.Core;

public enum Tool { Arrow, Rectangle, Line, Pen, Text, Mosaic, Blur, SolidCover, Image, FreeHand = Pen }
public enum TrialStatus { Available, Active, Expired, ClockError, Unavailable }
public enum StitchOutcome { Added, Unchanged, NoReliableOverlap, LimitReached }
