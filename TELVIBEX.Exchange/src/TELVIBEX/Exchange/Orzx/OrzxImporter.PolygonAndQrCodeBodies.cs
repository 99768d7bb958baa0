/*
 * Builds hexagon and code bodies from parsed records. Each name record starts a group that runs up
 * to the first later name record lying more than 8 bytes past it, or to the end of the data. In a
 * hexagon group, typed records give a center point and radii. In a code group, point lists give
 * bounds and a draw mode, which choose between a recognized DataMatrix, a plain path curve and a
 * generated DataMatrix. Every body gets a name, a pen number from records after its name record,
 * and a position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using static TELVIBEX.Core.Shapes.Boolean2DTool;

namespace TELVIBEX.Exchange.Orzx
{
    internal sealed partial class OrzxImporter
    {
        /// <summary>
        /// 根据名称记录区间内的中心点与半径记录构建正六边形体
        /// </summary>
        private IEnumerable<Body> ExtractPolygonBodies(List<OrzxRecord> records, List<OrzxRecord> nameRecords)
        {
            // Only name records with an array count of 4 start a hexagon group; the rest are
            // skipped here.
            foreach (var nameRec in nameRecords.Where(r => r.ArrayCount == 4))
            {
                // The +8 excludes name records at or just past this one, so the range ends at the
                // first name record in list order beyond that, or at the end of the data if there
                // is none.
                int end = nameRecords.FirstOrDefault(r => r.Offset > nameRec.Offset + 8)?.Offset ?? _data.Length;
                var group = records
                    .Where(r => r.Offset > nameRec.Offset && r.Offset < end)
                    .ToList();
                // Subtype 0x07 with two values is read as the center, 0x07 with one value as the
                // inscribed radius, and 0x08 with one value as the circumscribed radius; the first
                // match of each wins.
                var centerRec = group.FirstOrDefault(r => r.Subtype == 0x07 && r.ArrayCount == 2);
                var inscribedRadiusRec = group.FirstOrDefault(r => r.Subtype == 0x07 && r.ArrayCount == 1);
                var circumRadiusRec = group.FirstOrDefault(r => r.Subtype == 0x08 && r.ArrayCount == 1);

                Pnt2d? center = centerRec?.PointValue;
                double inscribedRadius = inscribedRadiusRec?.DoubleValue ?? 0.0;
                double circumRadius = circumRadiusRec?.DoubleValue ?? 0.0;
                // A group with no center, or with either radius at or below 0.001, yields no body.
                if (center == null || inscribedRadius <= 0.001 || circumRadius <= 0.001)
                    continue;

                const double inscribedToWidthScale = 0.9820472208310693;
                // Size comes from the inscribed radius alone: a radius of 5 gives height 10 and
                // width about 9.82.
                double width = inscribedRadius * 2.0 * inscribedToWidthScale;
                double height = inscribedRadius * 2.0;

                var poly = Polygon.Create(6, width, height);
                poly.RotationAngle = -Math.PI / 3.0;
                poly.SetDimensions(width, height);
                double bboxMinX = 0, bboxMinY = 0;
                poly.GetBoundingBoxMin(out bboxMinX, out bboxMinY);

                var body = _BodyDefaults.CreateBody(poly);
                body.Name = nameRec.StringValue;
                // The pen number is read from the last 64 records after the name record, taken in
                // reverse order, so the records are not limited to this group.
                body.PenNumber = GetPenNumber(
                    records.Where(r => r.Offset > nameRec.Offset)
                        .Reverse()
                        .Take(64));
                // Subtracting the bounding-box minimum and half the size centers the box on the
                // center point: center (10, 20), minimum (0, 0), width 9.82 and height 10 give
                // position (5.09, 15).
                body.Position = new Pnt(center.Value.X - bboxMinX - width * 0.5, center.Value.Y - bboxMinY - height * 0.5, 0);

                yield return body;
            }
        }

        /// <summary>
        /// 从 nameRec 与下一个 nameRec 之间的点列表识别二维码 body。
        /// 用户自定义绘制模式下优先由矩形路径构造二维码，失败时退化为路径曲线；
        /// 其余模式直接按识别出的尺寸构造 DataMatrix。
        /// </summary>
        private IEnumerable<Body> ExtractQrCodeBodies(
            List<OrzxRecord> records,
            List<OrzxRecord> nameRecords,
            HashSet<int> qrCodeNameOffsets)
        {
            // Only name records whose offsets appear in the code offset set are handled.
            foreach (var nameRec in nameRecords.Where(r => qrCodeNameOffsets.Contains(r.Offset)))
            {
                int end = nameRecords.FirstOrDefault(r => r.Offset > nameRec.Offset + 8)?.Offset ?? _data.Length;
                var group = ExtractPointListGroupsInRange(nameRec.Offset, end).ToList();

                // Groups whose bounds and draw mode cannot be determined yield no body.
                if (!TryGetQrCodeBoundsAndMode(group, out var boundsMm, out var qrCodeDrawMode,
                                               out List<CurvePath> transformed))
                    continue;

                // Width and height are floored at 0.001, so degenerate bounds never give a zero
                // size.
                double qrWidth = Math.Max(0.001, boundsMm.Right - boundsMm.Left);
                double qrHeight = Math.Max(0.001, boundsMm.Top - boundsMm.Bottom);

                if (qrCodeDrawMode == DataMatrixDrawMode.UserDefined)
                {
                    // Missing code text falls back to "TEXT".
                    var qrCodeText = FindCodeTextContent(records, nameRecords, nameRec.Offset) ?? "TEXT";
                    if (TryCreateUserDefinedQrCodeFromRectanglePaths(transformed, boundsMm, qrCodeText, out var recognizedQr))
                    {
                        recognizedQr.ShowText = false;
                        recognizedQr.SetDimensions(qrWidth, qrHeight);
                        double qrBboxMinX = 0, qrBboxMinY = 0;
                        recognizedQr.GetBoundingBoxMin(out qrBboxMinX, out qrBboxMinY);
                        var body = _BodyDefaults.CreateBody(recognizedQr);
                        body.Name = ResolveCodeBodyName(records, nameRecords, nameRec);
                        body.PenNumber = GetPenNumber(
                            records.Where(r => r.Offset > nameRec.Offset)
                                   .Reverse()
                                   .Take(64));
                        // Offsetting by the bounding-box minimum puts the code's lower-left corner
                        // at the left-bottom corner of the bounds.
                        body.Position = new Pnt(boundsMm.Left - qrBboxMinX, boundsMm.Bottom - qrBboxMinY, 0);
                        yield return body;
                        continue;
                    }
                }

                // Reached in user-defined mode only when rectangle recognition failed: the
                // transformed paths are kept as a baked path curve, and no position is set.
                if (qrCodeDrawMode == DataMatrixDrawMode.UserDefined)
                {
                    var qrPath = new PathCurve { BakedCurvePaths = Boolean2DTool.SerializePaths(transformed) };
                    var body = _BodyDefaults.CreateBody(qrPath);
                    body.Name = ResolveCodeBodyName(records, nameRecords, nameRec);
                    body.PenNumber = GetPenNumber(
                        records.Where(r => r.Offset > nameRec.Offset)
                               .Reverse()
                               .Take(64));
                    yield return body;
                    continue;
                }

                var finalText = FindCodeTextContent(records, nameRecords, nameRec.Offset) ?? "TEXT";
                // Other draw modes generate an ECC 200 DataMatrix at the measured size, with its
                // text hidden.
                var qr = QrCode.Create(finalText, qrWidth, qrHeight);
                qr.Format = BarcodeFormat.DATA_MATRIX_ECC_200;
                qr.DataMatrixDrawMode = qrCodeDrawMode;
                qr.ShowText = false;
                qr.SetDimensions(qrWidth, qrHeight);
                double bboxMinX = 0, bboxMinY = 0;
                qr.GetBoundingBoxMin(out bboxMinX, out bboxMinY);

                var qrBody = _BodyDefaults.CreateBody(qr);
                qrBody.Name = ResolveCodeBodyName(records, nameRecords, nameRec);
                qrBody.PenNumber = GetPenNumber(
                    records.Where(r => r.Offset > nameRec.Offset)
                           .Reverse()
                           .Take(64));
                qrBody.Position = new Pnt(boundsMm.Left - bboxMinX, boundsMm.Bottom - bboxMinY, 0);

                yield return qrBody;
            }
        }
    }
}
