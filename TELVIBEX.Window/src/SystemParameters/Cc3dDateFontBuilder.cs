/*
 * Builds a CC3D auto-text resource for a date slot by drawing each character the date needs with
 * the WPF "Segoe UI" outline, flattening it to straight segments and encoding every point as a
 * board vector frame. Coordinates are scaled so that the digit '0' is 1000 units tall, with y
 * flipped so the bottom of '0' sits at zero. All characters share one frame list, and each glyph
 * entry records where its strokes start in that list and its advance width.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using TELVIBEX.Laser.Protocol.CC3D;

namespace TELVIBEX.Window.SystemParameters
{
    /// <summary>使用 WPF 字体引擎，把日期所需字符展开成板卡矢量笔画。</summary>
    internal static class Cc3dDateFontBuilder
    {
        internal static CC3DAutoTextResource Build(int slot, int format, string template, string prefix, string suffix, double heightMm, double fieldMm)
        {
            if (!double.IsFinite(heightMm) || heightMm <= 0 || !double.IsFinite(fieldMm) || fieldMm <= 0) throw new ArgumentException("文字高度和幅面必须为正数。");
            // The board scale factor comes from text height over field size, e.g. 5 mm on a 100 mm
            // field gives 0.05 * 65535 / 1000 * 4096 = 13421.568, which rounds to 13422; the floor
            // is 1.
            double factor = Math.Max(1, Math.Round(heightMm / fieldMm * 65535 / 1000 * 4096, MidpointRounding.AwayFromZero));
            // The range is checked before the cast to uint so a huge ratio fails with a message
            // instead of wrapping.
            if (factor > uint.MaxValue) throw new ArgumentException("文字缩放超出板卡参数范围。");
            var header = CC3DAutoTextProtocol.DateHeader(slot, format, template, prefix, suffix, (uint)factor);
            var typeface = new Typeface("Segoe UI");
            FormattedText Shape(char c) => new FormattedText(c.ToString(), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 1000, Brushes.Black, 1);
            var reference = Shape('0').BuildGeometry(new Point()).Bounds;
            if (reference.IsEmpty || reference.Height <= 0) throw new InvalidOperationException("无法生成日期字形。");
            // With '0' rendered at em size 1000 and, say, 700 units tall, scale is about 1.4286,
            // so every glyph is normalised to a '0' height of 1000.
            double scale = 1000 / reference.Height;
            var frames = new List<byte[]>(); var glyphs = new List<CC3DAutoTextGlyph>();
            foreach (byte value in CC3DAutoTextProtocol.RequiredCharacters(format, template, prefix, suffix))
            {
                // The id is built from frames.Count before this character's frames are added, so
                // it is unique per slot and per start position.
                uint id = unchecked((12 + (uint)slot) * 10000 + (uint)frames.Count);
                var text = Shape((char)value);
                // A tolerance of 0.7 is in the em-1000 drawing units, before scaling.
                var path = text.BuildGeometry(new Point()).GetFlattenedPathGeometry(0.7, ToleranceType.Absolute);
                var matrix = path.Transform?.Value ?? Matrix.Identity;
                foreach (var figure in path.Figures)
                {
                    var points = new List<Point> { figure.StartPoint };
                    foreach (PathSegment segment in figure.Segments)
                    {
                        // After flattening, only line segments are expected, and any other segment
                        // type aborts the build.
                        switch (segment) { case PolyLineSegment poly: points.AddRange(poly.Points); break; case LineSegment line: points.Add(line.Point); break; default: throw new InvalidOperationException("日期字体包含未展开的曲线。"); }
                    }
                    // A closed figure gets its start point repeated so the beam returns to it,
                    // unless the last point already matches.
                    if (figure.IsClosed && points.Count > 1 && points[^1] != points[0]) points.Add(points[0]);
                    for (int i = 0; i < points.Count; i++)
                    {
                        var p = matrix.Transform(points[i]);
                        short x = Coordinate(p.X * scale), y = Coordinate((reference.Bottom - p.Y) * scale);
                        // The first point of each figure is a jump (move without marking), and the
                        // following points are marks.
                        frames.Add((i == 0 ? CC3DListProtocol.Jump2D(x, y, 1, 0, false) : CC3DListProtocol.Mark2D(x, y, 1, 0, false)).Frame);
                    }
                }
                // A fixed frame follows the last figure of each character.
                frames.Add(new byte[] { 0x12, 0x04, 0x00, 0x00 });
                // The advance width is at least 1 unit and goes through the same short-range check
                // as the coordinates.
                glyphs.Add(new CC3DAutoTextGlyph(value, id, Coordinate(Math.Max(1, text.WidthIncludingTrailingWhitespace * scale)), 1000));
            }
            return new CC3DAutoTextResource(slot, header, frames, glyphs);
            // The checked cast throws OverflowException when a scaled value rounds outside
            // -32768..32767.
            static short Coordinate(double value) => checked((short)Math.Round(value, MidpointRounding.AwayFromZero));
        }
    }
}
