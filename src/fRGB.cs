/*
 * Converts hue, saturation and value strings into a gamma-adjusted RGB color whose channels are
 * multiples of 1/255 in 0..1, which Vinilizer uses for tint matrices and, through ToColor, for the
 * ambient fill.
 */
using System;
using System.Drawing;

namespace MibeLix
{
    /// <summary>Gamma corrected RGB color (0..1 per channel) built from HSV strings.</summary>
    class fRGB
    {
        public float R, G, B;

        public const double Gamma = 1.6;
        public static readonly fRGB White = new fRGB { R = 1.0f, G = 1.0f, B = 1.0f };

        public static fRGB FromStringHSV(string h, string s, string v)
        {
            fRGB result = new fRGB();
            // Hue is in degrees, and saturation and value are on a 0..9 scale. Example: 240,9,9
            // gives i 4 and f 0, which is pure blue.
            float hue = Utility.ParseFloat(h) / 360f;
            float sat = Utility.ParseFloat(s) / 9f;
            float val = Utility.ParseFloat(v) / 9f;

            int i = (int)Math.Floor(hue * 6);
            float f = hue * 6 - i;
            float p = val * (1 - sat);
            float q = val * (1 - f * sat);
            float t = val * (1 - (1 - f) * sat);
            // The double modulo keeps the sector in 0..5, so hue 360 wraps to sector 0 and
            // negative hues land in range too.
            switch ((i % 6 + 6) % 6)
            {
                case 0: result.R = val; result.G = t; result.B = p; break;
                case 1: result.R = q; result.G = val; result.B = p; break;
                case 2: result.R = p; result.G = val; result.B = t; break;
                case 3: result.R = p; result.G = q; result.B = val; break;
                case 4: result.R = t; result.G = p; result.B = val; break;
                case 5: result.R = val; result.G = p; result.B = q; break;
            }
            result.R = Finish(result.R);
            result.G = Finish(result.G);
            result.B = Finish(result.B);
            return result;
        }

        public Color ToColor()
        {
            // Channels are already multiples of 1/255, so rounding recovers each byte exactly.
            return Color.FromArgb((int)Math.Round(R * 255), (int)Math.Round(G * 255), (int)Math.Round(B * 255));
        }

        /// <summary>
        /// Clamps to 0..1, raises to the Gamma power and floors to a 1/255 step. Example: 0.5 gives
        /// 0.5^1.6 ≈ 0.330, floored to 84/255.
        /// </summary>
        static float Finish(float f)
        {
            f = f < 0f ? 0f : (f > 1f ? 1f : f);
            return (float)Math.Floor(Math.Pow(f, Gamma) * 255) / 255f;
        }
    }
}
