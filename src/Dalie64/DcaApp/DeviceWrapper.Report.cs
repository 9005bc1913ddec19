namespace Dalie64.DcaApp
{
    /// <summary>
    /// The failure and emergency report of a channel.
    /// </summary>
    public partial class DeviceWrapper
    {
        #region Report
        /// <summary>
        /// Reads the channel's failure counters and the test result of each emergency gear into
        /// <see cref="Report"/>.
        /// </summary>
        /// <param name="theConnection">The open connection.</param>
        /// <param name="theIndicator">Shows the progress, or null.</param>
        public void LoadReportData(DeviceConnection theConnection, IProgressIndicator theIndicator)
        {
            // Refresh also clears the items of the previous report.
            Report.Refresh(theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeGeneralFailure, 1, 1));

            foreach (DevECG dev in DevECGs)
            {
                if (dev.Exists && dev.IsEmergencyLight)
                {
                    // Test result entries are 1-based.
                    byte[] data = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeTestResult, (ushort)(dev.Index + 1), 1);
                    Report.addReportItem(dev.MaskedGroupIndex, dev.Index, dev.DisplayName, ref data);
                }
                theIndicator?.ShowProgress((dev.Index + 1) * 100 / DevECGs.Length);
            }
        }
        #endregion
    }
}
