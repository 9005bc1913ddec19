// STAND-IN for the DALI gateway device, not the real thing: the physical gear and input lists of the
// simulated gateway and the installation commands (new/post installation, easy replacement, removal
// of short addresses). Conventions: see SimulatedGateway.cs.

using System;
using System.Collections.Generic;
using System.Linq;

namespace Stubs.Gateway
{
    public sealed partial class SimulatedGateway
    {
        #region Result codes

        /// <summary>EasyReplacement answers (P1), the add-in's EasyReplaceResponse values.</summary>
        private static class EasyReplace
        {
            public const byte Ok = 0x00, NoEcgFailure = 0x07, MultipleEcgFailures = 0x08, NoNewEcgFound = 0x09,
                WrongEcgType = 0x0A, MultipleNewEcgs = 0x0B;
        }

        #endregion

        #region Physical gears and inputs (host side)

        /// <summary>Adds a physical control gear to a DALI line. It is not in the gateway's tables until an installation finds it.</summary>
        /// <param name="theChannel">The DALI line, 0-based.</param>
        /// <param name="theShortAddress">Its short address 0..63, or 0xFF when not addressed.</param>
        /// <param name="theType">The lamp type (EVG_Prop type byte).</param>
        /// <param name="theSubType">The sub-type flags.</param>
        /// <param name="theLongAddress">The 24-bit random address (unique on the line).</param>
        /// <param name="theGtin">The 48-bit GTIN.</param>
        /// <param name="theMinValue">The physical minimum DALI level.</param>
        /// <param name="theMinCt">The lowest colour temperature (0 = none).</param>
        /// <param name="theMaxCt">The highest colour temperature (0 = none).</param>
        /// <param name="isEmergency">Whether it is an emergency converter (also true for lamp type 1).</param>
        /// <returns>The gear, whose faults the host may set later.</returns>
        public SimulatedGear AddGear(int theChannel, byte theShortAddress, byte theType, byte theSubType, uint theLongAddress,
                                     ulong theGtin, byte theMinValue = 1, ushort theMinCt = 0, ushort theMaxCt = 0, bool isEmergency = false)
        {
            if (theShortAddress > 63 && theShortAddress != 0xFF) throw new ArgumentOutOfRangeException(nameof(theShortAddress));
            if (theLongAddress > 0xFFFFFF) throw new ArgumentOutOfRangeException(nameof(theLongAddress));
            if (theGtin > 0xFFFFFFFFFFFFUL) throw new ArgumentOutOfRangeException(nameof(theGtin));
            lock (mSync)
            {
                var theLine = LineOf(theChannel);
                if (theLine.Gears.Any(theGear => theGear.LongAddress == theLongAddress))
                {
                    throw new ArgumentException("A gear with this long address exists already.", nameof(theLongAddress));
                }
                var theNew = new SimulatedGear(theLongAddress, theShortAddress, theType, theSubType, theGtin,
                                               theMinValue, theMinCt, theMaxCt, isEmergency);
                theLine.Gears.Add(theNew);
                return theNew;
            }
        }

        /// <summary>Takes a physical gear off the line (its table slot stays until an installation).</summary>
        /// <param name="theChannel">The DALI line, 0-based.</param>
        /// <param name="theLongAddress">The gear's long address.</param>
        /// <returns>True when a gear was removed.</returns>
        public bool RemoveGear(int theChannel, uint theLongAddress)
        {
            lock (mSync)
            {
                return LineOf(theChannel).Gears.RemoveAll(theGear => theGear.LongAddress == theLongAddress) > 0;
            }
        }

        /// <summary>The physical gear with the long address, or null.</summary>
        /// <param name="theChannel">The DALI line, 0-based.</param>
        /// <param name="theLongAddress">The long address.</param>
        public SimulatedGear FindGear(int theChannel, uint theLongAddress)
        {
            lock (mSync)
            {
                return LineOf(theChannel).Gears.FirstOrDefault(theGear => theGear.LongAddress == theLongAddress);
            }
        }

        /// <summary>Sets the faults of a gear.</summary>
        /// <param name="theChannel">The DALI line, 0-based.</param>
        /// <param name="theLongAddress">The gear's long address.</param>
        /// <param name="hasLampFailure">The lamp is broken.</param>
        /// <param name="hasEcgFailure">The gear is broken and no longer answers.</param>
        /// <param name="hasBatteryFailure">The emergency battery is broken.</param>
        /// <returns>True when the gear exists.</returns>
        public bool SetGearFailure(int theChannel, uint theLongAddress, bool hasLampFailure, bool hasEcgFailure, bool hasBatteryFailure = false)
        {
            lock (mSync)
            {
                var theGear = LineOf(theChannel).Gears.FirstOrDefault(g => g.LongAddress == theLongAddress);
                if (theGear == null) return false;
                theGear.LampFailure = hasLampFailure;
                theGear.EcgFailure = hasEcgFailure;
                theGear.BatteryFailure = hasBatteryFailure;
                return true;
            }
        }

        /// <summary>
        /// Adds a physical input device to a DALI line, installed there as the gateway keeps its inputs:
        /// the lowest short address that no input of the line has, an entry appended to 230, its
        /// instances appended to 231, its GTIN in 237 entry 65 + short address.
        /// </summary>
        /// <param name="theChannel">The DALI line, 0-based.</param>
        /// <param name="theLongAddress">The 24-bit random address (unique among the line's inputs).</param>
        /// <param name="theInstanceTypes">One type per instance (0 generic, 1 push button, 2 value, 3 motion, 4 brightness).</param>
        /// <param name="theGtin">The 48-bit GTIN.</param>
        /// <returns>The input.</returns>
        public SimulatedInput AddInput(int theChannel, uint theLongAddress, byte[] theInstanceTypes, ulong theGtin)
        {
            if (theLongAddress > 0xFFFFFF) throw new ArgumentOutOfRangeException(nameof(theLongAddress));
            if (theInstanceTypes == null || theInstanceTypes.Length == 0 || theInstanceTypes.Length > 32) throw new ArgumentException("1..32 instances are needed.", nameof(theInstanceTypes));
            lock (mSync)
            {
                var theLine = LineOf(theChannel);
                if (theLine.Inputs.Any(theInput => theInput.LongAddress == theLongAddress))
                {
                    throw new ArgumentException("An input with this long address exists already.", nameof(theLongAddress));
                }
                var theInputTable = theLine[Pid.InputTable];
                var theInstances = theLine[Pid.InstanceTable];
                var theAddress = FreeAddress(new HashSet<int>(theLine.Inputs.Select(theInput => (int)theInput.ShortAddress)));
                var theStart = theInstances.ValidCount;
                if (theAddress < 0 || theInputTable.ValidCount >= theInputTable.Capacity || theStart + theInstanceTypes.Length > theInstances.Capacity)
                {
                    throw new InvalidOperationException("The line has no room for another input.");
                }
                var theNew = new SimulatedInput(theLongAddress, theInstanceTypes, theGtin) { ShortAddress = (byte)theAddress };
                theLine.Inputs.Add(theNew);
                theInputTable.Write(theInputTable.ValidCount + 1, 1, new[]
                {
                    (byte)(theLongAddress >> 16), (byte)(theLongAddress >> 8), (byte)theLongAddress,
                    (byte)theInstanceTypes.Length, (byte)theStart, (byte)(theStart >> 8)
                });
                for (var i = 0; i < theInstanceTypes.Length; i++)
                {
                    var theType = theInstanceTypes[i];
                    var theResolution = theType == 1 ? (byte)1 : theType == 3 ? (byte)2 : theType == 4 ? (byte)16 : (byte)8;
                    theInstances.Write(theStart + i + 1, 1, new byte[] { (byte)theAddress, theType, (byte)i, theResolution, 0xFF, 0, 0, 0 });
                }
                theLine[Pid.Gtin].SetEntry(65 + theAddress, GtinBytes(theGtin));
                return theNew;
            }
        }

        #endregion

        #region Slot helpers

        /// <summary>The answering gear with the short address, or null.</summary>
        private static SimulatedGear AnsweringGearAt(Line theLine, int theAddress)
        {
            return theLine.Gears.FirstOrDefault(theGear => theGear.IsAnswering && theGear.ShortAddress == theAddress);
        }

        /// <summary>The groupIndex byte of a 203 slot (0-based address).</summary>
        private static byte SlotGroup(Line theLine, int theAddress) => theLine[Pid.EvgProp].GetEntry(theAddress + 1)[2];

        /// <summary>Whether a 203 slot holds a gear (real or dummy).</summary>
        private static bool SlotExists(Line theLine, int theAddress) => SlotGroup(theLine, theAddress) != 0xFF;

        /// <summary>Whether a 203 slot holds a real (non-dummy) gear.</summary>
        private static bool SlotIsKnown(Line theLine, int theAddress)
        {
            var theGroup = SlotGroup(theLine, theAddress);
            return theGroup != 0xFF && (theGroup & 0x40) == 0;
        }

        /// <summary>The 203 group code for an installation's P2: 1..16 → group 0..15, 17 → single, else unassigned.</summary>
        private static byte GroupCodeOf(byte theParam2)
        {
            if (theParam2 >= 1 && theParam2 <= 16) return (byte)(theParam2 - 1);
            return theParam2 == 17 ? (byte)0x10 : (byte)0x20;
        }

        /// <summary>Empties a gear slot in all per-gear tables.</summary>
        private static void ClearSlot(Line theLine, int theAddress)
        {
            var theIndex = theAddress + 1;
            theLine[Pid.EvgProp].SetEntry(theIndex, EmptyEvgProp);
            theLine[Pid.EvgStatic].SetEntry(theIndex, new byte[8]);
            theLine[Pid.EvgStatus].SetEntry(theIndex, new byte[5]);
            theLine[Pid.ConverterStatus].SetEntry(theIndex, EmptyConverterStatus);
            theLine[Pid.TestResult].SetEntry(theIndex, new byte[10]);
            theLine[Pid.Gtin].SetEntry(theIndex, new byte[6]);
            theLine[Pid.GroupDyn].SetEntry(16 + theIndex, new byte[6]);
        }

        /// <summary>Enters a physical gear into its slot (203, 204, 205, 237).</summary>
        private static void FillSlot(Line theLine, int theAddress, SimulatedGear theGear, byte theGroupCode, byte theEtsIndex)
        {
            var theIndex = theAddress + 1;
            theLine[Pid.EvgProp].SetEntry(theIndex, new[] { theGear.Type, theGear.SubType, theGroupCode, theEtsIndex });
            theLine[Pid.EvgStatic].SetEntry(theIndex, new[]
            {
                (byte)(theGear.LongAddress >> 16), (byte)(theGear.LongAddress >> 8), (byte)theGear.LongAddress,
                theGear.MinValue,
                (byte)theGear.MinColorTemp, (byte)(theGear.MinColorTemp >> 8),
                (byte)theGear.MaxColorTemp, (byte)(theGear.MaxColorTemp >> 8)
            });
            theLine[Pid.EvgStatus].SetEntry(theIndex, new byte[5]);
            theLine[Pid.ConverterStatus].SetEntry(theIndex, EmptyConverterStatus);
            theLine[Pid.TestResult].SetEntry(theIndex, new byte[10]);
            theLine[Pid.Gtin].SetEntry(theIndex, GtinBytes(theGear.Gtin));
        }

        private static byte[] GtinBytes(ulong theGtin)
        {
            var theBytes = new byte[6];
            for (var i = 0; i < 6; i++)
            {
                theBytes[i] = (byte)(theGtin >> ((5 - i) * 8));
            }
            return theBytes;
        }

        /// <summary>The lowest short address not in the set, or -1.</summary>
        private static int FreeAddress(HashSet<int> theUsed)
        {
            for (var i = 0; i < 64; i++)
            {
                if (!theUsed.Contains(i)) return i;
            }
            return -1;
        }

        #endregion

        #region Installation commands

        /// <summary>
        /// NewInstallation: addresses all answering gears (P1 = 1 keeps their valid, unique short
        /// addresses, P1 = 0 re-addresses all in long address order), rebuilds the gear slots with the
        /// group from P2. Answer P1 = gears found.
        /// </summary>
        private void NewInstallation(Line theLine, byte theTakeOver, byte theGroupParam, out byte theP1, out byte theP2)
        {
            var theAnswering = theLine.Gears.Where(g => g.IsAnswering).OrderBy(g => g.LongAddress).ToList();
            var theUsed = new HashSet<int>();
            foreach (var theGear in theAnswering)
            {
                if (theTakeOver == 0 || theGear.ShortAddress > 63 || !theUsed.Add(theGear.ShortAddress))
                {
                    theGear.ShortAddress = 0xFF;
                }
            }
            foreach (var theGear in theAnswering.Where(g => g.ShortAddress == 0xFF))
            {
                var theAddress = FreeAddress(theUsed);
                if (theAddress < 0) break;
                theGear.ShortAddress = (byte)theAddress;
                theUsed.Add(theAddress);
            }

            for (var i = 0; i < 64; i++)
            {
                ClearSlot(theLine, i);
            }
            var theGroupCode = GroupCodeOf(theGroupParam);
            var theFound = 0;
            foreach (var theGear in theAnswering.Where(g => g.ShortAddress < 64))
            {
                FillSlot(theLine, theGear.ShortAddress, theGear, theGroupCode, 0xFF);
                theFound++;
            }
            theP1 = (byte)theFound;
            theP2 = 0;
        }

        /// <summary>
        /// PostInstallation: removes slots whose gear no longer answers (unless P1 bit 0 "keep
        /// unknown"; with P1 bit 1 the removed gears' short addresses are deleted too), then enters
        /// answering gears that the slots do not know yet, with the group from P2. Answer P1 = removed,
        /// P2 = found.
        /// </summary>
        private void PostInstallation(Line theLine, byte theFlags, byte theGroupParam, out byte theP1, out byte theP2)
        {
            var isKeepUnknown = (theFlags & 0x01) != 0;
            var isDeleteShortAddresses = (theFlags & 0x02) != 0;

            var theRemoved = 0;
            for (var i = 0; i < 64; i++)
            {
                if (SlotIsKnown(theLine, i) && AnsweringGearAt(theLine, i) == null && !isKeepUnknown)
                {
                    ClearSlot(theLine, i);
                    theRemoved++;
                    if (isDeleteShortAddresses)
                    {
                        foreach (var theGear in theLine.Gears.Where(g => g.ShortAddress == i))
                        {
                            theGear.ShortAddress = 0xFF;
                        }
                    }
                }
            }

            var theUsed = new HashSet<int>(Enumerable.Range(0, 64).Where(i => SlotExists(theLine, i)));
            var theGroupCode = GroupCodeOf(theGroupParam);
            var theFound = 0;
            foreach (var theGear in theLine.Gears.Where(g => g.IsAnswering).OrderBy(g => g.LongAddress))
            {
                if (theGear.ShortAddress < 64 && SlotIsKnown(theLine, theGear.ShortAddress))
                {
                    continue; // known already
                }
                var theAddress = theGear.ShortAddress < 64 && !theUsed.Contains(theGear.ShortAddress)
                    ? theGear.ShortAddress : FreeAddress(theUsed);
                if (theAddress < 0)
                {
                    continue; // the line is full
                }
                theGear.ShortAddress = (byte)theAddress;
                theUsed.Add(theAddress);
                FillSlot(theLine, theAddress, theGear, theGroupCode, 0xFF);
                theFound++;
            }
            theP1 = (byte)theRemoved;
            theP2 = (byte)theFound;
        }

        /// <summary>
        /// EasyReplacement: exactly one known slot without an answering gear and exactly one answering
        /// gear that no slot knows: the new gear takes the failed one's short address and slot (group and
        /// ETS index are kept). Answer P1 = EasyReplaceResponse, P2 = the replaced address when OK.
        /// </summary>
        private void EasyReplacement(Line theLine, out byte theP1, out byte theP2)
        {
            theP2 = 0;
            var theFailed = Enumerable.Range(0, 64).Where(i => SlotIsKnown(theLine, i) && AnsweringGearAt(theLine, i) == null).ToList();
            var theNew = theLine.Gears.Where(g => g.IsAnswering && (g.ShortAddress > 63 || !SlotIsKnown(theLine, g.ShortAddress))).ToList();
            if (theFailed.Count == 0)
            {
                theP1 = EasyReplace.NoEcgFailure;
            }
            else if (theFailed.Count > 1)
            {
                theP1 = EasyReplace.MultipleEcgFailures;
            }
            else if (theNew.Count == 0)
            {
                theP1 = EasyReplace.NoNewEcgFound;
            }
            else if (theNew.Count > 1)
            {
                theP1 = EasyReplace.MultipleNewEcgs;
            }
            else
            {
                var theAddress = theFailed[0];
                var theSlot = theLine[Pid.EvgProp].GetEntry(theAddress + 1);
                var theGear = theNew[0];
                if (theSlot[0] != theGear.Type)
                {
                    theP1 = EasyReplace.WrongEcgType;
                }
                else
                {
                    // The broken gear (if it is still on the line) loses the address it can no longer use.
                    foreach (var theOld in theLine.Gears.Where(g => g.ShortAddress == theAddress))
                    {
                        theOld.ShortAddress = 0xFF;
                    }
                    theGear.ShortAddress = (byte)theAddress;
                    FillSlot(theLine, theAddress, theGear, theSlot[2], theSlot[3]);
                    theP1 = EasyReplace.Ok;
                    theP2 = (byte)theAddress;
                }
            }
        }

        /// <summary>RemoveShortAdr: the answering gear at the address loses it, the slot is emptied.</summary>
        private void RemoveShortAddress(Line theLine, byte theAddress)
        {
            if (theAddress > 63) return;
            var theGear = AnsweringGearAt(theLine, theAddress);
            if (theGear != null)
            {
                theGear.ShortAddress = 0xFF;
                theGear.IsBlinking = false;
            }
            ClearSlot(theLine, theAddress);
        }

        /// <summary>
        /// PrepareRestore: empties every gear slot and the commissioning sync table, so that the tables
        /// the add-in writes next are all the line holds; the gears keep their short addresses.
        /// </summary>
        private static void PrepareRestore(Line theLine)
        {
            for (var i = 0; i < 64; i++)
            {
                ClearSlot(theLine, i);
                theLine[Pid.ComissionSync].SetEntry(i + 1, new byte[] { 0xFF, 0xFF });
            }
        }

        #endregion
    }
}
