/*
 * Provides the window, tray icon and log view that control a remote-access server, either hosted
 * in this process (desktop mode) or installed as a Windows service (machine scope). In desktop
 * mode, Start creates a RemoteServer and routes its log, chat, session-count, approval and
 * clipboard callbacks onto the UI thread through BeginInvoke, then opens internet access through
 * connectInternet. Stop and QuitApplicationAsync dispose that internet handle before the server.
 * In machine scope, Start and Stop run service commands instead, and status comes from
 * ServiceRuntime. Closing or minimizing only hides the window to the tray; exitReady, set solely
 * by the quit path, is what allows a real close.
 */
namespace VelteTix.Server;

using System.Diagnostics;
using System.IO;
using System.Net;
using VelteTix.Shared.Localization;
using VelteTix.Shared.Help;

public sealed class MainForm : Form {
    private readonly ServerSettings settings;
    private RemoteServer? server;
    /// <summary>
    /// Handle returned by connectInternet for the server started here. It is disposed before the
    /// server, and it is null whenever no in-process server is running.
    /// </summary>
    private IAsyncDisposable? internet;
    private IConnectionLicenceGate licenceGate;
    /// <summary>
    /// Opens internet access for a freshly started server. The public constructor defaults this to
    /// a CloudHostConnector, and the internal constructor replaces it.
    /// </summary>
    private Func<RemoteServer,ServerSettings,IAsyncDisposable> connectInternet;
    private readonly Label information;
    private readonly Label serviceTitle;
    private readonly Label serviceDescription;
    private readonly Label internetSummary;
    private readonly Label approvedSummary;
    private readonly Label accessSummary;
    private readonly ListView approvedViewers;
    private readonly NotifyIcon tray;
    private readonly ContextMenuStrip trayMenu;
    private readonly TextBox log;
    /// <summary>
    /// Last value reported by the server's SessionCount event. It is reset to 0 when the server is
    /// disposed, and it is shown only in desktop mode.
    /// </summary>
    private int sessionCount;
    /// <summary>
    /// Created on first use. It borrows the shared log TextBox and gives it back when closing, so
    /// the log text outlives the window.
    /// </summary>
    private Form? logForm;
    /// <summary>
    /// Set while QuitApplicationAsync tears down, which blocks restore and a second quit. It is
    /// cleared again if teardown throws.
    /// </summary>
    private bool stoppingForExit;
    /// <summary>
    /// Once true, FormClosing stops cancelling user closes, and the hide and restore paths do
    /// nothing.
    /// </summary>
    private bool exitReady;
    /// <summary>
    /// Keeps RestoreFromTray's own state and bounds changes from triggering a Resize-driven hide or
    /// being saved as the normal bounds.
    /// </summary>
    private bool restoringWindow;
    /// <summary>
    /// Keeps the resizes that HideToTray performs from being recorded, and stops HideToTray from
    /// re-entering itself.
    /// </summary>
    private bool hidingToTray;
    /// <summary>
    /// Folds a burst of minimize Resize events into one queued hide.
    /// </summary>
    private bool hideScheduled;
    /// <summary>
    /// Last visible, normal-state bounds that passed UsableNormalBounds. The window is placed here
    /// when it comes back from the tray. Before any bounds are saved it is an empty rectangle, so
    /// the first restore centers the window.
    /// </summary>
    private Rectangle normalWindowBounds;
    /// <summary>
    /// Reference size for the usability check and for centered placement.
    /// </summary>
    private readonly Size initialWindowSize;
    private readonly bool ownsTray;
    /// <summary>
    /// Runs the default user-scope constructor, then swaps in the given licence gate and internet
    /// factory.
    /// </summary>
    internal MainForm(IConnectionLicenceGate licenceGate, Func<RemoteServer,ServerSettings,IAsyncDisposable> connectInternet)
        : this(machine:false) { this.licenceGate=licenceGate;this.connectInternet=connectInternet; }
    /// <summary>
    /// machine=true loads machine-wide settings instead of per-user ones. ownsTray decides whether
    /// the tray icon is ever made visible.
    /// </summary>
    public MainForm(bool machine=false, bool ownsTray=true) {
        connectInternet=(server,settings) => new CloudHostConnector(server,settings);
        serviceTitle=new Label();
        serviceDescription=new Label();
        internetSummary=new Label();
        approvedSummary=new Label();
        accessSummary=new Label();
        approvedViewers=new ListView { View=View.Details, FullRowSelect=true, MultiSelect=false, HideSelection=false, Height=132 };
        log=new TextBox { Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill };
        this.ownsTray=ownsTray;
        NativeUi.Setup(this,"VelteTix Server",660,550,false);
        ShowInTaskbar=true;
        MinimizeBox=true;
        MaximizeBox=false;
        MinimumSize=new Size(540,460);
        initialWindowSize=Size;
        settings=machine?MachineSettings.LoadOrCreate():ServerSettings.Load();
        information=new Label();
        Controls.Add(NativeUi.BrandHeader("Server"));
        var tabs=new TabControl { Bounds=new Rectangle(16,82,628,400), Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right };
        // Page order fixes the tab indexes. The Manage access button and the SelectedIndexChanged
        // handler both treat index 1 as Access.
        var overview=CreatePage(tabs,"Overview");
        var access=CreatePage(tabs,"Access");
        var options=CreatePage(tabs,"Options");
        Controls.Add(tabs);
        serviceTitle.Font=new Font(Font.FontFamily,15,FontStyle.Bold);
        AddPageControl(overview,serviceTitle,3);
        serviceDescription.ForeColor=NativeUi.Muted;
        AddPageControl(overview,serviceDescription,10);
        AddSeparator(overview);
        AddHeading(overview,"Internet access");
        internetSummary.ForeColor=NativeUi.Muted;
        AddPageControl(overview,internetSummary,12);
        AddActionRow(overview,("Create share code...",(_,_)=>OpenInternetAccess(),true),
            ("Manage access...",(_,_)=>tabs.SelectedIndex=1,false));
        AddPageControl(overview,approvedSummary,6);
        AddSeparator(overview);
        AddHeading(overview,"This computer");
        information.ForeColor=NativeUi.Muted;
        AddPageControl(overview,information,4);
        AddHeading(access,"Approved Viewers");
        accessSummary.ForeColor=NativeUi.Muted;
        AddPageControl(access,accessSummary,12);
        approvedViewers.Columns.Add("Account",280);
        approvedViewers.Columns.Add("Saved name",260);
        approvedViewers.AccessibleName="Viewers approved on this Server";
        approvedViewers.DoubleClick+=(_,_)=>OpenInternetAccess();
        AddPageControl(access,approvedViewers,12);
        AddActionRow(access,("Manage internet access...",(_,_)=>OpenInternetAccess(),true),
            ("Refresh",(_,_)=>RefreshAccessInfo(),false));
        var accessNote=new Label {
            Text="Create a share code and review requests in Internet access. Only approve a person you recognize. Saved access remains until you revoke it.",
            ForeColor=NativeUi.Muted };
        AddPageControl(access,accessNote,6);
        AddActionRow(access,("Permissions ...",(_,_)=>Permissions(),false));
        AddHeading(options,"Server settings");
        AddPageControl(options,new Label {
            Text="Configure connections, permissions and Windows startup.",
            ForeColor=NativeUi.Muted }, 14);
        AddSettingsAction(options,"Connection options...","TCP port, shared folder and direct LAN / VPN filters.",(_,_)=>Options());
        AddSettingsAction(options,"Permissions ...","ZALDEREN accounts, Windows authentication and allowed session actions.",(_,_)=>Permissions());
        AddSettingsAction(options,"Startup mode...","Windows service installation, start and stop controls.",(_,_)=>Startup());
        AddSettingsAction(options,"Session log","Server activity and chat messages.",(_,_)=>ShowLog());
        AddSettingsAction(options,"Help","Step-by-step setup, pairing and connection help.",(_,_)=>Help());
        var website=new LinkLabel { Text="vendor-home.example",AutoSize=true,LinkColor=NativeUi.Primary,ActiveLinkColor=NativeUi.Primary };
        website.LinkClicked+=(_,_) =>Process.Start(new ProcessStartInfo("https://vendor-home.example") { UseShellExecute=true });
        AddPageControl(options,website,5);
        // Any tab switch refreshes the computer info. Entering Access also reloads grants and
        // requests from the store.
        tabs.SelectedIndexChanged+=(_,_) =>{ UpdateInfo(); if(tabs.SelectedIndex==1)RefreshAccessInfo(); };
        Shown+=(_,_) =>RefreshAccessInfo();
        // The button only calls Close. The FormClosing handler turns that user close into a hide
        // to the tray.
        var hide=NativeUi.Button("Hide to tray",500,500,144,(_,_)=>Close());
        hide.Anchor=AnchorStyles.Right|AnchorStyles.Bottom;
        hide.AccessibleDescription="Hide settings beside the Windows clock; keep the Server running.";
        NativeUi.StyleButton(hide);
        Controls.Add(hide);
        // Escape takes the same hide path.
        CancelButton=hide;
        var publisher=NativeUi.Label(UiText.F("CymeDex  ·  Version {0}",ProductInfo.Version),18,506,462,22);
        publisher.ForeColor=NativeUi.Muted;
        publisher.Anchor=AnchorStyles.Left|AnchorStyles.Bottom;
        Controls.Add(publisher);
        hide.AutoSize=true;
        hide.AutoSizeMode=AutoSizeMode.GrowAndShrink;
        hide.MinimumSize=new Size(144,31);
        // Pins the hide button 16 px from the right edge and 50 px from the bottom, and gives the
        // publisher label the room to its left. For example, a client width of 660 and a button
        // width of 144 put the button at x=500 and make the label 464 wide. The label width never
        // goes below 0.
        void PositionBottomRow(){
            hide.Location=new Point(ClientSize.Width-16-hide.Width,ClientSize.Height-50);
            publisher.SetBounds(18,ClientSize.Height-44,Math.Max(0,hide.Left-36),22);
        }
        hide.SizeChanged+=(_,_)=>PositionBottomRow();
        SizeChanged+=(_,_)=>PositionBottomRow();
        PositionBottomRow();
        // InstallHelpMenu later inserts two help items at indexes 1 and 2, right after the
        // Settings item.
        trayMenu=new ContextMenuStrip();
        trayMenu.Items.Add("Settings for VelteTix Server",null,(_,_)=>RestoreFromTray());
        trayMenu.Items.Add("Start server",null,(_,_)=>Start());
        trayMenu.Items.Add("Stop server",null,async (_,_)=>await Stop());
        trayMenu.Items.Add(new ToolStripSeparator());
        // Machine scope never creates a server in this process, so there the quit item only closes
        // this window and its tray icon.
        trayMenu.Items.Add(this.settings.MachineScope?"Close tray icon":"Stop server and quit",null,async(_,_)=>await QuitApplicationAsync());
        tray=new NotifyIcon { Icon=Icon, Text="VelteTix Server — stopped",
            ContextMenuStrip=trayMenu, Visible=ownsTray };
        tray.DoubleClick+=(_,_)=>RestoreFromTray();
        // The hide is queued rather than done inside Resize. The flags keep the restore and hide
        // paths' own window-state changes from re-triggering it.
        Resize+=(_,_)=>{ if(WindowState==FormWindowState.Minimized && !exitReady && !restoringWindow && !hidingToTray){ScheduleHideToTray();} };
        // Only user-initiated closes are intercepted. Other close reasons, and any close after
        // exitReady is set, close the form for real.
        FormClosing+=(_,e)=>{ if(e.CloseReason==CloseReason.UserClosing && !exitReady){e.Cancel=true;HideToTray();} };
        Shown+=(_,_)=>RememberNormalBounds();
        LocationChanged+=(_,_)=>RememberNormalBounds();
        SizeChanged+=(_,_)=>RememberNormalBounds();
        // Recomputes texts and colors that depend on system colors, unless the form is already
        // gone.
        SystemColorsChanged+=(_,_)=>{ if(!IsDisposed)UpdateInfo(); };
        // Must run after the body controls and the tray menu exist, because it shifts every
        // undocked control down and inserts items into trayMenu.
        InstallHelpMenu();
        // Re-read because InstallHelpMenu has just added the menu height to the client area.
        // Restore placement then uses the final size.
        initialWindowSize=Size;
        UiText.PreserveUserText(information);
        UiText.PreserveUserText(serviceDescription);
        UiText.KeepLeftToRight(log);UiText.KeepLeftToRight(approvedViewers);
        // Reapplies every translated text, including the tray menu and the publisher line.
        void RefreshUi(){UpdateInfo();RefreshAccessInfo();UiText.Apply(trayMenu);publisher.Text=UiText.F("CymeDex  ·  Version {0}",ProductInfo.Version);}
        UiText.LanguageChanged+=RefreshUi;
        // Unsubscribing on Disposed keeps a later language change from calling into a disposed
        // form.
        Disposed+=(_,_)=>UiText.LanguageChanged-=RefreshUi;
        UiText.AttachMenu(trayMenu);
        UpdateInfo();
    }
    private void InstallHelpMenu() {
        // The snapshot is taken before the menu strip is added, so the strip itself is not
        // shifted. Docked controls are skipped because docking places them.
        var bodyControls = Controls.Cast<Control>()
            .Where(c => c.Dock == DockStyle.None)
            .Select(c => (Control: c, c.Bounds)).ToArray();
        var menu = new MenuStrip();
        var help = new ToolStripMenuItem("&Help");
        var guide = new ToolStripMenuItem("User guide...", null,
            (_, _) => AppHelp.Show(this, "Server", "start")) { ShortcutKeys = Keys.F1 };
        help.DropDownItems.Add(guide);
        help.DropDownItems.Add("Troubleshooting...", null,
            (_, _) => AppHelp.Show(this, "Server", "troubleshooting"));
        help.DropDownItems.Add(new ToolStripSeparator());
        help.DropDownItems.Add("Language...", null,
            (_, _) => UiText.ShowLanguageDialog(this));
        menu.Items.Add(help);
        Controls.Add(menu);
        MainMenuStrip = menu;
        // The window, its minimum size and every snapshotted control all grow or move by the menu
        // height. For example, with a 24 px menu the tabs move from y=82 to y=106.
        int offset = menu.PreferredSize.Height;
        ClientSize = new Size(ClientSize.Width, ClientSize.Height + offset);
        MinimumSize = new Size(MinimumSize.Width, MinimumSize.Height + offset);
        foreach (var moved in bodyControls) moved.Control.Bounds = new Rectangle(
            moved.Bounds.X, moved.Bounds.Y + offset, moved.Bounds.Width, moved.Bounds.Height);
        trayMenu.Items.Insert(1,new ToolStripMenuItem("User guide...",null,
            (_,_)=>AppHelp.Show(this,"Server","start")));
        trayMenu.Items.Insert(2,new ToolStripMenuItem("Troubleshooting...",null,
            (_,_)=>AppHelp.Show(this,"Server","troubleshooting")));
    }
    /// <summary>
    /// Wraps a tab page around a top-down, non-wrapping, auto-scrolling flow panel. Callers add
    /// their controls to the returned panel.
    /// </summary>
    private static FlowLayoutPanel CreatePage(TabControl tabs,string title) {
        var tab = new TabPage(title) {
            BackColor = NativeUi.Surface,
            Padding = new Padding(20,18,20,12)
        };
        var page = new FlowLayoutPanel {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = Padding.Empty
        };
        tab.Controls.Add(page);
        tabs.TabPages.Add(tab);
        // Reserves the vertical scrollbar width plus 3 px, so a scrollbar that appears later never
        // forces horizontal scrolling. The width is at least 210. For example, a 588 px client
        // width and a 17 px scrollbar give children a width of 568. A zero-height MaximumSize lets
        // auto-sized labels and nested rows wrap at that width.
        void ResizePage() {
            int width = Math.Max(210,page.ClientSize.Width-
                SystemInformation.VerticalScrollBarWidth-3);
            page.SuspendLayout();
            try {
                foreach(Control control in page.Controls){
                    control.Width=width;
                    if(control is Label label)label.MaximumSize=new Size(width,0);
                    else if(control is FlowLayoutPanel)control.MaximumSize=new Size(width,0);
                }
            } finally { page.ResumeLayout(true); }
        }
        page.SizeChanged+=(_,_)=>ResizePage();
        // Also runs on each added control, so controls added after creation get the current width
        // too.
        page.ControlAdded+=(_,_)=>ResizePage();
        return page;
    }
    /// <summary>
    /// Sets only a bottom margin for vertical spacing. Labels auto-size so that, together with
    /// ResizePage's MaximumSize, long text wraps and grows taller.
    /// </summary>
    private static void AddPageControl(FlowLayoutPanel page,Control control,int bottom=8) {
        control.Margin=new Padding(0,0,0,bottom);
        if(control is Label label)label.AutoSize=true;
        page.Controls.Add(control);
    }
    private static void AddHeading(FlowLayoutPanel page,string text) =>
        AddPageControl(page,new Label {
            Text=text,Font=new Font("Segoe UI",10,FontStyle.Bold) },8);
    /// <summary>
    /// AddPageControl replaces the margin given here, so the 1 px line ends up with a 16 px bottom
    /// margin only.
    /// </summary>
    private static void AddSeparator(FlowLayoutPanel page) =>
        AddPageControl(page,new Panel {
            Height=1,BackColor=NativeUi.Border,Margin=new Padding(0,8,0,16) },16);
    /// <summary>
    /// Builds a wrapping left-to-right row of auto-sized buttons in argument order. Primary chooses
    /// the emphasized style. ResizePage caps the row width, so extra buttons move to a new line.
    /// </summary>
    private static void AddActionRow(FlowLayoutPanel page,
        params (string Text,EventHandler Action,bool Primary)[] actions) {
        var row = new FlowLayoutPanel {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = Padding.Empty
        };
        foreach(var action in actions){
            var button = new Button {
                Text = action.Text,
                AutoSize = true,
                MinimumSize = new Size(100,31),
                Padding = new Padding(9,2,9,2),
                Margin = new Padding(0,0,8,6)
            };
            button.Click += action.Action;
            if(action.Primary) NativeUi.StylePrimary(button);
            else NativeUi.StyleButton(button);
            row.Controls.Add(button);
        }
        AddPageControl(page,row,6);
    }
    /// <summary>
    /// Adds one plain button followed by a muted description label.
    /// </summary>
    private static void AddSettingsAction(FlowLayoutPanel page,string text,string description,EventHandler action) {
        AddActionRow(page,(text,action,false));
        AddPageControl(page,new Label { Text=description,ForeColor=NativeUi.Muted },13);
    }
    /// <summary>
    /// Opens the internet-access dialog modally and refreshes both the access list and the
    /// summaries after it closes. Failures while creating or showing the dialog are reported in an
    /// error dialog.
    /// </summary>
    private void OpenInternetAccess() {
        try { using(var form=new InternetAccessForm(settings)) { form.ShowDialog(this);
                RefreshAccessInfo(); UpdateInfo(); } }
        catch(Exception ex) { NativeUi.Error(this,ex); }
    }
    /// <summary>
    /// Reloads the store on every call instead of caching it. For example, 3 grants with 1 revoked
    /// and one request expiring after now (Unix milliseconds) show "Approved Viewers: 2 · Pending
    /// requests: 1". The IsDisposed check covers calls from Shown and from language-change events.
    /// </summary>
    private void RefreshAccessInfo() {
        if(IsDisposed)return;
        try {
            var state=new CloudHostStore(settings.MachineScope).Load();
            long now=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var approved=state.Grants.Where(g=>!g.Revoked).ToArray();
            int requests=state.Requests.Count(r=>r.ExpiresAt>now);
            internetSummary.Text=state.Enabled?UiText.T(state.Status)
                :"Disabled. Enable Internet access when you are ready to pair a Viewer.";
            approvedSummary.Text=UiText.F("Approved Viewers: {0}",approved.Length)
                +(requests>0?"  ·  "+UiText.F("Pending requests: {0}",requests):"");
            accessSummary.Text=requests>0
                ? UiText.F("There are {0} pending requests. Open Manage internet access to review them.",requests)
                : "No pending requests. Manage approvals and revoke access on this computer.";
            approvedViewers.BeginUpdate();
            try {
                approvedViewers.Items.Clear();
                foreach(var grant in approved)
                    approvedViewers.Items.Add(new ListViewItem(new[]{grant.Email,grant.Name})
                        { Tag=grant.GrantId });
            }
            finally { approvedViewers.EndUpdate(); }
        } catch(Exception) {
            internetSummary.Text="Internet access status is unavailable. Open Manage internet access to review its settings.";
            approvedSummary.Text="Approved Viewer status unavailable.";
            accessSummary.Text="Open Manage internet access to review approvals.";
            approvedViewers.Items.Clear();
        }
    }
    /// <summary>
    /// Bounds are rejected if they are smaller than half the initial size, with floors of 250×120,
    /// or if no screen's working area shows at least 200×80 of them (or the whole window, when it
    /// is smaller). For example, an initial size of 660×574 needs bounds of at least 330×287.
    /// </summary>
    private bool UsableNormalBounds(Rectangle bounds) {
        if(bounds.Width<Math.Max(250,initialWindowSize.Width/2)
            || bounds.Height<Math.Max(120,initialWindowSize.Height/2))return false;
        return Screen.AllScreens.Any(screen => {
            var visible=Rectangle.Intersect(screen.WorkingArea,bounds);
            return visible.Width>=Math.Min(200,bounds.Width)
                && visible.Height>=Math.Min(80,bounds.Height);
        });
    }
    /// <summary>
    /// Records bounds only while the window is visible, in normal state and not inside a hide or
    /// restore. This way minimized or transitional sizes are never saved.
    /// </summary>
    private void RememberNormalBounds() {
        if(!restoringWindow && !hidingToTray && Visible && WindowState==FormWindowState.Normal
            && UsableNormalBounds(Bounds))normalWindowBounds=Bounds;
    }
    /// <summary>
    /// Usable saved bounds keep their own screen. Otherwise the initial size is centered on the
    /// form's current screen. In both cases the size is cut to the working area and the position
    /// clamped into it. For example, with a 1920-wide area, x=1800 and width 660 become x=1260.
    /// </summary>
    private Rectangle RestoredWindowBounds() {
        var bounds=normalWindowBounds;
        var area=(UsableNormalBounds(bounds)?Screen.FromRectangle(bounds):Screen.FromControl(this)).WorkingArea;
        if(!UsableNormalBounds(bounds)){
            var size=new Size(Math.Min(initialWindowSize.Width,area.Width),
                Math.Min(initialWindowSize.Height,area.Height));
            bounds=new Rectangle(area.Left+(area.Width-size.Width)/2,
                area.Top+(area.Height-size.Height)/2,size.Width,size.Height);
        }
        int fittedWidth=Math.Min(bounds.Width,area.Width), fittedHeight=Math.Min(bounds.Height,area.Height);
        return new Rectangle(Math.Clamp(bounds.X,area.Left,area.Right-fittedWidth),
            Math.Clamp(bounds.Y,area.Top,area.Bottom-fittedHeight),fittedWidth,fittedHeight);
    }
    /// <summary>
    /// BeginInvoke runs the hide after the current Resize handling finishes. The callback checks
    /// the state again because the window may have been restored or closed in between. Without a
    /// window handle nothing can be queued, so the call returns.
    /// </summary>
    private void ScheduleHideToTray() {
        if(hideScheduled || IsDisposed || !IsHandleCreated)return;
        hideScheduled=true;
        BeginInvoke(new Action(() =>{
            hideScheduled=false;
            if(!IsDisposed && !exitReady && !restoringWindow && WindowState==FormWindowState.Minimized)HideToTray();
        }));
    }
    /// <summary>
    /// Saves the bounds first, while the window is still visible. It then hides both windows and
    /// resets the state and bounds while hidden, so the next Show appears normal and on screen.
    /// </summary>
    private void HideToTray() {
        if(IsDisposed || exitReady || restoringWindow || hidingToTray)return;
        RememberNormalBounds();
        hidingToTray=true;
        try {
            logForm?.Hide();Hide();
            WindowState=FormWindowState.Normal;
            Bounds=RestoredWindowBounds();
            tray.Visible=ownsTray;
        } finally { hidingToTray=false; }
    }
    /// <summary>
    /// State and bounds are set both before and after Show, so the window ends up normal at the
    /// computed place either way. The result is then saved as the new normal bounds.
    /// </summary>
    internal void RestoreFromTray() {
        if(IsDisposed || stoppingForExit || exitReady)return;
        var bounds=RestoredWindowBounds();
        restoringWindow=true;
        try {
            WindowState=FormWindowState.Normal;
            ShowInTaskbar=true;
            Bounds=bounds;
            Show();
            WindowState=FormWindowState.Normal;
            Bounds=bounds;
            normalWindowBounds=Bounds;
            BringToFront();
            Activate();
        } finally { restoringWindow=false; }
    }
    /// <summary>
    /// Disposes the internet handle before the server and then closes for real through exitReady.
    /// If teardown throws, stoppingForExit is cleared so quitting can be tried again, and the
    /// window stays open.
    /// </summary>
    private async Task QuitApplicationAsync() {
        if(IsDisposed || stoppingForExit || exitReady)return;
        stoppingForExit=true;
        try {
            if(server is not null) {
                if(internet is not null) {
                    await internet.DisposeAsync();
                    internet=null;
                }
                await server.DisposeAsync();
                server=null;
                sessionCount=0;
            }
            exitReady=true;
            Close();
        } catch(Exception ex) {
            stoppingForExit=false;
            NativeUi.Error(this,ex);
        }
    }
    /// <summary>
    /// log is disposed explicitly because it sits in no form except while the log window is open.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if(disposing) {
            if(tray is not null) { tray.Visible=false; tray.Dispose(); }
            trayMenu?.Dispose();
            logForm?.Dispose();
            log.Dispose();
        }
        base.Dispose(disposing);
    }
    /// <summary>
    /// Lists only the host's IPv4 addresses and shows "Unavailable" if the DNS lookup fails.
    /// Machine scope reads its state from the service, and desktop mode reads it from whether a
    /// server exists. States other than Running and Stopped show as "Server: {state}".
    /// </summary>
    private void UpdateInfo() {
        string ip;
        try { ip=string.Join(", ",Dns.GetHostAddresses(Dns.GetHostName())
            .Where(a=>a.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork).Select(a=>a.ToString())); }
        catch { ip=UiText.T("Unavailable"); }
        string startup=settings.MachineScope
            ? UiText.F("Windows service: {0}",UiText.T(ServiceRuntime.State()))
            : UiText.T("Windows desktop application");
        string state=settings.MachineScope?ServiceRuntime.State():server is null?"Stopped":"Running";
        serviceTitle.Text=state=="Running" ? "Server is running"
            : state=="Stopped" ? "Server is stopped"
            : UiText.F("Server: {0}",UiText.T(state));
        serviceTitle.ForeColor=state=="Running"?NativeUi.Success:NativeUi.Ink;
        serviceDescription.Text=UiText.F("{0}  ·  {1}",Environment.MachineName,
            UiText.T(settings.MachineScope?"Windows service":"Desktop mode"));
        information.Text=UiText.F("Computer: {0}\nIP address: {1}\nServer: {2}   TCP port: {3}",
            Environment.MachineName,ip,UiText.T(state),settings.Port)
            +(settings.MachineScope?"":"   "+UiText.F("Sessions: {0}",sessionCount))
            +"\n"+UiText.F("{0} · {1}",startup,
                UiText.T(settings.RequireApproval?"Local connections require host approval"
                    : "Authenticated local access"));
        tray.Text=UiText.TrayText(UiText.F("VelteTix Server — {0}",UiText.T(state)));
    }
    /// <summary>
    /// Can be called from server threads, so the append is marshalled to the UI thread. Past
    /// 100,000 characters only the last 80,000 are kept. For example, 100,050 characters drop the
    /// first 20,050. The caret then moves to the end so the view follows new lines.
    /// </summary>
    private void WriteLog(string text) {
        if(IsDisposed || !IsHandleCreated)return;
        BeginInvoke(new Action(() => {
            log.AppendText($"{DateTime.Now:HH:mm:ss}  {text}{Environment.NewLine}");
            if(log.TextLength>100000)log.Text=log.Text[^80000..];
            log.SelectionStart=log.TextLength; log.ScrollToCaret();
        }));
    }
    /// <summary>
    /// An async void handler gives no caller a chance to observe failures, so every exception is
    /// caught and shown here. In machine scope it only starts the service. A second Start while a
    /// server exists does nothing.
    /// </summary>
    private async void Start() {
        if(settings.MachineScope){try{await ServiceCommand("start");}catch(Exception ex){NativeUi.Error(this,ex);}return;}
        if(server is not null)return;
        try {
            var created=new RemoteServer(settings,null,null,licenceGate);
            created.Log+=WriteLog;
            created.Chat+=text=>WriteLog("CHAT "+text);
            // The session count arrives off the UI thread, so both storing it and redrawing are
            // marshalled.
            created.SessionCount+=value=>{ if(!IsDisposed) BeginInvoke(new Action(()=>{sessionCount=value;UpdateInfo();})); };
            // Returns a task that the UI thread completes from a modal approval dialog: Yes gives
            // true, and a disposed form gives false. RunContinuationsAsynchronously keeps the
            // server's awaiting code from resuming inline on the UI thread inside TrySetResult.
            created.Approve=(peer,mode) => {
                var result=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                BeginInvoke(new Action(() => {
                    if(IsDisposed) { result.TrySetResult(false); return; }
                    using(var dialog=new ApprovalForm(peer,mode,settings.ApprovalTimeoutSeconds))
                        result.TrySetResult(dialog.ShowDialog(this)==DialogResult.Yes);
                }));
                return result.Task;
            };
            // Clipboard access runs on the UI thread. "GET" returns the current text, or an empty
            // string when there is none. Any other command sets the clipboard to the text after
            // its first four characters, or clears it when nothing follows. Failures reach the
            // server through SetException.
            created.Clipboard=command => {
                var result=new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                BeginInvoke(new Action(() => {
                    try {
                        if(command=="GET") result.SetResult(Clipboard.ContainsText()?Clipboard.GetText():"");
                        else { if(command.Length>4)Clipboard.SetText(command[4..]);else Clipboard.Clear();
                            result.SetResult(""); }
                    } catch(Exception ex) { result.SetException(ex); }
                }));
                return result.Task;
            };
            // The server is recorded only after created.Start() succeeds, and internet access is
            // opened for it after that.
            created.Start(); server=created; internet=connectInternet(created,settings);UpdateInfo();
        } catch(Exception ex) { NativeUi.Error(this,ex); }
    }
    /// <summary>
    /// Machine scope stops the service. Otherwise it disposes the internet handle before the
    /// server, then resets the server reference and the session count.
    /// </summary>
    private async Task Stop() {
        try {
            if(settings.MachineScope){await ServiceCommand("stop");return;}
            if(internet is not null){await internet.DisposeAsync();internet=null;}
            if(server is not null)await server.DisposeAsync();
            server=null;sessionCount=0;
            UpdateInfo();
        } catch(Exception ex) { NativeUi.Error(this,ex); }
    }
    /// <summary>
    /// Modal dialog. The radio buttons only show the current mode, with the other mode disabled.
    /// Install runs the bundled PowerShell script elevated, and Service settings relaunches this
    /// executable elevated with --machine-settings.
    /// </summary>
    private void Startup() {
        using var form=new Form();
        NativeUi.Setup(form,"Startup mode for VelteTix Server",470,310,true);
        var group=new GroupBox { Text="Startup mode", Bounds=new Rectangle(12,12,445,116) };
        group.Controls.Add(new RadioButton { Text="Desktop application (current Windows session)", Checked=!settings.MachineScope, Enabled=!settings.MachineScope, Bounds=new Rectangle(14,26,405,24) });
        group.Controls.Add(new RadioButton { Text="Windows service (automatic start before user login)", Checked=settings.MachineScope, Enabled=settings.MachineScope, Bounds=new Rectangle(14,63,405,24) });
        form.Controls.Add(group);
        form.Controls.Add(NativeUi.Label(UiText.F("Windows service: {0}",UiText.T(ServiceRuntime.State())),14,144,430,22));
        form.Controls.Add(NativeUi.Button("Install service...",14,183,140,(_,_)=>{
            try { var script=Path.Combine(AppContext.BaseDirectory,"InstallService.ps1");
                if(!File.Exists(script))throw new FileNotFoundException("Use the published Server package, which contains InstallService.ps1.");
                Process.Start(new ProcessStartInfo("powershell.exe","-NoProfile -ExecutionPolicy Bypass -File \""+script+"\" -SourceDirectory \""+AppContext.BaseDirectory.TrimEnd('\\')+"\"") { UseShellExecute=true, Verb="runas" });
                form.Close(); } catch(Exception ex) { NativeUi.Error(form,ex); } }));
        form.Controls.Add(NativeUi.Button("Service settings...",166,183,144,(_,_)=>{
            try { Process.Start(new ProcessStartInfo(Environment.ProcessPath!,"--machine-settings") { UseShellExecute=true, Verb="runas" }); form.Close(); }
            catch(Exception ex){ NativeUi.Error(form,ex); }}));
        form.Controls.Add(NativeUi.Label(settings.MachineScope ? "Start and Stop control the installed Windows service."
            : "Pair a Viewer in Internet access.\nService installation requires Administrator access.",14,225,440,35));
        // Start is async void, so the dialog closes without waiting for it. Stop, by contrast, is
        // awaited before closing.
        form.Controls.Add(NativeUi.Button("Start",14,271,95,(_,_)=>{Start();form.Close();}));
        form.Controls.Add(NativeUi.Button("Stop",119,271,95,async(_,_)=>{await Stop();form.Close();}));
        var close=NativeUi.Button("Close",362,271,95,(_,_)=>form.Close());
        form.Controls.Add(close); form.CancelButton=close;
        form.ShowDialog(this);
    }
    /// <summary>
    /// Runs sc.exe with the given action on the service, asking for elevation unless the process is
    /// already elevated. It waits for exit and throws on a non-zero exit code. If no process object
    /// comes back, the exit check is skipped.
    /// </summary>
    private async Task ServiceCommand(string action) {
        using var process=Process.Start(new ProcessStartInfo("sc.exe",$"{action} VelteTix") {
            UseShellExecute=true,Verb=MachineSettings.Elevated?"":"runas",WindowStyle=ProcessWindowStyle.Hidden});
        if(process is not null){await process.WaitForExitAsync();
            if(process.ExitCode!=0)throw new InvalidOperationException("Windows service command failed. Check the service log and Administrator permissions.");}
        UpdateInfo();
    }
    /// <summary>
    /// Editing is allowed only when no server runs in this process and, in machine scope, the
    /// service is not Running. Otherwise it explains why and returns false.
    /// </summary>
    private bool CanEdit() {
        if(server is null && !(settings.MachineScope&&ServiceRuntime.State()=="Running"))return true;
        UiText.Message(this,"Stop the server in Startup mode before changing its settings.",
            "VelteTix Server",MessageBoxButtons.OK,MessageBoxIcon.Information);
        return false;
    }
    /// <summary>
    /// Redraws the summary only when the dialog returns OK.
    /// </summary>
    private void Options() { if(!CanEdit())return;
        using(var dialog=new OptionsForm(settings)){if(dialog.ShowDialog(this)==DialogResult.OK)UpdateInfo();} }
    private void Permissions() { if(!CanEdit())return;
        using(var dialog=new PermissionsForm(settings)){if(dialog.ShowDialog(this)==DialogResult.OK)UpdateInfo();} }
    /// <summary>
    /// Reuses an open log window if there is one. Otherwise it builds a new window around the
    /// shared log TextBox.
    /// </summary>
    private void ShowLog() {
        if(logForm is not null && !logForm.IsDisposed){logForm.Show(this);logForm.WindowState=FormWindowState.Normal;logForm.Activate();return;}
        logForm=new Form();NativeUi.Setup(logForm,"VelteTix Server — Session log and chat",720,420,false);
        var bottom=new Panel{Dock=DockStyle.Bottom,Height=42,Padding=new Padding(7)};
        var message=new TextBox{Dock=DockStyle.Fill,MaxLength=4000};
        var send=new Button{Text="Send to viewers",Dock=DockStyle.Right,Width=130};
        bottom.Controls.Add(message);bottom.Controls.Add(send);
        logForm.Controls.Add(log);logForm.Controls.Add(bottom);
        // Does nothing without an in-process server, which is always the case in machine scope, or
        // with an empty message. The input is cleared only after a successful broadcast.
        send.Click+=async (_,_) => { if(server is null || message.Text.Length==0)return;
            try { await server.BroadcastChat(message.Text); message.Clear(); }
            catch(Exception ex){NativeUi.Error(logForm,ex);} };
        // Closing a modeless form disposes its controls. Removing log first keeps it alive for the
        // next log window.
        logForm.FormClosing+=(_,_) => logForm.Controls.Remove(log);
        logForm.Show(this);
    }
    private void Help() {
        AppHelp.Show(this, "Server", "start");
    }
}
