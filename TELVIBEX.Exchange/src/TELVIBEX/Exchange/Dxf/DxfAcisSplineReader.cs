/*
 * Turns the fields of one ACIS spline record into an OCCT B-spline surface or curve plus the
 * parameter range it is trimmed to. A reader wraps a single record, and a cursor moves forward
 * through its fields and never rewinds. ReadSurface or ReadCurve pulls and checks each field in a
 * fixed order through Read, Expect, Number and Integer. Any mismatch throws InvalidDataException
 * naming the record. Text and binary encodings share one path but differ in subtype names, how
 * flags are written, and a block of extra fields that only binary records carry.
 */
namespace TELVIBEX.Exchange.Dxf;

using TELVIBEX.Occt;

/// <summary>
/// Reads the exact spline subtypes that can define complete B-Rep faces and edges.
/// </summary>
internal sealed class DxfAcisSplineReader
{
    /// <summary>
    /// Closed parameter range. Contains rejects NaN and infinities and widens both ends by the
    /// tolerance, so [0, 1] with tolerance 0.1 accepts 1.05.
    /// </summary>
    public readonly record struct Interval(double First, double Last)
    {
        public bool Contains(double value, double tolerance = 0.0) =>
            double.IsFinite(value) && value >= First - tolerance && value <= Last + tolerance;
    }

    public readonly record struct SurfaceDomain(Interval U, Interval V);

    #region 字段

    private DxfAcisRecords.Record _record;
    private DxfAcisRecords _model;
    private System.Threading.CancellationToken _cancellationToken;
    /// <summary>
    /// Index of the next field to read; it starts at 2, so the first two fields of the record are
    /// never read here.
    /// </summary>
    private int _index;

    #endregion

    public DxfAcisSplineReader(DxfAcisRecords.Record record, DxfAcisRecords model, System.Threading.CancellationToken token)
    {
        _record = record;
        _model = model;
        _cancellationToken = token;
        _index = 2;
    }

    /// <summary>
    /// Fields are read in this order: kind, the two degrees, four fixed flags, the two knot counts,
    /// the U then V knots, the poles, the fit tolerance, the binary-only block, "}" and then the
    /// domain bounds.
    /// </summary>
    public Geom_BSplineSurface ReadSurface(out SurfaceDomain domain)
    {
        BeginDefinition("exactsur", "exact_spl_sur");
        bool rational = ReadKind();
        int uDegree = Integer();
        int vDegree = Integer();
        ReadFlag("open", 0); // U periodicity
        ReadFlag("open", 0); // V periodicity
        ReadFlag("none", 0); // U closure
        ReadFlag("none", 0); // V closure
        int uPointCount = Integer();
        int vPointCount = Integer();
        KnotAxis u = ReadAxis(uDegree, uPointCount);
        KnotAxis v = ReadAxis(vDegree, vPointCount);
        // Checks the count before the OCCT arrays are allocated, so a huge count from the file
        // fails cheaply; the long product cannot overflow.
        RequireControlPoints((long)u.PoleCount * v.PoleCount, rational);
        using TColgp_Array2OfPnt poles = new(1, u.PoleCount, 1, v.PoleCount);
        using TColStd_Array2OfReal weights = rational ? new(1, u.PoleCount, 1, v.PoleCount) : null!;
        // U varies fastest: the record lists every pole of the first V row before the next row,
        // and each pole's weight follows its point.
        for (int j = 1; j <= v.PoleCount; j++)
        {
            for (int i = 1; i <= u.PoleCount; i++)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                poles.SetValue(i, j, Point());
                if (rational)
                {
                    weights.SetValue(i, j, Weight());
                }
            }
        }
        ReadFitTolerance();
        // These binary fields are only checked against fixed values or skipped; nothing from them
        // reaches the result.
        if (_model.IsBinary)
        {
            SkipDiscontinuities();
            SkipDiscontinuities();
            Expect(false);
            ReadDefaultInterval();
            ReadDefaultInterval();
            Expect(0.0);
        }
        Expect("}");
        // The bounds come after the closing brace; a missing bound falls back to the matching end
        // of the knot range.
        domain = new(ReadInterval(u.Domain), ReadInterval(v.Domain));
        RequireEnd();
        using TColStd_Array1OfReal uKnots = u.MakeKnots();
        using TColStd_Array1OfReal vKnots = v.MakeKnots();
        using TColStd_Array1OfInteger uMultiplicities = u.MakeMultiplicities();
        using TColStd_Array1OfInteger vMultiplicities = v.MakeMultiplicities();
        return rational
            ? new Geom_BSplineSurface(poles, weights, uKnots, vKnots, uMultiplicities, vMultiplicities, uDegree, vDegree)
            : new Geom_BSplineSurface(poles, uKnots, vKnots, uMultiplicities, vMultiplicities, uDegree, vDegree);
    }

    /// <summary>
    /// Same layout as ReadSurface with one axis; here the knot count is read inline.
    /// </summary>
    public Geom_BSplineCurve ReadCurve(out Interval domain)
    {
        BeginDefinition("exactcur", "exact_int_cur");
        bool rational = ReadKind();
        int degree = Integer();
        ReadFlag("open", 0); // Periodicity
        KnotAxis axis = ReadAxis(degree, Integer());
        RequireControlPoints(axis.PoleCount, rational);
        using TColgp_Array1OfPnt poles = new(1, axis.PoleCount);
        using TColStd_Array1OfReal weights = rational ? new(1, axis.PoleCount) : null!;
        for (int i = 1; i <= axis.PoleCount; i++)
        {
            _cancellationToken.ThrowIfCancellationRequested();
            poles.SetValue(i, Point());
            if (rational)
            {
                weights.SetValue(i, Weight());
            }
        }
        ReadFitTolerance();
        if (_model.IsBinary)
        {
            Expect("null_surface");
            Expect("null_surface");
            Expect("nullbs");
            Expect("nullbs");
            Expect(false);
            Expect(false);
            SkipDiscontinuities();
            Expect(0.0);
            ReadDefaultInterval();
            Expect(0.0);
            Expect(0.0);
        }
        Expect("}");
        domain = ReadInterval(axis.Domain);
        RequireEnd();
        using TColStd_Array1OfReal knots = axis.MakeKnots();
        using TColStd_Array1OfInteger multiplicities = axis.MakeMultiplicities();
        return rational ? new(poles, weights, knots, multiplicities, degree) : new(poles, knots, multiplicities, degree);
    }

    /// <summary>
    /// The subtype name depends on the encoding. Binary records add a version that must lie between
    /// 20000 and the model's version, followed by 0.0. Text records may carry an optional "full"
    /// word, which is skipped.
    /// </summary>
    private void BeginDefinition(string textType, string binaryType)
    {
        Expect("{");
        object subtype = Read();
        if (!Equals(subtype, _model.IsBinary ? binaryType : textType))
        {
            throw Invalid($"unsupported subtype '{subtype}'");
        }
        if (_model.IsBinary)
        {
            int version = Integer();
            if (version < 20000 || version > _model.Version)
            {
                throw Invalid("unsupported ASM spline version");
            }
            Expect(0.0);
        }
        else if (Equals(Peek(), "full"))
        {
            _index++;
        }
    }

    /// <summary>
    /// "nubs" means no weights, and "nurbs" means a weight follows every point.
    /// </summary>
    private bool ReadKind() => (Read() as string) switch
    {
        "nubs" => false,
        "nurbs" => true,
        _ => throw Invalid("missing spline control points"),
    };

    /// <summary>
    /// Each knot takes two fields (value, multiplicity), which is why count is capped at Remaining
    /// / 2. Knots must strictly increase. Interior multiplicities must be 1..degree, and both end
    /// multiplicities exactly degree. The ends are raised by one so OCCT receives a clamped knot
    /// vector.
    /// </summary>
    private KnotAxis ReadAxis(int degree, int count)
    {
        if (degree <= 0 || degree > Geom_BSplineSurface.MaxDegree() || count < 2 || count > Remaining / 2)
        {
            throw Invalid("invalid spline degree or knot count");
        }
        double[] knots = new double[count];
        int[] multiplicities = new int[count];
        // OCCT needs poles = sum of multiplicities - degree - 1. The ends add 2, so this becomes
        // the file sum + 1 - degree. Example: degree 3 with knots 0(3) and 1(3) gives 1 - 3 + 6 =
        // 4 poles, and multiplicities 4 and 4.
        long poleCount = 1L - degree;
        for (int i = 0; i < count; i++)
        {
            _cancellationToken.ThrowIfCancellationRequested();
            double knot = Number();
            int multiplicity = Integer();
            bool endpoint = i == 0 || i == count - 1;
            if ((i > 0 && knot <= knots[i - 1]) || multiplicity <= 0 || multiplicity > degree || (endpoint && multiplicity != degree))
            {
                throw Invalid("invalid spline knot or multiplicity");
            }
            knots[i] = knot;
            multiplicities[i] = endpoint ? multiplicity + 1 : multiplicity;
            poleCount += multiplicity;
        }
        // Accumulating in a long keeps huge multiplicity sums from wrapping before this check.
        if (poleCount <= degree || poleCount > int.MaxValue)
        {
            throw Invalid("invalid spline pole count");
        }
        return new(knots, multiplicities, (int)poleCount);
    }

    private void RequireControlPoints(long count, bool rational)
    {
        // A point takes three fields and a weight one more, so this rejects counts that cannot fit
        // in the remaining fields.
        if (count > Remaining / (rational ? 4 : 3))
        {
            throw Invalid("incomplete spline control points");
        }
    }

    private void ReadFitTolerance()
    {
        double tolerance = Number();
        // The fit tolerance must lie in [0, model tolerance].
        if (tolerance < 0.0 || tolerance > _model.Tolerance)
        {
            throw Invalid("spline fit tolerance exceeds the source model precision");
        }
    }

    private void ReadDefaultInterval()
    {
        Expect(true);
        Expect(1.0);
        Expect(true);
        Expect(0.0);
    }

    /// <summary>
    /// Both bounds must lie inside the knot range with zero tolerance, and first must be below
    /// last.
    /// </summary>
    private Interval ReadInterval(Interval domain)
    {
        double first = ReadBound(domain.First), last = ReadBound(domain.Last);
        if (first >= last || !domain.Contains(first) || !domain.Contains(last))
        {
            throw Invalid("invalid spline parameter interval");
        }
        return new(first, last);
    }

    /// <summary>
    /// true or "F" is followed by an explicit number; false or "I" carries no number and uses the
    /// fallback.
    /// </summary>
    private double ReadBound(double fallback) => Read() switch
    {
        true => Number(),
        "F" => Number(),
        false or "I" => fallback,
        _ => throw Invalid("invalid spline parameter bound"),
    };

    /// <summary>
    /// Skips three count-prefixed lists of numbers; each count is checked against the remaining
    /// fields before its loop starts.
    /// </summary>
    private void SkipDiscontinuities()
    {
        for (int _ = 0; _ < 3; _++)
        {
            int count = Integer();
            if (count < 0 || count > Remaining)
            {
                throw Invalid("invalid spline discontinuity count");
            }
            for (int i = 0; i < count; i++)
            {
                Number();
            }
        }
    }

    private Pnt Point() => new(Number(), Number(), Number());
    private double Weight()
    {
        double weight = Number();
        // Weights must be strictly positive.
        if (weight <= 0.0)
        {
            throw Invalid("invalid spline weight");
        }
        return weight;
    }

    /// <summary>
    /// Returns null at the end of the fields instead of throwing, so an optional token can be
    /// tested.
    /// </summary>
    private object Peek() => Remaining > 0 ? _record.Fields[_index] : null;
    private object Read() => Remaining > 0 ? _record.Fields[_index++] : throw Invalid("incomplete spline record");
    private int Remaining => _record.Fields.Length - _index;
    /// <summary>
    /// Binary records store the flag as a number and text records as a word; the cast makes it a
    /// boxed double so Expect can match it.
    /// </summary>
    private void ReadFlag(string text, int binary) => Expect(_model.IsBinary ? (double)binary : text);
    /// <summary>
    /// Comparison uses object Equals on boxed values, so the type must match too: numeric
    /// expectations must be doubles.
    /// </summary>
    private void Expect(object expected)
    {
        if (!Equals(Read(), expected))
        {
            throw Invalid($"expected '{expected}' in spline record");
        }
    }
    private void RequireEnd()
    {
        if (Remaining != 0)
        {
            throw Invalid("unexpected fields after the spline");
        }
    }
    /// <summary>
    /// Accepts only finite double fields; strings, booleans, NaN and infinities throw.
    /// </summary>
    private double Number() => Read() is double number && double.IsFinite(number) ? number : throw Invalid("invalid spline number");
    private int Integer()
    {
        double number = Number();
        // The number must be whole and within int range, so 2.5 or 3e10 is rejected.
        if (number is < -2147483648.0 or > 2147483647.0 || number != Math.Truncate(number))
        {
            throw Invalid("invalid spline integer");
        }
        return (int)number;
    }
    private InvalidDataException Invalid(string message) => new($"ACIS {_record.Type} #{_record.Index}: {message}.");

    /// <summary>
    /// Multiplicities are already adjusted for OCCT. Domain spans the first knot to the last.
    /// </summary>
    private sealed record KnotAxis(double[] Knots, int[] Multiplicities, int PoleCount)
    {
        public Interval Domain => new(Knots[0], Knots[^1]);

        /// <summary>
        /// Converts to a 1-based OCCT array; the caller owns and disposes it.
        /// </summary>
        public TColStd_Array1OfReal MakeKnots()
        {
            TColStd_Array1OfReal result = new(1, Knots.Length);
            for (int i = 0; i < Knots.Length; i++)
            {
                result.SetValue(i + 1, Knots[i]);
            }
            return result;
        }

        public TColStd_Array1OfInteger MakeMultiplicities()
        {
            TColStd_Array1OfInteger result = new(1, Multiplicities.Length);
            for (int i = 0; i < Multiplicities.Length; i++)
            {
                result.SetValue(i + 1, Multiplicities[i]);
            }
            return result;
        }
    }
}
