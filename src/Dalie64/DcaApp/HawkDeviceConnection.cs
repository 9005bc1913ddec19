using System;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// The connection to the gateway through the bus access of ETS.
    /// </summary>
    public class HawkDeviceConnection : DeviceConnection
    {
        public HawkDeviceConnection(ChannelManager theDevice, int theIndex, bool isConnectionLess) : base(theDevice, theIndex, isConnectionLess)
        {
            throw new NotImplementedException();
        }
    }
}
