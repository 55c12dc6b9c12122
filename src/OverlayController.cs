/*
 * Shows a small overlay window with quota text and the current chat's token statistics over a
 * chosen desktop program's window. A 250 ms WinForms timer checks which window is in the
 * foreground. When it belongs to the configured program, the controller hooks that window's move
 * and location events. It then asks an external TitleWorker process, over one-line stdin/stdout
 * exchanges, for the window's visible text lines and a docking gap, and places the overlay inside
 * that gap. The text lines are matched against session titles to pick the current session. A
 * generation counter, bumped on every invalidation, makes stale worker replies get dropped. In
 * manual mode, or when no gap fits, the overlay floats at a saved or default position, persisted
 * with the mode in overlay-placement.json.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace PearlMonitor {
 internal sealed class OverlayController : Form {
  internal event Action<string> CurrentChanged; internal string CurrentId; internal OverlayWindow overlay; readonly System.Windows.Forms.Timer overlayTimer = new System.Windows.Forms.Timer();
  /// <summary>
  /// workerGate guards titleWorker, which the UI thread and pool tasks both touch; nextQuotaPaint
  /// limits timer-driven quota repaints to about one per second.
  /// </summary>
  readonly object workerGate = new object(); readonly OverlayQuotaState quota = new OverlayQuotaState(); string chatText = "未检测到当前聊天"; DateTime nextQuotaPaint = DateTime.MinValue;
  /// <summary>
  /// These flags are volatile because the background worker task reads them as well as the UI
  /// thread.
  /// </summary>
  volatile bool suppressed; volatile bool overlayEnabled = true, disposed; bool manualMode, hasPlacement, fallback, recognitionCompleted; string desktopExecutable = "";
  DateTime nextForegroundCheck=DateTime.MinValue; Color dockColor=Color.FromArgb(48,48,48); DateTime dockUpdated=DateTime.MinValue;
  /// <summary>
  /// dockWindow is the host window's rectangle as measured by the worker, and dockGap is the free
  /// gap in the same screen coordinates; generation identifies the current recognition round.
  /// </summary>
  Point placement; Rectangle dockWindow, dockGap; int generation; DateTime lastVisible = DateTime.MinValue; DateTime endingSince; DateTime hostStarted;
  /// <summary>
  /// The checked* fields cache the last foreground classification; hookCallback holds the delegate
  /// passed to SetWinEventHook so it is not collected while the hooks are live.
  /// </summary>
  bool moving, endingMove; IntPtr hostWindow, locationHook, moveHook, dockHwnd; IntPtr checkedForeground; uint checkedPid; bool checkedIsCodex; WinEventProc hookCallback; Process titleWorker; bool ocrBusy; DateTime lastOcr = DateTime.MinValue; object[] sessionData = new object[0];
  [StructLayout(LayoutKind.Sequential)] struct LastInputInfo { public uint Size; public uint Time; } [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LastInputInfo info);
  [StructLayout(LayoutKind.Sequential)] struct NativeRect { public int Left, Top, Right, Bottom; } [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd, out NativeRect rect);
  internal OverlayController() {
   base.ShowInTaskbar=false; this.Text="Pearl background controller";
   overlay = new OverlayWindow(); LoadPlacement();
   // A finished drag becomes the saved placement, which ShowIndependent then prefers over the
   // default corner.
   overlay.PositionCommitted += delegate { placement = overlay.Location; hasPlacement=true; SavePlacement(); };
   // Force handle creation on the constructing thread before timers or workers use Invoke.
   var ready = this.Handle;
   // This is the resting rate; host move events drop it to 50 ms until the move is confirmed over.
   overlayTimer.Interval=250;
   overlayTimer.Tick+=delegate { UpdateOverlayVisibility(); }; overlayTimer.Start();
  }
  internal bool EnabledOverlay { get { return overlayEnabled; }
   set { if(overlayEnabled==value)return; overlayEnabled=value; InvalidateRecognition(); if(!value)StopTitleWorker(); UpdateOverlayVisibility(); } }
  internal bool SuppressedByOtherMonitor { get { return suppressed; }
   set { if(suppressed==value)return; suppressed=value; InvalidateRecognition(); if(value)StopTitleWorker(); UpdateOverlayVisibility(); } }
  /// <summary>
  /// Every quota change repaints at once, instead of waiting for the one-second timer refresh.
  /// </summary>
  internal void UpdateQuota(Dictionary<string,object> snapshot,string error,bool partial=false){quota.Update(snapshot,error,partial);ComposeText();}
  internal void ClearQuota(){quota.Clear();ComposeText();}
  void ComposeText(){
   if(disposed || overlay.IsDisposed) return;
   var now=DateTime.UtcNow;
   // Pushing nextQuotaPaint one second ahead lets the timer refresh time-dependent quota text
   // without repainting on every 250 ms tick.
   overlay.SetText(quota.Text(now)+"  ·  "+chatText);overlay.SetQuotaToolTip(quota.ToolTip(now));nextQuotaPaint=now.AddSeconds(1);
  }
  internal bool ManualMode { get { return manualMode; } }
  internal string DesktopExecutable {get{return desktopExecutable;}}
  internal void ConfigureMode(bool manual) { if(manualMode==manual)return; manualMode=manual; InvalidateRecognition(); SavePlacement(); UpdateOverlayVisibility(); }
  internal void ConfigureDesktopExecutable(string path){
   // Surrounding spaces and quotes are removed before resolving, so ` "C:\x\app.exe" ` becomes
   // C:\x\app.exe; blank input clears the setting, and anything else must be an existing .exe.
   string value=string.IsNullOrWhiteSpace(path)?"":Path.GetFullPath(path.Trim().Trim('"'));
   if(value.Length>0 && (!File.Exists(value) || !Path.GetExtension(value).Equals(".exe",StringComparison.OrdinalIgnoreCase)))
    throw new ArgumentException("请选择已安装的 Codex 桌面程序（.exe），不是终端启动脚本。");
   // Clearing the foreground cache makes the next tick classify the foreground window against the
   // new path immediately.
   desktopExecutable=value;checkedForeground=IntPtr.Zero;nextForegroundCheck=DateTime.MinValue;InvalidateRecognition();SavePlacement();UpdateOverlayVisibility();
  }
  /// <summary>
  /// With hasPlacement false, SavePlacement omits x and y and ShowIndependent falls back to the
  /// bottom-right default.
  /// </summary>
  internal void ResetPosition() { hasPlacement = false; SavePlacement(); UpdateOverlayVisibility(); }
  /// <summary>
  /// Percent is mapped to opacity and clamped to 0.2–1: 50 gives 0.5, 5 gives 0.2, 150 gives 1.
  /// </summary>
  internal void SetOpacity(int value) { if(!disposed) overlay.Opacity = Math.Max(.2, Math.Min(1, value / 100.0)); }
  /// <summary>
  /// If the recognized session is still listed, its statistics are refreshed in place; otherwise
  /// recognition restarts, which clears the current id until the next worker read resolves it
  /// again.
  /// </summary>
  internal void SetSessions(object[] rows){
   sessionData=rows ?? new object[0];
   if(string.IsNullOrEmpty(CurrentId))return;
   foreach(object item in sessionData){Dictionary<string,object> session=Obj(item);
    if(string.Equals(Data.S(session,"id"),CurrentId,StringComparison.OrdinalIgnoreCase)){ShowCurrent(session);return;}}
   InvalidateRecognition();
  }
  internal object GetDiagnostics(){
   if(disposed || overlay.IsDisposed) return new Dictionary<string,object>{{"disposed",true}};
   // HasExited can throw for a process that is already disposed, so that case simply reports the
   // worker as not running.
   bool workerRunning=false;lock(workerGate){try{workerRunning=titleWorker!=null&&!titleWorker.HasExited;}catch{}}
   return new Dictionary<string,object>{{"enabled",overlayEnabled},{"visible",overlay.Visible},{"opacity",overlay.Opacity},
    {"recognized",!string.IsNullOrEmpty(CurrentId)},{"bounds",overlay.Bounds.ToString()},{"anchorFound",dockHwnd!=IntPtr.Zero},
    {"anchorGap",dockGap.ToString()},{"fits",overlay.Width>=overlay.RequiredWidth},{"workerRunning",workerRunning},
    {"manualMode",manualMode},{"fallback",fallback},{"suppressedByOtherMonitor",suppressed},{"draggable",overlay.Draggable},{"text",overlay.DisplayText},{"quotaText",quota.Text(DateTime.UtcNow)},{"remaining",quota.Remaining},{"quotaObservedAt",quota.ObservedAt.HasValue?quota.ObservedAt.Value.ToString("o"):null},{"typography",overlay.Typography},{"requiredWidth",overlay.RequiredWidth}};
  }
  /// <summary>
  /// x and y are both required to restore a placement; any conversion failure resets mode,
  /// executable and placement to defaults together.
  /// </summary>
  void LoadPlacement() { var value = Data.Read("overlay-placement.json"); try { manualMode=Data.Get(value,"manualMode")!=null&&Convert.ToBoolean(Data.Get(value,"manualMode")); desktopExecutable=Data.S(value,"desktopExecutable")??""; if(Data.Get(value, "x") != null && Data.Get(value, "y") != null) { placement = new Point(Convert.ToInt32(Data.Get(value, "x")), Convert.ToInt32(Data.Get(value, "y"))); hasPlacement = true; } } catch { manualMode=false; desktopExecutable=""; hasPlacement=false; } }
  void SavePlacement() { var value=new Dictionary<string,object>{{"manualMode",manualMode},{"desktopExecutable",desktopExecutable}};
   if(hasPlacement){value["x"]=placement.X;value["y"]=placement.Y;} Data.Save("overlay-placement.json",value); }
  /// <summary>
  /// Listeners are notified only when the id actually changes, so repeated refreshes of the same
  /// session raise no event.
  /// </summary>
  void Publish(string id) { if(CurrentId == id) return; CurrentId = id; if(CurrentChanged != null) CurrentChanged(id); }
  void ClearCurrent() { Publish(null); chatText = "未检测到当前聊天"; ComposeText(); }
  /// <summary>
  /// The cache-hit share is cached_input_tokens over input_tokens, followed by the compacted
  /// total_tokens count.
  /// </summary>
  void ShowCurrent(Dictionary<string,object> session) { Publish(Data.S(session,"id")); Dictionary<string, object> totals = Obj(Data.Get(session, "totals")); chatText = "缓存命中 " + Data.Percent(N(totals, "cached_input_tokens"), N(totals, "input_tokens")) + "  ·  Token " + Data.Compact(N(totals, "total_tokens")); ComposeText(); }
  /// <summary>
  /// Bumping generation makes AcceptResult reject any worker reply still in flight; resetting
  /// hostStarted reopens the one-second grace period in PositionFast.
  /// </summary>
  void InvalidateRecognition() { generation++; dockHwnd = IntPtr.Zero; dockUpdated = DateTime.MinValue; lastOcr = DateTime.MinValue; recognitionCompleted=false;hostStarted=DateTime.UtcNow; ClearCurrent(); }
  /// <summary>
  /// disposed is set first so the hook callback, timer and task continuations return early while
  /// hooks, timer and worker are torn down.
  /// </summary>
  protected override void Dispose(bool disposing) { if(disposing&&!disposed){disposed=true;generation++;overlayTimer.Stop();DetachHost();overlayTimer.Dispose();StopTitleWorker();ClearCurrent();overlay.Hide();overlay.Close();overlay.Dispose();}base.Dispose(disposing);}

  static Dictionary<string, object> Obj(object value) { return Data.Obj(value); } static long N(Dictionary<string, object> value, string key) { return Data.N(value, key); }
  [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
  [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd,out uint pid);
  [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern int GetClassName(IntPtr hwnd,StringBuilder name,int count);
  delegate void WinEventProc(IntPtr hook,uint evt,IntPtr hwnd,int objectId,int childId,uint thread,uint time);
  [DllImport("user32.dll")] static extern IntPtr SetWinEventHook(uint lo,uint hi,IntPtr mod,WinEventProc callback,uint pid,uint tid,uint flags);
  [DllImport("user32.dll")] static extern bool UnhookWinEvent(IntPtr hook);
  /// <summary>
  /// Unsigned subtraction keeps the idle time correct across a TickCount wrap; input 2 s ago gives
  /// 250 ms, 8 s ago gives 1000 ms, and a failed query gives 500 ms.
  /// </summary>
  static int RecognitionInterval(){LastInputInfo input=new LastInputInfo();input.Size=(uint)Marshal.SizeOf(typeof(LastInputInfo));if(!GetLastInputInfo(ref input))return 500;uint idle=(uint)Environment.TickCount-input.Time;return idle<5000?250:1000;}
  void DetachHost(){if(locationHook!=IntPtr.Zero)UnhookWinEvent(locationHook);if(moveHook!=IntPtr.Zero)UnhookWinEvent(moveHook);locationHook=moveHook=hostWindow=IntPtr.Zero;moving=false;endingMove=false;if(!disposed)overlayTimer.Interval=250;}
  /// <summary>
  /// The early return keeps the hooks installed once per host window; switching hosts removes the
  /// old hooks and restarts recognition before hooking the new process.
  /// </summary>
  void AttachHost(IntPtr hwnd){if(hwnd==hostWindow)return;DetachHost();InvalidateRecognition();uint pid;GetWindowThreadProcessId(hwnd,out pid);if(pid==0)return;hostWindow=hwnd;
   if(hookCallback==null)hookCallback=HandleHostEvent;
   // These are out-of-context hooks (flag 2 skips this process's own events) filtered to the
   // host's process: 0x800B is object location change, and 0x000A/0x000B are move-size start and
   // end.
   locationHook=SetWinEventHook(0x800B,0x800B,IntPtr.Zero,hookCallback,pid,0,2);moveHook=SetWinEventHook(0x000A,0x000B,IntPtr.Zero,hookCallback,pid,0,2);
  }
  /// <summary>
  /// Out-of-context hooks call back on this UI thread through its message loop; exceptions are
  /// swallowed so none escape into the native callback.
  /// </summary>
  void HandleHostEvent(IntPtr hook,uint evt,IntPtr hwnd,int obj,int child,uint thread,uint time){
   try{if(disposed||hwnd!=hostWindow||manualMode)return;
   if(evt==0x000A){moving=true;endingMove=false;overlayTimer.Interval=50;}
   else if(evt==0x000B){moving=true;endingMove=true;endingSince=DateTime.UtcNow;overlayTimer.Interval=50;lastOcr=DateTime.MinValue;}
   else{NativeRect geometry;if(evt==0x800B&&obj==0&&!moving&&GetWindowRect(hwnd,out geometry)&&dockHwnd==hwnd){
    // A size change without a move-size start, such as maximizing, is handled as a move that has
    // just ended, forcing fast polling and an immediate worker read.
    if(geometry.Right-geometry.Left!=dockWindow.Width||geometry.Bottom-geometry.Top!=dockWindow.Height){moving=true;endingMove=true;endingSince=DateTime.UtcNow;overlayTimer.Interval=50;lastOcr=DateTime.MinValue;}}}
   // Object id 0 is the window itself, so location changes of child objects do not trigger
   // repositioning.
   if(evt==0x800B&&obj==0||(evt==0x000A||evt==0x000B))PositionFast(hwnd);}catch{}}
  /// <summary>
  /// Dock data is used only for the window it was measured on and for at most 3 s. The gap moves
  /// with the window; width changes shift it by half and height changes by the full amount.
  /// Example: window measured at (100,100) and gap (300,640)-(700,680), window now at (150,120)
  /// with the same size, gives gap (350,660)-(750,700). With RequiredWidth 300 and height 28, width
  /// = min(312, 388) = 312, x = 394, y = 666.
  /// </summary>
  bool TryOverlayLocation(IntPtr hwnd,Rectangle area,out Point location,out int width){location=Point.Empty;width=0;
   NativeRect current;if(hwnd!=dockHwnd||(DateTime.UtcNow-dockUpdated).TotalSeconds>3||!GetWindowRect(hwnd,out current))return false;
   var hwndRect=Rectangle.FromLTRB(current.Left,current.Top,current.Right,current.Bottom);
   int widthDelta=hwndRect.Width-dockWindow.Width;int heightDelta=hwndRect.Height-dockWindow.Height;
   // Outside a move, a size mismatch means the measured gap is stale.
   if(!moving && (widthDelta!=0 || heightDelta!=0))return false;
   var gap=dockGap;gap.Offset(hwndRect.Left-dockWindow.Left+widthDelta/2,hwndRect.Top-dockWindow.Top+heightDelta);
   var visible=Rectangle.Intersect(area,hwndRect);width=Math.Min(overlay.RequiredWidth+12,gap.Width-12);
   // The overlay must fit in the gap and stay within the part of the window that lies on the
   // working area.
   if(width<overlay.RequiredWidth||gap.Height<overlay.Height||gap.Left<visible.Left||gap.Right>visible.Right)return false;
   int x=gap.Left+(gap.Width-width)/2,y=gap.Top+(gap.Height-overlay.Height)/2;
   if(y<visible.Top||y+overlay.Height>visible.Bottom)return false;
   location=new Point(x,y);return true;
  }
  void PositionFast(IntPtr hwnd){if(disposed||suppressed||!overlayEnabled||GetForegroundWindow()!=hwnd)return;if(manualMode){ShowIndependent(hwnd);return;}
   Point location;int width;Rectangle area=Screen.FromHandle(hwnd).WorkingArea;
   if(TryOverlayLocation(hwnd,area,out location,out width)){fallback=false;overlay.Draggable=false;overlay.SetTheme(dockColor);SetBounds(location,width);if(!overlay.Visible)overlay.Show();return;}
   // Before the first worker reply for this host, and for up to one second, the overlay stays
   // hidden instead of flashing at its floating position.
   if(!recognitionCompleted&&(DateTime.UtcNow-hostStarted).TotalSeconds<1.0){if(overlay.Visible)overlay.Hide();fallback=false;return;}
   ShowIndependent(hwnd);
  }
  void SetBounds(Point location,int width){if(overlay.Location!=location||overlay.Width!=width)overlay.SetBounds(location.X,location.Y,width,overlay.Height);}
  /// <summary>
  /// While the user is dragging, the overlay is left alone so its position is not overwritten;
  /// fallback marks automatic mode running without a dock.
  /// </summary>
  void ShowIndependent(IntPtr host){if(disposed||suppressed||!overlayEnabled||overlay.Dragging)return;fallback=!manualMode;overlay.Draggable=true;overlay.SetTheme(Color.FromArgb(48,48,48));
   // Screen choice goes: the saved placement's screen, then the host's screen, then the primary
   // screen.
   var area=hasPlacement?Screen.FromPoint(placement).WorkingArea:host==IntPtr.Zero?Screen.PrimaryScreen.WorkingArea:Screen.FromHandle(host).WorkingArea;
   // Width is at least 300 and at most the screen's working width; RequiredWidth 400 gives 412.
   int width=Math.Min(area.Width,Math.Max(300,overlay.RequiredWidth+12));
   var size=new Size(width,overlay.Height);var desired=hasPlacement?placement:new Point(area.Right-width-20,area.Bottom-overlay.Height-50);
   SetBounds(OverlayCompatibility.ClampLocation(desired,size,area),width);
   if(!overlay.Visible)overlay.Show();
  }

  /// <summary>
  /// The classification is cached for 10 s per window and process id; any failure, such as reading
  /// another process's main module, returns false and retries after 1 s.
  /// </summary>
  bool IsCodexForeground(IntPtr foreground){
   if(foreground==IntPtr.Zero)return false;
   uint pid;GetWindowThreadProcessId(foreground,out pid);
   if(foreground!=checkedForeground||pid!=checkedPid||DateTime.UtcNow>=nextForegroundCheck){
    checkedForeground=foreground;checkedPid=pid;checkedIsCodex=false;nextForegroundCheck=DateTime.UtcNow.AddSeconds(10);
    try{
     using(Process p=Process.GetProcessById((int)pid)){StringBuilder className=new StringBuilder(256);GetClassName(foreground,className,className.Capacity);checkedIsCodex=OverlayCompatibility.IsDesktopWindow(p.ProcessName,p.MainModule.FileName,className.ToString(),desktopExecutable);}
    }catch{nextForegroundCheck=DateTime.UtcNow.AddSeconds(1);return false;}
   }
   return checkedIsCodex;
  }

  void UpdateOverlayVisibility(){
   if(disposed)return;
   if(DateTime.UtcNow>=nextQuotaPaint)ComposeText();
   // Disabled or suppressed: drop the host and hide, without starting worker reads.
   if(!overlayEnabled||suppressed){if(hostWindow!=IntPtr.Zero){DetachHost();InvalidateRecognition();}if(overlay.Visible)overlay.Hide();fallback=false;return;}
   IntPtr foreground=GetForegroundWindow();bool codexForeground=IsCodexForeground(foreground);
   if(codexForeground){
    AttachHost(foreground);lastVisible=DateTime.UtcNow;
    // If no matching worker reply confirms the end of a move within 2 s, fast polling stops and
    // the dock is dropped so the next read measures it fresh.
    if(endingMove&&(DateTime.UtcNow-endingSince).TotalSeconds>2){moving=false;endingMove=false;overlayTimer.Interval=250;dockHwnd=IntPtr.Zero;}
    PositionFast(foreground);
    // Once a floating result is settled, reads slow to at least 1000 ms; during a move they run
    // every 50 ms.
    int interval=moving?50:RecognitionInterval();if(fallback&&recognitionCompleted)interval=Math.Max(1000,interval);
    // Reads taken during an automatic-mode move ask only for position data.
    if(!ocrBusy&&(DateTime.UtcNow-lastOcr).TotalMilliseconds>=interval){ReadTitle(foreground,moving&&!manualMode);}
    return;
   }
   if(hostWindow!=IntPtr.Zero){DetachHost();InvalidateRecognition();}
   if(manualMode)ShowIndependent(IntPtr.Zero);else if(overlay.Visible)overlay.Hide();
   // The worker is kept for 5 s after the program leaves the foreground, so quick window switches
   // do not respawn it.
   if(!ocrBusy&&(DateTime.UtcNow-lastVisible).TotalSeconds>=5)StopTitleWorker();
  }
  /// <summary>
  /// A session is returned only when exactly one distinct id has a title equal to some text line
  /// after CleanTitle; two sessions matching give null. Titles shorter than 2 characters are
  /// ignored, and a repeated id keeps its first session.
  /// </summary>
  internal static Dictionary<string,object> ResolveCurrent(object[] sessions,string text)
  {
   var matches=new HashSet<string>(StringComparer.OrdinalIgnoreCase);Dictionary<string,object> current=null;
   string[] lines=(text??"").Split(new [] { '\n' },StringSplitOptions.RemoveEmptyEntries);
   foreach(object item in sessions??new object[0])
   {
    Dictionary<string,object> session=Obj(item);string id=Data.S(session,"id"),title=CleanTitle(Data.S(session,"title"));
    if(string.IsNullOrEmpty(id)||title.Length<2)continue;
    foreach(string line in lines)
     if(CleanTitle(line)==title&&matches.Add(id))current=session;
   }
   return matches.Count==1?current:null;
  }
  /// <summary>
  /// Removes every whitespace character and lowercases, so "My  Chat\r" becomes "mychat", which
  /// also absorbs the \r left by splitting on \n.
  /// </summary>
  static string CleanTitle(string value)
  {
   StringBuilder output=new StringBuilder();string source=value??"";
   for(int index=0;index<source.Length;index++){char c=source[index];if(!char.IsWhiteSpace(c))output.Append(char.ToLowerInvariant(c));}
   return output.ToString();
  }
  /// <summary>
  /// The process is detached under the lock but killed outside it, so the kill never blocks other
  /// lock holders.
  /// </summary>
  void StopTitleWorker(){Process process;lock(workerGate){process=titleWorker;titleWorker=null;}TerminateWorker(process);}
  static void TerminateWorker(Process process){if(process==null)return;try{if(!process.HasExited)process.Kill();}catch{}try{process.Dispose();}catch{}}
  /// <summary>
  /// The field is cleared only if it still holds this process, so a replacement started in the
  /// meantime survives.
  /// </summary>
  void RetireWorker(Process process){lock(workerGate){if(ReferenceEquals(titleWorker,process))titleWorker=null;}TerminateWorker(process);}
  sealed class TitleResult { public string Text=""; public int[] Dock=new int[0]; public Dictionary<string,object> Font; }
  /// <summary>
  /// Each request is one line holding the window handle in decimal, prefixed with "P" for
  /// position-only, and the reply is one JSON line. Any failure returns an empty result and retires
  /// the worker.
  /// </summary>
  TitleResult QueryTitleWorker(IntPtr hwnd,bool positionOnly){
   Process process=null;
   try{
    lock(workerGate){
     if(disposed||suppressed||!overlayEnabled)return new TitleResult();
     if(titleWorker==null||titleWorker.HasExited)
     {
      TerminateWorker(titleWorker);titleWorker=null;
      string worker=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"runtime","TitleWorker.exe");
      process=new Process{StartInfo=new ProcessStartInfo(worker,""){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,RedirectStandardInput=true,RedirectStandardOutput=true,StandardOutputEncoding=Encoding.UTF8}};
      // I/O runs outside the lock, so StopTitleWorker can kill the process mid-request; the read
      // then fails into the catch.
      process.Start();try{process.PriorityClass=ProcessPriorityClass.BelowNormal;}catch{}titleWorker=process;
     }process=titleWorker;
    }
    process.StandardInput.WriteLine((positionOnly?"P":"")+hwnd.ToInt64());process.StandardInput.Flush();
    var readTask=process.StandardOutput.ReadLineAsync();
    // After 5 s the worker is retired; the faulted-only continuation observes the abandoned read's
    // exception so it does not go unobserved.
    if(!readTask.Wait(5000))
    {
     readTask.ContinueWith(task=>{GC.KeepAlive(task.Exception);},TaskContinuationOptions.OnlyOnFaulted);RetireWorker(process);return new TitleResult();
    }
    string line=readTask.Result;
    if(string.IsNullOrWhiteSpace(line))return new TitleResult();
    var textResult=new JavaScriptSerializer().DeserializeObject(line) as Dictionary<string,object>;
    if(textResult==null)return new TitleResult();
    TitleResult result=new TitleResult();
    object raw;
    if(textResult.TryGetValue("lines",out raw))
    {
     object[] items=raw as object[];
     if(items!=null){var lines=new List<string>();foreach(object item in items)lines.Add(Convert.ToString(item));result.Text=string.Join("\n",lines.ToArray());}
    }
    if(textResult.TryGetValue("dock",out raw))
    {
     object[] numbers=raw as object[];
     // Any dock array without exactly 15 entries is ignored, leaving Dock empty, which later
     // clears dockHwnd.
     if(numbers!=null && numbers.Length==15){result.Dock=new int[15];for(int index=0;index<15;index++)result.Dock[index]=Convert.ToInt32(numbers[index]);}
    }
    if(textResult.TryGetValue("font",out raw))result.Font=raw as Dictionary<string,object>;
    return result;
   }catch{RetireWorker(process);return new TitleResult();}
  }
  void ReadTitle(IntPtr foreground,bool positionOnly){
   // The generation captured here is compared on return, so an invalidation in between discards
   // the reply.
   ocrBusy=true;lastOcr=DateTime.UtcNow;int requestedGeneration=generation;
   Task.Factory.StartNew<TitleResult>(delegate{return QueryTitleWorker(foreground,positionOnly);
   }).ContinueWith(delegate(Task<TitleResult> task){
    // The reply is applied on the UI thread through BeginInvoke; after disposal nothing is queued.
    if(disposed||IsDisposed||!IsHandleCreated)return;
    try{BeginInvoke((Action)delegate{
     ocrBusy=false;
     if(!OverlayCompatibility.AcceptResult(requestedGeneration,generation,foreground,hostWindow,GetForegroundWindow(),overlayEnabled,suppressed,disposed))return;
     recognitionCompleted=true;
     if(task.IsFaulted){ClearCurrent();dockHwnd=IntPtr.Zero;PositionFast(foreground);return;}
     TitleResult result=task.Result;
     if(result.Font!=null)overlay.ApplyTypography(result.Font);
      if(result.Dock.Length==15)
      {
       dockWindow=Rectangle.FromLTRB(result.Dock[4],result.Dock[5],result.Dock[6],result.Dock[7]);
       dockGap=Rectangle.FromLTRB(result.Dock[8],result.Dock[9],result.Dock[10],result.Dock[11]);
       // Color components are clamped to 0–255 so out-of-range values cannot make Color.FromArgb
       // throw.
       dockColor=Color.FromArgb(Math.Max(0,Math.Min(255,result.Dock[12])),Math.Max(0,Math.Min(255,result.Dock[13])),Math.Max(0,Math.Min(255,result.Dock[14])));
       dockHwnd=foreground;dockUpdated=DateTime.UtcNow;
       // A move counts as finished once the live window size equals the size the worker measured,
       // which restores the 250 ms rate.
       NativeRect geometry;if(endingMove&&GetWindowRect(foreground,out geometry)&&geometry.Right-geometry.Left==dockWindow.Width&&geometry.Bottom-geometry.Top==dockWindow.Height)
       {moving=false;endingMove=false;overlayTimer.Interval=250;lastOcr=DateTime.MinValue;}
      }
      else
       dockHwnd=IntPtr.Zero;
     // Position-only replies carry no trusted text, so the current session is left unchanged.
     if(!positionOnly){Dictionary<string,object> session=ResolveCurrent(sessionData,result.Text);
      if(session==null)ClearCurrent();else ShowCurrent(session);}
     PositionFast(foreground);
    });}catch(InvalidOperationException){}
   });
  }
 }
}
