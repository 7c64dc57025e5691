using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Titanfall2VR.Host;

namespace Titanfall2VR.Core
{
    // File hashing for the payload lock: every listed file's SHA-256 and byte count.
    internal static class Hash
    {
        /// <summary>SHA-256 of a byte array, lower-case hex, no prefix.</summary>
        public static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

        /// <summary>SHA-256 of a file's contents on disk (null if it does not exist).</summary>
        public static string Sha256File(Host.IHost host, string path)
        {
            if (!host.FileExists(path)) return null;
            using var fs = host.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
        }

        /// <summary>SHA-512 of a file's contents on disk (null if it does not exist).</summary>
        public static string Sha512File(Host.IHost host, string path)
        {
            if (!host.FileExists(path)) return null;
            using var fs = host.OpenRead(path);
            return Convert.ToHexString(SHA512.HashData(fs)).ToLowerInvariant();
        }

        /// <summary>
        /// A hash shorter than 8 characters is returned whole.
        /// </summary>
        public static string Short(string h) => h == null ? "(none)" : h.Substring(0, Math.Min(8, h.Length)); // first 8 hex digits
    }

    internal sealed class PayloadFile
    {
        public string Rel;
        public string Sha256;    // lower-case hex
        public long Size;        // in bytes; compared first in verification
        internal Func<byte[]> Load;
        /// <summary>
        /// Calls Load every time; nothing is cached.
        /// </summary>
        public byte[] Bytes() => Load();
    }

    /// <summary>
    /// The set of files this installer may write, each with an expected SHA-256 and size
    /// (from payload.lock). Read either from a folder on disk or out of this executable.
    /// <see cref="Version"/> identifies the payload build.
    /// </summary>
    internal sealed class Payload
    {
        public Version Version { get; private set; }
        public IReadOnlyList<PayloadFile> Files => files;
        public string Source { get; private set; }
        readonly List<PayloadFile> files = new List<PayloadFile>();

        // The executable's version with the fourth part dropped.
        public static Version ExeVersion
        {
            // No assembly version gives 1.0.0. An unset Build (-1) becomes 0, so version 2.3 gives
            // 2.3.0.
            get { var v = typeof(Payload).Assembly.GetName().Version ?? new Version(1, 0, 0); return new Version(v.Major, v.Minor, Math.Max(0, v.Build)); }
        }

        /// <summary>The files compiled in (the release executable).</summary>
        public static Payload Embedded()
        {
            var asm = typeof(Payload).Assembly;
            var p = new Payload { Version = ExeVersion, Source = "embedded" };

            // payload.lock lists what may be installed: the SHA-256 and size
            // per relative path, each file embedded as a "payload/" resource.
            var lockBytes = ReadResource(asm, "payload.lock");
            if (lockBytes == null) throw new System.IO.InvalidDataException("This file is damaged (no payload.lock inside).");
            var res = asm.GetManifestResourceNames()
                .Where(n => n.StartsWith("payload/", StringComparison.Ordinal))
                .ToDictionary(n => n.Substring("payload/".Length).Replace('\\', '/'), n => n, StringComparer.Ordinal);
            // Decoded as ASCII, so any non-ASCII byte in a path becomes '?' and will not match a
            // resource.
            var lockText = System.Text.Encoding.ASCII.GetString(lockBytes);
            foreach (var (rel, sha, size) in ParseLock(lockText))
            {
                // Every line in payload.lock needs a resource. Resources that are not listed are
                // ignored.
                if (!res.TryGetValue(rel, out var rn)) throw new System.IO.InvalidDataException("This file is damaged (" + rel + " is missing inside).");
                // The resource is read only when Bytes() is called, and again on every call.
                p.files.Add(new PayloadFile { Rel = rel, Sha256 = sha, Size = size, Load = () => ReadResource(asm, rn) });
            }
            return p;
        }

        /// <summary>Loose files in a folder (build and source mode).</summary>
        public static Payload FromDir(Host.IHost host, string dir)
        {
            var p = new Payload { Source = dir };
            // bundle.json must hold a "version" string in Version.Parse form. Otherwise this
            // throws.
            var bundle = JsonNode.Parse(System.Text.Encoding.UTF8.GetString(host.ReadAllBytes(System.IO.Path.Combine(dir, "bundle.json"))));
            p.Version = Version.Parse(bundle["version"].GetValue<string>());
            foreach (var (rel, sha, size) in ParseLock(System.Text.Encoding.ASCII.GetString(host.ReadAllBytes(System.IO.Path.Combine(dir, "payload.lock")))))
            {
                var full = System.IO.Path.Combine(dir, "payload", rel.Replace('/', System.IO.Path.DirectorySeparatorChar));
                // The file is not read here. A missing file only shows up when Load runs.
                p.files.Add(new PayloadFile { Rel = rel, Sha256 = sha, Size = size, Load = () => host.ReadAllBytes(full) });
            }
            return p;
        }

        // "<hex64>  <size>  <rel>" per line; # comments and blank lines ignored.
        static IEnumerable<(string rel, string sha, long size)> ParseLock(string text)
        {
            foreach (var raw in text.Split('\n'))
            {
                // Trimming '\r' lets the file use CRLF line endings.
                var line = raw.Trim('\r', ' ');
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // The limit of 3 keeps a relative path that contains two spaces in one piece.
                var parts = line.Split(new[] { "  " }, 3, StringSplitOptions.None);
                if (parts.Length != 3) throw new System.IO.InvalidDataException("payload.lock line not understood: " + line);
                // The hash is lower-cased to match Hash.Sha256. A size that is not a number throws
                // from long.Parse, not InvalidDataException.
                yield return (parts[2], parts[0].ToLowerInvariant(), long.Parse(parts[1]));
            }
        }

        // The whole resource as bytes, or null when it is not there.
        static byte[] ReadResource(Assembly asm, string name)
        {
            using var s = asm.GetManifestResourceStream(name);
            if (s == null) return null;
            using var ms = new System.IO.MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }

        /// <summary>Every payload file whose bytes no longer match payload.lock, by relative path.</summary>
        public List<string> Verify()
        {
            var bad = new List<string>();
            foreach (var f in files)
            {
                var b = f.Bytes();
                // A null load counts as bad. The size check runs first, so a file with the wrong
                // length is never hashed.
                if (b == null || b.Length != f.Size || Hash.Sha256(b) != f.Sha256) bad.Add(f.Rel);
            }
            return bad;
        }

        /// <summary>
        /// Exact ordinal match on the relative path; null when no file has it.
        /// </summary>
        public PayloadFile Get(string rel) => files.FirstOrDefault(f => f.Rel == rel);

        // A payload file made at install time, with the hash and size of its own bytes.
        public static PayloadFile Generated(string rel, byte[] data) =>
            new PayloadFile { Rel = rel, Sha256 = Hash.Sha256(data), Size = data.Length, Load = () => data };

        /// <summary>
        /// "oxrmc/Titanfall2VR.ini" is a different file from the own-tracker form that IsOxrmcForm
        /// names.
        /// </summary>
        public static bool IsTunable(string rel) =>
            rel == Bundle.GameLinkTuningRel
            || rel == Bundle.OxrmcGameIniRel
            || rel == Bundle.BridgeTuningRel;

        // Everything installed: all files but art/ and the own-tracker OXRMC form.
        public IEnumerable<PayloadFile> Installable =>
            files.Where(f => !f.Rel.StartsWith("art/", StringComparison.Ordinal) && !Paths.IsOxrmcForm(f.Rel));
    }
}
