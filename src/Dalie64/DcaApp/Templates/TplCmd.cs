/*
 * TplCmd is a view model for one template command: a function code, a colour or scale value, a
 * fade time, a time of day and weekdays. Setting CmdFunc is the central step: it fixes the value
 * type, converts the fade time between the value (V) and colour (C) fade enums and resets the
 * scale mode, and most other members branch on where the function lies in TplFunc's order.
 * Commands are filled from raw bytes through the chainable set methods, from XML or CSV, and
 * written back as XML or an ETS TemplateProp. Every property notification also marks the owning
 * template dirty. TplUtils supplies the function range check and the mappings between the two fade
 * enums through a shared numeric index.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Windows;

namespace Dalie64.DcaApp.Templates
{
    public class TplCmd : ViewModelBase
    {
        #region [ private Members ]

        /// <summary>
        /// Owning template; shared by reference with clones, it supplies TplIndex and is marked
        /// dirty by every property notification.
        /// </summary>
        private readonly Tpl mTemplate;

        /// <summary>
        /// Assigned only in the constructor and the CmdFunc setter, so value type, fade domain and
        /// scale mode are set up together with it.
        /// </summary>
        private TplFunc mFunc;
        /// <summary>
        /// Value holder whose CurrentType follows mFunc; for value, scene and effect functions this
        /// class works on ScaleVal, as a percentage or a 0-based scene or effect number.
        /// </summary>
        private WpfColorPicker.Base.ColorValue mValue;
        /// <summary>
        /// Struct holding both fade fields; colour functions read CFadeTime, all others VFadeTime.
        /// </summary>
        private TplFadeIn mFadeIn;
        private Weekdays mDaysOfWeek;
        private byte mHour;
        private byte mMinute;
        /// <summary>
        /// Scale mode passed to Utils.ColorToProperty; for effect calls it also records whether the
        /// effect starts or stops.
        /// </summary>
        private Utils.ColorScaleMode mScaleMode;

        #endregion

        #region [ constructors ]

        public TplCmd(Tpl theTemplate, TplFunc TheFunc)
        {
            // Assigned first so the notifications raised by the CmdFunc setter below can already
            // mark this template dirty.
            mTemplate = theTemplate;
            // Created before CmdFunc is set, because the setter writes SupportedTypes, CurrentType
            // and ScaleVal on it.
            mValue = new WpfColorPicker.Base.ColorValue();
            // Forcing None first makes the CmdFunc setter see a change and run its initialisation;
            // a TheFunc of None skips the setter and leaves the command at None.
            mFunc = TplFunc.None;
            CmdFunc = TheFunc;
            // Initialise mFadeIn as .NET doesn't initialise struct members that way...
            mFadeIn.VFadeTime = ValueFadeIn.VFadeIn0;
            mHour = 0;
            mMinute = 0;
            mDaysOfWeek = Weekdays.Never;
            // Runs after the CmdFunc setter, so a new command starts with ScaleNormal whatever its
            // function; Clone and InitWithXml set the mode again afterwards.
            mScaleMode = Utils.ColorScaleMode.ScaleNormal;
        }

        #endregion

        #region [ get/set Properties and Methods ]

        /// <summary>
        /// Read the template's index in the template collection. Essential for ETS parameter handling.
        /// </summary>
        public int TplIndex
        {
            get { return mTemplate.Index; }
        }

        /// <summary>
        /// Get / set the template command's operation code
        /// </summary>
        public TplFunc CmdFunc
        {
            get { return mFunc; }
            set
            {
                // An unchanged value or None is ignored, so this setter never switches a command
                // back to None.
                if (mFunc != value && value != TplFunc.None)
                {
                    // Taken before mFunc is overwritten: it records whether the current fade lives
                    // in CFadeTime, so the cases below convert only when the fade domain actually
                    // changes.
                    bool tOldIsCFn = mFunc >= TplFunc.ColourTemp && mFunc < TplFunc.SetMaxOnValue;
                    mFunc = value;

                    switch (value)
                    {
                        case TplFunc.SetValue:
                        case TplFunc.SetMinValue:
                        case TplFunc.SetMaxValue:
                        case TplFunc.SetMaxOnValue:
                            mValue.SupportedTypes =
                                mValue.CurrentType = WpfColorPicker.Base.ColorValueType.NoColor;
                            // Example: CFadeIn20 maps to index 20, which Index2VEnum keeps, giving
                            // the ValueFadeIn cast from 20.
                            if (tOldIsCFn) // V has wider range than C: scale C value to V
                                mFadeIn.VFadeTime = TplUtils.Index2VEnum(TplUtils.CEnum2Index(mFadeIn.CFadeTime));
                            // Set-max-on starts at 100 percent, since MappedScaleValue and
                            // setValue keep it at 1 or more.
                            if (value == TplFunc.SetMaxOnValue)
                                mValue.ScaleVal = 100;
                            break;

                        case TplFunc.ColourTemp:
                            mValue.SupportedTypes = 
                                mValue.CurrentType = WpfColorPicker.Base.ColorValueType.ColorTemperature;
                            // Example: a VFadeTime with value 15 gives index 15, which Index2CEnum
                            // maps to CFadeIn1 because only 5, 10, 20, 30, 60 and 90 have entries;
                            // 120 is capped to CFadeIn90.
                            if (!tOldIsCFn) // V has wider range than C: scale V value to C
                                mFadeIn.CFadeTime = TplUtils.Index2CEnum(TplUtils.VEnum2Index(mFadeIn.VFadeTime));
                            break;

                        case TplFunc.ColourXY:
                            mValue.SupportedTypes = 
                                mValue.CurrentType = WpfColorPicker.Base.ColorValueType.ColorXY;
                            if (!tOldIsCFn) // V has wider range than C: scale V value to C
                                mFadeIn.CFadeTime = TplUtils.Index2CEnum(TplUtils.VEnum2Index(mFadeIn.VFadeTime));
                            break;

                        case TplFunc.ColourRGBW:
                            mValue.SupportedTypes = 
                                mValue.CurrentType = WpfColorPicker.Base.ColorValueType.ColorRGBW;
                            if (!tOldIsCFn) // V has wider range than C: scale V value to C
                                mFadeIn.CFadeTime = TplUtils.Index2CEnum(TplUtils.VEnum2Index(mFadeIn.VFadeTime));
                            break;

                        case TplFunc.ColourRGB:
                            mValue.SupportedTypes = 
                                mValue.CurrentType = WpfColorPicker.Base.ColorValueType.ColorRGB;
                            if (!tOldIsCFn) // V has wider range than C: scale V value to C
                                mFadeIn.CFadeTime = TplUtils.Index2CEnum(TplUtils.VEnum2Index(mFadeIn.VFadeTime));
                            break;

                        case TplFunc.ColourHSV:
                            mValue.SupportedTypes = 
                                mValue.CurrentType = WpfColorPicker.Base.ColorValueType.ColorHSV;
                            if (!tOldIsCFn) // V has wider range than C: scale V value to C
                                mFadeIn.CFadeTime = TplUtils.Index2CEnum(TplUtils.VEnum2Index(mFadeIn.VFadeTime));
                            break;

                        case TplFunc.ColourHSVW:
                            mValue.SupportedTypes = 
                                mValue.CurrentType = WpfColorPicker.Base.ColorValueType.ColorHSVW;
                            if (!tOldIsCFn) // V has wider range than C: scale V value to C
                                mFadeIn.CFadeTime = TplUtils.Index2CEnum(TplUtils.VEnum2Index(mFadeIn.VFadeTime));
                            break;

                        case TplFunc.CallScene:
                        case TplFunc.CallEffect:
                            mValue.SupportedTypes =
                                mValue.CurrentType = WpfColorPicker.Base.ColorValueType.NoColor;
                            mValue.ScaleVal = 0; // invalid: No scene or effect selected
                            // Scene and effect calls carry no fade, matching HasFadeValue being
                            // false for them.
                            mFadeIn.VFadeTime = ValueFadeIn.VFadeIn0;
                            break;

                        default:
                            // Any other function code allows all colour types.
                            mValue.SupportedTypes =
                                mValue.CurrentType = WpfColorPicker.Base.ColorValueType.All;
                            break;
                    }
                    // Rederived on every function change, so a previous effect start or stop
                    // setting does not carry over to the new function.
                    mScaleMode = InitialScaleMode(mFunc);

                    NotifyPropertyChanged("CmdFunc");
                    // Refreshes the derived properties that depend on the function and value.
                    notifyChanges();
                }
            }
        }

        public bool IsColorFunc
        {
            // Relies on the colour function codes lying contiguously from ColourTemp to ColourHSVW
            // in TplFunc.
            get { return (mFunc >= TplFunc.ColourTemp) && (mFunc <= TplFunc.ColourHSVW); }
        }

        public WpfColorPicker.Base.ColorValue CmdValue
        {
            get { return mValue; }
            set
            {
                // A null value, or one of another colour type, is ignored without notification, so
                // the value type stays fixed by CmdFunc.
                if (value != null && mValue.CurrentType == value.CurrentType)
                {
                    // "value" could be another type with same CurrentType.
                    value.CopyTo(mValue);
                    NotifyPropertyChanged("CmdValue");
                    NotifyPropertyChanged("ValueString");
                }
            }
        }

        public string ValueString
        {
            get { return mValue.ToString(); }
        }

        public byte MappedScaleValue
        {
            get 
            {
                // Scene and effect numbers are held 0-based in ScaleVal and exposed 1-based; e.g.
                // ScaleVal 4 reads as 5.
                if (mFunc == TplFunc.CallScene || mFunc == TplFunc.CallEffect)
                {
                    return (byte)(mValue.ScaleVal + 1); // store scene and effect values w/ offset 1
                }
                return mValue.ScaleVal;
            }
            set
            {
                if (mFunc == TplFunc.CallScene || mFunc == TplFunc.CallEffect)
                {
                    // Compared before clamping; e.g. 20 becomes 16 and is stored as ScaleVal 15,
                    // while 0 becomes 1 and is stored as 0.
                    if (value != (mValue.ScaleVal + 1))
                    {
                        // Values above 16 are capped at 16, a value of 0 is raised to 1.
                        if (value > 16)
                            value = 16;
                        else if (value < 1)
                            value = 1;
                        mValue.ScaleVal = (byte)(value - 1);
                        NotifyPropertyChanged("MappedScaleValue");
                    }
                }
                else if (value != mValue.ScaleVal)
                {
                    // Percent range: above 100 becomes 100. For SetMaxOnValue a 0 is not kept and
                    // snaps by the current value: from 5 it becomes 1, from 50 it becomes 100.
                    if (value > 100) 
                        value = 100;
                    else if (value < 1 && mFunc == TplFunc.SetMaxOnValue)
                        value = (byte)(mValue.ScaleVal <= 10 ? 1 : 100);
                    mValue.ScaleVal = value;
                    NotifyPropertyChanged("MappedScaleValue");
                    NotifyPropertyChanged("ValueString");
                }
            }
        }

        public bool HasFadeValue
        {
            // Set min, set max, scene and effect calls have no fade; all other functions, colour
            // ones included, report one.
            get {
                switch (mFunc)
                {
                    case TplFunc.SetMinValue:
                    case TplFunc.SetMaxValue:
                    case TplFunc.CallScene:
                    case TplFunc.CallEffect:
                        return false;
                    default:
                        break;
                }
                return true; 
            }
        }

        public bool IsEffectAction
        {
            // True for the two effect scale modes, which InitialScaleMode and setValue assign only
            // for CallEffect; a scaleMode loaded from XML is taken as written.
            get { return (mScaleMode == Utils.ColorScaleMode.ScaleNoneEffectStop || mScaleMode == Utils.ColorScaleMode.ScaleNoneEffectStart); }
        }

        public Visibility EffectActionVisibility
        {
            get { return IsEffectAction ? Visibility.Visible : Visibility.Collapsed; }
        }

        public TplEffectAction EffectAction
        {
            get {
                // Every mode other than effect start reads as Stop, ScaleNormal included.
                return (mScaleMode == Utils.ColorScaleMode.ScaleNoneEffectStart) ? TplEffectAction.Start : TplEffectAction.Stop;
            }
            set {
                // Ignored outside an effect mode or when the action is unchanged; the scale mode
                // alone stores start versus stop.
                if (IsEffectAction && (value != EffectActionByScaleMode()))
                {
                    mScaleMode = ScaleModeOf(value);
                    NotifyPropertyChanged("EffectAction");
                    NotifyPropertyChanged("ScaleMode");
                }
            }
        }

        public TplFadeIn CmdFadeTime
        {
            // TplFadeIn is a struct, so this returns a copy; fade changes go through the
            // setFadeTime overloads.
            get { return mFadeIn; }
        }
        
        public Weekdays CmdWeekdays
        {
            get { return mDaysOfWeek; }
            set
            {
                if (value != mDaysOfWeek)
                {
                    mDaysOfWeek = value;
                    NotifyPropertyChanged("CmdWeekdays");
                }
            }
        }

        public byte CmdHour
        {
            get { return mHour; }
            set
            {
                if (value != mHour)
                {
                    // Hours above 23 are clamped here; setHour, InitWithXml and InitWithCsv store
                    // hours without this clamp.
                    if (value > 23)
                        value = 23;
                    mHour = value;
                    NotifyPropertyChanged("CmdHour");
                }
            }
        }

        public byte CmdMinute
        {
            get { return mMinute; }
            set
            {
                if (value != mMinute)
                {
                    // Minutes above 59 are clamped here; setMinute and the Init methods store
                    // minutes without this clamp.
                    if (value > 59)
                        value = 59;
                    mMinute = value;
                    NotifyPropertyChanged("CmdMinute");
                }
            }
        }

        public string FadeValue
        {
            get
            {
                // Value functions and SetMaxOnValue onward show the VFadeTime description, or N/A
                // when the function has no fade; colour functions show CFadeTime.
                if (mFunc < TplFunc.ColourTemp || mFunc >= TplFunc.SetMaxOnValue)
                {
                    if (!HasFadeValue)
                        return "N/A";
                    return Utils.GetEnumDescription(mFadeIn.VFadeTime);
                }
                return Utils.GetEnumDescription(mFadeIn.CFadeTime);
            }
        }

        public byte[] getValueBytes()
        {
            // Always encodes with ScaleNormal, whatever mScaleMode holds; ToProperty passes
            // mScaleMode instead.
            return Utils.ColorToBytes(mValue, Utils.ColorScaleMode.ScaleNormal);
        }

        public string getWeekdaysString()
        {
            // Lower seven bits as a seven-digit binary string; e.g. a Weekdays value of 5 gives
            // 0000101 and bit 7 is dropped. InitWithXml reads it back with Convert.ToByte in base
            // 2.
            return Convert.ToString((byte)(mDaysOfWeek) & 127u, 2).PadLeft(7, '0');
        }

        /// <summary>
        /// Raises every derived property at once; each call also marks the template dirty through
        /// the override below. Returns this so it can end a chain of set calls.
        /// </summary>
        public TplCmd notifyChanges()
        {
            NotifyPropertyChanged("CmdValue");
            NotifyPropertyChanged("IsColorFunc");
            NotifyPropertyChanged("ValueString");
            NotifyPropertyChanged("MappedScaleValue");
            NotifyPropertyChanged("FadeValue");
            NotifyPropertyChanged("HasFadeValue");
            NotifyPropertyChanged("EffectActionVisibility");
            NotifyPropertyChanged("EffectAction");
            NotifyPropertyChanged("ScaleMode");
            return this;
        }

        /// <summary>
        /// Interprets raw bytes by the current function, so CmdFunc must be set first; it raises no
        /// notifications, and notifyChanges can be chained afterwards.
        /// </summary>
        public TplCmd setValue(params byte[] TheValues)
        {
            if (mFunc < TplFunc.ColourTemp)
            {
                // Scales a 0-255 byte to percent: 128 gives 128*100/255 = 50.2, rounded to 50; 255
                // gives 100.
                mValue.ScaleVal = (byte)Math.Round((double)(TheValues[0] * 100f / 255f));
                mValue.CurrentType = WpfColorPicker.Base.ColorValueType.NoColor;
            }
            else if (mFunc == TplFunc.SetMaxOnValue)
            {
                mValue.ScaleVal = (byte)Math.Round((double)(TheValues[0] * 100f / 255f));
                // A raw 1 gives 0.39, which rounds to 0, so it is raised to the minimum of 1.
                if (mValue.ScaleVal < 1)
                    mValue.ScaleVal = 1;
                mValue.CurrentType = WpfColorPicker.Base.ColorValueType.NoColor;
            }
            else if (mFunc == TplFunc.CallScene || mFunc == TplFunc.CallEffect)
            {
                // The byte is stored as received, as the 0-based number that MappedScaleValue
                // shows with offset 1.
                mValue.ScaleVal = TheValues[0];
                mValue.CurrentType = WpfColorPicker.Base.ColorValueType.NoColor;
                if (mFunc == TplFunc.CallEffect)
                {
                    // CallEffect needs a second byte: 0 means stop, anything else start.
                    mScaleMode = (TheValues[1] == 0 ? Utils.ColorScaleMode.ScaleNoneEffectStop : Utils.ColorScaleMode.ScaleNoneEffectStart);
                }
                else
                {
                    mScaleMode = Utils.ColorScaleMode.ScaleNoneScene;
                }
            }
            else
            {
                // Colour functions pass all bytes to FromRaw with the matching colour type.
                switch (mFunc)
                {
                    case TplFunc.ColourTemp: mValue.FromRaw(WpfColorPicker.Base.ColorValueType.ColorTemperature, TheValues); break;
                    case TplFunc.ColourXY: mValue.FromRaw(WpfColorPicker.Base.ColorValueType.ColorXY, TheValues); break;
                    case TplFunc.ColourRGB: mValue.FromRaw(WpfColorPicker.Base.ColorValueType.ColorRGB, TheValues); break;
                    case TplFunc.ColourRGBW: mValue.FromRaw(WpfColorPicker.Base.ColorValueType.ColorRGBW, TheValues); break;
                    case TplFunc.ColourHSV: mValue.FromRaw(WpfColorPicker.Base.ColorValueType.ColorHSV, TheValues); break;
                    case TplFunc.ColourHSVW: mValue.FromRaw(WpfColorPicker.Base.ColorValueType.ColorHSVW, TheValues); break;
                    default: break;
                }
            }
            return this;
        }

        public TplCmd setFadeTime(byte TheValue)
        {
            // The byte is taken as a raw enum value in the current function's fade domain:
            // VFadeTime for value, SetMaxOnValue, scene and effect codes, CFadeTime for colour
            // codes; functions without a fade get VFadeIn0.
            if (mFunc < TplFunc.ColourTemp || mFunc >= TplFunc.SetMaxOnValue)
            {
                try
                {
                    mFadeIn.VFadeTime = HasFadeValue ? (ValueFadeIn)TheValue : ValueFadeIn.VFadeIn0;
                }
                catch
                {
                    mFadeIn.VFadeTime = ValueFadeIn.VFadeIn0;
                }
            }
            else
            {
                try
                {
                    mFadeIn.CFadeTime = (ColourFadeIn)TheValue;
                }
                catch
                {
                    mFadeIn.CFadeTime = ColourFadeIn.CFadeIn1;
                }
            }
            NotifyPropertyChanged("FadeValue");
            return this;
        }

        public TplCmd setFadeTime(ColourFadeIn TheValue)
        {
            // Ignored for non-colour functions, though FadeValue is still notified.
            if (mFunc >= TplFunc.ColourTemp && mFunc < TplFunc.SetMaxOnValue)
            {
                mFadeIn.CFadeTime = TheValue;
            }

            NotifyPropertyChanged("FadeValue");
            return this;
        }

        public TplCmd setFadeTime(ValueFadeIn TheValue)
        {
            // Writes VFadeTime for any function; colour functions keep reading CFadeTime in
            // FadeValue.
            mFadeIn.VFadeTime = HasFadeValue ? TheValue : ValueFadeIn.VFadeIn0;
            NotifyPropertyChanged("FadeValue");
            return this;
        }

        public TplCmd setWeekdays(byte TheValue)
        {
            // Only the low seven bits are kept, so bit 7 is cleared.
            mDaysOfWeek = (Weekdays)(TheValue & 127u);
            return this;
        }

        public TplCmd setWeekday(Weekdays TheDay, bool Enabled)
        {
            if (Enabled)
            {
                mDaysOfWeek |= TheDay;
            }
            else
            {
                // The complement sets every bit outside TheDay; masking with 255 keeps the result
                // within one byte.
                mDaysOfWeek = (Weekdays)(mDaysOfWeek & ~TheDay & ((Weekdays)255u));
            }
            return this;
        }

        public TplCmd setHour(byte TheValue)
        {
            // Stores the byte as given, without the 0-23 clamp of CmdHour and without
            // notification.
            mHour = TheValue;
            return this;
        }

        public TplCmd setMinute(byte TheValue)
        {
            // Stores the byte as given, without the 0-59 clamp of CmdMinute and without
            // notification.
            mMinute = TheValue;
            return this;
        }

        public TplCmd setDayTime(byte theHour, byte theMinute)
        {
            // A 255 in either byte leaves hour and minute unchanged.
            if ( (theHour < 255) && (theMinute < 255) )
            {
                //  7   6   /   5   4   3   // 2   1   0
                // DB2 DB1 /  DB2 DB1 DB0  // DB2 DB1 DB0
                // MIN MIN /  MIN HUR HUR  // HUR HUR HUR
                mHour = (byte)(theHour & 0x1f);
                // Minute bits 0-2 come from theMinute, bits 3-5 from hour bits 5-7. Example: hour
                // 0x6C and minute 0x05 give mHour 12 and mMinute 5 | (0x60 >> 2) = 5 | 24 = 29.
                mMinute = (byte)((theMinute & 0x7) | (((int)theHour & 0xe0) >> 2));

                // Five hour bits reach 31 and six minute bits reach 63, so both are clamped to
                // valid clock values.
                if (mHour >= 24)
                    mHour = 23;
                if (mMinute >= 60)
                    mMinute = 59;
            }

            return this;
        }

        #endregion

        #region [ public API]

        public TplCmd Clone()
        {
            // The constructor runs the CmdFunc setter, which for non-None functions notifies and
            // so marks the shared template dirty; the initializer then replaces the fade time it
            // produced with this command's.
            var aClone = new TplCmd(mTemplate, mFunc) { mFadeIn = this.mFadeIn};
            // Copies into the clone's own ColorValue instance, created by its constructor.
            this.mValue.CopyTo(aClone.mValue);
            aClone.mHour = this.mHour;
            aClone.mMinute = this.mMinute;
            aClone.mDaysOfWeek = this.mDaysOfWeek;
            // Set last because the constructor reset it to ScaleNormal.
            aClone.mScaleMode = this.mScaleMode;

            return aClone;
        }

        /// <summary>
        /// Creates a ETS-compatible struct from this object's attributes, so 
        /// this object can be archived in a project file.
        /// </summary>
        /// <returns></returns>
        public virtual ETSParameters.TemplateProp ToProperty(TplMode theMode, bool isOverwritable, bool resetOnMidnight)
        {
            var aRetValue = new ETSParameters.TemplateProp();
            // The template's position in its collection, truncated to a byte.
            aRetValue.ID = (byte)TplIndex;
            aRetValue.FuncNumber = (byte) CmdFunc;
            // Uses mScaleMode, so scene and effect modes reach the stored value, unlike
            // getValueBytes.
            aRetValue.Value = Utils.ColorToProperty(mValue, mScaleMode);
            // VFadeTime's byte is written for every function that has a fade, colour functions
            // included; functions without a fade write 0.
            aRetValue.FadeTime = HasFadeValue ? (byte)CmdFadeTime.VFadeTime : (byte)0;
            aRetValue.WeekDays = (byte)CmdWeekdays;
            aRetValue.Hour = CmdHour;
            aRetValue.Minute = CmdMinute;
            aRetValue.Mode = (byte)theMode;
            aRetValue.Overwritable = isOverwritable;
            aRetValue.MidnightReset = resetOnMidnight;
            return aRetValue;
        }

        /// <summary>
        /// Returns ETS-compatible parameters from this class in byte array form, so 
        /// this object can be archived in a project file.
        /// </summary>
        /// <returns></returns>
        public virtual byte[] ToPropertyBytes(TplMode theMode, bool isOverwritable, bool resetOnMidnight = false)
        {
            // Same data as ToProperty, flattened by Utils.ToByteArray; resetOnMidnight defaults to
            // false.
            return Utils.ToByteArray(ToProperty(theMode, isOverwritable, resetOnMidnight));
        }

        /// <summary>
        /// Returns a new XmlElement representing this object, serialised in a Xml document.
        /// </summary>
        /// <param name="theDevice"></param>
        /// <param name="doc"></param>
        /// <returns></returns>
        public virtual XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            // Named after the runtime type, which InitWithXml requires to match when reading back.
            var aRetValue = doc.CreateElement(this.GetType().Name);
            XmlAttribute aXmlAttr = null;

            aXmlAttr = doc.CreateAttribute("func");
            aXmlAttr.Value = mFunc.ToString();
            aRetValue.Attributes.Append(aXmlAttr);

            aXmlAttr = doc.CreateAttribute("value");
            // InitWithXml splits this string on ';' before passing it to FromStrings.
            aXmlAttr.Value = mValue.ToCsvString();
            aRetValue.Attributes.Append(aXmlAttr);

            aXmlAttr = doc.CreateAttribute("scaleMode");
            aXmlAttr.Value = mScaleMode.ToString();
            aRetValue.Attributes.Append(aXmlAttr);

            aXmlAttr = doc.CreateAttribute("fadeIn");
            // Value functions and SetMaxOnValue through CallEffect write the V enum name, the rest
            // the C name; InitWithXml tells them apart by the name's leading C or V.
            aXmlAttr.Value = (mFunc < TplFunc.ColourTemp || (mFunc >= TplFunc.SetMaxOnValue && mFunc <= TplFunc.CallEffect)) ? mFadeIn.VFadeTime.ToString() : mFadeIn.CFadeTime.ToString();
            aRetValue.Attributes.Append(aXmlAttr);

            aXmlAttr = doc.CreateAttribute("time");
            // Two-digit hour and minute; e.g. 7 and 5 become 07:05.
            aXmlAttr.Value = String.Format("{0:d02}:{1:d02}", mHour, mMinute);
            aRetValue.Attributes.Append(aXmlAttr);

            aXmlAttr = doc.CreateAttribute("weekdays");
            aXmlAttr.Value = getWeekdaysString();
            aRetValue.Attributes.Append(aXmlAttr);

            return aRetValue;
        }

        /// <summary>
        /// Reinitializes properties from an XmlNode.
        /// </summary>
        /// <param name="theDevice"></param>
        /// <param name="element"></param>
        public virtual void InitWithXml(DeviceWrapper theDevice, XmlElement element)
        {
            // A null element or one of another name is skipped silently. The func attribute is not
            // read: mFunc must already be set, since every branch below depends on it.
            if (element == null || element.Name != this.GetType().Name)
                return;

            XmlAttribute aXmlAttr = element.Attributes["fadeIn"];
            if (aXmlAttr != null && !String.IsNullOrEmpty(aXmlAttr.Value))
            {
                try {
                    var aCFadeEnum = ColourFadeIn.CFadeIn1;
                    var aVFadeEnum = ValueFadeIn.VFadeIn0;
                    bool isCFadeValue = false;
                    // Only the first letter decides the enum; a value starting with anything else
                    // leaves both at their defaults and is handled as a V value.
                    if (aXmlAttr.Value[0] == 'C')
                    {
                        aCFadeEnum = (ColourFadeIn)Enum.Parse(typeof(ColourFadeIn), aXmlAttr.Value, true);
                        isCFadeValue = true;
                    }
                    else if (aXmlAttr.Value[0] == 'V')
                    {
                        aVFadeEnum = (ValueFadeIn)Enum.Parse(typeof(ValueFadeIn), aXmlAttr.Value, true);
                    }
                    // The parsed fade is converted into the current function's domain; e.g. a
                    // stored CFadeIn30 on a value function becomes the ValueFadeIn cast from 30.
                    if (TplUtils.IsColourFunc(mFunc))
                    {
                        mFadeIn.CFadeTime = isCFadeValue ? aCFadeEnum : TplUtils.Index2CEnum(TplUtils.VEnum2Index(aVFadeEnum));
                    }
                    else
                    {
                        mFadeIn.VFadeTime = isCFadeValue ? TplUtils.Index2VEnum(TplUtils.CEnum2Index(aCFadeEnum)) : aVFadeEnum;
                    }
                    
                }
                catch
                {
                    // never mind, use defaults.
                }
            }

            // Colour values.
            aXmlAttr = element.Attributes["value"];
            if (aXmlAttr != null && !String.IsNullOrEmpty(aXmlAttr.Value))
            {
                // Stays false for function codes without a case, which skips the value attribute
                // entirely.
                bool CtCValue = true;
                // CurrentType is chosen from mFunc before the strings are parsed.
                switch (mFunc)
                {
                    case TplFunc.None:
                    case TplFunc.SetValue:
                    case TplFunc.SetMinValue:
                    case TplFunc.SetMaxValue:
                    case TplFunc.SetMaxOnValue:
                        mValue.CurrentType = WpfColorPicker.Base.ColorValueType.NoColor;
                        break;
                    case TplFunc.ColourXY: mValue.CurrentType = WpfColorPicker.Base.ColorValueType.ColorXY; break;
                    case TplFunc.ColourTemp: mValue.CurrentType = WpfColorPicker.Base.ColorValueType.ColorTemperature; break;
                    case TplFunc.ColourRGBW: mValue.CurrentType = WpfColorPicker.Base.ColorValueType.ColorRGBW; break;
                    case TplFunc.ColourRGB: mValue.CurrentType = WpfColorPicker.Base.ColorValueType.ColorRGB; break;
                    case TplFunc.ColourHSV: mValue.CurrentType = WpfColorPicker.Base.ColorValueType.ColorHSV; break;
                    case TplFunc.ColourHSVW: mValue.CurrentType = WpfColorPicker.Base.ColorValueType.ColorHSVW; break;
                    case TplFunc.CallScene:
                    case TplFunc.CallEffect:
                        mValue.CurrentType = WpfColorPicker.Base.ColorValueType.NoColor;
                        break;
                    default:
                        CtCValue = false;
                        break;
                }
                if (CtCValue)
                {
                    mValue.FromStrings(aXmlAttr.Value.Split(';'));
                    if (mFunc == TplFunc.SetMaxOnValue)
                    {
                        // SetMaxOnValue keeps 1-100; anything outside, 0 included, becomes 100.
                        if (mValue.ScaleVal < 1 || mValue.ScaleVal > 100)
                            mValue.ScaleVal = 100;
                    }
                }
            }

            // Time of day
            aXmlAttr = element.Attributes["time"];
            if (aXmlAttr != null && !String.IsNullOrEmpty(aXmlAttr.Value))
            {
                string[] aTime = aXmlAttr.Value.Split(':');
                // Only an exact two-part pair is read; a part that fails to parse sets its field
                // to 0, and no clamping to 23 or 59 is applied.
                if (aTime.Length == 2)
                {
                    Byte.TryParse(aTime[0], out mHour);
                    Byte.TryParse(aTime[1], out mMinute);
                }
            }

            // Weekdays
            aXmlAttr = element.Attributes["weekdays"];
            if (aXmlAttr != null && !String.IsNullOrEmpty(aXmlAttr.Value))
            {
                // Reads the binary string written by getWeekdaysString; a string that is not
                // binary makes Convert.ToByte throw, and nothing here catches it.
                byte aValue = Convert.ToByte(aXmlAttr.Value, 2);
                mDaysOfWeek = (Weekdays)(aValue & 127u);
            }

            // Read after the value so the check below sees the loaded ScaleVal.
            aXmlAttr = element.Attributes["scaleMode"];
            if (aXmlAttr != null && !String.IsNullOrEmpty(aXmlAttr.Value))
            {
                try
                {
                    mScaleMode = (Utils.ColorScaleMode)Enum.Parse(
                        typeof(Utils.ColorScaleMode),
                        aXmlAttr.Value, true);
                    // In any mode other than ScaleNormal, a ScaleVal of 16 or more is reset to 0;
                    // e.g. a stored 20 becomes 0 while 15 is kept.
                    if ((mScaleMode != Utils.ColorScaleMode.ScaleNormal) && (mValue.ScaleVal >= 16))
                        mValue.ScaleVal = 0; // 0: default "invalid" value in template function objects
                }
                catch
                {
                    // An unknown mode name falls back to the function's initial mode, as a missing
                    // attribute does below.
                    mScaleMode = InitialScaleMode(mFunc);
                }
            }
            else
            {
                mScaleMode = InitialScaleMode(mFunc);
            }
        }

        /// <summary>
        /// Expects at least ten columns: 2-5 value strings, 6 fade, 7 hour, 8 minute, 9 weekdays in
        /// binary; columns 0 and 1 are not read, and mFunc must already be set.
        /// </summary>
        internal void InitWithCsv(string[] TheCsvColumns)
        {
            mValue.FromStrings(new string[] { TheCsvColumns[2], TheCsvColumns[3], TheCsvColumns[4], TheCsvColumns[5] });
            try
            {
                int aFadeValue;
                // A fade that does not parse as an integer leaves the current fade unchanged.
                if (Int32.TryParse(TheCsvColumns[6], out aFadeValue))
                {
                    if (mFunc < TplFunc.ColourTemp || mFunc == TplFunc.SetMaxOnValue)
                    {
                        // Mapped through Index2VEnum, e.g. 45 becomes 40 and -3 becomes 0.
                        mFadeIn.VFadeTime = TplUtils.Index2VEnum(aFadeValue);
                    }
                    else if (mFunc >= TplFunc.ColourTemp && mFunc < TplFunc.SetMaxOnValue)
                    {
                        // Colour functions take the number as the raw ColourFadeIn value.
                        mFadeIn.CFadeTime = (ColourFadeIn)aFadeValue;
                    }
                    else
                    {
                        // Scene, effect and any later codes get no fade.
                        mFadeIn.VFadeTime = ValueFadeIn.VFadeIn0;
                    }
                }
            }
            catch
            {
                mFadeIn.VFadeTime = ValueFadeIn.VFadeIn0;
            }

            // A TryParse failure sets the field to 0; hour and minute are not clamped here.
            Byte.TryParse(TheCsvColumns[7], out mHour);
            Byte.TryParse(TheCsvColumns[8], out mMinute);
            // Unlike setWeekdays and InitWithXml, bit 7 is not masked off here.
            mDaysOfWeek = (Weekdays) Convert.ToByte(TheCsvColumns[9], 2);
        }

        internal void InitWithProperty(ETSParameters.TemplateProp theProperty)
        {
            // Only the function code is taken from the property; going through CmdFunc
            // reinitialises value type, fade domain and scale mode, while time and weekdays stay
            // as they are.
            CmdFunc = (TplFunc) theProperty.FuncNumber;
        }

        /// <summary>
        /// Scene calls use ScaleNoneScene, effect calls start as stopped, every other function
        /// scales normally.
        /// </summary>
        private Utils.ColorScaleMode InitialScaleMode(TplFunc theFuncCode)
        {
            if (theFuncCode == TplFunc.CallScene)
                return Utils.ColorScaleMode.ScaleNoneScene;
            if (theFuncCode == TplFunc.CallEffect)
                return Utils.ColorScaleMode.ScaleNoneEffectStop;
            return Utils.ColorScaleMode.ScaleNormal;
        }

        private Utils.ColorScaleMode ScaleModeOf(TplEffectAction theAction)
        {
            // Outside an effect mode the current mode is returned unchanged, so EffectAction
            // cannot move a non-effect command into an effect mode.
            if (IsEffectAction)
            {
                return (theAction == TplEffectAction.Start) ? Utils.ColorScaleMode.ScaleNoneEffectStart : Utils.ColorScaleMode.ScaleNoneEffectStop;
            }
            return mScaleMode;
        }

        private TplEffectAction EffectActionByScaleMode()
        {
            // Same mapping as the EffectAction getter: only ScaleNoneEffectStart means Start.
            return (mScaleMode == Utils.ColorScaleMode.ScaleNoneEffectStart) ? TplEffectAction.Start : TplEffectAction.Stop;
        }

        /// <summary>
        /// Every notification marks the owning template dirty before forwarding, so even the
        /// refresh-only calls of notifyChanges flag it; an exception from setting IsDirty is
        /// swallowed so the notification still goes out.
        /// </summary>
        protected override void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string thePropertyName = "")
        {
            // When something has changed in the cmd, its parent template is the "dirty" one...
            try
            {
                if (mTemplate != null)
                    mTemplate.IsDirty = true;
            }
            catch
            {
            }
            
            base.NotifyPropertyChanged(thePropertyName);
        }

        #endregion
    }


    /// <summary>
    /// Helpers for the colour function range and for mapping between the two fade enums through a
    /// shared numeric index.
    /// </summary>
    public static class TplUtils
    {
        /// <summary>
        /// Defines the "last" DSCA function code.
        /// </summary>
        public const TplFunc MaxTplFunc = TplFunc.CallEffect;
        public static bool IsColourFunc(this TplFunc theFunction)
        {
            // Colour codes run from ColourTemp up to but not including SetMaxOnValue, the range
            // TplCmd uses for CFadeTime.
            return (theFunction >= TplFunc.ColourTemp) && (theFunction < TplFunc.SetMaxOnValue);
        }

        public static ValueFadeIn Index2VEnum(int TheIndex)
        {
            // Negative indices become 0; above 10 they are rounded down to a multiple of ten, e.g.
            // 45 gives 40 while 10 and 7 stay as they are.
            if (TheIndex < 0)
                TheIndex = 0;
            if (TheIndex > 10)
            {
                // Fade time is a teens value. Divide numeric value by 10 so we get 10, 20, 30...
                TheIndex = TheIndex / 10 * 10;
            }
            return (ValueFadeIn)(byte)TheIndex;
        }

        public static ColourFadeIn Index2CEnum(int TheIndex)
        {
            // Values above 90 are capped at 90; only exact 5, 10, 20, 30, 60 and 90 have entries,
            // so 40 or 0 map to CFadeIn1.
            if (TheIndex > 90)
                TheIndex = 90;
            switch (TheIndex)
            {
                case 5: return ColourFadeIn.CFadeIn5;
                case 10: return ColourFadeIn.CFadeIn10;
                case 20: return ColourFadeIn.CFadeIn20;
                case 30: return ColourFadeIn.CFadeIn30;
                case 60: return ColourFadeIn.CFadeIn60;
                case 90: return ColourFadeIn.CFadeIn90;
                default: return ColourFadeIn.CFadeIn1; 
            }
        }

        public static int VEnum2Index(ValueFadeIn TheEnum)
        {
            // The enum's raw byte value serves as the index.
            return (byte)TheEnum;
        }

        public static int CEnum2Index(ColourFadeIn TheEnum)
        {
            // CFadeIn1 maps to 0, not 1, so converting it to V yields the ValueFadeIn cast from 0;
            // an unlisted value also gives 0.
            switch(TheEnum)
            {
                case ColourFadeIn.CFadeIn1: return 0;
                case ColourFadeIn.CFadeIn5: return 5;
                case ColourFadeIn.CFadeIn10: return 10;
                case ColourFadeIn.CFadeIn20: return 20;
                case ColourFadeIn.CFadeIn30: return 30;
                case ColourFadeIn.CFadeIn60: return 60;
                case ColourFadeIn.CFadeIn90: return 90;
            }
            return 0;
        }

        /// <summary>
        /// Adds one entry per supported colour function in the order TC, XY, RGBW, each key paired
        /// with its enum description; a flag counts only when all its bits are set, and the other
        /// colour functions are never listed.
        /// </summary>
        public static System.Collections.IList ToColorFuncList(DevECG.SubTypeFlags TheFlags)
        {
            var aRetValue = new System.Collections.ArrayList();
            if ((TheFlags & DevECG.SubTypeFlags.TC) == DevECG.SubTypeFlags.TC)
                aRetValue.Add(new KeyValuePair<TplFunc, String>(TplFunc.ColourTemp, Utils.GetEnumDescription(TplFunc.ColourTemp)));
            if ((TheFlags & DevECG.SubTypeFlags.XY) == DevECG.SubTypeFlags.XY)
                aRetValue.Add(new KeyValuePair<TplFunc, String>(TplFunc.ColourXY, Utils.GetEnumDescription(TplFunc.ColourXY)));
            if ((TheFlags & DevECG.SubTypeFlags.RGBW) == DevECG.SubTypeFlags.RGBW)
                aRetValue.Add(new KeyValuePair<TplFunc, String>(TplFunc.ColourRGBW, Utils.GetEnumDescription(TplFunc.ColourRGBW)));
            return aRetValue;
        }
    }
}
