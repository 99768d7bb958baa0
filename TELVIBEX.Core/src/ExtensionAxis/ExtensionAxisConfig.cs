/*
 * Holds the motion, encoder, homing and compensation settings of one extension axis, and resolves
 * the folder where these settings and related files are kept. Each setter raises a change
 * notification only when the value really changes. Many setters also clear one or more of the
 * three Cc3d status flags, so the hardware must be checked again after a relevant setting changes.
 * CreateDefault builds a fresh instance and then applies the Cc3d rotary overrides. Default loads
 * the stored file and falls back to CreateDefault, and Save writes the file, both through paths
 * from ExtensionAxisConfigPaths. The static constructor of ExtensionAxisConfigPaths picks the root
 * folder once, may copy files from a legacy folder, and creates the folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.ExtensionAxis
{
    /// <summary>
    /// Configuration for an extension axis (linear axis or rotation axis for cylindrical objects).
    /// </summary>
    [SerializeType]
    public class ExtensionAxisConfig : BaseObject
    {
        #region Constants

        /// <summary>
        /// These defaults serve both as field initializers and as the values CreateDefault assigns.
        /// A plain `new ExtensionAxisConfig()` and a CreateDefault result therefore differ only
        /// where ApplyCc3dRotaryDefaults overrides them.
        /// </summary>
        public const uint DefaultPulsesPerRevolution = 3200;
        public const float DefaultLengthPerRevolution = 5.0f;
        public const uint DefaultMaxSpeed = 20000;
        public const uint DefaultMinSpeed = 500;
        public const uint DefaultRunSpeed = 12000;
        public const uint DefaultStartSpeed = 500;
        public const float DefaultAccelTime = 300.0f;
        public const float DefaultDecelTime = 300.0f;
        public const float DefaultMaxCoord = 1000.0f;
        public const float DefaultMinCoord = -1000.0f;
        public const uint DefaultHomeSpeed = 3000;
        public const uint DefaultHomeTimeout = 30000;
        public const double DefaultWorkDiameter = 50.0;
        public const double DefaultWorkLength = 50.0;
        public const double DefaultFocusLength = 100.0;
        public const double DefaultReductionRatio = 4.0;
        public const int DefaultSettleTimeMs = 50;

        #endregion

        #region Motion Params

        /// <summary>
        /// An auto-property, so setting it raises no notification. It is cleared by the setters of
        /// PulsesPerRevolution, AxisIndex, IsRotaryAxis, InvertDirection, ReductionRatio and
        /// ScaleCompensation. This file never sets it to true. SortKey and JsonPropertyOrder 101
        /// place it between the two other ordered flags.
        /// </summary>
        [SerializeMember(SortKey = 101), JsonPropertyOrder(101)]
        public bool Cc3dRotaryAxisConfigured { get; set; }

        private bool _cc3dRStartActiveHigh;

        /// <summary>
        /// Changing the active level of this signal clears Cc3dRHardwareVerified before the
        /// notification is raised. Observers of this property therefore already see the flag
        /// cleared.
        /// </summary>
        [SerializeMember]
        public bool Cc3dRStartActiveHigh
        {
            get => _cc3dRStartActiveHigh;
            set
            {
                // The comparison comes first, so assigning the current level again neither clears
                // the hardware-verified flag nor raises a notification.
                if (_cc3dRStartActiveHigh != value)
                {
                    _cc3dRStartActiveHigh = value;
                    Cc3dRHardwareVerified = false;
                    RaisePropertyChanged(nameof(Cc3dRStartActiveHigh));
                }
            }
        }

        private bool _cc3dRStopActiveHigh;

        [SerializeMember]
        public bool Cc3dRStopActiveHigh
        {
            get => _cc3dRStopActiveHigh;
            set
            {
                if (_cc3dRStopActiveHigh != value)
                {
                    _cc3dRStopActiveHigh = value;
                    Cc3dRHardwareVerified = false;
                    RaisePropertyChanged(nameof(Cc3dRStopActiveHigh));
                }
            }
        }

        /// <summary>
        /// Cleared by the start and stop level setters and by PulsesPerRevolution, AxisIndex,
        /// IsRotaryAxis, InvertDirection, ReductionRatio and ScaleCompensation. Being an
        /// auto-property, it raises no notification of its own.
        /// </summary>
        [SerializeMember(SortKey = 102), JsonPropertyOrder(102)]
        public bool Cc3dRHardwareVerified { get; set; }

        /// <summary>
        /// No setter in this class reads or clears this flag. It is only stored and serialized.
        /// </summary>
        [SerializeMember]
        public bool Cc3dMechanicalZEnabled { get; set; }

        /// <summary>
        /// Cleared by every setter that changes travel or motion timing: PulsesPerRevolution,
        /// LengthPerRevolution, RunSpeed, StartSpeed, AccelTime, DecelTime, MaxCoord, MinCoord,
        /// InvertDirection, LimitEnabled and ScaleCompensation. MaxSpeed and MinSpeed leave it
        /// untouched. Sort key 100 puts it first of the three ordered flags.
        /// </summary>
        [SerializeMember(SortKey = 100), JsonPropertyOrder(100)]
        public bool Cc3dMechanicalZReferenceConfirmed { get; set; }

        private uint _pulsesPerRevolution = DefaultPulsesPerRevolution;

        [SerializeMember]
        public uint PulsesPerRevolution
        {
            get => _pulsesPerRevolution;
            set
            {
                // A pulse count change is one of the few changes that resets all three Cc3d flags
                // at once. InvertDirection and ScaleCompensation are the others.
                if (_pulsesPerRevolution != value)
                {
                    _pulsesPerRevolution = value;
                    Cc3dRotaryAxisConfigured = false;
                    Cc3dRHardwareVerified = false;
                    Cc3dMechanicalZReferenceConfirmed = false;
                    RaisePropertyChanged(nameof(PulsesPerRevolution));
                }
            }
        }

        private float _lengthPerRevolution = DefaultLengthPerRevolution;

        [SerializeMember]
        public float LengthPerRevolution
        {
            get => _lengthPerRevolution;
            set
            {
                // Float values are compared exactly here, unlike the double properties further
                // down, which ignore differences up to 1e-9.
                if (_lengthPerRevolution != value)
                {
                    _lengthPerRevolution = value;
                    Cc3dMechanicalZReferenceConfirmed = false;
                    RaisePropertyChanged(nameof(LengthPerRevolution));
                }
            }
        }

        private uint _maxSpeed = DefaultMaxSpeed;

        [SerializeMember]
        public uint MaxSpeed
        {
            get => _maxSpeed;
            set
            {
                if (_maxSpeed != value)
                {
                    _maxSpeed = value;
                    RaisePropertyChanged(nameof(MaxSpeed));
                }
            }
        }

        private uint _minSpeed = DefaultMinSpeed;

        [SerializeMember]
        public uint MinSpeed
        {
            get => _minSpeed;
            set
            {
                if (_minSpeed != value)
                {
                    _minSpeed = value;
                    RaisePropertyChanged(nameof(MinSpeed));
                }
            }
        }

        private uint _runSpeed = DefaultRunSpeed;

        [SerializeMember]
        public uint RunSpeed
        {
            get => _runSpeed;
            set
            {
                if (_runSpeed != value)
                {
                    _runSpeed = value;
                    Cc3dMechanicalZReferenceConfirmed = false;
                    RaisePropertyChanged(nameof(RunSpeed));
                }
            }
        }

        private uint _startSpeed = DefaultStartSpeed;

        [SerializeMember]
        public uint StartSpeed
        {
            get => _startSpeed;
            set
            {
                if (_startSpeed != value)
                {
                    _startSpeed = value;
                    Cc3dMechanicalZReferenceConfirmed = false;
                    RaisePropertyChanged(nameof(StartSpeed));
                }
            }
        }

        private float _accelTime = DefaultAccelTime;

        [SerializeMember]
        public float AccelTime
        {
            get => _accelTime;
            set
            {
                if (_accelTime != value)
                {
                    _accelTime = value;
                    Cc3dMechanicalZReferenceConfirmed = false;
                    RaisePropertyChanged(nameof(AccelTime));
                }
            }
        }

        private float _decelTime = DefaultDecelTime;

        [SerializeMember]
        public float DecelTime
        {
            get => _decelTime;
            set
            {
                if (_decelTime != value)
                {
                    _decelTime = value;
                    Cc3dMechanicalZReferenceConfirmed = false;
                    RaisePropertyChanged(nameof(DecelTime));
                }
            }
        }

        /// <summary>
        /// Validate reports an error unless MinCoord is strictly below MaxCoord. Equal bounds such
        /// as 0 and 0 are rejected.
        /// </summary>
        private float _maxCoord = DefaultMaxCoord;

        [SerializeMember]
        public float MaxCoord
        {
            get => _maxCoord;
            set
            {
                if (_maxCoord != value)
                {
                    _maxCoord = value;
                    Cc3dMechanicalZReferenceConfirmed = false;
                    RaisePropertyChanged(nameof(MaxCoord));
                }
            }
        }

        private float _minCoord = DefaultMinCoord;

        [SerializeMember]
        public float MinCoord
        {
            get => _minCoord;
            set
            {
                if (_minCoord != value)
                {
                    _minCoord = value;
                    Cc3dMechanicalZReferenceConfirmed = false;
                    RaisePropertyChanged(nameof(MinCoord));
                }
            }
        }

        /// <summary>
        /// The field starts at -1, and CreateDefault assigns -1 again. Changes to the encoder
        /// settings clear no Cc3d flag.
        /// </summary>
        private int _rotaryEncoderChannel = -1;

        [SerializeMember]
        public int RotaryEncoderChannel
        {
            get => _rotaryEncoderChannel;
            set
            {
                if (_rotaryEncoderChannel != value)
                {
                    _rotaryEncoderChannel = value;
                    RaisePropertyChanged(nameof(RotaryEncoderChannel));
                }
            }
        }

        private double _rotaryEncoderCountsPerRevolution;

        [SerializeMember]
        public double RotaryEncoderCountsPerRevolution
        {
            get => _rotaryEncoderCountsPerRevolution;
            set
            {
                // double.Equals is used instead of ==, so NaN counts as equal to NaN. Assigning
                // NaN a second time raises no notification.
                if (!_rotaryEncoderCountsPerRevolution.Equals(value))
                {
                    _rotaryEncoderCountsPerRevolution = value;
                    RaisePropertyChanged(nameof(RotaryEncoderCountsPerRevolution));
                }
            }
        }

        private bool _rotaryEncoderOnLoad;

        [SerializeMember]
        public bool RotaryEncoderOnLoad
        {
            get => _rotaryEncoderOnLoad;
            set
            {
                if (_rotaryEncoderOnLoad != value)
                {
                    _rotaryEncoderOnLoad = value;
                    RaisePropertyChanged(nameof(RotaryEncoderOnLoad));
                }
            }
        }

        private bool _rotaryEncoderReverse;

        [SerializeMember]
        public bool RotaryEncoderReverse
        {
            get => _rotaryEncoderReverse;
            set
            {
                if (_rotaryEncoderReverse != value)
                {
                    _rotaryEncoderReverse = value;
                    RaisePropertyChanged(nameof(RotaryEncoderReverse));
                }
            }
        }

        /// <summary>
        /// The initial values 2, 200 and 5000 match what CreateDefault assigns.
        /// </summary>
        private int _rotaryEncoderToleranceCounts = 2;

        [SerializeMember]
        public int RotaryEncoderToleranceCounts
        {
            get => _rotaryEncoderToleranceCounts;
            set
            {
                if (_rotaryEncoderToleranceCounts != value)
                {
                    _rotaryEncoderToleranceCounts = value;
                    RaisePropertyChanged(nameof(RotaryEncoderToleranceCounts));
                }
            }
        }

        private int _rotaryEncoderStableMilliseconds = 200;

        [SerializeMember]
        public int RotaryEncoderStableMilliseconds
        {
            get => _rotaryEncoderStableMilliseconds;
            set
            {
                if (_rotaryEncoderStableMilliseconds != value)
                {
                    _rotaryEncoderStableMilliseconds = value;
                    RaisePropertyChanged(nameof(RotaryEncoderStableMilliseconds));
                }
            }
        }

        private int _rotaryEncoderTimeoutMilliseconds = 5000;

        [SerializeMember]
        public int RotaryEncoderTimeoutMilliseconds
        {
            get => _rotaryEncoderTimeoutMilliseconds;
            set
            {
                if (_rotaryEncoderTimeoutMilliseconds != value)
                {
                    _rotaryEncoderTimeoutMilliseconds = value;
                    RaisePropertyChanged(nameof(RotaryEncoderTimeoutMilliseconds));
                }
            }
        }

        private uint _homeSpeed = DefaultHomeSpeed;

        [SerializeMember]
        public uint HomeSpeed
        {
            get => _homeSpeed;
            set
            {
                if (_homeSpeed != value)
                {
                    _homeSpeed = value;
                    RaisePropertyChanged(nameof(HomeSpeed));
                }
            }
        }

        private int _homeMode;

        /// <summary>
        /// Home mode: 0 = coarse zero, 1 = accurate zero.
        /// </summary>
        [SerializeMember]
        public int HomeMode
        {
            get => _homeMode;
            set
            {
                // IsAccurateZero is derived from this field, so both names are announced when the
                // mode changes.
                if (_homeMode != value)
                {
                    _homeMode = value;
                    RaisePropertyChanged(nameof(HomeMode));
                    RaisePropertyChanged(nameof(IsAccurateZero));
                }
            }
        }

        /// <summary>
        /// This property is not serialized and only maps onto HomeMode. It reads true only for mode
        /// 1, so a stored mode of 2 reads as false.
        /// </summary>
        public bool IsAccurateZero
        {
            get => _homeMode == 1;
            set
            {
                // Setting false on a HomeMode of 2 compares 2 with 0 and writes 0. Any mode other
                // than 0 or 1 is therefore replaced.
                if (HomeMode != (value ? 1 : 0))
                    HomeMode = value ? 1 : 0;
            }
        }

        private uint _homeTimeout = DefaultHomeTimeout;

        [SerializeMember]
        public uint HomeTimeout
        {
            get => _homeTimeout;
            set
            {
                if (_homeTimeout != value)
                {
                    _homeTimeout = value;
                    RaisePropertyChanged(nameof(HomeTimeout));
                }
            }
        }

        private double _zeroOffset;

        [SerializeMember]
        public double ZeroOffset
        {
            get => _zeroOffset;
            set
            {
                // Differences of 1e-9 or less are ignored. Assigning 5e-10 to an offset of 0.0
                // keeps 0.0 and raises nothing.
                if (Math.Abs(_zeroOffset - value) > 1e-9)
                {
                    _zeroOffset = value;
                    RaisePropertyChanged(nameof(ZeroOffset));
                }
            }
        }

        /// <summary>
        /// Converts the logical zero offset (an arc on the working circumference) to degrees for rotary axes.
        /// </summary>
        public double GetZeroOffsetDegrees()
        {
            // A near-zero offset returns 0 before the diameter is checked, so an axis without a
            // valid diameter can still be used with no offset.
            if (Math.Abs(ZeroOffset) < 1e-12)
                return 0.0;
            // For a linear axis the stored offset is returned as it is, without any unit
            // conversion.
            if (!IsRotaryAxis)
                return ZeroOffset;
            if (WorkDiameter <= 1e-9)
                throw new InvalidOperationException(Tr.T("AxisCore_Error_RotaryZeroOffsetNeedsDiameter"));
            // The offset is divided by the circumference π·D and scaled to 360. With ZeroOffset
            // 39.27 and WorkDiameter 50 the circumference is about 157.08, which gives about 90
            // degrees.
            return ZeroOffset / (Math.PI * WorkDiameter) * 360.0;
        }

        private int _axisIndex;

        [SerializeMember]
        public int AxisIndex
        {
            get => _axisIndex;
            set
            {
                if (_axisIndex != value)
                {
                    // Moving to another axis index clears the configured and hardware-verified
                    // flags but keeps the mechanical Z reference flag.
                    _axisIndex = value;
                    Cc3dRotaryAxisConfigured = false;
                    Cc3dRHardwareVerified = false;
                    RaisePropertyChanged(nameof(AxisIndex));
                }
            }
        }

        private bool _hasZeroSignal;

        [SerializeMember]
        public bool HasZeroSignal
        {
            get => _hasZeroSignal;
            set
            {
                if (_hasZeroSignal != value)
                {
                    _hasZeroSignal = value;
                    RaisePropertyChanged(nameof(HasZeroSignal));
                }
            }
        }

        private bool _zeroSignalNormallyClosed;

        [SerializeMember]
        public bool ZeroSignalNormallyClosed
        {
            get => _zeroSignalNormallyClosed;
            set
            {
                if (_zeroSignalNormallyClosed != value)
                {
                    _zeroSignalNormallyClosed = value;
                    RaisePropertyChanged(nameof(ZeroSignalNormallyClosed));
                }
            }
        }

        /// <summary>
        /// An auto-property starting at -1. It raises no notification and clears no flag.
        /// </summary>
        [SerializeMember]
        public int Cc3dHomeInputIndex { get; set; } = -1;

        private bool _isEnabled = true;

        [SerializeMember]
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    RaisePropertyChanged(nameof(IsEnabled));
                }
            }
        }

        private bool _isRotaryAxis = true;

        /// <summary>
        /// Besides clearing two Cc3d flags, this switch decides whether GetZeroOffsetDegrees
        /// converts the offset to degrees and whether Validate requires a work diameter.
        /// </summary>
        [SerializeMember]
        public bool IsRotaryAxis
        {
            get => _isRotaryAxis;
            set
            {
                if (_isRotaryAxis != value)
                {
                    _isRotaryAxis = value;
                    Cc3dRotaryAxisConfigured = false;
                    Cc3dRHardwareVerified = false;
                    RaisePropertyChanged(nameof(IsRotaryAxis));
                }
            }
        }

        /// <summary>
        /// Starts as Z. Changing it clears no Cc3d flag.
        /// </summary>
        private RotaryAxisOrientation _rotaryAxisOrientation = RotaryAxisOrientation.Z;

        [SerializeMember]
        public RotaryAxisOrientation RotaryAxisOrientation
        {
            get => _rotaryAxisOrientation;
            set
            {
                if (_rotaryAxisOrientation != value)
                {
                    _rotaryAxisOrientation = value;
                    RaisePropertyChanged(nameof(RotaryAxisOrientation));
                }
            }
        }
        #endregion

        #region Compensation

        private bool _invertDirection;
        [SerializeMember]
        public bool InvertDirection
        {
            get => _invertDirection;
            set
            {
                if (_invertDirection != value)
                {
                    _invertDirection = value;
                    Cc3dRotaryAxisConfigured = false;
                    Cc3dRHardwareVerified = false;
                    Cc3dMechanicalZReferenceConfirmed = false;
                    RaisePropertyChanged(nameof(InvertDirection));
                }
            }
        }

        private bool _limitEnabled;
        [SerializeMember]
        public bool LimitEnabled
        {
            get => _limitEnabled;
            set
            {
                if (_limitEnabled != value)
                {
                    _limitEnabled = value;
                    Cc3dMechanicalZReferenceConfirmed = false;
                    RaisePropertyChanged(nameof(LimitEnabled));
                }
            }
        }

        private double _workDiameter = DefaultWorkDiameter;
        [SerializeMember]
        public double WorkDiameter
        {
            get => _workDiameter;
            set
            {
                if (Math.Abs(_workDiameter - value) > 1e-9)
                {
                    _workDiameter = value;
                    RaisePropertyChanged(nameof(WorkDiameter));
                }
            }
        }

        private double _workLength = DefaultWorkLength;
        [SerializeMember]
        public double WorkLength
        {
            get => _workLength;
            set
            {
                if (Math.Abs(_workLength - value) > 1e-9)
                {
                    _workLength = value;
                    RaisePropertyChanged(nameof(WorkLength));
                }
            }
        }

        private double _focusLength = DefaultFocusLength;
        [SerializeMember]
        public double FocusLength
        {
            get => _focusLength;
            set
            {
                if (Math.Abs(_focusLength - value) > 1e-9)
                {
                    _focusLength = value;
                    RaisePropertyChanged(nameof(FocusLength));
                }
            }
        }

        private double _reductionRatio = DefaultReductionRatio;
        [SerializeMember]
        public double ReductionRatio
        {
            get => _reductionRatio;
            set
            {
                if (Math.Abs(_reductionRatio - value) > 1e-9)
                {
                    _reductionRatio = value;
                    Cc3dRotaryAxisConfigured = false;
                    Cc3dRHardwareVerified = false;
                    RaisePropertyChanged(nameof(ReductionRatio));
                }
            }
        }

        /// <summary>
        /// Starts at 1.0. A change clears all three Cc3d flags.
        /// </summary>
        private double _scaleCompensation = 1.0;
        [SerializeMember]
        public double ScaleCompensation
        {
            get => _scaleCompensation;
            set
            {
                if (Math.Abs(_scaleCompensation - value) > 1e-9)
                {
                    _scaleCompensation = value;
                    Cc3dRotaryAxisConfigured = false;
                    Cc3dRHardwareVerified = false;
                    Cc3dMechanicalZReferenceConfirmed = false;
                    RaisePropertyChanged(nameof(ScaleCompensation));
                }
            }
        }

        private double _backlashCompensation;
        [SerializeMember]
        public double BacklashCompensation
        {
            get => _backlashCompensation;
            set
            {
                if (Math.Abs(_backlashCompensation - value) > 1e-9)
                {
                    _backlashCompensation = value;
                    RaisePropertyChanged(nameof(BacklashCompensation));
                }
            }
        }

        private double _misalignmentCompensation;
        [SerializeMember]
        public double MisalignmentCompensation
        {
            get => _misalignmentCompensation;
            set
            {
                if (Math.Abs(_misalignmentCompensation - value) > 1e-9)
                {
                    _misalignmentCompensation = value;
                    RaisePropertyChanged(nameof(MisalignmentCompensation));
                }
            }
        }

        private int _settleTimeMs = DefaultSettleTimeMs;
        [SerializeMember]
        public int SettleTimeMs
        {
            get => _settleTimeMs;
            set
            {
                // Negative values are clamped to 0, so assigning -5 stores 0. If the value is
                // already 0, it raises nothing.
                var v = value < 0 ? 0 : value;
                if (_settleTimeMs != v)
                {
                    _settleTimeMs = v;
                    RaisePropertyChanged(nameof(SettleTimeMs));
                }
            }
        }

        private bool _returnToStartAfterMark;
        [SerializeMember]
        public bool ReturnToStartAfterMark
        {
            get => _returnToStartAfterMark;
            set
            {
                if (_returnToStartAfterMark != value)
                {
                    _returnToStartAfterMark = value;
                    RaisePropertyChanged(nameof(ReturnToStartAfterMark));
                }
            }
        }
        #endregion

        #region Factory

        /// <summary>
        /// The object initializer runs every setter. Most values equal the field initializers, so
        /// those assignments change nothing and raise nothing. The Cc3d status flags all start
        /// false.
        /// </summary>
        public static ExtensionAxisConfig CreateDefault()
        {
            var config = new ExtensionAxisConfig
            {
                PulsesPerRevolution = DefaultPulsesPerRevolution,
                LengthPerRevolution = DefaultLengthPerRevolution,
                MaxSpeed = DefaultMaxSpeed,
                MinSpeed = DefaultMinSpeed,
                RunSpeed = DefaultRunSpeed,
                StartSpeed = DefaultStartSpeed,
                AccelTime = DefaultAccelTime,
                DecelTime = DefaultDecelTime,
                MaxCoord = DefaultMaxCoord,
                MinCoord = DefaultMinCoord,
                HomeSpeed = DefaultHomeSpeed,
                HomeTimeout = DefaultHomeTimeout,
                IsEnabled = true,
                IsRotaryAxis = true,
                WorkDiameter = DefaultWorkDiameter,
                WorkLength = DefaultWorkLength,
                FocusLength = DefaultFocusLength,
                ReductionRatio = DefaultReductionRatio,
                SettleTimeMs = DefaultSettleTimeMs,

                RotaryEncoderChannel = -1,
                RotaryEncoderCountsPerRevolution = 0.0,
                RotaryEncoderOnLoad = false,
                RotaryEncoderReverse = false,
                RotaryEncoderToleranceCounts = 2,
                RotaryEncoderStableMilliseconds = 200,
                RotaryEncoderTimeoutMilliseconds = 5000,
            };
            // Runs after the initializer so that its motion values win. The result has RunSpeed
            // 100, StartSpeed 1, MinSpeed 1, MaxSpeed 20000, AccelTime and DecelTime 99, and
            // HomeSpeed 100, which passes every speed check in Validate.
            config.ApplyCc3dRotaryDefaults();
            return config;
        }

        /// <summary>
        /// Can also be called on a loaded instance. Each assignment goes through its setter, so
        /// values that actually change clear the matching Cc3d flags: AxisIndex clears two, the
        /// active-high levels clear the hardware flag, and the speed, time and limit changes clear
        /// the Z reference flag. It never sets any Cc3d flag to true.
        /// </summary>
        public void ApplyCc3dRotaryDefaults()
        {
            AxisIndex = 3;
            IsEnabled = true;
            IsRotaryAxis = true;
            Cc3dRStartActiveHigh = true;
            Cc3dRStopActiveHigh = true;
            RunSpeed = 100;
            StartSpeed = 1;
            MinSpeed = 1;
            // RunSpeed is assigned first so this line sees the new value 100. MaxSpeed is only
            // ever raised here, to at least the run speed: a stored 50 becomes 100, and 20000
            // stays 20000.
            MaxSpeed = Math.Max(MaxSpeed, RunSpeed);
            // The chained assignment sets DecelTime to 99 and then AccelTime to the same value.
            AccelTime = DecelTime = 99.0f;
            HomeSpeed = 100;
            LimitEnabled = false;
        }

        /// <summary>
        /// Every read loads the file again and returns a new instance. Edits made to an instance
        /// from an earlier read are not seen unless Save was called.
        /// </summary>
        public static ExtensionAxisConfig Default
        {
            get
            {
                try
                {
                    // Reading the path runs the static constructor of ExtensionAxisConfigPaths on
                    // first use. An exception from that constructor, or from loading, is caught
                    // here.
                    return ExtensionAxisConfigPersistence.LoadConfig(ExtensionAxisConfigPaths.ExtensionAxisConfigPath);
                }
                catch
                {
                    // Any failure gives a CreateDefault result, so callers cannot tell a loaded
                    // configuration from a default one.
                    return CreateDefault();
                }
            }
        }

        public static void Save(ExtensionAxisConfig config)
        {
            // A null config is ignored without a message.
            if (config == null)
                return;
            // Any exception from saving is swallowed, so a failed write is not reported to the
            // caller.
            try
            {
                ExtensionAxisConfigPersistence.SaveConfig(config, ExtensionAxisConfigPaths.ExtensionAxisConfigPath);
            }
            catch
            {
            }
        }

        #endregion

        #region Validation

        /// <summary>
        /// Every rule is checked and all messages are collected, rather than stopping at the first.
        /// An empty list means no rule failed. Messages are localized through Tr.T, and some are
        /// formatted with the values that conflict.
        /// </summary>
        public IReadOnlyList<string> Validate()
        {
            var errors = new List<string>();

            if (PulsesPerRevolution == 0)
                errors.Add(Tr.T("ExtCfg_PulsesPerRevPositive"));

            // Lengths up to 0.000001 count as not positive, so float rounding near zero is
            // rejected as well.
            if (LengthPerRevolution <= 0.000001f)
                errors.Add(Tr.T("ExtCfg_LengthPerRevPositive"));

            if (ReductionRatio <= 1e-9)
                errors.Add(Tr.T("ExtCfg_ReductionRatioPositive"));

            // The diameter is only required for rotary axes. A linear axis with diameter 0 passes
            // this check.
            if (WorkDiameter <= 1e-6 && IsRotaryAxis)
                errors.Add(Tr.T("ExtCfg_WorkDiameterPositive"));

            // Example: MinSpeed 500 with MaxSpeed 400 adds one message that contains 500 and 400.
            if (MinSpeed > MaxSpeed)
                errors.Add(string.Format(Tr.T("ExtCfg_MinNotExceedMax"), MinSpeed, MaxSpeed));

            if (RunSpeed > MaxSpeed)
                errors.Add(string.Format(Tr.T("ExtCfg_RunNotExceedMax"), RunSpeed, MaxSpeed));

            // The speeds must form the chain StartSpeed ≤ RunSpeed ≤ MaxSpeed. MinSpeed is checked
            // only against MaxSpeed.
            if (StartSpeed > RunSpeed)
                errors.Add(string.Format(Tr.T("ExtCfg_StartNotExceedRun"), StartSpeed, RunSpeed));

            // Times of exactly 0 are accepted. Only negative values are reported.
            if (AccelTime < 0)
                errors.Add(Tr.T("ExtCfg_AccelTimeNonNegative"));

            if (DecelTime < 0)
                errors.Add(Tr.T("ExtCfg_DecelTimeNonNegative"));

            if (MinCoord >= MaxCoord)
                errors.Add(string.Format(Tr.T("ExtCfg_MinCoordLessThanMax"), MinCoord, MaxCoord));

            if (HomeSpeed > MaxSpeed)
                errors.Add(string.Format(Tr.T("ExtCfg_HomeNotExceedMax"), HomeSpeed, MaxSpeed));

            // A timeout of 0 is reported. Because the value is unsigned, this is the only value
            // rejected.
            if (HomeTimeout == 0)
                errors.Add(Tr.T("ExtCfg_HomeTimeoutPositive"));

            return errors;
        }

        #endregion
    }

    /// <summary>
    /// Every path is computed from ConfigRootDirectory each time it is read. Changing the root
    /// redirects all later reads and writes, but moves no existing files.
    /// </summary>
    public static class ExtensionAxisConfigPaths
    {
        /// <summary>
        /// Public set: assigning it directly skips EnsureDirectoriesExist, unlike the methods
        /// below.
        /// </summary>
        public static string ConfigRootDirectory { get; set; }

        public static string ExtensionAxisConfigPath => Path.Combine(ConfigRootDirectory, "extension_axis_config.json");

        public static string SupRulerConfigPath => Path.Combine(ConfigRootDirectory, "sup_ruler_config.json");

        public static string RotAngleMarkConfigPath => Path.Combine(ConfigRootDirectory, "rot_angle_mark_config.json");

        public static string RotAngleMark2ConfigPath => Path.Combine(ConfigRootDirectory, "rot_angle_mark2_config.json");

        public static string RotRingMarkConfigPath => Path.Combine(ConfigRootDirectory, "rot_ring_mark_config.json");

        public static string RotTextMarkConfigPath => Path.Combine(ConfigRootDirectory, "rot_text_mark_config.json");

        public static string ProjectMarkConfigPath => Path.Combine(ConfigRootDirectory, "project_mark_config.json");

        public static string RotaryAxisMarkConfigPath => Path.Combine(ConfigRootDirectory, "rotary_axis_mark_config.json");

        public static string RulerFilesDirectory => Path.Combine(ConfigRootDirectory, "rulers");

        /// <summary>
        /// Runs once, before the first use of the class. A non-blank sandbox variable takes
        /// precedence and is turned into a full path. Otherwise the roaming application data folder
        /// is used, under the resolved product name.
        /// </summary>
        static ExtensionAxisConfigPaths()
        {
            string sandboxRootDir = System.Environment.GetEnvironmentVariable("TELVIBEX_SANDBOX_ROOT");
            if (!string.IsNullOrWhiteSpace(sandboxRootDir))
            {
                ConfigRootDirectory = Path.Combine(Path.GetFullPath(sandboxRootDir), "ExtensionAxis");
            }
            else
            {
                string appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                // GetEntryAssembly can return null, and the conditional access then yields null. A
                // missing attribute also yields null, so both cases reach
                // ResolveProductDirectoryName as null.
                string productNameFromOs = System.Reflection.Assembly.GetEntryAssembly()?.GetCustomAttributes(typeof(System.Reflection.AssemblyProductAttribute), false).FirstOrDefault() is System.Reflection.AssemblyProductAttribute attr
                    ? attr.Product
                    : null;
                // Only product names starting with SOLROVIA map to SOLROVIA. Anything else,
                // including a missing entry assembly or attribute, uses TELVIBEX.
                string productName = ResolveProductDirectoryName(productNameFromOs);
                ConfigRootDirectory = Path.Combine(appData, productName, "ExtensionAxis");

                if (string.Equals(productName, "SOLROVIA", StringComparison.OrdinalIgnoreCase))
                {
                    // Settings are copied from the TELVIBEX folder into the SOLROVIA folder before
                    // the directories are ensured.
                    TryMigrateLegacyProductDirectory(
                        Path.Combine(appData, "TELVIBEX", "ExtensionAxis"),
                        ConfigRootDirectory);
                }
            }

            // Runs after the migration, so the copied files are in place before the rulers folder
            // is created if it is missing.
            EnsureDirectoriesExist();
        }

        /// <summary>
        /// Null gives the default name, because `== true` turns a null result of the conditional
        /// access into false. The prefix match ignores case, so a product name starting with the
        /// prefix in lower case also selects the second folder.
        /// </summary>
        internal static string ResolveProductDirectoryName(string productName)
        {
            return productName?.StartsWith("SOLROVIA", StringComparison.OrdinalIgnoreCase) == true
                ? "SOLROVIA"
                : "TELVIBEX";
        }

        /// <summary>
        /// Copies only top-level .json files and the .ruler files in the rulers subfolder. The
        /// source stays in place. Existing destination files are never replaced, so running it
        /// again does not undo later edits.
        /// </summary>
        private static void TryMigrateLegacyProductDirectory(string sourceDirectory, string destinationDirectory)
        {
            try
            {
                if (!Directory.Exists(sourceDirectory))
                    return;

                Directory.CreateDirectory(destinationDirectory);

                foreach (string file in Directory.EnumerateFiles(sourceDirectory, "*.json", SearchOption.TopDirectoryOnly))
                {
                    string destinationPath = Path.Combine(destinationDirectory, Path.GetFileName(file));
                    // File.Copy with overwrite false throws when the target exists. Checking first
                    // keeps one existing file from ending the whole loop through the catch below.
                    if (!File.Exists(destinationPath))
                        File.Copy(file, destinationPath, overwrite: false);
                }

                string legacyRulerDirectory = Path.Combine(sourceDirectory, "rulers");
                string migratedRulerDirectory = Path.Combine(destinationDirectory, "rulers");
                if (Directory.Exists(legacyRulerDirectory))
                {
                    Directory.CreateDirectory(migratedRulerDirectory);
                    foreach (string file in Directory.EnumerateFiles(legacyRulerDirectory, "*.ruler", SearchOption.TopDirectoryOnly))
                    {
                        string destinationPath = Path.Combine(migratedRulerDirectory, Path.GetFileName(file));
                        if (!File.Exists(destinationPath))
                            File.Copy(file, destinationPath, overwrite: false);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Blank or null input throws an ArgumentException with a localized message. The path is
        /// used as given, without conversion to a full path, and no files are copied into it.
        /// </summary>
        public static void SetCustomConfigDirectory(string customPath)
        {
            if (string.IsNullOrWhiteSpace(customPath))
                throw new ArgumentException(Tr.T("Ext_Error_CustomPathEmpty"));

            ConfigRootDirectory = customPath;
            EnsureDirectoriesExist();
        }

        /// <summary>
        /// Uses the same product name rule as the static constructor, but under the local
        /// application data folder, and without migrating any files.
        /// </summary>
        public static void UseLocalAppDataDirectory()
        {
            string localAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            string productNameFromOs = System.Reflection.Assembly.GetEntryAssembly()?.GetCustomAttributes(typeof(System.Reflection.AssemblyProductAttribute), false).FirstOrDefault() is System.Reflection.AssemblyProductAttribute attr
                ? attr.Product
                : null;
            string productName = ResolveProductDirectoryName(productNameFromOs);
            ConfigRootDirectory = Path.Combine(localAppData, productName, "ExtensionAxis");
            EnsureDirectoriesExist();
        }

        public static void UseProgramDirectory()
        {
            // The folder is placed below the application's base directory, in
            // config/ExtensionAxis.
            ConfigRootDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", "ExtensionAxis");
            EnsureDirectoriesExist();
        }

        /// <summary>
        /// Creates the root and then its rulers subfolder. An IO failure propagates to the caller.
        /// Inside the static constructor it surfaces as a TypeInitializationException on first use
        /// of the class.
        /// </summary>
        private static void EnsureDirectoriesExist()
        {
            if (!Directory.Exists(ConfigRootDirectory))
                Directory.CreateDirectory(ConfigRootDirectory);

            if (!Directory.Exists(RulerFilesDirectory))
                Directory.CreateDirectory(RulerFilesDirectory);
        }

        public static string GetConfigPath(string configType)
        {
            // The name is matched without regard to case: "SupRuler" gives sup_ruler_config.json.
            // An unknown name keeps its casing, so "Custom" gives Custom.json in the root. A null
            // name falls to the default branch and gives a file named ".json".
            return configType?.ToLowerInvariant() switch
            {
                "extensionaxis" => ExtensionAxisConfigPath,
                "supruler" => SupRulerConfigPath,
                "rotanglemark" => RotAngleMarkConfigPath,
                "rotanglemark2" => RotAngleMark2ConfigPath,
                "rotringmark" => RotRingMarkConfigPath,
                "rottextmark" => RotTextMarkConfigPath,
                "projectmark" => ProjectMarkConfigPath,
                "rotaryaxismark" => RotaryAxisMarkConfigPath,
                _ => Path.Combine(ConfigRootDirectory, configType + ".json")
            };
        }

        public static string GetRulerFilePath(string rulerFileName)
        {
            // The extension is always appended, so a name that already ends in ".ruler" becomes
            // "name.ruler.ruler".
            return Path.Combine(RulerFilesDirectory, rulerFileName + ".ruler");
        }

        public static string[] ListRulerFiles()
        {
            // Returns an empty array if the folder was removed after it was created.
            if (!Directory.Exists(RulerFilesDirectory))
                return Array.Empty<string>();

            // Returns full paths for the top-level .ruler files only, without searching
            // subfolders.
            return Directory.GetFiles(RulerFilesDirectory, "*.ruler");
        }
    }
}
