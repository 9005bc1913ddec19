using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Media;

namespace WpfColorPicker.Base
{
    /// <summary>
    /// An editor for one colour panel. ValueChanged carries the new colour.
    /// </summary>
    internal interface IColorEditor
    {
        Panel PanelType { get; }
        Color RGB { get; set; }
        event EventHandler<Color> ValueChanged;
    }

    public enum Panel
    {
        [Description("Colour Temperature")]
        ColorTemperaturePanel = 0,
        [Description("Colour RGB[W]")]
        ColorRGBWPanel,
        [Description("Colour XY")]
        ColorXYPanel,
    }

    /// <summary>
    /// A colour value as the scenes, effects and templates keep it: the colour types that the
    /// target supports, the type that is currently chosen, and the value in each representation.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Setting one representation (RGBW, HSV, XY, Temperature or Color) also updates the RGBW,
    /// HSV and XY representations by conversion, so that an editor opened for another type shows
    /// the same colour. The white channel is shared by RGBW and HSV. Temperature is only changed
    /// by its own setter. The getter of the representation that was set last returns exactly the
    /// value that was set.
    /// </para>
    /// <para>
    /// The class holds no WPF media type in its fields, so that it can be used where no WPF media
    /// assembly is loaded; only the Color property needs it.
    /// </para>
    /// </remarks>
    public class ColorValue
    {
        #region Constructors

        /// <summary>
        /// A value without colour (NoColor supported and current), at level 0. The colour
        /// representations start at white: RGB 255,255,255 without white channel, the D65 white
        /// point at luminance 1, and 6500 K.
        /// </summary>
        public ColorValue() : this(ColorValueType.NoColor, ColorValueType.NoColor)
        {
        }

        /// <summary>
        /// A value with the given supported and current types, and the defaults of
        /// <see cref="ColorValue()"/>.
        /// </summary>
        /// <param name="theSupportedTypes">The colour types that the target supports.</param>
        /// <param name="theCurrentType">The colour type currently chosen.</param>
        public ColorValue(ColorValueType theSupportedTypes, ColorValueType theCurrentType)
        {
            mSupportedTypes = theSupportedTypes;
            mCurrentType = theCurrentType;
            mScaleVal = 0;
            mTemperature = DEFAULT_KELVIN;
            mXY = new ColorSpaces.YXY { X = ColorSpaces.WHITE_X, Y1 = 1f, Y2 = ColorSpaces.WHITE_Y };
            mRGBW = new ColorSpaces.RGBW { R = 255, G = 255, B = 255, W = 0 };
            mHSV = new ColorSpaces.HSB { H = 0f, S = 0f, B = 1f, W = 0 };
        }

        #endregion

        #region Properties

        /// <summary>
        /// The colour types that the target supports, as flags.
        /// </summary>
        public ColorValueType SupportedTypes
        {
            get { return mSupportedTypes; }
            set { mSupportedTypes = value; }
        }

        /// <summary>
        /// The colour type currently chosen. It selects the representation that FromStrings,
        /// ToCsvString and ToString use.
        /// </summary>
        public ColorValueType CurrentType
        {
            get { return mCurrentType; }
            set { mCurrentType = value; }
        }

        /// <summary>
        /// The level of a value without colour: a percentage 0..100, or a scene or effect number
        /// for the template functions that call one.
        /// </summary>
        public byte ScaleVal
        {
            get { return mScaleVal; }
            set { mScaleVal = value; }
        }

        /// <summary>
        /// The colour temperature in Kelvin. Setting a value other than 0 also sets XY to the
        /// Planckian locus at that temperature, and RGBW and HSV to its RGB estimate.
        /// </summary>
        public ushort Temperature
        {
            get { return mTemperature; }
            set
            {
                mTemperature = value;
                if (value != 0)
                {
                    DeriveFromXY(ColorSpaces.TemperatureToYxy(value));
                }
            }
        }

        /// <summary>
        /// The colour as CIE xyY (X = x, Y2 = y, Y1 = luminance). Setting it also sets RGBW and
        /// HSV to its RGB estimate; the white channel is kept.
        /// </summary>
        public ColorSpaces.YXY XY
        {
            get { return mXY; }
            set { DeriveFromXY(value); }
        }

        /// <summary>
        /// The colour as red, green, blue and white. Setting it also sets HSV (with the same
        /// white) and XY.
        /// </summary>
        public ColorSpaces.RGBW RGBW
        {
            get { return mRGBW; }
            set
            {
                mRGBW = value;
                mHSV = ColorSpaces.RgbToHSB(value.R, value.G, value.B, value.W);
                mXY = ColorSpaces.YxyConverter.FromRgb(value.R, value.G, value.B);
            }
        }

        /// <summary>
        /// The colour as hue, saturation and brightness (0..1 each) and white. Setting it also
        /// sets RGBW (with the same white) and XY.
        /// </summary>
        public ColorSpaces.HSB HSV
        {
            get { return mHSV; }
            set
            {
                ColorSpaces.RGBW lRgb = ColorSpaces.HSBToRgb(value);
                mHSV = value;
                mRGBW = lRgb;
                mXY = ColorSpaces.YxyConverter.FromRgb(lRgb.R, lRgb.G, lRgb.B);
            }
        }

        /// <summary>
        /// The colour as an opaque WPF colour: the red, green and blue of RGBW. Setting it sets
        /// RGBW with white 0 (and so HSV and XY too).
        /// </summary>
        public Color Color
        {
            get { return Color.FromRgb(mRGBW.R, mRGBW.G, mRGBW.B); }
            set { this.RGBW = new ColorSpaces.RGBW { R = value.R, G = value.G, B = value.B, W = 0 }; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Copies the types and every representation to another value.
        /// </summary>
        /// <param name="theTarget">The value to overwrite.</param>
        /// <exception cref="ArgumentNullException">theTarget is null.</exception>
        public void CopyTo(ColorValue theTarget)
        {
            if (theTarget == null)
            {
                throw new ArgumentNullException(nameof(theTarget));
            }
            theTarget.mSupportedTypes = mSupportedTypes;
            theTarget.mCurrentType = mCurrentType;
            theTarget.mScaleVal = mScaleVal;
            theTarget.mTemperature = mTemperature;
            theTarget.mXY = mXY;
            theTarget.mRGBW = mRGBW;
            theTarget.mHSV = mHSV;
        }

        /// <summary>
        /// Sets the value from the device's 4-byte colour field (ColorProp) and makes theType the
        /// current type. The layouts are those that Utils.ColorToBytes and Utils.ColorToProperty
        /// write, 16-bit values low byte first:
        /// <list type="bullet">
        /// <item>ColorTemperature: [K lo][K hi], Kelvin;</item>
        /// <item>ColorXY: [x lo][x hi][y lo][y hi], each 0..65535 for 0..1 (luminance Y1 becomes 1);</item>
        /// <item>ColorRGB: [R][G][B] (white becomes 0); ColorRGBW: [R][G][B][W];</item>
        /// <item>ColorHSV: [H][S][V], each 0..255 for 0..1 (white becomes 0); ColorHSVW: [H][S][V][W];</item>
        /// <item>NoColor: [level 0..255], stored as the percentage round(level * 100 / 255).</item>
        /// </list>
        /// Missing bytes count as 0. Any other type (None, a combination of types) changes nothing.
        /// </summary>
        /// <param name="theType">The colour type of the bytes.</param>
        /// <param name="theBytes">The raw bytes; may be shorter than 4 or null.</param>
        public void FromRaw(ColorValueType theType, byte[] theBytes)
        {
            byte lB0 = RawByte(theBytes, 0);
            byte lB1 = RawByte(theBytes, 1);
            byte lB2 = RawByte(theBytes, 2);
            byte lB3 = RawByte(theBytes, 3);

            switch (theType)
            {
                case ColorValueType.NoColor:
                    mScaleVal = (byte)Math.Round(lB0 * 100.0 / 255.0);
                    break;
                case ColorValueType.ColorTemperature:
                    this.Temperature = (ushort)(lB0 | (lB1 << 8));
                    break;
                case ColorValueType.ColorXY:
                    this.XY = new ColorSpaces.YXY
                    {
                        X = (lB0 | (lB1 << 8)) / 65535f,
                        Y1 = 1f,
                        Y2 = (lB2 | (lB3 << 8)) / 65535f,
                    };
                    break;
                case ColorValueType.ColorRGB:
                case ColorValueType.ColorRGBW:
                    this.RGBW = new ColorSpaces.RGBW
                    {
                        R = lB0,
                        G = lB1,
                        B = lB2,
                        W = theType == ColorValueType.ColorRGBW ? lB3 : (byte)0,
                    };
                    break;
                case ColorValueType.ColorHSV:
                case ColorValueType.ColorHSVW:
                    this.HSV = new ColorSpaces.HSB
                    {
                        H = lB0 / 255f,
                        S = lB1 / 255f,
                        B = lB2 / 255f,
                        W = theType == ColorValueType.ColorHSVW ? lB3 : (byte)0,
                    };
                    break;
                default:
                    return;
            }
            mCurrentType = theType;
        }

        /// <summary>
        /// Reads the fields that ToCsvString writes (the text split at ';'), interpreted by the
        /// current type, which must be set first:
        /// <list type="bullet">
        /// <item>ColorTemperature: Kelvin;</item>
        /// <item>ColorXY: x; y; luminance Y1;</item>
        /// <item>ColorRGB / ColorRGBW: R; G; B; W (0..255; W is ignored and 0 for ColorRGB);</item>
        /// <item>ColorHSV / ColorHSVW: H; S; V as 0..1; W 0..255 (ignored and 0 for ColorHSV);</item>
        /// <item>any other type: the level (ScaleVal).</item>
        /// </list>
        /// Numbers may use '.' or ',' as decimal separator. A missing, empty or unreadable field
        /// keeps its previous value; out-of-range numbers are clamped.
        /// </summary>
        /// <param name="theValues">The fields; null changes nothing.</param>
        public void FromStrings(string[] theValues)
        {
            if (theValues == null)
            {
                return;
            }

            // A field that is missing or unreadable keeps the previous value.
            float Unit(int theIndex, float thePrevious) => TryParseField(theValues, theIndex, out double lNum) ? (float)ColorSpaces.Clamp01(lNum) : thePrevious;
            byte Byte(int theIndex, byte thePrevious) => TryParseField(theValues, theIndex, out double lNum) ? ClampByte(lNum) : thePrevious;

            switch (mCurrentType)
            {
                case ColorValueType.ColorTemperature:
                    if (TryParseField(theValues, 0, out double lKelvin))
                    {
                        this.Temperature = (ushort)Math.Round(Clamp(lKelvin, 0.0, ushort.MaxValue));
                    }
                    break;

                case ColorValueType.ColorXY:
                    this.XY = new ColorSpaces.YXY { X = Unit(0, mXY.X), Y2 = Unit(1, mXY.Y2), Y1 = Unit(2, mXY.Y1) };
                    break;

                case ColorValueType.ColorRGB:
                case ColorValueType.ColorRGBW:
                    this.RGBW = new ColorSpaces.RGBW
                    {
                        R = Byte(0, mRGBW.R),
                        G = Byte(1, mRGBW.G),
                        B = Byte(2, mRGBW.B),
                        W = mCurrentType == ColorValueType.ColorRGB ? (byte)0 : Byte(3, mRGBW.W),
                    };
                    break;

                case ColorValueType.ColorHSV:
                case ColorValueType.ColorHSVW:
                    this.HSV = new ColorSpaces.HSB
                    {
                        H = Unit(0, mHSV.H),
                        S = Unit(1, mHSV.S),
                        B = Unit(2, mHSV.B),
                        W = mCurrentType == ColorValueType.ColorHSV ? (byte)0 : Byte(3, mHSV.W),
                    };
                    break;

                default:
                    mScaleVal = Byte(0, mScaleVal);
                    break;
            }
        }

        /// <summary>
        /// The value of the current type as four ';'-separated fields, in invariant culture, as
        /// FromStrings reads them back:
        /// "K;0;0;0", "x;y;Y1;0", "R;G;B;W" (W 0 for ColorRGB), "H;S;V;W" (0..1; W 0 for
        /// ColorHSV), and "level;0;0;0" for any other type.
        /// </summary>
        /// <returns>For example "2700;0;0;0" or "0.3127;0.329;1;0".</returns>
        public string ToCsvString()
        {
            CultureInfo lCulture = CultureInfo.InvariantCulture;
            switch (mCurrentType)
            {
                case ColorValueType.ColorTemperature:
                    return string.Format(lCulture, "{0};0;0;0", mTemperature);
                case ColorValueType.ColorXY:
                    return string.Format(lCulture, "{0:R};{1:R};{2:R};0", mXY.X, mXY.Y2, mXY.Y1);
                case ColorValueType.ColorRGB:
                    return string.Format(lCulture, "{0};{1};{2};0", mRGBW.R, mRGBW.G, mRGBW.B);
                case ColorValueType.ColorRGBW:
                    return string.Format(lCulture, "{0};{1};{2};{3}", mRGBW.R, mRGBW.G, mRGBW.B, mRGBW.W);
                case ColorValueType.ColorHSV:
                    return string.Format(lCulture, "{0:R};{1:R};{2:R};0", mHSV.H, mHSV.S, mHSV.B);
                case ColorValueType.ColorHSVW:
                    return string.Format(lCulture, "{0:R};{1:R};{2:R};{3}", mHSV.H, mHSV.S, mHSV.B, mHSV.W);
                default:
                    return string.Format(lCulture, "{0};0;0;0", mScaleVal);
            }
        }

        /// <summary>
        /// A short text of the current value, for display: the level for NoColor ("50"),
        /// "2700 K", "x=0.3127 y=0.3290", "R=255 G=128 B=0" (plus " W=10" for RGBW),
        /// "H=180&#176; S=50% V=100%" (plus " W=10" for HSVW), and an empty text for None or a
        /// combination of types.
        /// </summary>
        /// <returns>The text, in invariant culture.</returns>
        public override string ToString()
        {
            CultureInfo lCulture = CultureInfo.InvariantCulture;
            switch (mCurrentType)
            {
                case ColorValueType.NoColor:
                    return mScaleVal.ToString(lCulture);
                case ColorValueType.ColorTemperature:
                    return string.Format(lCulture, "{0} K", mTemperature);
                case ColorValueType.ColorXY:
                    return string.Format(lCulture, "x={0:F4} y={1:F4}", mXY.X, mXY.Y2);
                case ColorValueType.ColorRGB:
                    return string.Format(lCulture, "R={0} G={1} B={2}", mRGBW.R, mRGBW.G, mRGBW.B);
                case ColorValueType.ColorRGBW:
                    return string.Format(lCulture, "R={0} G={1} B={2} W={3}", mRGBW.R, mRGBW.G, mRGBW.B, mRGBW.W);
                case ColorValueType.ColorHSV:
                    return string.Format(lCulture, "H={0:F0}\u00B0 S={1:F0}% V={2:F0}%", mHSV.H * 360.0, mHSV.S * 100.0, mHSV.B * 100.0);
                case ColorValueType.ColorHSVW:
                    return string.Format(lCulture, "H={0:F0}\u00B0 S={1:F0}% V={2:F0}% W={3}", mHSV.H * 360.0, mHSV.S * 100.0, mHSV.B * 100.0, mHSV.W);
                default:
                    return string.Empty;
            }
        }

        #endregion

        #region Internal

        /// <summary>
        /// Stores XY and sets RGBW and HSV to its RGB estimate, keeping the white channel.
        /// </summary>
        private void DeriveFromXY(ColorSpaces.YXY theValue)
        {
            ColorSpaces.RGBW lRgb = ColorSpaces.XyzConverter.ToRgb(theValue);
            lRgb.W = mRGBW.W;
            mXY = theValue;
            mRGBW = lRgb;
            mHSV = ColorSpaces.RgbToHSB(lRgb.R, lRgb.G, lRgb.B, lRgb.W);
        }

        /// <summary>
        /// The byte at theIndex, or 0 when the array is null or too short.
        /// </summary>
        private static byte RawByte(byte[] theBytes, int theIndex)
        {
            return (theBytes != null && theIndex < theBytes.Length) ? theBytes[theIndex] : (byte)0;
        }

        /// <summary>
        /// Parses field theIndex as a number with '.' or ',' as decimal separator (the template
        /// CSV export writes its numbers in the user's culture).
        /// </summary>
        private static bool TryParseField(string[] theValues, int theIndex, out double theNumber)
        {
            theNumber = 0.0;
            return theIndex < theValues.Length &&
                   double.TryParse(theValues[theIndex].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out theNumber);
        }

        private static double Clamp(double theValue, double theMin, double theMax)
        {
            return theValue < theMin ? theMin : (theValue > theMax ? theMax : theValue);
        }

        private static byte ClampByte(double theValue)
        {
            return (byte)Math.Round(Clamp(theValue, 0.0, 255.0));
        }

        #endregion

        #region Members

        /// <summary>The temperature of a new value, in Kelvin.</summary>
        private const ushort DEFAULT_KELVIN = 6500;

        private ColorValueType mSupportedTypes;
        private ColorValueType mCurrentType;
        private byte mScaleVal;
        private ushort mTemperature;
        private ColorSpaces.YXY mXY;
        private ColorSpaces.RGBW mRGBW;
        private ColorSpaces.HSB mHSV;

        #endregion
    }
}
