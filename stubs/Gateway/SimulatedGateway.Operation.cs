// STAND-IN for the DALI gateway device, not the real thing: command dispatch and the operating
// reactions of the simulated gateway (switching, blinking, emergency tests, inhibit, MD calibration,
// memory banks, commissioning sync) and the status tables computed from the gears and inputs.
// Conventions and layouts: see SimulatedGateway.cs.

using System;
using System.Collections.Generic;
using System.Linq;

namespace Stubs.Gateway
{
    public sealed partial class SimulatedGateway
    {
        #region Command codes

        /// <summary>The command codes (PID 218 byte 0) the gateway reacts to.</summary>
        private static class Cmd
        {
            public const byte None = 0x00, NewInstallation = 0x01, PostInstallation = 0x02, Blink = 0x04,
                SetGroupValue = 0x08, SetCalibrationValue = 0x09, SetAllEcg = 0x0A, SetEcgValue = 0x0B,
                EasyReplacement = 0x13, ConverterTest = 0x14, LongDurationTest = 0x16,
                BatteryTest = 0x17, RemoveShortAdr = 0x1C, ConverterInhibit = 0x1D, PrepareRestore = 0x21;
        }

        /// <summary>The extended command codes (PID 227 byte 0) the gateway reacts to.</summary>
        private static class ExtCmd
        {
            public const byte None = 0x00, SetMemoryBank = 0x21, ReadMemoryBank = 0x22, SaveCalibration = 0x30;
        }

        #endregion

        #region Dispatch

        /// <summary>Executes the command in PID 218 and writes the answer [0][P1][P2] back.</summary>
        private void ExecuteCommand(Line theLine)
        {
            var theTable = theLine[Pid.Command];
            var theRequest = theTable.GetEntry(1);
            if (theRequest[0] == Cmd.None)
            {
                return;
            }
            theLine.History.Add(theRequest);
            byte theP1 = 0, theP2 = 0;
            var theParam1 = theRequest[1];
            var theParam2 = theRequest[2];
            switch (theRequest[0])
            {
                case Cmd.NewInstallation:
                    NewInstallation(theLine, theParam1, theParam2, out theP1, out theP2);
                    break;
                case Cmd.PostInstallation:
                    PostInstallation(theLine, theParam1, theParam2, out theP1, out theP2);
                    break;
                case Cmd.EasyReplacement:
                    EasyReplacement(theLine, out theP1, out theP2);
                    break;
                case Cmd.RemoveShortAdr:
                    RemoveShortAddress(theLine, theParam1);
                    break;
                case Cmd.PrepareRestore:
                    PrepareRestore(theLine);
                    break;
                case Cmd.SetAllEcg:
                    SetAllValues(theLine, theParam1);
                    break;
                case Cmd.SetEcgValue:
                    SetGearValue(AnsweringGearAt(theLine, theParam1), theParam2);
                    break;
                case Cmd.SetGroupValue:
                    SetGroupValue(theLine, theParam1, theParam2);
                    break;
                case Cmd.Blink:
                    Blink(theLine, theParam1);
                    break;
                case Cmd.ConverterInhibit:
                    foreach (var theGear in theLine.Gears.Where(g => g.IsAnswering && g.IsEmergency))
                    {
                        theGear.IsInhibited = true;
                    }
                    break;
                case Cmd.ConverterTest:
                case Cmd.LongDurationTest:
                case Cmd.BatteryTest:
                    StartTest(theLine, theRequest[0], theParam1);
                    break;
                case Cmd.SetCalibrationValue:
                    SetCalibrationValue(theLine, theParam1, theParam2);
                    break;
                default:
                    break; // accepted without effect
            }
            theTable.SetEntry(1, new[] { Cmd.None, theP1, theP2 });
        }

        /// <summary>Executes the extended command in PID 227 and writes the answer back with byte 0 = 0.</summary>
        private void ExecuteExtCommand(Line theLine)
        {
            var theTable = theLine[Pid.ExtCommand];
            var theRequest = theTable.GetEntry(1);
            if (theRequest[0] == ExtCmd.None)
            {
                return;
            }
            theLine.History.Add((byte[])theRequest.Clone());
            var theAnswer = theRequest;
            switch (theRequest[0])
            {
                case ExtCmd.SetMemoryBank:
                    // [f][bank][addr][lock][value][target][index][res]
                    theLine.MemoryBanks[MemoryKey(theRequest[6], theRequest[1], theRequest[2])] = theRequest[4];
                    theAnswer[3] = 0;
                    break;
                case ExtCmd.ReadMemoryBank:
                    byte theValue;
                    if (theLine.MemoryBanks.TryGetValue(MemoryKey(theRequest[6], theRequest[1], theRequest[2]), out theValue))
                    {
                        theAnswer[3] = 0;
                        theAnswer[4] = theValue;
                    }
                    else
                    {
                        theAnswer[3] = 1;
                        theAnswer[4] = 0xFF;
                    }
                    break;
                case ExtCmd.SaveCalibration:
                    // [f][level][0][lux u16 LE][target][mdIndex][res]
                    SaveCalibration(theLine, theRequest[6], theRequest[1], (ushort)(theRequest[3] | (theRequest[4] << 8)));
                    break;
                default:
                    break; // accepted without effect
            }
            theAnswer[0] = ExtCmd.None;
            theTable.SetEntry(1, theAnswer);
        }

        #endregion

        #region Switching and blinking

        /// <summary>The DALI level for a KNX value: 0, or max(minimum, value·254/255).</summary>
        private static byte DaliLevelOf(byte theKnxValue, byte theMinValue)
        {
            if (theKnxValue == 0) return 0;
            var theLevel = (int)Math.Round(theKnxValue * 254.0 / 255.0);
            return (byte)Math.Min(254, Math.Max(Math.Max(1, (int)theMinValue), theLevel));
        }

        private static void SetGearValue(SimulatedGear theGear, byte theValue)
        {
            if (theGear == null) return;
            theGear.KnxValue = theValue;
            theGear.DaliValue = DaliLevelOf(theValue, theGear.MinValue);
        }

        private static void SetGroupStatusValue(Line theLine, int theGroup, byte theValue)
        {
            var theEntry = theLine[Pid.GroupStatus].GetEntry(theGroup + 1);
            theEntry[2] = DaliLevelOf(theValue, 1);
            theEntry[3] = theValue;
            theLine[Pid.GroupStatus].SetEntry(theGroup + 1, theEntry);
        }

        /// <summary>The short addresses whose 203 slot is a real member of the group.</summary>
        private static IEnumerable<int> MembersOf(Line theLine, int theGroup)
        {
            return Enumerable.Range(0, 64).Where(i => SlotIsKnown(theLine, i) && (SlotGroup(theLine, i) & 0x3F) == theGroup);
        }

        private static void SetAllValues(Line theLine, byte theValue)
        {
            // A broadcast reaches every answering gear, addressed or not.
            foreach (var theGear in theLine.Gears.Where(g => g.IsAnswering))
            {
                SetGearValue(theGear, theValue);
            }
            for (var i = 0; i < 16; i++)
            {
                SetGroupStatusValue(theLine, i, theValue);
            }
        }

        private static void SetGroupValue(Line theLine, byte theGroup, byte theValue)
        {
            if (theGroup > 15) return;
            SetGroupStatusValue(theLine, theGroup, theValue);
            foreach (var theAddress in MembersOf(theLine, theGroup))
            {
                SetGearValue(AnsweringGearAt(theLine, theAddress), theValue);
            }
        }

        /// <summary>
        /// Blink: 255 all; addr|0x40 gear; 0..15 group. With 0x80 stop: 0x80 alone stops everything,
        /// addr|0xC0 the gear, otherwise gear and group of that number.
        /// </summary>
        private static void Blink(Line theLine, byte theParam)
        {
            if (theParam == 0xFF)
            {
                SetBlinkAll(theLine, true);
                return;
            }
            var isStop = (theParam & 0x80) != 0;
            var isGear = (theParam & 0x40) != 0;
            var theNumber = theParam & 0x3F;
            if (isStop && !isGear && theNumber == 0)
            {
                SetBlinkAll(theLine, false);
            }
            else if (isGear)
            {
                SetGearBlink(AnsweringGearAt(theLine, theNumber), !isStop);
            }
            else if (isStop)
            {
                SetGearBlink(AnsweringGearAt(theLine, theNumber), false);
                if (theNumber < 16) SetGroupBlink(theLine, theNumber, false);
            }
            else if (theNumber < 16)
            {
                SetGroupBlink(theLine, theNumber, true);
            }
        }

        private static void SetGearBlink(SimulatedGear theGear, bool isBlinking)
        {
            if (theGear != null) theGear.IsBlinking = isBlinking;
        }

        private static void SetGroupBlink(Line theLine, int theGroup, bool isBlinking)
        {
            theLine.GroupBlinking[theGroup] = isBlinking;
            foreach (var theAddress in MembersOf(theLine, theGroup))
            {
                SetGearBlink(AnsweringGearAt(theLine, theAddress), isBlinking);
            }
        }

        private static void SetBlinkAll(Line theLine, bool isBlinking)
        {
            for (var i = 0; i < 16; i++)
            {
                theLine.GroupBlinking[i] = isBlinking;
            }
            foreach (var theGear in theLine.Gears.Where(g => g.IsAnswering))
            {
                theGear.IsBlinking = isBlinking;
            }
        }

        /// <summary>Whether a group was told to blink (and not told to stop).</summary>
        /// <param name="theChannel">The DALI line, 0-based.</param>
        /// <param name="theGroup">The group 0..15.</param>
        public bool IsGroupBlinking(int theChannel, int theGroup)
        {
            if (theGroup < 0 || theGroup > 15) throw new ArgumentOutOfRangeException(nameof(theGroup));
            lock (mSync)
            {
                return LineOf(theChannel).GroupBlinking[theGroup];
            }
        }

        #endregion

        #region Emergency

        /// <summary>Starts (or, unless <see cref="HoldTests"/>, runs) a test on the emergency gear at the address.</summary>
        private void StartTest(Line theLine, byte theTest, byte theAddress)
        {
            var theGear = AnsweringGearAt(theLine, theAddress);
            if (theGear == null || !theGear.IsEmergency)
            {
                return;
            }
            theGear.RunningTest = theTest;
            if (!mHoldTests)
            {
                CompleteTest(theLine, theGear);
            }
        }

        /// <summary>Finishes the gear's running test: result into 221, latched failure bits, done flags.</summary>
        private void CompleteTest(Line theLine, SimulatedGear theGear)
        {
            var theTest = theGear.RunningTest;
            theGear.RunningTest = 0;
            if (theGear.ShortAddress > 63) return;

            byte theFailures = 0;
            ushort theDuration = 0;
            switch (theTest)
            {
                case Cmd.ConverterTest:
                    if (theGear.LampFailure) theFailures |= 0x08;
                    if (theGear.BatteryFailure) theFailures |= 0x04;
                    if (theFailures != 0) theFailures |= 0x40;
                    theGear.LatchedTestFailures = (byte)((theGear.LatchedTestFailures & ~0x40) | (theFailures & 0x40));
                    theGear.FunctionTestDone = true;
                    break;
                case Cmd.LongDurationTest:
                    var theRequired = theGear.RatedDurationMinutes;
                    var theAchievable = theGear.BatteryFailure ? 0 : theGear.RatedDurationMinutes * Math.Min((int)theGear.BatteryCharge, 100) / 100;
                    theDuration = (ushort)Math.Min(theRequired, theAchievable);
                    if (theGear.LampFailure) theFailures |= 0x08;
                    if (theGear.BatteryFailure) theFailures |= 0x04;
                    if (theDuration < theRequired) theFailures |= 0x02;
                    if (theFailures != 0) theFailures |= 0x80;
                    theGear.LatchedTestFailures = (byte)((theGear.LatchedTestFailures & ~0x82) | (theFailures & 0x82));
                    theGear.EmergencyLampMinutes += theDuration;
                    theGear.DurationTestDone = true;
                    break;
                case Cmd.BatteryTest:
                    if (theGear.BatteryFailure) theFailures |= 0x04;
                    break;
                default:
                    return;
            }

            var theDate = mClock();
            var theLampHours = (ushort)Math.Min(65535u, theGear.EmergencyLampMinutes / 60);
            theLine[Pid.TestResult].SetEntry(theGear.ShortAddress + 1, new[]
            {
                theTest,
                (byte)(theFailures != 0 ? 1 : 0),
                theFailures,
                (byte)Math.Min((int)theGear.BatteryCharge, 100),
                (byte)theDuration, (byte)(theDuration >> 8),
                (byte)theLampHours, (byte)(theLampHours >> 8),
                (byte)theDate.Day, (byte)theDate.Month
            });
        }

        /// <summary>Completes all emergency tests held running (see <see cref="HoldTests"/>).</summary>
        /// <returns>The number of tests completed.</returns>
        public int CompleteRunningTests()
        {
            lock (mSync)
            {
                var theCount = 0;
                foreach (var theLine in mLines)
                {
                    foreach (var theGear in theLine.Gears.Where(g => g.RunningTest != 0).ToList())
                    {
                        CompleteTest(theLine, theGear);
                        theCount++;
                    }
                }
                return theCount;
            }
        }

        /// <summary>The 219 entry of an emergency gear.</summary>
        private static byte[] ConverterStatusOf(SimulatedGear theGear, int theAddress)
        {
            byte theState, theFlags = 0, theMode = 0x02;
            switch (theGear.RunningTest)
            {
                case Cmd.ConverterTest:
                case Cmd.BatteryTest:
                    theState = 7; theFlags = 0x10; theMode = 0x10; // FT_Running, FT_Manual
                    break;
                case Cmd.LongDurationTest:
                    theState = 8; theFlags = 0x20; theMode = 0x20; // DT_Running, DT_Manual
                    break;
                default:
                    theState = (byte)(theGear.IsInhibited ? 2 : 1); // Inhibit / Normal
                    break;
            }
            var theStatus = (byte)((theGear.IsInhibited ? 0x01 : 0) | (theGear.FunctionTestDone ? 0x02 : 0) |
                                   (theGear.DurationTestDone ? 0x04 : 0) |
                                   (theGear.BatteryCharge >= 100 && !theGear.BatteryFailure ? 0x08 : 0));
            return new[] { (byte)(theFlags | theState), theStatus, theMode, theGear.EmergencyFailureBits, (byte)theAddress };
        }

        #endregion

        #region MD calibration and memory banks

        /// <summary>Whether a calibration level belongs to the max side of a 245 entry.</summary>
        private static bool IsMaxSide(byte[] theEntry, byte theLevel)
        {
            var theMin = theEntry[0];
            var theMax = theEntry[5];
            if (theMin != 0 && theLevel == theMin) return false;
            if (theMax != 0 && theLevel == theMax) return true;
            if (theLevel != 128) return theLevel > 128;
            return !(theMax > 128);
        }

        /// <summary>SetCalibrationValue: stores the level and the brightness the MD measures at it.</summary>
        private void SetCalibrationValue(Line theLine, byte theMd, byte theLevel)
        {
            if (theMd > 15) return;
            var theEntry = theLine[Pid.ConstLight].GetEntry(theMd + 1);
            var theMeasured = (ushort)Math.Min(65535, theLevel * CalibrationLuxPerLevel);
            var theOffset = IsMaxSide(theEntry, theLevel) ? 5 : 0;
            theEntry[theOffset] = theLevel;
            theEntry[theOffset + 1] = (byte)(theMeasured >> 8);
            theEntry[theOffset + 2] = (byte)theMeasured;
            theLine[Pid.ConstLight].SetEntry(theMd + 1, theEntry);
        }

        /// <summary>SaveCalibration: stores the level and the required brightness (lux) of one side.</summary>
        private static void SaveCalibration(Line theLine, byte theMd, byte theLevel, ushort theLux)
        {
            if (theMd > 15) return;
            var theEntry = theLine[Pid.ConstLight].GetEntry(theMd + 1);
            var theOffset = IsMaxSide(theEntry, theLevel) ? 5 : 0;
            theEntry[theOffset] = theLevel;
            theEntry[theOffset + 3] = (byte)(theLux >> 8);
            theEntry[theOffset + 4] = (byte)theLux;
            theLine[Pid.ConstLight].SetEntry(theMd + 1, theEntry);
        }

        private static int MemoryKey(byte theInput, byte theBank, byte theAddress) => (theInput << 16) | (theBank << 8) | theAddress;

        #endregion

        #region Commissioning sync and run time

        /// <summary>Copies a 224 entry's ETS index and group into the 203 slot when that holds a gear.</summary>
        private static void ApplyCommissionSync(Line theLine, int theAddress)
        {
            if (theAddress < 0 || theAddress > 63 || !SlotExists(theLine, theAddress)) return;
            var theSync = theLine[Pid.ComissionSync].GetEntry(theAddress + 1);
            if (theSync[1] == 0xFF) return;
            var theSlot = theLine[Pid.EvgProp].GetEntry(theAddress + 1);
            theSlot[2] = theSync[1];
            theSlot[3] = theSync[0];
            theLine[Pid.EvgProp].SetEntry(theAddress + 1, theSlot);
        }

        /// <summary>Advances the run time of every answering gear that is on (DALI level above 0).</summary>
        /// <param name="theTime">The time that passed.</param>
        public void AdvanceRunTime(TimeSpan theTime)
        {
            if (theTime < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(theTime));
            lock (mSync)
            {
                foreach (var theGear in mLines.SelectMany(theLine => theLine.Gears).Where(g => g.IsAnswering && g.DaliValue > 0))
                {
                    var theSeconds = (ulong)theGear.RunHours * 3600 + theGear.RunSeconds + (ulong)theTime.TotalSeconds;
                    theGear.RunHours = (uint)Math.Min(uint.MaxValue, theSeconds / 3600);
                    theGear.RunSeconds = (ushort)(theSeconds % 3600);
                }
            }
        }

        #endregion

        #region Status tables

        /// <summary>Recomputes 205, 206, 208 (CT range), 209, 210 and 219 from the slots and the gears, 233 from the inputs.</summary>
        private static void RefreshStatus(Line theLine)
        {
            var theGroupCounts = new int[16, 6];
            var theGroupHours = new ulong[16];
            var theGroupMinCt = new int[16];
            var theGroupMaxCt = new int[16];
            var theTotals = new int[6];
            for (var g = 0; g < 16; g++)
            {
                theGroupMaxCt[g] = int.MaxValue;
            }

            for (var theAddress = 0; theAddress < 64; theAddress++)
            {
                var theIndex = theAddress + 1;
                var theSlot = theLine[Pid.EvgProp].GetEntry(theIndex);
                var isKnown = theSlot[2] != 0xFF && (theSlot[2] & 0x40) == 0;
                var theGear = AnsweringGearAt(theLine, theAddress);

                // 205: mode and dimm curve as written, the rest from the gear.
                var theStatus = theLine[Pid.EvgStatus].GetEntry(theIndex);
                theStatus[0] = (byte)((theStatus[0] & ~0x04) | (theGear != null && theGear.RunningTest != 0 ? 0x04 : 0));
                byte theAlarm = 0;
                if (isKnown && theGear == null) theAlarm |= 0x02;
                if (theGear != null && theGear.LampFailure) theAlarm |= 0x01;
                if (theGear != null && theGear.IsEmergency && theGear.EmergencyFailureBits != 0) theAlarm |= 0x04;
                theStatus[1] = theAlarm;
                theStatus[2] = theGear?.DaliValue ?? 0;
                theStatus[3] = theGear?.KnxValue ?? 0;
                theLine[Pid.EvgStatus].SetEntry(theIndex, theStatus);

                // 219
                theLine[Pid.ConverterStatus].SetEntry(theIndex,
                    theGear != null && theGear.IsEmergency ? ConverterStatusOf(theGear, theAddress) : EmptyConverterStatus);

                // 206 gear entry
                theLine[Pid.GroupDyn].SetEntry(16 + theIndex, RunTimeBytes(theGear?.RunHours ?? 0, theGear?.RunSeconds ?? 0));

                if (!isKnown) continue;
                var isConverter = (theSlot[0] & 0x0F) == 1 || (theGear != null && theGear.IsEmergency);
                var theCounts = new[]
                {
                    1, 1, isConverter ? 1 : 0,
                    theGear != null && theGear.LampFailure ? 1 : 0,
                    theGear == null ? 1 : 0,
                    isConverter && theGear != null && theGear.EmergencyFailureBits != 0 ? 1 : 0
                };
                var theGroup = theSlot[2] & 0x3F;
                for (var k = 0; k < 6; k++)
                {
                    theTotals[k] += theCounts[k];
                    if (theGroup < 16) theGroupCounts[theGroup, k] += theCounts[k];
                }
                if (theGroup < 16 && theGear != null)
                {
                    theGroupHours[theGroup] = Math.Max(theGroupHours[theGroup], (ulong)theGear.RunHours * 3600 + theGear.RunSeconds);
                    if (theGear.MaxColorTemp > 0)
                    {
                        theGroupMinCt[theGroup] = Math.Max(theGroupMinCt[theGroup], theGear.MinColorTemp);
                        theGroupMaxCt[theGroup] = Math.Min(theGroupMaxCt[theGroup], theGear.MaxColorTemp);
                    }
                }
            }

            for (var g = 0; g < 16; g++)
            {
                theLine[Pid.GroupDyn].SetEntry(g + 1, RunTimeBytes((uint)(theGroupHours[g] / 3600), (ushort)(theGroupHours[g] % 3600)));
                var theFailure = new byte[6];
                for (var k = 0; k < 6; k++)
                {
                    theFailure[k] = (byte)theGroupCounts[g, k];
                }
                theLine[Pid.GroupFailure].SetEntry(g + 1, theFailure);
                if (theGroupMaxCt[g] != int.MaxValue)
                {
                    var theStatus = theLine[Pid.GroupStatus].GetEntry(g + 1);
                    theStatus[4] = (byte)theGroupMinCt[g];
                    theStatus[5] = (byte)(theGroupMinCt[g] >> 8);
                    theStatus[6] = (byte)theGroupMaxCt[g];
                    theStatus[7] = (byte)(theGroupMaxCt[g] >> 8);
                    theLine[Pid.GroupStatus].SetEntry(g + 1, theStatus);
                }
            }

            theLine[Pid.GeneralFailure].SetEntry(1, new[]
            {
                (byte)theTotals[0], (byte)theTotals[1], (byte)theTotals[2],
                (byte)theTotals[3], (byte)theTotals[4], (byte)theTotals[5],
                RateOf(theTotals[3], theTotals[0]), RateOf(theTotals[4], theTotals[1]), RateOf(theTotals[5], theTotals[2]),
                RateOf(theTotals[3] + theTotals[4] + theTotals[5], theTotals[0] + theTotals[1] + theTotals[2])
            });

            // 233: one entry per 231 entry, from the input at the entry's short address.
            var theInstances = theLine[Pid.InstanceTable];
            theLine[Pid.InputStatus].SetValidCount(theInstances.ValidCount);
            for (var i = 1; i <= theInstances.ValidCount; i++)
            {
                var theInstance = theInstances.GetEntry(i);
                var theInput = theLine.Inputs.FirstOrDefault(theItem => theItem.ShortAddress == theInstance[0]);
                var isAnswering = theInput != null && theInput.IsAnswering;
                var theValue = isAnswering && theInstance[2] < theInput.InstanceValues.Length ? theInput.InstanceValues[theInstance[2]] : 0;
                theLine[Pid.InputStatus].SetEntry(i, new[]
                {
                    (byte)(isAnswering ? 0 : 1), (byte)theValue, (byte)(theValue >> 8), (byte)(theValue >> 16), (byte)(theValue >> 24)
                });
            }
        }

        private static byte RateOf(int theErrors, int theCount)
        {
            return theCount == 0 ? (byte)0 : (byte)Math.Min(255, (int)Math.Round(theErrors * 255.0 / theCount));
        }

        private static byte[] RunTimeBytes(uint theHours, ushort theSeconds)
        {
            return new[]
            {
                (byte)theHours, (byte)(theHours >> 8), (byte)(theHours >> 16), (byte)(theHours >> 24),
                (byte)theSeconds, (byte)(theSeconds >> 8)
            };
        }

        #endregion
    }
}
