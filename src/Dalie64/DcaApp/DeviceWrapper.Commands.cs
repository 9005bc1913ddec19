using System;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// The direct commands of a channel: the command properties of the gateway and the wait for
    /// their completion.
    /// </summary>
    public partial class DeviceWrapper
    {
        public bool SendCommand(ETSParameters.CommandProp theCommand, DeviceConnection theConnection = null) => throw new NotImplementedException();

        public bool SendCommand(ETSParameters.MemoryBankCmd theCommand, DeviceConnection theConnection) => throw new NotImplementedException();

        public bool SendCommand(ETSParameters.CalibrationCmd theCommand, DeviceConnection theConnection) => throw new NotImplementedException();

        public bool WaitForAnswer(DeviceConnection theConnection, int theTimeout, IProgressIndicator theIndicator, string theProgressFormat = null) => throw new NotImplementedException();

        public bool WaitForExtAnswer(DeviceConnection theConnection, int theTimeout, IProgressIndicator theIndicator, out byte[] theAnswer, string theProgressFormat) => throw new NotImplementedException();
    }
}
