/*
 * Holds one set of engraving parameters and converts it to and from a strict, versioned JSON
 * preset file. Encode and Save write the JSON only after Validate has passed. Decode accepts a
 * document only if it has exactly the twelve known fields, each once, with the expected format tag
 * and version, and then validates the values again. Load caps the file size before reading, and
 * Save writes a temporary sibling file before swapping it into place.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using TELVIBEX.Common;
namespace TELVIBEX.Interaction.Editors.Shapes;
internal sealed record ObjectEngravingPreset(double Speed,double Power,double Frequency,int PulseWidth,int Passes,int CarvingsPasses,double PointTime,bool Outline,bool Fill,bool FillFirst){
 internal const string Format="SOLROVIA.GeneralEngraving";internal const int Version=1;internal const int MaxFileBytes=65536;
 /// <summary>
 /// Speed and frequency must be positive, power must be within 0–100, and the remaining counts and
 /// times must not be negative. The product check is done in long so it cannot wrap: for example,
 /// 50000 passes × 50000 carving passes gives 2.5e9, which exceeds int.MaxValue and is rejected.
 /// </summary>
 internal void Validate(){if(!double.IsFinite(Speed)||Speed<=0||!double.IsFinite(Power)||Power<0||Power>100||!double.IsFinite(Frequency)||Frequency<=0||PulseWidth<0||Passes<1||CarvingsPasses<0||!double.IsFinite(PointTime)||PointTime<0||(long)Passes*CarvingsPasses>int.MaxValue)throw new InvalidDataException("Invalid general engraving values.");}
 internal byte[] Encode(){Validate();return JsonSerializer.SerializeToUtf8Bytes(new{format=Format,version=Version,speedMmPerSecond=Speed,powerPercent=Power,frequencyKhz=Frequency,pulseWidthUs=PulseWidth,passes=Passes,carvingsPasses=CarvingsPasses,pointTimeMs=PointTime,outline=Outline,fill=Fill,fillFirst=FillFirst},new JsonSerializerOptions{WriteIndented=true});}
 internal static ObjectEngravingPreset Decode(byte[] bytes){
  if(bytes is null||bytes.Length==0||bytes.Length>MaxFileBytes)throw new InvalidDataException("Invalid general engraving preset size.");
  // MaxDepth 4 keeps the parser from following deeply nested input.
  try{using var doc=JsonDocument.Parse(bytes,new JsonDocumentOptions{MaxDepth=4});var root=doc.RootElement;if(root.ValueKind!=JsonValueKind.Object)throw new InvalidDataException("Expected a preset object.");
   var names=new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);var allowed=new[]{"format","version","speedMmPerSecond","powerPercent","frequencyKhz","pulseWidthUs","passes","carvingsPasses","pointTimeMs","outline","fill","fillFirst"};
   // JsonDocument keeps repeated property names, so the set is what catches duplicates.
   foreach(var p in root.EnumerateObject())if(!allowed.Contains(p.Name,StringComparer.Ordinal)||!names.Add(p.Name))throw new InvalidDataException("Unknown or duplicate preset field.");
   // Since every name is both allowed and unique, a count equal to the allowed list means no field
   // is missing. A wrongly typed value throws InvalidOperationException, which is rewrapped below.
   if(names.Count!=allowed.Length||root.GetProperty("format").GetString()!=Format||root.GetProperty("version").GetInt32()!=Version)throw new InvalidDataException("Unsupported or incomplete general engraving preset.");
   var preset=new ObjectEngravingPreset(root.GetProperty("speedMmPerSecond").GetDouble(),root.GetProperty("powerPercent").GetDouble(),root.GetProperty("frequencyKhz").GetDouble(),root.GetProperty("pulseWidthUs").GetInt32(),root.GetProperty("passes").GetInt32(),root.GetProperty("carvingsPasses").GetInt32(),root.GetProperty("pointTimeMs").GetDouble(),root.GetProperty("outline").GetBoolean(),root.GetProperty("fill").GetBoolean(),root.GetProperty("fillFirst").GetBoolean());preset.Validate();return preset;
  }catch(Exception ex)when(ex is JsonException or InvalidOperationException or FormatException or OverflowException){throw new InvalidDataException("Invalid general engraving preset.",ex);}
 }
 /// <summary>
 /// The length is checked before the buffer is allocated, so an oversized file is never read into
 /// memory.
 /// </summary>
 internal static ObjectEngravingPreset Load(string path){using var f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);if(f.Length>MaxFileBytes)throw new InvalidDataException("General engraving preset is too large.");var b=new byte[checked((int)f.Length)];f.ReadExactly(b);return Decode(b);}
 /// <summary>
 /// The temporary file sits in the target's directory so Replace or Move stays on one volume.
 /// CreateNew refuses an existing name, and Flush(true) pushes the bytes to disk before the swap.
 /// The finally block removes the temporary file whenever the swap did not consume it.
 /// </summary>
 internal void Save(string path){var data=Encode();var target=Path.GetFullPath(path);var temp=Path.Combine(Path.GetDirectoryName(target)!,"."+Path.GetFileName(target)+"."+Guid.NewGuid().ToString("N")+".tmp");try{using(var f=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){f.Write(data);f.Flush(true);}if(File.Exists(target))File.Replace(temp,target,null);else File.Move(temp,target);}finally{if(File.Exists(temp))File.Delete(temp);}}
}
