/*
 * Holds the motion-detector diagnostic view model and the per-project registry of add-in contexts.
 * MotionDiag copies an ETSParameters.MotionInProp into bindable properties through UpdateProperty,
 * raising change notifications only for values that differ and exposing single flag bits as
 * booleans. DcaContext keeps one ContextItem per project name in a static dictionary: Add returns
 * the registered item or creates one, and ContextItem.Remove takes it out again. ContextItem
 * forwards the project, the configurations and the host notification of the ETS initialization
 * context. It also holds the single main view and reads the project notes from add-in data.
 */
using Dalie64.DcaApp.Converters;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using Dalie64.Localization;
using System.Xml;
using Knx.Ets.Sdk.Project;

namespace Dalie64.DcaApp
{

    /// <summary>
    /// All properties have private setters, so UpdateProperty is the only way to change them.
    /// Persistence through IPersistent is not supported; both of its members throw.
    /// </summary>
    public class MotionDiag: ViewModelBase, IPersistent
    {
        /// <summary>
        /// Uses only bits 6 and 7, so 0xC0 reports both errors.
        /// </summary>
        [TypeConverter(typeof(EnumDescriptionTypeConverter))]
        [Flags]
        public enum MdError : byte
        {
            [Description("No Error")] NoError = 0,
            [Description("Brightness Error")] BrightnessError = (1 << 6),
            [Description("Motion Error")] MotionError = (1 << 7)
        }
        /// <summary>
        /// These flags sit in the upper nibble and can combine; for example, 0x30 means semi
        /// automatic plus manual override.
        /// </summary>
        [TypeConverter(typeof(EnumDescriptionTypeConverter))]
        [Flags]
        public enum MotionDisableFlags : byte
        {
            [Description("Not Disabled")] NotDisabled = 0,
            [Description("Semi Automatic")] SemiAutomatic = 0x10,
            [Description("Manual Override")] ByManualOverride = 0x20,
            [Description("Disabled by Object")] ByObject = 0x40,
            [Description("Light Sufficient")] ByLightOk = 0x80

        }
        [TypeConverter(typeof(EnumDescriptionTypeConverter))]
        [Flags]
        public enum MotionVal : byte
        {
            [Description("Movement Status")] MoveStatus = 0x1,
            [Description("Light On/Off")] LightOn = 0x2,
            [Description("Constant Control")] ConstantCtrl = 0x4
        }

        MdError mError;
        MotionVal mMotionVal;
        UInt16 mLightVal;
        MotionDisableFlags mDisableFlags;
        byte mMovementFlags;
        byte mBrightnessFlags;

        byte mConstValue;
        UInt16 mSetpointValue;

        public UInt16 SetpointValue
        {
            get => mSetpointValue;
            private set
            {
                if (value != mSetpointValue)
                {
                    mSetpointValue = value;
                    NotifyPropertyChanged(nameof(SetpointValue));
                }
            }
        }


        public byte BrightnessFlags
        {
            get => mBrightnessFlags;
            private set
            {

                if (value != mBrightnessFlags)
                {
                    mBrightnessFlags = value;
                    NotifyPropertyChanged(nameof(BrightnessFlags));
                }
            }
        }

        /// <summary>
        /// Besides its own name, a change also notifies the four derived Is... properties built on
        /// these bits, so bindings to them refresh.
        /// </summary>
        public MotionDisableFlags DisableFlags
        {
            get => mDisableFlags;
            private set
            {
                if (value != mDisableFlags)
                {
                    mDisableFlags = value;
                    NotifyPropertyChanged(nameof(DisableFlags));
                    NotifyPropertyChanged(nameof(IsSemiAutomatic));
                    NotifyPropertyChanged(nameof(IsManualOverride));
                    NotifyPropertyChanged(nameof(IsDisableByObject));
                    NotifyPropertyChanged(nameof(IsLightSufficient));
                }
            }
        }

        public MdError ErrorFlags
        {
            get => mError;
            private set
            {
                if (value != mError)
                {
                    mError = value;
                    NotifyPropertyChanged(nameof(ErrorFlags));
                }
            }
        }

        public UInt16 LightValue
        {
            get => mLightVal;
            private set
            {
                if (value != mLightVal)
                {
                    mLightVal = value;
                    NotifyPropertyChanged(nameof(LightValue));
                }
            }
        }

        /// <summary>
        /// A change also notifies the three booleans derived from these bits.
        /// </summary>
        public MotionVal MotionValue
        {
            get => mMotionVal;
            private set
            {
                if (value != mMotionVal)
                {
                    mMotionVal = value;
                    NotifyPropertyChanged(nameof(MotionValue));
                    NotifyPropertyChanged(nameof(IsMovementOn));
                    NotifyPropertyChanged(nameof(IsLightOn));
                    NotifyPropertyChanged(nameof(IsConstControlActive));

                }
            }
        }

        /// <summary>
        /// The getter masks off bit 7, which IsExtTrigger reports instead, while the setter
        /// compares and stores the raw byte. For example, a stored 0x85 reads as 0x05, with
        /// IsExtTrigger true.
        /// </summary>
        public byte MovementFlags
        {
            get => (byte)(mMovementFlags & 0x7F);
            private set
            {
                if (value != mMovementFlags)
                {
                    mMovementFlags = value;
                    NotifyPropertyChanged(nameof(MovementFlags));
                    NotifyPropertyChanged(nameof(IsExtTrigger));
                }
            }
        }

        public bool IsMovementOn => (mMotionVal & MotionVal.MoveStatus) == MotionVal.MoveStatus;
        public bool IsLightOn => (mMotionVal & MotionVal.LightOn) == MotionVal.LightOn;
        public bool IsConstControlActive => (mMotionVal & MotionVal.ConstantCtrl) == MotionVal.ConstantCtrl;
        public bool IsSemiAutomatic => (DisableFlags & MotionDisableFlags.SemiAutomatic) == MotionDisableFlags.SemiAutomatic;
        public bool IsManualOverride => (DisableFlags & MotionDisableFlags.ByManualOverride) == MotionDisableFlags.ByManualOverride;
        public bool IsDisableByObject => (DisableFlags & MotionDisableFlags.ByObject) == MotionDisableFlags.ByObject;
        public bool IsLightSufficient => (DisableFlags & MotionDisableFlags.ByLightOk) == MotionDisableFlags.ByLightOk;
        public bool IsExtTrigger => (mMovementFlags & 0x80) != 0;

        public byte ConstantValue
        {
            get => mConstValue;
            private set
            {
                if (mConstValue != value)
                {
                    mConstValue = value;
                    NotifyPropertyChanged(nameof(ConstantValue));
                }
            }
        }


        /// <summary>
        /// The fields start at their defaults, so only values that differ from zero raise
        /// notifications here.
        /// </summary>
        public MotionDiag(ETSParameters.MotionInProp theProperty)
        {
            UpdateProperty(theProperty);
        }

        public void UpdateProperty(ETSParameters.MotionInProp theProperty)
        {
            ErrorFlags = theProperty.Error;
            MotionValue = theProperty.MotionValue;
            LightValue = theProperty.LightValue;
            DisableFlags = theProperty.Status;
            BrightnessFlags = theProperty.BrightnessFlags;
            MovementFlags = theProperty.MovementFlags;
            SetpointValue = theProperty.ArtificialLight;
            // Scales 0 to 255 to a rounded percentage. For example, 128 gives 128 * 100 / 255 =
            // 50.2, stored as 50, and 255 gives 100.
            ConstantValue = (byte)Math.Round(theProperty.ConstantValue * 100f / 255f);
        }

        public XmlElement ToXml(DeviceWrapper theDevice, XmlDocument theDocument) => throw new NotSupportedException();
        public void InitWithXml(DeviceWrapper theDevice, XmlElement theElement) => throw new NotSupportedException();
    }

    public static class DcaContext
    {
        /// <summary>
        /// Keyed by project name for the whole process, holding one item per name.
        /// </summary>
        private static Dictionary<string, ContextItem> mDcaContextList = new Dictionary<string, ContextItem>();

        /// <summary>
        /// Returns the item already registered under the project name, and creates and registers
        /// one only on the first call. Later contexts for the same name are not stored. Returns
        /// null when the context or its project is null.
        /// </summary>
        public static ContextItem Add(Knx.Ets.Sdk.AddIns.AddInViews.IInitializationContext theInitContext)
        {
            ContextItem context = null;
            if (theInitContext != null && theInitContext.Project != null && !mDcaContextList.TryGetValue(theInitContext.Project.Name, out context))
            {
                context = new ContextItem(theInitContext);
                mDcaContextList.Add(theInitContext.Project.Name, context);
            }
            return context;
        }
        /// <summary>
        /// Null or empty names are ignored, and removing a name that is not registered does
        /// nothing.
        /// </summary>
        public static void Remove(string theProject)
        {
            if(!string.IsNullOrEmpty(theProject))
            {
                mDcaContextList.Remove(theProject);
            }
        }

    }

     /// <summary>
     /// Members read through the stored initialization context with null propagation, so a null
     /// context yields null for each of them.
     /// </summary>
     public sealed class ContextItem
    {
        public ContextItem(Knx.Ets.Sdk.AddIns.AddInViews.IInitializationContext theInitContext)
        {
            mInitContext = theInitContext;
        }

        Knx.Ets.Sdk.AddIns.AddInViews.IInitializationContext mInitContext;

        public Knx.Ets.Sdk.Project.Project Project => mInitContext?.Project;
        public XmlDocument Configuration => mInitContext?.Configuration;
        public XmlDocument UserConfiguration => mInitContext?.UserConfiguration;
        public Knx.Ets.Sdk.AddIns.AddInViews.IHostNotification HostNotification => mInitContext?.HostNotification;

        MainDialog mView;
        /// <summary>
        /// A non-null view can be set only while no view is held. Setting A, then null, then B
        /// works, but setting A and then B throws. Setting null always succeeds.
        /// </summary>
        public MainDialog View
        {
            get => mView;
            set
            {
                if (value == null || mView == null) 
                    mView = value;
                else
                    throw new Exception("DcaContext invalid view state.");
            }
        }
        /// <summary>
        /// Key of the project's add-in data entry that holds the notes.
        /// </summary>
        public static string ProjectNotesId => "ProjectNotes";
        /// <summary>
        /// Decodes the entry as UTF-8. Returns an empty string when there is no project or entry,
        /// or when reading it throws, because the catch swallows any exception. The setter discards
        /// the value.
        /// </summary>
        public string ProjectNotes
        {
            get
            {
                byte[] data = null;
                try
                {
                    if (Project?.AddinData[ProjectNotesId] != null)
                    {
                        data = Project.AddinData[ProjectNotesId].Data;
                    }
                }
                catch { }
                if (data == null)
                {
                    return string.Empty;
                }
                return Encoding.UTF8.GetString(Project.AddinData[ProjectNotesId].Data); 
            }
            set { }

        }

        public void ShowAppHelp()
        {
            // Does nothing when there is no host notification.
            HostNotification?.ShowAppHelp();
        }
        public void Remove()
        {
            // Unregisters by project name. A null project gives a null name, which
            // DcaContext.Remove ignores.
            if(mInitContext != null)
            {
                DcaContext.Remove(mInitContext.Project?.Name);
            }
        }
    }

}
