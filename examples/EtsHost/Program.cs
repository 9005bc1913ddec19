using System;
using System.Windows;
using Dalie64.DcaApp;
using Knx.Ets.Sdk.AddIns.AddInViews;
using Knx.Ets.Sdk.Api.Communication;
using Knx.Ets.Sdk.Project;
using Lordefen.Dalie64.DcaApp;
using Stubs.Gateway;

namespace EtsHost
{
    /// <summary>
    /// Does ETS's part and no more: a project with one gateway device, a simulated gateway on the
    /// bus at the device's address, the add-in initialized and its view shown in a window.
    /// </summary>
    public static class Program
    {
        private const string Address = "1.1.10";

        private static int mNextId;

        [STAThread]
        public static void Main()
        {
            var project = new Project("Example project");
            var device = CreateDevice();
            project.Devices.Add(device);

            var gateway = new SimulatedGateway(1);
            gateway.AddGear(0, 0xFF, 6, 0, 0x123401, 4012345000001UL);
            gateway.AddGear(0, 0xFF, 6, 0, 0x123402, 4012345000001UL);
            gateway.AddGear(0, 0xFF, 8, 0, 0x123403, 4012345000002UL, 1, 2700, 6500);
            gateway.AddGear(0, 0xFF, 1, 0, 0x123404, 4012345000003UL, 1, 0, 0, true);
            // A DALI motion/brightness sensor: a synchronize brings it into the model (Input settings).
            gateway.AddInput(0, 0x123501, new byte[] { 3, 4 }, 4012345000004UL);
            var bus = new SimulatedBus();
            bus.Add(Address, gateway);
            BusAccess.Current = bus;

            var addIn = new DcaAppMain();
            addIn.Initialize(new InitializationContext(project));
            var view = addIn.GetDcaUi(new[] { device });

            var app = new Application();
            app.Run(new Window { Title = "ETS host (stand-in)", Width = 1200, Height = 800, Content = view });
            addIn.Dispose();
        }

        /// <summary>
        /// A gateway device with its device parameters, two groups and three ECG modules.
        /// </summary>
        private static Device CreateDevice()
        {
            var device = new Device("DALI Gateway", null, Address);
            device.ParameterInstanceRefs.Add(Param("DCD-" + ETSParameters.ETS_PARAM_NUMDALI, 1));
            device.ParameterInstanceRefs.Add(Param("DCD-" + ETSParameters.ETS_PARAM_NUMECGS, 3));
            device.ParameterInstanceRefs.Add(Param("DCD-" + ETSParameters.ETS_PARAM_NUMMDS, 0));
            device.ParameterInstanceRefs.Add(Param("DCD-" + ETSParameters.ETS_PARAM_DEVNAME, "Hall"));
            device.ParameterInstanceRefs.Add(Param("DCD-" + ETSParameters.ETS_PARAM_ENABLEPUSHBTN, 1));
            device.ParameterInstanceRefs.Add(Param("DCD-" + ETSParameters.ETS_PARAM_DISABLEGENIN, 0));

            string[] groups = { "Entrance", "Office" };
            for (int i = 1; i <= groups.Length; i++)
            {
                device.ModuleInstances.Add(Module(ChannelManager.EtsModuleType.ModuleGRP, i,
                    Param(ETSParameters.ETS_DCA_PREFIX + "-GRP" + i + "-" + ETSParameters.ETS_PARAM_DESCRIPTION, groups[i - 1], mDescriptionType)));
            }
            for (int i = 1; i <= 3; i++)
            {
                device.ModuleInstances.Add(Module(ChannelManager.EtsModuleType.ModuleECG, i,
                    Param(ETSParameters.ETS_DCE_PREFIX + "-ECG" + i + "-" + ETSParameters.ETS_PARAM_DESCRIPTION, "Luminaire " + i, mDescriptionType)));
            }
            return device;
        }

        /// <summary>A module instance whose last argument is its 1-based number.</summary>
        private static ModuleInstance Module(ChannelManager.EtsModuleType theType, int theIndex, params ParameterInstanceRef[] theParameters)
        {
            var module = new ModuleInstance(theType.ToString(), new ModuleArgument("Index", theIndex));
            foreach (var p in theParameters)
            {
                module.ParameterInstanceRefs.Add(p);
            }
            return module;
        }

        /// <summary>The text type of the description parameters (20 characters).</summary>
        private static readonly Knx.Ets.Sdk.Product.ParameterTypeText mDescriptionType = new Knx.Ets.Sdk.Product.ParameterTypeText(160);

        /// <summary>A parameter instance named as ETS names it, of the given type (null = a plain type).</summary>
        private static ParameterInstanceRef Param(string theName, object theValue, Knx.Ets.Sdk.Product.ParameterType theType = null)
        {
            return new ParameterInstanceRef("M-0001_A-0001-01-0000_P-" + (++mNextId) + "_R-1", theName, theValue, theType);
        }
    }
}
