/// <summary>
/// Runs DwgRawRecords on drawing.dwg and on the inspector's donor.dwg. It checks section-by-section
/// copying, the reference listing, swapping whole object records for donor records, purging with a
/// repair manifest, and each refusal that stops a run. It also calls RawRecords.References and
/// RawRecords.Replace directly, on the AcDb:AcDbObjects buffer and handle map that
/// Workspace.Records pulls through DwgReader, and corrupts cloned copies to trip each bounds, CRC
/// and slot check. Edited files go back through DwgInspector, so every raw edit must still read as
/// the expected drawing summary.
/// </summary>
public class RawRecordsTests : Workspace
{
    /// <summary>
    /// Repair manifest for lists 12, 5 and 20. Each list's missing_targets must be absent from the
    /// original handle map, and removed_handles are the three handles the donor omits. A run that
    /// does not name all three lists is refused as a mismatch.
    /// </summary>
    private const string Manifest = """{"lists":[{"handle":"12","missing_targets":[]},{"handle":"5","missing_targets":["FF"]},{"handle":"20","missing_targets":[]}],"removed_handles":["19","8","21"]}""";

    [Fact]
    public void CopiesSectionBySection()
    {
        Drawing();
        // Three arguments mean a plain copy. It returns 0 and writes a report comparing each
        // section with the source.
        Assert.Equal(0, Raw("drawing.dwg", "copy.dwg", "report.json"));
        var report = Json("report.json");
        Assert.Equal("PAYLOAD_PASS_EXPERIMENTAL", report.GetProperty("status").GetString());
        // Exactly these four sections have Matches true, in this order; any other section listed
        // under uncertainties has Matches false.
        Assert.Equal(["AcDb:Preview", "AcDb:AcDbObjects", "AcDb:ObjFreeSpace", "AcDb:Handles"], report.GetProperty("uncertainties").EnumerateArray().Where(r => r.GetProperty("Matches").GetBoolean()).Select(r => r.GetProperty("Section").GetString()));
        Assert.Equal(0, Inspector("copy.dwg", "copy.json"));
        Assert.Equal(Summary("out.json"), Summary("copy.json"));
    }

    [Fact]
    public void ListsReferences()
    {
        Drawing();
        var references = References("drawing.dwg");
        // drawing.dwg has 31 handles. Block 12's list still includes 19, which the donor lacks.
        Assert.Equal(31, references.Count);
        Assert.Equal([0x23UL, 0x11, 0x18, 0x19, 0x1A, 0x1B, 0x1C], references[0x12]);
        // List 5 ends with 8, the handle the donor plan removes as layer Unused.
        Assert.Equal([0x6UL, 0x7, 0x8], references[0x5]);
    }

    [Fact]
    public void ReplacesRecordsWithDonors()
    {
        Drawing();
        Donor();
        // Adds a donor and a comma-separated hex handle list. Each named record is replaced by the
        // donor's record with the same handle.
        Assert.Equal(0, Raw("drawing.dwg", "replaced.dwg", "report.json", "donor.dwg", "12,5,20"));
        var report = Json("report.json");
        Assert.Equal("RAW_RECORDS_PASS_EXPERIMENTAL", report.GetProperty("status").GetString());
        // rawDeletions holds one entry per handle, in argument order, each giving the new record
        // length.
        Assert.Equal(["12", "5", "20"], report.GetProperty("rawDeletions").EnumerateArray().Select(r => r.GetProperty("entity").GetString()));
        var (replaced, replacedMap) = Records("replaced.dwg");
        var (donor, donorMap) = Records("donor.dwg");
        foreach (ulong handle in new ulong[] { 0x12, 0x5, 0x20 })
        {
            int length = report.GetProperty("rawDeletions").EnumerateArray().First(r => r.GetProperty("entity").GetString() == handle.ToString("X")).GetProperty("newLength").GetInt32();
            // The first newLength bytes at each handle's offset must equal the donor's bytes, so
            // the record was copied verbatim into the output's object buffer.
            Assert.Equal(donor.AsSpan((int)donorMap[handle], length), replaced.AsSpan((int)replacedMap[handle], length));
        }
    }

    [Fact]
    public void PurgesByRepairAndErase()
    {
        Drawing();
        Donor();
        File.WriteAllText(F("manifest.json"), Manifest);
        // Adding the manifest as a sixth argument turns the replacement into a purge run with its
        // own status.
        Assert.Equal(0, Raw("drawing.dwg", "purged.dwg", "report.json", "donor.dwg", "12,5,20", "manifest.json"));
        Assert.Equal("RAW_PURGE_PASS_EXPERIMENTAL", Json("report.json").GetProperty("status").GetString());
        // Of the 31 handles, 28 are not among the three removed, and all 28 must still be listed.
        Assert.Equal(28, References("purged.dwg").Keys.Count(h => h is not (0x19 or 0x8 or 0x21)));
        Assert.Equal(0, Inspector("purged.dwg", "purged.json"));
        Assert.Equal(Purged("out.json"), Summary("purged.json"));
    }

    [Fact]
    public void RefusesBadArgumentsAndUnsafeRuns()
    {
        Drawing();
        Donor();
        // Exit code 2 marks argument errors: a missing report path, a report path that is the
        // input, or one that already exists, as out.json does.
        Assert.Equal(2, Raw("drawing.dwg", "copy.dwg"));
        Assert.Equal(2, Raw("drawing.dwg", "copy.dwg", "drawing.dwg"));
        Assert.Equal(2, Raw("drawing.dwg", "copy.dwg", "out.json"));
        int run = 0;
        // Each rejection gets its own numbered report and must return 1 with status REJECTED and a
        // reason containing the given text.
        void Rejected(string reason, string output, params string[] rest)
        {
            string report = $"rejected{++run}.json";
            Assert.Equal(1, Raw(["drawing.dwg", output, report, .. rest]));
            Assert.Equal("REJECTED", Json(report).GetProperty("status").GetString());
            Assert.Contains(reason, Json(report).GetProperty("reason").GetString());
        }

        // donor.dwg already exists, so it cannot be the output.
        Rejected("Output exists", "donor.dwg");
        File.WriteAllText(F("old.dxf"), Sample.Replace("AC1032", "AC1027"));
        // old.dwg comes from a DXF with a different version string, so it cannot serve as a donor
        // for drawing.dwg.
        Assert.Equal(0, Inspector("old.dxf", "old.json", "old.dwg"));
        Rejected("Donor version mismatch", "a.dwg", "old.dwg", "12");
        File.WriteAllText(F("manifest.json"), Manifest);
        // The manifest covers 12, 5 and 20, but only 12 and 5 are named.
        Rejected("Repair manifest mismatch", "b.dwg", "donor.dwg", "12,5", "manifest.json");
        File.WriteAllText(F("present.json"), Manifest.Replace("FF", "18"));
        // 18 exists in drawing.dwg, so listing it as a missing target is refused.
        Rejected("Repair target exists in original DWG handle map", "c.dwg", "donor.dwg", "12,5,20", "present.json");
        File.WriteAllText(F("named.json"), """{"lists":[{"handle":"12","missing_targets":[]}],"removed_handles":["19","8"]}""");
        // Removing 8 while repairing only 12 leaves list 5 still pointing at 8.
        Rejected("Retained raw reference 5 -> 8", "d.dwg", "donor.dwg", "12", "named.json");
    }

    [Fact]
    public void ChecksRecordBoundsAndCrc()
    {
        Drawing();
        var (objects, map) = Records("drawing.dwg");
        // Parses a modified clone with a one-entry map that points handle 18 at the given offset,
        // and returns the exception message.
        string Fails(long offset, Action<byte[]> change)
        {
            var data = (byte[])objects.Clone();
            change(data);
            return Assert.Throws<Exception>(() => RawRecords.References(data, new() { [0x18] = offset })).Message;
        }

        // An offset three bytes before the end of the buffer fails the offset check.
        Assert.Equal("Invalid record offset", Fails(objects.Length - 3, _ => { }));
        // Writing 0x7F into byte 1 of record 18 fails the bounds check, while flipping one bit at
        // byte 10 keeps the bounds and fails only the CRC.
        Assert.Equal("Invalid record bounds", Fails(map[0x18], d => d[map[0x18] + 1] = 0x7F));
        Assert.Equal("Record CRC mismatch", Fails(map[0x18], d => d[map[0x18] + 10] ^= 1));
    }

    [Fact]
    public void ReplaceKeepsEachRecordInItsSlot()
    {
        Drawing();
        var (objects, map) = Records("drawing.dwg");
        // objects is both the target and the donor buffer, so only the two maps and the handle
        // list decide which bytes go where.
        string Fails(Dictionary<ulong, long> source, Dictionary<ulong, long> donor, string handles)
            => Assert.Throws<Exception>(() => RawRecords.Replace((byte[])objects.Clone(), objects, source, donor, handles)).Message;

        // Taking record 1's bytes as the donor for 18 fails because the class encoding widths
        // differ.
        Assert.Equal("Class encoding width mismatch", Fails(map, new(map) { [0x18] = map[0x1] }, "18"));
        // Record 12 taken as the donor for 18 does not fit 18's original slot.
        Assert.Equal("Replacement does not fit original record slot", Fails(map, new(map) { [0x18] = map[0x12] }, "18"));
        // A fake handle 99 starting four bytes into record 18 makes two original records overlap.
        Assert.Equal("Overlapping original records", Fails(new(map) { [0x99] = map[0x18] + 4 }, map, "18"));
        // Putting 99 at 18's offset in both maps and replacing both makes the two targets overlap.
        Assert.Equal("Overlapping targets", Fails(new(map) { [0x99] = map[0x18] }, new(map) { [0x99] = map[0x18] }, "18,99"));
    }
}
