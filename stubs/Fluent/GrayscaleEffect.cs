// Replacement for the Fluent ribbon library (not served by any registry): an effect that draws its element in
// grey. Its pixel shader (ps_2_0) samples the element and writes the luminance dot(rgb, (0.299, 0.587, 0.114))
// to r, g and b, keeping alpha; the shader's tokens are written out below.
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Fluent
{
    public class GrayscaleEffect : ShaderEffect
    {
        public static readonly DependencyProperty InputProperty =
            RegisterPixelShaderSamplerProperty(nameof(Input), typeof(GrayscaleEffect), 0);

        private static readonly uint[] Tokens =
        {
            0xFFFF0200,                                                  // ps_2_0
            0x05000051, 0xA00F0000,                                      // def c0, 0.299, 0.587, 0.114, 0
            Bits(0.299f), Bits(0.587f), Bits(0.114f), Bits(0f),
            0x0200001F, 0x80000000, 0xB0030000,                          // dcl t0.xy
            0x0200001F, 0x90000000, 0xA00F0800,                          // dcl_2d s0
            0x03000042, 0x800F0000, 0xB0E40000, 0xA0E40800,              // texld r0, t0, s0
            0x03000008, 0x80070001, 0x80E40000, 0xA0E40000,              // dp3 r1.xyz, r0, c0
            0x02000001, 0x80080001, 0x80E40000,                          // mov r1.w, r0
            0x02000001, 0x800F0800, 0x80E40001,                          // mov oC0, r1
            0x0000FFFF,                                                  // end
        };

        private static PixelShader _shader;

        public GrayscaleEffect()
        {
            PixelShader = _shader ??= CreateShader();
            UpdateShaderValue(InputProperty);
        }

        public Brush Input
        {
            get => (Brush)GetValue(InputProperty);
            set => SetValue(InputProperty, value);
        }

        private static PixelShader CreateShader()
        {
            var bytes = new byte[Tokens.Length * 4];
            Buffer.BlockCopy(Tokens, 0, bytes, 0, bytes.Length);
            var shader = new PixelShader();
            shader.SetStreamSource(new MemoryStream(bytes));
            shader.Freeze();
            return shader;
        }

        private static uint Bits(float value) => BitConverter.SingleToUInt32Bits(value);
    }
}
