/*
 * Decodes length-prefixed, CRC-checked records from a byte buffer at offsets taken from a
 * handle-to-offset map, and walks the reference stream stored at the tail of each record body.
 * Read checks one record and returns a SpanInfo of its byte and bit bounds, which HandleTargets
 * uses to decode references. References reports these per handle. Erase zeroes records in place
 * and drops their map entries only after every record has been read and checked. Replace
 * overwrites source records with donor records one key at a time, then confirms no other bytes
 * changed.
 */
using System.Security.Cryptography;
using System.Text.Json;

/// <summary>Reads raw object records by offset, lists their handle references, and erases or replaces records by hex handle.</summary>
internal static class RawRecords
{
    private static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    /// <summary>
    /// Reads count bits most-significant-first from bit position pos and returns them as an int;
    /// for example, pos 9 and count 2 take the second and third highest bits of byte 1.
    /// </summary>
    private static int Bits(byte[] b, int pos, int count)
    {
        int result = 0;
        for (int i = 0; i < count; i++)
        {
            result = (result << 1) | ((b[(pos + i) / 8] >> (7 - ((pos + i) % 8))) & 1);
        }
        return result;
    }

    /// <summary>
    /// CRC-16 over the reflected polynomial 0xA001, seeded with 0xC0C1 instead of zero.
    /// </summary>
    private static ushort Crc(ReadOnlySpan<byte> data)
    {
        ushort c = 0xC0C1;
        foreach (byte x in data)
        {
            c ^= x;
            for (int i = 0; i < 8; i++)
            {
                c = (ushort)((c >> 1) ^ ((c & 1) != 0 ? 0xA001 : 0));
            }
        }
        return c;
    }

    /// <summary>
    /// A record is a body size in 15-bit little-endian groups, a handle-stream bit count in 7-bit
    /// groups, the body, and then a little-endian CRC of everything before it.
    /// </summary>
    private static SpanInfo Read(byte[] data, long address)
    {
        int start = checked((int)address), p = start, size = 0, shift = 0;
        if (start < 0 || start > data.Length - 4) throw new Exception("Invalid record offset");
        while (true)
        {
            // The shift limit allows at most two size groups: a third group would need shift 30
            // and throws here.
            if (p + 2 > data.Length || shift > 15) throw new Exception("Invalid modular short");
            int raw = data[p] | (data[p + 1] << 8);
            p += 2;
            size |= (raw & 0x7fff) << shift;
            if ((raw & 0x8000) == 0) break;
            shift += 15;
        }

        int used = 0;
        ulong handleBits = 0;
        byte ch;
        do
        {
            // Five 7-bit groups cap the bit count at 35 bits.
            if (p >= data.Length || used >= 5) throw new Exception("Invalid handle size");
            ch = data[p++];
            handleBits |= (ulong)(ch & 0x7f) << (7 * used++);
        } while ((ch & 0x80) != 0);
        int n = checked(p + size);
        // The handle stream must fit inside the body, and the two CRC bytes must lie within the
        // buffer.
        if (size < 2 || n > data.Length - 2 || handleBits > (ulong)(size * 8L)) throw new Exception("Invalid record bounds");
        if (Crc(data.AsSpan(start, n - start)) != (data[n] | (data[n + 1] << 8))) throw new Exception("Record CRC mismatch");
        // The first two body bits choose the width: a value of 2 or 3 gives 18 bits, and 0 or 1
        // gives 10.
        int typeBits = Bits(data, p * 8, 2) >= 2 ? 18 : 10;
        // Body is a byte offset, while HandlesStart and End are bit positions, with End being the
        // bit just past the body.
        return new SpanInfo(start, n + 2 - start, p, typeBits, checked(n * 8 - (int)handleBits), n * 8);
    }

    /// <summary>
    /// Each entry is a header byte, with the code in its high nibble and the payload length in its
    /// low nibble, followed by a big-endian payload. Decoding stops once fewer than 8 bits remain,
    /// so any trailing bits are ignored.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<ulong> HandleTargets(byte[] source, SpanInfo span, ulong handle)
    {
        int at = span.HandlesStart;
        while (span.End - at >= 8)
        {
            int p = Bits(source, at, 8);
            at += 8;
            int c = p >> 4, l = p & 0xF;
            if (l > 8 || at + (l * 8) > span.End || (c > 5 && c != 6 && c != 8 && c != 10 && c != 12)) throw new Exception($"Unparsed handle stream {handle:X} at {at}, code {c}, length {l}");
            if ((c == 6 || c == 8) && l != 0) throw new Exception("Invalid relative reference size");
            ulong value = 0;
            for (int i = 0; i < l; i++)
            {
                value = (value << 8) | (uint)Bits(source, at, 8);
                at += 8;
            }
            // For handle 0x20, header 0xA1 with payload 0x03 is code 10, giving 0x20 + 3 = 0x23.
            // Codes 6 and 8 carry no payload and step by one. Codes 0 to 5 are absolute.
            ulong target = c switch
            {
                6 => checked(handle + 1),
                8 => checked(handle - 1),
                10 => checked(handle + value),
                12 => checked(handle - value),
                _ => value,
            };
            // Zero targets are dropped.
            if (target != 0) yield return target;
        }
    }

    /// <summary>
    /// Throws if any mapped record fails Read or has a malformed stream, and duplicate targets are
    /// collapsed.
    /// </summary>
    public static Dictionary<ulong, ulong[]> References(byte[] source, Dictionary<ulong, long> map)
        => map.ToDictionary(p => p.Key, p => HandleTargets(source, Read(source, p.Value), p.Key).Distinct().ToArray());

    public static object Erase(byte[] source, Dictionary<ulong, long> map, HashSet<ulong> removed)
    {
        // The manifest must be non-empty, and every handle in it must be mapped.
        if (removed.Count == 0 || removed.Any(h => !map.ContainsKey(h))) throw new Exception("Invalid deletion manifest");
        var removedRanges = new List<(int A, int B)>();
        var all = new List<(int A, int B)>();
        long stale = 0;
        foreach (var pair in map)
        {
            var info = Read(source, pair.Value);
            all.Add((info.Offset, info.Offset + info.Length));
            if (removed.Contains(pair.Key))
            {
                removedRanges.Add((info.Offset, info.Offset + info.Length));
                continue;
            }
            // stale counts every non-zero reference decoded from kept records. Any reference that
            // points at a removed handle aborts before anything is cleared.
            foreach (var target in HandleTargets(source, info, pair.Key))
            {
                stale++;
                if (removed.Contains(target)) throw new Exception($"Retained raw reference {pair.Key:X} -> {target:X}");
            }
        }
        var ordered = removedRanges.OrderBy(r => r.A).ToArray();
        // Sorting by start lets adjacent pairs expose any overlap, where one record ends past the
        // start of the next.
        for (int i = 1; i < ordered.Length; i++) if (ordered[i - 1].B > ordered[i].A) throw new Exception("Overlapping deleted records");
        var indexed = all.OrderBy(r => r.A).ToArray();
        for (int i = 1; i < indexed.Length; i++) if (indexed[i - 1].B > indexed[i].A) throw new Exception("Overlapping indexed records");
        foreach (var range in ordered) Array.Clear(source, range.A, range.B - range.A);
        foreach (ulong h in removed) map.Remove(h);
        return new { erased = removed.Count, erasedBytes = ordered.Sum(r => (long)r.B - r.A), indexedAfter = map.Count, staleHandleFieldsBeforeErasure = stale, postCrcParseOk = true };
    }

    public static List<object> Replace(byte[] source, byte[] donor, Dictionary<ulong, long> sourceMap, Dictionary<ulong, long> donorMap, string handles)
    {
        byte[] before = (byte[])source.Clone();
        var rows = new List<object>();
        var changed = new List<(int A, int B)>();
        // Convert.ToUInt64 throws on any entry that is not valid hex.
        var keys = handles.Split(',').Select(h => Convert.ToUInt64(h, 16)).ToArray();
        if (keys.Length == 0 || keys.Length > 4096 || keys.Distinct().Count() != keys.Length) throw new Exception("Invalid target list");
        foreach (ulong key in keys)
        {
            // A key missing from either map throws KeyNotFoundException.
            var s = Read(source, sourceMap[key]);
            var d = Read(donor, donorMap[key]);
            if (s.TypeBits != d.TypeBits) throw new Exception("Class encoding width mismatch");
            if (d.Length > s.Length) throw new Exception("Replacement does not fit original record slot");
            // The next mapped offset after this record, or the buffer end, bounds the slot this
            // record may occupy.
            long limit = sourceMap.Values.Where(v => v > s.Offset).DefaultIfEmpty(source.Length).Min();
            if (s.Offset + s.Length > limit) throw new Exception("Overlapping original records");
            if (changed.Any(r => s.Offset < r.B && s.Offset + s.Length > r.A)) throw new Exception("Overlapping targets");
            byte[] replacement = donor.AsSpan(d.Offset, d.Length).ToArray();
            // Copies the leading TypeBits bits of the source body over the donor body's same bits.
            // The width check above keeps both fields the same size.
            for (int i = 0; i < s.TypeBits; i++)
            {
                int dst = (d.Body - d.Offset) * 8 + i;
                int mask = 1 << (7 - (dst % 8));
                replacement[dst / 8] = (byte)((replacement[dst / 8] & ~mask) | (Bits(source, s.Body * 8 + i, 1) != 0 ? mask : 0));
            }
            // The CRC is recomputed because the copied bits changed the body. If the donor is
            // shorter, the slot's remaining old bytes stay in place.
            ushort c = Crc(replacement.AsSpan(0, replacement.Length - 2));
            replacement[replacement.Length - 2] = (byte)c;
            replacement[replacement.Length - 1] = (byte)(c >> 8);
            replacement.CopyTo(source, s.Offset);
            // Re-reads the written record so that a bad size or CRC throws immediately.
            Read(source, s.Offset);
            changed.Add((s.Offset, s.Offset + replacement.Length));
            rows.Add(new { entity = key.ToString("X"), offset = s.Offset, oldLength = s.Length, newLength = replacement.Length, oldHash = Hash(before.AsSpan(s.Offset, s.Length).ToArray()), newHash = Hash(replacement) });
        }
        // Compares against the clone and fails if any byte outside the written ranges differs.
        for (int i = 0; i < source.Length; i++) if (source[i] != before[i] && !changed.Any(r => i >= r.A && i < r.B)) throw new Exception("Unexpected raw byte change");
        return rows;
    }

    private record SpanInfo(int Offset, int Length, int Body, int TypeBits, int HandlesStart, int End);
}
