/*
 * Drives the commissioning jobs of one DALI channel against a simulated gateway and checks both
 * the model the app rebuilds and the table entries the gateway holds afterwards. The constructor
 * gives each test a fresh manager, channel and gateway with three unaddressed gears. NewInstall
 * and PostInstall send the installation command, wait for the gateway and then call Synchronize,
 * which reads the gateway's tables back into DevECGs, ECGs, Groups and DevInputs. Assign edits the
 * model as the view's drag and drop does, and Commissioning or Restore later write those edits to
 * the gateway. Most tests chain these steps, so the order of calls inside a test is part of what
 * is checked.
 */
using System;
using System.Linq;
using Dalie64.DcaApp.Scenes;
using Stubs.Gateway;
using Xunit;
using static Dalie64.DcaApp.ETSParameters;

namespace Dalie64.DcaApp.Tests
{
    /// <summary>
    /// The commissioning toolbar's jobs, called on the channel as CommissioningView calls them,
    /// against a simulated gateway with an LED gear, a coloured gear and an emergency gear (in long
    /// address order, so a new installation gives them the short addresses 0, 1, 2).
    /// </summary>
    public class CommissioningTests
    {
        /// <summary>
        /// Long addresses of the three gears; the asserts compare DevECG.LongAddress against them,
        /// and SetGearFailure and RemoveGear find a gear by them.
        /// </summary>
        private const uint LED = 0x100001, COLOUR = 0x100002, EMERGENCY = 0x100003;

        /// <summary>
        /// Set in the constructor; xUnit builds a new instance of the class for each test, so no
        /// gateway or model state carries over from one test to the next.
        /// </summary>
        private readonly SimulatedGateway mGateway;
        private readonly ChannelManager mManager;
        private readonly DeviceWrapper mChannel;

        public CommissioningTests()
        {
            mManager = TestProject.CreateManager(TestProject.CreateDevice(), out mGateway);
            mChannel = mManager.DaliChannels[0];
            // Short address 0xFF leaves the gear without one until an installation run addresses
            // it. The LED gear's 3 comes back as MinValue, and the colour gear's 2700 and 6500 as
            // its MinColorTemp and MaxColorTemp.
            mGateway.AddGear(0, 0xFF, 6, 0, LED, 4012345000011, 3);
            mGateway.AddGear(0, 0xFF, 8, (byte)DevECG.SubTypeFlags.TC, COLOUR, 4012345000028, 1, 2700, 6500);
            mGateway.AddGear(0, 0xFF, 1, 0, EMERGENCY, 4012345000035, isEmergency: true);
        }

        /// <summary>StartNewInstall: command, InitSync, wait, Synchronize.</summary>
        private void NewInstall(byte theTakeOver, byte theGroup)
        {
            // GetConnection(true) opens one link for the whole sequence, and the using block
            // closes it even when an assertion inside fails.
            using (var conn = mManager.GetConnection(true))
            {
                // Param1 is the take-over value, which is handed to Synchronize as a bool (1 gives
                // true), and Param2 is the group parameter, also handed to Synchronize.
                Assert.True(mChannel.SendCommand(new CommandProp { Cmd = DeviceCommand.NewInstallation, Param1 = theTakeOver, Param2 = theGroup }, conn));
                mChannel.InitSync();
                // The gateway carries out the installation on its own; WaitForAnswer waits for it
                // with a limit of 300 and shows the format string as progress text. A false result
                // fails the test before Synchronize can read half-finished tables.
                Assert.True(mChannel.WaitForAnswer(conn, 300, null, "Found ECGs...({0})"));
                // Synchronize reads the gateway's result into the model; the first test shows that
                // the take-over flag decides whether a slot link made in the model survives, and
                // that the group parameter decides the group of the found gears.
                mChannel.Synchronize(conn, null, theGroup, theTakeOver == 1, false);
            }
        }

        /// <summary>StartPostInstall: command, wait, Synchronize.</summary>
        private void PostInstall(byte theFlags, byte theGroup)
        {
            using (var conn = mManager.GetConnection(true))
            {
                Assert.True(mChannel.SendCommand(new CommandProp { Cmd = DeviceCommand.PostInstallation, Param1 = theFlags, Param2 = theGroup }, conn));
                // The progress text of a post-installation reports both found and removed gears.
                // Unlike NewInstall there is no InitSync step before the wait.
                Assert.True(mChannel.WaitForAnswer(conn, 300, null, "Found ECGs...({1})/Removed ECGs...({0})"));
                mChannel.Synchronize(conn, null, theGroup, false, false);
            }
        }

        /// <summary>
        /// Runs one job on a connection opened for it and closed afterwards. Exceptions from the
        /// job pass through unchanged, which the silence test relies on.
        /// </summary>
        private void Run(Action<DeviceConnection> theJob)
        {
            using (var conn = mManager.GetConnection(true))
            {
                theJob(conn);
            }
        }

        /// <summary>Assigns a gear to an ECG slot and the slot to a group (null: single), as the view's drag and drop does.</summary>
        private void Assign(int theEcg, int theGear, int? theGroup)
        {
            // The slot is linked to the gear first, so that AddECG afterwards also carries the
            // group over to the linked gear, as ModelTests checks.
            mChannel.AssignEcg(mChannel.ECGs[theEcg], mChannel.DevECGs[theGear]);
            if (theGroup.HasValue)
            {
                mChannel.Groups[theGroup.Value].AddECG(mChannel.ECGs[theEcg]);
            }
        }

        /// <summary>
        /// Three runs in sequence. The first addresses the gears. The second, with take-over 1,
        /// must keep the link of slot 4 made in between. The third, with take-over 0 and group
        /// parameter 3, drops that link and puts every gear into group index 2.
        /// </summary>
        [Fact]
        public void NewInstallationBringsTheGearsIntoTheChosenGroupAndDropsOldLinksUnlessTakenOver()
        {
            NewInstall(0, 0);
            Assign(4, 1, null);
            NewInstall(1, 0);
            Assert.Same(mChannel.DevECGs[1], mChannel.ECGs[4].DeviceEcg);

            NewInstall(0, 3);

            var led = mChannel.DevECGs[0];
            var colour = mChannel.DevECGs[1];
            var emergency = mChannel.DevECGs[2];
            Assert.Equal(new[] { 6, 8, 1 }, new[] { led.Type, colour.Type, emergency.Type });
            Assert.Equal((byte)DevECG.SubTypeFlags.TC, colour.SubType);
            Assert.Equal(new[] { (int)LED, (int)COLOUR, (int)EMERGENCY }, new[] { led.LongAddress, colour.LongAddress, emergency.LongAddress });
            Assert.Equal(4012345000028UL, colour.GTIN);
            Assert.Equal(3, led.MinValue);
            Assert.Equal(new[] { 2700, 6500 }, new int[] { colour.MinColorTemp, colour.MaxColorTemp });
            Assert.All(new[] { led, colour, emergency }, g => Assert.Equal(2, g.GroupIndex));
            Assert.All(new[] { led, colour, emergency }, g => Assert.Equal(DevECG.UNASSIGNED_ADDR, g.EtsIndex));
            // Only three gears are on the bus, so short address 3 stays empty.
            Assert.False(mChannel.DevECGs[3].Exists);
            Assert.Null(mChannel.ECGs[4].DeviceEcg);
            // DeviceEcgs, the list of gears not yet linked to a slot, holds the three gears in
            // short address order.
            Assert.Equal(new[] { led, colour, emergency }, mChannel.DeviceEcgs);
        }

        [Fact]
        public void PostInstallationAddsNewGearsAndKeepsTheFailedOne()
        {
            NewInstall(0, 0);
            // The arguments are channel, long address, lamp failure and gear failure. Here the
            // colour gear fails as gear, which StatusReadsGearsGroupsFailuresAndInputs reads back
            // as ErrorECG.
            mGateway.SetGearFailure(0, COLOUR, false, true);
            // A new unaddressed gear appears after the first installation; the post-installation
            // gives it the next free short address, 3.
            mGateway.AddGear(0, 0xFF, 6, 0, 0x200000, 4012345000042);

            // With flags 1 the failed gear keeps short address 1. With group parameter 17 the new
            // gear comes out single, as asserted below.
            PostInstall(1, 17);

            Assert.Equal((int)COLOUR, mChannel.DevECGs[1].LongAddress);
            Assert.Equal(0x200000, mChannel.DevECGs[3].LongAddress);
            Assert.Equal(Group.GROUP_SINGLE, mChannel.DevECGs[3].GroupIndex);
        }

        [Fact]
        public void PostInstallationDeletesTheFailedGearAndItsLinkButKeepsDummies()
        {
            NewInstall(0, 0);
            Assign(4, 1, 2);
            // The colour gear is linked to slot 4 in group 2, and the link is commissioned to the
            // gateway before the gear fails, so the link exists on both sides.
            Run(conn => mChannel.Commissioning(conn, null, false));
            mGateway.SetGearFailure(0, COLOUR, false, true);
            // The dummy takes short address 3, the first one after the addresses 0, 1 and 2
            // already in use.
            Assert.True(mChannel.CreateDummyEcg());

            // With flags 2 the failed gear is deleted together with its slot link, while the dummy
            // and the working gears stay.
            PostInstall(2, 0);

            Assert.False(mChannel.DevECGs[1].Exists);
            Assert.True(mChannel.DevECGs[3].IsDummy);
            Assert.Null(mChannel.ECGs[4].DeviceEcg);
            Assert.True(mChannel.DevECGs[2].Exists);
        }

        [Fact]
        public void SynchronizeReadsTheGatewaysAssignment()
        {
            // The installation runs on the gateway directly, so the app learns the new addresses
            // only through Synchronize.
            mGateway.RunCommand(0, (byte)DeviceCommand.NewInstallation, 0, 0);
            // Entry 3 of table 203 describes short address 2 (entry number = short address + 1):
            // type 1, group 5 and slot 7, which match the asserts below.
            mGateway.SetEntry(0, 203, 3, new byte[] { 1, 0, 5, 7 });
            // Slot 7 of the model is put into group 5 before the synchronization.
            mChannel.Groups[5].AddECG(mChannel.ECGs[7]);

            Run(conn => mChannel.Synchronize(conn, null, 0, false, false));

            var gear = mChannel.DevECGs[2];
            Assert.Same(gear, mChannel.ECGs[7].DeviceEcg);
            Assert.Equal(2, mChannel.ECGs[7].ShortAddress);
            Assert.Equal(ControllerItem.CommissioningFlag.Assigned, mChannel.ECGs[7].StateFlag);
            Assert.Equal(new[] { 7, 5, 1, (int)EMERGENCY }, new[] { gear.EtsIndex, gear.GroupIndex, gear.Type, gear.LongAddress });
            Assert.Equal(Group.GROUP_UNASSIGNED, mChannel.DevECGs[0].GroupIndex);
            // The gear is linked to slot 7, so it is no longer listed among the unlinked gears.
            Assert.DoesNotContain(gear, mChannel.DeviceEcgs);
        }

        [Fact]
        public void SynchronizeReadsTheGatewaysInputsWhichUploadWritesBack()
        {
            // AddInput takes one byte per instance type. The sensor's second byte, 4, reads back
            // as BrightnessSensor.
            mGateway.AddInput(0, 0x400000, new byte[] { 3, 4 }, 4012345000073);
            mGateway.AddInput(0, 0x400001, new byte[] { 1 }, 4012345000080);
            // The last input entry and the last instance entry are captured before the app touches
            // them. Comparing them after Upload shows that Upload writes back exactly what
            // Synchronize read.
            var inputEntry = mGateway.GetEntry(0, 230, 2);
            var instanceEntry = mGateway.GetEntry(0, 231, 3);

            NewInstall(0, 0);

            var sensor = mChannel.DevInputs[0];
            var button = mChannel.DevInputs[1];
            // StartIndex counts instances across inputs: the sensor holds instances 0 and 1, so
            // the button starts at 2.
            Assert.Equal(new[] { 0x400000, 2, 0 }, new[] { (int)sensor.LongAddress, sensor.NumberOfInstances, sensor.StartIndex });
            Assert.Equal(new[] { 0x400001, 1, 2 }, new[] { (int)button.LongAddress, button.NumberOfInstances, button.StartIndex });
            Assert.Equal(DevInputInstance.InstanceEnumType.BrightnessSensor, sensor[1].InstanceType);
            // The button, added second, gets short address 1, and its only instance is number 0.
            Assert.Equal(new[] { 1, 0 }, new int[] { button[0].ShortAddress, button[0].InstanceNumber });
            Assert.False(mChannel.DevInputs[2].HasInstances);

            Run(conn =>
            {
                // Upload rewrites the input and instance tables; their sizes stay 2 and 3.
                mChannel.Upload(conn, null);
                Assert.Equal(2, conn.ReadPropertyTableSize(DeviceConnection.PropertyType.PropertyTypeInputTable));
                Assert.Equal(3, conn.ReadPropertyTableSize(DeviceConnection.PropertyType.PropertyTypeInstanceTable));
            });
            Assert.Equal(inputEntry, mGateway.GetEntry(0, 230, 2));
            Assert.Equal(instanceEntry, mGateway.GetEntry(0, 231, 3));
        }

        [Fact]
        public void CommissioningWritesSlotsGroupsAndDummiesToTheGateway()
        {
            NewInstall(0, 0);
            // Slot 4 gets the emergency gear in group 2 and slot 9 the LED gear with no group,
            // while the colour gear stays unlinked. The dummy at short address 10 is built by hand
            // with type 6 and the dummy and unassigned group flags.
            Assign(4, 2, 2);
            Assign(9, 0, null);
            var dummy = mChannel.DevECGs[10];
            dummy.Type = 6;
            dummy.GroupIndex = Group.GROUP_DUMMY | Group.GROUP_UNASSIGNED;

            Run(conn => mChannel.Commissioning(conn, null, false));

            // Each entry is short address + 1. Byte 0 holds the gear type, byte 2 the group field
            // and byte 3 the slot, with 0xFF where no slot is linked. The dummy at address 10
            // therefore lands in entry 11.
            Assert.Equal(new byte[] { 1, 0, 2, 4 }, mGateway.GetEntry(0, 203, 3));
            Assert.Equal(new byte[] { 6, 0, 0x10, 9 }, mGateway.GetEntry(0, 203, 1));
            Assert.Equal(new byte[] { 8, 2, 0x20, 0xFF }, mGateway.GetEntry(0, 203, 2));
            Assert.Equal(new byte[] { 6, 0, 0x60, 0xFF }, mGateway.GetEntry(0, 203, 11));
        }

        [Fact]
        public void CommissioningLetsTheGatewaysSilenceOutToTheView()
        {
            // As StartCommissioning runs it; BackgroundWork_Completed shows the error through the
            // indicator (WPF, which doesn't run under Mono).
            var error = Assert.Throws<DcaException>(() => Run(conn =>
            {
                // The gateway falls silent inside the job, so Commissioning fails. The
                // DcaException leaves Run after the connection has been disposed.
                mGateway.IsAnswering = false;
                mChannel.Commissioning(conn, null, false);
            }));
            Assert.Equal(DcaException.Kind.NoResponse, error.Reason);
        }

        [Fact]
        public void StatusReadsGearsGroupsFailuresAndInputs()
        {
            // All three gears go into group index 2, which the group summary below covers.
            NewInstall(0, 3);
            // The sensor's second instance reports 300, and the button input does not answer,
            // which later shows as an error on its instance.
            mGateway.AddInput(0, 0x400000, new byte[] { 0, 1 }, 4012345000073).InstanceValues[1] = 300;
            mGateway.AddInput(0, 0x400001, new byte[] { 3 }, 4012345000080).IsAnswering = false;
            // Level 255 for all gears reads back as Value 100 on the gear and on the group.
            mGateway.RunCommand(0, (byte)DeviceCommand.SetAllEcg, 255, 0);
            // Five hours of run time read back as RunHours 5 on the gear and as OperationHours "5"
            // on the group.
            mGateway.AdvanceRunTime(TimeSpan.FromHours(5));
            // The LED gear gets a lamp failure and the colour gear a gear failure, while the
            // emergency gear stays OK.
            mGateway.SetGearFailure(0, LED, true, false);
            mGateway.SetGearFailure(0, COLOUR, false, true);

            Run(conn => mChannel.UpdateStatusData(conn, null));

            Assert.Equal(DevECG.DeviceStates.ErrorLamp, mChannel.DevECGs[0].State);
            Assert.Equal(DevECG.DeviceStates.ErrorECG, mChannel.DevECGs[1].State);
            Assert.Equal(DevECG.DeviceStates.OK, mChannel.DevECGs[2].State);
            Assert.Equal(100, mChannel.DevECGs[0].Value);
            Assert.Equal(5u, mChannel.DevECGs[2].RunHours);
            Assert.Equal(4012345000035UL, mChannel.DevECGs[2].GTIN);
            var group = mChannel.Groups[2];
            Assert.Equal(100, group.Value);
            Assert.Equal("5", group.OperationHours);
            // The three counts fit the setup: 3 gears with 1 lamp failure, 3 gears with 1 gear
            // failure, and 1 converter with none.
            Assert.Equal(new[] { "3 (1)", "3 (1)", "1 (0)" }, new[] { group.LampInfo, group.EcgInfo, group.ConverterInfo });
            // By StartIndex, DevInstance(1) is the sensor's second instance and DevInstance(2) is
            // the button's only instance.
            Assert.Equal(new[] { 0, 300, 1 }, new[] { (int)mChannel.DevInstance(1).Error, mChannel.DevInstance(1).Status, (int)mChannel.DevInstance(2).Error });
        }

        [Fact]
        public void RestoreWritesTheStoredChannelBackOnlyWhenDataIsStored()
        {
            NewInstall(0, 0);
            Assign(4, 2, 2);
            // Names and scenes that the gateway has never held, as on a replaced gateway.
            mChannel.Groups[2].Description = "Office";
            mChannel.Scenes[1].Items.Add(new SceneItem { Item = mChannel.Groups[2], ItemValue = ItemValueEnum.Percent50 });

            // Without CanRestore, Restore sends nothing: the entry keeps what the installation
            // left, and no PrepareRestore appears in the command history.
            mChannel.Restore(null);
            Assert.Equal(new byte[] { 1, 0, 0x20, 0xFF }, mGateway.GetEntry(0, 203, 3));
            Assert.DoesNotContain(mGateway.GetCommandHistory(0), c => c[0] == (byte)DeviceCommand.PrepareRestore);

            mChannel.CanRestore = true;
            // With CanRestore set, the slot link, names, scenes and gear data are written to the
            // gateway's tables.
            mChannel.Restore(null);
            Assert.Equal(new byte[] { 1, 0, 2, 4 }, mGateway.GetEntry(0, 203, 3));
            Assert.Equal(new byte[] { 0x10, 0x00, 0x03 }, mGateway.GetEntry(0, 204, 3).Take(3).ToArray());
            Assert.Equal(new byte[] { 4, 2 }, mGateway.GetEntry(0, 224, 3));
            // The first 6 bytes of entry 1 of table 237 hold the LED gear's GTIN.
            Assert.Equal(4012345000011UL, Utils.ToUInt64(mGateway.GetEntry(0, 237, 1), 0, 6));
            // A second DeviceWrapper for channel 0 reads names and scenes from the gateway, not
            // from the first channel's model.
            var fresh = new DeviceWrapper(mManager, 0);
            Run(conn =>
            {
                fresh.ReadGroupNames(conn, null);
                fresh.ReadScenes(conn, null, true);
            });
            Assert.Equal("Office", fresh.Groups[2].Description);
            // The scene item resolves to the fresh channel's own group object.
            Assert.Same(fresh.Groups[2], fresh.Scenes[1].Items.Single().Item);
        }

        [Fact]
        public void EasyReplaceSwapsTheFailedGearUnlessTheGatewayRefuses()
        {
            NewInstall(0, 0);
            Assign(4, 1, 2);
            Run(conn => mChannel.Commissioning(conn, null, false));
            mGateway.SetGearFailure(0, COLOUR, false, true);
            // The failure is read in as status, so the gear is marked ErrorECG before EasyReplace
            // runs.
            Run(conn => mChannel.UpdateStatusData(conn, null));
            // The only new gear is type 6 while the failed gear is type 8; with this gear on the
            // bus, EasyReplace leaves the failed gear in place.
            mGateway.AddGear(0, 0xFF, 6, 0, 0x300000, 4012345000059);

            mChannel.EasyReplace(null);
            Assert.Equal((int)COLOUR, mChannel.DevECGs[1].LongAddress);
            Assert.Equal(DevECG.DeviceStates.ErrorECG, mChannel.DevECGs[1].State);

            mGateway.RemoveGear(0, 0x300000);
            // A type 8 gear with the TC subtype is offered instead, and EasyReplace moves it into
            // short address 1.
            mGateway.AddGear(0, 0xFF, 8, (byte)DevECG.SubTypeFlags.TC, 0x300001, 4012345000066, 1, 2700, 6500);
            mChannel.EasyReplace(null);
            var gear = mChannel.DevECGs[1];
            Assert.Equal(0x300001, gear.LongAddress);
            Assert.Equal(4012345000066UL, gear.GTIN);
            Assert.Equal(DevECG.DeviceStates.OK, gear.State);
            Assert.Same(gear, mChannel.ECGs[4].DeviceEcg);
            // The replacement takes over the slot 4 link and group 2 of the failed gear.
            Assert.Equal(new[] { 4, 2 }, new[] { gear.EtsIndex, gear.GroupIndex });
        }
    }
}
