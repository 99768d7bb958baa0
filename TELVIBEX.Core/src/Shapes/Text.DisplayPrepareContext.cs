/*
 * Declares a nested value type within the partial Text shape that bundles a string, a native-sized
 * integer and four double factors into one record.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using TELVIBEX.Occt;
using IxMilia.Shx;
using TELVIBEX.Core.Auxiliary;

namespace TELVIBEX.Core.Shapes;

// 文本绘制实体。
// 目标：
// 1. 支持 .shx、内置点阵、.jczdmf、.jsf 等字库绘制。
// 2. 将字符串统一整理为可复用的字形绘制模型，供二维预览与加工共用。
// 3. 让横排、竖排、骑线等布局都围绕同一套 glyph 复用与缓存逻辑展开。
public partial class Text
    : Shape2D
    , IEngravable
    , IResizableShape
    , IDisplay2DProvider
    , IDisplayPoint2DProvider
{
    /// <summary>
    /// Being a struct, assigning or passing it copies all six fields.
    /// </summary>
    protected internal struct DisplayPrepareContext
    {
        public string Text;
        /// <summary>
        /// nint matches the platform's pointer width.
        /// </summary>
        public nint FacePtr;
        public double UnitScale;
        public double WidthScale;
        public double ShearFactor;
        public double FontHeight;
    }
}
