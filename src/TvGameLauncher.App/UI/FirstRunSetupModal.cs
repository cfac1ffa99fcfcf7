/*
 * Runs a borderless three-step setup window: step 1 runs admin setup, step 2 handles TV pairing
 * and step 3 confirms completion. All three panels are built in the constructor and share one
 * area, and the _step field decides which one is visible. Step 1 ends when _runSetup succeeds or
 * when a background poll of _probeStatus finds setup already complete. Either way _onFirewallReady
 * starts on the thread pool and the form moves to step 2. Step 2 shows the first pending request
 * from PairingManager, updated by its events and by the 900 ms poll, and an approval moves to step
 * 3. The _busy and _pollInFlight flags keep the setup run and the poll ticks from overlapping.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Services;

namespace TvGameLauncher.App.UI;

/// <summary>
/// One-screen first-run wizard: (1) configure private firewall access, (2) wait for TV / approve the pair
/// right here, then (3) finish.
/// </summary>
public sealed class FirstRunSetupModal : Form
{
    /// <summary>
    /// Latest status snapshot, set from the constructor argument and replaced after each probe. It
    /// is read for the public-network and completion checks.
    /// </summary>
    private TvGameLauncher.Core.Models.SystemSetupStatus _status;
    /// <summary>
    /// Synchronous status probe. This class always calls it through Task.Run so a slow check stays
    /// off the UI thread.
    /// </summary>
    private readonly Func<TvGameLauncher.Core.Models.SystemSetupStatus> _probeStatus;
    /// <summary>
    /// Setup runner whose result tuple is unpacked in RunStep1SetupAsync. Its only call passes
    /// !_installApollo first, false second and the private-network switch third.
    /// </summary>
    private readonly Func<bool, bool, bool, Task<(bool ok, bool cancelled, string? error)>> _runSetup;
    /// <summary>
    /// Callback started on a thread pool task each time step 1 advances to step 2, without being
    /// awaited.
    /// </summary>
    private readonly Action _onFirewallReady;
    /// <summary>
    /// Source of pending requests and of the created and resolved events. The events are subscribed
    /// in the constructor and unsubscribed in Dispose.
    /// </summary>
    private readonly PairingManager _pairing;
    /// <summary>
    /// Read once for the initial address label and again on every step 2 refresh.
    /// </summary>
    private readonly Func<string> _getLanAddress;
    private readonly ILauncherLogger _log;

    /// <summary>
    /// Non-client left-button-down message and caption hit-test code. OnDragMouseDown sends them
    /// together so a click drags the borderless window like a title bar.
    /// </summary>
    private const int WmNcLButtonDown = 0xA1;
    private const int HtCaption = 0x2;
    /// <summary>
    /// DWM attribute ids and the rounded-corner value used in OnHandleCreated.
    /// </summary>
    private const int DwmwaWindowCornerPreference = 33;
    private const int DwmwcpRound = 2;
    private const int DwmwaBorderColor = 34;
    /// <summary>
    /// Static, so every instance shares this font for the "PC CONSOLE" wordmark painted in OnPaint.
    /// </summary>
    private static readonly Font FontWordmark = new("Segoe UI Semibold", 10.5f, FontStyle.Bold);

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);

    /// <summary>
    /// The three step panels have the same location and size, and ApplyStepVisuals shows only the
    /// one matching _step.
    /// </summary>
    private readonly Panel _step1Panel;
    private readonly Panel _step2Panel;
    private readonly Panel _step3Panel;
    private readonly StepPillControl _step1Pill;
    private readonly StepPillControl _step2Pill;
    private readonly StepPillControl _step3Pill;

    // Step 1 controls
    private readonly RoundedSurfacePanel _publicWarnPanel;
    /// <summary>
    /// Read only when the current status reports a public network, so its checked state is ignored
    /// on a private one.
    /// </summary>
    private readonly RoundedCheckBox _chkSwitchPrivate;
    private readonly RoundedSurfacePanel _netOkBadge;
    private readonly ChoiceCardButton _btnChoiceApollo;
    private readonly ChoiceCardButton _btnChoiceNoApollo;
    private readonly Label _lblStep1Status;
    private readonly IndeterminateProgressStrip _progressStrip;
    private readonly RoundedActionButton _btnConfigure;
    private readonly RoundedActionButton _btnSkip;
    /// <summary>
    /// Chosen setup mode. It decides the first _runSetup argument, the status text, the Configure
    /// button caption and the poll's completion test. The constructor replaces this default.
    /// </summary>
    private bool _installApollo = true;

    // Step 2 controls
    private readonly RoundedSurfacePanel _pairWaitingCard;
    private readonly Label _lblPairWaiting;
    private readonly Label _lblPairLanAddr;
    private readonly RoundedSurfacePanel _pairReqCard;
    private readonly Label _lblPairReqName;
    private readonly RoundedActionButton _btnApprovePair;
    private readonly RoundedActionButton _btnRejectPair;
    private readonly RoundedActionButton _btnSkipPair;
    /// <summary>
    /// Id of the request shown on the card, or null when none is pending. A change in this id is
    /// how a new request is recognised.
    /// </summary>
    private string? _activePairRequestId;

    // Step 3 controls
    private readonly RoundedActionButton _btnFinish;

    /// <summary>
    /// The poll timer runs for the form's whole life, while the animation timer runs only during a
    /// setup run.
    /// </summary>
    private readonly System.Windows.Forms.Timer _pollTimer;
    private readonly System.Windows.Forms.Timer _animTimer;
    /// <summary>
    /// Current step, 1 to 3. The shown code only ever moves it forward.
    /// </summary>
    private int _step = 1;
    /// <summary>
    /// True while RunStep1SetupAsync is awaiting. Poll ticks return early while it is set, so the
    /// poll cannot move the step during setup.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Used as a 0/1 flag through Interlocked so that only one poll runs at a time.
    /// </summary>
    private int _pollInFlight;

    /// <summary>
    /// True while the modal is visible on the pairing step and handles pairing requests itself.
    /// </summary>
    public bool IsHandlingPairingInline => _step == 2 && !IsDisposed && Visible;

    /// <summary>
    /// Builds every control up front, subscribes to pairing events and starts polling before the
    /// form is shown. Event handlers therefore check IsHandleCreated before calling BeginInvoke.
    /// </summary>
    public FirstRunSetupModal(
        TvGameLauncher.Core.Models.SystemSetupStatus initialStatus,
        Func<TvGameLauncher.Core.Models.SystemSetupStatus> probeStatus,
        Func<bool, bool, bool, Task<(bool ok, bool cancelled, string? error)>> runSetup,
        Action onFirewallReady,
        PairingManager pairing,
        Func<string> getLanAddress,
        ILauncherLogger log)
    {
        _status = initialStatus;
        _probeStatus = probeStatus;
        _runSetup = runSetup;
        _onFirewallReady = onFirewallReady;
        _pairing = pairing;
        _getLanAddress = getLanAddress;
        _log = log;
        // Defaults to the install option unless an external streaming host was detected. For
        // example, IsExternalSunshineDetected true gives false here, so the second card starts
        // selected.
        _installApollo = !_status.IsExternalSunshineDetected;

        Text = "PC Console Setup";
        // No system title bar, so moving the window relies on OnDragMouseDown and closing it
        // relies on the close button.
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(640, 434);
        BackColor = Ps5Theme.BgOled;
        ForeColor = Ps5Theme.TextPrimary;
        DoubleBuffered = true;
        ShowInTaskbar = true;

        var btnClose = new RoundedActionButton(ActionButtonVariant.CloseIcon)
        {
            Text = "✕",
            Size = new Size(32, 32),
            Location = new Point(592, 16),
            TabStop = false
        };
        // Close sets no DialogResult. The close icon, both Skip buttons and Finish therefore all
        // end the form the same way.
        btnClose.Click += (_, _) => Close();
        Controls.Add(btnClose);

        var lblBrand = new Label
        {
            Text = "First-time setup",
            Font = Ps5Theme.FontBrandSub,
            ForeColor = Ps5Theme.TextMuted,
            BackColor = Color.Transparent,
            AutoSize = true,
            Location = new Point(74, 41)
        };
        // The label would otherwise swallow the mouse press, so it forwards drags as well.
        lblBrand.MouseDown += OnDragMouseDown;
        Controls.Add(lblBrand);

        // Wizard step strip
        _step1Pill = new StepPillControl(1, "PC & Firewall") { Location = new Point(28, 76) };
        // Each pill is placed 8 px after the previous pill's right edge, so the spacing follows
        // each pill's own width.
        _step2Pill = new StepPillControl(2, "Pair TV") { Location = new Point(_step1Pill.Right + 8, 76) };
        _step3Pill = new StepPillControl(3, "Ready") { Location = new Point(_step2Pill.Right + 8, 76) };
        Controls.Add(_step1Pill);
        Controls.Add(_step2Pill);
        Controls.Add(_step3Pill);

        // ── STEP 1: firewall + "installation method" choice ─────────────────────
        _step1Panel = new Panel
        {
            Location = new Point(28, 120),
            Size = new Size(584, 290),
            BackColor = Color.Transparent
        };

        // Visibility is set once from the initial status, and later probes don't toggle it or the
        // badge below.
        _publicWarnPanel = new RoundedSurfacePanel(Color.FromArgb(34, 26, 12), Color.FromArgb(105, 251, 191, 36), Ps5Theme.RadiusStrip, false)
        {
            Location = new Point(0, 0),
            Size = new Size(584, 58),
            Visible = _status.IsPublicNetwork
        };
        var lblPubWarn = new Label
        {
            Text = "Public Windows network detected — TV cannot discover this PC.",
            Font = Ps5Theme.FontStripBold,
            ForeColor = Color.FromArgb(253, 230, 138),
            BackColor = Color.Transparent,
            Location = new Point(14, 8),
            AutoSize = true
        };
        // Pre-checked exactly when the network is public, so switching to Private is opt-out.
        _chkSwitchPrivate = new RoundedCheckBox
        {
            Text = "Switch network to Private (recommended on your home Wi-Fi / LAN)",
            Location = new Point(14, 30),
            Size = new Size(554, 22),
            Checked = _status.IsPublicNetwork
        };
        _publicWarnPanel.Controls.Add(lblPubWarn);
        _publicWarnPanel.Controls.Add(_chkSwitchPrivate);
        _step1Panel.Controls.Add(_publicWarnPanel);

        _netOkBadge = new RoundedSurfacePanel(Color.FromArgb(13, 21, 23), Color.FromArgb(46, 52, 211, 153), Ps5Theme.RadiusStrip, false, Ps5Theme.StatusOnline)
        {
            Location = new Point(0, 2),
            Size = new Size(584, 36),
            Visible = !_status.IsPublicNetwork
        };
        var lblNetOk = new Label
        {
            Text = "Home network: Private  ·  Firewall rules apply to Private networks only",
            Font = Ps5Theme.FontStrip,
            ForeColor = Color.FromArgb(167, 243, 208),
            BackColor = Color.Transparent,
            Location = new Point(30, 9),
            AutoSize = true
        };
        _netOkBadge.Controls.Add(lblNetOk);
        _step1Panel.Controls.Add(_netOkBadge);

        // Moves the cards down to clear the 58 px warning strip. On a public network the cards sit
        // at 68 and 146, and on a private one at 48 and 126.
        int choiceTop = _status.IsPublicNetwork ? 68 : 48;
        _btnChoiceApollo = new ChoiceCardButton("Install Apollo + SudoVDA", "Streaming host + virtual display driver + Private firewall rules", "RECOMMENDED")
        {
            Location = new Point(0, choiceTop),
            Size = new Size(584, 68)
        };
        // Card clicks only change the selection. Nothing runs until Configure is pressed.
        _btnChoiceApollo.Click += (_, _) => { _installApollo = true; RefreshChoiceVisuals(); };
        _step1Panel.Controls.Add(_btnChoiceApollo);

        var noApolloTitle = _status.IsExternalSunshineDetected
            ? "Without Apollo (Existing Sunshine detected)"
            : "Without Apollo (Existing Sunshine / Manual)";
        _btnChoiceNoApollo = new ChoiceCardButton(noApolloTitle, "Configure Private firewall rules for PC Console only", null)
        {
            Location = new Point(0, choiceTop + 78),
            Size = new Size(584, 68)
        };
        _btnChoiceNoApollo.Click += (_, _) => { _installApollo = false; RefreshChoiceVisuals(); };
        _step1Panel.Controls.Add(_btnChoiceNoApollo);

        _lblStep1Status = new Label
        {
            Text = "",
            Font = Ps5Theme.FontStrip,
            ForeColor = Ps5Theme.TextSecondary,
            BackColor = Color.Transparent,
            Location = new Point(2, 206),
            Size = new Size(580, 18)
        };
        _step1Panel.Controls.Add(_lblStep1Status);

        // Hidden until a setup run. While visible, _animTimer advances it about every 33 ms.
        _progressStrip = new IndeterminateProgressStrip
        {
            Location = new Point(0, 226),
            Size = new Size(584, 4),
            Visible = false
        };
        _step1Panel.Controls.Add(_progressStrip);

        _btnSkip = new RoundedActionButton(ActionButtonVariant.GhostText)
        {
            Text = "Skip",
            Location = new Point(0, 248),
            Size = new Size(76, 38)
        };
        _btnSkip.Click += (_, _) => Close();
        _step1Panel.Controls.Add(_btnSkip);

        _btnConfigure = new RoundedActionButton(ActionButtonVariant.PrimaryPill)
        {
            Text = "Install & Configure",
            Location = new Point(374, 248),
            Size = new Size(210, 38)
        };
        // The awaited method catches its own exceptions, so this async event lambda does not let
        // setup errors escape.
        _btnConfigure.Click += async (_, _) => await RunStep1SetupAsync();
        _step1Panel.Controls.Add(_btnConfigure);

        Controls.Add(_step1Panel);

        // ── STEP 2: wait for TV / approve pair ────────
        _step2Panel = new Panel
        {
            Location = new Point(28, 120),
            Size = new Size(584, 290),
            BackColor = Color.Transparent,
            Visible = false
        };
        var lblPairTitle = new Label
        {
            Text = "Connect your TV",
            Font = Ps5Theme.FontHeading,
            ForeColor = Ps5Theme.TextPrimary,
            BackColor = Color.Transparent,
            Location = new Point(0, 4),
            AutoSize = true
        };
        var lblPairIntro = new Label
        {
            Text = "Open PC Games on your TV (LG webOS or Android TV) and select this PC.\nThe approval button will appear right here.",
            Font = Ps5Theme.FontBody,
            ForeColor = Ps5Theme.TextSecondary,
            BackColor = Color.Transparent,
            Location = new Point(0, 36),
            Size = new Size(580, 40)
        };

        // The waiting card and the request card occupy almost the same spot, and
        // RefreshStep2PairingUi keeps exactly one of them visible.
        _pairWaitingCard = new RoundedSurfacePanel(Color.FromArgb(14, 18, 28), Color.FromArgb(26, 255, 255, 255), Ps5Theme.RadiusCard, false, leadingDotColor: Ps5Theme.StatusSession)
        {
            Location = new Point(0, 94),
            Size = new Size(584, 62)
        };
        _lblPairWaiting = new Label
        {
            Text = "Waiting for TV connection...",
            Font = Ps5Theme.FontStripBold,
            ForeColor = Ps5Theme.TextPrimary,
            BackColor = Color.Transparent,
            Location = new Point(34, 11),
            AutoSize = true
        };
        _lblPairLanAddr = new Label
        {
            Text = _getLanAddress(),
            Font = Ps5Theme.FontMono,
            ForeColor = Ps5Theme.TextMuted,
            BackColor = Color.Transparent,
            Location = new Point(34, 33),
            AutoSize = true
        };
        _pairWaitingCard.Controls.Add(_lblPairWaiting);
        _pairWaitingCard.Controls.Add(_lblPairLanAddr);

        _pairReqCard = new RoundedSurfacePanel(Color.FromArgb(18, 23, 34), Color.FromArgb(110, 255, 255, 255), Ps5Theme.RadiusCard, true)
        {
            Location = new Point(0, 92),
            Size = new Size(584, 88),
            Visible = false
        };
        var lblPairReqKicker = new Label
        {
            Text = "TV WANTS TO PAIR",
            Font = Ps5Theme.FontKicker,
            ForeColor = Ps5Theme.StatusSession,
            BackColor = Color.Transparent,
            Location = new Point(18, 16),
            AutoSize = true
        };
        // Sample text that RefreshStep2PairingUi overwrites before the request card is first
        // shown.
        _lblPairReqName = new Label
        {
            Text = "Living Room TV",
            Font = Ps5Theme.FontCardTitle,
            ForeColor = Ps5Theme.TextPrimary,
            BackColor = Color.Transparent,
            Location = new Point(18, 39),
            AutoSize = true
        };
        _btnApprovePair = new RoundedActionButton(ActionButtonVariant.PrimaryPill)
        {
            Text = "Approve",
            Location = new Point(366, 25),
            Size = new Size(106, 38)
        };
        // Both buttons act on _activePairRequestId, which is set whenever the request card is
        // shown.
        _btnApprovePair.Click += (_, _) => HandlePairDecision(true);
        _btnRejectPair = new RoundedActionButton(ActionButtonVariant.SecondaryPill)
        {
            Text = "Reject",
            Location = new Point(480, 25),
            Size = new Size(86, 38)
        };
        _btnRejectPair.Click += (_, _) => HandlePairDecision(false);
        _pairReqCard.Controls.Add(lblPairReqKicker);
        _pairReqCard.Controls.Add(_lblPairReqName);
        _pairReqCard.Controls.Add(_btnApprovePair);
        _pairReqCard.Controls.Add(_btnRejectPair);

        _btnSkipPair = new RoundedActionButton(ActionButtonVariant.GhostText)
        {
            Text = "Skip for now",
            Location = new Point(474, 248),
            Size = new Size(110, 38)
        };
        _btnSkipPair.Click += (_, _) => Close();

        _step2Panel.Controls.Add(lblPairTitle);
        _step2Panel.Controls.Add(lblPairIntro);
        _step2Panel.Controls.Add(_pairWaitingCard);
        _step2Panel.Controls.Add(_pairReqCard);
        _step2Panel.Controls.Add(_btnSkipPair);
        Controls.Add(_step2Panel);

        // ── STEP 3: done ──────────────────────────────────────────────────────
        _step3Panel = new Panel
        {
            Location = new Point(28, 120),
            Size = new Size(584, 290),
            BackColor = Color.Transparent,
            Visible = false
        };
        var doneCard = new RoundedSurfacePanel(Color.FromArgb(13, 21, 23), Color.FromArgb(62, 52, 211, 153), Ps5Theme.RadiusCard, true)
        {
            Location = new Point(0, 20),
            Size = new Size(584, 114)
        };
        var lblDoneTitle = new Label
        {
            Text = "✓  You're all set!",
            Font = Ps5Theme.FontHeading,
            ForeColor = Ps5Theme.StatusOnline,
            BackColor = Color.Transparent,
            Location = new Point(22, 20),
            AutoSize = true
        };
        var lblDoneDesc = new Label
        {
            Text = "Your PC and TV are ready. PC Console will run quietly in your system tray.",
            Font = Ps5Theme.FontBody,
            ForeColor = Ps5Theme.TextSecondary,
            BackColor = Color.Transparent,
            Location = new Point(22, 56),
            Size = new Size(540, 42)
        };
        doneCard.Controls.Add(lblDoneTitle);
        doneCard.Controls.Add(lblDoneDesc);

        _btnFinish = new RoundedActionButton(ActionButtonVariant.PrimaryPill)
        {
            Text = "Finish",
            Location = new Point(454, 248),
            Size = new Size(130, 38)
        };
        _btnFinish.Click += (_, _) => Close();
        _step3Panel.Controls.Add(doneCard);
        _step3Panel.Controls.Add(_btnFinish);
        Controls.Add(_step3Panel);

        MouseDown += OnDragMouseDown;

        // These events may be raised off the UI thread, so both handlers post their work with
        // BeginInvoke.
        _pairing.PairingRequestCreated += OnPairingRequestChanged;
        _pairing.PairingRequestResolved += OnPairingRequestResolved;

        // Poll cadence: 0.9s keeps the UI responsive to TV events.
        _pollTimer = new System.Windows.Forms.Timer { Interval = 900 };
        // The task is discarded. Overlapping ticks are handled inside PollLiveStateAsync by the
        // _busy check and the _pollInFlight flag.
        _pollTimer.Tick += (_, _) => _ = PollLiveStateAsync();
        _pollTimer.Start();

        // Created stopped, and started only by RunStep1SetupAsync.
        _animTimer = new System.Windows.Forms.Timer { Interval = 33 };
        _animTimer.Tick += (_, _) => { if (_progressStrip.Visible) _progressStrip.Advance(); };

        // Syncs the card selection, button caption and step panels with the initial _installApollo
        // and _step values.
        RefreshChoiceVisuals();
        ApplyStepVisuals();
    }

    /// <summary>
    /// Detaches from PairingManager so it stops calling into a disposed form, then stops the timers
    /// so no tick runs after disposal.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _pairing.PairingRequestCreated -= OnPairingRequestChanged;
            _pairing.PairingRequestResolved -= OnPairingRequestResolved;
            _pollTimer.Stop();
            _pollTimer.Dispose();
            _animTimer.Stop();
            _animTimer.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Window attributes need a handle, so they are set here. The returned HRESULTs are ignored,
    /// and the empty catch also swallows any exception from the native calls.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        try
        {
            // Rounded window corners and border color on Windows 11.
            int pref = DwmwcpRound;
            DwmSetWindowAttribute(Handle, DwmwaWindowCornerPreference, ref pref, sizeof(int));
            // This raw value goes to DWM unchanged as the border color attribute.
            int borderColor = 0x004C4C36;
            DwmSetWindowAttribute(Handle, DwmwaBorderColor, ref borderColor, sizeof(int));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Paints the header directly on the form background behind the child controls: a glow, the
    /// wordmark, two dividers and the emblem.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // Subtle top glow
        using (var glowPath = new GraphicsPath())
        {
            // The ellipse starts 110 px above the client area, so only its lower part shows. The
            // brush fades from a faint white center to fully transparent edges, and the fill is
            // clipped to the top 160 px.
            glowPath.AddEllipse(60, -110, 520, 260);
            using var glow = new PathGradientBrush(glowPath)
            {
                CenterColor = Color.FromArgb(24, 255, 255, 255),
                SurroundColors = [Color.FromArgb(0, Ps5Theme.BgOled.R, Ps5Theme.BgOled.G, Ps5Theme.BgOled.B)]
            };
            g.FillRectangle(glow, 0, 0, Width, 160);
        }

        // Brand mark + wordmark
        Ps5Theme.DrawTrackedText(g, "PC CONSOLE", FontWordmark, Ps5Theme.TextPrimary, 74f, 20f, 3f);

        // Divider lines.
        using (var divider = new Pen(Color.FromArgb(16, 255, 255, 255), 1))
        {
            // The first line sits between the pill strip (y 76) and the panels (y 120). The
            // second, at panel-relative y 236, falls just above the button row at 248.
            g.DrawLine(divider, 28, 112, Width - 28, 112);
            g.DrawLine(divider, 28, 356, Width - 28, 356);
        }

        // Centered at (46, 39) at 0.36 scale, which puts it left of the wordmark at x 74.
        DrawGamepadEmblem(g, 46f, 39f, 0.36f);
    }

    /// <summary>
    /// Draws a rounded outline, a cross and two filled dots, with every size multiplied by scale.
    /// At 0.36 the body is 37.44 by 22.32 with a corner radius of 10.08, so its top-left is at (cx
    /// − 18.72, cy − 11.16).
    /// </summary>
    private static void DrawGamepadEmblem(Graphics g, float cx, float cy, float scale)
    {
        using var outlinePen = new Pen(Ps5Theme.TextPrimary, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        using var creasePen = new Pen(Ps5Theme.TextPrimary, 1.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        using var fillBrush = new SolidBrush(Ps5Theme.TextPrimary);

        float bodyW = 104f * scale;
        float bodyH = 62f * scale;
        float capR = 28f * scale;
        float left = cx - bodyW / 2f;
        float top = cy - bodyH / 2f;

        using var cap = new GraphicsPath();
        // Four quarter arcs run clockwise from the top-left corner, and CloseFigure joins them. At
        // 0.36 the 20.16 arc height is just under the 22.32 body height, which leaves short
        // straight sides.
        cap.AddArc(left, top, capR * 2, capR * 2, 180, 90);
        cap.AddArc(left + bodyW - capR * 2, top, capR * 2, capR * 2, 270, 90);
        cap.AddArc(left + bodyW - capR * 2, top + bodyH - capR * 2, capR * 2, capR * 2, 0, 90);
        cap.AddArc(left, top + bodyH - capR * 2, capR * 2, capR * 2, 90, 90);
        cap.CloseFigure();
        g.DrawPath(outlinePen, cap);

        // D-pad (cross) on the left grip.
        float padX = cx - 20f * scale;
        float arm = 8.5f * scale;
        g.DrawLine(creasePen, padX - arm, cy, padX + arm, cy);
        g.DrawLine(creasePen, padX, cy - arm, padX, cy + arm);

        // Action buttons on the right grip.
        float dotR = 4f * scale;
        g.FillEllipse(fillBrush, (cx + 16f * scale) - dotR, (cy - 6f * scale) - dotR, dotR * 2, dotR * 2);
        g.FillEllipse(fillBrush, (cx + 27f * scale) - dotR, (cy + 6f * scale) - dotR, dotR * 2, dotR * 2);
    }

    private void OnDragMouseDown(object? sender, MouseEventArgs e)
    {
        // Only the left button drags. Releasing capture first lets the posted message start the
        // system move loop.
        if (e.Button != MouseButtons.Left) return;
        ReleaseCapture();
        SendMessage(Handle, WmNcLButtonDown, HtCaption, 0);
    }

    private void OnPairingRequestChanged(PairingRequestSummary _)
    {
        // BeginInvoke needs a window handle, so events before creation or after disposal are
        // dropped. The catch covers disposal racing with the call.
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(new Action(RefreshStep2PairingUi)); } catch { /* shutting down */ }
    }

    private void OnPairingRequestResolved(PairingRequestSummary result)
    {
        if (IsDisposed || !IsHandleCreated) return;
        // An approved pairing advances straight to step 3 without waiting for the poll timer.
        try
        {
            BeginInvoke(new Action(() =>
            {
                // The form can be disposed between the post and the execution of this delegate, so
                // the check runs again here.
                if (IsDisposed) return;
                // Only an approved pairing while on step 2 jumps to step 3. Any other resolution,
                // such as a rejection or an approval seen on another step, just redraws the step
                // 2 cards.
                if (_step == 2 && result.Status == PairingRequestStatus.Approved)
                {
                    _step = 3;
                    ApplyStepVisuals();
                    Activate();
                    return;
                }
                RefreshStep2PairingUi();
            }));
        }
        catch { /* shutting down */ }
    }

    private void RefreshStep2PairingUi()
    {
        // Runs only on step 2, so calls that arrive late after the step has moved on do nothing.
        if (IsDisposed || _step != 2) return;
        _lblPairLanAddr.Text = _getLanAddress();
        var pendings = _pairing.GetPendingRequests();
        // Only the first pending request is shown. Any others wait until it is resolved and the
        // list is read again.
        if (pendings.Count > 0)
        {
            var req = pendings[0];
            // Comparing ids separates a newly arrived request from the same one seen again on a
            // later poll.
            var isNewRequest = req.RequestId != _activePairRequestId;
            _activePairRequestId = req.RequestId;
            // Shows the client name alone when no remote IP is known, otherwise the name followed
            // by the IP in parentheses.
            _lblPairReqName.Text = string.IsNullOrWhiteSpace(req.RemoteIp) ? req.ClientName : $"{req.ClientName} ({req.RemoteIp})";
            _pairWaitingCard.Visible = false;
            _pairReqCard.Visible = true;
            // Raise the modal once per request so the approval buttons are front-and-center
            // without taking focus back on every poll tick.
            if (isNewRequest) Activate();
        }
        else
        {
            // Clearing the id makes HandlePairDecision do nothing until a request appears again.
            _activePairRequestId = null;
            _pairReqCard.Visible = false;
            _pairWaitingCard.Visible = true;
        }
    }

    /// <summary>
    /// Locks the step 1 controls, runs setup and re-probes the status. It then advances to step 2
    /// on success or shows a cancel or failure message, and restores the controls in finally.
    /// </summary>
    private async Task RunStep1SetupAsync()
    {
        // Blocks re-entry from repeated clicks and keeps the poll from acting while setup runs.
        if (_busy || IsDisposed) return;
        _busy = true;
        _btnConfigure.Enabled = false;
        _btnChoiceApollo.Enabled = false;
        _btnChoiceNoApollo.Enabled = false;
        _btnSkip.Enabled = false;
        _lblStep1Status.ForeColor = Ps5Theme.StatusSession;
        _lblStep1Status.Text = _installApollo
            ? "Configuring firewall and installing Apollo + SudoVDA (may take ~30s)..."
            : "Configuring Private Windows Firewall rules...";
        _progressStrip.Visible = true;
        _animTimer.Start();

        try
        {
            // The private switch is requested only if the network is public and the box is still
            // checked.
            var switchPrivate = _status.IsPublicNetwork && _chkSwitchPrivate.Checked;
            var (ok, cancelled, error) = await _runSetup(!_installApollo, false, switchPrivate);
            // The form may have been closed during the await, so it returns before touching
            // controls.
            if (IsDisposed) return;

            // Re-probes after every outcome, including cancel and failure, so _status reflects
            // whatever setup changed.
            _status = await Task.Run(() => _probeStatus());
            if (IsDisposed) return;

            // A cancel result is checked before ok, so it always takes the warning path.
            if (cancelled)
            {
                _lblStep1Status.ForeColor = Ps5Theme.StatusWarning;
                _lblStep1Status.Text = "Administrator approval was cancelled.";
                return;
            }

            if (ok)
            {
                // Don't block the UI on the firewall-ready callback.
                _ = Task.Run(_onFirewallReady);
                _step = 2;
                ApplyStepVisuals();
                // Fills the step 2 cards right away instead of waiting up to 900 ms for the next
                // poll.
                RefreshStep2PairingUi();
                Activate();
            }
            else
            {
                _lblStep1Status.ForeColor = Ps5Theme.StatusDanger;
                _lblStep1Status.Text = string.IsNullOrWhiteSpace(error)
                    ? "Setup failed."
                    : $"Setup failed: {error}";
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and their message is shown. The label is touched only if the
            // form still exists.
            _log.Log("setup", "WARN: FirstRunSetupModal setup error: " + ex.Message);
            if (!IsDisposed)
            {
                _lblStep1Status.ForeColor = Ps5Theme.StatusDanger;
                _lblStep1Status.Text = ex.Message;
            }
        }
        finally
        {
            // _busy is cleared even after disposal so the flag never stays stuck. The controls are
            // re-enabled after success too, with the step 1 panel already hidden.
            _busy = false;
            if (!IsDisposed)
            {
                _animTimer.Stop();
                _progressStrip.Visible = false;
                _btnConfigure.Enabled = true;
                _btnChoiceApollo.Enabled = true;
                _btnChoiceNoApollo.Enabled = true;
                _btnSkip.Enabled = true;
            }
        }
    }

    private async Task PollLiveStateAsync()
    {
        // Does nothing while setup is running, which leaves the step change to RunStep1SetupAsync.
        if (_busy || IsDisposed) return;
        // Skip the tick entirely if the previous one is still running.
        if (Interlocked.Exchange(ref _pollInFlight, 1) != 0) return;
        try
        {
            if (_step == 1)
            {
                // Background probe so a slow status check can't freeze the modal.
                var refreshed = await Task.Run(() => _probeStatus());
                // Setup may have started, or the form closed, while the probe ran, so this result
                // is discarded in that case.
                if (IsDisposed || _busy) return;
                _status = refreshed;
                // With _installApollo false, a configured firewall on a private network is enough.
                // With it true, the install must also be detected.
                var done = _status.IsFirewallConfigured
                    && !_status.IsPublicNetwork
                    && (!_installApollo || _status.IsApolloInstalled);
                // Advances when admin setup is no longer needed or the chosen setup is already
                // complete, for example after it was done outside this window.
                if (!_status.NeedsAdminSetup || done)
                {
                    _ = Task.Run(_onFirewallReady);
                    _step = 2;
                    ApplyStepVisuals();
                    RefreshStep2PairingUi();
                    Activate();
                }
                return;
            }

            // On step 3 a tick does nothing.
            if (_step == 2)
            {
                RefreshStep2PairingUi();
            }
        }
        catch { /* shutting down */ }
        finally
        {
            // Always cleared so the next tick can run.
            Interlocked.Exchange(ref _pollInFlight, 0);
        }
    }

    private void HandlePairDecision(bool approve)
    {
        // Works on the id stored when the card was last refreshed, not a fresh query.
        if (string.IsNullOrWhiteSpace(_activePairRequestId)) return;
        var requestId = _activePairRequestId!;

        if (approve)
        {
            var result = _pairing.ApprovePairingRequest(requestId);
            // On failure the step stays at 2 and the card stays as it was.
            if (result.Success)
            {
                // Same behaviour as the resolved callback — the success path doesn't have
                // to wait for the periodic poll to flip steps.
                _step = 3;
                ApplyStepVisuals();
            }
        }
        else
        {
            _pairing.RejectPairingRequest(requestId);
            // Refreshes at once so the next pending request, or the waiting card, appears without
            // waiting for a poll.
            RefreshStep2PairingUi();
        }
    }

    private void RefreshChoiceVisuals()
    {
        // Exactly one card shows as selected, and the Configure caption matches the chosen mode.
        _btnChoiceApollo.IsSelected = _installApollo;
        _btnChoiceNoApollo.IsSelected = !_installApollo;
        _btnConfigure.Text = _installApollo ? "Install & Configure" : "Configure Firewall";
    }

    private void ApplyStepVisuals()
    {
        // Exactly one panel is visible for any _step value from 1 to 3.
        _step1Panel.Visible = _step == 1;
        _step2Panel.Visible = _step == 2;
        _step3Panel.Visible = _step == 3;

        _step1Pill.SetState(active: _step == 1, done: _step > 1);
        _step2Pill.SetState(active: _step == 2, done: _step > 2);
        // The last pill counts as both active and done once step 3 is reached, because nothing
        // comes after it.
        _step3Pill.SetState(active: _step == 3, done: _step == 3);
    }
}
