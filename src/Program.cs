/*
 * Runs an in-place update of an installed app's resources/ folder and then starts the app again
 * with --skip-update. Main parses the command line and shows UpdateForm, a borderless progress
 * window; once the form is shown, a background thread fetches latest.json from the feed, compares
 * versions, filters the manifest, stops the running app and its helpers, and calls InstallByFiles.
 * Each file is downloaded to a temp folder, checked against its MD5 and size, and swapped in, with
 * the old file kept as .lbnew.bak; version.json is written only after every file is in place. On
 * any failure the swapped files are restored, a warning is shown and the current version is
 * launched. The worker and the UI thread share status, detail and percent under one lock, and the
 * form refuses to close until allowClose is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

/* 龙摆 开机更新器（目录文件式，大版本启动期展示）
 *
 * 目录文件式原则：
 *   - feed 上是 latest.json + pkg/<版本>/ 下的目录树（每一个文件的 URL 就是它
 *     在 resources/ 里的相对路径），更新器下载清单里过滤后的文件，并按 MD5 与大小校验。
 *   - 安装是逐文件替换：每个文件先在临时目录校验完整，再换位（旧文件暂存成
 *     .lbnew.bak）；全部成功才写 version.json，中途任何一步失败按相反顺序回滚。
 *   - 结束后带 --skip-update 启动主程序。
 */
static class Program
{
    /// <summary>
    /// Win32 call that marks the process as DPI aware; Main calls it before any window is created.
    /// </summary>
    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();

    /// <summary>
    /// WinForms and MessageBox need a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // 无 manifest 的便携 exe 上，WinForms 的 DPI 自动缩放会把窗口内容
        // 渲染成错位/透明：必须显式声明 DPI aware
        try { SetProcessDPIAware(); } catch {}
        Options opt;
        // Parse throws when a required flag is missing; the message is shown and Main returns
        // without starting the app.
        try { opt = Options.Parse(args); }
        catch (Exception e)
        {
            MessageBox.Show(e.Message, "更新器", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Blocks until the form closes, and the form closes only through LaunchAndExit.
        Application.Run(new UpdateForm(opt));
    }
}

/// <summary>
/// Values taken from the command line; Feed is stored without a trailing slash, so URLs are built
/// by plain concatenation.
/// </summary>
class Options
{
    public string Feed = "";
    public string InstallDir = "";
    public string ExePath = "";
    public string CurrentVersion = "";
    /// <summary>
    /// Stays 0 when --pid is absent or not a number; StopMainProcess then skips the kill by id.
    /// </summary>
    public int Pid = 0;

    public static Options Parse(string[] args)
    {
        Options o = new Options();
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            string v = i + 1 < args.Length ? args[i + 1] : null;
            // The last argument has no value after it, so a flag placed last is ignored.
            if (v == null) continue;
            if (a == "--feed")          { o.Feed = v.TrimEnd('/'); i++; }
            else if (a == "--install")  { o.InstallDir = v; i++; }
            else if (a == "--exe")      { o.ExePath = v; i++; }
            else if (a == "--current")  { o.CurrentVersion = v; i++; }
            else if (a == "--pid")      { int.TryParse(v, out o.Pid); i++; }
        }
        // --current is not required; an empty CurrentVersion compares as all zeros, so any feed
        // version above 0 counts as newer.
        if (string.IsNullOrEmpty(o.Feed)) throw new Exception("缺少 --feed 参数");
        if (string.IsNullOrEmpty(o.InstallDir)) throw new Exception("缺少 --install 参数");
        if (string.IsNullOrEmpty(o.ExePath)) throw new Exception("缺少 --exe 参数");
        return o;
    }

    /// <summary>
    /// Used only by WaitAsarReleased to probe whether the app still holds its files.
    /// </summary>
    public string AsarPath { get { return Path.Combine(InstallDir, "resources", "app.asar"); } }
    public string VersionPath { get { return Path.Combine(InstallDir, "resources", "version.json"); } }
}

/// <summary>
/// One manifest entry; an empty Md5 or a Size of 0 switches off that check in InstallByFiles.
/// </summary>
class RemoteFile
{
    public string Path = "";   // 相对 resources/ 的真实路径（用它做 URL 编码里的文件名）
    public string Md5 = "";
    public long Size = 0;
}

class PackageInfo
{
    public string Version = "";
    public List<RemoteFile> Files = new List<RemoteFile>();
}

/// <summary>
/// Progress window and update worker; every state change goes through SetState, and the window
/// closes only through LaunchAndExit.
/// </summary>
class UpdateForm : Form
{
    private readonly Options opt;
    private readonly object sync = new object();
    private string status = "正在检查更新";
    private string detail = "请稍候…";
    private double percent = 0;          // 单调不降
    /// <summary>
    /// volatile because the worker thread writes it and OnFormClosing reads it on the UI thread.
    /// </summary>
    private volatile bool allowClose = false;
    private Thread worker;

    private readonly Font titleFont = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold);
    private readonly Font bodyFont  = new Font("Microsoft YaHei UI", 9f, FontStyle.Regular);
    private readonly Font pctFont   = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
    /// <summary>
    /// Client size in pixels; OnPaint also uses these for the border and the bar width.
    /// </summary>
    private const int W = 460, H = 210;

    // 窗口无标题栏 → 自绘可拖拽
    private Point dragOffset;
    private bool dragging;

    public UpdateForm(Options o)
    {
        opt = o;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ClientSize = new Size(W, H);
        BackColor = Color.White;
        DoubleBuffered = true;
        TopMost = true;
        ShowInTaskbar = true;
        Text = "正在更新";

        Rectangle wa = Screen.PrimaryScreen.WorkingArea;
        // Centres the window on the primary working area, e.g. a 1920x1040 area at 0,0 gives (730,
        // 415).
        Location = new Point(wa.Left + (wa.Width - W) / 2, wa.Top + (wa.Height - H) / 2);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Started in OnShown so the window handle exists before SetState calls BeginInvoke;
        // IsBackground keeps the thread from holding the process open after the form closes.
        worker = new Thread(Run);
        worker.IsBackground = true;
        worker.Start();
    }

    /// <summary>
    /// May be called from any thread; it updates the text and raises percent only when pct is
    /// higher, then queues a repaint on the UI thread.
    /// </summary>
    private void SetState(string s, string d, double pct)
    {
        lock (sync)
        {
            status = s;
            detail = d;
            if (pct > percent) percent = pct;
        }
        // BeginInvoke throws once the handle is gone, and that case is ignored.
        try { BeginInvoke(new Action(Invalidate)); } catch {}
    }

    private double GetPercent() { lock (sync) return percent; }

    // -------- 主流程 --------

    private void Run()
    {
        // Every exit without an update (feed unreachable, version not newer, nothing left after
        // filtering) still stops the running app before relaunching it.
        try
        {
            SetState("正在检查更新", "正在获取更新信息…", 2);
            PackageInfo pkg = FetchLatest();
            if (pkg == null) { StopMainProcess(); LaunchAndExit(false); return; }

            // A result of 0 or less means the feed version is equal or older, so nothing is
            // installed.
            if (CompareVersion(pkg.Version, opt.CurrentVersion) <= 0)
            {
                StopMainProcess();
                LaunchAndExit(false);
                return;
            }

            // 只取过滤后的文件（见 FilterFiles）
            List<RemoteFile> work = FilterFiles(pkg.Files);
            if (work.Count == 0)
            {
                StopMainProcess();
                LaunchAndExit(false);
                return;
            }

            // Order matters: the app and its helpers are killed, then app.asar must be openable
            // exclusively, and only then are files replaced.
            SetState("正在关闭程序", "正在准备更新到 v" + pkg.Version + "…", 4);
            StopMainProcess();
            WaitAsarReleased();
            InstallByFiles(work, pkg.Version);

            SetState("正在启动程序", "更新完成，正在打开…", 100);
            LaunchAndExit(true);
        }
        catch (Exception e)
        {
            // Moves any remaining *.lbnew.bak under resources/ back to its real name, covering
            // backups that the install step's own rollback did not restore.
            Rollback();
            string msg = e == null ? "未知错误" : e.Message;
            SetState("更新失败", msg, Math.Min(99, GetPercent()));
            try
            {
                // Shown on the worker thread, so the relaunch waits until the user dismisses the
                // box.
                MessageBox.Show(
                    "更新没有完成，已恢复原来的程序。\r\n\r\n原因：" + msg +
                    "\r\n\r\n本次将按当前版本启动，下次打开时会重新尝试更新。",
                    "更新失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch {}
            LaunchAndExit(false);
        }
    }

    private PackageInfo FetchLatest()
    {
        // The tick count makes each request URL distinct; the timeout is 8 seconds.
        string url = opt.Feed + "/latest.json?t=" + DateTime.Now.Ticks;
        string json;
        // Only WebException means "launch the current version"; other errors reach Run's catch
        // block.
        try { json = GetString(url, 8000); }
        catch (WebException) { return null; }   // 离线/feed 不可达：按当前版本启动
        // Any parse problem (no version, no files array, no usable entries) returns null, and Run
        // then launches the current version.
        if (string.IsNullOrEmpty(json)) return null;
        PackageInfo p = new PackageInfo();
        p.Version = JsonString(json, "version");
        if (string.IsNullOrEmpty(p.Version)) return null;

        /* 解析 "files": [ {path,size,md5}, ... ] → RemoteFile 列表（保持顺序）。
           逐个扫大括号内容而不是用正则。 */
        int fIdx = json.IndexOf("\"files\"", StringComparison.Ordinal);
        if (fIdx < 0) return null;
        // The array ends at the first ']' outside quotes, which works because the entries hold no
        // nested arrays.
        int arrStart = json.IndexOf('[', fIdx);
        if (arrStart < 0) return null;
        int arrEnd = IndexOutsideString(json, ']', arrStart);
        if (arrEnd < 0 || arrEnd <= arrStart) return null;
        string body = json.Substring(arrStart + 1, arrEnd - arrStart - 1);

        int pos = 0;
        while (true)
        {
            // Each '{' starts one entry, and it ends at the next '}' outside quotes; scanning
            // resumes after it, so manifest order is kept.
            int oOpen = body.IndexOf('{', pos);
            if (oOpen < 0) break;
            int oClose = IndexOutsideString(body, '}', oOpen);
            if (oClose < 0) break;
            string obj = body.Substring(oOpen, oClose - oOpen + 1);
            pos = oClose + 1;
            RemoteFile rf = new RemoteFile();
            rf.Path = JsonString(obj, "path");
            rf.Md5  = JsonString(obj, "md5");
            // A missing or non-numeric size leaves Size at 0, which disables the size check.
            long.TryParse(JsonNumber(obj, "size"), out rf.Size);
            if (!string.IsNullOrEmpty(rf.Path)) p.Files.Add(rf);
        }
        if (p.Files.Count <= 0) return null;
        return p;
    }

    /* 清单路径相对 resources/。过滤掉：空路径、含 ".." 的路径、更新器自身、
       授权文件与 transport 公钥，以及 lib/ 下龙摆自己写入的运行时数据/日志
       （它们和 app.asar 不是一对原子文件，覆盖/换位会丢用户登录态/账号数据）。 */
    private List<RemoteFile> FilterFiles(List<RemoteFile> all)
    {
        // Paths are normalised before testing, e.g. "\lib\auth.lic" becomes "lib/auth.lic" and is
        // dropped. Any ".." anywhere rejects the entry, including a name such as "a..b".
        List<RemoteFile> keep = new List<RemoteFile>();
        if (all == null) return keep;
        foreach (RemoteFile f in all)
        {
            string rel = (f.Path ?? "").Replace('\\', '/').TrimStart('/');
            if (rel.Length == 0) continue;
            if (rel.IndexOf("..", StringComparison.Ordinal) >= 0) continue;
            // 自身二进制：运行中无法替换
            if (string.Equals(rel, "lib/update-splash.exe", StringComparison.OrdinalIgnoreCase)) continue;
            // 授权文件与 transport 公钥：不是热更新资产，永远不下载（无论远端清单是否误带）
            if (string.Equals(rel, "lib/auth.lic", StringComparison.OrdinalIgnoreCase)) continue;
            // Prefix match, so every file whose name begins with this string is excluded.
            if (rel.StartsWith("lib/transport-pubkey", StringComparison.OrdinalIgnoreCase)) continue;
            // lib/ 下由应用本身产出的运行时数据/日志，永远不能作为更新文件换位下发
            if (IsRuntimeData(rel)) continue;
            keep.Add(f);
        }
        return keep;
    }

    /* lib/ 下判定为「运行时数据/日志」、禁止被更新器换位覆盖的路径：
       - 任何名为 logs 的目录；
       - 任何 .log / .bak / .lbtmp 后缀；
       - ops_accounts.json / ops_engine.json / ops_report_push.json /
         oneclick-tasks.json / agreement_acceptance.json / matrix_accounts.json /
         matrix_publish_tasks.json / publish_adapters.json 等账号/引擎/任务 JSON；
       - ops_accounts / ops_reviews / ops_cache / ops_capture / publish_transcoded 目录。 */
    private static bool IsRuntimeData(string rel)
    {
        // Lower-cased so all tests ignore case; every segment is tested, including "lib" and the
        // file name. For example "lib/data/logs/x.txt" and "lib/run.bak" match, while
        // "assets/logs/x.txt" does not because it is outside lib/.
        string l = rel.ToLowerInvariant();
        if (!l.StartsWith("lib/")) return false; // 只检查 lib/ 下的路径
        string[] segs = l.Split('/');
        foreach (string seg in segs)
        {
            if (seg.Length == 0) continue;
            if (seg == "logs") return true;
            if (seg.EndsWith(".log") || seg.EndsWith(".bak") || seg.EndsWith(".lbtmp")) return true;
            if (seg == "ops_accounts.json" || seg == "ops_engine.json" ||
                seg == "ops_report_push.json" || seg == "oneclick-tasks.json" ||
                seg == "agreement_acceptance.json" || seg == "matrix_accounts.json" ||
                seg == "matrix_publish_tasks.json" || seg == "publish_adapters.json")
            {
                return true;
            }
            if (seg == "ops_accounts" || seg == "ops_reviews" || seg == "ops_cache" ||
                seg == "ops_capture" || seg == "publish_transcoded")
            {
                return true;
            }
        }
        return false;
    }

    // 把单个文件下载到临时路径（失败整体重下，最多 3 次）
    private void DownloadFile(RemoteFile f, string dest, long baseDone, long totalBytes,
                              int index, int count, string version)
    {
        // Up to three attempts, waiting 1 s and then 2 s between them; each attempt recreates
        // dest, so bytes from a failed try are overwritten. Only the last error is reported.
        Exception lastErr = null;
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                DownloadFileOnce(f, dest, baseDone, totalBytes, index, count, version);
                return;
            }
            catch (Exception e)
            {
                lastErr = e;
                if (attempt >= 3) break;
                // Progress is reported at the bytes finished before this file; SetState will not
                // move the bar back.
                SetState("正在重试下载", f.Path + "（第 " + (attempt + 1) + " 次）",
                    BytesPercent(baseDone, totalBytes));
                Thread.Sleep(1000 * attempt);
            }
        }
        throw new Exception("下载失败：" + f.Path + "（" + (lastErr == null ? "未知错误" : lastErr.Message) + "）");
    }

    private void DownloadFileOnce(RemoteFile f, string dest, long baseDone, long totalBytes,
                                  int index, int count, string version)
    {
        // GetResponse throws on non-success HTTP statuses, so an error page is never written to
        // dest as file content.
        string url = BuildFileUrl(f.Path, version);

        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        // 20 s to get the response and 30 s for each read; a stall throws and counts as a failed
        // attempt.
        req.Timeout = 20000; req.ReadWriteTimeout = 30000;
        req.UserAgent = "LongBaiUpdater";
        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
        using (Stream rs = resp.GetResponseStream())
        using (FileStream fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            byte[] buf = new byte[256 * 1024];
            long doneInFile = 0;
            int n; int lastTick = 0;
            while ((n = rs.Read(buf, 0, buf.Length)) > 0)
            {
                fs.Write(buf, 0, n);
                doneInFile += n;
                int now = Environment.TickCount;
                // Progress is reported at most every 150 ms; subtracting TickCount values stays
                // correct when the counter wraps, and because lastTick starts at 0 the first chunk
                // normally reports.
                if (now - lastTick >= 150)
                {
                    lastTick = now;
                    long doneTotal = baseDone + doneInFile;
                    SetState("正在下载更新", "(" + index + "/" + count + ") " + f.Path +
                        "　" + FormatMb(doneTotal) + " / " + FormatMb(totalBytes), BytesPercent(doneTotal, totalBytes));
                }
            }
            fs.Flush();
        }
    }

    /* 把文件清单里的正斜杠相对路径按段 URL 编码 → 接在 pkg/<版本>/ 后面。
       空段跳过；中文、U+2019、方头括号等都按段编码。 */
    private string BuildFileUrl(string relPath, string version)
    {
        string rel = (relPath ?? "").Replace('\\', '/').TrimStart('/');
        string[] segs = rel.Split('/');
        StringBuilder sb = new StringBuilder();
        sb.Append(opt.Feed).Append("/pkg/")
          .Append(Uri.EscapeDataString(version)).Append('/');
        bool first = true;
        for (int i = 0; i < segs.Length; i++)
        {
            if (segs[i].Length == 0) continue;
            if (!first) sb.Append('/');
            sb.Append(Uri.EscapeDataString(segs[i]));
            first = false;
        }
        return sb.ToString();
    }

    // 目录文件式安装：逐文件替换（换位）+ 任意步失败全量回滚
    private void InstallByFiles(List<RemoteFile> files, string version)
    {
        // Full path so the containment test below compares normalised strings.
        string resDir = Path.GetFullPath(Path.Combine(opt.InstallDir, "resources"));
        long totalBytes = 0;
        // Negative sizes count as 0, so the total and the progress never go down.
        foreach (RemoteFile f in files) totalBytes += Math.Max(0, f.Size);
        // A new GUID-named folder per run, so parts from earlier runs cannot collide; it is
        // removed in finally.
        string tempDir = Path.Combine(Path.GetTempPath(), "lb-update-files-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);

        List<string> applied = new List<string>();   // 本次已换位的文件（用于回滚）
        long doneBytes = 0;

        try
        {
            int idx = 0;
            foreach (RemoteFile f in files)
            {
                idx++;
                string rel = f.Path.Replace('/', '\\').TrimStart('\\');
                // For example InstallDir "C:\App" and path "lib/x.dll" give
                // "C:\App\resources\lib\x.dll", which passes the test below.
                string dest = Path.GetFullPath(Path.Combine(resDir, rel));
                // 带盘符的绝对路径会让 Path.Combine 丢掉 resources/：目标必须留在 resources/ 里
                if (!dest.StartsWith(resDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("文件路径超出安装目录：" + f.Path);
                // Temp names use the index, so manifest paths never touch the temp folder layout.
                string tmpFile = Path.Combine(tempDir, idx + ".part");

                DownloadFile(f, tmpFile, doneBytes, totalBytes, idx, files.Count, version);
                // Passing the current percent changes only the text while the file is checked.
                SetState("正在校验文件", "(" + idx + "/" + files.Count + ") " + f.Path, GetPercent());
                // 下载校验：md5 或大小验不上时终止安装（别换下去再告诉用户失败）
                if (!string.IsNullOrEmpty(f.Md5))
                {
                    // Md5File returns lower-case hex, and the comparison below ignores case.
                    string md5 = Md5File(tmpFile);
                    if (!string.Equals(md5, f.Md5, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("文件校验失败：" + f.Path);
                }
                if (f.Size > 0 && new FileInfo(tmpFile).Length != f.Size)
                    throw new Exception("文件大小不一致：" + f.Path);

                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                string bak = dest + ".lbnew.bak";
                // A stale backup from an earlier run is removed first, because File.Move fails
                // when the target already exists.
                try { if (File.Exists(bak)) File.Delete(bak); } catch {}
                if (File.Exists(dest)) MoveWithRetry(dest, bak);
                // Copied rather than moved from the temp folder; the temp copy is deleted with the
                // folder in finally.
                CopyWithRetry(tmpFile, dest);
                applied.Add(dest);
                // Progress advances by the manifest size, not by the bytes actually downloaded.
                doneBytes += Math.Max(0, f.Size);

                SetState("正在安装更新", "(" + idx + "/" + files.Count + ") " + f.Path,
                    BytesPercent(doneBytes, totalBytes));
            }

            // 最后才写 version.json：写完才算大版本切换完成
            WriteVersion(version);

            // 全部成功 → 逐个清掉 .lbnew.bak
            foreach (string ap in applied)
            {
                // Failures are ignored; a leftover backup is picked up later by Rollback.
                try { File.Delete(ap + ".lbnew.bak"); } catch {}
            }
        }
        catch (Exception)
        {
            // 回滚：已换位的 applied 条目用 bak 还原；没有 bak 的条目跳过
            for (int i = applied.Count - 1; i >= 0; i--)
            {
                string ap = applied[i];
                string bak = ap + ".lbnew.bak";
                try
                {
                    if (!File.Exists(bak)) continue;
                    if (File.Exists(ap)) File.Delete(ap);
                    MoveWithRetry(bak, ap);
                }
                catch {}
            }
            throw;
        }
        finally
        {
            // Runs on success and on failure; a folder that cannot be removed is left behind.
            try { Directory.Delete(tempDir, true); } catch {}
        }
    }

    /// <summary>
    /// Retries only on IO and access errors, 20 times at 200 ms (about 4 s); the final attempt lets
    /// its exception propagate, and other exception types are thrown at once.
    /// </summary>
    private static void MoveWithRetry(string src, string dst)
    {
        for (int i = 0; i < 20; i++)
        {
            try { File.Move(src, dst); return; }
            catch (IOException) { Thread.Sleep(200); }
            catch (UnauthorizedAccessException) { Thread.Sleep(200); }
        }
        File.Move(src, dst);
    }

    /// <summary>
    /// Overwriting copy with 5 retries at 300 ms; the final attempt's exception propagates.
    /// </summary>
    private static void CopyWithRetry(string src, string dst)
    {
        for (int i = 0; i < 5; i++)
        {
            try { File.Copy(src, dst, true); return; }
            catch (IOException) { Thread.Sleep(300); }
            catch (UnauthorizedAccessException) { Thread.Sleep(300); }
        }
        File.Copy(src, dst, true);
    }

    private void WriteVersion(string version)
    {
        // The version is inserted as given; builtAt is UTC with milliseconds. The file is written
        // as UTF-8 without a BOM and replaces any existing one.
        string json = "{\r\n  \"version\": \"" + version + "\",\r\n  \"builtAt\": \"" +
            DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + "\"\r\n}\r\n";
        File.WriteAllText(opt.VersionPath, json, new UTF8Encoding(false));
    }

    // 回滚：把所有残留的 .lbnew.bak 换回正式名（用于中途失败）
    private void Rollback()
    {
        try
        {
            // The backup name minus its suffix is the target, e.g. "resources\lib\a.dll.lbnew.bak"
            // goes back to "resources\lib\a.dll". All errors are swallowed so Run can still warn
            // the user and relaunch.
            string resDir = Path.Combine(opt.InstallDir, "resources");
            if (!Directory.Exists(resDir)) return;
            string[] baks = Directory.GetFiles(resDir, "*.lbnew.bak", SearchOption.AllDirectories);
            foreach (string bak in baks)
            {
                string target = bak.Substring(0, bak.Length - ".lbnew.bak".Length);
                try
                {
                    if (File.Exists(target)) File.Delete(target);
                    MoveWithRetry(bak, target);
                }
                catch {}
            }
        }
        catch {}
    }

    // 结束主程序（按 pid 与进程名）及其附属进程，再替换文件
    private void StopMainProcess()
    {
        // The kill by pid happens only when that process has the exe's name, so a pid now held by
        // an unrelated process is left alone.
        string exeName = Path.GetFileNameWithoutExtension(opt.ExePath);
        if (opt.Pid > 0)
        {
            try
            {
                Process p = Process.GetProcessById(opt.Pid);
                if (string.Equals(p.ProcessName, exeName, StringComparison.OrdinalIgnoreCase))
                {
                    p.Kill();
                    p.WaitForExit(5000);
                }
            }
            catch {}
        }

        try
        {
            // taskkill /F /T ends every process with this image name together with its child
            // processes; the call waits up to 8 s and any failure is ignored.
            ProcessStartInfo psi = new ProcessStartInfo("taskkill", "/F /IM \"" + exeName + ".exe\" /T");
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            Process k = Process.Start(psi);
            if (k != null) k.WaitForExit(8000);
        }
        catch {}

        StopSideProcesses();
    }

    // 转述器/直播伴侣属于龙摆自管的长驻 helper，必须随版本一起切换。
    // 只结束来自当前安装目录的进程，避免误伤其他程序。
    private void StopSideProcesses()
    {
        // A helper is killed only when its executable path starts with resources/; reading
        // MainModule can throw for some processes, and those are skipped.
        string resDir = Path.Combine(opt.InstallDir, "resources");
        string[] names = new string[] { "forwarder", "UniBarrage" };
        foreach (string name in names)
        {
            try
            {
                foreach (Process p in Process.GetProcessesByName(name))
                {
                    try
                    {
                        string path = p.MainModule.FileName;
                        if (string.IsNullOrEmpty(path)) continue;
                        if (!path.StartsWith(resDir, StringComparison.OrdinalIgnoreCase)) continue;
                        p.Kill();
                        p.WaitForExit(3000);
                    }
                    catch {}
                }
            }
            catch {}
        }
    }

    /// <summary>
    /// Probes app.asar with an exclusive read-write open, 60 times at 200 ms (about 12 s); a
    /// missing file counts as released.
    /// </summary>
    private void WaitAsarReleased()
    {
        SetState("正在关闭程序", "正在等待程序退出…", 5);
        string asar = opt.AsarPath;
        for (int i = 0; i < 60; i++)
        {
            if (!File.Exists(asar)) return;
            try
            {
                using (FileStream fs = new FileStream(asar, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { fs.Close(); }
                return;
            }
            catch
            {
                Thread.Sleep(200);
                // Progress creeps from 5 toward about 8 while waiting.
                SetState("正在关闭程序", "等待程序完全退出…", 5 + i * 0.05);
            }
        }
        // Reaches Run's catch block before any file is swapped, so only older backups remain to
        // restore.
        throw new Exception("程序文件仍被占用，请检查是否有其他实例或安全软件锁定该文件");
    }

    /// <summary>
    /// Start errors are swallowed, so the updater always closes even when the app fails to launch.
    /// </summary>
    private void LaunchAndExit(bool updated)
    {
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo(opt.ExePath);
            psi.WorkingDirectory = opt.InstallDir;
            psi.UseShellExecute = true;
            psi.Arguments = "--skip-update";
            Process.Start(psi);
        }
        catch {}
        if (updated)
        {
            SetState("正在启动程序", "更新完成，正在打开…", 100);
            // Keeps the finished 100% visible for a moment before closing.
            Thread.Sleep(900);
        }
        // Set before Close is queued so OnFormClosing lets this close through.
        allowClose = true;
        try { BeginInvoke(new Action(Close)); } catch {}
    }

    // 下载与安装共用一条进度刻度：4% 起，全部字节完成到 88%
    private static double BytesPercent(long done, long total)
    {
        // For example 50 MB done of 200 MB gives 4 + 0.25 × 84 = 25; a total of 0 stays at 4. Run
        // sets 100 itself after the install.
        return 4 + (total > 0 ? (double)done / total * 84 : 0);
    }

    private static string FormatMb(long bytes)
    {
        // For example 1572864 bytes gives "1.5 MB".
        if (bytes <= 0) return "0 MB";
        return (bytes / 1048576.0).ToString("0.0") + " MB";
    }

    // -------- HTTP / 校验工具 --------

    private static string GetString(string url, int timeoutMs)
    {
        // The body is read as UTF-8 whatever the response headers declare.
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs;
        req.UserAgent = "LongBaiUpdater";
        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
        using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
        {
            return sr.ReadToEnd();
        }
    }

    private static string Md5File(string file)
    {
        using (MD5 md5 = MD5.Create())
        using (FileStream fs = File.OpenRead(file))
        {
            // The hash is 16 bytes, giving 32 lower-case hex characters.
            byte[] hash = md5.ComputeHash(fs);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
            return sb.ToString();
        }
    }

    private static string JsonString(string json, string key)
    {
        // Finds the first place the quoted key appears, then returns the text between the next
        // pair of quotes after its colon, e.g. {"version": "2.3.1"} gives "2.3.1". It returns ""
        // when any step fails.
        int ki = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
        if (ki < 0) return "";
        int colon = json.IndexOf(':', ki + key.Length + 2);
        if (colon < 0) return "";
        int q1 = json.IndexOf('"', colon + 1);
        if (q1 < 0) return "";
        int q2 = json.IndexOf('"', q1 + 1);
        if (q2 < 0) return "";
        return json.Substring(q1 + 1, q2 - q1 - 1);
    }

    // 从 from 起找字符 c，跳过引号内（路径里的 ] 或 } 不算结构符）
    private static int IndexOutsideString(string s, char c, int from)
    {
        // Each quote toggles the inside-a-string state, so a ']' or '}' inside a path is not taken
        // as structure.
        bool inStr = false;
        for (int i = from; i < s.Length; i++)
        {
            if (s[i] == '"') inStr = !inStr;
            else if (!inStr && s[i] == c) return i;
        }
        return -1;
    }

    private static string JsonNumber(string json, string key)
    {
        // Collects the digits and dots after the colon, e.g. "size": 1024 gives "1024"; a quoted
        // or negative value gives "", and the caller's TryParse then leaves 0.
        int ki = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
        if (ki < 0) return "";
        int colon = json.IndexOf(':', ki + key.Length + 2);
        if (colon < 0) return "";
        int i = colon + 1;
        while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
        int start = i;
        while (i < json.Length && (char.IsDigit(json[i]) || json[i] == '.')) i++;
        return json.Substring(start, i - start);
    }

    /* 返回 A.CompareTo(B)：A>B 为正，相等为 0，A<B 为负。
       按 '.' 切段逐段数字比较，缺段当 0；非数字当 0（尽量不因脏版本号误判为"新"）。 */
    public static int CompareVersion(string a, string b)
    {
        // For example "1.10" against "1.9.5" gives 1 because 10 > 9; "2.0" against "2" gives 0; a
        // segment such as "2-beta" fails TryParse and counts as 0.
        string[] pa = (a ?? "").Split('.');
        string[] pb = (b ?? "").Split('.');
        int n = Math.Max(pa.Length, pb.Length);
        for (int i = 0; i < n; i++)
        {
            int va = 0, vb = 0;
            if (i < pa.Length) int.TryParse(pa[i].Trim(), out va);
            if (i < pb.Length) int.TryParse(pb[i].Trim(), out vb);
            if (va != vb) return va > vb ? 1 : -1;
        }
        return 0;
    }

    // -------- 界面绘制 --------

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        using (Brush bg = new SolidBrush(Color.White)) g.FillRectangle(bg, ClientRectangle);
        using (Pen border = new Pen(Color.FromArgb(228, 231, 236))) g.DrawRectangle(border, 0, 0, W - 1, H - 1);

        string st, dt; double pct;
        // Copies the shared state under the lock so one frame never mixes values from two SetState
        // calls.
        lock (sync) { st = status; dt = detail; pct = percent; }

        using (Brush dk = new SolidBrush(Color.FromArgb(31, 35, 41)))
            g.DrawString(st, titleFont, dk, 26, 26);
        using (Brush gy = new SolidBrush(Color.FromArgb(138, 144, 153)))
            g.DrawString(dt, bodyFont, gy, new RectangleF(26, 60, W - 100, 40));

        int x = 26, y = 132, bw = W - 52, bh = 8;
        using (GraphicsPath track = Round(x, y, bw, bh, 4))
        using (Brush tb = new SolidBrush(Color.FromArgb(238, 240, 243)))
            g.FillPath(tb, track);
        // Percent is clamped to 0..100 over a 408-pixel track, e.g. 50% fills 204 pixels.
        int fillw = (int)(bw * Math.Max(0, Math.Min(100, pct)) / 100.0);
        if (fillw > 0)
        {
            // A non-empty fill is at least as wide as the bar is tall, so Round gets a width of at
            // least twice its radius.
            if (fillw < bh) fillw = bh;
            using (GraphicsPath fill = Round(x, y, fillw, bh, 4))
            using (Brush fb = new SolidBrush(Color.FromArgb(63, 126, 247)))
                g.FillPath(fb, fill);
        }
        using (Brush gy2 = new SolidBrush(Color.FromArgb(100, 106, 115)))
            g.DrawString(((int)pct) + "%", pctFont, gy2, x + bw - 36, y - 24);
    }

    private static GraphicsPath Round(int x, int y, int w, int h, int r)
    {
        // Builds a closed rounded rectangle from four corner arcs of diameter 2r, going clockwise
        // from the top left; w and h should be at least 2r.
        GraphicsPath p = new GraphicsPath();
        int d = r * 2;
        p.AddArc(x, y, d, d, 180, 90);
        p.AddArc(x + w - d, y, d, d, 270, 90);
        p.AddArc(x + w - d, y + h - d, d, d, 0, 90);
        p.AddArc(x, y + h - d, d, d, 90, 90);
        p.CloseFigure();
        return p;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Cancels user and system close requests until LaunchAndExit sets allowClose.
        if (!allowClose) { e.Cancel = true; return; }
        base.OnFormClosing(e);
    }

    // -------- 窗口拖拽（无系统标题栏）--------

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Records where the pointer grabbed the window so the window moves by that same offset.
        if (e.Button == MouseButtons.Left) { dragging = true; dragOffset = new Point(e.X, e.Y); }
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!dragging) return;
        // Converts to screen coordinates because the window moves under the pointer while
        // dragging.
        Point sp = PointToScreen(new Point(e.X, e.Y));
        Location = new Point(sp.X - dragOffset.X, sp.Y - dragOffset.Y);
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Ends dragging on any button release.
        dragging = false;
    }
}
