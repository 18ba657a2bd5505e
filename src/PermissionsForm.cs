/*
 * Dialog that edits user rights on a JSON round-trip copy of the server settings, so Cancel
 * discards everything and only Save copies the result back. The combo box switches the list
 * between the owner plus ZALDEREN accounts and the Windows access rules, and the checkbox list
 * shows the rights of the selected entry. Checkbox changes are not stored as they happen. Every
 * path that changes the selection or the lists first calls StoreCurrent, which writes the boxes
 * into the entry held in editing.
 */
using VelteTix.Shared.Localization;

namespace VelteTix.Server;

public sealed class PermissionsForm : Form
{
    private readonly ServerSettings target;
    private readonly ServerSettings draft;
    /// <summary>
    /// Holds whichever object's rights the checkbox list currently shows: the draft itself for the
    /// owner, a ZalderenAccount, or a WindowsAccessRule.
    /// </summary>
    private object? editing;
    /// <summary>
    /// True while code sets the checkboxes or swaps list items. StoreCurrent does nothing then, so
    /// a selection event raised mid-update cannot overwrite an entry's rights with partly set
    /// boxes.
    /// </summary>
    private bool loading;
    private readonly ListBox users = new() { Bounds = new(20, 55, 345, 147) };
    private readonly CheckedListBox rights = new() { Bounds = new(20, 245, 470, 238), CheckOnClick = true };
    private readonly CheckBox windows = new() { Text = "Enable Windows / Active Directory authentication", Bounds = new(20, 17, 470, 25) };
    private readonly ComboBox kind = new() { Bounds = new(20, 207, 345, 24), DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Array order is the checkbox order: ReadRights and SelectAccount map checkbox index i to
    /// Definitions[i], and the localized labels are bound in this same order.
    /// </summary>
    private static readonly (AccessRights Right, string Label)[] Definitions =
    [
        (AccessRights.View, "Remote screen view"), (AccessRights.Control, "Remote screen control"), (AccessRights.Files, "File transfer"),
        (AccessRights.Terminal, "Terminal"), (AccessRights.System, "Shutdown / restart / logoff / lock"), (AccessRights.Chat, "Text chat"),
        (AccessRights.Voice, "Voice chat"), (AccessRights.Message, "Send message"), (AccessRights.Clipboard, "Clipboard exchange"),
        (AccessRights.Host, "Connect through host"), (AccessRights.Secure, "Send Ctrl+Alt+Del (service / Windows policy required)")
    ];
    /// <summary>
    /// ToString supplies the list box's display text, while Account keeps the object whose rights
    /// the entry edits.
    /// </summary>
    private sealed record Item(object Account, string Name) { public override string ToString() => Name; }

    public PermissionsForm(ServerSettings settings)
    {
        target = settings;
        draft = System.Text.Json.JsonSerializer.Deserialize<ServerSettings>(System.Text.Json.JsonSerializer.Serialize(settings))!;
        NativeUi.Setup(this, "Permissions for VelteTix Server", 510, 560);
        windows.Checked = draft.WindowsAuthentication;
        Controls.Add(windows); Controls.Add(users);
        kind.Items.AddRange(["ZALDEREN users", "Windows users and groups"]); kind.SelectedIndex = 0; Controls.Add(kind);
        Controls.Add(NativeUi.Button("Add...", 377, 56, 112, (_, _) => Add()));
        Controls.Add(NativeUi.Button("Edit...", 377, 96, 112, (_, _) => Edit()));
        Controls.Add(NativeUi.Button("Remove", 377, 136, 112, (_, _) => Remove()));
        foreach (var item in Definitions) rights.Items.Add(item.Label);
        Controls.Add(rights);
        Controls.Add(NativeUi.Button("Allow all", 20, 493, 100, (_, _) => { for (var i = 0; i < rights.Items.Count; i++) rights.SetItemChecked(i, true); }));
        Controls.Add(NativeUi.Button("Clear", 129, 493, 80, (_, _) => { for (var i = 0; i < rights.Items.Count; i++) rights.SetItemChecked(i, false); }));
        var ok = NativeUi.Button("OK", 302, 520, 90, (_, _) => Save());
        var cancel = NativeUi.Button("Cancel", 400, 520, 90, (_, _) => Close());
        Controls.Add(ok); Controls.Add(cancel); AcceptButton = ok; CancelButton = cancel;
        users.SelectedIndexChanged += (_, _) => SelectAccount();
        // A change raised while UiText applies a language does not rebuild the list.
        kind.SelectedIndexChanged += (_, _) => { if (!UiText.IsApplyingLanguage) Reload(); };
        Reload();
        UiText.BindItems(kind, "ZALDEREN users", "Windows users and groups");
        UiText.BindItems(rights, [.. Definitions.Select(d => d.Label)]);
        UiText.LanguageChanged += RefreshOwnerItem;
        // The handler is removed on dispose so the LanguageChanged subscription does not outlive
        // the form.
        Disposed += (_, _) => UiText.LanguageChanged -= RefreshOwnerItem;
        UiText.KeepLeftToRight(users);
    }

    /// <summary>
    /// ORs the flag of each checked box; with only the first and third boxes checked, the result is
    /// View | Files.
    /// </summary>
    private AccessRights ReadRights()
    {
        var value = AccessRights.None;
        for (var i = 0; i < Definitions.Length; i++)
            if (rights.GetItemChecked(i)) value |= Definitions[i].Right;
        return value;
    }

    private void StoreCurrent()
    {
        if (loading || editing is null) return;
        var value = ReadRights();
        // The owner is recognized by reference to the draft itself, because its rights live on the
        // settings object rather than on an account.
        if (editing == draft) draft.OwnerRights = value;
        else if (editing is ZalderenAccount account) account.Rights = value;
        else if (editing is WindowsAccessRule rule) rule.Rights = value;
    }

    private void SelectAccount()
    {
        StoreCurrent();
        editing = (users.SelectedItem as Item)?.Account;
        loading = true;
        var value = editing switch { ServerSettings s => s.OwnerRights, ZalderenAccount a => a.Rights, WindowsAccessRule r => r.Rights, _ => AccessRights.None };
        for (var i = 0; i < Definitions.Length; i++) rights.SetItemChecked(i, (value & Definitions[i].Right) != 0);
        loading = false;
    }

    private void Reload()
    {
        StoreCurrent();
        // Cleared before the list empties, so any SelectAccount raised by the rebuild finds
        // nothing to store into the previous entry.
        editing = null;
        users.Items.Clear();
        if (kind.SelectedIndex == 0)
        {
            users.Items.Add(new Item(draft, UiText.F("{0} (owner)", draft.Username)));
            foreach (var account in draft.Accounts) users.Items.Add(new Item(account, account.Name));
        }
        else foreach (var rule in draft.WindowsAccounts) users.Items.Add(new Item(rule, rule.Name));
        // Setting the index raises SelectedIndexChanged, which loads that entry's rights; an empty
        // list gets a direct call so the boxes clear.
        if (users.Items.Count > 0) users.SelectedIndex = 0;
        else SelectAccount();
    }

    private void Add()
    {
        StoreCurrent();
        if (kind.SelectedIndex == 1)
        {
            using var form = new PrincipalForm("");
            if (form.ShowDialog(this) == DialogResult.OK)
            {
                draft.WindowsAccounts.Add(new() { Name = form.PrincipalName, Sid = form.Sid });
                Reload();
                // The new entry was appended to its list, and Reload lists entries in list order
                // after the owner, so it is the last item.
                users.SelectedIndex = users.Items.Count - 1;
            }
            return;
        }
        using var account = new AccountForm(null);
        if (account.ShowDialog(this) == DialogResult.OK)
        {
            // Names are compared without regard to case against the owner and all accounts, so
            // "Admin" is refused when "admin" exists.
            if (string.Equals(account.Account.Name, draft.Username, StringComparison.OrdinalIgnoreCase) ||
                draft.Accounts.Any(a => string.Equals(a.Name, account.Account.Name, StringComparison.OrdinalIgnoreCase)))
            {
                NativeUi.Error(this, new ArgumentException("This user name already exists."));
                return;
            }
            draft.Accounts.Add(account.Account);
            Reload();
            users.SelectedIndex = users.Items.Count - 1;
        }
    }

    private void Edit()
    {
        StoreCurrent();
        if (editing is null) return;
        if (editing is WindowsAccessRule rule)
        {
            using var form = new PrincipalForm(rule.Name);
            if (form.ShowDialog(this) == DialogResult.OK)
            {
                rule.Name = form.PrincipalName;
                rule.Sid = form.Sid;
                Reload();
            }
            return;
        }
        // The owner has no account object, so its name, salt, hash and rights are wrapped in a
        // temporary one for AccountForm. Only the name, salt and hash are copied back below; its
        // rights stay in OwnerRights.
        var original = editing as ZalderenAccount ?? new ZalderenAccount { Name = draft.Username, Salt = draft.Salt, Hash = draft.PasswordHash, Rights = draft.OwnerRights };
        using var account = new AccountForm(original);
        if (account.ShowDialog(this) != DialogResult.OK) return;
        // The edited entry is skipped so it can keep its own name. The owner-name test applies
        // only to accounts, since the owner compared with itself would always match.
        if (draft.Accounts.Any(a => a != editing && string.Equals(a.Name, account.Account.Name, StringComparison.OrdinalIgnoreCase)) ||
            editing is ZalderenAccount && string.Equals(account.Account.Name, draft.Username, StringComparison.OrdinalIgnoreCase))
        {
            NativeUi.Error(this, new ArgumentException("This user name already exists."));
            return;
        }
        if (editing == draft)
        {
            draft.Username = account.Account.Name;
            draft.Salt = account.Account.Salt;
            draft.PasswordHash = account.Account.Hash;
        }
        else draft.Accounts[draft.Accounts.IndexOf((ZalderenAccount)editing)] = account.Account;
        Reload();
    }

    private void Remove()
    {
        StoreCurrent();
        if (editing is null) return;
        if (editing is ZalderenAccount account) draft.Accounts.Remove(account);
        else if (editing is WindowsAccessRule rule) draft.WindowsAccounts.Remove(rule);
        else
        {
            UiText.Message(this, "The owner account cannot be removed. Its permissions can be cleared.", "VelteTix", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        editing = null;
        Reload();
    }

    private void Save()
    {
        try
        {
            StoreCurrent();
            // At least one sign-in path must remain: an owner password hash, any ZALDEREN account,
            // or Windows authentication turned on with at least one rule.
            if (draft.PasswordHash.Length == 0 && draft.Accounts.Count == 0 && (!windows.Checked || draft.WindowsAccounts.Count == 0))
                throw new ArgumentException("Add a user and password, or enable a Windows identity.");
            target.Username = draft.Username;
            target.Salt = draft.Salt;
            target.PasswordHash = draft.PasswordHash;
            target.OwnerRights = draft.OwnerRights;
            // The target takes the draft's list objects themselves, not copies.
            target.Accounts = draft.Accounts;
            target.WindowsAccounts = draft.WindowsAccounts;
            target.WindowsAuthentication = windows.Checked;
            // Both flags are set to true on every save, whatever rights were chosen.
            target.AllowControl = target.AllowFiles = true;
            // Clipboard exchange is enabled when any entry holds the Clipboard right. Owner,
            // account and Windows rights are ORed together, so one account with Clipboard makes
            // this true even if the owner has none.
            target.AllowClipboard = (draft.OwnerRights | draft.Accounts.Aggregate(AccessRights.None, (value, account) => value | account.Rights) | draft.WindowsAccounts.Aggregate(AccessRights.None, (value, rule) => value | rule.Rights)).HasFlag(AccessRights.Clipboard);
            target.Save();
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex) { NativeUi.Error(this, ex); }
    }

    private void RefreshOwnerItem()
    {
        // Only the ZALDEREN list shows the owner entry, whose label contains localized text.
        if (kind.SelectedIndex != 0 || users.Items.Count == 0) return;
        var selected = users.SelectedIndex;
        var previous = editing;
        // Selection, editing target and box states are saved first. Replacing item 0 can change
        // the selection and raise SelectAccount, which would reload the boxes from stored rights
        // and drop unsaved checks.
        var checks = Enumerable.Range(0, rights.Items.Count).Select(rights.GetItemChecked).ToArray();
        loading = true;
        try
        {
            users.Items[0] = new Item(draft, UiText.F("{0} (owner)", draft.Username));
            users.SelectedIndex = selected;
            editing = previous;
            for (var i = 0; i < checks.Length; i++) rights.SetItemChecked(i, checks[i]);
        }
        finally { loading = false; }
    }
}
