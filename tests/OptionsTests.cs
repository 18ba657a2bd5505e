namespace VelteTix.Server.Tests;

using System.Net;

public class OptionsTests
{
    public OptionsTests() => Folders.Isolate();

    [Fact]
    public void OkSavesPortLimitsRulesAndFolder()
    {
        var settings = ServerSettings.Load();
        var folder = Path.Combine(Path.GetTempPath(), "veltetix-shared-" + Guid.NewGuid().ToString("N"));
        using (var form = new OptionsForm(settings))
        {
            var boxes = Ui.All(form).OfType<TextBox>().ToList();
            boxes.First(b => b.Text == settings.Port.ToString()).Text = "5800";
            boxes.First(b => b.Text == settings.SharedFolder).Text = folder;
            boxes.First(b => b.Multiline && !b.ReadOnly).Text = "ALLOW 127.0.0.1\r\n\r\ndeny   10.0.0.0/8";
            Ui.All(form).OfType<NumericUpDown>().First().Value = 3;
            Assert.Contains(":", Ui.All(form).OfType<TextBox>().First(b => b.ReadOnly).Text);
            Ui.Click(form, "OK");
            Assert.Equal(DialogResult.OK, form.DialogResult);
        }
        var saved = ServerSettings.Load();
        Assert.Equal(5800, saved.Port);
        Assert.Equal(3, saved.MaxConnections);
        Assert.Equal([new IpRule("127.0.0.1", true), new IpRule("10.0.0.0/8", false)], saved.IpRules);
        Assert.Equal(folder, saved.SharedFolder);
        Assert.True(Directory.Exists(folder));
        Assert.Equal(settings.Fingerprint, saved.Fingerprint);
    }

    [Fact]
    public void FirstMatchingRuleWinsAndAllowRulesDenyTheRest()
    {
        var inside = IPAddress.Parse("10.1.2.3");
        var outside = IPAddress.Parse("192.0.2.7");
        Assert.True(AccessPolicy.Allows([], outside));
        Assert.False(AccessPolicy.Allows([new("10.0.0.0/8", false)], inside));
        Assert.True(AccessPolicy.Allows([new("10.0.0.0/8", false)], outside));
        Assert.False(AccessPolicy.Allows([new("10.0.0.0/8", true)], outside));
        Assert.True(AccessPolicy.Allows([new("10.1.2.3", true), new("10.0.0.0/8", false)], inside));
        Assert.False(AccessPolicy.Allows([new("10.0.0.0/8", false), new("10.1.2.3", true)], inside));
        Assert.True(AccessPolicy.Allows([new("10.1.2.0/24", true)], inside.MapToIPv6()));
        Assert.True(AccessPolicy.Contains("::1/128", IPAddress.IPv6Loopback));
        Assert.False(AccessPolicy.Contains("fe80::/10", IPAddress.IPv6Loopback));
        Assert.False(AccessPolicy.Contains("10.0.0.0/8", IPAddress.Parse("11.0.0.1")));
    }

    [Fact]
    public void MalformedNetworksAndAFileAsSharedFolderAreRefused()
    {
        foreach (var network in new[] { "300.1.1.1", "10.0.0.0/33", "10.0.0.0/x", "PERMIT" })
            Assert.ThrowsAny<FormatException>(() => AccessPolicy.Contains(network, IPAddress.Loopback));
        var file = Path.GetTempFileName();
        Assert.Throws<IOException>(() => new SafeFiles(file, true));
    }
}
