/*
 * Asks for a Windows user or group name. On OK, Windows resolves it to a SID and to the account
 * name it reports back, exposed as Sid and PrincipalName. A name that doesn't resolve shows an
 * error and keeps the dialog open.
 */
using System.Security.Principal;

namespace VelteTix.Server;

internal sealed class PrincipalForm : Form
{
    public string PrincipalName { get; private set; } = "";
    public string Sid { get; private set; } = "";

    public PrincipalForm(string name)
    {
        NativeUi.Setup(this, "Windows user or group", 430, 150);
        Controls.Add(NativeUi.Label("User or group:", 15, 20, 120));
        var principal = NativeUi.TextBox(name, 140, 17, 273);
        Controls.Add(principal);
        Controls.Add(NativeUi.Label("DOMAIN\\name, or a well-known name such as Everyone.", 15, 60, 398));
        var ok = NativeUi.Button("OK", 224, 105, 90, (_, _) =>
        {
            try
            {
                // Windows resolves the name; the rule keeps the SID and the name Windows gives back.
                var sid = (SecurityIdentifier)new NTAccount(principal.Text.Trim()).Translate(typeof(SecurityIdentifier));
                PrincipalName = sid.Translate(typeof(NTAccount)).Value;
                Sid = sid.Value;
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { NativeUi.Error(this, ex); }
        });
        var cancel = NativeUi.Button("Cancel", 323, 105, 90, (_, _) => Close());
        // Enter runs the resolution; Esc closes with no result and leaves both properties empty.
        Controls.Add(ok); Controls.Add(cancel); AcceptButton = ok; CancelButton = cancel;
    }
}
