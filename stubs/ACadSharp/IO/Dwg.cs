// Stand-in for ACadSharp's DWG reader and writer (see README.md and ../shared/STANDIN.md): it
// writes and reads DWG files in a simple container of its own and does not read AutoCAD's DWG files.
using System.IO.Compression;
using System.Text;
using ACadSharp.Entities;
using ACadSharp.IO.DWG;
using ACadSharp.IO.DWG.DwgStreamWriters;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;

namespace ACadSharp.IO
{
    public class DwgSectionDescriptor
    {
        public int Encrypted { get; set; }

        /// <summary>The section's data length.</summary>
        public ulong CompressedSize { get; internal set; }

        /// <summary>The page size.</summary>
        public ulong DecompressedSize { get; internal set; }

        public bool IsCompressed { get; internal set; }

        internal long Offset { get; set; }

        internal long StoredLength { get; set; }

        internal byte[] Data { get; set; } = [];
    }

    public class DwgFileHeader
    {
        public Dictionary<string, DwgSectionDescriptor> Descriptors { get; } = new();
    }

    public class DwgPreview(byte[] rawImage)
    {
        public byte[] RawImage { get; } = rawImage;
    }

    public class DwgWriterConfiguration
    {
        public bool WriteDynamicBlockData { get; set; }
    }

    public class DwgReader(string path) : IDisposable
    {
        private readonly FileStream _stream = File.OpenRead(path);
        private DwgFileHeader? _fileHeader;

        public event NotificationEventHandler? OnNotification;

        public CadHeader ReadHeader()
        {
            using var reader = new BinaryReader(_stream, Encoding.UTF8, true);
            _stream.Position = 0;
            var version = Enum.Parse<ACadVersion>(Encoding.ASCII.GetString(reader.ReadBytes(6)));
            _stream.Position = 128;
            _stream.Position = reader.ReadInt64();
            _fileHeader = new DwgFileHeader();
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                _fileHeader.Descriptors[reader.ReadString()] = new DwgSectionDescriptor
                {
                    Encrypted = reader.ReadInt32(),
                    IsCompressed = reader.ReadBoolean(),
                    DecompressedSize = reader.ReadUInt64(),
                    CompressedSize = reader.ReadUInt64(),
                    Offset = reader.ReadInt64(),
                    StoredLength = reader.ReadInt64(),
                };
            }
            // Only the version is filled in here, while ACadSharp's ReadHeader returns the
            // drawing's header variables as well.
            return new CadHeader { Version = version };
        }

        public DwgPreview? ReadPreview()
        {
            ReadHeader();
            using var section = getSectionBuffer18(_fileHeader!, "AcDb:Preview");
            return section == null ? null : new DwgPreview(section.ToArray());
        }

        public CadDocument Read()
        {
            var document = new CadDocument(ReadHeader().Version);
            var builder = new CadBuilder(document, m => OnNotification?.Invoke(this, new NotificationEventArgs(NotificationType.NotImplemented, m)));
            document.Preview = getSectionBuffer18(_fileHeader!, "AcDb:Preview")?.ToArray();
            byte[] objects = getSectionBuffer18(_fileHeader!, "AcDb:AcDbObjects")!.ToArray();
            foreach (long offset in readHandles().Values) builder.Add(ReadRecord(objects, (int)offset), null);
            builder.Link();
            return document;
        }

        /// <summary>The section's data, inflated where it is stored compressed, or null when the file lacks it.</summary>
        internal MemoryStream? getSectionBuffer18(DwgFileHeader fileHeader, string name)
        {
            if (!fileHeader.Descriptors.TryGetValue(name, out var descriptor)) return null;
            var stored = new byte[descriptor.StoredLength];
            _stream.Position = descriptor.Offset;
            _stream.ReadExactly(stored);
            var data = new MemoryStream();
            if (descriptor.IsCompressed) new DeflateStream(new MemoryStream(stored), CompressionMode.Decompress).CopyTo(data);
            else data.Write(stored);
            data.Position = 0;
            return data;
        }

        /// <summary>Handle to record offset, from AcDb:Handles.</summary>
        internal Dictionary<ulong, long> readHandles()
        {
            using var reader = new BinaryReader(getSectionBuffer18(_fileHeader!, "AcDb:Handles")!);
            var map = new Dictionary<ulong, long>();
            while (reader.BaseStream.Position < reader.BaseStream.Length) map[reader.ReadUInt64()] = reader.ReadInt64();
            return map;
        }

        /// <summary>The pairs of the record at offset: size, handle-stream bit count, type, text, handle stream.</summary>
        private static List<(int Code, string Value)> ReadRecord(byte[] data, int offset)
        {
            int size = 0, bits = 0;
            for (int shift = 0, raw = 0x8000; (raw & 0x8000) != 0; shift += 15, offset += 2)
            {
                raw = data[offset] | (data[offset + 1] << 8);
                size |= (raw & 0x7fff) << shift;
            }
            for (int shift = 0, ch = 0x80; (ch & 0x80) != 0; shift += 7)
            {
                ch = data[offset++];
                bits |= (ch & 0x7f) << shift;
            }
            int text = offset + ((data[offset] >> 6) >= 2 ? 3 : 2);
            var lines = Encoding.UTF8.GetString(data, text, offset + size - bits / 8 - text).Split('\n');
            return Enumerable.Range(0, lines.Length / 2).Select(i => (int.Parse(lines[2 * i]), lines[2 * i + 1])).ToList();
        }

        public void Dispose() => _stream.Dispose();
    }

    public static class DwgWriter
    {
        private const int PageSize = 0x7400;

        private static readonly Dictionary<string, int> TypeCodes = new()
        {
            ["LINE"] = 19, ["CIRCLE"] = 18, ["ARC"] = 17, ["DICTIONARY"] = 42, ["BLOCK_RECORD"] = 49,
            ["LAYER"] = 51, ["STYLE"] = 53, ["LTYPE"] = 57, ["APPID"] = 67, ["DIMSTYLE"] = 69,
        };

        /// <summary>
        /// In this stub the configuration and notification arguments are not used, so no notice is
        /// raised while writing, unlike ACadSharp's writer, which passes its notifications on.
        /// </summary>
        public static void Write(string path, CadDocument document, DwgWriterConfiguration configuration, NotificationEventHandler? notification)
        {
            // Only reachable objects are written: entries still in their tables, entities still in
            // the block records that are, and every other object read.
            var entries = document.Tables.SelectMany(t => t.Items).ToHashSet<CadObject>();
            var entities = document.BlockRecords.SelectMany(b => b.Entities).ToHashSet<CadObject>();
            var objects = new MemoryStream();
            var map = new Dictionary<ulong, long>();
            foreach (var o in document.Objects.Values)
            {
                if (document.RawDonorRemovedHandles.Contains(o.Handle) || !(o switch { TableEntry => entries.Contains(o), Entity => entities.Contains(o), _ => true })) continue;
                map[o.Handle] = objects.Position;
                WriteRecord(objects, o, Pairs(document, o));
            }
            var freeSpace = new byte[16];
            BitConverter.GetBytes((ulong)map.Count).CopyTo(freeSpace, 8);
            var handles = new MemoryStream();
            new DwgHandleWriter(document.Header.Version, handles, map).Write(0);

            // CreateNew throws an IOException when the path already exists, whereas ACadSharp's
            // writer creates the file or overwrites it.
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite);
            var writer = new DwgFileHeaderWriterAC18(stream, Encoding.UTF8, document);
            if (document.Preview != null) writer.AddSection("AcDb:Preview", new MemoryStream(document.Preview), false, PageSize);
            writer.AddSection("AcDb:AcDbObjects", objects, true, PageSize);
            writer.AddSection("AcDb:ObjFreeSpace", new MemoryStream(freeSpace), true, PageSize);
            writer.AddSection("AcDb:Handles", handles, true, PageSize);
            writer.WriteFile();
        }

        /// <summary>The object's own pairs, with its membership lists taken from the document and its raw donor data.</summary>
        private static List<(int Code, string Value)> Pairs(CadDocument document, CadObject o)
        {
            var pairs = new List<(int Code, string Value)>();
            int owners = 0, previous = 0;
            bool detached = document.RawDonorDetachedOwners.Contains(o.Handle);
            foreach (var (code, value, group) in CadBuilder.Grouped(o.Pairs))
            {
                if (group == null && code == 330) owners++;
                bool replaced = group == null && o switch
                {
                    Table => code == 331,
                    BlockRecord b => code == 331 || (code == 332 && b.RawDonorInsertHandles != null),
                    CadDictionary { RawDonorEntries: not null } => code == 3 || (previous == 3 && code is 350 or 360),
                    FieldList { RawDonorFieldHandles: not null } => code == 330 && owners > 1,
                    Layer l => (code == 390 && l.RawDonorPlotStyle != 0) || (code == 347 && l.RawDonorMaterial != 0) || (code == 348 && l.RawDonorVisualStyle != 0),
                    _ => false,
                };
                if (group == null) previous = code;
                if (!replaced && !(detached && group == "{ACAD_XDICTIONARY")) pairs.Add((code, value));
            }

            static (int, string) Handle(int code, ulong handle) => (code, handle.ToString("X"));
            pairs.AddRange(o switch
            {
                Table t => (document.RawDonorTableEntries.TryGetValue(t.Handle, out var donor) ? donor : t.Items.Select(e => e.Handle)).Select(h => Handle(331, h)),
                BlockRecord b => (b.RawDonorEntityHandles ?? b.Entities.Select(e => e.Handle)).Select(h => Handle(331, h))
                    .Concat((b.RawDonorInsertHandles ?? []).Select(h => Handle(332, h))),
                CadDictionary { RawDonorEntries: { } donor } => donor.SelectMany(e => new[] { (3, e.Key), Handle(350, e.Value) }),
                FieldList { RawDonorFieldHandles: { } donor } => donor.Select(h => Handle(330, h)),
                Layer l => new[] { Handle(390, l.RawDonorPlotStyle), Handle(347, l.RawDonorMaterial), Handle(348, l.RawDonorVisualStyle) }.Where(p => p.Item2 != "0"),
                _ => [],
            });
            return pairs;
        }

        /// <summary>One record: modular-short body size, modular-char handle-stream bits, body (type, text, handle stream), CRC.</summary>
        private static void WriteRecord(MemoryStream stream, CadObject o, List<(int Code, string Value)> pairs)
        {
            var body = new List<byte>();
            bool known = TypeCodes.TryGetValue(o.ObjectName, out int type);
            long typeBits = known ? ((long)type << 6) : ((2L << 16 | 500) << 6);
            body.AddRange(known ? [(byte)(typeBits >> 8), (byte)typeBits] : [(byte)(typeBits >> 16), (byte)(typeBits >> 8), (byte)typeBits]);
            body.AddRange(Encoding.UTF8.GetBytes(string.Concat(pairs.Select(p => $"{p.Code}\n{p.Value}\n"))));

            // The handle stream: a 4-bit code and a 4-bit count of big-endian value bytes per reference.
            var references = pairs.Where(p => p.Code is >= 320 and <= 369 or >= 390 and <= 399).Select(p => (p.Code, Target: CadBuilder.Hex(p.Value))).ToList();
            if (o is Entity entity) references.AddRange([(5, entity.Layer.Handle), (5, entity.LineType.Handle)]);
            int start = body.Count;
            foreach (var (code, target) in references.Where(r => r.Target != 0))
            {
                if (target == o.Handle + 1 || target == o.Handle - 1)
                {
                    body.Add((byte)(target == o.Handle + 1 ? 0x60 : 0x80));
                    continue;
                }
                var value = BitConverter.GetBytes(target).Reverse().SkipWhile(b => b == 0).ToArray();
                int kind = code switch { >= 350 and <= 359 => 2, >= 360 and <= 369 => 3, >= 330 and <= 339 => 4, _ => 5 };
                body.Add((byte)(kind << 4 | value.Length));
                body.AddRange(value);
            }

            var record = new List<byte>();
            int size = body.Count, bits = (body.Count - start) * 8;
            record.AddRange(size < 0x8000 ? BitConverter.GetBytes((ushort)size) : [.. BitConverter.GetBytes((ushort)(size | 0x8000)), .. BitConverter.GetBytes((ushort)(size >> 15))]);
            do
            {
                record.Add((byte)((bits & 0x7f) | (bits > 0x7f ? 0x80 : 0)));
                bits >>= 7;
            }
            while (bits > 0);
            record.AddRange(body);
            record.AddRange(BitConverter.GetBytes(Crc(record.ToArray())));
            stream.Write(record.ToArray());
        }

        /// <summary>The record CRC that DwgRawRecords checks.</summary>
        internal static ushort Crc(byte[] data)
        {
            ushort c = 0xC0C1;
            foreach (byte x in data)
            {
                c ^= x;
                for (int i = 0; i < 8; i++) c = (ushort)((c >> 1) ^ ((c & 1) != 0 ? 0xA001 : 0));
            }
            return c;
        }
    }
}

namespace ACadSharp.IO.DWG
{
    /// <summary>Writes AcDb:Handles: UInt64 handle and Int64 record offset plus sectionOffset, by handle.</summary>
    internal class DwgHandleWriter(ACadVersion version, Stream stream, Dictionary<ulong, long> map)
    {
        public void Write(int sectionOffset)
        {
            using var writer = new BinaryWriter(stream, Encoding.UTF8, true);
            foreach (var pair in map.OrderBy(p => p.Key))
            {
                writer.Write(pair.Key);
                writer.Write(pair.Value + sectionOffset);
            }
        }
    }
}

namespace ACadSharp.IO.DWG.DwgStreamWriters
{
    /// <summary>Writes the container: a 128-byte header, the directory's offset, each section's data, then the directory.</summary>
    internal class DwgFileHeaderWriterAC18(Stream stream, Encoding encoding, CadDocument document)
    {
        public DwgFileHeader FileHeader { get; } = new();

        public void AddSection(string name, MemoryStream data, bool isCompressed, int pageSize)
        {
            FileHeader.Descriptors[name] = new DwgSectionDescriptor { Data = data.ToArray(), CompressedSize = (ulong)data.Length, DecompressedSize = (ulong)pageSize, IsCompressed = isCompressed };
        }

        public void WriteFile()
        {
            long start = stream.Position;
            using var writer = new BinaryWriter(stream, encoding, true);
            writer.Write(new byte[136]);
            foreach (var descriptor in FileHeader.Descriptors.Values)
            {
                descriptor.Offset = stream.Position - start;
                if (descriptor.IsCompressed)
                {
                    using var deflate = new DeflateStream(stream, CompressionLevel.Optimal, true);
                    deflate.Write(descriptor.Data);
                }
                else writer.Write(descriptor.Data);
                descriptor.StoredLength = stream.Position - start - descriptor.Offset;
            }
            long directory = stream.Position - start;
            writer.Write(FileHeader.Descriptors.Count);
            foreach (var (name, d) in FileHeader.Descriptors)
            {
                writer.Write(name);
                writer.Write(d.Encrypted);
                writer.Write(d.IsCompressed);
                writer.Write(d.DecompressedSize);
                writer.Write(d.CompressedSize);
                writer.Write(d.Offset);
                writer.Write(d.StoredLength);
            }

            // The header: version string, the Preview, SummaryInfo and AppInfo data offsets at 13, 32
            // and 44, and at 128 the directory's offset.
            var header = new byte[136];
            Encoding.ASCII.GetBytes(document.Header.Version.ToString()).CopyTo(header, 0);
            foreach (var (name, at) in new[] { ("AcDb:Preview", 13), ("AcDb:SummaryInfo", 32), ("AcDb:AppInfo", 44) })
            {
                if (FileHeader.Descriptors.TryGetValue(name, out var d)) BitConverter.GetBytes((int)d.Offset).CopyTo(header, at);
            }
            BitConverter.GetBytes(directory).CopyTo(header, 128);
            long end = stream.Position;
            stream.Position = start;
            writer.Write(header);
            stream.Position = end;
        }
    }
}
