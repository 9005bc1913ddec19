using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Xml;

using Dalie64.Diagnostics;
using Dalie64.Localization;
using Knx.Ets.Sdk;
using Knx.Ets.Sdk.Project;

namespace Dalie64.DcaApp
{
    // This class provides generic DCA application architecture handling
    // All interfaces for managing the complex structure of parameters and group
    // objects are included in this class and within additional member classes
    // like ChannelManager and DeviceParams.
    public class ChannelManager : CommonViewModel
    {
        #region Static members
        /// <summary>
        /// These are the item limits of the device per channel. MAX_EFFECT_STEPS depends on the
        /// firmware.
        /// </summary>
        public static readonly ushort MAX_EFFECTS = 16;
        public static readonly ushort MAX_SCENES = 16;
        public static readonly ushort MAX_TEMPLATES = 16;
        public static readonly ushort MAX_TPL_COMMANDS = 300;
        public static readonly ushort MAX_EFFECT_STEPS = 500; //Might be changed with FW update!
        public static readonly ushort MAX_MD_ITEMS = 8;
        public static readonly ushort MAX_PB_ITEMS = 8;
        public static readonly ushort MAX_GI_ITEMS = 8;

        public static readonly ushort DEFAULT_KNX_PORT = 3671;

        /// <summary>
        /// These are the element and attribute names of the persisted channel XML. Changing them
        /// makes existing project snapshots unreadable.
        /// </summary>
        public static readonly string XML_ROOTNAME = "device";
        public static readonly string XML_NODE_GROUPS = "groups";
        public static readonly string XML_NODE_DEVECGS = "devecgs";
        public static readonly string XML_NODE_ECGS = "ecgs";
        public static readonly string XML_NODE_EFFECTS = "effects";
        public static readonly string XML_NODE_SCENES = "scenes";
        public static readonly string XML_NODE_TEMPLATES = "templates";
        public static readonly string XML_ATTR_CANRESTORE = "CanRestore";

        public enum EtsModuleType
        {
            /// <summary>
            /// The member names must match the ETS module definition names exactly, because
            /// GetModuleTypeOf parses them by name.
            /// </summary>
            ModuleGRP = 0,
            ModuleECG = 1,
            ModuleMD = 2,
            ModulePB = 3,
            ModuleGI = 4,
            ModuleGKNX = 5
        }
        #endregion

        #region Members
        private readonly Device mEtsDevice;

        private int mActiveChannelIdx;
        private readonly ushort mPort;
        private Firmware mFirmware;

        private readonly ContextItem mContextItem;
        private bool mInitFailed;
        private bool mIsBusy;
        private bool mCanRestore;
        private bool mIsConnectionAvailable;
        private bool mUseIpTransfer;

        // reference instances for device/dca device parameters 
        private ParameterInstanceRef mNumberOfEcgParamRef;
        private ParameterInstanceRef mNumberOfMdParamRef;
        private ParameterInstanceRef mDeviceNameParamRef;

        // reference instances for DCA device configuration parameters
        private bool mEnablePushButtons;
        private ParameterInstanceRef mEnablePushButtonsParamRef;
        private ParameterInstanceRef mDisableGenericInputsParamRef;

        // Debug trace
        private Trace mTrace;
        private bool mIsDisposed;
        #endregion

        /// <summary>
        /// ChannelManager constructor initializing all members.
        /// </summary>
        /// <param name="theDevice">Base device reference.</param>
        /// <param name="theContext">Base context reference.</param>
        public ChannelManager(Device theDevice, ContextItem theContext)
        {
            InitialisationDone = false;
            mInitFailed = false;
            mIsBusy = true;
            mIsConnectionAvailable = false;
            mUseIpTransfer = false;

            mEtsDevice = theDevice;
            mContextItem = theContext;

            // The device name comes first, then the product description, then "N/A" when there is
            // no device. The parameter loop below still reads mEtsDevice, so a null device cannot
            // get past it.
            DisplayName = mEtsDevice != null ?
                (String.IsNullOrEmpty(mEtsDevice.Name) ? mEtsDevice.Product.VisibleDescription : mEtsDevice.Name) : XmlLangDictionary.Get("TEXT_NA", "N/A");
            mPort = ChannelManager.DEFAULT_KNX_PORT;

            mCanRestore = false;

            // Channel 0 always exists, so ActiveChannel is valid right after construction.
            DaliChannels = new List<DeviceWrapper>() { new DeviceWrapper(this, 0) };
            mActiveChannelIdx = 0;

            // Application/Device specific parameter initialization
            NumOfEcgs = 0;
            NumOfMotionDetectors = 0;
            EnablePushButtons = true;
            DisableGenericInputs = false;
            // Device parameters are picked out by name prefix and suffix. The matching reference
            // is kept and watched so that later edits in the project tool update the cached counts
            // and flags.
            foreach (var paramRef in mEtsDevice.ParameterInstanceRefs)
            {
                var theName = paramRef.ParameterRef.Name;

                Trace.WriteLine("Checking DEV parameter: " + theName + "=" + paramRef.Value?.ToString());
                if (theName.StartsWith(ETSParameters.ETS_DCD_PREFIX))
                {
                    if (theName.EndsWith(ETSParameters.ETS_PARAM_NUMDALI))
                    {
                        // add additional DALI supply channels (channel 0 is already created)
                        var numOfChannels = Convert.ToUInt16(paramRef.Value);
                        for (var i = 1; i < numOfChannels; i++)
                        {
                            DaliChannels.Add(new DeviceWrapper(this, i));
                        }
                    }
                    else if (theName.EndsWith(ETSParameters.ETS_PARAM_NUMECGS))
                    {
                        NumOfEcgs = Convert.ToUInt16(paramRef.Value);
                        mNumberOfEcgParamRef = paramRef;
                        mNumberOfEcgParamRef.PropertyChanged += DeviceParamRef_PropertyChanged;
                    }
                    else if (theName.EndsWith(ETSParameters.ETS_PARAM_NUMMDS))
                    {
                        NumOfMotionDetectors = Convert.ToUInt16(paramRef.Value);
                        mNumberOfMdParamRef = paramRef;
                        mNumberOfMdParamRef.PropertyChanged += DeviceParamRef_PropertyChanged;
                    }
                    else if (theName.EndsWith(ETSParameters.ETS_PARAM_DEVNAME))
                    {
                        DeviceName = paramRef.Value as string;
                        mDeviceNameParamRef = paramRef;
                        mDeviceNameParamRef.PropertyChanged += DeviceParamRef_PropertyChanged;
                    }
                    else if (theName.EndsWith(ETSParameters.ETS_PARAM_ENABLEPUSHBTN))
                    {
                        // A stored value of 1 counts as enabled and any other value as disabled;
                        // DisableGenericInputs is read the same way.
                        EnablePushButtons = Convert.ToByte(paramRef.Value) == 1;
                        mEnablePushButtonsParamRef = paramRef;
                        mEnablePushButtonsParamRef.PropertyChanged += DeviceParamRef_PropertyChanged;
                    }
                    else if (theName.EndsWith(ETSParameters.ETS_PARAM_DISABLEGENIN))
                    {
                        DisableGenericInputs = Convert.ToByte(paramRef.Value) == 1;
                        mDisableGenericInputsParamRef = paramRef;
                        mDisableGenericInputsParamRef.PropertyChanged += DeviceParamRef_PropertyChanged;
                    }
                }
                else if (theName.StartsWith(ETSParameters.ETS_PROP_PREFIX))
                {
                    // The template number is the text after the last dot and must be from 1 to
                    // MAX_TEMPLATES. For example, a suffix of ".16" is accepted, while ".0" or
                    // ".17" is skipped.
                    var theDotPos = theName.LastIndexOf('.');
                    ushort theIdx;
                    if (theDotPos > 0 && ushort.TryParse(theName.Substring(theDotPos + 1).TrimEnd(), out theIdx) && theIdx <= MAX_TEMPLATES  && theIdx > 0)
                    {
                        // Templates are linked to channel 0 only, whatever the channel count.
                        ushort theChannelIndex = 0; // until now templates are available on channel 0 only

                        var theNormName = theName.Substring(ETSParameters.ETS_PROP_PREFIX.Length);
                        if (theNormName.StartsWith("TEMPLATE_MODE"))
                        {
                            DaliChannels[theChannelIndex].AddTemplateParameter(theIdx, paramRef);
                        }
                    }
                }
                else if (theName.StartsWith(ETSParameters.ETS_DPB_PREFIX))
                {
                    // Format: DPB{PB_INDEX: 1,2,3,...}-PB{PB_INDEX}_PARAMETER
                    // remark: hyphen char is used for property separation instead of . (point)

                    var theIdxPos = theName.IndexOf('-');
                    ushort theIdx;
                    // The push button number lies between the prefix and the first hyphen and must
                    // be from 1 to MAX_BTN_COUNT. A name with no digits before the hyphen is
                    // skipped.
                    if (theIdxPos > ETSParameters.ETS_DPB_PREFIX.Length && 
                        ushort.TryParse(theName.Substring(ETSParameters.ETS_DPB_PREFIX.Length, theIdxPos- ETSParameters.ETS_DPB_PREFIX.Length), out theIdx) && 
                        theIdx <= BtnInput.MAX_BTN_COUNT && theIdx > 0)
                    {
                        // Push button parameters are linked to channel 0 only.
                        ushort theChannelIndex = 0; // until now push buttons are available on channel 0 only

                        if (theName.EndsWith(ETSParameters.ETS_PARAM_PB_NUMBUTTONS))
                        {
                            DaliChannels[theChannelIndex].AddPbParameter(theIdx, ETSParameters.NORM_PARAM_PB_NUMBUTTONS, paramRef);
                        }
                        else if (theName.EndsWith(ETSParameters.ETS_PARAM_PB_NUMINST))
                        {
                            DaliChannels[theChannelIndex].AddPbParameter(theIdx, ETSParameters.NORM_PARAM_PB_NUMINST, paramRef);
                        }
                        else if (theName.EndsWith(ETSParameters.ETS_PARAM_DESCRIPTION))
                        {
                            DaliChannels[theChannelIndex].AddPbParameter(theIdx, ETSParameters.NORM_PARAM_DESCRIPTION, paramRef);
                        }
                    }
                }
            }
        }

        private void DeviceParamRef_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Each watched reference updates only its own cached property. A sender that matches
            // none of them is ignored.
            if (sender == mDeviceNameParamRef)
            {
                DeviceName = mDeviceNameParamRef.Value as string;
            }
            else if (sender == mNumberOfEcgParamRef)
            {
                NumOfEcgs = Convert.ToUInt16(mNumberOfEcgParamRef.Value);
                // Link assignment is done one module instances property is changed
            }
            else if (sender == mNumberOfMdParamRef)
            {
                NumOfMotionDetectors = Convert.ToUInt16(mNumberOfMdParamRef.Value);
                // Link assignment is done one module instances property is changed
            }
            else if (sender == mEnablePushButtonsParamRef)
            {
                EnablePushButtons = Convert.ToByte(mEnablePushButtonsParamRef.Value) == 1;
            }
            else if (sender == mDisableGenericInputsParamRef)
            { 
                DisableGenericInputs = Convert.ToByte(mDisableGenericInputsParamRef.Value) == 1;
            }
        }

        /// <summary>
        /// Method being called if a module instance hasbeen added or removed from the XML registation.
        /// </summary>
        /// <param name="sender">Event caller (here should be the ModuleInstance collection of the device).</param>
        /// <param name="e">Argument specifying the action: Add or Remove.</param>
        private void ModuleInstances_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Module add and remove events are handled only while a channel is active, and only
            // for this device's own module collection.
            if (ActiveChannel != null)
            {
                if (sender.Equals(mEtsDevice.ModuleInstances))
                {
                    var theMods = mEtsDevice.ModuleInstances;
                    if (e.Action == NotifyCollectionChangedAction.Add)
                    {
                        foreach (ModuleInstance mod in e.NewItems)
                        {
                            var theType = GetModuleTypeOf(mod);
                            var index = GetModuleIndex(mod, theType);
                            // As in LinkModuleParameter, a module without a usable index is skipped.
                            if (index == 0)
                            {
                                continue;
                            }
                            ParseModuleParameters(mod, index, theType);
                        }
                    }
                    else if (e.Action == NotifyCollectionChangedAction.Remove)
                    {
                        foreach (ModuleInstance mod in e.OldItems)
                        {
                            var theType = GetModuleTypeOf(mod);
                            var index = GetModuleIndex(mod, theType);
                            UnlinkModuleParameters(mod, index, theType);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the module type enumeration item of the specified module instance.
        /// </summary>
        /// <param name="theModuleInstance">Search key module instance.</param>
        /// <returns></returns>
        private EtsModuleType GetModuleTypeOf(ModuleInstance theModuleInstance)
        {
            // The module definition name must equal one of the EtsModuleType names exactly; any
            // other name makes Enum.Parse throw. LinkModuleParameter catches that exception, but
            // this handler does not.
            return (EtsModuleType)Enum.Parse(typeof(EtsModuleType), theModuleInstance.ModuleDef.Name);
        }

        /// <summary>
        /// Searches the index of the specified module instance and returns it.
        /// </summary>
        /// <param name="theModuleInstance">Search key module instance.</param>
        /// <param name="theType">Module type of module instance (given by input arguments)</param>
        /// <returns></returns>
        private ushort GetModuleIndex(ModuleInstance theModuleInstance, EtsModuleType theType)
        {
            // Only module types up to ModuleGI are indexed. ModuleGKNX and any other value return
            // 0, and index 0 means the module is skipped.
            if ((theType >= 0) && (theType <= EtsModuleType.ModuleGI))
            {
                if (theModuleInstance.ModuleArguments != null && theModuleInstance.ModuleArguments.Count > 0)
                {
                    ModuleArgument lastArg = null;

                    // Push buttons with module arguments are not indexed here
                    if(theType == EtsModuleType.ModulePB)
                    {
                        return 0;
                    }
                    
                    // Index is always the last argument!
                    lastArg = theModuleInstance.ModuleArguments[theModuleInstance.ModuleArguments.Count - 1];
                    if (lastArg != null && lastArg.Value != null)
                    {
                        // The last argument holds the 1-based instance number. For example, with
                        // the arguments (x, 3) the module is the third of its type.
                        return Convert.ToUInt16(lastArg.Value);
                    }
                }
                else
                {
                    // Fixed-module-types don't have ANY references for module indices,
                    //    so simply return 1 (where the 1st module of a given type has to be 1, 2nd 2, ...)
                    return 1;
                }
            }

            // 0 is never a valid 1-based index. Callers use it to skip the module.
            return 0; // wrong module type or no parameters
        }

        /// <summary>
        /// Handles module parameter names and links them to the appropriate member of the DCA (device/group/ECG/ inputs).
        /// </summary>
        /// <param name="theModule"></param>
        /// <param name="theIndex"></param>
        /// <param name="theType"></param>
        private void ParseModuleParameters(ModuleInstance theModule, ushort theIndex, EtsModuleType theType)
        {
            string theName;
            // All modules link to channel 0. LinkXxxParameter copies paired parameters to channel
            // 1.
            ushort theChannelIndex = 0; // until now channel 0 is fixed

            if (theType == EtsModuleType.ModuleECG)
            {
                foreach (var paramRef in theModule.ParameterInstanceRefs)
                {
                    theName = paramRef.ParameterRef.Name;
                    Trace.WriteLine("Checking ECG parameter: " + theName + "=" + paramRef.Value?.ToString());
                    if (theName.StartsWith(ETSParameters.ETS_DCE_PREFIX))
                    {
                        LinkEcgParameter(theChannelIndex, theIndex, paramRef, theName);
                    }
                }

                // The index is 1-based, so ECG 1 is stored at position 0. An index beyond the
                // array throws, and LinkModuleParameter catches that and logs it.
                DaliChannels[theChannelIndex].ECGs[theIndex - 1].InitProperties();
            }
            else if (theType == EtsModuleType.ModuleGRP)
            {
                foreach (var paramRef in theModule.ParameterInstanceRefs)
                {
                    theName = paramRef.ParameterRef.Name;
                    Trace.WriteLine("Checking GRP parameter: " + theName + "=" + paramRef.Value?.ToString());
                    if (theName.StartsWith(ETSParameters.ETS_DCA_PREFIX))
                    {
                        LinkGroupParameter(theChannelIndex, theIndex, paramRef, theName);
                    }
                }

                DaliChannels[theChannelIndex].Groups[theIndex - 1].InitProperties();
            }
            else if (theType == EtsModuleType.ModuleMD)
            {
                foreach (var paramRef in theModule.ParameterInstanceRefs)
                {
                    theName = paramRef.ParameterRef.Name;
                    Trace.WriteLine("Checking MD parameter: " + theName + "=" + paramRef.Value?.ToString());
                    if (theName.StartsWith(ETSParameters.ETS_DCM_PREFIX))
                    {
                        LinkMotionDetectorParameter(theChannelIndex, theIndex, paramRef, theName);
                    }
                }

                DaliChannels[theChannelIndex].MDs[theIndex - 1].InitProperties();
            }
            else if (theType == EtsModuleType.ModuleGI)
            {
                foreach (var paramRef in theModule.ParameterInstanceRefs)
                {
                    theName = paramRef.ParameterRef.Name;
                    Trace.WriteLine("Checking GI parameter: " + theName + "=" + paramRef.Value?.ToString());
                    if (theName.StartsWith(ETSParameters.ETS_DCG_PREFIX))
                    {
                        LinkGenericInputParameter(theChannelIndex, theIndex, paramRef, theName);
                    }
                }

                DaliChannels[theChannelIndex].GIs[theIndex - 1].InitProperties();
            }
        }

        private void UnlinkModuleParameters(ModuleInstance theModule, ushort theIndex, EtsModuleType theType)
        {
            // An index of 0 means no module was identified, so nothing is reset.
            if (theIndex > 0)
            {
                if (theType == EtsModuleType.ModuleECG)
                {
                    // The ECG array has a fixed length and is only reset, never grown. The other
                    // input lists below are grown up to the removed index.
                    if (ActiveChannel.ECGs.Length >= theIndex && ActiveChannel.ECGs[theIndex - 1] != null)
                    {
                        // The slot's gear is released and the removed module's parameters dropped,
                        // so that a module added again links its own parameters.
                        ActiveChannel.UnassignEcg(ActiveChannel.ECGs[theIndex - 1], true);
                        ActiveChannel.ECGs[theIndex - 1].ETSParameter.Clear();
                        ActiveChannel.ECGs[theIndex - 1].Init();
                    }
                }
                else if (theType == EtsModuleType.ModuleMD)
                {
                    if (ActiveChannel.MDs.Count < theIndex)
                    {
                        // Missing detectors are added up to the removed index, but only while that
                        // index stays within MAX_MD_COUNT. A larger index adds nothing.
                        while (ActiveChannel.MDs.Count < theIndex && theIndex <= MdInput.MAX_MD_COUNT)
                        {
                            ActiveChannel.MDs.Add(new MdInput(ActiveChannel, ActiveChannel.MDs.Count + 1)); // +1, because the DeviceMD class uses a 1 based index!
                        }
                    }
                    else
                    {
                        // update MD input properties to default
                        ActiveChannel.MDs[theIndex - 1].ETSParameter.Clear();
                        ActiveChannel.MDs[theIndex - 1].Init();
                    }
                }
                else if (theType == EtsModuleType.ModulePB)
                {
                    // push buttons are currently handled as if they have been defined by parameters (see ChannelManager init)

                    if (ActiveChannel.PBs.Count < theIndex)
                    {
                        while (ActiveChannel.PBs.Count < theIndex && theIndex <= BtnInput.MAX_BTN_COUNT)
                        {
                            ActiveChannel.PBs.Add(new BtnInput(ActiveChannel, ActiveChannel.PBs.Count + 1)); // +1, because the DevicePB class uses a 1 based index!
                        }
                    }
                    else
                    {
                        // update push button properties to default
                        ActiveChannel.PBs[theIndex - 1].ETSParameter.Clear();
                        ActiveChannel.PBs[theIndex - 1].Init();
                    }
                }
                else if (theType == EtsModuleType.ModuleGI)
                {
                    if (ActiveChannel.GIs.Count < theIndex)
                    {
                        while (ActiveChannel.GIs.Count < theIndex && theIndex <= GenInput.MAX_GI_COUNT)
                        {
                            ActiveChannel.GIs.Add(new GenInput(ActiveChannel, ActiveChannel.GIs.Count + 1)); // +1, because the DeviceMD class uses a 1 based index!
                        }
                    }
                    else
                    {
                        // update generic input properties to default
                        ActiveChannel.GIs[theIndex - 1].ETSParameter.Clear();
                        ActiveChannel.GIs[theIndex - 1].Init();
                    }
                }
                // else (currently) "ModuleGRP" is not relevant for displaying group names
            }
        }

        /// <summary>
        /// Handles module parameter names and links them to the appropriate member of the DCA (device/group/ECG/ inputs).
        /// </summary>
        private void LinkModuleParameter()
        {
            ushort theIndex = 0;

            foreach (ModuleInstance mod in mEtsDevice.ModuleInstances)
            {
                try
                {
                    var theType = GetModuleTypeOf(mod);
                    theIndex = GetModuleIndex(mod, theType);
                    // Modules without a usable index are skipped rather than parsed at position
                    // -1.
                    if(theIndex == 0)
                    {
                        continue;
                    }
                    ParseModuleParameters(mod, theIndex, theType);
                }
                catch
                {
                    Trace.WriteLine("ERROR retrieving module parameter: " + mod.ModuleDef.Name);
                }
            }

            // The push button list is always filled up to MAX_BTN_COUNT, because buttons do not
            // come from modules.
            while (ActiveChannel.PBs.Count < BtnInput.MAX_BTN_COUNT)
            {
                ActiveChannel.PBs.Add(new BtnInput(ActiveChannel, ActiveChannel.PBs.Count));
            }

            foreach (var btn in ActiveChannel.PBs)
            {
                btn.InitProperties();
            }

            // register to all module instances in order to get informed if 
            // a param (module) instance has been added or removed
            mEtsDevice.ModuleInstances.CollectionChanged -= ModuleInstances_CollectionChanged;
            mEtsDevice.ModuleInstances.CollectionChanged += ModuleInstances_CollectionChanged;

            // loading module parameters is the last task of initialization so release the busy flag at this position
            mIsBusy = false;
        }
        #region Properties

        public Device BaseDevice
        {
            get { return mEtsDevice; }
        }

        public List<DeviceWrapper> DaliChannels { get; private set; }

        public DeviceWrapper ActiveChannel
        {
            get
            {
                return DaliChannels[mActiveChannelIdx];
            }
        }

        /// <summary>
        /// Index of the active DALI supply channel (DEFAULT = 0 usually if only one channel is available).
        /// </summary>
        public int ActiveChannelIdx
        {
            get { return mActiveChannelIdx; }
            set
            {
                // Values out of range or unchanged are ignored silently. Only ActiveChannel is
                // notified, because the UI binds to the channel object.
                if ((value != mActiveChannelIdx) && (value >= 0) && (value < DaliChannels.Count))
                {
                    mActiveChannelIdx = value;
                    NotifyPropertyChanged("ActiveChannel");
                }
            }
        }

        public ContextItem Context
        {
            get { return mContextItem; }
        }

        public bool IsConnectionAvailable
        {
            get
            {
                // keep connection availability if was valid once but is temporarily not available
                if (mIsConnectionAvailable == false) // retry evaluation if not available
                {
                    mIsConnectionAvailable = mEtsDevice.HasIndividualAddress && mContextItem.Project.Root.IsConnectionAvailable(mEtsDevice);
                }

                return mIsConnectionAvailable;
            }
        }


        public string DeviceName { get; private set; }


        public ushort Port
        {
            get { return mPort; }
        }

        public ushort NumOfMotionDetectors { get; internal set; }

        public ushort NumOfEcgs { get; internal set; }

        public bool CanRestore
        {
            get { return mCanRestore; }
            private set
            {
                if (value != mCanRestore)
                {
                    mCanRestore = value;
                    NotifyPropertyChanged("CanRestore");
                }
            }
        }

        public bool InitialisationDone { get; private set; }


        public bool IsBusy
        {
            get { return mIsBusy; }
            private set
            {
                if (value != mIsBusy)
                {
                    mIsBusy = value;
                    NotifyPropertyChanged("IsBusy");
                }
            }
        }

        public bool IsMultiChannel
        {
            get
            {
                return DaliChannels.Count > 1;
            }
        }

        /// <summary>
        /// Indicates if the firmware of the DALI module is too old to support templates.
        /// This state is used to disable control dialogues in the non-supported case.
        /// </summary>
        public bool HasNoTemplates
        {
            get
            {
                // This returns true only for a firmware that has been read and lacks templates. An
                // unread firmware does not disable the template dialogs.
                return mFirmware.IsValid && !mFirmware.HasTemplates;
            }
        }

        public bool UseIpTransfer
        {
            get { return mUseIpTransfer; }
            set
            {
                if(value != mUseIpTransfer)
                {
                    mUseIpTransfer = value;
                    NotifyPropertyChanged("UseIpTransfer");
                }
            }
        }

        public bool EnablePushButtons
        {
            get { return mEnablePushButtons; }
            private set
            {
                if (value != mEnablePushButtons)
                {
                    mEnablePushButtons = value;
                    NotifyPropertyChanged("EnablePushButtons");
                    // PushButtonsVisibility is derived from this flag, so it is notified as well.
                    NotifyPropertyChanged("PushButtonsVisibility");
                }
            }
        }

        public Visibility PushButtonsVisibility
        {
            get
            {
                if (!mEnablePushButtons)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public bool DisableGenericInputs { get; private set; }
        #endregion
        #region Methods

        public DeviceConnection GetConnection(bool useConnectionLess)
        {
            return GetConnection(mActiveChannelIdx, useConnectionLess);
        }

        public DeviceConnection GetConnection(int theChannelIndex = 0, bool useConnectionLess = false)
        {
            try
            {
                return DeviceConnection.createDeviceConnection(this, theChannelIndex, useConnectionLess, mUseIpTransfer); 
            }
            catch (DcaException dcaEx)
            {
                // Clearing the cache makes the next IsConnectionAvailable read check again.
                mIsConnectionAvailable = false; // Mark device as disconnected
                
                // The exception is passed on so that the caller can show the error.
                throw dcaEx; // Forward exception to the caller to have a chance to display this error
            }
        }

        public Firmware GetFirmware(DeviceConnection TheConnection = null)
        {
            // Firmware is read from the device only while the cached copy is not valid. After one
            // successful read, later calls make no connection.
            if (!mFirmware.IsValid)
            {
                // A connection supplied by the caller belongs to the caller and is left open. Only
                // a connection opened here is disposed.
                var isExternConnection = TheConnection != null;
                if (!isExternConnection)
                {
                    TheConnection = GetConnection(true);
                }

                if (TheConnection != null)
                {
                    try
                    {
                        mFirmware.buildFromArray(TheConnection.ReadFirmwareProperty());
                    }
                    finally
                    {
                        if (!isExternConnection)
                        {
                            TheConnection.Dispose();
                        }
                    }
                }
            }

            return mFirmware;
        }

        public void SetNumOfEcg(long theValue)
        {
            // The project parameter is only ever raised, never lowered, and only for values from 0
            // to MAX_ECG_COUNT. Raising it lets ETS create the extra module instances.
            if ((theValue >= 0) && (theValue <= DevECG.MAX_ECG_COUNT))
            {
                if ((mNumberOfEcgParamRef != null) && (Convert.ToInt64(mNumberOfEcgParamRef.Value) < theValue))
                {
                    mNumberOfEcgParamRef.Value = theValue;
                }
            }
        }

        public void SetNumOfMd(long theValue)
        {
            if ((theValue >= 0) && (theValue <= MdInput.MAX_MD_COUNT))
            {
                // As with the ECG count, the parameter is only raised and never lowered.
                if ((mNumberOfMdParamRef != null) && (Convert.ToInt64(mNumberOfMdParamRef.Value) < theValue))
                {
                    mNumberOfMdParamRef.Value = theValue;
                }
            }
        }

        private Trace Trace
        {
            get { 
                if(mTrace == null)
                {
                    // The trace is created on first use, so a manager that never writes a trace
                    // line never creates one.
                    mTrace = new Trace("DcaApp", "DaliController e64-2", true);
                }

                return mTrace;
            }
        }

        /// <summary>
        /// This method is called for all group parameters specified in ETS.
        /// </summary>
        /// <param name="theChannelIndex"></param>
        /// <param name="theGroupIndex"></param>
        /// <param name="theParameter"></param>
        /// <param name="theName"></param>
        private void LinkGroupParameter(int theChannelIndex, int theGroupIndex, ParameterInstanceRef theParameter, string theName)
        {
            var theNormName = Utils.ExtractParamName(theName);
            
            // Link next parameter to the appropriate group 
            var theRefParam = DaliChannels[theChannelIndex].AddGroupParameter(theGroupIndex, theNormName, theParameter);

            // Additional parameter could be configured into ANOTHER channel (for onboard DALI channels only).
            if(theRefParam != null && theRefParam != theParameter && theChannelIndex == 0 && DaliChannels.Count > 1)
            {
                // Groups are configured in pairs i.e. the param ID of both parameters share the same prefix 
                if (theParameter.UniqueId.Substring(0, theParameter.UniqueId.LastIndexOf('-')) == theRefParam.UniqueId.Substring(0, theRefParam.UniqueId.LastIndexOf('-')))
                {
                    DaliChannels[theChannelIndex + 1].AddGroupParameter(theGroupIndex, theNormName, theParameter);
                }
            }
        }

        /// <summary>
        /// This method is called for all ECG specific parameters specified in KNX ETS.
        /// </summary>
        /// <param name="theChannelIndex"></param>
        /// <param name="theEcgIndex"></param>
        /// <param name="theParameter"></param>
        /// <param name="theName"></param>
        private void LinkEcgParameter(int theChannelIndex, int theEcgIndex, ParameterInstanceRef theParameter, string theName)
        {
            var theNormName = Utils.ExtractParamName(theName);

            // Link next parameter to the appropriate ECG 
            var theRefParam = DaliChannels[theChannelIndex].AddEcgParameter(theEcgIndex, theNormName, theParameter);

            // Additional parameter could be configured into ANOTHER channel (for onboard DALI channels only).
            if (theRefParam != null && theRefParam != theParameter && theChannelIndex == 0 && DaliChannels.Count > 1)
            {
                // ECGs are configured in pairs i.e. the param ID of both parameters share the same prefix 
                if(theParameter.UniqueId.Substring(0, theParameter.UniqueId.LastIndexOf('-')) == theRefParam.UniqueId.Substring(0, theRefParam.UniqueId.LastIndexOf('-')))
                {
                    DaliChannels[theChannelIndex + 1].AddEcgParameter(theEcgIndex, theNormName, theParameter);
                }
            }
        }

        /// <summary>
        /// This method is called for all motion detector specific parameters specified in KNX ETS.
        /// </summary>
        /// <param name="theChannelIndex"></param>
        /// <param name="theMdIndex"></param>
        /// <param name="theParameter"></param>
        /// <param name="theName"></param>
        private void LinkMotionDetectorParameter(int theChannelIndex, int theMdIndex, ParameterInstanceRef theParameter, string theName)
        {
            var theNormName = Utils.ExtractParamName(theName);

            // Link next parameter to the appropriate Motion Detector 
            var theRefParam = DaliChannels[theChannelIndex].AddMdParameter(theMdIndex, theNormName, theParameter);

            // Additional parameter could be configured into ANOTHER channel (for onboard DALI channels only).
            if (theRefParam != null && theRefParam != theParameter && theChannelIndex == 0 && DaliChannels.Count > 1)
            {
                // Motion detectors are configured in pairs i.e. the param ID of both parameters share the same prefix 
                if (theParameter.UniqueId.Substring(0, theParameter.UniqueId.LastIndexOf('-')) == theRefParam.UniqueId.Substring(0, theRefParam.UniqueId.LastIndexOf('-')))
                {
                    DaliChannels[theChannelIndex + 1].AddMdParameter(theMdIndex, theNormName, theParameter);
                }
            }
        }


        /// <summary>
        /// This method is called for all push button specific parameters specified in KNX ETS.
        /// </summary>
        /// <param name="theChannelIndex"></param>
        /// <param name="thePbIndex"></param>
        /// <param name="theParameter"></param>
        /// <param name="theName"></param>
        private void LinkPushButtonParameter(int theChannelIndex, int thePbIndex, ParameterInstanceRef theParameter, string theName)
        {
            var theNormName = Utils.ExtractParamName(theName);

            // Link next parameter to the appropriate push button 
            var theRefParam = DaliChannels[theChannelIndex].AddPbParameter(thePbIndex, theNormName, theParameter);

            // Additional parameter could be configured into ANOTHER channel (for onboard DALI channels only).
            if (theRefParam != null && theRefParam != theParameter && theChannelIndex == 0 && DaliChannels.Count > 1)
            {
                // push buttons are configured in pairs i.e. the param ID of both parameters share the same prefix 
                if (theParameter.UniqueId.Substring(0, theParameter.UniqueId.LastIndexOf('-')) == theRefParam.UniqueId.Substring(0, theRefParam.UniqueId.LastIndexOf('-')))
                {
                    DaliChannels[theChannelIndex + 1].AddPbParameter(thePbIndex, theNormName, theParameter);
                }
            }
        }

        private void LinkGenericInputParameter(int theChannelIndex, int theGiIndex, ParameterInstanceRef theParameter, string theName)
        {
            var theNormName = Utils.ExtractParamName(theName);

            // Link next parameter to the appropriate generic input 
            var theRefParam = DaliChannels[theChannelIndex].AddGiParameter(theGiIndex, theNormName, theParameter);

            // Additional parameter could be configured into ANOTHER channel (for onboard DALI channels only).
            if (theRefParam != null && theRefParam != theParameter && theChannelIndex == 0 && DaliChannels.Count > 1)
            {
                // generic inputs are configured in pairs i.e. the param ID of both parameters share the same prefix 
                if (theParameter.UniqueId.Substring(0, theParameter.UniqueId.LastIndexOf('-')) == theRefParam.UniqueId.Substring(0, theRefParam.UniqueId.LastIndexOf('-')))
                {
                    DaliChannels[theChannelIndex + 1].AddGiParameter(theGiIndex, theNormName, theParameter);
                }
            }
        }

        public override void Dispose()
        {
            // The first call disposes every channel and sets the list to null. Later calls do
            // nothing, and members that read DaliChannels must not be used after that.
            if (!mIsDisposed && DaliChannels != null)
            {
                mIsDisposed = true;
                // A later view's manager owns the device's events from now on.
                mEtsDevice.ModuleInstances.CollectionChanged -= ModuleInstances_CollectionChanged;
                foreach (var theParamRef in new[] { mNumberOfEcgParamRef, mNumberOfMdParamRef, mDeviceNameParamRef, mEnablePushButtonsParamRef, mDisableGenericInputsParamRef })
                {
                    if (theParamRef != null)
                    {
                        theParamRef.PropertyChanged -= DeviceParamRef_PropertyChanged;
                    }
                }
                foreach (var dev in DaliChannels)
                {
                    dev.Dispose();
                }
                DaliChannels.Clear();
                DaliChannels = null;

                base.Dispose();
            }
        }

        /// <summary>
        /// This method recovers data from ETS DB of the assigned device channel (all scenes, structures).
        /// </summary>
        /// <param name="theDevice"></param>
        /// <param name="theIndicator"></param>
        private void InitDevice(DeviceWrapper theDevice, IProgressIndicator theIndicator)
        {
            try
            {
                var theChannelIndex = theDevice.ObjIndex;
                // Channel 0 keeps its snapshot under the bare store name and every other channel
                // appends ".N", so channel 2 reads the entry BACKUP_STORE + ".2". PersistData and
                // ClearXML build the same name, and all three must stay in step or saved data is
                // no longer found.
                var bdName = DeviceWrapper.BACKUP_STORE + (theChannelIndex > 0 ? "." + theChannelIndex.ToString() : "");
                DeviceBinaryData backupBD = null;
                try
                {
                    backupBD = BaseDevice.BinaryDatas[bdName];
                }
                catch
                {
                    theIndicator.LogMessage("Error occured when retrieving the blob field " + bdName);
                    //Not existing -> there is no error
                }

                if (backupBD != null)
                {
                    var bytes = backupBD.Data as byte[];
                    if (bytes != null)
                    {
                        var theXmlDoc = new XmlDocument();
                        // The blob is read as UTF-16 because PersistData writes it with
                        // Encoding.Unicode. Changing one side alone makes the stored XML
                        // unreadable.
                        string xml = System.Text.Encoding.Unicode.GetString(bytes);

                        theXmlDoc.InnerXml = xml;

                        theDevice.Initialize(theXmlDoc.DocumentElement, theIndicator);
                    }
                }

                // The channel counts as initialized even when no snapshot exists, so a later
                // Initialize call does not reload it and overwrite scenes, effects and templates
                // edited in memory.
                theDevice.IsInitialized = true;
            }
            catch (Exception ex)
            {
                theIndicator.ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                    MessageBoxButton.OK, MessageBoxImage.Hand);
                // Any failure while loading the snapshot turns restore off for this channel
                // instead of ending initialization; the other channels still load.
                theDevice.CanRestore = false;
            }
        }

        public void Initialize(IProgressIndicator theIndicator)
        {
            // Restore is offered when the device holds any binary data at all, not only a snapshot
            // for this add-in. A channel whose own entry is missing is still marked initialized by
            // InitDevice.
            var canRestore = BaseDevice.BinaryDatas.Count > 0;

            // after Channel and parameter assignment of ALL channels, parameter and group linking is done
            if(DaliChannels != null)
            {
                try
                {
                    foreach (var channel in DaliChannels)
                    {
                        // Avoid repeated initialization of already loaded devices 
                        // (required to conserve scene and light effects, as well as templates)
                        if (!channel.IsInitialized)
                        {
                            // No data for restoration, so jump into main loop
                            if (!canRestore)
                            {
                                channel.IsInitialized = true;
                                continue;
                            }
                            InitDevice(channel, theIndicator);
                        }
                    }

                    // link group, ECG and push button parameter to the appropriate group, ECG and push button object
                    LinkModuleParameter();
                }
                catch
                {
                    // Once this flag is set, PersistData writes nothing, so a configuration that
                    // failed to load cannot overwrite the stored snapshot.
                    mInitFailed = true;
                    theIndicator.ShowMessageBox(XmlLangDictionary.Get("MSGBOX_TEXT_INITERROR", "Fatal Initialisation Error.\nPlease close this DCA window and restart.\nThe configuration data are not valid!"),
                        XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }

            InitialisationDone = true;
        }

        public void Upload(IProgressIndicator theIndicator)
        {
            var device = ActiveChannel;

            // This flag tells a failed connection apart from a failure during the transfer.
            // Restore is withdrawn only when the upload itself failed.
            var isConnected = false;  // Only if device is connected, we can take action as 
            try
            {
                // First of all try to establish a communication path
                using (DeviceConnection conn = GetConnection(device.ObjIndex, true))
                {
                    isConnected = true;

                    device.Upload(conn, theIndicator);
                    // Restore is enabled only after a complete upload, and the data is persisted
                    // straight away so that the project matches the device.
                    device.CanRestore = true; //If we made a at least one succesful upload, there are data in the system
                    //=> enable restore!

                    PersistData(device); // save always after successful upload
                }
            }
            catch (Exception ex)
            {
                theIndicator.ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                    MessageBoxButton.OK, MessageBoxImage.Hand);
                if (isConnected)
                {
                    // A partly finished upload leaves the device contents uncertain, so restore is
                    // turned off for this channel.
                    device.CanRestore = false;
                }
            }
        }

        public void ReadNames(IProgressIndicator theIndicator)
        {
            var device = ActiveChannel;
            try
            {
                using (DeviceConnection conn = GetConnection(device.ObjIndex, true))
                {
                    device.ReadEcgNames(conn, theIndicator);
                    device.ReadGroupNames(conn, theIndicator);
                    device.ReadInputNames(conn, theIndicator);
                    device.ReadSceneNames(conn, theIndicator);                    
                }
            }
            catch (Exception ex)
            {
                theIndicator.ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                    MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        public void WriteNames(IProgressIndicator theIndicator)
        {
            var device = ActiveChannel;
            try
            {
                using (DeviceConnection conn = GetConnection(device.ObjIndex, true))
                {
                    device.WriteEcgNames(conn, theIndicator);
                    device.WriteGroupNames(conn, theIndicator);
                    device.WriteInputNames(conn, theIndicator);
                    device.WriteSceneNames(conn, theIndicator);
                }
            }
            catch (Exception ex)
            {
                theIndicator.ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                    MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        public void ReadScenes(IProgressIndicator theIndicator)
        {
            var device = ActiveChannel;
            try
            {
                using (DeviceConnection conn = GetConnection(device.ObjIndex, true))
                {
                    device.ReadScenes(conn, theIndicator, true);
                }
            }
            catch (Exception ex)
            {
                theIndicator.ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                    MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        public void ReadFx(IProgressIndicator theIndicator)
        {
            var device = ActiveChannel;
            try
            {
                using (DeviceConnection conn = GetConnection(device.ObjIndex, true))
                {
                    device.ReadEffects(conn, theIndicator, true);
                }
            }
            catch (Exception ex)
            {
                theIndicator.ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                    MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        public void ReadTpl(IProgressIndicator theIndicator)
        {
            var device = ActiveChannel;
            try
            {
                using (DeviceConnection conn = GetConnection(device.ObjIndex, true))
                {
                    device.ReadTemplates(conn, theIndicator);
                }
            }
            catch (Exception ex)
            {
                theIndicator.ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                    MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Method for persisting data once at the stop of ETS application to save razor thin differences in DCA data for all available channels.
        /// </summary>
        /// <param name="doForce">Enforce persisting (save even if no app is opened).</param>
        public void PersistData(bool doForce = false)
        {
            foreach (var dev in DaliChannels)
            {
                // Channels never opened are skipped unless forced, so empty defaults do not
                // replace stored data.
                if (doForce || dev.IsInitialized)
                {
                    PersistData(dev);
                }
            }
        }

        /// <summary>
        /// Method for persisting data for one channed specified by given embedded channel index.
        /// </summary>
        /// <param name="theObjIndex">Embedded channel index (starting from 0) if only one channel the value should always be zero.</param>
        /// <param name="doForce">Enforce persisting (save even if no app is opened).</param>
        public void PersistData(int theObjIndex, bool doForce = false)
        {
            // An index outside the channel list is ignored.
            var dev = DaliChannels.Count > theObjIndex ? DaliChannels[theObjIndex] : null;

            if (dev != null)
            {
                if (doForce || dev.IsInitialized)
                {
                    PersistData(dev);
                }
            }
        }

        /// <summary>
        /// Method for persisting data for one channed specified by corresponding DeviceWrapper object.
        /// </summary>
        /// <param name="theDevice">DeviceWrapper object being assigned to the corresponding bus location.</param>
        public void PersistData(DeviceWrapper theDevice)
        {
            // Nothing is saved after a failed initialization, so the stored data stays as it was.
            if (!mInitFailed)
            {
                var theChannelIndex = theDevice.ObjIndex;
                var bdName = DeviceWrapper.BACKUP_STORE + (theChannelIndex > 0 ? "." + theChannelIndex.ToString() : "");
                var xmlDoc = theDevice.Serialize(false);
                DeviceBinaryData backupBD = null;
                try
                {
                    backupBD = mEtsDevice.BinaryDatas[bdName];
                }
                catch
                {
                    //Not existing -> there is no error
                }

                if (backupBD == null)
                {
                    backupBD = mEtsDevice.BinaryDatas.Add(bdName);
                }

                // This replaces the whole blob with the serialized channel in UTF-16, matching the
                // decoding in InitDevice.
                backupBD.Data = System.Text.Encoding.Unicode.GetBytes(xmlDoc.InnerXml);
            }
        }

        /// <summary>
        /// Method for clearing and resettingI the XML structured DCA data for all available DALI bus channels.
        /// </summary>
        /// <param name="theIndicator"></param>
        internal void ClearXML(IProgressIndicator theIndicator)
        {
            if (DaliChannels != null)
            {
                foreach (var channel in DaliChannels)
                {
                    try
                    {
                        var theChannelIndex = channel.ObjIndex;
                        var bdName = DeviceWrapper.BACKUP_STORE + (theChannelIndex > 0 ? "." + theChannelIndex.ToString() : "");
                        DeviceBinaryData backupBD = null;

                        try
                        {
                            backupBD = BaseDevice.BinaryDatas[bdName];
                        }
                        catch
                        {
                            //Not existing -> there is no error
                        }

                        if (backupBD != null)
                        {
                            // The stored entry is deleted before the channel is cleared. The
                            // forced persist below then writes a fresh snapshot of the empty
                            // channel.
                            BaseDevice.BinaryDatas.Delete(backupBD);
                        }

                        channel.Clear();
                        // Forcing is required here because a channel that was never opened is not
                        // initialized, and an unforced persist would skip it.
                        PersistData(channel.ObjIndex, true);
                    }
                    catch (Exception ex)
                    {
                        theIndicator.ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                           MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
                // Initialize runs again so that module parameters are linked once more to the
                // cleared objects.
                Initialize(theIndicator);
            }
        }

        #endregion // Methods
    }
}
