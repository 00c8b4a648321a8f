using System;
using System.Drawing;

namespace GalneVio.Core.Graph
{
    /// <summary>
    /// Provides colors for different visualization modes.
    /// </summary>
    public class ColorProvider
    {
        /// <summary>
        /// Gets a color based on an index.
        /// </summary>
        /// <param name="index">The index to get a color for.</param>
        /// <returns>A color based on the index.</returns>
        public Color GetColorForIndex(int index)
        {
            // Use HSV to generate an evenly spaced rainbow of colors
            float hue = (index * 137.508f) % 360; // Golden angle approximation
            // Successive indices step by the golden angle so neighbouring indices get far-apart
            // hues, e.g. 0 → 0°, 1 → 137.508°, 2 → 275.016°, 3 → 52.524°.
            return ColorFromHSV(hue, 0.7f, 0.9f);
        }
        
        /// <summary>
        /// Gets a color based on connectivity value.
        /// </summary>
        /// <param name="connectivity">The connectivity value.</param>
        /// <returns>A color representing the connectivity level.</returns>
        public Color GetColorForConnectivity(int connectivity)
        {
            // Generate a color gradient from blue to red based on connectivity
            double factor = Math.Min(connectivity / 8.0, 1.0); // Normalize, max consider 8 connections
            // Connectivity of 8 or more saturates to the red end, e.g. 4 gives factor 0.5 → (110,
            // 50, 90); the three-argument FromArgb leaves alpha at 255.
            return Color.FromArgb(
                (int)(220 * factor),
                (int)(100 * (1 - factor)),
                (int)(180 * (1 - factor)));
        }
        
        /// <summary>
        /// Gets a color based on a depth value.
        /// </summary>
        /// <param name="depth">The depth value.</param>
        /// <returns>A color representing the depth.</returns>
        public Color GetColorForDepth(int depth)
        {
            // Use a light to dark gradient based on depth
            int brightness = Math.Max(255 - depth * 30, 50);
            // The floor of 50 is reached from depth 7 on (255 − 7·30 = 45), so deeper levels all
            // share that shade; depth 6 gives 75.
            return Color.FromArgb(brightness, brightness, brightness);
        }
        
        /// <summary>
        /// Gets a color based on the length of a segment.
        /// </summary>
        /// <param name="length">The length value.</param>
        /// <returns>A color representing the length.</returns>
        public Color GetColorForLength(double length)
        {
            // Create a color gradient from short (green) to long (red)
            double t = Math.Min(length / 100.0, 1.0); // Normalize, max length considered 100
            // Lengths of 100 or more are pure red; 50 gives (127, 127, 0).
            return Color.FromArgb(
                (int)(255 * t),
                (int)(255 * (1 - t)),
                0);
        }
        
        /// <summary>
        /// Gets a color based on an angle.
        /// </summary>
        /// <param name="angle">The angle value in radians.</param>
        /// <returns>A color representing the angle.</returns>
        public Color GetColorForAngle(double angle)
        {
            // Map angles to hue in HSV color space
            double normalizedAngle = angle / Math.PI; // 0 to 1
            // An angle of 0 to π maps to hue 0° to 240°, red through green to blue; π/2 gives
            // 120°.
            return ColorFromHSV((float)(normalizedAngle * 240), 0.8f, 0.9f);
        }
        
        /// <summary>
        /// Gets a random color (for visualization purposes).
        /// </summary>
        /// <param name="seed">Seed for deterministic color generation.</param>
        /// <returns>A random color.</returns>
        public Color GetRandomColor(int seed)
        {
            // The same seed always yields the same sequence within a runtime, so equal seeds give
            // equal colors; Next(256) returns 0 to 255.
            Random random = new Random(seed);
            return Color.FromArgb(
                random.Next(256),
                random.Next(256),
                random.Next(256));
        }
        
        /// <summary>
        /// Converts HSV color space to RGB color.
        /// </summary>
        /// <param name="hue">Hue component (0-360).</param>
        /// <param name="saturation">Saturation component (0-1).</param>
        /// <param name="value">Value component (0-1).</param>
        /// <returns>Color object.</returns>
        private Color ColorFromHSV(float hue, float saturation, float value)
        {
            // Sector 0 to 5 of the hue circle; a hue of exactly 360 gives 6 % 6 = 0 and wraps to
            // red.
            int hi = Convert.ToInt32(Math.Floor(hue / 60)) % 6;
            // Fractional position inside the sector, used to ramp q and t.
            double f = hue / 60 - Math.Floor(hue / 60);
            
            // Scaled to 0–255 first so every channel below is already in byte range.
            value = value * 255;
            int v = Convert.ToInt32(value);
            int p = Convert.ToInt32(value * (1 - saturation));
            int q = Convert.ToInt32(value * (1 - f * saturation));
            int t = Convert.ToInt32(value * (1 - (1 - f) * saturation));
            
            // Convert.ToInt32 rounds half to even, e.g. hue 137.508, s 0.7, v 0.9 → hi 2, value
            // 229.5 → (69, 230, 116).
            switch (hi)
            {
                case 0:
                    return Color.FromArgb(255, v, t, p);
                case 1:
                    return Color.FromArgb(255, q, v, p);
                case 2:
                    return Color.FromArgb(255, p, v, t);
                case 3:
                    return Color.FromArgb(255, p, q, v);
                case 4:
                    return Color.FromArgb(255, t, p, v);
                default:
                    return Color.FromArgb(255, v, p, q);
            }
        }
        
        private readonly Random _random = new Random(42);
    }
}
