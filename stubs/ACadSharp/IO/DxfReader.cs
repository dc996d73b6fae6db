// Stand-in for ACadSharp's DXF reader (see README.md and ../shared/STANDIN.md): reads DXF text
// into the stand-in's document model; it reads no binary DXF.
namespace ACadSharp.IO
{
    public class DxfReader(string path) : IDisposable
    {
        private readonly StreamReader _reader = new(path);

        public event NotificationEventHandler? OnNotification;

        public CadDocument Read()
        {
            var records = new List<List<(int Code, string Value)>>();
            string? code;
            while ((code = _reader.ReadLine()) != null)
            {
                var pair = (int.Parse(code), (_reader.ReadLine() ?? "").Trim());
                if (pair.Item1 == 0 || records.Count == 0) records.Add(new());
                records[^1].Add(pair);
            }

            var document = new CadDocument(ACadVersion.AC1032);
            var builder = new CadBuilder(document, m => OnNotification?.Invoke(this, new NotificationEventArgs(NotificationType.NotImplemented, m)));
            string? section = null;
            foreach (var record in records)
            {
                switch (record[0].Value)
                {
                    case "SECTION":
                        section = record.FirstOrDefault(p => p.Code == 2).Value;
                        // The header's variables and the preview's hex lines stand in the section's own record.
                        int version = record.FindIndex(p => p.Code == 9 && p.Value == "$ACADVER");
                        // Only $ACADVER is taken from the HEADER section in this stub, while
                        // ACadSharp's reader fills in the other header variables as well.
                        if (section == "HEADER" && version >= 0) document.Header.Version = Enum.Parse<ACadVersion>(record[version + 1].Value);
                        if (section == "THUMBNAILIMAGE") document.Preview = Convert.FromHexString(string.Concat(record.Where(p => p.Code == 310).Select(p => p.Value)));
                        break;
                    case "ENDSEC":
                        section = null;
                        break;
                    default:
                        if (section is "TABLES" or "BLOCKS" or "ENTITIES" or "OBJECTS" && record[0].Value != "ENDTAB") builder.Add(record, section);
                        break;
                }
            }
            builder.Link();
            return document;
        }

        public void Dispose() => _reader.Dispose();
    }
}
