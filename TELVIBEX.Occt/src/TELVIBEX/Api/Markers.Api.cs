using System;

namespace TELVIBEX.Occt
{
    public unsafe partial class Graphic3d_MarkerImage
    {
        /// <summary>
        /// A marker image from the pixel map.
        /// </summary>
        public Graphic3d_MarkerImage(Image_PixMap theImage) : this(Module1.MarkerImage_Ctor(theImage.NativeInstance))
        {
            GC.KeepAlive(theImage);
        }

        /// <summary>
        /// The image as a bitmap of one bit per pixel (rows padded to whole bytes, the first pixel
        /// in the high bit): a pixel is set when its alpha (or grey) value is at least
        /// theAlphaValue. Rows run from the bottom unless theIsTopDown.
        /// </summary>
        public TColStd_HArray1OfByte GetBitMapArray(double theAlphaValue = 0.5, bool theIsTopDown = false)
        {
            var bitmap = new TColStd_HArray1OfByte(Module1.MarkerImage_BitMap(NativeInstance, theAlphaValue, theIsTopDown));
            GC.KeepAlive(this);
            return bitmap;
        }
    }

    public unsafe partial class Prs3d_PointAspect
    {
        /// <summary>
        /// A user-defined marker of theWidth x theHeight pixels drawn from the bitmap theTexture.
        /// </summary>
        public Prs3d_PointAspect(Quantity_Color theColor, int theWidth, int theHeight, TColStd_HArray1OfByte theTexture)
            : this(Module1.Prs3d_PointAspect_Ctor((int)Aspect_TypeOfMarker.Aspect_TOM_USERDEFINED, theColor.NativeInstance, 1.0))
        {
            Module1.PointAspect_SetBitmap(NativeInstance, theWidth, theHeight, theTexture.NativeInstance);
            GC.KeepAlive(theTexture);
        }
    }

    public unsafe partial class AIS_SignatureFilter
    {
        /// <summary>
        /// A filter keeping the interactive objects of the kind and signature.
        /// </summary>
        public AIS_SignatureFilter(AIS_KindOfInteractive aGivenKind, int aGivenSignature)
            : this(Module1.SignatureFilter_Ctor((int)aGivenKind, aGivenSignature))
        {
        }
    }
}
