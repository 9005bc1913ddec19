using System.Xml;
using Dalie64.DcaApp;
using Knx.Ets.Sdk.Api.Communication;
using Knx.Ets.Sdk.Project;
using Stubs.Gateway;
using Xunit;

// The bus access is one static slot (as ETS has one), so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalie64.DcaApp.Tests
{
    /// <summary>
    /// Builds what ETS hands the add-in: a project with one gateway device, its parameters, and a
    /// simulated gateway on the bus at the device's individual address.
    /// </summary>
    internal static class TestProject
    {
        public const string Address = "1.1.10";

        private static int mNextId;

        /// <summary>A parameter instance named as ETS names it (prefix, numbers, name).</summary>
        public static ParameterInstanceRef Param(string theName, object theValue)
        {
            return new ParameterInstanceRef("M-0001_A-0001-01-0000_P-" + (++mNextId) + "_R-1", theName, theValue);
        }

        /// <summary>A gateway device with the given number of DALI channels and extra parameters.</summary>
        public static Device CreateDevice(int theChannels = 1, params ParameterInstanceRef[] theParameters)
        {
            var device = new Device("DALI Gateway", null, Address);
            device.ParameterInstanceRefs.Add(Param("DCD-" + ETSParameters.ETS_PARAM_NUMDALI, theChannels));
            foreach (var p in theParameters)
            {
                device.ParameterInstanceRefs.Add(p);
            }
            return device;
        }

        /// <summary>
        /// The channel manager of the device, with a simulated gateway of the device's channels on
        /// the bus.
        /// </summary>
        public static ChannelManager CreateManager(Device theDevice, out SimulatedGateway theGateway)
        {
            var bus = new SimulatedBus();
            theGateway = new SimulatedGateway(System.Convert.ToInt32(theDevice.ParameterInstanceRefs[0].Value));
            bus.Add(Address, theGateway);
            BusAccess.Current = bus;
            // No ContextItem: it holds the WPF main view, which doesn't load under Mono.
            return new ChannelManager(theDevice, null);
        }

        /// <summary>The channel's first push button input, loaded as the project saves it.</summary>
        public static BtnInput Button(DeviceWrapper theChannel, int theButtons, int theInstances)
        {
            var doc = new XmlDocument();
            doc.LoadXml($"<BtnInput index='0' fold='{theButtons}' noi='{theInstances}'/>");
            var pb = new BtnInput(theChannel, 0);
            pb.InitWithXml(theChannel, doc.DocumentElement);
            return pb;
        }
    }
}
