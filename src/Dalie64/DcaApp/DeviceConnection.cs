using System;
using System.Linq;
using Knx.Ets.Sdk.Project;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// This defines a connection from PC to device 
    /// </summary>
    public class DeviceConnection : IDisposable
    {
        /// <summary>
        /// Creates a connection from PC to device 
        /// </summary>
        /// <param name="theDevice">the KNX device</param>
        /// <param name="theIndex">the device connection index</param> 
        /// <param name="isConnectionLess">a special connection without keeping connection states, only used in softener</param> 
        /// <returns>The Device over line connection instance</returns>
        public static DeviceConnection createDeviceConnection(ChannelManager theDevice, int theIndex, bool isConnectionLess = false, bool useIpConnection = false)
        {
            // Every connection is created as a HawkDeviceConnection, whatever the flags say.
            // useIpConnection is accepted but never read here, so passing true changes nothing.
            return new HawkDeviceConnection(theDevice, theIndex, isConnectionLess);
        }

        /// <summary>
        /// Creates a connection from PC to device 
        /// </summary>
        /// <param name="theDevice">the KNX device</param>
        /// <param name="theIndex">the device connection index</param>
        /// <param name="isConnectionLess">a special connection without keeping connection states, only used in softener</param>
        public DeviceConnection(ChannelManager theDevice,  int theIndex = 0, bool isConnectionLess = false)
        {
            this.mDevice = theDevice;
            // The channel object id is BaseObjId (7) plus the index, so index 0 gives 7 and index
            // 3 gives 10. The cast to byte wraps without an error: an index of 249 gives 0, and a
            // negative index wraps as well.
            this.ChannelObjId = (byte)(BaseObjId + theIndex);
            // This is set only at construction and from inside the assembly. Derived connections
            // read it to skip keeping connection state.
            this.IsConnectionLess = isConnectionLess;
        }

        /// <summary>
        /// Defines the channel object id
        /// </summary>
        public byte ChannelObjId { get; private set; }

        /// <summary>
        /// Defines the connection is based on routing (which is connectionless)
        /// </summary>
        public bool IsConnectionLess { get; internal set; }

        /// <summary>
        /// Returns the byte count of every single entry. Important since this vary for different entries.
        /// </summary>
        public static int ByteCount(PropertyType type)
        {
            // These are per-entry sizes in bytes. ByteCountTotal multiplies them by the entry
            // count of each table, so changing a value here also changes the total size of that
            // table.
            switch (type)
            {
                case PropertyType.PropertyFirmware:
                    {
                        return 3;
                    }
                case PropertyType.PropertyHawkFirmware:
                    {
                        return 2;
                    }
                case PropertyType.PropertyTypeEVG_Name:
                    {
                        return 10;
                    }
                case PropertyType.PropertyTypeEVG_Prop:
                    {
                        return 4;
                    }
                case PropertyType.PropertyTypeEVG_Static:
                    {
                        return 8;
                    }
                case PropertyType.PropertyTypeEVG_Status:
                    {
                        return 5;
                    }
                case PropertyType.PropertyTypeGroup_Dyn:
                    {
                        return 6;
                    }
                case PropertyType.PropertyTypeGroup_Name:
                    {
                        return 10;
                    }
                case PropertyType.PropertyTypeGroup_Status:
                    {
                        return 10;
                    }
                case PropertyType.PropertyTypeGroup_Failure:
                    {
                        return 6;
                    }
                case PropertyType.PropertyTypeGeneralFailure:
                    {
                        return 10;
                    }
                case PropertyType.PropertyTypeScene_Name:
                    {
                        return 10;
                    }
                case PropertyType.PropertyTypeScene_DimmTime:
                    {
                        return 1;
                    }
                case PropertyType.PropertyTypeScene_ItemValue:
                    {
                        return 8;
                    }
                case PropertyType.PropertyTypeEFX_Step:
                    {
                        return 10;
                    }
                case PropertyType.PropertyTypeEFX_Mode:
                    {
                        return 1;
                    }
                case PropertyType.PropertyTypeCommand:
                    {
                        return 3;
                    }
                case PropertyType.PropertyTypeConverterStatus:
                    {
                        return 5;
                    }
                case PropertyType.PropertyTypeTestResult:
                    {
                        return 10;
                    }
                case PropertyType.PropertyTypeComissionSync:
                    {
                        return 2;
                    }
                case PropertyType.PropertyTypeColourC_Event:
                    {
                        return 10;
                    }
                case PropertyType.PropertyTypeColourC_Assign:
                    {
                        return 10;
                    }
                case PropertyType.PropertyTypeExtCommand:
                    {
                        return 8;
                    }
                case PropertyType.PropertyTypeScene_KnxMap:
                    {
                        return 1;
                    }
                case PropertyType.PropertyTypeInputTable:
                    {
                        return 6;
                    }
                case PropertyType.PropertyTypeInputNames:
                    {
                        return 10;
                    }
                case PropertyType.PropertyTypeInstanceTable:
                    {
                        return 8;
                    }
                case PropertyType.PropertyTypeInputCommissioningTable:
                    {
                        return 3;
                    }
                case PropertyType.PropertyTypeInputStatusTable:
                    {
                        return 5;
                    }
                case PropertyType.PropertyTypeGTIN:
                    {
                        return 6;
                    }
                // Die PropertyType.PropertyTypePower sollte alle Leistungsaufnahmdaten von den Koppler einschließen. Sprich die WG Adressen und die Daten.
                case PropertyType.PropertyTypePower:
                    {
                        return 4;
                    }
                case PropertyType.PropertyTypeMotionInTable:
                    {
                        return 10;
                    }
                case PropertyType.PropertyTypeGenericInTable:
                    {
                        return 5;
                    }
                case PropertyType.PropertyTypeConstLightTable:
                    {
                        return 10;
                    }

                // Any type not listed, including PropertyTypeNone and PropertyTypeScene_Assign,
                // gives 0. Callers that divide by this or size a buffer from it must handle 0.
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Returns the complete byte count for the defined entry. 
        /// </summary>
        public static int ByteCountTotal(PropertyType theType)
        {
            // This gives the size in bytes of a whole table, usually the maximum entry count times
            // ByteCount. A type with no case here gives 0.
            switch (theType)
            {
                case PropertyType.PropertyFirmware:
                    // One entry of [major][middle][low].
                    return 3;

                case PropertyType.PropertyHawkFirmware:
                    // One entry of the packed version [major:5|middle:5|low:6].
                    return 2;

                case PropertyType.PropertyTypeEVG_Name:
                    return DevECG.MAX_ECG_NAMES * ByteCount(theType);

                case PropertyType.PropertyTypeEVG_Prop:
                    return DevECG.MAX_ECG_COUNT * ByteCount(theType);

                case PropertyType.PropertyTypeEVG_Status:
                    return DevECG.MAX_ECG_COUNT * ByteCount(theType);

                case PropertyType.PropertyTypeEVG_Static:
                    return DevECG.MAX_ECG_COUNT * ByteCount(theType);

                case PropertyType.PropertyTypeGroup_Dyn:
                    // This table holds one entry for each group plus one for each ECG. For
                    // example, with 16 groups and 64 ECGs it holds 80 entries of 6 bytes, which is
                    // 480 bytes.
                    return (Group.MAX_GROUP_COUNT + DevECG.MAX_ECG_COUNT) * ByteCount(theType);

                case PropertyType.PropertyTypeGroup_Name:
                    return Group.MAX_GROUP_NAMES * ByteCount(theType);

                case PropertyType.PropertyTypeGroup_Status:
                    return Group.MAX_GROUP_COUNT * ByteCount(theType);

                case PropertyType.PropertyTypeGroup_Failure:
                    return Group.MAX_GROUP_COUNT * ByteCount(theType);

                case PropertyType.PropertyTypeScene_Name:
                    return ChannelManager.MAX_SCENES * ByteCount(theType);

                case PropertyType.PropertyTypeScene_KnxMap:
                    return ChannelManager.MAX_SCENES * ByteCount(theType);

                case PropertyType.PropertyTypeScene_DimmTime:
                    return ChannelManager.MAX_SCENES * ByteCount(theType);

                case PropertyType.PropertyTypeScene_ItemValue:
                    // This is a two-level table with one 8-byte entry for each scene and ECG pair.
                    // For example, with 16 scenes and 64 ECGs it is 16 * 64 * 8 = 8192 bytes.
                    return ChannelManager.MAX_SCENES * DevECG.MAX_ECG_COUNT * ByteCount(theType);

                case PropertyType.PropertyTypeEFX_Step:
                    // The step count of 500 is fixed here and is not taken from a MAX_ constant.
                    // 500 steps of 10 bytes each make 5000 bytes.
                    return 500 * ByteCount(theType);

                case PropertyType.PropertyTypeEFX_Mode:
                    return ChannelManager.MAX_EFFECTS * ByteCount(theType);

                case PropertyType.PropertyTypeCommand:
                    // The command table has a single entry, so its total equals the size of one
                    // entry.
                    return ByteCount(theType);

                case PropertyType.PropertyTypeGeneralFailure:
                    // The general failure table also has a single entry of 10 bytes.
                    return ByteCount(theType);

                case PropertyType.PropertyTypeConverterStatus:
                    return DevECG.MAX_ECG_COUNT * ByteCount(theType);

                case PropertyType.PropertyTypeTestResult:
                    return DevECG.MAX_ECG_COUNT * ByteCount(theType);

                case PropertyType.PropertyTypeComissionSync:
                    return DevECG.MAX_ECG_COUNT * ByteCount(theType);

                case PropertyType.PropertyTypeColourC_Event:
                    return ChannelManager.MAX_TPL_COMMANDS * ByteCount(theType);

                case PropertyType.PropertyTypeColourC_Assign:
                    return ChannelManager.MAX_TEMPLATES * ByteCount(theType);

                case PropertyType.PropertyTypeExtCommand:
                    // The extended command table has a single entry of 8 bytes.
                    return ByteCount(theType);

                case PropertyType.PropertyTypeInputTable:
                    return DevInput.MAX_INPUT_COUNT * ByteCount(theType);

                case PropertyType.PropertyTypeInputNames:
                    return MdInput.MAX_MD_NAMES * ByteCount(theType);

                case PropertyType.PropertyTypeInstanceTable:
                    return DevInputInstance.MAX_INSTANCE_COUNT * ByteCount(theType);

                case PropertyType.PropertyTypeInputCommissioningTable:
                    return DevInputInstance.MAX_INSTANCE_COUNT * ByteCount(theType);

                case PropertyType.PropertyTypeInputStatusTable:
                    return DevInputInstance.MAX_INSTANCE_COUNT * ByteCount(theType);

                case PropertyType.PropertyTypeGTIN:
                    // The GTIN table holds 128 fixed entries of 6 bytes each, which is 768 bytes.
                    return 128 * ByteCount(theType);

                // Hier ist die Anzahl entsprechend für die Wattabfrage der Messgeräte entsprechend.
                case PropertyType.PropertyTypePower:
                    // The power table holds 81 fixed entries of 4 bytes each, which is 324 bytes.
                    return 81 * ByteCount(theType);

                case PropertyType.PropertyTypeMotionInTable:
                    // The motion input table holds 16 fixed entries of 10 bytes each, which is 160
                    // bytes.
                    return 16 * ByteCount(theType);

                case PropertyType.PropertyTypeGenericInTable:
                    // The generic input table holds 16 fixed entries of 5 bytes each, which is 80
                    // bytes.
                    return 16 * ByteCount(theType);

                case PropertyType.PropertyTypeConstLightTable:
                    // The constant light table holds 16 fixed entries of 10 bytes each, which is
                    // 160 bytes.
                    return 16 * ByteCount(theType);

                default:
                    return 0;
            }
        }

        /// <summary>
        /// The device object regarding the KNX line
        /// </summary>
        public Device Device
        {
            // This reads through the ChannelManager that was passed in at construction, so it
            // depends on that object's current BaseDevice.
            get => this.mDevice.BaseDevice;
        }

        /// <summary>
        /// Defines the connection state
        /// </summary>
        public virtual bool IsConnected
        {
            get { return this.mIsConnected; }
            // Derived connections change the state through this setter. Connect and Disconnect in
            // this base class write the field directly, so an override of the setter is skipped by
            // them.
            protected set { this.mIsConnected = value; }
        }

        /// <summary>
        /// Connect to the device
        /// </summary>
        public virtual void Connect()
        {
            // The base class only marks itself as connected and does no I/O. Specific links
            // override this method.
            this.mIsConnected = true;
        }

        /// <summary>
        /// Disconnect from the device
        /// </summary>
        public virtual void Disconnect()
        {
            // The base class only clears the flag. Specific links override this to close their
            // transport.
            this.mIsConnected = false;
        }


        /// <summary>
        /// Initiates the read process of parameter from the device connection. 
        /// </summary>
        /// <param name="type">The type which should be read</param>
        /// <param name="count">How many items do you want to read</param>
        /// <param name="Is18">Some parameters are stored in another data regions</param>
        /// <returns>The data as byte array</returns>
        public virtual byte[] ReadProperty(PropertyType type, ushort count, bool Is18)
        {
            // The base class returns an empty array instead of null. Callers can check the length
            // to detect that nothing was read.
            return new byte[] { };
        }

        /// <summary>
        /// Initiates the read process of parameter from the device connection. 
        /// </summary>
        /// <param name="type">The type which should be read</param>
        /// <param name="count">How many items do you want to read</param>
        /// <returns>The data as byte array</returns>
        public virtual byte[] ReadProperty(PropertyType type, ushort count)
        {
            // The base class returns an empty array. Specific links override this to read the
            // first count items.
            return new byte[] { };
        }

        /// <summary>
        /// Initiates the read process of parameter from the device connection. 
        /// </summary>
        /// <param name="type">The type which should be read</param>
        /// <param name="index">The index of the first item</param>
        /// <param name="count">How many items do you want to read. Pass zero for all items</param>
        /// <returns>The data as byte array</returns>
        public virtual byte[] ReadProperty(PropertyType type, ushort index, ushort count)
        {
            // The base class returns an empty array. Specific links override this to read from the
            // given index.
            return new byte[] { };
        }


        /// <summary>
        /// Reads the firmware version and operation mode from the device.
        /// </summary>
        /// <returns>The firmware version as byte array</returns>
        public virtual byte[] ReadFirmwareProperty()
        {
            // The base class returns an empty array, so the caller gets no firmware bytes unless a
            // specific link overrides this.
            return new byte[] { };
        }


        /// <summary>
        /// Reads the number of valid entries of a table
        /// </summary>
        /// <param name="theProperty">The property of the table</param>
        /// <returns>The size of the table</returns> 
        public virtual int ReadPropertyTableSize(PropertyType theProperty)
        {
            // The base class reports an empty table (0) unless a specific link overrides this.
            return 0;
        }

        /// <summary>
        /// Writes the number of valid entries of a table
        /// </summary>
        /// <param name="theProperty">The property of the table</param>
        /// <param name="theSize">The size of the table <=> Number of Elements Inside</param>
        /// <returns>True if successful</returns> 
        public virtual bool WritePropertyTableSize(PropertyType theProperty, int theSize)
        {
            // The base class always reports failure unless a specific link overrides this.
            return false;
        }


        /// <summary>
        /// Initiates the write process of a parameter to the device connection. 
        /// </summary>
        /// <param name="type">The type which should be read</param>
        /// <param name="count">How many items do you want to write</param>
        /// <param name="value">The parameter's value as bytes</param>
        /// <returns>True if successful</returns>
        public virtual bool WriteProperty(PropertyType type, byte[] value, ushort count)
        {
            // Writes in the base class always report failure. Specific links must override this to
            // write anything.
            return false;
        }

        /// <summary>
        /// Initiates the write process of a parameter to the device connection. 
        /// </summary>
        /// <param name="type">The type which should be read</param>
        /// <param name="index">The index of the first item</param>
        /// <param name="count">How many items do you want to write</param>
        /// <param name="value">The parameter's value as bytes</param>
        /// <returns>True if successful</returns>
        public virtual bool WriteProperty(PropertyType type, byte[] value, ushort index, ushort count)
        {
            // The base class always returns false. Specific links override this to write starting
            // at the given index.
            return false;
        }

        /// <summary>
        /// Initiates the write process of a parameter to the device connection. 
        /// </summary>
        /// <param name="objId">The objId to write to</param>
        /// <param name="type">The type which should be read</param>
        /// <param name="index">The index of the first item</param>
        /// <param name="count">How many items do you want to write</param>
        /// <param name="value">The parameter's value as bytes</param>
        /// <returns>True if successful</returns> 
        public virtual bool WriteProperty(byte objId, PropertyType type, byte[] value, ushort index, ushort count)
        {
            // This overload takes its own objId instead of ChannelObjId. The base class always
            // returns false.
            return false;
        }


        /// <summary>
        /// The base class holds no resources that need releasing. Derived connections override this
        /// to close their link.
        /// </summary>
        public virtual void Dispose()
        {

        }

        /// <summary>
        /// Defines which type is to original
        /// </summary>
        public enum PropertyType
        {
            /// <summary>
            /// No Type
            /// </summary>
            PropertyTypeNone = 0,
            /// <summary>
            /// This represents the firmware version and operating mode of the device
            /// </summary>
            PropertyHawkFirmware = 25,
            /// <summary>
            /// This represents the firmware version and operating mode of the device
            /// </summary>
            PropertyFirmware = 65,
            /// <summary>
            /// The device's name entry
            /// </summary>
            PropertyTypeEVG_Name = 202,
            /// <summary>
            /// The device's properties entry
            /// </summary>
            PropertyTypeEVG_Prop = 203,
            /// <summary>
            /// The device's stored properties entry
            /// </summary>
            PropertyTypeEVG_Static = 204,
            /// <summary>
            /// The device's status entry
            /// </summary>
            PropertyTypeEVG_Status = 205,
            /// <summary>
            /// The device's group entry for read and write
            /// </summary>
            PropertyTypeGroup_Dyn = 206,
            /// <summary>
            /// The device's group name entry
            /// </summary>
            PropertyTypeGroup_Name = 207,
            /// <summary>
            /// The device's group status entry
            /// </summary>
            PropertyTypeGroup_Status = 208,
            /// <summary>
            /// The device's group error entry
            /// </summary>
            PropertyTypeGroup_Failure = 209,
            /// <summary>
            /// The device's error entry
            /// </summary>
            PropertyTypeGeneralFailure = 210,
            /// <summary>
            /// The device's scene name entry
            /// </summary>
            PropertyTypeScene_Name = 211,
            /// <summary>
            /// The device's scene mapping entry
            /// </summary>
            PropertyTypeScene_Assign = 212,
            /// <summary>
            /// The device's scene dim entry
            /// </summary>
            PropertyTypeScene_DimmTime = 213,
            /// <summary>
            /// The device's scene item value entry
            /// </summary>
            PropertyTypeScene_ItemValue = 214,
            /// <summary>
            /// The device's dynamic step value
            /// </summary> 
            PropertyTypeEFX_Step = 216,
            /// <summary>
            /// The device's dynamic parameter value
            /// </summary>
            PropertyTypeEFX_Mode = 217,
            /// <summary>
            /// The device's command execution parameter entry
            /// </summary>
            PropertyTypeCommand = 218,
            /// <summary>
            /// The device's converter status entry
            /// </summary>
            PropertyTypeConverterStatus = 219,
            /// <summary>
            /// The device's test status entry
            /// </summary>
            PropertyTypeTestResult = 221,
            /// <summary>
            /// The device's sync flag entry
            /// </summary>
            PropertyTypeComissionSync = 224,
            /// <summary>
            /// The device's colour command entry
            /// </summary>
            PropertyTypeColourC_Event = 225,
            /// <summary>
            /// The device's colour template entry
            /// </summary>
            PropertyTypeColourC_Assign = 226,
            /// <summary>
            /// The device's commanding parameter entry
            /// </summary>
            PropertyTypeExtCommand = 227,
            /// <summary>
            /// The device's knx mapping table
            /// </summary>
            PropertyTypeScene_KnxMap = 228,
            /// <summary>
            /// The device's input mapping table
            /// </summary>
            PropertyTypeInputTable = 230,
            /// <summary>
            /// The device's instance mapping table
            /// </summary>
            PropertyTypeInstanceTable = 231,
            /// <summary>
            /// The device's input commissioning table
            /// </summary>
            PropertyTypeInputCommissioningTable = 232,
            /// <summary>
            /// The device's instance status table
            /// </summary>
            PropertyTypeInputStatusTable = 233,
            /// <summary>
            /// The device's md table
            /// </summary>
            PropertyTypeInputNames = 234,

            /// <summary>
            /// The enum values are fixed numbers, and 237 is given explicitly. Renumbering any
            /// member changes the value exchanged with the device.
            /// </summary>
            PropertyTypeGTIN = 237,

            /// <summary>
            /// Wattzahl der Koppler
            /// </summary>
            PropertyTypePower = 240,


            /// <summary>
            /// 241 directly follows PropertyTypePower (240). Keep these numbers when adding members
            /// in between.
            /// </summary>
            PropertyTypeMotionInTable = 241,

            PropertyTypeGenericInTable = 242,

            /// <summary>
            /// 245 leaves a gap after 242. New members have to state their value explicitly so the
            /// existing values do not shift.
            /// </summary>
            PropertyTypeConstLightTable = 245
        }




        /// <summary>
        /// Base ObjId
        /// </summary>
        private const byte BaseObjId = 7;
        /// <summary>
        /// The device connection stat
        /// </summary>
        private bool mIsConnected;
        /// <summary>
        /// The KNX device
        /// </summary>
        private readonly ChannelManager mDevice;
    }
}
