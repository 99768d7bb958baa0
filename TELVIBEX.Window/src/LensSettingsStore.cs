/*
 * Keeps a catalog of lens presets in presets.json under the storage root, and moves those presets
 * into and out of the device's optical calibration settings. Each entry pins a lens package's path
 * and its SHA-256 hashes. Imports, calibration results, serial changes and working-distance edits
 * are written to a temporary .xdlens file and re-imported through MultiLensPackageService, and
 * ToEntry turns the result into an entry whose Id hashes the scene, serial, field, working
 * distance and package hashes. CommitPreparedEntries, UpdateWorkingDistance and DeletePreset write
 * only while holding a named mutex derived from the root, and they refuse to write when a byte
 * snapshot of the catalog no longer matches. Inspect re-checks an entry against its package before
 * it is activated, copied, exported or rewritten. Settings come from an injected reader and go
 * back through an injected apply action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Window;

/// <summary>
/// Holds no cached catalog: every call reads presets.json again, so two stores on the same root see
/// the same data and contend for the same mutex.
/// </summary>
internal sealed class LensSettingsStore
{
    /// <summary>
    /// Result of conflict planning. Entries are the rows to add, Replaced are committed rows to
    /// delete, and CatalogSnapshot holds the catalog bytes at planning time, or null when no
    /// catalog file existed.
    /// </summary>
    internal sealed record ConflictPlan(Entry[] Entries, Entry[] Replaced, byte[]? CatalogSnapshot);

    /// <summary>
    /// One catalog row as serialized to JSON. Lookups throughout the class key a row by the pair
    /// (Id, Scene).
    /// </summary>
    public sealed class Entry
    {
        /// <summary>
        /// Lowercase hex SHA-256 computed by ToEntry. When the serial is not empty, Inspect
        /// recomputes it to detect edited fields.
        /// </summary>
        public string Id { get; set; } = "";

        public string Name { get; set; } = "";

        /// <summary>
        /// Not part of the identity hash; Inspect overwrites it with the remarks read from the
        /// package's lens file.
        /// </summary>
        public string Remarks { get; set; } = "";

        /// <summary>
        /// Name of the imported package set. Rewrites through Export reuse it so the rewritten
        /// package keeps the same set name.
        /// </summary>
        public string SetName { get; set; } = "";

        /// <summary>
        /// Stored normalized. Conflict grouping and the 32-per-serial limit compare it
        /// case-insensitively.
        /// </summary>
        public string SerialNumber { get; set; } = "";

        // Integral lens tables store their source intent exactly. A fractional
        // calibration-result field is one exact processing-window value.
        public int FieldMm { get; set; }

        /// <summary>
        /// ToEntry sets this only when the field is not a legacy integer, so whole-number rows
        /// carry just FieldMm in the JSON.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public double? ExactProcessingFieldMm { get; set; }

        /// <summary>
        /// Effective window used for comparison and sorting. For example, FieldMm 110 with no exact
        /// value gives 110.0, and an exact 110.5 gives 110.5 whatever FieldMm holds.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public double ProcessingFieldMm => ExactProcessingFieldMm ?? FieldMm;

        /// <summary>
        /// Null means unspecified. When set, Inspect requires it to be positive and finite and, if
        /// the focus config has a distance, within 1e-6 of that distance.
        /// </summary>
        public double? WorkingDistanceMm { get; set; }

        /// <summary>
        /// Path of the lens file inside the imported package. Inspect reloads the whole package
        /// from this path.
        /// </summary>
        public string LensPath { get; set; } = "";

        public LaserDeviceType Scene { get; set; }

        /// <summary>
        /// LensSha256, SourceGridSha256, GridSha256, StfSha256 and CfgSha256 record the package's
        /// content hashes at import time. Inspect compares each one case-insensitively against the
        /// reloaded package.
        /// </summary>
        public string LensSha256 { get; set; } = "";

        public string SourceGridSha256 { get; set; } = "";

        public string GridSha256 { get; set; } = "";

        /// <summary>
        /// Must match both the package's file hash and its parsed STF hash. When the package has no
        /// STF, both sides must therefore be empty.
        /// </summary>
        public string StfSha256 { get; set; } = "";

        public string CfgSha256 { get; set; } = "";
    }

    /// <summary>
    /// Indented output for presets.json. UpdateWorkingDistance also serializes entries with these
    /// options to compare them text for text.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Full path. The catalog, Packages, Copies and every staged temporary file live under it.
    /// </summary>
    private readonly string _root;

    /// <summary>
    /// Source of the current settings. ReadSettings clones its result, so callers edit a draft
    /// until it is passed to _apply.
    /// </summary>
    private readonly System.Func<ConfigParametersSettings> _read;

    /// <summary>
    /// Persists settings. If it throws, UpdateWorkingDistance and DeletePreset restore the catalog
    /// bytes they had before writing.
    /// </summary>
    private readonly System.Action<ConfigParametersSettings> _apply;

   /// <summary>
   /// Re-applies the settings, but only while the active scene still uses a correction file and
   /// still points at the expected preset. The preset is looked up again in the catalog and
   /// re-validated against its package, so a stale caller copy cannot be applied.
   /// </summary>
   internal ConfigParametersSettings ApplyCurrentSettings(Entry expected)
{
    ArgumentNullException.ThrowIfNull(expected);

    ConfigParametersSettings settings = ReadSettings();
    CalibrationSet active = settings.GetOpticalCalibration();
    // Any change of scene, preset id or correction-file use since the caller captured expected
    // cancels the operation instead of applying a different lens.
    if (!active.UseCorrectionFile ||
        settings.ActiveOpticalScene != expected.Scene ||
        active.ActiveLensPresetId != expected.Id)
    {
        throw new InvalidOperationException("当前指定镜头已改变，请重新套用。");
    }

    // SingleOrDefault also throws when the catalog holds duplicate (Scene, Id) rows.
    Entry? domainEntry = ListPresets().SingleOrDefault(entry =>
        entry.Scene == expected.Scene && entry.Id == expected.Id);
    Entry current = domainEntry ??
        throw new InvalidDataException("当前指定镜头已不在镜头库中。");

    // Inspect throws if the package files no longer match the hashes stored in the catalog.
    LensPreset preset = Inspect(current);
    active.ValidateLensPresetSource(preset.Package);
    // The settings are applied before the optical selection is saved, so a failed apply leaves the
    // saved selection untouched.
    _apply(settings);
    Mm3dLensPackageService.SaveCurrentOpticalSelection(active);
    return settings;
}

/// <summary>
/// Same pipeline as the overload below, with the package configuration text discarded.
/// </summary>
internal IReadOnlyList<Entry> ImportWithConflicts(
    string path,
    string? serial,
    double? distance,
    Func<LensConflictContext,LensConflictDecision> resolve) =>
    ImportWithConflicts(path, serial, distance, resolve, out _);

/// <summary>
/// Pipeline order: PrepareImport stages and imports the packages, PrepareConflicts asks resolve
/// about each serial that is already present, and CommitConflictPlan writes the result under the
/// mutex. The snapshot check at commit time rejects the plan if the catalog changed while the
/// dialogs were open.
/// </summary>
internal IReadOnlyList<Entry> ImportWithConflicts(
    string path,string? serial,double? distance,
    Func<LensConflictContext,LensConflictDecision> resolve,out string configuration)=>
    CommitConflictPlan(PrepareConflicts(PrepareImport(path,serial,distance,out configuration),resolve));

/// <summary>
/// Builds the plan without writing it, so the caller can commit later through CommitConflictPlan.
/// The snapshot is taken now, so any catalog write before that commit makes the commit fail.
/// </summary>
internal ConflictPlan PrepareCalibrationWithConflicts(
    string lensPath,string serial,double? distance,
    double? processingField,
    Func<LensConflictContext,LensConflictDecision> resolve)=>
    PrepareConflicts(
        PrepareCalibrationResult(lensPath,serial,distance,processingField),
        resolve);

/// <summary>
/// An empty plan returns without taking the lock or checking the snapshot. A null snapshot becomes
/// an empty array, which the commit matches only while the catalog file is still absent or zero
/// bytes long.
/// </summary>
internal IReadOnlyList<Entry> CommitConflictPlan(ConflictPlan plan)
{
    ArgumentNullException.ThrowIfNull(plan);
    return plan.Entries.Length==0
        ?Array.Empty<Entry>()
        :CommitPreparedEntries(
            plan.Entries,
            conflictRemovals:plan.Replaced,
            expectedCatalog:plan.CatalogSnapshot??Array.Empty<byte>());
}

/// <summary>
/// Resolves serial conflicts against a working copy of the catalog. current starts as the committed
/// rows and absorbs each accepted group, so a later group also conflicts with rows added by an
/// earlier group. additions and removals collect what the commit will add and delete. Groups are
/// keyed by the normalized serial, compared case-insensitively.
/// </summary>
private ConflictPlan PrepareConflicts(
    Entry[] incoming,Func<LensConflictContext,LensConflictDecision> resolve)
{
    ArgumentNullException.ThrowIfNull(resolve);
    // The snapshot is read before the catalog is parsed and without the lock;
    // CommitPreparedEntries compares it byte for byte later.
    byte[]? catalogSnapshot=File.Exists(CatalogPath)
        ?File.ReadAllBytes(CatalogPath):null;
    List<Entry> committed=ReadCatalog();
    List<Entry> current=[.. committed];
    List<Entry> additions=[];
    List<Entry> removals=[];
    foreach(IGrouping<string,Entry> pending in incoming.GroupBy(
        e=>LensSerialNumber.Normalize(e.SerialNumber,true),
        StringComparer.OrdinalIgnoreCase))
    {
        Entry[] group=pending.ToArray();
        while(true)
        {
            // The raw serial of the first row in the group is matched case-insensitively, so after
            // ChangeSerial the new serial is checked on the next pass of the loop.
            string serial=group[0].SerialNumber;
            Entry[] existing=current
                .Where(e=>string.Equals(e.SerialNumber,serial,StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // A serial that is not present yet is added without asking resolve.
            if(existing.Length==0)
            {
                additions.AddRange(group);
                current.AddRange(group);
                break;
            }
            // Rows that share the serial and also have the same processing field and working
            // distance as some incoming row; only these are replaced by ReplaceOrAdd.
            Entry[] matching=existing
                .Where(e=>group.Any(g=>SameAperture(e,g))).ToArray();
            LensConflictDecision? decision=resolve(new(
                serial,group,existing,matching,false));
            // Cancelling aborts every group, including ones already resolved, because nothing has
            // been written yet.
            if(decision is null)
            {
                throw new OperationCanceledException(
                    "已取消镜头导入，镜头库未更改。");
            }

            if(decision.Action==LensConflictAction.Skip)break;
            // ChangeSerial rewrites the whole group under the new serial, which also gives the
            // rows new Ids, and loops so that the new serial can itself raise a conflict.
            if(decision.Action==LensConflictAction.ChangeSerial)
            {
                string changed=LensSerialNumber.Normalize(decision.NewSerial,false);
                if(string.Equals(changed,serial,StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("新的 SN 必须与当前重复 SN 不同。");
                }
                // Changing the catalog serial would orphan selected optical
                // bindings that validate by exact serial.
                group=group.Select(entry=>WithSerial(entry,changed)).ToArray();
                continue;
            }
            if(decision.Action!=LensConflictAction.ReplaceOrAdd)
            {
                throw new InvalidDataException("未知的镜头冲突处理选项。");
            }
            // ReplaceOrAdd drops each matching row from the working view and from pending
            // additions, since an earlier group may have added it. It queues a removal only for
            // rows that exist in the committed catalog. Rows with the same serial but a different
            // aperture stay alongside the new group.
            foreach(Entry entry in matching)
            {
                current.RemoveAll(e=>e.Id==entry.Id&&e.Scene==entry.Scene);
                additions.RemoveAll(e=>e.Id==entry.Id&&e.Scene==entry.Scene);
                if(committed.Any(e=>e.Id==entry.Id&&e.Scene==entry.Scene))
                    removals.Add(entry);
            }
            additions.AddRange(group);
            current.AddRange(group);
            break;
        }
    }
    // The same committed row can match several groups, so removals are deduplicated by key.
    return new(additions.ToArray(),
        removals.DistinctBy(e=>(e.Id,e.Scene)).ToArray(),
        catalogSnapshot);
}

/// <summary>
/// Uses exact double equality. A null working distance matches only another null, and FieldMm 110
/// with no exact value equals an exact 110.0.
/// </summary>
private static bool SameAperture(Entry a,Entry b)=>
    a.ProcessingFieldMm==b.ProcessingFieldMm &&
    a.WorkingDistanceMm==b.WorkingDistanceMm;

/// <summary>
/// Validates the entry, then rebuilds it with the new serial. The package files are not rewritten,
/// but the Id changes because the serial is part of the hashed identity.
/// </summary>
private Entry WithSerial(Entry entry,string serial)
{
    LensPreset source=Inspect(entry);
    return ToEntry(new LensPreset {
        Id=source.Id,Name=source.Name,SerialNumber=serial,
        ProcessingFieldMm=source.ProcessingFieldMm,
        WorkingDistanceMm=source.WorkingDistanceMm,
        Package=source.Package
    },entry.SetName,entry.Scene);
}

/// <summary>
/// Creates an independent preset from an existing one under a new name, serial and optional
/// remarks. The source package is copied into a temporary folder under Copies, and an identity
/// block is appended to its lens file so the content hash, and with it the Id, differs from the
/// source. The copy is then imported and committed as a new row.
/// </summary>
internal Entry Copy(Entry source,string name,string serialNumber,string remarks)
{
    ArgumentNullException.ThrowIfNull(source);
    name=name?.Trim();
    // The name is trimmed and must be 1 to 160 characters, with no control or invalid file-name
    // characters, and may not be "." or "..".
    if(string.IsNullOrWhiteSpace(name)||name.Length>160||
        name.Any(char.IsControl)||name.IndexOfAny(Path.GetInvalidFileNameChars())>=0||
        name is ""or "."or "..")
        throw new InvalidDataException("镜头名称须为 1 至 160 个有效字符。");
    string normalizedSerial=LensSerialNumber.Normalize(serialNumber,false);
    // Re-reads the source by key, so a selection made from an older listing throws instead of
    // copying outdated data.
    Entry? sourceEntry=ListPresets().SingleOrDefault(e=>e.Id==source.Id&&e.Scene==source.Scene)
        ??throw new InvalidDataException("所选镜头已改变，请重新选择。");
    LensPreset sourcePreset=Inspect(sourceEntry);
    string workPath=Path.Combine(_root,"Copies",".copy-"+Guid.NewGuid().ToString("N"));
    try
    {
        // Builds a working package under workPath; its lens file is the one modified below.
        Mm3dLensPackage working=Mm3dLensPackageService.RetainFullCalibrationPackage(sourcePreset.Package,workPath);
        byte[] firstBytes=File.ReadAllBytes(working.LensPath);
        // An FF FE byte-order mark selects UTF-16 little-endian; anything else is treated as UTF-8
        // without a BOM. The appended block uses the same encoding as the existing text, and both
        // encoders throw on invalid characters.
        Encoding lensTextEncoding=firstBytes.Length>=2&&firstBytes[0]==0xff&&firstBytes[1]==0xfe?new UnicodeEncoding(false,false,true):new UTF8Encoding(false,true);
        // Null remarks fall back to the source's remarks. Base64 keeps arbitrary remark text, such
        // as newlines or brackets, from breaking the appended [Setting] lines.
        string originalB64=Convert.ToBase64String(new UTF8Encoding(false,true).GetBytes(remarks??sourcePreset.Package.Lens.Remarks));
        // A fresh GUID in every copy makes the lens content differ both from the source and from
        // any earlier copy.
        byte[] appendedIdentity=lensTextEncoding.GetBytes("\r\n[Setting]\r\nSOLROVIACopyIdentity="+Guid.NewGuid().ToString("N")+"\r\nSOLROVIARemarksBase64="+originalB64+"\r\n");
        using(FileStream stream=new(working.LensPath,FileMode.Append,FileAccess.Write,FileShare.None))stream.Write(appendedIdentity);
        // The package is inspected again so that the hashes reflect the appended bytes.
        working=Mm3dLensPackageService.Inspect(working.LensPath);
        // Imports the copy with the source's field and working distance. Single asserts that the
        // import yielded exactly one preset.
        Entry prepared=PrepareCalibrationResult(working.LensPath,normalizedSerial,
            sourcePreset.WorkingDistanceMm,sourcePreset.ProcessingFieldMm).Single();
        // PrepareImport assigned the active scene, so the row is rebuilt in the source's scene
        // with the user's name. ToEntry computes the Id again and ignores the Id passed in.
        prepared=ToEntry(new LensPreset {
            Id=prepared.Id,Name=name.Trim(),SerialNumber=normalizedSerial,
            ProcessingFieldMm=sourcePreset.ProcessingFieldMm,
            WorkingDistanceMm=sourcePreset.WorkingDistanceMm,
            Package=Mm3dLensPackageService.Inspect(prepared.LensPath)
        },name.Trim(),sourceEntry.Scene);
        // Committed without a snapshot check, so only the mutex guards this write.
        return CommitPreparedEntries([prepared]).Single();
    }
    finally
    {
        // The temporary folder is deleted only if it sits directly under Copies and carries the
        // .copy- prefix, so a malformed path cannot remove anything else.
        string root=Path.GetFullPath(Path.Combine(_root,"Copies"));
        if(Path.GetDirectoryName(Path.GetFullPath(workPath))==root&&
            Path.GetFileName(workPath).StartsWith(".copy-",StringComparison.Ordinal)&&
            Directory.Exists(workPath))Directory.Delete(workPath,true);
    }
}

    /// <summary>
    /// Prefers the application's local data folder and otherwise uses an app folder under the
    /// user's LocalApplicationData; presets live in its LensSettings subfolder.
    /// </summary>
    internal static string DefaultRoot =>
        Path.Combine(AppContext.Current?.LocalAppDataDirectory ??
            Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),"SOLROVIA"),
            "LensSettings");

    /// <summary>
    /// Each argument overrides one dependency. By default settings are loaded from local settings
    /// (a new instance when none exist) and resolved, and they are written back through the
    /// configuration dialog's persist routine.
    /// </summary>
    internal LensSettingsStore(string? root=null,
        Func<ConfigParametersSettings>?read=null,
        Action<ConfigParametersSettings>? apply=null)
    {
        _root=Path.GetFullPath(root ?? DefaultRoot);
        _read=read??(()=>(AppContext.Current?.LoadLocalSettings<
            ConfigParametersSettings>("ConfigParametersSettings")??new())
            .ResolveRuntimeSettings());
        _apply=apply??ConfigParametersDialog.ApplyAndPersistUserSettings;
    }

    /// <summary>
    /// Returns a clone with an optical scene ensured, so edits stay local until _apply.
    /// </summary>
    internal ConfigParametersSettings ReadSettings()
    {
        ConfigParametersSettings settings=ConfigParametersDialog
            .CloneSettingsDraft(_read());
        settings.EnsureOpticalScene();
        return settings;
    }

    internal string StorageRoot => _root;

    private string CatalogPath => Path.Combine(_root,"presets.json");

    /// <summary>
    /// The name is session-local ("Local\"). Because the root is uppercased before hashing, roots
    /// that differ only in letter case share one lock; the hex hash keeps the name free of path
    /// separators.
    /// </summary>
    private string CatalogMutexName =>
        "Local\\SOLROVIA-LensCatalog-"+Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(_root.ToUpperInvariant())));

    /// <summary>
    /// Reads without locking. A missing file is an empty catalog; a file over 1 MiB, null JSON,
    /// more than 512 rows, or any row that is null or has an empty Id is rejected.
    /// </summary>
    private List<Entry> ReadCatalog()
    {
        if(!File.Exists(CatalogPath)) return [];
        if(new FileInfo(CatalogPath).Length>1024*1024) {
            throw new InvalidDataException("Lens preset catalog is too large.");
        }

        List<Entry> entries=JsonSerializer.Deserialize<List<Entry>>(
            File.ReadAllText(CatalogPath),Json)??
            throw new InvalidDataException("Invalid lens preset catalog.");
        if(entries.Count>512||entries.Any(e=>e is null||string.IsNullOrEmpty(e.Id)))
            throw new InvalidDataException("Invalid lens preset catalog entries.");
        return entries;
    }

    /// <summary>
    /// Sorted by serial (case-insensitive), then processing field, working distance and name, so
    /// rows of the same lens stay together.
    /// </summary>
    internal IReadOnlyList<Entry> ListPresets() =>
        [.. ReadCatalog()
            .OrderBy(e=>e.SerialNumber,StringComparer.OrdinalIgnoreCase)
            .ThenBy(e=>e.ProcessingFieldMm)
            .ThenBy(e=>e.WorkingDistanceMm)
            .ThenBy(e=>e.Name)];

    /// <summary>
    /// Imports straight into the catalog with no conflict prompts. Rows with the same key are
    /// replaced and the rest are appended.
    /// </summary>
    internal IReadOnlyList<Entry> Import(
        string path,
        string? legacySerialNumber=null,
        double? workingDistanceMm=null) =>
        CommitPreparedEntries(PrepareImport(
            path,legacySerialNumber,workingDistanceMm,out _));

    /// <summary>
    /// Imports a package file and returns entries for the active optical scene without touching the
    /// catalog. A missing serial is filled from the entered one, and a working-distance override is
    /// allowed only for a single .lens result. When either applies, the package is exported again
    /// and re-imported so the stored files carry the resolved values.
    /// </summary>
    private Entry[] PrepareImport(string path,string? legacySerialNumber,
        double? workingDistanceMm,out string configuration)
    {
        if(workingDistanceMm.HasValue){
            ValidateWorkingDistance(workingDistanceMm.Value);
            if(!string.Equals(Path.GetExtension(path),".lens",StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("A working-distance override is only accepted for one .lens calibration result.");
        }
        string enteredSerial=LensSerialNumber.Normalize(legacySerialNumber,true);
        LaserDeviceType scene=ReadSettings().ActiveOpticalScene;
        string packageParent=Path.Combine(_root,"Packages");
        LensPresetSet imported=MultiLensPackageService.Import(path,packageParent);
        configuration=imported.Configuration;
        // A package with any preset lacking a serial cannot be imported unless a serial was
        // entered.
        bool hasUnknownSerial=imported.Presets.Any(p=>string.IsNullOrEmpty(p.SerialNumber));
        if(hasUnknownSerial&&enteredSerial.Length==0) {
            throw new LensSerialNumberRequiredException();
        }
        if(workingDistanceMm.HasValue&&imported.Presets.Count!=1) {
            throw new InvalidDataException("A working-distance override cannot apply to several lens presets.");
        }

        if(hasUnknownSerial||workingDistanceMm.HasValue) {
            // The entered serial fills only the empty serials, while the override replaces the
            // working distance (there is exactly one preset when it is set).
            LensPreset[] resolved=[.. imported.Presets.Select(p=>new LensPreset {
                Id=p.Id,
                Name=p.Name,
                ProcessingFieldMm=p.ProcessingFieldMm,
                WorkingDistanceMm=workingDistanceMm??p.WorkingDistanceMm,
                Package=p.Package,
                SerialNumber=string.IsNullOrEmpty(p.SerialNumber)
                    ?enteredSerial:p.SerialNumber
            })];
            // The staged file has a random name under the root and is deleted whether or not the
            // re-import succeeds.
            string staged=Path.Combine(_root,".sn-binding-"+Guid.NewGuid().ToString("N")+".xdlens");
            try {
                MultiLensPackageService.Export(
                    staged,imported.Name,resolved,configuration);
                imported=MultiLensPackageService.Import(staged,packageParent);
            }
            finally
            {
                if(File.Exists(staged))File.Delete(staged);
            }
        }

        return [.. imported.Presets.Select(p=>ToEntry(p,imported.Name,scene))];
    }

    /// <summary>
    /// Applies a set of changes to the catalog under the mutex. Rows are removed in this order:
    /// conflict removals, then previous, then any row sharing a key with an added entry, after
    /// which the added entries are appended. Limits are checked before the atomic save, and the
    /// added array is returned as given.
    /// </summary>
    private IReadOnlyList<Entry> CommitPreparedEntries(
        Entry[] added,
        Entry? previous=null,
        Entry[]? conflictRemovals=null,
        byte[]? expectedCatalog=null)
    {
        using Mutex mutex=new(false,CatalogMutexName);
        bool acquired=false;
        try {
            // An abandoned mutex means its previous holder ended without releasing it. Ownership
            // still passes to this thread, so it counts as acquired and is released in finally.
            try{acquired=mutex.WaitOne(TimeSpan.FromSeconds(5));}
            catch(AbandonedMutexException){acquired=true;}

            if(!acquired) {
                throw new IOException("Another lens import is updating the catalog. Try again.");
            }
            // Committing earlier resolutions after a later modal cancel would
            // contradict the cancel contract; a changed snapshot also prevents
            // replacing a lens edited by another instance.
            if(expectedCatalog is not null&&
                !(File.Exists(CatalogPath)?File.ReadAllBytes(CatalogPath):Array.Empty<byte>()).AsSpan().SequenceEqual(
                    expectedCatalog)) {
                throw new IOException("镜头库在选择冲突处理期间发生变化，请重新导入；本次未覆盖任何镜头档。");
            }
            List<Entry> entries=ReadCatalog();
            foreach(Entry conflict in conflictRemovals??[])entries.RemoveAll(entry=>
                entry.Id==conflict.Id&&entry.Scene==conflict.Scene);
            if(previous is not null) entries.RemoveAll(entry=>
                entry.Id==previous.Id&&entry.Scene==previous.Scene);
            // Works as an upsert: each added entry replaces any row with the same (Id, Scene).
            foreach(Entry entry in added){entries.RemoveAll(e=>e.Id==entry.Id&&e.Scene==entry.Scene);entries.Add(entry);}

            // Checked after merging, so an import that would push the catalog past 512 rows saves
            // nothing.
            if(entries.Count>512) {
                throw new InvalidDataException("At most 512 imported lens presets are supported.");
            }

            // Only scenes touched by this commit are checked, and empty serials are exempt. For
            // example, a 33rd row with serial "ab" in one scene throws before saving.
            foreach(LaserDeviceType scene in added.Select(entry=>entry.Scene).Distinct()){
                if(entries.Where(e=>e.Scene==scene&&!string.IsNullOrEmpty(e.SerialNumber))
                    .GroupBy(e=>e.SerialNumber,StringComparer.OrdinalIgnoreCase)
                    .Any(group=>group.Count()>32))
                    throw new InvalidDataException("A lens SN supports at most 32 presets.");
            }
            SaveCatalog(entries);
            return added;
        }
        finally {
            if(acquired)mutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// The integer field is widened to double and passed to the exact overload.
    /// </summary>
    internal Entry ImportCalibrationResult(
        string lensPath,string lensSerialNumber,double? workingDistanceMm,
        int? processingFieldMm=null)=>ImportCalibrationResultExact(
        lensPath,lensSerialNumber,workingDistanceMm,processingFieldMm);

    /// <summary>
    /// Prepares and commits one calibration result with no conflict prompts or snapshot check.
    /// </summary>
    internal Entry ImportCalibrationResultExact(
        string lensPath,string lensSerialNumber,double? workingDistanceMm,
        double? processingFieldMm=null)=>CommitPreparedEntries(
        PrepareCalibrationResult(
            lensPath,lensSerialNumber,workingDistanceMm,processingFieldMm),
        previous:null).Single();

    /// <summary>
    /// Imports a new calibration result in place of previous. The new row keeps previous's display
    /// name, set name and scene, but its Id comes from the new content; previous is removed during
    /// the same commit.
    /// </summary>
    internal Entry ReplaceCalibrationResultExact(
        Entry previous,string lensPath,string serial,double? wd,double? processingField=null)
    {
        Entry[] prepared=PrepareCalibrationResult(lensPath,serial,wd,processingField);
        if(previous is not null)prepared=[.. prepared.Select(entry=>{
            LensPreset imported=Inspect(entry);
            return ToEntry(new LensPreset
            {
                Id=imported.Id,Name=previous.Name,SerialNumber=imported.SerialNumber,
                ProcessingFieldMm=imported.ProcessingFieldMm,
                WorkingDistanceMm=imported.WorkingDistanceMm,
                Package=imported.Package
            },previous.SetName,previous.Scene);
        })];
        return CommitPreparedEntries(prepared,previous).Single();
    }

    /// <summary>
    /// Wraps one .lens calibration result in a single-preset package named by its serial, then runs
    /// it through PrepareImport, so it lands in Packages with the active scene. The placeholder Id
    /// is replaced by ToEntry.
    /// </summary>
    private Entry[] PrepareCalibrationResult(
        string lensPath,string lensSerialNumber,double? workingDistanceMm,
        double? processingFieldMm)
    {
        Mm3dLensPackage package=Mm3dLensPackageService.Inspect(lensPath);
        string serial=LensSerialNumber.Normalize(lensSerialNumber,false);
        // Defaults to the source field. For example, with a 150 mm source, 110 is accepted and 160
        // throws.
        double field=processingFieldMm ?? package.PhysicalFieldSizeMm;
        if(!Mm3dFieldSize.IsValid(field)||
            field>package.PhysicalFieldSizeMm) {
            throw new InvalidDataException("The processing field must fit inside the calibration result's source field.");
        }
        if(workingDistanceMm.HasValue) ValidateWorkingDistance(workingDistanceMm.Value);
        LensPreset prepared=new()
        {
            Id="calibration-result",
            Name=package.LensName,
            SerialNumber=serial,
            ProcessingFieldMm=field,
            WorkingDistanceMm=workingDistanceMm,
            Package=package
        };
        string staged=Path.Combine(_root,".calibration-result-"+Guid.NewGuid().ToString("N")+".xdlens");
        try {
            MultiLensPackageService.Export(staged,serial,new[]{prepared});
            return PrepareImport(staged,null,null,out _);
        }
        finally{if(File.Exists(staged))File.Delete(staged);}
    }

    /// <summary>
    /// Changes one preset's working distance by building a rewritten package and replacing the row.
    /// The caller's entry must still serialize identically to the catalog row; otherwise the edit
    /// is rejected as stale. When the preset is active, the settings are repointed to the new Id
    /// and applied after the catalog save, and an apply failure restores the previous catalog
    /// bytes.
    /// </summary>
    internal Entry UpdateWorkingDistance(Entry entry,double value)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ValidateWorkingDistance(value);
        using Mutex mutex=new(false,CatalogMutexName);
        bool acquired=false;
        try
        {
            try{acquired=mutex.WaitOne(TimeSpan.FromSeconds(5));}
            catch(AbandonedMutexException){acquired=true;}
            if(!acquired) throw new IOException("Another lens operation is updating the catalog. Try again.");

            List<Entry> entries=ReadCatalog();
            Entry[] matches=[.. entries.Where(item=>item.Scene==entry.Scene&&item.Id==entry.Id)];
            // Optimistic concurrency: any field edited since the editor opened, by this or another
            // instance, changes the serialized JSON and aborts the update.
            if(matches.Length!=1||JsonSerializer.Serialize(matches[0],Json)!=JsonSerializer.Serialize(entry,Json))
                throw new InvalidDataException("The lens preset changed since this editor was opened. Reopen lens settings.");
            Entry current=matches[0];
            LensPreset source=Inspect(current);
            if(source.SerialNumber.Length==0) throw new LensSerialNumberRequiredException();
            // A focus parameter is physical provenance. Disagreement cannot be
            // repaired by overwriting the catalog alone: every selected output
            // and checksum would silently combine two calibrations.
            ConfigParametersSettings settings=ReadSettings();
            if((source.Package.FocusConfig?.HasWorkingDistance??false)&&
                Math.Abs(source.Package.FocusConfig.WorkingDistance-value)>1e-6)
                throw new InvalidDataException("The working distance conflicts with the lens focus configuration.");
            // An unchanged value returns the catalog row with no files written.
            if(Nullable.Equals(current.WorkingDistanceMm,value)) return current;
            // The catalog file exists here because a matching row was just read from it.
            byte[] catalogSnapshot=File.ReadAllBytes(CatalogPath);
            LensPreset resolved=new()
            {
                Id=source.Id,Name=source.Name,SerialNumber=source.SerialNumber,
                ProcessingFieldMm=source.ProcessingFieldMm,WorkingDistanceMm=value,
                Package=source.Package
            };
            string staged=Path.Combine(_root,".working-distance-"+Guid.NewGuid().ToString("N")+".xdlens");
            LensPresetSet rewritten;
            try{
                MultiLensPackageService.Export(staged,current.SetName,new[]{resolved});
                rewritten=MultiLensPackageService.Import(staged,Path.Combine(_root,"Packages"));
            }finally{if(File.Exists(staged))File.Delete(staged);}
            // The working distance is part of the identity hash, so updated normally carries a new
            // Id.
            Entry updated=ToEntry(rewritten.Presets.Single(),current.SetName,current.Scene);
            // Settings are read again after the package rewrite, so the active-preset checks use
            // current values.
            settings=ReadSettings();
            CalibrationSet active=settings.GetOpticalCalibration();
            bool isActive=active.ActiveLensPresetId==current.Id;
            if(isActive){
                // The active selection must still match this preset's serial and field; otherwise
                // the selection cannot be moved onto the new Id.
                if(active.ActiveLensPresetSerialNumber!=source.SerialNumber ||
                    active.ProcessingFieldSizeMm!=source.ProcessingFieldMm)
                    throw new InvalidDataException("The active lens no longer matches this preset.");
                OpticalLensBindingSnapshot? oldBinding=active.ActiveOpticalBinding;
                // Validates against the recorded binding snapshot when one exists, and directly
                // against the source package otherwise.
                if(oldBinding is null)active.ValidateLensPresetSource(source.Package);
                else{oldBinding.InspectPackage();oldBinding.ValidatePackage(source.Package,false);}
                active.ActiveLensPresetId=updated.Id;
                active.ActiveLensPresetWorkingDistanceMm=value;
                if(active.ActiveOpticalBinding is not null)
                    active.ActiveOpticalBinding.BindingId=updated.Id;
            }
            // Removes both the old row and any row that already has the new Id, so the key stays
            // unique.
            entries.RemoveAll(item=>item.Scene==current.Scene&&
                   (item.Id==current.Id||item.Id==updated.Id));
            entries.Add(updated);
            // Never keep a package that copied tables from a different lens
            // while the catalog still records the old provenance.
            if(!File.ReadAllBytes(CatalogPath).AsSpan().SequenceEqual(catalogSnapshot))
                throw new IOException("The lens catalog changed during the working-distance update.");
            SaveCatalog(entries);
            if(isActive){
                // Settings are applied only when the edited preset is active; otherwise only the
                // catalog changes.
                try{_apply(settings);}
                catch(Exception applyException){
                    // Never leave the hardware serving static tables while the
                    // catalog claims an external dynamic package. If restore
                    // also fails, the aggregate exposes both operator facts.
                    try{WriteCatalog(catalogSnapshot);}
                    catch(Exception restoreException)
                    {throw new AggregateException("The working-distance update failed and the lens catalog could not be restored.",applyException,restoreException);}
                    // After a successful restore the original apply exception is rethrown.
                    throw;
                }
            }
            return updated;
        }
        finally{if(acquired)mutex.ReleaseMutex();}
    }

    /// <summary>
    /// Rejects NaN, infinities, zero and negative values; 1e-9 would pass.
    /// </summary>
    private static void ValidateWorkingDistance(double value)
    {
        if(!double.IsFinite(value)||value<=0)
            throw new InvalidDataException("Working distance must be a positive finite value.");
    }

    /// <summary>
    /// Reloads the package at LensPath and rejects the entry if its field, working distance or any
    /// stored hash disagrees with the files. It then returns a LensPreset built from the entry. As
    /// a side effect, entry.Remarks is refreshed from the package.
    /// </summary>
    internal LensPreset Inspect(Entry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        string serial=LensSerialNumber.Normalize(entry.SerialNumber,true);
        Mm3dLensPackage package=Mm3dLensPackageService.Inspect(entry.LensPath);

        // The field must be valid and must fit the package's physical field. When an exact value
        // is stored, FieldMm must equal its legacy integer form, so the two JSON fields cannot
        // drift apart.
        if(!Mm3dFieldSize.IsValid(entry.ProcessingFieldMm)||
            entry.ProcessingFieldMm>package.PhysicalFieldSizeMm||
            (entry.ExactProcessingFieldMm is { } exact&&
             entry.FieldMm!=Mm3dFieldSize.LegacyIntegerOrZero(exact))||
            (entry.WorkingDistanceMm is { } expectedWd&&
             (!double.IsFinite(expectedWd)||expectedWd<=0))||
            !string.Equals(entry.LensSha256,package.Lens.SourceSha256,StringComparison.OrdinalIgnoreCase)||
            !string.Equals(entry.SourceGridSha256,package.SourceGrid.SourceSha256,StringComparison.OrdinalIgnoreCase)||
            !string.Equals(entry.GridSha256,package.Grid.SourceSha256,StringComparison.OrdinalIgnoreCase)||
            !string.Equals(entry.StfSha256,package.StfFileSha256,StringComparison.OrdinalIgnoreCase)||
            !string.Equals(entry.CfgSha256,package.FocusConfigFileSha256,StringComparison.OrdinalIgnoreCase)||
            !string.Equals(entry.StfSha256,package.Stf?.SourceSha256??"",StringComparison.OrdinalIgnoreCase)||
            !string.Equals(entry.CfgSha256,package.FocusConfig?.SourceSha256??"",StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The lens preset no longer matches its imported calibration data.");
        }
        // Tolerance is 1e-6 mm; for example, 200.0000005 against a configured 200 passes.
        if((package.FocusConfig?.HasWorkingDistance??false)&&
            entry.WorkingDistanceMm is { } wd&&
            Math.Abs(wd-package.FocusConfig.WorkingDistance)>1e-6)
        {
            throw new InvalidDataException("The working distance conflicts with the lens focus configuration.");
        }

        LensPreset preset=new()
        {
            Id=entry.Id,Name=entry.Name,SerialNumber=serial,
            ProcessingFieldMm=entry.ProcessingFieldMm,
            WorkingDistanceMm=entry.WorkingDistanceMm,
            Package=package
        };
        // Recomputing the Id catches hand edits to the serial, field, working distance or scene in
        // presets.json. Presets with an empty serial skip this check.
        if(serial.Length!=0&&!string.Equals(
            entry.Id,ToEntry(preset,entry.SetName,entry.Scene).Id,StringComparison.Ordinal)) {
            throw new InvalidDataException(
                "The lens SN no longer matches its imported preset identity. Import the lens file again.");
        }
        entry.Remarks=package.Lens.Remarks;
        return preset;
    }

    internal ConfigParametersSettings Activate(Entry entry)
        =>ActivateCore(entry,null,null);

    /// <summary>
    /// Also carries area-correction tuning over from areaSource and invokes settingsApplied right
    /// after the settings are applied.
    /// </summary>
    internal ConfigParametersSettings ActivateCalibrationResult(
        Entry entry,Entry areaSource,Action settingsApplied)
        =>ActivateCore(entry,areaSource,settingsApplied);

    /// <summary>
    /// True only when the scene's active preset is this entry and the 3D lens and correction hashes
    /// for the current area equal the entry's hashes.
    /// </summary>
    private static bool HasCurrentAreaBinding(ConfigParametersSettings settings,Entry? entry)
    {
        if(entry is null)return false;
        CalibrationSet active=settings.GetCalibrationScene(entry.Scene);
        return string.Equals(active.ActiveLensPresetId,entry.Id,StringComparison.Ordinal)&&
            string.Equals(active.GetThreeDLensFileSha256(active.AreaSizeMm),entry.LensSha256,StringComparison.OrdinalIgnoreCase)&&
            string.Equals(active.GetThreeDCorrectionFileSha256(active.AreaSizeMm),entry.GridSha256,StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Moves area-correction tuning onto the target's hash pair before activation. Live tuning of
    /// the target is preferred, then live tuning of the source, then tuning stored for the source's
    /// hashes. A missing source, a source from another scene, or no tuning at all leaves the
    /// settings as they were.
    /// </summary>
    private static void PrepareCalibrationArea(
        ConfigParametersSettings settings,Entry target,Entry? source)
    {
        if(source is null||source.Scene!=target.Scene)return;
        Cc3dAreaCorrectionParameters? tuned=HasCurrentAreaBinding(settings,target)
            ?settings.GetCalibrationScene(target.Scene).CaptureAreaCorrection()
            :HasCurrentAreaBinding(settings,source)
                ?settings.GetCalibrationScene(source.Scene).CaptureAreaCorrection()
                :settings.GetCalibrationScene(source.Scene).ReadAreaCorrectionForBinding(
                    source.LensSha256,source.GridSha256);
        if(tuned is not null)
            settings.GetCalibrationScene(target.Scene).RememberAreaCorrectionForBinding(
                target.LensSha256,target.GridSha256,tuned);
    }

    /// <summary>
    /// Activates a preset on a settings clone. Nothing is persisted until _apply, so a validation
    /// failure before that point leaves both the device settings and the saved selection unchanged.
    /// </summary>
    private ConfigParametersSettings ActivateCore(
        Entry entry,Entry? areaSource,Action? settingsApplied)
    {
        LensPreset preset=Inspect(entry);
        // Beyond the hash checks, the package must be allowed for production use and the preset
        // must carry a serial.
        preset.Package.RequireProductionUse();
        if(string.IsNullOrEmpty(preset.SerialNumber))throw new LensSerialNumberRequiredException();
        ConfigParametersSettings settings=ReadSettings();
        // Area tuning is copied before the scene switch, while the settings still describe the
        // previous binding.
        PrepareCalibrationArea(settings,entry,areaSource);
        settings.OpticalScene=entry.Scene;
        // Select the scene and validate its persisted tuning before exposing
        // the external lens. Activating a provisional flat scene could program
        // the hardware even when the saved tuple for that scene is invalid.
        Mm3dLensPackageService.StageBinding(settings,entry.Scene,
            preset.Package,true);
        CalibrationSet calibration=settings.GetOpticalCalibration();
        calibration.ActiveLensPresetId=entry.Id;
        calibration.ActiveLensPresetSerialNumber=preset.SerialNumber;
        // Persist the intended processing window for every activation.
        calibration.ActiveLensPresetFieldMm=Mm3dFieldSize
            .LegacyIntegerOrZero(preset.ProcessingFieldMm);
        // Records the physical source field next to the processing window; the two differ when a
        // smaller window was chosen.
        calibration.ActiveLensPresetCalibrationFieldMm=Mm3dFieldSize
            .LegacyIntegerOrZero(preset.PhysicalFieldMm);
        // Snapshot that UpdateWorkingDistance later validates before repointing the binding to a
        // new Id.
        calibration.ActiveOpticalBinding=OpticalLensBindingSnapshot.Create(
            preset.Package,preset.ProcessingFieldMm,entry.Id,preset.SerialNumber);
        // Retain every dependency of the running binding; otherwise the same
        // basename and the immutable grid content could bind a different file.
        calibration.ActiveLensPresetSourceSha256=preset.Package.Lens.SourceSha256;
        calibration.ActiveLensPresetSourceGridSha256=preset.Package.SourceGrid.SourceSha256;
        calibration.ActiveLensPresetGridSha256=preset.Package.Grid.SourceSha256;
        calibration.ActiveLensPresetStfSha256=preset.Package.StfFileSha256;
        calibration.ActiveLensPresetCfgSha256=preset.Package.FocusConfigFileSha256;
        // An unspecified working distance is stored as 0.
        calibration.ActiveLensPresetWorkingDistanceMm=preset.WorkingDistanceMm??0;
        // Validation runs after every field is set and before _apply.
        calibration.ValidateLensPresetSource(preset.Package);
        _apply(settings);
        settingsApplied?.Invoke();
        Mm3dLensPackageService.SaveCurrentOpticalSelection(calibration);
        // Logs the activated preset, its paths and hashes, the fields, and whether an external
        // config file is in use.
        HardwareRuntimeLog.Write("Calibration.LensActivated",data:new Dictionary<string,object?>{
            ["presetId"]=entry.Id,["serialNumber"]=preset.SerialNumber,
            ["opticalScene"]=settings.ActiveOpticalScene.ToString(),["laserType"]=settings.LaserType.ToString(),
            ["lensPath"]=preset.Package.LensPath,["lensSha256"]=preset.Package.Lens.SourceSha256,
            ["finalCorPath"]=preset.Package.GridPath,["finalCorSha256"]=preset.Package.Grid.SourceSha256,
            ["sourceGridSha256"]=preset.Package.SourceGrid.SourceSha256,
            ["coordinateSpanMm"]=preset.Package.Lens.CoordinateSpanMm,["physicalFieldMm"]=preset.PhysicalFieldMm,
            ["processingFieldMm"]=preset.ProcessingFieldMm,
            ["externalConfigEnabled"]=settings.UseConfigFile,
            ["externalConfigPath"]=settings.UseConfigFile?settings.ConfigFilePath:string.Empty
        });
        return settings;
    }

    /// <summary>
    /// Exports every preset of one serial. The serial is the argument if given, else the active
    /// preset's serial, else the only serial in the catalog; with serials A and B, no argument and
    /// no active serial, the export throws. Every exported row is re-validated first. A .zip target
    /// gets a native archive without configuration.
    /// </summary>
    internal void Export(string path,string? serialNumber=null)
    {
        IReadOnlyList<Entry> catalog=ListPresets();
        if(catalog.Count==0)throw new InvalidOperationException("No lens presets to export.");
        string serial=LensSerialNumber.Normalize(serialNumber,true);
        if(serial.Length==0){
            ConfigParametersSettings settings=ReadSettings();
            serial=LensSerialNumber.Normalize(settings.GetOpticalCalibration().ActiveLensPresetSerialNumber,true);
            if(serial.Length==0){
                string[] serials=[.. catalog
                    .Select(e=>LensSerialNumber.Normalize(e.SerialNumber,true))
                    .Where(value=>value.Length!=0)
                    .Distinct(StringComparer.Ordinal)];
                if(serials.Length!=1)
                    throw new InvalidOperationException("Select the lens SN to export.");
                serial=serials[0];
            }
        }
        // Serials are compared ordinally after normalization.
        LensPreset[] presets=catalog
            .Where(e=>LensSerialNumber.Normalize(e.SerialNumber,true)==serial)
            .Select(Inspect).ToArray();
        if(presets.Length==0)
            throw new InvalidOperationException("No presets belong to the selected lens SN.");
        if(Path.GetExtension(path).Equals(".zip",StringComparison.OrdinalIgnoreCase))
            Mm3dNativeLensArchive.Export(path,presets);
        else
            MultiLensPackageService.Export(path,serial,
            presets,ExportConfiguration(presets));
    }

    /// <summary>
    /// Builds the configuration text embedded in an exported package. Current area tuning is saved
    /// into each scene; then only the area settings whose lens and grid hashes belong to the
    /// exported presets are kept (the first per pair), inside one blank scene. Tombstones, the
    /// optical scene and the correction and config file selections are cleared.
    /// </summary>
    private string ExportConfiguration(IReadOnlyList<LensPreset> presets)
    {
        ConfigParametersSettings settings=ReadSettings();
        settings.EnsureCalibrationScenes();
        foreach(CalibrationSet scene in settings.CalibrationScenes)
            scene.RememberCurrentAreaCorrection();
        HashSet<(string Lens,string Grid)> keys=[.. presets
            .Select(preset=>(preset.Package.Lens.SourceSha256,
                preset.Package.Grid.SourceSha256))];
        List<ThreeDLensAreaSettings> discussions=[.. settings.CalibrationScenes
            .SelectMany(scene=>scene.ThreeDAreaSettings??[])
            .Where(area=>area is not null&&keys.Contains(
                (area.LensSha256,area.GridSha256)))
            .DistinctBy(area=>(area.LensSha256,area.GridSha256))];
        settings.CalibrationScenes=[new CalibrationSet
        {
            // The package authorizes its serial, but not permission to copy
            // adjacent local dual-head or calibration-card state.
            ThreeDAreaSettings=discussions
        }];
        settings.RemovedThreeDLensEntries=[];
        settings.OpticalScene=null;
        settings.UseCorrectionFile=false;
        settings.CorrectionFilePath=string.Empty;
        settings.UseConfigFile=false;
        settings.ConfigFilePath=string.Empty;
        return Serializer.Serialize(settings,new SerializationContext(SerializationScope.Default));
    }

    /// <summary>
    /// Merges an imported package's configuration into the local settings without applying it. Only
    /// area tuning whose hash pair matches an imported entry is taken; the scene, tombstone,
    /// optical-scene and config-file sections all come from the local settings. The caller receives
    /// a draft.
    /// </summary>
    internal ConfigParametersSettings CreateImportedConfigurationDraft(
        string configuration,IReadOnlyList<Entry> imported)
    {
        // The staged package intentionally omits mutable hardware, card and
        // local optical-head state. Importing a lens file must only contribute
        // its authenticated binding/discussion identity to this device's
        // existing settings; never adopt those sections from another setup.
        ConfigParametersSettings incoming=ConfigParametersSettingsExtensions
            .ParseExternalConfig(configuration);
        // Null-safe: missing scenes, scenes without area settings and null areas contribute
        // nothing.
        ThreeDLensAreaSettings[] discussions=[.. incoming.CalibrationScenes?
            .Where(scene=>scene is not null)
            .SelectMany(scene=>scene.ThreeDAreaSettings??[])
            .Where(area=>area is not null)??[]];
        ConfigParametersSettings local=ReadSettings();
        local.EnsureCalibrationScenes();
        incoming.CalibrationScenes=local.CalibrationScenes;
        incoming.RemovedThreeDLensEntries=local.RemovedThreeDLensEntries;
        incoming.OpticalScene=local.ActiveOpticalScene;
        incoming.UseConfigFile=local.UseConfigFile;
        incoming.ConfigFilePath=local.ConfigFilePath;
        // For each entry, the first area setting whose hashes match ordinally is used.
        foreach(Entry entry in imported)
        {
            ThreeDLensAreaSettings? discussion=discussions.FirstOrDefault(
                value=>value.LensSha256==entry.LensSha256&&value.GridSha256==entry.GridSha256);
            if(discussion?.Parameters is null)continue;
            CalibrationSet scene=incoming.GetCalibrationScene(entry.Scene);
            // The result is discarded; the construction and Inspect(entry) run before the tuning
            // is stored, so an exception from either stops the merge.
            _=new Cc3dAreaCorrection(discussion.Parameters,Inspect(entry).PhysicalFieldMm);
            scene.RememberAreaCorrectionForBinding(
                entry.LensSha256,entry.GridSha256,discussion.Parameters);
            // A preset that is already active in that scene also has the tuning restored into its
            // current area.
            if(scene.ActiveLensPresetId==entry.Id)
                scene.RestoreSelectedLensAreaCorrection(scene.AreaSizeMm);
        }
        // Copies the active scene into the flat fields, as ReadSettings drafts do elsewhere in
        // this class.
        incoming.LoadCalibrationSceneIntoFlat(local.ActiveOpticalScene);
        return incoming;
    }

    /// <summary>
    /// Builds the catalog row for a preset and derives its Id from the identity basis, so equal
    /// inputs always give the same Id and any change in the basis gives a different one. The
    /// preset's own Id is ignored.
    /// </summary>
    private static Entry ToEntry(
        LensPreset preset,
        string setName,
        LaserDeviceType scene)
    {
        Mm3dLensPackage package=preset.Package;
        string serial=LensSerialNumber.Normalize(preset.SerialNumber,false);
        // Keep the historical independent comparison basis: absent serial and
        // source paths remain part of the identity; only .lens remarks and
        // provenance fields are excluded.
        string basis=string.Join('|',scene,serial,
            preset.ProcessingFieldMm.ToString("R",System.Globalization.CultureInfo.InvariantCulture),
            preset.WorkingDistanceMm?.ToString("R",System.Globalization.CultureInfo.InvariantCulture)??"",
            package.Lens.SourceSha256,package.SourceGrid.SourceSha256,package.Grid.SourceSha256,
            package.StfFileSha256,package.FocusConfigFileSha256);
        string identity=Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(basis))).ToLowerInvariant();
        Entry entry=new()
        {
            Id=identity,Name=preset.Name,Remarks=package.Lens.Remarks,SetName=setName,SerialNumber=serial,
            FieldMm=Mm3dFieldSize.LegacyIntegerOrZero(preset.ProcessingFieldMm),
            ExactProcessingFieldMm=Mm3dFieldSize.TryGetLegacyInteger(
                preset.ProcessingFieldMm,out _)?null:preset.ProcessingFieldMm,
            WorkingDistanceMm=preset.WorkingDistanceMm,LensPath=package.LensPath,
            Scene=scene,
            LensSha256=package.Lens.SourceSha256,SourceGridSha256=package.SourceGrid.SourceSha256,
            GridSha256=package.Grid.SourceSha256,StfSha256=package.StfFileSha256,
            CfgSha256=package.FocusConfigFileSha256
        };
        return entry;
    }

    /// <summary>
    /// Serializes the list with the shared indented options and writes it through WriteCatalog.
    /// </summary>
    private void SaveCatalog(List<Entry> entries)=>WriteCatalog(JsonSerializer.SerializeToUtf8Bytes(entries,Json));

    /// <summary>
    /// Writes to a randomly named temporary file next to the catalog, then moves it over
    /// presets.json, so readers see the old file or the new one but never a partial write. If the
    /// move fails, the temporary file is removed in finally.
    /// </summary>
    private void WriteCatalog(byte[] contents)
    {
        Directory.CreateDirectory(_root);
        string tempPath=CatalogPath+"."+Guid.NewGuid().ToString("N")+".tmp";
        try {
            File.WriteAllBytes(tempPath,contents);
            File.Move(tempPath,CatalogPath,true);
        }
        finally {
            if(File.Exists(tempPath))File.Delete(tempPath);
        }
    }

    /// <summary>
    /// Deletes one preset and removes the bindings and active selection that depend on it. Returns
    /// false when the row is already gone, and throws when the row on disk differs in lens path or
    /// hash from the caller's copy. The catalog is saved before the settings are applied, and an
    /// apply failure puts the previous catalog bytes back.
    /// </summary>
    internal bool DeletePreset(Entry selected)
    {
        ArgumentNullException.ThrowIfNull(selected);
        // Fast precheck only; the gate is acquired for real just before the write below.
        if(LaserOperationLaunchGate.IsHeld)
            throw new InvalidOperationException("请先停止当前加工，再删除镜头档。");
        using Mutex mutex=new(false,CatalogMutexName);
        bool acquired=false;
        try{
            try{acquired=mutex.WaitOne(TimeSpan.FromSeconds(5));}
            catch(AbandonedMutexException){acquired=true;}
            if(!acquired)throw new IOException("镜头档正在更新，请稍后重试。");
            List<Entry> catalog=ReadCatalog();
            Entry? current=catalog.SingleOrDefault(e=>e.Id==selected.Id&&e.Scene==selected.Scene);
            if(current is null)return false;
            if(!string.Equals(current.LensPath,selected.LensPath,StringComparison.OrdinalIgnoreCase)||
                !string.Equals(current.LensSha256,selected.LensSha256,StringComparison.OrdinalIgnoreCase))
                throw new IOException("镜头档已被更新，请刷新后重新选择。");
            // Snapshot taken before the row is removed; it is the rollback content if _apply
            // fails.
            byte[] catalogSnapshot=File.ReadAllBytes(CatalogPath);
            catalog.Remove(current);
            ConfigParametersSettings settings=ReadSettings();
            // Content and path are tracked separately; each is tombstoned and unbound only when no
            // remaining row still uses it.
            bool packageStillListed=catalog.Any(other=>
                string.Equals(other.LensSha256,current.LensSha256,StringComparison.OrdinalIgnoreCase)&&
                string.Equals(other.GridSha256,current.GridSha256,StringComparison.OrdinalIgnoreCase));
            bool pathStillListed=catalog.Any(other=>
                string.Equals(other.LensPath,current.LensPath,StringComparison.OrdinalIgnoreCase));
            settings.RemovedThreeDLensEntries??=[];
            // Adds an identity to the removed list once, compared case-insensitively.
            void Tombstone(string identity){
                if(!settings.RemovedThreeDLensEntries.Contains(identity,StringComparer.OrdinalIgnoreCase))
                    settings.RemovedThreeDLensEntries.Add(identity);
            }
            if(!packageStillListed&&
                !string.IsNullOrEmpty(current.LensSha256)&&
                !string.IsNullOrEmpty(current.GridSha256))
                Tombstone("content:"+current.LensSha256.ToUpperInvariant()+":"+current.GridSha256.ToUpperInvariant());
            if(!pathStillListed&&!string.IsNullOrWhiteSpace(current.LensPath))
                Tombstone(Mm3dLensPackageService.LibraryIdentity(null,current.LensPath));
            settings.EnsureCalibrationScenes();
            foreach(CalibrationSet scene in settings.CalibrationScenes.Where(scene=>scene is not null))
            {
                bool activePreset=scene.Scene==current.Scene&&scene.ActiveLensPresetId==current.Id;
                // The field sizes are copied to an array first because ForgetThreeDLensBinding
                // changes the collection during the loop.
                foreach(double value in scene.GetThreeDLensFieldSizesExact().ToArray()){
                    bool selectedPath=string.Equals(scene.GetThreeDLensFilePath(value),current.LensPath,StringComparison.OrdinalIgnoreCase);
                    bool selectedPackage=string.Equals(scene.GetThreeDLensFileSha256(value),current.LensSha256,StringComparison.OrdinalIgnoreCase)&&
                        string.Equals(scene.GetThreeDCorrectionFileSha256(value),current.GridSha256,StringComparison.OrdinalIgnoreCase);
                    // A binding is dropped when it points at the removed path or package that is
                    // no longer listed, or when it is the current area of the deleted active
                    // preset.
                    if((selectedPath&&!pathStillListed)||(selectedPackage&&!packageStillListed)||(activePreset&&value==scene.AreaSizeMm))
                        scene.ForgetThreeDLensBinding(value);}
                // The deleted active preset's correction-file selection is cleared together with
                // the preset reference.
                if(activePreset){scene.UseCorrectionFile=false;scene.CorrectionFilePath=string.Empty;scene.ClearLensPreset();}
            }
            // Refreshes the flat fields from the active scene after the scene edits.
            settings.LoadCalibrationSceneIntoFlat(settings.ActiveOpticalScene);
            // The read precheck must not become a lock-free delete path while
            // another instance starts; hold the launch gate until persistence
            // has either committed or rolled back.
            if(!LaserOperationLaunchGate.TryAcquire("delete lens preset",out IDisposable? deleteLaunch))
                throw new InvalidOperationException("加工已开始，请停止后再删除镜头档。");
            // The launch gate stays held through the save, the apply and any rollback, and is
            // released when the block ends.
            using(deleteLaunch)
            {
            SaveCatalog(catalog);
            try{_apply(settings);}
            catch(Exception applyException){try{WriteCatalog(catalogSnapshot);}
                catch(Exception restoreException)
                {throw new AggregateException("镜头删除失败，目录恢复也失败。",applyException,restoreException);}throw;}}
            return true;
        }
        finally{if(acquired)mutex.ReleaseMutex();}
    }
}
