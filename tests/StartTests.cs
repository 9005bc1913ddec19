/*
 * Checks that a ChannelManager built from a device takes its settings from the device's ETS
 * parameters, found by name prefix and suffix. It also checks that the manager keeps following
 * later edits of those parameters.
 */
using Dalie64.DcaApp;
using Knx.Ets.Sdk.Project;
using Stubs.Gateway;
using Xunit;

namespace Dalie64.DcaApp.Tests
{
    public class StartTests
    {
        [Fact]
        public void ChannelManagerTakesTheDeviceParameters()
        {
            // The suffix 3 on this name maps to Templates[2], one above the index.
            var mode = TestProject.Param("PROP-TEMPLATE_MODE.3", 2);
            var device = TestProject.CreateDevice(2,
                TestProject.Param("DCD-" + ETSParameters.ETS_PARAM_NUMECGS, 12),
                TestProject.Param("DCD-" + ETSParameters.ETS_PARAM_NUMMDS, 3),
                TestProject.Param("DCD-" + ETSParameters.ETS_PARAM_DEVNAME, "Hall"),
                TestProject.Param("DCD-" + ETSParameters.ETS_PARAM_ENABLEPUSHBTN, 0),
                mode,
                TestProject.Param("DPB2-PB2_" + ETSParameters.ETS_PARAM_PB_NUMBUTTONS, 4),
                TestProject.Param("DPB2-PB2_" + ETSParameters.ETS_PARAM_DESCRIPTION, "Door"));

            SimulatedGateway gateway;
            var mgr = TestProject.CreateManager(device, out gateway);

            Assert.Equal(2, mgr.DaliChannels.Count);
            Assert.True(mgr.IsMultiChannel);
            Assert.Equal(12, mgr.NumOfEcgs);
            Assert.Equal(3, mgr.NumOfMotionDetectors);
            Assert.Equal("Hall", mgr.DeviceName);
            Assert.False(mgr.EnablePushButtons);
            var channel = mgr.DaliChannels[0];
            // Assert.Same shows that the template holds the parameter instance itself, not a copy
            // of its value.
            Assert.Same(mode, channel.Templates[2].EtsParamMode);
            Assert.Equal(2, (int)channel.Templates[2].Mode);
            // The DPB2 prefix describes a second push button, PBs[1], so the list holds two.
            Assert.Equal(2, channel.PBs.Count);
            Assert.Equal("Door", channel.PBs[1].Description);

            // An edit in ETS reaches the manager.
            device.ParameterInstanceRefs[3].Value = "Lobby";
            Assert.Equal("Lobby", mgr.DeviceName);
        }
    }
}
