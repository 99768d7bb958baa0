/*
 * Holds one pen's laser marking settings as an entity that records undo and raises change
 * notifications, and offers two batch paths that write backing fields directly instead of going
 * through the property setters. Each public setter compares the new value, calls SaveUndo, writes
 * the field and then raises a change for that property. The import path runs in three steps over
 * the same mask: CapturePreparedImport snapshots the current values of the members the mask names,
 * InstallPreparedImport writes fields silently, and PublishPreparedImport raises the matching
 * notifications afterwards. The material path reaches backing fields by reflection through
 * MaterialFields. MaterialEdit wraps a validated batch with its before-values, affected shapes,
 * install, rollback and an undo state that prepares the inverse edit later.
 */
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Core
{
    [SerializeType]
    public class PenConfig : Entity
    {
        /// <summary>
        /// These constants equal the initial values of _StartDelay (0), _EndDelay (100) and
        /// _HatchDelay (100); the field initializers below carry their own literals rather than
        /// reading these constants.
        /// </summary>
        public const double DefaultStartDelayUs = 0d;
        public const double DefaultEndDelayUs = 100d;
        public const double DefaultHatchDelayUs = 100d;

        /// <summary>
        /// All starting values come from the field initializers, so a new pen is enabled, has one
        /// pass, speed 1000, power 75, and the other literals below.
        /// </summary>
        public PenConfig()
        {
           
        }

        /// <summary>
        /// The import and material paths write these fields directly, skipping SaveUndo and
        /// notifications; MaterialFields finds a field by prefixing "_" to the property name, so
        /// renaming a field without renaming its property breaks type initialization.
        /// </summary>
        private int _Index;
        /// <summary>
        /// _DisplayName backs the Name property, so the import methods read and write this field
        /// and raise the change under the name Name.
        /// </summary>
        private string _DisplayName = "Default";
        /// <summary>
        /// Packed in alpha, red, green, blue order as the property name says, so this default has
        /// full alpha and zero color channels.
        /// </summary>
        private uint _ColorArgb = 0xff000000;
        private bool _IsEnabled = true;
        private bool _UseDefault;
        private int _Passes = 1;
        private double _Speed = 1000;
        private double _Power = 75;
        private double _Frequency = 30;
        private double _Current = 1.0;
        private bool _Cw;
        private int _PulseWidth = 10;
        private double _StartDelay;
        private double _EndDelay = 100;
        private double _HatchDelay = 100;
        private double _PolyDelay = 100;
        private bool _EnableHighSpeedTurnCompensation = true;
        /// <summary>
        /// New pens start at 25, but OnBeginDeserializing resets this field to 100 when a
        /// document-scope load begins.
        /// </summary>
        private double _HighSpeedTurnResponsePercent = 25;
        private double _JumpSpeed = 4000;
        private double _JumpDelay = 300;
        private double _JumpDistanceDelay = 100;
        private double _MinJumpDelay;
        private double _MaxJumpDelay = 30000;
        private double _MaxJumpDistance;
        private bool _VectorPointMode;
        private int _PointPulseCount = 1;
        private double _MarkStepMm = 0.1;
        private double _PointTime = 0.1;
        private bool _JitterEnabled;
        private double _JitterDiameter = 0.1;
        private double _JitterSpacing = 0.05;
        private int _CarvingsPasses = 1;
        private double _SpotSize = 0.05;
        /// <summary>
        /// Lists every material property, which covers each backing field except those of Index,
        /// Name, IsEnabled and UseDefault (29 names). A duplicate entry would make ToDictionary
        /// throw, and a name with no matching "_" field throws MissingFieldException, both while
        /// the type initializes.
        /// </summary>
        internal static readonly string[] MaterialNames =
        [
            nameof(ColorArgb), nameof(Passes), nameof(Speed), nameof(Power), nameof(Current),
            nameof(Cw), nameof(Frequency), nameof(PulseWidth), nameof(StartDelay), nameof(EndDelay),
            nameof(HatchDelay), nameof(PolyDelay), nameof(EnableHighSpeedTurnCompensation),
            nameof(HighSpeedTurnResponsePercent), nameof(JumpSpeed), nameof(JumpDelay),
            nameof(JumpDistanceDelay), nameof(MinJumpDelay), nameof(MaxJumpDelay),
            nameof(MaxJumpDistance), nameof(VectorPointMode), nameof(PointPulseCount),
            nameof(MarkStepMm), nameof(PointTime), nameof(JitterEnabled), nameof(JitterDiameter),
            nameof(JitterSpacing), nameof(CarvingsPasses), nameof(SpotSize)
        ];
        /// <summary>
        /// Keyed by public property name, so callers pass "Speed" and the edit reaches _Speed. The
        /// map is built once per type and shared by all instances.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, System.Reflection.FieldInfo> MaterialFields =
            MaterialNames.ToDictionary(name => name, name =>
                typeof(PenConfig).GetField("_" + name,
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?? throw new MissingFieldException(typeof(PenConfig).FullName, name));

        /// <summary>
        /// Every setter calls this with no arguments before writing its field, so CallerMemberName
        /// supplies the property name while the old value is still in place. The undo record and
        /// the unsaved mark happen only when the pen is in its Model's pen list and no load is
        /// under way; a detached pen or one being deserialized still takes the new value, but
        /// leaves no undo entry and does not mark the document unsaved.
        /// </summary>
        protected override void SaveUndo([CallerMemberName] string propertyName = "",
            object value = null)
        {
            var owner = OwnerDocument as Model;
            // The null-conditional chain yields bool?, so comparing with true treats a missing
            // owner, pen collection or list as not attached.
            if (!IsDeserializing && owner?.Pens?.Pens?.Contains(this) == true)
            {
                base.SaveUndo(propertyName, value);
                owner.MarkAsUnsaved();
            }
        }

        /// <summary>
        /// Builds a settings object that holds this pen's current value for each member the mask
        /// sets to non-null, and null for the rest; the mask's own values serve only as presence
        /// flags. Example: a mask with Speed = 500 and Power = null, on a pen whose _Speed is 1000,
        /// yields Speed = 1000 and Power = null. Index is always copied. HasPreparedName is set
        /// whenever the name is captured, so passing the result to InstallPreparedImport writes
        /// back even a blank current name. Current, Cw and the other material-only fields are not
        /// covered.
        /// </summary>
        internal ModelImportPenSettings CapturePreparedImport(
            ModelImportPenSettings mask) => new()
            {
                Index = Index,
                HasPreparedName = mask.HasPreparedName || !string.IsNullOrWhiteSpace(mask.Name),
                Name = mask.HasPreparedName || !string.IsNullOrWhiteSpace(mask.Name)
                    ? _DisplayName : null,
                ColorArgb = mask.ColorArgb is null ? null : _ColorArgb,
                IsEnabled = mask.IsEnabled is null ? null : _IsEnabled,
                UseDefault = mask.UseDefault is null ? null : _UseDefault,
                Passes = mask.Passes is null ? null : _Passes,
                Speed = mask.Speed is null ? null : _Speed,
                Power = mask.Power is null ? null : _Power,
                Frequency = mask.Frequency is null ? null : _Frequency,
                PulseWidth = mask.PulseWidth is null ? null : _PulseWidth,
                StartDelay = mask.StartDelay is null ? null : _StartDelay,
                EndDelay = mask.EndDelay is null ? null : _EndDelay,
                HatchDelay = mask.HatchDelay is null ? null : _HatchDelay,
                PolyDelay = mask.PolyDelay is null ? null : _PolyDelay,
                JumpSpeed = mask.JumpSpeed is null ? null : _JumpSpeed,
                JumpDelay = mask.JumpDelay is null ? null : _JumpDelay,
                JumpDistanceDelay = mask.JumpDistanceDelay is null
                    ? null : _JumpDistanceDelay
            };

        /// <summary>
        /// Writes each present member straight into its field, with no equality check, no SaveUndo
        /// and no notification; call PublishPreparedImport with the same mask afterwards so
        /// bindings see the changes. Index is never written here, even though CapturePreparedImport
        /// includes it.
        /// </summary>
        internal void InstallPreparedImport(ModelImportPenSettings values)
        {
            // When HasPreparedName is set, Name is installed even if it is null or blank, so
            // _DisplayName can end up null.
            if (values.HasPreparedName || !string.IsNullOrWhiteSpace(values.Name))
                _DisplayName = values.Name;
            if (values.ColorArgb is { } color) _ColorArgb = color;
            if (values.IsEnabled is { } enabled) _IsEnabled = enabled;
            if (values.UseDefault is { } enabledDefault) _UseDefault = enabledDefault;
            if (values.Passes is { } passes) _Passes = passes;
            if (values.Speed is { } speed) _Speed = speed;
            if (values.Power is { } power) _Power = power;
            if (values.Frequency is { } frequency) _Frequency = frequency;
            if (values.PulseWidth is { } pulseWidth) _PulseWidth = pulseWidth;
            if (values.StartDelay is { } startDelay) _StartDelay = startDelay;
            if (values.EndDelay is { } endDelay) _EndDelay = endDelay;
            if (values.HatchDelay is { } hatchDelay) _HatchDelay = hatchDelay;
            if (values.PolyDelay is { } polyDelay) _PolyDelay = polyDelay;
            if (values.JumpSpeed is { } jumpSpeed) _JumpSpeed = jumpSpeed;
            if (values.JumpDelay is { } jumpDelay) _JumpDelay = jumpDelay;
            if (values.JumpDistanceDelay is { } distanceDelay)
                _JumpDistanceDelay = distanceDelay;
        }

        /// <summary>
        /// Uses the same presence tests as CapturePreparedImport and InstallPreparedImport, so
        /// exactly the fields that were written get a notification. Each raise is handed to notify
        /// as an action, and the caller decides when to invoke it.
        /// HighSpeedTurnCompensationStrength is not raised because neither of its inputs is among
        /// the import members.
        /// </summary>
        internal void PublishPreparedImport(
            ModelImportPenSettings mask,
            Action<Action> notify)
        {
            if (mask.HasPreparedName || !string.IsNullOrWhiteSpace(mask.Name))
                notify(() => RaisePropertyChanged(nameof(Name)));
            if (mask.ColorArgb is not null)
                notify(() => RaisePropertyChanged(nameof(ColorArgb)));
            if (mask.IsEnabled is not null)
                notify(() => RaisePropertyChanged(nameof(IsEnabled)));
            if (mask.UseDefault is not null)
                notify(() => RaisePropertyChanged(nameof(UseDefault)));
            if (mask.Passes is not null)
                notify(() => RaisePropertyChanged(nameof(Passes)));
            if (mask.Speed is not null)
                notify(() => RaisePropertyChanged(nameof(Speed)));
            if (mask.Power is not null)
                notify(() => RaisePropertyChanged(nameof(Power)));
            if (mask.Frequency is not null)
                notify(() => RaisePropertyChanged(nameof(Frequency)));
            if (mask.PulseWidth is not null)
                notify(() => RaisePropertyChanged(nameof(PulseWidth)));
            if (mask.StartDelay is not null)
                notify(() => RaisePropertyChanged(nameof(StartDelay)));
            if (mask.EndDelay is not null)
                notify(() => RaisePropertyChanged(nameof(EndDelay)));
            if (mask.HatchDelay is not null)
                notify(() => RaisePropertyChanged(nameof(HatchDelay)));
            if (mask.PolyDelay is not null)
                notify(() => RaisePropertyChanged(nameof(PolyDelay)));
            if (mask.JumpSpeed is not null)
                notify(() => RaisePropertyChanged(nameof(JumpSpeed)));
            if (mask.JumpDelay is not null)
                notify(() => RaisePropertyChanged(nameof(JumpDelay)));
            if (mask.JumpDistanceDelay is not null)
                notify(() => RaisePropertyChanged(nameof(JumpDistanceDelay)));
        }

        /// <summary>
        /// Every serialized property follows this pattern: an equal value does nothing and records
        /// no undo; otherwise undo is saved, then the field is written, then the change is raised.
        /// MaterialEdit compares Index with shape and engraving pen numbers to find affected
        /// shapes.
        /// </summary>
        [SerializeMember]
        public int Index
        {
            get => _Index;
            set
            {
                if (_Index != value)
                {
                    SaveUndo();
                    _Index = value;
                    RaisePropertyChanged(nameof(Index));
                }
            }
        }

        /// <summary>
        /// Overrides Entity's Name but stores the value in _DisplayName. The != test on strings
        /// compares by ordinal value.
        /// </summary>
        [SerializeMember]
        public override string Name
        {
            get => _DisplayName;
            set
            {
                if (_DisplayName != value)
                {
                    SaveUndo();
                    _DisplayName=value;
                    RaisePropertyChanged(nameof(Name));
                }
            }
        }

        [SerializeMember]
        public uint ColorArgb
        {
            get => _ColorArgb;
            set
            {
                if (_ColorArgb != value)
                {
                    SaveUndo();
                    _ColorArgb = value;
                    RaisePropertyChanged(nameof(ColorArgb));
                }
            }
        }

        [SerializeMember]
        public bool IsEnabled
        {
            get => _IsEnabled;
            set
            {
                if (_IsEnabled != value)
                {
                    SaveUndo();
                    _IsEnabled = value;
                    RaisePropertyChanged(nameof(IsEnabled));
                }
            }
        }

        [SerializeMember]
        public bool UseDefault
        {
            get => _UseDefault;
            set
            {
                if (_UseDefault != value)
                {
                    SaveUndo();
                    _UseDefault = value;
                    RaisePropertyChanged(nameof(UseDefault));
                }
            }
        }

        [SerializeMember]
        public int Passes
        {
            get => _Passes;
            set
            {
                if (_Passes != value)
                {
                    SaveUndo();
                    _Passes = value;
                    RaisePropertyChanged(nameof(Passes));
                }
            }
        }

        [SerializeMember]
        public double Speed
        {
            get => _Speed;
            set
            {
                // Because the comparison uses !=, assigning NaN counts as a change every time,
                // since NaN never equals itself; the other double setters behave the same way.
                if (_Speed != value)
                {
                    SaveUndo();
                    _Speed = value;
                    RaisePropertyChanged(nameof(Speed));
                }
            }
        }

        [SerializeMember]
        public double Power
        {
            get => _Power;
            set
            {
                if (_Power != value)
                {
                    SaveUndo();
                    _Power = value;
                    RaisePropertyChanged(nameof(Power));
                }
            }
        }

        [SerializeMember]
        public double Frequency
        {
            get => _Frequency;
            set
            {
                if (_Frequency != value)
                {
                    SaveUndo();
                    _Frequency = value;
                    RaisePropertyChanged(nameof(Frequency));
                }
            }
        }

        /// <summary>
        /// Current is a material field but is not among the import members, so only material edits
        /// or this setter change it in bulk.
        /// </summary>
        [SerializeMember]
        public double Current // 電流
        {
            get => _Current;
            set
            {
                if (_Current != value)
                {
                    SaveUndo();
                    _Current = value;
                    RaisePropertyChanged(nameof(Current));
                }
            }
        }


        [SerializeMember]
        public bool Cw
        {
            get => _Cw;
            set
            {
                if (_Cw != value)
                {
                    SaveUndo();
                    _Cw = value;
                    RaisePropertyChanged(nameof(Cw));
                }
            }
        }

        [SerializeMember]
        public int PulseWidth
        {
            get => _PulseWidth;
            set
            {
                if (_PulseWidth != value)
                {
                    SaveUndo();
                    _PulseWidth = value;
                    RaisePropertyChanged(nameof(PulseWidth));
                }
            }
        }

        [SerializeMember]
        public double StartDelay
        {
            get => _StartDelay;
            set
            {
                if (_StartDelay != value)
                {
                    SaveUndo();
                    _StartDelay = value;
                    RaisePropertyChanged(nameof(StartDelay));
                }
            }
        }

        [SerializeMember]
        public double EndDelay
        {
            get => _EndDelay;
            set
            {
                if (_EndDelay != value)
                {
                    SaveUndo();
                    _EndDelay = value;
                    RaisePropertyChanged(nameof(EndDelay));
                }
            }
        }

        [SerializeMember]
        public double HatchDelay
        {
            get => _HatchDelay;
            set
            {
                if (_HatchDelay != value)
                {
                    SaveUndo();
                    _HatchDelay = value;
                    RaisePropertyChanged(nameof(HatchDelay));
                }
            }
        }

        [SerializeMember]
        public double PolyDelay
        {
            get => _PolyDelay;
            set
            {
                if (_PolyDelay != value)
                {
                    SaveUndo();
                    _PolyDelay = value;
                    RaisePropertyChanged(nameof(PolyDelay));
                }
            }
        }

        /// <summary>
        /// The extra notification is needed because HighSpeedTurnCompensationStrength reads this
        /// flag in its getter and has no notification of its own.
        /// </summary>
        [SerializeMember]
        public bool EnableHighSpeedTurnCompensation
        {
            get => _EnableHighSpeedTurnCompensation;
            set
            {
                if (_EnableHighSpeedTurnCompensation != value)
                {
                    SaveUndo();
                    _EnableHighSpeedTurnCompensation = value;
                    RaisePropertyChanged(nameof(EnableHighSpeedTurnCompensation));
                    RaisePropertyChanged(nameof(HighSpeedTurnCompensationStrength));
                }
            }
        }

        /// <summary>
        /// Also raises HighSpeedTurnCompensationStrength, which is derived from this percentage
        /// together with the enable flag.
        /// </summary>
        [SerializeMember]
        public double HighSpeedTurnResponsePercent
        {
            get => _HighSpeedTurnResponsePercent;
            set
            {
                if (_HighSpeedTurnResponsePercent != value)
                {
                    SaveUndo();
                    _HighSpeedTurnResponsePercent = value;
                    RaisePropertyChanged(nameof(HighSpeedTurnResponsePercent));
                    RaisePropertyChanged(nameof(HighSpeedTurnCompensationStrength));
                }
            }
        }

        /// <summary>
        /// Not serialized and has no backing field; the value is derived both ways through
        /// HighSpeedTurnCompensation. The setter normalizes first, assigns the percentage, then
        /// sets the flag to strength &gt; 0, each through its own setter. A single assignment can
        /// therefore record two undo entries and raise the strength notification twice. A value
        /// that normalizes to 0 turns the flag off; any positive normalized value turns it on.
        /// </summary>
        public double HighSpeedTurnCompensationStrength
        {
            get => HighSpeedTurnCompensation.FromResponsePercent(
                EnableHighSpeedTurnCompensation,
                HighSpeedTurnResponsePercent);
            set
            {
                var strength =
                    HighSpeedTurnCompensation.NormalizeStrength(value);
                HighSpeedTurnResponsePercent =
                    HighSpeedTurnCompensation.ToResponsePercent(strength);
                EnableHighSpeedTurnCompensation = strength > 0;
            }
        }

        /// <summary>
        /// Runs the base hook first, then writes the field directly so the reset records no undo
        /// and raises nothing. Scopes other than Document leave the field at its current value, 25
        /// for a newly built pen.
        /// </summary>
        public override void OnBeginDeserializing(
            SerializationContext context)
        {
            base.OnBeginDeserializing(context);
            // Existing v1 files do not store this percentage; keep the legacy strength.
            if (context.Scope == SerializationScope.Document)
                _HighSpeedTurnResponsePercent = 100;
        }

        /// <summary>
        /// JumpSpeed, JumpDelay and JumpDistanceDelay are both import members and material fields,
        /// so either batch path can change them.
        /// </summary>
        [SerializeMember]
        public double JumpSpeed
        {
            get => _JumpSpeed;
            set
            {
                if (_JumpSpeed != value)
                {
                    SaveUndo();
                    _JumpSpeed = value;
                    RaisePropertyChanged(nameof(JumpSpeed));
                }
            }
        }

        [SerializeMember]
        public double JumpDelay
        {
            get => _JumpDelay;
            set
            {
                if (_JumpDelay != value)
                {
                    SaveUndo();
                    _JumpDelay = value;
                    RaisePropertyChanged(nameof(JumpDelay));
                }
            }
        }

        [SerializeMember]
        public double JumpDistanceDelay
        {
            get => _JumpDistanceDelay;
            set
            {
                if (_JumpDistanceDelay != value)
                {
                    SaveUndo();
                    _JumpDistanceDelay = value;
                    RaisePropertyChanged(nameof(JumpDistanceDelay));
                }
            }
        }

        /// <summary>
        /// MinJumpDelay, MaxJumpDelay and MaxJumpDistance are material fields only; the import
        /// settings do not carry them.
        /// </summary>
        [SerializeMember]
        public double MinJumpDelay
        {
            get => _MinJumpDelay;
            set
            {
                if (_MinJumpDelay != value)
                {
                    SaveUndo();
                    _MinJumpDelay = value;
                    RaisePropertyChanged(nameof(MinJumpDelay));
                }
            }
        }

        [SerializeMember]
        public double MaxJumpDelay
        {
            get => _MaxJumpDelay;
            set
            {
                if (_MaxJumpDelay != value)
                {
                    SaveUndo();
                    _MaxJumpDelay = value;
                    RaisePropertyChanged(nameof(MaxJumpDelay));
                }
            }
        }

        [SerializeMember]
        public double MaxJumpDistance
        {
            get => _MaxJumpDistance;
            set
            {
                if (_MaxJumpDistance != value)
                {
                    SaveUndo();
                    _MaxJumpDistance = value;
                    RaisePropertyChanged(nameof(MaxJumpDistance));
                }
            }
        }

        [SerializeMember]
        public bool VectorPointMode
        {
            get => _VectorPointMode;
            set
            {
                if (_VectorPointMode != value)
                {
                    SaveUndo();
                    _VectorPointMode = value;
                    RaisePropertyChanged(nameof(VectorPointMode));
                }
            }
        }

        [SerializeMember]
        public int PointPulseCount
        {
            get => _PointPulseCount;
            set
            {
                if (_PointPulseCount != value)
                {
                    SaveUndo();
                    _PointPulseCount = value;
                    RaisePropertyChanged(nameof(PointPulseCount));
                }
            }
        }

        [SerializeMember]
        public double MarkStepMm
        {
            get => _MarkStepMm;
            set
            {
                if (_MarkStepMm != value)
                {
                    SaveUndo();
                    _MarkStepMm = value;
                    RaisePropertyChanged(nameof(MarkStepMm));
                }
            }
        }

        [SerializeMember]
        public double PointTime
        {
            get => _PointTime;
            set
            {
                if (_PointTime != value)
                {
                    SaveUndo();
                    _PointTime = value;
                    RaisePropertyChanged(nameof(PointTime));
                }
            }
        }

        [SerializeMember]
        public bool JitterEnabled
        {
            get => _JitterEnabled;
            set
            {
                if (_JitterEnabled != value)
                {
                    SaveUndo();
                    _JitterEnabled = value;
                    RaisePropertyChanged(nameof(JitterEnabled));
                }
            }
        }

        [SerializeMember]
        public double JitterDiameter
        {
            get => _JitterDiameter;
            set
            {
                if (_JitterDiameter != value)
                {
                    SaveUndo();
                    _JitterDiameter = value;
                    RaisePropertyChanged(nameof(JitterDiameter));
                }
            }
        }

        [SerializeMember]
        public double JitterSpacing
        {
            get => _JitterSpacing;
            set
            {
                if (_JitterSpacing != value)
                {
                    SaveUndo();
                    _JitterSpacing = value;
                    RaisePropertyChanged(nameof(JitterSpacing));
                }
            }
        }

        [SerializeMember]
        public int CarvingsPasses
        {
            get => _CarvingsPasses;
            set
            {
                if (_CarvingsPasses != value)
                {
                    SaveUndo();
                    _CarvingsPasses = value;
                    RaisePropertyChanged(nameof(CarvingsPasses));
                }
            }
        }

        [SerializeMember]
        public double SpotSize
        {
            get => _SpotSize;
            set
            {
                if (_SpotSize != value)
                {
                    SaveUndo();
                    _SpotSize = value;
                    RaisePropertyChanged(nameof(SpotSize));
                }
            }
        }

        /// <summary>
        /// Returns a new dictionary with all 29 material fields, keyed by property name. Every
        /// material field is a value type (uint, int, double or bool), so each entry is a boxed
        /// copy and later writes to the pen do not change the snapshot.
        /// </summary>
        internal Dictionary<string, object> CaptureMaterialValues() =>
            MaterialFields.ToDictionary(pair => pair.Key, pair => pair.Value.GetValue(this));

        /// <summary>
        /// Writes through reflection with no validation, no undo and no notification. An unknown
        /// name throws KeyNotFoundException from the indexer, and a value of the wrong type fails
        /// in FieldInfo.SetValue. MaterialEdit's constructor checks names and types before anything
        /// is installed.
        /// </summary>
        internal void InstallMaterialValues(IReadOnlyDictionary<string, object> values)
        {
            foreach (var (name, value) in values)
                MaterialFields[name].SetValue(this, value);
        }

        /// <summary>
        /// names is enumerated up to three times, so pass a materialized collection such as a
        /// dictionary's Keys. The derived strength is raised once more when either of its inputs
        /// was written, matching what the two property setters do.
        /// </summary>
        internal void PublishMaterialValues(IEnumerable<string> names)
        {
            foreach (var name in names)
                ObjectEditTransaction.Notify(() => RaisePropertyChanged(name));
            if (names.Contains(nameof(HighSpeedTurnResponsePercent)) ||
                names.Contains(nameof(EnableHighSpeedTurnCompensation)))
                ObjectEditTransaction.Notify(() =>
                    RaisePropertyChanged(nameof(HighSpeedTurnCompensationStrength)));
        }

        /// <summary>
        /// Construction validates the values and the pen's ownership, so this call throws
        /// ArgumentException for a bad entry and InvalidOperationException for a pen that is not in
        /// owner.
        /// </summary>
        internal PreparedObjectEditPart PrepareMaterialEdit(
            Model owner,
            IReadOnlyDictionary<string, object> values) =>
            new MaterialEdit(owner, this, values);

        /// <summary>
        /// A prepared, reversible batch of material writes to one pen. The changed values and the
        /// affected shapes are fixed when it is built; install, rollback and publish then act on
        /// those fixed sets.
        /// </summary>
        private sealed class MaterialEdit : PreparedObjectEditPart
        {
            private readonly PenConfig _Pen;
            /// <summary>
            /// A snapshot of all material fields taken at preparation, used to detect changes made
            /// before install and to supply rollback and undo values.
            /// </summary>
            private readonly Dictionary<string, object> _Before;
            /// <summary>
            /// Holds only the entries whose value differs from _Before, so IsNoOp is true when
            /// every supplied value already matches the pen.
            /// </summary>
            private readonly Dictionary<string, object> _Writes;
            /// <summary>
            /// Affected shapes are computed once in the constructor; pen reassignments made
            /// afterwards are not reflected.
            /// </summary>
            private readonly Shapes.Shape[] _Affected;

            internal override Model Owner { get; }
            /// <summary>
            /// The key combines the pen's Guid with a fixed suffix, so all material edits on the
            /// same pen share one key.
            /// </summary>
            internal override string TargetKey => _Pen.Guid + "/material-pen";
            internal override bool IsNoOp => _Writes.Count == 0;
            internal override IEnumerable<Shapes.Shape> AffectedShapes => _Affected;

            internal MaterialEdit(Model owner, PenConfig pen,
                IReadOnlyDictionary<string, object> values)
            {
                Owner = owner;
                _Pen = pen;
                _Before = pen.CaptureMaterialValues();
                // Equals on boxed values compares both type and value. Example: with Speed at
                // 1000, values {Speed: 1000.0, Power: 80.0} leave {Power: 80.0} in _Writes. An
                // unknown name never matches _Before and so lands in _Writes, but the loop below
                // then throws.
                _Writes = values.Where(pair =>
                    !_Before.TryGetValue(pair.Key, out var before)
                    || !Equals(before, pair.Value)).ToDictionary(
                    pair => pair.Key, pair => pair.Value);
                // Checks every supplied entry, including those equal to the current value. The
                // name must be a material field, the value must be non-null and have exactly the
                // field's runtime type, and a double must be finite. Example: an int 1500 for
                // Speed is rejected because typeof(int) is not typeof(double); NaN or an infinity
                // for Power is rejected too.
                foreach (var (name, value) in values)
                {
                    if (!MaterialFields.TryGetValue(name, out var field)
                        || value is null
                        || field.FieldType != value.GetType()
                        || value is double number && !double.IsFinite(number))
                    {
                        throw new ArgumentException(
                            "Invalid material pen value: " + name);
                    }
                }
                // At this point the snapshot comparison cannot fail, because _Before was just
                // taken; the call confirms that the pen belongs to owner before affected shapes
                // are gathered.
                ValidateBeforeInstall();
                // A body qualifies when any of its shapes uses this pen, either through the
                // shape's own Body pen number or through an engraving slot that is enabled and
                // names this pen. Once a body qualifies, all of its shapes are included, not just
                // the matching ones, and Distinct drops duplicates. Example: a shape whose
                // Slot2PenNumber equals Index but whose Slot2Enabled is false, and whose body uses
                // another pen, does not make its body qualify.
                _Affected = owner.OfType<Body>()
                    .Where(body => body.Shape is not null)
                    .Where(body => ObjectProcessSelectionValues.Shapes(body.Shape)
                        .Any(shape => shape.Body?.PenNumber == pen.Index
                            || shape is IEngravable { Engraving: { } engraving }
                                && ((engraving.IsFillEnabled
                                    && engraving.HatchPenNumber == pen.Index)
                                    || (engraving.Slot2Enabled
                                        && engraving.Slot2PenNumber == pen.Index)
                                    || (engraving.Slot3Enabled
                                        && engraving.Slot3PenNumber == pen.Index))))
                    .SelectMany(body => ObjectProcessSelectionValues.Shapes(body.Shape))
                    .Distinct().ToArray();
            }

            /// <summary>
            /// Checks ownership three ways: the pen's OwnerDocument, membership in the pen list,
            /// and the Guid lookup resolving to this same instance. It then compares every captured
            /// field, not only those to be written, so a change to any material field since
            /// preparation, such as Current through its setter, blocks the install.
            /// </summary>
            internal override void ValidateBeforeInstall()
            {
                if (!ReferenceEquals(_Pen.OwnerDocument, Owner)
                    || Owner?.Pens?.Pens?.Contains(_Pen) != true
                    || !ReferenceEquals(Owner.FindInstance(_Pen.Guid), _Pen))
                    throw new InvalidOperationException(
                        "The material target pen no longer belongs to this document.");
                var current = _Pen.CaptureMaterialValues();
                if (_Before.Any(pair => !Equals(current[pair.Key], pair.Value)))
                    throw new InvalidOperationException(
                        "The material target changed before application.");
            }

            /// <summary>
            /// Applies the writes to the counterpart pen in a cloned entity graph found by Guid; if
            /// resolve returns something other than a PenConfig, nothing is applied.
            /// </summary>
            internal override void ProjectToClone(Func<Guid, Entity> resolve)
            {
                if (resolve(_Pen.Guid) is PenConfig cloned)
                    cloned.InstallMaterialValues(_Writes);
            }

            /// <summary>
            /// Stores the before-values of the written keys only, keyed by the pen's Guid rather
            /// than a reference, so undoing restores just those fields and finds the pen again at
            /// that time.
            /// </summary>
            internal override ObjectEditState CaptureUndoState() => new MaterialUndo(
                _Pen.Guid, _Writes.Keys.ToDictionary(name => name,
                    name => _Before[name]));

            /// <summary>
            /// Install and rollback write fields silently; Publish raises the notifications
            /// separately, so a rollback raises nothing by itself.
            /// </summary>
            internal override void InstallRaw() => _Pen.InstallMaterialValues(_Writes);

            internal override void RollbackRaw() => _Pen.InstallMaterialValues(
                _Writes.Keys.ToDictionary(name => name, name => _Before[name]));

            internal override void Publish() => _Pen.PublishMaterialValues(_Writes.Keys);

            /// <summary>
            /// Two edits match when they target the same pen instance and have identical write sets
            /// by key and Equals. Before-values are not compared, so edits prepared from different
            /// starting states can still count as the same result.
            /// </summary>
            internal override bool HasSameResult(PreparedObjectEditPart other) =>
                other is MaterialEdit edit && ReferenceEquals(_Pen, edit._Pen)
                && _Writes.Count == edit._Writes.Count
                && _Writes.All(pair => edit._Writes.TryGetValue(pair.Key, out var value)
                    && Equals(pair.Value, value));
        }

        /// <summary>
        /// Undo state for a material edit: the pen's Guid and the values to restore. Prepare turns
        /// it into a fresh MaterialEdit, which reruns all validation, takes a new before snapshot
        /// and recomputes the affected shapes.
        /// </summary>
        private sealed class MaterialUndo : ObjectEditState
        {
            private readonly Guid _PenId;
            private readonly IReadOnlyDictionary<string, object> _Values;

            internal MaterialUndo(Guid penId,
                IReadOnlyDictionary<string, object> values)
            {
                _PenId = penId;
                _Values = values;
            }

            internal override PreparedObjectEditPart Prepare(Model owner)
            {
                // Throws when the Guid is no longer found in owner or now resolves to an entity
                // that is not a pen.
                if (owner.FindInstance(_PenId) is not PenConfig pen)
                    throw new InvalidOperationException(
                        "The material history pen is missing.");
                return pen.PrepareMaterialEdit(owner, _Values);
            }
        }
    }
}
