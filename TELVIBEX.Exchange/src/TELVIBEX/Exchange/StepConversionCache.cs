/*
 * Caches the B-rep output of STEP conversion on disk, keyed by the SHA-256 of the source file and
 * an identifier of the converter build. TryOpen hashes the source and keeps it open for the
 * instance's lifetime; Restore copies a cached B-rep into a job folder only when its JSON manifest
 * and content hash match, Store writes a new entry and trims the cache, and Invalidate drops an
 * entry's manifest. I/O, permission and JSON failures make these methods report a miss or do
 * nothing rather than throw.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace TELVIBEX.Exchange;

/// <summary>Checksum-guarded cache of proven-safe STEP converter output on the same machine.</summary>
internal sealed class StepConversionCache : IDisposable
{
    /// <summary>
    /// Upper bound both for a single cached B-rep and for the total size of all .brep files kept
    /// under the cache folder.
    /// </summary>
    internal const long MaximumBytes = 256L * 1024 * 1024;
    /// <summary>
    /// Hashes the native converter DLL beside the StepReader assembly once per process, so
    /// replacing that DLL changes ConverterId and older entries stop matching.
    /// </summary>
    private static readonly Lazy<string> NativeConverterId = new(() =>
    {
        using FileStream file = File.OpenRead(
            Path.Combine(Path.GetDirectoryName(typeof(Occt.Helper.StepReader).Assembly.Location)!, "SOLROVIA.StepNative.dll"));
        return Convert.ToHexString(SHA256.HashData(file));
    });
    private readonly FileStream _source;
    private readonly string _root;
    private readonly string _entry;
    private readonly string _sourceHash;
    /// <summary>
    /// Module version IDs differ between builds of those assemblies, so entries written by another
    /// build of either assembly or the native DLL do not match.
    /// </summary>
    internal static string ConverterId =>
        typeof(Occt.Helper.StepReader).Module.ModuleVersionId.ToString("N") + "-"
        + typeof(StepImportProcess).Module.ModuleVersionId.ToString("N") + "-" + NativeConverterId.Value;

    private StepConversionCache(FileStream source, string sourceHash, string root)
    {
        _source = source;
        _sourceHash = sourceHash;
        _root = root;
        // Entry base path; .brep and .json are appended for the geometry and its manifest.
        _entry = Path.Combine(root, ConverterId + "-" + sourceHash);
    }

    internal static StepConversionCache TryOpen(string source, System.Threading.CancellationToken cancellation)
    {
        FileStream file = null;
        try
        {
            // FileShare.Read lets others read but not write while this handle is open, which lasts
            // until Dispose, so the hashed content cannot be rewritten by others meanwhile.
            file = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // Hashing in 128 KiB chunks lets cancellation be checked between chunks of a large
            // file.
            var buffer = new byte[128 * 1024];
            int read;
            while ((read = file.Read(buffer)) > 0)
            {
                cancellation.ThrowIfCancellationRequested();
                sha.AppendData(buffer, 0, read);
            }

            string sandbox = Environment.GetEnvironmentVariable("TELVIBEX_SANDBOX_ROOT");
            // A non-blank TELVIBEX_SANDBOX_ROOT replaces the per-user local application data
            // folder as the cache base.
            string local = string.IsNullOrWhiteSpace(sandbox)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLROVIA")
                : sandbox;
            return new StepConversionCache(file, Convert.ToHexString(sha.GetHashAndReset()),
                Path.Combine(local, "Cache", "StepConversion-v1"));
        }
        catch (OperationCanceledException)
        {
            file?.Dispose();
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            file?.Dispose();
            // A source that cannot be opened or read yields null, meaning no cache for this
            // import; the handle is disposed on each failure path.
            return null;
        }
    }

    internal bool Restore(string job)
    {
        try
        {
            string manifestPath = _entry + ".json";
            // The 4096-byte limit keeps an oversized or corrupt manifest from being read into
            // memory.
            if (!File.Exists(manifestPath) || new FileInfo(manifestPath).Length > 4096)
            {
                return false;
            }

            Manifest manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(manifestPath));
            // The ?. makes a null manifest fail the first comparison, so the remaining members are
            // not read on null.
            if (manifest?.Source != _sourceHash || manifest.Converter != ConverterId
                || manifest.Length <= 0 || manifest.Length > MaximumBytes)
            {
                return false;
            }

            using var cached = new FileStream(_entry + ".brep", FileMode.Open, FileAccess.Read, FileShare.Read);
            // Length and SHA-256 of the .brep must both match the manifest, so truncated or
            // altered cache files are a miss.
            if (cached.Length != manifest.Length
                || Convert.ToHexString(SHA256.HashData(cached)) != manifest.Geometry)
            {
                return false;
            }

            // Hashing read the stream to its end, so it is rewound before copying.
            cached.Position = 0;
            using var destination = File.Create(Path.Combine(job, "cached-model.brep"));
            cached.CopyTo(destination);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                         or JsonException or System.Security.SecurityException)
        {
            try
            {
                // Removes a partly written copy so a failed restore does not leave a truncated
                // cached-model.brep in the job folder.
                File.Delete(Path.Combine(job, "cached-model.brep"));
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            return false;
        }
    }

    internal void Invalidate()
    {
        try
        {
            // Deleting only the manifest is enough: Restore treats a missing manifest as a miss,
            // and the next Store overwrites the .brep.
            File.Delete(_entry + ".json");
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (System.Security.SecurityException)
        {
        }
    }

    internal void Store(string exactFile)
    {
        string temporary = null;
        try
        {
            var info = new FileInfo(exactFile);
            if (info.Length <= 0 || info.Length > MaximumBytes)
            {
                return;
            }

            Directory.CreateDirectory(_root);
            // A unique temporary name keeps concurrent stores of the same entry from writing to
            // one file.
            temporary = _entry + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.Copy(exactFile, temporary);
            using var stream = File.OpenRead(temporary);
            var manifest = new Manifest
            {
                Source = _sourceHash,
                Converter = ConverterId,
                Length = stream.Length,
                Geometry = Convert.ToHexString(SHA256.HashData(stream))
            };
            stream.Close();
            // The .brep is renamed into place before its manifest is written; an older manifest
            // paired with the new .brep fails Restore's hash check.
            File.Move(temporary, _entry + ".brep", true);
            // The temporary path is free again after the move and is reused for the manifest text.
            File.WriteAllText(temporary, JsonSerializer.Serialize(manifest));
            File.Move(temporary, _entry + ".json", true);

            long total = 0;
            // Newest first: sizes accumulate and every file once the running total passes
            // MaximumBytes is deleted with its manifest; with files of 200, 50 and 10 MiB, the
            // third brings the total to 260 MiB and is removed.
            foreach (FileInfo cached in new DirectoryInfo(_root).EnumerateFiles("*.brep")
                         .OrderByDescending(f => f.LastWriteTimeUtc))
            {
                total += cached.Length;
                if (total <= MaximumBytes)
                {
                    continue;
                }

                try
                {
                    cached.Delete();
                    File.Delete(Path.ChangeExtension(cached.FullName, ".json"));
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                        or System.Security.SecurityException)
        {
        }
        finally
        {
            if (temporary is not null)
            {
                try
                {
                    // Cleans up when a step failed before the final rename; after a successful
                    // store the temporary path no longer exists.
                    File.Delete(temporary);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Releases the source handle and with it the write restriction taken in TryOpen.
    /// </summary>
    public void Dispose() => _source.Dispose();

    /// <summary>
    /// Serialized as the .json manifest; Restore compares Source and Converter to the current key
    /// and uses Length and Geometry to verify the .brep.
    /// </summary>
    private sealed class Manifest
    {
        public string Source { get; set; }
        public string Converter { get; set; }
        public string Geometry { get; set; }
        public long Length { get; set; }
    }
}
