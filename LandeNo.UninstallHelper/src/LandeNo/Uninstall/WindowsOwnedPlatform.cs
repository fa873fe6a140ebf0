/*
 * Removes an installed application for the current Windows user only after a staged check that its
 * paths, registry entries, helper binary and file hashes match an embedded manifest. Validate must
 * run first: on full success it stores the hashed inventory of the install root, and
 * RemoveApplication refuses to run without it and deletes only files whose hashes still match.
 * Shutdown, the Remove methods and Verify all work from the same OwnedContract paths and keys.
 * Verify then confirms that nothing owned remains and that kept data matches an earlier
 * SnapshotData result.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;
using System.Runtime.InteropServices;
namespace LandeNo.Uninstall;
public sealed class WindowsOwnedPlatform : IOwnedPlatform, IIdentityEvidence
{
  /// <summary>
  /// Set only at the end of a Validate where every stage passed. It maps each relative path under
  /// the install root to its hash, and RemoveApplication deletes exactly this set.
  /// </summary>
  Dictionary<string, string>? applicationInventory;
  /// <summary>
  /// When not null, this is serialized and used in place of the embedded manifest resource.
  /// </summary>
  readonly Dictionary<string, string>? testExpected;
  /// <summary>
  /// When not null, this is used as the helper's own path instead of Environment.ProcessPath.
  /// </summary>
  readonly string? testSelf;
  public WindowsOwnedPlatform() { }
  public string Sid => WindowsIdentity.GetCurrent().User?.Value ?? throw new InvalidOperationException("NO_SID");
  /// <summary>
  /// Uses the 64-bit registry view so the same keys are read whatever the process bitness.
  /// </summary>
  static RegistryKey User() => RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
  public static void SafePath(string path)
  {
    // Rejects relative paths, paths starting with two backslashes, and paths that normalization
    // would change, e.g. "C:\a\..\b" becomes "C:\b". Any colon after the drive letter is also
    // rejected, since that would name an alternate data stream.
    if (!Path.IsPathFullyQualified(path) || path.StartsWith("\\\\", StringComparison.Ordinal) || Path.GetFullPath(path) != path || path[2..].Contains(':')) throw new InvalidDataException("UNSAFE_PATH");
    // Walks up to the root, since GetDirectoryName returns null past it, and fails on any existing
    // component that is a reparse point. Components that do not exist yet are skipped.
    for (var c = path; c != null; c = Path.GetDirectoryName(c)) { try { if ((File.GetAttributes(c)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("REPARSE_POINT"); } catch(FileNotFoundException){} catch(DirectoryNotFoundException){} }
  }
  /// <summary>
  /// Lazily yields every file under root and checks each entry before descending. Directories are
  /// not yielded, so empty ones never appear, and a missing root yields nothing.
  /// </summary>
  static IEnumerable<string> Files(string root)
  {
    SafePath(root); if (!Directory.Exists(root)) yield break;
    foreach (var p in Directory.EnumerateFileSystemEntries(root)) {
      SafePath(p); if (Directory.Exists(p)) foreach (var f in Files(p)) yield return f; else yield return p;
    }
  }
  /// <summary>
  /// ToDictionary throws if two files canonicalize to the same key under ManifestPath.Comparer.
  /// </summary>
  static Dictionary<string,string> Inventory(string root) => Files(root).ToDictionary(p=>ManifestPath.Canonicalize(Path.GetRelativePath(root,p)),Engine.Hash,ManifestPath.Comparer);
  static void DeleteTree(string root)
  {
    SafePath(root); if (!Directory.Exists(root)) return;
    // The parent and the root are pinned while the contents are deleted. The non-recursive Delete
    // after the root's pin is released throws if anything is left inside.
    using var parentPin = DirectoryPins.Acquire(Path.GetDirectoryName(root));
    using (DirectoryPins.Acquire(root)) {
      var entries = Files(root).ToArray();
      foreach(var p in Directory.EnumerateFileSystemEntries(root)) { SafePath(p); if (Directory.Exists(p)) DeleteTree(p); else File.Delete(p); }
    }
    Directory.Delete(root,false); if (Directory.Exists(root)) throw new IOException("DIRECTORY_REMAINS");
  }
  public void Validate(OwnedContract c) => Validate(c, static _ => { });
  public void Validate(OwnedContract c, Action<Stage> evidence)
  {
    // Reports PASS or FAIL for one check, then rethrows, so no later stage runs after a failure.
    void Stage(string name, Action action) {
      try { action(); }
      catch(Exception x) {
        // Maps the exception to a stable code: the manifest path's own code, the message of an
        // InvalidDataException, a JSON code, or a generic I/O code.
        var code = x is ManifestPathException m ? m.Code : x is InvalidDataException ? x.Message : x is JsonException ? "MANIFEST_JSON_INVALID" : "IO_OR_PLATFORM_FAILURE";
        evidence(new Stage(name, "FAIL", x.GetType().Name, x.HResult, x is System.ComponentModel.Win32Exception w ? w.NativeErrorCode : null, code, (x as ManifestPathException)?.RelativePath, x.GetType().FullName)); throw;
      }
      evidence(new Stage(name, "PASS", "Verified identity substage", null, null, null, null, null));
    }
    Stage("IDENTITY_INSTALL_ROOT", () => { foreach(var p in new[]{c.InstallRoot,c.DataRoot,c.DesktopLink,c.StartLink,c.LogRoot}) SafePath(p); });
    // The comparison is exact and ordinal, so a marker file with a trailing newline fails.
    Stage("IDENTITY_PRODUCT_MARKER", () => { if (File.ReadAllText(Path.Combine(c.InstallRoot,"player-install.id"))!=c.ProductId) throw new InvalidDataException("MARKER"); });
    Stage("IDENTITY_REGISTRATION_BINDING", () => {
      using var u=User(); using var product=u.OpenSubKey(c.ProductKey); using var arp=u.OpenSubKey(c.ArpKey);
      // For root C:\X, UninstallString must be "C:\X\Uninstall.exe" in double quotes, ignoring
      // case. DisplayName and Publisher must match exactly, and a missing key yields null and
      // fails.
      if (!string.Equals(product?.GetValue("InstallDir") as string,c.InstallRoot,StringComparison.OrdinalIgnoreCase) || !string.Equals(arp?.GetValue("UninstallString") as string,$"\"{c.InstallRoot}\\Uninstall.exe\"",StringComparison.OrdinalIgnoreCase) || arp?.GetValue("DisplayName") as string!="LandeNo Player" || arp?.GetValue("Publisher") as string!="LandeNo") throw new InvalidDataException("REGISTRATION_BINDING");
    });
    // Filled by the parse stage and read by the path-contract stage through the closure.
    var json="";
    Stage("IDENTITY_MANIFEST_PARSE", () => {
      using var embedded=typeof(WindowsOwnedPlatform).Assembly.GetManifestResourceStream("Helper.trusted-payload.json") ??
        typeof(WindowsOwnedPlatform).Assembly.GetManifestResourceStream("LandeNo.UninstallHelper.trusted-payload.json");
      json=testExpected==null?(embedded==null?throw new InvalidDataException("NO_TRUSTED_PAYLOAD"):new StreamReader(embedded).ReadToEnd()):JsonSerializer.Serialize(testExpected);
      using var d=JsonDocument.Parse(json); if (d.RootElement.ValueKind!=JsonValueKind.Object) throw new InvalidDataException("MANIFEST_OBJECT_REQUIRED");
    });
    Dictionary<string,string>? expected=null;
    // Maps each canonical relative path to its expected hash and runs only after the JSON was
    // shown to be an object.
    Stage("IDENTITY_MANIFEST_PATH_CONTRACT", () => { expected=ManifestPath.Parse(json,c.InstallRoot); });
    Stage("IDENTITY_HELPER_IDENTITY", () => {
      var self=testSelf ?? Environment.ProcessPath ?? throw new InvalidDataException("NO_HELPER_PATH"); SafePath(self);
      // The running helper must hash the same as the helper copy inside the install root.
      if (!Engine.Hash(self).Equals(Engine.Hash(Path.Combine(c.InstallRoot,"LandeNo.UninstallHelper.exe")),StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("HELPER_HASH");
    });
    Dictionary<string,string>? actual=null;
    Stage("IDENTITY_PAYLOAD_INVENTORY", () => {
      actual=Inventory(c.InstallRoot);
      // Files allowed in the install root beyond those in the manifest.
      var ownRoot=new[]{"player-install.id","Uninstall.exe","desktop-shortcut.owned","uninstall-payload.json","LandeNo.UninstallHelper.exe"};
      // Fails on any file that is neither in the manifest nor one of the allowed names.
      if (actual.Keys.Except(expected!.Keys,ManifestPath.Comparer).Except(ownRoot,ManifestPath.Comparer).FirstOrDefault()!=null) throw new InvalidDataException("UNOWNED_INSTALL_FILE");
      // Every manifest entry must exist on disk; extra files were already rejected above.
      foreach(var k in expected!.Keys) if(!actual.ContainsKey(k)) throw new ManifestPathException("MISSING_PAYLOAD_FILE",k);
    });
    Stage("IDENTITY_PAYLOAD_HASH", () => {
    // Hashes are compared ignoring letter case.
    foreach(var kv in expected!) if(!actual![kv.Key].Equals(kv.Value,StringComparison.OrdinalIgnoreCase)) throw new ManifestPathException("PAYLOAD_HASH",kv.Key);
    });
    Stage("IDENTITY_RUNTIME_OWNERSHIP", ()=>VerifyRuntimeServices(c));
    // Stores only the inventory that was checked against the manifest.
    applicationInventory=actual;
  }
  /// <summary>
  /// Null means the data root was absent, which Verify later treats as "must still be absent".
  /// </summary>
  public Dictionary<string,string>? SnapshotData(OwnedContract c) => Directory.Exists(c.DataRoot)?Inventory(c.DataRoot):null;
  static List<Process> OwnedProcesses(OwnedContract c)
  {
    var r=new List<Process>();
    try {
      // The caller owns and must dispose the returned processes. On any throw, the ones collected
      // so far are disposed here.
      foreach(var name in new[]{"LandeNo.Player.App","LandeNo.Player.Worker"}) foreach(var p in Process.GetProcessesByName(name)) {
        if (p.HasExited) { p.Dispose(); continue; }
        var path=p.MainModule?.FileName;
        if (path==null) { p.Dispose(); throw new IOException("PROCESS_IDENTITY_UNKNOWN"); }
        // A process with a matching name but running from another path aborts the whole operation
        // rather than being skipped.
        if (!string.Equals(path,Path.Combine(c.InstallRoot,name+".exe"),StringComparison.OrdinalIgnoreCase)) { p.Dispose(); throw new IOException("PLAYER_PROCESS_OUTSIDE_VALIDATED_INSTALLATION"); }
        r.Add(p);
      }
      return r;
    } catch { foreach(var p in r) p.Dispose(); throw; }
  }
  public void Shutdown(OwnedContract c)
  {
    var processes=OwnedProcesses(c);
    try {
      foreach(var p in processes) if (!p.HasExited) p.CloseMainWindow();
      // Each process gets up to 5000 ms after CloseMainWindow. None is killed, and a process still
      // running throws.
      foreach(var p in processes) if (!p.WaitForExit(5000)) throw new IOException("OWNED_PROCESS_DID_NOT_EXIT");
    } finally { foreach(var p in processes) p.Dispose(); }
  }
  static void VerifyRuntimeServices(OwnedContract c)
  {
    using (var k=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64))
    using (var services=k.OpenSubKey(@"SYSTEM\CurrentControlSet\Services") ?? throw new IOException("SERVICE_ENUMERATION"))
      foreach(var name in services.GetSubKeyNames()) {
        using var service=services.OpenSubKey(name) ?? throw new IOException("SERVICE_READ");
        var path=service.GetValue("ImagePath") as string ?? "";
        // Any service whose ImagePath mentions the install root or the player name fails; a
        // missing ImagePath is treated as empty.
        if (path.Contains(c.InstallRoot,StringComparison.OrdinalIgnoreCase) || path.Contains("LandeNo.Player",StringComparison.OrdinalIgnoreCase)) throw new IOException("UNEXPECTED_PLAYER_SERVICE");
      }
    dynamic tasks=Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service") ?? throw new IOException("TASK_SERVICE"))!;
    try {
      tasks.Connect();
      var folder=tasks.GetFolder("\\");
      void InspectFolder(dynamic f) {
        try {
          // Flag 1 includes hidden tasks, so they are inspected too.
          var ts=f.GetTasks(1);
          // Each task's XML is searched for the same two strings, and each COM object is released
          // even when the search throws.
          try { foreach(dynamic t in ts) { try { string xml=t.Xml; if (xml.Contains(c.InstallRoot,StringComparison.OrdinalIgnoreCase)||xml.Contains("LandeNo.Player",StringComparison.OrdinalIgnoreCase)) throw new IOException("UNEXPECTED_PLAYER_TASK"); } finally { Marshal.FinalReleaseComObject(t); } } }
          finally { Marshal.FinalReleaseComObject(ts); }
          var subfolders=f.GetFolders(0);
          try { foreach(dynamic s in subfolders) InspectFolder(s); }
          finally { Marshal.FinalReleaseComObject(subfolders); }
        } finally { Marshal.FinalReleaseComObject(f); }
      }
      InspectFolder(folder);
    } finally { Marshal.FinalReleaseComObject(tasks); }
  }
  public void VerifyRuntime(OwnedContract c)
  {
    var processes=OwnedProcesses(c);
    // Succeeds only when no player process is running at all.
    try { if (processes.Count!=0) throw new IOException("PROCESS_REMAINS"); }
    finally { foreach(var p in processes) p.Dispose(); }
    VerifyRuntimeServices(c);
  }
  public void RemoveApplication(OwnedContract c)
  {
    if (applicationInventory==null) throw new InvalidOperationException("NO_VALIDATED_INVENTORY");
    using var parent=DirectoryPins.Acquire(Path.GetDirectoryName(c.InstallRoot));
    using (DirectoryPins.Acquire(c.InstallRoot)) {
      var current=Inventory(c.InstallRoot);
      // Both count and every hash must equal the validated inventory, so files added, removed or
      // changed after Validate abort before anything is deleted.
      if (current.Count!=applicationInventory.Count || applicationInventory.Any(x=>!current.TryGetValue(x.Key,out var d)||d!=x.Value)) throw new IOException("APPLICATION_CHANGED_AFTER_VALIDATION");
      foreach(var kv in applicationInventory) {
        // Each file is re-hashed under a pin just before deletion.
        var path=ManifestPath.Resolve(c.InstallRoot,kv.Key); SafePath(path); using var pin=DirectoryPins.Acquire(Path.GetDirectoryName(path));
        if (Engine.Hash(path)!=kv.Value) throw new IOException("OWNED_FILE_CHANGED"); else File.Delete(path); if (File.Exists(path)) throw new IOException("OWNED_FILE_REMAINS");
      }
    }
    // Removes directories depth-first with non-recursive Delete, which throws if any file remains
    // in them.
    void RemoveEmpty(string path) { SafePath(path); using var pin=DirectoryPins.Acquire(Path.GetDirectoryName(path)); using (DirectoryPins.Acquire(path)) foreach(var d in Directory.EnumerateDirectories(path)) RemoveEmpty(d); Directory.Delete(path,false); }
    RemoveEmpty(c.InstallRoot);
  }
  public void RemoveData(OwnedContract c) => DeleteTree(c.DataRoot);
  public void RemoveProductRegistration(OwnedContract c)
  {
    // With false, DeleteSubKeyTree does not throw on a missing key, and reopening confirms the
    // removal.
    using var u=User(); u.DeleteSubKeyTree(c.ProductKey,false); if (u.OpenSubKey(c.ProductKey)!=null) throw new IOException("PRODUCT_KEY_REMAINS");
    using var assoc=u.OpenSubKey(c.AssociationKey+@"\shell\open\command");
    // An association whose command is not exactly the installed App.exe with "%1" is treated as
    // foreign and aborts. An absent association is left alone.
    var command=assoc?.GetValue("") as string; if (command!=null && command!=$"\"{c.InstallRoot}\\LandeNo.Player.App.exe\" \"%1\"") throw new IOException("ASSOCIATION_OWNERSHIP");
    if (command!=null) { u.DeleteSubKeyTree(c.AssociationKey,false); foreach(var ext in c.AssociationExtensions) using (var k=u.OpenSubKey(@"Software\Classes\"+ext+@"\OpenWithProgids",true)) k?.DeleteValue("LandeNoPlayer.Audio",false); }
  }
  public void RemoveArp(OwnedContract c)
  {
    using var u=User(); u.DeleteSubKeyTree(c.ArpKey,false);
    if (u.OpenSubKey(c.ArpKey)!=null) throw new IOException("ARP_REMAINS");
  }
  public void RemoveShortcuts(OwnedContract c)
  {
    // A missing shortcut is skipped.
    foreach(var p in new[]{c.DesktopLink,c.StartLink}) { SafePath(p); if (!File.Exists(p)) continue;
      dynamic sh=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell") ?? throw new IOException("SHORTCUT_INSPECTOR"))!;
      dynamic link=sh.CreateShortcut(p);
      // Only shortcuts whose target is App.exe in the install root are deleted.
      try { if(!string.Equals((string)link.TargetPath,Path.Combine(c.InstallRoot,"LandeNo.Player.App.exe"),StringComparison.OrdinalIgnoreCase)) throw new IOException("SHORTCUT_NOT_OWNED"); }
      finally { Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(sh); }
      File.Delete(p); if(File.Exists(p)) throw new IOException("SHORTCUT_REMAINS");
    }
  }
  public void Verify(OwnedContract c, string mode, Dictionary<string,string>? data)
  {
    foreach(var p in new[]{c.InstallRoot,c.DesktopLink,c.StartLink}) { SafePath(p); if (File.Exists(p)||Directory.Exists(p)) throw new IOException("FINAL_PATH_REMAINS"); }
    using var u=User(); foreach(var key in new[]{c.ProductKey,c.ArpKey,c.AssociationKey}) using (var k=u.OpenSubKey(key)) if(k!=null) throw new IOException("FINAL_KEY_REMAINS");
    foreach(var ext in c.AssociationExtensions) using (var ow=u.OpenSubKey(@"Software\Classes\"+ext+@"\OpenWithProgids")) if(ow?.GetValue("LandeNoPlayer.Audio")!=null) throw new IOException("FINAL_ASSOCIATION_REMAINS");
    // In "DELETE" mode the data root must be gone. In any other mode, data absent at snapshot must
    // stay absent, and present data must keep identical paths and hashes.
    if (mode=="DELETE") { SafePath(c.DataRoot); if(Directory.Exists(c.DataRoot)||File.Exists(c.DataRoot)) throw new IOException("FINAL_DATA_REMAINS"); }
    else if (data==null) { if(Directory.Exists(c.DataRoot)||File.Exists(c.DataRoot)) throw new IOException("KEEP_PRESENCE_CHANGED"); }
    else { if(!Directory.Exists(c.DataRoot)) throw new IOException("KEEP_DATA_LOST"); var after=Inventory(c.DataRoot); if(after.Count!=data.Count || data.Any(x=>!after.TryGetValue(x.Key,out var d)||d!=x.Value)) throw new IOException("KEEP_BYTES_CHANGED"); }
    // Runs the process and service checks again after everything else is removed.
    VerifyRuntime(c);
  }
}
