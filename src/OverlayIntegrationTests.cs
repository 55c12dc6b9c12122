/*
 * Drives one integration pass of the overlay through the main controller and reports each
 * expectation to a caller-supplied check callback as a pass flag and a description. A temporary
 * overlay controller, marked as suppressed by another monitor, replaces the controller's own
 * overlay for the duration. Account quota snapshots are fed through AcceptBilling while the main
 * window is hidden, and the checks expect them to reach the overlay text without a main page
 * render. The pass then exercises chat session metrics, quota failures, source resets and
 * typography at several DPI values. A finally block restores the original overlay, disposes the
 * temporary one and returns the main window to its earlier visibility.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.MemoryMappedFiles;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Resources;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Forms=System.Windows.Forms;

namespace PearlMonitor {
 internal static class OverlayIntegrationTests {
  /// <summary>
  /// Builds a quota payload with one "codex" bucket holding one weekly window; 10080 minutes is 7 ×
  /// 24 × 60, and resetsAt is Unix seconds for observed plus seven days.
  /// </summary>
  static Dictionary<string,object> Quota(double used,DateTime observed){
   double reset=(observed.AddDays(7)-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds;
   return new Dictionary<string,object>{
    {"observedAt",observed.ToString("o",CultureInfo.InvariantCulture)},
    {"buckets",new object[]{new Dictionary<string,object>{
     {"id","codex"},{"label","Codex"},{"windows",new object[]{new Dictionary<string,object>{
      {"usedPercent",used},{"windowDurationMins",10080},{"resetsAt",reset}}}}}}}
   };
  }
  /// <summary>
  /// Builds a typography fixture; only points and dpi vary between calls, so size changes come from
  /// these two values.
  /// </summary>
  static Dictionary<string,object> Font(double points,int dpi){
   return new Dictionary<string,object>{
    {"family","Segoe UI"},{"points",points},{"dpi",dpi},{"weight",400},{"source","integration-fixture"}
   };
  }
  /// <summary>
  /// The 0.01 tolerance lets computed pixel sizes such as 9 × 144 / 72 = 18 compare equal despite
  /// floating-point rounding.
  /// </summary>
  static bool Near(double value,double expected){return Math.Abs(value-expected)<0.01;}
  internal static void Run(MainController c,System.Windows.Application app,Action<bool,string> check){
   // Saved state lets the finally block put the controller back exactly as found, even if a check
   // throws.
   OverlayController original=c.Overlay;
   bool mainWasVisible=c.Window.IsVisible;
   OverlayController differingMonitor=null;
   try{
    // The replacement is marked suppressed, and the final diagnostics check expects it neither
    // visible nor running its title worker.
    differingMonitor=new OverlayController();differingMonitor.SuppressedByOtherMonitor=true;c.Overlay=differingMonitor;
    Dictionary<string,object> defaultOverlayFont=Data.Obj(differingMonitor.overlay.Typography);
    check(Near(Convert.ToDouble(defaultOverlayFont["pixelSize"]),12)&&Data.N(defaultOverlayFont,"dpi")==96&&!Convert.ToBoolean(defaultOverlayFont["bold"]),"overlay default font is regular 12 physical pixels at 96 DPI");
    c.Window.Hide();
    c.ClearSourceData();
    int renderedBeforeBilling=c.RenderCount;
    DateTime observed=DateTime.UtcNow;
    // Used percent 4 is expected to show as 96 remaining, which is 100 − 4.
    c.AcceptBilling(new AccountSnapshot{Quota=Quota(4,observed)},true);
    check(!c.CanRender && Data.S(Data.Obj(differingMonitor.GetDiagnostics()),"quotaText")=="剩余 96%","hidden main window immediately forwards successful account quota to overlay");
    // RenderCount unchanged and the quota field still showing a dash confirm that the hidden page
    // was not rebuilt.
    check(c.RenderCount==renderedBeforeBilling && c.C<TextBlock>("QuotaValue").Text=="—","hidden quota update does not rebuild main page just to refresh overlay");
    check(differingMonitor.overlay.DisplayText.Contains("剩余 96%") && differingMonitor.overlay.Controls[0].AccessibleDescription.Contains("7 天订阅额度"),"native overlay label and accessible tooltip expose the subscription quota");
    var ignoredAccountResult=new AccountSnapshot{Account=new Dictionary<string,object>{{"lifetimeTokens",(long)12345},{"observedAt",observed.ToString("o",CultureInfo.InvariantCulture)}}};
    // An account-only snapshot carries no Quota, so the check expects the earlier quota text to
    // remain.
    c.AcceptBilling(ignoredAccountResult,true);
    check(differingMonitor.overlay.DisplayText.Contains("剩余 96%"),"partial account-only result preserves independent overlay quota");
    Dictionary<string,object> integrationSession=new Dictionary<string,object>{
     {"id","overlay-integration-chat"},{"title","悬浮窗合成测试"},
     {"totals",new Dictionary<string,object>{{"input_tokens",(long)1000000},{"cached_input_tokens",(long)989000},{"total_tokens",(long)2000000}}}
    };
    differingMonitor.CurrentId="overlay-integration-chat";
    differingMonitor.SetSessions(new object[]{integrationSession});
    // Cache hit 98.9% is 989000 / 1000000 cached input, and 2,000,000 total tokens is 200 units of
    // 万 (10,000).
    check(differingMonitor.overlay.DisplayText.Contains("剩余 96%") && differingMonitor.overlay.DisplayText.Contains("缓存命中 98.9%") && differingMonitor.overlay.DisplayText.Contains("Token 200 万"),"recognized current-chat metrics and weekly quota remain visible together");
    // The error string is a marker; the check expects it absent from the accessible description
    // while the last percentage stays labelled as stale.
    c.AcceptBilling(new AccountSnapshot{QuotaError="fixture raw server error"},true);
    check(differingMonitor.overlay.DisplayText.Contains("上次 96%") && differingMonitor.overlay.DisplayText.Contains("Token 200 万") && !differingMonitor.overlay.Controls[0].AccessibleDescription.Contains("raw server"),"quota failure preserves chat and marks last quota without leaking raw errors");
    c.AcceptBilling(new AccountSnapshot{Quota=Quota(5.5,observed.AddSeconds(1))},true);
    check(differingMonitor.overlay.DisplayText.Contains("剩余 94.5%") && !differingMonitor.overlay.DisplayText.Contains("上次"),"hidden later quota success immediately recovers from failed refresh");
    // An empty bucket list is a successful result, so only the quota part is expected to reset to
    // a dash.
    c.AcceptBilling(new AccountSnapshot{Quota=new Dictionary<string,object>{{"observedAt",observed.AddSeconds(2).ToString("o",CultureInfo.InvariantCulture)},{"buckets",new object[0]}}},true);
    check(differingMonitor.overlay.DisplayText.StartsWith("额度 —") && differingMonitor.overlay.DisplayText.Contains("Token 200 万"),"successful empty quota clears only quota while preserving recognized chat metrics");
    c.AcceptBilling(new AccountSnapshot{Quota=Quota(4,observed.AddSeconds(3))},true);
    c.ClearSourceData();
    check(differingMonitor.CurrentId==null && differingMonitor.overlay.DisplayText=="额度 —  ·  未检测到当前聊天" && Data.Get(Data.Obj(differingMonitor.GetDiagnostics()),"quotaObservedAt")==null,"source reset clears previous account quota, observation time and current chat together");
    // After a source reset, a failure must not bring back the previous account's percentage.
    c.AcceptBilling(new AccountSnapshot{QuotaError="fixture initial failure"},false);
    check(differingMonitor.overlay.DisplayText.StartsWith("额度 —"),"first failure after switching source cannot revive previous account percentage");
    // This timestamp is earlier than ones accepted before the reset, and the check expects it
    // accepted as the new source's first result.
    c.AcceptBilling(new AccountSnapshot{Quota=Quota(6,observed)},true);
    check(differingMonitor.overlay.DisplayText.StartsWith("剩余 94%"),"new source can accept its first successful quota even with an earlier timestamp");
    OverlayWindow osd=differingMonitor.overlay;
    osd.SetText("剩余 96%  ·  缓存命中 98.9%  ·  Token 6546.28 万");
    // Pixel size follows points × dpi / 72, so 9 pt at 96 DPI is 12 px; heights 28, 42 and 56
    // scale by 1, 1.5 and 2.
    osd.ApplyTypography(Font(9,96));
    int width9Dpi96=osd.RequiredWidth;
    check(Near(Convert.ToDouble(Data.Obj(osd.Typography)["pixelSize"]),12)&&osd.Height==28,"Codex 9-point typography maps to 12 pixels with 28-pixel overlay height at 96 DPI");
    osd.ApplyTypography(Font(9,144));
    int width9Dpi144=osd.RequiredWidth;
    check(Near(Convert.ToDouble(Data.Obj(osd.Typography)["pixelSize"]),18)&&osd.Height==42&&width9Dpi144>width9Dpi96,"150 percent DPI maps font to 18 physical pixels and recomputes overlay width and height");
    osd.ApplyTypography(Font(9,192));
    int width9Dpi192=osd.RequiredWidth;
    check(Near(Convert.ToDouble(Data.Obj(osd.Typography)["pixelSize"]),24)&&osd.Height==56&&width9Dpi192>width9Dpi144,"200 percent DPI maps font to 24 physical pixels and recomputes overlay width and height");
    // NaN points are expected to leave the last usable size and width in place.
    osd.ApplyTypography(Font(double.NaN,192));
    check(osd.RequiredWidth==width9Dpi192&&osd.Height==56&&Near(Convert.ToDouble(Data.Obj(osd.Typography)["pixelSize"]),24),"invalid typography result preserves last usable physical dimensions");
    osd.ApplyTypography(Font(9,96));
    check(osd.RequiredWidth==width9Dpi96&&osd.Height==28,"returning to 96 DPI restores original overlay dimensions without compounded scaling");
    // 6 pt at 144 DPI is again 12 px, yet the expected width is 8 larger than at 96 DPI, so cached
    // width must depend on DPI as well as pixel size.
    osd.ApplyTypography(Font(6,144));
    check(Near(Convert.ToDouble(Data.Obj(osd.Typography)["pixelSize"]),12)&&osd.RequiredWidth==width9Dpi96+8,"DPI padding change invalidates cached width even when physical font size remains unchanged");
    osd.SetText("额度 —");
    int shortAccount=osd.RequiredWidth;
    osd.SetText("剩余 100%  ·  缓存命中 98.9%  ·  Token 6546.28 万");
    check(osd.RequiredWidth>shortAccount,"adding quota and chat text recomputes measured native label width");
    Dictionary<string,object> diagnostics=Data.Obj(differingMonitor.GetDiagnostics());
    check(!Convert.ToBoolean(diagnostics["visible"]) && !Convert.ToBoolean(diagnostics["workerRunning"]),"integration overlay stays suppressed without showing duplicate window or starting title worker");
    // Clearing source data again leaves no fixture quota or chat behind for later checks.
    c.ClearSourceData();
   }finally{
    c.Overlay=original;
    // Disposed only after the original overlay is reassigned, so the controller never holds a
    // disposed overlay.
    if(differingMonitor!=null)differingMonitor.Dispose();
    if(mainWasVisible)c.Window.Show();else c.Window.Hide();
    // An empty delegate at Render priority waits until queued work at that priority has run, so
    // the show or hide takes effect before Run returns.
    app.Dispatcher.Invoke(DispatcherPriority.Render,(Action)delegate{});
   }
  }
 }
}
