/*
 * Picks a run mode from the command-line arguments: a self-test, a one-shot scan saved as JSON, or
 * signalling a running instance to capture or quit. Otherwise a per-session named mutex allows one
 * instance. A later launch asks the running one to show its window and then exits. The first
 * instance runs the WPF app, and a background thread turns named show and quit events into
 * controller calls on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Threading;
namespace PearlMonitor {
internal static class Entry {
 [DllImport("user32.dll")]
 private static extern bool AllowSetForegroundWindow(uint pid);
 [STAThread]
 private static int Main(string[] args){
  try{
   if(args.Contains("--self-test")) return SelfTests.Run();
   // Needs exactly three values after the flag: two scanner arguments, then the output path,
   // written as UTF-8 without a BOM.
   if(args.Length==4 && args[0]=="--scan-json"){
    Dictionary<string,object> r=new LocalScanner(args[1],args[2]).Scan();
    File.WriteAllText(args[3],new JavaScriptSerializer{MaxJsonLength=Int32.MaxValue}.Serialize(r),new UTF8Encoding(false));return 0;
   }
   // OpenExisting throws when no running instance created the event, giving exit code 2.
   if(args.Contains("--capture")||args.Contains("--quit")){try{using(EventWaitHandle h=EventWaitHandle.OpenExisting(args.Contains("--quit")?"Local\\CodexUsageMonitorPearlQuit":"Local\\CodexUsageMonitorPearlCapture")) h.Set();return 0;}catch{return 2;}}
   bool created;
   using(Mutex mutex=new Mutex(true,"Local\\CodexUsageMonitorPearl",out created)){
    if(!created){
     // Lets the running process take the foreground when it handles show; errors are ignored.
     try{foreach(Process p in Process.GetProcessesByName("CodexMonitorPearl")){AllowSetForegroundWindow((uint)p.Id);p.Dispose();}using(EventWaitHandle h=EventWaitHandle.OpenExisting("Local\\CodexUsageMonitorPearlShow")) h.Set();}catch{}
     return 0;
    }
    using(EventWaitHandle signal=new EventWaitHandle(false,EventResetMode.AutoReset,"Local\\CodexUsageMonitorPearlShow")){
    Application app=new Application{ShutdownMode=ShutdownMode.OnExplicitShutdown};
    bool firstLaunch=!File.Exists(Path.Combine(Data.DataDir,"initialized"));
    Data.ImportPreferences();
    MainController controller=new MainController(false,firstLaunch);
    DiagnosticListener diagnosticListener=new DiagnosticListener(controller);
    using(EventWaitHandle quit=new EventWaitHandle(false,EventResetMode.AutoReset,"Local\\CodexUsageMonitorPearlQuit")){
    bool stop=false;
    // WaitAny returns 1 for quit, so any other wake shows the window; stop is checked first so the
    // shutdown wake-up does nothing.
    Thread listener=new Thread(()=>{try{while(true){int command=WaitHandle.WaitAny(new WaitHandle[]{signal,quit});if(stop)return;app.Dispatcher.BeginInvoke(new Action(()=>{if(command==1)controller.Quit();else controller.Show();}));}}catch{}}){IsBackground=true};
    listener.Start();
    app.DispatcherUnhandledException+=(s,e)=>{Log(e.Exception);e.Handled=true;controller.SetStatus("遇到错误，已记录到新版运行日志。请刷新重试。");};
    // Setting signal after stop releases the waiting listener, which is joined for up to one
    // second.
    controller.Window.Show();app.Run();stop=true;signal.Set();listener.Join(1000);diagnosticListener.Dispose();controller.Dispose();
    }
    }
    return 0;
   }
  }catch(Exception e){Log(e);MessageBox.Show("新版启动失败："+e.Message,"Codex 用量监控 · 浅色新版");return 1;}
 }
 internal static void Log(Exception e){try{Directory.CreateDirectory(Data.DataDir);File.AppendAllText(Path.Combine(Data.DataDir,"errors.log"),DateTime.Now.ToString("s")+" "+e+Environment.NewLine,Encoding.UTF8);}catch{}}
}
}
