using System;
using System.Linq;
using System.Windows;
using Dalie64.Localization;
using static Dalie64.DcaApp.DeviceConnection;
using static Dalie64.DcaApp.ETSParameters;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Installation, synchronisation, commissioning, status, restore and easy replace of a
    /// channel.
    /// </summary>
    public partial class DeviceWrapper
    {
        #region Members
        /// <summary>
        /// Seconds the gateway may take for a command that searches the DALI line.
        /// </summary>
        private const int SEARCH_TIMEOUT = 300;
        #endregion

        #region Synchronisation
        /// <summary>
        /// Drops the links of the ECG slots to the gears before the gateway addresses the gears anew;
        /// each slot keeps in its flag whether it had a gear. Synchronize links them again.
        /// </summary>
        public void InitSync()
        {
            foreach (var ecg in ECGs)
            {
                ecg.InitSync();
            }
        }

        /// <summary>
        /// Reads the gateway's gears (EVG_Prop, EVG_Static, GTIN) into DevECGs and links the ECG slots
        /// to the gears the gateway has assigned to them. A linked gear takes the group that its ECG
        /// slot has in ETS; a dummy gear stays where the gateway has no gear. Reads the gateway's
        /// inputs (input table) into DevInputs and their instances (instance table) into the device
        /// instances, each linked to the ETS input that the gateway names for it.
        /// </summary>
        /// <param name="theConnection">The open connection.</param>
        /// <param name="theIndicator">Shows the progress, or null.</param>
        /// <param name="theGroup">The group an installation put the new gears into (0 none, 1..16,
        /// 17 single); the gateway reports it in EVG_Prop.</param>
        /// <param name="doTakeOver">True after a new installation that kept the short addresses: a gear
        /// that is still at its address (same long address) keeps the ECG slot the model gave it.</param>
        /// <param name="isSilent">True shows no progress.</param>
        public void Synchronize(DeviceConnection theConnection, IProgressIndicator theIndicator, byte theGroup, bool doTakeOver, bool isSilent)
        {
            var indicator = isSilent ? null : theIndicator;
            var text = XmlLangDictionary.Get("PROGRESS_SYNC", "Reading ECGs...");
            var props = Entries(ReadTable(theConnection, PropertyType.PropertyTypeEVG_Prop, DevECG.MAX_ECG_COUNT), PropertyType.PropertyTypeEVG_Prop);
            indicator?.ShowProgress(30, text);
            var statics = Entries(ReadTable(theConnection, PropertyType.PropertyTypeEVG_Static, DevECG.MAX_ECG_COUNT), PropertyType.PropertyTypeEVG_Static);
            indicator?.ShowProgress(60, text);
            var gtins = Entries(ReadTable(theConnection, PropertyType.PropertyTypeGTIN, DevECG.MAX_ECG_COUNT), PropertyType.PropertyTypeGTIN);
            var inputs = Entries(ReadVariableTable(theConnection, PropertyType.PropertyTypeInputTable), PropertyType.PropertyTypeInputTable);
            var instances = Entries(ReadVariableTable(theConnection, PropertyType.PropertyTypeInstanceTable), PropertyType.PropertyTypeInstanceTable);
            indicator?.ShowProgress(90, text);

            foreach (var ecg in ECGs.Where(e => e.DeviceEcg != null))
            {
                ecg.InitSync();
            }
            for (int i = 0; i < DevECGs.Length; i++)
            {
                var gear = DevECGs[i];
                var prop = props[i].ToStructure<EcgProp>();
                if (prop.GroupIndex == Group.GROUP_MISSING)
                {
                    // A dummy that has not been commissioned yet is only known to the model.
                    if (!gear.IsDummy)
                    {
                        gear.Init();
                    }
                    continue;
                }
                var etsIndex = (int)prop.EtsEcgIndex;
                if (doTakeOver && !DevECG.IsValid(etsIndex) && gear.Exists && gear.LongAddress == statics[i].ToStructure<EcgStaticProp>().LongAdr)
                {
                    etsIndex = gear.EtsIndex;
                }
                ApplyGear(gear, props[i], statics[i], gtins[i]);
                gear.GroupIndex = Group.ToIndex(prop.GroupIndex);
                gear.EtsIndex = etsIndex;
            }

            foreach (var gear in DevECGs.Where(g => g.Exists && DevECG.IsValid(g.EtsIndex) && ECGs[g.EtsIndex].DeviceEcg == null))
            {
                var ecg = ECGs[gear.EtsIndex];
                ecg.DeviceEcg = gear;
                ecg.StateFlag = ControllerItem.CommissioningFlag.Assigned;
            }
            foreach (var ecg in ECGs.Where(e => e.DeviceEcg == null && e.StateFlag == ControllerItem.CommissioningFlag.Assigned))
            {
                ecg.StateFlag = ecg.Group != null ? ControllerItem.CommissioningFlag.PlanAssign : ControllerItem.CommissioningFlag.NotAssigned;
            }

            for (int i = 0; i < DevInputs.Length; i++)
            {
                if (i < inputs.Count)
                {
                    DevInputs[i].AssignProperty(inputs[i].ToStructure<DevInputProp>());
                }
                else
                {
                    DevInputs[i].Init();
                }
            }
            for (int i = 0; i < instances.Count; i++)
            {
                // ETS index: bits 0-2 the controller type, bits 3-7 its index (see EtsInstance.EtsIndex).
                var prop = instances[i].ToStructure<DevInstanceProp>();
                var etsInput = EtsInputInstanceOf(prop.EtsIndex & 0x07, prop.EtsIndex >> 3, prop.EtsDetail, out _);
                DevInstance(i).UpdateInstance(prop.ShortAdr, prop.InstType, prop.InstNumber, prop.Resolution, etsInput);
            }
            RefreshDeviceEcgs();
            indicator?.ShowProgress(100, text);
        }
        #endregion

        #region Commissioning
        /// <summary>
        /// Writes the ECG slots and groups of the gears to the gateway: the commissioning sync
        /// table for every gear, and the EVG_Prop entries of the dummy gears, which only the model
        /// knows.
        /// </summary>
        /// <param name="theConnection">The open connection.</param>
        /// <param name="theIndicator">Shows the progress, or null.</param>
        /// <param name="isSilent">True shows no progress.</param>
        public void Commissioning(DeviceConnection theConnection, IProgressIndicator theIndicator, bool isSilent)
        {
            var indicator = isSilent ? null : theIndicator;
            var text = XmlLangDictionary.Get("PROGRESS_COMMISSIONING", "Commissioning ECGs...");
            WriteTable(theConnection, PropertyType.PropertyTypeComissionSync, DevECGs.SelectMany(g => g.ToSyncProperty().ToByteArray()));
            indicator?.ShowProgress(50, text);
            foreach (var gear in DevECGs.Where(g => g.IsDummy))
            {
                WriteTable(theConnection, PropertyType.PropertyTypeEVG_Prop, gear.ToPropertyBytes(), gear.Index + 1);
            }
            indicator?.ShowProgress(100, text);
        }
        #endregion

        #region Status
        /// <summary>
        /// Reads the state of the gears (type, limits, GTIN, failures, value, run hours), of the
        /// groups (value, lifetime, counters, run hours) and of the input instances.
        /// </summary>
        /// <param name="theConnection">The open connection.</param>
        /// <param name="theIndicator">Shows the progress, or null.</param>
        public void UpdateStatusData(DeviceConnection theConnection, IProgressIndicator theIndicator)
        {
            var text = XmlLangDictionary.Get("PROGRESS_STATUS", "Reading status...");
            var props = Entries(ReadTable(theConnection, PropertyType.PropertyTypeEVG_Prop, DevECG.MAX_ECG_COUNT), PropertyType.PropertyTypeEVG_Prop);
            var statics = Entries(ReadTable(theConnection, PropertyType.PropertyTypeEVG_Static, DevECG.MAX_ECG_COUNT), PropertyType.PropertyTypeEVG_Static);
            var states = Entries(ReadTable(theConnection, PropertyType.PropertyTypeEVG_Status, DevECG.MAX_ECG_COUNT), PropertyType.PropertyTypeEVG_Status);
            var gtins = Entries(ReadTable(theConnection, PropertyType.PropertyTypeGTIN, DevECG.MAX_ECG_COUNT), PropertyType.PropertyTypeGTIN);
            theIndicator?.ShowProgress(40, text);
            var times = Entries(ReadTable(theConnection, PropertyType.PropertyTypeGroup_Dyn, Group.MAX_GROUP_COUNT + DevECG.MAX_ECG_COUNT), PropertyType.PropertyTypeGroup_Dyn);
            var groupStates = Entries(ReadTable(theConnection, PropertyType.PropertyTypeGroup_Status, Group.MAX_GROUP_COUNT), PropertyType.PropertyTypeGroup_Status);
            var failures = Entries(ReadTable(theConnection, PropertyType.PropertyTypeGroup_Failure, Group.MAX_GROUP_COUNT), PropertyType.PropertyTypeGroup_Failure);
            theIndicator?.ShowProgress(70, text);

            for (int i = 0; i < DevECGs.Length; i++)
            {
                if (props[i][2] != Group.GROUP_MISSING)
                {
                    var gear = DevECGs[i];
                    ApplyGear(gear, props[i], statics[i], gtins[i]);
                    ApplyGearStatus(gear, states[i]);
                    var time = times[Group.MAX_GROUP_COUNT + i];
                    gear.SetOperationTime(BitConverter.ToUInt32(time, 0), BitConverter.ToUInt16(time, 4));
                }
            }
            for (int i = 0; i < Groups.Length; i++)
            {
                var group = Groups[i];
                var status = groupStates[i].ToStructure<GroupStatus>();
                group.Value = ToPercent(status.KnxVal);
                group.LifeTimeExceeded = (status.Mode & (byte)GroupMode.LifeTimeExceeded) != 0;
                group.SetOperationTime(BitConverter.ToUInt32(times[i], 0), BitConverter.ToUInt16(times[i], 4));
                var failure = failures[i];
                group.LampCount = failure[0];
                group.EcgCount = failure[1];
                group.ConverterCount = failure[2];
                group.LampFailCount = failure[3];
                group.EcgFailCount = failure[4];
                group.ConverterFailCount = failure[5];
            }

            // [error][status u32] per instance of the instance table.
            var inputs = theConnection.ReadProperty(PropertyType.PropertyTypeInputStatusTable, 1, 0);
            var size = ByteCount(PropertyType.PropertyTypeInputStatusTable);
            for (int i = 0; i < inputs.Length / size; i++)
            {
                DevInstance(i).UpdateInstanceStates(inputs[i * size], BitConverter.ToInt32(inputs, i * size + 1));
            }
            theIndicator?.ShowProgress(100, text);
        }
        #endregion

        #region Restore and easy replace
        /// <summary>
        /// Writes the stored channel back to the gateway after the gateway has prepared for it:
        /// everything that Upload writes, then the GTINs and the commissioning sync table. Does
        /// nothing when the channel has no stored data.
        /// </summary>
        /// <param name="theIndicator">Shows the progress and errors, or null.</param>
        public void Restore(IProgressIndicator theIndicator)
        {
            if (!CanRestore)
            {
                theIndicator?.LogMessage(XmlLangDictionary.Get("LOG_RESTORE_NODATA", "No stored data to restore"));
                return;
            }
            try
            {
                using (var conn = ChannelManager.GetConnection(ObjIndex, true))
                {
                    if (!SendCommand(new CommandProp { Cmd = DeviceCommand.PrepareRestore }, conn) || !WaitForAnswer(conn, SEARCH_TIMEOUT, theIndicator))
                    {
                        throw new DcaException(DcaException.Kind.NoResponse, XmlLangDictionary.Get("ERR_RESTORE_REFUSED", "The device did not prepare the restore."));
                    }
                    Upload(conn, theIndicator);
                    // GTIN: 6 bytes big-endian.
                    WriteTable(conn, PropertyType.PropertyTypeGTIN, DevECGs.SelectMany(g => Enumerable.Range(0, 6).Select(b => (byte)(g.GTIN >> ((5 - b) * 8)))));
                    WriteTable(conn, PropertyType.PropertyTypeComissionSync, DevECGs.SelectMany(g => g.ToSyncProperty().ToByteArray()));
                    theIndicator?.ShowProgress(100, XmlLangDictionary.Get("PROGRESS_RESTORE", "Restored"));
                }
            }
            catch (Exception ex)
            {
                if (theIndicator != null)
                {
                    ShowCommissioningError(theIndicator, ex.Message);
                }
            }
        }

        /// <summary>
        /// Lets the gateway replace its one failed gear by the one new gear on the line; the new
        /// gear takes the failed one's short address, ECG slot and group. On success the gear is read
        /// anew; otherwise the gateway's reason is shown.
        /// </summary>
        /// <param name="theIndicator">Shows the progress and the outcome, or null.</param>
        public void EasyReplace(IProgressIndicator theIndicator)
        {
            try
            {
                using (var conn = ChannelManager.GetConnection(ObjIndex, true))
                {
                    if (!SendCommand(new CommandProp { Cmd = DeviceCommand.EasyReplacement }, conn) || !WaitForAnswer(conn, SEARCH_TIMEOUT, theIndicator))
                    {
                        throw new DcaException(DcaException.Kind.NoResponse, XmlLangDictionary.Get("ERR_REPLACE_NOANSWER", "The device did not finish the replacement."));
                    }
                    var answer = conn.ReadProperty(PropertyType.PropertyTypeCommand, 1, 1);
                    var response = (EasyReplaceResponse)answer[1];
                    if (response != EasyReplaceResponse.OK)
                    {
                        if (theIndicator != null)
                        {
                            ShowCommissioningError(theIndicator, ReplaceResponseText(response));
                        }
                        return;
                    }
                    var index = (ushort)(answer[2] + 1);
                    var gear = DevECGs[answer[2]];
                    ApplyGear(gear, conn.ReadProperty(PropertyType.PropertyTypeEVG_Prop, index, 1),
                              conn.ReadProperty(PropertyType.PropertyTypeEVG_Static, index, 1),
                              conn.ReadProperty(PropertyType.PropertyTypeGTIN, index, 1));
                    ApplyGearStatus(gear, conn.ReadProperty(PropertyType.PropertyTypeEVG_Status, index, 1));
                    theIndicator?.LogMessage(string.Format(XmlLangDictionary.Get("LOG_REPLACE_DONE", "ECG {0} replaced"), answer[2]));
                }
            }
            catch (Exception ex)
            {
                if (theIndicator != null)
                {
                    ShowCommissioningError(theIndicator, ex.Message);
                }
            }
        }

        private static string ReplaceResponseText(EasyReplaceResponse theResponse)
        {
            switch (theResponse)
            {
                case EasyReplaceResponse.NoEcgFailure:
                    return XmlLangDictionary.Get("MSGBOX_REPLACE_NOFAILURE", "No failed ECG was found.");
                case EasyReplaceResponse.MultipleEcgFailures:
                    return XmlLangDictionary.Get("MSGBOX_REPLACE_MULTIFAILURES", "More than one ECG has failed.");
                case EasyReplaceResponse.NoNewEcgFound:
                    return XmlLangDictionary.Get("MSGBOX_REPLACE_NONEW", "No new ECG was found.");
                case EasyReplaceResponse.WrongEcgType:
                    return XmlLangDictionary.Get("MSGBOX_REPLACE_WRONGTYPE", "The new ECG is of another type than the failed one.");
                case EasyReplaceResponse.MultipleNewEcgs:
                    return XmlLangDictionary.Get("MSGBOX_REPLACE_MULTINEW", "More than one new ECG was found.");
                default:
                    return string.Format(XmlLangDictionary.Get("MSGBOX_REPLACE_FAILED", "Easy replace failed ({0})."), (byte)theResponse);
            }
        }

        /// <summary>
        /// Shows an error of a commissioning job. Kept apart from the jobs so that the message box
        /// types are loaded only when a message is shown.
        /// </summary>
        private static void ShowCommissioningError(IProgressIndicator theIndicator, string theMessage)
        {
            theIndicator.ShowMessageBox(theMessage, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        #endregion

        #region Gateway tables
        /// <summary>
        /// Sets a gear's type, sub-type, long address, limits and GTIN from its EVG_Prop, EVG_Static
        /// and GTIN entries.
        /// </summary>
        private static void ApplyGear(DevECG theGear, byte[] theProp, byte[] theStatic, byte[] theGtin)
        {
            var prop = theProp.ToStructure<EcgProp>();
            var stat = theStatic.ToStructure<EcgStaticProp>();
            theGear.Type = prop.EcgType;
            theGear.SubType = prop.SubType;
            theGear.LongAddress = stat.LongAdr;
            theGear.MinValue = stat.MinValue;
            theGear.MinColorTemp = stat.MinColorTemp;
            theGear.MaxColorTemp = stat.MaxColorTemp;
            theGear.GTIN = theGtin.ToUInt64(0, theGtin.Length);
        }

        /// <summary>
        /// Sets a gear's failures and value (percent of the KNX value) from its EVG_Status entry.
        /// </summary>
        private static void ApplyGearStatus(DevECG theGear, byte[] theStatus)
        {
            var status = theStatus.ToStructure<EcgStatusProp>();
            theGear.State = (DevECG.DeviceStates)status.Alarm;
            theGear.Value = ToPercent(status.KnxVal);
        }

        private static byte ToPercent(byte theKnxValue) => (byte)Math.Round(theKnxValue * 100.0 / 255.0);
        #endregion
    }
}
