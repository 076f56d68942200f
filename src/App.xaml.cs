/*
 * Runs the desktop dashboard's process lifecycle. A named mutex keeps one copy running; a later
 * copy signals the first to show its window and exits, unless it was started with --shot. After
 * startup, a one-second dispatcher timer drives Poll, which reads database state off the UI thread
 * and feeds the window. Poll also updates the tray text and balloons, starts or stops the looping
 * alarm, and starts or stops the in-process checker thread according to the licence.
 * LicenceBackground refreshes the licence at start and again every six hours from Poll, while
 * --shot instead renders each page to PNG files and shuts down.
 */
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Forms;
using Vigil.Core;
using Vigil.Ui;
using Mint.Client;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;

namespace Vigil;

public partial class App:System.Windows.Application
{
	/// <summary>
	/// Created in OnStartup with initial ownership requested, so only the first copy in the session
	/// owns it.
	/// </summary>
	System.Threading.Mutex _single=null!;
	MainWindow _window=null!;
	NotifyIcon? _tray;
	System.Threading.CancellationTokenSource? _engineStop;
	System.Threading.Thread? _engineThread;
	string? _themeOverride;
	bool _polling;
	/// <summary>
	/// Counts polls whose read finished; the engine is not started before the fourth, and every
	/// 30th rewrites the licence gate.
	/// </summary>
	int _polls;
	/// <summary>
	/// Fmt.Now seconds at the last licence refresh, compared in Poll against 21600 (six hours).
	/// </summary>
	long _licenceCheckedAt;
	// So a click on the tray notification knows what it was about: a monitor goes through
	// OpenMonitor, anything else through Go.
	long _balloonMonitor;
	string _balloonPage="Overview";
	readonly System.Windows.Threading.DispatcherTimer _timer=new(){Interval=TimeSpan.FromSeconds(1)};
	/// <summary>
	/// Cached uptime figures per monitor id, written by Read on a pool thread, so every access goes
	/// through lock(_stats).
	/// </summary>
	readonly Dictionary<long,MonStats>_stats=new();
	ToolStripItem? _ackItem;

	// The looping alarm sound.
	System.Media.SoundPlayer? _player;
	// Test alarm from the dashboard: sounds until it is switched off or acknowledged.
	bool _testAlarm;
	/// <summary>
	/// Makes the "Vigil has stopped" balloon appear once per unlicensed spell; cleared whenever the
	/// licence is full again.
	/// </summary>
	bool _stoppedSaid;

	/// <summary>The database the window and tray read from.</summary>
	public static Db Data{get;private set;}=null!;

	/// <summary>True when the app was given --shot. A second copy taking that path is still a
	/// one-shot debug job it is entitled to run, not a leftover that should hand over and bow out.</summary>
	public static bool Shooting{get;private set;}

	protected override void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);
		// Closing the window leaves the app running in the tray; only Quit and the screenshot path
		// end the process.
		ShutdownMode=ShutdownMode.OnExplicitShutdown;
		// UI exceptions are logged and marked handled so the process keeps running.
		DispatcherUnhandledException+=(_,ex)=>{Log.Write("UI: "+ex.Exception);ex.Handled=true;};

		_single=new System.Threading.Mutex(true,@"Local\Vigil.Dashboard",out bool first);
		var show=new System.Threading.EventWaitHandle(false,System.Threading.EventResetMode.AutoReset,@"Local\Vigil.Dashboard.Show");
		int si=Array.IndexOf(e.Args,"--shot");
		Shooting=si>=0;
		// A second copy given --shot carries on to take its screenshots but never starts the
		// listener below.
		if(!first && si<0)
		{
			// Already running. Hand over to it and bow out.
			show.Set();
			Shutdown();
			return;
		}
		// Only the mutex owner listens: each Set from a later copy releases the auto-reset event
		// once and queues ShowWindow on the UI thread.
		if(first)new System.Threading.Thread(()=>
		{
			while(show.WaitOne())Dispatcher.BeginInvoke(ShowWindow);
		}){IsBackground=true}.Start();

		Data=new Db();
		// Read the licence this PC already holds before anything runs, and write the gate.
		Licensing.Reload();
		Licensing.WriteGate(Data);
		// Keeps the gate in the database in step with every later licence change.
		Licensing.Changed+=()=>Licensing.WriteGate(Data);
		int ti=Array.IndexOf(e.Args,"--theme");
		// A trailing --theme with no value is ignored and the saved theme applies.
		if(ti>=0 && ti+1<e.Args.Length)_themeOverride=e.Args[ti+1];
		ApplyTheme();
		SystemEvents.UserPreferenceChanged+=(_,_)=>Dispatcher.BeginInvoke(ApplyTheme);
		_window=new MainWindow();

		// Screenshot mode needs a folder after --shot and returns before tray, timer and engine
		// exist; a bare --shot falls through to normal startup.
		if(si>=0 && si+1<e.Args.Length){Screenshots(e.Args[si+1],e.Args);return;}

		SetupTray();
		SettingsPage.AutostartFirstRun();
		_timer.Tick+=(_,_)=>Poll();
		_timer.Start();
		// Polls at once so the first state does not wait a full timer interval.
		Poll();

		// Started with --tray: stay in the tray until opened.
		if(!e.Args.Contains("--tray"))ShowWindow();

		// Check the licence with the server now and then every six hours; an unreachable
		// server changes nothing.
		_licenceCheckedAt=Fmt.Now;
		// Not awaited; it catches its own exceptions.
		LicenceBackground();
	}

	void ApplyTheme()=>Kit.ApplyTheme(_themeOverride??Data.LoadSettings().Theme);

	async Task LicenceBackground()
	{
		try
		{
			Licensing.Set((await Licensing.Client.RefreshAsync(false,default)).Status);
			// The update check runs 20 seconds after the refresh.
			await Task.Delay(TimeSpan.FromSeconds(20));
			var update=(await Licensing.Client.CheckForUpdateAsync(default)).Update;
			if(update!=null)
			{
				Licensing.PendingUpdate=update;
				// Zero makes a click on this balloon open the Licence page rather than a monitor.
				_balloonMonitor=0;
				_balloonPage="Licence";
				_tray?.ShowBalloonTip(10000,"Vigil "+update.Version+" is available","Open Vigil and go to Licence to install it.",ToolTipIcon.Info);
			}
		}
		catch(MintUnreachableException){}
		catch(Exception ex){Log.Write("Licence check: "+ex.Message);}
	}

	/// <summary>Quit so an installer can replace the executable.</summary>
	public static void QuitForUpdate()
	{
		((App)Current).Quit();
	}

	/// <summary>Pull a fresh state (clicked from a page).</summary>
	public static void Refresh()=>((App)Current).Poll();

	void ShowWindow()
	{
		_window.Show();
		if(_window.WindowState==WindowState.Minimized)_window.WindowState=WindowState.Normal;
		_window.Activate();
	}

	void SetupTray()
	{
		var menu=new ContextMenuStrip();
		menu.Items.Add("Open Vigil",null,(_,_)=>ShowWindow());
		_ackItem=menu.Items.Add("Acknowledge alarm",null,(_,_)=>Acknowledge());
		_ackItem.Visible=false;
		menu.Items.Add("Exit",null,(_,_)=>Quit());
		_tray=new NotifyIcon{Text="Vigil",Visible=true,ContextMenuStrip=menu};
		try{_tray.Icon=System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!);}
		catch{_tray.Icon=System.Drawing.SystemIcons.Application;}
		_tray.MouseClick+=(_,a)=>{if(a.Button==MouseButtons.Left)ShowWindow();};
		_tray.BalloonTipClicked+=(_,_)=>
		{
			ShowWindow();
			if(_balloonMonitor>0)_window.OpenMonitor(_balloonMonitor);
			else _window.Go(_balloonPage);
		};
	}

	void Quit()
	{
		_timer.Stop();
		StopEngine();
		StopAlarm();
		if(_tray!=null)
		{
			_tray.Visible=false;
			_tray.Dispose();
		}
		_window.Quitting=true;
		_window.Close();
		Shutdown();
	}

	void StartAlarm()
	{
		// Already playing: repeated polls leave the loop running instead of restarting it.
		if(_player!=null)return;
		try
		{
			string media=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"Media");
			// Takes the first of these files that exists in the Windows Media folder; if none
			// exists nothing plays and _player stays null, so the next poll tries again.
			string? sound=new[]{"Alarm01.wav","Alarm02.wav","Windows Critical Stop.wav","Windows Notify.wav","chord.wav"}
				.Select(f=>Path.Combine(media,f)).FirstOrDefault(File.Exists);
			if(sound==null)return;
			_player=new System.Media.SoundPlayer(sound);
			_player.PlayLooping();
		}
		catch(Exception ex)
		{
			_player=null;
			Log.Write("Alarm sound: "+ex.Message);
		}
	}

	void StopAlarm()
	{
		try
		{
			_player?.Stop();
			_player?.Dispose();
		}
		catch{}
		// Cleared even when Stop or Dispose throws, so StartAlarm can start a new player.
		_player=null;
	}

	public static void Acknowledge()
	{
		var app=(App)Current;
		Data.Acknowledge();
		app._testAlarm=false;
		app.StopAlarm();
		Log.Write("Alarm acknowledged.");
		// Polls at once so the tray item and window drop the alarm without waiting for the timer.
		app.Poll();
	}

	public static void TestToast()=>((App)Current)._tray?.ShowBalloonTip(10000,"Test alert from Vigil","If you can read this, Windows notifications from Vigil work.",ToolTipIcon.Info);

	public static void TestAlarm(bool on)
	{
		var app=(App)Current;
		app._testAlarm=on;
		if(on){app.StartAlarm();return;}
		// Switching the test off only silences the sound when no monitor is sounding; otherwise
		// the real alarm continues.
		if(Data.Sounding().Count==0)app.StopAlarm();
	}

	LiveData Read()
	{
		long now=Fmt.Now;
		var snap=Data.GetState<Snapshot>("live");
		var d=new LiveData{Now=now,Rev=Data.Rev,Snap=snap,Monitors=Data.Monitors(false),States=Data.MStates(),Maint=Data.Maintenance(),Sounding=Data.Sounding(),OpenIncidents=Data.OpenIncidentCount()};
		// A snapshot counts as fresh when it is under 20 seconds old and says checking is allowed;
		// Checking also needs a full licence, or demo mode in place of freshness.
		bool fresh=snap!=null && now-snap.Ts<20 && snap.Allowed;
		d.Checking=Licensing.Full && (fresh||Paths.Demo);
		// No snapshot at all is shown as online.
		d.Online=snap?.Online??true;
		// Changes whenever any monitor's last check time moves or the monitor count changes.
		d.Pulse=d.States.Values.Sum(s=>s.LastTs)+d.Monitors.Count;
		var today=DateTime.Today;
		// Recompute a few monitors per pass, all of them on the first.
		int budget=_stats.Count==0?int.MaxValue:6;
		lock(_stats)
		{
			foreach(var gone in _stats.Keys.Where(id=>d.Monitors.All(m=>m.Id!=id)).ToList())_stats.Remove(gone);
			foreach(var m in d.Monitors)
			{
				long last=d.States.GetValueOrDefault(m.Id)?.LastTs??0;
				_stats.TryGetValue(m.Id,out var st);
				// Stale when nothing is cached, when the monitor was checked again and the entry
				// is at least 20 s old, when it is over 600 s old, or when it was computed on an
				// earlier local day; a monitor checked every 5 s is thus recomputed at most every
				// 20 s.
				bool stale=st==null
					|| (st.ForTs!=last && now-st.At>=20)
					|| now-st.At>600
					|| Fmt.Local(st.At).Date!=today;
				// budget is decremented only for stale entries, so fresh ones cost nothing; once
				// it reaches zero, remaining stale entries wait for later passes.
				if(stale && budget-->0)
					_stats[m.Id]=new MonStats
					{
						ForTs=last,
						At=now,
						Up24=Data.Uptime(m.Id,now-Fmt.Day,now).Pct,
						Up7=Data.Uptime(m.Id,now-7*Fmt.Day,now).Pct,
						Up30=Data.Uptime(m.Id,now-30*Fmt.Day,now).Pct,
						Days=Data.Days(m.Id,today.AddDays(-89),today)
					};
			}
			// The window gets a copy, so it can read it while the next Read changes the cache.
			d.Stats=new Dictionary<long,MonStats>(_stats);
		}
		return d;
	}

	void RunOnlyWhenLicensed(LiveData d)
	{
		bool running=_engineThread is {IsAlive:true};
		if(Licensing.Full)
		{
			_stoppedSaid=false;
			// A service snapshot under 20 seconds old means a service is already checking, so no
			// in-process engine is started.
			bool service=d.Snap!=null && d.Snap.Mode=="service" && d.Now-d.Snap.Ts<20;
			if(!running && !service && _polls>=4 && !Paths.Demo)StartEngine();
			return;
		}
		// Unlicensed: engine and alarm are stopped on every poll, but the balloon is shown only
		// once.
		if(running)
		{
			StopEngine();
			Log.Write("Stopped: "+Licensing.Status.Message);
		}
		StopAlarm();
		if(_stoppedSaid)return;
		_stoppedSaid=true;
		_balloonMonitor=0;
		_balloonPage="Licence";
		_tray?.ShowBalloonTip(15000,"Vigil has stopped",
			Licensing.Status.State==LicenceState.TrialExpired
				?"The 14-day trial has ended. Nothing is being checked. Open Vigil and enter a licence key to start again."
				:"This PC's licence needs attention. Nothing is being checked. Open Vigil to sort it out.",
			ToolTipIcon.Warning);
		Log.Write("Notification shown: Vigil has stopped");
	}

	async void Poll()
	{
		// Timer ticks, Refresh and Acknowledge calls that arrive while a poll awaits are dropped.
		if(_polling)return;
		_polling=true;
		try
		{
			// Only the database reads run on a pool thread; the code after the await resumes on
			// the UI thread.
			var (d,alerts)=await Task.Run(()=>(Read(),Data.TakeUnshownAlerts()));
			_polls++;
			if(_polls%30==0)Licensing.WriteGate(Data);
			if(d.Now-_licenceCheckedAt>21600)
			{
				_licenceCheckedAt=d.Now;
				_=LicenceBackground();
			}
			RunOnlyWhenLicensed(d);
			_window.OnData(d);
			bool full=Licensing.Full;
			if(_tray!=null)
			{
				int total=d.Monitors.Count(m=>!m.Paused);
				int down=d.Monitors.Count(m=>!m.Paused && d.States.GetValueOrDefault(m.Id)?.Status==Status.Down);
				string text=!full?"Vigil  ·  stopped, a licence is needed"
					:!d.Checking?"Vigil  ·  not checking"
					:!d.Online?"Vigil  ·  this PC is offline"
					:total==0?"Vigil  ·  no monitors yet"
					:down==0?$"Vigil  ·  all {total} up"
					:$"Vigil  ·  {down} of {total} down";
				if(_tray.Text!=text)_tray.Text=text;
				if(_ackItem!=null)_ackItem.Visible=full && d.Sounding.Count>0;
			}
			// Only licensed, toast-flagged alerts under an hour old are shown, at most the last
			// three; with five such alerts the last three show, and a balloon click opens the
			// fifth alert's monitor.
			foreach(var alert in alerts.Where(a=>full && a.Toast && d.Now-a.Ts<Fmt.Hour).TakeLast(3))
			{
				_balloonMonitor=alert.MonitorId;
				_tray?.ShowBalloonTip(10000,alert.Title,alert.Message,alert.Kind=="up"?ToolTipIcon.Info:ToolTipIcon.Error);
				Log.Write("Notification shown: "+alert.Title);
			}
			// The alarm sounds only when licensed and either a monitor is sounding or the test
			// alarm is on.
			if(full && (d.Sounding.Count>0||_testAlarm))StartAlarm();
			else StopAlarm();
		}
		catch(Exception ex){Log.Write("Poll: "+ex.Message);}
		finally{_polling=false;}
	}

	void StartEngine()
	{
		_engineStop=new System.Threading.CancellationTokenSource();
		var token=_engineStop.Token;
		_engineThread=new System.Threading.Thread(()=>new Engine("app").Run(token)){IsBackground=true,Name="Vigil checker"};
		_engineThread.Start();
	}

	void StopEngine()
	{
		_engineStop?.Cancel();
		// Waits up to three seconds, then drops the reference whether or not the thread has ended.
		_engineThread?.Join(3000);
		_engineThread=null;
	}

	async void Screenshots(string folder,string[] args)
	{
		try
		{
			Directory.CreateDirectory(folder);
			if(!Licensing.Full)
			{
				await Task.Delay(1500);
				// Unlicensed: only the trial-ended screen is captured, after 1.5 s for it to
				// render.
				Capture(Path.Combine(folder,"TrialEnded.png"));
			}
			else
			{
				var d=await Task.Run(()=>Read());
				// Each page gets data, is navigated to and given 700 ms to lay out before capture.
				foreach(var page in _window.PageKeys.ToList())
				{
					_window.OnData(d);
					_window.Go(page);
					await Task.Delay(700);
					Capture(Path.Combine(folder,page+".png"));
				}
				int mi=Array.IndexOf(args,"--shot-monitor");
				// --shot-monitor picks the monitor; otherwise the first monitor is used, and 0
				// when there are none skips the capture.
				long monitor=mi>=0 && mi+1<args.Length && long.TryParse(args[mi+1],out long id)
					?id
					:d.Monitors.FirstOrDefault()?.Id??0;
				if(monitor>0)
				{
					_window.Go("Overview");
					_window.OpenMonitor(monitor);
					_window.OnData(d);
					await Task.Delay(900);
					Capture(Path.Combine(folder,"Monitor.png"));
				}
				var incident=Data.Incidents(0,0,d.Now).FirstOrDefault(i=>i.End.HasValue);
				if(incident!=null)
				{
					_window.OpenIncident(incident.Id);
					await Task.Delay(700);
					Capture(Path.Combine(folder,"Incident.png"));
				}
			}
		}
		catch(Exception ex){Log.Write("Screenshots: "+ex);}
		// Reached after success or failure, so a screenshot run always ends the process.
		_window.Quitting=true;
		Shutdown();
	}

	void Capture(string file)
	{
		var content=(FrameworkElement)_window.Content;
		// The content is moved into a fixed 1264×801 frame so captures do not depend on the window
		// size, then put back.
		_window.Content=null;
		var frame=new System.Windows.Controls.Border{Child=content,Width=1264,Height=801,Background=Kit.Bg};
		TextOptions.SetTextFormattingMode(frame,TextFormattingMode.Display);
		frame.Measure(new System.Windows.Size(1264,801));
		frame.Arrange(new Rect(0,0,1264,801));
		frame.UpdateLayout();
		// 2528×1602 at 192 DPI renders the 1264×801 frame at twice its size.
		var bitmap=new RenderTargetBitmap(2528,1602,192,192,PixelFormats.Pbgra32);
		bitmap.Render(frame);
		// The content is detached from the frame first, since an element can have only one parent.
		frame.Child=null;
		_window.Content=content;
		var png=new PngBitmapEncoder();
		png.Frames.Add(BitmapFrame.Create(bitmap));
		using var stream=File.Create(file);
		png.Save(stream);
	}
}
