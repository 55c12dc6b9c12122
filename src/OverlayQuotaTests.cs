/*
 * Runs OverlayQuotaState through a sequence of updates on one instance, so each check depends on
 * the state the previous steps left. Each step reports a pass flag and a description through
 * check. W builds a window with a fixed reset time, and Q builds a single "codex" bucket whose
 * observedAt second orders the readings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
namespace PearlMonitor {
 internal static class OverlayQuotaTests {
  static Dictionary<string,object> W(double used,int mins){return new Dictionary<string,object>{{"usedPercent",used},{"windowDurationMins",mins},{"resetsAt",1800000000}};}
  static Dictionary<string,object> Q(int second,params object[] windows){return new Dictionary<string,object>{{"source","test"},{"observedAt",new DateTime(2026,1,1,0,0,second,DateTimeKind.Utc).ToString("o",CultureInfo.InvariantCulture)},
   {"buckets",new object[]{new Dictionary<string,object>{{"id","codex"},{"label","Codex"},{"windows",windows}}}}};}
  internal static void Run(Action<bool,string> check){
   var s=new OverlayQuotaState();DateTime now=DateTime.UtcNow;
   // The 10080-minute window at 4.5% used gives the 95.5% remaining that Text must show.
   s.Update(Q(10,W(20,300),W(4.5,10080)),"",false);
   check(s.Text(now)=="剩余 95.5%"&&s.ToolTip(now).Contains("7 天订阅额度")&&s.ToolTip(now).Contains("95.5%"),"overlay quota shows and names the seven-day window's remaining share");
   s.Update(null,"",true);
   check(s.Text(now)=="剩余 95.5%","account-only partial result leaves overlay quota unchanged");
   s.Update(null,"raw server error",true);
   check(s.Text(now)=="上次 95.5%"&&!s.ToolTip(now).Contains("raw server"),"quota failure after success marks the last share without raw error text");
   // Observed at second 9, earlier than the held second-10 reading, so its 50% must not replace
   // it.
   s.Update(Q(9,W(50,10080)),"",false);
   check(s.Text(now)=="上次 95.5%","quota reading older than the held one is ignored");
   s.Update(Q(11),"",false);
   check(s.Text(now)=="额度 —","successful empty quota shows no share");
   // After Clear there is no previous share left for the error to mark as last.
   s.Clear();s.Update(null,"raw server error",false);
   check(s.Text(now)=="额度 —","quota failure after clear cannot revive the previous share");
   // Second 1 is older than every earlier reading, yet it is taken because Clear dropped the held
   // time; 40% used leaves 60%.
   s.Update(Q(1,W(40,10080)),"",false);
   check(s.Text(now)=="剩余 60%","first quota reading after clear is taken whatever its time");
  }
 }
}
