/*
 * Manages one sensor input that can carry motion and brightness instances, and keeps its list of
 * ETS instances in step with ETS parameters, saved XML and a count code reported by the device.
 * Changes arrive through AddParameter, InitProperties, EtsParameters_OnPropertyChanged,
 * InitWithXml or SetCodedInstanceCount. Each updates the wanted presence and brightness counts,
 * and AdjustEtsInstances then rebuilds mItems with the presence instances first and the brightness
 * instances after them. Calibration runs in two steps: PrepareCalibration sends a light level for
 * min or max, and PersistCalibration saves it with a measured value. UpdateCalibrationStatus reads
 * the stored table back and clears flags whose min and max are out of order. WriteBackEtsParameter
 * pushes the state back into the ETS parameters while a flag stops the change handler from
 * reacting to those writes.
 */
using System;
using System.ComponentModel;
using System.Xml;
using Knx.Ets.Sdk.Project;
using Dalie64.Localization;
using Dalie64.DcaApp.Converters;
using System.Windows;


namespace Dalie64.DcaApp
{
    /// <summary>
    /// mItems keeps a fixed layout: indices 0 to mPresenceCount-1 hold presence instances and the
    /// next mBrightnessCount indices hold brightness instances. AdjustEtsInstances, ToXml,
    /// InitWithXml and EtsInstanceNumber all depend on that order.
    /// </summary>
    public class MdInput : EtsInputController
    {
        #region Internal attributes
        /// <summary>
        /// mNumberOfBrightness and mNumberOfPresence are the wanted counts. NumberOfInstances is
        /// their sum, and AdjustEtsInstances builds mItems from them.
        /// </summary>
        private int mNumberOfBrightness;
        private int mNumberOfPresence;
        /// <summary>
        /// mBrightnessCount and mPresenceCount are the counts laid out in mItems at present.
        /// AdjustEtsInstances reads them to find the old blocks and then sets them equal to the
        /// wanted counts.
        /// </summary>
        private int mBrightnessCount;
        private int mPresenceCount;
        /// <summary>
        /// The sensor mode decides which of the two counts may be nonzero, and which image
        /// ImagePath picks.
        /// </summary>
        private MdInput.MdType mSensorsAvailable;

        /// <summary>
        /// Calibratable follows WithCLC. CalibratedMin and CalibratedMax are set by
        /// PrepareCalibration, and PersistedMin and PersistedMax by PersistCalibration.
        /// UpdateCalibrationStatus compares the state with all five bits together, and the 0 and
        /// 0xffff values of the measured and brightness setters clear bits again.
        /// </summary>
        [Flags]
        public enum CalibrationFlags
        {
            Calibratable = 0x01,
            CalibratedMin = 0x02,
            PersistedMin = 0x04,
            CalibratedMax = 0x08,
            PersistedMax = 0x10
        }

        /// <summary>
        /// Saved to XML as a plain int in the "calibration" attribute and read back by InitWithXml
        /// as that int.
        /// </summary>
        private CalibrationFlags mCalibrationState;

        /// <summary>
        /// True only while WriteBackEtsParameter runs, so EtsParameters_OnPropertyChanged does not
        /// react to values this class writes itself.
        /// </summary>
        private bool mIgnoreParameterChanging;
        /// <summary>
        /// Only SyncInstance raises this. The constructor and Init lower it by writing the field
        /// directly.
        /// </summary>
        private bool mCanCalibrate;
        /// <summary>
        /// WithCLC comes out true only when mCLCMode is 2 and mCLBCType is 1. Both values are kept
        /// so that whichever one arrives second can recompute it.
        /// </summary>
        private int mCLCMode;
        private int mCLBCType;
        /// <summary>
        /// Null until the first matching SetDiag call. ToXml writes "N/A" for the diagnostic flags
        /// while it is null.
        /// </summary>
        private MotionDiag mMotionDiag;

        /// <summary>
        /// Min light level on a 0–100 scale, limited by its setter to 10..50. Commands scale it to
        /// 0..255.
        /// </summary>
        private byte mMinLightValue;
        /// <summary>
        /// The min measured value is the value PersistCalibration sends as LuxValue. 0 and 0xffff
        /// are never stored here because the setter treats them as "not calibrated".
        /// </summary>
        private ushort mMinMeasuredValue;
	    private ushort mMinBrightnessValue;

        /// <summary>
        /// Max light level, limited by its setter to 50..100.
        /// </summary>
        private byte mMaxLightValue;
        private ushort mMaxMeasuredValue;
        private ushort mMaxBrightnessValue;

        #endregion

        #region Public constant values and definitions
        /// <summary>
        /// MAX_MD_NAMES depends on this field. Static initializers run in text order, so this one
        /// must stay first: 2 * 8 = 16.
        /// </summary>
        public static readonly ushort MAX_MD_COUNT = 8;
        public static readonly ushort MAX_MD_NAMES = (ushort)(2 * MAX_MD_COUNT);
        #endregion

        #region Public components
        // The function pointer of the inputs response handler.
        public delegate void ParameterChangedHandler( MdInput theController,
                                                        ParameterInstanceRef theParameter);
        /// <summary>
        /// Raised by EtsParameters_OnPropertyChanged for each active parameter change it handles,
        /// after the matching property has been updated.
        /// </summary>
        public event ParameterChangedHandler OnMyParameterChanged;

        /// <summary>
        /// The numeric byte value is what the ETS parameter, the "sensors-avail" XML attribute and
        /// the MotionInProp.Type check in SetDiag use.
        /// </summary>
        [TypeConverterAttribute(typeof(EnumDescriptionTypeConverter))]
        public enum MdType : byte
        {
            [Description("Not Specified")]
            NotSpecified = 0x00,
            [Description("Motion and Brightness")]
            MotionAndBrightness = 0x01,
            [Description("Motion only")]
            MotionOnly = 0x02,
            [Description("Brightness only")]
            BrightnessOnly = 0x03
        }
        #endregion
        //-----------------------------------------------

        #region Constructors
        private MdInput() : base(null, 0)
        { }

        /// <summary>
        /// The light values go through their setters, so the range checks apply. 10 and 100 are
        /// accepted because they are in range and differ from the zero-initialised fields.
        /// </summary>
        public MdInput( DeviceWrapper theParent, 
                        int theIndex) : base( theParent, theIndex)
        {
            mNumberOfBrightness = 0;
            mNumberOfPresence = 0;
            mBrightnessCount = 0;
            mPresenceCount = 0;
            mSensorsAvailable = MdInput.MdType.NotSpecified;
            mCanCalibrate = false;
            // Masking with 0 gives a state with no flags set.
            mCalibrationState = CalibrationFlags.Calibratable & 0;

            mCLCMode = 0;

            MinLightValue = 10;
            // Zero takes the setter's clearing branch, so the field keeps its default 0 and no
            // change is announced.
            MinMeasuredValue = 0;
            MinBrightnessValue = 0;
            MaxLightValue = 100;
            MaxMeasuredValue = 0;
            MaxBrightnessValue = 0;
            mIgnoreParameterChanging = false;
        }

        /// <summary>
        /// Chains to the two-argument constructor, so all defaults are in place before the name is
        /// assigned.
        /// </summary>
        public MdInput( DeviceWrapper theParent,
                        int theIndex,
                        string theName) : this(theParent, theIndex)
        {
            Name = theName;
        }
        #endregion
        //------------------------------------------------

        #region Public properties
        public CalibrationFlags CalibrationState
        {
            get => mCalibrationState;
            // Compound updates such as CalibrationState &= ~flag elsewhere go through this setter,
            // so the change event is raised only when the bits really change.
            private set
            {
                if (value != mCalibrationState)
                {
                    mCalibrationState = value;
                    NotifyPropertyChanged("CalibrationState");
                }
            }
        }

        /// <summary>
        /// Public so bindings can lower it. SyncInstance only ever ORs bits into it.
        /// </summary>
        public bool CanCalibrate
        {
            get => mCanCalibrate;
            set
            {
                if(value != mCanCalibrate)
                {                    
                    mCanCalibrate = value;
                    NotifyPropertyChanged("CanCalibrate");
                }
            }
        }

        public int CLCMode
        {
            get => mCLCMode;
            private set
            {
                if (value != mCLCMode)
                {
                    mCLCMode = value;
                    NotifyPropertyChanged("CLCMode");
                }
            }
        }

        /// <summary>
        /// Picks index 0 for MotionOnly and 2 for BrightnessOnly. Both MotionAndBrightness and
        /// NotSpecified use 1, for example IMAGE_RESOURCE_PATH + "/png/md-1.png".
        /// </summary>
        public string ImagePath
        {
            get
            {
                int index = 1;
                if (mSensorsAvailable == MdInput.MdType.MotionOnly)
                    index = 0;
                else if (mSensorsAvailable == MdInput.MdType.BrightnessOnly)
                    index = 2;

                return string.Format(ControllerItem.IMAGE_RESOURCE_PATH + "/png/md-{0}.png", index);
            }
        }

        public byte MinLightValue
        {
            get => mMinLightValue;
            set
            {
                // A value outside 10..50 is ignored without any error. For example, 60 leaves the
                // previous min in place.
                if (mMinLightValue != value &&
                    value >= 10 &&
                    value <= 50)
                {
                    mMinLightValue = value;
                    NotifyPropertyChanged("MinLightValue");
                }
            }
        }

        public ushort MinMeasuredValue
        {
            get => mMinMeasuredValue;
            set
            {
                // 0 and 0xffff mean "not calibrated". They clear both min bits and leave the
                // stored value untouched. Any other value is stored and announced, even when it
                // equals the current one.
                if ((value == 0)||(value == 0xffff))
                {
                    CalibrationState &= ~CalibrationFlags.CalibratedMin;
                    CalibrationState &= ~CalibrationFlags.PersistedMin;
                }
                else
                {
                    mMinMeasuredValue = value;
                    NotifyPropertyChanged("MinMeasuredValue");
                }
            }
        }

        public ushort MinBrightnessValue
        {
            get => mMinBrightnessValue;
            set
            {
                // A missing brightness value only drops PersistedMin. CalibratedMin is left for
                // MinMeasuredValue to clear.
                if ((value == 0) || (value == 0xffff))
                {
                    CalibrationState &= ~CalibrationFlags.PersistedMin;
                }
                else
                {
                    mMinBrightnessValue = value;
                    NotifyPropertyChanged("MinBrightnessValue");
                }
            }
        }

        public byte MaxLightValue
        {
            get => mMaxLightValue;
            set
            {
                // A value outside 50..100 is ignored without any error. For example, 30 leaves the
                // previous max in place.
                if (mMaxLightValue != value &&
                    value >= 50 &&
                    value <= 100)
                {
                    mMaxLightValue = value;
                    NotifyPropertyChanged("MaxLightValue");
                }
            }
        }

        /// <summary>
        /// An unchanged value returns early, but 0 and 0xffff always clear the max calibration
        /// flags, as in the min setter.
        /// </summary>
        public ushort MaxMeasuredValue
        {
            get => mMaxMeasuredValue;
            set
            {
                if (mMaxMeasuredValue != value || value == 0 || value == 0xffff)
                {
                    if ((value == 0) || (value == 0xffff))
                    {
                        CalibrationState &= ~CalibrationFlags.CalibratedMax;
                        CalibrationState &= ~CalibrationFlags.PersistedMax;
                    }
                    else
                    {
                        mMaxMeasuredValue = value;
                        NotifyPropertyChanged("MaxMeasuredValue");
                    }
                }
            }
        }

        public ushort MaxBrightnessValue
        {
            get => mMaxBrightnessValue;
            set
            {
                // Works like MaxMeasuredValue, but 0 and 0xffff clear only PersistedMax.
                if (mMaxBrightnessValue != value || value == 0 || value == 0xffff)
                {
                    if ((value == 0) || (value == 0xffff))
                    {
                        CalibrationState &= ~CalibrationFlags.PersistedMax;
                    }
                    else
                    {
                        mMaxBrightnessValue = value;
                        NotifyPropertyChanged("MaxBrightnessValue");
                    }
                }
            }
        }

        /// <summary>
        /// Read-only. It is null until SetDiag receives a property whose type matches
        /// SensorsAvailable.
        /// </summary>
        public MotionDiag MotionDiag { get => mMotionDiag; }

        /// <summary>
        /// A mode change first forces the counts to fit the new mode and then rebuilds. For
        /// example, going from MotionOnly with 2 presence to MotionAndBrightness raises the
        /// brightness count from 0 to 1, which gives 3 instances.
        /// </summary>
        public MdType SensorsAvailable
        {
            get => mSensorsAvailable;
            private set
            {
                if(value != mSensorsAvailable)
                {
                    mSensorsAvailable = value;
                    // NotSpecified matches none of these branches, so both counts stay as they
                    // were.
                    if (mSensorsAvailable == MdInput.MdType.MotionOnly)
                    {
                        // Disable brightness instances
                        mNumberOfBrightness = 0;
                    }
                    else if (mSensorsAvailable == MdInput.MdType.BrightnessOnly)
                    {
                        // Disable motion instances
                        mNumberOfPresence = 0;
                    }
                    else if(mSensorsAvailable == MdInput.MdType.MotionAndBrightness)
                    {
                        if(mNumberOfPresence == 0)
                            mNumberOfPresence = 1;
                        if(mNumberOfBrightness == 0)
                            mNumberOfBrightness = 1;
                    }
                    // The rebuild runs before the notifications, so listeners see mItems already
                    // in its new shape.
                    AdjustEtsInstances();
                    NotifyPropertyChanged("SensorsAvailable");
                    NotifyPropertyChanged("NumberOfPresence");
                    NotifyPropertyChanged("NumberOfBrightness");
                    NotifyPropertyChanged("ImagePath");
                }
            }
        }

        /// <summary>
        /// A request is ignored in BrightnessOnly mode, so a parameter cannot bring back motion
        /// instances that the mode excludes.
        /// </summary>
        public int NumberOfPresence
        {
            get => mNumberOfPresence;
            private set
            {
                if (mNumberOfPresence != value &&
                    mSensorsAvailable != MdInput.MdType.BrightnessOnly)
                {
                    mNumberOfPresence = value;
                    AdjustEtsInstances();
                    NotifyPropertyChanged("NumberOfPresence");
                }
            }
        }

        /// <summary>
        /// A request is ignored in MotionOnly mode, in the same way as NumberOfPresence.
        /// </summary>
        public int NumberOfBrightness
        {
            get => mNumberOfBrightness;
            private set
            {
                if(mNumberOfBrightness != value &&
                    mSensorsAvailable != MdInput.MdType.MotionOnly)
                {
                    mNumberOfBrightness = value;
                    AdjustEtsInstances();
                    NotifyPropertyChanged("NumberOfBrightness");
                }
            }
        }
        
        /// <summary>
        /// Derived from the two wanted counts. Writes are dropped because the counts can only
        /// change through their own setters.
        /// </summary>
        public override int NumberOfInstances
        {
            get => mNumberOfBrightness + mNumberOfPresence;
            set { return; }
        }
        
        public override int Type { get => ETS_INPUT_MD; }

        /// <summary>
        /// Backed by the Calibratable bit rather than a separate field, so it is saved with the
        /// "calibration" XML attribute.
        /// </summary>
        public bool WithCLC
        {
            get
            {
                return ((CalibrationState & CalibrationFlags.Calibratable) != 0);
            }
            private set
            {
                bool currentWithCLC = ((CalibrationState & CalibrationFlags.Calibratable) != 0);
                if (value != currentWithCLC)
                {
                    if (value == true)
                    {
                        CalibrationState |= CalibrationFlags.Calibratable;
                    }
                    else
                    {
                        CalibrationState &= ~CalibrationFlags.Calibratable;
                    }
                }
            }
        }
        #endregion
        //----------------------------------------------------

        #region Private properties and methods

        private void AdjustEtsInstances(DeviceWrapper theDevice = null)
        {
            // Builds the new list in a fresh array while the old one is still readable. For
            // example, old 2 presence + 1 brightness and new 1 presence + 2 brightness gives:
            // new[0]=old[0], new[1]=old[2], new[2]=a new brightness instance, and old[1] is
            // unlinked.
            int i, j;
            int newCount = mNumberOfPresence + mNumberOfBrightness;
            int minPresenceCount = Math.Min(mNumberOfPresence, mPresenceCount);
            int minBrightnessCount = Math.Min(mNumberOfBrightness, mBrightnessCount);
            IEtsInput[] newItems = new IEtsInput[newCount];

            // if the number of items refreshed is lower, update it
            i = 0;
            // The test against mItems.Count stops the copy early when mItems holds fewer items
            // than mPresenceCount records. The missing ones are then created by the next loop.
            while (i < minPresenceCount && i < mItems.Count)
            {
                newItems[i] = mItems[i];
                i++;
            }

            // exceeding presence count
            while (i < mNumberOfPresence)
            {
                // Each new instance gets its list position as index and an unassigned address.
                newItems[i] = new EtsInstance(this,
                                            i,
                                            EtsInstance.ETS_ADDR_UNASSIGNED,
                                            DevInputInstance.InstanceEnumType.MotionSensor);
                i++;
            }

            // common members
            int maxBrightnessCount = i + minBrightnessCount;
            // j walks the old brightness block, which starts at the old mPresenceCount and not at
            // the new presence count.
            j = 0;
            // Copies at most min(new, old) brightness items. Any shortfall is filled with new
            // instances below.
            while (i < maxBrightnessCount && mPresenceCount + j < mItems.Count)
            {
                newItems[i] = mItems[mPresenceCount + j];
                i++;
                j++;
            }

            // exceeding brightness count
            while (i < newCount)
            {
                newItems[i] = new EtsInstance(this,
                                            i,
                                            EtsInstance.ETS_ADDR_UNASSIGNED,
                                            DevInputInstance.InstanceEnumType.BrightnessSensor);
                i++;
            }

            // Cleanup exceeding mPresenceCount elements
            if (mNumberOfPresence < mPresenceCount)
            {
                // This cleanup must run before mItems is cleared, because it reads the dropped
                // items from the old layout.
                for (i = mNumberOfPresence; i < mPresenceCount && i < mItems.Count; i++)
                {
                    // Check-in the address
                    EtsInstance theInstance = mItems[i] as EtsInstance;
                    if (theInstance != null && theInstance.LinkedItem != null)
                        theInstance.LinkedItem.Unlink();
                }
            }

            // Cleanup exceeding mBrightnessCount elements
            if (mNumberOfBrightness < mBrightnessCount)
            {
                // The offset is the old mPresenceCount because mItems still has the old layout at
                // this point.
                for (i = mNumberOfBrightness; i < mBrightnessCount && i + mPresenceCount < mItems.Count; i++)
                {
                    // Check-in the address
                    EtsInstance theInstance = mItems[mPresenceCount + i] as EtsInstance;
                    if (theInstance != null && theInstance.LinkedItem != null)
                        theInstance.LinkedItem.Unlink();
                }
            }

            // clear mItems
            mItems.Clear();
            // populate with new items
            for (i = 0; i < newItems.Length; i++)
            {
                // SyncInstance runs for every item, kept or new, so CanCalibrate can rise as soon
                // as any brightness instance is assigned.
                mItems.Add(newItems[i]);
                SyncInstance(newItems[i]);
            }
            // copy new values
            mPresenceCount = mNumberOfPresence;
            mBrightnessCount = mNumberOfBrightness;
        }

        /// <summary>
        /// Returns the result of SendCommand. It returns false when there is no device, when the
        /// index is 16 or more, or when the send throws; a throw is also shown in an error message
        /// box.
        /// </summary>
        private bool SendCalibCmd(DeviceWrapper theDevice,
                                    byte theIndex,
                                    byte theValue)
        {
            bool retval = false;

            try
            {
                if (theDevice != null && theIndex < 16)
                {
                    ETSParameters.CommandProp cmd = new ETSParameters.CommandProp
                    {
                        Cmd = ETSParameters.DeviceCommand.SetCalibrationValue,
                        Param1 = theIndex,
                        Param2 = theValue
                    };
                    // No connection is passed, unlike PersistCalibration, which opens its own.
                    retval = theDevice.SendCommand(cmd, null);
                }
            }
            catch (Exception e)
            {
                theDevice.ChannelManager.Context.View.ShowMessageBox(
                    e.Message,
                    XmlLangDictionary.Get("MSGBOX_CAPTION_ERROR", "Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            return retval;
        }
        #endregion
        //---------------------------------------------
        
        #region Public methods

        #region EtsInputController methods

        public override ParameterInstanceRef AddParameter(  string theName,
                                                            ParameterInstanceRef theParameter,
                                                            DeviceWrapper theDevice = null)
        {
            // Registers the parameter. Its value is applied to a property only when the parameter
            // is active, has a name, and Add returned null or the same reference.
            ParameterInstanceRef retRef = null;

            if (theParameter != null)
            {
                retRef = ETSParameter.Add(theName, theParameter);

                // Check if this is an active parameter, to decide 
                // whether to set its value or not
                if (theParameter.IsActive == true)
                {
                    if (String.IsNullOrEmpty(theName) == false &&
                        ((retRef == null) ||
                        (retRef == theParameter)))
                    {
                        if (theName.Equals(ETSParameters.NORM_PARAM_DESCRIPTION))
                        {
                            if (theParameter.Value != null)
                                Description = theParameter.Value as string;
                        }
                        else if (theName.StartsWith(ETSParameters.NORM_PARAM_MD_NUMPRESENCE))
                        {
                            // Matched by prefix, so any parameter name that begins with
                            // NORM_PARAM_MD_NUMPRESENCE sets the presence count. The same applies
                            // to brightness below.
                            if (theParameter.Value != null)
                                NumberOfPresence = Convert.ToInt32(theParameter.Value);
                        }
                        else if (theName.StartsWith(ETSParameters.NORM_PARAM_MD_NUMBRIGHTNESS))
                        {
                            if (theParameter.Value != null)
                                NumberOfBrightness = Convert.ToInt32(theParameter.Value);
                        }
                        else if (theName.Equals(ETSParameters.NORM_PARAM_MD_WBRIGHTNESS))
                        {
                            // Goes through the SensorsAvailable setter, so the counts are fitted
                            // to the mode and mItems is rebuilt.
                            if (theParameter.Value != null)
                                SensorsAvailable = (MdType)Convert.ToInt32(theParameter.Value);
                        }
                        else if (theName.Equals(ETSParameters.NORM_PARAM_MD_CONSUMPTION))
                        {
                            if (theParameter.Value != null)
                                Consumption = Convert.ToInt32(theParameter.Value);
                        }
                        else if (theName.Equals(ETSParameters.NORM_PARAM_MD_WITHCLC))
                        {
                            if (theParameter.Value != null)
                            {
                                // WithCLC needs both values, and whichever arrives first sees the
                                // other's current value. For example, WITHCLC=2 with mCLBCType
                                // still 0 gives false, and a later WITHCLBCT=1 makes it true.
                                CLCMode = Convert.ToInt32(theParameter.Value);
                                WithCLC = (CLCMode == 2 && mCLBCType == 1);
                            }
                        }
                        else if (theName.Equals(ETSParameters.NORM_PARAM_MD_WITHCLBCT))
                        {
                            if (theParameter.Value != null)
                            {
                                mCLBCType = Convert.ToInt32(theParameter.Value);
                                WithCLC = (CLCMode == 2 && mCLBCType == 1);
                            }
                        }
                    }
                }
            }

            return retRef;
        }

        #region Calibration

        /// <summary>
        /// Returns false without sending when WithCLC is off or theFlag is not CalibratedMax or
        /// CalibratedMin. Otherwise it marks the flag, stores the light level and sends it to the
        /// device.
        /// </summary>
        public bool PrepareCalibration( CalibrationFlags theFlag,
                                        DeviceWrapper theDevice,
                                        ushort theValue)
        {
            bool retval = false;

            // Check-up on CLC device type
            if (WithCLC == false)
                return retval;
            
            // Save button state on internal flags
            if (theFlag == CalibrationFlags.CalibratedMax)
            {
                // The flag is set even when the MaxLightValue setter then ignores a value outside
                // 50..100. The command below is still sent.
                CalibrationState |= theFlag;
                MaxLightValue = (byte)theValue;
            }
            else if (theFlag == CalibrationFlags.CalibratedMin)
            {
                CalibrationState |= theFlag;
                // Values below 10 are raised to 10 before they are stored. Values above 50 are
                // ignored by the setter.
                MinLightValue = (byte)((theValue < 10) ? 10 : theValue);
            }
            else
                return false;

            // Send the calibration values to the associated sensor
            byte calibValue = (byte)Math.Round((255.0f * theValue) / 100.0f);
            // theValue is on a 0–100 scale and is scaled to a byte first: 50 gives 127.5, which
            // Math.Round takes to 128 (round half to even), and 100 gives 255.
            retval = SendCalibCmd(theDevice,
                                (byte)Index,
                                calibValue);
            return retval;
        }

        /// <summary>
        /// Returns false without sending when WithCLC is off or theFlag is not PersistedMax or
        /// PersistedMin. Otherwise it stores theValue as the measured value and sends a save
        /// command over a new connection.
        /// </summary>
        public bool PersistCalibration(CalibrationFlags theFlag,
                                        DeviceWrapper theDevice,
                                        ushort theValue)
        {
            bool retval = false;

            // Check-up on CLC device type
            if (WithCLC == false)
                return retval;

            // Save button state on internal flags
            if (theFlag == CalibrationFlags.PersistedMax)
            {
                // If theValue is 0 or 0xffff, the MaxMeasuredValue setter clears this bit again
                // right away, together with CalibratedMax.
                CalibrationState |= theFlag;
                MaxMeasuredValue = theValue;
            }
            else if (theFlag == CalibrationFlags.PersistedMin)
            {
                CalibrationState |= theFlag;
                MinMeasuredValue = theValue;
            }
            else
                return false;

            try
            {
                if (theDevice != null)
                {
                    // The connection is disposed as soon as the save command has been sent,
                    // including when the send throws.
                    using (DeviceConnection connection = theDevice.ChannelManager.GetConnection(true))
                    {
                        // Value is the stored light level scaled to 0..255, for example
                        // MinLightValue 10 gives round(25.5) = 26. LuxValue carries theValue.
                        ETSParameters.CalibrationCmd cmd = new ETSParameters.CalibrationCmd
                        {
                            CmdFunc = ETSParameters.DeviceExtCommand.SaveCalibration,
                            Value = (byte)Math.Round(((theFlag == CalibrationFlags.PersistedMax ? this.MaxLightValue : this.MinLightValue) * 255.0 ) / 100.0),
                            Zero = 0,
                            LuxValue = (ushort)theValue,
                            Target = 3,
                            EtsIndex = (byte)Index,
                            Reserved = 0
                        };
                        retval = theDevice.SendCommand(cmd, connection);
                    }
                }
            }
            catch (Exception e)
            {
                theDevice.ChannelManager.Context.View.ShowMessageBox(
                    e.Message,
                    XmlLangDictionary.Get("MSGBOX_CAPTION_ERROR", "Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            return retval;
        }

        /// <summary>
        /// Reads this input's entry from the device and copies it into the calibration properties.
        /// It returns true only when the ordering check below cleared some flags.
        /// </summary>
        public bool UpdateCalibrationStatus(DeviceWrapper theDevice)
        {
            bool retval = false;
            
            try
            {
                if (theDevice != null)
                {
                    using (DeviceConnection connection = theDevice.ChannelManager.GetConnection(true))
                    {
                        // Reads one entry (count 1) from the table. The entry index is Index + 1
                        // because the table is 1-based.
                        ETSParameters.ConstLightProp prop = Utils.ToStructure<ETSParameters.ConstLightProp>(
                            connection.ReadProperty( DeviceConnection.PropertyType.PropertyTypeConstLightTable,
                                                (ushort)(this.Index + 1) /*prop index is 1-based*/,
                                                (ushort)0x01 /*count*/));

                        // Swaps the two bytes of each 16-bit value: 0x3412 becomes 0x1234.
                        ushort measMin = (ushort)((prop.MeasuredMin & 0xff00) >> 8 | (prop.MeasuredMin & 0xff) << 8 );
                        ushort measMax = (ushort)((prop.MeasuredMax & 0xff00) >> 8 | (prop.MeasuredMax & 0xff) << 8);
                        ushort brightnessMin = (ushort)((prop.BrightnessMin & 0xff00) >> 8 | (prop.BrightnessMin & 0xff) << 8);
                        ushort brightnessMax = (ushort)((prop.BrightnessMax & 0xff00) >> 8 | (prop.BrightnessMax & 0xff) << 8);

                        // The ordering check runs only when all five bits are set, that is when
                        // both ends are fully calibrated and saved.
                        if (CalibrationState == ( CalibrationFlags.Calibratable | 
                                                CalibrationFlags.CalibratedMin | 
                                                CalibrationFlags.PersistedMin |
                                                CalibrationFlags.CalibratedMax | 
                                                CalibrationFlags.PersistedMax))
                        {
                            // Verify if we need to send new calibration values
                            if (measMax <= measMin)
                            {
                                // A max no greater than the min means the light calibration must
                                // be repeated, so both Calibrated bits are dropped.
                                CalibrationState &= ~(CalibrationFlags.CalibratedMin | CalibrationFlags.CalibratedMax);
                                retval = true;
                            }

                            // The brightness pair is checked on its own, so either pair or both
                            // can clear bits and set retval.
                            if(brightnessMax <= brightnessMin)
                            {
                                CalibrationState &= ~(CalibrationFlags.PersistedMin | CalibrationFlags.PersistedMax);
                                retval = true;
                            }
                        }
                        // Scales the stored bytes back to 0–100: 128 gives round(50.196) = 50. The
                        // setter ranges still apply.
                        MinLightValue = (byte)Math.Round( (prop.ValMin * 100.0) / 255.0);
                        MaxLightValue = (byte)Math.Round((prop.ValMax * 100.0) / 255.0);
                        // These are written after the check, so 0 or 0xffff read from the device
                        // also clears flags through the setters.
                        MinMeasuredValue = measMin;
                        MaxMeasuredValue = measMax;
                        MinBrightnessValue = brightnessMin;
                        MaxBrightnessValue = brightnessMax;
                    }
                }
            }
            catch (Exception e)
            {
                theDevice.ChannelManager.Context.View.ShowMessageBox(
                    e.Message,
                    XmlLangDictionary.Get("MSGBOX_CAPTION_ERROR", "Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            return retval;
        }
        #endregion // Calibration

        /// <summary>
        /// Compute the related Ets Instance number for given items index
        /// </summary>
        /// <param name="theItemsNum"></param>
        /// <returns></returns>
        public override int EtsInstanceNumber(int theItemsNum)
        {
            // Turns a list position into a number within its sensor type. For example, with
            // MotionAndBrightness and 2 presence, items 0 and 1 give 0 and 1, and items 2 and 3
            // give 0 and 1.
            int retVal = 0;

            // Positions at or beyond NumberOfInstances give 0.
            if (theItemsNum < NumberOfInstances)
            {
                if (this.SensorsAvailable == MdType.MotionAndBrightness)
                {
                    // Position equal to mNumberOfPresence, the first brightness item, falls
                    // through both tests and keeps retVal 0, which is its correct number.
                    if(theItemsNum > this.mNumberOfPresence)
                        retVal = theItemsNum - this.mNumberOfPresence;
                    else if(theItemsNum < this.mNumberOfPresence)
                        retVal = theItemsNum;
                }
                else
                    retVal = theItemsNum;
            }

            return retVal;
        }

        /// <summary>
        /// Loads the state from the current parameters. SensorsAvailable comes first because the
        /// count setters refuse changes that depend on the mode.
        /// </summary>
        public override void InitProperties()
        {
            // reset from current parameters
            ParameterInstanceRef theParam = ETSParameter[ETSParameters.NORM_PARAM_MD_WBRIGHTNESS];
            if (theParam != null)
            {
                // A missing value or an inactive parameter resets the mode to NotSpecified.
                int value = (theParam.Value == null || !theParam.IsActive) ? (byte)MdType.NotSpecified : (byte)Convert.ToInt32(theParam.Value);
                SensorsAvailable = (MdInput.MdType)value;
            }

            theParam = ETSParameter[ETSParameters.NORM_PARAM_DESCRIPTION];
            if (theParam != null && theParam.IsActive == true && theParam.Value != null)
                Description = theParam.Value as string;

            theParam = ETSParameter[ETSParameters.NORM_PARAM_MD_CONSUMPTION];
            if (theParam != null && theParam.IsActive == true && theParam.Value != null)
                Consumption = Convert.ToInt32(theParam.Value);

            // The 0 and 1 variants are read in that order, so an active variant 1 overrides
            // variant 0.
            theParam = ETSParameter[ETSParameters.NORM_PARAM_MD_NUMPRESENCE0];
            if (theParam != null && theParam.IsActive == true && theParam.Value != null)
                NumberOfPresence = Convert.ToInt32(theParam.Value);

            theParam = ETSParameter[ETSParameters.NORM_PARAM_MD_NUMPRESENCE1];
            if (theParam != null && theParam.IsActive == true && theParam.Value != null)
                NumberOfPresence = Convert.ToInt32(theParam.Value);

            theParam = ETSParameter[ETSParameters.NORM_PARAM_MD_NUMBRIGHTNESS0];
            if (theParam != null && theParam.IsActive == true && theParam.Value != null)
                NumberOfBrightness = Convert.ToInt32(theParam.Value);

            theParam = ETSParameter[ETSParameters.NORM_PARAM_MD_NUMBRIGHTNESS1];
            if (theParam != null && theParam.IsActive == true && theParam.Value != null)
                NumberOfBrightness = Convert.ToInt32(theParam.Value);

            // WITHCLC is read before WITHCLBCT, so the second recompute sees both values from the
            // parameters.
            theParam = ETSParameter[ETSParameters.NORM_PARAM_MD_WITHCLC];
            if (theParam != null && theParam.IsActive == true && theParam.Value != null)
            {
                CLCMode = Convert.ToInt32(theParam.Value);
                WithCLC = (CLCMode == 2 && mCLBCType == 1);
            }

            theParam = ETSParameter[ETSParameters.NORM_PARAM_MD_WITHCLBCT];
            if (theParam != null && theParam.IsActive == true && theParam.Value != null)
            {
                mCLBCType = Convert.ToInt32(theParam.Value);
                WithCLC = (CLCMode == 2 && mCLBCType == 1);
            }
        }

        /// <summary>
        /// Resets the controller to an empty, uncalibrated state.
        /// </summary>
        public override void Init()
        {
            base.Init();
            // The laid-out counts are zeroed before the count setters run, so any rebuild they
            // trigger neither copies nor unlinks old items.
            mPresenceCount = 0;
            mBrightnessCount = 0;
            CLCMode = 0;
            // set number of instances to zero
            NumberOfPresence = 0;
            // A rebuild happens only if the count was nonzero and the mode allows the change.
            NumberOfBrightness = 0;
            // The fields are written directly, so no CalibrationState or CanCalibrate change is
            // announced.
            mCalibrationState = CalibrationFlags.Calibratable & 0;
            mCanCalibrate = false;
            // Calibration values
            MinLightValue = 10;
            MinMeasuredValue = 0;
            MinBrightnessValue = 0;
            MaxLightValue = 100;
            MaxMeasuredValue = 0;
            MaxBrightnessValue = 0;

            NotifyPropertyChanged("ImagePath");
        }

        /// <summary>
        /// Writes without the diagnostic attributes.
        /// </summary>
        public override XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            return ToXml(theDevice, doc, false);
        }

        /// <summary>
        /// Appends this controller's attributes to the base element. InitWithXml reads these back
        /// under the same names.
        /// </summary>
        public XmlElement ToXml(DeviceWrapper theDevice,
                                XmlDocument doc,
                                bool withDiagExport)
        {
            XmlElement childElement = base.ToXml(theDevice, doc);

            XmlAttribute childAttr = doc.CreateAttribute("sensors-avail");
            childAttr.Value = ((byte)this.SensorsAvailable).ToString();
            childElement.Attributes.Append(childAttr);

            childAttr = doc.CreateAttribute("nop");
            childAttr.Value = mNumberOfPresence.ToString();
            childElement.Attributes.Append(childAttr);
            
            childAttr = doc.CreateAttribute("nob");
            childAttr.Value = mNumberOfBrightness.ToString();
            childElement.Attributes.Append(childAttr);
            
            childAttr = doc.CreateAttribute("wclc");
            childAttr.Value = mCLCMode.ToString();
            childElement.Attributes.Append(childAttr);
            
            childAttr = doc.CreateAttribute("wclbct");
            childAttr.Value = mCLBCType.ToString();
            childElement.Attributes.Append(childAttr);

            childAttr = doc.CreateAttribute("consumption");
            childAttr.Value = Consumption.ToString();
            childElement.Attributes.Append(childAttr);

            // Calibration values
            childAttr = doc.CreateAttribute("calibration");
            // Written before the calibration values. InitWithXml needs this value first to decide
            // whether to read them.
            childAttr.Value = ((int)mCalibrationState).ToString();
            childElement.Attributes.Append(childAttr);

            // The six calibration values are written only when Calibratable is set, which is the
            // same condition InitWithXml uses to read them.
            if((this.CalibrationState & (CalibrationFlags.Calibratable)) != 0)
            {
                childAttr = doc.CreateAttribute("vmax");
                childAttr.Value = this.MaxLightValue.ToString();
                childElement.Attributes.Append(childAttr);
                childAttr = doc.CreateAttribute("mmax");
                childAttr.Value = this.MaxMeasuredValue.ToString();
                childElement.Attributes.Append(childAttr);
                childAttr = doc.CreateAttribute("bmax");
                childAttr.Value = this.MaxBrightnessValue.ToString();
                childElement.Attributes.Append(childAttr);

                childAttr = doc.CreateAttribute("vmin");
                childAttr.Value = this.MinLightValue.ToString();
                childElement.Attributes.Append(childAttr);
                childAttr = doc.CreateAttribute("mmin");
                childAttr.Value = this.MinMeasuredValue.ToString();
                childElement.Attributes.Append(childAttr);
                childAttr = doc.CreateAttribute("bmin");
                childAttr.Value = this.MinBrightnessValue.ToString();
                childElement.Attributes.Append(childAttr);
            }

            if (withDiagExport)
            {
                childAttr = doc.CreateAttribute("motion-flags");
                // "N/A" is written when no diagnostic has been received yet.
                childAttr.Value = this.mMotionDiag?.MovementFlags.ToString() ?? "N/A";
                childElement.Attributes.Append(childAttr);
                childAttr = doc.CreateAttribute("brightness-flags");
                childAttr.Value = this.mMotionDiag?.BrightnessFlags.ToString() ?? "N/A";
                childElement.Attributes.Append(childAttr);
            }
            // Now commence with the instances
            XmlElement instElement = doc.CreateElement("Instances");
            // Writes no more than NumberOfInstances items, even if mItems holds more, and skips
            // null entries.
            int numberOfInstances = Math.Min(mItems.Count, NumberOfInstances);
            for (int i = 0; i < numberOfInstances; i++ )
            {
                IEtsInput item = mItems[i];
                if (item != null)
                    instElement.AppendChild(item.ToXml(theDevice, doc));
            }
            childElement.AppendChild(instElement);

            return childElement;
        }

        /// <summary>
        /// Restores state from XML. The counts, mode and calibration state are written to the
        /// fields directly, so nothing is rebuilt until AdjustEtsInstances at the end.
        /// </summary>
        public override void InitWithXml(DeviceWrapper theDevice,
                                        XmlElement theElement)
        {
            // The base is initialised first. The mItems used below may already hold items before
            // the loop.
            base.InitWithXml(theDevice, theElement);
            int testValue = 0;

            XmlAttribute attr = theElement.Attributes["nop"];
            if (attr != null && !String.IsNullOrEmpty(attr.Value))
                    if (int.TryParse(attr.Value, out testValue))
                        mNumberOfPresence = testValue;

            attr = theElement.Attributes["nob"];
            if (attr != null && !String.IsNullOrEmpty(attr.Value))
                if (int.TryParse(attr.Value, out testValue))
                    mNumberOfBrightness = testValue;

            // Stored without the mode setter, so the counts from "nop" and "nob" are not forced to
            // fit the mode.
            attr = theElement.Attributes["sensors-avail"];
            if (attr != null && !String.IsNullOrEmpty(attr.Value))
                if (int.TryParse(attr.Value, out testValue))
                    mSensorsAvailable = (MdType)testValue;

            attr = theElement.Attributes["wclc"];
            if (attr != null && !String.IsNullOrEmpty(attr.Value))
                if (int.TryParse(attr.Value, out testValue))
                    CLCMode = testValue;

            attr = theElement.Attributes["wclbct"];
            if (attr != null && !String.IsNullOrEmpty(attr.Value))
                if (int.TryParse(attr.Value, out testValue))
                    mCLBCType = testValue;

            attr = theElement.Attributes["consumption"];
            if (attr != null && !String.IsNullOrEmpty(attr.Value))
                if (int.TryParse(attr.Value, out testValue))
                    Consumption = testValue;

            // Must be read before the block below, which depends on its Calibratable bit.
            attr = theElement.Attributes["calibration"];
            if (attr != null && !String.IsNullOrEmpty(attr.Value))
                if (int.TryParse(attr.Value, out testValue))
                    mCalibrationState = (CalibrationFlags)testValue;

            if ((mCalibrationState & (CalibrationFlags.Calibratable)) != 0)
            {
                // Light levels go through their setters, so saved values outside 10..50 or 50..100
                // are dropped.
                attr = theElement.Attributes["vmax"];
                if (attr != null && !String.IsNullOrEmpty(attr.Value))
                if (int.TryParse(attr.Value, out testValue))
                    MaxLightValue = (byte)testValue;
                attr = theElement.Attributes["vmin"];
                if (attr != null && !String.IsNullOrEmpty(attr.Value))
                if (int.TryParse(attr.Value, out testValue))
                    MinLightValue = (byte)testValue;

                    // 0 or 0xffff here clears the matching flags through the setter, just as a
                    // live update would.
                    attr = theElement.Attributes["mmax"];
                if (attr != null && !String.IsNullOrEmpty(attr.Value))
                if (int.TryParse(attr.Value, out testValue))
                    MaxMeasuredValue = (ushort)testValue;
                attr = theElement.Attributes["mmin"];
                if (attr != null && !String.IsNullOrEmpty(attr.Value))
                if (int.TryParse(attr.Value, out testValue))
                    MinMeasuredValue = (ushort)testValue;

                    attr = theElement.Attributes["bmax"];
                if (attr != null && !String.IsNullOrEmpty(attr.Value))
                if (int.TryParse(attr.Value, out testValue))
                    MaxBrightnessValue = (ushort)testValue;
                attr = theElement.Attributes["bmin"];
                if (attr != null && !String.IsNullOrEmpty(attr.Value))
                if (int.TryParse(attr.Value, out testValue))
                    MinBrightnessValue = (ushort)testValue;
            }

            // testValue is reused here as the slot index for the instance elements.
            testValue = 0;
            foreach (XmlElement childElement in theElement.ChildNodes)
            {
                if (childElement.Name.Equals("Instances", StringComparison.InvariantCultureIgnoreCase))
                {
                    // yeah, we found our instance holder
                    if (childElement.HasChildNodes)
                    {
                        // we finally found the instances
                        foreach (XmlElement instElement in childElement.SelectNodes("EtsInstance"))
                        {
                            IEtsInput theChild = null;
                            // An existing slot is initialised in place. A new instance is appended
                            // only while mItems is below NumberOfInstances.
                            if (this.mItems.Count > testValue)
                            {
                                this.mItems[testValue].InitWithXml(theDevice, instElement);
                                theChild = this.mItems[testValue];
                            }
                            else
                            {
                                if (this.mItems.Count < NumberOfInstances)
                                {
                                    this.mItems.Add(new EtsInstance(theDevice, instElement, this));
                                    theChild = this.mItems[this.mItems.Count - 1];
                                }
                            }
                            if (theChild is EtsInstance)
                            {
                                EtsInstance theInstance = theChild as EtsInstance;
                                // Only an instance that fits the mode moves the slot on, so the
                                // next element reuses a slot that did not fit. The first
                                // mPresenceCount items are treated as presence, so the file should
                                // list presence instances first.
                                if (mSensorsAvailable != MdType.BrightnessOnly &&
                                    theInstance.IsCompatibleWith(DevInputInstance.InstanceEnumType.MotionSensor))
                                {
                                    mPresenceCount++;
                                    testValue++;
                                }
                                else if (mSensorsAvailable != MdType.MotionOnly &&
                                    theInstance.IsCompatibleWith(DevInputInstance.InstanceEnumType.BrightnessSensor))
                                {
                                    mBrightnessCount++;
                                    testValue++;
                                }
                            }
                        }
                    }
                }
            }

            // verify if we have more instances
            AdjustEtsInstances(theDevice);

            // After the rebuild these notifications tell views about the loaded values.
            // WriteBackEtsParameter then copies them into the ETS parameters without re-entering
            // the change handler.
            NotifyPropertyChanged("SensorsAvailable");
            NotifyPropertyChanged("NumberOfPresence");
            NotifyPropertyChanged("NumberOfBrightness");
            WriteBackEtsParameter();
        }

        public override void Dispose()
        {
            base.Dispose();
        }
        #endregion

        /// <summary>
        /// Decodes a count byte into a mode and counts, with motion in the low nibble and
        /// brightness in the high nibble. For example, 0x21 gives 1 motion and 2 brightness, so
        /// MotionAndBrightness.
        /// </summary>
        public override void SetCodedInstanceCount(byte theCode)
        {
            int motionCount = (theCode & 0x0f);
            int brightnessCount = (theCode & 0x0f0) >> 4;

            // Nothing is done for 0xff, for 0x00, or when both counts already match.
            if ((theCode == 0xff) ||
                ((motionCount == 0 && brightnessCount == 0) ||
                (motionCount == this.mNumberOfPresence && brightnessCount == this.mNumberOfBrightness)))
                return;

            // The fields are written directly. This skips the count setters' mode guards and their
            // separate rebuilds, so only one rebuild runs.
            if ((motionCount > 0) && (brightnessCount > 0))
            {
                this.mSensorsAvailable = MdInput.MdType.MotionAndBrightness;
                if (motionCount != this.mNumberOfPresence || brightnessCount != this.mNumberOfBrightness)
                {
                    this.mNumberOfPresence = motionCount;
                    this.mNumberOfBrightness = brightnessCount;
                    this.AdjustEtsInstances();
                }
            }
            // Check for motion only instances
            else if (brightnessCount == 0)
            {
                // For example, 0x03 gives MotionOnly with 3 presence instances.
                this.mSensorsAvailable = MdInput.MdType.MotionOnly;
                if (motionCount != this.mNumberOfPresence || brightnessCount != this.mNumberOfBrightness)
                {
                    this.mNumberOfPresence = motionCount;
                    this.mNumberOfBrightness = 0;
                    this.AdjustEtsInstances();
                }
            }
            // Check for Brightness only instances
            else if (motionCount == 0)
            {
                // For example, 0x30 gives BrightnessOnly with 3 brightness instances.
                this.mSensorsAvailable = MdInput.MdType.BrightnessOnly;
                if (motionCount != this.mNumberOfPresence || brightnessCount != this.mNumberOfBrightness)
                {
                    this.mNumberOfPresence = 0;
                    this.mNumberOfBrightness = brightnessCount;
                    this.AdjustEtsInstances();
                }
            }
            // Runs for every accepted code, including one that only changes the mode.
            NotifyPropertyChanged("SensorsAvailable");
            NotifyPropertyChanged("NumberOfPresence");
            NotifyPropertyChanged("NumberOfBrightness");
            WriteBackEtsParameter();
        }

        /// <summary>
        /// Accepts a diagnostic only when its type equals the current sensor mode. Any other type
        /// is ignored.
        /// </summary>
        public void SetDiag(ETSParameters.MotionInProp theProperty)
        {
            if (theProperty.Type == mSensorsAvailable)
            {
                // The first call creates the object and announces it. Later calls update it in
                // place, so MotionDiag keeps the same reference.
                if (mMotionDiag == null)
                {
                    mMotionDiag = new MotionDiag(theProperty);
                    NotifyPropertyChanged("MotionDiag");
                }
                else
                    mMotionDiag.UpdateProperty(theProperty);
            }
        }

        /// <summary>
        /// Applies outside parameter changes to the properties and always returns true.
        /// </summary>
        protected override bool EtsParameters_OnPropertyChanged(   object sender, 
                                                                ValueChangedEventArgs e)
        {
            // Notify of changes only when not writing them on our side
            if (mIgnoreParameterChanging == false)
            {
                // Reached only while WriteBackEtsParameter is not writing, so this class's own
                // writes are not applied a second time.
                ParameterInstanceRef theParam = e.Parameter;
                string paramName = Utils.ExtractParamName(theParam);

                // Consumption is applied even from an inactive parameter. The other parameters are
                // applied only when active.
                if (paramName.Equals(ETSParameters.NORM_PARAM_MD_CONSUMPTION))
                    Consumption = Convert.ToInt32(theParam.Value);
                else if (theParam.IsActive == true)
                {
                    if (paramName.Equals(ETSParameters.NORM_PARAM_MD_WBRIGHTNESS))
                        SensorsAvailable = (MdType)Convert.ToInt32(theParam.Value);
                    else if (paramName.StartsWith(ETSParameters.NORM_PARAM_MD_NUMPRESENCE))
                        NumberOfPresence = Convert.ToInt32(theParam.Value);
                    else if (paramName.StartsWith(ETSParameters.NORM_PARAM_MD_NUMBRIGHTNESS))
                        NumberOfBrightness = Convert.ToInt32(theParam.Value);
                    else if (paramName.Equals(ETSParameters.NORM_PARAM_DESCRIPTION))
                    {
                        Description = theParam.Value.ToString();
                    }
                    else if (paramName.Equals(ETSParameters.NORM_PARAM_MD_WITHCLC))
                    {
                        CLCMode = Convert.ToInt32(theParam.Value);
                        WithCLC = (CLCMode == 2 && mCLBCType == 1);
                    }
                    else if (paramName.Equals(ETSParameters.NORM_PARAM_MD_WITHCLBCT))
                    { 
                        mCLBCType = Convert.ToInt32(theParam.Value);
                        WithCLC = (CLCMode == 2 && mCLBCType == 1);
                    }

                    // Fires for every active parameter, whether or not one of the branches above
                    // handled it.
                    if (OnMyParameterChanged != null)
                            OnMyParameterChanged(this, theParam);
                }
            }
            return true;
        }

        /// <summary>
        /// Copies the mode, counts and CLC values into the ETS parameters. It writes nothing unless
        /// the WBRIGHTNESS parameter exists.
        /// </summary>
        private void WriteBackEtsParameter()
        {
            // Suppresses EtsParameters_OnPropertyChanged during the writes. The finally block
            // turns it back on even if a write throws.
            mIgnoreParameterChanging = true;
            try
            {
                ParameterInstanceRef theParam = ETSParameter[ETSParameters.NORM_PARAM_MD_WBRIGHTNESS];
                if (theParam != null)
                {
                    // Written as an int holding the mode's byte value.
                    theParam.Value = (int)((byte)SensorsAvailable);

                    // Each mode writes its counts to the "1" parameters and zero to the "0"
                    // parameter of the excluded type. NotSpecified writes no counts.
                    switch (SensorsAvailable)
                    {
                        case MdInput.MdType.MotionAndBrightness:
                            theParam = ETSParameter[ETSParameters.NORM_PARAM_MD_NUMPRESENCE1];
                            if (theParam != null)
                                theParam.Value = mNumberOfPresence;
                            theParam = ETSParameter[ETSParameters.NORM_PARAM_MD_NUMBRIGHTNESS1];
                            if (theParam != null)
                                theParam.Value = mNumberOfBrightness;
                            break;

                        case MdInput.MdType.MotionOnly:
                            theParam = ETSParameter[ETSParameters.NORM_PARAM_MD_NUMBRIGHTNESS0];
                            if (theParam != null)
                                theParam.Value = 0;
                            theParam = ETSParameter[ETSParameters.NORM_PARAM_MD_NUMPRESENCE1];
                            if (theParam != null)
                                theParam.Value = mNumberOfPresence;
                            break;

                        case MdInput.MdType.BrightnessOnly:
                            theParam = ETSParameter[ETSParameters.NORM_PARAM_MD_NUMPRESENCE0];
                            if (theParam != null)
                                theParam.Value = 0;
                            theParam = ETSParameter[ETSParameters.NORM_PARAM_MD_NUMBRIGHTNESS1];
                            if (theParam != null)
                                theParam.Value = mNumberOfBrightness;
                            break;
                    }

                    theParam = ETSParameter[ETSParameters.NORM_PARAM_MD_WITHCLC];
                    if (theParam != null)
                        theParam.Value = mCLCMode;
                    theParam = ETSParameter[ETSParameters.NORM_PARAM_MD_WITHCLBCT];
                    if (theParam != null)
                        theParam.Value = mCLBCType;
                }
            }
            catch
            { }
            finally
            {
                // Errors are swallowed above, so this reset is what keeps the change handler from
                // staying disabled.
                mIgnoreParameterChanging = false;
            }
        }

        /// <summary>
        /// Called for each item AdjustEtsInstances puts into mItems.
        /// </summary>
        internal override void SyncInstance(IEtsInput theInstance)
        {
            if(theInstance is EtsInstance)
            {
                // OR-ing means one assigned brightness instance is enough to raise CanCalibrate.
                // Nothing here lowers it again.
                if(theInstance.IsCompatibleWith(DevInputInstance.InstanceEnumType.BrightnessSensor))
                    CanCalibrate |= (theInstance.CommissionFlag == ControllerItem.CommissioningFlag.Assigned);
            }
        }
        #endregion
    }
}
