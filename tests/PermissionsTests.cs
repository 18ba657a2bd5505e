/*
 * Tests the permissions dialog, account passwords and the Windows principal picker against
 * settings kept in a temporary folder. The first test drives the dialog by running button handlers
 * directly, then checks both the raw server.json on disk and a fresh load of the settings. That
 * confirms rights, hashes and Windows rules come back unchanged and the plain password never
 * reaches the file.
 */
namespace VelteTix.Server.Tests;

public class PermissionsTests
{
    /// <summary>
    /// The first call points the settings at a temporary folder; later calls in the same process
    /// keep that folder. It has to run before any ServerSettings.Load.
    /// </summary>
    public PermissionsTests() => Folders.Isolate();

    [Fact]
    public void SaveKeepsAccountsRightsAndWindowsRules()
    {
        var settings = ServerSettings.Load();
        var alice = new ZalderenAccount { Name = "alice", Rights = AccessRights.View };
        alice.SetPassword("correct horse battery");
        settings.Accounts = [alice];
        settings.WindowsAccounts = [new WindowsAccessRule { Name = "Everyone", Sid = "S-1-1-0", Rights = AccessRights.Chat }];
        using (var form = new PermissionsForm(settings))
        {
            // The owner is selected first: only the clipboard right stays ticked for it.
            Ui.Click(form, "Clear");
            // Single throws unless the form holds exactly one CheckedListBox, and the item is
            // found by its visible text.
            var rights = Ui.All(form).OfType<CheckedListBox>().Single();
            rights.SetItemChecked(Enumerable.Range(0, rights.Items.Count).First(i => (string)rights.Items[i] == "Clipboard exchange"), true);
            Ui.Click(form, "OK");
            Assert.Equal(DialogResult.OK, form.DialogResult);
        }
        // Reads the saved file as text to prove only the hash was written, not the password.
        var text = File.ReadAllText(Path.Combine(ServerSettings.Folder(false), "server.json"));
        Assert.DoesNotContain("correct horse battery", text);
        var saved = ServerSettings.Load();
        // Clear followed by ticking only clipboard leaves the owner with just Clipboard, and
        // AllowClipboard follows that right.
        Assert.Equal(AccessRights.Clipboard, saved.OwnerRights);
        Assert.True(saved.AllowClipboard);
        Assert.Equal(alice.Hash, saved.Accounts.Single().Hash);
        Assert.Equal(AccessRights.View, saved.Accounts.Single().Rights);
        Assert.Equal(AccessRights.Chat, saved.WindowsAccounts.Single().Rights);
    }

    [Fact]
    public void PasswordsNeedTwelveCharactersAndMatchOnlyTheirOwnSaltAndHash()
    {
        // "eleven char" has 11 characters, one short of the minimum; "twelve chars" has exactly
        // 12.
        Assert.Throws<ArgumentException>(() => new ZalderenAccount().SetPassword("eleven char"));
        var first = new ZalderenAccount();
        var second = new ZalderenAccount();
        first.SetPassword("twelve chars");
        second.SetPassword("twelve chars");
        Assert.True(ZalderenAccount.Matches("twelve chars", first.Salt, first.Hash));
        // The same password checked with another account's salt fails, so each SetPassword call
        // yields its own salt.
        Assert.False(ZalderenAccount.Matches("twelve chars", second.Salt, first.Hash));
        Assert.False(ZalderenAccount.Matches("twelve charz", first.Salt, first.Hash));
        // Empty password, salt and hash give no match.
        Assert.False(ZalderenAccount.Matches("", "", ""));
    }

    [Fact]
    public void PrincipalFormResolvesAWindowsGroupToItsSid()
    {
        using var form = new PrincipalForm("Everyone");
        Ui.Click(form, "OK");
        Assert.Equal(DialogResult.OK, form.DialogResult);
        // S-1-1-0 is the well-known Windows SID of Everyone. EndsWith allows the resolved name to
        // carry a prefix.
        Assert.Equal("S-1-1-0", form.Sid);
        Assert.EndsWith("Everyone", form.PrincipalName);
    }
}
