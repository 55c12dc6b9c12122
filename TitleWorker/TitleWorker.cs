// TitleWorker: answers each "HWND"/"PHWND" line on stdin with one JSON line naming the Codex window's open chat, its composer dock strip and its font.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
namespace PearlMonitor {
 static class TitleWorker {
  /// <summary>
  /// NativeRect and NativePoint mirror the Win32 RECT and POINT layouts, so sequential layout keeps
  /// the field order the user32 calls fill in.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] struct NativeRect { public int Left, Top, Right, Bottom; } [StructLayout(LayoutKind.Sequential)] struct NativePoint { public int X, Y; }
  [DllImport("user32.dll")] static extern bool SetProcessDPIAware(); [DllImport("user32.dll")] static extern uint GetDpiForWindow(IntPtr hwnd);
  [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd,out NativeRect rect); [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr hwnd,out NativeRect rect); [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr hwnd,ref NativePoint point);
  [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hwnd); [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hwnd,IntPtr dc); [DllImport("gdi32.dll")] static extern uint GetPixel(IntPtr dc,int x,int y);
  /// <summary>
  /// Composer stores its last search here and reads it back only on position-only requests, so a
  /// full request always searches again.
  /// </summary>
  static IntPtr cachedHwnd; static AutomationElement cachedEdit;
  static void Main(){
   // SetProcessDPIAware runs before any measuring, so window rectangles and GetPixel coordinates
   // are physical pixels like UI Automation's bounding rectangles.
   SetProcessDPIAware();var json=new JavaScriptSerializer();var output=new StreamWriter(Console.OpenStandardOutput(),new UTF8Encoding(false)){AutoFlush=true};string line;
   // Any failure, such as a malformed line or a vanished window, still yields "{}", so every
   // request line gets exactly one answer line.
   while((line=Console.ReadLine())!=null){string answer;try{answer=json.Serialize(Read(line.Trim()));}catch{answer="{}";}output.WriteLine(answer);}
  }
  static Dictionary<string,object> Read(string request){
   // A leading "P" marks a position-only request, and the rest is the handle in decimal: "P132456"
   // reads handle 132456 with positionOnly true.
   bool positionOnly=request.StartsWith("P");IntPtr hwnd=new IntPtr(long.Parse(positionOnly?request.Substring(1):request));
   AutomationElement window=AutomationElement.FromHandle(hwnd);var result=new Dictionary<string,object>();
   // The window title comes first, then each selected item's name followed by the names of all
   // text elements inside it.
   if(!positionOnly){var lines=new List<string>{window.Current.Name};var text=new PropertyCondition(AutomationElement.ControlTypeProperty,ControlType.Text);
    foreach(AutomationElement item in window.FindAll(TreeScope.Descendants,new PropertyCondition(SelectionItemPattern.IsSelectedProperty,true))){
     lines.Add(item.Current.Name);foreach(AutomationElement part in item.FindAll(TreeScope.Descendants,text))lines.Add(part.Current.Name);}
    result["lines"]=lines;}
   // corner becomes the client area's bottom-right in screen coordinates, the lower edge of the
   // strip below the composer.
   NativeRect frame,client;GetWindowRect(hwnd,out frame);GetClientRect(hwnd,out client);var corner=new NativePoint{X=client.Right,Y=client.Bottom};ClientToScreen(hwnd,ref corner);
   AutomationElement composer=Composer(window,hwnd,positionOnly);
   if(composer!=null){
    Rect box=composer.Current.BoundingRectangle;double widest=box.Width*1.25;var walker=TreeWalker.ControlViewWalker;
    // Climbs control-view ancestors while each is non-empty, at most 1.25 times the composer's
    // width and at most half the frame's height. The first failing ancestor stops the climb, so a
    // 600-wide edit accepts parents up to 750 wide.
    for(AutomationElement parent=walker.GetParent(composer);parent!=null;parent=walker.GetParent(parent)){Rect r=parent.Current.BoundingRectangle;if(r.IsEmpty||r.Width>widest||r.Height>(frame.Bottom-frame.Top)/2)break;box=r;}
    int left=(int)Math.Round(box.Left),top=(int)Math.Round(box.Top),right=(int)Math.Round(box.Right),bottom=(int)Math.Round(box.Bottom);
    // GetPixel returns a COLORREF, 0x00BBGGRR, so the low byte is red. The sample is taken two
    // pixels inside the left edge, halfway between the box bottom and the client bottom.
    IntPtr dc=GetDC(IntPtr.Zero);uint color=GetPixel(dc,left+2,(bottom+corner.Y)/2);ReleaseDC(IntPtr.Zero,dc);
    // The order is box left, top, right, bottom; frame left, top, right, bottom; the strip below
    // the box (left, box bottom, right, client bottom); then red, green, blue.
    result["dock"]=new[]{left,top,right,bottom,frame.Left,frame.Top,frame.Right,frame.Bottom,left,bottom,right,corner.Y,(int)(color&255),(int)(color>>8&255),(int)(color>>16&255)};}
   // These defaults stand unless the text pattern reports all three attributes with the expected
   // types; a mixed or unsupported value fails the type checks.
   string family="Segoe UI",source="default";double points=9;int weight=400;object pattern;
   if(composer!=null&&composer.TryGetCurrentPattern(TextPattern.Pattern,out pattern)){var range=((TextPattern)pattern).DocumentRange;
    object name=range.GetAttributeValue(TextPattern.FontNameAttribute),size=range.GetAttributeValue(TextPattern.FontSizeAttribute),heavy=range.GetAttributeValue(TextPattern.FontWeightAttribute);
    if(name is string&&size is double&&heavy is int){family=(string)name;points=(double)size;weight=(int)heavy;source="uia-textpattern";}}
   result["font"]=new Dictionary<string,object>{{"family",family},{"points",points},{"dpi",(int)GetDpiForWindow(hwnd)},{"weight",weight},{"source",source}};
   return result;
  }
  static AutomationElement Composer(AutomationElement window,IntPtr hwnd,bool positionOnly){
   // On a position-only request for the same window, the cached edit is reused while its rectangle
   // is non-empty; an exception from a stale element falls through to a fresh search.
   if(positionOnly&&hwnd==cachedHwnd&&cachedEdit!=null)try{if(!cachedEdit.Current.BoundingRectangle.IsEmpty)return cachedEdit;}catch{}
   // Keeps the on-screen edit with the lowest bottom edge; a tie keeps the earlier one, since the
   // test is strictly greater. The result, even null, replaces the cache.
   AutomationElement found=null;double lowest=double.MinValue;
   foreach(AutomationElement edit in window.FindAll(TreeScope.Descendants,new AndCondition(new PropertyCondition(AutomationElement.ControlTypeProperty,ControlType.Edit),new PropertyCondition(AutomationElement.IsOffscreenProperty,false)))){
    Rect r=edit.Current.BoundingRectangle;if(!r.IsEmpty&&r.Bottom>lowest){found=edit;lowest=r.Bottom;}}
   cachedHwnd=hwnd;cachedEdit=found;return found;
  }
 }
}
