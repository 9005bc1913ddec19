/*
 * Tests the emergency report of a channel against a simulated gateway. CreateChannel builds a
 * fresh manager, gateway and synchronized channel for each test, so no state is shared between
 * tests. LoadReportData must run before the report's counts, rates or items are read. The tests
 * then check the loaded counts and rates, drive a converter test through commands and status
 * reads, and serialize the results to XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Dalie64.DcaApp.Reports;
using Stubs.Gateway;
using Xunit;
using static Dalie64.DcaApp.ETSParameters;

namespace Dalie64.DcaApp.Tests
{
    /// <summary>
    /// The failure and emergency report (U17-U19). The description import/export (U21) parses its
    /// files inside the view's command handlers, which can't run under Mono: not tested here.
    /// </summary>
    public class ReportTests
    {
        /// <summary>
        /// Long addresses of the three simulated gears; the tests use them to pick a gear in the
        /// gateway, as SetGearFailure and FindGear do.
        /// </summary>
        private const uint EMERGENCY_A = 0x100001, EMERGENCY_B = 0x100002, NORMAL = 0x100003;

        /// <summary>
        /// A channel with two emergency gears (2, 5; gear 2 with a broken lamp) and a normal one (7),
        /// installed into group 2, and the channel synchronized with the gateway.
        /// </summary>
        private static DeviceWrapper CreateChannel(out ChannelManager theManager, out SimulatedGateway theGateway)
        {
            // The gears added below exist only in the simulated gateway until the channel is
            // synchronized at the end of this method.
            theManager = TestProject.CreateManager(TestProject.CreateDevice(), out theGateway);
            theGateway.AddGear(0, 2, 1, 0, EMERGENCY_A, 1, isEmergency: true);
            theGateway.AddGear(0, 5, 1, 0, EMERGENCY_B, 2, isEmergency: true);
            theGateway.AddGear(0, 7, 6, 0, NORMAL, 3, isEmergency: false);
            // Only gear 2 gets a failure flag. This is the single lamp error the counts expect,
            // and it is why the functional test on gear 2 later fails with a lamp failure.
            theGateway.SetGearFailure(0, EMERGENCY_A, true, false);
            theGateway.RunCommand(0, (byte)DeviceCommand.NewInstallation, 1, 3);

            var channel = theManager.DaliChannels[0];
            using (var conn = theManager.GetConnection(true))
            {
                // Each report test starts from a synchronized channel, so the model and the
                // gateway agree before any report data is read.
                channel.Synchronize(conn, null, 3, false, false);
            }
            return channel;
        }

        [Fact]
        public void LoadReportDataReadsCountsRatesAndEmergencyGears()
        {
            ChannelManager mgr;
            SimulatedGateway gateway;
            var channel = CreateChannel(out mgr, out gateway);
            var changed = new List<string>();
            // Records every property notification, so the test can check that the rates are
            // announced and not only set.
            channel.Report.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            using (var conn = mgr.GetConnection(true))
            {
                channel.LoadReportData(conn, null);
            }

            var report = channel.Report;
            // Three gears give three lamps and three ECGs, while only the two emergency gears
            // count as converters. The rates below are whole percents of these counts: the total
            // divides 2 errors by 8 = 3 + 3 + 2, which gives 25.
            Assert.Equal(new[] { 3, 3, 2, 1, 0, 1 }, new[] { report.LampCount, report.EcgCount, report.ConverterCount,
                report.LampErrorCount, report.EcgErrorCount, report.ConverterErrorCount }.Select(b => (int)b));
            // 1 of 3 lamps, 1 of 2 converters, 2 of 8 in total.
            Assert.Equal(new[] { 33, 0, 50, 25 }, new[] { report.LampFailRate, report.EcgFailRate, report.ConverterFailRate, report.TotalFailRate });
            Assert.Contains("TotalFailRate", changed);
            // Only emergency gears become report items, in ascending gear index, so the normal
            // gear 7 is left out.
            Assert.Equal(new[] { 2, 5 }, report.Items.Select(i => i.Index));
            Assert.All(report.Items, i => Assert.Equal(2, i.GroupIndex));
            // No test has run yet, so every item starts with TestMode.None.
            Assert.All(report.Items, i => Assert.Equal(Report.TestMode.None, i.Test));

            // A second load starts from an empty list.
            using (var conn = mgr.GetConnection(true))
            {
                channel.LoadReportData(conn, null);
            }
            // Two items after the second load show that the list is replaced; appending would give
            // four.
            Assert.Equal(2, report.Items.Count);
        }

        [Fact]
        public void TestCommandChangesStateAndResult()
        {
            ChannelManager mgr;
            SimulatedGateway gateway;
            var channel = CreateChannel(out mgr, out gateway);
            // Holding tests keeps the converter test running after the command, so the running
            // flags can be seen before CompleteRunningTests ends it.
            gateway.HoldTests = true;
            using (var conn = mgr.GetConnection(true))
            {
                channel.LoadReportData(conn, null);
                var item = channel.Report.Items.First();
                // Status and result are read one entry at a time, addressed one above the gear
                // index.
                Func<DeviceConnection.PropertyType, byte[]> read = type => conn.ReadProperty(type, (ushort)(item.Index + 1), 1);

                // As Cmd_ExecTest: status, command, wait, status again.
                item.updateState(read(DeviceConnection.PropertyType.PropertyTypeConverterStatus));
                // Before any command the item is idle: nothing pending, nothing running and no
                // update recommended.
                Assert.False(item.IsPendingFT || item.IsRunningFT || item.UpdateRecommended);
                Assert.True(channel.SendCommand(new CommandProp { Cmd = DeviceCommand.ConverterTest, Param1 = (byte)item.Index }, conn));
                Assert.True(channel.WaitForAnswer(conn, 0, null));
                item.updateState(read(DeviceConnection.PropertyType.PropertyTypeConverterStatus));
                // UpdateRecommended rises together with a running test, which tells the caller to
                // read the status again later.
                Assert.True(item.IsRunningFT && item.UpdateRecommended);
                Assert.False(item.IsRunningDT);

                // As CmdUpdateResult once the test has finished.
                gateway.CompleteRunningTests();
                item.updateState(read(DeviceConnection.PropertyType.PropertyTypeConverterStatus));
                item.updateData(read(DeviceConnection.PropertyType.PropertyTypeTestResult));
                // Once the test has finished, the item returns to Normal and the result names a
                // functional test. Gear 2's broken lamp makes it fail with a lamp failure and no
                // battery failure.
                Assert.Equal(ConvMachineState.Normal, item.State);
                Assert.Equal(Report.TestMode.FunctionalTest, item.Test);
                Assert.True(item.Failed && item.LampFailure);
                Assert.False(item.BatteryFailure);
            }
        }

        [Fact]
        public void SerializeWritesTheLoadedResults()
        {
            ChannelManager mgr;
            SimulatedGateway gateway;
            var channel = CreateChannel(out mgr, out gateway);
            // A fixed clock makes the written date predictable; the date attribute holds only day
            // and month.
            gateway.Clock = () => new DateTime(2024, 3, 9);
            gateway.FindGear(0, EMERGENCY_B).BatteryCharge = 50;
            // A long duration test on gear 5 gives that gear results to serialize, while gear 2
            // stays untested.
            gateway.RunCommand(0, (byte)DeviceCommand.LongDurationTest, 5, 0);
            using (var conn = mgr.GetConnection(true))
            {
                channel.LoadReportData(conn, null);
            }

            // Each report item becomes one TestResult element under Report/TestResults, in the
            // same order as the items.
            var results = channel.Report.Serialize().SelectNodes("/Report/TestResults/TestResult").Cast<XmlElement>().ToList();

            Assert.Equal(new[] { "2", "5" }, results.Select(e => e.GetAttribute("index")));
            var tested = results[1];
            Assert.Equal("DurationTest", tested.GetAttribute("test"));
            Assert.Equal("True", tested.GetAttribute("failed"));
            Assert.Equal("True", tested.GetAttribute("battery-failure"));
            Assert.Equal("50", tested.GetAttribute("battery-charge"));
            Assert.Equal("90", tested.GetAttribute("duration"));
            Assert.Equal("09.03.", tested.GetAttribute("date"));
            // Gear 2 ran no test, so its date reads back as empty.
            Assert.Equal("", results[0].GetAttribute("date"));
        }
    }
}
