/*
 * Shapes for colour analysis results. ColorInfo holds the share of each colour family as
 * ColorRatio entries, a ColorTable row for each colour, and the most used colour. ColorTable gives
 * one colour in RGB, CMYK, HSL, HSB, Lab and XYZ at once, together with a family, a suggested name
 * and hex, and a count. ColorMap is a smaller row keyed by an int Argb with a known name, and
 * ColorParameter pairs a name with a hex string.
 */
using System.Collections.Generic;

namespace Cyrivia.Core.Domain.Color
{
    public class ColorRatio
    {
        public string Family { get; set; }
        public double Ratio { get; set; }
    }

    public class ColorInfo
    {
        public List<ColorRatio> Ratio { get; set; }
        public List<ColorTable> Colors { get; set; }
        public ColorTable MostUsedColor { get; set; }
    }
    public class ColorMap
    {
        public int Argb { get; set; }
        public int Rgb_R { get; set; }
        public int Rgb_G { get; set; }
        public int Rgb_B { get; set; }
        public string Hex { get; set; }
        public string KnownName { get; set; }
        public string Family { get; set; }
        /// <summary>
        /// Count is an int on both ColorMap and ColorTable, while ColorRatio carries its share as a
        /// double.
        /// </summary>
        public int Count { get; set; }
    }
    public class ColorParameter
    {
        public string Name { get; set; }
        public string Hex { get; set; }
    }
    public class ColorTable
    {
        public string Hex { get; set; }
        public int Rgb_R { get; set; }
        public int Rgb_G { get; set; }
        public int Rgb_B { get; set; }
        public double Cmyk_C { get; set; }
        public double Cmyk_M { get; set; }
        public double Cmyk_Y { get; set; }
        public double Cmyk_K { get; set; }
        public double Hsl_H { get; set; }
        public double Hsl_S { get; set; }
        public double Hsl_L { get; set; }
        public double Hsb_H { get; set; }
        public double Hsb_S { get; set; }
        public double Hsb_B { get; set; }
        public double Lab_L { get; set; }
        public double Lab_A { get; set; }
        public double Lab_B { get; set; }
        public double Xyz_X { get; set; }
        public double Xyz_Y { get; set; }
        public double Xyz_Z { get; set; }
        public string Family { get; set; }
        public string SuggestedName { get; set; }
        public string SuggestedHex { get; set; }
        public int Count { get; set; }
    }
}
