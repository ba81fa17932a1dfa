/*
 * Carves video containers from candidate offsets collected elsewhere and, in thorough mode,
 * salvages damaged NTFS file records and reads deletion hints from the NTFS change journal. MP4,
 * MOV and HEIF starts are checked by walking their top-level boxes and matched against separately
 * parsed movie metadata; MJPEG AVIs are rebuilt by matching an idx1 index to chunks found on the
 * volume. The fields videoComparisons and aviComparedBytes are shared caps on matching work across
 * every candidate. ObserveJournal gathers up to two `$J` stream attributes, and FinishNtfsSalvage
 * later uses them only when exactly one was seen. TransportCrc and TransportSection validate
 * single-packet MPEG transport table sections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace AlleZa
{
	public sealed partial class MetadataRecovery
	{
		/// <summary>
		/// Counts one matching attempt against a search-wide total and checks for cancellation. The
		/// 50,001st call throws IOException, which RecoverVideos does not catch, so every remaining
		/// video candidate is abandoned rather than just the current one.
		/// </summary>
		void ComparisonBudget()
		{
			token.ThrowIfCancellationRequested();
			if (++videoComparisons > 50000) throw new IOException("The video search reached its 50,000 matching-attempt limit. Earlier results remain available.");
		}

		/// <summary>
		/// Runs three passes in a fixed order: AVI starts first, then every movie metadata offset
		/// is parsed into a list, and only then are movie starts matched against that complete
		/// list. Format errors are swallowed per offset so one bad candidate does not stop the
		/// others.
		/// </summary>
		void RecoverVideos()
		{
			foreach (long pos in aviStarts)
			{
				try { RecoverAvi(pos); }
				catch (InvalidDataException) { }
				catch (OverflowException) { }
			}
			var movies = new List<MovieInfo>();
			foreach (long pos in movieMetadata)
			{
				try { MovieInfo m = ReadMovie(pos); if (m != null) movies.Add(m); }
				catch (InvalidDataException) { }
				catch (OverflowException) { }
				catch (InvalidOperationException) { }
			}
			foreach (long pos in movieStarts)
			{
				try { RecoverMovie(pos, movies); }
				catch (InvalidDataException) { }
				catch (OverflowException) { }
			}
		}

		void RecoverMovie(long at, List<MovieInfo> movies)
		{
			// The values pos, mdatStart and mdatEnd are relative to at, while inlineMoov holds an
			// absolute volume offset so it can be compared with MovieInfo.At.
			long pos = 0, mdatStart = -1, mdatEnd = -1, inlineMoov = -1;
			string ext = "mp4";
			bool heif = false, heifMeta = false;
			var extents = new List<Extent>();
			// Walks at most 1024 top-level boxes and keeps at least 8 bytes in range for a box
			// header, within the remaining volume or MaxProbeBytes, whichever is smaller.
			for (int box = 0; box < 1024 && pos <= Math.Min(reader.Length - at, MaxProbeBytes) - 8; box++)
			{
				token.ThrowIfCancellationRequested();
				byte[] h = reader.Read(at + pos, (int)Math.Min(16, reader.Length - at - pos));
				long size = BE32(h, 0);
				int header = 8;
				string type = Ascii(h, 4, 4);
				// A 32-bit size of 1 means a 64-bit size follows at byte 8 and the header grows to
				// 16 bytes. For example, bytes 00 00 00 01 m d a t followed by a 64-bit 0x200 give
				// size 512 with a 16-byte header.
				if (size == 1)
				{
					if (h.Length < 16) return;
					size = BE64(h, 8);
					header = 16;
				}
				// Stops the walk at a second ftyp, an unknown box type, or a size that is smaller
				// than its header or runs past the probe limit. A size of 0 fails the header
				// check, so pos then marks the end of the last box that was accepted.
				if ((box != 0 && type == "ftyp") || size < header || size > Math.Min(reader.Length - at, MaxProbeBytes) - pos || !new[] { "ftyp", "moov", "mdat", "free", "skip", "wide", "meta", "uuid" }.Contains(type)) break;
				if (box == 0)
				{
					// The first box must be a plausibly sized ftyp, otherwise the offset is not a
					// container start.
					if (type != "ftyp" || size < 16 || size > 4096) return;
					string brand = Ascii(h, 8, 4);
					heif = new[] { "heic", "heix", "hevc", "hevx", "mif1", "msf1" }.Contains(brand);
					// The major brand at byte 8 picks the extension: HEIF brands give heic, "qt  "
					// gives mov, and any other brand gives mp4.
					ext = heif ? "heic" : brand == "qt  " ? "mov" : "mp4";
				}
				// A second moov makes the layout ambiguous, so the candidate is dropped.
				if (type == "moov") { if (inlineMoov >= 0) return; inlineMoov = at + pos; }
				if (type == "meta") heifMeta = true;
				if (type == "mdat")
				{
					if (size <= header) return;
					// Only the first mdat sets mdatStart, while mdatEnd follows the last one. Each
					// mdat payload is added to extents for sample checking.
					if (mdatStart < 0) mdatStart = pos + header;
					mdatEnd = pos + size;
					extents.Add(new Extent { Offset = pos + header, Length = size - header });
				}
				pos += size;
			}
			if (heif)
			{
				// A HEIF candidate is reported only when both meta and mdat were seen; its length
				// is the extent of the box walk.
				if (heifMeta && mdatStart >= 0) AddHit(new ContentHit { At = at, Length = pos, Extension = ext, Check = "HEIF container boundaries (image not decoded)" });
				return;
			}
			if (mdatStart < 0) return;
			if (inlineMoov >= 0)
			{
				// An inline moov must correspond to a parsed metadata entry at exactly the same
				// offset before its sample tables are checked against the mdat extents.
				MovieInfo mi = movies.FirstOrDefault(m => m.At == inlineMoov);
				if (mi != null && MovieSamples(at, extents, mi)) AddHit(new ContentHit { At = at, Length = pos, Extension = ext, Check = "Movie sample tables, media ranges and video framing (not decoded)" });
				return;
			}
			// Without an inline moov, the container must end exactly at an mdat, which suggests
			// its moov was stored somewhere else.
			if (pos != mdatEnd) return;
			var matches = new List<MovieInfo>();
			foreach (MovieInfo mi in movies)
			{
				// Only considers metadata lying wholly outside the candidate's own byte range.
				if (mi.At >= at + pos || mi.At + mi.Size <= at)
				{
					ComparisonBudget();
					if (MovieSamples(at, extents, mi)) matches.Add(mi);
					// A second match already makes the result ambiguous, so further comparisons
					// would be wasted.
					if (matches.Count > 1) break;
				}
			}
			if (matches.Count != 1)
			{
				if (matches.Count > 1) log.WriteLine("Ambiguous MP4 metadata match at byte " + at + "; reconstruction skipped.");
				return;
			}
			MovieInfo m0 = matches[0];
			string name = "Reassembled-" + at.ToString("X") + "." + ext;
			string location = "Video at byte " + at + " / original folder unknown";
			string state = "Separated movie metadata rejoined · check playback";
			// The output is the media prefix followed by the separated moov. For example, pos 1000
			// and a 200-byte moov give 1200 bytes from two ranges.
			long size2 = pos + m0.Size;
			var ranges = new List<Extent> { new Extent { Offset = at, Length = pos }, new Extent { Offset = m0.At, Length = m0.Size } };
			Save(name, location, state, size2, ranges, null, "movie:" + at + ":" + m0.At, null, null, "Video reconstruction", 0);
			log.WriteLine("Movie candidate: intact media at " + at + ", separated moov at " + m0.At + "; sample framing checked, decoding still required.");
		}

		/// <summary>
		/// Confirms an MJPEG AVI at the given offset by walking its RIFF chunks and requiring
		/// exactly one idx1 index whose entries map onto matching chunks. An intact file is
		/// reported as a hit; scattered chunks are saved as a reassembly.
		/// </summary>
		void RecoverAvi(long at)
		{
			byte[] head = reader.Read(at, 12);
			// The RIFF size field excludes the 8-byte chunk header. For example, a stored value of
			// 1000 gives a total of 1008.
			long total = U32(head, 4) + 8;
			if (total < 128 || total > MaxProbeBytes || total > reader.Length) return;
			long pos = 12, movi = -1, moviEnd = -1;
			bool hdrl = false, mjpg = false;
			// Walks up to 128 chunks after the 12-byte RIFF header, within the first 8 MiB, and
			// stops at the movi list.
			for (int block = 0; block < 128 && pos < total - 12 && pos < 1L << 23 && at + pos <= reader.Length - 12; block++)
			{
				byte[] h = reader.Read(at + pos, 12); long size = U32(h, 4);
				if (size < 4 || size > total - pos - 8) return;
				string fourcc = Ascii(h, 0, 4), type = Ascii(h, 8, 4);
				// The movi end includes the pad byte that follows an odd-sized chunk.
				if (fourcc == "LIST" && type == "movi") { movi = pos; moviEnd = pos + 8 + size + (size & 1); break; }
				if (fourcc == "LIST" && type == "hdrl")
				{
					if (size > 1 << 20 || size > reader.Length - at - pos - 8) return;
					hdrl = true;
					byte[] d = reader.Read(at + pos + 8, (int)size);
					// Sets mjpg when any stream header in hdrl declares a video stream with the
					// MJPG handler.
					for (int i = 0; i + 16 <= d.Length; i++)
						if (Ascii(d, i, 4) == "strh" && U32(d, i + 4) >= 48 && Ascii(d, i + 8, 4) == "vids" && Ascii(d, i + 12, 4) == "MJPG") mjpg = true;
				}
				// Odd sizes are padded to word alignment. For example, size 5 advances 8 + 5 + 1 =
				// 14 bytes.
				pos += 8 + size + (size & 1);
			}
			if (!hdrl || !mjpg || movi < 0 || moviEnd > total - 8) return;
			// An AVI index names where individual frames are. Even one unique
			// candidate must be validated, not just a competing candidate.
			var matches = new List<List<Extent>>();
			foreach (long i1Start in aviIndexes)
			{
				if (i1Start > reader.Length - 8) continue;
				byte[] ind = reader.Read(i1Start, 8);
				uint indexBytes = U32(ind, 4);
				// The index must hold whole 16-byte entries and exactly fill the space from the
				// end of movi to the end of the RIFF, including its own 8-byte header.
				if (indexBytes < 48 || indexBytes > 1 << 24 || indexBytes % 16 != 0 ||
					indexBytes + 8 != total - moviEnd ||
					indexBytes > reader.Length - i1Start - 8) continue;
				ComparisonBudget();
				byte[] idx = reader.Read(i1Start + 8, (int)indexBytes);
				// Two index offset bases are tried: relative to the movi fourcc (movi + 8) and
				// relative to the file start. With the first base, an entry offset of 4 lands on
				// movi + 12, where the first chunk is expected.
				long[] bases = new[] { movi + 8, 0L };
				foreach (long indexBase in bases)
				{
					var ranges = new List<Extent> { new Extent { Offset = at, Length = movi + 12 } };
					long expected = movi + 12; bool valid = true;
					for (int entry = 0; entry < indexBytes; entry += 16)
					{
						token.ThrowIfCancellationRequested();
						string id = Ascii(idx, entry, 4);
						uint chunkLength = U32(idx, entry + 12);
						long offset = U32(idx, entry + 8) + indexBase;
						// Entries must be contiguous in index order, non-empty, and must fit
						// inside movi.
						if (offset != expected || chunkLength == 0 || chunkLength > moviEnd - expected - 8) { valid = false; break; }
						List<long> candidates;
						if (!aviChunks.TryGetValue(id + ":" + chunkLength, out candidates)) { valid = false; break; }
						long chunkSize = 8 + chunkLength + (chunkLength & 1);
						// The first two entries (entry < 32) are anchored: their chunk must be
						// found in place at at + offset. Later chunks may come from anywhere, but
						// only when every recorded copy is identical.
						long source = EquivalentAviChunk(candidates, chunkSize, entry < 32 ? at + offset : -1, ranges);
						if (source < 0) { valid = false; break; }
						if (source > reader.Length - chunkSize || (entry < 32 && source != at + offset)) { valid = false; break; }
						// Chunks ending in dc must hold one JPEG whose parsed length equals the
						// chunk length. Chunks ending in wb are accepted unchecked, and any other
						// id fails the whole base.
						if (id.EndsWith("dc", StringComparison.Ordinal))
						{
							ContentHit payload = Jpeg(source + 8, chunkLength);
							if (payload == null || payload.Length != chunkLength) { valid = false; break; }
						}
						else if (!id.EndsWith("wb", StringComparison.Ordinal)) { valid = false; break; }
						ranges.Add(new Extent { Offset = source, Length = chunkSize });
						expected += chunkSize;
					}
					// Each base is accepted only if the chunks tile movi exactly and no two chosen
					// ranges overlap once sorted by offset.
					if (!valid || expected != moviEnd) continue;
					ranges.Add(new Extent { Offset = i1Start, Length = indexBytes + 8 });
					long place = -1; bool ordered = true;
					foreach (Extent e in ranges.OrderBy(r => r.Offset))
					{
						if (e.Offset < place) { ordered = false; break; }
						place = e.Offset + e.Length;
					}
					if (!ordered) continue;
					matches.Add(ranges);
				}
				if (matches.Count > 1) break;
			}
			if (matches.Count != 1)
			{
				if (matches.Count > 1) log.WriteLine("Ambiguous AVI index at byte " + at + "; reconstruction skipped.");
				return;
			}
			List<Extent> exact = matches[0];
			// If the extents follow each other from at in list order, the file is intact and is
			// reported as a plain hit instead of being copied from fragments.
			long expectedSize = at;
			bool contiguous = true;
			foreach (Extent e in exact)
			{
				if (e.Offset != expectedSize) contiguous = false;
				expectedSize += e.Length;
			}
			if (contiguous)
			{
				AddHit(new ContentHit { At = at, Length = total, Extension = "avi", Check = "AVI index and JPEG frame structure (not decoded)" });
				return;
			}
			Save("Reassembled-" + at.ToString("X") + ".avi", "Video at byte " + at +
				" / original folder unknown", "AVI fragments matched to index · check playback", total, exact, null, "avi:" + at, null, null, "Video reconstruction", 0);
			log.WriteLine("AVI candidate at byte " + at + ": " + exact.Count + " source extents; index and JPEG markers checked, decoding still required.");
		}

		/// <summary>
		/// Returns a usable source offset for a chunk only when every candidate offset holds
		/// byte-identical span bytes, compared against the first in 64 KiB blocks. It allows 1 to
		/// 64 candidates and a cumulative 128 MiB of compared bytes. The chosen candidate is the
		/// first one that matches the anchor (if an anchor is given) and does not overlap a range
		/// already used.
		/// </summary>
		long EquivalentAviChunk(List<long> offsets, long span, long anchor, List<Extent> used)
		{
			if (offsets.Count == 0 || offsets.Count >= 65) return -1;
			long first = offsets[0];
			if (first > reader.Length - span) return -1;
			foreach (long offset in offsets.Skip(1))
			{
				if (offset > reader.Length - span || aviComparedBytes > 134217728L - span) return -1;
				aviComparedBytes += span;
				ComparisonBudget();
				for (long p = 0; p < span; )
				{
					token.ThrowIfCancellationRequested();
					int n = (int)Math.Min(65536, span - p);
					if (!reader.Read(first + p, n).SequenceEqual(reader.Read(offset + p, n))) return -1;
					p += n;
				}
			}
			foreach (long offset in offsets)
			{
				if ((anchor >= 0 && offset != anchor) || used.Any(x => x.Offset < offset + span && x.Offset + x.Length > offset)) continue;
				return offset;
			}
			return -1;
		}
		/// <summary>
		/// True only if every 512-byte sector touched by [at, at+size) passed its update-sequence
		/// check. For example, at 508 with size 8 needs sectors 0 and 1. Size 0 only checks bounds.
		/// </summary>
		static bool TrustedNtRange(bool[] sectors, int at, int size)
		{
			if (at < 0 || size < 0 || at > sectors.Length * 512 - size) return false;
			for (int sector = at / 512; size > 0 && sector <= (at + size - 1) / 512; sector++)
				if (!sectors[sector]) return false;
			return true;
		}

		/// <summary>
		/// Rebuilds a base FILE record with damaged sectors, keeping only name and unnamed data
		/// attributes that lie wholly in intact sectors. The result goes through NtfsRecord like an
		/// on-disk record. Returns whether any file was added.
		/// </summary>
		bool SalvageNtRecord(Volume v, byte[] raw, long recordAt)
		{
			if (!thorough || raw.Length != v.RecordSize || raw.Length < 1024 || Ascii(raw, 0, 4) != "FILE") return false;
			int usa = U16(raw, 4), sectors = U16(raw, 6), first = U16(raw, 20), used = checked((int)U32(raw, 24));
			// Header checks: the update sequence count must be sectors + 1 (3 for a 1024-byte
			// record), the array must end before the first attribute, the allocated size must
			// equal the record length, only flag bit 0 may be set, and the 64-bit field at byte 32
			// must be zero.
			if (sectors != raw.Length / 512 + 1 || usa < 48 || usa + sectors * 2 > Math.Min(first, 510) ||
				first < 56 || first % 8 != 0 || used < first + 4 || used > raw.Length ||
				U32(raw, 28) != (uint)raw.Length || (U16(raw, 22) & ~0x0001) != 0 ||
				BitConverter.ToUInt64(raw, 32) != 0) return false;
			// The copy named fix gets its original sector tail bytes restored, but only for
			// sectors whose tail matched the update sequence number.
			byte[] fix = (byte[])raw.Clone();
			bool[] ok = new bool[raw.Length / 512];
			for (int s = 0; s < ok.Length; s++)
			{
				int e = (s + 1) * 512 - 2;
				ok[s] = U16(raw, e) == U16(raw, usa);
				if (ok[s]) { fix[e] = raw[usa + (s + 1) * 2]; fix[e + 1] = raw[usa + (s + 1) * 2 + 1]; }
			}
			// Requires an intact first sector and at least one bad sector; fully intact records
			// are not handled here.
			if (!ok[0] || ok.All(x => x)) return false; // no valid/corrupt sector to complete
			var safe = new List<byte[]>();
			int dataStreams = 0, safeNames = 0; bool terminator = false;
			// Stops at the first attribute whose header is not in trusted sectors, so the
			// terminator may never be reached.
			for (int a = first; a <= used - 4 && TrustedNtRange(ok, a, 4); )
			{
				uint type = U32(fix, a);
				if (type == 0xffffffff) { terminator = true; break; }
				if (!TrustedNtRange(ok, a, 24)) break;
				int length = checked((int)U32(fix, a + 4));
				if (length < 24 || length % 8 != 0 || length > used - a || fix[a + 8] > 1) return false;
				if (type == 32) return false; // attribute lists can be non-resident/missing
				// A second unnamed data attribute, or one that is not fully trusted, rejects the
				// record.
				if (type == 0x80 && fix[a + 9] == 0 && (++dataStreams != 1 || !TrustedNtRange(ok, a, length))) return false;
				if (TrustedNtRange(ok, a, length) && (type == 0x30 || (type == 0x80 && fix[a + 9] == 0)))
				{
					byte[] item = new byte[length];
					Buffer.BlockCopy(fix, a, item, 0, length);
					safe.Add(item);
					if (type == 0x30) safeNames++;
				}
				a += length;
			}
			// Requires the end marker, exactly one unnamed data stream, at least one trusted name,
			// and the 16-bit field at byte 18 equal to 1.
			if (!terminator || dataStreams != 1 || safeNames == 0 || U16(fix, 18) != 1) return false;
			byte[] rebuilt = new byte[fix.Length];
			Buffer.BlockCopy(fix, 0, rebuilt, 0, U16(fix, 20));
			int placement = U16(fix, 20);
			foreach (byte[] item in safe)
			{
				// Leaves 8 bytes after the last kept attribute for the end marker.
				if (placement > rebuilt.Length - item.Length - 8) return false;
				item.CopyTo(rebuilt, placement); placement += item.Length;
			}
			BitConverter.GetBytes(0xffffffff).CopyTo(rebuilt, placement);
			// The used-size field becomes the packed attribute end plus the 8-byte marker.
			BitConverter.GetBytes((uint)(placement + 8)).CopyTo(rebuilt, 24);
			// Reapplies the update sequence: each sector's last two bytes move into the array and
			// are replaced by the sequence number, so NtfsRecord can undo the fixups as on disk.
			for (int s = 1; s < sectors; s++)
			{
				int e = s * 512 - 2;
				rebuilt[usa + s * 2] = rebuilt[e]; rebuilt[usa + s * 2 + 1] = rebuilt[e + 1];
				rebuilt[e] = rebuilt[usa]; rebuilt[e + 1] = rebuilt[usa + 1];
			}
			int before = result.Files;
			NtfsRecord(v, rebuilt, recordAt, "Damaged NTFS record", null, false);
			result.AdvancedFiles += result.Files - before;
			if (result.Files > before) log.WriteLine("Damaged NTFS record at " + recordAt + ": recovered attributes from intact sectors only; verify contents.");
			return result.Files > before;
		}

		/// <summary>
		/// Collects distinct `$J` data attributes that are non-resident and have Low 0, taking them
		/// from in-use non-directory records only. Collection stops after two; ReadJournalHints
		/// treats two as a conflict.
		/// </summary>
		void ObserveJournal(byte[] fixedRecord)
		{
			if (!thorough || (U16(fixedRecord, 22) & 0x0003) != 1 || journalStreams.Count >= 2) return;
			List<NtAttribute> atts = NtAttributes(fixedRecord);
			if (atts.Any(a => a.Type == 32)) return; // the listed attributes may be a subset
			foreach (NtAttribute a in atts.Where(a => a.Type == 128 && a.Name == "$J" && a.Nonresident && a.Low == 0))
				if (!journalStreams.Any(x => x.Bytes.SequenceEqual(a.Bytes))) journalStreams.Add(a);
		}
		/// <summary>
		/// Maps a stream offset through the runs in order. For example, with two 4096-byte runs,
		/// offset 5000 skips the first run and starts 904 bytes into the second. Sparse runs leave
		/// zeros. Throws if the runs end before count bytes are filled.
		/// </summary>
		byte[] JournalRange(NtAttribute a, long offset, int count)
		{
			byte[] r = new byte[count]; long at = 0; int o = 0;
			foreach (Extent e in a.Runs)
			{
				token.ThrowIfCancellationRequested();
				if (offset >= at + e.Length) { at += e.Length; continue; }
				long skip = Math.Max(0, offset - at);
				int n = (int)Math.Min(count - o, e.Length - skip);
				if (!e.Zero) Buffer.BlockCopy(reader.Read(e.Offset + skip, n), 0, r, o, n);
				o += n; offset += n; at += e.Length;
				if (o == count) return r;
			}
			throw new InvalidDataException();
		}
		void ReadJournalHints(Volume v)
		{
			if (journalStreams.Count != 1) { if (journalStreams.Count > 1) log.WriteLine("Conflicting NTFS journal streams; journal hints skipped."); return; }
			NtAttribute j = journalStreams[0]; DecodeNtAttribute(v, j);
			// The runs must cover the stream length, and non-sparse runs must not overlap on disk.
			if (j.Runs == null || j.Length <= 0 || j.Runs.Sum(r => r.Length) < j.Length) return;
			List<Extent> runs = j.Runs.Where(r => !r.Zero).OrderBy(r => r.Offset).ToList();
			for (int r = 1; r < runs.Count; r++) if (runs[r - 1].Offset + runs[r - 1].Length > runs[r].Offset) throw new InvalidDataException();
			const long window = 64L << 20, chunk = 1 << 20;
			// Scans only the last 64 MiB, starting on an 8-byte boundary, in 1 MiB chunks.
			long start = Math.Max(0, j.Length - window); start = (start + 7) / 8 * 8;
			if (start != 0) log.WriteLine("Journal scan bounded to the final 64 MiB of the surviving stream.");
			for (long at = start; at < j.Length; at += chunk)
			{
				token.ThrowIfCancellationRequested();
				// Read 1 KiB of lookahead, but do not turn the lookahead
				// into additional independently scanned 8-byte candidate windows.
				int count = (int)Math.Min(chunk, j.Length - at);
				byte[] buffer = JournalRange(j, at, (int)Math.Min(count + 1024, j.Length - at));
				for (int i = 0; i < count && i <= buffer.Length - 60; i += 8)
				{
					uint size = U32(buffer, i);
					int nameLength = U16(buffer, i + 56), nameOffset = U16(buffer, i + 58);
					// Accepts only version 2.0 USN records, 64 to 1024 bytes and 8-byte aligned,
					// whose name lies inside the record.
					if (size < 64 || size > 1024 || (size & 7) != 0 || size > buffer.Length - i ||
						U16(buffer, i + 4) != 2 || U16(buffer, i + 6) != 0 ||
						nameOffset < 60 || (nameOffset & 1) != 0 || nameLength < 2 ||
						nameLength > 510 || (nameLength & 1) != 0 || nameOffset + nameLength > size) continue;
					long usn = BitConverter.ToInt64(buffer, i + 24);
					long timestamp = BitConverter.ToInt64(buffer, i + 32);
					uint reason = U32(buffer, i + 40), flags = U32(buffer, i + 52);
					// The record's USN must equal its own stream offset, the delete reason bit
					// 0x200 must be set, and the timestamp must fall between a fixed lower bound
					// and one day from now.
					if (usn != at + i || (reason & 0x00000200) == 0 || timestamp < 119600064000000000 || timestamp > DateTime.UtcNow.AddDays(1).ToFileTimeUtc()) continue;
					ulong reference = BitConverter.ToUInt64(buffer, i + 8), parent = BitConverter.ToUInt64(buffer, i + 16);
					string name = Encoding.Unicode.GetString(buffer, i + nameOffset, nameLength);
					// Both references need a nonzero upper 16 bits and must differ from each
					// other; names starting with "$" are skipped.
					if ((reference >> 48) == 0 || (parent >> 48) == 0 || reference == parent || !NameOK(name) || name.StartsWith("$")) continue;
					JournalHint h = new JournalHint { Reference = reference, Parent = parent, Name = name, Usn = usn, Directory = (flags & 0x10) != 0 }, old;
					if (journalHints.TryGetValue(reference, out old))
					{
						// Later records for the same reference that disagree on name, parent or
						// directory flag mark the hint as conflicting; the highest USN is kept.
						if (old.Name != name || old.Parent != parent || old.Directory != h.Directory) old.Conflict = true;
						old.Usn = Math.Max(old.Usn, usn);
					}
					else { if (journalHints.Count >= 100000) { log.WriteLine("Journal hint limit reached; retaining earlier candidates."); return; } journalHints[reference] = h; }
				}
			}
		}
		/// <summary>
		/// Journal errors discard all hints. Unnamed records then take a name only from an
		/// unambiguous, non-conflicting hint when the record's in-use bit is clear and its
		/// directory bit matches the hint.
		/// </summary>
		void FinishNtfsSalvage(Volume v)
		{
			if (!thorough) return; int before = result.Files;
			try { ReadJournalHints(v); }
			catch (InvalidDataException) { journalHints.Clear(); log.WriteLine("Unsupported or damaged NTFS journal stream; skipped."); }
			catch (OverflowException) { journalHints.Clear(); log.WriteLine("Invalid NTFS journal bounds; skipped."); }
			foreach (long pos in unnamedNtRecords)
			{
				token.ThrowIfCancellationRequested();
				try
				{
					byte[] raw = reader.Read(pos, v.RecordSize); JournalHint h;
					if (ambiguousUnnamed.Contains(NtReference(raw)) || !journalHints.TryGetValue(NtReference(raw), out h) || h.Conflict || (U16(raw, 22) & 1) != 0 ||
						U16(raw, 18) > 1 || h.Directory != ((U16(raw, 22) & 2) != 0)) continue;
					NtfsRecord(v, raw, pos, "Journal metadata", h, false);
				}
				catch (InvalidDataException) { result.Rejected++; }
				catch (OverflowException) { result.Rejected++; }
			}
			// Reparents MFT-derived locations whose current parent is neither a known folder nor
			// ambiguous, using a matching non-directory hint. Each change is appended to the index
			// as a tab-separated line with a Base64 UTF-8 location.
			foreach (FileLocation fl in locations.Where(l => l.Method.Contains("MFT") && l.Directory.Length <= 16))
			{
				ulong directoryReference;
				JournalHint h;
				if (ntLocationReferences.TryGetValue(fl.Directory, out directoryReference) &&
					journalHints.TryGetValue(directoryReference, out h) && !h.Conflict && !h.Directory && h.Name == fl.Name &&
					!(fl.Parent == FolderKey(v, h.Parent)) && !folders.ContainsKey(fl.Parent) && !ambiguousFolders.Contains(fl.Parent))
				{
					fl.Parent = FolderKey(v, h.Parent); fl.Method = "Journal metadata"; fl.State += " · parent from deletion journal; verify";
					index.WriteLine(fl.Directory + "\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(fl.Location)) + "\t" + fl.State + "\t\t" + fl.Method);
				}
			}
			log.WriteLine("NTFS journal: " + journalHints.Count + " reference/sequence-matched hint candidates; conflicts excluded.");
			result.AdvancedFiles += result.Files - before;
		}

		/// <summary>
		/// Computes the MSB-first CRC-32 with polynomial 0x04C11DB7 and no final XOR, as used by
		/// MPEG-2 sections. Run over a section including its stored CRC, it yields 0 when the
		/// section is intact.
		/// </summary>
		static uint TransportCrc(byte[] b, int start, int count)
		{
			uint c = 0xffffffff;
			for (int i = start; i < start + count; i++)
			{
				c ^= (uint)b[i] << 24;
				for (int k = 0; k < 8; k++) c = (c & 0x80000000) != 0 ? (c << 1) ^ 0x04c11db7 : c << 1;
			}
			return c;
		}
		/// <summary>
		/// Extracts a table section that begins in this 188-byte packet, following the pointer
		/// field. It returns null for other tables or multi-section tables, and throws when the
		/// checksum fails.
		/// </summary>
		static byte[] TransportSection(byte[] packet, int payload, int table)
		{
			if ((packet[1] & 0x40) == 0 || payload >= 187) return null;
			int pointer = payload + 1 + packet[payload];
			if (pointer > 185 || packet[pointer] != table || (packet[pointer + 1] & 0xf0) != 0xb0) return null;
			int length = 3 + ((packet[pointer + 1] & 0x0f) << 8) + packet[pointer + 2];
			// The length adds 3 header bytes to the 12-bit section length. The section must fit in
			// the packet, be current, and have section and last-section numbers of 0.
			if (length < 12 || length > 188 - pointer || (packet[pointer + 5] & 1) == 0 || packet[pointer + 6] != 0 || packet[pointer + 7] != 0) return null;
			if (TransportCrc(packet, pointer, length) != 0) throw new InvalidDataException("Transport table checksum failed.");
			byte[] r = new byte[length]; Buffer.BlockCopy(packet, pointer, r, 0, length); return r;
		}
	}
}
