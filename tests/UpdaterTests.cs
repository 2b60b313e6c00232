/*
 * Runs the update-splash updater end to end, and calls some of its parts directly, against an HTTP
 * feed served from a temp folder. xUnit builds a new instance for each test, so each test gets its
 * own folders, listener and request log. The constructor creates a fake main program and a
 * listener whose background thread maps request paths onto the feed folder and records them.
 * Publish lays out a package, RunUpdater starts the updater under mono, and the assertions compare
 * the recorded requests and the install tree. Dispose kills started processes, closes the listener
 * and deletes the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

// The updater as the main program starts it, against a feed served here from a temp folder.
public class UpdaterTests : IDisposable
{
    /// <summary>
    /// A fresh GUID per instance keeps parallel or leftover runs from sharing folders.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "lb-test-" + Guid.NewGuid().ToString("N"));
    readonly string feedDir, installDir, resDir, exePath, feed;
    readonly HttpListener listener = new HttpListener();
    readonly List<string> requests = new List<string>();   // request paths, raw
    readonly List<Process> started = new List<Process>();
    string failOnce;                                        // path whose first request gets a 500

    public UpdaterTests()
    {
        feedDir = Dir("feed"); installDir = Dir("install"); resDir = Dir("install/resources");
        exePath = Path.Combine(Dir("exe"), "mainapp");
        // The fake main program writes the arguments it was started with to a sibling ".args"
        // file, which RunUpdater reads to check the restart.
        File.WriteAllText(exePath, "#!/bin/sh\necho \"$@\" > \"$0.args\"\n");
        Process.Start("chmod", "+x " + exePath).WaitForExit();
        // Binding to port 0 makes the OS pick a free port; the probe is stopped so the
        // HttpListener can take that port.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        feed = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add(feed + "/");
        listener.Start();
        // A background thread, so a blocked GetContext never keeps the test process alive.
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        // Kill failures are ignored so that cleanup of the listener and the folder still runs.
        foreach (Process p in started) { try { if (!p.HasExited) p.Kill(); } catch {} }
        listener.Close();
        try { Directory.Delete(root, true); } catch {}
    }

    void Serve()
    {
        while (true)
        {
            HttpListenerContext c;
            // Closing the listener in Dispose, or in the offline test, makes GetContext throw,
            // which ends this loop.
            try { c = listener.GetContext(); } catch { return; }
            // The query string is dropped so that the log and the failOnce match see only the
            // path.
            string raw = c.Request.RawUrl.Split('?')[0];
            bool fail;
            // Taken under the lock so the check and the append agree. Only the first request to
            // failOnce fails: a retry finds the path already logged and gets served.
            lock (requests) { fail = raw == failOnce && !requests.Contains(raw); requests.Add(raw); }
            // The raw path stays percent-encoded in the log, but it is unescaped to find the file
            // on disk.
            string file = Path.Combine(feedDir, Uri.UnescapeDataString(raw).TrimStart('/'));
            // Missing files give 404, and only a 200 writes a body.
            c.Response.StatusCode = fail ? 500 : File.Exists(file) ? 200 : 404;
            if (c.Response.StatusCode == 200)
            {
                byte[] body = File.ReadAllBytes(file);
                c.Response.OutputStream.Write(body, 0, body.Length);
            }
            c.Response.Close();
        }
    }

    string Dir(string rel) { return Directory.CreateDirectory(Path.Combine(root, rel)).FullName; }

    // Puts the files under pkg/<version>/ and lists them in latest.json.
    List<RemoteFile> Publish(string version, params string[] paths)
    {
        List<RemoteFile> files = new List<RemoteFile>();
        foreach (string p in paths)
        {
            string full = Path.Combine(feedDir, "pkg", version, p);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            byte[] body = Encoding.UTF8.GetBytes("new " + p);
            File.WriteAllBytes(full, body);
            using (MD5 md5 = MD5.Create())
                files.Add(new RemoteFile { Path = p, Size = body.Length,
                    Md5 = BitConverter.ToString(md5.ComputeHash(body)).Replace("-", "").ToLowerInvariant() });
        }
        File.WriteAllText(Path.Combine(feedDir, "latest.json"), "{\"version\": \"" + version + "\", \"files\": [" +
            string.Join(",", files.Select(f => "{\"path\": \"" + f.Path + "\", \"size\": " + f.Size + ", \"md5\": \"" + f.Md5 + "\"}")) + "]}");
        return files;
    }

    void RunUpdater(params string[] args)
    {
        // The updater binary is expected next to the test assembly.
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update-splash.exe");
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" --feed " + feed + " --install " + installDir +
            " --exe " + exePath + " " + string.Join(" ", args));
        psi.UseShellExecute = false;
        // MONO_IOMAP=all makes mono ignore case and slash differences in file paths.
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        Process p = Start(psi);
        Assert.True(p.WaitForExit(60000), "the updater did not exit");
        string argsFile = exePath + ".args";
        // The relaunched main program runs on its own after the updater exits, so this polls up to
        // about 10 s for its args file. The extra 200 ms lets the script finish writing.
        for (int i = 0; i < 100 && !File.Exists(argsFile); i++) Thread.Sleep(100);
        Thread.Sleep(200);
        // Every updater run must end by restarting the main program with --skip-update.
        Assert.Equal("--skip-update", File.ReadAllText(argsFile).Trim());
    }

    Process Start(ProcessStartInfo psi) { Process p = Process.Start(psi); started.Add(p); return p; }

    Process StartSleep(string path)
    {
        // A copy of sleep under the given name makes the process's executable live in the chosen
        // folder.
        File.Copy("/bin/sleep", path);
        return Start(new ProcessStartInfo(path, "300") { UseShellExecute = false });
    }

    string[] Files(string dir)
    {
        // Paths come back relative, with forward slashes and in ordinal order, so they can be
        // compared as exact arrays.
        return Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
            .Select(f => f.Substring(dir.Length + 1).Replace('\\', '/')).OrderBy(f => f, StringComparer.Ordinal).ToArray();
    }

    UpdateForm NewForm()
    {
        return new UpdateForm(Options.Parse(new[] { "--feed", feed, "--install", installDir, "--exe", exePath }));
    }

    static void Call(object target, string name, params object[] args)
    {
        // Invoke wraps any exception the method throws in a TargetInvocationException.
        target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
    }

    [Fact]
    public void Update_InstallsKeptFilesAndRestartsMainProgram()
    {
        // A path with non-ASCII letters, spaces and brackets, to check URL escaping and saving.
        string odd = "lib/插件 资源/’【说明】[1].txt";
        // Only app/main.js and the odd path are expected to be fetched. The other entries are
        // listed in the feed, but neither their requests nor the files appear.
        Publish("2.0.0", "app/main.js", odd, "lib/update-splash.exe", "lib/auth.lic", "lib/transport-pubkey.pem",
            "../evil.txt", "lib/logs/a.txt", "lib/x.log", "lib/ops_accounts.json", "lib/ops_cache/c.bin");
        Directory.CreateDirectory(Path.Combine(resDir, "app"));
        File.WriteAllText(Path.Combine(resDir, "app", "main.js"), "old");
        // main.js fails once, so the updater has to retry it.
        failOnce = "/pkg/2.0.0/app/main.js";

        RunUpdater("--current", "1.0.0");

        // The second failOnce entry is the retry. The last entry is the odd path percent-encoded
        // as the updater sent it.
        Assert.Equal(new[] { "/latest.json", failOnce, failOnce,
            "/pkg/2.0.0/lib/%E6%8F%92%E4%BB%B6%20%E8%B5%84%E6%BA%90/%E2%80%99%E3%80%90%E8%AF%B4%E6%98%8E%E3%80%91%5B1%5D.txt" }, requests);
        // Besides the two files, the updater writes version.json, and nothing else lands in the
        // install tree.
        Assert.Equal(new[] { "resources/app/main.js", "resources/" + odd, "resources/version.json" }, Files(installDir));
        Assert.Equal("new app/main.js", File.ReadAllText(Path.Combine(resDir, "app", "main.js")));
        Assert.Equal("new " + odd, File.ReadAllText(Path.Combine(resDir, odd)));
        Assert.Contains("\"version\": \"2.0.0\"", File.ReadAllText(Path.Combine(resDir, "version.json")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void NothingToDo_StopsMainProgramAndItsHelpersThenRestartsIt(bool offline)
    {
        Publish("2.0.0", "app/main.js");
        // With --current equal to the feed version, version.json must stay untouched.
        File.WriteAllText(Path.Combine(resDir, "version.json"), "old");
        Process main = StartSleep(Path.Combine(Dir("run"), "mainapp"));
        Process inside = StartSleep(Path.Combine(resDir, "forwarder"));
        Process outside = StartSleep(Path.Combine(Dir("other"), "forwarder"));
        // Closing the listener simulates an unreachable feed, and the restart must still happen.
        if (offline) listener.Close();

        RunUpdater("--current", "2.0.0", "--pid", main.Id.ToString());

        // When offline, nothing is logged because the listener is gone.
        Assert.Equal(offline ? new string[0] : new[] { "/latest.json" }, requests);
        Assert.Equal(new[] { "resources/forwarder", "resources/version.json" }, Files(installDir));
        Assert.Equal("old", File.ReadAllText(Path.Combine(resDir, "version.json")));
        Assert.True(main.WaitForExit(5000), "the main program still runs");
        Assert.True(inside.WaitForExit(5000), "the helper from the install folder still runs");
        // Only a helper whose executable is inside the install folder is stopped.
        Assert.False(outside.HasExited, "a helper from elsewhere was stopped");
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void FailedCheck_RollsBackAndNamesTheFile(bool wrongSize)
    {
        List<RemoteFile> files = Publish("2.0.0", "a.txt", "sub/b.txt");
        // Only sub/b.txt's entry is altered, by its size or by its hash, and the check must reject
        // it.
        if (wrongSize) files[1].Size++; else files[1].Md5 = new string('0', 32);
        File.WriteAllText(Path.Combine(resDir, "a.txt"), "old");
        File.WriteAllText(Path.Combine(resDir, "version.json"), "old");

        // NewForm passes no --current, and InstallByFiles is private, so it is called through
        // reflection.
        Exception e = Assert.Throws<TargetInvocationException>(() => Call(NewForm(), "InstallByFiles", files, "2.0.0"));

        Assert.Contains("sub/b.txt", e.InnerException.Message);
        // After the failure nothing is left behind: sub/b.txt is absent, and no backups or
        // temporary files remain.
        Assert.Equal(new[] { "resources/a.txt", "resources/version.json" }, Files(installDir));
        Assert.Equal("old", File.ReadAllText(Path.Combine(resDir, "a.txt")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(resDir, "version.json")));
    }

    [Fact]
    public void Rollback_PutsLeftBackupsBackInPlace()
    {
        string sub = Dir("install/resources/sub");
        File.WriteAllText(Path.Combine(sub, "c.txt"), "new");
        // A backup left under the ".lbnew.bak" suffix, as after an interrupted install.
        File.WriteAllText(Path.Combine(sub, "c.txt.lbnew.bak"), "old");

        Call(NewForm(), "Rollback");

        // The backup is renamed over c.txt, so only one file remains.
        Assert.Equal(new[] { "resources/sub/c.txt" }, Files(installDir));
        Assert.Equal("old", File.ReadAllText(Path.Combine(sub, "c.txt")));
    }

    [Fact]
    public void Parse_NamesTheFirstMissingArgument()
    {
        // The required options are checked in the order feed, install, exe, and the message names
        // the first one missing.
        Assert.Equal("缺少 --feed 参数", Assert.Throws<Exception>(() => Options.Parse(new[] { "--install", "d", "--exe", "e" })).Message);
        Assert.Equal("缺少 --install 参数", Assert.Throws<Exception>(() => Options.Parse(new[] { "--feed", "f" })).Message);
        Assert.Equal("缺少 --exe 参数", Assert.Throws<Exception>(() => Options.Parse(new[] { "--feed", "f", "--install", "d" })).Message);
        Options o = Options.Parse(new[] { "--feed", "http://h/x/", "--install", "d", "--exe", "e", "--pid", "42" });
        // A trailing slash on the feed is trimmed, and --pid is parsed as a number.
        Assert.Equal("http://h/x", o.Feed);
        Assert.Equal(42, o.Pid);
    }

    [Fact]
    public void CompareVersion_ComparesSegmentsAsNumbers()
    {
        Assert.True(UpdateForm.CompareVersion("1.10", "1.9") > 0);
        Assert.True(UpdateForm.CompareVersion("1.9", "1.10") < 0);
        // A missing segment compares as 0.
        Assert.Equal(0, UpdateForm.CompareVersion("1.0", "1"));
        // A non-numeric segment compares equal to 0.
        Assert.Equal(0, UpdateForm.CompareVersion("1.x", "1.0"));
    }
}
