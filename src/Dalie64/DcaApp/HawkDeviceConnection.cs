using System;
using System.Collections.Generic;
using Dalie64.Localization;
using Knx.Ets.Sdk.Api.Communication;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// The connection to the gateway through the bus access of ETS. Each read and write becomes
    /// KNX property services on the channel's interface object; requests larger than one telegram
    /// are split and the answers joined.
    /// </summary>
    public class HawkDeviceConnection : DeviceConnection
    {
        #region Members
        /// <summary>
        /// Data bytes that one property telegram carries (standard frame).
        /// </summary>
        private const int MAX_TELEGRAM_DATA = 10;

        private IPropertyLink mLink;
        #endregion

        #region Constructor
        /// <summary>
        /// Opens the link to the gateway of the channel manager's device.
        /// </summary>
        /// <exception cref="DcaException">MissingIndividualId when the device has no individual
        /// address, MissingInterface when ETS has no bus access, NoResponse when the device does not
        /// answer.</exception>
        public HawkDeviceConnection(ChannelManager theDevice, int theIndex, bool isConnectionLess) : base(theDevice, theIndex, isConnectionLess)
        {
            if (Device == null || !Device.HasIndividualAddress)
            {
                throw new DcaException(DcaException.Kind.MissingIndividualId, XmlLangDictionary.Get("ERR_MISSING_INDIVIDUALADDRESS", "The device has no individual address."));
            }
            var bus = BusAccess.Current;
            if (bus == null)
            {
                throw new DcaException(DcaException.Kind.MissingInterface, XmlLangDictionary.Get("ERR_MISSING_INTERFACE", "No bus interface is available."));
            }
            mLink = bus.Open(Device.IndividualAddress, isConnectionLess);
            if (mLink == null)
            {
                throw new DcaException(DcaException.Kind.NoResponse, string.Format(XmlLangDictionary.Get("ERR_NO_RESPONSE", "The device {0} does not respond."), Device.IndividualAddress));
            }
            Connect();
        }
        #endregion

        #region Reading
        /// <summary>
        /// Reads count entries from index 1 on; Is18 makes no difference here.
        /// </summary>
        public override byte[] ReadProperty(PropertyType type, ushort count, bool Is18)
        {
            return ReadProperty(type, 1, count);
        }

        /// <summary>
        /// Reads count entries from index 1 on.
        /// </summary>
        public override byte[] ReadProperty(PropertyType type, ushort count)
        {
            return ReadProperty(type, 1, count);
        }

        /// <summary>
        /// Reads count entries from the 1-based index on; a count of 0 reads up to the last valid
        /// entry. Returns the entries read up to the first one that the device does not deliver.
        /// </summary>
        public override byte[] ReadProperty(PropertyType type, ushort index, ushort count)
        {
            if (count == 0)
            {
                var size = ReadPropertyTableSize(type);
                count = (ushort)Math.Max(0, size - index + 1);
            }
            var result = new List<byte>();
            var entrySize = Math.Max(1, ByteCount(type));
            var perTelegram = Math.Max(1, MAX_TELEGRAM_DATA / entrySize);
            for (int done = 0; done < count; )
            {
                var chunk = Math.Min(perTelegram, count - done);
                var data = Transfer(() => mLink.ReadProperty(ChannelObjId, (byte)type, (ushort)(index + done), (byte)chunk));
                if (data == null || data.Length == 0)
                {
                    break;
                }
                result.AddRange(data);
                done += chunk;
            }
            return result.ToArray();
        }

        /// <summary>
        /// Reads the packed firmware version (PID 25), or the three-byte one (PID 65) when the
        /// device has no packed version.
        /// </summary>
        public override byte[] ReadFirmwareProperty()
        {
            var data = ReadProperty(PropertyType.PropertyHawkFirmware, 1, 1);
            return data.Length == ByteCount(PropertyType.PropertyHawkFirmware) ? data : ReadProperty(PropertyType.PropertyFirmware, 1, 1);
        }

        /// <summary>
        /// Reads element 0 of the table: the number of valid entries (big-endian).
        /// </summary>
        public override int ReadPropertyTableSize(PropertyType theProperty)
        {
            var data = Transfer(() => mLink.ReadProperty(ChannelObjId, (byte)theProperty, 0, 1));
            return data != null && data.Length >= 2 ? (data[0] << 8) | data[1] : 0;
        }
        #endregion

        #region Writing
        /// <summary>
        /// Writes element 0 of the table: the number of valid entries (big-endian).
        /// </summary>
        public override bool WritePropertyTableSize(PropertyType theProperty, int theSize)
        {
            return Transfer(() => mLink.WriteProperty(ChannelObjId, (byte)theProperty, 0, 1, new byte[] { (byte)(theSize >> 8), (byte)theSize }));
        }

        /// <summary>
        /// Writes count entries from index 1 on to the channel's interface object.
        /// </summary>
        public override bool WriteProperty(PropertyType type, byte[] value, ushort count)
        {
            return WriteProperty(ChannelObjId, type, value, 1, count);
        }

        /// <summary>
        /// Writes count entries from the 1-based index on to the channel's interface object.
        /// </summary>
        public override bool WriteProperty(PropertyType type, byte[] value, ushort index, ushort count)
        {
            return WriteProperty(ChannelObjId, type, value, index, count);
        }

        /// <summary>
        /// Writes count entries from the 1-based index on; a count of 0 writes all entries that the
        /// value holds.
        /// </summary>
        public override bool WriteProperty(byte objId, PropertyType type, byte[] value, ushort index, ushort count)
        {
            var entrySize = Math.Max(1, ByteCount(type));
            if (count == 0)
            {
                count = (ushort)(value.Length / entrySize);
            }
            var perTelegram = Math.Max(1, MAX_TELEGRAM_DATA / entrySize);
            for (int done = 0; done < count; )
            {
                var chunk = Math.Min(perTelegram, count - done);
                var data = new byte[chunk * entrySize];
                Array.Copy(value, done * entrySize, data, 0, data.Length);
                if (!Transfer(() => mLink.WriteProperty(objId, (byte)type, (ushort)(index + done), (byte)chunk, data)))
                {
                    return false;
                }
                done += chunk;
            }
            return true;
        }
        #endregion

        #region Connection
        /// <summary>
        /// Runs one telegram exchange; a device that does not answer ends in DcaException(NoResponse).
        /// </summary>
        private T Transfer<T>(Func<T> theExchange)
        {
            if (mLink == null)
            {
                throw new DcaException(DcaException.Kind.NoResponse, XmlLangDictionary.Get("ERR_CONNECTION_CLOSED", "The connection is closed."));
            }
            try
            {
                return theExchange();
            }
            catch (TimeoutException ex)
            {
                throw new DcaException(DcaException.Kind.NoResponse, string.Format(XmlLangDictionary.Get("ERR_NO_RESPONSE", "The device {0} does not respond."), Device.IndividualAddress), ex);
            }
        }

        /// <summary>
        /// Closes the link to the device.
        /// </summary>
        public override void Dispose()
        {
            mLink?.Dispose();
            mLink = null;
            Disconnect();
        }
        #endregion
    }
}
