/*
 * Drives the app's licensing, purchase and file-conversion commands: restoring a perpetual license
 * from a code, opening a payment window with its status monitor, gating editing-class work on the
 * current entitlement, and routing chosen files to PDF opening, image-to-PDF conversion or Office
 * preview conversion. Open and convert selections pass through FileDropPolicy, and the workflow it
 * returns picks the path. Word, Excel and image work reached from Open is first checked by
 * ExecuteCommercialAsync, which refreshes the entitlement before each action. Office previews
 * share state across methods: ConvertOfficeAsync registers each in _pendingOfficePreviews before
 * its first await and moves finished ones to _officePreviewDocuments. UpdateConvertToPdfContext
 * and HandleConvertToPdfRequested read both maps to decide what Convert to PDF means.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security.Cryptography;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using LandeNo.Platform.Windows;
using LandeNo.OfficeNative.Client;
using LandeNo.OfficeNative.Contracts;
using LandeNo.Pdf.Application;
using LandeNo.Pdf.Application.Abstractions;
using LandeNo.Pdf.Domain;
using LandeNo.Pdf.EngineHost.Client;
using LandeNo.Pdf.Engine.Abstractions;
using LandeNo.Pdf.Module.ImageToPdf;
using LandeNo.Pdf.Module.Organize;
using LandeNo.Pdf.Module.SafeSave;
using LandeNo.Pdf.UI.Wpf;
using LandeNo.Infrastructure.Logging;
using LandeNo.Infrastructure.Recovery;
using LandeNo.Infrastructure.Settings.Json;
using LandeNo.Security.Contracts;
using LandeNo.Security.Entitlements;

namespace LandeNo.PdfMaster.Windows;

public sealed partial class App : System.Windows.Application
{
    /// <summary>
    /// Restores a license from a user-entered code and hands the server's entitlement to the
    /// production provider, which decides the resulting ActivationResult. A DeviceLimitReached
    /// failure on the first attempt asks whether to move the license; only a Yes repeats the call
    /// with the boolean flag set to true. Failures thrown as PublicCommercialException become a
    /// failed result that carries the current entitlement, so the visible license state is
    /// re-applied rather than cleared.
    /// </summary>
    private async Task ActivateTesterLicenseAsync()
    {
        // All three collaborators are needed before anything is shown; if any is null the command
        // silently does nothing.
        if (_commercialClient is null ||
            _productionEntitlementProvider is null ||
            _window is null)
        {
            return;
        }
        var code = _window.PromptForLicenseCode();
        // A cancelled or blank prompt ends here without touching the status line or the
        // entitlement.
        if (string.IsNullOrWhiteSpace(code))
        {
            return;
        }
        _window.SetStatus(T(
            "正在恢复永久授权…",
            "Restoring the perpetual license…"));
        ActivationResult result;
        try
        {
            PublicEntitlementRestore restored;
            try
            {
                // The inner try exists only to intercept the device-limit case; any other
                // PublicCommercialException from this call falls through to the outer catch.
                restored = await _commercialClient.RestoreAsync(
                    code,
                    false,
                    CancellationToken.None);
            }
            catch (PublicCommercialException exception)
                when (exception.Code == PublicCommercialErrorCode.DeviceLimitReached)
            {
                var move = System.Windows.MessageBox.Show(
                    _window,
                    T(
                        "该授权已绑定另一台电脑。是否将授权迁移到当前电脑？",
                        "This license is bound to another PC. Move it to this PC?"),
                    T(
                        "迁移授权",
                        "Move license"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                // Declining the move returns before any status text is set, so the "Restoring…"
                // message stays visible.
                if (move != MessageBoxResult.Yes)
                {
                    return;
                }
                // Errors thrown by this second attempt, such as a rate limit, are outside the
                // inner catch and reach the outer catch below.
                restored = await _commercialClient.RestoreAsync(
                    code,
                    true,
                    CancellationToken.None);
            }
            // The restored entitlement and server time are wrapped as a successful licensing
            // response so the provider can accept it through the same path it uses for other
            // responses.
            var response = new LicensingResponse(
                2,
                LicensingResultCode.Success,
                restored.Entitlement,
                restored.ServerUtc,
                "RECOVERY_SUCCESS");
            result = await _productionEntitlementProvider.AcceptResponseAsync(
                response,
                CancellationToken.None);
        }
        catch (PublicCommercialException exception)
        {
            // Only a rate-limit error gets its own code; every other commercial error, including a
            // second device-limit failure, is reported as Rejected.
            var failureCode = exception.Code == PublicCommercialErrorCode.RateLimited
                ? ActivationResultCode.RateLimited
                : ActivationResultCode.Rejected;
            // Reloading the stored entitlement keeps the failure result from replacing the current
            // license with nothing.
            var current = await _productionEntitlementProvider.GetCurrentAsync(
                CancellationToken.None);
            result = new ActivationResult(
                failureCode,
                current,
                exception.Diagnostic);
        }
        // Falls back to the cached _entitlement when the result carries none, so the snapshot
        // applied is never null from this path.
        ApplyEntitlementSnapshot(result.Entitlement ?? _entitlement);
        // Activated is the only success text; Rejected and any other code share the generic
        // invalid-code message in the default arm.
        _window.SetStatus(result.Code switch
        {
            ActivationResultCode.Activated => T(
                "永久授权已恢复并绑定到当前设备。",
                "The perpetual license was restored and bound to this device."),
            ActivationResultCode.ServiceUnavailable => T(
                "无法连接授权服务；没有更改现有授权。",
                "The licensing service is unavailable; the existing entitlement was not changed."),
            ActivationResultCode.RateLimited => T(
                "尝试次数过多，请稍后再试。",
                "Too many attempts. Please try again later."),
            _ => T(
                "Recovery Code 无效、已达设备限制或响应无法验证。",
                "The Recovery Code is invalid, at its device limit, or the response could not be verified.")
        });
    }

    /// <summary>
    /// Opens the payment flow: creates a server order, shows it in a modal PurchaseWindow and
    /// starts a background monitor for that order. Devices already on a lifetime entitlement are
    /// told so and no order is created.
    /// </summary>
    private async Task PurchaseAsync()
    {
        if (_window is null || _commercialClient is null ||
            _productionEntitlementProvider is null)
        {
            return;
        }
        if (_entitlement.State is EntitlementLifecycleState.Lifetime or
            EntitlementLifecycleState.LifetimeOffline)
        {
            _window.SetStatus(T(
                "当前设备已经获得永久授权。",
                "This device already has a perpetual license."));
            return;
        }
        // _purchaseOpening covers the awaits below, before _purchaseWindow is set, so a second
        // click during order creation returns instead of creating a second order.
        if (_purchaseOpening)
        {
            return;
        }
        // Set before the first await and cleared only in the finally, which runs after ShowDialog
        // returns, so the flag stays true while the payment window is open.
        _purchaseOpening = true;
        try
        {
            // Reentrancy and shutdown guard: a second activation/menu click must
            // not create another wallet order or open a duplicate payment window.
            if (_purchaseWindow is not null)
            {
                _purchaseWindow.Activate();
                return;
            }
            _window.SetStatus(T(
                "正在安全创建购买会话…",
                "Creating a secure purchase session…"));
            var order = await _commercialClient.CreateOrderAsync(CancellationToken.None);
            // Status is read straight after the order is created so an order the server already
            // reports as paid shows as confirmed when the window opens.
            var immediate = await _commercialClient.GetOrderStatusAsync(
                CancellationToken.None);
            var dialog = new PurchaseWindow(
                order.CodeUrl,
                order.ExpiresUtc,
                CurrentLanguage)
            {
                Owner = _window
            };
            // The comparison is an exact, case-sensitive string match against the server's payment
            // state.
            if (immediate.PaymentState == "Paid")
            {
                // The server is authoritative; never claim fulfillment merely
                // because the local window can display an image.
                dialog.PaymentConfirmed(T(
                    "付款已确认，正在准备授权…",
                    "Payment confirmed; preparing your license…"));
            }
            _purchaseWindow = dialog;
            // The handler clears the field only if it still points at this dialog, so a later
            // window stored in the field is not cleared by an earlier one closing.
            dialog.Closed += (_, _) =>
            {
                if (ReferenceEquals(_purchaseWindow, dialog))
                {
                    _purchaseWindow = null;
                }
            };
            // At most one monitor runs at a time; an unfinished monitor is kept and the new order
            // is not passed to a second one. It is tied to _purchaseLifetime's token rather than
            // to this dialog.
            if (_purchaseMonitorTask is null || _purchaseMonitorTask.IsCompleted)
            {
                _purchaseMonitorTask = MonitorPurchaseAsync(
                    order,
                    _purchaseLifetime.Token);
            }
            // ShowDialog blocks here until the window closes; the monitor keeps running
            // independently of this call.
            dialog.ShowDialog();
        }
        catch (PublicCommercialException exception)
        {
            // NotConfigured and DeviceNotRegistered get specific texts; any other commercial error
            // is shown as a temporary outage. Other exception types are not caught here.
            var message = exception.Code switch
            {
                PublicCommercialErrorCode.NotConfigured => T(
                    "购买服务尚未开放。本版本仍可进行试用、阅读和授权恢复。",
                    "Purchasing is not open yet. Trial, reading, and license recovery remain available."),
                PublicCommercialErrorCode.DeviceNotRegistered => T(
                    "购买设备验证未通过，未创建订单或扣款。请稍后重试。",
                    "Device verification failed; no order or charge was created. Please try again later."),
                _ => T(
                    "暂时无法连接购买服务，请稍后再试。",
                    "The purchase service is temporarily unavailable. Try again later.")
            };
            _window.SetStatus(message);
            System.Windows.MessageBox.Show(
                _window,
                message,
                T("购买暂不可用", "Purchase unavailable"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        finally
        {
            _purchaseOpening = false;
        }
    }

    private static DateTimeOffset _clockSafeUtc() => DateTimeOffset.UtcNow;

    /// <summary>
    /// Runs an action only when the freshly refreshed entitlement allows Editing; otherwise it sets
    /// a state-specific status line and skips the action without throwing, so callers cannot tell
    /// from the returned task whether the action ran.
    /// </summary>
    private async Task ExecuteCommercialAsync(Func<Task> action)
    {
        // Refreshing first means a trial that expired while the app was open is caught before the
        // action starts.
        await RefreshEntitlementAsync();
        if (!_entitlement.Allows(CommercialCapability.Editing))
        {
            // Unknown and the Refunded/Revoked pair get their own texts; every other blocked
            // state, such as an expired trial, uses the default trial-expired message.
            _window?.SetStatus(_entitlement.State switch
            {
                EntitlementLifecycleState.Unknown => T(
                    "试用状态尚未初始化；阅读功能仍可使用，也可以输入 License Code。",
                    "The trial is not initialized; reading remains available, and you can enter a License Code."),
                EntitlementLifecycleState.Refunded or
                EntitlementLifecycleState.Revoked => T(
                    "阅读功能仍可使用；请联网刷新授权或输入 License Code。",
                    "Reading remains available; connect to refresh entitlement or enter a License Code."),
                _ => T(
                    "试用期已结束。阅读功能仍可使用；购买或激活后可恢复完整功能。",
                    "The trial has expired. Reading remains available; purchase or activate to restore the full feature set.")
            });
            return;
        }
        await action();
    }

    /// <summary>
    /// Wraps a save in the per-document save operation and reports its outcome; a null id returns
    /// false without starting anything.
    /// </summary>
    private Task<bool> ExecuteTrackedSaveCommandAsync(
        DocumentId? id,
        Func<Task<bool>> save)
    {
        if (id is null)
        {
            return Task.FromResult(false);
        }
        // The shell marks a document dirty only after a mutating document
        // command has succeeded. Track saves in that same operation, including
        // ordinary Save, because their completion is what clears the dirty
        // state.
        return _saveOperations.RunAsync(
            id.Value,
            async () =>
            {
                // Starts false so an entitlement refusal, where the inner action never runs, is
                // reported as a failed save.
                var succeeded = false;
                await ExecuteCommercialAsync(async () =>
                {
                    succeeded = await save();
                });
                return succeeded;
            });
    }

    /// <summary>
    /// Returns the conversion task itself, so a caller awaiting this method waits for the whole
    /// conversion; a cancelled dialog yields an already completed task.
    /// </summary>
    private Task SelectAndConvertImagesAsync()
    {
        if (_window is null)
        {
            return Task.CompletedTask;
        }
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = T(
                "图像文件 (*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff)|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff",
                "Image files (*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff)|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff"),
            Multiselect = true,
            CheckFileExists = true,
            Title = T("选择要转换的图片", "Select images to convert")
        };
        return dialog.ShowDialog(_window) == true
            ? ConvertImagesAsync(dialog.FileNames)
            : Task.CompletedTask;
    }

    /// <summary>
    /// Converts images to a single PDF in the user's chosen page order, then opens the result. The
    /// non-null _imageConversionCancellation doubles as the busy marker: it is created only after
    /// both prompts succeed and is cleared in the finally, so only one conversion holds it at a
    /// time.
    /// </summary>
    private async Task ConvertImagesAsync(IReadOnlyList<string> sourcePaths)
    {
        // Snapshot arguments and owning window on the dispatcher. Every reentrant
        // caller gets a complete no-op; none can observe the first conversion's
        // transient busy or cancellation object as its own state.
        if (_window is null || _imageToPdfService is null ||
            _imageConversionCancellation is not null)
        {
            return;
        }
        // Returning null or an empty list from the ordering prompt is treated as a cancel.
        var orderedPaths = _window.PromptForImageOrder(sourcePaths);
        if (orderedPaths is not { Count: > 0 })
        {
            return;
        }
        // The suggested name comes from the first image in the chosen order; for example,
        // "scan1.jpg" first gives "scan1.pdf".
        var save = new Microsoft.Win32.SaveFileDialog
        {
            Filter = T("PDF 文件 (*.pdf)|*.pdf", "PDF files (*.pdf)|*.pdf"),
            AddExtension = true,
            DefaultExt = ".pdf",
            FileName = Path.GetFileNameWithoutExtension(orderedPaths[0]) + ".pdf",
            Title = T("保存图片转换结果", "Save converted PDF")
        };
        if (save.ShowDialog(_window) != true)
        {
            return;
        }
        _imageConversionCancellation = new CancellationTokenSource();
        _window.SetImageConversionBusy(true);
        _window.SetStatus(T(
            $"正在将 {orderedPaths.Count} 个图像文件转换为 PDF…",
            $"Converting {orderedPaths.Count} images to PDF…"));
        try
        {
            // Overwriting is allowed because the user already chose this exact target in the save
            // dialog.
            var result = await _imageToPdfService.ConvertAsync(
                new ImageToPdfRequest(
                    orderedPaths,
                    save.FileName,
                    OverwriteExisting: true),
                _imageConversionCancellation.Token);
            // A failed result only updates the status line; exceptions from the service propagate
            // to the caller after the finally has reset the busy state.
            if (!result.IsSuccess)
            {
                _window.SetStatus(T(
                    "图片转 PDF 未完成，请检查源图片后重试。",
                    "Image conversion did not complete. Check the source images and try again."));
                return;
            }
            _window.SetStatus(T(
                $"已生成 {result.Value.PageCount} 页 PDF：{result.Value.TargetPath}",
                $"Created a {result.Value.PageCount}-page PDF: {result.Value.TargetPath}"));
            // Opening happens inside the try, so the busy indicator stays on until the new PDF has
            // been opened.
            await OpenPathAsync(result.Value.TargetPath);
        }
        finally
        {
            _imageConversionCancellation.Dispose();
            _imageConversionCancellation = null;
            _window.SetImageConversionBusy(false);
        }
    }

    /// <summary>
    /// Builds a client for a worker executable located beside the application binaries, using the
    /// budget's soft and hard working-set limits, a 10-second timeout value and a Windows job
    /// sandbox. A missing executable throws FileNotFoundException carrying the full path instead of
    /// returning a client.
    /// </summary>
    private WorkerProcessClient CreateWorker(string executable, ResourceBudget budget)
    {
        var path = System.IO.Path.Combine(System.AppContext.BaseDirectory, executable);
        if (!System.IO.File.Exists(path))
        {
            throw new System.IO.FileNotFoundException(T(
                $"缺少 {executable}。", $"Missing {executable}."), path);
        }
        return new WorkerProcessClient(
            new WorkerLaunchOptions(
                path,
                Array.Empty<string>(),
                TimeSpan.FromSeconds(10),
                budget.SoftWorkerWorkingSetBytes,
                budget.HardWorkerWorkingSetBytes),
            new WindowsJobSandbox());
    }

    /// <summary>
    /// Returns early when _window or _pdfium is null. The first filter entry combines every
    /// supported type and is the one the dialog selects by default; the rest narrow to one family
    /// each.
    /// </summary>
    private async Task OpenAsync()
    {
        if (_window is null || _pdfium is null)
        {
            return;
        }
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = T(
                "支持的文件 (*.pdf;*.doc;*.docx;*.xls;*.xlsx;*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff)|*.pdf;*.doc;*.docx;*.xls;*.xlsx;*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff|PDF 文件 (*.pdf)|*.pdf|Word 文件 (*.doc;*.docx)|*.doc;*.docx|Excel 文件 (*.xls;*.xlsx)|*.xls;*.xlsx|图像文件 (*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff)|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff",
                "Supported files (*.pdf;*.doc;*.docx;*.xls;*.xlsx;*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff)|*.pdf;*.doc;*.docx;*.xls;*.xlsx;*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff|PDF files (*.pdf)|*.pdf|Word files (*.doc;*.docx)|*.doc;*.docx|Excel files (*.xls;*.xlsx)|*.xls;*.xlsx|Image files (*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff)|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff"),
            Multiselect = true,
            CheckFileExists = true,
            Title = T("选择要打开的文件", "Choose files to open")
        };
        if (dialog.ShowDialog(_window) != true)
        {
            return;
        }
        await RouteOpenSelectionAsync(dialog.FileNames);
    }

    /// <summary>
    /// Sends an Open selection to the workflow FileDropPolicy assigns. PDFs open directly without
    /// an entitlement check, while Word, Excel and image conversions run inside
    /// ExecuteCommercialAsync.
    /// </summary>
    private async Task RouteOpenSelectionAsync(IReadOnlyList<string> paths)
    {
        if (_window is null)
        {
            return;
        }
        var decision = FileDropPolicy.Evaluate(paths);
        if (!decision.Accepted)
        {
            // When the policy returns its exact mixed-type drop message, it is replaced with
            // wording about selecting rather than dragging; any other rejection text is localized
            // as is.
            var message = decision.UserMessage == "请将 PDF、Word、Excel 和图片分别拖入处理。"
                ? T(
                    "请按文件类型分别选择处理。",
                    "Select each file type separately.")
                : LocalizeFileDropMessage(decision);
            _window.SetStatus(message);
            System.Windows.MessageBox.Show(
                _window,
                message,
                T("无法打开这些文件", "Cannot open these files"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }
        switch (decision.Workflow)
        {
            case FileDropWorkflow.NativePdf:
                // PDFs open one after another, each awaited before the next.
                foreach (var path in decision.Paths)
                {
                    await OpenPathAsync(path);
                }
                break;
            case FileDropWorkflow.Word:
                // Office conversions are started and left to run in the background; the lambda
                // returns at once, so this await ends when the entitlement check and the start are
                // done.
                await ExecuteCommercialAsync(() =>
                {
                    if (!_wordConversionAvailable)
                    {
                        ShowOfficeUnavailable();
                        return Task.CompletedTask;
                    }
                    StartOfficeConversions(
                        ShellOfficeFamily.Word,
                        decision.Paths);
                    return Task.CompletedTask;
                });
                break;
            case FileDropWorkflow.Excel:
                await ExecuteCommercialAsync(() =>
                {
                    if (!_excelConversionAvailable)
                    {
                        ShowOfficeUnavailable();
                        return Task.CompletedTask;
                    }
                    StartOfficeConversions(
                        ShellOfficeFamily.Excel,
                        decision.Paths);
                    return Task.CompletedTask;
                });
                break;
            case FileDropWorkflow.Images:
                // The image task is stored rather than awaited; its synchronous part, which
                // includes the ordering and save dialogs, still runs before this lambda returns.
                await ExecuteCommercialAsync(() =>
                {
                    _imageConversionTask = ConvertImagesAsync(decision.Paths);
                    return Task.CompletedTask;
                });
                break;
        }
    }

    private void SelectSourcesToConvert()
    {
        if (_window is null)
        {
            return;
        }
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = T(
                "可转换文件 (*.doc;*.docx;*.xls;*.xlsx;*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff)|*.doc;*.docx;*.xls;*.xlsx;*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff",
                "Convertible files (*.doc;*.docx;*.xls;*.xlsx;*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff)|*.doc;*.docx;*.xls;*.xlsx;*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff"),
            Multiselect = true,
            CheckFileExists = true,
            Title = T(
                "选择要转换为 PDF 的源文件",
                "Choose source files to convert to PDF")
        };
        if (dialog.ShowDialog(_window) != true)
        {
            return;
        }
        RouteSelectedSources(dialog.FileNames);
    }

    /// <summary>
    /// Same routing as RouteOpenSelectionAsync but for the Convert command: PDFs are refused with
    /// an "already a PDF" message and the conversions start here without going through
    /// ExecuteCommercialAsync.
    /// </summary>
    private void RouteSelectedSources(IReadOnlyList<string> sourcePaths)
    {
        if (_window is null)
        {
            return;
        }
        var decision = FileDropPolicy.Evaluate(sourcePaths);
        if (!decision.Accepted || decision.Workflow == FileDropWorkflow.NativePdf)
        {
            // The PDF text is chosen by workflow alone, so it is used whenever the policy's
            // workflow is NativePdf, whether or not the selection was accepted.
            var message = decision.Workflow == FileDropWorkflow.NativePdf
                ? T(
                    "PDF 文件已经是 PDF，无需再次转换。",
                    "PDF files are already PDFs and do not need conversion.")
                : LocalizeFileDropMessage(decision);
            _window.SetStatus(message);
            System.Windows.MessageBox.Show(
                _window,
                message,
                T("无法转换这些文件", "Cannot convert these files"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }
        switch (decision.Workflow)
        {
            case FileDropWorkflow.Word:
                if (!_wordConversionAvailable)
                {
                    ShowOfficeUnavailable();
                    return;
                }
                StartOfficeConversions(ShellOfficeFamily.Word, decision.Paths);
                return;
            case FileDropWorkflow.Excel:
                if (!_excelConversionAvailable)
                {
                    ShowOfficeUnavailable();
                    return;
                }
                StartOfficeConversions(ShellOfficeFamily.Excel, decision.Paths);
                return;
            case FileDropWorkflow.Images:
                _imageConversionTask = ConvertImagesAsync(decision.Paths);
                return;
        }
    }

    private void ShowOfficeUnavailable()
    {
        if (_window is null)
        {
            return;
        }
        var message = T(
            "当前电脑未检测到可用的 Microsoft Office。",
            "Microsoft Office is not available on this PC.");
        _window.SetStatus(message);
        System.Windows.MessageBox.Show(
            _window,
            message,
            T("Office 转换不可用", "Office conversion unavailable"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Starts one independent ConvertOfficeAsync per source path, so each file gets its own
    /// placeholder and cleanup; how many actually convert at once is decided by the gate inside
    /// ConvertOfficeAsync.
    /// </summary>
    private void StartOfficeConversions(
        ShellOfficeFamily family,
        IReadOnlyList<string> sourcePaths)
    {
        foreach (var sourcePath in sourcePaths)
        {
            // Each task is recorded before its observer starts, so the observer's Remove finds it
            // even when the task is already complete.
            var task = ConvertOfficeAsync(family, sourcePath);
            _officeConversionTasks.Add(task);
            _ = ObserveOfficeConversionAsync(task);
        }
    }

    /// <summary>
    /// Keeps the fire-and-forget conversions from leaving unobserved exceptions: a failure,
    /// including a cancellation thrown while waiting on the gate, is logged under
    /// OFFICE_PREVIEW_FAILED and the task always leaves _officeConversionTasks.
    /// </summary>
    private async Task ObserveOfficeConversionAsync(Task task)
    {
        try
        {
            await task;
        }
        catch (Exception exception)
        {
            LogException("OFFICE_PREVIEW_FAILED", exception);
        }
        finally
        {
            _officeConversionTasks.Remove(task);
        }
    }

    private void CancelPendingOfficePreviews()
    {
        // Close remains reeentrancy-safe: cancellation causes each converter to
        // release its independent host, while ConvertOfficeAsync owns deletion
        // of its uniquely named Office Native Host output directory.
        foreach (var operation in _pendingOfficePreviews.Values.ToArray())
        {
            operation.Cancellation.Cancel();
        }
    }

    /// <summary>
    /// Converts one Word or Excel file into a temporary preview PDF and opens it as a document. The
    /// temp artifact belongs to this method until the preview document is registered; every exit
    /// path before that, such as cancel, failure, a closed placeholder or a failed open, deletes it
    /// in the finally.
    /// </summary>
    private async Task ConvertOfficeAsync(
        ShellOfficeFamily shellFamily,
        string sourcePath)
    {
        // Snapshot owned registry references before the first await; shutdown may
        // clear App fields while this background conversion is still running.
        if (_window is null || _officeProvider is null ||
            _officePreviewTempStore is null)
        {
            return;
        }
        // Any shell family other than Word is treated as Excel.
        var family = shellFamily == ShellOfficeFamily.Word
            ? OfficeFamily.Word
            : OfficeFamily.Excel;
        var noun = family == OfficeFamily.Word ? "Word" : "Excel";
        var placeholderId = DocumentId.New();
        var artifact = _officePreviewTempStore.Create(family, sourcePath);
        // Store the complete scoped artifact with the placeholder *before* the
        // first await. A rapid File > Close or app shutdown can then request
        // cancellation even while Office host startup itself is still pending.
        var operation = new PendingOfficePreview(artifact, new CancellationTokenSource());
        // Keyed by the placeholder id, which is what lets UpdateConvertToPdfContext and
        // CancelPendingOfficePreviews find this operation while it is still running.
        _pendingOfficePreviews.Add(placeholderId, operation);
        var sourceName = Path.GetFileName(sourcePath);
        // Show the conversion immediately; Office can take a noticeable amount
        // of time to launch, load, paginate, and render the fixed PDF.
        _window.UpsertDocument(new ShellDocument(
            placeholderId,
            $"{sourceName} · {T("正在生成预览", "Preparing preview")}",
            0,
            false,
            0,
            0L));
        _window.SetOfficeConversionBusy(true);
        _window.SetStatus(T($"正在生成 {noun} 临时预览…", $"Preparing a temporary {noun} preview…"));
        try
        {
            // Two independent rendering sessions are more memory-intensive than
            // one. Keep them safe by default: a second user-started conversion
            // waits for the first visible Office PDF to finish.
            await _officePreviewConversionGate.WaitAsync(operation.Cancellation.Token);
            DocumentId? id;
            try
            {
                var result = await _officeProvider.ConvertAsync(
                    new OfficeConversionRequest(
                        family,
                        sourcePath,
                        artifact.PreviewPdfPath,
                        OverwriteExisting: false,
                        Password: null,
                        Timeout: TimeSpan.FromMinutes(5)),
                    operation.Cancellation.Token);
                // Only this exact error code triggers the password prompt, and only once; a second
                // failure with a wrong password falls through to the generic failure message.
                if (!result.Success && result.ErrorCode == "OFFICE_CONVERSION_FAILED")
                {
                    // The host can report the specific encrypted-document
                    // failure as a generic process failure. While the scoped
                    // converter is still open, ask once.
                    var password = _window.PromptForOfficePassword(
                        Path.GetFileName(sourcePath),
                        wrongPassword: false);
                    // Returning here passes through both finally blocks, which release the gate,
                    // remove the placeholder and delete the artifact.
                    if (password is null)
                    {
                        _window.SetStatus(T(
                            "已取消预览。",
                            "Preview cancelled."));
                        return;
                    }
                    result = await _officeProvider.ConvertAsync(
                        new OfficeConversionRequest(
                            family,
                            sourcePath,
                            artifact.PreviewPdfPath,
                            OverwriteExisting: false,
                            Password: password,
                            Timeout: TimeSpan.FromMinutes(5)),
                        operation.Cancellation.Token);
                }
                if (!result.Success)
                {
                    _window.SetStatus(result.ErrorCode == "CANCELLED"
                        ? T("已取消预览。", "Preview cancelled.")
                        : T(
                        "预览未完成，请检查源文件后重试。",
                        "Preview was not created. Check the source file and try again."));
                    return;
                }
            }
            finally
            {
                // Released before the result is opened, so the next queued conversion can start
                // while this preview is being loaded.
                _officePreviewConversionGate.Release();
            }
            // A close or shutdown during conversion throws the finished PDF away; because the
            // preview is not attached, the finally deletes it.
            if (operation.Closed || operation.Cancellation.IsCancellationRequested)
            {
                return;
            }
            _window.RemoveDocument(placeholderId);
            // Recorded so the finally does not try to remove a placeholder that is already gone.
            operation.PlaceholderRemoved = true;
            // Keep distinguishing preview text in the editable title.
            var previewTitle = $"{sourceName} · {T("预览", "Preview")}";
            // Reset and RestoreAnnotations are false for this temporary preview; a null id means
            // the open failed, and the artifact is then deleted on the way out.
            id = await OpenPathAsync(artifact.PreviewPdfPath, new OpenPathPresentation(
                previewTitle,
                Reset: false,
                RestoreAnnotations: false));
            if (id is null)
            {
                return;
            }
            _officePreviewDocuments[id.Value] = new OfficePreviewDocument(artifact, previewTitle);
            UpdateConvertToPdfContext(id);
            // From here the preview document owns the artifact, so the finally no longer deletes
            // it.
            operation.AttachedToDocument = true;
            _window.SetStatus(T(
                $"{sourceName} 预览已就绪；检查页面后使用“转换为 PDF”保存结果。",
                $"{sourceName} preview is ready. Review it, then use Convert to PDF to save the result."));
        }
        finally
        {
            if (!operation.PlaceholderRemoved)
            {
                _window.RemoveDocument(placeholderId);
            }
            _pendingOfficePreviews.Remove(placeholderId);
            if (!operation.AttachedToDocument)
            {
                _officePreviewTempStore.Delete(artifact);
            }
            operation.Cancellation.Dispose();
            // Recomputed from the remaining entries rather than set to false, so the indicator
            // stays on while other previews are still pending.
            _window.SetOfficeConversionBusy(_pendingOfficePreviews.Count > 0);
        }
    }

    /// <summary>
    /// Decides what Convert to PDF means for the active document: an Office preview is saved as a
    /// PDF through SaveAsAsync and not awaited, any other open document is refused as already being
    /// a PDF, and with no active document the user picks source files.
    /// </summary>
    private void HandleConvertToPdfRequested(ShellConvertToPdfRequest request)
    {
        if (_window is null)
        {
            return;
        }
        if (request.ActiveDocumentId is { } activeId &&
            _officePreviewDocuments.ContainsKey(activeId))
        {
            _ = SaveAsAsync(activeId, completingOfficeConversion: true);
            return;
        }
        if (request.ActiveDocumentId is not null)
        {
            _window.SetStatus(T(
                "当前文档已经是 PDF，无需再次转换。",
                "The current document is already a PDF."));
            return;
        }
        SelectSourcesToConvert();
    }

    /// <summary>
    /// Finished previews are checked before pending placeholders; both map the artifact's family to
    /// the Word or Excel preview context, and any other document counts as a native PDF.
    /// </summary>
    private void UpdateConvertToPdfContext(DocumentId? id)
    {
        if (_window is null)
        {
            return;
        }
        if (id is null)
        {
            _window.SetConvertToPdfContext(ShellConvertToPdfContext.SelectableSources);
            return;
        }
        if (_officePreviewDocuments.TryGetValue(id.Value, out var preview))
        {
            _window.SetConvertToPdfContext(preview.Artifact.Family == OfficeFamily.Word
                ? ShellConvertToPdfContext.WordPreview
                : ShellConvertToPdfContext.ExcelPreview);
            return;
        }
        if (_pendingOfficePreviews.TryGetValue(id.Value, out var pending))
        {
            _window.SetConvertToPdfContext(pending.Artifact.Family == OfficeFamily.Word
                ? ShellConvertToPdfContext.WordPreview
                : ShellConvertToPdfContext.ExcelPreview);
            return;
        }
        _window.SetConvertToPdfContext(ShellConvertToPdfContext.NativePdf);
    }

    /// <summary>
    /// NoPrinter and InvalidPages get specific messages; every other status, including any added
    /// later to the enum, falls to the generic printing message.
    /// </summary>
    private void ShowPrintFailure(WindowsPdfPrintResult result)
    {
        if (_window is null)
        {
            return;
        }
        var message = result.Status switch
        {
            WindowsPdfPrintStatus.NoPrinter => T(
                "未找到可用的 Windows 打印机。",
                "No Windows printer is available."),
            WindowsPdfPrintStatus.InvalidPages => T(
                "页码范围无效，请输入文档页数以内的范围。",
                "The page range is invalid. Choose pages within this document."),
            _ => T(
                "打印未完成，请检查打印机状态后重试。",
                "Printing did not complete. Check the printer and try again.")
        };
        _window.SetStatus(message);
        System.Windows.MessageBox.Show(
            _window,
            message,
            T("打印未完成", "Printing did not complete"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }
}
