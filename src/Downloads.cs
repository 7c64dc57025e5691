namespace Titanfall2VR.Core;

using System.Security.Cryptography;

/// <summary>One thing we download: name, address, file name, size and hash. Any mismatch is
/// refused, never silently used.</summary>
internal sealed class DownloadItem
{
    public string Name;       // shown to the user
    public string Url;
    public string FileName;   // on the wire AND in the folder
    public string Sha256;     // lower-case hex, required
    public string Sha512;     // optional second lock, checked the same way when present
    public long Size;
}

/// <summary>
/// A download we refuse over the wrong size or hash. The message is shown to the user as it stands.
/// </summary>
internal sealed class HashMismatchException : Exception
{
    public HashMismatchException(string what) : base("The " + what + " file we downloaded is not the one we tested; it may have been changed or replaced. Nothing was installed. Please look for a newer version of this package.") { }
}

/// <summary>
/// A download that could not be finished, with an error the user can act on; the message is shown as it stands.
/// </summary>
internal sealed class DownloadFailedException : Exception
{
    public DownloadFailedException(string what, string why)
        : base("Could not download " + what + ". " + why + " Check your internet connection and try again, or choose a file you already have.") { }
}

/// <summary>
/// Gets exactly the files the ledger names, checks size and hashes while writing, and never
/// keeps a file that does not match, so the next try starts clean.
/// </summary>
internal sealed class Downloader
{
    private readonly Titanfall2VR.Host.IHost host;
    private readonly Paths paths;
    private readonly Log log;

    public Downloader(Titanfall2VR.Host.IHost host, Paths paths, Log log)
    {
        this.host = host;
        this.paths = paths;
        this.log = log;
    }

    public string CachePath(DownloadItem item) => Path.Combine(paths.Downloads, item.FileName);

    /// <summary>
    /// Size is compared first, so a file of the wrong length is refused before either hash is
    /// computed.
    /// </summary>
    public bool Matches(DownloadItem item, string path)
        => host.FileExists(path)
           && host.FileSize(path) == item.Size
           && Hash.Sha256File(host, path) == item.Sha256
           && (item.Sha512 == null || Hash.Sha512File(host, path) == item.Sha512);

    /// <summary>Fast look in the cache, no download. A file that does not match is removed.</summary>
    public bool Cached(DownloadItem item)
    {
        string dest = CachePath(item);
        if (!host.FileExists(dest)) return false;
        if (Matches(item, dest)) return true;
        log.Write("cache: " + item.FileName + " does not match its pin; removed");
        // A file that does not match is deleted so the next Fetch downloads it again and does not
        // keep failing on it.
        host.DeleteFile(dest);
        return false;
    }

    /// <summary>
    /// Returns the verified path in the cache, or throws. Progress goes through ui when given
    /// (status, percent, cancelled).
    /// </summary>
    public string Fetch(DownloadItem item, IUi ui)
    {
        if (Cached(item))
        {
            log.Write("download: " + item.Name + " already in the cache, checked");
            return CachePath(item);
        }

        string dest = CachePath(item);
        // Writing goes to ".part" and is renamed only after it checks out, so dest only ever holds
        // a verified file.
        string part = dest + ".part";
        log.Write("download: " + item.Name + " from " + item.Url);
        if (ui != null) ui.Status("Downloading " + item.Name + "...");
        Stream body;
        long advertised;
        try { body = host.OpenDownload(item.Url, out advertised); }
        catch (Titanfall2VR.Host.OfflineException off)
        { throw new DownloadFailedException(item.Name, off.Message); }
        // A 404 on a pinned URL means the bytes are not the ones this release tested: the
        // same outcome as a wrong size or hash.
        catch (Titanfall2VR.Host.NotFoundException)
        { throw new HashMismatchException(item.Name); }
        bool ok = false;
        try
        {
            using (body)
            using (Stream file = host.CreateFile(part))
            using (IncrementalHash sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            using (IncrementalHash sha512 = IncrementalHash.CreateHash(HashAlgorithmName.SHA512))
            {
                byte[] buffer = new byte[65536];
                long total = 0;
                int n;
                while ((n = body.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Cancel is checked once per 64 KiB block; the throw reaches the finally,
                    // which removes the partial file.
                    if (ui != null && ui.Cancelled)
                        throw new DownloadFailedException(item.Name, "It was cancelled.");
                    total += n;
                    // Reading stops once more than Size bytes arrive; total is then over Size, so
                    // the check below refuses the file.
                    if (total > item.Size) break; // counted, then judged below with the rest
                    file.Write(buffer, 0, n);
                    sha256.AppendData(buffer, 0, n);
                    sha512.AppendData(buffer, 0, n);
                    // A Size of 0 would divide by zero. Example: 32768 of 131072 bytes gives 25
                    // percent.
                    if (item.Size > 0 && ui != null)
                        ui.Progress((int)(total * 100 / item.Size));
                }
                string gotSha256 = Convert.ToHexString(sha256.GetHashAndReset()).ToLowerInvariant();
                string gotSha512 = Convert.ToHexString(sha512.GetHashAndReset()).ToLowerInvariant();
                // The file is closed before the refusal or the move, so the later rename is not
                // blocked by an open handle.
                file.Dispose();
                // The SHA-512 is always computed but only compared when one is pinned.
                if (total != item.Size || gotSha256 != item.Sha256
                    || (item.Sha512 != null && gotSha512 != item.Sha512))
                {
                    log.Write("download: " + item.Name + " REFUSED: " + total + " bytes, sha256 " + gotSha256
                        + (item.Sha512 != null ? ", sha512 " + gotSha512 : "")
                        + " (pinned " + item.Size + " bytes, " + item.Sha256
                        + (item.Sha512 != null ? ", " + item.Sha512 : "") + ")");
                    throw new HashMismatchException(item.Name);
                }
            }
            ok = true;
        }
        catch (System.IO.IOException io)
        {
            // Only IOException becomes a download failure; HashMismatchException and a cancel pass
            // through unchanged.
            throw new DownloadFailedException(item.Name, "The download stopped (" + io.Message + ").");
        }
        finally
        {
            if (!ok)
            {
                // Best effort: remove the partial file. A GuardViolation still arrives typed.
                try
                {
                    host.DeleteFile(part);
                }
                catch (Exception ignored) when (!(ignored is Titanfall2VR.Host.GuardViolation))
                {
                }
            }
        }

        host.MoveFile(part, dest);
        log.Write("download: " + item.Name + " OK, sha256 " + item.Sha256);
        return dest;
    }

    /// <summary>
    /// Checks a file the user chose, when nothing is downloaded: copied into the cache only
    /// if it is exactly what we expect.
    /// </summary>
    public string Adopt(DownloadItem item, string chosen)
    {
        if (!Matches(item, chosen))
        {
            log.Write("chosen file for " + item.Name + " REFUSED (does not match the tested copy): " + chosen);
            throw new HashMismatchException(item.Name);
        }

        // The copy overwrites any older cached copy; the chosen file itself is left as it was.
        host.CopyFile(chosen, CachePath(item), true);
        log.Write("chosen file for " + item.Name + " accepted: " + chosen);
        return CachePath(item);
    }
}
