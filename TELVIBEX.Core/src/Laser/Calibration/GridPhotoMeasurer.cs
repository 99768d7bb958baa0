/*
 * Locates a square grid of printed marks in a grayscale photo and reports each mark's offset in
 * millimetres from the centre mark, using a reference rectangle of known size. Analyze validates
 * the inputs and builds two PhotoHomography maps: one from photo pixels to millimetres via the
 * reference corners, and one from photo pixels to grid-index space via the grid corners. It then
 * thresholds and labels blobs with OpenCV and assigns each blob to its nearest grid node.
 * Mm3dCorGrid separately holds a 65×65 correction table and applies bilinearly interpolated x/y/z
 * offsets to 16-bit coordinates.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using OpenCvSharp;

namespace TELVIBEX.Core.Laser.Calibration;

public static class GridPhotoMeasurer
{
    /// <summary>
    /// Caps width*height; for example, a 3500×3500 photo is exactly 12,250,000 pixels.
    /// </summary>
    public const int MaximumPixels = 12250000;
    public static GridPhotoMeasurement Analyze(byte[] gray,int width,int height,GridPhotoSettings settings,System.Threading.CancellationToken cancellationToken=default)
    {
        ArgumentNullException.ThrowIfNull(gray);ArgumentNullException.ThrowIfNull(settings);
        // The products are computed as long so they cannot overflow int, and gray must hold
        // exactly one byte per pixel, row after row.
        if(width<32||height<32||(long)width*height>MaximumPixels||gray.Length!=(long)width*height)throw new InvalidDataException("图片尺寸无效或超过处理上限。");
        int n=settings.GridSize;
        // An odd count guarantees a middle node, which later serves as the origin; for n=5, index
        // 12 is row 2, column 2.
        if(n is<3 or>65||(n&1)==0)throw new InvalidDataException("格点数应为 3～65 的奇数。");
        if(!double.IsFinite(settings.ReferenceWidthMm)||!double.IsFinite(settings.ReferenceHeightMm)||settings.ReferenceWidthMm<=0||settings.ReferenceHeightMm<=0||settings.ReferenceWidthMm>10000||settings.ReferenceHeightMm>10000)throw new InvalidDataException("请填写标定框的实际宽、高（mm）。");
        ValidateQuad(settings.ReferenceCorners,width,height);ValidateQuad(settings.GridCorners,width,height);
        if(settings.Contrast is< 1 or>50)throw new InvalidDataException("识别阈值应为 1～50。");
        double w=settings.ReferenceWidthMm,h=settings.ReferenceHeightMm;
        // 格点角连续从左上顺时针编号。标定角按拍摄方向语义对应
        // 当前设备坐标系的左上、右上、右下、左下。
        var metric=PhotoHomography.Create(settings.ReferenceCorners,
            new[]{new GridPhotoPoint(-w/2,h/2),new GridPhotoPoint(w/2,h/2),
                  new GridPhotoPoint(w/2,-h/2),new GridPhotoPoint(-w/2,-h/2)}); // LT,RT,RB,LB
        // Grid corners map to index space with row 0 at the top, whereas the metric map has y
        // pointing up with the origin at the frame centre.
        var plane=PhotoHomography.Create(settings.GridCorners,
            new[]{new GridPhotoPoint(0,0),new GridPhotoPoint(n-1,0),new GridPhotoPoint(n-1,n-1),new GridPhotoPoint(0,n-1)});
        // Each grid corner, expressed in millimetres, must lie inside the reference frame.
        foreach(var corner in settings.GridCorners)RequireCovered(metric.Map(corner),w,h);
        // The spacing is the shortest quad side divided by n-1 gaps; a 400 px side with n=9 gives
        // 50 px.
        double spacingPixels=Enumerable.Range(0,4).Min(i=>Distance(settings.GridCorners[i],settings.GridCorners[(i+1)%4]))/(n-1);
        if(spacingPixels<8)throw new InvalidDataException("格点太密或照片像素不足，请先用较少格点试刻或换清晰照片。");
        cancellationToken.ThrowIfCancellationRequested();
        using Mat raw=new Mat(height,width,MatType.CV_8UC1);Marshal.Copy(gray,0,raw.Data,gray.Length);
        using Mat blurred=new Mat();Cv2.GaussianBlur(raw,blurred,new Size(3,3),.5,0,BorderTypes.Reflect101);
        // The block is about 1.5 spacings, forced odd with |1, clamped to 15..151, and kept no
        // larger than the smaller image side. A 50 px spacing gives 75.
        int block=Math.Clamp(((int)Math.Round(spacingPixels*1.5))|1,15,151);block=Math.Min(block,(Math.Min(width,height)-1)|1);
        using Mat binary=new Mat();Cv2.AdaptiveThreshold(blurred,binary,255,AdaptiveThresholdTypes.GaussianC,
            settings.BrightMarks?ThresholdTypes.Binary:ThresholdTypes.BinaryInv,
            block,settings.BrightMarks?-settings.Contrast:settings.Contrast);
        using Mat labels=new Mat(),stats=new Mat(),centroids=new Mat();
        // Label 0 is the background, so the loop starts at 1. The stats columns are left, top,
        // width, height and area.
        int components=Cv2.ConnectedComponentsWithStats(binary,labels,stats,centroids,PixelConnectivity.Connectivity8,MatType.CV_32S);
        if(components>200000)throw new InvalidDataException("照片噪点过多，请调整阈值或重新拍摄。");
        var candidates=new List<(GridPhotoPoint point,double distance)>[n*n];for(int i=0;i<candidates.Length;i++)candidates[i]=[];
        for(int k=1;k<components;k++)
        {
            if(k%256==0)cancellationToken.ThrowIfCancellationRequested();
            // Blobs under 3 pixels are dropped as noise.
            if(stats.At<int>(k,4)<3)continue;
            GridPhotoPoint c=new(centroids.At<double>(k,0),centroids.At<double>(k,1));
            // The centroid is mapped into grid units and rounded to the nearest node. err is its
            // distance from that node in spacings, and anything over 0.42 is rejected.
            GridPhotoPoint p=plane.Map(c);int column=(int)Math.Round(p.X),rowTop=(int)Math.Round(p.Y);
            if(column<0||column>=n||rowTop<0||rowTop>=n)continue;
            double err=Distance(p,new GridPhotoPoint(column,rowTop));if(err>.42)continue;
            int left=stats.At<int>(k,0),top=stats.At<int>(k,1),cw=stats.At<int>(k,2),ch=stats.At<int>(k,3);
            var corners=new[]{plane.Map(new GridPhotoPoint(left,top)),plane.Map(new GridPhotoPoint(left+cw,top)),
                plane.Map(new GridPhotoPoint(left+cw,top+ch)),plane.Map(new GridPhotoPoint(left,top+ch))};
            // The blob's bounding box, mapped into grid units, may span at most 0.85 spacing per
            // axis. This rejects blobs that join neighbouring marks.
            if(corners.Max(v=>v.X)-corners.Min(v=>v.X)>.85||corners.Max(v=>v.Y)-corners.Min(v=>v.Y)>.85)continue;
            // Rows are stored bottom-up to match the upward y of the metric map. For n=3, the
            // top-left node goes to index 6 and the bottom-left node to index 0.
            candidates[(n-1-rowTop)*n+column].Add((c,err));
        }
        int[] missing=Enumerable.Range(0,n*n).Where(i=>candidates[i].Count==0).Select(i=>i+1).ToArray();
        // Missing nodes are reported by their 1-based numbers, listing at most 12 of them.
        if(missing.Length>0)throw new InvalidDataException($"缺少 {missing.Length}/{n*n} 个格点（{string.Join(",",missing.Take(12))}）。请使用独立圆点/十字，检查四角和阈值；不要补造缺点。");
        var chosen=new(GridPhotoPoint point,double distance)[n*n];
        for(int i=0;i<chosen.Length;i++)
        {
            var ordered=candidates[i].OrderBy(p=>p.distance).ToArray();
            // With several candidates, the best must be within 0.12 and the runner-up at least
            // 0.28 away. A lone candidate is accepted anywhere up to 0.42.
            if(ordered.Length>1&&(ordered[0].distance>.12||ordered[1].distance<.28))throw new InvalidDataException($"格点 {i+1} 有多个候选，请调整识别区域或阈值。");
            chosen[i]=ordered[0];
        }
        // Because n is odd, n*n/2 is the middle node, so its own sample reads (0,0).
        var center=metric.Map(chosen[n*n/2].point);
        // Each sample stores its 1-based number, its pixel centroid and its millimetre offset from
        // the centre, and every point is re-checked against the frame.
        var samples=chosen.Select((p,i)=>{var measured=metric.Map(p.point);RequireCovered(measured,w,h);return new GridPhotoSample(i+1,p.point.X,p.point.Y,measured.X-center.X,measured.Y-center.Y);}).ToArray();
        // In every cell, the right neighbour must have a larger X and the next stored row a larger
        // Y, and their cross product must be positive. A mirrored or rotated corner choice
        // therefore fails here.
        for(int y=0;y<n-1;y++)for(int x=0;x<n-1;x++)
        {
            var a=samples[y*n+x];var bb=samples[y*n+x+1];var c=samples[(y+1)*n+x];
            if(bb.MeasuredXmm<=a.MeasuredXmm||c.MeasuredYmm<=a.MeasuredYmm||
               (bb.MeasuredXmm-a.MeasuredXmm)*(c.MeasuredYmm-a.MeasuredYmm)-(bb.MeasuredYmm-a.MeasuredYmm)*(c.MeasuredXmm-a.MeasuredXmm)<=0)
                throw new InvalidDataException("格点方向或拓扑不符，请按设计编号重新选择四角。");
        }
        // The result carries a lowercase hex SHA-256 of the pixel buffer and the worst chosen
        // distance in spacings.
        return new GridPhotoMeasurement(settings,Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(gray)).ToLowerInvariant(),samples,chosen.Max(p=>p.distance));
    }
    private static double Distance(GridPhotoPoint a,GridPhotoPoint b)=>Math.Sqrt((a.X-b.X)*(a.X-b.X)+(a.Y-b.Y)*(a.Y-b.Y));
    /// <summary>
    /// Points may exceed ±w/2 or ±h/2 by up to 0.01 mm.
    /// </summary>
    private static void RequireCovered(GridPhotoPoint p,double w,double h){if(Math.Abs(p.X)>w/2+.01||Math.Abs(p.Y)>h/2+.01)throw new InvalidDataException("标定框必须包围全部格点，并与打标面共面。");}
    private static void ValidateQuad(GridPhotoPoint[] p,int width,int height)
    {
        // Each corner must be finite and lie inside the image.
        if(p is null||p.Length!=4||p.Any(v=>!double.IsFinite(v.X)||!double.IsFinite(v.Y)||v.X<0||v.Y<0||v.X>=width||v.Y>=height))
            throw new InvalidDataException("请按顺序选择四个有效角点。");
        double sign=0;
        for(int i=0;i<4;i++)
        {
            var a=p[i];var b=p[(i+1)%4];var c=p[(i+2)%4];
            // This is the turn direction at vertex b. All four turns must share a sign, so a
            // crossed (bow-tie) or concave quad fails.
            double cross=(b.X-a.X)*(c.Y-b.Y)-(b.Y-a.Y)*(c.X-b.X);
            // Each side must be at least 20 px long, and |cross| below 1 counts as collinear.
            if(Distance(a,b)<20||Math.Abs(cross)<1||(i>0&&Math.Sign(cross)!=Math.Sign(sign)))
                throw new InvalidDataException("四角顺序错误、交叉或区域过小。");
            sign=cross;
        }
    }
}

/// <summary>
/// Stores eight projective coefficients, with the ninth fixed at 1.
/// </summary>
public sealed class PhotoHomography
{
    private readonly double[] h;
    private PhotoHomography(double[] coefficients)=>h=coefficients;
    public GridPhotoPoint Map(GridPhotoPoint p)
    {
        double denominator=h[6]*p.X+h[7]*p.Y+1;
        // A near-zero denominator would send the point to infinity, so it is rejected.
        if(!double.IsFinite(denominator)||Math.Abs(denominator)<1e-12)throw new InvalidDataException("透视变换退化。");
        var q=new GridPhotoPoint((h[0]*p.X+h[1]*p.Y+h[2])/denominator,(h[3]*p.X+h[4]*p.Y+h[5])/denominator);
        if(!double.IsFinite(q.X)||!double.IsFinite(q.Y))throw new InvalidDataException("透视坐标无效。");
        return q;
    }
    public static PhotoHomography Create(IReadOnlyList<GridPhotoPoint> from,IReadOnlyList<GridPhotoPoint> to)
    {
        if(from.Count!=4||to.Count!=4)throw new ArgumentException("Four correspondences required.");
        // This is an 8×9 augmented system, with two rows per correspondence, e.g.
        // h0·x+h1·y+h2−h6·x·X−h7·y·X=X.
        var a=new double[8,9];
        for(int i=0;i<4;i++)
        {
            var s=from[i];var d=to[i];int r=i*2;
            a[r,0]=s.X;a[r,1]=s.Y;a[r,2]=1;a[r,6]=-d.X*s.X;a[r,7]=-d.X*s.Y;a[r,8]=d.X;
            a[r+1,3]=s.X;a[r+1,4]=s.Y;a[r+1,5]=1;a[r+1,6]=-d.Y*s.X;a[r+1,7]=-d.Y*s.Y;a[r+1,8]=d.Y;
        }
        // Gauss-Jordan elimination with partial pivoting leaves the solution in column 8.
        for(int col=0;col<8;col++)
        {
            int pivot=col;for(int row=col+1;row<8;row++)if(Math.Abs(a[row,col])>Math.Abs(a[pivot,col]))pivot=row;
            // A near-zero pivot means the corners do not define a unique mapping.
            if(Math.Abs(a[pivot,col])<1e-10)throw new InvalidDataException("四角不能建立有效透视变换。");
            for(int j=col;j<9;j++)(a[col,j],a[pivot,j])=(a[pivot,j],a[col,j]);
            double divisor=a[col,col];for(int j=col;j<9;j++)a[col,j]/=divisor;
            for(int row=0;row<8;row++)if(row!=col)
            {
                double factor=a[row,col];
                for(int j=col;j<9;j++)a[row,j]-=factor*a[col,j];
            }
        }
        return new(Enumerable.Range(0,8).Select(i=>a[i,8]).ToArray());
    }
}

/// <summary>
/// Nodes are stored row-major, so index = y*65 + x.
/// </summary>
public sealed class Mm3dCorGrid
{
    public const int GridSize=65;
    public const int PointCount=GridSize*GridSize;
    /// <summary>
    /// Each record holds three little-endian int32 values (x, y, z). Parsing divides them by 10 and
    /// writing multiplies by 10, so 12345 becomes 1234 and is written back as 12340.
    /// </summary>
    public const int BytesPerPoint=12;
    public const int BinaryLength=PointCount*BytesPerPoint;
    public const int NormalizedLength=PointCount*6;
    /// <summary>
    /// X and Y deltas are clamped to −8192..8191, while z uses the full short range.
    /// </summary>
    public const short XyMinimum=-8192;
    public const short XyMaximum=8191;
    private readonly short[] _dx;
    private readonly short[] _dy;
    private readonly short[] _dz;
    /// <summary>
    /// Built lazily once from a zero-filled buffer, so every delta is zero and Apply returns its
    /// input unchanged.
    /// </summary>
    private static readonly Lazy<Mm3dCorGrid> IdentityValue=new(()=>Parse(new byte[BinaryLength]));

    private Mm3dCorGrid(short[] dx,short[] dy,short[] dz,string sourceSha256)
    {
        _dx=dx;
        _dy=dy;
        _dz=dz;
        SourceSha256=sourceSha256??string.Empty;
    }

    public string SourceSha256 { get; }

    public static Mm3dCorGrid Identity=>IdentityValue.Value;

    /// <summary>
    /// Scans every z delta and returns true at the first non-zero one.
    /// </summary>
    public bool HasZ
    {
        get
        {
            for(int i=0;i<_dz.Length;i++)
            {
                if(_dz[i]!=0)return true;
            }
            return false;
        }
    }

    public short GetDx(int xIndex,int yIndex)=>_dx[CheckedIndex(xIndex,yIndex)];

    public short GetDy(int xIndex,int yIndex)=>_dy[CheckedIndex(xIndex,yIndex)];

    public short GetDz(int xIndex,int yIndex)=>_dz[CheckedIndex(xIndex,yIndex)];

    public static Mm3dCorGrid Parse(ReadOnlySpan<byte> data)
    {
        // The input must be 4225 records of 12 bytes, which is 50,700 bytes.
        if(data.Length!=BinaryLength)
            throw new InvalidDataException($"MM3D COR V1 must be exactly {BinaryLength:N0} bytes; got {data.Length:N0}.");

        var dx=new short[PointCount];
        var dy=new short[PointCount];
        var dz=new short[PointCount];
        for(int i=0;i<PointCount;i++)
        {
            int offset=i*BytesPerPoint;
            int xNanometers=BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset,4));
            int yNanometers=BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset+4,4));
            int zNanometers=BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset+8,4));
            dx[i]=(short)Math.Clamp(xNanometers/10,XyMinimum,XyMaximum);
            dy[i]=(short)Math.Clamp(yNanometers/10,XyMinimum,XyMaximum);
            dz[i]=(short)Math.Clamp(zNanometers/10,short.MinValue,short.MaxValue);
        }

        // The hash covers the raw input bytes, not the clamped values.
        string sourceSha256=Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant();
        return new Mm3dCorGrid(dx,dy,dz,sourceSha256);
    }

    public static Mm3dCorGrid Load(string path)
    {
        if(string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("A COR file path is required.",nameof(path));
        return Parse(File.ReadAllBytes(path));
    }

    public byte[] ToCorBytes()
    {
        var data=new byte[BinaryLength];
        for(int i=0;i<PointCount;i++)
        {
            int offset=i*BytesPerPoint;
            // Values truncated or clamped during Parse do not come back to their original bytes.
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(offset,4),_dx[i]*10);
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(offset+4,4),_dy[i]*10);
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(offset+8,4),_dz[i]*10);
        }
        return data;
    }

    /// <summary>
    /// Writes 6 bytes per node (three int16), 25,350 bytes in total, with z written as zero when
    /// includeZ is false.
    /// </summary>
    public byte[] ToNormalizedBytes(bool includeZ)
    {
        var data=new byte[NormalizedLength];
        for(int i=0;i<PointCount;i++)
        {
            int offset=i*6;
            BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(offset,2),_dx[i]);
            BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(offset+2,2),_dy[i]);
            BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(offset+4,2),includeZ?_dz[i]:(short)0);
        }
        return data;
    }

    public (short X,short Y) Apply2D(short x,short y)
    {
        // The interpolated z delta is computed but discarded.
        GetInterpolatedDelta(x,y,out int dx,out int dy,out _);
        return (SaturatingAdd(x,dx),SaturatingAdd(y,dy));
    }

    public (short X,short Y,short Z) Apply3D(short x,short y,short z)
    {
        return Apply3D(x,y,z,out _);
    }

    public (short X,short Y,short Z) Apply3D(short x,short y,short z,out int focusDelta)
    {
        GetInterpolatedDelta(x,y,out int dx,out int dy,out int dz);
        // focusDelta is the interpolated z delta before saturation.
        focusDelta=dz;
        return (SaturatingAdd(x,dx),SaturatingAdd(y,dy),SaturatingAdd(z,dz));
    }

    private void GetInterpolatedDelta(short x,short y,out int dx,out int dy,out int dz)
    {
        // The XOR shifts −32768..32767 to 0..65535. For example, x=0 becomes 32768, which is cell
        // 32 with fraction 0, the centre node.
        int scaledX=unchecked((ushort)x)^0x8000;
        int scaledY=unchecked((ushort)y)^0x8000;
        // The upper 6 bits give cell 0..63, so i10/i11 reach at most column 64 and stay in range.
        int xIndex=scaledX>>10;
        int yIndex=scaledY>>10;
        // The low 10 bits are the position inside the cell, out of 1024.
        int fx=scaledX&1023;
        int fy=scaledY&1023;
        int i00=yIndex*GridSize+xIndex;
        int i10=i00+1;
        int i01=i00+GridSize;
        int i11=i01+1;

        dx=Bilinear(_dx,i00,i10,i01,i11,fx,fy);
        dy=Bilinear(_dy,i00,i10,i01,i11,fx,fy);
        dz=Bilinear(_dz,i00,i10,i01,i11,fx,fy);
    }

    private static int Bilinear(short[] values,int i00,int i10,int i01,int i11,int fx,int fy)
    {
        int bottom=Lerp(values[i00],values[i10],fx);
        int top=Lerp(values[i01],values[i11],fx);
        return Lerp(bottom,top,fy);
    }

    /// <summary>
    /// Computes a+(b−a)·f/1024 in long to avoid overflow. The shift rounds toward negative
    /// infinity, so a=0, b=−1, f=512 gives −1.
    /// </summary>
    private static int Lerp(int a,int b,int fraction)=>a+(int)((long)(b-a)*fraction>>10);

    /// <summary>
    /// The sum is clamped to the short range instead of wrapping.
    /// </summary>
    private static short SaturatingAdd(short value,int delta)
        =>(short)Math.Clamp(value+delta,short.MinValue,short.MaxValue);

    private static int CheckedIndex(int xIndex,int yIndex)
    {
        // The uint cast also rejects negative indices.
        if((uint)xIndex>=GridSize)throw new ArgumentOutOfRangeException(nameof(xIndex));
        if((uint)yIndex>=GridSize)throw new ArgumentOutOfRangeException(nameof(yIndex));
        return yIndex*GridSize+xIndex;
    }
}
