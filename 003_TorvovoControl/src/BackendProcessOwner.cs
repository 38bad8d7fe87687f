/*
 * Starts, watches and stops one local backend child process, and reports its health as snapshots.
 * BackendBootstrap turns paths and network settings into a BackendStartSpec. EnsureAsync first
 * probes /healthz, and it launches a child only when nothing answers and no owned child is alive.
 * A launch verifies the executable digest, builds the arguments and account routes, starts the
 * child in a job object and polls until it is ready. EnsureAsync and DisposeAsync hold a
 * one-permit semaphore while they change the process, job and pinned file handle. Start failures
 * go to the fault callback and become snapshot fault codes; caller cancellation and use after
 * disposal are thrown instead.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using LanviTia;

namespace Torvovo.Control;

public sealed record BackendStartSpec(
	string Executable,
	string SHA256,
	string InstallRoot,
	string Listen,
	string PublicPeers,
	global::LanviTia.Settings Network);

public sealed record BackendSnapshot(
	bool Available,
	bool Owned,
	int? Pid,
	string? Fault,
	int? HttpStatus = null)
{
	public string? RoutingFault { get; init; }
}

public static class BackendBootstrap
{
	public static string DefaultListen => ClientProfile.BackendListen;

	public static BackendProcessOwner Create(
		string root,
		string executable,
		string sha,
		Action<string, Exception> fault,
		string? listen = null,
		string? publicPeers = null,
		string? fixtureSettingsDirectory = null,
		Action<string, bool>? privateOutput = null)
	{
		// The root is made absolute first, so the local settings path and every later Path.Combine
		// under InstallRoot rest on an absolute base.
		root = Path.GetFullPath(root);
		// With a fixture directory, shared settings come from <dir>/Torvovo/settings.json instead
		// of the SettingsService path; local settings always come from the install root.
		var network = SettingsAuthority.Load(
			fixtureSettingsDirectory is null
				? SettingsService.SettingsPath()
				: Path.Combine(Path.GetFullPath(fixtureSettingsDirectory), "Torvovo", "settings.json"),
			ClientSettingsPaths.LocalSettingsPath(root), null);
		return new BackendProcessOwner(new(Path.GetFullPath(executable), sha, root,
			listen ?? ClientProfile.BackendListen,
			publicPeers ?? ClientProfile.FleetAccountApiPeers, network), fault, privateOutput);
	}
}

/// <summary>Owns exactly one child backend. Never uses ports as process identity.</summary>
public sealed class BackendProcessOwner : IAsyncDisposable
{
	readonly BackendStartSpec _spec;
	/// <summary>
	/// Only one permit exists, so an ensure and a dispose never change _process, _job or _file at
	/// the same time.
	/// </summary>
	readonly SemaphoreSlim _gate = new(1, 1);
	readonly Action<string, Exception> _fault;
	readonly Action<string, bool>? _privateOutput;
	readonly HttpClient _http;
	readonly Uri _health;
	Process? _process;
	/// <summary>
	/// This holds the verified executable open with FileShare.Read while the child runs, so no
	/// other handle can open it for writing after it was hashed.
	/// </summary>
	FileStream? _file;
	JobObjectGuard? _job;
	string? _routingFault;
	string? _selectedExecutable;
	BackendSnapshot? _lastSnapshot;
	/// <summary>
	/// The value is 0 until DisposeAsync swaps it to 1, and it never goes back.
	/// </summary>
	int _disposed;

	// Unknown binaries use the help capability query instead of this digest allowlist.
	internal static bool HasVerifiedDesktopCapabilities(string sha256) =>
		sha256.Equals("794a83aff7b6cd2c0d154e5a6081b0ea311c7a0e1eedd3457b7169308283acfa", StringComparison.OrdinalIgnoreCase) ||
		sha256.Equals("8e4be23885a965782a5f70047fa25a8251bbf07192381aeac05f4f2f93a7baab", StringComparison.OrdinalIgnoreCase);

	bool Alive
	{
		get
		{
			// The field is read once into a local, so a concurrent reset cannot null it between
			// the checks; if HasExited throws, the child counts as not alive.
			try { var item = _process; return item is not null && !item.HasExited; }
			catch { return false; }
		}
	}
	public int? OwnedPid => Alive ? _process!.Id : null;
	internal BackendSnapshot? LastSnapshot => Volatile.Read(ref _lastSnapshot);
	public string SelectedExecutable => Volatile.Read(ref _selectedExecutable) ?? _spec.Executable;

	public BackendProcessOwner(BackendStartSpec spec, Action<string, Exception> fault, Action<string, bool>? privateOutput = null)
	{
		// The client uses no proxy and follows no redirects, and its timeout is infinite because
		// each probe sets its own 600 ms budget.
		_http = new(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false })
		{ Timeout = Timeout.InfiniteTimeSpan };
		if (!IPEndPoint.TryParse(spec.Listen, out var endpoint) || !IPAddress.IsLoopback(endpoint!.Address))
			throw new ArgumentException("backend_listen_invalid");
		_spec = spec;
		_fault = fault;
		_privateOutput = privateOutput;
		_health = new Uri($"http://{endpoint}/healthz");
	}

	/// <summary>
	/// Exceptions from the callback are swallowed, so reporting a fault never aborts a start or a
	/// dispose.
	/// </summary>
	void Report(string stage, Exception error)
	{ try { _fault(stage, error); } catch {} }

	BackendSnapshot State(bool available, string? fault, int? status = null) =>
		new(available, Alive, OwnedPid, fault, status) { RoutingFault = _routingFault };

	public async Task<BackendSnapshot> ProbeAsync(CancellationToken cancellation = default)
	{
		try
		{
			using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
			budget.CancelAfter(TimeSpan.FromMilliseconds(600));
			// Only the status code is needed, so the body is never read.
			using var response = await _http.GetAsync(_health, HttpCompletionOption.ResponseHeadersRead, budget.Token);
			// A 503, for example, gives Available false, fault "backend_http_503" and HttpStatus
			// 503. An expired budget becomes "backend_timeout", while caller cancellation is
			// rethrown.
			return State(response.IsSuccessStatusCode,
				response.IsSuccessStatusCode ? null : $"backend_http_{(int)response.StatusCode}",
				(int)response.StatusCode);
		}
		catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
		catch (Exception error) { return State(false, error is OperationCanceledException ? "backend_timeout" : "backend_unreachable"); }
	}

	public async Task<BackendSnapshot> EnsureAsync(CancellationToken cancellation = default)
	{
		await _gate.WaitAsync(cancellation);
		try
		{
			var snapshot = await EnsureCoreAsync(cancellation);
			// The snapshot is published with a volatile write, so LastSnapshot readers outside the
			// gate see the latest result.
			Volatile.Write(ref _lastSnapshot, snapshot);
			return snapshot;
		}
		finally { _gate.Release(); }
	}

	async Task<BackendSnapshot> EnsureCoreAsync(CancellationToken cancellation)
	{
		var status = await ProbeAsync(cancellation);
		// DisposeAsync sets the flag before it waits on the gate, so an ensure that gets the gate
		// afterwards throws here instead of starting a new child.
		ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
		// Any HTTP answer, even an error status, means something already listens on the port, and
		// a live owned child may still be starting; in both cases no second launch is made.
		if (status.Available || status.HttpStatus is not null || Alive) return status;
		_process?.Dispose(); _process = null;
		_job?.Dispose(); _job = null;
		_file?.Dispose(); _file = null;
		try
		{
			// A SHA-256 hex digest has 64 characters; anything else blocks the launch before any
			// file is opened.
			if (_spec.SHA256.Length != 64 || !_spec.SHA256.All(Uri.IsHexDigit))
				return State(false, "backend_integrity_unavailable");
			var executable = PinSelectedBackend();
			if (executable is null) return State(false, "backend_integrity_failed");
			Volatile.Write(ref _selectedExecutable, executable);
			var start = new ProcessStartInfo(executable)
			{
				WorkingDirectory = _spec.InstallRoot,
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				StandardOutputEncoding = Encoding.UTF8,
				StandardErrorEncoding = Encoding.UTF8
			};
			foreach (var argument in BackendLaunchPlanBuilder.BaseArguments(_spec.InstallRoot, _spec.Listen)) start.ArgumentList.Add(argument);
			string? usage = null;
			// Allowlisted digests skip the help query, and usage stays null.
			var verifiedDesktopBackend = HasVerifiedDesktopCapabilities(_spec.SHA256);
			if (!verifiedDesktopBackend)
			{
				try
				{
					// The help runner gets CancellationToken.None, so only the wait stops after 4
					// seconds or on cancellation. A timeout is reported, and routing continues
					// with null usage.
					usage = await Task.Run(() => LocalServerFlags.HelpRunner(executable), CancellationToken.None)
						.WaitAsync(TimeSpan.FromSeconds(4), cancellation);
					if (!LocalServerFlags.IsDefiniteUsage(usage))
						Report("backend-capability-query", new IOException("backend_help_unavailable"));
				}
				catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
				catch (Exception error) { Report("backend-capability-query", error); }
			}
			var routeApplied = BackendLaunchPlanBuilder.ApplyAccountRoutes(start, _spec.PublicPeers, usage, out var routingFault, verifiedDesktopBackend);
			// The routing fault is stored so that every later snapshot carries it, until a launch
			// applies routes.
			_routingFault = routeApplied ? null : routingFault;
			ToolEnv.DisableProxyForChildProcess(start, _spec.Network);
			if (!routeApplied)
			{
				// When routes cannot be applied, remote access is turned off but the child still
				// starts.
				BackendLaunchPlanBuilder.DisableRemote(start);
				Report("backend-routing", new IOException(routingFault!));
			}
			Directory.CreateDirectory(Path.Combine(_spec.InstallRoot, "server-state"));
			var process = new Process{StartInfo = start};
			process.OutputDataReceived += (_, e) => Output(e.Data, false);
			process.ErrorDataReceived += (_, e) => Output(e.Data, true);
			try
			{
				// _process is set only after a confirmed start. A failed job assignment is only
				// reported.
				if (!ProcessStartEvidence.Start(process)) throw new IOException("backend_start_failed");
				_process = process;
				_job = new JobObjectGuard();
				if (!_job.AssignProcess(process))
					Report("backend-job-fallback", new IOException("OS job assignment unavailable; owned process cleanup remains active."));
				process.BeginOutputReadLine(); process.BeginErrorReadLine();
			}
			catch
			{
				// The whole process tree is killed and the fields are cleared; rethrowing sends
				// the error to the outer catch, which reports "backend-start".
				try { if (!process.HasExited) process.Kill(true); } catch {}
				process.Dispose(); _process = null; _job?.Dispose(); _job = null;
				throw;
			}
			// The child is polled every 75 ms for up to 5 seconds. If the deadline passes while it
			// is still alive, the last probe result is returned.
			var deadline = DateTime.UtcNow.AddSeconds(5);
			do
			{
				status = await ProbeAsync(cancellation);
				if (status.Available) return status;
				if (!Alive)
				{
					Report("backend-exited", new IOException($"backend exited before HTTP readiness (exit_status=0x{process.ExitCode:X8})"));
					return State(false, "backend_exited");
				}
				await Task.Delay(75, cancellation);
			} while (DateTime.UtcNow < deadline);
			return status;
		}
		catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
		catch (Exception error)
		{
			Report("backend-start", error);
			// The pinned file is released only if no child is running from it.
			if (!Alive) { _file?.Dispose(); _file = null; }
			return State(false, "backend_start_failed");
		}
	}

	// Prefers the exact bin/obvitor-server.exe from the active installation when it
	// carries the verified digest.
	// Never upgrade to another executable name or an unverified file.
	string? PinSelectedBackend()
	{
		var active = Path.Combine(_spec.InstallRoot, "bin", "obvitor-server.exe");
		// Use the installation's bin/obvitor-server.exe only if it exists, differs from the configured
		// path and has the same digest. IO or access failures fall back to the configured
		// executable.
		if (!active.Equals(_spec.Executable, StringComparison.OrdinalIgnoreCase) && File.Exists(active))
		{
			// Read errors on the installation copy fall back to the configured path. Errors on the
			// configured path reach EnsureCoreAsync and give "backend_start_failed".
			try { _file = OpenVerifiedBackend(active); }
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
			if (_file is not null) return active;
		}
		_file = OpenVerifiedBackend(_spec.Executable);
		return _file is null ? null : _spec.Executable;
	}

	FileStream? OpenVerifiedBackend(string path)
	{
		var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
		try
		{
			// Convert.ToHexString returns upper case, hence the case-insensitive comparison. On a
			// match the stream stays open and the caller owns it.
			if (Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(file)).Equals(_spec.SHA256, StringComparison.OrdinalIgnoreCase))
				return file;
		}
		catch { file.Dispose(); throw; }
		file.Dispose();
		return null;
	}

	void Output(string? line, bool error)
	{
		// A null line marks the end of the redirected stream.
		if (line is null) return;
		try { _privateOutput?.Invoke(line, error); }
		catch {}
	}

	public async ValueTask DisposeAsync()
	{
		// Only the first call proceeds; later calls return at once.
		if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
		// This waits for any running ensure to finish, so it cannot start a child during teardown.
		await _gate.WaitAsync();
		try
		{
			if (_process is not null)
			{
				if (!_process.HasExited) _process.Kill(true);
				// If the child has not exited within 5 seconds, the TimeoutException is reported,
				// and the finally block still releases everything.
				await _process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
			}
		}
		catch (Exception error) { Report("backend-stop", error); }
		finally
		{
			_job?.Dispose(); _job = null; _process?.Dispose(); _process = null;
			_file?.Dispose(); _file = null; _http.Dispose(); _gate.Release();
		}
	}
}
