using System.Drawing.Drawing2D;

namespace Normetix.FaceWake;

/// <summary>
/// Settings window. A user close only hides it unless AllowClose was called, and it takes preview
/// frames only while visible.
/// </summary>
internal sealed class SettingsForm : Form
{
    private const int ZoomStep = 25;

    private readonly RecognitionService _service;
    private readonly Icon _appIcon;
    private readonly Image? _logo;
    /// <summary>
    /// Each Persian string starts with U+200F, the right-to-left mark, so neutral characters at the
    /// start are laid out right to left.
    /// </summary>
    private readonly Label _statusLabel = new() { AutoSize = true, Text = "\u200Fوضعیت: —" };
    private readonly Label _profileLabel = new() { AutoSize = true };
    private readonly PictureBox _previewBox = new() { SizeMode = PictureBoxSizeMode.StretchImage, BackColor = Color.Black };
    private readonly Label _zoomLabel = new() { AutoSize = true, Margin = new Padding(3, 6, 3, 3) };
    /// <summary>
    /// The track bar counts in steps of ZoomStep. With 25, its range 4..12 means 100%..300%, and it
    /// starts at 4, which is 100%.
    /// </summary>
    private readonly TrackBar _zoomTrackBar = new() { Minimum = 100 / ZoomStep, Maximum = 300 / ZoomStep, Value = 100 / ZoomStep, LargeChange = 1, Width = 200 };
    private readonly NumericUpDown _cameraIndexInput = new() { Minimum = 0, Maximum = AppSettingsStore.MaximumCameraIndex, Width = 60, RightToLeft = RightToLeft.No };
    private readonly Button _enrollButton = new() { AutoSize = true, Text = "\u200Fثبت چهره" };
    private readonly ProgressBar _enrollProgress = new() { Maximum = FaceEngine.EnrollmentSampleCount, Width = 240, Margin = new Padding(3, 6, 3, 3) };
    private readonly CheckBox _startupCheckBox = new() { AutoSize = true, Text = "\u200Fاجرا با ورود به ویندوز" };
    private readonly Button _diagnosticsButton = new() { AutoSize = true, Text = "\u200Fعیب\u200Cیابی" };
    private readonly ListView _diagnosticsList = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, RightToLeftLayout = true };
    private Bitmap? _lastFrame;
    private Bitmap? _previewImage;
    private bool _cameraActive;
    private bool _enrolling;
    private bool _closeAllowed;
    private bool _updatingStartup;

    internal SettingsForm(RecognitionService service, AppSettings settings)
    {
        _service = service;
        _appIcon = AppBrand.LoadIcon();
        _logo = AppBrand.LoadLogo();
        Text = "Normetix Face Wake";
        Icon = _appIcon;
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(720, 640);
        MinimumSize = new Size(560, 520);

        var header = CreateRow();
        if (_logo is not null)
        {
            header.Controls.Add(new PictureBox { Image = _logo, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(160, 48) });
        }
        var websiteLink = new LinkLabel { Text = AppBrand.WebsiteUrl, AutoSize = true, Margin = new Padding(3, 6, 3, 3) };
        websiteLink.LinkClicked += (_, _) =>
        {
            try
            {
                AppBrand.OpenWebsite();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "\u200Fباز کردن وب\u200Cسایت انجام نشد.\n\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };
        header.Controls.Add(websiteLink);
        var previewPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };
        previewPanel.Controls.Add(_previewBox);
        // Keeps the preview at 4:3, centred in the panel, whatever size the panel has.
        previewPanel.Resize += (_, _) => _previewBox.Bounds = CalculatePreviewBounds(previewPanel.ClientSize);

        _cameraIndexInput.Value = settings.CameraIndex;
        _cameraIndexInput.ValueChanged += CameraIndexOnValueChanged;
        _zoomTrackBar.ValueChanged += (_, _) => ZoomOnChanged();
        // Called once here so the zoom label has text before the first change.
        ZoomOnChanged();
        _enrollButton.Click += EnrollButtonOnClick;
        _startupCheckBox.CheckedChanged += StartupCheckBoxOnCheckedChanged;
        _diagnosticsButton.Click += (_, _) => StartDiagnostics();
        _diagnosticsList.Columns.Add("\u200Fنتیجه", 90);
        _diagnosticsList.Columns.Add("\u200Fبررسی", 160);
        _diagnosticsList.Columns.Add("\u200Fجزئیات", 420);

        var cameraLabel = new Label { AutoSize = true, Text = "\u200Fدوربین", Margin = new Padding(3, 6, 3, 3) };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(8) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        AddRow(layout, header);
        AddRow(layout, CreateRow(_statusLabel));
        AddRow(layout, CreateRow(_profileLabel));
        AddRow(layout, previewPanel, 60F);
        AddRow(layout, CreateRow(cameraLabel, _cameraIndexInput, _zoomLabel, _zoomTrackBar));
        AddRow(layout, CreateRow(_enrollButton, _enrollProgress));
        AddRow(layout, CreateRow(_startupCheckBox, _diagnosticsButton));
        AddRow(layout, _diagnosticsList, 40F);
        Controls.Add(layout);

        // The checkbox starts from the registered startup state, not from the settings.
        RefreshStartupState();
    }

    internal event EventHandler? StartupStateChanged;

    internal void ApplySnapshot(RecognitionSnapshot snapshot)
    {
        if (IsDisposed)
        {
            return;
        }
        _statusLabel.Text = "\u200Fوضعیت: " + snapshot.Message;
        _profileLabel.Text = (snapshot.ProfileEnrolled ? "\u200Fچهره ثبت شده است" : "\u200Fچهره ثبت نشده است")
            + " — " + (snapshot.IsPaused ? "پایش متوقف است" : "پایش فعال است");
        // While enrolling, the same button cancels instead of starting.
        _enrolling = snapshot.State == RecognitionState.Enrolling;
        _enrollButton.Text = _enrolling ? "\u200Fلغو ثبت" : "\u200Fثبت چهره";
        _cameraActive = snapshot.CameraActive;
        // A stopped camera must not leave its last frame on screen.
        if (!_cameraActive)
        {
            ClearPreview();
        }
    }

    internal void ApplyEnrollmentProgress(int sampleCount)
    {
        // Clamped to 0..Maximum because ProgressBar.Value throws outside its range.
        _enrollProgress.Value = Math.Max(0, Math.Min(sampleCount, _enrollProgress.Maximum));
    }

    /// <summary>
    /// The disabled button is the re-entry guard, so a call made during a run returns at once. The
    /// whole run is capped at 30 seconds.
    /// </summary>
    internal async void StartDiagnostics()
    {
        if (IsDisposed || !_diagnosticsButton.Enabled)
        {
            return;
        }
        _diagnosticsButton.Enabled = false;
        _diagnosticsList.Items.Clear();
        _diagnosticsList.Items.Add(new ListViewItem(new[] { "…", "\u200Fعیب\u200Cیابی", "\u200Fدر حال بررسی…" }));
        IReadOnlyList<DiagnosticItem> items;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            items = (await _service.RunDiagnosticsAsync(timeout.Token)).Items;
        }
        catch (Exception ex)
        {
            // Cancellation here can only come from the timeout, so it is reported as one.
            var detail = ex is OperationCanceledException ? "\u200Fزمان عیب\u200Cیابی به پایان رسید." : ex.Message;
            items = new[] { new DiagnosticItem(DiagnosticLevel.Failure, "\u200Fعیب\u200Cیابی", detail) };
        }
        // The form can be disposed while the await is pending. Its controls must not be touched
        // then.
        if (IsDisposed)
        {
            return;
        }
        _diagnosticsList.Items.Clear();
        foreach (var item in items)
        {
            _diagnosticsList.Items.Add(new ListViewItem(new[] { FormatLevel(item.Level), item.Name, item.Detail }));
        }
        _diagnosticsButton.Enabled = true;
    }

    internal void AllowClose() => _closeAllowed = true;

    internal void RefreshStartupState()
    {
        if (IsDisposed)
        {
            return;
        }
        var enabled = StartupManager.IsEnabled;
        // Suppresses the CheckedChanged handler, so showing the registry state does not write it
        // back.
        _updatingStartup = true;
        _startupCheckBox.Checked = enabled;
        _updatingStartup = false;
    }

    /// <summary>
    /// Largest 4:3 rectangle centred in the space. 640x600 gives 640x480 at (0,60). 800x300 gives
    /// 400x300 at (200,0). A zero or negative side gives Rectangle.Empty.
    /// </summary>
    internal static Rectangle CalculatePreviewBounds(Size available)
    {
        var width = available.Width;
        var height = width * 3 / 4;
        if (height > available.Height)
        {
            height = available.Height;
            width = height * 4 / 3;
        }
        return width <= 0 || height <= 0
            ? Rectangle.Empty
            : new Rectangle((available.Width - width) / 2, (available.Height - height) / 2, width, height);
    }

    /// <summary>
    /// Crops the centre 100/zoom of the source and stretches it back to full size. 640x480 at 200%
    /// takes 320x240 from (160,120). Zoom below 100 counts as 100. The caller owns the returned
    /// bitmap.
    /// </summary>
    internal static Bitmap CreateZoomedPreviewImage(Bitmap source, int zoomPercent)
    {
        var scale = 100f / Math.Max(100, zoomPercent);
        var cropWidth = source.Width * scale;
        var cropHeight = source.Height * scale;
        var crop = new RectangleF((source.Width - cropWidth) / 2f, (source.Height - cropHeight) / 2f, cropWidth, cropHeight);
        var result = new Bitmap(source.Width, source.Height);
        using var graphics = Graphics.FromImage(result);
        // Nearest neighbour copies source pixels without blending them.
        graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
        graphics.PixelOffsetMode = PixelOffsetMode.Half;
        graphics.DrawImage(source, new RectangleF(0, 0, source.Width, source.Height), crop, GraphicsUnit.Pixel);
        return result;
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // Always detach first, so repeated shows never leave two handlers attached. Removing a
        // handler that is not attached does nothing.
        _service.PreviewFrameAvailable -= ServiceOnPreviewFrameAvailable;
        if (Visible && !IsDisposed)
        {
            _service.PreviewFrameAvailable += ServiceOnPreviewFrameAvailable;
        }
        else
        {
            ClearPreview();
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        // Only a user close is turned into Hide. Other close reasons, or a close after AllowClose,
        // go through.
        if (e.CloseReason == CloseReason.UserClosing && !_closeAllowed)
        {
            e.Cancel = true;
            Hide();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Detached before the base dispose so no frame is queued for a dying form.
            _service.PreviewFrameAvailable -= ServiceOnPreviewFrameAvailable;
            ClearPreview();
        }
        base.Dispose(disposing);
        if (disposing)
        {
            // Disposed after the base, because the logo PictureBox and the form's Icon still hold
            // them until then.
            _logo?.Dispose();
            _appIcon.Dispose();
        }
    }

    private void ServiceOnPreviewFrameAvailable(object? sender, CameraPreviewFrame frame)
    {
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }
        Bitmap? decoded = null;
        try
        {
            // GDI+ needs a stream-backed Bitmap's stream for the bitmap's lifetime. The copy is
            // independent, so the stream can close.
            using (var stream = new MemoryStream(frame.BitmapBytes, writable: false))
            using (var image = new Bitmap(stream))
            {
                decoded = new Bitmap(image);
            }
            // Ownership of the decoded bitmap passes to ShowFrame on the UI thread.
            BeginInvoke(new Action<Bitmap>(ShowFrame), decoded);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            decoded?.Dispose();
        }
    }

    private void ShowFrame(Bitmap frame)
    {
        // Frames queued before a hide or a camera stop are dropped, and they are disposed here.
        if (IsDisposed || !Visible || !_cameraActive)
        {
            frame.Dispose();
            return;
        }
        _lastFrame?.Dispose();
        _lastFrame = frame;
        RenderPreview();
    }

    private void RenderPreview()
    {
        if (_lastFrame is not null && !IsDisposed)
        {
            SetPreviewImage(CreateZoomedPreviewImage(_lastFrame, _zoomTrackBar.Value * ZoomStep));
        }
    }

    private void ClearPreview()
    {
        SetPreviewImage(null);
        _lastFrame?.Dispose();
        _lastFrame = null;
    }

    private void SetPreviewImage(Bitmap? image)
    {
        // The box gets its new image before the old one is disposed, so it never paints a disposed
        // bitmap.
        var previous = _previewImage;
        _previewImage = image;
        _previewBox.Image = image;
        previous?.Dispose();
    }

    private void ZoomOnChanged()
    {
        _zoomLabel.Text = "\u200Fبزرگ\u200Cنمایی: " + (_zoomTrackBar.Value * ZoomStep) + "٪";
        RenderPreview();
    }

    private async void CameraIndexOnValueChanged(object? sender, EventArgs e)
    {
        try
        {
            // The cast holds because Maximum is AppSettingsStore.MaximumCameraIndex. A failure
            // shows in the status line instead of escaping this async void handler.
            await _service.SetCameraIndexAsync((int)_cameraIndexInput.Value);
        }
        catch (Exception ex)
        {
            if (!IsDisposed)
            {
                _statusLabel.Text = "\u200Fتغییر دوربین انجام نشد: " + ex.Message;
            }
        }
    }

    private void EnrollButtonOnClick(object? sender, EventArgs e)
    {
        if (_enrolling)
        {
            _service.CancelEnrollment();
            return;
        }
        // Progress restarts from zero for each enrollment.
        _enrollProgress.Value = 0;
        _service.StartEnrollment();
    }

    private void StartupCheckBoxOnCheckedChanged(object? sender, EventArgs e)
    {
        if (_updatingStartup)
        {
            return;
        }
        try
        {
            StartupManager.SetEnabled(_startupCheckBox.Checked);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "\u200Fتنظیم اجرای خودکار انجام نشد.\n\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        // Re-read even after a failure, so the checkbox shows what is actually registered.
        // Listeners are told afterwards.
        RefreshStartupState();
        StartupStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Any level other than Pass or Attention shows as a failure.
    /// </summary>
    private static string FormatLevel(DiagnosticLevel level) => level switch
    {
        DiagnosticLevel.Pass => "\u200Fسالم",
        DiagnosticLevel.Attention => "\u200Fنیاز به توجه",
        _ => "\u200Fخطا"
    };

    private static FlowLayoutPanel CreateRow(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
        row.Controls.AddRange(controls);
        return row;
    }

    /// <summary>
    /// A percent of 0 means an auto-sized row. Rows go in call order, with RowCount as the next
    /// index.
    /// </summary>
    private static void AddRow(TableLayoutPanel layout, Control control, float percent = 0F)
    {
        layout.RowStyles.Add(percent > 0F ? new RowStyle(SizeType.Percent, percent) : new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(control, 0, layout.RowCount);
        layout.RowCount++;
    }
}
