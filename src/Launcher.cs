/*
 * Runs a borderless desktop launcher for a game client. It draws clickable regions and status text
 * over a fixed-size background image, and keeps user settings under a per-user or portable data
 * folder. RunCheck passes the chosen client folder to Updater to check it against a local manifest
 * and, when asked, apply changed files. Play starts system\L2.exe only after a successful check.
 * UpdateStatus fills the server line and news panel, once on load and again from a timer. The busy
 * and ready flags, shared by these paths, stop checks, settings edits and window closing from
 * overlapping.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SyraTix
{
    public sealed class Launcher : Window
    {
        readonly string appDir;
        /// <summary>
        /// Folder holding settings.json, launcher.log and the per-client caches; chosen once in the
        /// constructor.
        /// </summary>
        readonly string data;
        readonly Canvas canvas;
        readonly TextBlock status = new TextBlock(), server = new TextBlock(), percent = new TextBlock(), pathLabel = new TextBlock();
        readonly TextBlock newsTitle = new TextBlock(), newsBody = new TextBlock();
        readonly ProgressBar bar;
        Button play, repair, settingsButton, cancel;
        Settings settings;
        /// <summary>
        /// busy is true while RunCheck runs and blocks a second check, Play, Settings and closing.
        /// ready is set only after a check verifies the files, and Play relies on it.
        /// </summary>
        bool busy, ready;
        /// <summary>
        /// Non-null only during RunCheck; the Cancel button and the Closing handler call Cancel on
        /// it, and RunCheck's finally disposes it and clears it.
        /// </summary>
        CancellationTokenSource cancelSource;
        DispatcherTimer timer;
        readonly Brush gold = new SolidColorBrush(Color.FromRgb(228, 190, 103)), dark = new SolidColorBrush(Color.FromRgb(19, 20, 20));

        public Launcher()
        {
            Title = "SolnoLor — Puertas de Aden"; Width = 1100; Height = 689;
            MinWidth = 870; MinHeight = 545;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanMinimize;
            Background = Brushes.Black;
            using (var icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("talrator.ico"))
                Icon = BitmapFrame.Create(icon, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            appDir = AppDomain.CurrentDomain.BaseDirectory;
            // A portable.txt next to the executable keeps all launcher data beside it. Otherwise
            // data goes to LocalApplicationData\SolnoLor\Launcher.
            data = File.Exists(Path.Combine(appDir, "portable.txt")) ? Path.Combine(appDir, "LauncherData") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolnoLor", "Launcher");
            Directory.CreateDirectory(data);
            // Any read or parse failure, including a first run with no file, falls back to default
            // settings.
            try { settings = Json.Read<Settings>(File.ReadAllText(Path.Combine(data, "settings.json"))); } catch { settings = new Settings(); }
            settings = Settings.ForPublicServer(settings);
            // When the launcher sits inside a client folder, that folder becomes the default
            // client. BaseDirectory ends with a separator, which TrimEnd removes.
            if (string.IsNullOrWhiteSpace(settings.client) && File.Exists(Path.Combine(appDir, "system", "L2.exe")))
                settings.client = appDir.TrimEnd('\\');
            // Every position below is in this 1584×992 design space. The Viewbox scales it
            // uniformly to the window, and 1100×689 keeps the same ratio (about 1.597), so nothing
            // is letterboxed at the default size.
            canvas = new Canvas { Width = 1584, Height = 992 };
            var bg = new BitmapImage();
            using (var art = Assembly.GetExecutingAssembly().GetManifestResourceStream("aden.png")){ bg.BeginInit(); bg.CacheOption = BitmapCacheOption.OnLoad; bg.StreamSource = art; bg.EndInit(); bg.Freeze(); }
            canvas.Children.Add(new Image { Source = bg, Width = 1584, Height = 992, Stretch = Stretch.Fill });
            Content = new Viewbox { Stretch = Stretch.Uniform, Child = canvas };
            // WindowStyle.None removes the title bar, so this transparent strip across the top
            // lets the user drag the window.
            var drag = new Border { Width = 1410, Height = 46, Background = Brushes.Transparent };
            Canvas.SetLeft(drag, 25); Canvas.SetTop(drag, 10); canvas.Children.Add(drag);
            drag.MouseLeftButtonDown += (s, e) => { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); };
            Hotspot("Minimize", 1451, 18, 48, 40, () => WindowState = WindowState.Minimized);
            Hotspot("Close",    1516, 18, 48, 40, () => Close());
            Link("Website",          525,  80, 163, 46, "/");
            Link("Create Account",   710,  80, 215, 46, "/registro");
            Link("Recover Account",  948,  80, 226, 46, "/recuperar");
            Hotspot("Support",       1195, 80, 159, 46, ShowSupport);
            settingsButton = Hotspot("Settings",       1396,  80, 147, 46, ShowSettings);
            Hotspot("Welcome to SolnoLor — news", 52, 416, 426, 122, () => OpenWeb("/novedades"));
            Hotspot("Adventurer's Guide", 52, 565, 426, 119, () => OpenWeb("/guias"));
            // The dark box covers the news text in the artwork so live news can be drawn over it.
            // With hit testing off, clicks pass through to the news hotspot underneath (x 52–478).
            var newsBox = new Border { Width = 257, Height = 120, Background = dark, IsHitTestVisible = false };
            Canvas.SetLeft(newsBox, 221); Canvas.SetTop(newsBox, 425); canvas.Children.Add(newsBox);
            Label(newsTitle, 230, 428, 245, 48, "Welcome to SolnoLor", 24, gold);
            newsTitle.TextWrapping = TextWrapping.Wrap; newsTitle.IsHitTestVisible = false;
            Label(newsBody, 230, 480, 245, 62, "Interlude. A world worth exploring.", 20, Brushes.White);
            newsBody.TextWrapping = TextWrapping.Wrap; newsBody.IsHitTestVisible = false;
            var panel = new Border { Width = 1097, Height = 144, Background = new LinearGradientBrush(Color.FromRgb(30,27,22), Color.FromRgb(15,17,18), 90) };
            Canvas.SetLeft(panel, 34); Canvas.SetTop(panel, 804); canvas.Children.Add(panel);
            Label(server, 62, 817, 600, 30, "Server status: checking…", 25, gold);
            Label(pathLabel, 63, 853, 730, 24, "", 16, new SolidColorBrush(Color.FromRgb(177,172,154)));
            Label(status, 63, 882, 730, 27, "Select your Interlude client in Settings.", 21, Brushes.White);
            bar = new ProgressBar { Width=666, Height=15, Minimum=0, Maximum=100, Foreground=gold, Background=Brushes.Black, BorderBrush=gold };
            Canvas.SetLeft(bar,65); Canvas.SetTop(bar,922); canvas.Children.Add(bar);
            Label(percent,747,916,80,30,"—",23,gold);
            repair = Button("Install / Repair", 847, 851, 252, 55, async () => await RunCheck(true));
            cancel = Button("Cancel download", 847, 913, 252, 30, () => { if (cancelSource != null) cancelSource.Cancel(); });
            cancel.Visibility = Visibility.Collapsed;
            play = Hotspot("PLAY", 1158, 814, 374, 124, async () => await Play());
            // Starts in the not-ready look, so PLAY reads "CHECK CLIENT" until a check succeeds.
            SetReady(false);
            // Closing during a check is refused and cancellation is requested instead. The user
            // must close again once busy clears.
            Closing += (s,e)=>{ if(busy){ e.Cancel=true; if(cancelSource != null) cancelSource.Cancel(); Update("Finishing safely. Close again when the operation ends.", bar.Value); } };
            // On load the server line is refreshed and a silent check runs if a valid client is
            // already set. After that a 60-second timer keeps refreshing the server status.
            Loaded += async (s,e)=>{ UpdateStatus(); if (ValidClient(false)) await RunCheck(false); else Update("Choose your Interlude folder in Settings.", 0); timer = new DispatcherTimer{Interval=TimeSpan.FromSeconds(60)}; timer.Tick += async (a,b) => await UpdateStatus(); timer.Start(); };
        }
        void Label(TextBlock text,double x,double y,double w,double h,string value,int size,Brush color){text.Text=value;text.FontFamily=new FontFamily("Segoe UI");text.FontSize=size;text.Foreground=color;text.Width=w;text.Height=h;text.TextTrimming=TextTrimming.CharacterEllipsis;Canvas.SetLeft(text,x);Canvas.SetTop(text,y);canvas.Children.Add(text);} 
        /// <summary>
        /// Builds a transparent button over the artwork, with a hover and focus highlight from the
        /// parsed template. The name serves as tooltip and automation name, and the button is
        /// returned so callers can keep or restyle it.
        /// </summary>
        Button Hotspot(string name,double x,double y,double w,double h,Action action){ var b=new Button{Width=w,Height=h,Background=Brushes.Transparent,BorderThickness=new Thickness(0),Cursor=Cursors.Hand,ToolTip=name}; b.Template=(ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='4'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter Property='Background' Value='#33FFD880'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter Property='Background' Value='#44FFD880'/></Trigger></ControlTemplate.Triggers></ControlTemplate>"); AutomationProperties.SetName(b, name); Canvas.SetLeft(b,x);Canvas.SetTop(b,y);canvas.Children.Add(b);b.Click+=(s,e)=>action(); return b; }
        /// <summary>
        /// Same hit area as Hotspot, but with visible gold text, a dark fill and a border for
        /// controls that have no artwork behind them.
        /// </summary>
        Button Button(string name,double x,double y,double w,double h,Action action)
        { var b=Hotspot(name,x,y,w,h,action); b.Content=name; b.FontFamily=new FontFamily("Segoe UI"); b.FontSize=20; b.Foreground=gold; b.Background=dark; b.BorderBrush=gold; b.BorderThickness=new Thickness(1); return b; }
        void Link(string name,double x,double y,double w,double h,string path){Hotspot(name,x,y,w,h,() => OpenWeb(path));}
        /// <summary>
        /// Shell execution opens the site path in the default browser. Failures are shown to the
        /// user, not thrown.
        /// </summary>
        void OpenWeb(string path){try{Process.Start(new ProcessStartInfo("https://solnolor.example"+path){UseShellExecute=true});}catch(Exception e){ShowError(e);}}
        void SetReady(bool value)
        {
            // When ready, the button has no content and a transparent fill so the PLAY artwork
            // shows. Otherwise an almost opaque fill hides it behind "CHECK CLIENT".
            ready = value; play.Content = value ? null : "CHECK CLIENT";
            play.FontSize = 34; play.Foreground = gold; play.Background = value ? Brushes.Transparent : new SolidColorBrush(Color.FromArgb(245,25,24,21));
        }
        /// <summary>
        /// Marshals to the UI thread, so RunCheck's worker thread and the Updater progress callback
        /// can call it. The percent is truncated, so 99.7 shows "99%".
        /// </summary>
        void Update(string text,double progress){Dispatcher.Invoke(()=>{status.Text=text; status.ToolTip=text; bar.Value=progress; percent.Text=(int)progress+"%";});}
        /// <summary>
        /// Appends one UTC line with an ISO 8601 timestamp. Write failures are swallowed so logging
        /// never interrupts the caller.
        /// </summary>
        void Log(string text){try{File.AppendAllText(Path.Combine(data,"launcher.log"),DateTimeOffset.UtcNow.ToString("o")+" "+text+Environment.NewLine);}catch{}}
        /// <summary>
        /// The full exception, stack included, goes to the log; the user sees only its message.
        /// </summary>
        void ShowError(Exception e){Log(e.ToString());MessageBox.Show(this,e.Message,"SolnoLor",MessageBoxButton.OK,MessageBoxImage.Asterisk);}
        bool ValidClient(bool message)
        {
            // A folder counts as a client only if both system\L2.exe and system\Core.dll exist.
            bool ok=!string.IsNullOrWhiteSpace(settings.client)&&File.Exists(Path.Combine(settings.client,"system","L2.exe"))&&File.Exists(Path.Combine(settings.client,"system","Core.dll"));
            if(!ok&&message)ShowSettings(); return ok;
        }
        async Task RunCheck(bool install)
        {
            // With an invalid client, ValidClient(true) opens Settings and the check stops there.
            if(busy)return;if(!ValidClient(true))return;
            // SetReady(false) first means any failure or early return leaves PLAY in the not-ready
            // state.
            busy=true;SetReady(false);repair.IsEnabled=false;settingsButton.IsEnabled=false;
            cancelSource=new CancellationTokenSource();cancel.Visibility=Visibility.Visible;
            try
            {
                string root=Path.GetFullPath(settings.client);
                Updater.NoLinks(root);
                // Each client folder gets its own cache directory, named from the first 16
                // characters of a hash of its upper-cased full path. Folders that differ only in
                // letter case share a cache.
                string cache=Path.Combine(data,"cache",Updater.HashBytes(Encoding.UTF8.GetBytes(root.ToUpperInvariant())).Substring(0,16));
                pathLabel.Text=root; pathLabel.ToolTip=root;
                // The Updater work runs off the UI thread. Progress reaches the window through
                // Update, and SetReady is marshalled through the dispatcher.
                await Task.Run(async()=>{
                    using(var u=new Updater(root,cache,BuildInfo.PublicKey,Update,()=>GameClosed(root),null))
                    {
                        u.ReleaseFloor=BuildInfo.Release;
                        u.PreserveConnection=false;
                        // Steps run in this order: Recover, load the local stable.json manifest,
                        // verify it against MinimumRelease, check compatibility, then list the
                        // changed files.
                        u.Recover();string manifestText=await u.LoadManifest(Path.Combine(appDir,"patch","stable.json"),cancelSource.Token);Manifest m=u.Verify(manifestText,u.MinimumRelease);u.CheckCompatibility(m);var changed=u.Check(m);
                        // A silent check only reports. With 3 changed files it shows "3 files need
                        // updating…" and returns before release.txt is written, so ready stays
                        // false.
                        if(changed.Count>0&&!install){Update(changed.Count+" files need updating. Click Install / Repair.",0);return;}
                        if(changed.Count>0)
                        {
                            // Re-checked just before writing, since the game could have been
                            // started after the check began.
                            GameClosed(root);
                            // Holding L2.exe open with FileShare.None makes any other open of it
                            // fail until Apply finishes.
                            using(var hold=new FileStream(Path.Combine(root,"system","L2.exe"),FileMode.Open,FileAccess.Read,FileShare.None))
                                await u.Apply(m,changed,Path.Combine(appDir,"patch","files"),cancelSource.Token);
                        }
                        // release.txt in the cache is written only after verification and any
                        // applied changes succeed.
                        Updater.AtomicText(Path.Combine(cache,"release.txt"),m.release.ToString());
                        Log("VERIFIED release="+m.release+" changed="+changed.Count+" offline="+u.UsedOfflineManifest+" preserveConnection="+u.PreserveConnection);
                        Update(u.UsedOfflineManifest?"Ready - verified local release (online check unavailable).":"Ready to play — files verified.",100);
                        Dispatcher.Invoke(()=>SetReady(true));
                    }
                });
            }
            catch(OperationCanceledException){Update("Download cancelled. Your installed files are unchanged.",0);}
            catch(Exception e){Update("Check could not finish. "+e.Message,0);ShowError(e);}
            finally{busy=false;repair.IsEnabled=true;settingsButton.IsEnabled=true;cancel.Visibility=Visibility.Collapsed;cancelSource.Dispose();cancelSource=null;}
        }
        async Task Play()
        {
            // Starting PLAY when not ready first runs a full install check. If that check fails or
            // is cancelled, ready stays false and the launch is skipped.
            if(busy)return; if(!ready){await RunCheck(true);}
            if (!ready || !ValidClient(true)) return;
            try {
                string exe = Path.Combine(settings.client, "system", "L2.exe");
                Updater.NoLinks(exe);
                // A leftover transaction.json in the client's backup folder blocks the launch
                // until Install / Repair runs again.
                if (File.Exists(Path.Combine(settings.client, "L2Talrator-Launcher-Backup", "transaction.json")))
                    throw new IOException("An update needs recovery. Run Install / Repair first.");
                // The working directory is the client's system folder, the one holding L2.exe.
                Process.Start(new ProcessStartInfo(exe){ WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute=true });
                Update("Game launched. Enjoy your journey in Aden.",100);
            } catch(Exception e){ ShowError(e); }
        }
        async Task UpdateStatus()
        {
            // With no login host set, status and news come from the launcher info endpoint. With a
            // host set, only a TCP reachability test on that host and port is run.
            if (string.IsNullOrEmpty(settings.loginHost))
            {
                try {
                    using (var u = new Updater(appDir, Path.Combine(data, "public"), BuildInfo.PublicKey, (s, p) => { }, () => { }, null)) {
                        var info = Json.Read<LauncherInfo>(await u.GetText("/launcher/info", 16384, CancellationToken.None));
                        long now = (long)(DateTimeOffset.UtcNow - new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero)).TotalMilliseconds;
                        // Info whose checked_at is more than 300000 ms (5 minutes) from the local
                        // clock, in either direction, is rejected as stale.
                        if (Math.Abs(now - info.checked_at) > 300000) throw new IOException("Stale status");
                        server.Text = info.game_online ? "Game connected · solnolor.example" : "Game connection unavailable";
                        server.Foreground = info.game_online ? Brushes.LightGreen : gold;
                        server.ToolTip = "Verified by the game bridge heartbeat within the last 90 seconds. Login availability is checked when you connect in the game.";
                        if (info.news != null && info.news.Length > 0) {
                            // Only the first news item is shown. A null title or description
                            // becomes empty, and they are cut to 100 and 200 characters.
                            string title = info.news[0].title ?? "", body = info.news[0].description ?? "";
                            newsTitle.Text = title.Substring(0, Math.Min(title.Length, 100));
                            newsBody.Text = body.Substring(0, Math.Min(body.Length, 200));
                            newsTitle.ToolTip = newsTitle.Text; newsBody.ToolTip = newsBody.Text;
                        }
                    }
                } catch { server.Text = "Server status unavailable"; server.Foreground = gold; }
                return;
            }
            try {
                using (var c = new TcpClient()) {
                    var task = c.ConnectAsync(settings.loginHost, settings.loginPort);
                    // Whichever finishes first wins. After 4 seconds without a connection the test
                    // counts as failed, and disposing the client ends the attempt.
                    if (await Task.WhenAny(task, Task.Delay(4000)) != task) throw new IOException();
                    await task;
                    server.Text = "Login reachable · custom connection"; server.Foreground = Brushes.LightGreen;
                    server.ToolTip = "TCP login port responds. This does not verify GameServer or account authentication.";
                }
            } catch {
                server.Text = "Login status unavailable"; server.Foreground = gold;
                server.ToolTip = "The login endpoint did not respond. You may still try your installed client.";
            }
        }
        void ShowSettings()
        {
            // Settings cannot be changed while a check is running, so the client path stays fixed
            // for the whole check.
            if(busy)return;
            var w=new Window{Title="SolnoLor · Settings",Width=620,SizeToContent=SizeToContent.Height,Owner=this,WindowStartupLocation=WindowStartupLocation.CenterOwner,ResizeMode=ResizeMode.NoResize,Background=dark,Foreground=Brushes.White};
            var stack=new StackPanel{Margin=new Thickness(24)};w.Content=stack;
            stack.Children.Add(new TextBlock{Text="Your Interlude client",FontSize=23,Foreground=gold});
            stack.Children.Add(new TextBlock{Text="Select the extracted Interlude client. The launcher installs the SolnoLor patch and server connection. Graphics and sound options are preserved.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,8)});
            var field=new TextBox{Text=settings.client,FontSize=15,Margin=new Thickness(0,4,0,8)};stack.Children.Add(field);
            var browse=new Button{Content="Browse for L2.exe…",Height=30,HorizontalAlignment=HorizontalAlignment.Left,Width=190};stack.Children.Add(browse);
            // The dialog picks system\L2.exe, and taking the parent of its parent gives the client
            // root. For example C:\Games\Client\system\L2.exe becomes C:\Games\Client.
            browse.Click+=delegate{var dlg=new Microsoft.Win32.OpenFileDialog{Title="Choose your installed Interlude system\\L2.exe",Filter="Lineage II client (L2.exe)|L2.exe",CheckFileExists=true};if(dlg.ShowDialog(w)==true)field.Text=Path.GetDirectoryName(Path.GetDirectoryName(dlg.FileName));};
            var advanced = new StackPanel();
            var expander = new Expander { Header="Advanced settings (optional)", Foreground=Brushes.White, Content=advanced, Margin=new Thickness(0,14,0,0) };
            stack.Children.Add(expander);
            advanced.Children.Add(new TextBlock { Text = "Login status host (optional; does not change the game connection)", Margin=new Thickness(0,18,0,6) });
            var host = new TextBox { Text = settings.loginHost, FontSize = 15 }; advanced.Children.Add(host);
            stack.Children.Add(new TextBlock{Text="Account passwords are entered only inside Lineage II.",Foreground=gold,Margin=new Thickness(0,16,0,10)});
            var save=new Button{Content="Save settings",Height=34,Width=150,HorizontalAlignment=HorizontalAlignment.Right};stack.Children.Add(save);
            // Spaces and surrounding quotes are removed, so a path pasted with quotes still
            // resolves.
            save.Click+=async delegate{string chosen=field.Text.Trim().Trim('"');
                if(!File.Exists(Path.Combine(chosen,"system","L2.exe"))||!File.Exists(Path.Combine(chosen,"system","Core.dll"))){MessageBox.Show(w,"Select an installed Interlude client containing system\\L2.exe and Core.dll.");return;}
                // An empty host is allowed and switches UpdateStatus back to the info endpoint.
                // Anything CheckHostName rejects, such as a URL or host:port, is refused.
                string h=host.Text.Trim(); if(h.Length>0&&Uri.CheckHostName(h)==UriHostNameType.Unknown){MessageBox.Show(w,"Enter a host name or IP address, without a URL or port.");return;}
                settings.client=Path.GetFullPath(chosen);settings.loginHost=h;
                settings.preserveConnection=false;
                // After saving, the window closes, the server status refreshes and a check runs
                // without installing. PLAY stays not-ready until that check succeeds.
                Updater.AtomicText(Path.Combine(data,"settings.json"),Json.Write(settings));SetReady(false);w.Close();UpdateStatus();await RunCheck(false);};
            w.ShowDialog();
        }
        void ShowSupport()
        {
            var w=new Window{Title="SolnoLor · Launcher help",Width=580,Height=380,Owner=this,WindowStartupLocation=WindowStartupLocation.CenterOwner,ResizeMode=ResizeMode.NoResize,Background=dark,Foreground=Brushes.White};
            var stack=new StackPanel{Margin=new Thickness(25)};w.Content=stack;
            stack.Children.Add(new TextBlock{Text="Your journey starts here",Foreground=gold,FontSize=24,Margin=new Thickness(0,0,0,15)});
            stack.Children.Add(new TextBlock{Text="1. Download and extract the full Interlude client.\n2. Open Settings and select its system / L2.exe.\n3. Click Install / Repair, then PLAY.\n\nThe launcher installs the patch automatically. Do not copy DAT or UTX files manually.\n\nMissing or damaged files? Close this client and click Install / Repair. Your graphics and sound options are kept.",TextWrapping=TextWrapping.Wrap,FontSize=15});
            var links=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,18,0,0)};stack.Children.Add(links);
            foreach(var pair in new[]{new[]{"Downloads","/descargas"},new[]{"Account help","/recuperar"}})
            { var route=pair[1];var b=new Button{Content=pair[0],Padding=new Thickness(15,7,15,7),Margin=new Thickness(0,0,12,0)};b.Click+=(s,e)=>OpenWeb(route);links.Children.Add(b);}
            w.ShowDialog();
        }

        [STAThread]
        public static void Main()
        {
            // Forces TLS 1.2 for connections made through the ServicePointManager stack.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            bool first;
            // The named mutex in the Local namespace allows one launcher per user session. A
            // second copy sees first as false, shows a message and exits.
            using (new Mutex(true, @"Local\SolnoLorLauncher", out first))
            {
                if (!first) { MessageBox.Show("SolnoLor Launcher is already open."); return; }
                // Startup exceptions end in a plain message box because the main window may not
                // exist yet.
                try { var app = new Application(); app.Run(new Launcher()); }
                catch(Exception e){MessageBox.Show("Launcher could not start: "+e.Message,"SolnoLor");}
            }
        }
        /// <summary>
        /// Throws if any running process named L2 or L2.bin runs this folder's system\L2.exe,
        /// compared by path without regard to case. Clients running from other folders are ignored.
        /// </summary>
        static void GameClosed(string root)
        {
            string wanted=Path.GetFullPath(Path.Combine(root,"system","L2.exe"));
            foreach(Process p in Process.GetProcessesByName("L2").Concat(Process.GetProcessesByName("L2.bin")))
                using(p){string proc;try{proc=ProcessIdentity.PathOf(p.Id);}catch{throw new IOException("A running Lineage II client cannot be identified. Close it before repairing.");}if(string.Equals(proc,wanted,StringComparison.OrdinalIgnoreCase))throw new IOException("Close the game in this client folder before repairing. Your servers can stay open.");}
        }
    }
}
