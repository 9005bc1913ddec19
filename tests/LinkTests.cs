using Dalie64.DcaApp;
using Stubs.Gateway;
using Xunit;
using static Dalie64.DcaApp.ETSParameters;

namespace Dalie64.DcaApp.Tests
{
    public class LinkTests
    {
        [Fact]
        public void SwitchingAGearReachesTheGateway()
        {
            SimulatedGateway gateway;
            var mgr = TestProject.CreateManager(TestProject.CreateDevice(), out gateway);
            gateway.AddGear(0, 5, 6, 0, 0x123456, 4012345678901, isEmergency: false);
            var channel = mgr.DaliChannels[0];
            using (var conn = mgr.GetConnection(true))
            {
                Assert.True(channel.SendCommand(new CommandProp { Cmd = DeviceCommand.NewInstallation, Param1 = 1, Param2 = 0 }, conn));
                Assert.True(channel.WaitForAnswer(conn, 5, null, "{0}"));
                Assert.True(channel.SendCommand(new CommandProp { Cmd = DeviceCommand.SetEcgValue, Param1 = 5, Param2 = 255 }));
                var status = conn.ReadProperty(DeviceConnection.PropertyType.PropertyTypeEVG_Status, 6, 1);
                Assert.Equal(255, status[3]);
            }
        }
    }
}
