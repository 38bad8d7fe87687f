using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using NorreRex;

// norrerex fails an update while another norrerex it cannot inspect (one that is just exiting) is up, so the jobs run one
// after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorreRex.Tests;

/// <summary>
/// A live install under root/Torvovo, a package under cache/, and the built norrerex run as a
/// process. Torvovo.exe in both is a shell script standing in for the client.
/// </summary>
sealed class Scene : IDisposable
{
    internal const string Old = "#!/bin/sh\necho $$ >> \"$(dirname \"$0\")/relaunched.log\"\n";
    internal const string Healthy = "#!/bin/sh\necho $$ > \"$(dirname \"$0\")/new.pid\"\nexec sleep 20 </dev/null >/dev/null 2>&1\n";
    internal readonly string Dir = Directory.CreateTempSubdirectory("norrerex-").FullName;
    internal string Root => Path.Combine(Dir, "root");
    internal string Live => Path.Combine(Root, "Torvovo");
    internal string Package => Path.Combine(Dir, "cache", "update.zip");
    internal string Pending => Path.Combine(Dir, "cache", "update-pending.json");
    internal string Log => Path.Combine(Dir, "cache", "obvitor-updater.log");
    internal string Sha = "";

    internal Scene(string newClient)
    {
        Script(Path.Combine(Live, "Torvovo.exe"), Old);
        Write(Path.Combine(Live, "config", "torvovo-config.json"), "{\"lang\":\"en\"}");
        Write(Path.Combine(Live, "version.txt"), "1.0.0");
        var pkg = Path.Combine(Dir, "pkg");
        Script(Path.Combine(pkg, "Torvovo", "Torvovo.exe"), newClient.Replace("{DIR}", Dir));
        Write(Path.Combine(pkg, "Torvovo", "version.txt"), "2.0.0");
        Directory.CreateDirectory(Path.GetDirectoryName(Package)!);
        ZipFile.CreateFromDirectory(pkg, Package);
        Sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Package))).ToLowerInvariant();
        Write(Pending, "{}");
    }

    internal static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    internal static void Script(string path, string text)
    {
        Write(path, text);
        File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
    }

    internal string[] Args(params string[] extra) =>
        ["--package", Package, "--sha256", Sha, "--target", Root, "--pending", Pending, .. extra];

    internal static Process Start(string exe, IEnumerable<string> args, bool capture = false)
    {
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardOutput = capture };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        return Process.Start(psi)!;
    }

    internal static int Run(string[] args, string? exe = null)
    {
        using var process = Start(exe ?? Path.Combine(AppContext.BaseDirectory, "norrerex"), args);
        Assert.True(process.WaitForExit(90_000), "norrerex did not exit");
        return process.ExitCode;
    }

    internal static void WaitFor(string path)
    {
        var timer = Stopwatch.StartNew();
        while (!File.Exists(path) && timer.Elapsed < TimeSpan.FromSeconds(30)) Thread.Sleep(50);
        Assert.True(File.Exists(path), $"{path} never appeared");
    }

    internal string Text(string relative) => File.ReadAllText(Path.Combine(Live, relative));

    public void Dispose()
    {
        var pid = Path.Combine(Live, "new.pid");
        if (File.Exists(pid) && int.TryParse(File.ReadAllText(pid).Trim(), out var id))
        {
            try { using var process = Process.GetProcessById(id); process.Kill(); process.WaitForExit(5000); } catch { }
        }
        try { Directory.Delete(Dir, true); } catch { }
    }
}

public class CapabilitiesJob
{
    [Fact]
    public void PrintsItsHandoffProtocolAndExitsZero()
    {
        using var process = Scene.Start(Path.Combine(AppContext.BaseDirectory, "norrerex"), ["--print-capabilities"], capture: true);
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        using var json = JsonDocument.Parse(output);
        Assert.Equal("owner-handoff-v3", json.RootElement.GetProperty("features")[0].GetString());
    }
}

public class ApplyJob
{
    [Fact]
    public void SwapsInTheNewInstallCarriesStateAndCleansUp()
    {
        using var scene = new Scene(Scene.Healthy);
        Assert.Equal(0, Scene.Run(scene.Args("--restart", Path.Combine(scene.Live, "Torvovo.exe"))));
        Assert.Equal("2.0.0", scene.Text("version.txt"));
        Assert.Equal(Scene.Healthy, scene.Text("Torvovo.exe"));
        Assert.Equal("{\"lang\":\"en\"}", scene.Text("config/torvovo-config.json"));
        Assert.False(File.Exists(scene.Package));
        Assert.False(File.Exists(scene.Pending));
        Assert.Empty(Directory.GetDirectories(scene.Root, ".obvitor-update-*"));
        Assert.Contains("carry-over: copied=1 kept-package-version=2 failed=0", File.ReadAllText(scene.Log));
    }
}

public class RefusalJob
{
    [Fact]
    public void EachRefusalExitsOneAndLeavesTheInstallAsItWas()
    {
        using var scene = new Scene(Scene.Healthy);
        var wrongSha = scene.Args();
        wrongSha[3] = new string('0', 64);
        Assert.Equal(1, Scene.Run(wrongSha));
        Assert.Equal(1, Scene.Run(scene.Args()[2..]));

        var inside = Path.Combine(scene.Live, "updater");
        Directory.CreateDirectory(inside);
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "norrerex*"))
            File.Copy(file, Path.Combine(inside, Path.GetFileName(file)));
        File.SetUnixFileMode(Path.Combine(inside, "norrerex"), (UnixFileMode)0b111_101_101);
        Assert.Equal(1, Scene.Run(scene.Args(), Path.Combine(inside, "norrerex")));

        File.Move(Path.Combine(scene.Live, "Torvovo.exe"), Path.Combine(scene.Dir, "Torvovo.exe"));
        Assert.Equal(1, Scene.Run(scene.Args()));

        Assert.Equal("1.0.0", scene.Text("version.txt"));
        Assert.True(File.Exists(scene.Package));
        Assert.Empty(Directory.GetDirectories(scene.Root, ".obvitor-update-*"));
        var log = File.ReadAllText(scene.Log);
        Assert.Contains("package sha256 mismatch", log);
        Assert.Contains("--package is required", log);
        Assert.Contains("norrerex must be launched from outside the live install", log);
        Assert.Contains("missing Torvovo.exe", log);
    }
}

public class RollbackJob
{
    [Fact]
    public void AnAppThatDoesNotStayUpBringsBackTheOldInstall()
    {
        using var scene = new Scene("#!/bin/sh\nexit 3\n");
        Assert.Equal(1, Scene.Run(scene.Args("--restart", Path.Combine(scene.Live, "Torvovo.exe"))));
        Assert.Equal("1.0.0", scene.Text("version.txt"));
        Scene.WaitFor(Path.Combine(scene.Live, "relaunched.log"));
        Assert.True(File.Exists(scene.Package));
        using var marker = JsonDocument.Parse(File.ReadAllText(Path.Combine(scene.Dir, "cache", "update-recovery.json")));
        Assert.Equal("applied_relaunch_failed", marker.RootElement.GetProperty("status").GetString());
        Assert.Contains("exitCode=3", marker.RootElement.GetProperty("reason").GetString());
        Assert.Contains("update rolled back", File.ReadAllText(scene.Log));
    }
}

public class OwnerHandoffJob
{
    const string Nonce = "0123456789abcdef0123456789abcdef";

    static (Scene Scene, string Handoff, Process Updater, Process Owner) Begin(string newClient, bool restart)
    {
        var scene = new Scene(newClient);
        var handoff = Path.Combine(scene.Dir, "handoff");
        Directory.CreateDirectory(handoff);
        var owner = Scene.Start("sleep", ["60"]);
        string[] extra = ["--owner-handoff", handoff, "--owner-nonce", Nonce, "--target-version", "2.0.0", "--wait-pid", owner.Id.ToString()];
        if (restart) extra = [.. extra, "--restart", Path.Combine(scene.Live, "Torvovo.exe")];
        var updater = Scene.Start(Path.Combine(AppContext.BaseDirectory, "norrerex"), scene.Args(extra));
        Scene.WaitFor(Path.Combine(handoff, "ready"));
        Assert.Equal(Nonce, File.ReadAllText(Path.Combine(handoff, "ready")));
        return (scene, handoff, updater, owner);
    }

    [Fact]
    public void CommitThenReplacementReadyGivesHealthAndAppliedResult()
    {
        var client = "#!/bin/sh\necho $$ > \"$(dirname \"$0\")/new.pid\"\nexec </dev/null >/dev/null 2>&1\nwhile :; do\n" +
            "  printf '" + Nonce + "\\n2.0.0\\n%s\\n%s\\n%s\\n%s' $$ $$ $$ $(date +%s%3N) > {DIR}/handoff/.rr && mv {DIR}/handoff/.rr {DIR}/handoff/replacement-ready\n" +
            "  sleep 0.5\ndone\n";
        var (scene, handoff, updater, owner) = Begin(client, restart: true);
        using (scene) using (updater) using (owner)
        {
            // A cancel left by another run does not carry this nonce and cancels nothing.
            File.WriteAllText(Path.Combine(handoff, "cancel"), "fedcba9876543210fedcba9876543210");
            File.WriteAllText(Path.Combine(handoff, "commit"), Nonce);
            owner.Kill();
            Assert.True(updater.WaitForExit(90_000));
            Assert.Equal(0, updater.ExitCode);
            Assert.Equal("applied\n" + Nonce, File.ReadAllText(Path.Combine(handoff, "result")));
            Assert.StartsWith(Nonce + "\n2.0.0\n", File.ReadAllText(Path.Combine(handoff, "health")));
            Assert.Equal("2.0.0", scene.Text("version.txt"));
            Assert.False(File.Exists(scene.Package));
        }
    }

    [Fact]
    public void CancelBeforeCommitLeavesTheInstallAndReportsFailed()
    {
        var (scene, handoff, updater, owner) = Begin(Scene.Healthy, restart: false);
        using (scene) using (updater) using (owner)
        {
            File.WriteAllText(Path.Combine(handoff, "cancel"), Nonce);
            Assert.True(updater.WaitForExit(30_000));
            Assert.Equal(1, updater.ExitCode);
            Assert.False(owner.HasExited);
            owner.Kill();
            Assert.Equal("failed\n" + Nonce, File.ReadAllText(Path.Combine(handoff, "result")));
            Assert.Equal("1.0.0", scene.Text("version.txt"));
            Assert.True(File.Exists(scene.Package));
        }
    }
}

public class UpdateFlowRules
{
    [Fact]
    public void PackageIsExtractedOnlyWhenItsSha256Matches()
    {
        using var scene = new Scene(Scene.Healthy);
        var stage = Path.Combine(scene.Dir, "stage");
        var ex = Assert.Throws<UpdaterFailException>(() => UpdateFlow.PrepareStaged(scene.Package, new string('a', 64), stage));
        Assert.Contains("sha256 mismatch", ex.Message);
        Assert.False(Directory.Exists(Path.Combine(stage, "Torvovo")));
        UpdateFlow.PrepareStaged(scene.Package, scene.Sha, stage);
        Assert.True(File.Exists(Path.Combine(stage, "Torvovo", "Torvovo.exe")));
    }

    [Theory]
    [InlineData(true, true, true, true, false, true)]    // healthy update: the backup is no longer needed
    [InlineData(false, true, true, true, false, false)]  // no live install: the work dir may hold the only copy
    [InlineData(true, true, true, false, false, false)]  // unhealthy and not rolled back: backup is the good copy
    [InlineData(true, false, true, false, true, true)]   // rolled back: the backup went back live
    [InlineData(true, false, false, false, false, true)] // not applied, nothing moved
    [InlineData(true, true, false, false, false, false)] // not applied but a backup is still there
    public void WorkDirIsKeptWhileItMayHoldTheOnlyGoodInstall(bool install, bool backup, bool applied, bool succeeded, bool rolledBack, bool expected) =>
        Assert.Equal(expected, UpdateFlow.CanDeleteWorkDir(install, backup, applied, succeeded, rolledBack));
}
