/*
 * Opens a help topic in a modeless window. The embedded resource product.topic.txt is read; its
 * first line becomes part of the window title, and the rest fills a read-only text box with line
 * endings converted to the platform's.
 */
namespace VelteTix.Shared.Help;

using VelteTix.Server;

/// <summary>Shows a help topic: an embedded English text file whose first line is its title.</summary>
public static class AppHelp
{
    public static void Show(IWin32Window owner, string product, string topic)
    {
        using var reader = new StreamReader(typeof(AppHelp).Assembly.GetManifestResourceStream($"{product}.{topic}.txt")!);
        var title = reader.ReadLine();
        var form = new Form();
        NativeUi.Setup(form, $"VelteTix {product} — {title}", 640, 480, false);
        form.Controls.Add(new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
            BackColor = NativeUi.Surface, Text = reader.ReadToEnd().Replace("\r\n", "\n").Replace("\n", Environment.NewLine)
        });
        form.Show(owner);
    }
}
