/*
 * Stores one interactive-object kind and signature pair and turns it into a native AIS signature
 * filter on request, so only objects matching both values stay selectable.
 */
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction;

/// <summary>
/// 基于 Signature（子对象索引）的选择过滤器
/// </summary>
public struct SelectionSignature
{
    public AIS_KindOfInteractive Kind { get; }
    public int Signature { get; }

    public SelectionSignature(AIS_KindOfInteractive kind, int signature)
    {
        Kind = kind;
        Signature = signature;
    }
}

/// <summary>
/// 只允许选择特定 Kind + Signature 的交互对象
/// </summary>
public class SignatureSelectionFilter : ISelectionFilter
{
    private readonly SelectionSignature _Signature;

    public SignatureSelectionFilter(AIS_KindOfInteractive kind, int signature)
    {
        _Signature = new SelectionSignature(kind, signature);
    }

    /// <summary>
    /// Takes an already built pair; it is used exactly as the kind and signature overload would
    /// store it.
    /// </summary>
    public SignatureSelectionFilter(SelectionSignature signature)
    {
        _Signature = signature;
    }

    SelectMgr_Filter ISelectionFilter.GetNativeFilter()
    {
        // A new native filter is built from the stored pair on every call.
        return new AIS_SignatureFilter(_Signature.Kind, _Signature.Signature);
    }
}
