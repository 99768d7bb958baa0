/*
 * Finds the surface height at an XY point of a triangle mesh by casting a vertical ray. The
 * constructor sorts every triangle into a fixed 100 by 100 grid laid over the vertices' XY bounds.
 * GetZ then tests only the triangles in the one cell holding the query point. Both lists are kept
 * by reference and read on every query, so they must not change after construction.
 */
using System;
using System.Collections.Generic;
using TELVIBEX.Occt;

public class MeshRayCaster
{
    private List<Pnt> _verts;
    private List<int> _inds;
    
    // Basit bir grid hash haritası
    private double _minX, _minY, _stepX, _stepY;
    private int _gridW, _gridH;
    /// <summary>
    /// Indexed [column, row]; a cell left null has no triangle over it.
    /// </summary>
    private List<int>[,] _grid; // Her grid hucresine dusen ucgenlerin indis listesi

    public MeshRayCaster(List<Pnt> vertices, List<int> indices)
    {
        _verts = vertices;
        _inds = indices;

        double maxX = double.MinValue, maxY = double.MinValue;
        _minX = double.MaxValue; _minY = double.MaxValue;

        foreach (var v in vertices)
        {
            if (v.X < _minX) _minX = v.X; if (v.X > maxX) maxX = v.X;
            if (v.Y < _minY) _minY = v.Y; if (v.Y > maxY) maxY = v.Y;
        }

        _gridW = 100; // 100x100 grid (100 boyunda 10k cell)
        _gridH = 100;
        // The 0.1 margin keeps the step above zero when all vertices share an X or Y. For X from 0
        // to 19.9 the step is 0.2, so x = 5 lands in column 25.
        _stepX = (maxX - _minX + 0.1) / _gridW;
        _stepY = (maxY - _minY + 0.1) / _gridH;

        _grid = new List<int>[_gridW, _gridH];
        int numTris = indices.Count / 3;

        // A triangle goes into every cell its XY bounding box touches, so a cell may list
        // triangles that do not actually cover it; GetZ's exact test sorts that out.
        for (int i = 0; i < numTris; i++)
        {
            Pnt p1 = vertices[indices[i * 3]];
            Pnt p2 = vertices[indices[i * 3 + 1]];
            Pnt p3 = vertices[indices[i * 3 + 2]];

            int minGx = GetGridX(Math.Min(p1.X, Math.Min(p2.X, p3.X)));
            int maxGx = GetGridX(Math.Max(p1.X, Math.Max(p2.X, p3.X)));
            int minGy = GetGridY(Math.Min(p1.Y, Math.Min(p2.Y, p3.Y)));
            int maxGy = GetGridY(Math.Max(p1.Y, Math.Max(p2.Y, p3.Y)));

            for (int gx = minGx; gx <= maxGx; gx++)
                for (int gy = minGy; gy <= maxGy; gy++)
                {
                    if (_grid[gx, gy] == null) _grid[gx, gy] = new List<int>();
                    _grid[gx, gy].Add(i);
                }
        }
    }

    /// <summary>
    /// Clamping sends points outside the bounds to an edge cell, where the triangle test rejects
    /// them and GetZ returns NaN.
    /// </summary>
    private int GetGridX(double v) => Math.Max(0, Math.Min(_gridW - 1, (int)((v - _minX) / _stepX)));
    private int GetGridY(double v) => Math.Max(0, Math.Min(_gridH - 1, (int)((v - _minY) / _stepY)));

    /// <summary>
    /// Verilen XY noktasına dik aşağı/yukarı ray atar, üçgenlere çarparsa Z değerini döndürür.
    /// NaN dönerse eksen üstünde üçgen yok (kasa dışı/boşluk).
    /// </summary>
    public double GetZ(double x, double y)
    {
        int gx = GetGridX(x);
        int gy = GetGridY(y);

        var cell = _grid[gx, gy];
        if (cell == null) return double.NaN;

        double bestZ = double.NaN;

        foreach (int triIdx in cell)
        {
            Pnt p1 = _verts[_inds[triIdx * 3]];
            Pnt p2 = _verts[_inds[triIdx * 3 + 1]];
            Pnt p3 = _verts[_inds[triIdx * 3 + 2]];

            if (PointInTriangle(x, y, p1, p2, p3, out double z))
            {
                // Where triangles overlap in XY, such as a top and bottom surface, the highest one
                // wins.
                if (double.IsNaN(bestZ) || z > bestZ)
                    bestZ = z;
            }
        }

        return bestZ;
    }

    private bool PointInTriangle(double px, double py, Pnt p1, Pnt p2, Pnt p3, out double z)
    {
        z = 0;
        // Barycentric 2D coordinates
        double denom = 0.5 * (-p2.Y * p3.X + p1.Y * (-p2.X + p3.X) + p1.X * (p2.Y - p3.Y) + p2.X * p3.Y);
        // Triangles seen edge-on from above have near-zero XY area and are skipped.
        if (Math.Abs(denom) < 1e-9) return false;

        double s = 1.0 / (2.0 * denom) * (p1.Y * p3.X - p1.X * p3.Y + (p3.Y - p1.Y) * px + (p1.X - p3.X) * py);
        double t = 1.0 / (2.0 * denom) * (p1.X * p2.Y - p1.Y * p2.X + (p1.Y - p2.Y) * px + (p2.X - p1.X) * py);

        // Points on an edge or vertex count as inside.
        if (s >= 0 && t >= 0 && (1.0 - s - t) >= 0)
        {
            z = p1.Z * (1.0 - s - t) + p2.Z * s + p3.Z * t;
            return true;
        }
        return false;
    }
}
