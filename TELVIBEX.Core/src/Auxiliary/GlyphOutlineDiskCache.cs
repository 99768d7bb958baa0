/*
 * Stores decoded glyph outlines on disk so they do not have to be decoded again. Each font gets
 * one binary file, named from a hash of the font path, its last write time and its size.
 * GetOrLoadFont creates one FontEntry per path and reads that file once into an in-memory index
 * keyed by codepoint. TryGet reads only from that index. Put appends a record to the file and adds
 * it to the index, both under the entry's lock. Each file is a 16-byte header followed by
 * variable-length records, and a torn record at the end is cut off on the next load. Any I/O
 * failure turns the cache into a no-op rather than throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TELVIBEX.Core.Auxiliary;

/// <summary>
/// Persistent cache of decoded FreeType glyph outlines, one append-only binary file per
/// font. The file name is derived from the font path, its last write time and its size,
/// so a changed font gets a fresh cache file.
/// </summary>
internal static class GlyphOutlineDiskCache
{
	/// <summary>
	/// FilePath stays null when no cache directory or key could be made. Put then skips writing,
	/// and the entry stays an empty in-memory index.
	/// </summary>
	private sealed class FontEntry
	{
		public string FilePath;

		public Dictionary<uint, FreeTypeNative.OutlineData> Index = new Dictionary<uint, FreeTypeNative.OutlineData>();

		public readonly object WriteLock = new object();
	}

	private struct OutlineRecord
	{
		public uint Codepoint;

		public FreeTypeNative.OutlineData Data;
	}

	private const uint MAGIC = 1112295256u;

	private const int VERSION = 1;

	/// <summary>
	/// The header holds the magic value, the version and two reserved ints. These are written as
	/// zero and skipped on read.
	/// </summary>
	private const int HEADER_SIZE = 16;

	private static readonly ConcurrentDictionary<string, FontEntry> _Fonts = new ConcurrentDictionary<string, FontEntry>(StringComparer.OrdinalIgnoreCase);

	private static string _CacheRoot;

	/// <summary>
	/// Set once when the cache directory cannot be created. After that every lookup and store
	/// returns at once.
	/// </summary>
	private static volatile bool _Disabled;

	private static readonly object _RootLock = new object();

	/// <summary>
	/// Uses double-checked locking, so the directory is created at most once. If that fails, the
	/// root becomes an empty string, which callers treat as "no cache".
	/// </summary>
	private static string GetCacheRoot()
	{
		if (_CacheRoot != null)
		{
			return _CacheRoot;
		}
		lock (_RootLock)
		{
			if (_CacheRoot != null)
			{
				return _CacheRoot;
			}
			try
			{
				string text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TELVIBEX", "GlyphCache");
				Directory.CreateDirectory(text);
				_CacheRoot = text;
			}
			catch
			{
				_Disabled = true;
				_CacheRoot = string.Empty;
			}
			return _CacheRoot;
		}
	}

	/// <summary>
	/// The key is the first 8 bytes of the SHA-256 hash as 16 hex characters. The hashed text is
	/// the lower-cased path, the UTC write ticks and the length, with -1 for a missing file.
	/// Editing the font changes the key, so the old cache file is simply no longer used.
	/// </summary>
	private static string ComputeFontKey(string fontPath)
	{
		try
		{
			FileInfo fileInfo = new FileInfo(fontPath);
			long lastWriteTicks = fileInfo.LastWriteTimeUtc.Ticks;
			long length = (fileInfo.Exists ? fileInfo.Length : (-1));
			string s = $"{fontPath.ToLowerInvariant()}|{lastWriteTicks}|{length}";
			using SHA256 sha256 = SHA256.Create();
			byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(s));
			StringBuilder stringBuilder = new StringBuilder(16);
			for (int i = 0; i < 8; i++)
			{
				stringBuilder.AppendFormat("{0:x2}", hash[i]);
			}
			return stringBuilder.ToString();
		}
		catch
		{
			return null;
		}
	}

	private static FontEntry GetOrLoadFont(string fontPath)
	{
		if (_Disabled || string.IsNullOrEmpty(fontPath))
		{
			return null;
		}
		// The factory can run more than once for the same path under contention. Only one result
		// is stored, and the others are dropped.
		return _Fonts.GetOrAdd(fontPath, delegate(string fp)
		{
			FontEntry fontEntry = new FontEntry();
			string cacheRoot = GetCacheRoot();
			if (string.IsNullOrEmpty(cacheRoot))
			{
				return fontEntry;
			}
			string text = ComputeFontKey(fp);
			if (text == null)
			{
				return fontEntry;
			}
			fontEntry.FilePath = Path.Combine(cacheRoot, text + ".glb");
			if (File.Exists(fontEntry.FilePath))
			{
				LoadIndex(fontEntry);
			}
			return fontEntry;
		});
	}

	/// <summary>
	/// Reads every record into the index, and a later record for the same codepoint replaces an
	/// earlier one. A short file or a header mismatch leaves the index empty. The file is opened
	/// read-write so a torn tail can be cut off.
	/// </summary>
	private static void LoadIndex(FontEntry entry)
	{
		try
		{
			using FileStream fileStream = new FileStream(entry.FilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
			if (fileStream.Length < HEADER_SIZE)
			{
				return;
			}
			using BinaryReader binaryReader = new BinaryReader(fileStream);
			if (binaryReader.ReadUInt32() != MAGIC || binaryReader.ReadInt32() != VERSION)
			{
				return;
			}
			binaryReader.ReadInt32();
			binaryReader.ReadInt32();
			while (fileStream.Position < fileStream.Length)
			{
				long position = fileStream.Position;
				if (!TryReadRecord(binaryReader, out var rec))
				{
					try
					{
						// Cutting the file back to the start of the bad record lets later appends
						// follow a valid record.
						fileStream.SetLength(position);
					}
					catch
					{
					}
					break;
				}
				entry.Index[rec.Codepoint] = rec.Data;
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Record layout: codepoint, advance, point count and contour count as 32-bit values, then X/Y
	/// int pairs, one tag byte per point, and one 16-bit index per contour.
	/// </summary>
	private static bool TryReadRecord(BinaryReader br, out OutlineRecord rec)
	{
		rec = default(OutlineRecord);
		try
		{
			uint codepoint = br.ReadUInt32();
			int advanceX = br.ReadInt32();
			int pointCount = br.ReadInt32();
			int contourCount = br.ReadInt32();
			// Counts outside 0–65536 points or 0–8192 contours mark the data as corrupt. This
			// keeps a bad length from causing a huge allocation.
			if (pointCount < 0 || contourCount < 0 || pointCount > 65536 || contourCount > 8192)
			{
				return false;
			}
			FreeTypeNative.FT_Vector[] points = new FreeTypeNative.FT_Vector[pointCount];
			for (int i = 0; i < pointCount; i++)
			{
				points[i].x = br.ReadInt32();
				points[i].y = br.ReadInt32();
			}
			// ReadBytes returns fewer bytes at end of stream instead of throwing, so the length
			// check catches a record cut off inside its tags.
			byte[] tags = ((pointCount > 0) ? br.ReadBytes(pointCount) : Array.Empty<byte>());
			if (tags.Length != pointCount)
			{
				return false;
			}
			short[] contours = new short[contourCount];
			for (int j = 0; j < contourCount; j++)
			{
				contours[j] = br.ReadInt16();
			}
			rec.Codepoint = codepoint;
			rec.Data = new FreeTypeNative.OutlineData
			{
				Points = points,
				Tags = tags,
				Contours = contours,
				AdvanceX = advanceX
			};
			return true;
		}
		catch
		{
			return false;
		}
	}

	public static bool TryGet(string fontPath, uint codepoint, out FreeTypeNative.OutlineData outline)
	{
		outline = null;
		FontEntry fontEntry = GetOrLoadFont(fontPath);
		if (fontEntry == null)
		{
			return false;
		}
		// The lock is needed because Index is a plain Dictionary that Put can change at the same
		// time.
		lock (fontEntry.WriteLock)
		{
			return fontEntry.Index.TryGetValue(codepoint, out outline);
		}
	}

	public static void Put(string fontPath, uint codepoint, FreeTypeNative.OutlineData outline)
	{
		if (_Disabled || outline == null)
		{
			return;
		}
		FontEntry fontEntry = GetOrLoadFont(fontPath);
		if (fontEntry == null || string.IsNullOrEmpty(fontEntry.FilePath))
		{
			return;
		}
		lock (fontEntry.WriteLock)
		{
			// A codepoint already in the index is never written again, so the file holds at most
			// one record per codepoint added since load.
			if (fontEntry.Index.ContainsKey(codepoint))
			{
				return;
			}
			try
			{
				// The header is rewritten when the file is missing or shorter than a header.
				// SetLength(0) first drops any partial header.
				bool writeHeader = !File.Exists(fontEntry.FilePath) || new FileInfo(fontEntry.FilePath).Length < HEADER_SIZE;
				using FileStream fileStream = new FileStream(fontEntry.FilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
				fileStream.Seek(0L, SeekOrigin.End);
				using BinaryWriter binaryWriter = new BinaryWriter(fileStream);
				if (writeHeader)
				{
					fileStream.SetLength(0L);
					binaryWriter.Write(MAGIC);
					binaryWriter.Write(VERSION);
					binaryWriter.Write(0);
					binaryWriter.Write(0);
				}
				// A null Points or Contours array is stored as a zero count.
				int pointCount = ((outline.Points != null) ? outline.Points.Length : 0);
				int contourCount = ((outline.Contours != null) ? outline.Contours.Length : 0);
				binaryWriter.Write(codepoint);
				binaryWriter.Write(outline.AdvanceX);
				binaryWriter.Write(pointCount);
				binaryWriter.Write(contourCount);
				for (int i = 0; i < pointCount; i++)
				{
					binaryWriter.Write(outline.Points[i].x);
					binaryWriter.Write(outline.Points[i].y);
				}
				if (pointCount > 0)
				{
					if (outline.Tags != null && outline.Tags.Length == pointCount)
					{
						binaryWriter.Write(outline.Tags);
					}
					else
					{
						// Missing or mismatched tags are written as zero bytes, so the record
						// keeps the layout that TryReadRecord expects.
						binaryWriter.Write(new byte[pointCount]);
					}
				}
				for (int j = 0; j < contourCount; j++)
				{
					binaryWriter.Write(outline.Contours[j]);
				}
				binaryWriter.Flush();
			}
			catch
			{
				return;
			}
			// The index is updated only after the write has succeeded. A failed append therefore
			// leaves the codepoint uncached, so a later Put can try again.
			fontEntry.Index[codepoint] = outline;
		}
	}

	/// <summary>
	/// Only the in-memory entries are dropped, and the files stay on disk. With no argument, every
	/// font is dropped and will be reloaded on next use.
	/// </summary>
	public static void Invalidate(string fontPath = null)
	{
		if (string.IsNullOrEmpty(fontPath))
		{
			_Fonts.Clear();
		}
		else
		{
			_Fonts.TryRemove(fontPath, out var _);
		}
	}

	public static int LoadedFontCount => _Fonts.Count;

	public static int GetIndexedGlyphCount(string fontPath)
	{
		if (_Fonts.TryGetValue(fontPath ?? string.Empty, out var value))
		{
			return value.Index.Count;
		}
		return 0;
	}
}
