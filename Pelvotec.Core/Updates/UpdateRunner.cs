/*
 * Runs one update: it recovers an interrupted switch, fetches the feed under a byte cap, parses it
 * with the public key and lets UpdatePolicy decide from the app id, installed version and last
 * recorded sequence. On Install it reuses a verifying download.zip or downloads one, verifies it,
 * installs it and records the sequence; both files sit in the installer's root. Caught exceptions
 * of the listed types become an UpdateReport outcome.
 */
using System.Globalization;

namespace Pelvotec.Core.Updates;

public sealed class UpdateRunner
{
    HttpClient http;
    UpdatePublicKey key;
    string appId;
    Uri feedUrl;
    AppInstaller installer;

    public UpdateRunner(
        HttpClient http, UpdatePublicKey key, string appId,
        Uri feedUrl, AppInstaller installer)
    {
        this.http = http;
        this.key = key;
        this.appId = appId;
        this.feedUrl = feedUrl;
        this.installer = installer;
    }

    public Task<UpdateReport> RunAsync(CancellationToken cancel)
    {
        return RunAsync(install: true, cancel);
    }

    async Task<UpdateReport> RunAsync(bool install, CancellationToken cancel)
    {
        if (install)
        {
            // An I/O or access failure while recovering ends the run as InstallFailed before any
            // network request.
            try { installer.RecoverInterruptedSwitch(); }
            catch (Exception e)
                when (e is IOException
                    || e is UnauthorizedAccessException)
            {
                return new UpdateReport(UpdateOutcome.InstallFailed,
                    e.GetType().Name);
            }
        }

        byte[] feed;
        try
        {
            // Reading past UpdateFeed.MaxLength raises InvalidDataException, and HttpClient
            // timeouts surface as TaskCanceledException; both are reported as FeedUnreachable.
            feed = await GetLimitedAsync(
                    feedUrl, UpdateFeed.MaxLength, cancel)
                .ConfigureAwait(false);
        }
        catch (Exception e)
            when (e is HttpRequestException
                || e is IOException
                || e is TaskCanceledException
                || e is InvalidDataException)
        {
            return new UpdateReport(UpdateOutcome.FeedUnreachable,
                e.GetType().Name);
        }

        // A null Release means the feed was refused; the detail joins Error and Field, and Trim
        // drops the trailing space when Field is empty.
        FeedResult parsed = UpdateFeed.Parse(feed, key);
        SignedRelease? release = parsed.Release;
        if (release == null)
            return new UpdateReport(UpdateOutcome.FeedRefused,
                $"{parsed.Error} {parsed.Field}".Trim());

        // The last sequence is null when update-state.txt is missing, unreadable or not digits
        // alone.
        UpdateDecision decision = UpdatePolicy.Decide(
            release, appId, installer.InstalledVersion(),
            ReadLastSequence());
        // A fixed name lets a download left by an earlier run be found and reused.
        string download = Path.Combine(installer.Root, "download.zip");
        if (decision == UpdateDecision.UpToDate)
        {
            // Being up to date still records the sequence (it is only ever raised), and any
            // leftover download is discarded.
            WriteLastSequence(release.Sequence);
            TryDeleteFile(download);
            return new UpdateReport(UpdateOutcome.UpToDate,
                decision.ToString(), release.Version);
        }

        if (decision != UpdateDecision.Install)
        {
            TryDeleteFile(download);
            return new UpdateReport(UpdateOutcome.ReleaseRefused,
                decision.ToString(), release.Version);
        }

        Directory.CreateDirectory(installer.Root);
        // The finally block deletes download.zip on every exit from the try, including refusals
        // and install errors, unless keepDownload is set.
        bool keepDownload = false;
        try
        {
            // A leftover file is used only if it verifies against this release; otherwise
            // DownloadAsync overwrites it, since FileMode.Create truncates.
            VerifiedPackage? package = TryReuse(download, release);
            if (package == null)
            {
                try
                {
                    await DownloadAsync(release, download, cancel)
                        .ConfigureAwait(false);
                }
                catch (Exception e)
                    when (e is HttpRequestException
                        || e is IOException
                        || e is TaskCanceledException
                        || e is InvalidDataException)
                {
                    // This includes a body longer than release.PackageSize, which CopyLimitedAsync
                    // rejects.
                    return new UpdateReport(UpdateOutcome.DownloadFailed,
                        e.GetType().Name, release.Version);
                }

                PackageResult verified = PackageVerifier.Verify(
                    download, release, key);
                if (verified.Package == null)
                    return new UpdateReport(UpdateOutcome.PackageRefused,
                        verified.Error.ToString(), release.Version);
                package = verified.Package;
            }

            // The package is disposed when this block exits, before the sequence is written and
            // before the finally deletes the file.
            using (package)
            {
                if (!install)
                {
                    // Already on disk, verified: leave it there.
                    keepDownload = true;
                    return new UpdateReport(
                        UpdateOutcome.Ready, "", release.Version);
                }

                InstallError? installFailure;
                // A returned InstallError is reported as PackageRefused; a thrown I/O, access or
                // data exception as InstallFailed.
                try { installFailure = installer.Install(package); }
                catch (Exception e)
                    when (e is IOException
                        || e is UnauthorizedAccessException
                        || e is InvalidDataException)
                {
                    return new UpdateReport(UpdateOutcome.InstallFailed,
                        e.GetType().Name, release.Version);
                }
                if (installFailure != null)
                    return new UpdateReport(UpdateOutcome.PackageRefused,
                        installFailure.ToString(), release.Version);
            }

            // Reached only after a successful install, so a failed install never advances the
            // stored sequence.
            WriteLastSequence(release.Sequence);
            string? kept = installer.KeptSetupProblem;
            // A kept-setup problem adds a note to the detail, but the outcome stays Installed.
            string detail = kept != null
                ? "kept installer not replaced (" + kept + ")" : "";
            return new UpdateReport(UpdateOutcome.Installed, detail,
                release.Version);
        }
        finally
        {
            if (!keepDownload) TryDeleteFile(download);
        }
    }

    /// <summary>
    /// A missing file or an I/O or access error yields null, so the caller downloads again instead
    /// of failing.
    /// </summary>
    VerifiedPackage? TryReuse(string path, SignedRelease release)
    {
        if (!File.Exists(path)) return null;
        try
        {
            return PackageVerifier.Verify(path, release, key).Package;
        }
        catch (Exception e)
            when (e is IOException || e is UnauthorizedAccessException)
        {
            return null;
        }
    }

    static void TryDeleteFile(string path)
    {
        try { File.Delete(path); }
        catch (Exception e)
            when (e is IOException || e is UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// ResponseHeadersRead lets the body be streamed under the cap; a non-success status throws
    /// HttpRequestException, which RunAsync catches.
    /// </summary>
    async Task<byte[]> GetLimitedAsync(
        Uri url, int maxBytes, CancellationToken cancel)
    {
        using HttpResponseMessage response = await http.GetAsync(
                url, HttpCompletionOption.ResponseHeadersRead, cancel)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using Stream body = await response.Content
            .ReadAsStreamAsync(cancel).ConfigureAwait(false);
        using MemoryStream buffer = new MemoryStream();
        await CopyLimitedAsync(body, buffer, maxBytes, cancel)
            .ConfigureAwait(false);
        return buffer.ToArray();
    }

    async Task DownloadAsync(
        SignedRelease release, string path, CancellationToken cancel)
    {
        using HttpResponseMessage response = await http.GetAsync(
                release.PackageUrl,
                HttpCompletionOption.ResponseHeadersRead, cancel)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using Stream body = await response.Content
            .ReadAsStreamAsync(cancel).ConfigureAwait(false);
        await using FileStream file = new FileStream(
            path, FileMode.Create, FileAccess.Write, FileShare.None);
        await CopyLimitedAsync(body, file, release.PackageSize,
            cancel).ConfigureAwait(false);
    }

    static async Task CopyLimitedAsync(
        Stream from, Stream to, long maxBytes, CancellationToken cancel)
    {
        // The total is checked before each write, so a chunk crossing the cap is never written:
        // with a cap of 100,000, two reads of 81,920 reach 163,840 and throw with one chunk
        // stored.
        byte[] chunk = new byte[81920];
        long total = 0;
        int read;
        while ((read = await from.ReadAsync(chunk, cancel)
                   .ConfigureAwait(false)) > 0)
        {
            total += read;
            if (total > maxBytes)
                throw new InvalidDataException(
                    "More bytes than allowed.");
            await to.WriteAsync(chunk.AsMemory(0, read), cancel)
                .ConfigureAwait(false);
        }
    }

    string StatePath => Path.Combine(
        installer.Root, "update-state.txt");

    long? ReadLastSequence()
    {
        try
        {
            // NumberStyles.None accepts digits only, so signs, separators and inner spaces fail
            // the parse and give null; Trim first removes outer whitespace such as a trailing
            // newline.
            return long.TryParse(
                    File.ReadAllText(StatePath).Trim(),
                    NumberStyles.None, CultureInfo.InvariantCulture,
                    out long value)
                ? value : null;
        }
        catch (Exception e)
            when (e is IOException || e is UnauthorizedAccessException)
        {
            return null;
        }
    }

    void WriteLastSequence(long sequence)
    {
        try
        {
            long? before = ReadLastSequence();
            // The stored value only increases: with 7 stored, sequence 5 leaves the file as is and
            // 9 replaces it; any I/O or access failure is ignored.
            if (before != null && sequence <= before.Value) return;
            File.WriteAllText(StatePath,
                sequence.ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception e)
            when (e is IOException || e is UnauthorizedAccessException)
        {
        }
    }
}
