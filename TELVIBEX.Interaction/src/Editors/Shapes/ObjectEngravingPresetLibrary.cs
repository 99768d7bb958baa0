/*
 * Stores named engraving presets in a single JSON file that maps each name to a preset object,
 * with names compared without regard to case. Reads take no lock. Save does its read, change and
 * atomic write while holding a named mutex derived from the library's path, so concurrent writers
 * do not overwrite each other's entries. Configure sets the shared Current instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using TELVIBEX.Common;
namespace TELVIBEX.Interaction.Editors.Shapes;
internal sealed class ObjectEngravingPresetLibrary{
 static readonly StringComparer Names=StringComparer.OrdinalIgnoreCase;readonly string _File;readonly string _MutexName;
 internal static ObjectEngravingPresetLibrary? Current{get;private set;}
 internal static void Configure(string file)=>Current=new(file);
 /// <summary>
 /// The path is hashed in upper case so spellings that differ only in case share one lock. The hex
 /// digest keeps the mutex name free of path separators.
 /// </summary>
 internal ObjectEngravingPresetLibrary(string file){_File=Path.GetFullPath(file);_MutexName="Local\\SOLROVIA.EngravingPresets."+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_File.ToUpperInvariant())));}
 internal string[] ListNames()=>Read().Keys.OrderBy(k=>k,StringComparer.CurrentCultureIgnoreCase).ToArray();
 /// <summary>
 /// Stored entries go back through Decode, so a hand-edited entry is validated the same way as a
 /// preset file.
 /// </summary>
 internal ObjectEngravingPreset Load(string name){if(!Read().TryGetValue(name,out var e))throw new FileNotFoundException("The named engraving preset is no longer available.");return ObjectEngravingPreset.Decode(Encoding.UTF8.GetBytes(e.GetRawText()));}
 internal void Save(string name,ObjectEngravingPreset preset,bool replace){
  name=name?.Trim()??throw new ArgumentNullException(nameof(name));ArgumentException.ThrowIfNullOrWhiteSpace(name);
  // Encoding here validates the preset before the lock is taken. The document must stay alive
  // until the write finishes because the dictionary holds its root element.
  using var presetDoc=JsonDocument.Parse(preset.Encode());
  using var mutex=new Mutex(false,_MutexName);
  // AbandonedMutexException still grants ownership, so the save continues.
  try{if(!mutex.WaitOne(TimeSpan.FromSeconds(2)))throw new IOException("The engraving presets are being updated.");}catch(AbandonedMutexException){}
  try{
   // Reading inside the lock keeps a concurrent save from being lost.
   var all=Read();if(!replace&&all.ContainsKey(name))throw new IOException("An engraving preset with this name already exists.");all[name]=presetDoc.RootElement;Directory.CreateDirectory(Path.GetDirectoryName(_File)!);
   var temp=AtomicFileCommit.CreateTemporaryPath(_File);
   try{using(var f=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){JsonSerializer.Serialize(f,all);f.Flush(true);}
    AtomicFileCommit.Commit(temp,_File);
   }finally{if(File.Exists(temp))File.Delete(temp);}
  }finally{mutex.ReleaseMutex();}
 }
 /// <summary>
 /// A missing file or directory reads as an empty library. Copying into the case-insensitive
 /// dictionary throws if the file holds two names that differ only in case.
 /// </summary>
 Dictionary<string,JsonElement> Read(){try{using var f=new FileStream(_File,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete);var d=JsonSerializer.Deserialize<Dictionary<string,JsonElement>>(f)?? throw new InvalidDataException("Invalid engraving preset library.");return new Dictionary<string,JsonElement>(d,Names);}catch(FileNotFoundException){return new(Names);}catch(DirectoryNotFoundException){return new(Names);}}
}
