// STAND-IN for the host's bus access, not the real thing. The add-in's connection class reaches a
// device's interface-object properties through IBusAccess/IPropertyLink; the host (the example host,
// the tests) sets BusAccess.Current. SimulatedBus is a bus on which only simulated gateways
// (Stubs.Gateway.SimulatedGateway) sit.
//
// Conventions of a property link (those of a KNX device's property services):
//  * element indexes are 1-based; element 0 holds the number of valid elements, read and written as
//    2 bytes big-endian (start 0, count 1);
//  * start index is 12 bits (0..4095), count 4 bits (1..15); other values are refused (empty read,
//    failed write);
//  * a read that the device refuses (unknown object or property, range beyond the valid elements)
//    returns an empty array, like a device answering with count 0;
//  * a device that does not answer at all makes ReadProperty/WriteProperty throw TimeoutException.

using System;
using System.Collections.Generic;
using System.Threading;
using Stubs.Gateway;

namespace Knx.Ets.Sdk.Api.Communication
{
    #region Contract

    /// <summary>The host's access to the bus: opens property links to devices by individual address.</summary>
    public interface IBusAccess
    {
        /// <summary>Opens a link to the device with the individual address.</summary>
        /// <param name="theIndividualAddress">The device's individual address, e.g. "1.1.10".</param>
        /// <param name="isConnectionLess">True for a connection-less link, false for a connection-oriented one.</param>
        /// <returns>The link, or null when no device with that address answers.</returns>
        IPropertyLink Open(string theIndividualAddress, bool isConnectionLess);
    }

    /// <summary>A link to one device through which its interface-object properties are read and written.</summary>
    public interface IPropertyLink : IDisposable
    {
        /// <summary>Reads elements of a property.</summary>
        /// <param name="theObjectIndex">The interface object's index (0 = device object).</param>
        /// <param name="thePropertyId">The property id.</param>
        /// <param name="theStartIndex">The first element, 1-based (0 = the number of valid elements).</param>
        /// <param name="theCount">The number of elements (1..15).</param>
        /// <returns>The elements' bytes, or an empty array when the device refused the read.</returns>
        /// <exception cref="TimeoutException">The device did not answer.</exception>
        byte[] ReadProperty(byte theObjectIndex, byte thePropertyId, ushort theStartIndex, byte theCount);

        /// <summary>Writes elements of a property.</summary>
        /// <param name="theObjectIndex">The interface object's index (0 = device object).</param>
        /// <param name="thePropertyId">The property id.</param>
        /// <param name="theStartIndex">The first element, 1-based (0 = the number of valid elements).</param>
        /// <param name="theCount">The number of elements (1..15).</param>
        /// <param name="theData">The elements' bytes (count × element size; 2 bytes big-endian for element 0).</param>
        /// <returns>True when the device accepted the write.</returns>
        /// <exception cref="TimeoutException">The device did not answer.</exception>
        bool WriteProperty(byte theObjectIndex, byte thePropertyId, ushort theStartIndex, byte theCount, byte[] theData);
    }

    /// <summary>The bus access that the host offers; null means "the host has no bus interface".</summary>
    public static class BusAccess
    {
        private static volatile IBusAccess sCurrent;

        /// <summary>The current bus access, set by the host; null when there is none.</summary>
        public static IBusAccess Current
        {
            get => sCurrent;
            set => sCurrent = value;
        }
    }

    #endregion

    #region Simulated bus

    /// <summary>A bus holding simulated gateways by individual address.</summary>
    public sealed class SimulatedBus : IBusAccess
    {
        private readonly object mSync = new object();
        private readonly Dictionary<string, SimulatedGateway> mDevices = new Dictionary<string, SimulatedGateway>(StringComparer.OrdinalIgnoreCase);
        private int mOpenLinks;

        /// <summary>Puts a gateway on the bus under an individual address (replacing one that had it).</summary>
        /// <param name="theIndividualAddress">The address, e.g. "1.1.10".</param>
        /// <param name="theGateway">The gateway.</param>
        public void Add(string theIndividualAddress, SimulatedGateway theGateway)
        {
            if (string.IsNullOrWhiteSpace(theIndividualAddress)) throw new ArgumentException("An individual address is needed.", nameof(theIndividualAddress));
            if (theGateway == null) throw new ArgumentNullException(nameof(theGateway));
            lock (mSync)
            {
                mDevices[theIndividualAddress.Trim()] = theGateway;
            }
        }

        /// <summary>The gateway with the address, or null.</summary>
        /// <param name="theIndividualAddress">The address.</param>
        public SimulatedGateway this[string theIndividualAddress]
        {
            get
            {
                lock (mSync)
                {
                    SimulatedGateway theGateway;
                    return theIndividualAddress != null && mDevices.TryGetValue(theIndividualAddress.Trim(), out theGateway) ? theGateway : null;
                }
            }
        }

        /// <summary>The number of links open now (opened and not yet disposed).</summary>
        public int OpenLinkCount => Volatile.Read(ref mOpenLinks);

        /// <inheritdoc/>
        public IPropertyLink Open(string theIndividualAddress, bool isConnectionLess)
        {
            var theGateway = this[theIndividualAddress];
            if (theGateway == null || !theGateway.IsAnswering)
            {
                return null;
            }
            Interlocked.Increment(ref mOpenLinks);
            return new SimulatedPropertyLink(this, theGateway, theIndividualAddress.Trim());
        }

        private void LinkClosed()
        {
            Interlocked.Decrement(ref mOpenLinks);
        }

        /// <summary>A link to a simulated gateway.</summary>
        private sealed class SimulatedPropertyLink : IPropertyLink
        {
            private readonly SimulatedBus mBus;
            private readonly SimulatedGateway mGateway;
            private readonly string mAddress;
            private int mIsDisposed;

            public SimulatedPropertyLink(SimulatedBus theBus, SimulatedGateway theGateway, string theAddress)
            {
                mBus = theBus;
                mGateway = theGateway;
                mAddress = theAddress;
            }

            public byte[] ReadProperty(byte theObjectIndex, byte thePropertyId, ushort theStartIndex, byte theCount)
            {
                CheckReachable();
                return mGateway.ReadProperty(theObjectIndex, thePropertyId, theStartIndex, theCount);
            }

            public bool WriteProperty(byte theObjectIndex, byte thePropertyId, ushort theStartIndex, byte theCount, byte[] theData)
            {
                CheckReachable();
                return mGateway.WriteProperty(theObjectIndex, thePropertyId, theStartIndex, theCount, theData);
            }

            public void Dispose()
            {
                if (Interlocked.Exchange(ref mIsDisposed, 1) == 0)
                {
                    mBus.LinkClosed();
                }
            }

            private void CheckReachable()
            {
                if (Volatile.Read(ref mIsDisposed) != 0)
                {
                    throw new ObjectDisposedException(nameof(IPropertyLink));
                }
                // A gateway that stopped answering, or was replaced on the bus, makes the request time out.
                if (!mGateway.IsAnswering || !ReferenceEquals(mBus[mAddress], mGateway))
                {
                    throw new TimeoutException("Device " + mAddress + " does not answer.");
                }
            }
        }
    }

    #endregion
}
