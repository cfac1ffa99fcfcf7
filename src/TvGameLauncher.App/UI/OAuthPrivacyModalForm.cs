using System.Drawing;

namespace TvGameLauncher.App.UI;

/// <summary>
/// Modal shown while an OAuth login browser window stays on the PC monitor
/// for privacy reasons. Two surfaces, intentionally:
/// <list type="bullet">
///   <item>
///     <description>
///       A full-screen <see cref="OAuthScrimForm"/> greys the primary
///       monitor and catches every click. A left click anywhere on the
///       scrim dismisses the gate.
///     </description>
///   </item>
///   <item>
///     <description>
///       A compact card form sits at the screen center with the actual
///       controls: a "Reveal browser on TV" primary button and a
///       "Dismiss" secondary button. The card has no scrim of its own;
///       it draws directly over the scrim form beneath.
///     </description>
///   </item>
/// </list>
/// Both surfaces are borderless, <c>ShowInTaskbar = false</c>, and the card uses
/// <see cref="Ps5Theme.ApplyRoundedCardChrome"/>.
/// </summary>
public sealed class OAuthPrivacyModalForm : Form
{
    /// <summary>
    /// Extended window styles OR'ed into CreateParams so the card never takes activation, stays off
    /// Alt+Tab and is created topmost.
    /// </summary>
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_TOPMOST = 0x00000008;

    /// <summary>
    /// Screen-height factor, not a real DPI; never below 1.0, so screens shorter than 1080 pixels
    /// keep the 1080p layout.
    /// </summary>
    private float _dpiScale = 1.0f;

    private readonly OAuthScrimForm _scrimForm;
    private readonly ConsolePillButton _revealButton;
    private readonly ConsolePillButton _dismissButton;
    private readonly Font _kickerFont;
    private readonly Font _titleFont;
    private readonly Font _bodyFont;
    private readonly Font _buttonFont;
    private bool _hasDwmChrome;
    private bool _disposed;
    private int _focusedButtonIndex;

    public event EventHandler? RevealClicked;
    public event EventHandler? DismissClicked;

    public OAuthPrivacyModalForm()
    {
        var primary = Screen.PrimaryScreen;
        if (primary != null)
        {
            // A 2160-pixel-high screen gives 2160 / 1080 = 2.0, doubling every font and layout
            // size below.
            _dpiScale = System.Math.Max(1.0f, primary.Bounds.Height / 1080f);
        }

        // Sizes are in pixels so they follow the height factor rather than system DPI: 11 px at
        // 1080p, 22 px at 2160p.
        _kickerFont = new Font("Segoe UI Semibold", 11f * _dpiScale, FontStyle.Bold, GraphicsUnit.Pixel);
        _titleFont = new Font("Segoe UI Semibold", 20f * _dpiScale, FontStyle.Bold, GraphicsUnit.Pixel);
        _bodyFont = new Font("Segoe UI", 14f * _dpiScale, FontStyle.Regular, GraphicsUnit.Pixel);
        _buttonFont = new Font("Segoe UI Semibold", 14f * _dpiScale, FontStyle.Regular, GraphicsUnit.Pixel);

        Text = "TVGameLauncherOAuthModal";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;
        BackColor = Ps5Theme.SurfaceCard;
        Opacity = 0.98;

        _scrimForm = new OAuthScrimForm();
        // A left click on the scrim raises the same DismissClicked as the Dismiss button, so
        // subscribers can't tell the two apart.
        _scrimForm.ScrimClicked += (_, __) => DismissClicked?.Invoke(this, EventArgs.Empty);

        _revealButton = new ConsolePillButton(primary: true)
        {
            Text = "Pokaż przeglądarkę na TV",
            Font = _buttonFont,
            TabStop = false
        };
        _revealButton.Click += (_, __) => RevealClicked?.Invoke(this, EventArgs.Empty);

        _dismissButton = new ConsolePillButton(primary: false)
        {
            Text = "Ukryj",
            Font = _buttonFont,
            TabStop = false
        };
        _dismissButton.Click += (_, __) => DismissClicked?.Invoke(this, EventArgs.Empty);

        Controls.Add(_revealButton);
        Controls.Add(_dismissButton);

        // UserPaint with AllPaintingInWmPaint lets OnModalPaint draw the whole card, together with
        // the empty OnPaintBackground below.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);

        SetFocusedButtonIndex(0);
        PositionOnPrimaryScreen();
        Paint += OnModalPaint;
    }

    /// <summary>
    /// Move focus by <paramref name="delta"/> (e.g. -1/+1). Clamps at the ends.
    /// </summary>
    public void MoveFocus(int delta)
    {
        // Only indexes 0 and 1 exist; moving past either end stays on the end button instead of
        // wrapping.
        int next = System.Math.Clamp(_focusedButtonIndex + delta, 0, 1);
        SetFocusedButtonIndex(next);
    }

    /// <summary>
    /// Set the focused button to <paramref name="index"/> (0 = Reveal, 1 =
    /// Dismiss) and update both pill buttons' gamepad-focus state.
    /// </summary>
    public void SetFocusedButtonIndex(int index)
    {
        _focusedButtonIndex = System.Math.Clamp(index, 0, 1);
        _revealButton.SetGamepadFocused(_focusedButtonIndex == 0);
        _dismissButton.SetGamepadFocused(_focusedButtonIndex == 1);
    }

    /// <summary>
    /// Activate the currently-focused button as if the user had clicked it.
    /// </summary>
    public void ActivateFocusedButton()
    {
        // Any index other than 0 is treated as Dismiss; SetFocusedButtonIndex keeps the index
        // within 0..1.
        if (_focusedButtonIndex == 0)
        {
            RevealClicked?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            DismissClicked?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Only raises DismissClicked; hiding or disposing the forms is left to the subscribers.
    /// </summary>
    public void Dismiss()
    {
        DismissClicked?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The card is shown without taking keyboard focus.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST;
            return cp;
        }
    }

    public void ShowOverlay()
    {
        var wasVisible = Visible;

        // Focus goes back to Reveal only on a fresh show; calling again while visible keeps the
        // current focus.
        if (!wasVisible)
        {
            SetFocusedButtonIndex(0);
        }

        // Re-run on every show so a change to the primary screen's bounds moves both the scrim and
        // the card.
        PositionOnPrimaryScreen();

        // The scrim must be shown first so Show(_scrimForm) below can make it the card's owner;
        // owned windows stay above their owner, keeping the card over the scrim.
        if (!_scrimForm.Visible)
        {
            _scrimForm.Show();
        }

        if (!wasVisible)
        {
            Show(_scrimForm);
        }
    }

    public void PositionOnPrimaryScreen()
    {
        var screen = Screen.PrimaryScreen;
        if (screen == null)
        {
            // With no primary screen nothing is moved and the previous bounds stay.
            return;
        }

        var bounds = screen.Bounds;
        _scrimForm.Bounds = bounds;

        // Card sized for 1080p and scaled by the screen-height factor.
        int cardWidth = (int)System.Math.Round(520f * _dpiScale);
        int cardHeight = (int)System.Math.Round(236f * _dpiScale);
        // Centered on the primary screen: at 1920x1080 the 520x236 card lands at (700, 422).
        int x = bounds.Left + (bounds.Width - cardWidth) / 2;
        int y = bounds.Top + (bounds.Height - cardHeight) / 2;
        Bounds = new Rectangle(x, y, cardWidth, cardHeight);

        int outerPad = (int)System.Math.Round(28f * _dpiScale);
        int innerGap = (int)System.Math.Round(12f * _dpiScale);
        // Button row sits 24 units above the card's bottom edge; at scale 1.0 that is 236 - 24 -
        // 42 = 170.
        int buttonRowY = cardHeight - (int)System.Math.Round(24f * _dpiScale) - (int)System.Math.Round(42f * _dpiScale);
        int buttonHeight = (int)System.Math.Round(42f * _dpiScale);
        // Reveal takes what remains after the padding, the 132-unit Dismiss button and the gap:
        // 520 - 56 - 132 - 12 = 320 at 1.0.
        int revealWidth = cardWidth - outerPad * 2 - (int)System.Math.Round(132f * _dpiScale) - innerGap;
        int dismissWidth = (int)System.Math.Round(132f * _dpiScale);

        _revealButton.SetBounds(outerPad, buttonRowY, revealWidth, buttonHeight);
        _dismissButton.SetBounds(outerPad + revealWidth + innerGap, buttonRowY, dismissWidth, buttonHeight);

        // Before the handle exists, OnHandleCreated applies the chrome; after that, corners are
        // re-applied here because the size may have changed.
        if (IsHandleCreated)
        {
            _hasDwmChrome = Ps5Theme.ApplyRoundedCardChrome(this, (int)System.Math.Round(Ps5Theme.RadiusCard * _dpiScale));
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        _hasDwmChrome = Ps5Theme.ApplyRoundedCardChrome(this, (int)System.Math.Round(Ps5Theme.RadiusCard * _dpiScale));
    }

    private void OnModalPaint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;

        int cornerRadius = (int)System.Math.Round(Ps5Theme.RadiusCard * _dpiScale);
        // _hasDwmChrome tells the theme whether the window corners are already rounded, which
        // changes how the card fill is drawn.
        Ps5Theme.DrawCardBackground(g, ClientRectangle, _hasDwmChrome, cornerRadius);

        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        float outerPad = 28f * _dpiScale;
        float kickerY = 24f * _dpiScale;
        float innerW = Width - outerPad * 2f;

        // Kicker line with status dot at left.
        float kickerDotR = 8f * _dpiScale;
        Ps5Theme.DrawStatusDot(g, outerPad, kickerY + 3.5f * _dpiScale, kickerDotR, Ps5Theme.StatusSession);

        using var kickerBrush = new SolidBrush(Ps5Theme.TextSecondary);
        g.DrawString(
            "OCHRONA PRYWATNOŚCI",
            _kickerFont,
            kickerBrush,
            outerPad + kickerDotR + 9f * _dpiScale,
            kickerY);

        // Headline.
        using var titleBrush = new SolidBrush(Ps5Theme.TextPrimary);
        g.DrawString(
            "Logowanie otworzyło się na PC",
            _titleFont,
            titleBrush,
            new RectangleF(outerPad, kickerY + 26f * _dpiScale, innerW, 30f * _dpiScale));

        // Body copy.
        using var bodyBrush = new SolidBrush(Ps5Theme.TextSecondary);
        g.DrawString(
            "Ze względów prywatności przeglądarka została na monitorze komputera. Dokończ logowanie tam lub przenieś okno na telewizor.",
            _bodyFont,
            bodyBrush,
            new RectangleF(outerPad, kickerY + 62f * _dpiScale, innerW, 74f * _dpiScale));
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Custom OnModalPaint owns the card fill and corner shape; suppression
        // prevents the parent's background erase from drawing under the rounded
        // corners.
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposed)
        {
            _disposed = true;
            // The owner link is cleared before the scrim, which owns this card once shown, is
            // closed and disposed.
            Owner = null;
            if (!_scrimForm.IsDisposed)
            {
                _scrimForm.Close();
                _scrimForm.Dispose();
            }

            // Fonts are disposed only after base.Dispose, because the buttons still reference
            // _buttonFont until the child controls are disposed.
            base.Dispose(disposing);
            _kickerFont.Dispose();
            _titleFont.Dispose();
            _bodyFont.Dispose();
            _buttonFont.Dispose();
            return;
        }

        base.Dispose(disposing);
    }

    private sealed class OAuthScrimForm : Form
    {
        public event EventHandler? ScrimClicked;

        public OAuthScrimForm()
        {
            Text = "TVGameLauncherOAuthScrim";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.Black;
            // The black backdrop at 62% opacity greys the monitor while the scrim still takes
            // every mouse click.
            Opacity = 0.62;
            Cursor = Cursors.Default;

            MouseDown += (_, e) =>
            {
                // Only the left button dismisses; right or middle clicks on the scrim do nothing.
                if (e.Button == MouseButtons.Left)
                {
                    ScrimClicked?.Invoke(this, EventArgs.Empty);
                }
            };
        }

        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST;
                return cp;
            }
        }
    }
}
