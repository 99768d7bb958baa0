/*
 * For every matrix row, run in parallel, finds each horizontal run of dark modules and covers that
 * run's rectangle with hatch geometry. The geometry is either horizontal or vertical lines, built
 * in one of three ways. Bow makes one zigzag polygon wire. ParallelNoConnect makes separate edges
 * whose direction alternates. Any other style makes separate edges that all point the same way.
 * Rows are flipped so that row 0 lies at the top of `height`, and all shapes from all rows go into
 * one shared thread-safe bag.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes.Primitives
{
    /// <summary>
    /// CodeBase 形状 - 二维码/条形码
    /// </summary>
    public abstract partial class CodeBase : Text, IResizableShape, IDisplayPoint2DProvider
    {
        #region 辅助方法

        /// <summary>
        /// 填充图案：对每一行连续的黑色模块生成填充线
        /// </summary>
        private ConcurrentBag<TopoDS_Shape> _Pattern(CodeMatrix matrix, int cols, double height, double moduleWidth, double moduleHeight, double lineSpacing, bool isHorizontal, HatchStyle fillStyle)
        {
            // This is a concurrent bag because several row workers add to it at once, so the order
            // of the returned shapes does not follow row or column order.
            var tempShapes = new ConcurrentBag<TopoDS_Shape>();

            // Each iteration handles a single row. Rows share no state except the bag.
            Parallel.For(0, matrix.Height, y =>
            {
                // Y坐标需要从上往下计算
                double realY = height - (y + 1) * moduleHeight;
                // realY is the bottom edge of the row band and realNextY is its top. For example,
                // with height 10 and moduleHeight 1, row 0 gives realY 9 and realNextY 10.
                double realNextY = realY + moduleHeight;

                // x also jumps forward past each handled run at the end of the body, so every dark
                // module is covered by exactly one run.
                for (int x = 0; x < cols; x++)
                {
                    // 检查是否为黑色模块
                    bool isDark = Invert ? !matrix[x, y] : matrix[x, y];

                    // Invert swaps which modules count as dark. The matrix is indexed column
                    // first, then row.
                    if (isDark)
                    {
                        // 找到连续的黑色区域宽度
                        int blackWidth = 1;
                        // This grows the run while the next module is dark and still inside cols.
                        // For example, if modules 2, 3 and 4 are dark and 5 is light, then x=2
                        // gives blackWidth 3.
                        while (x + blackWidth < cols)
                        {
                            bool nextDark = Invert ? !matrix[x + blackWidth, y] : matrix[x + blackWidth, y];
                            if (!nextDark)
                                break;
                            blackWidth++;
                        }

                        double startX = x * moduleWidth;
                        // The run rectangle spans startX to startX+rectWidth by realY to
                        // realNextY. For example, moduleWidth 0.5, x=2 and blackWidth 3 give
                        // startX 1.0 and rectWidth 1.5.
                        double rectWidth = blackWidth * moduleWidth;

                        if (isHorizontal)
                        {
                            // 水平线填充
                            int maxLines = (int)(Math.Abs(moduleHeight) / lineSpacing);
                            // Forcing at least two lines covers both edges of the band and keeps
                            // the divisor maxLines-1 from being zero.
                            if (maxLines < 2) maxLines = 2;
                            // For example, moduleHeight 1 and lineSpacing 0.3 give 3 lines with
                            // step 0.5, at offsets 0, 0.5 and 1.0. The step keeps the sign of
                            // moduleHeight even though the count uses its absolute value.
                            double lineStep = moduleHeight / (maxLines - 1);

                            if (fillStyle == HatchStyle.Bow)
                            {
                                // 弓形填充 - 使用Polygon
                                var polygon = new BRepBuilderAPI_MakePolygon();
                                // The wire starts at the left end of the first line. Index 0 adds
                                // the right end, odd indices go right then left, and even indices
                                // go left then right. Adjacent lines are therefore joined at
                                // alternating ends into one continuous zigzag.
                                polygon.Add(new Pnt(startX, realY, 0));
                                for (int lineIdx = 0; lineIdx < maxLines; lineIdx++)
                                {
                                    double yPos = realY + lineIdx * lineStep;
                                    if (lineIdx == 0)
                                    {
                                        polygon.Add(new Pnt(startX + rectWidth, yPos, 0));
                                    }
                                    else if (lineIdx % 2 != 0)
                                    {
                                        polygon.Add(new Pnt(startX + rectWidth, yPos, 0));
                                        polygon.Add(new Pnt(startX, yPos, 0));
                                    }
                                    else
                                    {
                                        polygon.Add(new Pnt(startX, yPos, 0));
                                        polygon.Add(new Pnt(startX + rectWidth, yPos, 0));
                                    }
                                }
                                // If the polygon could not be built, this run adds no shape.
                                if (polygon.IsDone())
                                {
                                    tempShapes.Add(polygon.Wire());
                                }
                            }
                            else if (fillStyle == HatchStyle.ParallelNoConnect)
                            {
                                // 平行线不连接
                                for (int lineIdx = 0; lineIdx < maxLines; lineIdx++)
                                {
                                    double yPos = realY + lineIdx * lineStep;
                                    // The direction alternates from line to line, but each line is
                                    // its own edge with no connecting segment.
                                    bool leftToRight = (lineIdx % 2 == 0);

                                    Pnt p1 = new Pnt(leftToRight ? startX : (startX + rectWidth), yPos, 0);
                                    Pnt p2 = new Pnt(leftToRight ? (startX + rectWidth) : startX, yPos, 0);

                                    var edge = new BRepBuilderAPI_MakeEdge(p1, p2).Edge();
                                    tempShapes.Add(edge);
                                }
                            }
                            else
                            {
                                // Parallel - 从左到右的平行线
                                for (int lineIdx = 0; lineIdx < maxLines; lineIdx++)
                                {
                                    // Every line runs from left to right.
                                    double yPos = realY + lineIdx * lineStep;
                                    Pnt p1 = new Pnt(startX, yPos, 0);
                                    Pnt p2 = new Pnt(startX + rectWidth, yPos, 0);

                                    var edge = new BRepBuilderAPI_MakeEdge(p1, p2).Edge();
                                    tempShapes.Add(edge);
                                }
                            }
                        }
                        else
                        {
                            // 垂直线填充
                            int maxLines = (int)(Math.Abs(rectWidth) / lineSpacing);
                            if (maxLines < 2) maxLines = 2;
                            // Here the line count comes from the run width instead of the module
                            // height, with the same minimum of two. For example, rectWidth 1.5 and
                            // lineSpacing 0.5 give 3 lines at x offsets 0, 0.75 and 1.5.
                            double lineStep = rectWidth / (maxLines - 1);

                            if (fillStyle == HatchStyle.Bow)
                            {
                                // 弓形填充 - 使用Polygon
                                var polygon = new BRepBuilderAPI_MakePolygon();
                                // The vertical zigzag starts at the top-left corner, and index 0
                                // goes down to the bottom. Odd indices add bottom then top, and
                                // even indices add top then bottom.
                                polygon.Add(new Pnt(startX, realNextY, 0));
                                for (int lineIdx = 0; lineIdx < maxLines; lineIdx++)
                                {
                                    double xPos = startX + lineIdx * lineStep;
                                    if (lineIdx == 0)
                                    {
                                        polygon.Add(new Pnt(xPos, realY, 0));
                                    }
                                    else if (lineIdx % 2 != 0)
                                    {
                                        polygon.Add(new Pnt(xPos, realY, 0));
                                        polygon.Add(new Pnt(xPos, realNextY, 0));
                                    }
                                    else
                                    {
                                        polygon.Add(new Pnt(xPos, realNextY, 0));
                                        polygon.Add(new Pnt(xPos, realY, 0));
                                    }
                                }
                                if (polygon.IsDone())
                                {
                                    tempShapes.Add(polygon.Wire());
                                }
                            }
                            else if (fillStyle == HatchStyle.ParallelNoConnect)
                            {
                                // 平行线不连接
                                for (int lineIdx = 0; lineIdx < maxLines; lineIdx++)
                                {
                                    double xPos = startX + lineIdx * lineStep;
                                    // Even-indexed lines point downward and odd ones point upward,
                                    // each as a separate edge.
                                    bool topToBottom = (lineIdx % 2 == 0);

                                    Pnt p1 = new Pnt(xPos, topToBottom ? realNextY : realY, 0);
                                    Pnt p2 = new Pnt(xPos, topToBottom ? realY : realNextY, 0);

                                    var edge = new BRepBuilderAPI_MakeEdge(p1, p2).Edge();
                                    tempShapes.Add(edge);
                                }
                            }
                            else
                            {
                                // Parallel - 从上到下的平行线
                                for (int lineIdx = 0; lineIdx < maxLines; lineIdx++)
                                {
                                    double xPos = startX + lineIdx * lineStep;
                                    // Every vertical line runs from the top of the band to the
                                    // bottom.
                                    Pnt p1 = new Pnt(xPos, realNextY, 0);
                                    Pnt p2 = new Pnt(xPos, realY, 0);

                                    var edge = new BRepBuilderAPI_MakeEdge(p1, p2).Edge();
                                    tempShapes.Add(edge);
                                }
                            }
                        }

                        // 跳过已处理的黑色区域
                        x += blackWidth - 1;
                    }
                }
            });

            // The bag holds the edges and wires from every dark run in every row.
            return tempShapes;
        }

        #endregion
    }
}
