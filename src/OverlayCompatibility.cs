/*
 * Stateless helper checks for the overlay. They decide whether a window belongs to the targeted
 * desktop app, compare file paths, keep a point inside an area, and decide whether an asynchronous
 * result still applies. Callers pass every input, so each check depends only on its arguments.
 */
using System;
using System.Drawing;
using System.IO;

namespace PearlMonitor {
 static class OverlayCompatibility {
  /// <summary>
  /// Console and terminal host classes are rejected first. A configured executable then decides on
  /// its own and needs a Chrome_WidgetWin_ class. Otherwise the process-name and install-path
  /// checks below apply, and only the packaged-folder check ignores the window class.
  /// </summary>
  internal static bool IsDesktopWindow(string processName,string executable,string windowClass,string configuredExecutable){
   if(String.IsNullOrWhiteSpace(executable)||String.IsNullOrWhiteSpace(windowClass))return false;
   if(windowClass.Equals("ConsoleWindowClass",StringComparison.OrdinalIgnoreCase)||windowClass.Equals("CASCADIA_HOSTING_WINDOW_CLASS",StringComparison.OrdinalIgnoreCase))return false;
   bool desktop=windowClass.StartsWith("Chrome_WidgetWin_",StringComparison.OrdinalIgnoreCase);
   if(!String.IsNullOrWhiteSpace(configuredExecutable)&&SamePath(executable,configuredExecutable))return desktop;
   if(String.Equals(processName,"ChatGPT",StringComparison.OrdinalIgnoreCase)
      &&executable.IndexOf("OpenAI.Codex_",StringComparison.OrdinalIgnoreCase)>=0)return true;
   if(desktop&&String.Equals(processName,"Codex",StringComparison.OrdinalIgnoreCase))return true;
   return desktop&&String.Equals(processName,"ChatGPT",StringComparison.OrdinalIgnoreCase)
      &&executable.Replace('/','\\').IndexOf("\\OpenAI\\Codex\\",StringComparison.OrdinalIgnoreCase)>=0;
  }
  /// <summary>
  /// Both paths are expanded to absolute form and stripped of trailing separators, so "C:\a\" and
  /// "c:\a" compare equal. Any exception from a malformed path yields false.
  /// </summary>
  internal static bool SamePath(string a,string b){
   try{
    string one=Path.GetFullPath(a).TrimEnd('\\','/');
    string two=Path.GetFullPath(b).TrimEnd('\\','/');
    return String.Equals(one,two,StringComparison.OrdinalIgnoreCase);
   }catch{return false;}
  }
  internal static Point ClampLocation(Point point,Size size,Rectangle area){
   // The last allowed left edge is the area's right minus the width (at least 1), but never left
   // of the area. For example, an area spanning 0..100 with width 30 and X 90 clamps X to 70.
   int right=Math.Max(area.Left,area.Right-Math.Max(1,size.Width));
   int bottom=Math.Max(area.Top,area.Bottom-Math.Max(1,size.Height));
   return new Point(Math.Max(area.Left,Math.Min(right,point.X)),Math.Max(area.Top,Math.Min(bottom,point.Y)));
  }
  /// <summary>
  /// A result counts only if nothing changed since the request: same generation, same non-zero
  /// host, and that host is still in the foreground, while the overlay is enabled, not suppressed
  /// and not disposed.
  /// </summary>
  internal static bool AcceptResult(int requestedGeneration,int currentGeneration,IntPtr requestedHost,IntPtr currentHost,IntPtr foreground,bool enabled,bool suppressed,bool disposed){
   return enabled&&!suppressed&&!disposed&&requestedGeneration==currentGeneration&&requestedHost!=IntPtr.Zero&&requestedHost==currentHost&&requestedHost==foreground;
  }
 }
}
