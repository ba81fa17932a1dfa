/*
 * Turns the scanning engine's terminal output into progress figures. EngineProgressScreen replays
 * the raw text, including ANSI cursor and erase sequences, onto a fixed 80×32 character grid.
 * Reading then searches that grid for a "Pass N - Reading sector D / T," line and builds a
 * ScanWork from it. ScanProgressTracker takes each ScanWork with a timestamp, keeps a window of
 * recent samples and restarts it when the pass or total changes. View derives a capped percentage,
 * a stale flag and a time-left estimate, which ScanProgressView formats for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace AlleZa {
  /// <summary>
  /// An immutable snapshot of one unit of work. Key identifies the pass, and a Total of 0 means the
  /// amount of progress is unknown.
  /// </summary>
  public sealed class ScanWork {
    public readonly string Key, Label;
    public readonly double Done, Total;
    public ScanWork(string key, string label, double done = 0, double total = 0) { Key = key; Label = label; Done = done; Total = total; }
  }
  public sealed class ScanProgressView {
    public double? Percent, SecondsLeft;
    public string Label;
    public double ElapsedSeconds;
    public bool Stale;
    public string PercentLabel { get { return Percent == null ? "WORKING" : Percent.Value.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + "% OF PASS"; } }
    /// <summary>
    /// Uses the largest unit that fits: 90000 gives "1.0 days", 3725 gives "1h 2m" and 125 gives
    /// "2m 5s". Anything under a minute is rounded up, with "1s" as the minimum.
    /// </summary>
    static string Duration(double seconds) { if (seconds >= 86400) return (seconds/86400).ToString("F1") + " days"; if (seconds >= 3600) return (int)(seconds/3600) + "h " + (int)(seconds%3600/60) + "m"; if (seconds >= 60) return (int)(seconds/60) + "m " + (int)(seconds%60) + "s"; return Math.Max(1,(int)Math.Ceiling(seconds)) + "s"; }
    /// <summary>
    /// A time estimate takes priority, then the stale notice, then the unavailable text.
    /// </summary>
    public string Detail { get { return Duration(ElapsedSeconds) + " elapsed · " + (SecondsLeft != null ? "About " + Duration(SecondsLeft.Value) + " left in this pass" : Stale ? "Waiting for progress · time estimate paused" : "Time left: calculating / unavailable for this step") + ". Further passes or reconstruction may follow."; } }
  }
  /// <summary>
  /// Update and View must get times in seconds from the same clock, because the thresholds are 3,
  /// 10 and 60 seconds.
  /// </summary>
  public sealed class ScanProgressTracker {
    sealed class Sample { public double Time, Done; public Sample(double t,double d){Time=t;Done=d;} }
    readonly List<Sample> samples = new List<Sample>();
    ScanWork work = new ScanWork("start", "Preparing scan");
    double lastAdvance, started; bool begun;
    public void Update(ScanWork next, double now) {
      if (!begun) { begun = true; started = now; }
      // Work that cannot give a valid fraction is replaced by an unknown-progress item with the
      // same key and label. This covers a zero, NaN or infinite total, and a Done outside
      // 0..Total.
      if (!(next.Total > 0 && next.Done >= 0 && next.Done <= next.Total && !double.IsInfinity(next.Total) && !double.IsNaN(next.Done))) next = new ScanWork(next.Key, next.Label, 0, 0);
      // A new pass, a changed total or backwards progress makes earlier samples useless for a
      // rate, so they are dropped.
      if (next.Key != work.Key || next.Total != work.Total || next.Done < work.Done) { samples.Clear(); lastAdvance = now; }
      // A sample is added only when Done moves, and lastAdvance records that moment for the stale
      // check. Old samples are then trimmed while the second one is over 60 s old, keeping at
      // least two, so the rate spans roughly the last minute.
      if (samples.Count == 0 || next.Done != work.Done) { samples.Add(new Sample(now,next.Done)); lastAdvance = now; }
      while (samples.Count > 2 && now - samples[1].Time > 60) samples.RemoveAt(0);
      work = next;
    }
    public ScanProgressView View(double now) {
      // Stale means a step with a known total has not advanced for more than 10 s, and it
      // suppresses the estimate.
      var v = new ScanProgressView { Label = work.Label, ElapsedSeconds = begun ? Math.Max(0, now - started) : 0, Stale = work.Total > 0 && now - lastAdvance > 10 };
      if (work.Total <= 0) return v;
      // Capped at 99.9 so the label never reads 100%.
      v.Percent = Math.Min(99.9, Math.Max(0, 100.0 * work.Done / work.Total));
      if (!v.Stale && samples.Count >= 2) { var first = samples[0]; var last = samples[samples.Count - 1]; double dt = last.Time - first.Time, dd = last.Done - first.Done;
        // The estimate projects the window's rate forward. With a first sample at 0 s and 100
        // done, a last at 10 s and 300 done, and a total of 1000, remaining is 700 × 10 / 200 = 35
        // s. It needs a span of at least 3 s and positive progress.
        if (dt >= 3 && dd > 0) { double remaining = (work.Total - work.Done) * dt / dd; if (!double.IsInfinity(remaining) && !double.IsNaN(remaining) && remaining >= 0) v.SecondsLeft = remaining; } }
      return v;
    }
  }
  public sealed class EngineProgressScreen {
    const int Width = 80, Height = 32;
    /// <summary>
    /// state is 0 for plain text, 1 after ESC, 2 inside a CSI sequence, 3 inside an OSC string, 4
    /// after ESC inside OSC, and 5 when one charset byte must be skipped.
    /// </summary>
    int x, y, savedX, savedY, state;
    readonly char[,] cells = new char[Height, Width];
    readonly StringBuilder sequence = new StringBuilder();
    public EngineProgressScreen() { Clear(); }
    void Clear() { for (int r=0;r<Height;r++) for (int c=0;c<Width;c++) cells[r,c]=' '; }
    static int Bound(int n, int max) { return Math.Max(0, Math.Min(max,n)); }
    /// <summary>
    /// Reads parameter i as an integer clamped to 0..4096, or returns fallback when it is missing
    /// or empty.
    /// </summary>
    int Value(string[] p, int i, int fallback) { int n; return i < p.Length && int.TryParse(p[i], out n) ? Bound(n,4096) : fallback; }
    void Csi(char end) {
      // The private-mode markers ? and > are stripped, so ESC[?25l reads as parameter 25 with
      // final l, which no case acts on.
      string body = sequence.ToString().TrimStart('?','>');
      var p = body.Split(';');
      // A zero count means one for the movement, erase-character and insert/delete commands.
      int n = Value(p,0,1); if (n == 0 && "ABCDGdfHEF@PX".Contains(end)) n = 1;
      switch (end) {
        case 'A': y = Bound(y-n,Height-1); break; case 'B': y = Bound(y+n,Height-1); break; case 'C': x = Bound(x+n,Width-1); break; case 'D': x = Bound(x-n,Width-1); break;
        case 'E': y = Bound(y+n,Height-1); x=0; break; case 'F': y = Bound(y-n,Height-1); x=0; break; case 'G': case '`': x = Bound(n-1,Width-1); break;
        // H and f take a one-based row;column, converted to zero-based and clamped, so ESC[5;10H
        // moves the cursor to row 4, column 9.
        case 'H': case 'f': y=Bound(n-1,Height-1); x=Bound(Value(p,1,1)-1,Width-1); break; case 'd': y = Bound(n-1,Height-1); break;
        // Mode 0 erases from the cursor to the end, 1 from the start up to and including the
        // cursor, and 2 or 3 the whole grid.
        case 'J': { int m=Value(p,0,0); if(m==2||m==3)Clear(); else for(int r=0;r<Height;r++)for(int c=0;c<Width;c++) if(m==0?(r>y||(r==y&&c>=x)):(r<y||(r==y&&c<=x))) cells[r,c]=' '; break; }
        case 'K': { int m=Value(p,0,0); for(int c=0;c<Width;c++) if(m==2||(m==0&&c>=x)||(m==1&&c<=x)) cells[y,c]=' '; break; }
        case 'X': for(int c=x;c<Math.Min(Width,x+n);c++) cells[y,c]=' '; break;
        // @ shifts the rest of the line right by n and fills the gap with blanks, and P shifts it
        // left. Characters pushed past the last column are lost.
        case '@': for(int c=Width-1;c>=x;c--) cells[y,c]=c-n>=x?cells[y,c-n]:' '; break;
        case 'P': for(int c=x;c<Width;c++) cells[y,c]=c+n<Width?cells[y,c+n]:' '; break;
        case 's': savedX=x; savedY=y; break; case 'u': x=savedX; y=savedY; break;
      }
    }
    public void Feed(string text) {
      foreach (char ch in text) {
        if (state == 1) { state=0; if(ch=='['){sequence.Clear();state=2;} else if(ch==']')state=3; else if(ch=='('||ch==')')state=5; else if(ch=='7'){savedX=x;savedY=y;} else if(ch=='8'){x=savedX;y=savedY;} continue; }
        // A byte from @ to ~ ends a CSI sequence. A parameter string longer than 64 characters
        // abandons the sequence and returns to plain text.
        if (state == 2) { if (ch >= '@' && ch <= '~') { Csi(ch); state=0; } else if (sequence.Length < 64) sequence.Append(ch); else state=0; continue; }
        // OSC strings end at BEL or at ESC \, and their content is discarded.
        if (state == 3) { if (ch == '\a') state=0; else if (ch == 27) state=4; continue; }
        if (state == 4) { state = ch=='\\' ? 0 : 3; continue; }
        if (state == 5) { state=0; continue; }
        // The grid never scrolls: a line feed on the last row keeps the cursor there, so later
        // lines overwrite it. Tabs move to the next multiple of 8, clamped to the last column, and
        // a printable character at column 80 wraps to the next line first.
        if (ch == 27) state=1; else if (ch=='\r') x=0; else if (ch=='\n') { y=Bound(y+1,Height-1); x=0; } else if (ch=='\b') x=Math.Max(0,x-1); else if (ch=='\t') x=Bound((x/8+1)*8,Width-1);
        else if (ch >= ' ') { if (x>=Width){x=0;y=Bound(y+1,Height-1);} cells[y,x++]=ch; }
      }
    }
    /// <summary>
    /// Renders the grid as text and matches the first line that starts with the pass pattern. "Pass
    /// 2 - Reading sector 500 / 2000," gives key engine-2, Done 500 and Total 2000. Null is
    /// returned when no line matches or the numbers are inconsistent.
    /// </summary>
    public ScanWork Reading() {
      var screen = new StringBuilder(); for (int r=0;r<Height;r++){for(int c=0;c<Width;c++)screen.Append(cells[r,c]);screen.Append('\n');}
      var m = Regex.Match(screen.ToString(), @"^Pass\s+(\d+)\s*-\s*Reading sector\s+(\d+)\s*/\s*(\d+),", RegexOptions.Multiline);
      int pass; long done, total;
      return m.Success && int.TryParse(m.Groups[1].Value,out pass) && long.TryParse(m.Groups[2].Value,out done) && long.TryParse(m.Groups[3].Value,out total) && done >= 0 && total > 0 && done <= total
        ? new ScanWork("engine-"+pass,"Content search · pass "+pass,done,total) : null;
    }
  }
}
