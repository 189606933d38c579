/*
 * Builds the borderless, fixed-width, always-on-top companion panel that shows the pairing PIN,
 * device-support status, connected sessions and quick actions. Backend events drive the panel.
 * Message packets go through Receive, which stores cloned session snapshots and then calls
 * RenderSession and UpdateRuntimeCard. Error and Changed events call UpdateRuntimeCard directly.
 * UpdateRuntimeCard decides whether the setup card replaces the pairing content and whether the
 * PIN card shows, using the shared snapshots, selected and showPin fields. When the content's
 * desired height changes, a refit is queued that resizes the window within its limits and keeps
 * the bottom edge in place when the panel sits low on the screen.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZalreBex.Desktop.Localization;
using ZalreBex.Desktop.Services;
using ZalreBex.Desktop.Services.Announcements;
using ZalreBex.Desktop.Views.Icons;
using ZalreBex.Desktop.Views.RemoteDevice;
using ZalreBex.Desktop.Views.Settings;
using ZalreBex.Desktop.Views.Troubleshooting;
namespace ZalreBex.Desktop.Views;
public sealed class MainWindow:Window
{
    readonly BackendHost backend;
    readonly AppSettings settings=AppSettings.Shared;
    /// <summary>
    /// The PIN shows placeholder bullets until the first status packet arrives, and notice is
    /// assigned in the constructor.
    /// </summary>
    readonly TextBlock pin=Components.Text("••••••",32),title=Components.Text(Localizer.T("menu.starting"),13),subtitle=Components.Text(Localizer.T("menu.preparingConnection"),11,Components.Muted),notice;
    readonly StackPanel content=Components.Stack(),session=Components.Stack();
    readonly Border pinCard;
    readonly RemoteAccessFooter remoteAccess;
    readonly Border runtimeCard;
    readonly DeviceSupportUpdateNotice updateNotice;
    readonly ContentControl setupCard=new(),announcementHost=new(){IsVisible=false};
    readonly AnnouncementService announcements=new();
    readonly Control[] pairingContent;
    readonly ContentControl runtimeIcon=new(){Width=18,VerticalAlignment=VerticalAlignment.Center};
    readonly TextBlock runtimeDetail=Components.Text(Localizer.T("menu.checkingRuntime"),10,Components.Muted);
    readonly TextBlock runtimeVersion=Components.Text("",10,Components.Muted);
    readonly CheckBox preventSleep=new(){Content=Localizer.T("menu.preventSleep"),FontSize=11};
    /// <summary>
    /// Holds the cloned session elements from the latest status packet, so they stay usable after
    /// that packet's document is gone. An empty array means no session, which shows the
    /// ready-to-pair text and the PIN card.
    /// </summary>
    JsonElement[] snapshots=[];
    /// <summary>
    /// Index of the session shown in the pager; it is clamped again on every status packet.
    /// </summary>
    int selected;
    /// <summary>
    /// Toggled from the settings menu; without it the PIN card shows only while there are no
    /// sessions.
    /// </summary>
    bool showPin;
    SetupWindow? setup;
    SettingsWindow? settingsWindow;
    readonly Action checkForUpdates;
    /// <summary>
    /// Upper bound for PreferredHeight, set by FitToContent and never below 240.
    /// </summary>
    double maximumHeight=440;
    /// <summary>
    /// Re-entry guard, because changing Height and Position inside a refit can raise another
    /// desired-height change.
    /// </summary>
    bool fitting;

    public MainWindow(BackendHost backend,Action checkForUpdates)
    {
        this.backend=backend;this.checkForUpdates=checkForUpdates;
        // Escape hides the window instead of closing it, so the window and its backend
        // subscriptions stay alive.
        Title="ZalreBex Companion";Width=320;Height=440;CanResize=false;ShowInTaskbar=false;WindowDecorations=WindowDecorations.None;Topmost=true;
        KeyDown+=(_,e)=>{if(e.Key!=Key.Escape)return;e.Handled=true;Hide();};
        FontFamily=new("Segoe UI Variable Text, Segoe UI, Helvetica Neue, sans-serif");
        WindowEffects.Apply(this,true);
        Icon=AppAssets.AppIcon;
        Image branding=new(){Width=22,Height=22,Source=AppAssets.Logo};
        Grid header=new(){ColumnDefinitions=new("22,*,28"),Margin=new(16,12)};
        TextBlock name=Components.Text("ZalreBex Companion",13,Brushes.White);name.FontWeight=FontWeight.SemiBold;name.Margin=new(10,2,0,0);
        // The link's own action is empty; the click handler below opens the settings context menu
        // instead.
        Button gear=Components.Link("Settings",()=>{},Brushes.White);
        gear.Content=Components.Icon("Settings",15);
        AutomationProperties.SetName(gear,Localizer.T("menu.settings"));
        gear.ContextMenu=SettingsMenu();
        gear.Click+=(_,_)=>gear.ContextMenu.Open(gear);
        header.Children.Add(branding);Grid.SetColumn(name,1);header.Children.Add(name);Grid.SetColumn(gear,2);header.Children.Add(gear);
        Border headerBackground=new(){Background=Components.Accent,Child=header};
        pin.FontFamily=new("Cascadia Mono, Consolas, Menlo, monospace");pin.FontWeight=FontWeight.Bold;pin.HorizontalAlignment=HorizontalAlignment.Center;
        TextBlock label=Components.Text(Localizer.T("menu.pairingPin"),10,Components.Muted);label.HorizontalAlignment=HorizontalAlignment.Center;
        // The clipboard is looked up through the top level and can be null; before the first
        // status packet this copies the placeholder bullets.
        Button copyPin=Components.Button(Localizer.T("menu.copyPin"),async()=>{var clipboard=TopLevel.GetTopLevel(this)?.Clipboard;if(clipboard is not null)await clipboard.SetTextAsync(pin.Text??"");});
        // Regenerate only sends the request; the new PIN appears when the next status packet
        // reaches Receive.
        StackPanel pinRow=Components.Row(copyPin,Components.Button(Localizer.T("menu.regenerate"),async()=>await backend.SendAsync("rotate_pin")));
        pinRow.HorizontalAlignment=HorizontalAlignment.Center;
        // The remote-access callback hides this panel before opening a new remote device window.
        remoteAccess=new(this,()=>{Hide();OpenRemoteDevice();});
        pinCard=Components.Card(Components.Stack(label,pin,pinRow,remoteAccess.View));
        runtimeCard=RuntimeCard();
        updateNotice=new(backend);
        StackPanel statusRow=Components.Row(Components.Text("●",12,Brushes.LimeGreen),Components.Stack(title,subtitle));statusRow.Margin=new(16,0);
        // The order of these children is the top-to-bottom order on screen.
        content.Spacing=14;
        content.Children.Add(announcementHost);
        content.Children.Add(runtimeCard);
        content.Children.Add(updateNotice.View);
        content.Children.Add(setupCard);
        content.Children.Add(statusRow);
        content.Children.Add(session);
        content.Children.Add(pinCard);
        StackPanel guide=Components.Stack(Components.Text(Localizer.T("menu.guideUsb"),11,Components.Muted),Components.Text(Localizer.T("menu.guideWifi"),11,Components.Muted),Components.Text(Localizer.T("menu.guidePin"),11,Components.Muted),Components.Button(Localizer.T("menu.openGuide"),OpenSetup));guide.Margin=new(16,0);content.Children.Add(guide);
        // These three controls are hidden together while the setup card is visible.
        pairingContent=[statusRow,session,guide];
        preventSleep.Margin=new(16,0);
        // An unchecked or indeterminate box is sent as false.
        preventSleep.IsCheckedChanged+=async(_,_)=>await backend.SendAsync("prevent_sleep",("enabled",preventSleep.IsChecked.GetValueOrDefault()));
        content.Children.Add(preventSleep);
        content.Children.Add(Components.Divider());
        // The backend is stopped and awaited before shutdown; if the lifetime is not a classic
        // desktop one, only the backend stops.
        Button quit=Components.Button(Localizer.T("menu.quit"),async()=>{await backend.StopAsync();(Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();});
        quit.HorizontalAlignment=HorizontalAlignment.Right;quit.Margin=new(16,0,16,8);
        content.Children.Add(quit);
        notice=Components.Text("",11,Components.Muted);notice.Margin=new(16,0,16,10);notice.IsVisible=false;
        content.Children.Add(notice);
        Grid shell=new(){RowDefinitions=new("Auto,*")};
        shell.Children.Add(headerBackground);
        // The observer raises Changed when the content's desired height changes. The refit is
        // queued on the UI thread rather than run inside that notification.
        DesiredHeightObserver observer=new(){Child=content};
        Avalonia.Controls.ScrollViewer scroll=new(){Content=observer,Padding=new(0,10,0,0),HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled};
        Grid.SetRow(scroll,1);shell.Children.Add(scroll);
        Content=shell;
        observer.Changed+=()=>Dispatcher.UIThread.Post(RefitWhileOpen);
        backend.Message+=Receive;
        // The error text shows until the next status packet, when RenderSession writes the title
        // and subtitle again.
        backend.Error+=message=>{title.Text=Localizer.T("menu.connectionError");subtitle.Text=message;UpdateRuntimeCard();};
        backend.Changed+=UpdateRuntimeCard;
        announcements.Changed+=()=>Dispatcher.UIThread.Post(ShowAnnouncement);
        // Announcements refresh on every activation; the result arrives through Changed, which
        // rebuilds the banner.
        Activated+=(_,_)=>announcements.RefreshAsync();
        UpdateRuntimeCard();
    }

    void ShowAnnouncement()
    {
        // With no active announcement the host is emptied and hidden.
        announcementHost.Content=announcements.Active is {} current?AnnouncementBanner.Create(current,announcements):null;
        announcementHost.IsVisible=announcements.Active is not null;
    }

    Border RuntimeCard()
    {
        TextBlock title=Components.Text(Localizer.T("menu.deviceSupport"),11);title.FontWeight=FontWeight.Medium;
        runtimeDetail.TextWrapping=TextWrapping.NoWrap;runtimeDetail.TextTrimming=TextTrimming.CharacterEllipsis;
        StackPanel text=new(){Spacing=2,VerticalAlignment=VerticalAlignment.Center};
        text.Children.Add(title);text.Children.Add(runtimeDetail);
        runtimeVersion.VerticalAlignment=VerticalAlignment.Center;
        runtimeVersion.Margin=new(8,0,0,0);
        runtimeVersion.FontFeatures=FontFeatureCollection.Parse("tnum");
        Button close=Components.Link("Close",()=>{settings.DismissedDeviceSupportStatus=true;settings.Save();UpdateRuntimeCard();},Components.Muted);
        close.Content=Components.Icon("Close",10);
        close.Width=20;close.Height=20;close.Padding=new(0);close.HorizontalContentAlignment=HorizontalAlignment.Center;close.VerticalAlignment=VerticalAlignment.Center;
        ToolTip.SetTip(close,Localizer.T("menu.dismissStatus"));
        AutomationProperties.SetName(close,Localizer.T("menu.dismissStatus"));
        Grid row=new(){ColumnDefinitions=new("18,*,Auto,Auto"),ColumnSpacing=9};
        row.Children.Add(runtimeIcon);
        Grid.SetColumn(text,1);row.Children.Add(text);
        Grid.SetColumn(runtimeVersion,2);row.Children.Add(runtimeVersion);
        Grid.SetColumn(close,3);row.Children.Add(close);
        return new(){Background=Brush.Parse("#1C808080"),CornerRadius=new(9),Padding=new(11,8),Margin=new(12,0),Child=row};
    }
    void UpdateRuntimeCard()
    {
        DeviceSupportRuntime runtime=backend.Runtime;
        // Counts as running only when the runtime is Ready, a status exists, there is no failure,
        // and Apple device support is not explicitly false, so null passes. In the switch's
        // default branch a failure wins first, then missing Apple support, then the ready badge;
        // otherwise a starting spinner shows.
        bool running=runtime.State is DeviceSupportState.Ready && backend.Status is not null && backend.Failure is null && backend.AppleDeviceSupportAvailable!=false;
        (Control icon,string detail)=runtime.State switch{
            DeviceSupportState.Failed=>(Components.Icon("Warning",14,Components.Orange),Localizer.T("menu.statusUpdateFailed")),
            DeviceSupportState.NeedsInstallation=>(Components.Icon("Warning",14,Components.Orange),Localizer.T("menu.statusInstallationRequired")),
            DeviceSupportState.NeedsUpdate=>(Components.Icon("Warning",14,Components.Orange),Localizer.T("menu.statusUpdateRequired")),
            DeviceSupportState.Installing=>(Components.Icon("Refresh",14,Components.Accent),runtime.Progress),
            DeviceSupportState.Checking=>(Components.Icon("Refresh",14,Components.Accent),Localizer.T("menu.checkingRuntime")),
            _=>backend.Failure is not null?(Components.Icon("Warning",14,Components.Orange),Localizer.T("menu.statusFailed")):backend.AppleDeviceSupportAvailable==false?(Components.Icon("Warning",14,Components.Orange),Localizer.T("menu.statusAppleDevicesRequired")):running?(Components.BadgeIcon("CheckMark",15,Components.Green),Localizer.T("menu.statusReady")):(Components.Spinner(13),Localizer.T("menu.statusStarting"))};
        runtimeIcon.Content=icon;runtimeDetail.Text=detail;
        // Prefers the installed version. For example, with nothing installed and a required
        // version of 2.1 this shows "v2.1", and with neither it shows nothing.
        string? version=runtime.InstalledVersion??runtime.RequiredVersion;
        runtimeVersion.Text=version is null?"":"v"+version;
        // Dismissing hides the card only while running; any other state brings it back.
        runtimeCard.IsVisible=!settings.DismissedDeviceSupportStatus||!running;
        updateNotice.Refresh();
        // NeedsInstallation and NeedsUpdate count as in progress, so the setup spinner replaces
        // the pairing content while the status card shows a warning.
        bool inProgress=runtime.State is DeviceSupportState.Installing or DeviceSupportState.NeedsInstallation or DeviceSupportState.NeedsUpdate or DeviceSupportState.Checking;
        bool failed=runtime.State==DeviceSupportState.Failed;
        // A new card is built on every call. A failure with no error text shows an empty detail
        // line.
        setupCard.Content=inProgress?SetupProgressCard():failed?SetupErrorCard(runtime.Error??""): null;
        setupCard.IsVisible=inProgress||failed;
        foreach(Control item in pairingContent)item.IsVisible=!setupCard.IsVisible;
        // For example, with two sessions and showPin off the PIN card is hidden; with no sessions
        // it shows unless setup is in progress or has failed.
        pinCard.IsVisible=!setupCard.IsVisible&&(showPin||snapshots.Length==0);
    }

    // Centered progress shown while Xcode / Apple Device Support is being set up — replaces
    // the pairing content (status row, guide) instead of stacking below it.
    static Control SetupProgressCard()
    {
        StackPanel content=new(){Spacing=8,Margin=new(16,0),VerticalAlignment=VerticalAlignment.Center};
        TextBlock title=Components.Medium(Localizer.T("menu.settingUp"),13);
        title.HorizontalAlignment=HorizontalAlignment.Center;
        TextBlock detail=Components.Text(Localizer.T("menu.settingUpDetail"),11,Components.Muted);
        detail.TextAlignment=TextAlignment.Center;
        Control spinner=Components.Spinner(26);
        spinner.HorizontalAlignment=HorizontalAlignment.Center;
        spinner.Margin=new(0,0,0,8);
        content.Children.Add(spinner);content.Children.Add(title);content.Children.Add(detail);
        // The fixed height with vertically centered content keeps the card the same size whatever
        // the detail text.
        Panel shell=new() { Height=240 };
        shell.Children.Add(content);
        return shell;
    }

    Control SetupErrorCard(string detail)
    {
        GlyphIcon icon=Components.Icon("Warning",36,Components.Orange);
        TextBlock title=Components.Medium(Localizer.T("menu.setupFailed"),13);title.HorizontalAlignment=HorizontalAlignment.Center;
        TextBlock text=Components.Text(detail,11,Components.Muted);text.TextAlignment=TextAlignment.Center;
        // The empty label is replaced by an icon-and-text row, so the accessible name is set
        // separately.
        Button retry=Components.Prominent("",()=>backend.RetryAsync());
        StackPanel retryContent=Components.Row(Components.Icon("Refresh",12,Brushes.White),Components.Text(Localizer.T("menu.retrySetup"),12,Brushes.White));
        retryContent.HorizontalAlignment=HorizontalAlignment.Center;retry.Content=retryContent;
        AutomationProperties.SetName(retry,Localizer.T("menu.retrySetup"));
        retry.HorizontalAlignment=HorizontalAlignment.Stretch;retry.Margin=new(24,4,24,0);
        Button troubleshoot=Components.Link(Localizer.T("troubleshoot.button"),()=>{Hide();Troubleshooter.Open("support_install","from panel error");});
        // When troubleshooting is not configured the link stays in the row but is hidden.
        troubleshoot.IsVisible=Troubleshooter.IsConfigured;
        // The email action gets a callback that captures backend diagnostics into the entries it
        // is given.
        Control actions=Centered(Components.Row(troubleshoot,Components.Link(Localizer.T("menu.emailSupport"),()=>SupportEmail.ComposeAsync(this,entries=>SupportDiagnostics.Capture(backend,entries)))));
        StackPanel content=new(){Spacing=14};
        content.Margin=new(16,0);content.VerticalAlignment=VerticalAlignment.Center;
        content.Children.Add(icon);content.Children.Add(title);content.Children.Add(text);content.Children.Add(retry);content.Children.Add(actions);
        Panel shell=new() { Height=240 };
        shell.Children.Add(content);
        return shell;
    }
    /// <summary>
    /// Changes and returns the same control, so it can wrap an expression inline.
    /// </summary>
    static Control Centered(Control control){control.HorizontalAlignment=HorizontalAlignment.Center;return control;}

    ContextMenu SettingsMenu()
    {
        ContextMenu menu=new();
        // A local helper that adds each item to the menu as a side effect and returns it, so
        // callers can keep a reference.
        MenuItem Item(string title,Action action){MenuItem item=new(){Header=title};item.Click+=(_,_)=>action();menu.Items.Add(item);return item;}
        Item(Localizer.T("menu.setupGuide"),OpenSetup);Item(Localizer.T("menu.remoteDevice"),()=>{Hide();OpenRemoteDevice();});
        // Declared before assignment so the click lambda can change this item's own header.
        MenuItem pinItem=null!;
        // UpdateRuntimeCard is called because it is where PIN card visibility is decided.
        pinItem=Item(Localizer.T("menu.showPin"),()=>{showPin=!showPin;pinItem.Header=Localizer.T(showPin?"menu.hidePin":"menu.showPin");UpdateRuntimeCard();});
        menu.Items.Add(new Separator());
        Item(Localizer.T("menu.checkForUpdates"),()=>{Hide();checkForUpdates();});
        Item(Localizer.T("settings.open"),OpenSettings);
        menu.Items.Add(new Separator());
        Item(Localizer.T("troubleshoot.menu"),()=>{Hide();Troubleshooter.Open(null,"from tray menu");});
        Item(Localizer.T("help.support"),()=>SupportEmail.ComposeAsync(this,entries=>SupportDiagnostics.Capture(backend,entries)));
        return menu;
    }
    /// <summary>
    /// A new remote device window is created each time, unlike the single-instance settings and
    /// setup windows.
    /// </summary>
    void OpenRemoteDevice()=>new RemoteDeviceWindow(backend).Show();
    void OpenSettings()
    {
        Hide();
        // Only one settings window exists at a time; clearing the field on Closed lets the next
        // open create a new one.
        if(settingsWindow is null){settingsWindow=new(backend,checkForUpdates,OpenRemoteDevice);settingsWindow.Closed+=(_,_)=>settingsWindow=null;}
        settingsWindow.Show();settingsWindow.Activate();
    }
    /// <summary>
    /// The setup window follows the same single-instance pattern, and the panel hides before it is
    /// shown.
    /// </summary>
    internal void OpenSetup(){if(setup is null){setup=new(backend);setup.Closed+=(_,_)=>setup=null;}Hide();setup.Show();setup.Activate();}

    void Receive(JsonElement packet)
    {
        // A packet with no type gets null, which matches neither branch and is ignored.
        string? type=packet.TryGetProperty("type",out var typeElement)?typeElement.GetString():null;
        // Status packets must carry pin and sessions, because GetProperty throws if either is
        // missing. Error packets that carry an action are ignored here; other errors show their
        // message in the notice, which is hidden when empty.
        if(type=="status"){
            pin.Text=packet.GetProperty("pin").GetString();
            remoteAccess.Update(packet);
            // The sleep setting is optional; any value other than JSON true unchecks the box.
            if(packet.TryGetProperty("prevent_sleep",out var sleep))preventSleep.IsChecked=sleep.ValueKind==JsonValueKind.True;
            snapshots=packet.GetProperty("sessions").EnumerateArray().Select(s=>s.Clone()).ToArray();
            // Keeps the index valid. For example, selected 2 with one session left becomes 0, and
            // with no sessions it becomes 0 while RenderSession returns before indexing.
            selected=Math.Clamp(selected,0,Math.Max(0,snapshots.Length-1));
            RenderSession();
            // Runs after snapshots is replaced, because PIN card visibility depends on the session
            // count.
            UpdateRuntimeCard();
        }
        else if(type=="error"&&!packet.TryGetProperty("action",out _)){notice.Text=packet.GetProperty("message").GetString();notice.IsVisible=!string.IsNullOrEmpty(notice.Text);}
    }

    void RenderSession()
    {
        // The session area is rebuilt from scratch on each render, including pager clicks.
        session.Children.Clear();
        if(snapshots.Length==0){title.Text=Localizer.T("menu.readyToPair");subtitle.Text=Localizer.T("menu.waitingForApp");return;}
        JsonElement current=snapshots[selected];
        string state=current.GetProperty("state").GetString()!;
        // Any state not listed, such as connected, shows the device-connected title.
        title.Text=Localizer.T(state switch{"simulating"=>"menu.simulating","error"=>"menu.connectionError","connecting"=>"menu.connecting","reconnecting"=>"menu.reconnecting",_=>"menu.deviceConnected"});
        string device=current.GetProperty("name").GetString()!;
        // The transport is read only for connected or simulating sessions, so a connecting device
        // gets the generic "connected to" subtitle.
        string? transport=state is "connected" or "simulating" && current.TryGetProperty("transport",out var value) && value.ValueKind==JsonValueKind.String?value.GetString():null;
        subtitle.Text=transport switch{"usb"=>Localizer.F("menu.connectedViaUsb",device),"wifi"=>Localizer.F("menu.connectedViaWifi",device),"lan"=>Localizer.F("menu.connectedViaLan",device),"vpn"=>Localizer.F("menu.connectedViaVpn",device),_=>Localizer.F("menu.connectedTo",device)};
        // The pager wraps around. With three sessions, pressing ‹ at 0 gives (0-1+3)%3 = 2, and
        // the label shows the position counting from one.
        if(snapshots.Length>1){StackPanel pager=Components.Row(Components.Button("‹",()=>{selected=(selected-1+snapshots.Length)%snapshots.Length;RenderSession();}),Components.Text(Localizer.F("menu.deviceOf",selected+1,snapshots.Length),11,Components.Muted),Components.Button("›",()=>{selected=(selected+1)%snapshots.Length;RenderSession();}));pager.HorizontalAlignment=HorizontalAlignment.Center;session.Children.Add(pager);}
        // Coordinates show with six decimals, and only when both latitude and longitude are
        // present.
        if(current.TryGetProperty("latitude",out var latitude)&&current.TryGetProperty("longitude",out var longitude))session.Children.Add(Components.Card(Components.Text($"{latitude.GetDouble():F6}, {longitude.GetDouble():F6}",12)));
        // The stop button sends this session's id, which the packet must contain.
        if(state=="simulating"){string id=current.GetProperty("id").GetString()!;Button stop=Components.Button("■  "+Localizer.T("menu.stopSimulation"),async()=>await backend.SendAsync("stop",("id",id)));stop.Background=Components.Accent;stop.Foreground=Brushes.White;stop.HorizontalAlignment=HorizontalAlignment.Stretch;stop.Margin=new(16,0);session.Children.Add(stop);}
    }

    /// <summary>
    /// Applies the height at once even while hidden. For example, FitToContent(200) sets the cap to
    /// 240.
    /// </summary>
    internal void FitToContent(double height){maximumHeight=Math.Max(240,height);Height=PreferredHeight();}
    double PreferredHeight()
    {
        // If the content is not a control, the current height is kept.
        if(Content is not Control content)return Height;
        // Measures at the current width with unbounded height to get the natural height, then
        // rounds up and clamps. With a 440 cap, 300.2 gives 301 and 512.3 gives 440.
        content.Measure(new(Width,double.PositiveInfinity));
        return Math.Clamp(Math.Ceiling(content.DesiredSize.Height),240,maximumHeight);
    }

    void RefitWhileOpen()
    {
        // Skipped while hidden or during a refit already in progress.
        if(!IsVisible||fitting)return;
        double preferred=PreferredHeight();
        // Differences under one unit are ignored to avoid resizing back and forth.
        if(Math.Abs(preferred-Height)<1)return;
        fitting=true;
        // Position is in device pixels while Height is not, so heights are scaled. For example, Y
        // 600, height 440 and scale 1.5 put the bottom at 1260.
        double scale=RenderScaling;
        int bottom=Position.Y+(int)Math.Round(Height*scale);
        Avalonia.Platform.Screen? screen=Screens.ScreenFromWindow(this);
        // The panel counts as lower when there is no screen or its centre is below the working
        // area's middle. A lower panel keeps its bottom edge: at preferred height 300 the example
        // above moves to Y 1260-450 = 810. A higher panel keeps its top edge and grows downward.
        bool anchoredLower=screen==null||Position.Y>screen.WorkingArea.Y+screen.WorkingArea.Height/2-(int)Math.Round(Height*scale/2);
        Height=preferred;
        if(anchoredLower)Position=new(Position.X,bottom-(int)Math.Round(preferred*scale));
        fitting=false;
    }
}
