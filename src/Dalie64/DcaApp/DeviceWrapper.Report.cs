using System;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// The failure and emergency report of a channel.
    /// </summary>
    public partial class DeviceWrapper
    {
        public void LoadReportData(DeviceConnection theConnection, IProgressIndicator theIndicator) => throw new NotImplementedException();
    }
}
