using System;
using Dalie64.DcaApp.Templates;
using WpfColorPicker.Base;
using Xunit;

namespace Dalie64.DcaApp.Tests
{
    /// <summary>
    /// The colour conversions that the colour picker and the scene, effect and template model rest
    /// on: a template command read from the gateway's 4 colour bytes (TplCmd.setValue, through
    /// ColorValue.FromRaw) is written back the same by the command bytes (Utils.ColorToBytes) and
    /// by the template property (Utils.ColorToProperty), and the other colour forms follow it.
    /// </summary>
    public class ColorTests
    {
        /// <summary>
        /// Reads theBytes into a command of theFunc and returns its value, after checking that both
        /// writers give the same bytes back.
        /// </summary>
        private static ColorValue RoundTrip(TplFunc theFunc, params byte[] theBytes)
        {
            var cmd = new TplCmd(null, theFunc).setValue(theBytes);
            Assert.Equal(theBytes, cmd.getValueBytes());
            Assert.Equal(theBytes, Utils.ToByteArray(Utils.ColorToProperty(cmd.CmdValue)));
            return cmd.CmdValue;
        }

        [Fact]
        public void TemperatureBytesRoundTripAndLieOnThePlanckianLocus()
        {
            // 2700 K = 0x0A8C, low byte first.
            var value = RoundTrip(TplFunc.ColourTemp, 0x8C, 0x0A, 0, 0);
            Assert.Equal(ColorValueType.ColorTemperature, value.CurrentType);
            Assert.Equal(2700, value.Temperature);

            // Warm white: x 0.460, y 0.411; reddish on screen.
            Assert.Equal(0.460, value.XY.X, 2);
            Assert.Equal(0.411, value.XY.Y2, 2);
            Assert.True(value.RGBW.R == 255 && value.RGBW.B < value.RGBW.G);
        }

        [Fact]
        public void XyBytesAgreeBetweenCommandAndTemplateProperty()
        {
            // sRGB red, x 0.64 y 0.33: the command bytes once took X and Y of XYZ (x/y = 1.94,
            // overflowing, and the luminance 1 as FF-FF) where the property wrote x and y.
            ushort x = (ushort)Math.Round(0.64 * 65535), y = (ushort)Math.Round(0.33 * 65535);
            var value = RoundTrip(TplFunc.ColourXY, (byte)x, (byte)(x >> 8), (byte)y, (byte)(y >> 8));
            Assert.Equal(ColorValueType.ColorXY, value.CurrentType);
            Assert.Equal(0.64, value.XY.X, 4);
            Assert.Equal(0.33, value.XY.Y2, 4);
            Assert.True(value.RGBW.R == 255 && value.RGBW.G < 10 && value.RGBW.B < 10);

            // A colour picked as RGB has the same chromaticity, so it gives the same bytes.
            var picked = new ColorValue(ColorValueType.ColorXY, ColorValueType.ColorXY);
            picked.RGBW = new ColorSpaces.RGBW { R = 255 };
            Assert.Equal(0.64, picked.XY.X, 2);
            Assert.Equal(0.33, picked.XY.Y2, 2);
            Assert.Equal(Utils.ColorToBytes(picked), Utils.ToByteArray(Utils.ColorToProperty(picked)));
        }

        [Fact]
        public void RgbwAndHsvBytesRoundTripAndConvert()
        {
            var rgbw = RoundTrip(TplFunc.ColourRGBW, 255, 128, 0, 40);
            Assert.Equal(40, rgbw.RGBW.W);
            // The white is carried along to HSV.
            Assert.Equal(40, rgbw.HSV.W);

            // Plain RGB and HSV have no white byte.
            RoundTrip(TplFunc.ColourRGB, 10, 20, 30, 0);
            var hsv = RoundTrip(TplFunc.ColourHSV, 170, 255, 255, 0);
            Assert.Equal(ColorValueType.ColorHSV, hsv.CurrentType);
            Assert.Equal(new byte[] { 0, 0, 255, 0 }, new[] { hsv.RGBW.R, hsv.RGBW.G, hsv.RGBW.B, hsv.RGBW.W });

            var hsvw = RoundTrip(TplFunc.ColourHSVW, 0, 0, 128, 200);
            Assert.Equal(200, hsvw.HSV.W);
            Assert.Equal(128, hsvw.RGBW.R);
            Assert.Equal(hsvw.RGBW.R, hsvw.RGBW.B);

            // The white byte of a value picked with white is dropped for the plain types.
            var picked = new ColorValue(ColorValueType.ColorRGB, ColorValueType.ColorRGB) { RGBW = rgbw.RGBW };
            Assert.Equal(new byte[] { 255, 128, 0, 0 }, Utils.ColorToBytes(picked));
            picked.CurrentType = ColorValueType.ColorHSV;
            Assert.Equal(new byte[] { 21, 255, 255, 0 }, Utils.ColorToBytes(picked));
            Assert.Equal(new byte[] { 21, 255, 255, 0 }, Utils.ToByteArray(Utils.ColorToProperty(picked)));
        }
    }
}
