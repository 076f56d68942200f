// Stand-in for Mint.Client, the licensing client library of the store that sells Vigil (not served by
// any registry). Its local part does the real work of the trial: the first use starts 14 days kept in
// the licence folder, and past them the trial has ended and Vigil may not run. Its server part always
// refuses: no key is ever accepted, no licence is ever confirmed, and no update is ever offered.
namespace Mint.Client;

public enum LicenceState { Trial, TrialExpired, Valid, Unlicensed, TrialEnded = TrialExpired }

public enum CheckOutcome { Fresh, Unreachable, Rejected }

/// <summary>A licence the server issued. The stand-in never issues one.</summary>
public sealed class Licence
{
    public DateTimeOffset UpdatesUntil { get; init; }
    public DateTimeOffset? OfflineUntil { get; init; }
}

public sealed record LicenceStatus(LicenceState State, string Message, DateTimeOffset? TrialEnds = null)
{
    public bool CanRun => State is LicenceState.Trial or LicenceState.Valid;
    public Licence? Licence { get; init; }
    public bool LicenceFileRejected { get; init; }
}

public sealed record ActivationResult(bool Success, string Message, LicenceStatus Status);

public sealed record RefreshResult(CheckOutcome Outcome, LicenceStatus Status);

public sealed record UpdateInfo(string Version, long Size, string Notes);

public sealed record UpdateCheck(UpdateInfo? Update, bool Entitled, string LatestVersion, string RenewUrl);

public sealed class MintUnreachableException() : Exception("The licence server could not be reached.");

public sealed class UpdateVerificationException(string message) : Exception(message);

public sealed class LicenceClient(string folder)
{
    static readonly TimeSpan TrialLength = TimeSpan.FromDays(14);

    /// <summary>What this PC holds: the trial, started on first use.</summary>
    public LicenceStatus Load()
    {
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, "trial");
        var now = DateTimeOffset.UtcNow;
        long started;
        if (!File.Exists(file)) File.WriteAllText(file, (started = now.ToUnixTimeSeconds()).ToString());
        else if (!long.TryParse(File.ReadAllText(file).Trim(), out started)) started = 0;   // a damaged record has ended
        var ends = DateTimeOffset.FromUnixTimeSeconds(started) + TrialLength;
        var left = (int)Math.Ceiling((ends - now).TotalDays);
        return left > 0
            ? new(LicenceState.Trial, $"Trial: {left} day{(left == 1 ? "" : "s")} left.", ends)
            : new(LicenceState.TrialExpired, "The 14-day trial has ended.", ends);
    }

    public Task<ActivationResult> ActivateAsync(string key, CancellationToken ct = default) =>
        Task.FromResult(new ActivationResult(false, "The licence server did not accept this key.", Load()));

    public Task<RefreshResult> RefreshAsync(bool force = false, CancellationToken ct = default) =>
        Task.FromResult(new RefreshResult(CheckOutcome.Rejected, Load()));

    public Task<bool> DeactivateAsync(CancellationToken ct = default) => Task.FromResult(false);

    public Task<UpdateCheck> CheckForUpdateAsync(CancellationToken ct = default) =>
        Task.FromException<UpdateCheck>(new MintUnreachableException());

    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double>? progress = null, CancellationToken ct = default) =>
        Task.FromException<string>(new MintUnreachableException());

    public void LaunchInstaller(string path, UpdateInfo update, string arguments, bool elevated) =>
        throw new UpdateVerificationException("No verified update has been downloaded.");
}
