/*
 * Reads a DXF or DWG drawing with ACadSharp and writes a JSON summary of its block records, sort
 * tables, text styles, line types, layers and reader notifications. Arguments are input, JSON
 * output, an optional new DWG path, and an optional fourth value passed with the document to
 * NativePurge.Apply before writing. For DWG input a preview image is saved first. Failures go to
 * an error JSON when a JSON path was given, and to stderr otherwise.
 */
using ACadSharp.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

// CLI containing a ACadSharp graph dump tool, a thumbnail extraction utility and a DWG writing path.
internal class Program
{
	private static int Main(string[] args)
	{
		// Collect all notifications
		List<string> messages = new List<string>();
		try
		{
			if (args.Length < 2 || args.Length > 4)
			{
				throw new ArgumentException("Usage: DwgInspector input.dwg output.json");
			}

			// thumbnail

			string thumbnailPath = null;
			try
			{
				// The preview is only tried for .dwg input, and the catch below swallows any
				// error, so a file without a preview just leaves Thumbnail null.
				if (Path.GetExtension(args[0]).Equals(".dwg", StringComparison.OrdinalIgnoreCase))
				{
					using DwgReader thumbReader = new DwgReader(args[0]);
					var preview = thumbReader.ReadPreview();
					if (preview?.RawImage?.Length > 0)
					{
						// The preview sits beside the JSON file, for example out.json gives
						// out.thumbnail.
						thumbnailPath = Path.ChangeExtension(args[1], ".thumbnail");
						File.WriteAllBytes(thumbnailPath, preview.RawImage);
					}
				}
			}
			catch
			{
				// not all files contain a thumbnail.
				thumbnailPath = null;
			}

			// read graph

			ACadSharp.CadDocument doc;
			// Any extension other than .dxf, including none, falls through to DwgReader.
			if (Path.GetExtension(args[0]).Equals(".dxf", StringComparison.OrdinalIgnoreCase))
			{
				using DxfReader reader = new DxfReader(args[0]);
				// The handler is attached before Read so that notifications raised while reading
				// reach the messages list.
				reader.OnNotification += (_, e) => messages.Add(e.NotificationType + ": " + e.Message);
				doc = reader.Read();
			}
			else
			{
				using DwgReader reader = new DwgReader(args[0]);
				reader.OnNotification += (_, e) => messages.Add(e.NotificationType + ": " + e.Message);
				doc = reader.Read();
			}

			// write

			if (args.Length >= 3)
			{
				// Comparing full paths catches the same file written as a relative and an absolute
				// path.
				if (File.Exists(args[2]) || Path.GetFullPath(args[0]) == Path.GetFullPath(args[2]))
				{
					throw new IOException("Output must be a new file");
				}
				if (args.Length == 4)
				{
					// This runs on the loaded document before DwgWriter, so the written file
					// reflects it.
					NativePurge.Apply(doc, args[0], args[3]);
				}
				DwgWriterConfiguration config = new DwgWriterConfiguration { WriteDynamicBlockData = true };
				DwgWriter.Write(args[2], doc, config, (_, e) => messages.Add("WRITE " + e.NotificationType + ": " + e.Message));
			}

			// output

			var blocks = doc.BlockRecords.Select(b => new
			{
				Name = b.Name,
				Handle = b.Handle.ToString("X"),
				DirectEntities = b.Entities.Count,
				DirectEntityTypes = b.Entities.GroupBy(e => e.ObjectName).ToDictionary(g => g.Key, g => g.Count())
			}).ToArray();

			// Handles are formatted as uppercase hex, for example 31 gives "1F", and a sort entry
			// without an entity gets an empty string.
			var output = new
			{
				AcadSharpVersion = "ACadSharp",
				Notes = "ArchiCOS classes 1: SUN, VISUALSTYLE; dynamic writing enabled",
				LibraryVersion = typeof(ACadSharp.CadDocument).Assembly.GetName().Version?.ToString(),
				DxfVersion = doc.Header.Version.ToString(),
				Counts = blocks,
				BlockSortTables = doc.BlockRecords.Where(b => b.SortEntitiesTable != null).Select(b => new
				{
					Handle = b.SortEntitiesTable.Handle.ToString("X"),
					Owner = b.Handle.ToString("X"),
					Entries = b.SortEntitiesTable.Select(p => new
					{
						Entity = p.Entity?.Handle.ToString("X") ?? "",
						SortKey = p.SortHandle.ToString("X")
					}).ToArray()
				}).ToArray(),
				Styles = doc.TextStyles.Select(t => t.Name).ToArray(),
				LineTypes = doc.LineTypes.Select(t => t.Name).ToArray(),
				Layers = doc.Layers.Select(l => l.Name).ToArray(),
				ReadNotifications = messages,
				Thumbnail = thumbnailPath,
				Success = true,
				Writes = args.Length >= 3
			};
			File.WriteAllText(args[1], JsonSerializer.Serialize(output));
			return 0;
		}
		catch (Exception ex)
		{
			// With fewer than two arguments there is no JSON path, so the message goes to stderr.
			if (args.Length < 2)
			{
				Console.Error.WriteLine(ex.Message);
				return 1;
			}
			File.WriteAllText(args[1], JsonSerializer.Serialize(new { Error = ex.Message, Detail = ex.ToString(), ReadNotifications = messages }));
			return 1;
		}
	}
}
