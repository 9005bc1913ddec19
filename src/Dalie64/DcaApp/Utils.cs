/*
 * Static helpers that move numeric values and marshalled structures to and from raw byte arrays,
 * translate colour values and colour-type enums between the ETS side, the colour picker and
 * templates, and format or parse bytes, strings, numbers and enum texts. Parameter values travel
 * as bytes through GetPropertyBytes and SetPropertyBytes, which call GetNumericBytes and
 * SetNumericBytes and keep the runtime type of the stored value. A colour value becomes either a
 * ColorProp or a four-byte block, through two parallel conversions that must be kept in step. Enum
 * texts are looked up in XmlLangDictionary for localisation. The only shared state is the
 * NumericTypes set, which nothing here changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Knx.Ets.Sdk.Project;
using Knx.Ets.Common.Types;
using Knx.Ets.Sdk.AddIns;
using Dalie64.Localization;
using static Dalie64.DcaApp.ETSParameters;
using Dalie64.DcaApp.Templates;
using WpfColorPicker.Base;

namespace Dalie64.DcaApp
{
	public static class Utils
	{
		/// <summary>
		/// Exact runtime types only: a boxed enum or a nullable wrapper's type is not in the set.
		/// Decimal is listed, so IsNumeric is true for it even though GetNumericBytes has no byte
		/// form for it.
		/// </summary>
		private static HashSet<Type> NumericTypes = new HashSet<Type>
		{
			typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
			typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal)
		};

		#region ---------- Native Converters  ----------

		public static bool IsNumeric(this object theItem) => (theItem != null) && NumericTypes.Contains(theItem.GetType());

		// Créer un tableau d'octets à partir d'une valeur numérique avec le type de valeur d'origine
		public static byte[] GetNumericBytes(object theValue)
		{
			// A null value or a type with no case here (decimal, bool, string) gives null. Byte
			// and SByte are widened to short, so they give 2 bytes, not 1. BitConverter uses the
			// machine's byte order: on a little-endian machine, byte 0x12 gives {0x12, 0x00}.
			return Type.GetTypeCode(theValue?.GetType()) switch
			{
				TypeCode.Byte => BitConverter.GetBytes((short)(byte)theValue),
				TypeCode.SByte => BitConverter.GetBytes((short)(sbyte)theValue),
				TypeCode.UInt16 => BitConverter.GetBytes((ushort)theValue),
				TypeCode.Int16 => BitConverter.GetBytes((short)theValue),
				TypeCode.Int32 => BitConverter.GetBytes((int)theValue),
				TypeCode.UInt32 => BitConverter.GetBytes((uint)theValue),
				TypeCode.Int64 => BitConverter.GetBytes((long)theValue),
				TypeCode.UInt64 => BitConverter.GetBytes((ulong)theValue),
				TypeCode.Double => BitConverter.GetBytes((double)theValue),
				TypeCode.Single => BitConverter.GetBytes((float)theValue),
				_ => null,
			};
		}


		// Créer une valeur numérique du type de valeur d'origine à partir d'un tableau d'octets
		public static object SetNumericBytes(Type theType, byte[] theValue)
		{
			// The array must hold at least as many bytes as the type's size, or BitConverter
			// throws. Byte and SByte both return theValue[0] as a byte, so the 2-byte form from
			// GetNumericBytes reads back through its first element. Decimal and other types give
			// null.
			return Type.GetTypeCode(theType) switch
			{
				TypeCode.Byte or TypeCode.SByte => theValue[0],
				TypeCode.UInt16 => BitConverter.ToUInt16(theValue, 0),
				TypeCode.Int16 => BitConverter.ToInt16(theValue, 0),
				TypeCode.Int32 => BitConverter.ToInt32(theValue, 0),
				TypeCode.UInt32 => BitConverter.ToUInt32(theValue, 0),
				TypeCode.Int64 => BitConverter.ToInt64(theValue, 0),
				TypeCode.UInt64 => BitConverter.ToUInt64(theValue, 0),
				TypeCode.Double => BitConverter.ToDouble(theValue, 0),
				TypeCode.Single => BitConverter.ToSingle(theValue, 0),
				_ => null,
			};
		}


		// Obtain the bytes from a parameter instance
		public static byte[] GetPropertyBytes(this ParameterInstanceRef theParameter)
		{
			// Stays null for a null parameter, a null Value, a non-numeric Value or a decimal
			// Value.
			byte[] bytes = null;
			if(theParameter != null && theParameter.Value != null)
			{
				if (theParameter.Value.IsNumeric())
				{
					bytes = GetNumericBytes(theParameter.Value);
				}
			}
			return bytes;
		}

		// Set the property value for a parameter instance 
		public static void SetPropertyBytes(this ParameterInstanceRef theParameter, byte[] theBytes)
		{
			if (theParameter != null && theParameter.Value.IsNumeric())
			{
				// The new value keeps the current runtime type of Value. A Value that was a byte
				// gets back only the first byte of theBytes. A decimal, which has no byte form,
				// keeps its value.
				theParameter.Value = SetNumericBytes(theParameter.Value.GetType(), theBytes) ?? theParameter.Value;
			}
		}

		// Convert Generic Structure into associated Byte Array
		public static byte[] ToByteArray(this object theObject)
		{
			// Marshal.SizeOf measures the unmanaged layout, which can differ from the managed
			// size, and it throws for types that cannot be marshalled. The buffer is newly
			// allocated, so StructureToPtr is given false and has no old contents to free.
			int length = Marshal.SizeOf(theObject);
			byte[] theBuffer = new byte[length];
			// Allocation d'un buffer non managé
			IntPtr buffer = Marshal.AllocHGlobal(length);
			// Conversion structure managée en non managée
			Marshal.StructureToPtr(theObject, buffer, false);
			// Copie du buffer non managé dans le buffer managé
			Marshal.Copy(buffer, theBuffer, 0, length);
			// Libération de la mémoire non gérée
			Marshal.FreeHGlobal(buffer);
			return theBuffer;
		}

		// Convert a Byte Array into a Generic Structure instance 
		public static T ToStructure<T>(this byte[] theBuffer)
		{
			// Extra trailing bytes are allowed and ignored; only the first SizeOf(T) bytes are
			// read.
			if (theBuffer == null || theBuffer.Length < Marshal.SizeOf(typeof(T)))
			{
				throw new Exception(string.Format("[Utils.ToStructure]: Missing bytes to create struct of type {0}", typeof(T))); 
			}
			// Pinning keeps the array at a fixed address while PtrToStructure reads it; the handle
			// is freed straight after.
			GCHandle pinnedPacket = GCHandle.Alloc(theBuffer, GCHandleType.Pinned);
			var structure = (T)Marshal.PtrToStructure(pinnedPacket.AddrOfPinnedObject(), typeof(T));
			pinnedPacket.Free();
			return structure;
		}

		// Convert a Byte Array into an instance of the appropriate class 
		public static T ToObject<T>(this byte[] theBuffer)
		{
			object obj = null;
			// A null or empty buffer skips all work and leaves obj null.
			if (theBuffer != null && theBuffer.Length > 0)
			{
				IntPtr ptr = IntPtr.Zero;
				try
				{
					Type objType = typeof(T);
					var objSize = Marshal.SizeOf(objType);
					// Copies exactly objSize bytes into a temporary unmanaged block and builds the
					// object from it; the finally block frees that block even when marshalling
					// throws.
					if (objSize > 0)
					{
						if (theBuffer.Length < objSize)
						{
							throw new Exception(string.Format("[Utils.ToObject]: Missing bytes to create object of type {0}", objType));
						}
						ptr = Marshal.AllocHGlobal(objSize);
						if (ptr != IntPtr.Zero)
						{
							Marshal.Copy(theBuffer, 0, ptr, objSize);
							obj = Marshal.PtrToStructure(ptr, objType);
						}
						else
						{
							throw new Exception(string.Format("[Utils.ToObject]: No memory available to create object of type {0}", objType));
						}
					}
				}
				finally
				{
					if (ptr != IntPtr.Zero)
					{
						Marshal.FreeHGlobal(ptr);
					}
				}
			}
			// For a reference type T, a null or empty buffer or a zero-size layout returns null.
			return (T)obj;
		}

		#endregion


		#region ---------- DCA Converters ----------

		/// <summary>
		/// ScaleNormal treats ScaleVal as a percentage to map onto 0..255. The other modes pass the
		/// raw byte through, and only ScaleNoneEffectStart sets the effect flag to 1.
		/// </summary>
		public enum ColorScaleMode { ScaleNormal, ScaleNoneScene, ScaleNoneEffectStop, ScaleNoneEffectStart };

		/// <summary>
		/// Fills only the ColorProp member that matches CurrentType and leaves the rest at their
		/// defaults. A type with no case returns an empty ColorProp.
		/// </summary>
		public static ColorProp ColorToProperty(ColorValue theValue, ColorScaleMode theScaleMode = ColorScaleMode.ScaleNormal)
		{
			ColorProp lProp = new ColorProp();
			switch (theValue.CurrentType)
			{
				case ColorValueType.NoColor:
					if (theScaleMode == Utils.ColorScaleMode.ScaleNormal)
					{
						// Math.Round rounds a midpoint to the even value: 50 % gives 127.5, which
						// becomes 128.
						lProp.Scale = (byte)Math.Round(theValue.ScaleVal * 255.0 / 100.0);
					}
					else
					{
						lProp.Scale = theValue.ScaleVal;
						lProp.EffectAction = (byte)(theScaleMode == ColorScaleMode.ScaleNoneEffectStart ? 1 : 0);
					}
					break;
				case ColorValueType.ColorTemperature:
					lProp.Temperature = theValue.Temperature == 0 ? (ushort)0 : theValue.Temperature;
					break;
				case ColorValueType.ColorXY:
					// Chromaticity fractions become 16-bit values: an X of 0.25 gives 16383.75,
					// which rounds to 16384. Y is read from XY.Y2.
					lProp.XY.X = (ushort)Math.Round(theValue.XY.X * 65535f);
					lProp.XY.Y = (ushort)Math.Round(theValue.XY.Y2 * 65535f);
					break;
				case ColorValueType.ColorRGB:
				case ColorValueType.ColorRGBW:
					lProp.RGBW.R = theValue.RGBW.R;
					lProp.RGBW.G = theValue.RGBW.G;
					lProp.RGBW.B = theValue.RGBW.B;
					lProp.RGBW.W = theValue.CurrentType == ColorValueType.ColorRGB ? (byte)0 : theValue.RGBW.W;
					break;
				case ColorValueType.ColorHSV:
				case ColorValueType.ColorHSVW:
					// H, S and B are scaled by 255, so 0.5 gives 127.5, which rounds to 128. B
					// goes into V, and plain HSV forces W to 0.
					lProp.HSVW.H = (byte)Math.Round(theValue.HSV.H * 255.0);
					lProp.HSVW.S = (byte)Math.Round(theValue.HSV.S * 255.0);
					lProp.HSVW.V = (byte)Math.Round(theValue.HSV.B * 255.0);
					lProp.HSVW.W = theValue.CurrentType == ColorValueType.ColorHSV ? (byte)0 : theValue.HSV.W;
					break;
				default:
					break;
			}
			return lProp;
		}

		/// <summary>
		/// Same scaling as ColorToProperty, packed into four bytes. 16-bit values are split by hand
		/// with the low byte first, so the layout does not depend on the machine's byte order.
		/// Unused bytes and unknown types give zeros.
		/// </summary>
		public static byte[] ColorToBytes(ColorValue TheValue, ColorScaleMode theScaleMode = ColorScaleMode.ScaleNormal)
		{
			var lBytes = new byte[4];
			switch (TheValue.CurrentType)
			{
				case ColorValueType.NoColor:
					if (theScaleMode == ColorScaleMode.ScaleNormal)
					{
						lBytes[0] = (byte)Math.Round(TheValue.ScaleVal * 255.0 / 100.0);
						lBytes[1] =
						lBytes[2] =
						lBytes[3] = 0;
					}
					else
					{
						lBytes[0] = TheValue.ScaleVal;
						lBytes[1] = (byte)(theScaleMode == ColorScaleMode.ScaleNoneEffectStart ? 1 : 0);
						lBytes[2] =
						lBytes[3] = 0;
					}
					break;
				case ColorValueType.ColorTemperature:
					// Temperature 2700 (0x0A8C) gives {0x8C, 0x0A, 0, 0}.
					ushort lTemp = TheValue.Temperature == 0 ? (ushort)0 : TheValue.Temperature;
					lBytes[0] = (byte)(lTemp & 0x00FF);
					lBytes[1] = (byte)((lTemp & 0xFF00) >> 8);
					lBytes[2] =
					lBytes[3] = 0;
					break;
				case ColorValueType.ColorXY:
					// The chromaticity x and y (XY.X, XY.Y2), as ColorToProperty writes them.
					ushort lu16X = (ushort)Math.Round(TheValue.XY.X * 65535f);
					ushort lu16Y = (ushort)Math.Round(TheValue.XY.Y2 * 65535f);
					// Bytes 0 and 1 carry x and bytes 2 and 3 carry y, each with its low byte
					// first.
					lBytes[0] = (byte)(lu16X & 0x00FF);
					lBytes[1] = (byte)((lu16X & 0xFF00) >> 8);
					lBytes[2] = (byte)(lu16Y & 0x00FF);
					lBytes[3] = (byte)((lu16Y & 0xFF00) >> 8);
					break;
				case ColorValueType.ColorRGBW:
					lBytes[0] = TheValue.RGBW.R;
					lBytes[1] = TheValue.RGBW.G;
					lBytes[2] = TheValue.RGBW.B;
					lBytes[3] = TheValue.RGBW.W;
					break;
				case ColorValueType.ColorRGB:
					lBytes[0] = TheValue.RGBW.R;
					lBytes[1] = TheValue.RGBW.G;
					lBytes[2] = TheValue.RGBW.B;
					lBytes[3] = 0;
					break;
				case ColorValueType.ColorHSV:
					lBytes[0] = (byte)Math.Round(TheValue.HSV.H * 255.0f);
					lBytes[1] = (byte)Math.Round(TheValue.HSV.S * 255.0f);
					lBytes[2] = (byte)Math.Round(TheValue.HSV.B * 255.0f);
					lBytes[3] = 0;
					break;
				case ColorValueType.ColorHSVW:
					lBytes[0] = (byte)Math.Round(TheValue.HSV.H * 255.0f);
					lBytes[1] = (byte)Math.Round(TheValue.HSV.S * 255.0f);
					lBytes[2] = (byte)Math.Round(TheValue.HSV.B * 255.0f);
					lBytes[3] = TheValue.HSV.W;
					break;
				default:
					lBytes[0] =
					lBytes[1] =
					lBytes[2] =
					lBytes[3] = 0;
					break;
			}
			return lBytes;
		}

		/// <summary>
		/// NoColor, None and combined values fall to DeviceExtCommand.None.
		/// </summary>
		public static DeviceExtCommand ToDeviceExtCommand(WpfColorPicker.Base.ColorValueType theType)
		{
			return theType switch
			{
				WpfColorPicker.Base.ColorValueType.ColorXY => DeviceExtCommand.ColorXY,
				WpfColorPicker.Base.ColorValueType.ColorTemperature => DeviceExtCommand.ColorTemp,
				WpfColorPicker.Base.ColorValueType.ColorRGBW => DeviceExtCommand.ColorRGBW,
				WpfColorPicker.Base.ColorValueType.ColorRGB => DeviceExtCommand.ColorRGB,
				WpfColorPicker.Base.ColorValueType.ColorHSV => DeviceExtCommand.ColorHSV,
				WpfColorPicker.Base.ColorValueType.ColorHSVW => DeviceExtCommand.ColorHSVW,
				_ => DeviceExtCommand.None,
			};
		}

		/// <summary>
		/// Template functions that are not colour functions map to NoColor.
		/// </summary>
		public static ColorValueType ToColorValueType(this TplFunc theTplFunc)
		{
			ColorValueType lType = ColorValueType.NoColor;
			switch (theTplFunc)
			{
				case TplFunc.ColourTemp:
					lType = ColorValueType.ColorTemperature;
					break;
				case TplFunc.ColourXY:
					lType = ColorValueType.ColorXY;
					break;
				case TplFunc.ColourRGBW:
					lType = ColorValueType.ColorRGBW;
					break;
				case TplFunc.ColourRGB:
					lType = ColorValueType.ColorRGB;
					break;
				case TplFunc.ColourHSV:
					lType = ColorValueType.ColorHSV;
					break;
				case TplFunc.ColourHSVW:
					lType = ColorValueType.ColorHSVW;
					break;
				default:
					break;
			}
			return lType;
		}

		/// <summary>
		/// True for every value except None and NoColor, including combined values.
		/// </summary>
		public static bool IsColorType(this ColorValueType theType) => theType != ColorValueType.None && theType != ColorValueType.NoColor;

		/// <summary>
		/// Collapses the ETS variants into group types: HSV counts as RGB, HSVW as RGBW, and master
		/// and slave as temperature. ExtendColorType restores what is lost. For example, ColorHSVW
		/// becomes group ColorRGBW, ToEtsColorType gives ColorRGBW, and ExtendColorType with
		/// isRgbOrHsv true gives ColorHSVW again.
		/// </summary>
		public static EtsGroupColorType ToGroupColorType(this EtsColorType theEtsColorType)
		{
			return theEtsColorType switch
			{
				EtsColorType.ColorTemperature or EtsColorType.ColorMaster or EtsColorType.ColorSlave => EtsGroupColorType.ColorTemperature,
				EtsColorType.ColorRGB or EtsColorType.ColorHSV => EtsGroupColorType.ColorRGB,
				EtsColorType.ColorRGBW or EtsColorType.ColorHSVW => EtsGroupColorType.ColorRGBW,
				EtsColorType.ColorXY => EtsGroupColorType.ColorXY,
				EtsColorType.ColorTempRGB or EtsColorType.ColorTempHSV => EtsGroupColorType.ColorTempRGB,
				EtsColorType.ColorTempRGBW or EtsColorType.ColorTempHSVW => EtsGroupColorType.ColorTempRGBW,
				_ => EtsGroupColorType.NoColor,
			};
		}

		/// <summary>
		/// Never yields HSV, master or slave values; only the group's base variant comes back.
		/// </summary>
		public static EtsColorType ToEtsColorType(this EtsGroupColorType theGroupColorType)
		{
			return theGroupColorType switch
			{
				EtsGroupColorType.ColorTemperature => EtsColorType.ColorTemperature,
				EtsGroupColorType.ColorRGB => EtsColorType.ColorRGB,
				EtsGroupColorType.ColorRGBW => EtsColorType.ColorRGBW,
				EtsGroupColorType.ColorXY => EtsColorType.ColorXY,
				EtsGroupColorType.ColorTempRGB => EtsColorType.ColorTempRGB,
				EtsGroupColorType.ColorTempRGBW => EtsColorType.ColorTempRGBW,
				_ => EtsColorType.NoColor,
			};
		}

		/// <summary>
		/// For temperature, null leaves the value unchanged, false selects ColorMaster and true
		/// selects ColorSlave. For RGB-based types, only true switches to the HSV form; false and
		/// null keep RGB. Every other input passes through unchanged.
		/// </summary>
		public static EtsColorType ExtendColorType(this EtsColorType theEtsColorValue, bool? isMasterOrSlave, bool? isRgbOrHsv)
		{
			return theEtsColorValue switch
			{
				EtsColorType.ColorTemperature => isMasterOrSlave == null ? theEtsColorValue : isMasterOrSlave.Value == false ? EtsColorType.ColorMaster : EtsColorType.ColorSlave,
				EtsColorType.ColorRGB => isRgbOrHsv == true ? EtsColorType.ColorHSV : theEtsColorValue,
				EtsColorType.ColorRGBW => isRgbOrHsv == true ? EtsColorType.ColorHSVW : theEtsColorValue,
				EtsColorType.ColorTempRGB => isRgbOrHsv == true ? EtsColorType.ColorTempHSV : theEtsColorValue,
				EtsColorType.ColorTempRGBW => isRgbOrHsv == true ? EtsColorType.ColorTempHSVW : theEtsColorValue,
				_ => theEtsColorValue,
			};
		}

		/// <summary>
		/// Combined ETS types return the temperature flag ORed with the second colour flag, so a
		/// caller must test bits rather than compare for equality.
		/// </summary>
		public static ColorValueType ToColorValueType(this EtsColorType theEtsType)
		{
			return theEtsType switch
			{
				EtsColorType.ColorTemperature or
				EtsColorType.ColorMaster or
				EtsColorType.ColorSlave => ColorValueType.ColorTemperature,
				EtsColorType.ColorXY => ColorValueType.ColorXY,
				EtsColorType.ColorRGB => ColorValueType.ColorRGB,
				EtsColorType.ColorRGBW => ColorValueType.ColorRGBW,
				EtsColorType.ColorHSV => ColorValueType.ColorHSV,
				EtsColorType.ColorHSVW => ColorValueType.ColorHSVW,
				EtsColorType.ColorTempRGB => ColorValueType.ColorTemperature | ColorValueType.ColorRGB,
				EtsColorType.ColorTempHSV => ColorValueType.ColorTemperature | ColorValueType.ColorHSV,
				EtsColorType.ColorTempRGBW => ColorValueType.ColorTemperature | ColorValueType.ColorRGBW,
				EtsColorType.ColorTempHSVW => ColorValueType.ColorTemperature | ColorValueType.ColorHSVW,
				_ => ColorValueType.NoColor,
			};
		}

		/// <summary>
		/// Picks one member of a combined pair: isAlternateColor selects the RGB or HSV side,
		/// otherwise temperature.
		/// </summary>
		public static ColorValueType ToActiveColorValueType(this EtsColorType theEtsType, bool isAlternateColor)
		{
			return theEtsType switch
			{
				EtsColorType.ColorTemperature or
				EtsColorType.ColorMaster or
				EtsColorType.ColorSlave => ColorValueType.ColorTemperature,
				EtsColorType.ColorXY => ColorValueType.ColorXY,
				EtsColorType.ColorRGB => ColorValueType.ColorRGB,
				EtsColorType.ColorRGBW => ColorValueType.ColorRGBW,
				EtsColorType.ColorHSV => ColorValueType.ColorHSV,
				EtsColorType.ColorHSVW => ColorValueType.ColorHSVW,
				EtsColorType.ColorTempRGB => isAlternateColor ? ColorValueType.ColorRGB : ColorValueType.ColorTemperature,
				EtsColorType.ColorTempHSV => isAlternateColor ? ColorValueType.ColorHSV : ColorValueType.ColorTemperature,
				EtsColorType.ColorTempRGBW => isAlternateColor ? ColorValueType.ColorRGBW : ColorValueType.ColorTemperature,
				EtsColorType.ColorTempHSVW => isAlternateColor ? ColorValueType.ColorHSVW : ColorValueType.ColorTemperature,
				_ => ColorValueType.NoColor,
			};
		}

		/// <summary>
		/// Combined types default to temperature.
		/// </summary>
		public static ColorValueType ToDefaultColorValueType(this EtsColorType theEtsType)
		{
			return theEtsType switch
			{
				EtsColorType.ColorTemperature or
				EtsColorType.ColorTempRGBW or
				EtsColorType.ColorTempRGB or
				EtsColorType.ColorTempHSV or
				EtsColorType.ColorTempHSVW or
				EtsColorType.ColorMaster or
				EtsColorType.ColorSlave => ColorValueType.ColorTemperature,
				EtsColorType.ColorXY => ColorValueType.ColorXY,
				EtsColorType.ColorRGB => ColorValueType.ColorRGB,
				EtsColorType.ColorRGBW => ColorValueType.ColorRGBW,
				EtsColorType.ColorHSV => ColorValueType.ColorHSV,
				EtsColorType.ColorHSVW => ColorValueType.ColorHSVW,
				_ => ColorValueType.NoColor,
			};
		}

		public static bool SupportsMultipleColorTypes(this EtsColorType theEtsType)
		{
			// Depends on the enum's declaration order: every value declared from ColorMaster
			// through ColorTempHSVW counts, master and slave included. Reordering EtsColorType
			// changes the result.
			return ((theEtsType >= EtsColorType.ColorMaster) && (theEtsType <= EtsColorType.ColorTempHSVW));
		}

		public static bool IsCompatible(this ColorValueType theColorType, ColorValueType theOther)
		{
			return (theColorType == theOther);
		}

		public static bool IsCompatible(this EtsColorType theColorType, EtsColorType theOther)
		{
			return (theColorType == theOther);
		}

		public static bool IsCompatible(this EtsColorType theColorType, ColorValueType theOther)
		{
			bool lRet = false;
			// NoColor, None, combined values and any other value with no case stay false.
			// ColorMaster and ColorSlave are not listed, so they give false even for
			// ColorTemperature.
			switch (theOther)
			{
				case ColorValueType.ColorXY:
					lRet = (theColorType == EtsColorType.ColorXY);
					break;
				case ColorValueType.ColorTemperature:
					lRet = (theColorType == EtsColorType.ColorTemperature) ||
					       (theColorType == EtsColorType.ColorTempRGBW) ||
					       (theColorType == EtsColorType.ColorTempRGB) ||
					       (theColorType == EtsColorType.ColorTempHSV) ||
					       (theColorType == EtsColorType.ColorTempHSVW);
					break;
				case ColorValueType.ColorRGBW:
					lRet = (theColorType == EtsColorType.ColorRGBW) || (theColorType == EtsColorType.ColorTempRGBW);
					break;
				case ColorValueType.ColorRGB:
					lRet = (theColorType == EtsColorType.ColorRGB) || (theColorType == EtsColorType.ColorTempRGB);
					break;
				case ColorValueType.ColorHSV:
					lRet = (theColorType == EtsColorType.ColorHSV) || (theColorType == EtsColorType.ColorTempHSV);
					break;
				case ColorValueType.ColorHSVW:
					lRet = (theColorType == EtsColorType.ColorHSVW) || (theColorType == EtsColorType.ColorTempHSVW);
					break;
			}
			return lRet;
		}

		#endregion


		#region ---------- Byte -> String ----------

		// Convert a bytes tab into a String (hexadecimal) Alternative to NET one (.ToString() on byte[] value is not OK !)
		public static string ToHex(this byte[] theBytes)
		{
			// The default form puts one "0x" in front and uses no separator: {0x0A, 0xFF} gives
			// "0x0aff".
			return theBytes.ToHex(ToHexOptions.AddGlobalPreambel, '\0');
		}

		[Flags]
		public enum ToHexOptions { AddGlobalPreambel = 1, AddAllPreambel = 2 }

		/// <summary>
		/// Every byte is written as two lower-case hex digits. The separator, if not '\0', also
		/// follows the last byte: AddAllPreambel with ' ' gives "0x0a 0xff ".
		/// </summary>
		public static string ToHex(this byte[] theBytes, ToHexOptions theOptions, char theSeparator)
		{
			var lBuilder = new StringBuilder(3 * theBytes.Length);
			foreach (byte d in theBytes)
			{
				// AddGlobalPreambel is cleared after the first byte, so it adds the prefix once.
				// AddAllPreambel is never cleared, so it prefixes every byte.
				if ((theOptions & (ToHexOptions.AddGlobalPreambel | ToHexOptions.AddAllPreambel)) != 0)
				{
					lBuilder.Append("0x");
					theOptions &= ~ToHexOptions.AddGlobalPreambel;
				}
				lBuilder.AppendFormat("{0:x2}", d);
				if (theSeparator != '\0')
				{
					lBuilder.Append(theSeparator);
				}
			}
			return lBuilder.ToString();
		}

		#endregion


		#region ---------- String -> String ----------

		// Extrait aussi vite que possible le nom relatif du paramètre (syntaxe standard ETS: M-AAAA_BBBB-PP-xyz)
		public static string ExtractParamName(ParameterInstanceRef theParameter)
		{
			// Returns null for a null parameter but an empty string for an empty name.
			return theParameter != null ? theParameter.ParameterRef.Name.ExtractParamName() : null;
		}
		public static string ExtractParamName(this string theName)
		{
			// Keeps the text after the last '-' in lower case. "M-AAAA_BBBB-PP-Level" gives
			// "level", and a name with no '-' is returned whole, lower-cased.
			return string.IsNullOrEmpty(theName) ? string.Empty : theName.Substring(theName.LastIndexOf('-') + 1).ToLower();
		}

		// Inverse l'ordre des caractères d'un string
		public static string Reverse(this string TheText)
		{
			if (string.IsNullOrEmpty(TheText))
			{
				return string.Empty;
			}
			// Reverses UTF-16 code units, so characters stored as surrogate pairs end up split.
			char[] lChars = TheText.ToCharArray();
			Array.Reverse(lChars);
			return new string(lChars);
		}

		public static string TruncateLines(this string theText, int theNumOfLines = 5)
		{
			// Counts '\n' characters. At the theNumOfLines-th newline it cuts just after that
			// newline and appends a "...." marker line. Text with fewer newlines is returned
			// unchanged.
			int lIndex = 0;
			var lText = theText;
			while (lIndex < lText.Length)
			{
				if (lText[lIndex++] == '\n') theNumOfLines--;
				if (theNumOfLines == 0)
				{
					lText = lText.Substring(0, lIndex) + "\n....\n";
					break;
				}
			}
			return lText;
		}

		public static string TruncateToSize(this string theText, int theSize)
		{
			// Drops one char at a time from the end until the UTF-8 byte count fits. "été" is 5
			// bytes, so a size of 4 gives "ét" at 3 bytes. A negative size throws once the string
			// is empty.
			while (Encoding.UTF8.GetByteCount(theText) > theSize)
			{
				theText = theText.Substring(0, theText.Length - 1);
			}
			return theText;
		}

		// Obtention d'une string à partir d'un bloc de données encodées avec un préfixe de taille
		public static string GetItemName(byte[] theNameTable, int thePosition, int theLength)
		{
			try
			{
				// Trailing zero bytes of the slot are not decoded. Trailing whitespace is trimmed,
				// and an all-whitespace name becomes empty.
				string lName = string.Empty;
				while ((theLength > 0) && (theNameTable[thePosition + theLength - 1] == 0)) theLength--;
				if (theLength > 0)
				{
					lName = Encoding.UTF8.GetString(theNameTable, thePosition, theLength).TrimEnd();
					if (string.IsNullOrWhiteSpace(lName))
					{
						lName = string.Empty;
					}
				}
				return lName;
			}
			catch
			{	// en cas d'erreur d'encodage on ne retient que les caractères printables
				// The fallback keeps only bytes of value 32 and above within the slot, dropping
				// control bytes including zero padding, and decodes what remains.
				List<byte> lBytes = new List<byte>();
				for (int i = thePosition; i < (thePosition + theLength); i++)
				{
					byte lByte = theNameTable[i];
					if (lByte >= 32)
					{
						lBytes.Add(lByte);
					}
				}
				return Encoding.UTF8.GetString(lBytes.ToArray());
			}
		}

		#endregion


		#region ---------- Number -> String ----------

		// Convertit un ULong en string de 13 chiffres (GTIN-13)
		public static string ToGTIN13(this ulong theNumber)
		{
			// Values above thirteen nines are clamped to 9999999999999. Shorter numbers are padded
			// with leading zeros, so 123 gives "0000000000123".
			if (theNumber > 9999999999999L) theNumber = 9999999999999L;
			return theNumber.ToString("d13");
		}

		#endregion


		#region ---------- String -> Number ----------

		public static ulong ToUInt64(this byte[] theBytes, int theIndex, int theSize)
		{
			ulong lResult = 0;
			// An empty or out-of-range slice returns 0 instead of throwing.
			if ((theSize > 0) && (theIndex >= 0) && ((theIndex + theSize) <= theBytes.Length))
			{
				for (int i = 0; i < theSize; i++)
				{
					// Reads big-endian, with the first byte most significant: {0x01, 0x02} gives
					// 0x0102, that is 258.
					lResult |= (theBytes[theIndex + i] & 0xFFUL) << ((theSize - 1 - i) * 8);
				}
			}
			return lResult;
		}

		#endregion


		#region ---------- Enum -> String ----------

		/// <summary>
		/// The text comes from a DescriptionAttribute, or from the enum's type converter when the
		/// field has none. It is then looked up in XmlLangDictionary under
		/// "&lt;TYPE&gt;_ITEM_&lt;NAME&gt;" in upper case, with that text passed alongside. For
		/// example, Mode.Auto uses the key "MODE_ITEM_AUTO".
		/// </summary>
		public static string GetEnumDescription(Enum theValue)
		{
			if (theValue == null) throw new ArgumentNullException("value");
			Type lType = theValue.GetType();
			string lDescription = theValue.ToString();
			FieldInfo lField = lType.GetField(lDescription);
			if (lField != null)
			{
				DescriptionAttribute[] lAttributes = (DescriptionAttribute[])lField.GetCustomAttributes(typeof(DescriptionAttribute), false);
				if ((lAttributes != null) && (lAttributes.Length > 0))
				{
					lDescription = lAttributes[0].Description;
				}
				else
				{
					lDescription = theValue.ToText();
				}
			}
			string lName = Enum.GetName(lType, theValue);
			// For a combined flags value, GetField and Enum.GetName find no single member, so the
			// key ends with "_ITEM_" and the description is the converter-free ToString text.
			return XmlLangDictionary.Get((lType.Name.ToUpper() + "_ITEM_" + (string.IsNullOrEmpty(lName) ? string.Empty : lName.ToUpper())), lDescription);
		}

		// Construit une liste d'éléments associés aux descriptions des valeurs d'une énumération 
		public static IList ToList(Type theType)
		{
			if (theType == null) throw new ArgumentNullException("type");
			ArrayList lArray = new ArrayList();
			// Entries follow the order of Enum.GetValues, which sorts by underlying value, not by
			// declaration order. Each entry pairs the localised text with the enum value.
			foreach (Enum lVal in Enum.GetValues(theType))
			{
				lArray.Add(new KeyValuePair<string, Enum>(GetEnumDescription(lVal), lVal));
			}
			return lArray;
		}

		// Construit une liste d'éléments associés aux descriptions des valeurs prétraduites d'une énumération 
		public static IList ToTranslatedList(Type theType, string thePreambel = "TPL_")
		{
			if (theType == null) throw new ArgumentNullException("type");
			ArrayList lArray = new ArrayList();
			foreach (Enum lVal in Enum.GetValues(theType))
			{
				string lDescr = GetEnumDescription(lVal);
				// The second lookup key is built from the already localised description: "Soft
				// start" with the default prefix becomes "TPL_SOFT_START".
				lArray.Add(new KeyValuePair<string, Enum>(XmlLangDictionary.Get(thePreambel + lDescr.ToUpper().Replace(' ', '_'), lDescr), lVal));
			}
			return lArray;
		}

		// Retourne un attribut associé à une valeur d'une énumération simple (sans flags)
		public static TAttribute GetAttribute<TAttribute>(this Enum theValue) where TAttribute : Attribute
		{
			var type = theValue.GetType();
			var name = Enum.GetName(type, theValue);
			// Returns null when the member has no such attribute; SingleOrDefault throws if it has
			// more than one.
			return type.GetField(name)
						.GetCustomAttributes(false)
						.OfType<TAttribute>()
						.SingleOrDefault();
		}

		// Obtient le texte associé à une valeur d'une énumération simple
		public static string ToText(this Enum theValue)
		{
			// With the default enum converter this gives the member name.
			return TypeDescriptor.GetConverter(theValue.GetType()).ConvertToString(theValue);
		}

		#endregion


		#region ---------- Divers ----------

		// Extrait l'information "Sous la forme string" d'un attribut de l'assemblage
		public static string GetAssemblyAttribute<T>(Func<T, string> theValue) where T : Attribute
		{
			// Reads from the assembly that contains Utils. If the attribute is missing, the
			// selector receives null. Example: GetAssemblyAttribute<AssemblyTitleAttribute>(a =>
			// a.Title).
			T attribute = (T)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(T));
			return theValue.Invoke(attribute);
		}

		#endregion


		#region ---------- Collections ----------

		// Insert un objet contrôleur dans une collection de tri" Index" croissant
		public static void SortedInsert(IList theCollection, ControllerItem theItem)
		{
			// Assumes the collection is already sorted by Index and holds only ControllerItem
			// entries; any other entry makes the cast throw.
			if ((theCollection != null) && (theItem != null))
			{
				for (int i = 0; i < theCollection.Count; i++)
				{
					var lEntry = (ControllerItem)theCollection[i];
					// The item goes before the first entry with a greater Index, and an equal
					// Index leaves the collection unchanged. With [1, 3, 5], inserting 4 gives [1,
					// 3, 4, 5], inserting 3 does nothing, and inserting 7 appends.
					if (lEntry.Index >= theItem.Index)
					{
						if (lEntry.Index > theItem.Index)
						{
							theCollection.Insert(i, theItem);
						}
						return;
					}
				}
				theCollection.Add(theItem);
			}
		}

		#endregion

	}
}
