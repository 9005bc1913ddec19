using Dalie64.DcaApp;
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
        public void UploadedScenesAndTemplatesReadBackIntoAFreshModel()
        {
            SimulatedGateway gateway;
            var mgr = TestProject.CreateManager(TestProject.CreateDevice(), out gateway);
            var channel = mgr.DaliChannels[0];
            var tpl = channel.Templates[1];
            tpl.Mode = TplMode.Controlled;
            tpl.IsOverwritable = true;
            tpl.WantMidnightReset = false;
            tpl.Commands.Add(new TplCmd(tpl, TplFunc.SetValue) { MappedScaleValue = 60, CmdHour = 7, CmdMinute = 45, CmdWeekdays = Weekdays.Monday | Weekdays.Friday }.setFadeTime(ValueFadeIn.VFadeIn20));
            var temp = new TplCmd(tpl, TplFunc.ColourTemp) { CmdHour = 22, CmdMinute = 5 }.setFadeTime(ColourFadeIn.CFadeIn30);
            temp.CmdValue.Temperature = 3000;
            tpl.Commands.Add(temp);
            tpl.SetMember(channel.Groups[2], true);
            tpl.SetMember(channel.ECGs[10], true);

            using (var conn = mgr.GetConnection(true))
            {
                channel.Upload(conn, null);
                Assert.Equal(2, conn.ReadPropertyTableSize(PropertyType.PropertyTypeColourC_Event));

                var fresh = new DeviceWrapper(mgr, 0);
                fresh.ReadTemplates(conn, null);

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
                Assert.Equal(new byte[] { 7, 45 }, new[] { value.CmdHour, value.CmdMinute });
                Assert.Equal(Weekdays.Monday | Weekdays.Friday, value.CmdWeekdays);
                var colour = readTpl.Commands[1];
                Assert.Equal(TplFunc.ColourTemp, colour.CmdFunc);
                Assert.Equal(3000, colour.CmdValue.Temperature);
                Assert.Equal(ColourFadeIn.CFadeIn30, colour.CmdFadeTime.CFadeTime);
                Assert.Equal(new byte[] { 22, 5 }, new[] { colour.CmdHour, colour.CmdMinute });
                Assert.Empty(fresh.Templates[0].Commands);
            }
        }

        [Fact]
        public void UploadOfAnEmptyChannelEmptiesTheVariableTables()
        {
            SimulatedGateway gateway;
            var mgr = TestProject.CreateManager(TestProject.CreateDevice(), out gateway);
            gateway.SetEntry(0, (byte)PropertyType.PropertyTypeScene_ItemValue, 5, new byte[8]);
            gateway.SetEntry(0, (byte)PropertyType.PropertyTypeColourC_Event, 3, new byte[10]);
            using (var conn = mgr.GetConnection(true))
            {
                mgr.DaliChannels[0].Upload(conn, null);
                Assert.Equal(0, conn.ReadPropertyTableSize(PropertyType.PropertyTypeScene_ItemValue));
                Assert.Equal(0, conn.ReadPropertyTableSize(PropertyType.PropertyTypeColourC_Event));
            }
        }

        [Fact]
        public void NamesWrittenReadBackCutToTheirEntries()
        {
            SimulatedGateway gateway;
            var mgr = TestProject.CreateManager(TestProject.CreateDevice(), out gateway);
            var channel = mgr.DaliChannels[0];
            channel.MDs.Add(new MdInput(channel, 0));
            channel.ECGs[63].Description = "Lobby";
            channel.Groups[15].Description = "Große Halle Nordflügel";
            channel.MDs[0].Description = "Corridor";
            channel.Scenes[1].Description = "Evening light";
            using (var conn = mgr.GetConnection(true))
            {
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
                Assert.Equal("Große Halle Nordfl", fresh.Groups[15].Description);
                Assert.Equal("Corridor", fresh.MDs[0].Description);
                Assert.Equal("Evening li", fresh.Scenes[1].Description);
                Assert.Equal("", fresh.ECGs[0].Description);
            }
        }
    }
}
