/*
 * Shared building blocks for the windows: a colour palette, Setup, and factories for labels, text
 * boxes and buttons placed at fixed pixel bounds. Setup sizes and styles a form and hooks it into
 * UiText translation. Because Setup calls UiText.Attach, controls added to such a form are
 * translated, except the kinds UiText leaves alone.
 */
namespace VelteTix.Server;

using VelteTix.Shared.Localization;

/// <summary>The look that every form shares: fonts, colours and control helpers.</summary>
public static class NativeUi
{
    public static readonly Color Muted = Color.FromArgb(95, 99, 104);
    public static readonly Color Selection = Color.FromArgb(232, 240, 254);
    public static readonly Color Ink = Color.FromArgb(32, 33, 36);
    public static readonly Color Surface = Color.White;
    public static readonly Color Border = Color.FromArgb(218, 220, 224);
    public static readonly Color Primary = Color.FromArgb(26, 95, 180);
    public static readonly Color Success = Color.FromArgb(24, 128, 56);

    /// <summary>
    /// dialog makes a fixed-size box centred on its owner. center then overrides the start position
    /// with the screen centre, even for a dialog.
    /// </summary>
    public static void Setup(Form form, string title, int width, int height, bool dialog = true, bool center = false)
    {
        form.Text = title;
        // Controls that set no font of their own inherit this one.
        form.Font = new Font("Segoe UI", 9F);
        form.BackColor = Surface;
        form.ForeColor = Ink;
        form.ClientSize = new Size(width, height);
        if (dialog)
        {
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MinimizeBox = form.MaximizeBox = false;
            form.StartPosition = FormStartPosition.CenterParent;
        }
        if (center) form.StartPosition = FormStartPosition.CenterScreen;
        // Attached last, so the title set above, and any controls added later, are translated.
        UiText.Attach(form);
    }

    /// <summary>
    /// The height defaults to one text line, and coordinates are in client pixels.
    /// </summary>
    public static Label Label(string text, int x, int y, int width, int height = 23) =>
        new() { Text = text, Bounds = new Rectangle(x, y, width, height) };

    public static TextBox TextBox(string text, int x, int y, int width, bool password = false) =>
        new() { Text = text, Bounds = new Rectangle(x, y, width, 25), UseSystemPasswordChar = password };

    /// <summary>
    /// Buttons are 31 pixels high, and handler is attached to Click.
    /// </summary>
    public static Button Button(string text, int x, int y, int width, EventHandler handler)
    {
        var button = new Button { Text = text, Bounds = new Rectangle(x, y, width, 31) };
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// The message goes through UiText.T, so only messages that exist as English keys are
    /// translated.
    /// </summary>
    public static void Error(IWin32Window owner, Exception exception) =>
        UiText.Message(owner, exception.Message, "VelteTix", MessageBoxButtons.OK, MessageBoxIcon.Error);

    public static Panel BrandHeader(string product)
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Primary };
        header.Controls.Add(new Label { Text = "VelteTix", ForeColor = Color.White, Font = new Font("Segoe UI", 18F, FontStyle.Bold), Bounds = new Rectangle(16, 12, 150, 40) });
        header.Controls.Add(new Label { Text = product, ForeColor = Color.White, Font = new Font("Segoe UI", 14F), Bounds = new Rectangle(170, 18, 300, 32) });
        return header;
    }

    public static void StylePrimary(Button button)
    {
        button.FlatStyle = FlatStyle.Flat;
        // The border takes the fill colour, so the flat button shows no separate outline.
        button.BackColor = button.FlatAppearance.BorderColor = Primary;
        button.ForeColor = Color.White;
    }

    public static void StyleButton(Button button)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = Surface;
        button.ForeColor = Ink;
        button.FlatAppearance.BorderColor = Border;
    }
}

public static class ProductInfo
{
    public static string Version => typeof(ProductInfo).Assembly.GetName().Version!.ToString(3);
}
