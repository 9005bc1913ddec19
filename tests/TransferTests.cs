/*
 * Round-trip tests of a channel's transfer to the gateway. Most tests build a model, upload it
 * over one connection and then read the gateway tables back into a fresh DeviceWrapper for the
 * same manager and channel index. Because the read-back lands in a separate object, it proves the
 * data went through the gateway. Other tests check raw table sizes and entries: an empty upload
 * must shrink stale tables, inputs and instances must land at their entries, and names are cut
 * when read back.
 */
using Dalie64.DcaApp;
using Dalie64.DcaApp.Effects;
using Dalie64.DcaApp.Scenes;
using Dalie64.DcaApp.Templates;
using Stubs.Gateway;
using Xunit;
using PropertyType = Dalie64.DcaApp.DeviceConnection.PropertyType;

namespace Dalie64.DcaApp.Tests
{
    public class TransferTests
    {
        [Fact]
        public void UploadedScenesReadBackIntoAFreshModel()
        {
            SimulatedGateway gateway;
            var mgr = TestProject.CreateManager(TestProject.CreateDevice(), out gateway);
            var channel = mgr.DaliChannels[0];
            // Scene 2 is edited while scene 0 stays empty, so the read-back also shows that items
            // don't spill into other scenes.
            var scene = channel.Scenes[2];
            scene.KnxSceneNumber = 40;
            scene.ColorFadeTime = ColourFadeIn.CFadeIn10;
            // Items can point at a group or at a single ECG, and the read-back must resolve each
            // one to the matching object of the reading model.
            scene.Items.Add(new SceneItem { Item = channel.Groups[3], ItemValue = ItemValueEnum.Percent50, KeepValue = true });
            scene.Items.Add(new SceneItem { Item = channel.ECGs[5], ItemValue = ItemValueEnum.Percent100 });
            using (var conn = mgr.GetConnection(true))
            {
                channel.Upload(conn, null);
                // The item table holds one entry per scene item across the whole channel, two
                // here.
                Assert.Equal(2, conn.ReadPropertyTableSize(PropertyType.PropertyTypeScene_ItemValue));

                var fresh = new DeviceWrapper(mgr, 0);
                // The fresh wrapper starts from the default model, and ReadScenes fills it from
                // the tables the upload just wrote.
                fresh.ReadScenes(conn, null, true);

                var read = fresh.Scenes[2];
                Assert.Equal(40, read.KnxSceneNumber);
                Assert.Equal(ColourFadeIn.CFadeIn10, read.ColorFadeTime);
                Assert.Equal(2, read.Items.Count);
                // Assert.Same proves the item refers to the fresh wrapper's own group, not to an
                // object of the uploaded channel.
                Assert.Same(fresh.Groups[3], read.Items[0].Item);
                Assert.Equal(ItemValueEnum.Percent50, read.Items[0].ItemValue);
                Assert.True(read.Items[0].KeepValue);
                Assert.Same(fresh.ECGs[5], read.Items[1].Item);
                Assert.Equal(ItemValueEnum.Percent100, read.Items[1].ItemValue);
                Assert.Empty(fresh.Scenes[0].Items);
            }
        }

        [Fact]
        public void UploadedEffectsAndTemplatesReadBackIntoAFreshModel()
        {
            SimulatedGateway gateway;
            var mgr = TestProject.CreateManager(TestProject.CreateDevice(), out gateway);
            var channel = mgr.DaliChannels[0];
            var effect = channel.Effects[1];
            effect.Mode = 2;
            // The first step sets a delay and a colour fade, and the second keeps its colour; both
            // kinds of option must survive the round trip.
            effect.Steps.Add(new EffectStep { Item = channel.ECGs[1], ItemValue = ItemValueEnum.Percent30, Delay = TimeSpanEnum.TimeSpan5, ColorFadeTime = ColourFadeIn.CFadeIn5 });
            effect.Steps.Add(new EffectStep { Item = channel.Groups[4], ItemValue = ItemValueEnum.Percent100, KeepColor = true });
            var tpl = channel.Templates[1];
            tpl.Mode = TplMode.Controlled;
            tpl.IsOverwritable = true;
            tpl.WantMidnightReset = false;
            // setFadeTime returns the command, so it can close the initializer chain: a value fade
            // for SetValue here, a colour fade for ColourTemp below.
            tpl.Commands.Add(new TplCmd(tpl, TplFunc.SetValue) { MappedScaleValue = 60, CmdHour = 7, CmdMinute = 45, CmdWeekdays = Weekdays.Monday | Weekdays.Friday }.setFadeTime(ValueFadeIn.VFadeIn20));
            var temp = new TplCmd(tpl, TplFunc.ColourTemp) { CmdHour = 22, CmdMinute = 5 }.setFadeTime(ColourFadeIn.CFadeIn30);
            temp.CmdValue.Temperature = 3000;
            tpl.Commands.Add(temp);
            // Membership mixes a group and an ECG, and they are read back in this order.
            tpl.SetMember(channel.Groups[2], true);
            tpl.SetMember(channel.ECGs[10], true);

            using (var conn = mgr.GetConnection(true))
            {
                channel.Upload(conn, null);
                // Two effect steps give two step entries, and both template commands, the value
                // one and the colour one, share the ColourC_Event table.
                Assert.Equal(2, conn.ReadPropertyTableSize(PropertyType.PropertyTypeEFX_Step));
                Assert.Equal(2, conn.ReadPropertyTableSize(PropertyType.PropertyTypeColourC_Event));

                var fresh = new DeviceWrapper(mgr, 0);
                fresh.ReadEffects(conn, null, true);
                fresh.ReadTemplates(conn, null);

                var readFx = fresh.Effects[1];
                Assert.Equal(2, readFx.Mode);
                Assert.Equal(2, readFx.Steps.Count);
                Assert.Same(fresh.ECGs[1], readFx.Steps[0].Item);
                Assert.Equal(ItemValueEnum.Percent30, readFx.Steps[0].ItemValue);
                Assert.Equal(TimeSpanEnum.TimeSpan5, readFx.Steps[0].Delay);
                Assert.Equal(ColourFadeIn.CFadeIn5, readFx.Steps[0].ColorFadeTime);
                Assert.Same(fresh.Groups[4], readFx.Steps[1].Item);
                Assert.True(readFx.Steps[1].KeepColor);
                Assert.Empty(fresh.Effects[0].Steps);

                var readTpl = fresh.Templates[1];
                Assert.Equal(TplMode.Controlled, readTpl.Mode);
                Assert.True(readTpl.IsOverwritable);
                Assert.False(readTpl.WantMidnightReset);
                Assert.Equal(new ControllerItem[] { fresh.Groups[2], fresh.ECGs[10] }, readTpl.Members);
                Assert.Equal(2, readTpl.Commands.Count);
                var value = readTpl.Commands[0];
                Assert.Equal(TplFunc.SetValue, value.CmdFunc);
                Assert.Equal(60, value.MappedScaleValue);
                Assert.Equal(ValueFadeIn.VFadeIn20, value.CmdFadeTime.VFadeTime);
                // Hour and minute are compared as bytes, so the time must come back as exactly 7
                // and 45.
                Assert.Equal(new byte[] { 7, 45 }, new[] { value.CmdHour, value.CmdMinute });
                Assert.Equal(Weekdays.Monday | Weekdays.Friday, value.CmdWeekdays);
                var colour = readTpl.Commands[1];
                Assert.Equal(TplFunc.ColourTemp, colour.CmdFunc);
                Assert.Equal(3000, colour.CmdValue.Temperature);
                Assert.Equal(ColourFadeIn.CFadeIn30, colour.CmdFadeTime.CFadeTime);
                Assert.Equal(new byte[] { 22, 5 }, new[] { colour.CmdHour, colour.CmdMinute });
                // Template 0 was never given commands, so it reads back with none.
                Assert.Empty(fresh.Templates[0].Commands);
            }
        }

        [Fact]
        public void TemplateTimeSetAfterTheFlagsKeepsThem()
        {
            // The flags are set first and the time second; the minute write must leave the mode
            // and both flags as they were, which the asserts below check one by one.
            var prop = new ETSParameters.TemplateProp { Mode = 2, Overwritable = true, MidnightReset = false };
            prop.Minute = 45;
            Assert.Equal(45, prop.Minute);
            Assert.Equal(2, prop.Mode);
            Assert.True(prop.Overwritable);
            Assert.False(prop.MidnightReset);
        }

        [Fact]
        public void UploadOfAnEmptyChannelEmptiesTheVariableTables()
        {
            SimulatedGateway gateway;
            var mgr = TestProject.CreateManager(TestProject.CreateDevice(), out gateway);
            // Entries are planted in five tables at indexes above zero, so each table is non-empty
            // before the upload.
            gateway.SetEntry(0, (byte)PropertyType.PropertyTypeScene_ItemValue, 5, new byte[8]);
            gateway.SetEntry(0, (byte)PropertyType.PropertyTypeColourC_Event, 3, new byte[10]);
            gateway.SetEntry(0, (byte)PropertyType.PropertyTypeEFX_Step, 2, new byte[10]);
            gateway.SetEntry(0, (byte)PropertyType.PropertyTypeInputTable, 4, new byte[6]);
            gateway.SetEntry(0, (byte)PropertyType.PropertyTypeInstanceTable, 7, new byte[8]);
            using (var conn = mgr.GetConnection(true))
            {
                // A channel with nothing configured still writes every variable table, shrinking
                // each one to zero instead of keeping the old entries.
                mgr.DaliChannels[0].Upload(conn, null);
                Assert.Equal(0, conn.ReadPropertyTableSize(PropertyType.PropertyTypeScene_ItemValue));
                Assert.Equal(0, conn.ReadPropertyTableSize(PropertyType.PropertyTypeColourC_Event));
                Assert.Equal(0, conn.ReadPropertyTableSize(PropertyType.PropertyTypeEFX_Step));
                Assert.Equal(0, conn.ReadPropertyTableSize(PropertyType.PropertyTypeInputTable));
                Assert.Equal(0, conn.ReadPropertyTableSize(PropertyType.PropertyTypeInstanceTable));
            }
        }

        [Fact]
        public void UploadWritesTheInputsAndTheirLinkedInstances()
        {
            SimulatedGateway gateway;
            var mgr = TestProject.CreateManager(TestProject.CreateDevice(), out gateway);
            var channel = mgr.DaliChannels[0];
            // A button input with 2 buttons and 3 instances, loaded from XML in the form the
            // project stores it.
            var pb = TestProject.Button(channel, 2, 3);
            channel.PBs.Add(pb);
            // Input 1 gets a three-byte address, with two instances starting at index 4.
            channel.DevInputs[1].AssignProperty(new ETSParameters.DevInputProp { LongAdr = 0x123456, InstanceCount = 2, StartIdx = 4 });
            // Instance 5 is linked to the button's first input item; 9 is the first argument.
            channel.DevInstance(5).UpdateInstance(9, (byte)DevInputInstance.InstanceEnumType.PushButton, 1, 0, pb.InputItems[0]);
            using (var conn = mgr.GetConnection(true))
            {
                channel.Upload(conn, null);
                // Table sizes follow the highest entry written: input 1 sits at entry 2 and
                // instance 5 at entry 6, one above their indexes.
                Assert.Equal(2, conn.ReadPropertyTableSize(PropertyType.PropertyTypeInputTable));
                Assert.Equal(6, conn.ReadPropertyTableSize(PropertyType.PropertyTypeInstanceTable));
            }
            // The address is written high byte first, followed by the instance count, the start
            // index and a zero byte.
            Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 2, 4, 0 }, gateway.GetEntry(0, (byte)PropertyType.PropertyTypeInputTable, 2));
            var instance = gateway.GetEntry(0, (byte)PropertyType.PropertyTypeInstanceTable, 6);
            // Only the first three bytes of the instance entry are compared here, and 9 is the
            // first argument given to UpdateInstance.
            Assert.Equal(new byte[] { 9, 1, 1 }, new[] { instance[0], instance[1], instance[2] });
            // Byte 6 carries both counts of the push button: 2 buttons (low nibble), 3 instances.
            Assert.Equal(0x32, instance[6]);
        }

        [Fact]
        public void NamesWrittenReadBackCutToTheirEntries()
        {
            SimulatedGateway gateway;
            var mgr = TestProject.CreateManager(TestProject.CreateDevice(), out gateway);
            var channel = mgr.DaliChannels[0];
            // A motion detector input is added by hand so that there is an input to name. The
            // fresh wrapper below gets one too, or it would have no input to read the name into.
            channel.MDs.Add(new MdInput(channel, 0));
            channel.ECGs[63].Description = "Lobby";
            // This group name is longer than its entry and has non-ASCII letters, which shows
            // where the cut lands.
            channel.Groups[15].Description = "Große Halle Nordflügel";
            channel.MDs[0].Description = "Corridor";
            channel.Scenes[1].Description = "Evening light";
            using (var conn = mgr.GetConnection(true))
            {
                // Names are written with one call for each kind, ECGs, groups, inputs and scenes,
                // and read back with the matching Read call.
                channel.WriteEcgNames(conn, null);
                channel.WriteGroupNames(conn, null);
                channel.WriteInputNames(conn, null);
                channel.WriteSceneNames(conn, null);

                var fresh = new DeviceWrapper(mgr, 0);
                fresh.MDs.Add(new MdInput(fresh, 0));
                fresh.ReadEcgNames(conn, null);
                fresh.ReadGroupNames(conn, null);
                fresh.ReadInputNames(conn, null);
                fresh.ReadSceneNames(conn, null);
                Assert.Equal("Lobby", fresh.ECGs[63].Description);
                // The group name is cut after 18 characters, just before the ü, and the scene name
                // after 10.
                Assert.Equal("Große Halle Nordfl", fresh.Groups[15].Description);
                Assert.Equal("Corridor", fresh.MDs[0].Description);
                Assert.Equal("Evening li", fresh.Scenes[1].Description);
                // An ECG that was never named reads back as an empty string.
                Assert.Equal("", fresh.ECGs[0].Description);
            }
        }
    }
}
