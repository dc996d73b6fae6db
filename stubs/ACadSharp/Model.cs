// Stand-in for ACadSharp's document model, which no registry serves (see README.md and
// ../shared/STANDIN.md): only the members that DwgInspector and DwgRawRecords use.
using System.Collections;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;

namespace CSMath
{
    public record struct XY(double X, double Y);

    public record struct XYZ(double X, double Y, double Z);
}

namespace ACadSharp
{
    public enum ACadVersion
    {
        AC1015,
        AC1018,
        AC1021,
        AC1024,
        AC1027,
        AC1032,
    }

    public enum NotificationType
    {
        NotImplemented,
    }

    public class NotificationEventArgs(NotificationType type, string message) : EventArgs
    {
        public NotificationType NotificationType { get; } = type;

        public string Message { get; } = message;
    }

    public delegate void NotificationEventHandler(object sender, NotificationEventArgs e);

    public class CadHeader
    {
        public ACadVersion Version { get; set; }
    }

    /// <summary>
    /// The tables start empty in this stub, while ACadSharp's public constructor adds default
    /// entries such as layer 0 and the model and paper space block records.
    /// </summary>
    public class CadDocument(ACadVersion version)
    {
        public CadHeader Header { get; set; } = new CadHeader { Version = version };

        public Table<Layer> Layers { get; set; } = new();

        public Table<LineType> LineTypes { get; set; } = new();

        public Table<TextStyle> TextStyles { get; set; } = new();

        public Table<DimensionStyle> DimensionStyles { get; set; } = new();

        public Table<AppId> AppIds { get; set; } = new();

        public Table<BlockRecord> BlockRecords { get; set; } = new();

        /// <summary>
        /// The RawDonor members have no counterpart in ACadSharp; DwgWriter reads them to drop
        /// objects and to replace membership pairs when it writes.
        /// </summary>
        public HashSet<ulong> RawDonorDetachedOwners { get; set; } = new();

        public Dictionary<ulong, ulong[]> RawDonorTableEntries { get; set; } = new();

        public HashSet<ulong> RawDonorRemovedHandles { get; set; } = new();

        /// <summary>Every object read, by handle, in the order it was read.</summary>
        internal Dictionary<ulong, CadObject> Objects { get; } = new();

        /// <summary>The preview image bytes (THUMBNAILIMAGE or AcDb:Preview), when the drawing has one.</summary>
        internal byte[]? Preview { get; set; }

        internal IEnumerable<Table> Tables => [LineTypes, Layers, TextStyles, AppIds, DimensionStyles, BlockRecords];

        public CadObject? GetCadObject(ulong handle) => Objects.GetValueOrDefault(handle);
    }

    public class CadObject
    {
        public ulong Handle { get; internal set; }

        public CadObject? Owner { get; internal set; }

        public CadDictionary? XDictionary { get; internal set; }

        public string ObjectName { get; internal set; } = "";

        /// <summary>The group code and value pairs the object was read from, its type pair first.</summary>
        internal List<(int Code, string Value)> Pairs { get; set; } = new();
    }
}

namespace ACadSharp.Entities
{
    public class Entity : CadObject
    {
        /// <summary>
        /// A new entity here has a null Layer and LineType, a Color and LineWeight of 0 and a
        /// LineTypeScale of 0, whereas ACadSharp's Entity starts on layer 0 with ByLayer color,
        /// line type and weight and a scale of 1.
        /// </summary>
        public Layer Layer { get; internal set; } = null!;

        public LineType LineType { get; internal set; } = null!;

        public short Color { get; internal set; }

        public int Transparency { get; internal set; }

        public bool IsInvisible { get; internal set; }

        public short LineWeight { get; internal set; }

        public double LineTypeScale { get; internal set; }

        public CadObject? Material { get; internal set; }

        public CadObject? BookColor { get; internal set; }

        public List<byte[]> ProxyGeometries { get; } = new();
    }

    public class Line : Entity
    {
        public CSMath.XYZ StartPoint { get; internal set; }

        public CSMath.XYZ EndPoint { get; internal set; }

        public CSMath.XYZ Normal { get; internal set; }

        public double Thickness { get; internal set; }
    }

    public class Circle : Entity
    {
        public CSMath.XYZ Center { get; internal set; }

        public double Radius { get; internal set; }

        public CSMath.XYZ Normal { get; internal set; }

        public double Thickness { get; internal set; }
    }

    public class Arc : Circle
    {
        public double StartAngle { get; internal set; }

        public double EndAngle { get; internal set; }
    }

    public class LwPolyline : Entity
    {
        public int Flags { get; internal set; }

        public double ConstantWidth { get; internal set; }

        public double Elevation { get; internal set; }

        public double Thickness { get; internal set; }

        public CSMath.XYZ Normal { get; internal set; }

        public List<Vertex> Vertices { get; } = new();

        public class Vertex
        {
            public CSMath.XY Location { get; internal set; }

            public double StartWidth { get; internal set; }

            public double EndWidth { get; internal set; }

            public double Bulge { get; internal set; }

            public int Flags { get; internal set; }

            public int Id { get; internal set; }

            public double CurveTangent { get; internal set; }
        }
    }
}

namespace ACadSharp.Tables
{
    public class TableEntry : CadObject
    {
        public string Name { get; internal set; } = "";
    }

    public class Layer : TableEntry
    {
        public ulong RawDonorPlotStyle { get; set; }

        public ulong RawDonorMaterial { get; set; }

        public ulong RawDonorVisualStyle { get; set; }
    }

    public class LineType : TableEntry
    {
    }

    public class TextStyle : TableEntry
    {
        public bool IsShapeFile { get; internal set; }

        public string Filename { get; internal set; } = "";
    }

    public class DimensionStyle : TableEntry
    {
    }

    public class AppId : TableEntry
    {
    }

    public class BlockRecord : TableEntry
    {
        public List<Entity> Entities { get; } = new();

        public SortEntitiesTable? SortEntitiesTable { get; internal set; }

        public ulong[]? RawDonorEntityHandles { get; set; }

        public ulong[]? RawDonorInsertHandles { get; set; }
    }
}

namespace ACadSharp.Tables.Collections
{
    public abstract class Table : CadObject
    {
        internal abstract IEnumerable<TableEntry> Items { get; }

        internal abstract void Add(TableEntry entry);
    }

    /// <summary>A symbol table: its entries in order, names compared ignoring case.</summary>
    public class Table<T> : Table, IEnumerable<T>
        where T : TableEntry
    {
        private readonly List<T> _entries = new();

        internal override IEnumerable<TableEntry> Items => _entries;

        public T? Remove(string name)
        {
            T? entry = _entries.FirstOrDefault(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (entry != null) _entries.Remove(entry);
            return entry;
        }

        /// <summary>
        /// This stub appends an entry even when its name is already present and drops one of
        /// another type without a notice, whereas ACadSharp's Table.Add takes only T and throws on
        /// a duplicate name.
        /// </summary>
        internal override void Add(TableEntry entry)
        {
            if (entry is T item) _entries.Add(item);
        }

        public IEnumerator<T> GetEnumerator() => _entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace ACadSharp.Objects
{
    public class CadDictionary : CadObject, IEnumerable<CadObject>
    {
        internal Dictionary<string, CadObject> Entries { get; } = new();

        public Dictionary<string, ulong>? RawDonorEntries { get; set; }

        public IEnumerator<CadObject> GetEnumerator() => Entries.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class FieldList : CadObject
    {
        public ulong[]? RawDonorFieldHandles { get; set; }
    }

    public class SortEntitiesTable : CadObject, IEnumerable<SortEntitiesTable.Sorter>
    {
        internal List<Sorter> Sorters { get; } = new();

        public IEnumerator<Sorter> GetEnumerator() => Sorters.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public class Sorter
        {
            public Entity? Entity { get; internal set; }

            public ulong SortHandle { get; internal set; }
        }
    }
}
