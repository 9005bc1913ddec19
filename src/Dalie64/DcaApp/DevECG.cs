/*
 * Models one DALI control gear of a device: its addresses, lamp type and subtype flags, group
 * assignment, error state, run time and colour limits. These are exposed as bindable properties
 * whose setters also notify the properties derived from them. Init resets every field to an empty
 * state (type -1, long address 0xFFFFFF, ETS index UNASSIGNED_ADDR, group missing); the
 * constructor and both XML readers call it. ToXml and InitWithXml round-trip the attributes, while
 * InitWithOldXml reads a differently named attribute set. The To...Property methods pack the state
 * into ETS structures.
 */
using System;
using System.Xml;
using System.Windows;
using System.Windows.Media;
using System.ComponentModel;
using System.Globalization;

using WpfColorPicker.Base;
using Dalie64.Localization;
using System.Windows.Markup.Localizer;

namespace Dalie64.DcaApp
{
  public class DevECG : ControllerItem
  {
    #region Public member

    /// <summary>
    /// ETS indexes are valid from 0 to 63; IsValid and the EtsIndex setter use this bound.
    /// </summary>
    public static readonly UInt16 MAX_ECG_COUNT = 64;
    public static readonly UInt16 MAX_ECG_NAMES = (UInt16)(2 * MAX_ECG_COUNT);
    /// <summary>
    /// Stored in mEtsIndex for any out-of-range index; 0xFF lies outside 0..63, so IsAssigned
    /// reports false.
    /// </summary>
    public static readonly int UNASSIGNED_ADDR = 0xFF;

    /// <summary>
    /// Bits combine freely; State and FailState reduce a combination to one highest-priority value.
    /// </summary>
    [FlagsAttribute]
    public enum DeviceStates : byte
    {
      OK = 0x00,
      ErrorLamp = 0x01,
      ErrorECG = 0x02,
      ErrorConverter = 0x04,
      Lifetime = 0x08,
      ConverterOff = 0x80,
    }

    /// <summary>
    /// The low nibble is the device type; IsEmergencyLight masks with 0xF, so 0x41 and 0x81 count
    /// as emergency (0x81 &amp; 0xF = 1).
    /// </summary>
    public enum LampType : byte
    {
      Fluorescent = 0,
      Emergency = 1,
      Discharge = 2,
      LowVoltage = 3,
      Bulb = 4,
      Converter = 5,
      LED = 6,
      RelaisModule = 7,
      Coloured = 8,

      SwitchableColorEmergency = 0x41,
      NotSwitchableEmergency = 0x81,
    };

    [FlagsAttribute]
    public enum SubTypeFlags : byte
    {
      NoColor = 0,        //!< no colour support
      XY = 1,             //!< XY for colour sensors
      TC = 2,             //!< colour temperature for white leds
      PC = 4,             //!< Primary colour support. color points for coloured leds
      RGBW = 8,           //!< RGBW support for coloured leds
      Reserved = 0x10,    //!< reserved flag
      DT51 = 0x20,        //!< DT51 light module flag
      EmColorSwitch = 0x40,   //!< colour emergency switching
      NonSwitchable = 0x80   //!< no switch on/off, permanent operation
    }

    #endregion


    #region Private member

    Int32 mLongAddress;
    int mEtsIndex;         // -1 for not assigned

    /// <summary>
    /// Holds a group number in the GROUP_MASK bits plus an optional GROUP_DUMMY flag, or
    /// GROUP_MISSING when no gear is present.
    /// </summary>
    int mGroupIndex;
    /// <summary>
    /// -1 means no type is known; ImagePath, BigImagePath and TypeText then fall back to generic
    /// output.
    /// </summary>
    int mType;
    SubTypeFlags mSDT;

    DeviceStates mDeviceState;
    /// <summary>
    /// Run hours of 1200000 or more, or seconds of 3600 or more, make RunHours report
    /// UInt32.MaxValue and OperationHours report N/A.
    /// </summary>
    UInt32 mRunHours;
    UInt16 mRunSeconds;
    bool mLifeTimeExceeded;
    byte mValue;

    UInt64 mGTIN;

    #endregion


    #region Constructor + destructor

    public DevECG(DeviceWrapper theParent, int index) 
      : base(theParent, index)
    {
      Init();
    }
    
    #endregion


    #region Properties

    public override string DisplayName
    {
      // Shows only the name; the base Description setter ignores DevECG instances anyway.
      get { return Name; }
    }

    internal bool Exists
    {
      get { return GroupIndex != Group.GROUP_MISSING; }
    }

    public virtual int GroupIndex
    {
      get { return mGroupIndex; }
      set
      {
        // Values that are neither valid groups nor GROUP_MISSING are ignored without notice.
        if (Group.IsValid(value) || (value == Group.GROUP_MISSING))
        {
          if (mGroupIndex != value)
          {
            mGroupIndex = value;
            NotifyPropertyChanged("GroupIndex");
            NotifyPropertyChanged("IsDummy");
            NotifyPropertyChanged("IsAssigned");
            NotifyPropertyChanged("ImagePath");
          }
        }
      }
    }

    public virtual int MaskedGroupIndex
    {
      get
      {
        // Strips the dummy flag and other bits outside GROUP_MASK, but passes GROUP_MISSING
        // through unchanged.
        return (mGroupIndex != Group.GROUP_MISSING)  ? (mGroupIndex & Group.GROUP_MASK) : Group.GROUP_MISSING;
      }
    }

    public UInt64 GTIN
    {
      get { return mGTIN; }
      set
      {
        if (mGTIN != value)
        {
          mGTIN = value;
          NotifyPropertyChanged("GTIN");
          NotifyPropertyChanged("GTINCode");
        }
      }
    }

    public string GTINCode
    {
      get { return Utils.ToGTIN13(mGTIN); }
    }

    public bool IsAssigned
    {
      get
      {
        // Both conditions are needed: e.g. an item with mEtsIndex 0xFF is unassigned whatever its
        // group.
        return ((mEtsIndex >= 0) && (mEtsIndex < MAX_ECG_COUNT) && ((mGroupIndex & Group.GROUP_MASK) <= Group.GROUP_SINGLE))
          ? true
          : false;
      }
      set
      {
        // A missing group is left alone. False moves to unassigned and true moves an unassigned
        // item to GROUP_SINGLE, each keeping the dummy flag. EtsIndex is not touched, so the
        // getter can still return false.
        if (mGroupIndex != Group.GROUP_MISSING)
        {
          var dummyFlag = IsDummy ? Group.GROUP_DUMMY : 0;

          // Assigned?
          if (value == false)
            GroupIndex = Group.GROUP_UNASSIGNED | dummyFlag;
          else if ((mGroupIndex & Group.GROUP_MASK) == Group.GROUP_UNASSIGNED)
          {
            // Keep dummy flag
            GroupIndex = Group.GROUP_SINGLE | dummyFlag;
          }
        }
      }
    }

    /// <summary>
    /// Flag if this is a color LED with ETS parameters
    /// </summary>
    public bool IsColorLed
    {
      // Only an exact type of 8 counts; a value such as 0x48 would not.
      get { return (Type == (byte)LampType.Coloured); }
    }

    internal bool IsEmergencyLight
    {
      get { return ((Type & 0xF) == (byte)LampType.Emergency); }
    }

    /// <summary>
    /// Flag if this is a ECG ghost.
    /// </summary>
    public bool IsDummy
    {
      get { return (mGroupIndex == Group.GROUP_MISSING) ? false : ((mGroupIndex & Group.GROUP_DUMMY) != 0); }
    }

    /// <summary>
    /// returns the image path for the lamp dependency to the lamp type
    /// </summary>
    public string ImagePath
    {
      get
      {
        // Picks the image by the low type nibble, with two special indices that need an exact
        // subtype match. E.g. Type 8 with SubType 2 (TC) gives "ltyp-28.png", but SubType 10
        // (TC|RGBW) gives "ltyp-8.png". A type of -1 gives "evg.png".
        if (IsDummy)
          return IMAGE_RESOURCE_PATH + "/png/ltyp-ghost.png";
        else if (Type >= 0)
        {
          int lampType = Type & 0xf;
          if (IsEmergencyLight)
          {
            // not switchable emergency ?
            if (SubType == (byte)SubTypeFlags.NonSwitchable)
              lampType = 81;
          }
          else if (IsColorLed)
          {
            //  Color Temperature ?
            if (SubType == (byte)SubTypeFlags.TC)
              lampType = 28;
          }

          return string.Format(IMAGE_RESOURCE_PATH + "/png/ltyp-{0}.png", lampType);
        }
        else
          return IMAGE_RESOURCE_PATH + "/evg.png";
      }
    }

    /// <summary>
    /// returns the image path for the lamp dependency to the lamp type
    /// </summary>
    public string BigImagePath
    {
      get {
        // Applies the same selection as ImagePath under the "big" folder.
        if (IsDummy)
          return IMAGE_RESOURCE_PATH + "/big/ltyp-ghost.png";
        else if (Type >= 0)
        {
          int lampType = Type & 0xf;
          if (IsEmergencyLight)
          {
            // not switchable emergency ?
            if (SubType == (byte)SubTypeFlags.NonSwitchable)
              lampType = 81;
          }
          else if (IsColorLed)
          {
            //  Color Temperature ?
            if (SubType == (byte)SubTypeFlags.TC)
              lampType = 28;
          }

          return string.Format(IMAGE_RESOURCE_PATH + "/big/ltyp-{0}.png", lampType);
        }
        else
          return IMAGE_RESOURCE_PATH + "/big/evg.png";
      }
    }

    /// <summary>
    /// flag if device has an error
    /// </summary>
    public bool HasError
    {
      // A lamp, gear or converter fault counts as an error, also alongside Lifetime (0x08) or
      // ConverterOff (0x80); those two alone do not.
      get { return (mDeviceState & (DeviceStates.ErrorLamp | DeviceStates.ErrorECG | DeviceStates.ErrorConverter)) != DeviceStates.OK; }
    }

    public DeviceStates State
    {
      // Priority runs converter, then ECG, then lamp. Otherwise the remaining bits minus
      // ConverterOff are returned, e.g. 0x06 gives ErrorConverter, 0x88 gives Lifetime and 0x80
      // alone gives OK.
      get
      {
        // display max priority error only
        return (mDeviceState == DeviceStates.OK)
          ? DeviceStates.OK 
          : ((mDeviceState & DeviceStates.ErrorConverter) == DeviceStates.ErrorConverter)
            ? DeviceStates.ErrorConverter
            : ((mDeviceState & DeviceStates.ErrorECG) == DeviceStates.ErrorECG)
              ? DeviceStates.ErrorECG
              : ((mDeviceState & DeviceStates.ErrorLamp) == DeviceStates.ErrorLamp)
                ? DeviceStates.ErrorLamp
                : mDeviceState & ~DeviceStates.ConverterOff;
      }
      set
      {
        if (value != mDeviceState)
        {
          mDeviceState = value;
          // Keeps LifeTimeExceeded in step with the Lifetime bit, so a state update also clears a
          // stale lifetime flag.
          LifeTimeExceeded = ((value & DeviceStates.Lifetime) == DeviceStates.Lifetime);

          NotifyPropertyChanged("State");
          NotifyPropertyChanged("FailState");
          NotifyPropertyChanged("ErrorMarkVisibility");
          // Depends on the error mark too, so it changes even when the lifetime flag does not.
          NotifyPropertyChanged("LifetimeExceededVisibility");
          NotifyPropertyChanged("ColorPropVisibility");
          NotifyPropertyChanged("HasError");
        }
      }
    }

    public DeviceStates FailState
    {
      get
      {
        // Unlike State, non-error bits collapse to OK, e.g. 0x08 (Lifetime) gives OK here but
        // Lifetime from State.
        return (mDeviceState == DeviceStates.OK) 
          ? DeviceStates.OK 
          : ((mDeviceState & DeviceStates.ErrorConverter) == DeviceStates.ErrorConverter)
            ? DeviceStates.ErrorConverter
            : ((mDeviceState & DeviceStates.ErrorECG) == DeviceStates.ErrorECG)
              ? DeviceStates.ErrorECG
              : ((mDeviceState & DeviceStates.ErrorLamp) == DeviceStates.ErrorLamp)
                ? DeviceStates.ErrorLamp
                : DeviceStates.OK;
      }
    }

    public Int32 LongAddress
    {
      get { return mLongAddress; }
      set
      {
        // E.g. 0x1ABCDEF is stored as 0xABCDEF; LongAddrText then shows it as six hex digits,
        // "ABCDEF".
        value &= 0xFFFFFF;        // mask the 24 bit long address
        if (mLongAddress != value)
        {
          mLongAddress = value;
          NotifyPropertyChanged("LongAddress");
          NotifyPropertyChanged("LongAddrText");
        }
      }
    }

    public string LongAddrText
    {
      get { return string.Format("{0:X6}", LongAddress); }
    }

    // index in ECG group array
    public Int32 EtsIndex
    {
      get { return mEtsIndex; }
      set
      {
        if (value != mEtsIndex)
        {
          // Out-of-range values, such as 64 or -1, become UNASSIGNED_ADDR instead of being
          // rejected.
          if ((value >= 0) && (value < MAX_ECG_COUNT))
            mEtsIndex = value;
          else
            mEtsIndex = UNASSIGNED_ADDR;              // convert to no index

          NotifyPropertyChanged("EtsIndex");
        }
      }
    }

    public byte MinValue
    {
      get;
      set;
    }

    public UInt16 MinColorTemp
    {
      get;
      set;
    }

    public UInt16 MaxColorTemp
    {
      get;
      set;
    }

    public UInt32 RunHours
    {
      // The private setter is reached only through SetOperationTime, which also tracks the
      // seconds.
      get { return  (((mRunHours >= 1200000) || (mRunSeconds >= 3600))
                    ? (UInt32)UInt32.MaxValue 
                    : mRunHours); }
      private set {
        if (value != mRunHours)
        {
          mRunHours = value;
          NotifyPropertyChanged("RunHours");
        }
      }
    }

    public virtual int Type
    {
      get { return mType; }
      set
      {
        if (mType != value)
        {
          mType = value;
          NotifyPropertyChanged("Type");
          NotifyPropertyChanged("ImagePath");
          NotifyPropertyChanged("TypeText");
        }
      }
    }


    public virtual byte SubType
    {
      get { return (byte)mSDT; }
      set
      {
        // Enum.TryParse writes mSDT through its out argument, and notifications follow only when
        // it reports success; BigImagePath and ColorPropVisibility depend on the subtype, so they
        // are refreshed here.
        if (((byte)mSDT != value) && Enum.TryParse(value.ToString(), out mSDT))
        {
          NotifyPropertyChanged("SubType");
          NotifyPropertyChanged("SubTypeText");
          NotifyPropertyChanged("ImagePath");
          NotifyPropertyChanged("BigImagePath");
          NotifyPropertyChanged("ColorPropVisibility");
        }
      }
    }

    public string TypeText
    {
      get
      {
        if (IsDummy) return "Dummy";

        var lampType = Type;

        // Shows the low nibble, e.g. Type 6 gives "DT-6" and 0x41 gives "DT-1"; a type of -1 gives
        // "N/A".
        return (lampType >= 0) ? string.Format("DT-{0:d}", (lampType & 0xF)) : "N/A";
      }
    }

    public string SubTypeText
    {
      get
      {
        var str = "";
        var sdt = SubType;

        // E.g. a Coloured type with SubType 0x2A (TC|RGBW|DT51) yields "TC,RGBW,DT51".
        if (Type == (int)LampType.Coloured)
        {
          if (sdt > (byte)SubTypeFlags.NoColor)
          {
            if ((sdt & (byte)SubTypeFlags.XY) != 0) str += ",XY";
            if ((sdt & (byte)SubTypeFlags.TC) != 0) str += ",TC";
            if ((sdt & (byte)SubTypeFlags.PC) != 0) str += ",PC";
            if ((sdt & (byte)SubTypeFlags.RGBW) != 0) str += ",RGBW";
            // Drops the leading comma. A value with no colour bits, such as 0x20, leaves str
            // empty.
            str = str.TrimStart(',');
          }
        }
        else if (Type == (byte)LampType.Emergency)
        {
          // Emergency gear shows localized NSW or SW text depending on the NonSwitchable bit.
          if ((sdt & (byte)SubTypeFlags.NonSwitchable) != 0)
            str = XmlLangDictionary.Get("SDT_NOSWITCHABLE", "NSW");
          else
            str = XmlLangDictionary.Get("SDT_SWITCHABLE", "SW");
        }
        else if (Type == (int)LampType.NotSwitchableEmergency)
        {
          str = XmlLangDictionary.Get("SDT_NOSWITCHABLE", "NSW");
        }

        if ((sdt & (byte)SubTypeFlags.DT51) != 0)
        {
          str += (!string.IsNullOrEmpty(str)) ? "," : "";
          str += "DT51";
        }
          
        return str;
      }
    }

    public Visibility ErrorMarkVisibility
    {
      // Only lamp, ECG and converter errors (1 to 4) are marked; State values such as Lifetime (8)
      // are not.
      get { return (State > DeviceStates.OK) && (State <= DeviceStates.ErrorConverter) ? Visibility.Visible : Visibility.Collapsed; }
    }

    public Visibility ColorPropVisibility
    {
      get { return (IsColorLed && ((mSDT & SubTypeFlags.TC)> 0)) ? Visibility.Visible : Visibility.Collapsed; }
    }

    public Visibility IdentSearchVisibility
    {
      // Requires Type exactly 1, so 0x41 or 0x81 never show identification search.
      get { return (Type == (int)LampType.Emergency) && ((SubType & (byte)SubTypeFlags.NonSwitchable) != 0) 
                   ? Visibility.Visible 
                   : Visibility.Collapsed; }
    }

    public Visibility LifetimeExceededVisibility
    {
      // Hides the lifetime hint whenever an error mark is shown, so only one indicator is visible.
      get { return (LifeTimeExceeded && (ErrorMarkVisibility == Visibility.Collapsed)) ? Visibility.Visible : Visibility.Collapsed; }
    }

    public byte Value
    {
      get { return mValue; }
      set
      {
        if (value != mValue)
        {
          mValue = value;
          NotifyPropertyChanged("Value");
        }
      }
    }

    public bool LifeTimeExceeded
    {
      get { return mLifeTimeExceeded; }
      set
      {
        if (value != mLifeTimeExceeded)
        {
          mLifeTimeExceeded = value;

          NotifyPropertyChanged("LifeTimeExceeded");
          NotifyPropertyChanged("LifetimeExceededVisibility");
        }
      }
    }

    public string OperationHours
    {
      get
      {
        // Uses the same thresholds as RunHours but returns localized N/A text instead of
        // UInt32.MaxValue.
        return (mRunHours < 1200000 && (mRunSeconds < 3600))
               ? $"{mRunHours:d}"
               : XmlLangDictionary.Get("TEXT_NA", "N/A");
      }
    }

    #endregion

    /// <summary>
    /// Set the operation hours and minutes.
    /// </summary>
    /// <param name="theHours">run hours 0..65535</param>
    /// <param name="theSeconds">run seconds since last incremented run hour counter</param>
    public void SetOperationTime(UInt32 theHours, UInt16 theSeconds)
    {
      // RunHours notifies only when the hours change, while OperationHours is notified when either
      // value changes.
      if ((theHours != mRunHours) || (theSeconds != mRunSeconds))
      {
        RunHours = theHours;
        mRunSeconds = theSeconds;
        NotifyPropertyChanged("OperationHours");
      }
    }

    /// <summary>
    /// Check if color is supported by this color LED.
    /// </summary>
    /// <param name="theType">the color type to check</param>
    /// <returns></returns>
    public bool SupportsColorType(ColorValueType theType)
    {
      // Non-colour gear and colour types not listed below report true; only colour LEDs are
      // checked against their subtype bits.
      var supported = true;

      if (IsColorLed)
      {
        switch (theType)
        {
          case ColorValueType.ColorTemperature:
            supported = (SubType & (byte)SubTypeFlags.TC) != 0;
            break;

          case ColorValueType.ColorXY:  // XY
            supported = (SubType & (byte)SubTypeFlags.XY) != 0;
            break;

          case ColorValueType.ColorRGB:
          case ColorValueType.ColorRGBW:
          case ColorValueType.ColorHSV:
          case ColorValueType.ColorHSVW:
            supported = (SubType & (byte)SubTypeFlags.RGBW) != 0;
            break;
        }
      }
      return supported;
    }

    public bool SupportsColorType(ETSParameters.EtsColorType theType)
    {
      var supported = true;
      
      if (IsColorLed)
      {
        switch (theType)
        {
          case ETSParameters.EtsColorType.ColorTemperature:
            supported = (SubType & (byte)SubTypeFlags.TC) != 0;
            break;

          case ETSParameters.EtsColorType.ColorXY:  // XY
            supported = (SubType & (byte)SubTypeFlags.XY) != 0;
            break;

          case ETSParameters.EtsColorType.ColorRGBW:
          case ETSParameters.EtsColorType.ColorRGB:
          case ETSParameters.EtsColorType.ColorHSV:
          case ETSParameters.EtsColorType.ColorHSVW:
            supported = (SubType & (byte)SubTypeFlags.RGBW) != 0;
            break;

          case ETSParameters.EtsColorType.ColorTempRGBW:
          case ETSParameters.EtsColorType.ColorTempRGB:
          case ETSParameters.EtsColorType.ColorTempHSV:
          case ETSParameters.EtsColorType.ColorTempHSVW:
            // Combined temperature and colour types need either bit, e.g. SubType 2 (TC only)
            // already supports ColorTempRGB.
            supported = (SubType & (byte)(SubTypeFlags.TC | SubTypeFlags.RGBW)) != 0;
            break;

          case ETSParameters.EtsColorType.ColorMaster:
          case ETSParameters.EtsColorType.ColorSlave:
            supported = (SubType & (byte)SubTypeFlags.TC) != 0;
            break;
        }
      }
      return supported;
    }

    #region ECG Properties

    /// <summary>
    /// convert ECG state to its low level equivalent
    /// </summary>
    /// <returns></returns>
    public virtual ETSParameters.EcgProp ToProperty()
    {
      // The byte casts keep only the low eight bits, e.g. Type -1 is sent as 0xFF.
      ETSParameters.EcgProp ecgProp = new ETSParameters.EcgProp();

      ecgProp.EcgType = (byte)Type;
      ecgProp.SubType = SubType;
      ecgProp.GroupIndex = (byte)GroupIndex;
      ecgProp.EtsEcgIndex = (byte)EtsIndex;

      return ecgProp;
    }

    public virtual ETSParameters.EcgStaticProp ToStaticProperty()
    {
      ETSParameters.EcgStaticProp ecgProp = new ETSParameters.EcgStaticProp();

      ecgProp.LongAdr = LongAddress;
      ecgProp.MinValue = MinValue;
      ecgProp.MinColorTemp = MinColorTemp;
      ecgProp.MaxColorTemp = MaxColorTemp;

      return ecgProp;
    }

    /// <summary>
    /// Returns fixed defaults only; no instance state is read.
    /// </summary>
    public virtual ETSParameters.EcgStatusProp ToStatusProperty()
    {
      ETSParameters.EcgStatusProp ecgProp = new ETSParameters.EcgStatusProp();

      ecgProp.Mode = ETSParameters.EcgModeFlags.None;
      ecgProp.Alarm = ETSParameters.EcgAlarmFlags.NoAlarm;
      ecgProp.DaliVal = 0;
      ecgProp.KnxVal = 0;
      ecgProp.DimmCurve = ETSParameters.DimmType.Normal;

      return ecgProp;
    }


    public ETSParameters.CommissionSync ToSyncProperty()
    {
      ETSParameters.CommissionSync ecgProp = new ETSParameters.CommissionSync();

      ecgProp.EtsEcgIndex = (byte)EtsIndex;
      ecgProp.GroupIdx = (byte)GroupIndex;

      return ecgProp;
    }

    public virtual byte[] ToPropertyBytes()
    {
      return Utils.ToByteArray(ToProperty());
    }
    #endregion

    /// <summary>
    /// Dispatch property changed notification for main ECG properties.
    /// </summary>
    internal void DispatchNotifications()
    {
      // Init writes fields directly and bypasses the setter notifications, so this refreshes the
      // bindings afterwards.
      NotifyPropertyChanged("LongAddress");
      NotifyPropertyChanged("LongAddrText");
      NotifyPropertyChanged("EtsIndex");
      NotifyPropertyChanged("GroupIndex");
      NotifyPropertyChanged("Type");
      NotifyPropertyChanged("SubType");
      NotifyPropertyChanged("TypeText");
      NotifyPropertyChanged("SubTypeText");
      NotifyPropertyChanged("State");
      NotifyPropertyChanged("FailState");
      NotifyPropertyChanged("MinValue");

      NotifyPropertyChanged("ColorPropVisibility");
      NotifyPropertyChanged("ErrorMarkVisibility");
      NotifyPropertyChanged("LifetimeExceededVisibility");
      NotifyPropertyChanged("HasError");
      NotifyPropertyChanged("OperationHours");
      NotifyPropertyChanged("MinColorTemp");
      NotifyPropertyChanged("MaxColorTemp");
      NotifyPropertyChanged("GTIN");
    }

    /// <summary>
    /// Init all the properties with default values.
    /// </summary>
    /// <returns>Reference to itself</returns>
    public DevECG Init()
    {
      // Writing fields instead of properties avoids per-field notifications; DispatchNotifications
      // below then raises them together.
      mType = -1;
      mLongAddress = 0xFFFFFF;
      mEtsIndex = UNASSIGNED_ADDR;
      mGroupIndex = Group.GROUP_MISSING;
      mDeviceState = DeviceStates.OK;
      mSDT = SubTypeFlags.NoColor;

      mRunHours = 0;
      mRunSeconds = 0;
      mGTIN = 0;
      MinValue = 0;
      MinColorTemp = 0;
      MaxColorTemp = 0;
      LifeTimeExceeded = false;

      DispatchNotifications();

      return this;
    }

    public override XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
    {
      // base.ToXml returns null for a null document, and doc is used on the next line, so doc must
      // be non-null here.
      var element = base.ToXml(theDevice, doc);
      var attrib = doc.CreateAttribute("type");

      attrib.Value = Type.ToString();
      element.Attributes.Append(attrib);

      attrib = doc.CreateAttribute("subtype");
      attrib.Value = SubType.ToString();
      element.Attributes.Append(attrib);

      attrib = doc.CreateAttribute("groupindex");
      attrib.Value = GroupIndex.ToString();
      element.Attributes.Append(attrib);

      attrib = doc.CreateAttribute("short-address");
      attrib.Value = EtsIndex.ToString();
      element.Attributes.Append(attrib);

      attrib = doc.CreateAttribute("long-address");
      attrib.Value = LongAddress.ToString("X6");
      element.Attributes.Append(attrib);

      attrib = doc.CreateAttribute("min-value");
      attrib.Value = MinValue.ToString();
      element.Attributes.Append(attrib);

      // Colour-temperature limits are written only for TC colour LEDs, matching the condition
      // InitWithXml reads them under.
      if (IsColorLed && ((this.mSDT & SubTypeFlags.TC) > 0))
      {
        attrib = doc.CreateAttribute("min-ctemp");
        attrib.Value = MinColorTemp.ToString();
        element.Attributes.Append(attrib);

        attrib = doc.CreateAttribute("max-ctemp");
        attrib.Value = MaxColorTemp.ToString();
        element.Attributes.Append(attrib);
      }

      attrib = doc.CreateAttribute("gtin");
      attrib.Value = mGTIN.ToString();
      element.Attributes.Append(attrib);

      return element;
    }

    public override void InitWithXml(DeviceWrapper theDevice, XmlElement element)
    {
      // Resets first, so attributes that are absent keep Init's defaults rather than earlier
      // values.
      Init();             // truncate

      base.InitWithXml(theDevice, element);

      int value;
      XmlAttribute attr = element.Attributes["type"];
      if ((attr != null) && (!string.IsNullOrEmpty(attr.Value)))
      {
        // A failed parse leaves value at 0 and thus Type 0; valid input is masked to its low
        // nibble, e.g. 8 gives 8, 0x10 gives 0 and 20 gives -1.
        Int32.TryParse(attr.Value, out value);
        Type = (value < 0) || (value > 0x10) ? -1 : (value & 0xF);
      }

      attr = element.Attributes["subtype"];
      if ((attr != null) && (!string.IsNullOrEmpty(attr.Value)) && Byte.TryParse(attr.Value, out byte theSubType))
        SubType = theSubType;

      attr = element.Attributes["groupindex"];
      // Casts to byte for the check, and the GroupIndex setter checks the full value again.
      if ((attr != null) && (!string.IsNullOrEmpty(attr.Value)) && Int32.TryParse(attr.Value, out value) && Group.IsValid((byte)value))
        GroupIndex = value;

      attr = element.Attributes["long-address"];
      // Parses hex straight into the field, skipping the 24-bit mask and notifications; a
      // malformed value leaves 0, not 0xFFFFFF.
      if ((attr != null) && (!string.IsNullOrEmpty(attr.Value)))
        Int32.TryParse(attr.Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out mLongAddress);

      attr = element.Attributes["short-address"];
      // Parses straight into mEtsIndex with no range conversion; a failed parse leaves 0.
      if ((attr != null) && (!string.IsNullOrEmpty(attr.Value)))
        Int32.TryParse(attr.Value, out mEtsIndex);

      attr = element.Attributes["min-value"];
      if ((attr != null) && (!string.IsNullOrEmpty(attr.Value)) && Byte.TryParse(attr.Value, out byte theVal))
        MinValue = theVal;

      // Type and subtype must already be read above, because this condition decides whether the
      // limits are read.
      if (IsColorLed && ((this.mSDT & SubTypeFlags.TC) > 0))
      {
        attr = element.Attributes["min-ctemp"];
        if ((attr != null) && (!string.IsNullOrEmpty(attr.Value)) && UInt16.TryParse(attr.Value, out UInt16 uValue))
          MinColorTemp = uValue;

        attr = element.Attributes["max-ctemp"];
        if ((attr != null) && (!string.IsNullOrEmpty(attr.Value)) && UInt16.TryParse(attr.Value, out uValue))
          MaxColorTemp = uValue;
      }

      attr = element.Attributes["gtin"];
      // Writes the field directly, so GTIN and GTINCode are notified here; a failed parse
      // leaves it at 0.
      if ((attr != null) && (!string.IsNullOrEmpty(attr.Value)) && UInt64.TryParse(attr.Value, out mGTIN))
      {
        NotifyPropertyChanged("GTIN");
        NotifyPropertyChanged("GTINCode");
      }
    }

    /// <summary>
    /// Reads the older attribute names. Here "index" sets both the item index (through
    /// ReadXmlAttributes) and EtsIndex when it lies within 0..63. The address is parsed as decimal
    /// through the masking setter.
    /// </summary>
    public void InitWithOldXml(DeviceWrapper theDevice, XmlElement theElement)
    {
      byte byteValue;
      Int32 intValue;

      Init();
      base.ReadXmlAttributes(theDevice, theElement);

      var attr = theElement.Attributes["index"];
      if ((attr != null) && !string.IsNullOrEmpty(attr.Value) && Int32.TryParse(attr.Value, out intValue) && IsValid(intValue))
        EtsIndex = intValue;

      attr = theElement.Attributes["type"];
      if ((attr != null) && !string.IsNullOrEmpty(attr.Value) && Int32.TryParse(attr.Value, out intValue))
        Type = (intValue < 0) || (intValue > 0x10) ? -1 : (intValue & 0xF);

      // Tested before exttype may change Type, so only a plain emergency type reads convertertype.
      if ((Type == 1))
      {
        attr = theElement.Attributes["convertertype"];
        if ((attr != null) && !string.IsNullOrEmpty(attr.Value) && Byte.TryParse(attr.Value, out byteValue) && (byteValue == 1))
          SubType = (byte)SubTypeFlags.NonSwitchable;
      }

      attr = theElement.Attributes["exttype"];
      // E.g. exttype 0x28 has low nibble 8, giving Type Coloured and SubType 2 (TC).
      if ((attr != null) && !string.IsNullOrEmpty(attr.Value) && Byte.TryParse(attr.Value, out byteValue) && ((byteValue & 0xf) == (byte)DevECG.LampType.Coloured))
      {
        Type = (int)DevECG.LampType.Coloured; // type of colour led
        SubType = (byte)(byteValue >> 4);
      }

      attr = theElement.Attributes["groupindex"];
      if ((attr != null) && !string.IsNullOrEmpty(attr.Value) && Byte.TryParse(attr.Value, out byteValue) && Group.IsValid(byteValue))
        GroupIndex = byteValue;

      attr = theElement.Attributes["address"];
      if ((attr != null) && !string.IsNullOrEmpty(attr.Value) && Int32.TryParse(attr.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue))
        LongAddress = intValue;

      attr = theElement.Attributes["minValue"];
      if ((attr != null) && !string.IsNullOrEmpty(attr.Value) && Byte.TryParse(attr.Value, out byteValue))
        MinValue = byteValue;

      if (IsColorLed && ((this.mSDT & SubTypeFlags.TC) > 0))
      {
        attr = theElement.Attributes["minColorTemp"];
        if ((attr != null) && !string.IsNullOrEmpty(attr.Value) && UInt16.TryParse(attr.Value, out UInt16 theValue))
          MinColorTemp = theValue;

        attr = theElement.Attributes["maxColorTemp"];
        if ((attr != null) && !string.IsNullOrEmpty(attr.Value) && UInt16.TryParse(attr.Value, out theValue))
          MaxColorTemp = theValue;
      }
    }

    #region Overrides

    public override string ToString()
    {
      // Formats as the type name followed by "[index / EtsIndex / GroupIndex]".
      return GetType().ToString() + " [" + Index.ToString() + " / " + EtsIndex.ToString() + " / " + GroupIndex.ToString() + "]";
    }

    #endregion

    /// <summary>
    /// E.g. 63 is valid and 64 is not.
    /// </summary>
    public static bool IsValid(byte theAddress)
    {
      return theAddress < MAX_ECG_COUNT;
    }

    public static bool IsValid(int theAddress)
    {
      // Rejects negatives as well as values of 64 and up.
      return (theAddress < 0) || (theAddress >= MAX_ECG_COUNT) ? false : true;
    }
  }
}
