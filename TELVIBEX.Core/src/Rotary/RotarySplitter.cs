/*
 * Cuts a shape into consecutive strips along X or Y and moves each strip so its center sits at the
 * origin on that axis. Split divides the bounding-box extent on the chosen axis into strips of
 * SplitSize, walking down from the max end. Each strip becomes a rectangular planar face at Z=0,
 * widened by Overlap, that is intersected with the source by a boolean common. Strips with edges
 * are translated by minus their center and returned with that center and their index, so indices
 * can have gaps.
 */
using System;
using System.Collections.Generic;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Rotary
{
    public class RotarySplitter
    {
        private RotaryConfig _config;

        public RotarySplitter(RotaryConfig config)
        {
            _config = config;
        }

        public List<SliceResult> Split(TopoDS_Shape sourceShape)
        {
            var results = new List<SliceResult>();
            // A null shape or missing bounding box gives an empty list.
            if (sourceShape == null) return results;

            Bnd_Box box = sourceShape.BoundingBox();
            if (box == null)
            {
                return results;
            }

            // Direction X selects X as the strip axis; Y uses Y.
            bool isRotationAxisX = _config.AxisDirection == RotaryAxisDirection.X;
            double min, max;

            if (isRotationAxisX)
            {
                min = box.CornerMin().X;
                max = box.CornerMax().X;
            }
            else // Y axis
            {
                min = box.CornerMin().Y;
                max = box.CornerMax().Y;
            }

            double totalLen = max - min;
            double sliceSize = _config.SplitSize;
            // A SplitSize of 0.1 or less falls back to 1.0, which also keeps the strip count below
            // bounded.
            if (sliceSize <= 0.1) sliceSize = 1.0; 

            // Ceiling covers a partial last strip: extent 25 with size 10 gives 3 strips, and zero
            // extent gives none.
            int count = (int)Math.Ceiling(totalLen / sliceSize);

            for (int i = 0; i < count; i++)
            {
                // Overlap widens each strip on both sides. With max 30, size 10, overlap 1 and i
                // 0, start is 31 and end is 19.
                double start = max - (i * sliceSize) + _config.Overlap;
                double end = max - ((i + 1) * sliceSize) - _config.Overlap;

                // The center ignores overlap, so it is the nominal midpoint: 25 in that example.
                double sliceCenter = max - (i + 0.5) * sliceSize;

                BRepBuilderAPI_MakePolygon poly = new BRepBuilderAPI_MakePolygon();
                // For safety, we make the cutting face large.
                if (isRotationAxisX)
                {
                    // The face reaches 10 units past the box on the cross axis so the cut spans
                    // its full width.
                    double margin_y = box.CornerMin().Y - 10;
                    double margin_y2 = box.CornerMax().Y + 10;
                    poly.Add(new Pnt(end, margin_y, 0));
                    poly.Add(new Pnt(start, margin_y, 0));
                    poly.Add(new Pnt(start, margin_y2, 0));
                    poly.Add(new Pnt(end, margin_y2, 0));
                }
                else
                {
                    double margin_x = box.CornerMin().X - 10;
                    double margin_x2 = box.CornerMax().X + 10;
                    poly.Add(new Pnt(margin_x, end, 0));
                    poly.Add(new Pnt(margin_x2, end, 0));
                    poly.Add(new Pnt(margin_x2, start, 0));
                    poly.Add(new Pnt(margin_x, start, 0));
                }
                poly.Close();
                
                BRepBuilderAPI_MakeFace wireToFace = new BRepBuilderAPI_MakeFace(poly.Wire());
                // A failed face or boolean step skips only this strip.
                if (!wireToFace.IsDone()) continue;

                TopoDS_Face face = wireToFace.Face();
                BRepAlgoAPI_Common common = new BRepAlgoAPI_Common(sourceShape, face);
                if (!common.IsDone()) continue;

                TopoDS_Shape slice = common.Shape();
                if (slice == null) continue;

                // Strips that miss the shape produce no edges and are dropped.
                bool hasEdges = new TopExp_Explorer(slice, TopAbs_ShapeEnum.TopAbs_EDGE, TopAbs_ShapeEnum.TopAbs_SHAPE).More();
                if (!hasEdges) continue;

                Trsf trsf = new Trsf();
                if (_config.AxisDirection == RotaryAxisDirection.X)
                {
                    trsf.SetTranslation(new Vec(-sliceCenter, 0, 0));
                }
                else
                {
                    trsf.SetTranslation(new Vec(0, -sliceCenter, 0));
                }

                // The true argument asks for the geometry to be copied rather than only relocated.
                BRepBuilderAPI_Transform transformer = new BRepBuilderAPI_Transform(slice, trsf, true);
                TopoDS_Shape positionedSlice = transformer.Shape();

                results.Add(new SliceResult
                {
                    Shape = positionedSlice,
                    Position = sliceCenter,
                    Index = i
                });
            }

            return results;
        }

        public struct SliceResult
        {
            public TopoDS_Shape Shape;
            public double Position;
            public int Index;
        }
    }
}
