using System;
using System.Xml;
using Dalie64.Diagnostics;
using Dalie64.Localization;
using static WpfColorPicker.Base.ColorSpaces;
using Knx.Ets.Sdk.Project;
using Trace = Dalie64.Diagnostics.Trace;
using Color = System.Windows.Media.Color;
using ColorSpaces = WpfColorPicker.Base.ColorSpaces;
using ColorValue = WpfColorPicker.Base.ColorValue;
using ColorValueType = WpfColorPicker.Base.ColorValueType;
using Convert = System.Convert;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Dalie64 ECG class implementing the EIB device entity, entrance to control and surveillance
    /// of DALI based luminaires. The ECG class holds information about the driver and lamp
    /// functioning according the operational data read from the device, as well as provides the DALI
    /// command link to the device via its interface controller.
    /// </summary>
    public class ECG : ControllerItem, IEtsItem, IColorItem
    {
        /// <summary>Enumeration of field validations for ECG settings to be compared with other ECG setting.</summary>
        [Flags]
        public enum ValidationResult
        {
            NoError = 0,
            /// <summary>Group index changed.</summary>
            GroupChanged = 1,
            /// <summary>Reference channel/chip index of 16 channel chips changed.</summary>
            RefChanged = 2,
            /// <summary>Type setting changed.</summary>
            TypeChanged = 4,
            /// <summary>DALI short address changed.</summary>
            SDTChanged = 8,
        }

        /// <summary>Reference pointer to self-diagnostic luminaire controller instance assigned to the ECG instance.</summary>
        private DevECG mDeviceEcg;
        /// <summary>Reference to assigned group instance, mirroring the assigned DLT device's group information.</summary>
        private Group mGroup;
        /// <summary>Group table membership index parameter, gets assigned for ECGs without link to DLT device.</summary>
        private int mGroupIndex;
        /// <summary>ECG short address (0...63) - equal to DLT device address, unless dummy and link missing.</summary>
        private int mShortAddress;
        /// <summary>Device state and link information flag.</summary>
        private CommissioningFlag mFlags;
        /// <summary>Color and color temperature capability as defined in ETS.</summary>
        private ETSParameters.EtsColorType mEtsColorSetting;
        /// <summary>Reference to the ECG specific time logging instance, assigned at initialisation.</summary>
        private Trace mTrace;
        /// <summary>Read-only color settings: prevents rewriting color settings to ETS topology.</summary>
        private bool mIgnoreParameterChanging;

        /// <summary>
        /// ECG constructor called from DLT device object class.
        /// </summary>
        /// <param name="theParent">Reference to Dalie64 project device administration object (DeviceWrapper).</param>
        /// <param name="index">ECG ETSIndex, 0...15 on Dalie64Dr64msECG, 0...7 on Dalie64Dr32msECG/Dalie64Dr64ms, 0...3 on Dalie64Dr16ms.</param>
        public ECG(DeviceWrapper theParent, int index)
            : base(theParent, index)
        {
            mIgnoreParameterChanging = false;
            Init();
        }

        /// <summary>Event signalling that an ETS parameters of the ECG instance has been changed ().</summary>
        public event ETSParameters.EtsParameterChangedDelegator OnAfterParameterChanged;

        /// <summary>Gets the displayed commissioning (ETS short address + DALI short address) text in user interface.</summary>
        public virtual string Commissioning
        {
            get
            {
                return DeviceEcg == null ? string.Empty : DeviceEcg.Index.ToString();
            }
        }

        /// <summary>Gets the ETS default color capability of ECG as defined in ETS topology.</summary>
        public ColorValueType DefaultColorType
        {
            get
            {
                ParameterInstanceRef parameter = ETSParameter[ETSParameters.NORM_PARAM_CCT];
                if (parameter == null || !parameter.IsActive)
                    return ColorValueType.None;

                // Unknown values, NoColor included, give NoColor. This differs from None, which means
                // the parameter is missing or inactive.
                switch (Convert.ToUInt32(parameter.Value))
                {
                    case (uint)ETSParameters.EtsColorType.ColorTemperature:
                        return ColorValueType.ColorTemperature;
                    case (uint)ETSParameters.EtsColorType.ColorXY:
                        return ColorValueType.ColorXY;
                    case (uint)ETSParameters.EtsColorType.ColorRGBW:
                        return ColorValueType.ColorRGBW;
                    case (uint)ETSParameters.EtsColorType.ColorRGB:
                        return ColorValueType.ColorRGB;
                    case (uint)ETSParameters.EtsColorType.ColorHSV:
                        return ColorValueType.ColorHSV;
                    case (uint)ETSParameters.EtsColorType.ColorHSVW:
                        return ColorValueType.ColorHSVW;
                }
                return ColorValueType.NoColor;
            }
        }

        /// <summary>
        /// Gets or sets the ETS color/color temperature setting of ECG (NORM_PARAM_CCT 0..9).
        /// Is initialized at leaving OpenProject or loading the settings from the project preferences file "Dalie64.Project.xml".
        /// Is updated in variable tab with "ETS Current" radio button checked at Save Project activity.
        /// </summary>
        public ETSParameters.EtsColorType EtsColorSetting
        {
            get
            {
                return mEtsColorSetting;
            }
            private set
            {
                // Values above ColorHSVW are ignored. DefaultColorType is notified as well, because its
                // display depends on the colour setting.
                if (value != mEtsColorSetting && value <= ETSParameters.EtsColorType.ColorHSVW)
                {
                    mEtsColorSetting = value;
                    NotifyPropertyChanged("EtsColorSetting");
                    NotifyPropertyChanged("DefaultColorType");
                }
            }
        }

        /// <summary>Gets the initial/actual colour value of ECG from project topology.</summary>
        public ColorValue InitColor
        {
            get
            {
                Color theRgb;
                // Starts with the default type. If a parameter is missing or a value fails to
                // convert, the exception is swallowed and the colour is returned as set so far.
                var theColor = new ColorValue(DefaultColorType, DefaultColorType);

                try
                {
                    float theValue1, theValue2;
                    ColorValueType theType = theColor.CurrentType;
                    switch (theType)
                    {
                        case ColorValueType.ColorXY:
                            theValue1 = Convert.ToSingle(ETSParameter[ETSParameters.NORM_PARAM_COLORX].Value);
                            theValue2 = Convert.ToSingle(ETSParameter[ETSParameters.NORM_PARAM_COLORY].Value);
                            // Only the chromaticity comes from ETS. Y1 is fixed at 1.
                            theColor.XY = new YXY { X = theValue1, Y2 = theValue2, Y1 = 1 };
                            break;
                        case ColorValueType.ColorTemperature:
                            theColor.Temperature = Convert.ToUInt16(ETSParameter[ETSParameters.NORM_PARAM_COLORT].Value);
                            break;
                        case ColorValueType.ColorRGB:
                            theColor.Color = WpfUtils.FromGdiColor(ETSParameter[ETSParameters.NORM_PARAM_COLORRGB].Value);
                            break;
                        case ColorValueType.ColorRGBW:
                            theRgb = WpfUtils.FromGdiColor(ETSParameter[ETSParameters.NORM_PARAM_COLORRGB].Value);
                            theColor.RGBW = new RGBW
                            {
                                R = theRgb.R,
                                G = theRgb.G,
                                B = theRgb.B,
                                W = Convert.ToByte(ETSParameter[ETSParameters.NORM_PARAM_COLORWHITE].Value),
                            };
                            break;
                        case ColorValueType.ColorHSV:
                            // The hue parameter holds a GDI colour, which is converted to HSB.
                            theRgb = WpfUtils.FromGdiColor(ETSParameter[ETSParameters.NORM_PARAM_COLORHUE].Value);
                            theColor.HSV = ColorSpaces.ColorToHSB(theRgb);
                            break;
                        case ColorValueType.ColorHSVW:
                            theRgb = WpfUtils.FromGdiColor(ETSParameter[ETSParameters.NORM_PARAM_COLORHUE].Value);
                            theColor.HSV = ColorSpaces.ColorToHSB(theRgb, Convert.ToByte(ETSParameter[ETSParameters.NORM_PARAM_COLORWHITE].Value));
                            break;
                    }
                }
                catch
                {
                }

                return theColor;
            }
        }

        /// <summary>Gets or sets reference to DLT device object instance.</summary>
        public DevECG DeviceEcg
        {
            get
            {
                return mDeviceEcg;
            }
            set
            {
                // Ignored during disposal and when the value is unchanged. The previous device is
                // marked unassigned before it is replaced, so it becomes free for other ECGs.
                if (!Disposing && value != mDeviceEcg)
                {
                    if (mDeviceEcg != null)
                        mDeviceEcg.IsAssigned = false;

                    mDeviceEcg = value;
                    // Without a group, the orphan index follows the link: unassigned when
                    // unlinked, single when linked. It is mirrored into the ETS group parameter.
                    if (Group == null)
                    {
                        mGroupIndex = value == null ? Dalie64.DcaApp.Group.GROUP_UNASSIGNED : Dalie64.DcaApp.Group.GROUP_SINGLE;
                        ParameterInstanceRef parameter = ETSParameter[ETSParameters.NORM_PARAM_GROUPASSIGN];
                        if (parameter != null)
                            parameter.Value = mGroupIndex;

                        NotifyPropertyChanged("GroupNumberText");
                    }

                    if (mDeviceEcg == null)
                    {
                        ShortAddress = DevECG.UNASSIGNED_ADDR;
                        // Membership in SINGLES requires a linked device, so it is dropped when
                        // the link goes away.
                        if (Group == Dalie64.DcaApp.Group.SINGLES)
                            UnlinkGroup();
                    }
                    else
                    {
                        // The dummy bit is ORed into the device's group index, so the device keeps
                        // its dummy marking alongside the group.
                        int theDummyBit = mDeviceEcg.IsDummy ? Dalie64.DcaApp.Group.GROUP_DUMMY : 0;

                        // Set link data and synchronize object data.
                        ShortAddress = mDeviceEcg.Index;
                        mDeviceEcg.EtsIndex = Index;
                        // Linked devices without a group are recorded as single lamps.
                        mDeviceEcg.GroupIndex = (Group == null ? Dalie64.DcaApp.Group.GROUP_SINGLE : Group.Index) | theDummyBit;
                    }

                    // Notify that data has been changed.
                    NotifyPropertyChanged("DeviceEcg");
                    NotifyPropertyChanged("Commissioning");
                    NotifyPropertyChanged("ImagePath");
                    NotifyPropertyChanged("OperationHours");
                    NotifyPropertyChanged("LifeTimeExceeded");
                    OnAfterParameterChanged?.Invoke(this, new ValueChangedEventArgs(null));
                }
            }
        }

        /// <summary>Gets or sets reference to group object assigned to the ECG object instance.</summary>
        public Group Group
        {
            get
            {
                return mGroup;
            }
            set
            {
                if (!Disposing && mGroup != value)
                {
                    ParameterInstanceRef parameter = ETSParameter[ETSParameters.NORM_PARAM_GROUPASSIGN];
                    mGroup = value;
                    if (DeviceEcg != null)
                    {
                        // Keeps the linked device's group index in step with the new group,
                        // including the dummy bit.
                        int theDummyBit = DeviceEcg.IsDummy ? Dalie64.DcaApp.Group.GROUP_DUMMY : 0;
                        int theGroupIndex = (mGroup == null) ? Dalie64.DcaApp.Group.GROUP_SINGLE : mGroup.Index;
                        DeviceEcg.GroupIndex = theGroupIndex | theDummyBit;
                    }

                    if (mGroup == null)
                    {
                        if (parameter != null)
                            parameter.Value = DeviceEcg == null ? Dalie64.DcaApp.Group.GROUP_UNASSIGNED : Dalie64.DcaApp.Group.GROUP_SINGLE;

                        // With no group, the state depends only on whether a device is linked.
                        // NotAssigned is only chosen when no device is linked, so the StateFlag
                        // setter does not unlink anything here.
                        StateFlag = DeviceEcg == null ? CommissioningFlag.NotAssigned : CommissioningFlag.ControllerAssign;
                    }
                    else
                    {
                        if (parameter != null)
                            parameter.Value = mGroup.Index;

                        StateFlag = CommissioningFlag.PlanAssign;
                    }

                    // Notify that data has been changed.
                    NotifyPropertyChanged("Group");
                    NotifyPropertyChanged("GroupIndex");
                    NotifyPropertyChanged("GroupNumberText");
                    NotifyPropertyChanged("GroupDescription");
                    NotifyPropertyChanged("HasGroup");
                    NotifyPropertyChanged("ImagePath");
                    OnAfterParameterChanged?.Invoke(this, new ValueChangedEventArgs(parameter));
                }
            }
        }

        /// <summary>Gets the group type and number, or "S" if single lamps group (number is shown dimmed).</summary>
        public string GroupNumberText
        {
            get
            {
                if (mGroup == null)
                    return mDeviceEcg == null ? string.Empty : "S";

                // Indices above GROUP_SINGLE give an empty text.
                if (mGroup.Index <= Dalie64.DcaApp.Group.GROUP_SINGLE)
                    return mGroup.Index == Dalie64.DcaApp.Group.GROUP_SINGLE ? "S" : mGroup.Number.ToString();

                return string.Empty;
            }
        }

        /// <summary>Gets the group index of device in case of assigned is the physical index, otherwise the orphan index.</summary>
        public virtual int GroupIndex
        {
            get
            {
                // The group index takes priority, then the linked device's masked index, then the
                // stored orphan index.
                return mGroup == null ? (mDeviceEcg == null ? mGroupIndex : mDeviceEcg.MaskedGroupIndex) : mGroup.Index;
            }
        }

        /// <summary>Gets the descriptive text of assigned group.</summary>
        public virtual string GroupDescription
        {
            get
            {
                return HasGroup ? Group.Description : string.Empty;
            }
        }

        public bool HasCentralBattery
        {
            get
            {
                ParameterInstanceRef parameter = ETSParameter[ETSParameters.NORM_PARAM_EMCBAT];
                return parameter != null && parameter.IsActive && Convert.ToByte(parameter.Value) != 0;
            }
        }

        /// <summary>Gets whether ECG is assigned to a true DALI or 247.DALI group.</summary>
        public bool HasGroup
        {
            get
            {
                return mGroup != null && mGroup.Index < Dalie64.DcaApp.Group.MAX_GROUP_COUNT;
            }
        }

        /// <summary>Emergency control bitmask for emergency symbol display.</summary>
        public bool IsEmergencyLamp
        {
            get
            {
                // Only the low four bits are tested. For example, 129 & 15 = 1 counts as an
                // emergency lamp.
                return (Type & 15) == 1;
            }
        }

        /// <summary>Gets whether ECG is provided with assigned DLT hardware.</summary>
        public bool IsAssigned
        {
            get
            {
                return mDeviceEcg != null;
            }
        }

        /// <summary>Gets whether ECG controls a colored LED.</summary>
        public bool IsColorLed
        {
            get
            {
                return  Type == 8 || Type == 65;
            }
        }

        /// <summary>Gets whether ECG controls a white LED.</summary>
        public bool IsWhiteLed
        {
            get
            {
                return Type == 6;
            }
        }

        /// <summary>Gets the associated path to display ECG (or group) type symbol in user interface.</summary>
        public string ImagePath
        {
            get
            {
                // Real groups, with an index below GROUP_SINGLE, show the group symbol. Dummy
                // devices show the ghost symbol.
                if (Group != null && Group.Index < Dalie64.DcaApp.Group.GROUP_SINGLE)
                    return Group.ImagePath;

                if (mDeviceEcg != null && mDeviceEcg.IsDummy)
                    return ControllerItem.IMAGE_RESOURCE_PATH + "/png/ltyp-ghost.png";

                int theLight = Type;
                if (theLight >= 0)
                {
                    // The image number is the low nibble of the type. Type 129 uses image 81, and
                    // a colour LED set to colour temperature uses 28. For example, type 6 gives
                    // "ltyp-6.png".
                    theLight &= 15;
                    if (IsEmergencyLamp)
                    {
                        if (Type == 129)
                            theLight = 81;
                    }
                    else if (IsColorLed && DefaultColorType == ColorValueType.ColorTemperature)
                        theLight = 28;

                    return string.Format(ControllerItem.IMAGE_RESOURCE_PATH + "/png/ltyp-{0}.png", theLight);
                }
                return string.Empty;
            }
        }

        /// <summary>Gets whether lifetime of emergency unit has been exceeded.</summary>
        public bool LifeTimeExceeded
        {
            get
            {
                return !IsAssigned ? (mGroup == null ? false : mGroup.LifeTimeExceeded) : mDeviceEcg.LifeTimeExceeded;
            }
        }

        /// <summary>Gets the actually calculated operating hours of the assigned ECG device or 0 if unassigned.</summary>
        public string OperationHours
        {
            get
            {
                // A RunHours value of uint.MaxValue counts as no reading. The group's hours are
                // shown instead, or "N/A" when there is no group.
                return IsAssigned && mDeviceEcg.RunHours != uint.MaxValue ? string.Format("{0:d}", mDeviceEcg.RunHours) :
                    (mGroup == null ? XmlLangDictionary.Get("TEXT_NA", "N/A") : mGroup.OperationHours);
            }
        }

        /// <summary>Gets or sets the device state and loking information.</summary>
        public CommissioningFlag StateFlag
        {
            get
            {
                return mFlags;
            }
            set
            {
                if (mFlags != value)
                {
                    mFlags = value;
                    // Setting NotAssigned drops an existing link through the DeviceEcg setter.
                    // That clears the device's IsAssigned flag and resets the short address.
                    if (mFlags == CommissioningFlag.NotAssigned && DeviceEcg != null)
                    {
                        // IO problem
                        DeviceEcg = null;
                        NotifyPropertyChanged("DeviceEcg");
                    }
                    NotifyPropertyChanged("StateFlag");
                }
            }
        }

        /// <summary>Gets the local device short address of the DALI ECG (0...63).</summary>
        public int ShortAddress
        {
            get
            {
                return mShortAddress;
            }
            set
            {
                if (value != mShortAddress)
                {
                    // Values outside 0 to MAX_ECG_COUNT-1 are stored as UNASSIGNED_ADDR rather
                    // than rejected.
                    if (value >= 0 && value < DevECG.MAX_ECG_COUNT)
                        mShortAddress = value;
                    else
                        mShortAddress = DevECG.UNASSIGNED_ADDR;

                    NotifyPropertyChanged("ShortAddress");
                    NotifyPropertyChanged("Commissioning");
                }
            }
        }

        /// <summary>Gets or set the LVL/LDS LED type of the DALI ECG (from ETS parameter NORM_PARAM_ECGTYPE).</summary>
        public int Type
        {
            get
            {
                ParameterInstanceRef parameter = ETSParameter[ETSParameters.NORM_PARAM_ECGTYPE];
                // Falls back to the linked device's type and then to -1. MatchType treats -1 as
                // matching any device, and ImagePath returns an empty path for it.
                return parameter == null ? (mDeviceEcg != null ? mDeviceEcg.Type : -1) : Convert.ToInt32(parameter.Value);
            }
            set
            {
                ParameterInstanceRef parameter = ETSParameter[ETSParameters.NORM_PARAM_ECGTYPE];
                if (parameter != null && Convert.ToInt32(parameter.Value) != value)
                {
                    parameter.Value = value;
                    NotifyPropertyChanged("Type");
                    NotifyPropertyChanged("ImagePath");
                }
            }
        }

        /// <summary>Gets the ECG specific time and trace logging instance.</summary>
        public Trace Trace
        {
            get
            {
                if (mTrace == null)
                    mTrace = new Trace("DALI", GetType().Name, true);

                return mTrace;
            }
        }

        /// <summary>Initializes/re-initializes the DALI device control structure table.</summary>
        public virtual void Init()
        {
            mDeviceEcg = null;
            mShortAddress = DevECG.UNASSIGNED_ADDR;
            mFlags = CommissioningFlag.NotPresent;
            NotifyPropertyChanged("DeviceEcg");
            NotifyPropertyChanged("Commissioning");
            NotifyPropertyChanged("ImagePath");
            NotifyPropertyChanged("StateFlag");
            NotifyPropertyChanged("Type");
            NotifyPropertyChanged("Value");
            NotifyPropertyChanged("OperationHours");
            // Called after mDeviceEcg is cleared, so the old device's group index stays as it was
            // and mGroupIndex ends up as GROUP_MISSING.
            UnlinkGroup();
            NotifyPropertyChanged("GroupIndex");
            NotifyPropertyChanged("GroupNumberText");
            NotifyPropertyChanged("GroupDescription");
            NotifyPropertyChanged("HasGroup");
        }

        /// <summary>Initializes/re-initializes the DALI device control structure table.</summary>
        public ECG InitSync()
        {
            mShortAddress = DevECG.UNASSIGNED_ADDR;
            // Reads the link before clearing it, so the flag records whether a device was linked.
            // Unlike Init, this leaves the group and the device's IsAssigned flag untouched.
            mFlags = mDeviceEcg == null ? CommissioningFlag.NotAssigned : CommissioningFlag.Assigned;
            mDeviceEcg = null;
            NotifyPropertyChanged("DeviceEcg");
            NotifyPropertyChanged("Commissioning");
            NotifyPropertyChanged("ImagePath");
            NotifyPropertyChanged("Type");
            NotifyPropertyChanged("StateFlag");
            NotifyPropertyChanged("Value");
            NotifyPropertyChanged("OperationHours");
            return this;
        }

        internal void DispatchNotifications()
        {
            NotifyPropertyChanged("DeviceEcg");
            NotifyPropertyChanged("Commissioning");
            NotifyPropertyChanged("ImagePath");
            NotifyPropertyChanged("StateFlag");
            NotifyPropertyChanged("Type");
            NotifyPropertyChanged("Value");
            NotifyPropertyChanged("OperationHours");
            NotifyPropertyChanged("GroupIndex");
            NotifyPropertyChanged("GroupNumberText");
            NotifyPropertyChanged("GroupDescription");
            NotifyPropertyChanged("HasGroup");
        }

        /// <summary>
        /// Add ETS parameter from project file archive to ECG control instance.
        /// The ECG has a flat design, no channel and/or device subclassing, thus the ECG is kept in separate ETS parameters.
        /// The Dalie64 Global Table mirroring the ETS view is controlled by a TreeConverter's ChildrenSelector object.
        /// </summary>
        /// <param name="theName">The name of the ETS parameter to be added.</param>
        /// <param name="theParameter">The reference to received ETS parameter instance of ECG instance.</param>
        /// <returns>Always null.</returns>
        public ParameterInstanceRef AddParameter(string theName, ParameterInstanceRef theParameter, DeviceWrapper theDevice = null)
        {
            if (theParameter != null)
            {
                // The parameter is stored even when its name is null or empty. The description and
                // colour type are only taken from named parameters.
                ETSParameter.Add(theName, theParameter);
                if (!string.IsNullOrEmpty(theName))
                {
                    if (theParameter.IsActive && theName.Equals(ETSParameters.NORM_PARAM_DESCRIPTION) && theParameter.Value != null)
                        Description = theParameter.Value as string;

                    if (theName.Equals(ETSParameters.NORM_PARAM_CCT))
                        EtsColorSetting = theParameter.IsActive ? (ETSParameters.EtsColorType)Convert.ToInt32(theParameter.Value) : ETSParameters.EtsColorType.NoColor;
                }
            }
            return null;
        }

        /// <summary>ECG specific ETS parameter handling at DLT topology startup.</summary>
        public void InitProperties()
        {
        }

        /// <summary>
        /// Check whether given device L part has the same type (emergency or normal unit).
        /// </summary>
        /// <param name="theDeviceEcg">ECG device to be tested for type compliance.</param>
        /// <returns>true if type matches, false otherwise.</returns>
        public bool MatchType(DevECG theDeviceEcg)
        {
            // An emergency device (type 1) only pairs with an emergency ECG, and other devices
            // only with non-emergency ECGs. Dummies and ECGs of unknown type (-1) match any
            // device. theDeviceEcg must not be null.
            return Type == -1 || (theDeviceEcg.Type == 1 && IsEmergencyLamp) ||
                  (theDeviceEcg.Type != 1 && !IsEmergencyLamp) || theDeviceEcg.IsDummy;
        }

        /// <summary>
        /// Unlink ECG group and remove membership information (without commissioned device).
        /// </summary>
        public void UnlinkGroup()
        {
            if (mGroup != null)
            {
                mGroup.RemoveECG(this);
                // GROUP_MISSING marks an ECG that lost its group. It is overwritten with
                // GROUP_SINGLE below if a device is still linked.
                mGroupIndex = Dalie64.DcaApp.Group.GROUP_MISSING;
                mGroup = null;
                NotifyPropertyChanged("Group");
                NotifyPropertyChanged("GroupIndex");
                NotifyPropertyChanged("HasGroup");
                OnAfterParameterChanged?.Invoke(this, new ValueChangedEventArgs(null));
            }
            else if (mGroupIndex != Dalie64.DcaApp.Group.GROUP_MISSING)
            {
                mGroupIndex = Dalie64.DcaApp.Group.GROUP_MISSING;
                NotifyPropertyChanged("GroupIndex");
            }

            // A linked device falls back to single-lamp membership and keeps its dummy bit.
            if (mDeviceEcg != null)
            {
                mDeviceEcg.GroupIndex = (mDeviceEcg.IsDummy ? Dalie64.DcaApp.Group.GROUP_DUMMY : 0) | Dalie64.DcaApp.Group.GROUP_SINGLE;
                mGroupIndex = Dalie64.DcaApp.Group.GROUP_SINGLE;
            }
            NotifyPropertyChanged("GroupNumberText");
        }

        /// <summary>Write ECG object data to XML element children appended to XML document.</summary>
        /// <param name="doc">XML document to append the element children.</param>
        /// <param name="theDevice">Reference to Dalie64 project device administration object (DeviceWrapper).</param>
        /// <returns>The associated XmlElement to append own, descendant XML data.</returns>
        public override XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            XmlElement theElement = base.ToXml(theDevice, doc);
            XmlAttribute theAttrib = doc.CreateAttribute("groupindex");
            theAttrib.Value = GroupIndex.ToString();
            theElement.Attributes.Append(theAttrib);

            theAttrib = doc.CreateAttribute("short-address");
            theAttrib.Value = ShortAddress.ToString();
            theElement.Attributes.Append(theAttrib);

            theAttrib = doc.CreateAttribute("flags");
            theAttrib.Value = ((int)StateFlag).ToString();
            theElement.Attributes.Append(theAttrib);

            // Save both, configuration code and ETS color setting.
            theAttrib = doc.CreateAttribute("type");
            theAttrib.Value = Type.ToString();
            theElement.Attributes.Append(theAttrib);
            theAttrib = doc.CreateAttribute("ctype");
            theAttrib.Value = ((int)EtsColorSetting).ToString();
            theElement.Attributes.Append(theAttrib);

            return theElement;
        }

        /// <summary>Read ECG object data from XmlElement.</summary>
        /// <param name="theDevice">Reference to Dalie64 project device administration object (DeviceWrapper).</param>
        /// <param name="element">The current XML element - ECG type.</param>
        public override void InitWithXml(DeviceWrapper theDevice, XmlElement element)
        {
            // Init clears the device link, short address, flags and group first, so no state from
            // an earlier load survives. The base class then reads the common attributes.
            Init();
            base.InitWithXml(theDevice, element);

            XmlAttribute theChild = element.Attributes["groupindex"];
            if (theChild != null && !string.IsNullOrEmpty(theChild.Value))
            {
                // TryParse writes straight into mGroupIndex. On failure the field is set to
                // GROUP_UNASSIGNED below.
                if (int.TryParse(theChild.Value, out mGroupIndex))
                {
                    if (Dalie64.DcaApp.Group.IsAssigned(mGroupIndex))
                    {
                        // A valid group index adds this ECG to that group. GROUP_SINGLE puts it
                        // into the shared SINGLES group. Any other value drops an existing group
                        // link.
                        theDevice.Groups[mGroupIndex].AddECG(this);
                    }
                    else if (mGroupIndex == Dalie64.DcaApp.Group.GROUP_SINGLE)
                    {
                        Dalie64.DcaApp.Group.SINGLES.AddECG(this);
                    }
                    else if (mGroup != null)
                        UnlinkGroup();
                }
                else
                    mGroupIndex = Dalie64.DcaApp.Group.GROUP_UNASSIGNED;
            }

            theChild = element.Attributes["short-address"];
            if (theChild != null && !string.IsNullOrEmpty(theChild.Value))
            {
                int.TryParse(theChild.Value, out mShortAddress);
                if (DevECG.IsValid(mShortAddress))
                {
                    DevECG theDeviceEcg = theDevice.DevECGs[mShortAddress];
                    // Link only if the device at this address records this ECG's ETS index.
                    // Otherwise the stored address is discarded.
                    if (theDeviceEcg.EtsIndex == Index)
                    {
                        // ECG connected with commissioned ECG, so synchronize ECG/group state.
                        DeviceEcg = theDeviceEcg;
                        if (GroupIndex != theDeviceEcg.MaskedGroupIndex)
                        {
                            // ECG index not accepted in associated device group membership list - error: reset ECG device.
                            if (theDeviceEcg.GroupIndex == Dalie64.DcaApp.Group.GROUP_MISSING)
                            {
                                // Device has no group. ECG settings keep group information, so give shortaddress back.
                                ShortAddress = DevECG.UNASSIGNED_ADDR;
                                // Releases the device on both sides, so it can be assigned to
                                // another ECG.
                                theDeviceEcg.EtsIndex = DevECG.UNASSIGNED_ADDR;
                            }
                            else if (theDeviceEcg.MaskedGroupIndex == Dalie64.DcaApp.Group.GROUP_UNASSIGNED)
                            {
                                // If device not belonging to group, unlink group device and reset local device address.
                                ShortAddress = DevECG.UNASSIGNED_ADDR;
                            }
                            else if (Dalie64.DcaApp.Group.IsAssigned(GroupIndex) && Dalie64.DcaApp.Group.IsAssigned(theDeviceEcg.MaskedGroupIndex))
                            {
                                // If both, ECGs device and ECG itself belong to group, then disconnect ECG from KNX to be re-configured device.
                                UnlinkGroup();
                            }
                        }
                    }
                    else
                    {
                        // No connection to commissioned ECG, forget ECG addressing.
                        ShortAddress = DevECG.UNASSIGNED_ADDR;
                    }
                }
            }

            theChild = element.Attributes["flags"];
            // Flags are stored as their numeric value by ToXml, and Enum.TryParse accepts that
            // form.
            if (theChild != null && !string.IsNullOrEmpty(theChild.Value) && Enum.TryParse(theChild.Value, out mFlags))
                NotifyPropertyChanged("StateFlag");

            theChild = element.Attributes["type"];
            // Only values from 0 to 255 are applied. The Type setter writes only when the ETS type
            // parameter exists and the value differs.
            if (theChild != null && !string.IsNullOrEmpty(theChild.Value) && (byte.TryParse(theChild.Value, out var theType)))
                Type = theType;


            theChild = element.Attributes["ctype"];
            // Restored last. The colour type goes back into the ETS CCT parameter without
            // triggering the change handler.
            if (theChild != null && !string.IsNullOrEmpty(theChild.Value) && int.TryParse(theChild.Value, out var theCType))
                WriteBackEtsColourType((ETSParameters.EtsColorType)theCType);
        }

        /// <summary>
        /// Read obsolete ECG object data of XmlElement with former (V1.xx) syntax. Reads back group and device settings.
        /// </summary>
        /// <param name="theDevice">Dalie64 device administration object</param>
        /// <param name="theElement">The current ECG device in XML element</param>
        public void InitWithOldXml(DeviceWrapper theDevice, XmlElement theElement)
        {
            Init();
            ReadXmlAttributes(theDevice, theElement);

            XmlAttribute theChild = theElement.Attributes["groupindex"];
            if (theChild != null && !string.IsNullOrEmpty(theChild.Value))
            {
                if (int.TryParse(theChild.Value, out mGroupIndex))
                {
                    if (Dalie64.DcaApp.Group.IsAssigned(mGroupIndex))
                    {
                        theDevice.Groups[mGroupIndex].AddECG(this);
                    }
                    else if (mGroupIndex == Dalie64.DcaApp.Group.GROUP_SINGLE)
                    {
                        Dalie64.DcaApp.Group.SINGLES.AddECG(this);
                    }
                    else if (mGroup != null)
                        UnlinkGroup();
                }
                else
                    mGroupIndex = Dalie64.DcaApp.Group.GROUP_UNASSIGNED;
            }

            theChild = theElement.Attributes["deviceecgindex"];
            if (theChild != null && !string.IsNullOrEmpty(theChild.Value))
            {
                // ALL COMMISSIONED DLT DEVICES ARE READ, 
                // HOWEVER THERE IS NO WAY TO CREATE AN OBSOLETE SAMPLE
                if (int.TryParse(theChild.Value, out int theIndex) && DevECG.IsValid(theIndex))
                {
                    DevECG theDevice2 = theDevice.DevECGs[theIndex];
                    theDevice2.InitWithOldXml(theDevice, theElement);
                    // The device is linked and marked Assigned only when its LongAddress differs
                    // from 0xFFFFFF.
                    if (theDevice2.LongAddress != 0xFFFFFF)
                    {
                        ShortAddress = theIndex;
                        DeviceEcg = theDevice2;
                        StateFlag = CommissioningFlag.Assigned;
                    }
                }
                else
                {
                    ShortAddress = DevECG.UNASSIGNED_ADDR;
                    DeviceEcg = null;
                    StateFlag = CommissioningFlag.NotAssigned;
                }
            }
            else if (mDeviceEcg != null)
                DeviceEcg = null;

            // In the old format, the type is taken from the linked device.
            if (mDeviceEcg != null)
                Type = mDeviceEcg.Type;
        }

        /// <summary>ECG specific dispose.</summary>
        public override void Dispose()
        {
            // Fields are cleared directly rather than through the setters, so disposal raises no
            // events and does not touch group membership.
            mGroup = null;
            mDeviceEcg = null;
            base.Dispose();
        }

        public override string ToString()
        {
            return GetType().ToString() + " [" + Index.ToString() + " / " + GroupIndex.ToString() + "]";
        }

        /// <summary>ECG event function called to react on changes on ETS parameters. Maintains colour settings, if changed.</summary>
        /// <param name="sender">The owner of the changed ETS parameter.</param>
        /// <param name="e">The details of the changed ETS parameter.</param>
        /// <returns>true if a known property is changed, false otherwise.</returns>
        protected override bool EtsParameters_OnPropertyChanged(object sender, ValueChangedEventArgs e)
        {
            // While WriteBackEtsColourType is writing, the base handler is skipped entirely and
            // false is returned.
            if (!mIgnoreParameterChanging && base.EtsParameters_OnPropertyChanged(sender, e))
            {
                var theParameter = e.Parameter;
                if (Utils.ExtractParamName(theParameter).Equals(ETSParameters.NORM_PARAM_CCT))
                    EtsColorSetting = theParameter.IsActive ? (ETSParameters.EtsColorType)Convert.ToInt32(theParameter.Value) : ETSParameters.EtsColorType.NoColor;

                return true;
            }
            return false;
        }

        /// <summary>Save/restore the actual known settings in working store of topology with view settings of colored luminaires.</summary>
        /// <param name="theColorType">Colour type as known from ETS topology, or EtsColorType.NoColor.</param>
        private void WriteBackEtsColourType(ETSParameters.EtsColorType theColorType)
        {
            // Raise the guard before writing the parameter so that EtsParameters_OnPropertyChanged
            // ignores the change this write triggers. The finally block clears it again even if
            // the write throws, so later parameter changes are still handled.
            mIgnoreParameterChanging = true;
            try
            {
                ParameterInstanceRef theParameter = ETSParameter[ETSParameters.NORM_PARAM_CCT];
                if (theParameter != null)
                {
                    // Only types in the range (NoColor, ColorHSVW] reach the ETS parameter. Any other value
                    // writes 0.
                    if (theColorType > ETSParameters.EtsColorType.NoColor && theColorType <= ETSParameters.EtsColorType.ColorHSVW)
                        theParameter.Value = (int)theColorType;
                    else
                        theParameter.Value = 0;
                }
            }
            finally
            {
                mIgnoreParameterChanging = false;
                // Runs after the guard is cleared, so the cached setting is updated even when the
                // CCT parameter is missing. The setter rejects values above ColorHSVW and keeps the
                // previous setting.
                EtsColorSetting = theColorType;
            }
        }
    }
}
