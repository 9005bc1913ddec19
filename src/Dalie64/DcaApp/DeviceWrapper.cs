using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using Dalie64.DcaApp.Effects;
using Dalie64.DcaApp.Reports;
using Dalie64.DcaApp.Scenes;
using Dalie64.DcaApp.Templates;
using Knx.Ets.Sdk.Project;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// The model of one DALI channel of the gateway: groups, ECG slots, the physical gears, the
    /// inputs, scenes, effects and templates, the report, and the link of all of them to the ETS
    /// parameters and to the gateway.
    /// </summary>
    public partial class DeviceWrapper : ViewModelBase
    {
        #region Static members
        /// <summary>
        /// Name of the binary data of the ETS device that holds the channel snapshot.
        /// </summary>
        public static readonly string BACKUP_STORE = "DcaChannelData";
        #endregion

        #region Members
        private readonly ChannelManager mManager;
        private readonly int mObjIndex;
        private readonly DevInputInstance[] mDevInstances;
        private int mTplCmdCount;
        private bool mCanRestore;
        private bool mIsDisposed;
        #endregion

        #region Constructor
        /// <summary>
        /// Creates the model of one DALI channel.
        /// </summary>
        /// <param name="theManager">The device's channel manager.</param>
        /// <param name="theChannelIndex">Channel index, 0 for the first DALI line.</param>
        public DeviceWrapper(ChannelManager theManager, int theChannelIndex)
        {
            mManager = theManager;
            mObjIndex = theChannelIndex;

            Groups = new Group[Group.MAX_GROUP_COUNT];
            for (int i = 0; i < Groups.Length; i++)
            {
                Groups[i] = new Group(this, i);
            }
            DevECGs = new DevECG[DevECG.MAX_ECG_COUNT];
            for (int i = 0; i < DevECGs.Length; i++)
            {
                DevECGs[i] = new DevECG(this, i);
            }
            ECGs = new ECG[DevECG.MAX_ECG_COUNT];
            for (int i = 0; i < ECGs.Length; i++)
            {
                ECGs[i] = new ECG(this, i);
                // A group assignment edited in ETS moves the ECG into that group.
                ECGs[i].OnParameterChanged += Ecg_OnParameterChanged;
            }
            DeviceEcgs = new AsyncObservableCollection<DevECG>();
            MDs = new List<MdInput>();
            PBs = new List<BtnInput>();
            GIs = new List<GenInput>();
            DevInputs = new DevInput[DevInput.MAX_INPUT_COUNT];
            for (int i = 0; i < DevInputs.Length; i++)
            {
                DevInputs[i] = new DevInput(this, i);
            }
            mDevInstances = new DevInputInstance[DevInputInstance.MAX_INSTANCE_COUNT];
            for (int i = 0; i < mDevInstances.Length; i++)
            {
                mDevInstances[i] = new DevInputInstance(i);
            }
            Scenes = new Scene[ChannelManager.MAX_SCENES];
            for (int i = 0; i < Scenes.Length; i++)
            {
                Scenes[i] = new Scene(this, i);
            }
            Effects = new Effect[ChannelManager.MAX_EFFECTS];
            for (int i = 0; i < Effects.Length; i++)
            {
                Effects[i] = new Effect(this, i);
            }
            Templates = new Tpl[ChannelManager.MAX_TEMPLATES];
            for (int i = 0; i < Templates.Length; i++)
            {
                Templates[i] = new Tpl(this, i);
            }
            Report = new Report(null);
        }
        #endregion

        #region Properties
        /// <summary>
        /// The channel manager of the device this channel belongs to.
        /// </summary>
        public ChannelManager ChannelManager => mManager;

        /// <summary>
        /// Channel index (0..n-1); the channel's interface object is 7 + ObjIndex.
        /// </summary>
        public int ObjIndex => mObjIndex;

        /// <summary>
        /// True once the channel has been loaded from the project.
        /// </summary>
        public bool IsInitialized { get; set; }

        /// <summary>
        /// True when the gateway holds what the project holds (set after a successful upload),
        /// so the device can be restored from the project; persisted in the snapshot.
        /// </summary>
        public bool CanRestore
        {
            get { return mCanRestore; }
            set
            {
                if (value != mCanRestore)
                {
                    mCanRestore = value;
                    NotifyPropertyChanged("CanRestore");
                }
            }
        }

        /// <summary>
        /// False once the user chose "don't show again" in the group assignment warning.
        /// </summary>
        public bool AllowNotification { get; set; } = true;

        /// <summary>
        /// True while the device's module parameters are not yet linked.
        /// </summary>
        public bool IsBusy => mManager.IsBusy;

        /// <summary>
        /// The 16 DALI groups.
        /// </summary>
        public Group[] Groups { get; private set; }

        /// <summary>
        /// The 64 ECG slots of the ETS configuration.
        /// </summary>
        public ECG[] ECGs { get; private set; }

        /// <summary>
        /// The 64 physical control gears by DALI short address; a slot without gear has
        /// GroupIndex GROUP_MISSING.
        /// </summary>
        public DevECG[] DevECGs { get; private set; }

        /// <summary>
        /// The existing gears that no ECG slot is assigned to (the device tree of the
        /// commissioning view), in short address order. See <see cref="RefreshDeviceEcgs"/>.
        /// </summary>
        public ObservableCollection<DevECG> DeviceEcgs { get; private set; }

        /// <summary>
        /// The motion/brightness inputs, created as their module parameters are linked.
        /// </summary>
        public List<MdInput> MDs { get; private set; }

        /// <summary>
        /// The push-button inputs, created as their module parameters are linked.
        /// </summary>
        public List<BtnInput> PBs { get; private set; }

        /// <summary>
        /// The generic inputs, created as their module parameters are linked.
        /// </summary>
        public List<GenInput> GIs { get; private set; }

        /// <summary>
        /// The 64 physical inputs (input table) of the channel; their instances are in
        /// <see cref="DevInstance"/>.
        /// </summary>
        public DevInput[] DevInputs { get; private set; }

        /// <summary>
        /// The MAX_SCENES scenes of the channel.
        /// </summary>
        public Scene[] Scenes { get; private set; }

        /// <summary>
        /// The MAX_EFFECTS light effects of the channel.
        /// </summary>
        public Effect[] Effects { get; private set; }

        /// <summary>
        /// The MAX_TEMPLATES colour templates of the channel.
        /// </summary>
        public Tpl[] Templates { get; private set; }

        /// <summary>
        /// The emergency test report of the channel.
        /// </summary>
        public Report Report { get; private set; }

        /// <summary>
        /// The scene that counts as active (Scene.IsActive), or null.
        /// </summary>
        public Scene ActiveScene { get; set; }

        /// <summary>
        /// Raised by Scene.IsDirty once a scene has changed; the scenes never clear it.
        /// </summary>
        public bool HasDirtyScene { get; set; }

        /// <summary>
        /// The template that counts as active (Tpl.IsActive), or null.
        /// </summary>
        public Tpl ActiveTemplate { get; set; }

        /// <summary>
        /// Raised by Tpl.IsDirty once a template has changed; the templates never clear it.
        /// </summary>
        public bool HasDirtyTemplate { get; set; }

        /// <summary>
        /// True when the templates hold as many commands as the gateway takes (MAX_TPL_COMMANDS).
        /// </summary>
        public bool TemplateCountExceeds => mTplCmdCount >= ChannelManager.MAX_TPL_COMMANDS;

        /// <summary>
        /// Number of short addresses without gear, i.e. the dummies that can still be created.
        /// </summary>
        public int FreeDevEcgSlots => DevECGs.Count(theDevEcg => !theDevEcg.Exists);
        #endregion

        #region ETS parameters
        /// <summary>
        /// Links a group module parameter to the group theIndex (1-based); returns the parameter the
        /// group already held under that name, or null.
        /// </summary>
        public ParameterInstanceRef AddGroupParameter(int theIndex, string theName, ParameterInstanceRef theParameter)
        {
            return Groups[theIndex - 1].AddParameter(theName, theParameter, this);
        }

        /// <summary>
        /// Links an ECG module parameter to the ECG. Returns the parameter the ECG already holds
        /// under that name (null when it was free), as the other Add*Parameter members do, so that
        /// ChannelManager gives the second parameter of a channel pair to the next channel
        /// (ECG.AddParameter itself always returns null).
        /// </summary>
        public ParameterInstanceRef AddEcgParameter(int theIndex, string theName, ParameterInstanceRef theParameter)
        {
            var theEcg = ECGs[theIndex - 1];
            var theExisting = theEcg.ETSParameter[theName];
            theEcg.AddParameter(theName, theParameter, this);
            // The group assignment configured in ETS decides the ECG's group, also when the same
            // parameter is linked again after the channel was cleared.
            if (((theExisting == null) || (theExisting == theParameter)) && ETSParameters.NORM_PARAM_GROUPASSIGN.Equals(theName))
            {
                ApplyGroupAssign(theEcg, theParameter);
            }
            return theExisting;
        }

        /// <summary>
        /// Links a motion/brightness module parameter to the input theIndex (1-based), creating the
        /// inputs up to it; returns the parameter the input already held under that name, or null.
        /// </summary>
        public ParameterInstanceRef AddMdParameter(int theIndex, string theName, ParameterInstanceRef theParameter)
        {
            while (MDs.Count < theIndex)
            {
                MDs.Add(new MdInput(this, MDs.Count));
            }
            return MDs[theIndex - 1].AddParameter(theName, theParameter, this);
        }

        /// <summary>
        /// Links a push-button module parameter to the input theIndex (1-based), creating the inputs up
        /// to it; returns the parameter the input already held under that name, or null.
        /// </summary>
        public ParameterInstanceRef AddPbParameter(int theIndex, string theName, ParameterInstanceRef theParameter)
        {
            while (PBs.Count < theIndex)
            {
                PBs.Add(new BtnInput(this, PBs.Count));
            }
            return PBs[theIndex - 1].AddParameter(theName, theParameter, this);
        }

        /// <summary>
        /// Links a generic input module parameter to the input theIndex (1-based), creating the inputs up
        /// to it; returns the parameter the input already held under that name, or null.
        /// </summary>
        public ParameterInstanceRef AddGiParameter(int theIndex, string theName, ParameterInstanceRef theParameter)
        {
            while (GIs.Count < theIndex)
            {
                GIs.Add(new GenInput(this, GIs.Count));
            }
            return GIs[theIndex - 1].AddParameter(theName, theParameter, this);
        }

        /// <summary>
        /// Sets the mode parameter of the template theIndex (1-based).
        /// </summary>
        public void AddTemplateParameter(int theIndex, ParameterInstanceRef theParameter)
        {
            Templates[theIndex - 1].EtsParamMode = theParameter;
        }

        private bool Ecg_OnParameterChanged(object sender, ValueChangedEventArgs e)
        {
            var theEcg = sender as ECG;
            if ((theEcg != null) && ETSParameters.NORM_PARAM_GROUPASSIGN.Equals(Utils.ExtractParamName(e.Parameter)))
            {
                ApplyGroupAssign(theEcg, e.Parameter);
            }
            return true;
        }

        /// <summary>
        /// Puts the ECG into the group that its group assignment parameter names (0..15), or takes
        /// it out of its group for any other value (single or unassigned). Nothing changes when the
        /// ECG is already where the parameter says, so the parameter writes of Group.AddECG and
        /// ECG.UnlinkGroup end here.
        /// </summary>
        private void ApplyGroupAssign(ECG theEcg, ParameterInstanceRef theParameter)
        {
            if (theParameter.IsActive && (theParameter.Value != null))
            {
                var theGroupIndex = Convert.ToInt32(theParameter.Value);
                if (Group.IsAssigned(theGroupIndex))
                {
                    var theGroup = Groups[theGroupIndex & Group.GROUP_MASK];
                    if (theEcg.Group != theGroup)
                    {
                        theGroup.AddECG(theEcg);
                    }
                }
                else if (theEcg.HasGroup)
                {
                    theEcg.UnlinkGroup();
                }
            }
        }
        #endregion

        #region Model
        /// <summary>
        /// The input instance at the given index of the instance table (0..255), or null.
        /// </summary>
        public DevInputInstance DevInstance(int theIndex)
        {
            return (theIndex >= 0) && (theIndex < mDevInstances.Length) ? mDevInstances[theIndex] : null;
        }

        /// <summary>
        /// Finds the ETS input instance that an instance table entry names: the controller type
        /// (ETS_INPUT_MD/PB/GI), the controller's index and the instance detail byte
        /// (EtsInstance.Detail). Returns null when there is no such controller or instance.
        /// </summary>
        internal IEtsInput EtsInputInstanceOf(int thePos, int theIndex, byte theDetail, out EtsInputController theController)
        {
            IEnumerable<EtsInputController> theControllers = null;
            if (thePos == EtsInputController.ETS_INPUT_MD)
            {
                theControllers = MDs;
            }
            else if (thePos == EtsInputController.ETS_INPUT_PB)
            {
                theControllers = PBs;
            }
            else if (thePos == EtsInputController.ETS_INPUT_GI)
            {
                theControllers = GIs;
            }

            theController = theControllers?.FirstOrDefault(theItem => theItem.Index == theIndex);
            return theController?.InputItems.FirstOrDefault(theItem => theItem.Detail == theDetail);
        }

        /// <summary>
        /// Assigns a gear to an ECG slot (in the model only; Commissioning sends it). A gear that
        /// another slot holds leaves that slot, and the slot's previous gear goes back to
        /// <see cref="DeviceEcgs"/>.
        /// </summary>
        public void AssignEcg(ECG theEcg, DevECG theDevEcg)
        {
            if ((theEcg == null) || (theDevEcg == null) || (theEcg.DeviceEcg == theDevEcg))
            {
                return;
            }

            foreach (var theOther in ECGs)
            {
                if ((theOther != theEcg) && (theOther.DeviceEcg == theDevEcg))
                {
                    UnassignEcg(theOther, false);
                }
            }
            UnassignEcg(theEcg, false);

            // The setter links both sides: short address, ETS index and group index of the gear,
            // and the group assignment parameter of an ECG without group.
            theEcg.DeviceEcg = theDevEcg;
            theEcg.StateFlag = theEcg.Group != null ? ControllerItem.CommissioningFlag.PlanAssign : ControllerItem.CommissioningFlag.ControllerAssign;
            DeviceEcgs.Remove(theDevEcg);
        }

        /// <summary>
        /// Releases the gear of an ECG slot; the gear goes back to <see cref="DeviceEcgs"/>. The ECG
        /// keeps a real group; single membership ends with the gear.
        /// </summary>
        /// <param name="theEcg">The ECG slot.</param>
        /// <param name="doNotify">Whether the views of both are refreshed.</param>
        public void UnassignEcg(ECG theEcg, bool doNotify)
        {
            var theDevEcg = theEcg?.DeviceEcg;
            if (theDevEcg == null)
            {
                return;
            }

            // The setter marks the gear unassigned (keeping its dummy flag).
            theEcg.DeviceEcg = null;
            theDevEcg.EtsIndex = DevECG.UNASSIGNED_ADDR;
            theEcg.StateFlag = theEcg.Group != null ? ControllerItem.CommissioningFlag.PlanAssign : ControllerItem.CommissioningFlag.NotAssigned;
            Utils.SortedInsert(DeviceEcgs, theDevEcg);

            if (doNotify)
            {
                theEcg.DispatchNotifications();
                theDevEcg.DispatchNotifications();
            }
        }

        /// <summary>
        /// Removes a gear whose short address has been deleted on the gateway: its ECG slot is
        /// released and the short address becomes free.
        /// </summary>
        public void DeleteDeviceECG(DevECG theDevEcg)
        {
            if (theDevEcg == null)
            {
                return;
            }

            foreach (var theEcg in ECGs)
            {
                if (theEcg.DeviceEcg == theDevEcg)
                {
                    theEcg.DeviceEcg = null;
                    theEcg.StateFlag = theEcg.Group != null ? ControllerItem.CommissioningFlag.PlanAssign : ControllerItem.CommissioningFlag.NotAssigned;
                }
            }
            theDevEcg.Init();
            DeviceEcgs.Remove(theDevEcg);
            NotifyPropertyChanged("FreeDevEcgSlots");
        }

        /// <summary>
        /// Creates a dummy gear (a planned gear without hardware) at the lowest free short address.
        /// </summary>
        /// <returns>False when no short address is free.</returns>
        public bool CreateDummyEcg()
        {
            var theDevEcg = DevECGs.FirstOrDefault(theItem => !theItem.Exists);
            if (theDevEcg == null)
            {
                return false;
            }

            theDevEcg.Init();
            theDevEcg.GroupIndex = Group.GROUP_UNASSIGNED | Group.GROUP_DUMMY;
            Utils.SortedInsert(DeviceEcgs, theDevEcg);
            NotifyPropertyChanged("FreeDevEcgSlots");
            return true;
        }

        /// <summary>
        /// Rebuilds <see cref="DeviceEcgs"/> from <see cref="DevECGs"/>: every existing gear that
        /// no ECG slot holds. Call it after DevECGs has been changed other than through
        /// AssignEcg/UnassignEcg/DeleteDeviceECG/CreateDummyEcg (e.g. after reading the gateway's
        /// gear tables).
        /// </summary>
        internal void RefreshDeviceEcgs()
        {
            var theAssigned = new HashSet<DevECG>(ECGs.Select(theEcg => theEcg.DeviceEcg).Where(theDevEcg => theDevEcg != null));

            UIAction.DoInvoke(() =>
            {
                DeviceEcgs.Clear();
                foreach (var theDevEcg in DevECGs)
                {
                    if (theDevEcg.Exists && !theAssigned.Contains(theDevEcg))
                    {
                        DeviceEcgs.Add(theDevEcg);
                    }
                }
            });
            NotifyPropertyChanged("FreeDevEcgSlots");
        }

        /// <summary>
        /// Counts the template commands of the channel (the gateway takes MAX_TPL_COMMANDS).
        /// </summary>
        /// <param name="theDelta">Commands added (positive) or removed (negative).</param>
        /// <param name="doNotify">Whether TemplateCountExceeds is notified.</param>
        public void UpdateTplCmdCount(int theDelta, bool doNotify)
        {
            mTplCmdCount = Math.Max(0, mTplCmdCount + theDelta);
            if (doNotify)
            {
                NotifyPropertyChanged("TemplateCountExceeds");
            }
        }
        #endregion

        #region Persistence
        /// <summary>
        /// Loads the channel from its project snapshot (see <see cref="Serialize"/>). The items are
        /// loaded in the order they refer to each other: groups, gears, ECG slots (an ECG joins its
        /// group and links the gear that records its index), input controllers, physical inputs
        /// and their instances (they look up the controllers' ETS instances), then scenes, effects
        /// and templates (they refer to groups and ECGs). Elements the channel doesn't know are
        /// skipped. A snapshot without a gear container is the old (V1.xx) format, where an ECG
        /// element carries its gear too; it goes to the items' old readers.
        /// </summary>
        /// <param name="theRoot">The snapshot's root element.</param>
        /// <param name="theIndicator">Progress indicator (not used; may be null).</param>
        public void Initialize(XmlElement theRoot, IProgressIndicator theIndicator)
        {
            // Gears, inputs and instances are only stored when present.
            foreach (var theDevEcg in DevECGs)
            {
                theDevEcg.Init();
            }
            foreach (var theInput in DevInputs)
            {
                theInput.Init();
            }
            foreach (var theInstance in mDevInstances)
            {
                theInstance.Init();
            }

            var theAttrib = theRoot.Attributes[ChannelManager.XML_ATTR_CANRESTORE];
            if ((theAttrib != null) && bool.TryParse(theAttrib.Value, out bool canRestore))
            {
                CanRestore = canRestore;
            }

            var isOldFormat = theRoot[ChannelManager.XML_NODE_DEVECGS] == null;

            LoadItems(theRoot[ChannelManager.XML_NODE_GROUPS], typeof(Group).Name, Groups.Length, (i, theElement) => Groups[i].InitWithXml(this, theElement));
            LoadItems(theRoot[ChannelManager.XML_NODE_DEVECGS], typeof(DevECG).Name, DevECGs.Length, (i, theElement) => DevECGs[i].InitWithXml(this, theElement));
            LoadItems(theRoot[ChannelManager.XML_NODE_ECGS], typeof(ECG).Name, ECGs.Length, (i, theElement) =>
            {
                if (isOldFormat)
                {
                    ECGs[i].InitWithOldXml(this, theElement);
                }
                else
                {
                    ECGs[i].InitWithXml(this, theElement);
                }
            });

            LoadItems(theRoot, typeof(MdInput).Name, ChannelManager.MAX_MD_ITEMS, (i, theElement) =>
            {
                while (MDs.Count <= i)
                {
                    MDs.Add(new MdInput(this, MDs.Count));
                }
                MDs[i].InitWithXml(this, theElement);
            });
            LoadItems(theRoot, typeof(BtnInput).Name, ChannelManager.MAX_PB_ITEMS, (i, theElement) =>
            {
                while (PBs.Count <= i)
                {
                    PBs.Add(new BtnInput(this, PBs.Count));
                }
                PBs[i].InitWithXml(this, theElement);
            });
            LoadItems(theRoot, typeof(GenInput).Name, ChannelManager.MAX_GI_ITEMS, (i, theElement) =>
            {
                while (GIs.Count <= i)
                {
                    GIs.Add(new GenInput(this, GIs.Count));
                }
                GIs[i].InitWithXml(this, theElement);
            });
            LoadItems(theRoot, typeof(DevInput).Name, DevInputs.Length, (i, theElement) => DevInputs[i].InitWithXml(this, theElement));

            LoadItems(theRoot[ChannelManager.XML_NODE_SCENES], typeof(Scene).Name, Scenes.Length, (i, theElement) =>
            {
                if (isOldFormat)
                {
                    Scenes[i].InitWithOldXml(this, theElement);
                }
                else
                {
                    Scenes[i].InitWithXml(this, theElement);
                }
            });
            LoadItems(theRoot[ChannelManager.XML_NODE_EFFECTS], typeof(Effect).Name, Effects.Length, (i, theElement) =>
            {
                if (isOldFormat)
                {
                    Effects[i].InitWithOldXml(this, theElement);
                }
                else
                {
                    Effects[i].InitWithXml(this, theElement);
                }
            });
            LoadItems(theRoot[ChannelManager.XML_NODE_TEMPLATES], typeof(Tpl).Name, Templates.Length, (i, theElement) => Templates[i].InitWithXml(this, theElement));

            RefreshDeviceEcgs();
        }

        /// <summary>
        /// Calls the loader for every child element of the container with the given name and an
        /// index attribute within 0..theCount-1; other nodes are skipped.
        /// </summary>
        private static void LoadItems(XmlNode theContainer, string theName, int theCount, Action<int, XmlElement> theLoader)
        {
            if (theContainer == null)
            {
                return;
            }

            foreach (XmlNode theNode in theContainer.ChildNodes)
            {
                var theElement = theNode as XmlElement;
                if ((theElement != null) && (theElement.Name == theName) &&
                    int.TryParse(theElement.GetAttribute(ControllerItem.XML_ATTR_INDEX), out int theIndex) &&
                    (theIndex >= 0) && (theIndex < theCount))
                {
                    theLoader(theIndex, theElement);
                }
            }
        }

        /// <summary>
        /// The project snapshot of the channel: root "device" (attribute CanRestore) with the
        /// containers of groups, gears (present ones), ECG slots, effects, scenes and templates,
        /// and the input controllers and present physical inputs (with their instances) as direct
        /// children. Each item writes itself (ToXml).
        /// </summary>
        /// <param name="withDiagExport">Whether the motion detectors add their diagnostic values.</param>
        public XmlDocument Serialize(bool withDiagExport)
        {
            var theDoc = new XmlDocument();
            var theRoot = theDoc.CreateElement(ChannelManager.XML_ROOTNAME);
            theRoot.SetAttribute(ChannelManager.XML_ATTR_CANRESTORE, CanRestore.ToString());
            theDoc.AppendChild(theRoot);

            var theContainer = theRoot.AppendChild(theDoc.CreateElement(ChannelManager.XML_NODE_GROUPS));
            foreach (var theGroup in Groups)
            {
                theContainer.AppendChild(theGroup.ToXml(this, theDoc));
            }

            theContainer = theRoot.AppendChild(theDoc.CreateElement(ChannelManager.XML_NODE_DEVECGS));
            foreach (var theDevEcg in DevECGs.Where(theItem => theItem.Exists))
            {
                theContainer.AppendChild(theDevEcg.ToXml(this, theDoc));
            }

            theContainer = theRoot.AppendChild(theDoc.CreateElement(ChannelManager.XML_NODE_ECGS));
            foreach (var theEcg in ECGs)
            {
                theContainer.AppendChild(theEcg.ToXml(this, theDoc));
            }

            foreach (var theMd in MDs)
            {
                theRoot.AppendChild(theMd.ToXml(this, theDoc, withDiagExport));
            }
            foreach (var thePb in PBs)
            {
                theRoot.AppendChild(thePb.ToXml(this, theDoc));
            }
            foreach (var theGi in GIs)
            {
                theRoot.AppendChild(theGi.ToXml(this, theDoc));
            }
            foreach (var theInput in DevInputs.Where(theItem => theItem.LongAddress != 0xFF_FFFF || theItem.HasInstances))
            {
                theRoot.AppendChild(theInput.ToXml(this, theDoc));
            }

            theContainer = theRoot.AppendChild(theDoc.CreateElement(ChannelManager.XML_NODE_EFFECTS));
            foreach (var theEffect in Effects)
            {
                theContainer.AppendChild(theEffect.ToXml(this, theDoc));
            }

            theContainer = theRoot.AppendChild(theDoc.CreateElement(ChannelManager.XML_NODE_SCENES));
            foreach (var theScene in Scenes)
            {
                theContainer.AppendChild(theScene.ToXml(this, theDoc));
            }

            theContainer = theRoot.AppendChild(theDoc.CreateElement(ChannelManager.XML_NODE_TEMPLATES));
            foreach (var theTemplate in Templates)
            {
                theContainer.AppendChild(theTemplate.ToXml(this, theDoc));
            }

            return theDoc;
        }

        /// <summary>
        /// Empties the channel's own data: group membership, gears and their assignment, input
        /// links, physical inputs, scenes, effects, template members and commands, CanRestore.
        /// What ETS owns stays: the linked parameters, template modes and input controllers.
        /// </summary>
        public void Clear()
        {
            // Groups first: an ECG then leaves its group without writing its group parameter.
            foreach (var theGroup in Groups)
            {
                theGroup.Init();
            }
            foreach (var theEcg in ECGs)
            {
                theEcg.Init();
            }
            foreach (var theDevEcg in DevECGs)
            {
                theDevEcg.Init();
            }

            foreach (var theController in MDs.Cast<EtsInputController>().Concat(PBs).Concat(GIs))
            {
                theController.UnlinkInstances(true);
            }
            foreach (var theInput in DevInputs)
            {
                theInput.Init();
            }
            foreach (var theInstance in mDevInstances)
            {
                theInstance.Init();
            }

            // New scenes are clean, while emptying a scene would mark it edited.
            ActiveScene = null;
            for (int i = 0; i < Scenes.Length; i++)
            {
                Scenes[i].Dispose();
                Scenes[i] = new Scene(this, i);
            }
            HasDirtyScene = false;
            NotifyPropertyChanged("Scenes");

            foreach (var theEffect in Effects)
            {
                theEffect.Clear();
            }

            // Templates stay (their mode is an ETS parameter); they lose members and commands.
            ActiveTemplate = null;
            foreach (var theTemplate in Templates)
            {
                UIAction.DoInvoke(() =>
                {
                    theTemplate.Members.Clear();
                    theTemplate.Commands.Clear();
                });
                theTemplate.Description = string.Empty;
                theTemplate.IsOverwritable = false;
                theTemplate.WantMidnightReset = true;
                theTemplate.IsDirty = false;
            }
            mTplCmdCount = 0;
            HasDirtyTemplate = false;

            CanRestore = false;
            RefreshDeviceEcgs();
        }

        /// <summary>
        /// Releases the channel: the ETS parameter links and the listeners of all items.
        /// </summary>
        public override void Dispose()
        {
            if (!mIsDisposed)
            {
                mIsDisposed = true;
                UIAction.DoInvoke(() => DeviceEcgs.Clear());
                foreach (var theEcg in ECGs)
                {
                    theEcg.OnParameterChanged -= Ecg_OnParameterChanged;
                }

                IEnumerable<ControllerItem> theItems = Groups;
                theItems = theItems.Concat(ECGs).Concat(DevECGs).Concat(MDs).Concat(PBs).Concat(GIs)
                                   .Concat(DevInputs).Concat(Scenes).Concat(Effects);
                foreach (var theItem in theItems)
                {
                    theItem.Dispose();
                }
                foreach (var theTemplate in Templates)
                {
                    theTemplate.Dispose();
                }
                base.Dispose();
            }
        }
        #endregion
    }
}
