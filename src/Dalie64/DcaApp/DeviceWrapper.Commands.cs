using System;
using System.Threading;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// The direct commands of a channel: the command properties of the gateway and the wait for
    /// their completion. The gateway signals a finished command by writing its command entry back
    /// with the command byte 0 (None); for the Command property P1 and P2 then carry the result
    /// counters, for the extended command the answer stands in the entry.
    /// </summary>
    public partial class DeviceWrapper
    {
        #region Members
        /// <summary>
        /// Time between two polls of a command's completion, in milliseconds.
        /// </summary>
        private const int POLL_INTERVAL = 250;
        #endregion

        #region Commands
        /// <summary>
        /// Writes a command to the gateway's Command property; opens a connection of its own when
        /// none is given.
        /// </summary>
        /// <returns>True when the gateway took the command.</returns>
        public bool SendCommand(ETSParameters.CommandProp theCommand, DeviceConnection theConnection = null)
        {
            return Send(DeviceConnection.PropertyType.PropertyTypeCommand, theCommand.ToByteArray(), theConnection);
        }

        /// <summary>
        /// Writes a memory bank command of a DALI input to the gateway's extended command property.
        /// </summary>
        public bool SendCommand(ETSParameters.MemoryBankCmd theCommand, DeviceConnection theConnection)
        {
            return Send(DeviceConnection.PropertyType.PropertyTypeExtCommand, new ETSParameters.ExtendedCmd { MemCmd = theCommand }.ToByteArray(), theConnection);
        }

        /// <summary>
        /// Writes a calibration command of a motion detector to the gateway's extended command
        /// property.
        /// </summary>
        public bool SendCommand(ETSParameters.CalibrationCmd theCommand, DeviceConnection theConnection)
        {
            return Send(DeviceConnection.PropertyType.PropertyTypeExtCommand, new ETSParameters.ExtendedCmd { CalCmd = theCommand }.ToByteArray(), theConnection);
        }

        private bool Send(DeviceConnection.PropertyType theProperty, byte[] theEntry, DeviceConnection theConnection)
        {
            var connection = theConnection ?? ChannelManager.GetConnection(ObjIndex, true);
            try
            {
                return connection.WriteProperty(theProperty, theEntry, 1, 1);
            }
            finally
            {
                if (theConnection == null)
                {
                    connection.Dispose();
                }
            }
        }
        #endregion

        #region Waiting
        /// <summary>
        /// Polls the Command property until the gateway has finished the last command.
        /// </summary>
        /// <param name="theConnection">The open connection.</param>
        /// <param name="theTimeout">Seconds to wait at most; 0 checks once.</param>
        /// <param name="theIndicator">Shows the progress, or null.</param>
        /// <param name="theProgressFormat">Progress text; {0} and {1} are the gateway's counters P1 and P2.</param>
        /// <returns>True when the command has finished in time.</returns>
        public bool WaitForAnswer(DeviceConnection theConnection, int theTimeout, IProgressIndicator theIndicator, string theProgressFormat = null)
        {
            byte[] answer;
            return Wait(theConnection, DeviceConnection.PropertyType.PropertyTypeCommand, theTimeout, theIndicator, out answer,
                        data => string.IsNullOrEmpty(theProgressFormat) ? null : string.Format(theProgressFormat, data[1], data[2]));
        }

        /// <summary>
        /// Polls the extended command property until the gateway has answered the last extended
        /// command; the answer is the 8-byte entry.
        /// </summary>
        public bool WaitForExtAnswer(DeviceConnection theConnection, int theTimeout, IProgressIndicator theIndicator, out byte[] theAnswer, string theProgressFormat)
        {
            return Wait(theConnection, DeviceConnection.PropertyType.PropertyTypeExtCommand, theTimeout, theIndicator, out theAnswer,
                        data => string.IsNullOrEmpty(theProgressFormat) ? null : theProgressFormat);
        }

        private bool Wait(DeviceConnection theConnection, DeviceConnection.PropertyType theProperty, int theTimeout, IProgressIndicator theIndicator, out byte[] theAnswer, Func<byte[], string> theProgressText)
        {
            var start = DateTime.Now;
            var deadline = start.AddSeconds(theTimeout);
            while (true)
            {
                theAnswer = theConnection.ReadProperty(theProperty, 1, 1);
                if (theAnswer.Length == DeviceConnection.ByteCount(theProperty))
                {
                    var finished = theAnswer[0] == 0;
                    if (theIndicator != null)
                    {
                        theIndicator.ShowProgress(finished || theTimeout == 0 ? 100 : (int)((DateTime.Now - start).TotalSeconds * 100 / theTimeout), theProgressText(theAnswer));
                    }
                    if (finished)
                    {
                        return true;
                    }
                }
                if (DateTime.Now >= deadline)
                {
                    theAnswer = null;
                    return false;
                }
                Thread.Sleep(POLL_INTERVAL);
            }
        }
        #endregion
    }
}
