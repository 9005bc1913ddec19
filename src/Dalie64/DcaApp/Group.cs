/*
 * Represents one group of a device: the ECGs it holds, its lamp, ECG and converter counters, and a
 * colour configuration kept in step with ETS parameter instances. Parameter values reach the group
 * through AddParameter and EtsParameters_OnPropertyChanged, and InitProperties turns them into
 * EtsColorSetting. XML loading goes the other way and pushes a stored colour type back into the
 * parameters through WriteBackEtsColourType. ColorMode and CoupleIndex pair a slave group with its
 * master, and the couple setter also updates the partner group held by the device. Changes are
 * announced through NotifyPropertyChanged, including the derived display properties that depend on
 * them.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using Dalie64.Localization;
using Knx.Ets.Sdk.Project;
using WpfColorPicker.Base;
using static WpfColorPicker.Base.ColorSpaces;
using static Dalie64.DcaApp.ETSParameters;

namespace Dalie64.DcaApp
{
    public class Group : ControllerItem, IEtsItem, IColorItem
    {
        public enum GroupCMode { Normal = 0, Master, Slave }

        /// <summary>
        /// Real groups use indexes 0 to 15, which is below this count.
        /// </summary>
        public static readonly ushort MAX_GROUP_COUNT = 16;
        public static readonly ushort MAX_GROUP_NAMES = 32;
        public static readonly int GROUP_MISSING = 255;
        /// <summary>
        /// GROUP_DUMMY is 64, so GROUP_MASK is 63 and keeps the low six bits of an index. The
        /// reserved indexes are 32 for unassigned ECGs and 16 for single ECGs, both outside the 0
        /// to 15 range.
        /// </summary>
        public static readonly int GROUP_DUMMY = 0b_100_0000;
        public static readonly int GROUP_MASK = GROUP_DUMMY - 1;
        public static readonly int GROUP_UNASSIGNED = 0b_10_0000;
        public static readonly int GROUP_SINGLE = 0b_01_0000;

        /// <summary>
        /// These are shared pseudo-groups with no parent device, used to collect ECGs that have no
        /// real group. Their names come from the language dictionary, with the English fallback
        /// used when the key is missing.
        /// </summary>
        public static readonly Group UNASSIGNED = new Group(null, GROUP_UNASSIGNED, XmlLangDictionary.Get("TREEVIEW_NOTASSIGNED", "Not assigned ECGs"));
        public static readonly Group SINGLES = new Group(null, GROUP_SINGLE, XmlLangDictionary.Get("TREEVIEW_NO_GROUPASSIGN", "Single ECG"));

        /// <summary>
        /// This is only set by AddParameter when a device is passed in. CoupleIndex needs it to
        /// reach the partner group.
        /// </summary>
        private DeviceWrapper mDevice = null;
        private ObservableCollection<ECG> mEcgList = new AsyncObservableCollection<ECG>();
        private bool mLifeTimeExceeded = false;
        private byte mValue = 0;
        private byte mLampCount = 0;
        private byte mEcgCount = 0;
        private byte mConverterCount = 0;
        private byte mLampFailCount = 0;
        private byte mEcgFailCount = 0;
        private byte mConverterFailCount = 0;
        private byte mFailRate = 0;
        private uint mRunHours = 0;
        private ushort mRunSeconds = 0;
        private GroupCMode mColorMode = GroupCMode.Normal;
        /// <summary>
        /// A value of -1 means no partner. The CoupleIndex setter rejects negative values, so only
        /// construction or Init can put -1 back.
        /// </summary>
        private int mCoupleIndex = -1;
        private EtsColorType mEtsColorSetting = EtsColorType.NoColor;
        /// <summary>
        /// While this is true, EtsParameters_OnPropertyChanged ignores parameter events.
        /// WriteBackEtsColourType sets it for the duration of its writes.
        /// </summary>
        private bool mIgnoreParameterChanging = false;
        
        /// <summary>
        /// The field initialisers already give the same defaults that the public constructor
        /// assigns.
        /// </summary>
        private Group()
            : base(null, GROUP_SINGLE)
        { }

        public Group(DeviceWrapper theParent, int index)
            : base(theParent, index)
        {
            // The index is cast to byte and then masked to six bits. For example, 67 (64 + 3)
            // passes as group 3, 16 and 32 pass as the reserved groups, and 20 throws.
            if (!IsValid((byte)index)) throw new Exception("Illegal group index.");
            mLifeTimeExceeded = false;
            mValue = 0;
            mLampCount = 0;
            mEcgCount = 0;
            mConverterCount = 0;
            mLampFailCount = 0;
            mEcgFailCount = 0;
            mConverterFailCount = 0;
            mFailRate = 0;
            mRunHours = 0;
            mRunSeconds = 0;
            mColorMode = GroupCMode.Normal;
            mCoupleIndex = -1;
            mEtsColorSetting = EtsColorType.NoColor;
            mDevice = null;
            mIgnoreParameterChanging = false;
        }

        public Group(DeviceWrapper theParent, int theIndex, string theName)
            : this(theParent, theIndex)
        {
            this.Name = theName;
        }

        #region Properties

        public ECG[] ECGs
        {
            get
            {
                // This returns a snapshot copy, so changes to the returned array do not touch the
                // member list.
                var result = new ECG[mEcgList.Count];
                for (int i = 0; i < mEcgList.Count; i++)
                {
                    result[i] = mEcgList[i];
                }
                return result;
            }
        }

        public ObservableCollection<ECG> ECGList
        {
            get { return mEcgList; }
        }

        public bool HasMembers
        {
            get
            {
                return mEcgList.Count > 0;
            }
        }

        public string ImagePath
        {
            get
            {
                // One of four image names is chosen. Multi-type colour settings are checked first,
                // then colour-temperature, master and slave settings, then any other colour
                // setting. A group with no colour keeps the default name.
                string img = "group";
                if (Utils.SupportsMultipleColorTypes(EtsColorSetting))
                {
                    img = "gtyp-6";
                }
                else if (EtsColorSetting == EtsColorType.ColorTemperature
                    || EtsColorSetting == EtsColorType.ColorMaster
                    || EtsColorSetting == EtsColorType.ColorSlave)
                {
                    img = "ltyp-28";
                }
                else if (EtsColorSetting != EtsColorType.NoColor)
                {
                    img = "ltyp-8";
                }
                return string.Format("{0}/png/{1}.png", IMAGE_RESOURCE_PATH, img);
            }
        }

        public GroupCMode ColorMode
        {
            get
            {
                // The getter rereads the parameter on every call and overwrites the cached field,
                // so the parameter value wins over the field whenever the parameter exists.
                ParameterInstanceRef param = ETSParameter[NORM_PARAM_CCSLAVE];
                if (param != null)
                {
                    mColorMode = (GroupCMode)Convert.ToInt32(param.Value);
                }
                return mColorMode;
            }
            set
            {
                // The comparison uses the cached field, not the parameter, and the new mode is
                // written back into the parameter.
                if (value != mColorMode)
                {
                    mColorMode = value;
                    ParameterInstanceRef param = ETSParameter[NORM_PARAM_CCSLAVE];
                    if (param != null)
                    {
                        param.Value = (int)mColorMode;
                    }
                    // Only a slave's display name depends on the mode, so DisplayName changes
                    // when the mode becomes Slave and when it leaves Slave.
                    NotifyPropertyChanged("DisplayName");
                    NotifyPropertyChanged("ColorMode");
                    NotifyPropertyChanged("IsSlave");
                    NotifyPropertyChanged("ImagePath");
                }
            }
        }

        public int CoupleIndex
        {
            get { return mCoupleIndex; }
            set
            {
                // A value is accepted only if it lies in 0 to 15, is not this group's own index,
                // and differs from the current one. The equality check also stops the mutual
                // update below from recursing back into this group.
                if (value >= 0 && value < GROUP_SINGLE && value != this.Index && mCoupleIndex != value)
                {
                    mCoupleIndex = value;
                    NotifyPropertyChanged("CoupleIndex");
                    // The link is only written to the parameter and mirrored to the partner while
                    // this group is a slave. A couple index set before the mode becomes Slave is
                    // stored but not propagated.
                    if (mColorMode == GroupCMode.Slave)
                    {
                        ParameterInstanceRef param = ETSParameter[NORM_PARAM_MASTERGROUP];
                        if (param != null)
                        {
                            param.Value = mCoupleIndex;
                        }
                        if (mDevice != null && mDevice.Groups[mCoupleIndex] != null)
                        {
                            // The partner receives this group's index. If the partner is also a
                            // slave it calls back into this setter, which then stops on the
                            // equality guard.
                            mDevice.Groups[mCoupleIndex].CoupleIndex = this.Index;
                        }
                        NotifyPropertyChanged("DisplayName");
                    }
                }
            }
        }

        public override string DisplayName
        {
            get
            {
                // The partner number is shown 1-based. For example, CoupleIndex 2 with description
                // "Hall" gives "--> 3 (Hall)".
                if (this.ColorMode == GroupCMode.Slave && this.CoupleIndex >= 0)
                {
                    return "--> " + (CoupleIndex + 1).ToString()
                        + (!string.IsNullOrEmpty(this.Description) ? " (" + Description + ")" : "");
                }
                else
                {
                    return base.DisplayName;
                }
            }
        }

        public ColorValueType DefaultColorType
        {
            get
            {
                var param = ETSParameter[NORM_PARAM_CCT];
                // A missing or inactive colour-type parameter yields None, whatever
                // EtsColorSetting holds.
                if (param == null || !param.IsActive)
                    return ColorValueType.None;
                return Utils.ToDefaultColorValueType(this.EtsColorSetting);
            }
        }

        public EtsColorType EtsColorSetting
        {
            get { return mEtsColorSetting; }
            private set
            {
                if (value != mEtsColorSetting)
                {
                    mEtsColorSetting = value;
                    NotifyPropertyChanged("EtsColorSetting");
                    NotifyPropertyChanged("DefaultColorType");
                    NotifyPropertyChanged("InitColor");
                    NotifyPropertyChanged("ImagePath");
                    if (mEtsColorSetting == EtsColorType.ColorSlave)
                    {
                        NotifyPropertyChanged("DisplayName");
                    }
                }
            }
        }

        public bool HasColorECG
        {
            get
            {
                var param = ETSParameter[NORM_PARAM_CCT];
                // This is true only when the colour-type parameter exists, is active and holds a
                // non-zero value.
                return (param != null && param.IsActive && (uint)param.Value != 0);
            }
        }

        public ColorValue InitColor
        {
            get
            {
                Color clr;

                // The switch fills only the slot for the default type. For None no case matches,
                // and the value is returned as constructed.
                var color = new ColorValue(this.DefaultColorType, this.DefaultColorType);
                switch (color.CurrentType)
                {
                    case ColorValueType.ColorXY:
                        float colorX = Convert.ToSingle(ETSParameter[NORM_PARAM_COLORX].Value);
                        float colorY = Convert.ToSingle(ETSParameter[NORM_PARAM_COLORY].Value);
                        // Only X and Y2 come from parameters; Y1 is fixed at 1.
                        color.XY = new YXY() { X = colorX, Y1 = 1, Y2 = colorY };
                        break;
                    case ColorValueType.ColorTemperature:
                        color.Temperature = Convert.ToUInt16(ETSParameter[NORM_PARAM_COLORT].Value);
                        break;
                    case ColorValueType.ColorRGB:
                        color.Color = WpfUtils.FromGdiColor(ETSParameter[NORM_PARAM_COLORRGB].Value);
                        break;
                    case ColorValueType.ColorRGBW:
                        clr = WpfUtils.FromGdiColor(ETSParameter[NORM_PARAM_COLORRGB].Value);
                        color.RGBW = new RGBW()
                        {
                            R = clr.R,
                            G = clr.G,
                            B = clr.B,
                            W = Convert.ToByte(ETSParameter[NORM_PARAM_COLORWHITE].Value)
                        };
                        break;
                    case ColorValueType.ColorHSV:
                        // Both HSV cases read the hue parameter as a colour and convert it to hue,
                        // saturation and brightness. The HSVW case also passes the white
                        // parameter.
                        clr = WpfUtils.FromGdiColor(ETSParameter[NORM_PARAM_COLORHUE].Value);
                        color.HSV = ColorSpaces.ColorToHSB(clr);
                        break;
                    case ColorValueType.ColorHSVW:
                        clr = WpfUtils.FromGdiColor(ETSParameter[NORM_PARAM_COLORHUE].Value);
                        color.HSV = ColorSpaces.ColorToHSB(clr, Convert.ToByte(ETSParameter[NORM_PARAM_COLORWHITE].Value));
                        break;
                }
                return color;
            }
        }

        public bool IsSlave
        {
            get { return (mColorMode == GroupCMode.Slave); }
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
                }
            }
        }

        public int MembersCount
        {
            get { return mEcgList.Count; }
        }

        /// <summary>
        /// Gets and sets percent (0-100) value
        /// </summary>
        public byte Value
        {
            get
            {
                return mValue;
            }
            set
            {
                if (mValue != value)
                {
                    mValue = value;
                    NotifyPropertyChanged("Value");
                }
            }
        }

        public byte LampCount
        {
            get
            {
                return mLampCount;
            }
            set
            {
                if (mLampCount != value)
                {
                    mLampCount = value;
                    NotifyPropertyChanged("LampCount");
                    NotifyPropertyChanged("LampInfo");
                }
            }
        }

        public byte EcgCount
        {
            get
            {
                return mEcgCount;
            }
            set
            {
                if (mEcgCount != value)
                {
                    mEcgCount = value;
                    NotifyPropertyChanged("EcgCount");
                    NotifyPropertyChanged("EcgInfo");
                }
            }
        }

        public byte ConverterCount
        {
            get
            {
                return mConverterCount;
            }
            set
            {
                if (mConverterCount != value)
                {
                    mConverterCount = value;
                    NotifyPropertyChanged("ConverterCount");
                    NotifyPropertyChanged("ConverterInfo");
                }
            }
        }

        public byte LampFailCount
        {
            get
            {
                return mLampFailCount;
            }
            set
            {
                if (mLampFailCount != value)
                {
                    mLampFailCount = value;
                    NotifyPropertyChanged("LampFailCount");
                    NotifyPropertyChanged("LampInfo");
                }
            }
        }

        public byte EcgFailCount
        {
            get
            {
                return mEcgFailCount;
            }
            set
            {
                if (mEcgFailCount != value)
                {
                    mEcgFailCount = value;
                    NotifyPropertyChanged("EcgFailCount");
                    NotifyPropertyChanged("EcgInfo");
                }
            }
        }

        public byte ConverterFailCount
        {
            get
            {
                return mConverterFailCount;
            }
            set
            {
                if (mConverterFailCount != value)
                {
                    mConverterFailCount = value;
                    NotifyPropertyChanged("ConverterFailCount");
                    NotifyPropertyChanged("ConverterInfo");
                }
            }
        }

        public byte FailRate
        {
            get
            {
                return mFailRate;
            }
            set
            {
                if (mFailRate != value)
                {
                    mFailRate = value;
                    NotifyPropertyChanged("FailRate");
                }
            }
        }

        public string OperationHours
        {
            get
            {
                // Hours are shown only when hours are below 1,200,000 and seconds below 3600.
                // Otherwise N/A is shown, so 3600 seconds gives N/A whatever the hour count is.
                if ((mRunHours < 1200000) && (mRunSeconds < 3600))
                {
                    return string.Format("{0:d}", mRunHours);
                }
                return XmlLangDictionary.Get("TEXT_NA", "N/A");
            }
        }

        public string LampInfo
        {
            get
            {
                return string.Format("{0:d} ({1:d})", mLampCount, mLampFailCount);
            }
        }

        public string EcgInfo
        {
            get
            {
                return string.Format("{0:d} ({1:d})", mEcgCount, mEcgFailCount);
            }
        }

        public string ConverterInfo
        {
            get
            {
                return string.Format("{0:d} ({1:d})", mConverterCount, mConverterFailCount);
            }
        }

        #endregion

        #region Member

        public void AddECG(ECG ecg)
        {
            // Null and ECGs already in this group are ignored. An ECG in another group is unlinked
            // from it first, so it belongs to one group at a time.
            if (ecg == null || ecg.Group == this)
            {
                return;
            }

            if (ecg.Group != null)
            {
                ecg.UnlinkGroup();
            }

            // The ECG is inserted at its sorted position rather than appended.
            Utils.SortedInsert(mEcgList, ecg);
            ecg.Group = this;
            // HasMembers can only change on the move from 0 to 1 members, so it is raised only
            // then.
            if (mEcgList.Count == 1)
            {
                NotifyPropertyChanged("HasMembers");
            }
            NotifyPropertyChanged("ECGList");
        }

        public ParameterInstanceRef AddParameter(string theName, ParameterInstanceRef theParameter, DeviceWrapper theDevice = null)
        {
            ParameterInstanceRef result = null;
            if (theParameter != null)
            {
                // A null device keeps the previously stored one.
                if (mDevice != theDevice && theDevice != null) mDevice = theDevice;
                result = ETSParameter.Add(theName, theParameter);
                if (theParameter.IsActive && !string.IsNullOrEmpty(theName))
                { 
                    // The value is mirrored into the group's properties only when Add returns null
                    // or the same instance. Because CoupleIndex propagates only for slaves, the
                    // colour-mode parameter must be added before the master-group one for the
                    // partner link to be made.
                    if (result == null || result == theParameter)
                    {
                        if (theName.Equals(NORM_PARAM_DESCRIPTION))
                        {
                            if (theParameter.Value != null)
                            {
                                Description = theParameter.Value as string;
                            }
                        }
                        else
                        {
                            if (theName.Equals(NORM_PARAM_CCSLAVE))
                            {
                                if (theParameter.Value != null)
                                {
                                    ColorMode = (GroupCMode)Convert.ToInt32(theParameter.Value);
                                }
                            }
                            else
                            {
                                if (theName.Equals(NORM_PARAM_MASTERGROUP))
                                {
                                    if (theParameter.Value != null)
                                    {
                                        CoupleIndex = Convert.ToInt32(theParameter.Value);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        public void InitProperties()
        {
            var param = ETSParameter[NORM_PARAM_CCT];
            if (param != null)
            {
                // These two flags stay null unless set below, and are passed to ExtendColorType as
                // extra variant information.
                bool? inv2nd = null;
                bool? inv3rd = null;
                var basic = (EtsGroupColorType)Convert.ToInt32(param.Value);
                if (basic == EtsGroupColorType.NoColor)
                {
                    EtsColorSetting = EtsColorType.NoColor;
                    return;
                }
                // For a colour-temperature group in Master or Slave mode, the second flag is true
                // for Slave and false for Master. ColorMode reads the parameter here.
                if (basic == EtsGroupColorType.ColorTemperature && this.ColorMode != GroupCMode.Normal)
                {
                    inv2nd = (this.ColorMode == GroupCMode.Slave);
                }
                // The input-type flags are only read while the colour-type parameter itself is
                // active. They become true when the matching input-type parameter is active and
                // holds 2.
                if (param.IsActive)
                {
                    if (basic == EtsGroupColorType.ColorRGB || basic == EtsGroupColorType.ColorTempRGB)
                    {
                        param = ETSParameter[NORM_PARAM_RGBINTYP];
                        if (param != null && param.IsActive)
                        {
                            inv3rd = (Convert.ToInt32(param.Value) == 2);
                        }
                    }
                    else
                    {
                        if (basic == EtsGroupColorType.ColorRGBW || basic == EtsGroupColorType.ColorTempRGBW)
                        {
                            param = ETSParameter[NORM_PARAM_RGBWINTYP];
                            if (param != null && param.IsActive)
                            {
                                inv3rd = (Convert.ToInt32(param.Value) == 2);
                            }
                        }
                    }
                }
                // A missing colour-type parameter gives NoColor. An existing one gives the basic
                // type extended by the two flags.
                EtsColorSetting = Utils.ExtendColorType(Utils.ToEtsColorType(basic), inv2nd, inv3rd);
            }
            else
            {
                EtsColorSetting = EtsColorType.NoColor;
            }
        }

        public void RemoveECG(ECG ecg)
        {
            // ECGs not in this list are ignored, so their Group link is left untouched.
            if (ecg == null || !mEcgList.Contains(ecg))
            {
                return;
            }
            mEcgList.Remove(ecg);
            ecg.Group = null;
            // HasMembers is raised only on the move from 1 to 0 members.
            if (mEcgList.Count == 0)
            {
                NotifyPropertyChanged("HasMembers");
            }
            NotifyPropertyChanged("ECGList");
        }

        public void SetOperationTime(uint theHours, ushort theSeconds)
        {
            // The new values are stored and announced only when one of them changed, and only
            // OperationHours depends on them.
            if ((theHours != mRunHours) || (theSeconds != mRunSeconds))
            {
                mRunHours = theHours;
                mRunSeconds = theSeconds;
                NotifyPropertyChanged("OperationHours");
            }
        }

        #endregion

        #region Helper

        public static bool IsValid(byte theIndex)
        {
            return IsValid((int)theIndex);
        }

        public static bool IsValid(int theIndex)
        {
            // The index is masked to its low six bits first, so the value-64 bit is ignored. For
            // example, 80 (64 + 16) counts as the singles group.
            var result = theIndex & GROUP_MASK;
            return (result >= 0 && result < MAX_GROUP_COUNT
                || result == GROUP_SINGLE
                || result == GROUP_UNASSIGNED);
        }

        public static bool IsAssigned(int theIndex)
        {
            var result = theIndex & GROUP_MASK;
            return (result >= 0 && result < MAX_GROUP_COUNT);
        }

        public static bool IsUnassigned(int theIndex)
        {
            var result = theIndex & GROUP_MASK;
            return (result == GROUP_UNASSIGNED || result == GROUP_SINGLE);
        }

        /// <summary>
        /// A valid index is returned unmasked, so 67 stays 67 and is not reduced to 3. An invalid
        /// index, such as 63, yields GROUP_MISSING (255).
        /// </summary>
        public static int ToIndex(byte theIndex)
        {
            if (IsValid(theIndex))
                return (int)theIndex;
            return GROUP_MISSING;
        }

        #endregion

        #region Groups Xml serialization 
        public override XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            if (doc == null) return null;
            var result =  base.ToXml(theDevice,doc);
            // Three integer attributes are added to the base element. For example, a slave paired
            // with group 3 gets cmode "2" and couple "3".
            XmlAttribute attr = doc.CreateAttribute("cmode");
            attr.Value = ((int)this.ColorMode).ToString();
            result.Attributes.Append(attr);
            attr = doc.CreateAttribute("couple");
            attr.Value = this.CoupleIndex.ToString();
            result.Attributes.Append(attr);
            attr = doc.CreateAttribute("ctype");
            attr.Value = ((int)this.EtsColorSetting).ToString();
            result.Attributes.Append(attr);

            return result;
        }

        public override void InitWithXml(DeviceWrapper theDevice, XmlElement theElement)
        {
            // Only an element named after the runtime type is accepted, "Group" for this class.
            // Any other element leaves the group unchanged.
            if (theElement == null || theElement.Name!=this.GetType().Name)
            {
                return;
            }
            // Init runs first so values missing from the XML fall back to defaults rather than
            // keeping old ones.
            this.Init();
            base.InitWithXml(theDevice, theElement);

            // cmode is applied before couple so that CoupleIndex already sees Slave mode and links
            // the partner. A stored couple of -1 is rejected by the setter and leaves the -1 from
            // Init.
            var attr = theElement.Attributes["cmode"];
            int nval;
            if (attr!= null && !string.IsNullOrEmpty(attr.Value) && int.TryParse(attr.Value, out nval) )
            {
                ColorMode = (GroupCMode)nval;
            }
            attr = theElement.Attributes["couple"];
            if (attr != null && !string.IsNullOrEmpty(attr.Value) && int.TryParse(attr.Value, out nval))
            {
                CoupleIndex = nval;
            }
            attr = theElement.Attributes["ctype"];
            if (attr != null && !string.IsNullOrEmpty(attr.Value) && int.TryParse(attr.Value, out nval))
            {
                // The stored colour type is written back into the ETS parameters rather than
                // recomputed from them.
                WriteBackEtsColourType((EtsColorType)nval);
            }
        }

        #endregion

        public override void Dispose()
        {
            mDevice = null;
            // After this call ECGList is null, so the list-based members cannot be used on a
            // disposed group.
            if (mEcgList != null)
            {
                mEcgList.Clear();
                mEcgList = null;
            }
            base.Dispose();
        }

        public virtual void Init()
        {
            // Fields are reset directly instead of through their setters, except Value, so each
            // notification is raised explicitly below. Because the ColorMode getter rereads its
            // parameter, the mode reset only holds when that parameter is absent.
            mEcgList.Clear();
            mConverterCount = 0;
            mConverterFailCount = 0;
            mEcgCount = 0;
            mEcgFailCount = 0;
            mFailRate = 0;
            Value = 0;
            mColorMode = GroupCMode.Normal;
            mEtsColorSetting = EtsColorType.NoColor;
            mCoupleIndex = -1;
            NotifyPropertyChanged("ConverterCount");
            NotifyPropertyChanged("ConverterFailCount");
            NotifyPropertyChanged("EcgCount");
            NotifyPropertyChanged("EcgFailCount");
            NotifyPropertyChanged("Value");
            NotifyPropertyChanged("FailRate");
            NotifyPropertyChanged("ColorMode");
            NotifyPropertyChanged("CoupleIndex");
            NotifyPropertyChanged("IsSlave");
            NotifyPropertyChanged("EtsColorSetting");
        }

        protected override bool EtsParameters_OnPropertyChanged(object sender, ValueChangedEventArgs e)
        {
            // Events are handled only when not suppressed by the write-back and when the base
            // class reports the event as relevant. The return value tells callers whether it was
            // handled.
            if(!mIgnoreParameterChanging && base.EtsParameters_OnPropertyChanged(sender, e))
            {
                var param = e.Parameter;
                string name = Utils.ExtractParamName(param);

                if (name.Equals(NORM_PARAM_CCT))
                {
                    InitProperties();
                }                
                else if (name.Equals(NORM_PARAM_CCSLAVE))
                {
                    // A mode change can switch the colour-temperature variant between master and
                    // slave, so the colour setting is recomputed after the mode is set.
                    this.ColorMode = (GroupCMode)Convert.ToInt32(param.Value);
                    InitProperties();
                }
                else if (name.Equals(NORM_PARAM_MASTERGROUP))
                {
                    this.CoupleIndex = Convert.ToInt32(param.Value);
                }
                else
                {
                    if (name.Equals(NORM_PARAM_RGBINTYP) || name.Equals(NORM_PARAM_RGBWINTYP))
                    {
                        // Changes to an inactive input-type parameter are ignored, matching
                        // InitProperties, which reads these parameters only when they are active.
                        if (param.IsActive)
                        {
                            InitProperties();
                        }
                    }
                }
                return true;
            }
            return false;
        }

        private void WriteBackEtsColourType(EtsColorType theColorType)
        {
            // Events are suppressed so that each parameter write below does not run InitProperties
            // on a half-updated set of parameters.
            this.mIgnoreParameterChanging = true;
            try
            {
                var param = ETSParameter[NORM_PARAM_CCT];
                EtsGroupColorType etsTypeValue = Utils.ToGroupColorType(theColorType);
                if (param != null)
                {
                    param.Value = (int)etsTypeValue;
                }
                switch (theColorType)
                {
                    case EtsColorType.ColorRGB:
                    case EtsColorType.ColorTempRGB:
                        param = ETSParameter[NORM_PARAM_RGBINTYP];
                        // RGB types keep an input-type value of 0 or 1 and reset anything above 1
                        // to 0. The HSV cases force 2, which InitProperties reads back as the
                        // third flag being set.
                        if (param != null && Convert.ToInt32(param.Value) > 1)
                        {
                            param.Value = 0;
                        }
                        break;
                    case EtsColorType.ColorHSV:
                    case EtsColorType.ColorTempHSV:
                        param = ETSParameter[NORM_PARAM_RGBINTYP];
                        if (param != null && Convert.ToInt32(param.Value) != 2)
                        {
                            param.Value = 2;
                        }
                        break;
                    case EtsColorType.ColorRGBW:
                    case EtsColorType.ColorTempRGBW:
                        param = ETSParameter[NORM_PARAM_RGBWINTYP];
                        if (param != null && Convert.ToInt32(param.Value) > 1)
                        {
                            param.Value = 0;
                        }
                        break;
                    case EtsColorType.ColorHSVW:
                    case EtsColorType.ColorTempHSVW:
                        param = ETSParameter[NORM_PARAM_RGBWINTYP];
                        if (param != null && Convert.ToInt32(param.Value) != 2)
                        {
                            param.Value = 2;
                        }
                        break;
                    default:
                        // Types with no RGB or RGBW variant reset both input-type parameters to 0.
                        param = ETSParameter[NORM_PARAM_RGBINTYP];
                        if (param != null)
                        {
                            param.Value = 0;
                        }
                        param = ETSParameter[NORM_PARAM_RGBWINTYP];
                        if (param != null)
                        {
                            param.Value = 0;
                        }
                        break;
                }
            }finally
            {
                // The flag is cleared even if a write throws, and the requested type is then
                // stored directly without deriving it from the parameters.
                this.mIgnoreParameterChanging = false;
                this.EtsColorSetting = theColorType;
            }
        }
    }
}
