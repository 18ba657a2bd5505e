/*
 * Translates the user interface at run time, starting from English source text. Forms passed to
 * Attach (NativeUi.Setup does this) and attached tool strips are tracked. Their controls are
 * retranslated whenever a text changes, a child is added, or Use switches the language. Each
 * translated object remembers its English text and the text last shown. A retranslation therefore
 * starts from English, and a text that code sets is recognised as new English. The chosen language
 * is stored in a file that the static constructor loads.
 */
namespace VelteTix.Shared.Localization;

using System.Collections;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using VelteTix.Server;

/// <summary>
/// English, the text in the code, is the built-in language; every other language is an embedded
/// JSON file of English text → translation. A text without an entry stays English.
/// </summary>
public static class UiText
{
    /// <summary>What a control or menu item shows, and the English text it stands for.</summary>
    private sealed class Shown { public string English = ""; public string? Text; }

    /// <summary>
    /// Weakly keyed, so a disposed control, column or item keeps no entry alive.
    /// </summary>
    private static readonly ConditionalWeakTable<object, Shown> shown = new();
    /// <summary>
    /// Holds controls marked by PreserveUserText; only the presence of a key matters.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, object> preserved = new();
    /// <summary>
    /// Forms and menus that Use retranslates. Each one removes itself here when disposed.
    /// </summary>
    private static readonly List<Form> forms = [];
    private static readonly List<ToolStrip> menus = [];
    /// <summary>
    /// The language choice lives in Folder(false), whatever scope the rest of the program uses.
    /// </summary>
    private static readonly string choice = Path.Combine(ServerSettings.Folder(false), "language.txt");
    /// <summary>
    /// Maps English text to its translation. While this is empty, T returns its argument, which
    /// shows English.
    /// </summary>
    private static Dictionary<string, string> texts = [];

    public static event Action? LanguageChanged;
    /// <summary>
    /// True while BindItems rewrites list entries, so selection-change handlers can ignore the
    /// changes the rewrite causes.
    /// </summary>
    public static bool IsApplyingLanguage { get; private set; }
    internal static string Language { get; private set; } = "en";

    static UiText()
    {
        // Runs on first use of UiText. A code with no matching resource falls back to English.
        if (File.Exists(choice)) Load(File.ReadAllText(choice).Trim());
    }

    public static string T(string text) => texts.TryGetValue(text, out var translated) ? translated : text;

    /// <summary>
    /// The format is translated before the arguments are inserted, so a translation must keep the
    /// same {0}, {1} placeholders.
    /// </summary>
    public static string F(string format, params object?[] args) => string.Format(T(format), args);

    /// <summary>
    /// A mode not listed here is passed to T as it is.
    /// </summary>
    public static string SessionName(string mode) => T(mode switch
    {
        "View" => "remote screen view", "Control" => "remote control", "Files" => "file transfer",
        "Terminal" => "terminal", "System" => "shutdown and restart", "Chat" => "text chat", "Voice" => "voice chat",
        "Message" => "message", "Clipboard" => "clipboard exchange", "Host" => "connection through this host",
        "Secure" => "Ctrl+Alt+Del", _ => mode
    });

    public static DialogResult Message(IWin32Window owner, string text, string caption, MessageBoxButtons buttons,
        MessageBoxIcon icon, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1) =>
        MessageBox.Show(owner, T(text), T(caption), buttons, icon, defaultButton);

    /// <summary>NotifyIcon.Text throws above 63 characters on .NET Framework.</summary>
    public static string TrayText(string text) => text.Length <= 63 ? text : text.Substring(0, 62) + "…";

    public static void KeepLeftToRight(Control control) => control.RightToLeft = RightToLeft.No;

    /// <summary>The control shows data, not UI text: it is never translated.</summary>
    public static void PreserveUserText(Control control) => preserved.GetValue(control, _ => new object());

    /// <summary>Translates the control and what it holds, now and whenever a text changes or a control is added.</summary>
    internal static void Attach(Control control)
    {
        // Forms are kept so that Use can retranslate them, and the Disposed handler drops them
        // again.
        if (control is Form form)
        {
            forms.Add(form);
            form.Disposed += (_, _) => forms.Remove(form);
        }
        // A new text set by code is translated right away through Next.
        control.TextChanged += (_, _) => Translate(control);
        // Controls added later are attached too, together with their own children.
        control.ControlAdded += (_, e) => Attach(e.Control);
        if (control is ToolStrip menu) AttachMenu(menu);
        foreach (Control child in control.Controls) Attach(child);
        Translate(control);
    }

    public static void AttachMenu(ToolStrip menu)
    {
        menus.Add(menu);
        menu.Disposed += (_, _) => menus.Remove(menu);
        menu.ItemAdded += (_, e) => AttachItem(e.Item);
        foreach (ToolStripItem item in menu.Items) AttachItem(item);
    }

    public static void Apply(ToolStrip menu)
    {
        foreach (ToolStripItem item in menu.Items) ApplyItem(item);
    }

    /// <summary>
    /// items are the English entries. The list must already hold at least items.Length entries,
    /// since they are replaced by index, not added.
    /// </summary>
    public static void BindItems(ListControl list, params string[] items)
    {
        // Items are replaced in place, so the selection and the checks are put back afterwards.
        void Fill()
        {
            IsApplyingLanguage = true;
            try
            {
                var selected = list.SelectedIndex;
                // Checks are read by index before the entries change, and only for a
                // CheckedListBox.
                var checks = list is CheckedListBox boxes ? items.Select((_, i) => boxes.GetItemChecked(i)).ToArray() : [];
                var entries = list is ComboBox combo ? (IList)combo.Items : ((ListBox)list).Items;
                for (var i = 0; i < items.Length; i++) entries[i] = T(items[i]);
                // Restoring the index puts back the selection that replacing the entries may have
                // cleared.
                list.SelectedIndex = selected;
                for (var i = 0; i < checks.Length; i++) ((CheckedListBox)list).SetItemChecked(i, checks[i]);
            }
            finally { IsApplyingLanguage = false; }
        }
        Fill();
        // Registered per list and removed on disposal, so a closed list is not refilled.
        LanguageChanged += Fill;
        list.Disposed += (_, _) => LanguageChanged -= Fill;
    }

    public static void ShowLanguageDialog(IWin32Window owner)
    {
        // Each embedded resource ending in .json counts as a language, and its name without the
        // extension must be a culture code: fr.json gives fr.
        string[] codes = ["en", .. typeof(UiText).Assembly.GetManifestResourceNames().Where(n => n.EndsWith(".json")).Select(n => n[..^5])];
        using var form = new Form();
        NativeUi.Setup(form, "Language", 300, 110);
        var list = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(16, 20, 268, 24) };
        list.Items.AddRange([.. codes.Select(code => CultureInfo.GetCultureInfo(code).NativeName)]);
        list.SelectedIndex = Array.IndexOf(codes, Language);
        var ok = NativeUi.Button("OK", 98, 65, 90, (_, _) => form.DialogResult = DialogResult.OK);
        var cancel = NativeUi.Button("Cancel", 194, 65, 90, (_, _) => form.Close());
        form.Controls.Add(list); form.Controls.Add(ok); form.Controls.Add(cancel);
        form.AcceptButton = ok; form.CancelButton = cancel;
        // Cancel or closing the dialog leaves the language unchanged.
        if (form.ShowDialog(owner) == DialogResult.OK) Use(codes[list.SelectedIndex]);
    }

    /// <summary>Switches the language, remembers it for the next start and translates what is open.</summary>
    internal static void Use(string language)
    {
        // An unknown code falls back to English, and English is what is then stored.
        Load(language);
        Directory.CreateDirectory(Path.GetDirectoryName(choice)!);
        File.WriteAllText(choice, Language);
        foreach (var form in forms.ToArray()) ApplyTree(form);
        foreach (var menu in menus.ToArray()) Apply(menu);
        // Lists bound through BindItems refill themselves here.
        LanguageChanged?.Invoke();
    }

    private static void Load(string language)
    {
        using var stream = typeof(UiText).Assembly.GetManifestResourceStream(language + ".json");
        // A missing resource, as for "en", empties the table, so every text shows in English.
        texts = stream is null ? [] : JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
        Language = stream is null ? "en" : language;
    }

    private static void ApplyTree(Control control)
    {
        Translate(control);
        foreach (Control child in control.Controls) ApplyTree(child);
    }

    /// <summary>Text boxes, lists and number boxes hold the user's data, which stays as it is.</summary>
    private static void Translate(Control control)
    {
        // These controls and preserved ones are skipped entirely, and no English record is kept
        // for them.
        if (control is TextBoxBase or ListControl or UpDownBase || preserved.TryGetValue(control, out _)) return;
        var text = Next(control, control.Text);
        // Assigning only on a change stops the TextChanged loop. The nested Translate sees its own
        // text as the last shown one, gets the same value back, and assigns nothing.
        if (text != control.Text) control.Text = text;
        // Column headers have no change hook here; they are retranslated only together with their
        // ListView.
        if (control is ListView view)
            foreach (ColumnHeader column in view.Columns) column.Text = Next(column, column.Text);
    }

    private static void AttachItem(ToolStripItem item)
    {
        item.TextChanged += (_, _) => ApplyItem(item);
        if (item is ToolStripDropDownItem menu)
        {
            menu.DropDown.ItemAdded += (_, e) => AttachItem(e.Item);
            foreach (ToolStripItem child in menu.DropDownItems) AttachItem(child);
        }
        ApplyItem(item);
    }

    private static void ApplyItem(ToolStripItem item)
    {
        // A null item text is treated as empty.
        var text = Next(item, item.Text ?? "");
        if (text != item.Text) item.Text = text;
        if (item is ToolStripDropDownItem menu)
            foreach (ToolStripItem child in menu.DropDownItems) ApplyItem(child);
    }

    /// <summary>A text other than the one last shown is new English text; the translation of the English text is shown.</summary>
    private static string Next(object owner, string text)
    {
        // Example: a label first shows "Save". English becomes "Save" and the label shows
        // "Speichern". Code later sets "Close", which differs from the shown text, so "Close"
        // becomes the new English. Setting "Speichern" again matches the shown text, so English
        // stays "Save".
        var entry = shown.GetValue(owner, _ => new Shown());
        if (text != entry.Text) entry.English = text;
        return entry.Text = T(entry.English);
    }
}
