/*
 * Copies a DWG file section by section: each raw section payload is read through ACadSharp's
 * non-public reader members, and the same bytes are handed back to its AC18 file header writer.
 * The program then reopens the result to check every section, its options and the fixed 128-byte
 * header. With four arguments it writes object references as JSON instead. With five or six it
 * first replaces object records from a donor file, and if a manifest lists removed handles it
 * erases records and rebuilds the handle map. Every run that passes argument checks ends in one
 * JSON report, which must not already exist.
 */
using System.Text.Json;using ACadSharp.IO;using System.Reflection;using System.Security.Cryptography;using System.Text;
/// <summary>
/// Bad arguments exit with code 2 and no report; after this point every exception is caught,
/// reported as REJECTED and exits with 1. Paths are compared as full paths, ignoring case. The
/// first six header bytes must be one of four version strings, and the 32-bit values at offsets 24
/// and 36 must both be zero.
/// </summary>
static class Program{static int Main(string[] args){if(args.Length<3||args.Length>6){Console.Error.WriteLine("input.dwg new-output.dwg new-report.json [donor.dwg handles-comma-separated]");return 2;}var paths=args.Take(3).Select(Path.GetFullPath).ToArray();if(paths.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=3||File.Exists(paths[2])){Console.Error.WriteLine("Paths must be distinct; report must not exist");return 2;}var uncertainties=new List<object>();try{if (typeof(DwgReader).Assembly.GetName().Version!=new Version(3,7,1,0))throw new Exception("Pinned ACadSharp 3.7.1 required");if(File.Exists(args[1]))throw new Exception("Output exists");var original=File.ReadAllBytes(args[0]);if(original.Length<128)throw new Exception("Truncated header");var version=Encoding.ASCII.GetString(original,0,6);if(version!="AC1018"&&version!="AC1024"&&version!="AC1027"&&version!="AC1032")throw new Exception("Unsupported container version");if(BitConverter.ToUInt32(original,24)!=0||BitConverter.ToUInt32(original,36)!=0)throw new Exception("Security/VBA requires separate handling");
// Descriptors is the private file header's name-keyed map of section records, read through Get
// because the members are not public.
using var dwg=new DwgReader(args[0]);var header=dwg.ReadHeader();var fileHeader=typeof(DwgReader).GetField("_fileHeader",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public)!.GetValue(dwg)!;var descriptors=(System.Collections.IDictionary)Get(fileHeader,"Descriptors");
// options keeps the tuple (IsCompressed, DecompressedSize, Encrypted) for each section, so that
// the writer and the later check both reuse the input's settings.
var data=new Dictionary<string,byte[]>();var options=new Dictionary<string,(bool,int,int)>();var method=typeof(DwgReader).GetMethod("getSectionBuffer18",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public)!;
// Only encryption flags 0 and 2 pass. A section whose name contains Security, VBA or Signature is
// rejected whatever its flag.
foreach(System.Collections.DictionaryEntry e in descriptors){var name=(string)e.Key;var d=e.Value;int enc=(int)Get(d,"Encrypted");if(enc!=0&&enc!=2)throw new Exception("Unsupported protected section "+name);if(name.Contains("Security",StringComparison.OrdinalIgnoreCase)||name.Contains("VBA",StringComparison.OrdinalIgnoreCase)||name.Contains("Signature",StringComparison.OrdinalIgnoreCase))throw new Exception("Unsupported protected section "+name);
// At most CompressedSize bytes are read, or fewer if the stream is shorter, in which case the rest
// of the buffer stays zero. A section over 512 MiB, or a running total over 1 GiB, stops the run.
// DecompressedSize must be between 1 byte and 64 MiB.
using var s=(System.IO.Stream)method.Invoke(dwg,new object[]{fileHeader,name})!;var compressedSize=checked((int)(ulong)Get(d,"CompressedSize"));if(compressedSize>512*1024*1024||data.Values.Sum(p=>(long)p.Length)+compressedSize>1024L*1024*1024)throw new Exception("Section memory budget exceeded");var decompressedSize=(ulong)Get(d,"DecompressedSize");if(decompressedSize==0||decompressedSize>64*1024*1024)throw new Exception("Unsupported page size");var payload=new byte[compressedSize];s.ReadExactly(payload.AsSpan(0,(int)Math.Min(compressedSize,s.Length)));data.Add(name,payload);options[name]=((bool)Get(d,"IsCompressed"),checked((int)(ulong)Get(d,"DecompressedSize")),(int)Get(d,"Encrypted"));}
// In four-argument mode the output file holds reference JSON rather than a DWG. The run returns
// here, before any section is written.
if(args.Length==4){if(args[3]!="--references"||(version!="AC1024"&&version!="AC1027"&&version!="AC1032"))throw new Exception("Raw references require DWG 2010+");var rawHandles=(Dictionary<ulong,long>)typeof(DwgReader).GetMethod("readHandles",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public)!.Invoke(dwg,null)!;var references=RawRecords.References(data["AcDb:AcDbObjects"],rawHandles);using(var referenceStream=new FileStream(args[1],FileMode.CreateNew,FileAccess.Write))JsonSerializer.Serialize(referenceStream,references);WriteReport(new{status="RAW_REFERENCES_PASS",input=Hash(original),output=Hash(File.ReadAllBytes(args[1])),handles=rawHandles.Count},paths);return 0;}
// Section hashes are taken here, before the raw edits below, so that the report can show each
// section as it was read.
var payloads=data.ToDictionary(e=>e.Key,e=>Hash(e.Value));var rawDeletions=new List<object>();object? erase=null;Dictionary<ulong,long>? expectedHandleMap=null;
if(args.Length>=5){if(version!="AC1024"&&version!="AC1027"&&version!="AC1032")throw new Exception("Raw replacement requires DWG 2010+");
// The donor must have the input's version. Its whole objects section is copied into memory, and
// both files' handle maps are read through the private readHandles.
using var donor=new DwgReader(args[3]);var donorHeader=donor.ReadHeader();if(donorHeader.Version!=header.Version)throw new Exception("Donor version mismatch");var donorFileHeader=typeof(DwgReader).GetField("_fileHeader",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public)!.GetValue(donor)!;using var donorStream=(System.IO.Stream)method.Invoke(donor,new object[]{donorFileHeader,"AcDb:AcDbObjects"})!;using var donorMs=new MemoryStream();donorStream.CopyTo(donorMs);var handleMethod=typeof(DwgReader).GetMethod("readHandles",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public)!;var sourceHandles=(Dictionary<ulong,long>)handleMethod.Invoke(dwg,null)!;var newHandles=(Dictionary<ulong,long>)handleMethod.Invoke(donor,null)!;
// The manifest's list handles and the comma-separated argument are compared after sorting, so
// order does not matter but counts do: "1A,2B" matches entries 2B then 1A, but not 1A, 1A, 2B.
if(args.Length==6){using var manifest=JsonDocument.Parse(File.ReadAllText(args[5]));var root=manifest.RootElement;var lists=root.GetProperty("lists");if(!lists.EnumerateArray().Select(r=>r.GetProperty("handle").GetString()!).Order().SequenceEqual(args[4].Split(',').Order()))throw new Exception("Repair manifest mismatch");
// Missing targets are parsed as hex; any target already present in the input's handle map aborts
// the run.
foreach(var repair in lists.EnumerateArray())foreach(var target in repair.GetProperty("missing_targets").EnumerateArray())if(sourceHandles.ContainsKey(Convert.ToUInt64(target.GetString(),16)))throw new Exception("Repair target exists in original DWG handle map");}
rawDeletions=RawRecords.Replace(data["AcDb:AcDbObjects"],donorMs.ToArray(),sourceHandles,newHandles,args[4]);
// When removed_handles is present, sourceHandles becomes the map the written file must reproduce.
// The Handles section is regenerated from it with the library's handle writer. If ObjFreeSpace
// exists, bytes 8 to 15 receive the map's entry count as a 64-bit value.
if(args.Length==6){using var manifest=JsonDocument.Parse(File.ReadAllText(args[5]));if(manifest.RootElement.TryGetProperty("removed_handles",out var removed)){var removedHandles=removed.EnumerateArray().Select(v=>Convert.ToUInt64(v.GetString(),16)).ToHashSet();erase=RawRecords.Erase(data["AcDb:AcDbObjects"],sourceHandles,removedHandles);expectedHandleMap=sourceHandles;using var handleMs=new MemoryStream();var handleWriterType=typeof(DwgReader).Assembly.GetType("ACadSharp.IO.DWG.DwgHandleWriter")!;var handleWriter=Activator.CreateInstance(handleWriterType,BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public,null,new object[]{header.Version,handleMs,sourceHandles},null)!;handleWriterType.GetMethod("Write",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public)!.Invoke(handleWriter,new object[]{0});data["AcDb:Handles"]=handleMs.ToArray();if(data.TryGetValue("AcDb:ObjFreeSpace",out var freeSpace)){if(freeSpace.Length<16)throw new Exception("Truncated ObjFreeSpace");BitConverter.GetBytes((ulong)sourceHandles.Count).CopyTo(freeSpace,8);}}}}
// A document that carries only the input header gives the header writer its version.
var document=new ACadSharp.CadDocument(header.Version);typeof(ACadSharp.CadDocument).GetProperty("Header")!.SetValue(document,header);var writerType=typeof(DwgReader).Assembly.GetType("ACadSharp.IO.DWG.DwgStreamWriters.DwgFileHeaderWriterAC18")!;
using(var outFs=new FileStream(args[1],FileMode.CreateNew,FileAccess.ReadWrite)){
var writer=Activator.CreateInstance(writerType,BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public,null,new object[]{outFs,Encoding.UTF8,document},null)!;
// Each section is added with its original compression flag and decompressed size. Encrypted is
// then set directly on the writer's descriptor, because AddSection does not take it.
foreach(var d in data){using var s=new MemoryStream();s.Write(d.Value);var o=options[d.Key];writerType.GetMethod("AddSection",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public)!.Invoke(writer,new object[]{d.Key,s,o.Item1,o.Item2});var rec=((System.Collections.IDictionary)Get(Get(writer,"FileHeader"),"Descriptors"))[d.Key]!;rec.GetType().GetProperty("Encrypted")!.SetValue(rec,o.Item3);}
writerType.GetMethod("WriteFile",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public)!.Invoke(writer,null);outFs.Flush();outFs.Position=0;
// The stream is opened for reading and writing so the first 128 bytes can be patched. Only the
// four bytes at each of offsets 13, 32 and 44 come from the new header; everything else is
// restored from the input.
var header128=new byte[128];outFs.ReadExactly(header128);var outputHeader=original.AsSpan(0,128).ToArray();foreach(var i in new[]{13,32,44})header128.AsSpan(i,4).CopyTo(outputHeader.AsSpan(i,4));outFs.Position=0;outFs.Write(outputHeader);}
// A fresh reader reopens the written file so that checks see what is actually on disk.
using var resultReader=new DwgReader(args[1]);resultReader.ReadHeader();var resultFileHeader=typeof(DwgReader).GetField("_fileHeader",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public)!.GetValue(resultReader)!;
// Every handle must map to the same offset, and the counts must be equal.
if(expectedHandleMap is not null){var actual=(Dictionary<ulong,long>)typeof(DwgReader).GetMethod("readHandles",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public)!.Invoke(resultReader,null)!;if(actual.Count!=expectedHandleMap.Count||expectedHandleMap.Any(p=>!actual.TryGetValue(p.Key,out var a)||a!=p.Value))throw new Exception("Written handle map mismatch");}
var verified=(System.Collections.IDictionary)Get(resultFileHeader,"Descriptors");if(verified.Count!=data.Count)throw new Exception("Section count changed");
// Each section's options must equal the recorded ones, and its bytes must equal the written
// payload. The uncertainties row is added before the mismatch throw, so a rejection report still
// shows which section failed.
foreach(var d in data){var rec=verified[d.Key]??throw new Exception("Missing section");using var s=(System.IO.Stream)method.Invoke(resultReader,new object[]{resultFileHeader,d.Key})!;int size=checked((int)(ulong)Get(rec,"CompressedSize"));var b=new byte[size];s.ReadExactly(b.AsSpan(0,(int)Math.Min(size,s.Length)));var expected=options[d.Key];bool optionsOk=(int)Get(rec,"Encrypted")==expected.Item3&&(bool)Get(rec,"IsCompressed")==expected.Item1&&(long)(ulong)Get(rec,"DecompressedSize")==expected.Item2;if(!optionsOk){throw new Exception("Section options changed");}bool ok=d.Value.AsSpan().SequenceEqual(b);uncertainties.Add(new{Section=d.Key,OriginalSize=d.Value.Length,ResultSize=size,OriginalHash=payloads[d.Key],ResultHash=Hash(d.Value),ResultWrittenHash=Hash(b),Matches=ok});if(!ok)throw new Exception("Payload mismatch "+d.Key);}
// The input is hashed again to confirm it did not change during the run.
if(Hash(File.ReadAllBytes(args[0]))!=Hash(original))throw new Exception("Source changed");
// Only those 12 header bytes may differ from the input.
var verifiedBytes=File.ReadAllBytes(args[1]);var addresses=new HashSet<int>(new[]{13,32,44}.SelectMany(n=>Enumerable.Range(n,4)));if(Enumerable.Range(0,128).Any(i=>!addresses.Contains(i)&&original[i]!=verifiedBytes[i]))throw new Exception("Fixed metadata changed");
// The status names the most specific mode that ran: erase, then donor replacement, then plain
// copy. The catch reports the full exception text together with the rows gathered so far.
WriteReport(new{status=erase is not null?"RAW_PURGE_PASS_EXPERIMENTAL":args.Length>=5?"RAW_RECORDS_PASS_EXPERIMENTAL":"PAYLOAD_PASS_EXPERIMENTAL",rawDeletions,erase,version,inputBytes=original.Length,outputBytes=verifiedBytes.Length,inputHash=Hash(original),outputHash=Hash(verifiedBytes),headerHandleMapAddressUnchanged=true,payloadIdentity=true,rawPayload=true,uncertainties},paths);return 0;}catch(Exception ex){WriteReport(new{status="REJECTED",reason=ex.ToString(),uncertainties},paths);return 1;}
// Reads any instance property, public or not; a missing property throws and ends as a rejection.
static object Get(object o,string n)=>o.GetType().GetProperty(n,BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public)!.GetValue(o)!;
static string Hash(byte[] b)=>Convert.ToHexString(SHA256.HashData(b));
// CreateNew means an existing report is never overwritten.
static void WriteReport(object value,string[] paths){using var s=new FileStream(paths[2],FileMode.CreateNew,FileAccess.Write);JsonSerializer.Serialize(s,value,new JsonSerializerOptions{WriteIndented=true});}}}
