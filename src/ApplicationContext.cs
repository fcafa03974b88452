/*
 * Runs the tray-resident side of the app. It loads settings, creates the recognition service and a
 * settings window, and wires a right-to-left tray menu to both. Service events, power events and
 * two wait handles can fire off the UI thread, so each one goes through DispatchToUi, which
 * marshals onto the settings form's handle and drops work once _exiting or _disposed is set. Exit
 * goes through ExitApplication or ExitThreadCore, and both set _exiting first. Dispose unhooks
 * every event source before it releases the service.
 */
using Microsoft.Win32;
using System.Threading;

namespace Normetix.FaceWake;

internal sealed class FaceWakeApplicationContext : ApplicationContext
{
    private readonly RecognitionService _service;
    private readonly SettingsForm _settingsForm;
    private readonly NotifyIcon _trayIcon;
    private readonly Icon _appIcon;
    private readonly Font _menuBoldFont = new("Segoe UI", 9F, FontStyle.Bold);
    private readonly ContextMenuStrip _trayMenu;
    private readonly ToolStripMenuItem _pauseItem;
    private readonly ToolStripMenuItem _startupItem;
    private readonly RegisteredWaitHandle _showRegistration;
    private readonly RegisteredWaitHandle _shutdownRegistration;
    /// <summary>
    /// These flags are volatile because thread-pool and service callbacks read them as well as the
    /// UI thread.
    /// </summary>
    private volatile bool _exiting;
    private volatile bool _disposed;

    internal FaceWakeApplicationContext(
        EventWaitHandle showEvent,
        EventWaitHandle shutdownEvent,
        bool showInitially)
    {
        var settings = AppSettingsStore.Load();
        _service = new RecognitionService(settings);
        _settingsForm = new SettingsForm(_service, settings);
        // Reading Handle forces the window handle to exist while the form is still hidden.
        // DispatchToUi's IsHandleCreated check then passes, and BeginInvoke can marshal callbacks
        // before the form is ever shown.
        _ = _settingsForm.Handle;
        _appIcon = AppBrand.LoadIcon();

        _trayMenu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes };
        var settingsItem = new ToolStripMenuItem("\u200Fتنظیمات", null, (_, _) => ShowSettings());
        settingsItem.Font = _menuBoldFont;
        _pauseItem = new ToolStripMenuItem("\u200Fتوقف پایش", null, (_, _) => TogglePause());
        // CheckOnClick is off so the check mark only follows StartupManager.IsEnabled, which
        // ToggleStartup reads back after the change succeeds or fails, instead of flipping on
        // every click.
        _startupItem = new ToolStripMenuItem("\u200Fاجرا با ورود به ویندوز", null, (_, _) => ToggleStartup())
        {
            Checked = StartupManager.IsEnabled,
            CheckOnClick = false
        };
        var diagItem = new ToolStripMenuItem("\u200Fعیب\u200Cیابی", null, (_, _) => ShowDiagnostics());
        var exitItem = new ToolStripMenuItem("\u200Fخروج", null, (_, _) => ExitApplication());
        _trayMenu.Items.AddRange(new ToolStripItem[]
        {
            settingsItem,
            _pauseItem,
            _startupItem,
            diagItem,
            new ToolStripSeparator(),
            exitItem
        });

        _trayIcon = new NotifyIcon
        {
            ContextMenuStrip = _trayMenu,
            Icon = _appIcon,
            Text = "Normetix Face Wake",
            Visible = true
        };
        _trayIcon.MouseClick += (_, args) =>
        {
            if (args.Button == MouseButtons.Left)
            {
                ShowSettings();
            }
        };
        // The menu refreshes on each opening because the startup setting and the pause state can
        // change through the settings window or the service while the menu is closed.
        _trayMenu.Opening += (_, _) =>
        {
            RefreshStartupState();
            RefreshPauseState();
        };
        _settingsForm.StartupStateChanged += (_, _) => RefreshStartupState();
        // Closing the settings window ends the whole application. The _exiting guard in
        // ExitApplication stops the re-entry that happens when ExitApplication itself closes the
        // form.
        _settingsForm.FormClosed += (_, _) => ExitApplication();

        _service.SnapshotChanged += ServiceOnSnapshotChanged;
        _service.EnrollmentProgressChanged += ServiceOnEnrollmentProgressChanged;
        // Pushes the current snapshot once so the form, the pause item and the tooltip are correct
        // before the service raises its first change.
        ServiceOnSnapshotChanged(_service, _service.Snapshot);

        SystemEvents.PowerModeChanged += SystemEventsOnPowerModeChanged;
        // Both waits repeat (executeOnlyOnce is false) and never time out, so every signal of
        // showEvent opens the settings and every signal of shutdownEvent exits. The callbacks run
        // on the thread pool, which is why they go through DispatchToUi.
        _showRegistration = ThreadPool.RegisterWaitForSingleObject(
            showEvent,
            (_, _) => DispatchToUi(ShowSettings),
            null,
            Timeout.Infinite,
            false);
        _shutdownRegistration = ThreadPool.RegisterWaitForSingleObject(
            shutdownEvent,
            (_, _) => DispatchToUi(ExitApplication),
            null,
            Timeout.Infinite,
            false);
        if (showInitially)
        {
            ShowSettings();
        }
    }

    private void ServiceOnSnapshotChanged(object? sender, RecognitionSnapshot snapshot)
    {
        DispatchToUi(() =>
        {
            _settingsForm.ApplySnapshot(snapshot);
            _pauseItem.Text = snapshot.IsPaused ? "\u200Fادامهٔ پایش" : "\u200Fتوقف پایش";
            _pauseItem.Checked = snapshot.IsPaused;
            // Scanning, QualityRejected and Cooldown share one active-monitoring label. Any state
            // not listed falls back to the product name.
            var label = snapshot.State switch
            {
                RecognitionState.Scanning or RecognitionState.QualityRejected or RecognitionState.Cooldown
                    => "\u200FNormetix — پایش فعال",
                RecognitionState.Paused => "\u200FNormetix — پایش متوقف",
                RecognitionState.Suspended => "\u200FNormetix — رایانه در خواب",
                RecognitionState.CameraUnavailable => "\u200FNormetix — دوربین در دسترس نیست",
                RecognitionState.ModelsUnavailable => "\u200FNormetix — فایل برنامه آماده نیست",
                RecognitionState.ProfileMissing => "\u200FNormetix — چهره هنوز ثبت نشده",
                RecognitionState.Enrolling => "\u200FNormetix — در حال ثبت چهره",
                RecognitionState.Error => "\u200FNormetix — نیاز به بررسی",
                _ => "Normetix Face Wake"
            };
            // A label longer than 63 characters is replaced with the product name, not truncated.
            _trayIcon.Text = label.Length <= 63 ? label : "Normetix Face Wake";
        });
    }

    private void ServiceOnEnrollmentProgressChanged(object? sender, int sampleCount)
    {
        DispatchToUi(() => _settingsForm.ApplyEnrollmentProgress(sampleCount));
    }

    private void SystemEventsOnPowerModeChanged(object? sender, PowerModeChangedEventArgs args)
    {
        // Once exit has started, suspend and resume are ignored. Power modes other than Resume and
        // Suspend fall through the switch with no effect.
        if (_exiting || _disposed)
        {
            return;
        }
        switch (args.Mode)
        {
            case PowerModes.Resume:
                _service.SetSuspended(false);
                break;
            case PowerModes.Suspend:
                _service.SetSuspended(true);
                break;
        }
    }

    private void TogglePause()
    {
        _service.SetPaused(!_service.IsPaused);
        RefreshPauseState();
        // Copies the service snapshot with IsPaused replaced by the service's current flag, so the
        // form shows the new pause state at once instead of waiting for SnapshotChanged.
        _settingsForm.ApplySnapshot(_service.Snapshot with { IsPaused = _service.IsPaused });
    }

    private void ToggleStartup()
    {
        try
        {
            StartupManager.SetEnabled(!StartupManager.IsEnabled);
            RefreshStartupState();
        }
        catch (Exception ex)
        {
            // The state is refreshed on failure too, so the menu and the form show what
            // StartupManager actually reports, not the toggle that was attempted.
            RefreshStartupState();
            MessageBox.Show(
                _settingsForm,
                "\u200Fتنظیم اجرای خودکار انجام نشد.\n\n" + ex.Message,
                "Normetix Face Wake",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private void ShowDiagnostics()
    {
        ShowSettings();
        _settingsForm.StartDiagnostics();
    }

    private void ShowSettings()
    {
        if (_exiting || _disposed || _settingsForm.IsDisposed)
        {
            return;
        }
        RefreshStartupState();
        _settingsForm.ApplySnapshot(_service.Snapshot);
        // A form that is already visible is only restored from minimized and brought forward. A
        // hidden form is shown, set to Normal and activated.
        if (_settingsForm.Visible)
        {
            if (_settingsForm.WindowState == FormWindowState.Minimized)
            {
                _settingsForm.WindowState = FormWindowState.Normal;
            }
            _settingsForm.Activate();
            return;
        }
        _settingsForm.Show();
        _settingsForm.WindowState = FormWindowState.Normal;
        _settingsForm.Activate();
    }

    private void ExitApplication()
    {
        // Makes exit idempotent, because the form's FormClosed handler and the shutdown event can
        // both call back in here.
        if (_exiting)
        {
            return;
        }
        _exiting = true;
        _trayIcon.Visible = false;
        _settingsForm.AllowClose();
        if (!_settingsForm.IsDisposed)
        {
            _settingsForm.Close();
        }
        // ExitThread calls ExitThreadCore, so setting the flag and hiding the icon happen a second
        // time, which changes nothing.
        ExitThread();
    }

    /// <summary>
    /// Covers exits that reach ExitThread without going through ExitApplication, so the same flags
    /// and tray cleanup still apply.
    /// </summary>
    protected override void ExitThreadCore()
    {
        _exiting = true;
        _trayIcon.Visible = false;
        _settingsForm.AllowClose();
        base.ExitThreadCore();
    }

    protected override void Dispose(bool disposing)
    {
        // A call from the finalizer path, or a second Dispose, only forwards to the base class, so
        // managed cleanup runs once.
        if (!disposing || _disposed)
        {
            base.Dispose(disposing);
            return;
        }

        _disposed = true;
        _exiting = true;
        // Unregister with null does not wait for a callback that is already running. Such a
        // callback sees _disposed set above, and DispatchToUi drops it.
        _showRegistration.Unregister(null);
        _shutdownRegistration.Unregister(null);
        SystemEvents.PowerModeChanged -= SystemEventsOnPowerModeChanged;
        _service.SnapshotChanged -= ServiceOnSnapshotChanged;
        _service.EnrollmentProgressChanged -= ServiceOnEnrollmentProgressChanged;
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        _appIcon.Dispose();
        _trayMenu.Dispose();
        _menuBoldFont.Dispose();
        _settingsForm.AllowClose();
        _settingsForm.Dispose();
        // Blocks the calling thread until the service's asynchronous disposal finishes. Its events
        // are already detached, so no late snapshot can reach disposed controls.
        _service.DisposeAsync().AsTask().GetAwaiter().GetResult();
        base.Dispose(disposing);
    }

    private void RefreshStartupState()
    {
        if (_exiting || _disposed)
        {
            return;
        }
        _startupItem.Checked = StartupManager.IsEnabled;
        _settingsForm.RefreshStartupState();
    }

    private void RefreshPauseState()
    {
        _pauseItem.Checked = _service.IsPaused;
        _pauseItem.Text = _service.IsPaused ? "\u200Fادامهٔ پایش" : "\u200Fتوقف پایش";
    }

    private void DispatchToUi(Action action)
    {
        // Without a handle BeginInvoke cannot marshal, so the action is dropped rather than run on
        // a background thread.
        if (_exiting || _disposed || _settingsForm.IsDisposed || !_settingsForm.IsHandleCreated)
        {
            return;
        }
        // The catch filter swallows InvalidOperationException only while shutdown is underway or
        // the handle is gone. At any other time the exception propagates.
        try
        {
            if (_settingsForm.InvokeRequired)
            {
                _settingsForm.BeginInvoke(() =>
                {
                    // The flags are checked again inside the posted delegate because shutdown can
                    // begin between BeginInvoke and the moment the UI thread runs it.
                    if (!_exiting && !_disposed && !_settingsForm.IsDisposed)
                    {
                        action();
                    }
                });
            }
            else
            {
                action();
            }
        }
        catch (InvalidOperationException) when (
            _exiting
            || _disposed
            || _settingsForm.IsDisposed
            || !_settingsForm.IsHandleCreated)
        {
            // Shutdown won the race with a background service callback.
        }
    }
}
