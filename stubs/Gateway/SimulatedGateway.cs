// STAND-IN for the DALI gateway device, not the real thing. It answers the interface-object property
// reads and writes of the add-in's connection (through Knx.Ets.Sdk.Api.Communication.SimulatedBus)
// from tables kept in memory, and reacts to commands the way the add-in's code expects. Everything
// here is derived from how the add-in's sources read and write the tables.
//
// ===== Objects and tables ==========================================================================
// * Device object 0: PID 25 (2-byte packed version [major:5|middle:5|low:6], default v2.10.5 =
//   {0x12,0x85}) and PID 65 (3 bytes [major][middle][low]); both read-only. The channel objects
//   answer PID 25/65 the same way.
// * Channel object 7 + n for DALI line n (0-based): one table per PID, entry size × capacity:
//   202 10×128, 203 4×64, 204 8×64, 205 5×64, 206 6×80, 207 10×32, 208 10×16, 209 6×16, 210 10×1,
//   211 10×16, 213 1×16, 214 8×1024*, 216 10×500*, 217 1×16, 218 3×1, 219 5×64, 221 10×64, 224 2×64,
//   225 10×300*, 226 10×16, 227 8×1, 228 1×16, 230 6×64*, 231 8×256*, 232 3×256*, 233 5×256*,
//   234 10×16, 237 6×128, 240 4×81, 241 10×16, 242 5×16, 245 10×16.
//   Tables marked * are variable (valid count starts at 0); all others are fixed (valid count =
//   capacity from the start).
// * Element 0 = number of valid elements, 2 bytes big-endian; writing it sets the number
//   (≤ capacity). Elements are 1-based. A read beyond the valid elements, of an unknown object or
//   PID, or with count 0/>15 or start >4095 returns an empty array. A write beyond the capacity, of
//   the wrong length, or to a read-only/unknown property returns false. A write raises the valid
//   count to the highest written element.
//
// ===== Layouts the gateway itself fills (u16 little-endian unless said) ===========================
// 203 EVG_Prop    [type][subtype][groupIndex][etsIndex]; empty slot = [FF][00][FF][FF].
//                 groupIndex 0..15 group, 0x10 single, 0x20 unassigned, +0x40 dummy, 0xFF no gear.
// 204 EVG_Static  [LA2][LA1][LA0] (24-bit long address, big-endian) [minValue][minCT u16][maxCT u16].
// 205 EVG_Status  [mode][alarm][daliVal][knxVal][dimmCurve]; mode/dimmCurve are kept as written (mode
//                 bit 0x04 Testing is set while a held test runs); alarm: 0x01 lamp, 0x02 ECG (a
//                 commissioned gear that does not answer), 0x04 converter (emergency failure bits≠0).
// 206 Group_Dyn   entries 1..16 groups, 17..80 gears by short address: [hours u32][seconds u16];
//                 a group's time is the largest of its answering members.
// 208 Group_Status [mode][dimmCurve][daliVal][knxVal][minCT u16][maxCT u16][clc][res]; values are set
//                 by SetGroupValue/SetAllEcg, the CT range is the intersection of the members' ranges.
// 209 Group_Failure [lamps][ecgs][converters][lampErr][ecgErr][convErr] per group.
// 210 GeneralFailure [lamps][ecgs][converters][lampErr][ecgErr][convErr][lampRate][ecgRate][convRate]
//                 [totalRate]; counted over the commissioned (non-dummy) 203 slots; rate = err·255/n.
// 219 ConverterStatus [state|flags][emStatus][emMode][emFailure][converterNum] for emergency gears
//                 (others [0][0][0][0][FF]): state (low nibble) 1 Normal, 2 Inhibit, 7 FT_Running,
//                 8 DT_Running; flags 0x10 FT_Manual / 0x20 DT_Manual while a requested test runs;
//                 emStatus 0x01 inhibit, 0x02 FT done, 0x04 DT done, 0x08 battery full;
//                 emMode 0x02 normal, 0x10 FT running, 0x20 DT running; emFailure = SimulatedGear.
//                 EmergencyFailureBits; converterNum = short address.
// 221 TestResult  (10 bytes, written when a test completes, entry = short address + 1):
//                 [0] kind = the test's command code: 0x14 function, 0x16 duration,
//                     0x17 battery; 0x00 = no result
//                 [1] result: 0 passed, 1 failed
//                 [2] failure bits of this test: 0x02 battery duration, 0x04 battery, 0x08 lamp,
//                     0x40 function test failed, 0x80 duration test failed
//                 [3] battery charge in percent
//                 [4..5] u16 LE measured emergency duration in minutes (0 for function/battery tests)
//                 [6..7] u16 LE accumulated emergency lamp operation time in hours
//                 [8] day of month (1..31), [9] month (1..12) of the test
// 230 InputTable  [LA2][LA1][LA0] big-endian [instanceCount][start u16] (start = 0-based 231 index).
// 231 InstanceTable [short][type][instNumber][resolution][etsIndex FF][detail 0][instRef 0][0].
//                 AddInput appends an input to 230 and its instances to 231.
// 233 InputStatus [error][status u32] per 231 entry, from the input at the entry's short address:
//                 error 0x01 when it does not answer, else status = SimulatedInput.InstanceValues
//                 at the entry's instance number.
// 237 GTIN        6 bytes big-endian: entries 1..64 gears by short address, 65..128 inputs by short
//                 address.
// 245 ConstLightTable [valMin][measMin][brightMin][valMax][measMax][brightMax], u16s BIG-endian.
//
// ===== Commands and the COMPLETION CONVENTION ======================================================
// A write of element 1 of PID 218 (Command, [cmd][P1][P2]) with cmd ≠ 0 executes the command at once.
// When it is done the gateway writes the entry back as [0 (None)][P1][P2] with the results:
//   NewInstallation 0x01   P1 = number of gears found (addressed and entered in 203), P2 = 0
//   PostInstallation 0x02  P1 = gears removed, P2 = gears found (new)
//   EasyReplacement 0x13   P1 = EasyReplaceResponse (0 OK, 7 no failure, 8 several failures,
//                          9 no new gear, 0x0A wrong type, 0x0B several new gears),
//                          P2 = short address of the replaced slot when OK, else 0
//   every other command    P1 = P2 = 0
// A command still running would keep byte 0 = the command; this simulation always completes before
// the write returns, so a poller sees byte 0 = 0 on its first read. Emergency tests may be "held"
// (HoldTests): the command still completes at once, but the test keeps running in 219 until the host
// calls CompleteRunningTests().
// A write of element 1 of PID 227 (ExtCommand, 8 bytes, byte 0 = DeviceExtCommand ≠ 0) is executed
// the same way and answered by writing the 8 bytes back with byte 0 = 0 (None), the rest in place:
//   SetMemoryBank 0x21  [f][bank][addr][lock][value][target][index][res] stores value; answer byte 3 = 0
//   ReadMemoryBank 0x22 answer byte 4 = stored value, byte 3 = 0 (or byte 3 = 1, byte 4 = 0xFF when the
//                       cell was never written)
//   SaveCalibration 0x30 [f][level][0][lux u16 LE][target][mdIndex][res] stores level and lux
//                       (as brightness) into 245 entry mdIndex + 1
//   others: accepted without effect.
// Reactions: SetAllEcg 0x0A (P1 value), SetEcgValue 0x0B (P1 addr, P2 value), SetGroupValue 0x08
// (P1 group, P2 value) set the gears' KNX value (DALI level = 0 or max(minValue, value·254/255)) and the
// groups' 208 values. Blink 0x04: P1 = 255 all; addr|0x40 gear; 0..15 group; with 0x80 stop (0x80 alone
// stops everything, else gear and group of that number). RemoveShortAdr 0x1C (P1 addr): the gear
// loses its address, the slot is emptied. ConverterInhibit 0x1D: all emergency gears inhibited.
// ConverterTest 0x14 / LongDurationTest 0x16 / BatteryTest 0x17 (P1 addr, emergency gears only).
// SetCalibrationValue 0x09 (P1 md index, P2 level):
// stores the level and the measured brightness (level × CalibrationLuxPerLevel, lx·100) in 245; the
// min side is chosen for a level below 128, the max side above 128 (128: min if the max side already
// holds a higher level), a level equal to a stored side's level goes to that side.
// A write to 224 ComissionSync ([etsIndex][groupIdx]) copies both into the 203 slot when the slot
// holds a gear and groupIdx ≠ 0xFF.
// PrepareRestore 0x21 empties every gear slot and 224 (the gears keep their short addresses), ready for
// the add-in to write its stored tables back.

using System;
using System.Collections.Generic;
using System.Linq;

namespace Stubs.Gateway
{
    /// <summary>
    /// A simulated DALI gateway with one or more DALI lines. Its property tables and physical gears are
    /// kept in memory; see the file's top comment for the tables, layouts and command conventions.
    /// All members are thread-safe.
    /// </summary>
    public sealed partial class SimulatedGateway
    {
        #region Constants

        /// <summary>Index of the device interface object.</summary>
        public const byte DeviceObjectIndex = 0;

        /// <summary>Index of the interface object of DALI line 0 (line n has 7 + n).</summary>
        public const byte FirstChannelObjectIndex = 7;

        /// <summary>The highest start index a property service carries (12 bits).</summary>
        public const int MaxStartIndex = 4095;

        /// <summary>The highest element count a property service carries (4 bits).</summary>
        public const int MaxElementCount = 15;

        /// <summary>The brightness an MD measures per calibration level step, in lx·100 (2 lx).</summary>
        private const ushort CalibrationLuxPerLevel = 200;

        /// <summary>Property ids used by the gateway.</summary>
        internal static class Pid
        {
            public const byte FirmwarePacked = 25, Firmware = 65;
            public const byte EvgName = 202, EvgProp = 203, EvgStatic = 204, EvgStatus = 205, GroupDyn = 206,
                GroupName = 207, GroupStatus = 208, GroupFailure = 209, GeneralFailure = 210, SceneName = 211,
                SceneDimmTime = 213, SceneItemValue = 214, EfxStep = 216, EfxMode = 217, Command = 218,
                ConverterStatus = 219, TestResult = 221, ComissionSync = 224, ColourEvent = 225, ColourAssign = 226,
                ExtCommand = 227, SceneKnxMap = 228, InputTable = 230, InstanceTable = 231, InputCommissioning = 232,
                InputStatus = 233, InputNames = 234, Gtin = 237, Power = 240, MotionIn = 241, GenericIn = 242,
                ConstLight = 245;
        }

        /// <summary>The channel tables: PID, entry size, capacity, variable (valid count starts at 0).</summary>
        private static readonly (byte Pid, int Size, int Capacity, bool Variable)[] sChannelTables =
        {
            (Pid.EvgName, 10, 128, false), (Pid.EvgProp, 4, 64, false), (Pid.EvgStatic, 8, 64, false),
            (Pid.EvgStatus, 5, 64, false), (Pid.GroupDyn, 6, 80, false), (Pid.GroupName, 10, 32, false),
            (Pid.GroupStatus, 10, 16, false), (Pid.GroupFailure, 6, 16, false), (Pid.GeneralFailure, 10, 1, false),
            (Pid.SceneName, 10, 16, false), (Pid.SceneDimmTime, 1, 16, false), (Pid.SceneItemValue, 8, 1024, true),
            (Pid.EfxStep, 10, 500, true), (Pid.EfxMode, 1, 16, false), (Pid.Command, 3, 1, false),
            (Pid.ConverterStatus, 5, 64, false), (Pid.TestResult, 10, 64, false), (Pid.ComissionSync, 2, 64, false),
            (Pid.ColourEvent, 10, 300, true), (Pid.ColourAssign, 10, 16, false), (Pid.ExtCommand, 8, 1, false),
            (Pid.SceneKnxMap, 1, 16, false), (Pid.InputTable, 6, 64, true), (Pid.InstanceTable, 8, 256, true),
            (Pid.InputCommissioning, 3, 256, true), (Pid.InputStatus, 5, 256, true), (Pid.InputNames, 10, 16, false),
            (Pid.Gtin, 6, 128, false), (Pid.Power, 4, 81, false), (Pid.MotionIn, 10, 16, false),
            (Pid.GenericIn, 5, 16, false), (Pid.ConstLight, 10, 16, false),
        };

        /// <summary>PIDs whose contents the gateway recomputes from its gears and inputs before they are read.</summary>
        private static readonly HashSet<byte> sStatusPids = new HashSet<byte>
        {
            Pid.EvgStatus, Pid.GroupDyn, Pid.GroupStatus, Pid.GroupFailure, Pid.GeneralFailure, Pid.ConverterStatus,
            Pid.InputStatus
        };

        #endregion

        #region Members

        private readonly object mSync = new object();
        private readonly Dictionary<byte, PropertyTable> mDeviceObject = new Dictionary<byte, PropertyTable>();
        private readonly Line[] mLines;
        private volatile bool mIsAnswering = true;
        private volatile bool mHoldTests;
        private Func<DateTime> mClock = () => DateTime.Now;

        #endregion

        #region Construction

        /// <summary>Creates a gateway with empty tables and no gears, firmware v2.10.5.</summary>
        /// <param name="theChannelCount">The number of DALI lines (1..8).</param>
        public SimulatedGateway(int theChannelCount = 1)
        {
            if (theChannelCount < 1 || theChannelCount > 8) throw new ArgumentOutOfRangeException(nameof(theChannelCount));
            mDeviceObject[Pid.FirmwarePacked] = new PropertyTable(2, 1, false, true);
            mDeviceObject[Pid.Firmware] = new PropertyTable(3, 1, false, true);
            mLines = new Line[theChannelCount];
            for (var i = 0; i < theChannelCount; i++)
            {
                mLines[i] = new Line(i, mDeviceObject);
            }
            SetFirmware(2, 10, 5);
        }

        #endregion

        #region Properties

        /// <summary>Whether the gateway answers on the bus (default true); false makes requests time out.</summary>
        public bool IsAnswering { get => mIsAnswering; set => mIsAnswering = value; }

        /// <summary>
        /// When true, emergency tests keep running (219 shows them running) until
        /// <see cref="CompleteRunningTests"/> is called; when false (default) they complete at once.
        /// </summary>
        public bool HoldTests { get => mHoldTests; set => mHoldTests = value; }

        /// <summary>The gateway's clock (dates of test results); default DateTime.Now.</summary>
        public Func<DateTime> Clock
        {
            get { lock (mSync) return mClock; }
            set { lock (mSync) mClock = value ?? (() => DateTime.Now); }
        }

        #endregion

        #region Firmware

        /// <summary>Sets the firmware version answered on PID 25 (packed 5/5/6 bits) and PID 65 (3 bytes).</summary>
        /// <param name="theMajor">Major version 0..31.</param>
        /// <param name="theMiddle">Middle version 0..31.</param>
        /// <param name="theLow">Low version 0..63.</param>
        public void SetFirmware(byte theMajor, byte theMiddle, byte theLow)
        {
            if (theMajor > 31) throw new ArgumentOutOfRangeException(nameof(theMajor));
            if (theMiddle > 31) throw new ArgumentOutOfRangeException(nameof(theMiddle));
            if (theLow > 63) throw new ArgumentOutOfRangeException(nameof(theLow));
            lock (mSync)
            {
                mDeviceObject[Pid.FirmwarePacked].SetEntry(1, new[]
                {
                    (byte)((theMajor << 3) | (theMiddle >> 2)),
                    (byte)(((theMiddle & 0x03) << 6) | theLow)
                });
                mDeviceObject[Pid.Firmware].SetEntry(1, new[] { theMajor, theMiddle, theLow });
            }
        }

        #endregion

        #region Property services

        /// <summary>Answers a property read (see the file's top comment for the rules).</summary>
        /// <param name="theObjectIndex">The interface object (0 = device, 7 + n = line n).</param>
        /// <param name="thePropertyId">The PID.</param>
        /// <param name="theStartIndex">The first element, 1-based; 0 = the number of valid elements.</param>
        /// <param name="theCount">The number of elements (1..15).</param>
        /// <returns>The bytes, or an empty array when the read is refused.</returns>
        public byte[] ReadProperty(byte theObjectIndex, byte thePropertyId, ushort theStartIndex, byte theCount)
        {
            lock (mSync)
            {
                Line theLine;
                var theTable = FindTable(theObjectIndex, thePropertyId, out theLine);
                if (theTable == null || theCount == 0 || theCount > MaxElementCount || theStartIndex > MaxStartIndex)
                {
                    return new byte[0];
                }
                if (theLine != null && sStatusPids.Contains(thePropertyId))
                {
                    RefreshStatus(theLine);
                }
                if (theStartIndex == 0)
                {
                    return theCount == 1 ? new[] { (byte)(theTable.ValidCount >> 8), (byte)theTable.ValidCount } : new byte[0];
                }
                return theTable.Read(theStartIndex, theCount);
            }
        }

        /// <summary>Executes a property write (see the file's top comment for the rules and reactions).</summary>
        /// <param name="theObjectIndex">The interface object (0 = device, 7 + n = line n).</param>
        /// <param name="thePropertyId">The PID.</param>
        /// <param name="theStartIndex">The first element, 1-based; 0 = the number of valid elements.</param>
        /// <param name="theCount">The number of elements (1..15).</param>
        /// <param name="theData">count × entry size bytes (1 or 2 bytes big-endian for element 0).</param>
        /// <returns>True when the write was accepted.</returns>
        public bool WriteProperty(byte theObjectIndex, byte thePropertyId, ushort theStartIndex, byte theCount, byte[] theData)
        {
            lock (mSync)
            {
                Line theLine;
                var theTable = FindTable(theObjectIndex, thePropertyId, out theLine);
                if (theTable == null || theTable.IsReadOnly || theData == null ||
                    theCount == 0 || theCount > MaxElementCount || theStartIndex > MaxStartIndex)
                {
                    return false;
                }
                if (theStartIndex == 0)
                {
                    if (theCount != 1 || theData.Length < 1 || theData.Length > 2) return false;
                    var theSize = theData.Length == 2 ? (theData[0] << 8) | theData[1] : theData[0];
                    return theTable.SetValidCount(theSize);
                }
                if (!theTable.Write(theStartIndex, theCount, theData))
                {
                    return false;
                }
                if (theLine != null)
                {
                    OnTableWritten(theLine, thePropertyId, theStartIndex, theCount);
                }
                return true;
            }
        }

        #endregion

        #region Direct table access (host side)

        /// <summary>
        /// Reads one entry as the gateway holds it, without the range rules of the property service
        /// (status tables are brought up to date first).
        /// </summary>
        /// <param name="theChannel">The DALI line, 0-based.</param>
        /// <param name="thePropertyId">The PID.</param>
        /// <param name="theIndex">The entry, 1-based.</param>
        /// <returns>A copy of the entry, or null for an unknown PID or index.</returns>
        public byte[] GetEntry(int theChannel, byte thePropertyId, int theIndex)
        {
            lock (mSync)
            {
                var theLine = LineOf(theChannel);
                PropertyTable theTable;
                if (!theLine.Tables.TryGetValue(thePropertyId, out theTable) || theIndex < 1 || theIndex > theTable.Capacity)
                {
                    return null;
                }
                if (sStatusPids.Contains(thePropertyId))
                {
                    RefreshStatus(theLine);
                }
                return theTable.GetEntry(theIndex);
            }
        }

        /// <summary>Writes one entry directly (no command reaction); raises the valid count to the index.</summary>
        /// <param name="theChannel">The DALI line, 0-based.</param>
        /// <param name="thePropertyId">The PID.</param>
        /// <param name="theIndex">The entry, 1-based.</param>
        /// <param name="theData">Exactly one entry's bytes.</param>
        public void SetEntry(int theChannel, byte thePropertyId, int theIndex, byte[] theData)
        {
            lock (mSync)
            {
                var theTable = TableOf(LineOf(theChannel), thePropertyId);
                if (theIndex < 1 || theIndex > theTable.Capacity) throw new ArgumentOutOfRangeException(nameof(theIndex));
                if (theData == null || theData.Length != theTable.EntrySize) throw new ArgumentException("One entry of " + theTable.EntrySize + " bytes is needed.", nameof(theData));
                theTable.Write(theIndex, 1, theData);
            }
        }

        /// <summary>
        /// Executes a command as if the add-in had written it to PID 218 and returns the answer entry
        /// [0][P1][P2] (e.g. to commission the gears before a host starts).
        /// </summary>
        /// <param name="theChannel">The DALI line, 0-based.</param>
        /// <param name="theCommand">The command code.</param>
        /// <param name="theParam1">P1.</param>
        /// <param name="theParam2">P2.</param>
        /// <returns>The answer entry.</returns>
        public byte[] RunCommand(int theChannel, byte theCommand, byte theParam1, byte theParam2)
        {
            lock (mSync)
            {
                var theLine = LineOf(theChannel);
                TableOf(theLine, Pid.Command).Write(1, 1, new[] { theCommand, theParam1, theParam2 });
                OnTableWritten(theLine, Pid.Command, 1, 1);
                return TableOf(theLine, Pid.Command).GetEntry(1);
            }
        }

        /// <summary>The commands (3 bytes, PID 218) and extended commands (8 bytes, PID 227) executed on a line, oldest first.</summary>
        /// <param name="theChannel">The DALI line, 0-based.</param>
        public IList<byte[]> GetCommandHistory(int theChannel)
        {
            lock (mSync)
            {
                return LineOf(theChannel).History.Select(theEntry => (byte[])theEntry.Clone()).ToList();
            }
        }

        #endregion

        #region Table plumbing

        private PropertyTable FindTable(byte theObjectIndex, byte thePropertyId, out Line theLine)
        {
            theLine = null;
            PropertyTable theTable;
            if (theObjectIndex == DeviceObjectIndex)
            {
                return mDeviceObject.TryGetValue(thePropertyId, out theTable) ? theTable : null;
            }
            var theChannel = theObjectIndex - FirstChannelObjectIndex;
            if (theChannel < 0 || theChannel >= mLines.Length)
            {
                return null;
            }
            theLine = mLines[theChannel];
            return theLine.Tables.TryGetValue(thePropertyId, out theTable) ? theTable : null;
        }

        private Line LineOf(int theChannel)
        {
            if (theChannel < 0 || theChannel >= mLines.Length) throw new ArgumentOutOfRangeException(nameof(theChannel));
            return mLines[theChannel];
        }

        private static PropertyTable TableOf(Line theLine, byte thePropertyId)
        {
            PropertyTable theTable;
            if (!theLine.Tables.TryGetValue(thePropertyId, out theTable)) throw new ArgumentException("No table with PID " + thePropertyId + ".", nameof(thePropertyId));
            return theTable;
        }

        /// <summary>Reacts to a write of the add-in (commands, commissioning sync).</summary>
        private void OnTableWritten(Line theLine, byte thePropertyId, int theStart, int theCount)
        {
            switch (thePropertyId)
            {
                case Pid.Command:
                    ExecuteCommand(theLine);
                    break;
                case Pid.ExtCommand:
                    ExecuteExtCommand(theLine);
                    break;
                case Pid.ComissionSync:
                    for (var i = theStart; i < theStart + theCount; i++)
                    {
                        ApplyCommissionSync(theLine, i - 1);
                    }
                    break;
            }
        }

        #endregion

        #region Nested types

        /// <summary>One property table: fixed entry size, capacity, valid count and the bytes.</summary>
        private sealed class PropertyTable
        {
            private readonly byte[] mData;

            public PropertyTable(int theEntrySize, int theCapacity, bool isVariable, bool isReadOnly = false)
            {
                EntrySize = theEntrySize;
                Capacity = theCapacity;
                IsReadOnly = isReadOnly;
                mData = new byte[theEntrySize * theCapacity];
                ValidCount = isVariable ? 0 : theCapacity;
            }

            public int EntrySize { get; }
            public int Capacity { get; }
            public bool IsReadOnly { get; }
            public int ValidCount { get; private set; }

            public bool SetValidCount(int theCount)
            {
                if (theCount < 0 || theCount > Capacity) return false;
                ValidCount = theCount;
                return true;
            }

            /// <summary>Reads valid entries; empty when the range goes beyond the valid count.</summary>
            public byte[] Read(int theStart, int theCount)
            {
                if (theStart < 1 || theStart + theCount - 1 > ValidCount) return new byte[0];
                var theResult = new byte[theCount * EntrySize];
                Buffer.BlockCopy(mData, (theStart - 1) * EntrySize, theResult, 0, theResult.Length);
                return theResult;
            }

            /// <summary>Writes entries within the capacity and raises the valid count.</summary>
            public bool Write(int theStart, int theCount, byte[] theData)
            {
                if (theStart < 1 || theStart + theCount - 1 > Capacity || theData.Length != theCount * EntrySize) return false;
                Buffer.BlockCopy(theData, 0, mData, (theStart - 1) * EntrySize, theData.Length);
                ValidCount = Math.Max(ValidCount, theStart + theCount - 1);
                return true;
            }

            public byte[] GetEntry(int theIndex)
            {
                var theResult = new byte[EntrySize];
                Buffer.BlockCopy(mData, (theIndex - 1) * EntrySize, theResult, 0, EntrySize);
                return theResult;
            }

            /// <summary>Replaces an entry without touching the valid count.</summary>
            public void SetEntry(int theIndex, byte[] theEntry)
            {
                Buffer.BlockCopy(theEntry, 0, mData, (theIndex - 1) * EntrySize, EntrySize);
            }
        }

        /// <summary>The state of one DALI line: its tables, physical devices and internal state.</summary>
        private sealed class Line
        {
            public Line(int theIndex, Dictionary<byte, PropertyTable> theDeviceObject)
            {
                Index = theIndex;
                foreach (var theDef in sChannelTables)
                {
                    Tables[theDef.Pid] = new PropertyTable(theDef.Size, theDef.Capacity, theDef.Variable);
                }
                // The version is answered on the line objects too (same tables as the device object).
                Tables[Pid.FirmwarePacked] = theDeviceObject[Pid.FirmwarePacked];
                Tables[Pid.Firmware] = theDeviceObject[Pid.Firmware];
                for (var i = 1; i <= 64; i++)
                {
                    Tables[Pid.EvgProp].SetEntry(i, EmptyEvgProp);
                    Tables[Pid.ConverterStatus].SetEntry(i, EmptyConverterStatus);
                    Tables[Pid.ComissionSync].SetEntry(i, new byte[] { 0xFF, 0xFF });
                }
            }

            public int Index { get; }
            public Dictionary<byte, PropertyTable> Tables { get; } = new Dictionary<byte, PropertyTable>();
            public List<SimulatedGear> Gears { get; } = new List<SimulatedGear>();
            public List<SimulatedInput> Inputs { get; } = new List<SimulatedInput>();
            public bool[] GroupBlinking { get; } = new bool[16];
            public Dictionary<int, byte> MemoryBanks { get; } = new Dictionary<int, byte>();
            public List<byte[]> History { get; } = new List<byte[]>();

            public PropertyTable this[byte thePid] => Tables[thePid];
        }

        private static readonly byte[] EmptyEvgProp = { 0xFF, 0x00, 0xFF, 0xFF };
        private static readonly byte[] EmptyConverterStatus = { 0, 0, 0, 0, 0xFF };

        #endregion
    }
}
