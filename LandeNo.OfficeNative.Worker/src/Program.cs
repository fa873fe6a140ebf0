/*
 * Runs one Office document conversion per process. It reads a single JSON request line from
 * standard input, validates it, starts Word or Excel through COM, and exports the opened file to
 * the staging path. Before touching the document it works out which Office process backs the COM
 * object and reports an ownership event. Conversion goes ahead only when that process is absent
 * from the request's preexisting list. Each outcome is written as a JSON event line on standard
 * output with a matching exit code, and Cleanup in the finally block closes, quits and releases
 * the COM objects.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using LandeNo.OfficeNative.Contracts;

namespace LandeNo.OfficeNative.Worker;

internal static class Program
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, shared by request
    /// parsing and event output.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Runs Main in a single-threaded apartment, the threading model Office COM automation objects
    /// expect.
    /// </summary>
    [STAThread]
    public static int Main()
    {
        WorkerConversionRequest? request = null;
        object? application = null;
        object? document = null;
        var owns = false;
        // Records the last phase reached, so the catch block can report where a failure happened
        // using only the phase, exception type and HResult.
        var step = "read-request";
        try
        {
            var line = Console.In.ReadLine();
            // No event is sent here because no RequestId is known yet; the caller sees only exit
            // code 64.
            if (line is null || line.Length > OfficeProtocol.MaxJsonCharacters)
                return 64;
            request = JsonSerializer.Deserialize<WorkerConversionRequest>(line, JsonOptions);
            if (request is null || !Validate(request))
                return 64;
            step = "create-application";
            application = Activator.CreateInstance(Type.GetTypeFromProgID(
                request.Family == OfficeFamily.Word ? "Word.Application" : "Excel.Application", true)!)
                ?? throw new InvalidOperationException();
            dynamic app = application;
            step = "resolve-ownership";
            int pid = ResolveOfficeProcessId(app, request.Family, request.PreexistingOfficeProcessIds);
            using var process = Process.GetProcessById(pid);
            var startTicks = process.StartTime.ToUniversalTime().Ticks;
            // For example, with a preexisting list of [1200] and a resolved pid of 1200, owns is
            // false and the worker returns 73 without converting.
            owns = !request.PreexistingOfficeProcessIds.Contains(process.Id);
            Send(new WorkerEvent(WorkerEvent.CurrentProtocolVersion, request.RequestId, "ownership", owns,
                owns ? "NONE" : "ISOLATION_UNAVAILABLE", owns ? "Office worker acquired." : "Existing Office session cannot be isolated safely.",
                process.Id, startTicks));
            if (!owns)
            {
                // Releases this worker's reference without calling Quit, so the existing session
                // keeps running.
                Release(application);
                application = null;
                Send(Completed(request, false, "ISOLATION_UNAVAILABLE", "现有 Office 会话无法安全隔离，转换未开始。"));
                return 73;
            }
            if (request.Family == OfficeFamily.Word)
            {
                step = "configure-word";
                app.Visible = false;
                app.DisplayAlerts = 0;
                app.AutomationSecurity = 3; // msoAutomationSecurityForceDisable
                app.Options.UpdateLinksAtOpen = false;
                dynamic documents = app.Documents;
                step = "open-word";
                document = documents.Open(FileName: request.InputPath,
                    ConfirmConversions: false,
                    ReadOnly: true,
                    AddToRecentFiles: false,
                    PasswordDocument: request.Password ?? string.Empty,
                    OpenAndRepair: false,
                    NoEncodingDialog: true);
                // The collection is no longer needed once the opened document holds its own
                // reference.
                Release(documents);
                step = "export-word";
                dynamic doc = document;
                doc.ExportAsFixedFormat(request.StagingPath, 17, false, 0, 0, 1, 1, 0, true, true, 1, true, true, false);
            }
            else
            {
                step = "configure-excel";
                app.Visible = false;
                app.DisplayAlerts = false;
                app.AutomationSecurity = 3;
                app.AskToUpdateLinks = false;
                dynamic workbooks = app.Workbooks;
                step = "open-excel";
                document = workbooks.Open(Filename: request.InputPath,
                    UpdateLinks: 0,
                    ReadOnly: true,
                    Password: request.Password ?? string.Empty,
                    IgnoreReadOnlyRecommended: true,
                    AddToMru: false,
                    CorruptLoad: 0);
                Release(workbooks);
                dynamic workbook = document;
                // Forces recalculation of every formula, so the exported values are current rather
                // than whatever was cached in the file.
                app.CalculateFull();
                step = "export-excel";
                workbook.ExportAsFixedFormat(0, request.StagingPath, 0, true, false);
            }
            // A missing output file makes FileInfo.Length throw, and an empty one throws just
            // below, so both end in the failure path.
            var size = new FileInfo(request.StagingPath).Length;
            if (size <= 0) throw new InvalidDataException();
            // Cleanup nulls both references, and owns is reset, so the finally block's second
            // Cleanup has nothing left to close or quit.
            Cleanup(request.Family, ref document, ref application, owns);
            owns = false;
            Send(Completed(request, true, "NONE", "转换完成。", size));
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine($"{step}:{error.GetType().Name}:0x{error.HResult:X8}");
            // A failure event is only possible once a request was parsed; a deserialization
            // exception leaves request null and yields only the stderr line and code 70.
            if (request is not null) Send(Completed(request, false, "OFFICE_CONVERSION_FAILED", "Microsoft Office 无法转换该文档。"));
            return 70;
        }
        finally
        {
            // Also covers early returns. If a failure occurs before ownership is resolved, owns is
            // still false, so the application is released but never quit.
            if (request is not null) Cleanup(request.Family, ref document, ref application, owns);
        }
    }

    private static bool Validate(WorkerConversionRequest request)
    {
        // Every check must hold. Lengths are tested before the paths are checked for full
        // qualification and the input file's existence; a relative path, for example, returns
        // false and leads to exit code 64.
        return request.ProtocolVersion == WorkerEvent.CurrentProtocolVersion
            && request.RequestId != Guid.Empty
            && request.InputPath.Length is > 0 and <= OfficeProtocol.MaxPathCharacters
            && request.StagingPath.Length is > 0 and <= OfficeProtocol.MaxPathCharacters
            && Path.IsPathFullyQualified(request.InputPath)
            && Path.IsPathFullyQualified(request.StagingPath)
            && File.Exists(request.InputPath)
            && (request.Password is null || request.Password.Length <= OfficeProtocol.MaxPasswordCharacters)
            && request.PreexistingOfficeProcessIds.Length <= 512
            && Enum.IsDefined(request.Family);
    }

    private static WorkerEvent Completed(WorkerConversionRequest request, bool success, string code, string message, long? bytes = null)
        => new(WorkerEvent.CurrentProtocolVersion, request.RequestId, "completed", success, code, message, OutputBytes: bytes);

    private static void Send(WorkerEvent value)
    {
        Console.Out.WriteLine(JsonSerializer.Serialize(value, JsonOptions));
        // Flushing after each line lets a reader of standard output act on every event as soon as
        // it is written.
        Console.Out.Flush();
    }

    private static void Cleanup(OfficeFamily family, ref object? document, ref object? application, bool ownsApplication)
    {
        if (document is not null)
        {
            // Closes without saving. Errors are ignored so that release still happens.
            try { dynamic d = document; d.Close(false); } catch { }
            Release(document);
            document = null;
        }
        if (application is not null)
        {
            if (ownsApplication)
                try { dynamic app = application; app.Quit(); } catch { }
            Release(application);
            application = null;
        }
        // Two collect-and-wait rounds let objects made unreachable by the first round's finalizers
        // be collected as well.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }

    private static void Release(object? value)
    {
        // Drops the runtime wrapper's reference count to zero; non-COM values and release errors
        // are ignored.
        try { if (value is not null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value); } catch { }
    }

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    /// Resolve the Office application process from its main window handle,
    /// falling back to the single new process of that name.
    private static int ResolveOfficeProcessId(dynamic application, OfficeFamily family, int[] preexisting)
    {
        try
        {
            // Any failure reading the handle, or a zero process id, falls through to polling by
            // process name.
            int hwnd = Convert.ToInt32(application.Hwnd);
            GetWindowThreadProcessId(hwnd, out var processId);
            if (processId > 0)
                return checked((int)processId);
        }
        catch { }

        var name = family == OfficeFamily.Word ? "WINWORD" : "EXCEL";
        var deadline = Stopwatch.StartNew();
        // Polls every 25 ms for up to 5 seconds and accepts exactly one new process. Zero
        // candidates (not started yet) or two or more (ambiguous) keep it waiting.
        while (deadline.Elapsed < TimeSpan.FromSeconds(5))
        {
            var candidates = Process.GetProcessesByName(name)
                .Select(p => p.Id)
                .Where(id => !preexisting.Contains(id))
                .ToArray();
            if (candidates.Length == 1)
                return candidates[0];
            Thread.Sleep(25);
        }
        // Main catches this, sends a failure event and returns 70.
        throw new InvalidOperationException("Office process ownership could not be established.");
    }
}
