/*
 * Drives the tray application context and its settings window on the shared UI thread. Private
 * fields such as _settingsForm, _service, _trayMenu and the form's controls are read by
 * reflection, and every read and action goes through Form.Invoke. Tray items are addressed by
 * index: 0 shows the window, 1 toggles pause, 2 toggles startup, 3 fills the diagnostics list and
 * 5 exits, out of six items. Each TrayRun clicks Exit on dispose unless its message loop has
 * already ended.
 */
using System.Reflection;

namespace Normetix.FaceWake.Tests;

public sealed class TrayTests
{
    [Fact]
    public void StartShowsWindowWithPreviewAndTrayOrOnlyTrayInBackground()
    {
        TestSupport.UseFeed("face.avi");
        using (var run = new TrayRun(showInitially: true))
        {
            // The window must appear with a preview image from the face feed.
            run.Eventually(() => run.Form.Visible && run.Field<PictureBox>(run.Form, "_previewBox").Image is not null);
            Assert.True(run.Ui(() => run.Field<NotifyIcon>(run.Context, "_trayIcon").Visible));
            Assert.Equal(6, run.Ui(() => run.Menu.Items.Count));
            // The status label must end with the service's current message.
            run.Eventually(() => run.Field<Label>(run.Form, "_statusLabel").Text.EndsWith(run.Service.Snapshot.Message));
        }
        using (var run = new TrayRun(showInitially: false))
        {
            // A background start shows only the tray icon, not the window.
            Assert.False(run.Ui(() => run.Form.Visible));
            Assert.True(run.Ui(() => run.Field<NotifyIcon>(run.Context, "_trayIcon").Visible));
        }
    }

    [Fact]
    public void EveryTrayItemWorks()
    {
        TestSupport.ResetData();
        AppPaths.EnsureDataDirectory();
        // An unreadable profile is written first, so the context must start and run every item
        // despite it.
        File.WriteAllText(AppPaths.ProfilePath, "damaged");
        TestSupport.UseFeed("face.avi");
        var startupWasEnabled = StartupManager.IsEnabled;
        using var run = new TrayRun(showInitially: false);
        try
        {
            run.Click(0);
            run.Eventually(() => run.Form.Visible);

            var pauseItem = (ToolStripMenuItem)run.Menu.Items[1];
            run.Click(1);
            Assert.True(run.Service.IsPaused);
            run.Eventually(() => pauseItem.Checked && run.Service.Snapshot is { State: RecognitionState.Paused, CameraActive: false });
            run.Click(1);
            Assert.False(run.Service.IsPaused);
            // After resuming, the item loses its check, returns to its expected caption and the
            // camera reopens.
            run.Eventually(() => !pauseItem.Checked && pauseItem.Text == "\u200Fتوقف پایش" && run.Service.Snapshot.CameraActive);

            var startupBox = run.Field<CheckBox>(run.Form, "_startupCheckBox");
            run.Click(2);
            // Item 2 flips the real startup registration, and the window's checkbox must follow.
            Assert.NotEqual(startupWasEnabled, StartupManager.IsEnabled);
            Assert.Equal(StartupManager.IsEnabled, run.Ui(() => startupBox.Checked));
            // Setting the checkbox back must update both the registry and the menu item's check,
            // keeping all three in step.
            run.Ui(() => startupBox.Checked = startupWasEnabled);
            Assert.Equal(startupWasEnabled, StartupManager.IsEnabled);
            Assert.Equal(startupWasEnabled, run.Ui(() => ((ToolStripMenuItem)run.Menu.Items[2]).Checked));

            run.Click(3);
            var diagnostics = run.Field<ListView>(run.Form, "_diagnosticsList");
            // Diagnostics may take up to 30 seconds to fill its six rows.
            run.Eventually(() => diagnostics.Items.Count == 6, 30);
            // The damaged profile's state does not hide the frames that arrive.
            Assert.Equal("\u200Fسالم", run.Ui(() => diagnostics.Items[1].Text));

            run.Click(5);
            // Exited waits up to 15 seconds for Application.Run to return after Exit.
            Assert.True(run.Exited);
        }
        finally
        {
            StartupManager.SetEnabled(startupWasEnabled);
            TestSupport.ResetData();
        }
    }

    [Fact]
    public void WindowEnrollsChoosesCameraZoomsAndHidesOnClose()
    {
        TestSupport.ResetData();
        TestSupport.UseFeed("face.avi");
        using var run = new TrayRun(showInitially: true);
        var preview = run.Field<PictureBox>(run.Form, "_previewBox");
        run.Eventually(() => preview.Image is not null);
        // The pixel at (10, 10) before zooming, compared once zoom is set to 12.
        var unzoomed = run.Ui(() => ((Bitmap)preview.Image!).GetPixel(10, 10));
        run.Ui(() => run.Field<TrackBar>(run.Form, "_zoomTrackBar").Value = 12);
        run.Eventually(() => preview.Image is Bitmap image && image.GetPixel(10, 10) != unzoomed);

        run.Ui(() => run.Field<Button>(run.Form, "_enrollButton").PerformClick());
        // Enrollment must reach the full sample count on the progress bar and update the profile
        // label within 40 seconds.
        run.Eventually(() => run.Field<ProgressBar>(run.Form, "_enrollProgress").Value == FaceEngine.EnrollmentSampleCount
            && run.Field<Label>(run.Form, "_profileLabel").Text.StartsWith("\u200Fچهره ثبت شده است"), 40);

        // Changing the camera number in the window must reach the saved settings.
        run.Ui(() => run.Field<NumericUpDown>(run.Form, "_cameraIndexInput").Value = 2);
        run.Eventually(() => AppSettingsStore.Load().CameraIndex == 2);

        // Closing the window hides it without disposing it, and the application keeps running.
        run.Ui(() => run.Form.Close());
        Assert.False(run.Ui(() => run.Form.Visible || run.Form.IsDisposed));
        Assert.False(run.Exited);
    }

    // Runs the tray context on its own UI thread, as Program does, and reaches into it.
    private sealed class TrayRun : IDisposable
    {
        /// <summary>
        /// Set once Application.Run has returned and the context has been disposed.
        /// </summary>
        private readonly ManualResetEventSlim _exited = new();

        /// <summary>
        /// Blocks until Context is assigned, so the properties below can be used as soon as the
        /// constructor returns.
        /// </summary>
        internal TrayRun(bool showInitially)
        {
            using var ready = new ManualResetEventSlim();
            TestSupport.RunOnUiThread(() =>
            {
                // The show and shutdown handles live only for this run, and the tests never signal
                // them.
                using var show = new EventWaitHandle(false, EventResetMode.AutoReset);
                using var shutdown = new EventWaitHandle(false, EventResetMode.AutoReset);
                using (Context = new FaceWakeApplicationContext(show, shutdown, showInitially))
                {
                    ready.Set();
                    Application.Run(Context);
                }
                _exited.Set();
            });
            ready.Wait();
        }

        internal FaceWakeApplicationContext Context { get; private set; } = null!;
        internal SettingsForm Form => Field<SettingsForm>(Context, "_settingsForm");
        internal RecognitionService Service => Field<RecognitionService>(Context, "_service");
        internal ContextMenuStrip Menu => Field<ContextMenuStrip>(Context, "_trayMenu");
        /// <summary>
        /// Each read waits up to 15 seconds for the loop to end.
        /// </summary>
        internal bool Exited => _exited.Wait(TimeSpan.FromSeconds(15));

        /// <summary>
        /// Reads a private instance field by name; a missing field throws.
        /// </summary>
        internal T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

        /// <summary>
        /// Form.Invoke runs the call on the form's thread and blocks until it returns.
        /// </summary>
        internal T Ui<T>(Func<T> action) => (T)Form.Invoke(action);

        internal void Ui(Action action) => Form.Invoke(action);

        internal void Click(int index) => Ui(() => Menu.Items[index].PerformClick());

        /// <summary>
        /// Evaluates the condition on the UI thread every 100 ms and fails once the deadline
        /// passes, reporting the last snapshot.
        /// </summary>
        internal void Eventually(Func<bool> condition, int seconds = 20)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!Ui(condition))
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out; last snapshot: " + Service.Snapshot);
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // Invoke needs a window handle, so Exit is clicked only when the loop is still running
            // and the form has one; the wait after that is bounded to 30 seconds.
            if (!_exited.IsSet && Form.IsHandleCreated)
            {
                Click(5);
            }
            _exited.Wait(TimeSpan.FromSeconds(30));
        }
    }
}
