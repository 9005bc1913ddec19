using System;

using Color = System.Windows.Media.Color;

namespace WpfColorPicker.Base
{
    /// <summary>
    /// The colour spaces that the gateway and its editors use, and the conversions between them.
    /// The conversions assume sRGB primaries with a D65 white point.
    /// </summary>
    /// <remarks>
    /// The value types hold plain numbers only, and the conversion maths works on numbers and bytes,
    /// so that they can be used where no WPF media assembly is loaded. Only the members that take
    /// or return a <see cref="System.Windows.Media.Color"/> need it, and they only wrap the plain
    /// helpers.
    /// </remarks>
    public static class ColorSpaces
    {
        #region Constants

        /// <summary>The lowest colour temperature, in Kelvin, that the conversions handle.</summary>
        public const ushort MIN_KELVIN = 1667;

        /// <summary>The highest colour temperature, in Kelvin, that the conversions handle.</summary>
        public const ushort MAX_KELVIN = 25000;

        /// <summary>Chromaticity x of the D65 white point, used for black, which has none.</summary>
        public const float WHITE_X = 0.3127f;

        /// <summary>Chromaticity y of the D65 white point, used for black, which has none.</summary>
        public const float WHITE_Y = 0.3290f;

        #endregion

        #region Value types

        /// <summary>
        /// A colour in CIE xyY: chromaticity x and y, and luminance Y.
        /// </summary>
        /// <remarks>
        /// The names follow the device's usage: X is the chromaticity x, Y2 the chromaticity y and
        /// Y1 the luminance Y (1.0 = full brightness). The editors keep Y1 at 1.0.
        /// </remarks>
        public struct YXY
        {
            /// <summary>Chromaticity x, 0..1.</summary>
            public float X;

            /// <summary>Luminance Y, 0..1.</summary>
            public float Y1;

            /// <summary>Chromaticity y, 0..1.</summary>
            public float Y2;
        }

        /// <summary>
        /// A colour in CIE XYZ tristimulus values, where Y is the luminance (1.0 = reference white).
        /// </summary>
        public struct XYZ
        {
            /// <summary>Tristimulus X.</summary>
            public float X;

            /// <summary>Tristimulus Y, the luminance.</summary>
            public float Y;

            /// <summary>Tristimulus Z.</summary>
            public float Z;
        }

        /// <summary>
        /// A colour as red, green and blue channels plus a separate white channel, each 0..255.
        /// </summary>
        public struct RGBW
        {
            /// <summary>Red, 0..255.</summary>
            public byte R;

            /// <summary>Green, 0..255.</summary>
            public byte G;

            /// <summary>Blue, 0..255.</summary>
            public byte B;

            /// <summary>White, 0..255.</summary>
            public byte W;
        }

        /// <summary>
        /// A colour as hue, saturation and brightness (HSV), plus a separate white channel.
        /// </summary>
        /// <remarks>
        /// H, S and B are fractions 0..1: H = 0.5 is a hue of 180 degrees. The device stores
        /// each of them as a byte 0..255 (value * 255).
        /// </remarks>
        public struct HSB
        {
            /// <summary>Hue, 0..1 for 0..360 degrees.</summary>
            public float H;

            /// <summary>Saturation, 0..1.</summary>
            public float S;

            /// <summary>Brightness (value), 0..1.</summary>
            public float B;

            /// <summary>White, 0..255.</summary>
            public byte W;
        }

        #endregion

        #region Converters

        /// <summary>
        /// Conversions from CIE xyY/XYZ to RGB.
        /// </summary>
        public static class XyzConverter
        {
            /// <summary>
            /// The displayable colour of a chromaticity; see <see cref="ToRgb(YXY)"/>.
            /// </summary>
            /// <param name="theValue">The colour in xyY.</param>
            /// <returns>An opaque colour.</returns>
            public static Color ToColor(YXY theValue)
            {
                RGBW lRgb = ToRgb(theValue);
                return Color.FromRgb(lRgb.R, lRgb.G, lRgb.B);
            }

            /// <summary>
            /// Converts xyY to XYZ tristimulus values. A chromaticity y of 0 gives black.
            /// </summary>
            /// <param name="theValue">The colour in xyY.</param>
            /// <returns>The colour in XYZ.</returns>
            public static XYZ FromYxy(YXY theValue)
            {
                XYZ lXyz = new XYZ();
                if (theValue.Y2 > 0f)
                {
                    lXyz.X = theValue.X * theValue.Y1 / theValue.Y2;
                    lXyz.Y = theValue.Y1;
                    lXyz.Z = (1f - theValue.X - theValue.Y2) * theValue.Y1 / theValue.Y2;
                }
                return lXyz;
            }

            /// <summary>
            /// An estimate of the sRGB colour of a chromaticity, as the editors show it.
            /// </summary>
            /// <remarks>
            /// The luminance is applied, then channels above 1 are scaled down together so that
            /// the hue is kept, and channels below 0 (a chromaticity outside the sRGB gamut) are
            /// clipped to 0. White is 0 in the result.
            /// </remarks>
            /// <param name="theValue">The colour in xyY.</param>
            /// <returns>The colour as RGB bytes.</returns>
            public static RGBW ToRgb(YXY theValue)
            {
                return ToRgb(FromYxy(theValue));
            }

            /// <summary>
            /// An estimate of the sRGB colour of XYZ tristimulus values; see <see cref="ToRgb(YXY)"/>.
            /// </summary>
            /// <param name="theValue">The colour in XYZ.</param>
            /// <returns>The colour as RGB bytes.</returns>
            public static RGBW ToRgb(XYZ theValue)
            {
                double lR = 3.2404542 * theValue.X - 1.5371385 * theValue.Y - 0.4985314 * theValue.Z;
                double lG = -0.9692660 * theValue.X + 1.8760108 * theValue.Y + 0.0415560 * theValue.Z;
                double lB = 0.0556434 * theValue.X - 0.2040259 * theValue.Y + 1.0572252 * theValue.Z;

                lR = Math.Max(0.0, lR);
                lG = Math.Max(0.0, lG);
                lB = Math.Max(0.0, lB);

                double lMax = Math.Max(lR, Math.Max(lG, lB));
                if (lMax > 1.0)
                {
                    lR /= lMax;
                    lG /= lMax;
                    lB /= lMax;
                }

                return new RGBW
                {
                    R = ToByte(Compand(lR)),
                    G = ToByte(Compand(lG)),
                    B = ToByte(Compand(lB)),
                    W = 0,
                };
            }
        }

        /// <summary>
        /// Conversions from RGB to CIE xyY.
        /// </summary>
        public static class YxyConverter
        {
            /// <summary>
            /// Converts a colour to xyY and stores it in <paramref name="theValue"/>.
            /// </summary>
            /// <param name="theColor">The colour; alpha is ignored.</param>
            /// <param name="theValue">Receives x, y and the luminance Y.</param>
            public static void ToColorSpace(Color theColor, ref YXY theValue)
            {
                theValue = FromRgb(theColor.R, theColor.G, theColor.B);
            }

            /// <summary>
            /// Converts sRGB bytes to xyY. Black, which has no chromaticity, gives the D65 white
            /// point with luminance 0.
            /// </summary>
            /// <param name="theRed">Red, 0..255.</param>
            /// <param name="theGreen">Green, 0..255.</param>
            /// <param name="theBlue">Blue, 0..255.</param>
            /// <returns>The colour in xyY.</returns>
            public static YXY FromRgb(byte theRed, byte theGreen, byte theBlue)
            {
                XYZ lXyz = ToXyz(theRed, theGreen, theBlue);
                float lSum = lXyz.X + lXyz.Y + lXyz.Z;
                if (lSum <= 0f)
                {
                    return new YXY { X = WHITE_X, Y1 = 0f, Y2 = WHITE_Y };
                }
                return new YXY { X = lXyz.X / lSum, Y1 = lXyz.Y, Y2 = lXyz.Y / lSum };
            }

            /// <summary>
            /// Converts sRGB bytes to XYZ tristimulus values (white 255,255,255 gives Y = 1).
            /// </summary>
            /// <param name="theRed">Red, 0..255.</param>
            /// <param name="theGreen">Green, 0..255.</param>
            /// <param name="theBlue">Blue, 0..255.</param>
            /// <returns>The colour in XYZ.</returns>
            public static XYZ ToXyz(byte theRed, byte theGreen, byte theBlue)
            {
                double lR = Linearize(theRed / 255.0);
                double lG = Linearize(theGreen / 255.0);
                double lB = Linearize(theBlue / 255.0);

                return new XYZ
                {
                    X = (float)(0.4124564 * lR + 0.3575761 * lG + 0.1804375 * lB),
                    Y = (float)(0.2126729 * lR + 0.7151522 * lG + 0.0721750 * lB),
                    Z = (float)(0.0193339 * lR + 0.1191920 * lG + 0.9503041 * lB),
                };
            }
        }

        #endregion

        #region HSB

        /// <summary>
        /// Converts a colour to hue, saturation and brightness.
        /// </summary>
        /// <param name="theColor">The colour; alpha is ignored.</param>
        /// <param name="theWhite">The white channel to carry along, 0..255.</param>
        /// <returns>The colour as HSB with the given white.</returns>
        public static HSB ColorToHSB(Color theColor, byte theWhite = 0)
        {
            return RgbToHSB(theColor.R, theColor.G, theColor.B, theWhite);
        }

        /// <summary>
        /// Converts RGB bytes to hue, saturation and brightness. Greys get hue 0 and saturation 0.
        /// </summary>
        /// <param name="theRed">Red, 0..255.</param>
        /// <param name="theGreen">Green, 0..255.</param>
        /// <param name="theBlue">Blue, 0..255.</param>
        /// <param name="theWhite">The white channel to carry along, 0..255.</param>
        /// <returns>The colour as HSB.</returns>
        public static HSB RgbToHSB(byte theRed, byte theGreen, byte theBlue, byte theWhite = 0)
        {
            float lR = theRed / 255f;
            float lG = theGreen / 255f;
            float lB = theBlue / 255f;
            float lMax = Math.Max(lR, Math.Max(lG, lB));
            float lMin = Math.Min(lR, Math.Min(lG, lB));
            float lDelta = lMax - lMin;

            float lHue = 0f;
            if (lDelta > 0f)
            {
                if (lMax == lR)
                {
                    lHue = (lG - lB) / lDelta;
                    if (lHue < 0f)
                    {
                        lHue += 6f;
                    }
                }
                else if (lMax == lG)
                {
                    lHue = (lB - lR) / lDelta + 2f;
                }
                else
                {
                    lHue = (lR - lG) / lDelta + 4f;
                }
                lHue /= 6f;
            }

            return new HSB
            {
                H = lHue,
                S = lMax > 0f ? lDelta / lMax : 0f,
                B = lMax,
                W = theWhite,
            };
        }

        /// <summary>
        /// Converts hue, saturation and brightness to RGB bytes. Values outside 0..1 are clamped;
        /// a hue of 1 is the same as 0. The white channel is copied.
        /// </summary>
        /// <param name="theValue">The colour as HSB.</param>
        /// <returns>The colour as RGBW.</returns>
        public static RGBW HSBToRgb(HSB theValue)
        {
            double lH = Clamp01(theValue.H) * 6.0;
            double lS = Clamp01(theValue.S);
            double lV = Clamp01(theValue.B);

            if (lH >= 6.0)
            {
                lH = 0.0;
            }

            int lSector = (int)Math.Floor(lH);
            double lF = lH - lSector;
            double lP = lV * (1.0 - lS);
            double lQ = lV * (1.0 - lS * lF);
            double lT = lV * (1.0 - lS * (1.0 - lF));

            double lR, lG, lB;
            switch (lSector)
            {
                case 0: lR = lV; lG = lT; lB = lP; break;
                case 1: lR = lQ; lG = lV; lB = lP; break;
                case 2: lR = lP; lG = lV; lB = lT; break;
                case 3: lR = lP; lG = lQ; lB = lV; break;
                case 4: lR = lT; lG = lP; lB = lV; break;
                default: lR = lV; lG = lP; lB = lQ; break;
            }

            return new RGBW { R = ToByte(lR), G = ToByte(lG), B = ToByte(lB), W = theValue.W };
        }

        #endregion

        #region Colour temperature

        /// <summary>
        /// The chromaticity of a black body at the given temperature (Planckian locus), by the
        /// cubic approximation of Kim et al. Temperatures are clamped to
        /// <see cref="MIN_KELVIN"/>..<see cref="MAX_KELVIN"/>.
        /// </summary>
        /// <param name="theKelvin">The colour temperature in Kelvin.</param>
        /// <returns>x and y, with luminance 1.</returns>
        public static YXY TemperatureToYxy(ushort theKelvin)
        {
            double lT = Math.Min(Math.Max((double)theKelvin, MIN_KELVIN), MAX_KELVIN);
            double lT2 = lT * lT;
            double lT3 = lT2 * lT;
            double lX, lY;

            if (lT <= 4000.0)
            {
                lX = -0.2661239e9 / lT3 - 0.2343589e6 / lT2 + 0.8776956e3 / lT + 0.179910;
            }
            else
            {
                lX = -3.0258469e9 / lT3 + 2.1070379e6 / lT2 + 0.2226347e3 / lT + 0.240390;
            }

            double lX2 = lX * lX;
            double lX3 = lX2 * lX;
            if (lT <= 2222.0)
            {
                lY = -1.1063814 * lX3 - 1.34811020 * lX2 + 2.18555832 * lX - 0.20219683;
            }
            else if (lT <= 4000.0)
            {
                lY = -0.9549476 * lX3 - 1.37418593 * lX2 + 2.09137015 * lX - 0.16748867;
            }
            else
            {
                lY = 3.0817580 * lX3 - 5.87338670 * lX2 + 3.75112997 * lX - 0.37001483;
            }

            return new YXY { X = (float)lX, Y1 = 1f, Y2 = (float)lY };
        }

        /// <summary>
        /// An estimate of the sRGB colour of a black body at the given temperature, at full
        /// brightness. White is 0 in the result.
        /// </summary>
        /// <param name="theKelvin">The colour temperature in Kelvin.</param>
        /// <returns>The colour as RGB bytes.</returns>
        public static RGBW TemperatureToRgb(ushort theKelvin)
        {
            return XyzConverter.ToRgb(TemperatureToYxy(theKelvin));
        }

        /// <summary>
        /// The correlated colour temperature of a chromaticity, by McCamy's approximation. The
        /// result is clamped to <see cref="MIN_KELVIN"/>..<see cref="MAX_KELVIN"/>; it is only
        /// meaningful for chromaticities near the Planckian locus.
        /// </summary>
        /// <param name="theValue">The colour in xyY; the luminance is ignored.</param>
        /// <returns>The colour temperature in Kelvin.</returns>
        public static ushort YxyToTemperature(YXY theValue)
        {
            double lDenominator = 0.1858 - theValue.Y2;
            if (Math.Abs(lDenominator) < 1e-6)
            {
                return MAX_KELVIN;
            }
            double lN = (theValue.X - 0.3320) / lDenominator;
            double lCct = 449.0 * lN * lN * lN + 3525.0 * lN * lN + 6823.3 * lN + 5520.33;
            if (double.IsNaN(lCct) || lCct < MIN_KELVIN)
            {
                return MIN_KELVIN;
            }
            if (lCct > MAX_KELVIN)
            {
                return MAX_KELVIN;
            }
            return (ushort)Math.Round(lCct);
        }

        /// <summary>
        /// The correlated colour temperature of an RGB colour; see <see cref="YxyToTemperature"/>.
        /// </summary>
        /// <param name="theRed">Red, 0..255.</param>
        /// <param name="theGreen">Green, 0..255.</param>
        /// <param name="theBlue">Blue, 0..255.</param>
        /// <returns>The colour temperature in Kelvin.</returns>
        public static ushort RgbToTemperature(byte theRed, byte theGreen, byte theBlue)
        {
            return YxyToTemperature(YxyConverter.FromRgb(theRed, theGreen, theBlue));
        }

        #endregion

        #region Contrast

        /// <summary>
        /// Black or white, whichever reads better as text on the given background.
        /// </summary>
        /// <param name="theColor">The background colour; alpha is ignored.</param>
        /// <returns>Opaque black for a light background, opaque white for a dark one.</returns>
        public static Color ContrastColor(Color theColor)
        {
            byte lGrey = ContrastGrey(theColor.R, theColor.G, theColor.B);
            return Color.FromRgb(lGrey, lGrey, lGrey);
        }

        /// <summary>
        /// The grey level (0 = black or 255 = white) of the text colour that contrasts best with
        /// the given background, chosen by its relative luminance.
        /// </summary>
        /// <param name="theRed">Red, 0..255.</param>
        /// <param name="theGreen">Green, 0..255.</param>
        /// <param name="theBlue">Blue, 0..255.</param>
        /// <returns>0 or 255.</returns>
        public static byte ContrastGrey(byte theRed, byte theGreen, byte theBlue)
        {
            // Black text has the better contrast ratio above a relative luminance of about 0.179.
            double lLuminance = YxyConverter.ToXyz(theRed, theGreen, theBlue).Y;
            return lLuminance > 0.179 ? (byte)0 : (byte)255;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// sRGB gamma expansion of one channel 0..1.
        /// </summary>
        private static double Linearize(double theValue)
        {
            return theValue <= 0.04045 ? theValue / 12.92 : Math.Pow((theValue + 0.055) / 1.055, 2.4);
        }

        /// <summary>
        /// sRGB gamma compression of one linear channel 0..1.
        /// </summary>
        private static double Compand(double theValue)
        {
            return theValue <= 0.0031308 ? theValue * 12.92 : 1.055 * Math.Pow(theValue, 1.0 / 2.4) - 0.055;
        }

        /// <summary>
        /// Clamps to 0..1; NaN gives 0.
        /// </summary>
        internal static double Clamp01(double theValue)
        {
            if (double.IsNaN(theValue) || theValue < 0.0)
            {
                return 0.0;
            }
            return theValue > 1.0 ? 1.0 : theValue;
        }

        /// <summary>
        /// Scales a fraction 0..1 to a byte 0..255, rounded and clamped.
        /// </summary>
        internal static byte ToByte(double theValue)
        {
            return (byte)Math.Round(Clamp01(theValue) * 255.0);
        }

        #endregion
    }
}
