/*
 * Converts parsed ORZX records into Body objects for circles, images, delay timers, input ports,
 * output ports and fills. Each extractor walks the name records that match one object kind and
 * selects the records belonging to that object by their offset relative to the neighbouring names.
 * It reads typed key values from those records and builds a shape through
 * _BodyDefaults.CreateBody. Each body takes its name from the name record and its pen number from
 * up to 64 records before that name. Fill import runs in two steps: FindFillSourceNameOffsets
 * chooses the source names, and ExtractFillBodies takes geometry from them. Every extractor is a
 * lazy iterator, so no work happens until the result is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Exchange.Orzx;

internal sealed partial class OrzxImporter
{
    /// <summary>
    /// Names whose offset is in skippedNameOffsets are left out. The circle is built from the last
    /// centre point and the last radius in its records. If either value is unusable, point lists up
    /// to the next name (or the end of the data) are tried first, and nearby point lists after
    /// that. When both attempts fail, no body is produced for that name.
    /// </summary>
    private IEnumerable<Body> ExtractCircleBodies(List<OrzxRecord> records, List<OrzxRecord> nameRecords, HashSet<int> skippedNameOffsets)
    {
        foreach (OrzxRecord nameRecord in nameRecords.Where(r => IsCircleObjectName(r.StringValue) && !skippedNameOffsets.Contains(r.Offset)))
        {
            // Only records after this name and before the next name qualify: a record is rejected
            // as soon as any other name lies between it and this name. The check scans every name
            // for every record.
            List<OrzxRecord> objectRecords = records.Where(r => r.Offset > nameRecord.Offset && !nameRecords.Any(n => n.Offset > nameRecord.Offset && n.Offset < r.Offset)).ToList();
            OrzxRecord? lastPoint = objectRecords.LastOrDefault(r => r.Key == SettingsKeys.LastPointXY && r.Type == OrzxValueType.DoublePoint);
            // A missing radius becomes 0, so it fails the 0.001 threshold below just like a
            // degenerate radius does.
            double radius = objectRecords.LastOrDefault(r => r.Key == SettingsKeys.RadiusValue && r.Type == OrzxValueType.Double)?.DoubleValue ?? 0;
            if (lastPoint == null || radius <= 0.001)
            {
                int nextNameOffset = nameRecords.FirstOrDefault(r => r.Offset > nameRecord.Offset)?.Offset ?? _data.Length;
                if (TryCreateEllipseBodyFromPointLists(nameRecord.Offset, nextNameOffset, out Body body) || TryCreateEllipseBodyFromNearbyPointLists(nameRecord.Offset, out body))
                {
                    body.Name = nameRecord.StringValue;
                    // Reverse().Take(64) passes the preceding records nearest-first, so the search
                    // never looks more than 64 records back.
                    body.PenNumber = GetPenNumber(records.Where(r => r.Offset < nameRecord.Offset).Reverse().Take(64));
                    yield return body;
                }
                continue;
            }

            // Equal semi-axes make the ellipse a circle, and its position comes from the X and Y
            // of the last point record, with Z fixed at 0.
            Ellipse ellipse = Ellipse.Create(radius, radius);
            Body circleBody = _BodyDefaults.CreateBody(ellipse);
            circleBody.Name = nameRecord.StringValue;
            circleBody.PenNumber = GetPenNumber(records.Where(r => r.Offset < nameRecord.Offset).Reverse().Take(64));
            circleBody.Position = new Pnt(lastPoint.PointValue.X, lastPoint.PointValue.Y, 0);
            yield return circleBody;
        }
    }
    /// <summary>
    /// Image bodies need a path string. A name with no non-blank image path inside its record
    /// window yields nothing.
    /// </summary>
    private IEnumerable<Body> ExtractImageBodies(List<OrzxRecord> records, List<OrzxRecord> nameRecords)
    {
        foreach (OrzxRecord nameRecord in nameRecords.Where(r => IsImageObjectName(r.StringValue)))
        {
            (int start, int end) = GetObjectRecordWindow(nameRecord.Offset, nameRecords);
            // When several path records exist, the one closest to the name in either direction
            // wins. For example, with the name at 500 and paths at 480 and 530, the distances are
            // 20 and 30, so 480 is chosen. Because OrderBy is stable, a tie keeps the earlier
            // record.
            string? imagePath = records
                .Where(r => r.Offset >= start && r.Offset < end)
                .ToList()
                .Where(r => r.Key == ImagePathKey && r.Type == OrzxValueType.String)
                .OrderBy(r => Math.Abs(r.Offset - nameRecord.Offset))
                .FirstOrDefault()?.StringValue;
            if (string.IsNullOrWhiteSpace(imagePath))
                continue;

            var shape = new ImageGeneratedShape
            {
                ImagePath = imagePath
            };
            Body body = _BodyDefaults.CreateBody(shape);
            body.Name = nameRecord.StringValue;
            body.PenNumber = GetPenNumber(records.Where(r => r.Offset < nameRecord.Offset).Reverse().Take(64));
            // Size comes from the last non-empty, non-zero-sized point list between the window
            // start and the name. If none matches, the default value has null Paths, which the
            // check below catches.
            var paths = ExtractPointListRecordsInRange(start, nameRecord.Offset)
                .Where(record => record.Paths.Count > 0 && !IsZeroSized(record.Paths))
                .LastOrDefault();
            if (paths.Paths != null)
            {
                var bounds = GetBounds(paths.Paths);
                double width = bounds.Right - bounds.Left;
                // Bounds are Y-up, so height is Top minus Bottom. For example, Left 10, Right 40,
                // Bottom 5 and Top 25 give 30 by 20 placed at (10, 5). Sizes at or below 0.001
                // leave the shape's own size and position untouched.
                double height = bounds.Top - bounds.Bottom;
                if (width > 0.001 && height > 0.001)
                {
                    shape.PhysicalWidth = width;
                    shape.PhysicalHeight = height;
                    body.Position = new Pnt(bounds.Left, bounds.Bottom, 0);
                }
            }

            yield return body;
        }
    }
    private IEnumerable<Body> ExtractDelayTimerBodies(List<OrzxRecord> records, List<OrzxRecord> nameRecords)
    {
        foreach (OrzxRecord nameRecord in nameRecords.Where(r => IsDelayTimerObjectName(r.StringValue)))
        {
            (int start, int _) = GetObjectRecordWindow(nameRecord.Offset, nameRecords);
            // Only the last delay record before the name counts. With no such record,
            // LastOrDefault gives 0, which sends control to the name-based parse with a default of
            // 10.
            int delayMs = records.Where(r => r.Offset >= start && r.Offset < nameRecord.Offset && r.Key == DelayMsKey && (r.Type == OrzxValueType.Int32 || r.Type == OrzxValueType.Int32B)).Select(r => r.IntValue).LastOrDefault();
            if (delayMs <= 0)
                delayMs = ParseDelayMs(nameRecord.StringValue, 10);

            var timer = DelayTimer.Create(delayMs);
            Body body = _BodyDefaults.CreateBody(timer);
            body.Name = nameRecord.StringValue;
            body.PenNumber = GetPenNumber(records.Where(r => r.Offset < nameRecord.Offset).Reverse().Take(64));
            yield return body;
        }
    }
    /// <summary>
    /// Each entry of InputStateKeys stands for one bit. A value of 2 leaves that bit out of the
    /// mask, 0 expects it low, and any other value expects it high. For example, values 1, 0 and 2
    /// for bits 0, 1 and 2 give mask 0b011 and expected value 0b001.
    /// </summary>
    private IEnumerable<Body> ExtractInputPortBodies(List<OrzxRecord> records, List<OrzxRecord> nameRecords)
    {
        foreach (OrzxRecord nameRecord in nameRecords.Where(r => IsInputPortObjectName(r.StringValue)))
        {
            (int start, int end) = GetObjectRecordWindow(nameRecord.Offset, nameRecords);
            List<OrzxRecord> objectRecords = records.Where(r => r.Offset >= start && r.Offset < end).ToList();

            var shape = InputPort.Create();
            ushort mask = 0;
            ushort wanted = 0;
            bool hasPointStates = false;
            for (int bit = 0; bit < InputStateKeys.Length; bit++)
            {
                OrzxRecord? record = objectRecords.FirstOrDefault(r => r.Key == InputStateKeys[bit] && (r.Type == OrzxValueType.Int32 || r.Type == OrzxValueType.Int32B));
                if (record == null)
                    continue;

                hasPointStates = true;
                if (record.IntValue != 2)
                {
                    mask |= (ushort)(1 << bit);
                    if (record.IntValue != 0)
                        wanted |= (ushort)(1 << bit);
                }
            }
            // If no state record is present at all, Mask and ExpectedValue keep whatever
            // InputPort.Create set.
            if (hasPointStates)
            {
                shape.Mask = mask;
                shape.ExpectedValue = wanted;
            }

            string? message = objectRecords.FirstOrDefault(r => r.Key == InputMessageKey && r.Type == OrzxValueType.String)?.StringValue;
            if (message != null)
                shape.Message = message;

            OrzxRecord? messageEnabled = objectRecords.FirstOrDefault(r => r.Key == InputMessageEnabledKey && (r.Type == OrzxValueType.Int32 || r.Type == OrzxValueType.Int32B));
            if (messageEnabled != null)
                shape.MessageEnabled = messageEnabled.IntValue != 0;

            Body body = _BodyDefaults.CreateBody(shape);
            body.Name = nameRecord.StringValue;
            body.PenNumber = GetPenNumber(records.Where(r => r.Offset < nameRecord.Offset).Reverse().Take(64));
            yield return body;
        }
    }
    private IEnumerable<Body> ExtractOutputPortBodies(List<OrzxRecord> records, List<OrzxRecord> nameRecords)
    {
        foreach (OrzxRecord nameRecord in nameRecords.Where(r => IsOutputPortObjectName(r.StringValue)))
        {
            // This window runs from the name itself up to the next name. It does not use
            // GetObjectRecordWindow.
            int end = nameRecords.FirstOrDefault(r => r.Offset > nameRecord.Offset)?.Offset ?? _data.Length;
            List<OrzxRecord> objectRecords = records.Where(r => r.Offset >= nameRecord.Offset && r.Offset < end).ToList();

            var shape = OutputPort.Create();
            OrzxRecord? portIndex = objectRecords.FirstOrDefault(r => r.Key == OutputPortIndexKey && (r.Type == OrzxValueType.Int32 || r.Type == OrzxValueType.Int32B));
            if (portIndex != null)
            {
                int index = portIndex.IntValue;
                // An index outside 0 to 15 leaves the mask at its default. Index 3, for example,
                // gives mask 0x0008.
                if (index is >= 0 and < 16)
                    shape.Mask = (ushort)(1 << portIndex.IntValue);
            }

            OrzxRecord? level = objectRecords.FirstOrDefault(r => r.Key == OutputLevelKey && (r.Type == OrzxValueType.Int32 || r.Type == OrzxValueType.Int32B));
            if (level != null)
                shape.OutputHigh = level.IntValue != 0;

            Body body = _BodyDefaults.CreateBody(shape);
            body.Name = nameRecord.StringValue;
            body.PenNumber = GetPenNumber(records.Where(r => r.Offset < nameRecord.Offset).Reverse().Take(64));
            yield return body;
        }
    }
    /// <summary>
    /// For each fill name, only the name immediately before it can be a source, and only if that
    /// name is a circle, rectangle, polygon or curve. That source is recorded when a usable point
    /// list lies between the name before the source (or offset 0) and the fill. The HashSet merges
    /// sources shared by several fills.
    /// </summary>
    private HashSet<int> FindFillSourceNameOffsets(List<OrzxRecord> nameRecords)
    {
        var offsets = new HashSet<int>();
        foreach (OrzxRecord fillName in nameRecords.Where(r => IsFillObjectName(r.StringValue)))
        {
            OrzxRecord? sourceName = nameRecords.LastOrDefault(r => r.Offset < fillName.Offset);
            if (sourceName == null)
                continue;

            if (!IsCircleObjectName(sourceName.StringValue) &&
                !IsRectangleObjectName(sourceName.StringValue) &&
                !IsPolygonObjectName(sourceName.StringValue) &&
                !IsCurveObjectName(sourceName.StringValue))
                continue;

            int start = nameRecords.LastOrDefault(r => r.Offset < sourceName.Offset)?.Offset ?? 0;
            bool hasBakedSourceBeforeFill = ExtractPointListRecordsInRange(start, fillName.Offset)
                .Any(record => record.Paths.Count > 0 && !IsZeroSized(record.Paths));
            if (hasBakedSourceBeforeFill)
                offsets.Add(sourceName.Offset);
        }

        return offsets;
    }
    private IEnumerable<Body> ExtractFillBodies(List<OrzxRecord> records, List<OrzxRecord> nameRecords, HashSet<int> fillSourceNameOffsets)
    {
        foreach (OrzxRecord fillName in nameRecords.Where(r => IsFillObjectName(r.StringValue)))
        {
            // This takes the nearest earlier name that is in the source set, which may lie further
            // back than the name directly before the fill.
            OrzxRecord? sourceName = nameRecords.LastOrDefault(r => r.Offset < fillName.Offset && fillSourceNameOffsets.Contains(r.Offset));
            if (sourceName == null)
                continue;

            int start = nameRecords.LastOrDefault(r => r.Offset < sourceName.Offset)?.Offset ?? 0;
            // The last usable point list that lies before the source name is preferred.
            List<Boolean2DTool.CurvePath>? paths = ExtractPointListRecordsInRange(start, fillName.Offset)
                .Where(record => record.Offset < sourceName.Offset && record.Paths.Count > 0 && !IsZeroSized(record.Paths))
                .Select(record => record.Paths)
                .LastOrDefault();
            // As a fallback, the first usable point list between the source name and the fill is
            // used.
            paths ??= ExtractPointListRecordsInRange(sourceName.Offset, fillName.Offset)
                .Where(record => record.Paths.Count > 0 && !IsZeroSized(record.Paths))
                .Select(record => record.Paths)
                .FirstOrDefault();
            if (paths == null)
                continue;

            Body body;
            if (IsCircleObjectName(sourceName.StringValue))
            {
                // Circle sources are rebuilt as ellipses from the paths, and a failed rebuild
                // drops the fill. All other sources keep the geometry as serialized baked paths.
                if (!TryCreateEllipseBodyFromPaths(paths, out body))
                    continue;
            }
            else
            {
                var path = new PathCurve
                {
                    BakedCurvePaths = Boolean2DTool.SerializePaths(paths)
                };
                body = _BodyDefaults.CreateBody(path);
            }
            body.Name = fillName.StringValue;
            body.PenNumber = GetPenNumber(records.Where(r => r.Offset < fillName.Offset).Reverse().Take(64));

            // Fill settings are read only from the fill name up to the next name, or to the end of
            // the data.
            int end = nameRecords.FirstOrDefault(r => r.Offset > fillName.Offset)?.Offset ?? _data.Length;
            List<OrzxRecord> fillRecords = records.Where(r => r.Offset >= fillName.Offset && r.Offset < end).ToList();
            if (body.Shape is IEngravable engravable)
            {
                var config = engravable.Engraving;
                // Fill is on unless the record says 0, and the outline is switched off. The angle
                // defaults to 0 and the spacing to 0.1 when their records are missing.
                config.IsFillEnabled = GetIntRecord(fillRecords, FillSlotEnabledKey, 1) != 0;
                config.IsOutlineEnabled = false;
                config.Style = HatchStyle.ParallelNoConnect;
                config.StartAngle = GetIntRecord(fillRecords, FillAngleKey, 0);
                config.HatchSpacing = fillRecords.FirstOrDefault(r => r.Key == FillSpacingKey && r.Type == OrzxValueType.Double)?.DoubleValue ?? 0.1;
            }

            yield return body;
        }
    }
}
