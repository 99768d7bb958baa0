/*
 * Converts HP-GL plotter text into preview geometry. TryRead loads a size-capped byte buffer,
 * decodes it one character per byte and runs a fresh reader over it, turning any non-cancellation
 * exception into an error message. _Parse splits the text into two-letter commands, handles
 * labels, escape sequences and PE encoded polylines itself, and hands the rest to _ProcessCommand.
 * All commands share one mutable pen state (position in plotter units, pen up or down, absolute or
 * relative mode, polygon mode and the IP/SC scaling pair), so command order matters. Drawn shapes
 * end in _StoreLine or in the circle and ellipse lists, where plotter units become millimetres.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using TELVIBEX.Occt;

namespace TELVIBEX.Exchange.Plt
{
    internal sealed class PltGeometryReader
    {
        /// <summary>
        /// 256 MiB; TryRead never reads more than this, even if a caller passes a larger
        /// maximumBytes.
        /// </summary>
        internal const long MaximumSourceBytes = 256L * 1024L * 1024L;
        /// <summary>
        /// Cap on stored line segments; _StoreLine throws once it is reached, and TryRead reports
        /// that as an invalid format.
        /// </summary>
        private const int MaximumOutputSegments = 3_000_000;
        private const double MillimetresPerPlotterUnit = 0.025; // 40 PU = 1 mm.

        /// <summary>
        /// Matches signed integers, decimals such as '.5' or '3.' and exponent forms; commas,
        /// spaces and any other separators between them are skipped.
        /// </summary>
        private static readonly Regex _NumberPattern = new(
            @"[-+]?(?:\d+(?:\.\d*)?|\.\d+)(?:[Ee][-+]?\d+)?",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private readonly SketchPreviewGeometry _Geometry = new();
        /// <summary>
        /// Current pen position in plotter units, after any user scaling has been applied.
        /// </summary>
        private Pnt2d _CurrentPlotter;
        private bool _PenDown;
        /// <summary>
        /// Coordinate mode that PU and PD use; only PA and PR change it.
        /// </summary>
        private bool _Absolute = true;
        private bool _PolygonMode;
        /// <summary>
        /// True once the current polygon subpath has stored at least one segment, so an empty
        /// subpath is never closed.
        /// </summary>
        private bool _PolygonSubpathHasSegments;
        private Pnt2d _PolygonSubpathStart;
        private char _LabelTerminator = '\x03';
        /// <summary>
        /// The plotter-unit points that the SC user window is mapped onto.
        /// </summary>
        private Pnt2d _ScalingP1;
        private Pnt2d _ScalingP2 = new(10_160.0, 7_840.0);
        /// <summary>
        /// User window set by SC; it is used only while this flag is true, and _SetUserScaling sets
        /// it only for non-empty ranges.
        /// </summary>
        private bool _UserScalingEnabled;
        private double _UserXMin;
        private double _UserXMax = 1.0;
        private double _UserYMin;
        private double _UserYMax = 1.0;

        public static bool TryRead(
            Stream stream,
            out SketchPreviewGeometry geometry,
            out string error,
            long maximumBytes = MaximumSourceBytes,
            CancellationToken cancellationToken = default)
        {
            geometry = null;
            error = null;
            if (stream == null || !stream.CanRead)
            {
                error = "PLT stream is not readable.";
                return false;
            }
            try
            {
                // The read limit is the smaller of the caller's value and the class cap; a false
                // result covers both empty and oversized input.
                if (!BoundedImportBuffer.TryRead(
                        stream,
                        Math.Min(maximumBytes, MaximumSourceBytes),
                        out var bytes,
                        cancellationToken))
                {
                    error = "PLT data is empty or exceeds the supported size limit.";
                    return false;
                }
                // Latin-1 maps each byte to the char of the same value, so PE decoding can recover
                // raw byte values 128-255 with & 0xff.
                var source = System.Text.Encoding.Latin1.GetString(bytes);
                // A new reader per call, so pen and scaling state from one stream never carries
                // over to another.
                var reader = new PltGeometryReader();
                reader._Parse(source);
                if (reader._Geometry.IsEmpty)
                {
                    error = "PLT data does not contain supported HP-GL drawing commands.";
                    return false;
                }
                geometry = reader._Geometry;
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation reaches the caller as an exception instead of becoming an error
                // string.
                throw;
            }
            catch (Exception exception)
            {
                // This also covers InvalidDataException from overflowing PE numbers or too many
                // segments.
                error = "PLT data has an invalid format: " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Scans left to right: ESC sequences are skipped, two consecutive ASCII letters start a
        /// command, and any other character is dropped one at a time. Parameters run until ';' or
        /// the next letter pair, so 'PD10,10PU' needs no separator, and an exponent such as '1E5'
        /// stays intact because its 'E' is followed by a digit.
        /// </summary>
        private void _Parse(string source)
        {
            var index = 0;
            while (index < source.Length)
            {
                if (source[index] == '\x1b')
                {
                    index = _SkipEscapeSequence(source, index + 1);
                    continue;
                }
                if (index + 1 >= source.Length || !char.IsAsciiLetter(source[index]) || !char.IsAsciiLetter(source[index + 1]))
                {
                    index++;
                    continue;
                }
                // Commands are case-insensitive: 'pd' and 'PD' both become 'PD'.
                var command = source.Substring(index, 2).ToUpperInvariant();
                index += 2;
                if (command == "LB")
                {
                    // Label text is not drawn; everything up to and including the terminator is
                    // skipped, or the rest of the input if no terminator follows.
                    var terminator = source.IndexOf(_LabelTerminator, index);
                    index = terminator >= 0 ? terminator + 1 : source.Length;
                    continue;
                }
                if (command == "PE")
                {
                    // PE data can contain letters, so it cannot use the generic parameter scan and
                    // instead runs to the next ';'.
                    var semicolon = source.IndexOf(';', index);
                    var end = semicolon >= 0 ? semicolon : source.Length;
                    _ProcessEncodedPolyline(source[index..end]);
                    index = semicolon >= 0 ? semicolon + 1 : source.Length;
                    continue;
                }
                var parameterStart = index;
                while (index < source.Length)
                {
                    if (index + 1 < source.Length && char.IsAsciiLetter(source[index]) && char.IsAsciiLetter(source[index + 1]))
                        break;
                    if (source[index] == ';')
                        break;
                    index++;
                }
                var parameters = source[parameterStart..index];
                _ProcessCommand(command, parameters);
                if (index < source.Length && source[index] == ';')
                    index++;
            }
        }

        /// <summary>
        /// Returns the index just after the first ASCII letter following ESC, or the end of the
        /// input; the content of the sequence is ignored.
        /// </summary>
        private static int _SkipEscapeSequence(string source, int index)
        {
            while (index < source.Length)
            {
                var ch = source[index++];
                if (char.IsAsciiLetter(ch))
                    break;
            }
            return index;
        }

        /// <summary>
        /// Every command's parameters are parsed as numbers; commands with no case here are
        /// consumed and have no effect.
        /// </summary>
        private void _ProcessCommand(string command, string parameters)
        {
            var values = _ParseNumbers(parameters);
            switch (command)
            {
                case "IN":
                    _ResetDefaults();
                    break;
                // DF clears pen, mode, scaling and polygon state but, unlike IN, keeps the current
                // position, the IP points and the label terminator.
                case "DF":
                    _Absolute = true;
                    _PenDown = false;
                    _UserScalingEnabled = false;
                    _PolygonMode = false;
                    _PolygonSubpathHasSegments = false;
                    break;
                case "PA":
                    _Absolute = true;
                    _MoveThrough(values, absolute: true);
                    break;
                case "PR":
                    _Absolute = false;
                    _MoveThrough(values, absolute: false);
                    break;
                // PU and PD switch the pen first and then move in the last mode set by PA or PR;
                // with no coordinates they only change the pen.
                case "PU":
                    _PenDown = false;
                    _MoveThrough(values, _Absolute);
                    break;
                case "PD":
                    _PenDown = true;
                    _MoveThrough(values, _Absolute);
                    break;
                case "PM":
                    _ProcessPolygonMode(values);
                    break;
                // Outside polygon mode FP and EP match no case and do nothing.
                case "FP" when _PolygonMode:
                case "EP" when _PolygonMode:
                    _EndPolygonMode();
                    break;
                case "IP":
                    _SetInputPoints(values);
                    break;
                case "SC":
                    _SetUserScaling(values);
                    break;
                case "AA":
                    _AddArc(values, false);
                    break;
                case "AR":
                    _AddArc(values, true);
                    break;
                case "CI":
                    _AddCircle(values);
                    break;
                case "EA":
                // The edge and fill forms produce the same outline.
                case "RA":
                    _AddRectangle(values, false);
                    break;
                case "ER":
                case "RR":
                    _AddRectangle(values, true);
                    break;
                case "BZ":
                    _AddBeziers(values, false);
                    break;
                case "BR":
                    _AddBeziers(values, true);
                    break;
                case "AT":
                    _AddThreePointArc(values, false);
                    break;
                case "RT":
                    _AddThreePointArc(values, true);
                    break;
                case "EW":
                // Both commands produce the same wedge outline.
                case "WG":
                    _AddWedge(values);
                    break;
                case "DT":
                    // The first character that is neither a comma nor whitespace becomes the
                    // terminator; FirstOrDefault yields '\0' when there is none, which restores
                    // the default.
                    _LabelTerminator = parameters.FirstOrDefault(c => c != ',' && !char.IsWhiteSpace(c));
                    if (_LabelTerminator == '\0')
                        _LabelTerminator = '\x03';
                    break;
            }
        }

        /// <summary>
        /// Decodes PE data as flag characters and x,y pairs. '7' switches to base 32, '&lt;' makes
        /// the next pair a pen-up move, '=' makes it absolute, ':' is followed by a value that is
        /// read and discarded, and '&gt;' sets the number of fractional bits. Each flag applies
        /// only to the next pair; after that, pairs are relative and drawn.
        /// </summary>
        private void _ProcessEncodedPolyline(string source)
        {
            int index = 0;
            int numberBase = 64;
            int precision = 0;
            bool absolute = false;
            bool moveOnly = false;
            while (index < source.Length)
            {
                _SkipPeIgnored(source, ref index);
                if (index >= source.Length)
                    break;
                // Flags are compared after masking to seven bits.
                char code = (char)(source[index] & 0x7f);
                if (code == '7')
                {
                    numberBase = 32;
                    index++;
                    continue;
                }
                if (code == '<')
                {
                    moveOnly = true;
                    index++;
                    continue;
                }
                if (code == '=')
                {
                    absolute = true;
                    index++;
                    continue;
                }
                if (code == ':' || code == '>')
                {
                    index++;
                    if (!_TryReadPeInteger(source, ref index, numberBase, out long precisionDelta))
                        break;
                    if (code == '>')
                        precision = Math.Clamp((int)precisionDelta, 0, 30);
                    continue;
                }
                var startIndex = index;
                if (!_TryReadPeInteger(source, ref index, numberBase, out long x) ||
                    !_TryReadPeInteger(source, ref index, numberBase, out long y))
                {
                    // On an incomplete or invalid pair, the rest of the PE data is abandoned
                    // without moving.
                    index = startIndex;
                    break;
                }
                // Example: with precision 2 the scale is 4, so a decoded x of 10 becomes 2.5 units
                // before any SC mapping.
                double scale = 1L << precision;
                var scaled = new Pnt2d(x / scale, y / scale);
                var target = absolute
                    ? _MapAbsolute(scaled.X, scaled.Y)
                    : _CurrentPlotter.Translated(_MapRelative(scaled.X, scaled.Y));
                if (!moveOnly)
                {
                    _AddLine(_CurrentPlotter, target);
                }
                else if (_PolygonMode)
                {
                    _ClosePolygonSubpath();
                    _PolygonSubpathStart = target;
                }
                _CurrentPlotter = target;
                // PE leaves the pen up after a move and down after a drawn pair, and later
                // commands such as PA inherit that state.
                _PenDown = !moveOnly;
                absolute = false;
                moveOnly = false;
            }
        }

        /// <summary>
        /// Reads one variable-length number, least significant digit first. In base 64, bytes
        /// 63-126 are continuation digits 0-63 and 191-254 are final digits 0-63; in base 32 the
        /// byte is masked to seven bits, and 63-94 continue while 95-126 end, each giving 0-31. The
        /// low bit of the total is the sign: 10 decodes to 5 and 11 to -5. Example in base 64: 'A'
        /// (digit 2) then byte 192 (final digit 1) gives 2 + 1*64 = 66, so 33.
        /// </summary>
        private static bool _TryReadPeInteger(string source, ref int index, int numberBase, out long value)
        {
            value = 0;
            long result = 0;
            long weight = 1;
            while (index < source.Length)
            {
                int code = source[index++] & 0xff;
                if (_IsPeIgnored(code))
                    continue;
                int digit;
                bool terminal;
                if (numberBase == 64)
                {
                    if (code is >= 63 and <= 126)
                    {
                        digit = code - 63;
                        terminal = false;
                    }
                    else if (code is >= 191 and <= 254)
                    {
                        digit = code - 191;
                        terminal = true;
                    }
                    else
                    {
                        // Steps back so the caller's index rests on the rejected character; an
                        // unterminated number instead returns false at the end of the input.
                        index--;
                        return false;
                    }
                }
                else
                {
                    code &= 0x7f;
                    if (code is >= 63 and <= 94)
                    {
                        digit = code - 63;
                        terminal = false;
                    }
                    else if (code is >= 95 and <= 126)
                    {
                        digit = code - 95;
                        terminal = true;
                    }
                    else
                    {
                        index--;
                        return false;
                    }
                }
                if (digit != 0)
                {
                    // Overflow throws instead of wrapping, and TryRead reports the exception as
                    // invalid data.
                    if (weight > (long.MaxValue - result) / digit)
                        throw new InvalidDataException("PE encoded coordinate is too large.");
                    result += digit * weight;
                }
                if (terminal)
                {
                    value = (result & 1) == 0 ? result / 2 : -(result - 1) / 2;
                    return true;
                }
                if (weight > long.MaxValue / numberBase)
                    throw new InvalidDataException("PE encoded coordinate is too large.");
                weight *= numberBase;
            }
            return false;
        }

        private static void _SkipPeIgnored(string source, ref int index)
        {
            while (index < source.Length && _IsPeIgnored(source[index] & 0xff))
                index++;
        }

        /// <summary>
        /// Control characters, space, DEL and bytes 128-160 and 255 are skipped, both between
        /// numbers and inside them.
        /// </summary>
        private static bool _IsPeIgnored(int code)
            => code is <= 32 or 127 or >= 128 and <= 160 or 255;

        /// <summary>
        /// IN restores the field initialiser values except the SC window, which is unused while
        /// scaling is off, and starts the polygon subpath at the origin.
        /// </summary>
        private void _ResetDefaults()
        {
            _CurrentPlotter = new Pnt2d(0, 0);
            _PenDown = false;
            _Absolute = true;
            _LabelTerminator = '\x03';
            _ScalingP1 = new Pnt2d(0, 0);
            _ScalingP2 = new Pnt2d(10_160.0, 7_840.0);
            _UserScalingEnabled = false;
            _PolygonMode = false;
            _PolygonSubpathHasSegments = false;
            _PolygonSubpathStart = _CurrentPlotter;
        }

        /// <summary>
        /// PM with no parameter counts as PM0. PM0 opens polygon mode at the current point; PM1,
        /// only while in polygon mode, closes the subpath and starts a new one there; PM2 closes
        /// and leaves. Other values are ignored.
        /// </summary>
        private void _ProcessPolygonMode(IReadOnlyList<double> values)
        {
            switch (values.Count == 0 ? 0 : (int)Math.Round(values[0]))
            {
                case 0:
                    _PolygonMode = true;
                    _PolygonSubpathStart = _CurrentPlotter;
                    _PolygonSubpathHasSegments = false;
                    break;
                case 1 when _PolygonMode:
                    _ClosePolygonSubpath();
                    _PolygonSubpathStart = _CurrentPlotter;
                    break;
                case 2:
                    _EndPolygonMode();
                    break;
            }
        }

        private void _EndPolygonMode()
        {
            if (!_PolygonMode)
                return;
            _ClosePolygonSubpath();
            _PolygonMode = false;
        }

        /// <summary>
        /// Adds the closing edge back to the subpath start only if the subpath stored a segment and
        /// the pen is not already there. Lines drawn in polygon mode are stored immediately like
        /// any others; the mode only adds these closing edges.
        /// </summary>
        private void _ClosePolygonSubpath()
        {
            if (!_PolygonSubpathHasSegments)
                return;
            if (_CurrentPlotter.Distance(_PolygonSubpathStart) >= 1e-9)
                _StoreLine(_CurrentPlotter, _PolygonSubpathStart);
            _PolygonSubpathHasSegments = false;
        }

        /// <summary>
        /// Walks the values as x,y pairs and ignores an odd trailing value. A pen-down step draws a
        /// line; a pen-up step in polygon mode closes the current subpath and starts a new one at
        /// the target.
        /// </summary>
        private void _MoveThrough(IReadOnlyList<double> values, bool absolute)
        {
            for (int index = 0; index + 1 < values.Count; index += 2)
            {
                var target = absolute
                    ? _MapAbsolute(values[index], values[index + 1])
                    : _CurrentPlotter.Translated(_MapRelative(values[index], values[index + 1]));
                if (_PenDown)
                {
                    _AddLine(_CurrentPlotter, target);
                }
                else if (_PolygonMode)
                {
                    _ClosePolygonSubpath();
                    _PolygonSubpathStart = target;
                }
                _CurrentPlotter = target;
            }
        }

        private void _SetInputPoints(IReadOnlyList<double> values)
        {
            if (values.Count >= 4)
            {
                _ScalingP1 = new Pnt2d(values[0], values[1]);
                _ScalingP2 = new Pnt2d(values[2], values[3]);
            }
        }

        private void _SetUserScaling(IReadOnlyList<double> values)
        {
            // Needs four values with non-zero x and y ranges, otherwise scaling is switched off;
            // any further values are ignored.
            if (values.Count < 4 || Math.Abs(values[1] - values[0]) < 1e-12 || Math.Abs(values[3] - values[2]) < 1e-12)
            {
                _UserScalingEnabled = false;
                return;
            }
            _UserXMin = values[0];
            _UserXMax = values[1];
            _UserYMin = values[2];
            _UserYMax = values[3];
            _UserScalingEnabled = true;
        }

        private Pnt2d _MapAbsolute(double x, double y)
        {
            if (!_UserScalingEnabled)
                return new Pnt2d(x, y);
            // Linear map of the user window onto P1-P2. Example: with P1 (0,0), P2 (10160,7840)
            // and SC 0,100,0,100, the user point (50,50) maps to (5080,3920).
            var mappedX = _ScalingP1.X + (x - _UserXMin) * (_ScalingP2.X - _ScalingP1.X) / (_UserXMax - _UserXMin);
            var mappedY = _ScalingP1.Y + (y - _UserYMin) * (_ScalingP2.Y - _ScalingP1.Y) / (_UserYMax - _UserYMin);
            return new Pnt2d(mappedX, mappedY);
        }

        private Vec2d _MapRelative(double x, double y)
        {
            if (!_UserScalingEnabled)
                return new Vec2d(x, y);
            // Relative offsets are scaled but not shifted: in the same setup, a step of 10 user
            // units in x becomes 1016 plotter units.
            return new Vec2d(
                x * (_ScalingP2.X - _ScalingP1.X) / (_UserXMax - _UserXMin),
                y * (_ScalingP2.Y - _ScalingP1.Y) / (_UserYMax - _UserYMin));
        }

        /// <summary>
        /// The arc is centred at the given point (absolute, or relative to the pen for AR) and
        /// starts at the current position, so the radius is their distance. Positive degrees
        /// increase the angle (counter-clockwise with y up). The pen moves to the arc end even when
        /// up, while a zero sweep or radius leaves it in place; values after the third are ignored.
        /// </summary>
        private void _AddArc(IReadOnlyList<double> values, bool relativeCenter)
        {
            if (values.Count < 3)
                return;
            var center = relativeCenter
                ? _CurrentPlotter.Translated(_MapRelative(values[0], values[1]))
                : _MapAbsolute(values[0], values[1]);
            var sweep = values[2] * Math.PI / 180.0;
            if (!double.IsFinite(sweep) || Math.Abs(sweep) < 1e-12)
                return;
            var radius = _CurrentPlotter.Distance(center);
            if (radius < 1e-9)
                return;
            var steps = _ArcSteps(radius, sweep);
            var startAngle = Math.Atan2(_CurrentPlotter.Y - center.Y, _CurrentPlotter.X - center.X);
            var previous = _CurrentPlotter;
            for (int index = 1; index <= steps; index++)
            {
                var angle = startAngle + sweep * index / steps;
                var point = new Pnt2d(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle));
                if (_PenDown)
                    _AddLine(previous, point);
                previous = point;
            }
            _CurrentPlotter = previous;
        }

        /// <summary>
        /// The circle is centred on the pen; it does not move the pen and does not depend on pen
        /// state. The radius is scaled separately along x and y, so unequal SC scales give an
        /// axis-aligned ellipse instead of a circle. Both are stored in millimetres without being
        /// flattened into lines.
        /// </summary>
        private void _AddCircle(IReadOnlyList<double> values)
        {
            if (values.Count < 1 || !double.IsFinite(values[0]) || Math.Abs(values[0]) < 1e-12)
                return;
            var rx = Math.Abs(_MapRelative(values[0], 0).X) * MillimetresPerPlotterUnit;
            var ry = Math.Abs(_MapRelative(0, values[0]).Y) * MillimetresPerPlotterUnit;
            var center = _ToMillimetres(_CurrentPlotter);
            if (Math.Abs(rx - ry) <= Math.Max(rx, ry) * 1e-8)
                _Geometry.Circles.Add((center, (rx + ry) * 0.5));
            else
                _Geometry.Ellipses.Add((center, rx, ry, 0));
        }

        /// <summary>
        /// Draws the axis-aligned rectangle spanned by the pen and the given corner regardless of
        /// pen state, and leaves the pen where it was; zero-length sides are dropped by _StoreLine.
        /// </summary>
        private void _AddRectangle(IReadOnlyList<double> values, bool relative)
        {
            if (values.Count < 2)
                return;
            var second = relative
                ? _CurrentPlotter.Translated(_MapRelative(values[0], values[1]))
                : _MapAbsolute(values[0], values[1]);
            var first = _CurrentPlotter;
            var corner2 = new Pnt2d(second.X, first.Y);
            var corner3 = second;
            var corner4 = new Pnt2d(first.X, second.Y);
            _AddLine(first, corner2);
            _AddLine(corner2, corner3);
            _AddLine(corner3, corner4);
            _AddLine(corner4, first);
        }

        /// <summary>
        /// Each group of six values is one cubic: two control points and an end point, all relative
        /// to that curve's start for BR. The pen moves to each end point even when up, and a
        /// trailing partial group is ignored.
        /// </summary>
        private void _AddBeziers(IReadOnlyList<double> values, bool relative)
        {
            for (int index = 0; index + 5 < values.Count; index += 6)
            {
                var start = _CurrentPlotter;
                Pnt2d control1;
                Pnt2d control2;
                Pnt2d end;
                if (relative)
                {
                    control1 = start.Translated(_MapRelative(values[index], values[index + 1]));
                    control2 = start.Translated(_MapRelative(values[index + 2], values[index + 3]));
                    end = start.Translated(_MapRelative(values[index + 4], values[index + 5]));
                }
                else
                {
                    control1 = _MapAbsolute(values[index], values[index + 1]);
                    control2 = _MapAbsolute(values[index + 2], values[index + 3]);
                    end = _MapAbsolute(values[index + 4], values[index + 5]);
                }
                if (_PenDown)
                    _FlattenCubic(start, control1, control2, end);
                _CurrentPlotter = end;
            }
        }

        private void _AddThreePointArc(IReadOnlyList<double> values, bool relative)
        {
            if (values.Count < 4)
                return;
            var start = _CurrentPlotter;
            var intermediate = relative
                ? start.Translated(_MapRelative(values[0], values[1]))
                : _MapAbsolute(values[0], values[1]);
            var end = relative
                ? start.Translated(_MapRelative(values[2], values[3]))
                : _MapAbsolute(values[2], values[3]);

            if (_TryCircleThrough(start, intermediate, end, out var center, out var radius))
            {
                var startAngle = Math.Atan2(start.Y - center.Y, start.X - center.X);
                var middleAngle = Math.Atan2(intermediate.Y - center.Y, intermediate.X - center.X);
                var endAngle = Math.Atan2(end.Y - center.Y, end.X - center.X);
                var forwardSweep = _NormalizePositive(endAngle - startAngle);
                var middleForwardSweep = _NormalizePositive(middleAngle - startAngle);
                // Picks the direction that passes the intermediate point. Example: start at 0 and
                // end at 90 degrees; a middle at 45 degrees lies inside the 90-degree
                // counter-clockwise sweep, so the sweep is +90, while a middle at 180 degrees does
                // not, so the sweep is 90 - 360 = -270 degrees.
                var sweep = middleForwardSweep <= forwardSweep + 1e-9 ? forwardSweep : forwardSweep - 2.0 * Math.PI;
                var steps = _ArcSteps(radius, sweep);
                var previous = start;
                for (int index = 1; index <= steps; index++)
                {
                    var angle = startAngle + sweep * index / steps;
                    var current = new Pnt2d(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle));
                    if (_PenDown)
                        _AddLine(previous, current);
                    previous = current;
                }
            }
            else if (_PenDown)
            {
                // Collinear or coincident points give no circle, so the path is drawn as two
                // straight lines.
                _AddLine(start, intermediate);
                _AddLine(intermediate, end);
            }
            // The pen lands exactly on the given end point rather than on the last computed arc
            // point.
            _CurrentPlotter = end;
        }

        /// <summary>
        /// Draws a closed pie outline centred on the pen regardless of pen state, without moving
        /// the pen. The radius uses only the x scaling; start angle and sweep are in degrees.
        /// </summary>
        private void _AddWedge(IReadOnlyList<double> values)
        {
            if (values.Count < 3)
                return;
            var radius = Math.Abs(_MapRelative(values[0], 0).X);
            var startAngle = values[1] * Math.PI / 180.0;
            var sweep = values[2] * Math.PI / 180.0;
            if (radius < 1e-9 || Math.Abs(sweep) < 1e-12)
                return;
            var center = _CurrentPlotter;
            var edgePoint = new Pnt2d(center.X + radius * Math.Cos(startAngle), center.Y + radius * Math.Sin(startAngle));
            _AddLine(center, edgePoint);
            var previous = edgePoint;
            var steps = _ArcSteps(radius, sweep);
            for (int index = 1; index <= steps; index++)
            {
                var angle = startAngle + sweep * index / steps;
                var point = new Pnt2d(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle));
                _AddLine(previous, point);
                previous = point;
            }
            _AddLine(previous, center);
        }

        /// <summary>
        /// Samples the cubic at evenly spaced t in Bernstein form. The step count is the
        /// control-polygon length in millimetres divided by 0.1, clamped to 8-512: a 400-unit
        /// polygon is 10 mm and gives 100 steps.
        /// </summary>
        private void _FlattenCubic(Pnt2d p0, Pnt2d p1, Pnt2d p2, Pnt2d p3)
        {
            var controlLengthMm = (p0.Distance(p1) + p1.Distance(p2) + p2.Distance(p3)) * MillimetresPerPlotterUnit;
            const double MaximumDeviationMm = 0.1;
            int steps = Math.Clamp((int)Math.Ceiling(controlLengthMm / MaximumDeviationMm), 8, 512);
            var previous = p0;
            for (int index = 1; index <= steps; index++)
            {
                var t = (double)index / steps;
                var u = 1.0 - t;
                var point = new Pnt2d(
                    u * u * u * p0.X + 3 * u * u * t * p1.X + 3 * u * t * t * p2.X + t * t * t * p3.X,
                    u * u * u * p0.Y + 3 * u * u * t * p1.Y + 3 * u * t * t * p2.Y + t * t * t * p3.Y);
                _AddLine(previous, point);
                previous = point;
            }
        }

        /// <summary>
        /// Only a line that was actually stored marks the polygon subpath as non-empty.
        /// </summary>
        private void _AddLine(Pnt2d startPlotter, Pnt2d endPlotter)
        {
            if (_StoreLine(startPlotter, endPlotter) && _PolygonMode)
                _PolygonSubpathHasSegments = true;
        }

        private bool _StoreLine(Pnt2d startPlotter, Pnt2d endPlotter)
        {
            // This is checked before the length filter, so reaching the limit throws even for a
            // line that would have been dropped.
            if (_Geometry.Lines.Count >= MaximumOutputSegments)
                throw new InvalidDataException("PLT contains too many output segments.");
            // Non-finite lines and lines shorter than 1e-9 plotter units are skipped and reported
            // as not stored.
            if (!double.IsFinite(startPlotter.X) || !double.IsFinite(startPlotter.Y) ||
                !double.IsFinite(endPlotter.X) || !double.IsFinite(endPlotter.Y) ||
                startPlotter.Distance(endPlotter) < 1e-9)
                return false;
            _Geometry.Lines.Add((_ToMillimetres(startPlotter), _ToMillimetres(endPlotter)));
            return true;
        }

        private static Pnt2d _ToMillimetres(Pnt2d point)
            => new(point.X * MillimetresPerPlotterUnit, point.Y * MillimetresPerPlotterUnit);

        /// <summary>
        /// Arc length in millimetres divided by 0.1, clamped to 8-1440. Example: radius 400 and
        /// sweep pi/2 give 15.7 mm and 158 steps; radius 4000 and sweep pi give 314 mm, capped at
        /// 1440.
        /// </summary>
        private static int _ArcSteps(double radiusPlotter, double sweep)
        {
            var lengthMm = Math.Abs(radiusPlotter * sweep) * MillimetresPerPlotterUnit;
            const double MaximumDeviationMm = 0.1;
            return Math.Clamp((int)Math.Ceiling(lengthMm / MaximumDeviationMm), 8, 1440);
        }

        /// <summary>
        /// Circumcentre of three points. The bracketed sum is twice the triangle's signed area, so
        /// it is near zero when the points are collinear or two coincide, and the method then
        /// fails.
        /// </summary>
        private static bool _TryCircleThrough(Pnt2d a, Pnt2d b, Pnt2d c, out Pnt2d center, out double radius)
        {
            var denominator = 2.0 * (a.X * (b.Y - c.Y) +
                                     b.X * (c.Y - a.Y) +
                                     c.X * (a.Y - b.Y));
            if (Math.Abs(denominator) < 1e-12)
            {
                center = default;
                radius = 0;
                return false;
            }

            var aSquared = a.X * a.X + a.Y * a.Y;
            var bSquared = b.X * b.X + b.Y * b.Y;
            var cSquared = c.X * c.X + c.Y * c.Y;
            center = new Pnt2d(
                (aSquared * (b.Y - c.Y) + bSquared * (c.Y - a.Y) + cSquared * (a.Y - b.Y)) / denominator,
                (aSquared * (c.X - b.X) + bSquared * (a.X - c.X) + cSquared * (b.X - a.X)) / denominator);
            radius = center.Distance(a);
            return double.IsFinite(radius) && radius > 1e-9;
        }

        private static double _NormalizePositive(double angle)
        {
            // C# % keeps the sign of the dividend, so a negative remainder is shifted up into [0,
            // 2 pi).
            var result = angle % (2.0 * Math.PI);
            return result < 0 ? result + 2.0 * Math.PI : result;
        }

        /// <summary>
        /// Any value that does not parse to a finite double is dropped, so the values after it move
        /// one position earlier.
        /// </summary>
        private static List<double> _ParseNumbers(string source)
        {
            var values = new List<double>();
            foreach (Match match in _NumberPattern.Matches(source))
            {
                if (double.TryParse(
                        match.Value,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out var number) && double.IsFinite(number))
                {
                    values.Add(number);
                }
            }
            return values;
        }
    }
}
