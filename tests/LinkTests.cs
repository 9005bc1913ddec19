/*
 * Checks that commands sent from a channel reach the simulated gateway and change what later reads
 * return, both on an open connection and without one. Most tests install two gears on the gateway
 * directly and then send direct commands. The effect is then read from the status tables or from
 * the simulated gear, so the gateway is both the target and the witness. The remaining tests pin
 * the firmware flags, the marshalled layout of a struct holding a string, and the DcaException
 * kind of each link fault.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Dalie64.DcaApp;
using Knx.Ets.Sdk.Api.Communication;
using Stubs.Gateway;
using Xunit;
using static Dalie64.DcaApp.ETSParameters;

namespace Dalie64.DcaApp.Tests
{
    /// <summary>
    /// The device link: the direct commands as the views send them reach the simulated gateway
    /// through HawkDeviceConnection, and what a read then returns changes.
    /// </summary>
    public class LinkTests
    {
        /// <summary>
        /// Long addresses used to find the simulated gears again through FindGear.
        /// </summary>
        private const uint LAMP = 0x123456, CONVERTER = 0x234567;

        /// <summary>A manager with a lamp at address 5 and an emergency converter at 7, both installed in group 3.</summary>
        private static ChannelManager CreateInstalled(out SimulatedGateway theGateway)
        {
            var mgr = TestProject.CreateManager(TestProject.CreateDevice(), out theGateway);
            theGateway.AddGear(0, 5, 6, 0, LAMP, 4012345678901);
            theGateway.AddGear(0, 7, 1, 0, CONVERTER, 4012345678902, isEmergency: true);
            // The command goes to the gateway directly, so the app's model is never synchronized.
            // The tests only look at gateway state.
            theGateway.RunCommand(0, (byte)DeviceCommand.NewInstallation, 1, 4);
            return mgr;
        }

        /// <summary>
        /// Builds the command structure that the views fill; Param2 defaults to 0.
        /// </summary>
        private static CommandProp Cmd(DeviceCommand theCmd, byte theParam1, byte theParam2 = 0)
        {
            return new CommandProp { Cmd = theCmd, Param1 = theParam1, Param2 = theParam2 };
        }

        /// <summary>An entry with a text field, marshalled as a pointer.</summary>
        private struct NamedEntry
        {
            /// <summary>
            /// Name is marshalled as a pointer, so Index follows it at offset IntPtr.Size.
            /// </summary>
            public string Name;
            public byte Index;
        }

        [Fact]
        public void SwitchingAndBlinkingReachTheGateway()
        {
            SimulatedGateway gateway;
            var channel = CreateInstalled(out gateway).DaliChannels[0];
            var lamp = gateway.FindGear(0, LAMP);
            var converter = gateway.FindGear(0, CONVERTER);
            using (var conn = channel.ChannelManager.GetConnection(true))
            {
                // Commands as SwitchBroadcast, SwitchGroup and SwitchLight send them: without a connection.
                Assert.True(channel.SendCommand(Cmd(DeviceCommand.SetAllEcg, 255)));
                // Bytes 3 and 13 of this read hold the lamp's and the converter's levels; after
                // SetAllEcg both are 255.
                var status = conn.ReadProperty(DeviceConnection.PropertyType.PropertyTypeEVG_Status, 6, 3);
                Assert.Equal(new byte[] { 255, 255 }, new[] { status[3], status[13] });
                Assert.True(channel.SendCommand(Cmd(DeviceCommand.SetGroupValue, 3, 0)));
                // Group 3's status is entry 4 (group + 1), and its byte 3 holds the group level.
                Assert.Equal(0, conn.ReadProperty(DeviceConnection.PropertyType.PropertyTypeGroup_Status, 4, 1)[3]);
                Assert.True(channel.SendCommand(Cmd(DeviceCommand.SetEcgValue, 5, 255)));
                status = conn.ReadProperty(DeviceConnection.PropertyType.PropertyTypeEVG_Status, 6, 3);
                // After group 3 goes to 0 and the lamp alone goes to 255, only the lamp's byte is
                // back at 255.
                Assert.Equal(new byte[] { 255, 0 }, new[] { status[3], status[13] });
            }

            // The asserts pin each blink target. A short address with 0x40 blinks only that gear,
            // and adding 0x80 stops it. A plain group number blinks the group and its converter.
            // 255 blinks all gears, and 0x80 alone stops them all.
            channel.SendCommand(Cmd(DeviceCommand.Blink, 5 | 0x40));
            Assert.True(lamp.IsBlinking && !converter.IsBlinking);
            channel.SendCommand(Cmd(DeviceCommand.Blink, 5 | 0x80));
            Assert.False(lamp.IsBlinking);
            channel.SendCommand(Cmd(DeviceCommand.Blink, 3));
            Assert.True(gateway.IsGroupBlinking(0, 3) && converter.IsBlinking);
            channel.SendCommand(Cmd(DeviceCommand.Blink, 3 | 0x80));
            Assert.False(gateway.IsGroupBlinking(0, 3) || converter.IsBlinking);
            channel.SendCommand(Cmd(DeviceCommand.Blink, 255));
            Assert.True(lamp.IsBlinking && converter.IsBlinking);
            channel.SendCommand(Cmd(DeviceCommand.Blink, 0x80));
            Assert.False(lamp.IsBlinking || converter.IsBlinking);
            // The connectionless sends close the link they open, so none is left open.
            Assert.Equal(0, ((SimulatedBus)BusAccess.Current).OpenLinkCount);
        }

        [Fact]
        public void FunctionTestInhibitAndRemovalReachTheGateway()
        {
            SimulatedGateway gateway;
            var channel = CreateInstalled(out gateway).DaliChannels[0];
            // HoldTests keeps a started function test running, so its state can be read until
            // CompleteRunningTests ends it.
            gateway.HoldTests = true;
            using (var conn = channel.ChannelManager.GetConnection(true))
            {
                // Reads converter status entry 8 (short address 7 + 1) afresh on each call.
                Func<ConvStatusProp> converter = () => Utils.ToStructure<ConvStatusProp>(
                    conn.ReadProperty(DeviceConnection.PropertyType.PropertyTypeConverterStatus, 8, 1));
                Assert.Equal(ConvMachineState.Normal, converter().State);
                // ConverterTest for short address 7 starts a test that reads back as FT_Running
                // with the FT_Manual flag.
                Assert.True(channel.SendCommand(Cmd(DeviceCommand.ConverterTest, 7), conn));
                Assert.Equal(ConvMachineState.FT_Running, converter().State);
                Assert.Equal(ConvMachineFlags.FT_Manual, converter().Flags);
                gateway.CompleteRunningTests();

                Assert.True(channel.SendCommand(Cmd(DeviceCommand.ConverterInhibit, 0), conn));
                Assert.Equal(ConvMachineState.Inhibit, converter().State);

                // RemoveShortAdr 5 clears the lamp's address: its gear entry 6 reads back with
                // 0xFF, and the simulated gear holds 0xFF.
                Assert.True(channel.SendCommand(Cmd(DeviceCommand.RemoveShortAdr, 5), conn));
                Assert.Equal(new byte[] { 0xFF, 0, 0xFF, 0xFF }, conn.ReadProperty(DeviceConnection.PropertyType.PropertyTypeEVG_Prop, 6, 1));
                Assert.Equal(0xFF, gateway.FindGear(0, LAMP).ShortAddress);
            }
        }

        [Fact]
        public void MemoryBankAndCalibrationComeBackFromTheGateway()
        {
            SimulatedGateway gateway;
            var channel = TestProject.CreateManager(TestProject.CreateDevice(), out gateway).DaliChannels[0];
            using (var conn = channel.ChannelManager.GetConnection(true))
            {
                // CustomSettings: write a cell, then read it back and wait for the answer.
                Assert.True(channel.SendCommand(new MemoryBankCmd { CmdFunc = DeviceExtCommand.SetMemoryBank, BankNo = 5, Addr = 3, Value = 0x5A, Target = 3, Index = 2 }, conn));
                // The read asks for the cell written just before. WaitForExtAnswer then returns
                // the answer, whose byte 4 holds the value 0x5A.
                Assert.True(channel.SendCommand(new MemoryBankCmd { CmdFunc = DeviceExtCommand.ReadMemoryBank, BankNo = 5, Addr = 3, Result = 128, Target = 3, Index = 2 }, conn));
                byte[] answer;
                Assert.True(channel.WaitForExtAnswer(conn, 10, null, out answer, string.Empty));
                Assert.Equal(0x5A, answer[4]);

                // MdInput (Index 2): PrepareCalibration at 20 % and 80 %, PersistCalibration with 300 lx and 500 lx.
                Assert.True(channel.SendCommand(Cmd(DeviceCommand.SetCalibrationValue, 2, 51), null));
                // 51 and 204 of 255 are the 20 % and 80 % levels (51 × 100 / 255 = 20). The two
                // saves pair them with 300 lx and 500 lx.
                Assert.True(channel.SendCommand(Cmd(DeviceCommand.SetCalibrationValue, 2, 204), null));
                Assert.True(channel.SendCommand(new CalibrationCmd { CmdFunc = DeviceExtCommand.SaveCalibration, Value = 51, LuxValue = 300, Target = 3, EtsIndex = 2 }, conn));
                Assert.True(channel.SendCommand(new CalibrationCmd { CmdFunc = DeviceExtCommand.SaveCalibration, Value = 204, LuxValue = 500, Target = 3, EtsIndex = 2 }, conn));

                // Read as UpdateCalibrationStatus does: entry Index + 1, words byte-swapped.
                var prop = Utils.ToStructure<ConstLightProp>(conn.ReadProperty(DeviceConnection.PropertyType.PropertyTypeConstLightTable, 3, 1));
                // Swaps the two bytes of a word; for example 0x2C01 becomes 0x012C, which is 300.
                Func<ushort, int> swap = v => (v & 0xff00) >> 8 | (v & 0xff) << 8;
                Assert.Equal(new[] { 20, 80 }, new[] { (int)Math.Round(prop.ValMin * 100.0 / 255.0), (int)Math.Round(prop.ValMax * 100.0 / 255.0) });
                // The measured values come back as level × 200 (51 × 200 = 10200), and the
                // brightness values as the lux given to SaveCalibration.
                Assert.Equal(new[] { 51 * 200, 204 * 200, 300, 500 }, new[] { swap(prop.MeasuredMin), swap(prop.MeasuredMax), swap(prop.BrightnessMin), swap(prop.BrightnessMax) });
            }
        }

        [Fact]
        public void GetFirmwareDecodesTheGatewaysVersion()
        {
            SimulatedGateway gateway;
            var mgr = TestProject.CreateManager(TestProject.CreateDevice(), out gateway);
            // With SetFirmware(2, 1, 63) the firmware reports user codes but no MdKeep, and the
            // manager keeps templates.
            gateway.SetFirmware(2, 1, 63);
            var firmware = mgr.GetFirmware();
            Assert.True(firmware.HasUserCodes);
            Assert.False(firmware.HasMdKeep);
            Assert.False(mgr.HasNoTemplates);

            // A second manager and gateway check that SetFirmware(2, 2, 0) reports MdKeep.
            mgr = TestProject.CreateManager(TestProject.CreateDevice(), out gateway);
            gateway.SetFirmware(2, 2, 0);
            Assert.True(mgr.GetFirmware().HasMdKeep);
        }

        [Fact]
        public void EntryWithTextConvertsToItsMarshalledBytes()
        {
            // A table of entries as the uploads build them; each fresh buffer holds no old entry,
            // so nothing in it may be freed.
            var size = Marshal.SizeOf(typeof(NamedEntry));
            // 64 entries are concatenated, each converted by its own ToByteArray call.
            var table = Enumerable.Range(0, 64).SelectMany(i => new NamedEntry { Index = (byte)i, Name = "Hall " + i }.ToByteArray()).ToArray();
            Assert.Equal(64 * size, table.Length);
            // Index follows the pointer-sized Name field, so entry 63's index byte sits at 63 ×
            // size + IntPtr.Size.
            Assert.Equal(63, table[63 * size + IntPtr.Size]);
        }

        [Fact]
        public void LinkFaultsEndInDcaException()
        {
            SimulatedGateway gateway;
            var mgr = TestProject.CreateManager(TestProject.CreateDevice(), out gateway);
            var channel = mgr.DaliChannels[0];
            var cmd = Cmd(DeviceCommand.SetAllEcg, 255);
            // Returns the Kind of the DcaException that the action must throw.
            Func<Action, DcaException.Kind> reason = theAction => Assert.Throws<DcaException>(theAction).Reason;

            using (var conn = mgr.GetConnection(true))
            {
                // A command the gateway has not finished yet: the wait gives up.
                gateway.SetEntry(0, (byte)DeviceConnection.PropertyType.PropertyTypeCommand, 1, new byte[] { 0x14, 7, 0 });
                // The gateway's command entry reads as unfinished, and a timeout of 0 makes the
                // wait return false instead of throwing.
                Assert.False(channel.WaitForAnswer(conn, 0, null));

                gateway.IsAnswering = false;
                // A silent gateway gives NoResponse on an open connection, and also when
                // SendCommand opens its own link.
                Assert.Equal(DcaException.Kind.NoResponse, reason(() => channel.SendCommand(cmd, conn)));
            }
            Assert.Equal(DcaException.Kind.NoResponse, reason(() => channel.SendCommand(cmd)));

            // Without a bus interface, GetConnection fails with MissingInterface.
            BusAccess.Current = null;
            Assert.Equal(DcaException.Kind.MissingInterface, reason(() => mgr.GetConnection(true)));

            // The interface is still missing, yet the missing individual address is what gets
            // reported, so that check comes before the link is opened.
            mgr.BaseDevice.IndividualAddress = null;
            Assert.Equal(DcaException.Kind.MissingIndividualId, reason(() => channel.SendCommand(cmd)));
        }
    }
}
