/*
 * Coordinates the manager's own self-update: the check, the download and the install after exit
 * are delegated to a backend, while this class tracks the phase, a user-facing message and the
 * release ready to install. CheckAndDownloadAsync runs one pass at a time and moves through
 * Checking and Downloading to Ready, or ends in Current, Unavailable, Idle or Failed.
 * ApplyAfterExit then hands the ready release to the backend and moves to Scheduled, after which
 * checks return at once. Every phase change goes through Set, which raises Changed.
 */
namespace MiteTec.Core;

/// <summary>Version identity for the manager bundle itself, independent of managed addons.</summary>
public sealed record ManagerAppRelease(string Version);

public enum ManagerAppUpdatePhase { Idle, Unavailable, Checking, Downloading, Current, Ready, Failed, Scheduled }

/// <summary>
/// Shared default-on manager self-update state. The UI may decide when it is safe to forget a
/// pending release; this object only owns check/download/scheduled-install coordination.
/// </summary>
public sealed class ManagerAppUpdates {
    private readonly IManagerAppUpdateBackend _backend;
    /// <summary>
    /// Waited on with a zero timeout, so a check that overlaps a running one returns at once
    /// instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    public ManagerAppUpdates(IManagerAppUpdateBackend backend) {
        _backend = backend;
        // Seeds the ready release from whatever the backend already reports as pending, so the
        // next check reports Ready without downloading again.
        ReadyRelease = _backend.PendingRelease;
        Message = "启动后会检查管理器自身的新版本。";
    }

    public ManagerAppUpdatePhase Phase { get; private set; }
    public ManagerAppRelease? ReadyRelease { get; private set; }
    public string Message { get; private set; }
    public DateTimeOffset? LastCheckedAt { get; private set; }
    public bool IsWorking => Phase is ManagerAppUpdatePhase.Checking or ManagerAppUpdatePhase.Downloading;
    /// <summary>
    /// Goes false once Scheduled, even though ReadyRelease is kept.
    /// </summary>
    public bool IsReady => ReadyRelease is not null && Phase is not ManagerAppUpdatePhase.Scheduled;
    public event Action? Changed;

    private void Set(ManagerAppUpdatePhase phase, string message) {
        Phase = phase;
        Message = message;
        Changed?.Invoke();
    }

    public async Task CheckAndDownloadAsync(bool automatic, bool enabled, CancellationToken cancellationToken = default) {
        // Automatic checks obey the enabled setting, while manual checks (automatic false) run
        // regardless of it.
        if (automatic && !enabled) return;
        if (!await _gate.WaitAsync(0, cancellationToken)) return;
        try {
            if (Phase == ManagerAppUpdatePhase.Scheduled) return;
            if (!_backend.IsInstalled) {
                Set(ManagerAppUpdatePhase.Unavailable, "请先用新版 DMG 或 Windows 安装程序安装管理器，再使用自身更新。");
                return;
            }
            if (ReadyRelease is not null) {
                Set(ManagerAppUpdatePhase.Ready, "管理器 v" + ReadyRelease.Version + " 已准备好，可重启更新。");
                return;
            }
            Set(ManagerAppUpdatePhase.Checking, "正在检查管理器自身的新版本…");
            var release = await _backend.CheckAsync(cancellationToken);
            // A cancellation that arrives after the backend returns still ends in Idle instead of
            // recording a result.
            cancellationToken.ThrowIfCancellationRequested();
            LastCheckedAt = DateTimeOffset.UtcNow;
            if (release is null) { Set(ManagerAppUpdatePhase.Current, "管理器已是当前更新源中的最新版本。"); return; }
            Set(ManagerAppUpdatePhase.Downloading, "正在下载管理器 v" + release.Version + "…");
            await _backend.DownloadAsync(release, new InlineProgress(value => {
                // Ignores reports that arrive after the phase has moved on, and clamps the
                // percentage, so a report of 120 shows as 100%.
                if (Phase == ManagerAppUpdatePhase.Downloading)
                    Set(ManagerAppUpdatePhase.Downloading, $"正在下载管理器 v{release.Version} · {Math.Clamp(value, 0, 100)}%");
            }), cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            ReadyRelease = release;
            Set(ManagerAppUpdatePhase.Ready, "管理器 v" + release.Version + " 已准备好。自动更新开启时，退出后安装；也可立即重启更新。");
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            Set(ManagerAppUpdatePhase.Idle, "已停止检查或下载管理器更新，现有程序不受影响。");
        } catch (Exception) {
            Set(ManagerAppUpdatePhase.Failed, "暂时无法检查或下载管理器更新，可稍后重试；现有程序与数据保留。");
        } finally { _gate.Release(); }
    }

    /// <param name="addonOperationBusy">Do not close the app while an addon install/rollback is live.</param>
    public bool ApplyAfterExit(bool enabled, bool restart, bool addonOperationBusy) {
        // Repeated calls after scheduling report success without calling the backend again.
        if (Phase == ManagerAppUpdatePhase.Scheduled) return true;
        // Refuses while a check or download is running, while an addon operation is busy, or when
        // updates are disabled and no restart was asked for; a restart request alone overrides the
        // disabled setting.
        if (ReadyRelease is null || IsWorking || addonOperationBusy || (!enabled && !restart)) return false;
        try {
            _backend.ApplyAfterExit(ReadyRelease, restart);
            Set(ManagerAppUpdatePhase.Scheduled, restart ? "正在退出并重启新版管理器…" : "退出后将安装已下载的管理器更新。");
            return true;
        } catch (Exception) {
            Set(ManagerAppUpdatePhase.Failed, "暂时无法安排管理器更新，旧程序和设置保持原样，可重试。");
            return false;
        }
    }

    /// <summary>
    /// Invokes the callback synchronously on the reporting thread, unlike Progress&lt;T&gt;, which
    /// posts to a captured synchronization context.
    /// </summary>
    private sealed class InlineProgress(Action<int> report) : IProgress<int> {
        public void Report(int value) => report(value);
    }
}

public interface IManagerAppUpdateBackend {
    bool IsInstalled { get; }
    ManagerAppRelease? PendingRelease { get; }
    Task<ManagerAppRelease?> CheckAsync(CancellationToken cancellationToken);
    Task DownloadAsync(ManagerAppRelease release, IProgress<int> progress, CancellationToken cancellationToken);
    /// <summary>Arrange for the prepared bundle to be installed after this process exits, optionally relaunching it.</summary>
    void ApplyAfterExit(ManagerAppRelease release, bool restart);
}
