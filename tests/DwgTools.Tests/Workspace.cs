using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using ACadSharp.IO;

/// <summary>A temporary folder, and the two programs run through their entry points on files in it.</summary>
public abstract class Workspace : IDisposable
{
    protected static readonly string Sample = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "drawing.dxf"));

    /// <summary>A raw donor plan that leaves out the duplicate LINE, the unused layer and the MLEADERSTYLE.</summary>
    protected const string DonorPlan = """
        "raw_donor_only":true,
        "manifest":[{"handle":"19","type":"LINE"},{"handle":"8","type":"LAYER"},{"handle":"21","type":"MLEADERSTYLE"}],
        "candidates":[{"handle":"19","type":"LINE","name":""},{"handle":"8","type":"LAYER","name":"Unused"},{"handle":"21","type":"MLEADERSTYLE","name":"Standard"}],
        "duplicate_matches":[{"removed":"19","retained":"18","type":"LINE"}],
        "raw_block_membership":{"12":["18","1A","1B","1C"]},"raw_dictionary_membership":{"20":{}},"raw_table_membership":{"5":["6","7"]}
        """;

    private readonly string _folder = Directory.CreateTempSubdirectory("dwgtools").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    protected string F(string name) => Path.Combine(_folder, name);

    protected int Inspector(params string[] args) => Run("DwgInspector", args);

    protected int Raw(params string[] args) => Run("DwgRawRecords", args);

    /// <summary>Runs a program as its user would; arguments with a dot name files in the folder.</summary>
    private int Run(string program, string[] args)
        => (int)Assembly.Load(program).EntryPoint!.Invoke(null, [args.Select(a => a.Contains('.') ? F(a) : a).ToArray()])!;

    protected JsonElement Json(string name) => JsonDocument.Parse(File.ReadAllText(F(name))).RootElement;

    /// <summary>The parts of DwgInspector's JSON that describe the drawing.</summary>
    protected string Summary(string json)
        => string.Join("\n", new[] { "Counts", "BlockSortTables", "Styles", "LineTypes", "Layers" }.Select(p => Json(json).GetProperty(p).GetRawText()));

    /// <summary>The sample's summary less one of its two identical LINEs and its unused layer.</summary>
    protected string Purged(string json)
        => Summary(json).Replace("\"DirectEntities\":5", "\"DirectEntities\":4").Replace("\"LINE\":2", "\"LINE\":1").Replace(",\"Unused\"", "");

    /// <summary>Writes drawing.dxf and, through DwgInspector, drawing.dwg with its summary out.json.</summary>
    protected void Drawing()
    {
        File.WriteAllText(F("drawing.dxf"), Sample);
        Assert.Equal(0, Inspector("drawing.dxf", "out.json", "drawing.dwg"));
    }

    protected void WritePlan(string input, string plan, string rest)
        => File.WriteAllText(F(plan), $"{{\"status\":\"READY\",\"source_sha256\":\"{Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(F(input))))}\",{rest}}}");

    /// <summary>Writes donor.dwg, DwgInspector's raw donor of drawing.dwg.</summary>
    protected void Donor()
    {
        WritePlan("drawing.dwg", "donor-plan.json", DonorPlan);
        Assert.Equal(0, Inspector("drawing.dwg", "donor.json", "donor.dwg", "donor-plan.json"));
    }

    /// <summary>Each handle of a DWG and the handles its record names, from DwgRawRecords --references.</summary>
    protected Dictionary<ulong, ulong[]> References(string dwg)
    {
        Assert.Equal(0, Raw(dwg, dwg + ".refs.json", dwg + ".report.json", "--references"));
        Assert.Equal("RAW_REFERENCES_PASS", Json(dwg + ".report.json").GetProperty("status").GetString());
        return JsonSerializer.Deserialize<Dictionary<ulong, ulong[]>>(File.ReadAllText(F(dwg + ".refs.json")))!;
    }

    /// <summary>A DWG's object records and its handle map, as DwgRawRecords reads them.</summary>
    protected (byte[] Objects, Dictionary<ulong, long> Map) Records(string dwg)
    {
        using var reader = new DwgReader(F(dwg));
        reader.ReadHeader();
        var header = (DwgFileHeader)typeof(DwgReader).GetField("_fileHeader", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(reader)!;
        return (reader.getSectionBuffer18(header, "AcDb:AcDbObjects")!.ToArray(), reader.readHandles());
    }
}
