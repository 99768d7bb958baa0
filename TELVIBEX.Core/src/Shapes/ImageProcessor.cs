/*
 * Holds the adjustment settings for a bitmap and runs them through OpenCV to make a new
 * grayscale-ready Mat. ImageProcessParams carries the global adjustments plus an ordered list of
 * ImageEffectParam entries, and both classes deep-copy through Clone. ImageProcessor.Execute works
 * on a clone of the source in a fixed order: hue and saturation, exposure, contrast and
 * brightness, gamma, posterize, effects, invert, then a three-channel to gray conversion. Gamma
 * and posterize tables and the morphology and Prewitt kernels sit in static caches behind locks
 * and are shared by all calls. ImageVectorTraceOptions only clamps its own values into a fresh
 * copy.
 */
using OpenCvSharp;
using OpenCvSharp.XPhoto;
using System;
using System.Collections.Generic;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// One entry in the effect chain; Intensity defaults to 10 and IsEnabled to false, so a freshly
    /// added entry is skipped by Execute until it is switched on.
    /// </summary>
    [SerializeType]
    public class ImageEffectParam
    {
        [SerializeMember]
        public ImageEffectType EffectType { get; set; }
        [SerializeMember]
        public double Intensity { get; set; } = 10.0;
        [SerializeMember]
        public bool IsEnabled { get; set; } = false;

        public ImageEffectParam Clone()
        {
            // Every member is a value type or an enum, so the shallow MemberwiseClone already
            // gives an independent copy.
            return (ImageEffectParam)this.MemberwiseClone();
        }
    }

    [SerializeType]
    public class ImageProcessParams
    {
        [SerializeMember]
        public double Brightness { get; set; } = 0;
        [SerializeMember]
        public double Contrast { get; set; } = 1.0;
        [SerializeMember]
        public double Saturation { get; set; } = 1.0;
        [SerializeMember]
        public double Hue { get; set; } = 0;
        [SerializeMember]
        public double Gamma { get; set; } = 1.0;
        [SerializeMember]
        public double Exposure { get; set; } = 1.0;

        [SerializeMember]
        public bool Invert { get; set; } = false;
        [SerializeMember]
        public int Threshold { get; set; } = 128;
        [SerializeMember]
        public int ColorLevels { get; set; } = 255;
        [SerializeMember]
        public bool UseDithering { get; set; } = true;

        [SerializeMember]
        public ImageEffectType EffectType { get; set; } = ImageEffectType.None;
        [SerializeMember]
        public double EffectIntensity { get; set; } = 10;

        /// <summary>
        /// When this list has any entries, Execute walks it in order and ignores the single
        /// EffectType and EffectIntensity pair above; the pair is used only when the list is null
        /// or empty.
        /// </summary>
        [SerializeMember]
        public List<ImageEffectParam> EffectParams { get; set; } = new List<ImageEffectParam>();

        public ImageProcessParams Clone()
        {
            // MemberwiseClone copies the scalar settings, but the clone would still share the
            // EffectParams list, so the list is rebuilt below.
            var clone = (ImageProcessParams)this.MemberwiseClone();
            if (EffectParams != null)
            {
                var newList = new List<ImageEffectParam>(EffectParams.Count);
                foreach (var ep in EffectParams)
                {
                    // Null entries stay null in the copy, and Execute skips them the same way it
                    // skips them in the source.
                    newList.Add(ep?.Clone());
                }
                clone.EffectParams = newList;
            }
            return clone;
        }
    }

    /// <summary>
    /// 图像处理工具箱
    /// </summary>
    public static class ImageProcessor
    {
        /// <summary>
        /// LUT 缓存（避免 Gamma/Posterize 每次重建）
        /// </summary>
        private static readonly object _LutLock = new object();
        /// <summary>
        /// Cached Mats are shared by every caller and never freed; code that receives one must only
        /// read it and must not dispose it.
        /// </summary>
        private static readonly Dictionary<int, Mat> _GammaLuts = new Dictionary<int, Mat>();
        /// <summary>
        /// Keyed by the exact ColorLevels value, so each level count from 2 to 254 builds at most
        /// one table.
        /// </summary>
        private static readonly Dictionary<int, Mat> _PosterizeLuts = new Dictionary<int, Mat>();

        /// <summary>
        /// Kernel 缓存（避免滤镜每次创建）
        /// </summary>
        private static readonly object _KernelLock = new object();
        /// <summary>
        /// Keyed by the side length, so each odd kernel size that ApplyEffect asks for is created
        /// once.
        /// </summary>
        private static readonly Dictionary<int, Mat> _RectKernels = new Dictionary<int, Mat>();
        private static Mat _Cross3Kernel;
        private static Mat _PrewittKernelX;
        private static Mat _PrewittKernelY;

        private static Mat _GetRectKernel(int kSize)
        {
            lock (_KernelLock)
            {
                // The lookup and the creation both happen inside the lock, so two threads asking
                // for the same size cannot both build and store a kernel.
                if (_RectKernels.TryGetValue(kSize, out var k)) return k;
                var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(kSize, kSize));
                _RectKernels[kSize] = kernel;
                return kernel;
            }
        }

        private static Mat _GetCross3Kernel()
        {
            lock (_KernelLock)
            {
                if (_Cross3Kernel == null)
                {
                    _Cross3Kernel = Cv2.GetStructuringElement(MorphShapes.Cross, new Size(3, 3));
                }
                return _Cross3Kernel;
            }
        }

        private static (Mat kx, Mat ky) _GetPrewittKernels()
        {
            lock (_KernelLock)
            {
                // Both kernels are built together, so checking both for null is enough to tell
                // whether the pair exists.
                if (_PrewittKernelX != null && _PrewittKernelY != null) return (_PrewittKernelX, _PrewittKernelY);

                var kernelY = new float[] { -1, 0, 1, -1, 0, 1, -1, 0, 1 };
                var kernelX = new float[] { -1, -1, -1, 0, 0, 0, 1, 1, 1 };

                _PrewittKernelX = new Mat(3, 3, MatType.CV_32F);
                _PrewittKernelX.SetArray(kernelY);
                _PrewittKernelY = new Mat(3, 3, MatType.CV_32F);
                _PrewittKernelY.SetArray(kernelX);
                return (_PrewittKernelX, _PrewittKernelY);
            }
        }

        private static Mat _GetGammaLut(double gamma)
        {
            // The gamma is scaled by 1000 and rounded to form the key, for example 2.2 gives 2200,
            // so values closer together than about 0.0005 share one table, built from whichever
            // value came first.
            int key = (int)Math.Round(gamma * 1000);
            lock (_LutLock)
            {
                if (_GammaLuts.TryGetValue(key, out var mat)) return mat;

                var lut = new byte[256];
                for (int i = 0; i < 256; i++)
                {
                    // Each input level is normalised to 0..1, raised to 1/gamma and scaled back;
                    // with gamma 2.0, input 64 gives sqrt(0.251) * 255, about 127.75, which the
                    // cast truncates to 127.
                    double v = Math.Pow(i / 255.0, 1.0 / gamma) * 255.0;
                    // Clamping to 0..255 keeps the byte cast from wrapping if the power result
                    // ever falls outside that range.
                    lut[i] = (byte)(v < 0 ? 0 : (v > 255 ? 255 : v));
                }
                var m = new Mat(1, 256, MatType.CV_8UC1);
                System.Runtime.InteropServices.Marshal.Copy(lut, 0, m.Data, lut.Length);
                _GammaLuts[key] = m;
                return m;
            }
        }

        private static Mat _GetPosterizeLut(int colorLevels)
        {
            lock (_LutLock)
            {
                if (_PosterizeLuts.TryGetValue(colorLevels, out var mat)) return mat;

                // Execute only calls this with 2 to 254 levels, so the divisor is never zero; for
                // 4 levels the step is 85.
                double step = 255.0 / (colorLevels - 1);
                var lut = new byte[256];
                for (int i = 0; i < 256; i++)
                {
                    // Each level is floored down to a multiple of the step; with step 85, input
                    // 100 maps to 85 and input 255 maps to 255, giving the four values 0, 85, 170
                    // and 255.
                    double val = Math.Floor(i / step) * step;
                    lut[i] = (byte)Math.Min(255, Math.Max(0, val));
                }
                var m = new Mat(1, 256, MatType.CV_8UC1);
                System.Runtime.InteropServices.Marshal.Copy(lut, 0, m.Data, lut.Length);
                _PosterizeLuts[colorLevels] = m;
                return m;
            }
        }

        /// <summary>
        /// Returns a new Mat that the caller owns; src is cloned first and never changed. Each
        /// stage runs only when its setting is far enough from neutral (for example 0.01 away from
        /// 1.0), so default parameters leave the pixels as they are apart from the final gray
        /// conversion.
        /// </summary>
        public static Mat Execute(Mat src, ImageProcessParams p)
        {
            Mat img = src.Clone();

            // Hue and saturation are only touched for three-channel images, because they go
            // through a BGR to HSV conversion.
            if (img.Channels() == 3 && (Math.Abs(p.Hue) > 0.1 || Math.Abs(p.Saturation - 1.0) > 0.01))
            {
                using var hsv = new Mat();
                Cv2.CvtColor(img, hsv, ColorConversionCodes.BGR2HSV);
                var channels = Cv2.Split(hsv);
                try
                {
                    if (Math.Abs(p.Hue) > 0.1)
                    {
                        // A table rotates the hue so it wraps at 180.
                        var hueLut = new byte[256];
                        for (int i = 0; i < 256; i++)
                        {
                            // OpenCV stores 8-bit hue as 0 to 179, half a degree per unit, so the
                            // setting is halved: Hue 40 turns input 170 into 190 % 180 = 10, and
                            // Hue -40 turns 5 into -15, which the next line wraps to 165.
                            double h = (i + p.Hue / 2.0) % 180.0;
                            if (h < 0) h += 180.0;
                            hueLut[i] = (byte)((int)Math.Round(h) % 180);
                        }
                        using var hueMat = new Mat(1, 256, MatType.CV_8UC1);
                        System.Runtime.InteropServices.Marshal.Copy(hueLut, 0, hueMat.Data, hueLut.Length);
                        Cv2.LUT(channels[0], hueMat, channels[0]);
                    }
                    // ConvertTo saturates, so a saturation factor of 2 lifts 100 to 200 but pins
                    // 150 at 255 instead of wrapping.
                    if (Math.Abs(p.Saturation - 1.0) > 0.01) channels[1].ConvertTo(channels[1], -1, p.Saturation, 0);
                    Cv2.Merge(channels, hsv);
                    Cv2.CvtColor(hsv, img, ColorConversionCodes.HSV2BGR);
                }
                finally
                {
                    foreach (var c in channels) c.Dispose();
                }
            }

            // Exposure and contrast are two separate multiplies with clipping after each, so
            // exposure 1.5 then contrast 1.2 scales by about 1.8 overall, but pixels clipped by
            // the first pass stay at the limit.
            if (Math.Abs(p.Exposure - 1.0) > 0.01) img.ConvertTo(img, -1, p.Exposure, 0);
            if (Math.Abs(p.Contrast - 1.0) > 0.01 || Math.Abs(p.Brightness) > 0.01)
            {
                // Brightness is scaled by 50 to become the additive offset, so Brightness 0.2 adds
                // 10 to every channel value.
                img.ConvertTo(img, -1, p.Contrast, p.Brightness * 50.0);
            }

            // Gammas at or below 0.01 are skipped, which also keeps the 1/gamma in the table
            // builder away from zero and negative values.
            if (p.Gamma > 0.01 && Math.Abs(p.Gamma - 1.0) > 0.01)
            {
                var lut = _GetGammaLut(p.Gamma);
                Cv2.LUT(img, lut, img);
            }

            // 255 and above means no posterizing, and fewer than 2 levels would make the table
            // step divide by zero.
            if (p.ColorLevels < 255 && p.ColorLevels >= 2)
            {
                var lut = _GetPosterizeLut(p.ColorLevels);
                Cv2.LUT(img, lut, img);
            }

            // Effects run in list order and each one works on the previous one's output, so
            // reordering the list changes the result.
            if (p.EffectParams != null && p.EffectParams.Count > 0)
            {
                foreach (var param in p.EffectParams)
                {
                    if (param != null && param.IsEnabled && param.EffectType != ImageEffectType.None)
                    {
                        ApplyEffect(ref img, param.EffectType, param.Intensity);
                    }
                }
            }
            else if (p.EffectType != ImageEffectType.None)
            {
                ApplyEffect(ref img, p.EffectType, p.EffectIntensity);
            }

            // Inversion comes after the effects, so it also flips any lines or noise they added.
            if (p.Invert)
            {
                Cv2.BitwiseNot(img, img);
            }

            // Effects such as Thinning, OilPaint, Texture and EdgeEnhance may leave a
            // three-channel image, and this step turns it back into one gray channel;
            // single-channel and four-channel images pass through unchanged.
            if (img.Channels() == 3)
            {
                Cv2.CvtColor(img, img, ColorConversionCodes.BGR2GRAY);
            }

            return img;
        }

        /// <summary>
        /// Changes img in place for every effect type; an ImageEffectType with no case here leaves
        /// the image untouched.
        /// </summary>
        private static void ApplyEffect(ref Mat img, ImageEffectType type, double intensity)
        {
            // The intensity becomes an odd kernel size of at least 1, because MedianBlur needs an
            // odd size: intensity 10 gives 11, 7 stays 7, and anything below 1 gives 1.
            int k = (int)Math.Max(1, intensity);
            if (k % 2 == 0) k++;

            switch (type)
            {
                case ImageEffectType.Filter_Gradient:
                    {
                        // The morphological gradient is dilation minus erosion, so outlines get
                        // thicker as the kernel k grows.
                        var kernel = _GetRectKernel(k);
                        Cv2.MorphologyEx(img, img, MorphTypes.Gradient, kernel);
                    }
                    break;
                case ImageEffectType.Filter_Sobel:
                    {
                        using var gray = new Mat();
                        if (img.Channels() == 3) Cv2.CvtColor(img, gray, ColorConversionCodes.BGR2GRAY);
                        else img.CopyTo(gray);

                        // The Sobel aperture grows in steps: below 20 it is 3, from 20 to 34 it is
                        // 5, and from 35 up it is 7.
                        int sobelKSize = 3;
                        if (intensity >= 20) sobelKSize = 5;
                        if (intensity >= 35) sobelKSize = 7;

                        using var grad_x = new Mat();
                        using var grad_y = new Mat();
                        // The derivatives are computed as signed 16-bit so negative slopes survive
                        // before ConvertScaleAbs folds them into 0..255.
                        Cv2.Sobel(gray, grad_x, MatType.CV_16S, 1, 0, sobelKSize);
                        Cv2.Sobel(gray, grad_y, MatType.CV_16S, 0, 1, sobelKSize);

                        using var abs_grad_x = new Mat();
                        using var abs_grad_y = new Mat();
                        Cv2.ConvertScaleAbs(grad_x, abs_grad_x);
                        Cv2.ConvertScaleAbs(grad_y, abs_grad_y);

                        // Averaging the two edge maps replaces img with a single-channel 8-bit
                        // image, whatever its channel count was before.
                        Cv2.AddWeighted(abs_grad_x, 0.5, abs_grad_y, 0.5, 0, img);
                        // The intensity also scales brightness, with a floor of 0.25: intensity 10
                        // leaves the edges as they are, intensity 20 doubles them, and intensity 1
                        // still uses 0.25.
                        double exposureFactor = intensity / 10.0;
                        if (exposureFactor < 0.25) exposureFactor = 0.25;
                        img.ConvertTo(img, -1, exposureFactor, 0);
                    }
                    break;
                case ImageEffectType.Filter_Prewitt:
                    {
                        var (kernelX, kernelY) = _GetPrewittKernels();

                        using var gray = new Mat();
                        if (img.Channels() == 3) Cv2.CvtColor(img, gray, ColorConversionCodes.BGR2GRAY);
                        else img.CopyTo(gray);

                        using var dx = new Mat();
                        using var dy = new Mat();
                        // Filtering into 16-bit signed keeps the negative responses of the -1/0/1
                        // kernels until the absolute value is taken.
                        Cv2.Filter2D(gray, dx, MatType.CV_16S, kernelX);
                        Cv2.Filter2D(gray, dy, MatType.CV_16S, kernelY);

                        using var sum = new Mat();
                        using var abs_dx_dy = new Mat();
                        // The two responses are added with their signs before the absolute value,
                        // so opposite responses on a diagonal can cancel each other.
                        Cv2.Add(dx, dy, sum);
                        Cv2.ConvertScaleAbs(sum, abs_dx_dy);

                        double exposureFactor = intensity / 10.0;
                        if (exposureFactor < 0.25) exposureFactor = 0.25;
                        abs_dx_dy.ConvertTo(abs_dx_dy, -1, exposureFactor, 0);
                        // CopyTo replaces img with the single-channel result, as in the Sobel
                        // case.
                        abs_dx_dy.CopyTo(img);
                    }
                    break;
                case ImageEffectType.Filter_Harmonize:
                    {
                        // OpenCV's bilateral filter cannot write over its own input, so it reads
                        // from a temporary copy; neighbourhood 9 and both sigmas at intensity * 5,
                        // so intensity 10 gives 50.
                        using var temp = img.Clone();
                        Cv2.BilateralFilter(temp, img, 9, intensity * 5.0, intensity * 5.0);
                        break;
                    }
                case ImageEffectType.Filter_ShiftContrast:
                    {
                        using var lab = new Mat();
                        if (img.Channels() == 3)
                        {
                            Cv2.CvtColor(img, lab, ColorConversionCodes.BGR2Lab);
                            var channels = Cv2.Split(lab);
                            // CLAHE runs only on the L channel of Lab, so contrast changes while
                            // colour stays put; clip limit is intensity / 5 with a floor of 1, so
                            // intensity 10 gives 2, on an 8 by 8 tile grid.
                            using var clahe = Cv2.CreateCLAHE(Math.Max(1, intensity / 5.0), new Size(8, 8));
                            clahe.Apply(channels[0], channels[0]);
                            Cv2.Merge(channels, lab);
                            Cv2.CvtColor(lab, img, ColorConversionCodes.Lab2BGR);
                            foreach (var c in channels) c.Dispose();
                            // The break skips the single-channel path below, which applies the
                            // same CLAHE directly to the gray image.
                            break;
                        }

                        using var clahe1 = Cv2.CreateCLAHE(Math.Max(1, intensity / 5.0), new Size(8, 8));
                        clahe1.Apply(img, img);
                        break;
                    }
                case ImageEffectType.Filter_Thinning:
                    {
                        if (img.Channels() == 3) Cv2.CvtColor(img, img, ColorConversionCodes.BGR2GRAY);

                        // Blur grows with intensity to smooth away small bumps before the
                        // skeleton: below 15 none, then 3, 5 and 7 at 15, 30 and 45.
                        int ksize = 1;
                        if (intensity >= 15) ksize = 3;
                        if (intensity >= 30) ksize = 5;
                        if (intensity >= 45) ksize = 7;
                        if (ksize > 1) Cv2.GaussianBlur(img, img, new Size(ksize, ksize), 0);

                        // Threshold is 80 + 3 * intensity kept within 30..230, so intensity 10
                        // gives 110 and intensity 60 is capped at 230; BinaryInv makes the dark
                        // strokes the white foreground.
                        double thresh = 80 + (intensity * 3);
                        if (thresh < 30) thresh = 30;
                        if (thresh > 230) thresh = 230;

                        Cv2.Threshold(img, img, thresh, 255, ThresholdTypes.BinaryInv);

                        using var skel = new Mat(img.Size(), MatType.CV_8UC1, Scalar.All(0));
                        using var temp = new Mat();
                        using var eroded = new Mat();
                        var element = _GetCross3Kernel();

                        bool done;
                        // Morphological skeleton: each pass erodes, opens the eroded image back,
                        // keeps what the opening lost, and adds it to skel, then continues with
                        // the eroded image.
                        do
                        {
                            // A zero constant border lets shapes that touch the edge erode away
                            // too, so the loop always ends with an empty image even when the whole
                            // frame is foreground.
                            Cv2.Erode(img, eroded, element, borderType: BorderTypes.Constant, borderValue: Scalar.All(0));
                            Cv2.Dilate(eroded, temp, element);
                            Cv2.Subtract(img, temp, temp);
                            Cv2.BitwiseOr(skel, temp, skel);
                            eroded.CopyTo(img);
                            done = (Cv2.CountNonZero(img) == 0);
                        } while (!done);

                        // Thin skeleton lines are thickened for higher intensities: one dilation
                        // above 20 and two above 40.
                        int dilateIter = 0;
                        if (intensity > 20) dilateIter = 1;
                        if (intensity > 40) dilateIter = 2;
                        if (dilateIter > 0) Cv2.Dilate(skel, skel, element, iterations: dilateIter);

                        // Inverting turns the white skeleton back into dark lines on white, and
                        // the BGR conversion returns a three-channel image that Execute later
                        // grays again.
                        skel.CopyTo(img);
                        Cv2.BitwiseNot(img, img);
                        if (img.Channels() == 1) Cv2.CvtColor(img, img, ColorConversionCodes.GRAY2BGR);
                        break;
                    }
                case ImageEffectType.Art_OilPaint:
                    {
                        // Gray input is expanded to BGR first, since the oil painting filter is
                        // run on a colour image here.
                        if (img.Channels() == 1) Cv2.CvtColor(img, img, ColorConversionCodes.GRAY2BGR);

                        int size = (int)intensity;
                        if (size < 1) size = 1;
                        // The neighbourhood is the intensity plus 2, at least 3, so intensity 10
                        // gives 12; the dynamic ratio stays at 1.
                        int kSize = size + 2;

                        CvXPhoto.OilPainting(img, img, kSize, 1);
                        break;
                    }
                case ImageEffectType.Art_Mosaic:
                    {
                        int blockSize = (int)Math.Max(2, intensity);
                        int w = img.Width;
                        int h = img.Height;
                        using var small = new Mat();
                        // Shrinking and growing back with nearest-neighbour sampling makes flat
                        // blocks: a 640 by 480 image at intensity 10 goes to 64 by 48 and back, so
                        // each block is 10 by 10.
                        Cv2.Resize(img, small, new Size(w / blockSize, h / blockSize), 0, 0, InterpolationFlags.Nearest);
                        Cv2.Resize(small, img, new Size(w, h), 0, 0, InterpolationFlags.Nearest);
                        break;
                    }
                case ImageEffectType.Art_Noise:
                    // The noise Mat is signed 16-bit with the image's channel count, so it can
                    // hold negative offsets that darken pixels as well as brighten them.
                    using (var noise = new Mat(img.Size(), MatType.CV_16SC(img.Channels())))
                    {
                        // The noise Mat is signed 16-bit with the image's channel count, with sigma intensity * 5.
                        Cv2.Randn(noise, Scalar.All(0), Scalar.All(intensity * 5));
                        // Passing the image depth as the output type keeps img's format, and the
                        // sum is saturated rather than wrapped.
                        Cv2.Add(img, noise, img, null, img.Depth());
                    }
                    break;
                case ImageEffectType.Art_Fence:
                    {
                        // Grid spacing shrinks as intensity grows and never goes below 5:
                        // intensity 10 gives lines every 40 pixels, and 45 or more gives 5.
                        int spacing = (int)Math.Max(5, 50 - intensity);
                        var s = Scalar.White;
                        // Lines are white and one pixel wide and start at 0, so the top row and
                        // left column are always covered.
                        for (int x = 0; x < img.Width; x += spacing) Cv2.Line(img, x, 0, x, img.Height, s, 1);
                        for (int y = 0; y < img.Height; y += spacing) Cv2.Line(img, 0, y, img.Width, y, s, 1);
                        break;
                    }
                case ImageEffectType.Art_Mean:
                    Cv2.Blur(img, img, new Size(k, k));
                    break;
                case ImageEffectType.Art_Median:
                    // k is already odd and at least 1, which MedianBlur requires.
                    Cv2.MedianBlur(img, img, k);
                    break;
                case ImageEffectType.Art_Sharpen:
                    {
                        // The kernel is a plus-shaped Laplacian sharpen whose weights add up to 1,
                        // so flat areas keep their value; intensity 3 gives factor 1 and the usual
                        // centre 5, neighbours -1 kernel.
                        float factor = (float)intensity / 3.0f;
                        float centerVal = 1.0f + 4.0f * factor;
                        float[] kernelData = { 0, -factor, 0, -factor, centerVal, -factor, 0, -factor, 0 };
                        using var kernel = new Mat(3, 3, MatType.CV_32F);
                        kernel.SetArray(kernelData);
                        Cv2.Filter2D(img, img, -1, kernel);
                        break;
                    }
                case ImageEffectType.Art_Texture:
                    {
                        if (img.Channels() == 1) Cv2.CvtColor(img, img, ColorConversionCodes.GRAY2BGR);
                        // The texture is three-channel bright noise, mean 200 and sigma 30,
                        // softened by a 3 by 3 blur, which is why gray images are made
                        // three-channel above.
                        using var noise = new Mat(img.Size(), MatType.CV_8UC3);
                        Cv2.Randn(noise, Scalar.All(200), Scalar.All(30));
                        Cv2.Blur(noise, noise, new Size(3, 3));
                        // A 70 to 30 blend pulls the image toward the light noise level, so dark
                        // areas become lighter and grainy; intensity is not used.
                        Cv2.AddWeighted(img, 0.7, noise, 0.3, 0, img);
                        break;
                    }
                case ImageEffectType.Art_EdgeEnhance:
                    {
                        if (img.Channels() == 1) Cv2.CvtColor(img, img, ColorConversionCodes.GRAY2BGR);
                        using var enhanced = new Mat();
                        // Spatial sigma is intensity * 5, so intensity 10 gives 50, and range
                        // sigma stays at 0.15.
                        Cv2.DetailEnhance(img, enhanced, (float)intensity * 5.0f, 0.15f);
                        enhanced.CopyTo(img);
                        break;
                    }
            }
        }
    }

    /// <summary>
    /// 位图转矢量的高级选项（参考 Inkscape 的 Auto-trace：主色 / 单色 / 阴影高光三种模式）
    /// </summary>
    public sealed class ImageVectorTraceOptions
    {
        /// <summary>主色模式 / 单色模式 / 阴影高光模式（默认主色模式）</summary>
        public ImageVectorTraceMode Mode { get; set; } = ImageVectorTraceMode.TwoColors;

        /// <summary>
        /// 预设
        /// </summary>
        public ImageVectorTracePreset Preset { get; set; } = ImageVectorTracePreset.CleanOutline;

        /// <summary>细节 0~100，数值越高越愿意保留小轮廓（例如数字里的小点）</summary>
        public int Detail { get; set; } = 85;

        /// <summary>光滑度 0~100，高值压平轮廓、让线段更光滑（代价是细节损失）</summary>
        public int Smoothing { get; set; } = 65;

        /// <summary>
        /// 边角光滑 0~100，0~30 尖角 / 30~70 自动 / 70~100 光滑圆角。
        /// </summary>
        public int CornerSmoothing { get; set; } = 35;

        /// <summary>杂点程度 0~100，高值会去掉更小的碎块（白点 / 黑点 / 孤点）</summary>
        public int NoiseRemoval { get; set; } = 20;

        /// <summary>阈值方式：Fixed=固定 / Otsu=Otsu 自动（推荐）/ Adaptive=自适应局部阈值</summary>
        public ThresholdMethod ThresholdMethod { get; set; } = ThresholdMethod.Otsu;

        /// <summary>固定阈值 0~255，灰度 &gt;= Threshold 当前景，否则当背景（仅 ThresholdMethod=Fixed 时生效）</summary>
        public int Threshold { get; set; } = 128;

        /// <summary>自适应阈值方式下 OpenCV AdaptiveThreshold 的 blockSize（必须是奇数）</summary>
        public int AdaptiveBlockSize { get; set; } = 25;

        /// <summary>自适应阈值方式下 OpenCV AdaptiveThreshold 的 C 参数（前景=bg - C / bg + C）</summary>
        public int AdaptiveC { get; set; } = 10;

        /// <summary>二值化完成后删除原始位图</summary>
        public bool DeleteOriginal { get; set; }

        /// <summary>小图自动放大（短边 &lt; 64 像素会被等比放大后再处理，避免轮廓丢像素）</summary>
        public bool UpscaleSmallImages { get; set; } = true;

        /// <summary>
        /// 大图处理前最多按等比例缩小到的像素数量（超过这个像素数才会先 PreScale）。
        /// </summary>
        public int MaxWorkingPixels { get; set; } = 4_000_000;

        /// <summary>镜像 X 轴（左右镜像）</summary>
        public bool MirrorX { get; set; } = false;

        /// <summary>镜像 Y 轴（上下镜像）</summary>
        public bool MirrorY { get; set; } = false;

        /// <summary>在 Mode 内部把前景选择稍微向更亮/更暗偏移，视觉调优时微调用</summary>
        public bool Brighten { get; set; } = false;

        /// <summary>
        /// Returns a new instance and leaves this one unchanged. Enum values that are not defined
        /// fall back to the defaults, and the numeric settings are clamped to their ranges.
        /// AdaptiveBlockSize is OR-ed with 1 before clamping, so the result is always odd: 24
        /// becomes 25, 2 becomes 3, and 300 becomes 301 and is then capped at 255. MaxWorkingPixels
        /// is kept between 4096 and 16,000,000.
        /// </summary>
        internal ImageVectorTraceOptions Normalized()
        {
            return new ImageVectorTraceOptions
            {
                Mode = Enum.IsDefined(typeof(ImageVectorTraceMode), Mode)
                    ? Mode
                    : ImageVectorTraceMode.TwoColors,
                Preset = Enum.IsDefined(typeof(ImageVectorTracePreset), Preset)
                    ? Preset
                    : ImageVectorTracePreset.CleanOutline,
                Detail = Math.Clamp(Detail, 0, 100),
                Smoothing = Math.Clamp(Smoothing, 0, 100),
                CornerSmoothing = Math.Clamp(CornerSmoothing, 0, 100),
                NoiseRemoval = Math.Clamp(NoiseRemoval, 0, 100),
                ThresholdMethod = Enum.IsDefined(typeof(ThresholdMethod), ThresholdMethod)
                    ? ThresholdMethod
                    : ThresholdMethod.Otsu,
                Threshold = Math.Clamp(Threshold, 0, 255),
                AdaptiveBlockSize = Math.Clamp(AdaptiveBlockSize | 1, 3, 255),
                AdaptiveC = Math.Clamp(AdaptiveC, -64, 64),
                DeleteOriginal = DeleteOriginal,
                UpscaleSmallImages = UpscaleSmallImages,
                MaxWorkingPixels = Math.Clamp(MaxWorkingPixels, 4096, 16_000_000),
                MirrorX = MirrorX,
                MirrorY = MirrorY,
                Brighten = Brighten
            };
        }
    }
}
