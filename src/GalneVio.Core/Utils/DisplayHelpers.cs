using System;
using System.Drawing;
using System.Linq;

namespace GalneVio.Core.Utils
{
  /// <summary>
  /// Adjusts lightness and saturation in HSL space and keeps the source alpha.
  /// </summary>
  public static class DisplayHelpers
  {
    /// <summary>
    /// Adjusts color brightness using HSL color model
    /// </summary>
    /// <param name="color">Source color</param>
    /// <param name="brightnessFactor">Brightness modifier (>1 to brighten, 0-1 to darken)</param>
    /// <param name="saturationFactor">Saturation modifier (>1 to enhance, 0-1 to desaturate)</param>
    /// <returns>Modified color</returns>
    public static Color AdjustColorBrightness(Color color, float brightnessFactor, float saturationFactor)
    {
      // Convert RGB to HSL for more intuitive brightness adjustment
      float r = color.R / 255f;
      float g = color.G / 255f;
      float b = color.B / 255f;

      float max = Math.Max(r, Math.Max(g, b));
      float min = Math.Min(r, Math.Min(g, b));
      float diff = max - min;

      // Calculate Hue and Saturation
      float h = 0f;
      float s = 0f;
      float l = (max + min) / 2f;

      // When r, g and b are equal the color is gray. Hue and saturation then stay 0, which also
      // keeps diff out of the divisions below.
      if (diff != 0) // Only compute hue if not grayscale
      {
        s = l < 0.5f ? diff / (max + min) : diff / (2f - max - min);

        if (max == r)
          h = (g - b) / diff + (g < b ? 6f : 0f);
        else if (max == g)
          h = (b - r) / diff + 2f;
        else
          h = (r - g) / diff + 4f;

        // Hue is computed in sixths of the circle and scaled to [0, 1). The +6 for g < b wraps
        // negative values. Pure blue (0, 0, 1) gives 4, then 4/6.
        h /= 6f;
      }

      // Apply brightness and saturation adjustments
      l = Math.Min(l * brightnessFactor, 1f);
      // For gray input s is 0, so saturationFactor has no effect on it.
      s = Math.Min(s * saturationFactor, 1f);

      // Convert HSL back to RGB
      float q = l < 0.5f ? l * (1f + s) : l + s - l * s;
      float p = 2f * l - q;

      float[] rgb = new[]
      {
        h + 0.33333334f, // R
        h,               // G
        h - 0.33333334f  // B
      };

      float[] result = new float[3];

      for (int i = 0; i < 3; i++)
      {
        // Each channel hue is wrapped back into [0, 1] once. h is in [0, 1) and the offset is one
        // third, so a single wrap is enough.
        if (rgb[i] < 0) rgb[i]++;
        if (rgb[i] > 1) rgb[i]--;

        // Example: pure red at factors 1 gives l = 0.5 and s = 1, so q = 1 and p = 0. The G
        // channel hue of 0 then yields 0.
        if (rgb[i] < 0.16666667f)
          result[i] = p + (q - p) * 6f * rgb[i];
        else if (rgb[i] < 0.5f)
          result[i] = q;
        else if (rgb[i] < 0.6666667f)
          result[i] = p + (q - p) * (0.6666667f - rgb[i]) * 6f;
        else
          result[i] = p;
      }

      // Alpha is kept as is. The casts truncate, so a channel of 0.999 becomes 254.
      return Color.FromArgb(
          color.A,
          (int)(result[0] * 255),
          (int)(result[1] * 255),
          (int)(result[2] * 255)
      );
    }




  }
}
