namespace VelteTix.Server.Tests;

using VelteTix.Shared.Help;
using VelteTix.Shared.Localization;

public class MainFormTests
{
    public MainFormTests() => Folders.Isolate();

    [Fact]
    public void OverviewShowsTheStoppedServerAndItsPort()
    {
        var settings = ServerSettings.Load();
        settings.Port = 6123;
        settings.Save();
        using var form = new MainForm();
        var overview = Ui.All(form).OfType<TabPage>().First(page => page.Text == "Overview");
        var texts = Ui.All(overview).Select(c => c.Text).ToList();
        Assert.Contains("Server is stopped", texts);
        Assert.Contains(texts, text => text.Contains("TCP port: 6123"));
    }

    [Fact]
    public void AFailedServiceStopFromTheTrayIsShownToTheUser()
    {
        // Under Mono, as on a machine without the service, sc.exe cannot run.
        using var form = new MainForm(machine: true, ownsTray: false);
        string? shown = null;
        using var closer = new System.Windows.Forms.Timer { Interval = 100 };
        closer.Tick += (_, _) =>
        {
            var box = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != form);
            if (box is null) return;
            shown = box.Text;
            box.Close();
        };
        closer.Start();
        var tray = (ContextMenuStrip)typeof(MainForm).GetField("trayMenu", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(form)!;
        tray.Items.Cast<ToolStripItem>().First(item => item.Text == "Stop server").PerformClick();
        for (var i = 0; i < 100 && shown is null; i++) { Application.DoEvents(); Thread.Sleep(50); }
        Assert.Equal("VelteTix", shown);
    }

    [Fact]
    public void GermanReachesTextsSetLaterButNotPreservedOnes()
    {
        using var form = new MainForm();
        var labels = Ui.All(form).OfType<Label>().ToList();
        var title = labels.First(l => l.Text == "Server is stopped");
        var information = labels.First(l => l.Text.StartsWith("Computer: "));
        try
        {
            UiText.Use("de");
            // The language switch makes the window set its status texts again, after the switch.
            Assert.Equal("Server ist angehalten", title.Text);
            Assert.Contains("TCP-Port", information.Text);
            information.Text = "Overview";
            title.Text = "Overview";
            Assert.Equal("Overview", information.Text);
            Assert.Equal("Übersicht", title.Text);
        }
        finally { UiText.Use("en"); }
        Assert.Equal("Server is stopped", title.Text);
    }

    [Fact]
    public void MissingEntriesStayEnglishAndTrayTextFitsItsLimit()
    {
        try
        {
            UiText.Use("de");
            Assert.Equal("Übersicht", UiText.T("Overview"));
            Assert.Equal("No such entry 42", UiText.T("No such entry 42"));
            Assert.Equal("Sitzungen: 3", UiText.F("Sessions: {0}", 3));
        }
        finally { UiText.Use("en"); }
        var tray = UiText.TrayText("VelteTix Server — " + new string('x', 80));
        Assert.True(tray.Length <= 63);
        Assert.StartsWith("VelteTix Server — x", tray);
    }

    [Fact]
    public void HelpOpensItsTopic()
    {
        using var owner = new Form();
        AppHelp.Show(owner, "Server", "troubleshooting");
        var help = Application.OpenForms.Cast<Form>().Last();
        Assert.Contains("Troubleshooting", help.Text);
        Assert.Contains("The port is in use", Ui.All(help).OfType<TextBox>().Single().Text);
        help.Close();
    }
}
