/*
 * Applies a JSON purge plan to a loaded DWG document, checking that the plan is marked READY and
 * was built from exactly this source file, that manifest handles resolve to objects of the planned
 * type, and that candidates still match the identity the plan records. In raw-donor mode nothing
 * is removed: layer links, membership lists and the set of removed handles are copied from the
 * plan onto the document, layers, dictionaries, field lists and block records, and the method
 * returns. Otherwise candidates are removed from their owning blocks or named tables, block
 * headers first.
 */
using System; using System.IO; using System.Linq; using ACadSharp; using ACadSharp.Entities; using ACadSharp.Objects;
using System.Security.Cryptography;using System.Text.Json;using ACadSharp.Tables;
static class NativePurge {
 /// <summary>
 /// Plan type strings; the first six resource kinds each map to one named table in the non-raw
 /// removal switch.
 /// </summary>
 const string BlockHeaderType="BLOCK_HEADER",LayerType="LAYER",LTypeType="LTYPE",StyleType="STYLE",DimStyleType="DIMSTYLE",AppIdType="APPID";
 public static void Apply(CadDocument doc,string source,string planFile){using var plan=JsonDocument.Parse(File.ReadAllText(planFile));var p=plan.RootElement;
  // Convert.ToHexString yields uppercase hex, so the case-insensitive comparison also accepts a
  // plan that stores the hash in lowercase; any byte change to the source file rejects the plan
  // before the document is touched.
  string src=Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(source)));if(p.GetProperty("status").GetString()!="READY"||!src.Equals(p.GetProperty("source_sha256").GetString(),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Invalid or stale DWG purge plan");
  var cs=p.GetProperty("candidates").EnumerateArray().ToArray();
  // Handles are hex strings, e.g. "1A" parses to 26. The plan's BLOCK_HEADER is renamed to
  // BLOCK_RECORD so it compares against the runtime object name; a missing object or any other
  // mismatch aborts.
  foreach(var m in p.GetProperty("manifest").EnumerateArray()){ulong hm=Convert.ToUInt64(m.GetProperty("handle").GetString()!,16);var obj=doc.GetCadObject(hm)??throw new InvalidOperationException("Missing planned object");string type=m.GetProperty("type").GetString()!,runtime=obj.ObjectName;if(type==BlockHeaderType)type="BLOCK_RECORD";if(runtime!=type)throw new InvalidOperationException($"Object type mismatch {hm:X}: {runtime}/{type}");}
  ExactDuplicates.Validate(doc,p);
  // Curve candidates must be one of the four entity classes and sit directly in a block record;
  // raw anonymous shapes must be shape-file text styles with the planned font file; raw DICTIONARY
  // and MLEADERSTYLE candidates pass unchecked; every other candidate must be a table entry with
  // the planned name.
  foreach(var r in cs){var o=doc.GetCadObject(Convert.ToUInt64(r.GetProperty("handle").GetString()!,16))!;var type=r.GetProperty("type").GetString();if(type is "LINE" or "CIRCLE" or "ARC" or "LWPOLYLINE"){ if((o is not (Line or Circle or Arc or LwPolyline))||o.Owner is not BlockRecord) throw new InvalidOperationException("Invalid exact duplicate owner");}else if (r.TryGetProperty("anonymous_shape", out var anon) && anon.GetBoolean() && p.TryGetProperty("raw_donor_only", out var raw) && raw.GetBoolean()){ if(!(o is TextStyle{IsShapeFile:true} t && t.Filename==r.GetProperty("font_file").GetString())) throw new InvalidOperationException("Anonymous SHX identity mismatch");}else if((type=="DICTIONARY"||type=="MLEADERSTYLE")&&p.TryGetProperty("raw_donor_only",out var rawDonorOnly)&&rawDonorOnly.GetBoolean()){}else if(o is not TableEntry te || te.Name!=r.GetProperty("name").GetString()) throw new InvalidOperationException("Resource identity mismatch");}
  // Each layer key receives its plot style, material and visual style handles, each parsed from
  // hex.
  if(p.TryGetProperty("raw_donor_only",out var rawMode)&&rawMode.GetBoolean()){if(p.TryGetProperty("raw_layer_handles",out var layerHandles))foreach(var item in layerHandles.EnumerateObject()){if(doc.GetCadObject(Convert.ToUInt64(item.Name,16))is not Layer l)throw new InvalidOperationException("Missing layer");l.RawDonorPlotStyle=Convert.ToUInt64(item.Value.GetProperty("plotstyle").GetString()!,16);l.RawDonorMaterial=Convert.ToUInt64(item.Value.GetProperty("material").GetString()!,16);l.RawDonorVisualStyle=Convert.ToUInt64(item.Value.GetProperty("visualstyle").GetString()!,16);}
   // An owner qualifies only if its extension dictionary has the planned handle and is empty; a
   // null owner or dictionary also fails the comparison.
   if(p.TryGetProperty("raw_detach_owners",out var detachedOwners)){foreach(var item in detachedOwners.EnumerateObject()){var owner=doc.GetCadObject(Convert.ToUInt64(item.Name,16));if(owner?.XDictionary?.Handle!=Convert.ToUInt64(item.Value.GetString()!,16)||owner.XDictionary.Any())throw new InvalidOperationException("Owner dictionary mismatch");}doc.RawDonorDetachedOwners=detachedOwners.EnumerateObject().Select(r=>Convert.ToUInt64(r.Name,16)).ToHashSet();}
   if(p.TryGetProperty("raw_dictionary_membership",out var dictionaryMembership))foreach(var item in dictionaryMembership.EnumerateObject()){if(doc.GetCadObject(Convert.ToUInt64(item.Name,16))is not CadDictionary d)throw new InvalidOperationException("Missing dictionary");d.RawDonorEntries=item.Value.EnumerateObject().ToDictionary(r=>r.Name,r=>Convert.ToUInt64(r.Value.GetString()!,16));}
   if(p.TryGetProperty("raw_field_membership",out var fieldMembership))foreach(var item in fieldMembership.EnumerateObject()){if(doc.GetCadObject(Convert.ToUInt64(item.Name,16))is not FieldList f)throw new InvalidOperationException("Missing FIELDLIST donor");f.RawDonorFieldHandles=item.Value.EnumerateArray().Select(v=>Convert.ToUInt64(v.GetString()!,16)).ToArray();}
   if(p.TryGetProperty("raw_insert_membership",out var insertMembership))foreach(var item in insertMembership.EnumerateObject()){if(doc.GetCadObject(Convert.ToUInt64(item.Name,16))is not BlockRecord b)throw new InvalidOperationException("Missing backlink donor block");b.RawDonorInsertHandles=item.Value.EnumerateArray().Select(v=>Convert.ToUInt64(v.GetString()!,16)).ToArray();}
   if(p.TryGetProperty("raw_table_membership",out var tableMembership))doc.RawDonorTableEntries=tableMembership.EnumerateObject().ToDictionary(r=>Convert.ToUInt64(r.Name,16),r=>r.Value.EnumerateArray().Select(v=>Convert.ToUInt64(v.GetString()!,16)).ToArray());
   // Every candidate handle is recorded here, whatever its type.
   doc.RawDonorRemovedHandles=cs.Select(r=>Convert.ToUInt64(r.GetProperty("handle").GetString()!,16)).ToHashSet();
   if(p.TryGetProperty("raw_block_membership",out var bm))foreach(var item in bm.EnumerateObject()){if(doc.GetCadObject(Convert.ToUInt64(item.Name,16))is not BlockRecord b)throw new InvalidOperationException("Missing donor block");b.RawDonorEntityHandles=item.Value.EnumerateArray().Select(v=>Convert.ToUInt64(v.GetString()!,16)).ToArray();}
   // Raw mode returns here with no removals. The sort key puts BLOCK_HEADER first; OrderBy is
   // stable, so the other candidates keep plan order.
   return;} foreach(var r in cs.OrderBy(r=>r.GetProperty("type").GetString()==BlockHeaderType?0:1)){string name=r.GetProperty("name").GetString()!,type=r.GetProperty("type").GetString()!;
  // Table resources are removed by name and entities through their owning block record; an
  // unsupported type throws after earlier removals have already been applied.
  switch(type){case"LINE":case"CIRCLE":case"ARC":case"LWPOLYLINE":var e=(Entity)doc.GetCadObject(Convert.ToUInt64(r.GetProperty("handle").GetString()!,16))!;((BlockRecord)e.Owner!).Entities.Remove(e);break;case BlockHeaderType:doc.BlockRecords.Remove(name);break;case LayerType:doc.Layers.Remove(name);break;case LTypeType:doc.LineTypes.Remove(name);break;case StyleType:doc.TextStyles.Remove(name);break;case DimStyleType:doc.DimensionStyles.Remove(name);break;case AppIdType:doc.AppIds.Remove(name);break;default:throw new InvalidOperationException("Unsupported purge resource");}}
  // In normal mode block membership is recorded after the removals, whereas raw mode records it
  // before returning.
  if(p.TryGetProperty("raw_block_membership",out var blockMembership))foreach(var item in blockMembership.EnumerateObject()){if(doc.GetCadObject(Convert.ToUInt64(item.Name,16))is not BlockRecord b)throw new InvalidOperationException("Missing donor block");b.RawDonorEntityHandles=item.Value.EnumerateArray().Select(v=>Convert.ToUInt64(v.GetString()!,16)).ToArray();}
 }
}
