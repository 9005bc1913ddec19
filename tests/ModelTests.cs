/*
 * Exercises the channel model without gateway traffic. It covers how ETS module parameters link to
 * groups and ECG slots and follow edits in both directions, and how gears are assigned, grouped,
 * replaced by dummies and deleted. It also covers how inputs, templates and the XML snapshot keep
 * their state. LinkModules calls ChannelManager's private link step by reflection; after it,
 * modules added to or removed from the device are linked or unlinked as they change, until the
 * manager is disposed. Gear makes a short address look present, so the assignment methods have a
 * gear to work on.
 */
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using Dalie64.DcaApp.Effects;
using Dalie64.DcaApp.Scenes;
using Dalie64.DcaApp.Templates;
using Knx.Ets.Sdk.Product;
using Knx.Ets.Sdk.Project;
using Stubs.Gateway;
using Xunit;

namespace Dalie64.DcaApp.Tests
{
    /// <summary>
    /// The channel model as ChannelManager joins it: ETS parameter links, ECG assignment and
    /// grouping, and the project snapshot.
    /// </summary>
    public class ModelTests
    {
        /// <summary>
        /// The simulated gateway is dropped; these tests use only the model.
        /// </summary>
        private static ChannelManager Manager(Device theDevice)
        {
            SimulatedGateway gateway;
            return TestProject.CreateManager(theDevice, out gateway);
        }

        /// <summary>Runs the link step of ChannelManager.Initialize (private; Initialize itself needs WPF).</summary>
        private static void LinkModules(ChannelManager theManager)
        {
            // The method is looked up by name, so renaming LinkModuleParameter makes GetMethod
            // return null and the Invoke throw a NullReferenceException.
            typeof(ChannelManager).GetMethod("LinkModuleParameter", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(theManager, null);
        }

        private static ModuleInstance EcgModule(int theNumber, params ParameterInstanceRef[] theParameters)
        {
            // The module's Index counts from 1: module 1 links ECGs[0], module 2 ECGs[1] and
            // module 3 ECGs[2].
            var module = new ModuleInstance("ModuleECG", new ModuleArgument("Index", theNumber));
            foreach (var p in theParameters)
            {
                module.ParameterInstanceRefs.Add(p);
            }
            return module;
        }

        /// <summary>Makes the gear at the short address present, as read from the gateway.</summary>
        private static DevECG Gear(DeviceWrapper theChannel, int theAddress)
        {
            var gear = theChannel.DevECGs[theAddress];
            // For example, address 5 gets long address 0x100005, and RefreshDeviceEcgs then lists
            // the gear among the unlinked ones.
            gear.Type = 6;
            gear.GroupIndex = Group.GROUP_UNASSIGNED;
            gear.LongAddress = 0x100000 + theAddress;
            return gear;
        }

        [Fact]
        public void ModuleParametersLinkAndEditsGoBothWays()
        {
            // The group module's Index 3 maps to Groups[2], while the ECG group parameter's value
            // 2 means Groups[2] directly.
            var groupDesc = new ParameterInstanceRef("M-0001_A-0001-01-0000_GRP-3_P-1_R-1", "DCA-GRP-" + ETSParameters.ETS_PARAM_DESCRIPTION, "Hall", new ParameterTypeText(160));
            var grp = new ModuleInstance("ModuleGRP", new ModuleArgument("Index", 3));
            grp.ParameterInstanceRefs.Add(groupDesc);
            var assign1 = TestProject.Param("DCE-ECG-" + ETSParameters.ETS_PARAM_GROUPASSIGN, 2);
            // A parameter pair (same id up to the last '-') serves the two DALI channels.
            var pair0 = new ParameterInstanceRef("M-0001_A-0001-01-0000_ECG-1_P-90_R-1", "DCE-ECG-" + ETSParameters.ETS_PARAM_DESCRIPTION, "Line 1");
            // R-1 goes to channel 0 and R-2 to channel 1 of the two-channel device.
            var pair1 = new ParameterInstanceRef("M-0001_A-0001-01-0000_ECG-1_P-90_R-2", "DCE-ECG-" + ETSParameters.ETS_PARAM_DESCRIPTION, "Line 2");
            var device = TestProject.CreateDevice(2);
            device.ModuleInstances.Add(grp);
            device.ModuleInstances.Add(EcgModule(1, assign1, pair0, pair1));
            var mgr = Manager(device);
            var channel = mgr.DaliChannels[0];

            // Linking reads the current parameter values into the model and keeps following later
            // edits.
            LinkModules(mgr);
            Assert.Equal("Hall", channel.Groups[2].Description);
            Assert.Equal("Line 1", channel.ECGs[0].Description);
            Assert.Equal("Line 2", mgr.DaliChannels[1].ECGs[0].Description);
            // The group assignment of ETS puts the ECG into its group.
            Assert.Same(channel.Groups[2], channel.ECGs[0].Group);
            Assert.Equal(8, channel.PBs.Count);

            // A module added in ETS is linked, and edits of its parameters reach the ECG.
            var desc2 = TestProject.Param("DCE-ECG-" + ETSParameters.ETS_PARAM_DESCRIPTION, "Desk");
            var cct2 = TestProject.Param("DCE-ECG-CC-ColourControlType", 0);
            // Adding the module after linking is enough to link it; LinkModules is not called a
            // second time.
            device.ModuleInstances.Add(EcgModule(2, desc2, cct2));
            var ecg2 = channel.ECGs[1];
            Assert.Equal("Desk", ecg2.Description);
            desc2.Value = "Window";
            Assert.Equal("Window", ecg2.Description);
            // A change of the colour control type parameter reaches the slot's EtsColorSetting.
            cct2.Value = (int)ETSParameters.EtsColorType.ColorTemperature;
            Assert.Equal(ETSParameters.EtsColorType.ColorTemperature, ecg2.EtsColorSetting);
            // The new group parameter value moves the slot out of group 2 and into group 5;
            // GROUP_UNASSIGNED then takes it out of any group.
            assign1.Value = 5;
            Assert.Same(channel.Groups[5], channel.ECGs[0].Group);
            Assert.DoesNotContain(channel.ECGs[0], channel.Groups[2].ECGList);
            assign1.Value = Group.GROUP_UNASSIGNED;
            Assert.Null(channel.ECGs[0].Group);

            // Model edits are written back.
            channel.Groups[2].Description = "Lobby";
            // Writing the model property updates the ETS parameter value.
            Assert.Equal("Lobby", groupDesc.Value);

            // After disposal ETS edits no longer reach the items, and a module added later reaches
            // only the manager of the view opened again.
            mgr.Dispose();
            desc2.Value = "Gone";
            Assert.NotEqual("Gone", ecg2.Description);
            var mgr2 = Manager(device);
            LinkModules(mgr2);
            device.ModuleInstances.Add(EcgModule(3, TestProject.Param("DCE-ECG-" + ETSParameters.ETS_PARAM_DESCRIPTION, "Door")));
            Assert.Equal("Door", mgr2.DaliChannels[0].ECGs[2].Description);
        }

        [Fact]
        public void RemovedModuleReleasesItsSlotForTheModuleAddedAgain()
        {
            var text = new ParameterTypeText(160);
            // The first description parameter; the module added again uses another id, P-8.
            var oldDesc = new ParameterInstanceRef("M-0001_A-0001-01-0000_ECG-1_P-7_R-1", "DCE-ECG-" + ETSParameters.ETS_PARAM_DESCRIPTION, "Old", text);
            var device = TestProject.CreateDevice(1);
            var module = EcgModule(1, oldDesc);
            device.ModuleInstances.Add(module);
            var mgr = Manager(device);
            LinkModules(mgr);
            var channel = mgr.DaliChannels[0];
            var ecg = channel.ECGs[0];
            var gear = Gear(channel, 5);
            // The new gear is listed among the unlinked gears before it is assigned to slot 0.
            channel.RefreshDeviceEcgs();
            channel.AssignEcg(ecg, gear);

            // Removing the module unlinks slot 0 from its gear, which gets UNASSIGNED_ADDR and
            // returns to DeviceEcgs.
            device.ModuleInstances.Remove(module);
            Assert.Null(ecg.DeviceEcg);
            Assert.Equal(DevECG.UNASSIGNED_ADDR, gear.EtsIndex);
            Assert.Contains(gear, channel.DeviceEcgs);

            var newDesc = new ParameterInstanceRef("M-0001_A-0001-01-0000_ECG-1_P-8_R-1", "DCE-ECG-" + ETSParameters.ETS_PARAM_DESCRIPTION, "New", text);
            // The new module with the same Index takes slot 0 again and binds it to its own
            // parameter, while the old parameter keeps "Old".
            device.ModuleInstances.Add(EcgModule(1, newDesc));
            Assert.Equal("New", ecg.Description);
            newDesc.Value = "Edited";
            Assert.Equal("Edited", ecg.Description);
            ecg.Description = "Model";
            Assert.Equal("Model", newDesc.Value);
            Assert.Equal("Old", oldDesc.Value);
        }

        [Fact]
        public void GroupsFollowTheEtsParametersAfterAClear()
        {
            var device = TestProject.CreateDevice(1);
            // Group parameter 0 puts slot 0 into Groups[0].
            device.ModuleInstances.Add(EcgModule(1, TestProject.Param("DCE-ECG-" + ETSParameters.ETS_PARAM_GROUPASSIGN, 0)));
            var mgr = Manager(device);
            LinkModules(mgr);
            var channel = mgr.DaliChannels[0];
            Assert.Same(channel.Groups[0], channel.ECGs[0].Group);

            // ClearXML clears each channel, then Initialize links the modules again.
            channel.Clear();
            LinkModules(mgr);
            Assert.Same(channel.Groups[0], channel.ECGs[0].Group);
        }

        [Fact]
        public void AssignmentAndGroupingWriteTheGroupParameter()
        {
            var assign = TestProject.Param("DCE-ECG-" + ETSParameters.ETS_PARAM_GROUPASSIGN, Group.GROUP_UNASSIGNED);
            var device = TestProject.CreateDevice(1);
            device.ModuleInstances.Add(EcgModule(1, assign));
            var mgr = Manager(device);
            LinkModules(mgr);
            var channel = mgr.DaliChannels[0];
            var ecg = channel.ECGs[0];
            var gear = Gear(channel, 5);
            var other = Gear(channel, 9);
            // Both gears are listed in short address order before any assignment.
            channel.RefreshDeviceEcgs();
            Assert.Equal(new[] { gear, other }, channel.DeviceEcgs);

            // The slot index 0 becomes the gear's EtsIndex, the parameter changes from unassigned
            // to GROUP_SINGLE, and the gear leaves DeviceEcgs.
            channel.AssignEcg(ecg, gear);
            Assert.Same(gear, ecg.DeviceEcg);
            Assert.Equal(0, gear.EtsIndex);
            Assert.Equal(Group.GROUP_SINGLE, assign.Value);
            Assert.Equal(new[] { other }, channel.DeviceEcgs);

            // Grouping the slot writes 3 to the parameter and to the linked gear's GroupIndex;
            // UnlinkGroup then sets the parameter back to single.
            channel.Groups[3].AddECG(ecg);
            Assert.Equal(3, assign.Value);
            Assert.Equal(3, gear.GroupIndex);
            ecg.UnlinkGroup();
            Assert.Equal(Group.GROUP_SINGLE, assign.Value);

            // Another gear on the same slot sends the first one back to the device tree.
            channel.AssignEcg(ecg, other);
            Assert.Equal(new[] { gear }, channel.DeviceEcgs);
            Assert.Equal(DevECG.UNASSIGNED_ADDR, gear.EtsIndex);

            // After UnassignEcg the parameter is GROUP_UNASSIGNED again and both gears are back in
            // the list.
            channel.UnassignEcg(ecg, true);
            Assert.Null(ecg.DeviceEcg);
            Assert.Equal(Group.GROUP_UNASSIGNED, assign.Value);
            Assert.Equal(new[] { gear, other }, channel.DeviceEcgs);
        }

        [Fact]
        public void DummiesFillTheFreeSlotsAndDeletingFreesOne()
        {
            var channel = Manager(TestProject.CreateDevice(1)).DaliChannels[0];
            var gear = Gear(channel, 0);
            // One linked gear leaves 63 of the 64 short addresses free.
            channel.AssignEcg(channel.ECGs[4], gear);
            Assert.Equal(63, channel.FreeDevEcgSlots);

            for (int i = 0; i < 63; i++)
            {
                // The 63 dummies fill the free addresses, and DevECGs[1] is one of them; the 64th
                // call returns false.
                Assert.True(channel.CreateDummyEcg());
            }
            Assert.False(channel.CreateDummyEcg());
            Assert.Equal(0, channel.FreeDevEcgSlots);
            Assert.True(channel.DevECGs[1].IsDummy);
            // DeviceEcgs holds the 63 dummies but not the gear linked to slot 4.
            Assert.Equal(63, channel.DeviceEcgs.Count);

            // Deleting the gear unlinks slot 4 and frees its address.
            channel.DeleteDeviceECG(gear);
            Assert.Null(channel.ECGs[4].DeviceEcg);
            Assert.Equal(1, channel.FreeDevEcgSlots);
            Assert.DoesNotContain(gear, channel.DeviceEcgs);
        }

        [Fact]
        public void DisposedSceneItemAndEffectStepLeaveTheirTargetsToTheChannel()
        {
            var channel = Manager(TestProject.CreateDevice(1)).DaliChannels[0];
            // The slot is in group 2 before a scene item and an effect step point at it and at the
            // group.
            channel.Groups[2].AddECG(channel.ECGs[0]);
            var item = new SceneItem { Item = channel.ECGs[0] };
            var step = new EffectStep { Item = channel.Groups[2] };

            // Disposing them must not undo the group membership they refer to.
            item.Dispose();
            step.Dispose();

            Assert.Same(channel.Groups[2], channel.ECGs[0].Group);
            Assert.Equal(new[] { channel.ECGs[0] }, channel.Groups[2].ECGList);
        }

        [Fact]
        public void GearTextsErrorsAndDummyAssignment()
        {
            var channel = Manager(TestProject.CreateDevice(1)).DaliChannels[0];
            var gear = Gear(channel, 3);
            gear.Type = (int)DevECG.LampType.Coloured;
            gear.SubType = (byte)DevECG.SubTypeFlags.DT51;
            Assert.Equal("DT51", gear.SubTypeText);

            // A combined state that includes ErrorLamp counts as an error.
            gear.State = DevECG.DeviceStates.ErrorLamp | DevECG.DeviceStates.Lifetime;
            Assert.True(gear.HasError);

            channel.CreateDummyEcg();
            // The dummy is read at DevECGs[0]; setting IsAssigned adds GROUP_SINGLE to its dummy
            // flag.
            var dummy = channel.DevECGs[0];
            dummy.IsAssigned = true;
            Assert.Equal(Group.GROUP_SINGLE | Group.GROUP_DUMMY, dummy.GroupIndex);
        }

        [Fact]
        public void InputsKeepTheirLinkedInstancesWhenTheCountsShrink()
        {
            var channel = Manager(TestProject.CreateDevice(1)).DaliChannels[0];
            // A key's items are numbered key × count + instance: key 1, instance 2 is item 5 with
            // 3 instances and item 3 with 2.
            var pb = TestProject.Button(channel, 1, 3);
            pb.InitProperties();
            // Key 1, instance 2 is linked; under two instances it moves to the key's free instance 1.
            var button = pb.InputItems[5];
            // Channel instance 5 is linked to that item; after the shrink it must still point at
            // the same object.
            channel.DevInstance(5).UpdateInstance(9, (byte)DevInputInstance.InstanceEnumType.PushButton, 2, 0, button);
            pb.NumberOfInstances = 2;
            Assert.Same(button, pb.InputItems[3]);
            Assert.Same(button, channel.DevInstance(5).LinkedItem);

            // 2 motion + 3 brightness become 1 + 1: the first brightness instance stays linked,
            // the third one is released.
            var md = new MdInput(channel, 0);
            // Motion items come first: with 2 + 3, items 2 to 4 are brightness, so item 2 is the
            // first brightness item and item 4 the third.
            md.SetCodedInstanceCount(0x32);
            var kept = md.InputItems[2];
            channel.DevInstance(10).UpdateInstance(9, (byte)DevInputInstance.InstanceEnumType.BrightnessSensor, 0, 0, kept);
            channel.DevInstance(11).UpdateInstance(9, (byte)DevInputInstance.InstanceEnumType.BrightnessSensor, 2, 0, md.InputItems[4]);
            // After 1 + 1, item 1 is the only brightness item, so the kept link moves there and
            // instance 11's link is released.
            md.SetCodedInstanceCount(0x11);
            Assert.Same(kept, md.InputItems[1]);
            Assert.Same(kept, channel.DevInstance(10).LinkedItem);
            Assert.Null(channel.DevInstance(11).LinkedItem);
        }

        [Fact]
        public void InputInstancesKeepTheirTypeAndTheNotPresentFlag()
        {
            // The constructor keeps the EventingSensor type byte as given.
            var eventing = new DevInputInstance(0, 1, (byte)DevInputInstance.InstanceEnumType.EventingSensor, 0, 0, null);
            Assert.Equal(DevInputInstance.InstanceEnumType.EventingSensor, eventing.InstanceType);

            // A clear marks the push button instances not present, and saving keeps that flag.
            var channel = Manager(TestProject.CreateDevice(1)).DaliChannels[0];
            var pb = TestProject.Button(channel, 1, 1);
            channel.PBs.Add(pb);
            // Clear sets NotPresent on the button's items, and Serialize writes that flag into the
            // flags attribute.
            channel.Clear();
            var saved = channel.Serialize(false);
            Assert.Equal(ControllerItem.CommissioningFlag.NotPresent, pb.InputItems[0].CommissionFlag);
            Assert.Equal("0", ((XmlElement)saved.SelectSingleNode("//EtsInstance")).GetAttribute("flags"));
        }

        [Fact]
        public void SnapshotSurvivesTheProjectBlob()
        {
            var device = TestProject.CreateDevice(1);
            var mgr = Manager(device);
            var channel = mgr.DaliChannels[0];
            // Each part of the snapshot gets a non-default value, so the XML comparison covers it:
            // the restore flag, a group name, a grouped gear, an ungrouped gear, a dummy, a scene,
            // an effect, a template and a motion input.
            channel.CanRestore = true;
            channel.Groups[2].Description = "Hall";
            channel.AssignEcg(channel.ECGs[0], Gear(channel, 5));
            channel.Groups[2].AddECG(channel.ECGs[0]);
            channel.AssignEcg(channel.ECGs[1], Gear(channel, 6));
            channel.CreateDummyEcg();
            channel.AssignEcg(channel.ECGs[2], channel.DevECGs[0]);
            // Gear 7 stays unlinked and must come back in DeviceEcgs.
            Gear(channel, 7);
            // Adding an item marks the scene edited, which needs WPF; the scene's reader doesn't.
            var sceneXml = new XmlDocument();
            sceneXml.LoadXml("<Scene index='3' knxScene='12'><SceneItem itemtype='Dalie64.DcaApp.Group' itemindex='2' value='50'/></Scene>");
            channel.Scenes[3].InitWithXml(channel, sceneXml.DocumentElement);
            var step = new EffectStep { Item = channel.ECGs[1], Delay = TimeSpanEnum.TimeSpan5 };
            channel.Effects[1].Steps.Add(step);
            channel.Effects[1].Mode = 2;
            var tpl = channel.Templates[0];
            tpl.Mode = TplMode.Controlled;
            tpl.Description = "Night";
            tpl.Members.Add(channel.Groups[2]);
            tpl.WantMidnightReset = false;
            tpl.IsDirty = false; // a template without commands always loads clean
            var md = new MdInput(channel, 0);
            channel.MDs.Add(md);
            md.Description = "Corridor";

            // PersistData stores the channel's XML in the device's BACKUP_STORE binary data.
            mgr.PersistData(channel);

            // Read back the way InitDevice does.
            var bytes = device.BinaryDatas[DeviceWrapper.BACKUP_STORE].Data;
            var doc = new XmlDocument();
            // The blob is decoded as UTF-16 text before it is parsed as XML.
            doc.InnerXml = Encoding.Unicode.GetString(bytes);
            var copy = Manager(device).DaliChannels[0];
            // A channel of a new manager on the same device reads the snapshot.
            copy.Initialize(doc.DocumentElement, null);

            // Equal serialized XML shows nothing was lost. The asserts below check that the links
            // point at the copy's own objects, which equal text alone would not prove.
            Assert.Equal(channel.Serialize(false).InnerXml, copy.Serialize(false).InnerXml);
            Assert.True(copy.CanRestore);
            Assert.Same(copy.DevECGs[5], copy.ECGs[0].DeviceEcg);
            Assert.Equal(new[] { copy.ECGs[0] }, copy.Groups[2].ECGList);
            Assert.True(copy.ECGs[2].DeviceEcg.IsDummy);
            Assert.Equal(new[] { copy.DevECGs[7] }, copy.DeviceEcgs);
            Assert.Same(copy.Groups[2], copy.Scenes[3].Items.Single().Item);
            Assert.Same(copy.ECGs[1], copy.Effects[1].Steps.Single().Item);
            Assert.Equal(new ControllerItem[] { copy.Groups[2] }, copy.Templates[0].Members);
            Assert.False(copy.Templates[0].WantMidnightReset);
            Assert.Equal("Corridor", copy.MDs[0].Description);

            // Clear empties what the snapshot held.
            copy.Clear();
            // Clear must release every link the snapshot made, leaving all 64 addresses free and
            // CanRestore false.
            Assert.All(copy.ECGs, ecg => Assert.Null(ecg.DeviceEcg));
            Assert.Empty(copy.Groups[2].ECGList);
            Assert.Empty(copy.DeviceEcgs);
            Assert.Equal(64, copy.FreeDevEcgSlots);
            Assert.Empty(copy.Scenes[3].Items);
            Assert.Empty(copy.Effects[1].Steps);
            Assert.Empty(copy.Templates[0].Members);
            Assert.False(copy.CanRestore);
        }

        [Fact]
        public void TemplateWithAnUnknownModeOrFunctionNameLoadsTheRest()
        {
            var channel = Manager(TestProject.CreateDevice(1)).DaliChannels[0];
            var doc = new XmlDocument();
            // Template 0 has a mode the enum lacks, and template 1 has a command with an unknown
            // function before a known one.
            doc.LoadXml("<templates><Tpl index='0' mode='Later' description='Night'/>" +
                        "<Tpl index='1' isOverwritable='True'><Commands><TplCmd func='Later'/><TplCmd func='SetValue' time='07:30'/></Commands></Tpl></templates>");
            var first = channel.Templates[0];
            var second = channel.Templates[1];

            first.InitWithXml(channel, (XmlElement)doc.DocumentElement.ChildNodes[0]);
            second.InitWithXml(channel, (XmlElement)doc.DocumentElement.ChildNodes[1]);

            Assert.Equal("Night", first.Description);
            // The unknown command is skipped and the known one is kept.
            Assert.Equal(TplFunc.SetValue, second.Commands.Single().CmdFunc);
            Assert.True(second.IsOverwritable);
            first.WantMidnightReset = false;
            // Changing WantMidnightReset on the loaded template marks it dirty.
            Assert.True(first.IsDirty);
        }

        [Fact]
        public void OldSnapshotGoesToTheOldReadersAndUnknownElementsAreSkipped()
        {
            var doc = new XmlDocument();
            // The XML holds an unknown top-level element, a group with index 40, an Unknown child
            // among the ECGs, and an effect whose delay is a separate step element.
            doc.LoadXml(
                "<device><extra/><groups><Group index='1' description='Old'/><Group index='40'/></groups>" +
                "<ecgs><ECG index='3' groupindex='1' deviceecgindex='7' address='1193046' type='6'/><Unknown index='4'/></ecgs>" +
                "<effects><Effect index='0'><EffectStep itemtype='X.ECG' itemindex='3' value='100'/><EffectStep itemtype='X.Delay' time='TimeSpan8'/></Effect></effects></device>");
            var channel = Manager(TestProject.CreateDevice(1)).DaliChannels[0];

            // The ECG element carries its gear inline: deviceecgindex 7 and address 1193046, which
            // is 0x123456.
            channel.Initialize(doc.DocumentElement, null);

            var ecg = channel.ECGs[3];
            Assert.Same(channel.DevECGs[7], ecg.DeviceEcg);
            Assert.Equal(0x123456, ecg.DeviceEcg.LongAddress);
            Assert.Same(channel.Groups[1], ecg.Group);
            Assert.Equal("Old", channel.Groups[1].Description);
            // The gear is linked to slot 3, so DeviceEcgs is empty.
            Assert.Empty(channel.DeviceEcgs);
            var step = channel.Effects[0].Steps.Single();
            // The separate delay element becomes the Delay of the step before it, so only one step
            // remains.
            Assert.Same(ecg, step.Item);
            Assert.Equal(TimeSpanEnum.TimeSpan8, step.Delay);
        }
    }
}
