/*
 * Drives DwgInspector through Workspace's entry-point runner on the sample DXF and the DWG written
 * from it. It checks the JSON summary, the read notifications, thumbnail export, purging by a
 * hash-bound plan, and raw donor writing. xUnit gives each test its own instance, so each test has
 * its own temporary folder. Most tests begin with Drawing(), which must run before anything reads
 * drawing.dwg or out.json. Results are compared through Summary, so DXF input, DWG round trips and
 * purges are all held to the same five JSON properties.
 */
using System.Text;
using System.Text.Json;
using ACadSharp.IO;

public class InspectorTests : Workspace
{
    [Fact]
    public void SummarisesDxf()
    {
        File.WriteAllText(F("drawing.dxf"), Sample);
        Assert.Equal(0, Inspector("drawing.dxf", "out.json"));
        // Five lines in Summary's order: Counts, BlockSortTables, Styles, LineTypes, Layers. The
        // sort table gives entities 1A and 1B each other's handle as sort key.
        Assert.Equal("""
            [{"Name":"*Model_Space","Handle":"12","DirectEntities":5,"DirectEntityTypes":{"LINE":2,"CIRCLE":1,"ARC":1,"LWPOLYLINE":1}},{"Name":"*Paper_Space","Handle":"13","DirectEntities":0,"DirectEntityTypes":{}}]
            [{"Handle":"24","Owner":"12","Entries":[{"Entity":"1B","SortKey":"1A"},{"Entity":"1A","SortKey":"1B"}]}]
            ["Standard",""]
            ["ByBlock","ByLayer","Continuous"]
            ["0","Walls","Unused"]
            """, Summary("out.json"));
        // The only notification is for TEXT, which also does not appear among the counted entity
        // types.
        Assert.Equal(["NotImplemented: TEXT not implemented"], Json("out.json").GetProperty("ReadNotifications").EnumerateArray().Select(n => n.GetString()));
    }

    [Fact]
    public void WritesDwgOnlyToNewFile()
    {
        Drawing();
        // The first six bytes of a DWG are its version string, so the written file must keep the
        // sample DXF's AC1032.
        Assert.Equal("AC1032", Encoding.ASCII.GetString(File.ReadAllBytes(F("drawing.dwg")), 0, 6));
        // drawing.dwg already exists from Drawing(), so the run returns 1 and writes the error
        // into the JSON output.
        Assert.Equal(1, Inspector("drawing.dxf", "again.json", "drawing.dwg"));
        Assert.Equal("Output must be a new file", Json("again.json").GetProperty("Error").GetString());
        // With no arguments the program returns 1 and does not throw.
        Assert.Equal(1, Inspector());
    }

    [Fact]
    public void ReadsDwgAndSavesItsPreview()
    {
        Drawing();
        Assert.Equal(0, Inspector("drawing.dwg", "out2.json"));
        // Reading the DWG back must give the same summary as the DXF it was written from.
        Assert.Equal(Summary("out.json"), Summary("out2.json"));
        // Expected preview bytes come from the DXF text: from THUMBNAILIMAGE on, each line after a
        // 310 group-code line is a hex chunk, and the chunks are joined and decoded.
        var lines = Sample[Sample.IndexOf("THUMBNAILIMAGE")..].Split('\n');
        var bitmap = Convert.FromHexString(string.Concat(lines.Where((_, i) => i > 0 && lines[i - 1].Trim() == "310")));
        Assert.Equal(bitmap, File.ReadAllBytes(F("out2.thumbnail")));
        Assert.Equal("out2.thumbnail", Path.GetFileName(Json("out2.json").GetProperty("Thumbnail").GetString()));

        // A directory in the way of out3.thumbnail makes the thumbnail unwritable, yet the run
        // still succeeds and reports Thumbnail as null.
        Directory.CreateDirectory(F("out3.thumbnail"));
        Assert.Equal(0, Inspector("drawing.dwg", "out3.json"));
        Assert.Equal(JsonValueKind.Null, Json("out3.json").GetProperty("Thumbnail").ValueKind);
    }

    [Fact]
    public void PurgesByPlanAndRefusesStaleOrUnequalOnes()
    {
        const string purge = """
            "manifest":[{"handle":"19","type":"LINE"},{"handle":"8","type":"LAYER"},{"handle":"E","type":"APPID"}],
            "candidates":[{"handle":"19","type":"LINE","name":""},{"handle":"8","type":"LAYER","name":"Unused"},{"handle":"E","type":"APPID","name":"UNUSEDAPP"}],
            "duplicate_matches":[{"removed":"19","retained":"18","type":"LINE"}]
            """;
        Drawing();
        // WritePlan stores the SHA-256 of drawing.dwg, which ties the plan to those exact bytes.
        WritePlan("drawing.dwg", "plan.json", purge);
        Assert.Equal(0, Inspector("drawing.dwg", "purge.json", "purged.dwg", "plan.json"));
        Assert.Equal(0, Inspector("purged.dwg", "purged.json"));
        Assert.Equal(Purged("out.json"), Summary("purged.json"));
        using (var reader = new DwgReader(F("purged.dwg")))
        {
            // The APPID E, UNUSEDAPP, is purged as well, leaving ACAD alone.
            Assert.Equal(["ACAD"], reader.Read().AppIds.Select(a => a.Name));
        }

        // Hashing the DXF instead of the DWG makes the plan stale for drawing.dwg.
        WritePlan("drawing.dxf", "stale.json", purge);
        Assert.Equal(1, Inspector("drawing.dwg", "stale-out.json", "stale.dwg", "stale.json"));
        Assert.Equal("Invalid or stale DWG purge plan", Json("stale-out.json").GetProperty("Error").GetString());
        // Changes a coordinate of entity 19 from 0 to 1. The hash in the plan still matches, but
        // the inspector's own comparison no longer finds 19 equal to 18.
        File.WriteAllText(F("moved.dxf"), Sample.Replace("19\n330\n12\n  8\nWalls\n 10\n0", "19\n330\n12\n  8\nWalls\n 10\n1"));
        WritePlan("moved.dxf", "moved.json", purge);
        Assert.Equal(1, Inspector("moved.dxf", "moved-out.json", "moved.dwg", "moved.json"));
        Assert.Equal("Independent duplicate geometry check failed", Json("moved-out.json").GetProperty("Error").GetString());
        // Refused runs must leave no output DWG behind.
        Assert.False(File.Exists(F("stale.dwg")) || File.Exists(F("moved.dwg")));
    }

    [Fact]
    public void WritesRawDonorWithoutCandidates()
    {
        Drawing();
        Donor();
        var donor = References("donor.dwg");
        Assert.DoesNotContain(donor.Keys, h => h is 0x19 or 0x8 or 0x21);
        // This is drawing.dwg's list for block 12 with only 19 taken out, and the rest in the same
        // order.
        Assert.Equal([0x23UL, 0x11, 0x18, 0x1A, 0x1B, 0x1C], donor[0x12]);
        Assert.Equal([0x6UL, 0x7], donor[0x5]);
        // Dictionary 20 still names 1E even though its raw_dictionary_membership is empty.
        Assert.Equal([0x1EUL], donor[0x20]);
    }
}
