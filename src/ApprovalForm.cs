/*
 * Shows a prompt naming the peer and the session kind, with a one-second countdown that declines
 * automatically when it reaches zero. The choice is reported through DialogResult: Yes for Allow,
 * No for Decline, the cancel key, or the timeout.
 */
using System.Windows.Forms;
using VelteTix.Shared.Localization;
namespace VelteTix.Server;

/// <summary>
/// The local approval prompt: the peer, the session kind and the seconds left, with Allow and
/// Decline. Declines by itself when the countdown runs out.
/// </summary>
internal sealed class ApprovalForm : Form
{
    /// <summary>
    /// Each tick takes one second off the countdown, so the wait in seconds equals the number of
    /// ticks.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };

    public ApprovalForm(string peer, string mode, int seconds)
    {
        NativeUi.Setup(this, "VelteTix — Incoming connection", 440, 205, center: true);

        Controls.Add(NativeUi.Label(UiText.F("{0} requests {1} access to this computer.", peer, UiText.SessionName(mode)), 18, 20, 400, 55));
        var remaining = NativeUi.Label("", 18, 90, 400, 22);
        Controls.Add(remaining);

        // The local function captures the seconds parameter, which the Tick handler decrements, so
        // every call shows the current remaining count.
        void Refresh()
            => remaining.Text = UiText.F("Automatically decline in {0} seconds.", seconds);
        Refresh();

        var allow = NativeUi.Button("Allow", 222, 155, 95, (_, _) => DialogResult = DialogResult.Yes);
        var decline = NativeUi.Button("Decline", 327, 155, 95, (_, _) => DialogResult = DialogResult.No);
        Controls.Add(allow);
        Controls.Add(decline);
        CancelButton = decline;

        timer.Tick += (_, _) =>
        {
            seconds--;
            Refresh();
            // The check uses less-than-or-equal, so a starting value of zero or less still
            // declines after the first tick. For example, 30 declines after 30 ticks.
            if (seconds <= 0)
            {
                DialogResult = DialogResult.No;
            }
        };
        // The countdown starts only once the form is visible, so time spent before it appears is
        // not counted.
        Shown += (_, _) => timer.Start();
        FormClosed += (_, _) => timer.Dispose();
    }
}
