/*
 * Declares the operations an uninstall process calls: a platform whose members each act on one
 * OwnedContract, and an identity check that reports Stage values through a callback.
 */
using System;
using System.Collections.Generic;

namespace LandeNo.Uninstall;

public interface IOwnedPlatform
{
    string Sid { get; }
    void Validate(OwnedContract c);
    void Shutdown(OwnedContract c);
    Dictionary<string, string> SnapshotData(OwnedContract c);
    void RemoveApplication(OwnedContract c);
    void RemoveData(OwnedContract c);
    void RemoveProductRegistration(OwnedContract c);
    void RemoveArp(OwnedContract c);
    void RemoveShortcuts(OwnedContract c);
    void VerifyRuntime(OwnedContract c);
    /// <summary>
    /// Takes a mode string with a string dictionary of the same type that SnapshotData returns.
    /// </summary>
    void Verify(OwnedContract c, string mode, Dictionary<string, string> data);
}

public interface IIdentityEvidence
{
    void Validate(OwnedContract c, Action<Stage> evidence);
}
