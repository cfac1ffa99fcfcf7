/*
 * Shows one pending TV pairing request as a small always-on-top card in the bottom-right of the
 * primary work area. The card has Approve and Reject buttons and a seconds countdown to the
 * request's expiry. The constructor captures the request fields and localized strings, builds the
 * fonts and buttons, positions the card and starts a half-second timer; painting then reads only
 * those captured values. Approve, Reject and expiry all set the _resolved flag, so each form acts
 * on one outcome and then closes. Expiry closes the form without calling either callback.
 */
using System.Drawing;
using TvGameLauncher.Core.Services;

namespace TvGameLauncher.App.UI;

/// <summary>
/// TV Console desktop pairing approval popup. Borderless, non-activating,
/// bottom-right; the visual style comes from <see cref="Ps5Theme"/>.
/// </summary>
public sealed class PairingConfirmForm : Form
{
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_TOPMOST = 0x00000008;

    private readonly string _requestId;
    private readonly DateTime _expiresAtUtc;
    /// <summary>
    /// Both callbacks receive the request id. The form invokes at most one of them, guarded by
    /// _resolved.
    /// </summary>
    private readonly System.Action<string> _onApprove;
    private readonly System.Action<string> _onReject;
    private readonly string _kickerText;
    private readonly string _clientTitle;
    private readonly string _clientIp;
    private readonly string _subtitleText;
    private readonly System.Windows.Forms.Timer _countdownTimer;
    private readonly Font _kickerFont;
    private readonly Font _timerFont;
    private readonly Font _titleFont;
    private readonly Font _bodyFont;
    private readonly Font _approveFont;
    private readonly Font _rejectFont;
    private bool _hasDwmChrome;
    /// <summary>
    /// Whole seconds left until expiry, rounded up and floored at zero. It is painted in the
    /// top-right corner, and that area is repainted only when the value changes.
    /// </summary>
    private int _remainingSeconds;
    /// <summary>
    /// Set once the request is approved, rejected or timed out; any later click or tick then does
    /// nothing.
    /// </summary>
    private bool _resolved;

    public string RequestId => _requestId;

    public PairingConfirmForm(
        PairingRequestSummary request,
        bool isPolish,
        System.Action<string> onApprove,
        System.Action<string> onReject)
    {
        _requestId = request.RequestId;
        _expiresAtUtc = request.ExpiresAtUtc;
        _onApprove = onApprove;
        _onReject = onReject;

        _kickerText = isPolish ? "PC CONSOLE  ·  NOWY TELEWIZOR" : "PC CONSOLE  ·  NEW TV CONNECTION";
        // A null, empty or whitespace client name falls back to a generic localized label; any
        // other name is trimmed.
        _clientTitle = string.IsNullOrWhiteSpace(request.ClientName)
            ? (isPolish ? "Telewizor" : "TV Client")
            : request.ClientName.Trim();
        // A null address becomes empty, and the paint code then draws the client title on its own.
        _clientIp = request.RemoteIp?.Trim() ?? string.Empty;
        _subtitleText = isPolish ? "Chce się połączyć z tym komputerem." : "Wants to connect to this PC.";

        // Fonts are owned by the form and released in Dispose.
        _kickerFont = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold);
        _timerFont = new Font("Segoe UI Semibold", 9f, FontStyle.Regular);
        _titleFont = new Font("Segoe UI Semibold", 11.5f, FontStyle.Bold);
        _bodyFont = new Font("Segoe UI", 9.5f, FontStyle.Regular);
        _approveFont = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);
        _rejectFont = new Font("Segoe UI Semibold", 9.5f, FontStyle.Regular);

        Name = "PcConsolePairingConfirmForm";
        Text = isPolish ? "PC Console — Potwierdź parowanie TV" : "PC Console — Confirm TV Pairing";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;
        BackColor = Ps5Theme.SurfaceCard;
        Opacity = 0.98;
        // The size is fixed, and all button and text rectangles below are hard-coded against it.
        // For example, 176-wide buttons at x=22 and x=210 leave 12 px between them and a 22 px
        // right margin (408 - 386 = 22).
        Width = 408;
        Height = 166;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        Paint += OnPopupPaint;

        var approveButton = new ConsolePillButton(primary: true)
        {
            Name = "ApproveButton",
            Left = 22,
            Top = 108,
            Width = 176,
            Height = 36,
            Font = _approveFont,
            Text = isPolish ? "Zatwierdź" : "Approve"
        };
        approveButton.Click += (_, __) => HandleApprove();

        var rejectButton = new ConsolePillButton(primary: false)
        {
            Name = "RejectButton",
            Left = 210,
            Top = 108,
            Width = 176,
            Height = 36,
            Font = _rejectFont,
            Text = isPolish ? "Odrzuć" : "Reject"
        };
        rejectButton.Click += (_, __) => HandleReject();

        Controls.Add(approveButton);
        Controls.Add(rejectButton);

        // Positioning reads Width and Height, so it must run after they are set.
        PositionBottomRight();
        // The first countdown value is computed before the timer starts, so the first paint
        // already shows the right number.
        UpdateRemainingSeconds();
        // A 500 ms interval samples the clock twice a second, so the shown value changes soon
        // after each whole-second boundary passes.
        _countdownTimer = new System.Windows.Forms.Timer { Interval = 500 };
        _countdownTimer.Tick += (_, __) => OnCountdownTick();
        _countdownTimer.Start();
    }

    /// <summary>
    /// The popup appears without taking focus from the window that has it.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // WS_EX_TOOLWINDOW keeps the popup out of the taskbar and Alt+Tab; WS_EX_TOPMOST keeps
            // it above normal windows.
            cp.ExStyle |= WS_EX_TOOLWINDOW | WS_EX_TOPMOST;
            return cp;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The returned flag is stored and passed to DrawCardBackground on every paint.
        _hasDwmChrome = Ps5Theme.ApplyRoundedCardChrome(this, Ps5Theme.RadiusCard);
    }

    private void OnPopupPaint(object? sender, PaintEventArgs e)
    {
        var graphics = e.Graphics;
        Ps5Theme.DrawCardBackground(graphics, ClientRectangle, _hasDwmChrome, Ps5Theme.RadiusCard);
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        Ps5Theme.DrawStatusDot(graphics, 24f, 22f, 7.5f, Ps5Theme.StatusSession);
        using var kickerBrush = new SolidBrush(Ps5Theme.TextSecondary);
        graphics.DrawString(_kickerText, _kickerFont, kickerBrush, new RectangleF(40f, 17f, 286f, 20f));

        using var timerBrush = new SolidBrush(Ps5Theme.TextMuted);
        using var timerFormat = new StringFormat
        {
            Alignment = StringAlignment.Far,
            LineAlignment = StringAlignment.Near
        };
        // The text is right-aligned in a box ending at x=386, the same right edge as the Reject
        // button.
        graphics.DrawString($"{_remainingSeconds} s", _timerFont, timerBrush, new RectangleF(320f, 17f, 66f, 20f), timerFormat);

        using var titleBrush = new SolidBrush(Ps5Theme.TextPrimary);
        // Single line with an ellipsis, so a long client name is cut off instead of wrapping into
        // the subtitle row.
        using var rowFormat = new StringFormat
        {
            Alignment = StringAlignment.Near,
            LineAlignment = StringAlignment.Near,
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.NoWrap
        };
        // The address is appended after a middle dot only when one is known.
        var clientLine = string.IsNullOrEmpty(_clientIp) ? _clientTitle : $"{_clientTitle}  ·  {_clientIp}";
        graphics.DrawString(clientLine, _titleFont, titleBrush, new RectangleF(22f, 46f, 364f, 26f), rowFormat);

        using var bodyBrush = new SolidBrush(Ps5Theme.TextSecondary);
        graphics.DrawString(_subtitleText, _bodyFont, bodyBrush, new RectangleF(22f, 72f, 364f, 22f), rowFormat);
    }

    private void PositionBottomRight()
    {
        // WorkingArea excludes the taskbar. If there is no primary screen, the first screen is
        // used; if there are no screens, the form keeps its current location.
        var area = Screen.PrimaryScreen?.WorkingArea ?? Screen.AllScreens.FirstOrDefault()?.WorkingArea;
        if (area == null)
        {
            return;
        }

        const int margin = 22;
        // Example: a 1920x1040 working area at the origin gives x = 1920 - 408 - 22 = 1490 and y =
        // 1040 - 166 - 22 = 852.
        var x = area.Value.Right - Width - margin;
        var y = area.Value.Bottom - Height - margin;
        Location = new Point(x, y);
    }

    private int UpdateRemainingSeconds()
    {
        // Ceiling means 4.2 s left shows as 5, and 0 appears only once expiry has passed. Past
        // expiry, the negative span is clamped to 0.
        var remaining = Math.Max(0, (int)Math.Ceiling((_expiresAtUtc - DateTime.UtcNow).TotalSeconds));
        if (remaining != _remainingSeconds)
        {
            _remainingSeconds = remaining;
            if (IsHandleCreated && !IsDisposed)
            {
                // Only the region around the timer text box (320..386 by 17..37, plus padding) is
                // repainted.
                Invalidate(new Rectangle(310, 12, 84, 28));
            }
        }
        return remaining;
    }

    private void OnCountdownTick()
    {
        var remaining = UpdateRemainingSeconds();
        // Expiry closes the popup without calling onApprove or onReject.
        if (remaining <= 0 && !_resolved)
        {
            _resolved = true;
            Close();
        }
    }

    private void HandleApprove()
    {
        // Guards against a double click, or a click that lands after the expiry tick has already
        // resolved the form.
        if (_resolved) return;
        _resolved = true;
        _onApprove(_requestId);
        Close();
    }

    private void HandleReject()
    {
        if (_resolved) return;
        _resolved = true;
        _onReject(_requestId);
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is stopped before disposal so no further tick runs against the disposed
            // form.
            _countdownTimer.Stop();
            _countdownTimer.Dispose();
            _kickerFont.Dispose();
            _timerFont.Dispose();
            _titleFont.Dispose();
            _bodyFont.Dispose();
            _approveFont.Dispose();
            _rejectFont.Dispose();
        }
        base.Dispose(disposing);
    }
}
