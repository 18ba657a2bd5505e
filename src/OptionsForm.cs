/*
 * Two-tab dialog that edits ServerSettings in place. The General tab covers the port, connection
 * limit, approval, shared folder and fingerprint display, and the IP filter tab shows the rules as
 * editable text. Nothing is written while the user types. The OK handler first validates the port,
 * parses every rule line and checks the shared folder, and only then copies all values into
 * settings and calls Save. Any exception from these steps is shown through NativeUi.Error, and the
 * dialog stays open.
 */
namespace VelteTix.Server;

public sealed class OptionsForm : Form
{
    public OptionsForm(ServerSettings settings)
    {
        NativeUi.Setup(this, "Options for VelteTix Server", 600, 625);

        var tabs = new TabControl { Bounds = new(12, 12, 576, 550) };
        var general = new TabPage("General");
        var filter = new TabPage("IP filter");
        tabs.TabPages.Add(general);
        tabs.TabPages.Add(filter);
        Controls.Add(tabs);

        general.Controls.Add(NativeUi.Label("TCP port:", 16, 20, 150));
        var port = NativeUi.TextBox(settings.Port.ToString(), 240, 17, 90);
        general.Controls.Add(port);
        general.Controls.Add(NativeUi.Label("Maximum connections:", 16, 60, 190));
        // NumericUpDown throws when Value lies outside Minimum..Maximum, so a stored value is
        // clamped first; a saved 200 shows as 128.
        var max = new NumericUpDown { Minimum = 1, Maximum = 128, Value = Math.Clamp(settings.MaxConnections, 1, 128), Bounds = new(240, 57, 90, 25) };
        general.Controls.Add(max);
        var approval = new CheckBox { Text = "Ask permission for each direct LAN / VPN connection", Checked = settings.RequireApproval, Bounds = new(16, 100, 520, 25) };
        general.Controls.Add(approval);
        general.Controls.Add(NativeUi.Label("Approval timeout (seconds):", 16, 141, 210));
        var timeout = new NumericUpDown { Minimum = 5, Maximum = 120, Value = Math.Clamp(settings.ApprovalTimeoutSeconds, 5, 120), Bounds = new(240, 138, 90, 25) };
        general.Controls.Add(timeout);
        var restricted = new CheckBox { Text = "Restrict file access to the shared folder", Checked = settings.RestrictFilesToSharedFolder, Bounds = new(16, 184, 520, 25) };
        general.Controls.Add(restricted);
        var folder = NativeUi.TextBox(settings.SharedFolder, 16, 222, 520);
        general.Controls.Add(folder);
        general.Controls.Add(NativeUi.Label("When unrestricted, file access uses the server account's Windows permissions. Windows-authenticated sessions use the operator's file permissions.", 16, 258, 520, 48));
        var fingerprintGroup = new GroupBox { Text = "Direct LAN / VPN identity — SHA-256 fingerprint", Bounds = new(16, 324, 520, 150) };
        var fingerprint = NativeUi.TextBox(settings.Fingerprint, 12, 26, 494);
        fingerprint.Multiline = true;
        fingerprint.ReadOnly = true;
        fingerprint.Height = 50;
        fingerprint.Font = new("Consolas", 9F);
        fingerprintGroup.Controls.Add(fingerprint);
        // Copies the value from settings rather than from the read-only text box.
        fingerprintGroup.Controls.Add(NativeUi.Button("Copy fingerprint", 12, 94, 150, (_, _) => Clipboard.SetText(settings.Fingerprint)));
        general.Controls.Add(fingerprintGroup);

        filter.Controls.Add(NativeUi.Label("Direct LAN / VPN connections only. Manage Internet access separately.\nOne rule per line; first match wins. Examples:\nALLOW 192.168.1.0/24\nDENY 192.168.1.50\nALLOW ::1/128", 16, 12, 520, 98));
        // Each rule is rendered as its keyword, a space and the network, the same shape the OK
        // handler parses, so an unchanged list round-trips.
        var rules = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Bounds = new(16, 120, 520, 285), Text = string.Join(Environment.NewLine, settings.IpRules.Select(r => (r.Allow ? "ALLOW " : "DENY ") + r.Network)) };
        filter.Controls.Add(rules);
        filter.Controls.Add(NativeUi.Label("First matching rule wins. If an ALLOW rule exists, addresses without a matching rule are denied. With only DENY rules, other addresses are allowed. An empty list allows all addresses to authenticate.", 16, 425, 520, 75));

        var ok = NativeUi.Button("OK", 392, 581, 90, (_, _) =>
        {
            try
            {
                // Non-numeric text and ports below 1024 are both rejected here, before any setting
                // changes.
                if (!int.TryParse(port.Text, out var value) || value is < 1024 or > 65535)
                    throw new ArgumentException("Enter a TCP port between 1024 and 65535.");
                var parsed = new List<IpRule>();
                foreach (var raw in rules.Lines.Where(l => !string.IsNullOrWhiteSpace(l)))
                {
                    var part = raw.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    if (part.Length != 2 || part[0].ToUpperInvariant() is not ("ALLOW" or "DENY"))
                        throw new ArgumentException("Use ALLOW or DENY followed by an IP address or CIDR network.");
                    // The result is discarded; the call is made only so that any exception it
                    // raises for the network text stops the OK handler before the rule is
                    // accepted.
                    AccessPolicy.Contains(part[1], System.Net.IPAddress.Loopback);
                    parsed.Add(new(part[1], part[0].Equals("ALLOW", StringComparison.OrdinalIgnoreCase)));
                }
                // The limit is checked after every line has parsed, so a malformed line is
                // reported before an oversized list.
                if (parsed.Count > 256) throw new ArgumentException("Use at most 256 IP rules.");
                // A relative folder is resolved against the process's current directory and stored
                // in that full form.
                var folderPath = Path.GetFullPath(folder.Text);
                // The instance is discarded; building it only lets any exception it raises for the
                // folder abort the handler before settings change.
                _ = new SafeFiles(folderPath, true);
                settings.Port = value;
                settings.MaxConnections = (int)max.Value;
                settings.RequireApproval = approval.Checked;
                settings.ApprovalTimeoutSeconds = (int)timeout.Value;
                settings.RestrictFilesToSharedFolder = restricted.Checked;
                settings.SharedFolder = folderPath;
                settings.IpRules = parsed;
                settings.Save();
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { NativeUi.Error(this, ex); }
        });
        var cancel = NativeUi.Button("Cancel", 493, 581, 95, (_, _) => Close());
        Controls.Add(ok);
        Controls.Add(cancel);
        AcceptButton = ok;
        CancelButton = cancel;
    }
}
