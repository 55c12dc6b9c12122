/*
 * A borderless, always-on-top form shows one line of quota text and can optionally be dragged,
 * raising PositionCommitted once when a drag ends. ApplyTypography rebuilds the label font from a
 * points-and-dpi description and rescales the form height, and each text or font change recomputes
 * RequiredWidth. OverlayQuotaState keeps the newest quota window plus a failure flag, so later
 * failed updates keep showing the old percentage with a different prefix and tooltip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
namespace PearlMonitor {
 internal sealed class OverlayWindow : Form {
  internal event Action PositionCommitted;
  /// <summary>
  /// UseMnemonic is off so an '&amp;' in the quota text is drawn literally instead of marking an
  /// access key.
  /// </summary>
  readonly Label label=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,UseMnemonic=false}; readonly ToolTip tip=new ToolTip();
  bool draggable; Point grab; string family="Segoe UI"; double pixelSize=12; int dpi=96; bool bold;
  internal OverlayWindow(){
   FormBorderStyle=FormBorderStyle.None;ShowInTaskbar=false;TopMost=true;StartPosition=FormStartPosition.Manual;Size=new Size(300,28);
   // The font is sized in pixels, so ApplyTypography does the points-to-pixels conversion itself.
   label.Font=new Font(family,(float)pixelSize,FontStyle.Regular,GraphicsUnit.Pixel);Controls.Add(label);SetTheme(Color.FromArgb(48,48,48));
   // grab is the cursor offset inside the label, which fills the whole borderless form, so it
   // equals the offset inside the window.
   label.MouseDown+=(s,e)=>{if(draggable&&e.Button==MouseButtons.Left){Dragging=true;grab=e.Location;}};
   // Subtracting the grab offset from the screen cursor keeps the grabbed point under the pointer
   // while moving.
   label.MouseMove+=delegate{if(Dragging)Location=new Point(MousePosition.X-grab.X,MousePosition.Y-grab.Y);};
   // Both release and loss of mouse capture end a drag; EndDrag's guard makes PositionCommitted
   // fire only once.
   label.MouseUp+=delegate{EndDrag();};label.MouseCaptureChanged+=delegate{EndDrag();};
  }
  /// <summary>
  /// The extended style bits are recomputed whenever styles are applied; the 0x20 bit is added only
  /// while not draggable.
  /// </summary>
  protected override CreateParams CreateParams{get{var p=base.CreateParams;p.ExStyle|=0x08000000|0x80;if(!draggable)p.ExStyle|=0x20;return p;}}
  protected override bool ShowWithoutActivation{get{return true;}}
  /// <summary>
  /// UpdateStyles re-reads CreateParams so the conditional style bit follows the new value; before
  /// a handle exists, creation will read it anyway.
  /// </summary>
  internal bool Draggable{get{return draggable;}set{if(draggable==value)return;draggable=value;if(IsHandleCreated)UpdateStyles();}}
  internal bool Dragging{get;private set;}
  internal string DisplayText{get;private set;}
  internal int RequiredWidth{get;private set;}
  /// <summary>
  /// Returns a new dictionary on each read; its keys (pixelSize, bold) differ from the points and
  /// weight keys ApplyTypography reads.
  /// </summary>
  internal object Typography{get{return new Dictionary<string,object>{{"family",family},{"pixelSize",pixelSize},{"dpi",dpi},{"bold",bold}};}}
  void EndDrag(){if(!Dragging)return;Dragging=false;if(PositionCommitted!=null)PositionCommitted();}
  /// <summary>
  /// Padding grows with dpi: 96 dpi adds 16 px, 144 dpi adds 24 px.
  /// </summary>
  void Measure(){RequiredWidth=TextRenderer.MeasureText(DisplayText??"",label.Font).Width+dpi/6;}
  internal void SetText(string text){label.Text=DisplayText=text;Measure();}
  /// <summary>
  /// AccessibleDescription also stores the current tooltip, so an identical text skips the tooltip
  /// update.
  /// </summary>
  internal void SetQuotaToolTip(string text){if(label.AccessibleDescription==text)return;label.AccessibleDescription=text;tip.SetToolTip(label,text);}
  /// <summary>
  /// The weights sum to 1000, so 128000 is a brightness of 128; the default 48,48,48 gives 48000
  /// and white text.
  /// </summary>
  internal void SetTheme(Color color){BackColor=color;ForeColor=color.R*299+color.G*587+color.B*114>128000?Color.FromArgb(28,28,28):Color.White;}
  internal void ApplyTypography(Dictionary<string,object> font){
   // Pixels are points times dpi over 72, so 9 pt at 96 dpi gives 12 px; a zero dpi or points
   // yields 0 and is rejected next.
   int d=Convert.ToInt32(Data.Get(font,"dpi"),CultureInfo.InvariantCulture);double px=Convert.ToDouble(Data.Get(font,"points"),CultureInfo.InvariantCulture)*d/72;
   if(double.IsNaN(px)||double.IsInfinity(px)||px<=0)return;
   string f=Data.S(font,"family");bool b=Data.N(font,"weight")>=600;
   // A new font is built only on change, and the old one is disposed after the label has switched
   // to the new one.
   if(f!=family||px!=pixelSize||b!=bold){family=f;pixelSize=px;bold=b;var old=label.Font;label.Font=new Font(f,(float)px,b?FontStyle.Bold:FontStyle.Regular,GraphicsUnit.Pixel);old.Dispose();}
   // Height scales from 28 px at a 12 px font, so an 18 px font gives 42.
   dpi=d;Height=(int)Math.Round(28*px/12);Measure();
  }
  /// <summary>
  /// The tooltip is not a child control, so it is disposed here.
  /// </summary>
  protected override void Dispose(bool disposing){if(disposing)tip.Dispose();base.Dispose(disposing);}
 }
 /// <summary>
 /// Holds the window being shown and whether the latest update failed, so stale values stay visible
 /// but marked.
 /// </summary>
 internal sealed class OverlayQuotaState {
  QuotaWindow shown; bool failed;
  internal double? Remaining{get;private set;}
  internal DateTime? ObservedAt{get;private set;}
  internal void Update(Dictionary<string,object> quota,string error,bool partial){
   // A missing quota counts as a failure unless it is partial with no error; the previous values
   // are kept either way.
   if(quota==null){if(!partial||!string.IsNullOrEmpty(error))failed=true;return;}
   DateTime t;bool has=DateTime.TryParse(Data.S(quota,"observedAt"),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out t);
   // An update with a readable time older than the stored one is dropped; updates without a time,
   // or before any stored time, are accepted.
   if(has&&ObservedAt.HasValue&&t.ToUniversalTime()<ObservedAt.Value)return;
   // Only the first window from Parse is shown; a successful update clears the failure flag.
   var l=QuotaWindow.Parse(quota);shown=l.Count>0?l[0]:null;Remaining=shown==null?(double?)null:shown.Remaining;ObservedAt=has?t.ToUniversalTime():(DateTime?)null;failed=false;
  }
  internal void Clear(){shown=null;failed=false;Remaining=null;ObservedAt=null;}
  /// <summary>
  /// Format 0.# gives at most one decimal: 57.5 shows as 57.5 and 93.0 as 93.
  /// </summary>
  internal string Text(DateTime utcNow){return Remaining.HasValue?(failed?"上次 ":"剩余 ")+Remaining.Value.ToString("0.#",CultureInfo.InvariantCulture)+"%":"额度 —";}
  internal string ToolTip(DateTime utcNow){
   // Without a window it tells apart a failure, data that arrived without a window, and no data
   // yet.
   if(shown==null)return failed?"额度暂不可用":ObservedAt.HasValue?"账户未返回额度窗口":"等待额度数据";
   return shown.Period+"订阅额度 · "+Text(utcNow)+"\n重置 "+shown.FullReset+"\n更新于 "+(ObservedAt.HasValue?ObservedAt.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"):"时间未知")+(failed?"\n更新失败，显示上次数据":"");
  }
 }
}
