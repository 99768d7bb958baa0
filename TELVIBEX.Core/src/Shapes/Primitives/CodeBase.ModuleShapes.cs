/*
 * Turns a CodeMatrix of dark and light modules into OCCT geometry for laser marking. The output
 * can be vertex grids for dot engraving, rectangles, circles, merged outlines, copies of custom
 * laser tracks, or hatch-processed runs. BuildBarcodeShape picks a path from the Engraving
 * settings and the isPointMode flag, and the DataMatrix builders each draw one module style. All
 * of them derive the module pitch by dividing the frame size from GetCodeFrameDimensions by the
 * matrix size, and a negative frame dimension mirrors the layout. Most placements put matrix row 0
 * at the top of the frame. Each builder sets IsPointCloudMode and IsWireCloudMode to match the
 * kind of geometry it returns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core.Laser;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes.Primitives
{
    public abstract partial class CodeBase : Text, IResizableShape, IDisplayPoint2DProvider
    {
        #region 可合并形状创建

        /// <summary>
        /// Builds one planar square face per listed cell, in absolute cell coordinates, and wraps
        /// them in a compound. A single face goes in directly; several go into a shell. Faces are
        /// only grouped, not fused, so neighbouring squares keep their own coincident edges.
        /// </summary>
        private TopoDS_Shape CreateMergedShapeFromCells(List<(int col, int row)> cells, double moduleWidth, double moduleHeight)
        {
            BRep_Builder builder = new BRep_Builder();
            TopoDS_Compound compound = new TopoDS_Compound();
            builder.MakeCompound(compound);

            // An empty list gives an empty compound, not null, so callers that test IsNull still
            // receive a usable shape.
            if (cells.Count == 0)
            {
                return compound;
            }

            int minCol = cells.Min(c => c.col);
            int maxCol = cells.Max(c => c.col);
            int minRow = cells.Min(c => c.row);
            int maxRow = cells.Max(c => c.row);

            // The grid only spans the cells' bounding box. For example, cells (3,2), (4,2) and
            // (5,2) give minCol 3, width 3 and height 1.
            int width = maxCol - minCol + 1;
            int height = maxRow - minRow + 1;

            // Marking cells in a boolean grid collapses duplicate entries, so a cell listed twice
            // still yields only one face.
            bool[,] grid = new bool[width, height];

            foreach (var (col, row) in cells)
            {
                int localCol = col - minCol;
                int localRow = row - minRow;
                grid[localCol, localRow] = true;
            }

            List<TopoDS_Face> faces = new List<TopoDS_Face>();

            for (int row = 0; row < height; row++)
            {
                for (int col = 0; col < width; col++)
                {
                    if (!grid[col, row]) continue;

                    // Local grid indices are shifted back by minCol and minRow, so positions are
                    // absolute. Column 4 with moduleWidth 0.5 starts at x = 2.0. A negative
                    // moduleWidth makes the square extend toward smaller x.
                    double x = (minCol + col) * moduleWidth;
                    double y = (minRow + row) * moduleHeight;

                    Pnt p1 = new Pnt(x, y, 0);
                    Pnt p2 = new Pnt(x + moduleWidth, y, 0);
                    Pnt p3 = new Pnt(x + moduleWidth, y + moduleHeight, 0);
                    Pnt p4 = new Pnt(x, y + moduleHeight, 0);

                    TopoDS_Edge e1 = new BRepBuilderAPI_MakeEdge(p1, p2).Edge();
                    TopoDS_Edge e2 = new BRepBuilderAPI_MakeEdge(p2, p3).Edge();
                    TopoDS_Edge e3 = new BRepBuilderAPI_MakeEdge(p3, p4).Edge();
                    TopoDS_Edge e4 = new BRepBuilderAPI_MakeEdge(p4, p1).Edge();

                    BRepBuilderAPI_MakeWire wireMaker = new BRepBuilderAPI_MakeWire(e1, e2, e3, e4);

                    // A cell whose wire or face cannot be built is dropped without any error, so
                    // the result may hold fewer faces than cells.
                    if (wireMaker.IsDone())
                    {
                        BRepBuilderAPI_MakeFace faceMaker = new BRepBuilderAPI_MakeFace(wireMaker.Wire(), true);

                        if (faceMaker.IsDone())
                        {
                            faces.Add(faceMaker.Face());
                        }
                    }
                }
            }

            // With no surviving face the compound stays empty. Only two or more faces are gathered
            // into a shell.
            if (faces.Count == 1)
            {
                builder.Add(compound, faces[0]);
            }
            else if (faces.Count > 1)
            {
                TopoDS_Shell shell = new TopoDS_Shell();
                builder.MakeShell(shell);

                foreach (var face in faces)
                {
                    builder.Add(shell, face);
                }

                builder.Add(compound, shell);
            }

            return compound;
        }

        /// <summary>
        /// 创建模块矩形形状（5个顶点的封闭多边形）
        /// </summary>
        protected TopoDS_Shape CreateModuleRectangle(double x, double y, double width, double height)
        {
            // 矩形的四个顶点（加上起始点闭合形成5个点）
            Pnt p1 = new Pnt(x, y, 0);                          // 左下
            Pnt p2 = new Pnt(x + width, y, 0);                  // 右下
            Pnt p3 = new Pnt(x + width, y + height, 0);         // 右上
            Pnt p4 = new Pnt(x, y + height, 0);                 // 左上

            // 使用边创建矩形线框（闭合）
            TopoDS_Edge e1 = new BRepBuilderAPI_MakeEdge(p1, p2).Edge();
            TopoDS_Edge e2 = new BRepBuilderAPI_MakeEdge(p2, p3).Edge();
            TopoDS_Edge e3 = new BRepBuilderAPI_MakeEdge(p3, p4).Edge();

            // 第四条边连接最后一个点回到起始点（实现闭合）
            // 使用边创建线框
            TopoDS_Edge e4 = new BRepBuilderAPI_MakeEdge(p4, p1).Edge();

            // The method returns a filled face, a bare closed wire when face building fails, or
            // null when the wire fails. Callers check for null before adding the result.
            BRepBuilderAPI_MakeWire wireMaker = new BRepBuilderAPI_MakeWire(e1, e2, e3, e4);
            if (!wireMaker.IsDone())
                return null;

            TopoDS_Wire wire = wireMaker.Wire();

            // 创建面（可选，用于填充）
            BRepBuilderAPI_MakeFace faceMaker = new BRepBuilderAPI_MakeFace(wire, true);
            if (!faceMaker.IsDone())
                return wire; // 如果面创建失败，返回线框

            return faceMaker.Face();
        }

        /// <summary>
        /// Stamps a scaled copy of the Engraving custom tracks into every drawn module. It returns
        /// null whenever the tracks or sizes cannot produce a module, and BuildBarcodeShape then
        /// falls back to point-cloud output.
        /// </summary>
        private TopoDS_Shape BuildBarcodeShapeWithCustomPattern(CodeMatrix matrix)
        {
            var (w, h) = GetCodeFrameDimensions(matrix);
            int cols = matrix.Width;
            int rows = matrix.Height;
            if (cols == 0 || rows == 0) return null;

            var tracks = Engraving?.CustomShapeTracks;
            // A missing Engraving or an empty track list gives null here, which is the caller's
            // signal to fall back.
            if (tracks == null || tracks.Count == 0) return null;

            if (!TryGetTrackBounds(tracks, out double minX, out double minY, out double maxX, out double maxY))
                return null;

            double srcW = maxX - minX;
            double srcH = maxY - minY;
            // Bounds of zero width or height cannot be scaled: for example, every point lying on
            // one horizontal line. Such tracks are rejected because the later division by srcW or
            // srcH would be undefined.
            if (srcW <= 1e-9 || srcH <= 1e-9) return null;

            // These can be negative when the frame is mirrored. The prototype is built with
            // absolute sizes, and the sign is handled only in the offsets below.
            double moduleWidth = w / cols;
            double moduleHeight = h / rows;

            // The prototype is built once at the origin. Every drawn module adds it through Moved
            // with a translation, so all copies share the same underlying geometry and differ only
            // in location.
            var modulePrototype = BuildCustomModuleFromTracks(tracks, 0, 0, Math.Abs(moduleWidth), Math.Abs(moduleHeight), minX, minY, srcW, srcH);
            if (modulePrototype == null)
                return null;

            var builder = new BRep_Builder();
            var compound = new TopoDS_Compound();
            builder.MakeCompound(compound);

            // 按码阵逆向对齐：沿宽度为横向，沿高度为纵向；负尺寸时做等价的镜像布局。
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    // Invert swaps which cells are drawn, so light modules receive the pattern
                    // instead of dark ones.
                    if ((Invert ? !matrix[c, r] : matrix[c, r]))
                    {
                        // For positive sizes the offset is the module's lower-left corner, with
                        // row 0 at the top: h = 10, 20 rows and moduleHeight 0.5 put row 0 at ty =
                        // 9.5. For negative sizes (c + 1) * moduleWidth picks the smaller x of the
                        // mirrored cell, so the positive-size prototype still lands inside it.
                        double tx = moduleWidth >= 0 ? c * moduleWidth : (c + 1) * moduleWidth;
                        double ty = moduleHeight >= 0 ? h - (r + 1) * moduleHeight : (r + 1) * moduleHeight;
                        var trsf = new Trsf();
                        trsf.SetTranslation(new Vec(tx, ty, 0));
                        builder.Add(compound, modulePrototype.Moved(new TopLoc_Location(trsf)));
                    }
                }
            }

            // The output is wires, so the wire-cloud flag is set and the point-cloud flag is
            // cleared.
            IsPointCloudMode = false;
            IsWireCloudMode = true;
            return compound;
        }

        /// <summary>
        /// Maps every track into a moduleW by moduleH box at originX/originY. It scales uniformly
        /// from the source bounds and centres the result, so the aspect ratio is kept and any
        /// leftover space becomes equal padding on both sides.
        /// </summary>
        private TopoDS_Shape BuildCustomModuleFromTracks(
            IReadOnlyList<LaserTrack> tracks,
            double originX,
            double originY,
            double moduleW,
            double moduleH,
            double minX,
            double minY,
            double sourceW,
            double sourceH)
        {
            if (tracks == null || tracks.Count == 0 || moduleW <= 1e-9 || moduleH <= 1e-9)
                return null;

            double sx = moduleW / sourceW;
            double sy = moduleH / sourceH;
            // 等比缩放 + 模块内居中（不拉伸）
            double scale = Math.Min(sx, sy);
            // Example: source 10 by 5 into a 0.5 by 0.5 module gives sx 0.05 and sy 0.1. The scale
            // becomes 0.05, the output 0.5 by 0.25, padX 0 and padY 0.125.
            double outW = sourceW * scale;
            double outH = sourceH * scale;
            double padX = (moduleW - outW) * 0.5;
            double padY = (moduleH - outH) * 0.5;

            var builder = new BRep_Builder();
            var comp = new TopoDS_Compound();
            builder.MakeCompound(comp);

            foreach (var track in tracks)
            {
                // Tracks with fewer than two points cannot form a polygon and are skipped,
                // although TryGetTrackBounds still counts their points in the source bounds.
                if (track?.Points == null || track.Points.Count < 2)
                    continue;

                var mk = new BRepBuilderAPI_MakePolygon();
                foreach (var p in track.Points)
                {
                    double x = originX + padX + (p.X - minX) * scale;
                    double y = originY + padY + (p.Y - minY) * scale;
                    mk.Add(new Pnt(x, y, 0));
                }
                // Only tracks flagged as closed get the segment back to their first point; open
                // tracks stay open polylines.
                if (track.IsClosed)
                    mk.Close();
                // A polygon that fails to build is left out, so the compound may hold fewer wires
                // than there are tracks.
                if (mk.IsDone())
                    builder.Add(comp, mk.Wire());
            }

            return comp;
        }

        /// <summary>
        /// Scans every point of every non-null track for the axis-aligned bounds. It returns false
        /// when no point exists at all, and the out values then keep their sentinel extremes.
        /// </summary>
        private static bool TryGetTrackBounds(IReadOnlyList<LaserTrack> tracks, out double minX, out double minY, out double maxX, out double maxY)
        {
            // The sentinels start inverted, so the first point seen sets all four bounds at once.
            minX = double.MaxValue;
            minY = double.MaxValue;
            maxX = double.MinValue;
            maxY = double.MinValue;
            bool any = false;

            foreach (var track in tracks)
            {
                if (track?.Points == null) continue;
                foreach (var p in track.Points)
                {
                    any = true;
                    if (p.X < minX) minX = p.X;
                    if (p.Y < minY) minY = p.Y;
                    if (p.X > maxX) maxX = p.X;
                    if (p.Y > maxY) maxY = p.Y;
                }
            }

            // A single point returns true with zero width and height.
            // BuildBarcodeShapeWithCustomPattern rejects that case through its size check.
            return any;
        }

        /// <summary>
        /// 统一构建码阵形状（点阵/写光/矢量），供二维码/条码/DataMatrix 复用
        /// includeQuietZone keeps the matrix's blank border modules (its quiet zone), which Invert
        /// turns into ink. False leaves them undrawn; the frame and module positions stay the same.
        /// </summary>
        protected TopoDS_Shape BuildBarcodeShape(CodeMatrix matrix, bool isPointMode = false, bool includeQuietZone = true)
        {
            // The frame size is read before the quiet zone is stripped, so module pitch and
            // positions do not change when includeQuietZone is false.
            var (width, _Height) = GetCodeFrameDimensions(matrix);
            if (!includeQuietZone) matrix = _WithoutQuietZone(matrix);

            // Without an Engraving object the point-cloud style applies.
            var engravingStyle = Engraving?.EngravingStyle ?? QREngravingStyle.PointCloud;

            if (engravingStyle == QREngravingStyle.CustomShape)
            {
                var custom = BuildBarcodeShapeWithCustomPattern(matrix);
                if (custom != null)
                    return custom;
                // When the custom pattern yields null, the style drops to point cloud and the code
                // continues along the usual path below.
                engravingStyle = QREngravingStyle.PointCloud;
            }

            if (engravingStyle == QREngravingStyle.LineFill)
                return BuildBarcodeShapeWithLineFill(matrix);

            // The isPointMode argument, not the engraving style, decides between the vertex grid
            // and the run-based hatch branch.
            var isPointEngraving = isPointMode;
            // A missing or non-positive PointSpacing falls back to 0.1.
            var pointSpacing = (Engraving?.PointSpacing ?? 0) > 0 ? Engraving!.PointSpacing : 0.1;
            var moduleBottomMargin = Engraving?.ModuleBottomMargin ?? 0;

            int cols = matrix.Width;
            int rows = matrix.Height;
            if (cols == 0 || rows == 0) return null;

            // Outside point mode only matrix row 0 is used, and one module spans the full frame
            // height, so the matrix is treated as a single row of bars.
            int actualRows = isPointEngraving ? rows : 1;
            double moduleWidth = width / cols;
            double moduleHeight = isPointEngraving ? (_Height / rows) : (_Height / actualRows);

            if (isPointEngraving)
            {
                // The spacing must also fit at least 2.5 steps across one module. pointSpacing 0.1
                // with moduleWidth 0.5 gives min(0.1, 0.2) = 0.1.
                double maxSpacing = Math.Min(pointSpacing, Math.Abs(moduleWidth) / 2.5);

                double totalArea = Math.Abs(width * _Height);
                var estimatedPointCount = totalArea / (maxSpacing * maxSpacing);

                const double MaxAllowedPoints = 150000; // 上限约 15 万
                // This caps the point count for the whole frame. A 3000 square-unit frame at
                // spacing 0.1 estimates 300000 points, so the spacing widens to sqrt(3000 /
                // 150000), about 0.141.
                if (estimatedPointCount > MaxAllowedPoints)
                {
                    maxSpacing = Math.Sqrt(totalArea / MaxAllowedPoints);
                }

                // The 0.001 floor keeps the spacing positive for the divisions that follow.
                if (maxSpacing < 0.001) maxSpacing = 0.001;

                pointSpacing = maxSpacing;
            }

            var builder = new BRep_Builder();
            var compound = new TopoDS_Compound();
            builder.MakeCompound(compound);

            // These flags are set before the branch, so the hatch branch reports neither points
            // nor wires.
            IsPointCloudMode = isPointMode;
            IsWireCloudMode = false;
            #region 点阵写光模式
            if (isPointMode)
            {
                #region 分块计算
                double blockW = Math.Abs(moduleWidth);
                double blockH = Math.Abs(moduleHeight);
                // A zero-height block cannot hold points, so an empty compound is returned.
                if (blockH <= 0) return compound;

                double sp = pointSpacing;
                if (sp < 0.001) sp = 0.001;

                double bottomMargin = moduleBottomMargin;
                if (bottomMargin < 0) bottomMargin = 0;
                // A margin as tall as the block or taller is cut to 90 percent of it, which leaves
                // at least a tenth of the block for points.
                if (bottomMargin >= blockH) bottomMargin = blockH * 0.9;

                double usableHeight = blockH - bottomMargin;
                if (usableHeight <= 0) usableHeight = blockH;

                // Points are spread evenly and centred in their slots. A usable height of 0.5 at
                // spacing 0.1 gives 5 rows 0.1 apart, starting 0.05 above the bottom margin.
                int ptsY = Math.Max(1, (int)Math.Round(usableHeight / sp));
                double actualSpacingY = usableHeight / ptsY;
                double firstOffsetY = bottomMargin + actualSpacingY * 0.5;

                double usableWidth = blockW;
                if (usableWidth <= 0) return compound;

                int ptsX = Math.Max(1, (int)Math.Round(usableWidth / sp));
                double actualSpacingX = usableWidth / ptsX;
                double firstOffsetX = actualSpacingX * 0.5;
                #endregion

                #region 点块缓存
                // One vertex template is built for each distinct run length. A run of k adjacent
                // drawn modules then becomes a single placed template instead of k separate grids.
                var runTemplateCache = new Dictionary<int, TopoDS_Compound>();
                var activeRunLengths = new HashSet<int>();

                for (int r = 0; r < actualRows; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        if (Invert ? !matrix[c, r] : matrix[c, r])
                        {
                            // A run extends right while the following cells are also drawn. For
                            // example, drawn cells at columns 2 to 5 give runLen 4.
                            int runLen = 1;
                            while (c + runLen < cols)
                            {
                                if (Invert ? !matrix[c + runLen, r] : matrix[c + runLen, r])
                                    runLen++;
                                else
                                    break;
                            }
                            activeRunLengths.Add(runLen);
                            // This jumps past the run, so its later cells are not counted as new
                            // runs.
                            c += runLen - 1;
                        }
                    }
                }

                // Each template lays runLenInt module blocks side by side from x = 0, giving every
                // block the same point grid.
                foreach (var runLenInt in activeRunLengths)
                {
                    var blockBuilder = new BRep_Builder();
                    var tmplComp = new TopoDS_Compound();
                    blockBuilder.MakeCompound(tmplComp);

                    if (runLenInt > 0)
                    {
                        for (int k = 0; k < runLenInt; k++)
                        {
                            double baseX = k * blockW;

                            for (int iy = 0; iy < ptsY; iy++)
                            {
                                double localY = firstOffsetY + iy * actualSpacingY;

                                for (int ix = 0; ix < ptsX; ix++)
                                {
                                    double localX = baseX + firstOffsetX + ix * actualSpacingX;

                                    var vertex = new TopoDS_Vertex();
                                    // Every vertex gets a fixed tolerance of 1e-7.
                                    blockBuilder.MakeVertex(vertex, new Pnt(localX, localY, 0), 1e-7);
                                    blockBuilder.Add(tmplComp, vertex);
                                }
                            }
                        }
                    }
                    runTemplateCache[runLenInt] = tmplComp;
                }
                #endregion

                #region 行级并行加速
                // Each parallel iteration writes only its own row slot. The rows are appended in
                // index order afterwards, so the compound order does not depend on thread timing.
                var rowCompounds = new TopoDS_Compound[actualRows];

                System.Threading.Tasks.Parallel.For(0, actualRows, r =>
                {
                    var rowBuilder = new BRep_Builder();
                    var rowComp = new TopoDS_Compound();
                    rowBuilder.MakeCompound(rowComp);

                    int rowIndex = r;
                    // Row 0 is placed at the top. _Height 10 with moduleHeight 0.5 puts row 0's
                    // blocks at y = 9.5.
                    double moduleY = moduleHeight >= 0 ? (_Height - ((rowIndex + 1) * moduleHeight)) : ((rowIndex + 1) * moduleHeight);

                    for (int c = 0; c < cols; c++)
                    {
                        if (Invert ? !matrix[c, rowIndex] : matrix[c, rowIndex])
                        {
                            int runLen = 1;
                            while (c + runLen < cols)
                            {
                                if (Invert ? !matrix[c + runLen, rowIndex] : matrix[c + runLen, rowIndex])
                                    runLen++;
                                else
                                    break;
                            }

                            // With a negative width the run's smaller x is (c + runLen) *
                            // moduleWidth. The positive-width template therefore still covers the
                            // mirrored cells.
                            double moduleX = moduleWidth >= 0 ? (c * moduleWidth) : ((c + runLen) * moduleWidth);
                            var loc = new Trsf();
                            loc.SetTranslation(new Vec(moduleX, moduleY, 0));

                            // This lookup relies on the same run scan as the cache pass above,
                            // which is why every runLen found here already has a template.
                            var placedTemplate = runTemplateCache[runLen].Moved(new TopLoc_Location(loc));
                            rowBuilder.Add(rowComp, placedTemplate);

                            c += runLen - 1;
                        }
                    }
                    rowCompounds[rowIndex] = rowComp;
                });

                for (int r = 0; r < actualRows; r++)
                {
                    if (rowCompounds[r] != null)
                    {
                        builder.Add(compound, rowCompounds[r]);
                    }
                }
                #endregion
            }
            #endregion
            #region 非点阵写光模式
            else
            {
                // Results are collected from parallel rows into a ConcurrentBag, so the order of
                // shapes in the final compound is not fixed between runs.
                var tempShapes = new ConcurrentBag<TopoDS_Shape>();

                bool isHorizontalScan = Engraving?.BarCodeHorizontalEngraving ?? false;
                var fillStyle = Engraving?.BarCodeLineFillMode ?? HatchStyle.ParallelNoConnect;
                // Line spacings of 0.001 or less, or a missing setting, fall back to 0.1.
                var lineSpacing = (Engraving?.BarCodeLineSpacing ?? 0) > 0.001 ? Engraving!.BarCodeLineSpacing : 0.1;

                System.Threading.Tasks.Parallel.For(0, actualRows, r =>
                {
                    int rowIndex = r;
                    double absH = Math.Abs(_Height);
                    double rowYCenter;
                    double segmentHeight;
                    if (moduleHeight >= 0)
                    {
                        // rowYCenter is the vertical middle of the row, with row 0 at the top.
                        // With actualRows 1, segmentHeight equals the full frame height.
                        rowYCenter = _Height - (rowIndex + 0.5) * moduleHeight;
                        segmentHeight = Math.Min(moduleHeight, absH - rowIndex * moduleHeight);
                    }
                    else
                    {
                        rowYCenter = (rowIndex + 0.5) * moduleHeight;
                        segmentHeight = Math.Min(-moduleHeight, absH + rowIndex * moduleHeight);
                    }

                    int c = 0;
                    while (c < cols)
                    {
                        bool isModule = Invert ? !matrix[c, rowIndex] : matrix[c, rowIndex];
                        if (!isModule)
                        {
                            c++;
                            continue;
                        }

                        int runLen = 1;
                        while (c + runLen < cols)
                        {
                            bool nextModule = Invert ? !matrix[c + runLen, rowIndex] : matrix[c + runLen, rowIndex];
                            if (nextModule) runLen++;
                            else break;
                        }

                        // The run's cells go to CreateMergedShapeFromCells, which builds one
                        // square face per cell at its absolute column and row.
                        var cells = new List<(int, int)>();
                        for (int k = 0; k < runLen; k++)
                        {
                            cells.Add((c + k, rowIndex));
                        }

                        var mergedShape = CreateMergedShapeFromCells(cells, moduleWidth, moduleHeight);
                        if (mergedShape != null && !mergedShape.IsNull())
                        {
                            double absModuleW = Math.Abs(moduleWidth);
                            double segmentWidth = runLen * absModuleW;
                            double textBaseY = rowYCenter;

                            // The run's width and height, the hatch style, the scan direction and
                            // the spacing are passed on together with the row centre as baseY.
                            var engraveResult = TextEngravingHelper.Process(
                                inputShape: mergedShape,
                                segmentWidth: segmentWidth,
                                segmentHeight: segmentHeight,
                                hatchStyle: fillStyle,
                                isHorizontal: isHorizontalScan,
                                lineSpacing: lineSpacing,
                                baseY: textBaseY
                            );

                            // Only results with IsOriginal false are kept, so a run whose result
                            // is marked original adds nothing to the output.
                            if (!engraveResult.IsOriginal)
                            {
                                tempShapes.Add(engraveResult.Shape);
                            }
                        }

                        // This advances past the whole run; a light cell only advances by one.
                        c += runLen;
                    }
                });

                foreach (var shape in tempShapes)
                {
                    builder.Add(compound, shape);
                }
            }
            #endregion
            return compound;
        }

        #endregion

        /// <summary>
        /// The quiet zone is the run of border columns and rows with no dark module. Its cells are
        /// set to the Invert value, so neither plain nor inverted drawing marks them. A matrix
        /// with no dark module is returned unchanged.
        /// </summary>
        private CodeMatrix _WithoutQuietZone(CodeMatrix matrix)
        {
            // The bounds are taken over cells whose raw value is true, regardless of Invert. The
            // sentinels start outside the matrix so that the first true cell sets them.
            int cols = matrix.Width, rows = matrix.Height;
            int left = cols, right = -1, top = rows, bottom = -1;
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < cols; x++)
                {
                    if (!matrix[x, y]) continue;
                    left = Math.Min(left, x); right = Math.Max(right, x);
                    top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                }
            // right stays -1 only when no cell is true. In that case the original matrix object is
            // returned.
            if (right < 0) return matrix;
            var data = new bool[cols * rows];
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < cols; x++)
                    data[y * cols + x] = x < left || x > right || y < top || y > bottom ? Invert : matrix[x, y];
            return new CodeMatrix(cols, rows, data);
        }

        #region 二维码填充辅助

        /// <summary>
        /// Fill lines are wanted only when an Engraving exists, fill is enabled and its hatch style
        /// is not None.
        /// </summary>
        private bool _ShouldFillModules
        {
            get
            {
                var eng = Engraving;
                return eng != null && eng.IsFillEnabled && eng.Style != HatchStyle.None;
            }
        }

        /// <summary>
        /// 基于刻图算法（PreciseHatchAlgorithm）生成单模块的填充线条模板。
        /// 失败返回 null。
        /// </summary>
        private List<(Pnt start, Pnt end)> _ComputeModuleFillTemplate(TopoDS_Shape templateFace)
        {
            // A null shape, for example when CreateModuleRectangle cannot build its wire, gives no
            // template.
            if (!_ShouldFillModules || templateFace == null)
                return null;

            try
            {
                // The template is computed once, around the origin, and then translated to each
                // module by _AddTranslatedFillLines.
                return PreciseHatchAlgorithm.Generate(templateFace, Engraving!);
            }
            catch (Exception)
            {
                // 生成失败，不生成填充线
                return null;
            }
        }

        /// <summary>
        /// Re-creates every template segment shifted by (dx, dy), with z forced to 0. Null or empty
        /// inputs do nothing, and segments whose edge cannot be made are skipped.
        /// </summary>
        private static void _AddTranslatedFillLines(BRep_Builder builder, TopoDS_Compound target, List<(Pnt start, Pnt end)> tpl, double dx, double dy)
        {
            if (builder == null || target == null || tpl == null || tpl.Count == 0) return;
            foreach (var ln in tpl)
            {
                var e = new BRepBuilderAPI_MakeEdge(
                    new Pnt(ln.start.X + dx, ln.start.Y + dy, 0),
                    new Pnt(ln.end.X + dx, ln.end.Y + dy, 0));
                if (e.IsDone())
                    builder.Add(target, e.Edge());
            }
        }

        /// <summary>
        /// Adds the segments at their given positions as edges. Null or empty inputs, including the
        /// null left by a failed merged hatch, add nothing.
        /// </summary>
        private static void _AddFillLines(BRep_Builder builder, TopoDS_Compound target, List<(Pnt start, Pnt end)> lines)
        {
            if (builder == null || target == null || lines == null || lines.Count == 0) return;
            foreach (var ln in lines)
            {
                var e = new BRepBuilderAPI_MakeEdge(ln.start, ln.end);
                if (e.IsDone())
                    builder.Add(target, e.Edge());
            }
        }

        #endregion

        #region DataMatrix 专用构建方法

        /// <summary>
        /// 点阵模式构建（顶点 + 细分）
        /// </summary>
        protected TopoDS_Shape BuildDataMatrixPointModules(CodeMatrix matrix, bool invert, int multiplier)
        {
            // Gives each drawn module a multiplier-by-multiplier grid of vertices, one at the
            // centre of each sub-cell, and returns them as a point cloud.
            var (width, height) = GetCodeFrameDimensions(matrix);
            int cols = matrix.Width;
            int rows = matrix.Height;
            if (cols <= 0 || rows <= 0) return null;

            // The multiplier is clamped to 1 through 5, so each module gets between 1 and 25
            // points.
            multiplier = Math.Max(1, Math.Min(5, multiplier));
            var builder = new BRep_Builder();
            var compound = new TopoDS_Compound();
            builder.MakeCompound(compound);

            double moduleWidth = width / cols;
            double moduleHeight = height / rows;
            // Sub-cell sizes use absolute values, so points step toward positive x and y from the
            // module's corner even in a mirrored frame.
            double subModuleWidth = Math.Abs(moduleWidth) / multiplier;
            double subModuleHeight = Math.Abs(moduleHeight) / multiplier;

            for (int row = 0; row < rows; row++)
            {
                // moduleY is the module's lower edge, with row 0 at the top of the frame.
                double moduleY = moduleHeight >= 0 ? (height - ((row + 1) * moduleHeight)) : ((row + 1) * moduleHeight);
                for (int col = 0; col < cols; col++)
                {
                    // 检查是否启用打点
                    if (invert ? !matrix[col, row] : matrix[col, row])
                    {
                        // 如果 DataMatrixDeleteCenter == true, 则需要检查是否在黑色块中心
                        if (DataMatrixDeleteCenter)
                        {
                            // 计算黑色块中心
                            int deleteCount = DataMatrixDeleteCenterCount;
                            // The deleted square is centred by integer division. With 18 columns
                            // and a count of 4, startCol is 7 and columns 7 through 10 are
                            // skipped.
                            int startCol = (cols - deleteCount) / 2;
                            int startRow = (rows - deleteCount) / 2;
                            
                            // 检查是否在中心删除区域内
                            if (col >= startCol && col < startCol + deleteCount && 
                                row >= startRow && row < startRow + deleteCount)
                            {
                                continue; // 跳过此块，不生成点阵
                            }
                        }
                        
                        // 计算模块位置
                        double moduleX = moduleWidth >= 0 ? (col * moduleWidth) : ((col + 1) * moduleWidth);

                        // 在模块内生成细分点位（顶点）
                        for (int subRow = 0; subRow < multiplier; subRow++)
                        {
                            for (int subCol = 0; subCol < multiplier; subCol++)
                            {
                                // 顶点位置直接为世界坐标
                                double x = moduleX + (subCol + 0.5) * subModuleWidth;
                                double y = moduleY + (subRow + 0.5) * subModuleHeight;
                                // With multiplier 3 and a 0.6 module, the sub-cells are 0.2 wide
                                // and the points sit 0.1, 0.3 and 0.5 from the module corner.
                                TopoDS_Vertex vertex = new TopoDS_Vertex();
                                builder.MakeVertex(vertex, new Pnt(x, y, 0), 1e-7);
                                builder.Add(compound, vertex);
                            }
                        }
                    }
                }
            }

            // The output is vertices only, so the point-cloud flag is set.
            IsPointCloudMode = true;
            IsWireCloudMode = false;
            return compound;
        }

        /// <summary>
        /// 矩形模块模式构建（矩形线框）
        /// </summary>
        protected TopoDS_Shape BuildDataMatrixRectangleModules(CodeMatrix matrix, bool invert, int multiplier)
        {
            // Only the frame height is used here; the horizontal step comes from
            // GetRectangleModulePitch.
            var (_, height) = GetCodeFrameDimensions(matrix);
            int cols = matrix.Width;
            int rows = matrix.Height;
            if (cols <= 0 || rows <= 0) return null;

            multiplier = 1;
            // The ratio is clamped to 0.05 through 1.0, so each rectangle is between 5 and 100
            // percent of its pitch.
            double ratio = Math.Max(0.05, Math.Min(1.0, DataMatrixRectangleModuleRatio));
            var builder = new BRep_Builder();
            var compound = new TopoDS_Compound();
            builder.MakeCompound(compound);

            bool fill = _ShouldFillModules;

            var (pitchX, pitchY) = GetRectangleModulePitch(matrix, ratio);
            double moduleWidth = pitchX;
            double moduleHeight = pitchY;
            // With pitch 0.5 and ratio 0.8 each rectangle is 0.4 wide, which leaves a 0.1 gap
            // beside it.
            double rectW = moduleWidth * ratio;
            double rectH = moduleHeight * ratio;
            double subModuleWidth = Math.Abs(rectW) / multiplier;
            double subModuleHeight = Math.Abs(rectH) / multiplier;

            // One template is hatched for a rectangle at the origin and then shifted to every
            // module. A failed template is null, and the shift helper then adds nothing.
            List<(Pnt start, Pnt end)> fillTemplate = fill
                ? _ComputeModuleFillTemplate(CreateModuleRectangle(0, 0, subModuleWidth, subModuleHeight))
                : null;

            for (int row = 0; row < rows; row++)
            {
                // yTop is the rectangle's lower edge: it starts from the row's upper boundary and
                // drops by rectH. The rectangle therefore hugs the top of its pitch cell, and the
                // gap falls below it.
                double yTop = moduleHeight >= 0 ? (height - (row * moduleHeight) - rectH) : (row * moduleHeight);
                for (int col = 0; col < cols; col++)
                {
                    if (invert ? !matrix[col, row] : matrix[col, row])
                    {
                        if (DataMatrixDeleteCenter)
                        {
                            int deleteCount = DataMatrixDeleteCenterCount;
                            int startCol = (cols - deleteCount) / 2;
                            int startRow = (rows - deleteCount) / 2;
                            if (col >= startCol && col < startCol + deleteCount &&
                                row >= startRow && row < startRow + deleteCount)
                            {
                                continue;
                            }
                        }

                        double moduleX = moduleWidth >= 0 ? (col * moduleWidth) : (col * moduleWidth);

                        for (int subRow = 0; subRow < multiplier; subRow++)
                        {
                            for (int subCol = 0; subCol < multiplier; subCol++)
                            {
                                var modShape = CreateModuleRectangle(
                                    moduleX + subCol * subModuleWidth,
                                    yTop + subRow * subModuleHeight,
                                    subModuleWidth,
                                    subModuleHeight);
                                // A null module shape is skipped, but its fill lines are still
                                // attempted below.
                                if (modShape != null)
                                    builder.Add(compound, modShape);
                                if (fill)
                                {
                                    _AddTranslatedFillLines(builder, compound, fillTemplate,
                                        moduleX + subCol * subModuleWidth,
                                        yTop + subRow * subModuleHeight);
                                }
                            }
                        }
                    }
                }
            }

            // Outlines and fill lines are edges and faces, so the wire-cloud flag is set.
            IsPointCloudMode = false;
            IsWireCloudMode = true;
            return compound;
        }

        /// <summary>
        /// Draws the outline of each connected group of drawn modules. Every cell adds only the
        /// sides that do not touch another drawn cell, so shared interior edges disappear. The
        /// result is a compound of separate edges, not joined wires.
        /// </summary>
        protected TopoDS_Shape BuildMergedDataMatrixRectangleModules(CodeMatrix matrix, bool invert)
            {
                var (width, height) = GetCodeFrameDimensions(matrix);
                int cols = matrix.Width;
                int rows = matrix.Height;
                if (cols <= 0 || rows <= 0) return null;

                var builder = new BRep_Builder();
                var compound = new TopoDS_Compound();
                builder.MakeCompound(compound);

                double moduleWidth = width / cols;
                double moduleHeight = height / rows;

                bool fillMerged = _ShouldFillModules;
                // The polygon list is created only when filling is on, and every use below checks
                // fillMerged first.
                List<Pnt2d[]> mergedPolygons = fillMerged ? new List<Pnt2d[]>() : null;

                // 遍历每个矩形块
                for (int row = 0; row < rows; row++)
                {
                    for (int col = 0; col < cols; col++)
                    {
                        // cell applies Invert and bounds checks, so cells outside the matrix count
                        // as empty and border sides are always drawn.
                        if (!cell(col, row)) continue;

                        // 计算当前矩形的四个顶点
                        double x1 = moduleWidth >= 0 ?(col * moduleWidth) : ((col + 1) * moduleWidth);
                        double x2 = moduleWidth >= 0 ? (col + 1) * moduleWidth : (col * moduleWidth);
                        // Y（上为 +Y）
                        double y1 = moduleHeight >= 0 ? (height - (row * moduleHeight)) : (row * moduleHeight);
                        // For positive height y1 is the upper edge and y2 the lower. Row 0 runs
                        // from height down to height - moduleHeight.
                        double y2 = moduleHeight >= 0 ? (height - ((row + 1) * moduleHeight)) : ((row + 1) * moduleHeight);

                        if (fillMerged)
                        {
                            double poly_xMin = Math.Min(x1, x2);
                            double poly_xMax = Math.Max(x1, x2);
                            double poly_yMin = Math.Min(y1, y2);
                            double poly_yMax = Math.Max(y1, y2);
                            // Each cell adds an axis-aligned square with its corners sorted by min
                            // and max, so the order does not depend on the frame's sign.
                            mergedPolygons.Add(new Pnt2d[]
                            {
                                new Pnt2d(poly_xMin, poly_yMin),
                                new Pnt2d(poly_xMax, poly_yMin),
                                new Pnt2d(poly_xMax, poly_yMax),
                                new Pnt2d(poly_xMin, poly_yMax),
                            });
                        }

                        var p1 = new Pnt(x1, y1, 0);
                        var p2 = new Pnt(x2, y1, 0);
                        var p3 = new Pnt(x2, y2, 0);
                        var p4 = new Pnt(x1, y2, 0);

                        // 仅添加当前矩形的外侧边（不存在相邻矩形的边）
                        // 上边：检查上方是否有矩形
                        if (!cell(col, row - 1))
                        {
                            addEdge(p1, p2);
                        }

                        // 右边：检查右侧是否有矩形
                        if (!cell(col + 1, row))
                        {
                            addEdge(p2, p3);
                        }

                        // 下边：检查下方是否有矩形
                        if (!cell(col, row + 1))
                        {
                            addEdge(p3, p4);
                        }

                        // 左边：检查左侧是否有矩形
                        if (!cell(col - 1, row))
                        {
                            addEdge(p4, p1);
                        }
                    }
                }

                // 把合并的多边形一次性喂给底层算法，只生成一组合并线。
                if (fillMerged && mergedPolygons.Count > 0)
                {
                    // If GenerateMerged throws, mergedLines stays null and only the outline edges
                    // remain.
                    List<(Pnt start, Pnt end)> mergedLines = null;
                    try
                    {
                        mergedLines = PreciseHatchAlgorithm.GenerateMerged(mergedPolygons, Engraving!);
                    }
                    catch (Exception)
                    {
                        // 合并填充失败，保持原有边框
                    }
                    _AddFillLines(builder, compound, mergedLines);
                }

                // The result is edges only, so the wire-cloud flag is set.
                IsPointCloudMode = false;
                IsWireCloudMode = true;
                return compound;
            
            // Local function that captures cols, rows, matrix and invert; any index outside the
            // matrix returns false.
            bool cell(int col, int row)
            {
                return col >= 0 && col < cols && row >= 0 && row < rows && (invert ? !matrix[col, row] : matrix[col, row]);
            }

            // Edges that cannot be built are dropped, which can leave a gap in the traced outline.
            void addEdge(Pnt start, Pnt end)
            {
                var e = new BRepBuilderAPI_MakeEdge(start, end);
                if (e.IsDone())
                    builder.Add(compound, e.Edge());
            }
        }

        /// <summary>
        /// 圆点模式构建
        /// </summary>
        protected TopoDS_Shape BuildDataMatrixCircleModules(CodeMatrix matrix, bool invert, int multiplier)
        {
            // Puts one circle edge, plus optional fill lines, at the centre of each sub-cell of
            // every drawn module.
            var (width, height) = GetCodeFrameDimensions(matrix);
            int cols = matrix.Width;
            int rows = matrix.Height;
            if (cols <= 0 || rows <= 0) return null;

            // The same 1 through 5 clamp as the point mode, so each module holds at most 25
            // circles.
            multiplier = Math.Max(1, Math.Min(5, multiplier));
            var builder = new BRep_Builder();
            var compound = new TopoDS_Compound();
            builder.MakeCompound(compound);

            double moduleWidth = width / cols;
            double moduleHeight = height / rows;
            double subModuleWidth = Math.Abs(moduleWidth) / multiplier;
            double subModuleHeight = Math.Abs(moduleHeight) / multiplier;
            
            // 计算圆的半径：使用细分后模块尺寸最小值的 0.42 倍作为半径
            // 这样圆完全在细分后的矩形内，圆点之间会有间隙（子矩形比圆大）
            double radius = Math.Min(subModuleWidth, subModuleHeight) * 0.42; // 稍微小于0.5，留出间隙
            
            // The radius reaches zero only when the frame has zero width or height, and then an
            // empty compound is returned.
            if (radius <= 0)
                return compound; // 如果半径太小，返回空形状

            bool fill = _ShouldFillModules;

            List<(Pnt start, Pnt end)> fillTemplate = null;
            if (fill)
            {
                // The fill template is hatched once from a circle face of the same radius centred
                // at the origin, then translated to each circle centre.
                var tplWire = new BRepBuilderAPI_MakeWire(
                    new BRepBuilderAPI_MakeEdge(new Geom_Circle(new Ax2(new Pnt(0, 0, 0), Dir.DZ), radius)).Edge());
                if (tplWire.IsDone())
                {
                    var tplFace = new BRepBuilderAPI_MakeFace(tplWire.Wire(), true);
                    if (tplFace.IsDone())
                        fillTemplate = _ComputeModuleFillTemplate(tplFace.Face());
                }
            }

            for (int row = 0; row < rows; row++)
            {
                double moduleY = moduleHeight >= 0 ? (height - ((row + 1) * moduleHeight)) : ((row + 1) * moduleHeight);
                for (int col = 0; col < cols; col++)
                {
                    if (invert ? !matrix[col, row] : matrix[col, row])
                    {
                        if (DataMatrixDeleteCenter)
                        {
                            int deleteCount = DataMatrixDeleteCenterCount;
                            int startCol = (cols - deleteCount) / 2;
                            int startRow = (rows - deleteCount) / 2;
                            if (col >= startCol && col < startCol + deleteCount &&
                                row >= startRow && row < startRow + deleteCount)
                            {
                                continue;
                            }
                        }

                        double moduleX = moduleWidth >= 0 ? (col * moduleWidth) : ((col + 1) * moduleWidth);
                        for (int subRow = 0; subRow < multiplier; subRow++)
                        {
                            for (int subCol = 0; subCol < multiplier; subCol++)
                            {
                                // With sub-cells 0.2 by 0.25 the radius is 0.084, so circles 0.2
                                // apart leave a 0.032 gap.
                                double x = moduleX + (subCol + 0.5) * subModuleWidth;
                                double y = moduleY + (subRow + 0.5) * subModuleHeight;

                                var circle = new Geom_Circle(new Ax2(new Pnt(x, y, 0), Dir.DZ), radius);
                                var edge = new BRepBuilderAPI_MakeEdge(circle);
                                if (edge.IsDone())
                                {
                                    // Fill lines are added only when their circle edge was
                                    // created, so no hatch appears without an outline.
                                    builder.Add(compound, edge.Edge());
                                    if (fill)
                                        _AddTranslatedFillLines(builder, compound, fillTemplate, x, y);
                                }
                            }
                        }
                    }
                }
            }

            // Circle edges and fill lines are wires, so the wire-cloud flag is set.
            IsPointCloudMode = false;
            IsWireCloudMode = true;
            return compound;
        }

        #endregion

        /// <summary>
        /// Returns true here; derived classes can override it with their own value.
        /// </summary>
        protected virtual bool SupportsDirectCodeOptions
        {
            get
            {
                return true;
            }
        }
    }
}
