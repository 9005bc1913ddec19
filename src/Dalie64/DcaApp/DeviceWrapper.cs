using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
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
            }
            MDs = new List<MdInput>();
            PBs = new List<BtnInput>();
            GIs = new List<GenInput>();
            Scenes = new Scene[ChannelManager.MAX_SCENES];
            for (int i = 0; i < Scenes.Length; i++)
            {
                Scenes[i] = new Scene(this, i);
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

        public bool CanRestore { get; set; }

        public bool AllowNotification { get; set; } = true;

        public bool IsBusy { get; private set; }

        public Group[] Groups { get; private set; }

        public ECG[] ECGs { get; private set; }

        public DevECG[] DevECGs { get; private set; }

        public List<MdInput> MDs { get; private set; }

        public List<BtnInput> PBs { get; private set; }

        public List<GenInput> GIs { get; private set; }

        public Scene[] Scenes { get; private set; }

        public Tpl[] Templates { get; private set; }

        public Report Report { get; private set; }

        public Scene ActiveScene { get; set; }

        public bool HasDirtyScene { get; set; }

        public Tpl ActiveTemplate { get; set; }

        public bool HasDirtyTemplate { get; set; }

        public bool TemplateCountExceeds => throw new NotImplementedException();

        public int FreeDevEcgSlots => throw new NotImplementedException();
        #endregion

        #region ETS parameters
        public ParameterInstanceRef AddGroupParameter(int theIndex, string theName, ParameterInstanceRef theParameter)
        {
            return Groups[theIndex - 1].AddParameter(theName, theParameter, this);
        }

        public ParameterInstanceRef AddEcgParameter(int theIndex, string theName, ParameterInstanceRef theParameter)
        {
            return ECGs[theIndex - 1].AddParameter(theName, theParameter, this);
        }

        public ParameterInstanceRef AddMdParameter(int theIndex, string theName, ParameterInstanceRef theParameter)
        {
            while (MDs.Count < theIndex)
            {
                MDs.Add(new MdInput(this, MDs.Count));
            }
            return MDs[theIndex - 1].AddParameter(theName, theParameter, this);
        }

        public ParameterInstanceRef AddPbParameter(int theIndex, string theName, ParameterInstanceRef theParameter)
        {
            while (PBs.Count < theIndex)
            {
                PBs.Add(new BtnInput(this, PBs.Count));
            }
            return PBs[theIndex - 1].AddParameter(theName, theParameter, this);
        }

        public ParameterInstanceRef AddGiParameter(int theIndex, string theName, ParameterInstanceRef theParameter)
        {
            while (GIs.Count < theIndex)
            {
                GIs.Add(new GenInput(this, GIs.Count));
            }
            return GIs[theIndex - 1].AddParameter(theName, theParameter, this);
        }

        public void AddTemplateParameter(int theIndex, ParameterInstanceRef theParameter)
        {
            Templates[theIndex - 1].EtsParamMode = theParameter;
        }
        #endregion

        #region Model
        public DevInputInstance DevInstance(int theIndex) => throw new NotImplementedException();

        internal IEtsInput EtsInputInstanceOf(int thePos, int theIndex, byte theDetail, out EtsInputController theController) => throw new NotImplementedException();

        public void AssignEcg(ECG theEcg, DevECG theDevEcg) => throw new NotImplementedException();

        public void UnassignEcg(ECG theEcg, bool doNotify) => throw new NotImplementedException();

        public void DeleteDeviceECG(DevECG theDevEcg) => throw new NotImplementedException();

        public bool CreateDummyEcg() => throw new NotImplementedException();

        public void UpdateTplCmdCount(int theDelta, bool doNotify) => throw new NotImplementedException();
        #endregion

        #region Persistence
        public void Initialize(XmlElement theRoot, IProgressIndicator theIndicator) => throw new NotImplementedException();

        public XmlDocument Serialize(bool withDiagExport) => throw new NotImplementedException();

        public void Clear() => throw new NotImplementedException();
        #endregion
    }
}
