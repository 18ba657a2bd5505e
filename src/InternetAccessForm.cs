/*
 * Lets the local user turn relay Internet access on or off, create and copy a share code, approve
 * or deny pending Viewer requests, and revoke paired Viewers. All state is read from and written
 * to operations.Store. Reload redraws every control from a fresh load and runs when the form is
 * shown, once a second, after each operation, and when the language changes. The busy and updating
 * flags keep operations from overlapping and keep redraws from writing back to the store.
 */
using System.Windows.Forms;
using VelteTix.Shared.Localization;
namespace VelteTix.Server;

/// <summary>Manages Internet access through the ZALDEREN relay: share codes, pending requests and paired Viewers.</summary>
public sealed class InternetAccessForm : Form
{
    private readonly ServerSettings settings;
    private readonly CloudHostOperations operations;
    private readonly CheckBox enabled;
    private readonly Label status;
    private readonly TextBox code;
    private readonly Label expiry;
    private readonly ListView requests;
    private readonly ListView grants;
    /// <summary>
    /// Polls once a second so that expired codes and requests disappear and new requests appear
    /// without user action.
    /// </summary>
    private readonly System.Windows.Forms.Timer refresh;
    /// <summary>
    /// Set while Reload assigns enabled.Checked, so the CheckedChanged handler ignores that change
    /// and does not write it back to the store.
    /// </summary>
    private bool updating;
    /// <summary>
    /// True while an Execute call is awaiting its work. It blocks a second operation and pauses the
    /// timer's reload.
    /// </summary>
    private bool busy;

    public InternetAccessForm(ServerSettings settings)
    {
        this.settings = settings;
        operations = new CloudHostOperations(settings);
        NativeUi.Setup(this, "VelteTix Server — Internet access", 690, 618, center: true);

        enabled = new CheckBox { Text = "Enable Internet access through the ZALDEREN relay", Bounds = new Rectangle(16, 18, 620, 24) };
        status = NativeUi.Label("", 17, 49, 650, 36);
        code = new TextBox { ReadOnly = true, Bounds = new Rectangle(18, 110, 210, 30), Font = new Font("Segoe UI", 15, FontStyle.Bold), TextAlign = HorizontalAlignment.Center };
        expiry = NativeUi.Label("", 18, 149, 640, 22);
        requests = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Bounds = new Rectangle(18, 213, 515, 89) };
        grants = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Bounds = new Rectangle(18, 341, 515, 100) };
        refresh = new System.Windows.Forms.Timer { Interval = 1000 };
        Controls.Add(enabled); Controls.Add(status);
        Controls.Add(NativeUi.Label("Share this code with the Viewer, then approve the named account below.", 18, 86, 650, 22));
        Controls.Add(code);
        var create = NativeUi.Button("Create share code", 243, 110, 155, async (_, _) => await Execute(() => operations.CreateCodeAsync(settings)));
        create.Name = "createShareCode";
        Controls.Add(create);
        // The copy is skipped when no unexpired code is shown, because Reload leaves the box empty
        // in that case.
        Controls.Add(NativeUi.Button("Copy", 410, 110, 85, (_, _) => { if (code.Text.Length > 0) Clipboard.SetText(code.Text); }));
        Controls.Add(expiry);
        Controls.Add(NativeUi.Label("Pending requests — only approve a person you recognize", 18, 186, 650, 22));
        requests.Columns.Add("Account", 270); requests.Columns.Add("Saved name", 230);
        Controls.Add(requests);
        var approve = NativeUi.Button("Approve", 547, 213, 121, async (_, _) => await Decide(true));
        approve.Name = "approveViewer";
        Controls.Add(approve);
        Controls.Add(NativeUi.Button("Deny", 547, 256, 121, async (_, _) => await Decide(false)));
        Controls.Add(NativeUi.Label("Paired Viewers — can connect unattended until you revoke access", 18, 314, 650, 22));
        grants.Columns.Add("Account", 270); grants.Columns.Add("Saved name", 230);
        Controls.Add(grants);
        Controls.Add(NativeUi.Button("Revoke access", 547, 341, 121, async (_, _) =>
        {
            if (grants.SelectedItems.Count == 0) return;
            // The Tag holds the grant id that Fill stored, not the displayed account text.
            var id = (string)grants.SelectedItems[0].Tag!;
            if (UiText.Message(this, "Disconnect this Viewer and revoke its saved access? It must pair again with a new share code.",
                "Revoke Viewer access", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            {
                await Execute(() => operations.RevokeAsync(id));
            }
        }));
        Controls.Add(NativeUi.Label("The code expires and works once. Paired access survives restarts. Disabling Internet access\nblocks connections while keeping your approved Viewers saved. Desktop data stays encrypted.", 18, 451, 650, 55));
        var close = NativeUi.Button("Close", 547, 512, 121, (_, _) => Close());
        Controls.Add(close); CancelButton = close;
        // Every control added so far moves down 72 pixels. The header is added afterwards, so it
        // stays at the top in the space this frees.
        foreach (Control control in Controls) control.Top += 72;
        Controls.Add(NativeUi.BrandHeader("Server"));
        // The two buttons named above get the primary style, and every other button gets the
        // standard style.
        foreach (Button button in Controls.OfType<Button>())
            if (button.Name is "createShareCode" or "approveViewer") NativeUi.StylePrimary(button); else NativeUi.StyleButton(button);
        status.ForeColor = expiry.ForeColor = NativeUi.Muted;
            UiText.KeepLeftToRight(code); UiText.KeepLeftToRight(requests); UiText.KeepLeftToRight(grants);
        UiText.LanguageChanged += Reload;
        // Unsubscribing on Disposed stops the shared LanguageChanged event from calling Reload on
        // a disposed form.
        Disposed += (_, _) => UiText.LanguageChanged -= Reload;
        code.BackColor = NativeUi.Selection;
        code.ForeColor = NativeUi.Ink;
        requests.AccessibleName = "Pending Viewer access requests";
        grants.AccessibleName = "Approved Viewers";

        enabled.CheckedChanged += (_, _) =>
        {
            if (updating) return;
            // Disabling also clears the share code and sets its expiry to 0, so Reload treats the
            // code as expired and shows none.
            try { operations.Store.Update(s => { s.Enabled = enabled.Checked; if (!s.Enabled) { s.PairingCode = ""; s.PairingExpiresAt = 0; } }); Reload(); }
            catch (Exception error) { NativeUi.Error(this, error); }
        };
        // The timer path reports errors in the status label rather than a dialog, so a failure
        // does not open a new message box every second.
        refresh.Tick += (_, _) => { if (!busy) ReloadOrShowError(); };
        Shown += (_, _) => { Reload(); refresh.Start(); };
        FormClosed += (_, _) => { refresh.Stop(); refresh.Dispose(); operations.Dispose(); };
    }

    private async Task Decide(bool approve)
    {
        if (requests.SelectedItems.Count == 0) return;
        var item = requests.SelectedItems[0];
        var id = (string)item.Tag!;
        // Only approval asks for confirmation. Deny is sent straight away. SubItems[1] is the
        // Saved name column that Fill writes.
        if (approve && UiText.Message(this, UiText.F("Allow {0} to control this computer unattended?\n\nSaved name in Viewer: {1}\n\nAccess remains until you revoke it here.", item.Text, item.SubItems[1].Text),
            "Approve permanent Viewer access", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes) return;
        await Execute(() => operations.ApproveAsync(id, approve));
    }

    private async Task Execute(Func<Task> work)
    {
        // Returning here drops a click made while another operation is still running, instead of
        // queuing it.
        if (busy) return;
        busy = true; UseWaitCursor = true;
        // Reloading in finally keeps the lists in step with the store whether the work succeeded
        // or failed.
        try { await work(); }
        catch (Exception error) { NativeUi.Error(this, error); }
        finally { busy = false; UseWaitCursor = false; ReloadOrShowError(); }
    }

    private void ReloadOrShowError()
    {
        try { Reload(); }
        catch (Exception error) { status.Text = UiText.T(error.Message); }
    }

    private void Reload()
    {
        var state = operations.Store.Load();
        // The flag brackets only this assignment, because it is the only step here that raises
        // CheckedChanged.
        updating = true; enabled.Checked = state.Enabled; updating = false;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        status.Text = state.Enabled
            ? UiText.T(state.Status) + (state.Online ? "" : " " + UiText.T("Start the Server to accept Internet connections."))
            : "Internet access is disabled.";
        // The code is shown only while its expiry is in the future. For example, an expiry 60000
        // ms ahead shows it for about a minute, and then the next tick clears it.
        code.Text = state.PairingExpiresAt > now ? state.PairingCode : "";
        // The expiry is stored in Unix milliseconds and displayed as local wall-clock time.
        expiry.Text = code.Text.Length == 0 ? "Create a share code when you are ready to add a Viewer." : UiText.F("Code expires at {0}.", DateTimeOffset.FromUnixTimeMilliseconds(state.PairingExpiresAt).ToLocalTime().ToString("HH:mm:ss"));
        // Requests whose ExpiresAt has passed are hidden here but are not removed from the store.
        Fill(requests, state.Requests.Where(r => r.ExpiresAt > now).Select(r => (r.RequestId, r.Email, r.Name)));
        // Revoked grants stay in the store and are only filtered out of the list.
        Fill(grants, state.Grants.Where(g => !g.Revoked).Select(g => (g.GrantId, g.Email, g.Name)));
    }

    private static void Fill(ListView view, IEnumerable<(string Id, string Account, string Name)> rows)
    {
        // The selected Id is remembered before clearing, because the list is rebuilt every second
        // and would otherwise lose the user's choice between ticks.
        var selection = view.SelectedItems.Count > 0 ? view.SelectedItems[0].Tag as string : null;
        // BeginUpdate and EndUpdate batch the clear and refill into one redraw. EndUpdate sits in
        // finally so the view is not left suspended if filling throws.
        view.BeginUpdate();
        try
        {
            view.Items.Clear();
            foreach (var row in rows)
                view.Items.Add(new ListViewItem(new[] { row.Account, row.Name }) { Tag = row.Id, Selected = row.Id == selection });
        }
        finally { view.EndUpdate(); }
    }
}
