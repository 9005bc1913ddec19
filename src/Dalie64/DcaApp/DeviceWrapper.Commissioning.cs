using System;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Installation, synchronisation, commissioning, status, restore and easy replace of a
    /// channel.
    /// </summary>
    public partial class DeviceWrapper
    {
        public void InitSync() => throw new NotImplementedException();

        public void Synchronize(DeviceConnection theConnection, IProgressIndicator theIndicator, byte theGroup, bool doTakeOver, bool isSilent) => throw new NotImplementedException();

        public void Commissioning(DeviceConnection theConnection, IProgressIndicator theIndicator, bool isSilent) => throw new NotImplementedException();

        public void UpdateStatusData(DeviceConnection theConnection, IProgressIndicator theIndicator) => throw new NotImplementedException();

        public void Restore(IProgressIndicator theIndicator) => throw new NotImplementedException();

        public void EasyReplace(IProgressIndicator theIndicator) => throw new NotImplementedException();
    }
}
