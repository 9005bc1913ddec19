using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dalie64.DcaApp.Effects;
using Dalie64.DcaApp.Scenes;
using Dalie64.DcaApp.Templates;
using Dalie64.Localization;
using PropertyType = Dalie64.DcaApp.DeviceConnection.PropertyType;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Upload of the channel configuration, name transfer and read-back of scenes, effects and
    /// templates. The variable tables (scene items, effect steps, template commands, inputs and
    /// their instances) carry their number of valid entries in element 0; the others have a
    /// fixed number of entries.
    /// </summary>
    public partial class DeviceWrapper
    {
        #region Members
        /// <summary>
        /// Name entries per gear, group and input: two entries of the name tables hold the
        /// 20-character description.
        /// </summary>
        private static readonly int ECG_NAME_ENTRIES = DevECG.MAX_ECG_NAMES / DevECG.MAX_ECG_COUNT;
        private static readonly int GROUP_NAME_ENTRIES = Group.MAX_GROUP_NAMES / Group.MAX_GROUP_COUNT;
        private static readonly int INPUT_NAME_ENTRIES = MdInput.MAX_MD_NAMES / MdInput.MAX_MD_COUNT;
        private const int SCENE_NAME_ENTRIES = 1;

        /// <summary>
        /// Scene items and effect steps address groups 0..15 and, from 16 on, the ECGs.
        /// </summary>
        private static readonly int ECG_ITEM_OFFSET = Group.MAX_GROUP_COUNT;
        #endregion

        #region Upload
        /// <summary>
        /// Writes the whole channel to the gateway: the gears' properties, the names, the scenes,
        /// effects and templates, and the inputs with their instances.
        /// </summary>
        /// <exception cref="DcaException">When the gateway refuses a table or does not answer.</exception>
        public void Upload(DeviceConnection theConnection, IProgressIndicator theIndicator)
        {
            theIndicator?.ShowProgress(0, XmlLangDictionary.Get("PROGRESS_UPLOAD_ECGS", "Writing control gears..."));
            WriteTable(theConnection, PropertyType.PropertyTypeEVG_Prop, DevECGs.SelectMany(ecg => ecg.ToPropertyBytes()));
            WriteTable(theConnection, PropertyType.PropertyTypeEVG_Static, DevECGs.SelectMany(ecg => Utils.ToByteArray(ecg.ToStaticProperty())));
            WriteTable(theConnection, PropertyType.PropertyTypeEVG_Status, DevECGs.SelectMany(ecg => Utils.ToByteArray(ecg.ToStatusProperty())));

            theIndicator?.ShowProgress(20, XmlLangDictionary.Get("PROGRESS_UPLOAD_NAMES", "Writing names..."));
            WriteEcgNames(theConnection, null);
            WriteGroupNames(theConnection, null);
            WriteInputNames(theConnection, null);
            WriteSceneNames(theConnection, null);

            theIndicator?.ShowProgress(40, XmlLangDictionary.Get("PROGRESS_UPLOAD_SCENES", "Writing scenes..."));
            WriteTable(theConnection, PropertyType.PropertyTypeScene_DimmTime, Scenes.SelectMany(scene => scene.ToPropertyBytes()));
            WriteTable(theConnection, PropertyType.PropertyTypeScene_KnxMap, Scenes.Select(scene => (byte)scene.KnxSceneNumber));
            WriteVariableTable(theConnection, PropertyType.PropertyTypeScene_ItemValue,
                               Scenes.SelectMany(scene => scene.Items.SelectMany(item => item.ToPropertyBytes(scene.Index))));

            theIndicator?.ShowProgress(55, XmlLangDictionary.Get("PROGRESS_UPLOAD_EFFECTS", "Writing effects..."));
            WriteVariableTable(theConnection, PropertyType.PropertyTypeEFX_Step,
                               Effects.SelectMany(effect => effect.Steps.SelectMany(step => step.ToPropertyBytes(effect.Index))));
            WriteTable(theConnection, PropertyType.PropertyTypeEFX_Mode, Effects.SelectMany(effect => effect.ToPropertyBytes()));

            theIndicator?.ShowProgress(70, XmlLangDictionary.Get("PROGRESS_UPLOAD_TEMPLATES", "Writing templates..."));
            WriteVariableTable(theConnection, PropertyType.PropertyTypeColourC_Event,
                               Templates.SelectMany(tpl => tpl.Commands.SelectMany(cmd => cmd.ToPropertyBytes(tpl.Mode, tpl.IsOverwritable, tpl.WantMidnightReset))));
            WriteTable(theConnection, PropertyType.PropertyTypeColourC_Assign, Templates.SelectMany(tpl => tpl.GetMemberBytes()));

            theIndicator?.ShowProgress(85, XmlLangDictionary.Get("PROGRESS_UPLOAD_INPUTS", "Writing inputs..."));
            UploadInputs(theConnection);

            theIndicator?.ShowProgress(100, null);
        }

        /// <summary>
        /// Writes the physical inputs up to the last present one (input table) and each input's
        /// run of instances (instance table), with the tables' sizes.
        /// </summary>
        private void UploadInputs(DeviceConnection theConnection)
        {
            var inputCount = DevInputs.Select((input, i) => input.LongAddress != 0xFF_FFFF || input.HasInstances ? i + 1 : 0).Max();
            WriteVariableTable(theConnection, PropertyType.PropertyTypeInputTable, DevInputs.Take(inputCount).SelectMany(input => input.ToPropertyBytes()));

            var instanceCount = 0;
            foreach (var input in DevInputs.Take(inputCount).Where(input => input.HasInstances))
            {
                var instances = input.InstancePropertiesToByteArray();
                if (!theConnection.WriteProperty(PropertyType.PropertyTypeInstanceTable, instances, (ushort)(input.StartIndex + 1), (ushort)input.NumberOfInstances))
                {
                    throw Refused(PropertyType.PropertyTypeInstanceTable);
                }
                instanceCount = Math.Max(instanceCount, input.StartIndex + input.NumberOfInstances);
            }
            WriteTableSize(theConnection, PropertyType.PropertyTypeInstanceTable, instanceCount);
        }
        #endregion

        #region Names
        /// <summary>
        /// Reads the ECG descriptions from the EVG_Name table.
        /// </summary>
        public void ReadEcgNames(DeviceConnection theConnection, IProgressIndicator theIndicator)
        {
            theIndicator?.ShowProgress(0, XmlLangDictionary.Get("PROGRESS_READ_ECGNAMES", "Reading ECG names..."));
            ReadNames(theConnection, PropertyType.PropertyTypeEVG_Name, ECGs, ECG_NAME_ENTRIES);
        }

        /// <summary>
        /// Reads the group descriptions from the Group_Name table.
        /// </summary>
        public void ReadGroupNames(DeviceConnection theConnection, IProgressIndicator theIndicator)
        {
            theIndicator?.ShowProgress(25, XmlLangDictionary.Get("PROGRESS_READ_GROUPNAMES", "Reading group names..."));
            ReadNames(theConnection, PropertyType.PropertyTypeGroup_Name, Groups, GROUP_NAME_ENTRIES);
        }

        /// <summary>
        /// Reads the motion/brightness input descriptions from the InputNames table.
        /// </summary>
        public void ReadInputNames(DeviceConnection theConnection, IProgressIndicator theIndicator)
        {
            theIndicator?.ShowProgress(50, XmlLangDictionary.Get("PROGRESS_READ_INPUTNAMES", "Reading input names..."));
            ReadNames(theConnection, PropertyType.PropertyTypeInputNames, MDs, INPUT_NAME_ENTRIES);
        }

        /// <summary>
        /// Reads the scene descriptions from the Scene_Name table.
        /// </summary>
        public void ReadSceneNames(DeviceConnection theConnection, IProgressIndicator theIndicator)
        {
            theIndicator?.ShowProgress(75, XmlLangDictionary.Get("PROGRESS_READ_SCENENAMES", "Reading scene names..."));
            ReadNames(theConnection, PropertyType.PropertyTypeScene_Name, Scenes, SCENE_NAME_ENTRIES);
            theIndicator?.ShowProgress(100, null);
        }

        /// <summary>
        /// Writes the ECG descriptions to the EVG_Name table.
        /// </summary>
        public void WriteEcgNames(DeviceConnection theConnection, IProgressIndicator theIndicator)
        {
            theIndicator?.ShowProgress(0, XmlLangDictionary.Get("PROGRESS_WRITE_ECGNAMES", "Writing ECG names..."));
            WriteNames(theConnection, PropertyType.PropertyTypeEVG_Name, ECGs, ECG_NAME_ENTRIES);
        }

        /// <summary>
        /// Writes the group descriptions to the Group_Name table.
        /// </summary>
        public void WriteGroupNames(DeviceConnection theConnection, IProgressIndicator theIndicator)
        {
            theIndicator?.ShowProgress(25, XmlLangDictionary.Get("PROGRESS_WRITE_GROUPNAMES", "Writing group names..."));
            WriteNames(theConnection, PropertyType.PropertyTypeGroup_Name, Groups, GROUP_NAME_ENTRIES);
        }

        /// <summary>
        /// Writes the motion/brightness input descriptions to the InputNames table.
        /// </summary>
        public void WriteInputNames(DeviceConnection theConnection, IProgressIndicator theIndicator)
        {
            theIndicator?.ShowProgress(50, XmlLangDictionary.Get("PROGRESS_WRITE_INPUTNAMES", "Writing input names..."));
            WriteNames(theConnection, PropertyType.PropertyTypeInputNames, MDs, INPUT_NAME_ENTRIES);
        }

        /// <summary>
        /// Writes the scene descriptions to the Scene_Name table.
        /// </summary>
        public void WriteSceneNames(DeviceConnection theConnection, IProgressIndicator theIndicator)
        {
            theIndicator?.ShowProgress(75, XmlLangDictionary.Get("PROGRESS_WRITE_SCENENAMES", "Writing scene names..."));
            WriteNames(theConnection, PropertyType.PropertyTypeScene_Name, Scenes, SCENE_NAME_ENTRIES);
            theIndicator?.ShowProgress(100, null);
        }

        /// <summary>
        /// Reads the names of the items from the name table: each item's description takes
        /// theEntries entries, UTF-8 and zero padded.
        /// </summary>
        private static void ReadNames(DeviceConnection theConnection, PropertyType theTable, IReadOnlyList<ControllerItem> theItems, int theEntries)
        {
            var size = theEntries * DeviceConnection.ByteCount(theTable);
            var data = ReadTable(theConnection, theTable, theItems.Count * theEntries);
            for (int i = 0; i < theItems.Count; i++)
            {
                theItems[i].Description = Utils.GetItemName(data, i * size, size);
            }
        }

        /// <summary>
        /// Writes the descriptions of the items to the name table, each cut to the size of its
        /// theEntries entries.
        /// </summary>
        private static void WriteNames(DeviceConnection theConnection, PropertyType theTable, IReadOnlyList<ControllerItem> theItems, int theEntries)
        {
            var size = theEntries * DeviceConnection.ByteCount(theTable);
            var data = new byte[theItems.Count * size];
            for (int i = 0; i < theItems.Count; i++)
            {
                var name = Encoding.UTF8.GetBytes(Utils.TruncateToSize(theItems[i].Description ?? string.Empty, size));
                Array.Copy(name, 0, data, i * size, name.Length);
            }
            WriteTable(theConnection, theTable, data);
        }
        #endregion

        #region Read-back
        /// <summary>
        /// Reads the scenes back from the gateway: fade times, KNX scene numbers and items.
        /// </summary>
        /// <param name="doOverwrite">True replaces every scene; false fills only the scenes that
        /// have no items.</param>
        public void ReadScenes(DeviceConnection theConnection, IProgressIndicator theIndicator, bool doOverwrite)
        {
            theIndicator?.ShowProgress(0, XmlLangDictionary.Get("PROGRESS_READ_SCENES", "Reading scenes..."));
            var fadeTimes = ReadTable(theConnection, PropertyType.PropertyTypeScene_DimmTime, Scenes.Length);
            var sceneNumbers = ReadTable(theConnection, PropertyType.PropertyTypeScene_KnxMap, Scenes.Length);
            var items = Entries(ReadVariableTable(theConnection, PropertyType.PropertyTypeScene_ItemValue), PropertyType.PropertyTypeScene_ItemValue);

            foreach (var scene in Scenes.Where(s => doOverwrite || s.Items.Count == 0))
            {
                scene.ColorFadeTime = (ColourFadeIn)fadeTimes[scene.Index];
                scene.KnxSceneNumber = sceneNumbers[scene.Index];
                UIAction.DoInvoke(() =>
                {
                    scene.Items.Clear();
                    foreach (var entry in items)
                    {
                        var prop = Utils.ToStructure<ETSParameters.SceneItemValue>(entry);
                        var target = ItemOf(prop.ItemIndex);
                        if (prop.Index == scene.Index && target != null)
                        {
                            var item = new SceneItem { Item = target, Value = prop.InitialVal, SettingFlag = (SettingFlags)prop.Flags };
                            if (item.IsColorItem)
                            {
                                item.ColorValue.FromRaw(item.ActiveColorType, entry.Skip(3).Take(4).ToArray());
                            }
                            scene.Items.Add(item);
                        }
                    }
                });
                // The scene now holds what the gateway holds.
                scene.IsDirty = false;
            }
            theIndicator?.ShowProgress(100, null);
        }

        /// <summary>
        /// Reads the effects back from the gateway: modes and steps.
        /// </summary>
        /// <param name="doOverwrite">True replaces every effect; false fills only the effects
        /// that have no steps.</param>
        public void ReadEffects(DeviceConnection theConnection, IProgressIndicator theIndicator, bool doOverwrite)
        {
            theIndicator?.ShowProgress(0, XmlLangDictionary.Get("PROGRESS_READ_EFFECTS", "Reading effects..."));
            var modes = ReadTable(theConnection, PropertyType.PropertyTypeEFX_Mode, Effects.Length);
            var steps = Entries(ReadVariableTable(theConnection, PropertyType.PropertyTypeEFX_Step), PropertyType.PropertyTypeEFX_Step);

            foreach (var effect in Effects.Where(fx => doOverwrite || fx.Steps.Count == 0))
            {
                effect.Mode = modes[effect.Index];
                UIAction.DoInvoke(() =>
                {
                    effect.Steps.Clear();
                    foreach (var entry in steps)
                    {
                        var prop = Utils.ToStructure<ETSParameters.EffectStepProp>(entry);
                        var target = ItemOf(prop.ItemIndex);
                        if (prop.Index == effect.Index && target != null)
                        {
                            var step = new EffectStep { Item = target, Value = prop.InitialVal, SettingFlag = (SettingFlags)prop.Flags,
                                                        Delay = (TimeSpanEnum)prop.Delay, ColorFadeTime = (ColourFadeIn)prop.FadeTime };
                            if (step.IsColorItem)
                            {
                                step.ColorValue.FromRaw(step.ActiveColorType, entry.Skip(3).Take(4).ToArray());
                            }
                            effect.Steps.Add(step);
                        }
                    }
                });
            }
            theIndicator?.ShowProgress(100, null);
        }

        /// <summary>
        /// Reads the templates back from the gateway: commands, mode, overwritable and midnight
        /// reset (carried by each command), and the members.
        /// </summary>
        public void ReadTemplates(DeviceConnection theConnection, IProgressIndicator theIndicator)
        {
            theIndicator?.ShowProgress(0, XmlLangDictionary.Get("PROGRESS_READ_TEMPLATES", "Reading templates..."));
            var commands = Entries(ReadVariableTable(theConnection, PropertyType.PropertyTypeColourC_Event), PropertyType.PropertyTypeColourC_Event);
            var members = ReadTable(theConnection, PropertyType.PropertyTypeColourC_Assign, Templates.Length);

            UIAction.DoInvoke(() =>
            {
                foreach (var tpl in Templates)
                {
                    UpdateTplCmdCount(-tpl.Commands.Count, false);
                    tpl.Commands.Clear();
                }
                foreach (var entry in commands)
                {
                    var prop = Utils.ToStructure<ETSParameters.TemplateProp>(entry);
                    if (prop.ID < Templates.Length)
                    {
                        var tpl = Templates[prop.ID];
                        var cmd = new TplCmd(tpl, TplFunc.None);
                        cmd.InitWithProperty(prop);
                        cmd.setValue(entry.Skip(2).Take(4).ToArray()).setFadeTime(prop.FadeTime).setWeekdays(prop.WeekDays).setDayTime(prop.HM, prop.MM);
                        tpl.Commands.Add(cmd);
                        UpdateTplCmdCount(1, false);
                        tpl.Mode = (TplMode)prop.Mode;
                        tpl.IsOverwritable = prop.Overwritable;
                        tpl.WantMidnightReset = prop.MidnightReset;
                    }
                }
                foreach (var tpl in Templates)
                {
                    tpl.SetMembers(members, tpl.Index);
                }
            });
            foreach (var tpl in Templates)
            {
                // The template now holds what the gateway holds.
                tpl.IsDirty = false;
            }
            theIndicator?.ShowProgress(100, null);
        }

        /// <summary>
        /// The group (0..15) or ECG (16..79) that a scene item or effect step addresses, or null.
        /// </summary>
        private ControllerItem ItemOf(int theItemIndex)
        {
            if (theItemIndex < ECG_ITEM_OFFSET)
            {
                return Groups[theItemIndex];
            }
            return theItemIndex - ECG_ITEM_OFFSET < ECGs.Length ? ECGs[theItemIndex - ECG_ITEM_OFFSET] : null;
        }
        #endregion

        #region Tables
        /// <summary>
        /// Writes entries from the 1-based theIndex on; nothing is written for no entries.
        /// </summary>
        /// <returns>The number of entries written.</returns>
        private static int WriteTable(DeviceConnection theConnection, PropertyType theTable, IEnumerable<byte> theData, int theIndex = 1)
        {
            var data = theData.ToArray();
            var count = data.Length / DeviceConnection.ByteCount(theTable);
            if (count > 0 && !theConnection.WriteProperty(theTable, data, (ushort)theIndex, (ushort)count))
            {
                throw Refused(theTable);
            }
            return count;
        }

        /// <summary>
        /// Writes the entries of a variable table and then its number of valid entries, so that
        /// entries left from an earlier upload drop out.
        /// </summary>
        private static void WriteVariableTable(DeviceConnection theConnection, PropertyType theTable, IEnumerable<byte> theData)
        {
            WriteTableSize(theConnection, theTable, WriteTable(theConnection, theTable, theData));
        }

        private static void WriteTableSize(DeviceConnection theConnection, PropertyType theTable, int theCount)
        {
            if (!theConnection.WritePropertyTableSize(theTable, theCount))
            {
                throw Refused(theTable);
            }
        }

        private static DcaException Refused(PropertyType theTable)
        {
            return new DcaException(DcaException.Kind.Unknown, string.Format(XmlLangDictionary.Get("ERR_WRITE_TABLE", "The device refused the table {0}."), (int)theTable));
        }

        /// <summary>
        /// Reads theCount entries from element 1 on.
        /// </summary>
        private static byte[] ReadTable(DeviceConnection theConnection, PropertyType theTable, int theCount)
        {
            if (theCount == 0)
            {
                return new byte[0];
            }
            var data = theConnection.ReadProperty(theTable, 1, (ushort)theCount);
            if (data.Length != theCount * DeviceConnection.ByteCount(theTable))
            {
                throw new DcaException(DcaException.Kind.Unknown, string.Format(XmlLangDictionary.Get("ERR_READ_TABLE", "The table {0} could not be read from the device."), (int)theTable));
            }
            return data;
        }

        /// <summary>
        /// Reads the valid entries of a variable table.
        /// </summary>
        private static byte[] ReadVariableTable(DeviceConnection theConnection, PropertyType theTable)
        {
            return ReadTable(theConnection, theTable, theConnection.ReadPropertyTableSize(theTable));
        }

        /// <summary>
        /// Splits the bytes read from a table into its entries.
        /// </summary>
        private static List<byte[]> Entries(byte[] theData, PropertyType theTable)
        {
            var size = DeviceConnection.ByteCount(theTable);
            var entries = new List<byte[]>();
            for (int pos = 0; pos + size <= theData.Length; pos += size)
            {
                var entry = new byte[size];
                Array.Copy(theData, pos, entry, 0, size);
                entries.Add(entry);
            }
            return entries;
        }
        #endregion
    }
}
