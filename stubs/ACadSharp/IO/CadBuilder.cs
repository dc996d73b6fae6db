// Stand-in for ACadSharp's object builder (see README.md and ../shared/STANDIN.md): makes the
// document's objects from group code pairs, read from a DXF file or from the stand-in's DWG records.
using System.Globalization;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.IO
{
    internal class CadBuilder(CadDocument document, Action<string> notify)
    {
        private readonly List<Action> _owners = new();
        private readonly List<Action> _links = new();

        /// <summary>Each pair with the 102 group it stands in (markers included), or null outside one.</summary>
        internal static IEnumerable<(int Code, string Value, string? Group)> Grouped(IEnumerable<(int Code, string Value)> pairs)
        {
            string? group = null;
            foreach (var p in pairs)
            {
                if (p.Code == 102 && p.Value.StartsWith('{')) group = p.Value;
                yield return (p.Code, p.Value, group);
                if (p.Code == 102 && !p.Value.StartsWith('{')) group = null;
            }
        }

        internal static ulong Hex(string? value) => value == null ? 0 : Convert.ToUInt64(value, 16);

        /// <summary>Makes the object of one record; section is the DXF section, null for a DWG record.</summary>
        public void Add(List<(int Code, string Value)> pairs, string? section)
        {
            var grouped = Grouped(pairs).ToList();
            var plain = grouped.Where(p => p.Group == null).Select(p => (p.Code, p.Value)).ToList();
            string? Text(int code) => plain.Where(p => p.Code == code).Select(p => p.Value).FirstOrDefault();
            double Number(int code, double value = 0) => Text(code) is string s ? double.Parse(s, CultureInfo.InvariantCulture) : value;
            XYZ Point(int code, double z = 0) => new(Number(code), Number(code + 10), Number(code + 20, z));
            CadObject? Skip(string what)
            {
                notify($"{what} not implemented");
                return null;
            }

            string type = pairs[0].Value;
            // A TABLE record for any table but these six, such as VPORT, VIEW or UCS, is skipped
            // with a notice in this stub, while ACadSharp builds those tables too; an ARC keeps
            // its 50 and 51 angles in degrees as the DXF gives them, whereas ACadSharp's Arc holds
            // them in radians.
            CadObject? o = type switch
            {
                "TABLE" => Text(2) switch
                {
                    "LAYER" => document.Layers = new(),
                    "LTYPE" => document.LineTypes = new(),
                    "STYLE" => document.TextStyles = new(),
                    "DIMSTYLE" => document.DimensionStyles = new(),
                    "APPID" => document.AppIds = new(),
                    "BLOCK_RECORD" => document.BlockRecords = new(),
                    _ => Skip("Table " + Text(2)),
                },
                "LAYER" => new Layer(),
                "LTYPE" => new LineType(),
                "STYLE" => new TextStyle { IsShapeFile = ((int)Number(70) & 1) != 0, Filename = Text(3) ?? "" },
                "DIMSTYLE" => new DimensionStyle(),
                "APPID" => new AppId(),
                "BLOCK_RECORD" => new BlockRecord(),
                "LINE" => new Line { StartPoint = Point(10), EndPoint = Point(11), Normal = Point(210, 1), Thickness = Number(39) },
                "CIRCLE" => new Circle(),
                "ARC" => new Arc { StartAngle = Number(50), EndAngle = Number(51) },
                "LWPOLYLINE" => new LwPolyline { Flags = (int)Number(70), ConstantWidth = Number(43), Elevation = Number(38), Thickness = Number(39), Normal = Point(210, 1) },
                "DICTIONARY" => new CadDictionary(),
                "FIELDLIST" => new FieldList(),
                "SORTENTSTABLE" => new SortEntitiesTable(),
                "BLOCK" or "ENDBLK" => null,
                _ when section is "TABLES" or "BLOCKS" or "ENTITIES" => Skip(type),
                _ => new CadObject(),
            };
            if (o == null) return;
            o.Handle = Hex(Text(type == "DIMSTYLE" ? 105 : 5));
            o.ObjectName = type;
            o.Pairs = pairs;
            document.Objects[o.Handle] = o;
            ulong owner = Hex(Text(330));
            ulong xdictionary = Hex(grouped.Where(p => p.Group == "{ACAD_XDICTIONARY" && p.Code == 360).Select(p => p.Value).FirstOrDefault());
            _owners.Add(() =>
            {
                o.Owner = document.GetCadObject(owner);
                o.XDictionary = document.GetCadObject(xdictionary) as CadDictionary;
                if (o is TableEntry entry && o.Owner is Tables.Collections.Table table) table.Add(entry);
                if (o is Entity entity && o.Owner is BlockRecord block) block.Entities.Add(entity);
            });

            switch (o)
            {
                case TableEntry entry:
                    entry.Name = Text(2) ?? "";
                    break;
                case CadDictionary dictionary:
                    var entries = plain.Zip(plain.Skip(1)).Where(p => p.First.Code == 3 && p.Second.Code is 350 or 360).ToList();
                    _links.Add(() =>
                    {
                        foreach (var (name, handle) in entries)
                        {
                            if (document.GetCadObject(Hex(handle.Value)) is CadObject item) dictionary.Entries[name.Value] = item;
                        }
                    });
                    break;
                case SortEntitiesTable sortTable:
                    int seen = 0;
                    ulong block = 0;
                    var sorters = new List<(ulong Entity, ulong Sort)>();
                    foreach (var (code, value) in plain)
                    {
                        // The second 330 names the block record; 331 entity and 5 sort handle pairs follow.
                        if (code == 330 && ++seen == 2) block = Hex(value);
                        else if (seen >= 2 && code == 331) sorters.Add((Hex(value), 0));
                        else if (seen >= 2 && code == 5 && sorters.Count > 0) sorters[^1] = (sorters[^1].Entity, Hex(value));
                    }
                    _links.Add(() =>
                    {
                        if (document.GetCadObject(block) is BlockRecord record) record.SortEntitiesTable = sortTable;
                        sortTable.Sorters.AddRange(sorters.Select(s => new SortEntitiesTable.Sorter { Entity = document.GetCadObject(s.Entity) as Entity, SortHandle = s.Sort }));
                    });
                    break;
                case Entity entity:
                    if (entity is Circle circle)
                    {
                        circle.Center = Point(10);
                        circle.Radius = Number(40);
                        circle.Normal = Point(210, 1);
                        circle.Thickness = Number(39);
                    }
                    if (entity is LwPolyline polyline) ReadVertices(polyline, plain);
                    entity.Color = (short)Number(62, 256);
                    entity.Transparency = (int)Number(440);
                    entity.IsInvisible = Number(60) != 0;
                    entity.LineWeight = (short)Number(370, -1);
                    entity.LineTypeScale = Number(48, 1);
                    entity.ProxyGeometries.AddRange(plain.Where(p => p.Code == 310).Select(p => Convert.FromHexString(p.Value)));
                    string layer = Text(8) ?? "0", lineType = Text(6) ?? "ByLayer";
                    ulong material = Hex(Text(347));
                    _links.Add(() =>
                    {
                        entity.Layer = document.Layers.FirstOrDefault(l => l.Name.Equals(layer, StringComparison.OrdinalIgnoreCase))!;
                        entity.LineType = document.LineTypes.FirstOrDefault(l => l.Name.Equals(lineType, StringComparison.OrdinalIgnoreCase))!;
                        entity.Material = document.GetCadObject(material);
                    });
                    break;
            }
        }

        /// <summary>Links owners, table entries and entities first, then the names and handles that rest on them.</summary>
        public void Link()
        {
            _owners.ForEach(a => a());
            _links.ForEach(a => a());
        }

        private static void ReadVertices(LwPolyline polyline, List<(int Code, string Value)> plain)
        {
            foreach (var (code, value) in plain)
            {
                if (code is not (10 or 20 or 40 or 41 or 42 or 91)) continue;
                double number = double.Parse(value, CultureInfo.InvariantCulture);
                if (code == 10)
                {
                    polyline.Vertices.Add(new LwPolyline.Vertex { Location = new XY(number, 0) });
                    continue;
                }
                if (polyline.Vertices.Count == 0) continue;
                var vertex = polyline.Vertices[^1];
                switch (code)
                {
                    case 20: vertex.Location = vertex.Location with { Y = number }; break;
                    case 40: vertex.StartWidth = number; break;
                    case 41: vertex.EndWidth = number; break;
                    case 42: vertex.Bulge = number; break;
                    case 91: vertex.Id = (int)number; break;
                }
            }
        }
    }
}
