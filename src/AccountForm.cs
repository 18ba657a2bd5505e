/*
 * Dialog that edits a ZALDEREN user's name and password on a JSON round-trip copy of the given
 * account, or on a new one. The caller's object stays untouched, and the caller reads the result
 * from Account after an OK result. OK checks the name and the confirmation, sets the password when
 * needed, and reports any exception without closing.
 */
using System.Text.Json;

namespace VelteTix.Server;

internal sealed class AccountForm : Form
{
    public ZalderenAccount Account { get; private set; }

    public AccountForm(ZalderenAccount? original)
    {
        Account = original is null ? new() : JsonSerializer.Deserialize<ZalderenAccount>(JsonSerializer.Serialize(original))!;
        NativeUi.Setup(this, original is null ? "Add ZALDEREN user" : "Edit ZALDEREN user", 430, 255);
        Controls.Add(NativeUi.Label("User name:", 15, 20, 120));
        var name = NativeUi.TextBox(Account.Name, 140, 17, 273);
        Controls.Add(name);
        Controls.Add(NativeUi.Label("Password:", 15, 64, 120));
        var password = NativeUi.TextBox("", 140, 61, 273, true);
        Controls.Add(password);
        Controls.Add(NativeUi.Label("Confirm password:", 15, 108, 120));
        var confirm = NativeUi.TextBox("", 140, 105, 273, true);
        Controls.Add(confirm);
        // A new account, or one with no stored hash, must receive a password, so it gets a
        // different hint from the keep-existing one.
        Controls.Add(NativeUi.Label(original is null || Account.Hash.Length == 0 ? "At least 12 characters." : "Leave blank to keep the existing password.", 15, 151, 390));
        var ok = NativeUi.Button("OK", 224, 210, 90, (_, _) =>
        {
            try
            {
                if (name.Text.Trim().Length == 0) throw new ArgumentException("Enter a user name.");
                if (password.Text != confirm.Text) throw new ArgumentException("The passwords do not match.");
                // A blank password keeps the stored hash unless there is none yet; in that case
                // SetPassword receives the blank text.
                if (password.Text.Length > 0 || Account.Hash.Length == 0) Account.SetPassword(password.Text);
                Account.Name = name.Text.Trim();
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { NativeUi.Error(this, ex); }
        });
        var cancel = NativeUi.Button("Cancel", 323, 210, 90, (_, _) => Close());
        Controls.Add(ok); Controls.Add(cancel); AcceptButton = ok; CancelButton = cancel;
    }
}
