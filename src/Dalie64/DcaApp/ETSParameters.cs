/*
 * Keeps a name-keyed registry of ETS parameter instances and turns their PropertyChanged
 * notifications into one OnPropertyChanged event that carries a ValueChangedEventArgs. Entries
 * arrive through Add or the indexer setter. Each new entry subscribes the registry's handler to
 * the parameter. Clear detaches that handler from every stored parameter before emptying the map.
 * GetEffectedProperties maps a lower-case normalized parameter name to the names of dependent
 * properties. The remaining constants, enums and fixed-size packed structs describe parameter
 * names, command codes and byte layouts that, per the block comment, must match the Arduino side,
 * so every field offset and bit position is part of a shared format.
 */
using Dalie64.Diagnostics;
using Dalie64.Localization;
using Knx.Ets.Sdk;
using Knx.Ets.Sdk.Project;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Nicht geschachtelte Mapping der ETSx Datenpunkte auf lokale Parameter.
    /// Es werden auch Konstanten der Parameter definiert, so daß im DcaObjects aufbau alle ETS Kommunikation in ETSParameters
    /// gekapselt ist.
    /// </summary>
    public class ETSParameters
    {
        /// <summary>
        /// Keys use the dictionary's default case-sensitive comparer. The indexer lower-cases names
        /// on both get and set, but Add stores whatever name it receives, or the name from
        /// Utils.ExtractParamName. An entry added through Add under a mixed-case name is therefore
        /// not found by the indexer.
        /// </summary>
        private readonly Dictionary<string, ParameterInstanceRef> mPropertyMap;
        /// <summary>
        /// Receives the mapping and duplicate messages from Add and the change messages from
        /// Value_PropertyChanged.
        /// </summary>
        private readonly Trace mTrace = new Trace("DcaApp", "ETSParameters", true);

        public ETSParameters()
        {
            mPropertyMap = new Dictionary<string, ParameterInstanceRef>();
        }

        /// <summary>
        /// Handlers return bool, but Value_PropertyChanged discards the result of raising the
        /// event. With several handlers attached, a multicast invocation yields only the last
        /// handler's return value anyway.
        /// </summary>
        public delegate bool EtsParameterChangedDelegator(object sender, ValueChangedEventArgs e);

        /// <summary>
        /// Raised once for each forwarded PropertyChanged notification of a registered parameter,
        /// with this registry as sender.
        /// </summary>
        public event EtsParameterChangedDelegator OnPropertyChanged;

        /// <summary>
        /// Fügt einen Parameter hinzu. Existiert der Name bereits, wird der vorhandene Parameter zurückgegeben.
        /// </summary>
        public ParameterInstanceRef Add(string theName, ParameterInstanceRef theParameter)
        {
            ParameterInstanceRef cExisting = null;
            // A null or empty name falls back to the name Utils.ExtractParamName derives from the
            // parameter itself. No lower-casing happens here, so a caller who wants indexer
            // lookups to work must pass a lower-case name, as the indexer setter does.
            string cName = string.IsNullOrEmpty(theName) ? Utils.ExtractParamName(theParameter) : theName;
            // On a duplicate name the map stays unchanged and the first registered parameter is
            // returned, so a non-null result signals the collision. A new entry returns null. A
            // null cName makes ContainsKey throw ArgumentNullException before anything is stored.
            if (mPropertyMap.ContainsKey(cName))
            {
                // The error is traced only when the objects differ and their UniqueId strings
                // differ before the last '-'. Example: "A-B-1" and "A-B-2" both cut to "A-B", so
                // that pair is silent, while "A-B-1" against "A-C-1" is logged. Both UniqueIds
                // need a '-'. Without one, LastIndexOf returns -1 and Substring(0, -1) throws
                // ArgumentOutOfRangeException.
                if (mPropertyMap.TryGetValue(cName, out cExisting)
                    && !ReferenceEquals(cExisting, theParameter)
                    && (theParameter.UniqueId.Substring(0, theParameter.UniqueId.LastIndexOf('-')) != cExisting.UniqueId.Substring(0, cExisting.UniqueId.LastIndexOf('-'))))
                {
                    mTrace.WriteLine(string.Format(XmlLangDictionary.Get("ERR_PARAM_EXISTS", "Internal error: Parameter {0} already exists {1}/{2}."), cName, cExisting.UniqueId, theParameter.UniqueId));
                }
                // Tracing the error throws nothing. The caller still gets the existing entry back.
                return cExisting;
            }
            mPropertyMap.Add(cName, theParameter);
            mTrace.WriteLine($"Add-ParameterInstanceRef: Parameter {cName} mapped to {theParameter.UniqueId}");
            ((DomObject)theParameter).PropertyChanged -= Value_PropertyChanged;
            ((DomObject)theParameter).PropertyChanged += Value_PropertyChanged;
            // The handler is detached and then reattached just above. A parameter object stored
            // under several names is therefore subscribed once and forwards each change once. The
            // cast requires the parameter to be a DomObject, otherwise it throws
            // InvalidCastException.
            return null;
        }

        /// <summary>
        /// Counts names, not objects, so one parameter stored under two names counts twice.
        /// </summary>
        public int Count
        {
            get => mPropertyMap.Count;
        }

        /// <summary>
        /// The getter lower-cases the name before searching. It yields null for a null or empty
        /// name and for an unknown one, so callers never see KeyNotFoundException. Example:
        /// this["Description"] looks up the key "description".
        /// </summary>
        public ParameterInstanceRef this[string theName]
        {
            get
            {
                ParameterInstanceRef cParameter;
                if (!string.IsNullOrEmpty(theName) && mPropertyMap.TryGetValue(theName.ToLower(), out cParameter))
                {
                    return cParameter;
                }
                return null;
            }
            set
            {
                // The setter never replaces an existing entry: Add keeps the first parameter
                // registered under a name and ignores the new value. The name is stored lower-cased,
                // as the getter looks it up.
                Add(theName?.ToLower(), value);
            }
        }

        /// <summary>
        /// Detaches the change handler from each stored parameter before dropping the map, so a
        /// cleared parameter no longer raises OnPropertyChanged through this registry.
        /// </summary>
        public void Clear()
        {
            foreach (ParameterInstanceRef cParameter in mPropertyMap.Values)
            {
                ((DomObject)cParameter).PropertyChanged -= Value_PropertyChanged;
            }
            mPropertyMap.Clear();
        }

        /// <summary>
        /// Does nothing while OnPropertyChanged has no subscribers. A sender that is a
        /// ParameterInstanceRef is forwarded as is, even if it is not in the map. Any other sender
        /// is resolved by looking up the lower-cased PropertyName in the map.
        /// </summary>
        private void Value_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (OnPropertyChanged != null)
            {
                ParameterInstanceRef cParameter = null;
                if (sender is ParameterInstanceRef)
                {
                    cParameter = sender as ParameterInstanceRef;
                }
                else if (!mPropertyMap.TryGetValue(e.PropertyName.ToLower(), out cParameter))
                {
                    // Notifications whose PropertyName is not a registered key are dropped without
                    // tracing.
                    return;
                }
                if (cParameter != null)
                {
                    mTrace.WriteLine($"Value_PropertyChanged: Parameter {cParameter.UniqueId} changed to {cParameter.Value}");
                    // The args carry only the parameter, so OldValue and NewValue are null and
                    // handlers read the current value from Parameter.Value.
                    OnPropertyChanged(this, new ValueChangedEventArgs(cParameter));
                }
            }
        }

        /// <summary>
        /// Liefert die Properties, die von einer Änderung des Parameters betroffen sind.
        /// </summary>
        public static IEnumerable<string> GetEffectedProperties(string theParameterName)
        {
            // Comparison is ordinal and case-sensitive, so the name must already be in its
            // lower-case NORM_ form. "ColourControlType" falls through to the empty result, while
            // "colourcontroltype" yields DefaultColorType, InitColor and ImagePath. Null matches
            // no test and also yields the empty array.
            if (theParameterName == NORM_PARAM_NAME)
            {
                return PARAM_NAME_DEPENDENCY;
            }
            if (theParameterName == NORM_PARAM_DESCRIPTION)
            {
                return PARAM_DESCRIPTION_DEPENDENCY;
            }
            if (theParameterName == NORM_PARAM_CCT)
            {
                return PARAM_CCT_DEPENDENCY;
            }
            if (theParameterName == NORM_PARAM_COLORX)
            {
                return PARAM_COLORX_DEPENDENCY;
            }
            if (theParameterName == NORM_PARAM_COLORY)
            {
                return PARAM_COLORY_DEPENDENCY;
            }
            if (theParameterName == NORM_PARAM_COLORRGB)
            {
                return PARAM_COLORRGB_DEPENDENCY;
            }
            if (theParameterName == NORM_PARAM_COLORWHITE)
            {
                return PARAM_COLORWHITE_DEPENDENCY;
            }
            // NORM_PARAM_COLORT and NORM_PARAM_TVALUEON hold the same text "tempvalueon", and this
            // test matches it first. That name therefore yields PARAM_COLORT_DEPENDENCY, InitColor
            // only, and PARAM_TVALUEON_DEPENDENCY is not returned by this method.
            if (theParameterName == NORM_PARAM_COLORT)
            {
                return PARAM_COLORT_DEPENDENCY;
            }
            if (theParameterName == NORM_PARAM_COLORHUE)
            {
                return PARAM_COLORHUE_DEPENDENCY;
            }
            if (theParameterName == NORM_PARAM_RGBINTYP)
            {
                return PARAM_RGBINTYP_DEPENDENCY;
            }
            if (theParameterName == NORM_PARAM_RGBWINTYP)
            {
                return PARAM_RGBWINTYP_DEPENDENCY;
            }
            // WithBrightness is the only motion-detector name handled here. The other MD_ names,
            // such as NORM_PARAM_MD_WITHCLC, return no dependencies.
            if (theParameterName == NORM_PARAM_MD_WBRIGHTNESS)
            {
                return PARAM_WBRIGHTNESS_DEPENDENCY;
            }
            if (theParameterName == NORM_PARAM_ECGTYPE)
            {
                return PARAM_ECGTYPE_DEPENDENCY;
            }
            if (theParameterName == NORM_PARAM_EMCBAT)
            {
                return PARAM_EMCBAT_DEPENDENCY;
            }
            // The returned arrays are the shared static instances, not copies. A caller that casts
            // the result back to string[] and writes to it changes the answer for every later
            // call.
            return PARAM_NO_DEPENDENCY;
        }

        #region Constants
        /// <summary>
        /// ETS_ values keep mixed case and prefixes such as "CC-". Their NORM_ counterparts below
        /// are lower case, and where the ETS form starts with "CC-" the prefix is dropped, as
        /// "CC-ColourControlType" pairs with "colourcontroltype".
        /// </summary>
        public static readonly string ETS_DEV_PREFIX = "DEV";
        public static readonly string ETS_DCA_PREFIX = "DCA";
        public static readonly string ETS_DCD_PREFIX = "DCD";
        public static readonly string ETS_DCE_PREFIX = "DCE";
        public static readonly string ETS_DCM_PREFIX = "DCM";
        public static readonly string ETS_DCG_PREFIX = "DCG";
        public static readonly string ETS_DPB_PREFIX = "DPB";
        public static readonly string ETS_ECG_PREFIX = "ECG";
        public static readonly string ETS_GROUP_PREFIX = "GRP";
        public static readonly string ETS_MD_PREFIX = "MD";
        /// <summary>
        /// The only prefix here that includes a trailing separator.
        /// </summary>
        public static readonly string ETS_PROP_PREFIX = "PROP-";
        public static readonly string ETS_PARAM_DEVNAME = "DeviceName";
        public static readonly string ETS_PARAM_NUMECGS = "NumberofECGs";
        public static readonly string ETS_PARAM_NUMMDS = "NumberofMDs";
        public static readonly string ETS_PARAM_NUMDALI = "Number_of_DaliChannels";
        public static readonly string ETS_PARAM_MASTER = "MasterSelect";
        public static readonly string ETS_PARAM_MASTERGROUP = "AssignMasterGroup";
        public static readonly string ETS_PARAM_CCSLAVE = "CC-IsSlave";
        public static readonly string ETS_PARAM_CCT = "CC-ColourControlType";
        public static readonly string ETS_PARAM_RGBINTYP = "CC-RGBInputTypeU";
        public static readonly string ETS_PARAM_RGBWINTYP = "CC-RGBWInputTypeU";
        public static readonly string ETS_PARAM_TVALUEON = "CC-TempValueON";
        public static readonly string ETS_PARAM_GROUPASSIGN = "GroupAssign";
        public static readonly string ETS_PARAM_ECGTYPE = "ECGType";
        public static readonly string ETS_PARAM_EMCBAT = "EMwithCBat";
        public static readonly string ETS_PARAM_DESCRIPTION = "Description";
        public static readonly string ETS_PARAM_DISABLEPUSHBTN = "DisablePushButton";
        public static readonly string ETS_PARAM_ENABLEPUSHBTN = "EnablePushButton";
        public static readonly string ETS_PARAM_DISABLEGENIN = "DisableGenericInputs";
        public static readonly string ETS_PARAM_MD_WBRIGHTNESS = "WithBrightness";
        public static readonly string ETS_PARAM_MD_WITHCLC = "WithConstantLightControl";
        public static readonly string ETS_PARAM_MD_WITHCLBCT = "CLBrightnessCorrectionType";
        public static readonly string ETS_PARAM_MD_CONSUMPTION = "CurrentConsumption";
        public static readonly string ETS_PARAM_MD_NUMPRESENCE0 = "NumberofInstancesM0";
        public static readonly string ETS_PARAM_MD_NUMPRESENCE1 = "NumberofInstancesM1";
        public static readonly string ETS_PARAM_MD_NUMBRIGHTNESS0 = "NumberofInstancesB0";
        public static readonly string ETS_PARAM_MD_NUMBRIGHTNESS1 = "NumberofInstancesB1";
        public static readonly string ETS_PARAM_PB_NUMBUTTONS = "NumberOfButton";
        public static readonly string ETS_PARAM_PB_NUMINST = "NumberOfInstances";
        /// <summary>
        /// Static readonly fields are initialized in textual order. This alias works only because
        /// ETS_PARAM_PB_NUMINST is declared above it; placed below, it would copy null.
        /// </summary>
        public static readonly string ETS_PARAM_GI_NUMINST = ETS_PARAM_PB_NUMINST;
        public static readonly string ETS_PARAM_GI_TOIS = "TypeOfInputSignal";

        public static readonly string NORM_PARAM_NAME = "name";
        public static readonly string NORM_PARAM_DESCRIPTION = "description";
        public static readonly string NORM_PARAM_MASTERGROUP = "assignmastergroup";
        /// <summary>
        /// Drops the "CC-" prefix of ETS_PARAM_CCSLAVE and lower-cases the rest.
        /// </summary>
        public static readonly string NORM_PARAM_CCSLAVE = "isslave";
        public static readonly string NORM_PARAM_CCT = "colourcontroltype";
        public static readonly string NORM_PARAM_COLORX = "colourx_input";
        public static readonly string NORM_PARAM_COLORY = "coloury_input";
        public static readonly string NORM_PARAM_COLORRGB = "colourrgb";
        public static readonly string NORM_PARAM_COLORWHITE = "colourwhite";
        public static readonly string NORM_PARAM_COLORT = "tempvalueon";
        public static readonly string NORM_PARAM_COLORHUE = "colourhue";
        public static readonly string NORM_PARAM_RGBINTYP = "rgbinputtypeu";
        public static readonly string NORM_PARAM_RGBWINTYP = "rgbwinputtypeu";
        /// <summary>
        /// Same text as NORM_PARAM_COLORT, so a string equal to one constant equals both.
        /// </summary>
        public static readonly string NORM_PARAM_TVALUEON = "tempvalueon";
        public static readonly string NORM_PARAM_GROUPASSIGN = "groupassign";
        public static readonly string NORM_PARAM_ECGTYPE = "ecgtype";
        public static readonly string NORM_PARAM_EMCBAT = "emwithcbat";
        public static readonly string NORM_PARAM_MD_WBRIGHTNESS = "withbrightness";
        /// <summary>
        /// Derived by ToLower from the ETS name, giving "withconstantlightcontrol". This relies on
        /// textual initialization order. A null source here would make the type initializer throw
        /// and leave every static member of ETSParameters unusable.
        /// </summary>
        public static readonly string NORM_PARAM_MD_WITHCLC = ETS_PARAM_MD_WITHCLC.ToLower();
        public static readonly string NORM_PARAM_MD_WITHCLBCT = ETS_PARAM_MD_WITHCLBCT.ToLower();
        /// <summary>
        /// Same text as NORM_PARAM_DESCRIPTION.
        /// </summary>
        public static readonly string NORM_PARAM_MD_DESCRIPTION = "description";
        public static readonly string NORM_PARAM_MD_CONSUMPTION = "currentconsumption";
        public static readonly string NORM_PARAM_MD_NUMINSTANCES = "numberofinstances";
        /// <summary>
        /// "numberofinstancesm" and "numberofinstancesb" are prefixes of the numbered forms that
        /// follow, which end in 0 or 1.
        /// </summary>
        public static readonly string NORM_PARAM_MD_NUMPRESENCE = "numberofinstancesm";
        public static readonly string NORM_PARAM_MD_NUMPRESENCE0 = "numberofinstancesm0";
        public static readonly string NORM_PARAM_MD_NUMPRESENCE1 = "numberofinstancesm1";
        public static readonly string NORM_PARAM_MD_NUMBRIGHTNESS = "numberofinstancesb";
        public static readonly string NORM_PARAM_MD_NUMBRIGHTNESS0 = "numberofinstancesb0";
        public static readonly string NORM_PARAM_MD_NUMBRIGHTNESS1 = "numberofinstancesb1";
        public static readonly string NORM_PARAM_PB_NUMBUTTONS = ETS_PARAM_PB_NUMBUTTONS.ToLower();
        /// <summary>
        /// The push-button and generic-input instance counts share "numberofinstances" with the
        /// motion-detector count, in line with ETS_PARAM_GI_NUMINST aliasing ETS_PARAM_PB_NUMINST.
        /// </summary>
        public static readonly string NORM_PARAM_PB_NUMINST = NORM_PARAM_MD_NUMINSTANCES;
        public static readonly string NORM_PARAM_GI_NUMINST = NORM_PARAM_MD_NUMINSTANCES;
        public static readonly string NORM_PARAM_GI_TOIS = "typeofinputsignal";
        public static readonly string NORM_PARAM_WITHPUSHBTN = "withpushbutton";

        /// <summary>
        /// Each list holds the property names GetEffectedProperties reports for one normalized
        /// parameter name. Names such as DisplayName and InitColor appear in several lists, so one
        /// property can depend on more than one parameter.
        /// </summary>
        public static readonly string[] PARAM_NAME_DEPENDENCY = new string[] { "Name", "DisplayName" };
        public static readonly string[] PARAM_DESCRIPTION_DEPENDENCY = new string[] { "Description", "DisplayName" };
        public static readonly string[] PARAM_CCT_DEPENDENCY = new string[] { "DefaultColorType", "InitColor", "ImagePath" };
        public static readonly string[] PARAM_RGBINTYP_DEPENDENCY = new string[] { "DefaultColorType", "InitColor" };
        public static readonly string[] PARAM_RGBWINTYP_DEPENDENCY = new string[] { "DefaultColorType", "InitColor" };
        public static readonly string[] PARAM_COLORX_DEPENDENCY = new string[] { "InitColor" };
        public static readonly string[] PARAM_COLORY_DEPENDENCY = new string[] { "InitColor" };
        public static readonly string[] PARAM_COLORRGB_DEPENDENCY = new string[] { "InitColor" };
        public static readonly string[] PARAM_COLORWHITE_DEPENDENCY = new string[] { "InitColor" };
        public static readonly string[] PARAM_COLORT_DEPENDENCY = new string[] { "InitColor" };
        public static readonly string[] PARAM_COLORHUE_DEPENDENCY = new string[] { "InitColor" };
        public static readonly string[] PARAM_TVALUEON_DEPENDENCY = new string[] { "DefaultColorType", "InitColor" };
        public static readonly string[] PARAM_ECGTYPE_DEPENDENCY = new string[] { "ImagePath", "HasCentralBattery", "Type" };
        public static readonly string[] PARAM_EMCBAT_DEPENDENCY = new string[] { "HasCentralBattery" };
        /// <summary>
        /// The largest set: WithBrightness affects five properties.
        /// </summary>
        public static readonly string[] PARAM_WBRIGHTNESS_DEPENDENCY = new string[] { "SensorsAvailable", "ImagePath", "NumberOfPresence", "NumberOfBrightness", "IsEmpty" };
        /// <summary>
        /// Empty rather than null, so callers can iterate any GetEffectedProperties result without
        /// a null check.
        /// </summary>
        public static readonly string[] PARAM_NO_DEPENDENCY = new string[0];
        #endregion

        #region Struct
        /* Achtung: Alles hier muss analog dem Arduino-System angepasst werden, da die Programme auf Zeigerebene zusammenarbeiten.
         * Alle Emulationsfunktionen sind dazu da, die Änderungen in den Applikationsdaten aufzuspüren.
         * Die Byteanordnung ist durch die Projektierungsprogrammierung vorgegeben.
         * Der Arduino arbeitet im Little-Endian-Format (LSB). Die gesamten KnxRuntime-Software-Erweiterungen müssen mit
         * diesem Format auskommen. Bei den Emulationsfunktionen wurde daher das Hilfsfelden bzw. Hilfsvariable im LSB
         * Format gehalten.
         */

        #region Enum

        public enum EtsColorType : int
        {
            /// <summary>
            /// Most members take their value from DeviceExtCommand, so these numbers move if those
            /// command codes change. ColorTemperature is 4, ColorXY 5, ColorRGBW 6, ColorRGB 7,
            /// ColorHSV 8 and ColorHSVW 9. The four combined types follow as 10 to 13, then
            /// ColorMaster 14 and ColorSlave 15. Values 1 to 3 have no member.
            /// </summary>
            NoColor = 0x00,
            ColorTemperature = (int)DeviceExtCommand.ColorTemp,
            ColorXY = (int)DeviceExtCommand.ColorXY,
            ColorRGBW = (int)DeviceExtCommand.ColorRGBW,
            ColorRGB = (int)DeviceExtCommand.ColorRGB,
            ColorHSV = (int)DeviceExtCommand.ColorHSV,
            ColorHSVW = (int)DeviceExtCommand.ColorHSVW,
            /// <summary>
            /// Counted from ColorHSVW. If ColorHSVW rose above 9, these would collide with
            /// ColorMaster and ColorSlave at 0x0E and 0x0F.
            /// </summary>
            ColorTempRGBW = (int)DeviceExtCommand.ColorHSVW + 1,
            ColorTempRGB = (int)DeviceExtCommand.ColorHSVW + 2,
            ColorTempHSV = (int)DeviceExtCommand.ColorHSVW + 3,
            ColorTempHSVW = (int)DeviceExtCommand.ColorHSVW + 4,
            ColorMaster = 0x0E,
            ColorSlave = 0x0F
        }

        public enum EtsGroupColorType : int
        {
            /// <summary>
            /// Numbered independently of the other two color enums and in a different order.
            /// ColorRGB is 2 here but 7 in EtsColorType and EtsEcgColorType, so a numeric cast
            /// between them changes the meaning.
            /// </summary>
            NoColor = 0x00,
            ColorTemperature = 0x01,
            ColorRGB = 0x02,
            ColorRGBW = 0x03,
            ColorXY = 0x04,
            ColorTempRGB = 0x05,
            ColorTempRGBW = 0x06
        }

        public enum EtsEcgColorType : int
        {
            /// <summary>
            /// Same numbers as the first seven members of EtsColorType, so an ECG color value cast
            /// to EtsColorType keeps its meaning. The reverse holds only for 0 and 4 to 9.
            /// </summary>
            NoColor = 0x00,
            ColorTemperature = (int)DeviceExtCommand.ColorTemp,
            ColorXY = (int)DeviceExtCommand.ColorXY,
            ColorRGBW = (int)DeviceExtCommand.ColorRGBW,
            ColorRGB = (int)DeviceExtCommand.ColorRGB,
            ColorHSV = (int)DeviceExtCommand.ColorHSV,
            ColorHSVW = (int)DeviceExtCommand.ColorHSVW
        }

        public enum EasyReplaceResponse : byte
        {
            /// <summary>
            /// Codes 1 to 6 have no member; such a byte still casts to an unnamed
            /// EasyReplaceResponse without error.
            /// </summary>
            OK = 0x00,
            NoEcgFailure = 0x07,
            MultipleEcgFailures = 0x08,
            NoNewEcgFound = 0x09,
            WrongEcgType = 0x0A,
            MultipleNewEcgs = 0x0B
        }

        #endregion

        #region Properties
        [Flags]
        public enum ConvMachineFlags : byte
        {
            /// <summary>
            /// Occupies only the upper nibble of ConvStatusProp.StateMachine, whose lower nibble
            /// holds a ConvMachineState, so both fit one byte without overlap.
            /// </summary>
            None = 0x00,
            FT_Manual = 0x10,
            DT_Manual = 0x20,
            FT_Pending = 0x40,
            DT_Pending = 0x80,
        }

        [Flags]
        public enum EcgModeFlags : byte
        {
            None = 0x00,
            /// <summary>
            /// Permanent, Panik, NightMode and AutoSwitchOff carry the same names and bit positions
            /// as in GroupMode. Bit 0x80 has no member here.
            /// </summary>
            Permanent = 0x01,
            Panik = 0x02,
            Testing = 0x04,
            BurnIn = 0x08,
            NightMode = 0x10,
            AutoSwitchOff = 0x20,
            StaircaseDisabled = 0x40,
        }

        [Flags]
        public enum GroupMode : byte
        {
            /// <summary>
            /// Has no zero member, so an empty mode formats as "0" rather than a name. Reserved1 to
            /// Reserved3 sit on the bits EcgModeFlags uses for Testing, BurnIn and
            /// StaircaseDisabled.
            /// </summary>
            Permanent = 0x01,
            Panik = 0x02,
            Reserved1 = 0x04,
            Reserved2 = 0x08,
            NightMode = 0x10,
            AutoSwitchOff = 0x20,
            Reserved3 = 0x40,
            LifeTimeExceeded = 0x80
        }

        [Flags]
        public enum EcgAlarmFlags : byte
        {
            /// <summary>
            /// The later bits are derived from LampError by shifting: EcgError 0x02, ConverterError
            /// 0x04, LifeTimeExceeds 0x08 and ConverterSwitchOff 0x80. Bits 0x10 to 0x40 have no
            /// member. Example: an alarm byte 0x81 reads as LampError | ConverterSwitchOff.
            /// </summary>
            NoAlarm = 0x00,
            LampError = 0x01,
            EcgError = (LampError << 1),
            ConverterError = (LampError << 2),
            LifeTimeExceeds = (LampError << 3),
            ConverterSwitchOff = (LampError << 7)
        }

        public enum DimmType : byte
        {
            /// <summary>
            /// Byte codes 0 to 3, held in EcgStatusProp.DimmCurve.
            /// </summary>
            Normal = 0x00,
            LED = 0x01,
            UserDefined = 0x02,
            DT8 = 0x03
        }

        public enum ConvMachineState : byte
        {
            /// <summary>
            /// Must fit four bits, since ConvStatusProp.State keeps only the lower nibble. The
            /// highest value, DT_Running, is 8.
            /// </summary>
            Unknown = 0x00,
            Normal = 0x01,
            Inhibit = 0x02,
            FixedInhibit = 0x03,
            RestMode = 0x04,
            Emergency = 0x05,
            ExtEmergency = 0x06,
            FT_Running = 0x07,
            DT_Running = 0x08
        }

        #endregion

        #region Commands

        public enum DeviceExtCommand : byte
        {
            /// <summary>
            /// Codes 0x04 to 0x09 double as color type numbers in EtsColorType and EtsEcgColorType.
            /// 0x0A to 0x0F have no command, so EtsColorType's values 10 to 15 coincide with no
            /// command code.
            /// </summary>
            None = 0X00,                // Null Byte
            SetValue = 0x01,            // [Target|Value|Index] -> SetAllGroup/SetAllEcg/SetEcg/SceneApplyValue
            SetMinValue = 0x02,         // [Target|Value|Index] -> SetAllEcg/SetEcg (Calibration)
            SetMaxValue = 0x03,         // [Target|Value|Index] -> SetAllEcg/SetEcg (Calibration)
            ColorTemp = 0x04,           // [CmdFunc|Temp[2]|Adr[3]] -> SceneTestValue
            ColorXY = 0x05,             // I/O-Data
            ColorRGBW = 0x06,           // [CmdFunc|Color[4]|Adr[3]] -> SceneTestValue
            ColorRGB = 0x07,            // [CmdFunc|Color[3]|Adr[3]] -> SceneTestValue
            ColorHSV = 0x08,            // I/O-Data
            ColorHSVW = 0x09,           // I/O-Data
            SetMaxOnValue = 0x10,       // [Target|Value|Index] -> SetAllEcg/SetEcg (Calibration)
            SetDateTime = 0X20,         // Send every night at 12:00 am
            SetMemoryBank = 0X21,       // R/W Memory Bank
            ReadMemoryBank = 0X22,
            SaveCalibration = 0x30,     // Device specialy
        };

        public enum DeviceCommand : byte
        {
            /// <summary>
            /// Codes 0x0D and 0x20 have no member. The codes from 0x30 on form the motion-detector
            /// block.
            /// </summary>
            None = 0X00,
            NewInstallation = 0X01,
            PostInstallation = 0X02,
            Abort = 0X03,
            Blink = 0X04,
            AssignEcgGroup = 0X05,
            ApplySceneValue = 0X06,
            TestScene = 0X07,
            SetGroupValue = 0X08,
            SetCalibrationValue = 0X09,
            SetAllEcg = 0X0A,
            SetEcgValue = 0X0B,
            GetGroupValue = 0X0C,
            SwapEcgs = 0X0E,
            StartStopEffect = 0X0F,
            ResetRunHours = 0X10,
            StartStopBurnIn = 0X11,
            UpdateEffectTable = 0X12,
            EasyReplacement = 0X13,
            ConverterTest = 0X14,           // old ECG InputTest
            ShortDurationTest = 0X15,       // old ECG OutputTest
            LongDurationTest = 0X16,        // old ECG DurationTest
            BatteryTest = 0X17,             // old ECG BatteryTest
            PluginSync = 0X18,              // Hostupdate synchronisation
            SceneSync = 0X19,               // Hostupdate synchronisation
            ResetDevice = 0X1A,             // Reset device
            ColorSync = 0X1B,
            RemoveShortAdr = 0X1C,
            ConverterInhibit = 0X1D,
            ConverterInhibitInd = 0X1E,
            ConverterRestMode = 0X1F,
            PrepareRestore = 0X21,
            /*
             * Device specific KnxMd
             */
            MDNewInstallation = 0X30,
            MDPostInstallation = 0X31,
            MDSync = 0X32,
            InputIdentify = 0X33
        };

        #endregion
        #endregion

        #region Struct
        #region Array

        /* LightValue ist in [lx]: 0x0000 nicht kalibriert
         */
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 5)]
        public struct ConvStatusProp
        {
            /// <summary>
            /// Five single-byte fields with Pack = 1 give the declared Size of 5 with no padding.
            /// StateMachine packs a ConvMachineState in bits 0-3 and ConvMachineFlags in bits 4-7,
            /// read and written through State and Flags.
            /// </summary>
            public byte StateMachine;            // Current state of the converter
            public byte EmergencyStatus;         // Logical Value EmergencyStatus
            public byte EmergencyMode;           // Logical Value EmergencyMode
            public byte EmergencyFailure;        // Logical Value EmergencyFailure
            public byte ConverterNum;            // Hardware Slot Index of the ECG

            /// <summary>
            /// The setter replaces only the lower nibble and keeps the flags. Example: StateMachine
            /// 0x47 reads as FT_Running with FT_Pending. Setting State to DT_Running gives (0x47
            /// &amp; 0xF0) | 0x08 = 0x48.
            /// </summary>
            public ConvMachineState State
            {
                get => (ConvMachineState)(this.StateMachine & 0x0F);
                set => this.StateMachine = (byte)((this.StateMachine & 0xF0) | (((byte)value) & 0x0F));
            }

            /// <summary>
            /// The setter keeps the state nibble and drops any flag bits below 0x10. Example: 0x48
            /// with Flags = FT_Manual | DT_Pending becomes 0x90 | 0x08 = 0x98.
            /// </summary>
            public ConvMachineFlags Flags
            {
                get => (ConvMachineFlags)(this.StateMachine & 0xF0);
                set => this.StateMachine = (byte)((((byte)value) & 0xF0) | (this.StateMachine & 0x0F));
            }
        }

        /// <summary>
        /// Eight bytes: a 24-bit long address stored most-significant byte first in bytes 0-2,
        /// MinValue at 3, and two ushort color-temperature limits at offsets 4 and 6. The ushorts
        /// use host byte order, unlike the address bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 8)]
        public struct EcgStaticProp
        {
            // Byte #0-2
            public byte LongAdr2;                // Bit[7,6]-PowerType ; Bit[0-3]-LongAdrByte2
            public byte LongAdr1;
            public byte LongAdr0;
            public byte MinValue;                // Converter minimum

            public ushort MinColorTemp;          // Converter mininum of color temperature

            public ushort MaxColorTemp;          // Converter maximum of color temperature

            /// <summary>
            /// The getter does not mask LongAdr2, so any extra bits kept there, which the field
            /// comment places in bits 6-7, appear in bits 22-23 of the result. The setter keeps
            /// bits 0-23 and overwrites all of LongAdr2. Example: 0x012345 stores 0x01, 0x23 and
            /// 0x45 in LongAdr2, LongAdr1 and LongAdr0.
            /// </summary>
            public int LongAdr
            {
                get => (LongAdr2 << 16) + (LongAdr1 << 8) + LongAdr0;
                set
                {
                    LongAdr2 = (byte)((value >> 16) & 0xFF);
                    LongAdr1 = (byte)((value >> 8) & 0xFF);
                    LongAdr0 = (byte)(value & 0xFF);
                }
            }
        }

        /* Data for DALI Controller
         * Byte {0-3}
         */
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 4)]
        public struct EcgStatusProp
        {
            // Byte #0
            public EcgModeFlags Mode;                       // Controller status

            // Byte #1
            public EcgAlarmFlags Alarm;                     // Controller alarm

            // Byte #2-3
            public byte DaliVal;                            // Dali - frontend for converter and pwm controller
            public byte KnxVal;
            public DimmType DimmCurve;
        }

        /// <summary>
        /// Six bytes: a 24-bit host address stored most-significant byte first, an instance count,
        /// then a 16-bit start index stored least-significant byte first. The two multi-byte values
        /// therefore use opposite byte orders.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 6)]
        public struct DevInputProp
        {
            public byte LongAdr2;           // Byte #0-2 : DAI-Address of host device
            public byte LongAdr1;
            public byte LongAdr0;
            public byte InstanceCount;     // Byte #3   : Count of instances
            public byte StartLo;            // Byte #4-5 : Start index
            public byte StartHi;

            /// <summary>
            /// Returns uint, unlike EcgStaticProp.LongAdr. The setter keeps bits 0-23. Example:
            /// 0x0A0B0C stores 0x0A in LongAdr2 and 0x0C in LongAdr0.
            /// </summary>
            public uint LongAdr
            {
                get => ((uint)LongAdr2 << 16) + ((uint)LongAdr1 << 8) + LongAdr0;
                set
                {
                    LongAdr2 = (byte)((value >> 16) & 0xFF);
                    LongAdr1 = (byte)((value >> 8) & 0xFF);
                    LongAdr0 = (byte)(value & 0xFF);
                }
            }

            /// <summary>
            /// Range 0 to 65535. The setter truncates larger values: 70000 (0x11170) stores StartHi
            /// 0x11 and StartLo 0x70, reading back as 0x1170 = 4464. Negative values wrap the same
            /// way, with -1 giving 0xFFFF.
            /// </summary>
            public int StartIdx
            {
                get => (StartHi << 8) + StartLo;
                set
                {
                    StartHi = (byte)(value >> 8);
                    StartLo = (byte)(value & 0xFF);
                }
            }
        }

        /// <summary>
        /// Eight single-byte fields. EtsInstRef carries two 4-bit counts, read through EtsInstCount
        /// and EtsBtnCount.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 8)]
        public struct DevInstanceProp
        {
            public byte ShortAdr;           // Byte #0 : Shortadress of device
            public byte InstType;           // Byte #1 : 
            public byte InstNumber;         // Byte #2 :
            public byte Resolution;         // Byte #3 : Data resolution
            public byte EtsIndex;           // Byte #4 : Index of ETS-Section
            public byte EtsDetail;          // Byte #5 : DeciveType [1-4]/[4-7]
            public byte EtsInstRef;         // Byte #6 : [0-3]=EtsInstCount, [4-7]=EtsBtnCount
            public byte Reserved;           // Byte #7 : not used

            /// <summary>
            /// Both counts range 0 to 15, and each setter keeps the other nibble. Example:
            /// EtsInstRef 0x32 reads EtsInstCount 2 and EtsBtnCount 3. Setting EtsInstCount to 18
            /// stores 18 &amp; 0x0F = 2.
            /// </summary>
            public byte EtsInstCount
            {
                get => (byte)(this.EtsInstRef & 0x0F);
                set => this.EtsInstRef = (byte)((this.EtsInstRef & 0xF0) | (value & 0x0F));
            }

            /// <summary>
            /// The value is shifted before it is masked, so setting 17 gives (17 &lt;&lt; 4) &amp;
            /// 0xF0 = 0x10 and 1 is stored.
            /// </summary>
            public byte EtsBtnCount
            {
                get => (byte)((this.EtsInstRef >> 4) & 0x0F);
                set => this.EtsInstRef = (byte)((this.EtsInstRef & 0x0F) | ((value << 4) & 0xF0));
            }
        }

        // Combined property of MD and DAI
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 10)]
        public struct MotionInProp
        {
            public byte Byte1;                              // [Err=7-4]|[types=3-0]
            public MotionDiag.MotionVal MotionValue;
            public UInt16 LightValue;
            public MotionDiag.MotionDisableFlags Status;    // possible status of motion device
            public Byte MovementFlags;                      // arranged as Array(bit) of KnxValues exceeding thresholds
            public Byte BrightnessFlags;                    // arranged as Array(bit) of KnxValues exceeding thresholds
            public UInt16 ArtificialLight;
            public byte ConstantValue;

            /// <summary>
            /// Type uses the lower nibble of Byte1 and Error the upper one. Each setter keeps the
            /// other half.
            /// </summary>
            public MdInput.MdType Type
            {
                get => (MdInput.MdType)(this.Byte1 & 0x0F);
                set => this.Byte1 = (byte)((this.Byte1 & 0xF0) | ((byte)value & 0x0F));
            }

            /// <summary>
            /// Error is stored unshifted, so only MdError bits in 0x10 to 0xF0 survive. A value of
            /// 0x03 is masked to 0 by both the getter and the setter.
            /// </summary>
            public MotionDiag.MdError Error
            {
                get => (MotionDiag.MdError)(this.Byte1 & 0xF0);
                set => this.Byte1 = (byte)((this.Byte1 & 0x0F) | ((byte)value & 0xF0));
            }
        }

        #region Cmd

        #region Base
        /// <summary>
        /// Has no Pack setting. All three fields are byte-sized, so no padding arises and Size 3
        /// matches them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 3)]
        public struct CommandProp
        {
            public DeviceCommand Cmd;
            public byte Param1;
            public byte Param2;
        }

        /// <summary>
        /// Pack = 1 keeps LuxValue at offset 3. Default alignment would move it to 4 and push
        /// Target, EtsIndex and Reserved away from the bytes the field comments name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 8)]
        public struct CalibrationCmd
        {
            public DeviceExtCommand CmdFunc;    // Command function
            public byte Value;                  // Byte #1 Parameter
            public byte Zero;                   // Byte #2 Parameter
            public UInt16 LuxValue;             // Byte #3-4
            public byte Target;                 // Byte #5
            public byte EtsIndex;               // Byte #6
            public byte Reserved;               // Byte #7
        }
        #endregion

        #region Extended
        /// <summary>
        /// Eight bytes: the command code, the four-byte ColorProp at offsets 1-4, then Target,
        /// Index and MembersHi at 5-7. It is one of the ExtendedCmd views and shares its first
        /// byte, CmdFunc, with the others.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 8)]
        public struct CommandExtProp
        {
            // Byte #0
            public DeviceExtCommand CmdFunc;    // Command function

            // Byte #1-4
            public ColorProp ColorVal;          // Byte #1-4 Color values

            // Byte #5
            public byte Target;                 // GroupIndex, All Ecg

            // Byte #6
            public byte Index;                  // ECG Hostnumber

            // Byte #7
            public byte MembersHi;              // ECG members HighNumberByte = 0
        }

        /* Einheit der Farbwerte
         * RGBW/RGB   0..100[1/100tel]
         * XY         0..1(6536)
         * ColorTemp  2000-100K
         */
        [StructLayout(LayoutKind.Sequential, Size = 4)]
        public struct ColorRGBW
        {
            public byte R;                  // Byte #1
            public byte G;                  // Byte #2
            public byte B;                  // Byte #3
            public byte W;                  // Byte #4
        }

        [StructLayout(LayoutKind.Sequential, Size = 4)]
        public struct ColorXY
        {
            public UInt16 X;                 // Byte #1-2
            public UInt16 Y;                 // Byte #3-4
        }

        // Color Hue Hue: 0-360Grad[Byte=360/255 >> 1-2] s:0..100%, V:0..100%, WW 0-100% [Byte=100/255 >> 3-4]
        [StructLayout(LayoutKind.Sequential, Size = 4)]
        public struct ColorHSVW
        {
            public byte H;
            public byte S;
            public byte V;
            public byte W;

            /// <summary>
            /// Converts between degrees and the byte H by scaling 0-360 to 0-255, truncating both
            /// ways, so a round trip can lose a couple of degrees. Example: setting 100 stores (100
            /// / 360) * 255 = 70.8, truncated to 70. Reading gives (70 / 255) * 360 = 98.8,
            /// truncated to 98.
            /// </summary>
            public UInt16 Hue
            {
                get => (UInt16)((this.H / 255f) * 360);
                set
                {
                    // Values above 360 are clamped rather than wrapped, so 400 stores the same H
                    // of 255 as 360. UInt16 cannot be negative, so no lower bound is needed.
                    if (value > 360) {
                        value = 360;
                    }
                    this.H = (byte)((value / 360f) * 255);
                }
            }
        }

        /// <summary>
        /// All views start at byte 0 and share the same four bytes, so writing one view overwrites
        /// the others, and nothing in the struct records which view is current. EffectAction at
        /// offset 1 overlaps RGBW.G, HSVW.S and the high bytes of Temperature and XY.X. On a
        /// little-endian host, Temperature 0x1234 reads as Scale 0x34 and EffectAction 0x12.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 4)]
        public struct ColorProp
        {
            [FieldOffset(0)]
            public ColorRGBW RGBW;                  // RGBW, RGB
            [FieldOffset(0)]
            public ColorXY XY;                      // XY
            [FieldOffset(0)]
            public ColorHSVW HSVW;                  // HSV, HSVW
            [FieldOffset(0)]
            public UInt16 Temperature;              // ColorTemp
            [FieldOffset(0)]
            public byte Scale;                      // Ue=Scale+MinValue
            [FieldOffset(1)]
            public byte EffectAction;               // Change statemachine
        }

        #endregion

        #region Memory Rd/Wr
        /// <summary>
        /// Laid out like the other ExtendedCmd views: command code first, then Target at offset 5
        /// and Index at 6, where CommandExtProp and CalibrationCmd also keep their Target and index
        /// bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 8)]
        public struct MemoryBankCmd
        {
            public DeviceExtCommand CmdFunc;    // Command function
            public byte BankNo;                 // Byte #1 Parameter
            public byte Addr;                   // Byte #2 Parameter
            public byte Result;                 // Byte #3
            public byte Value;                  // Byte #4
            public byte Target;                 // Byte #5
            public byte Index;                  // Byte #6
            public byte Reserved;               // Byte #7
        }
        #endregion
        #endregion

        /// <summary>
        /// Explicit layout overlays the three eight-byte command views. CmdFunc is the first byte
        /// of each, so it can be read before choosing a view. Because the views overlap fully, a
        /// byte written through one view reads back at the same offset through the others.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 8)]
        public struct ExtendedCmd
        {
            [FieldOffset(0)]
            public DeviceExtCommand CmdFunc;        // Simple access
            [FieldOffset(0)]
            public CommandExtProp ColorCmd;         // With KnxValue
            [FieldOffset(0)]
            public MemoryBankCmd MemCmd;            // With Memory write/read
            [FieldOffset(0)]
            public CalibrationCmd CalCmd;           // With multi value
        }

        // 4 Byte
        [StructLayout(LayoutKind.Sequential, Size = 4)]
        public struct EcgProp
        {
            public byte EcgType;            // [0]-LampType
            public byte SubType;            // [1]-ExtraCharacteristics
            public byte GroupIndex;         // [2]-GroupAssigment
            public byte EtsEcgIndex;        // [3]-Index in ETS
        }

        [StructLayout(LayoutKind.Sequential, Size = 2)]
        public struct CommissionSync
        {
            public byte EtsEcgIndex;        // [0]-Index in ETS
            public byte GroupIdx;           // [1]-if GroupIndex = 0 -> unused
        }

        /// <summary>
        /// Pack = 1 puts ColorVal at bytes 3-6 and Flags at 7, eight bytes in all. ColorProp
        /// contains 16-bit views, and without Pack = 1 it would be aligned to offset 4.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 8)]
        public struct SceneItemValue
        {
            public byte Index;              // [0]-SceneIndex
            public byte ItemIndex;          // [1]-Item of Scene [1..16]
            public byte InitialVal;         // [2]-Start value for fading
            public ColorProp ColorVal;      // [3]-Value
            public byte Flags;              // [7]-SceneFlags
        }

        /// <summary>
        /// Same first eight bytes as SceneItemValue, followed by Delay and FadeTime at offsets 8
        /// and 9.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 10)]
        public struct EffectStepProp
        {
            public byte Index;              // [0]-EffectIndex
            public byte ItemIndex;          // [1]-Step of effect
            public byte InitialVal;         // [2]-Start value for fading
            public ColorProp ColorVal;      // [3]-Value
            public byte Flags;              // [7]-StepFlags
            public byte Delay;              // [8]-Delay of step
            public byte FadeTime;           // [9]-Transition time
        }

        [StructLayout(LayoutKind.Sequential, Size = 10)]
        public struct TemplateMembers
        {
            public byte[] Members;
        }

        // 10 Byte
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 10)]
        public struct TemplateProp
        {
            /// <summary>
            /// Ten bytes: ID, FuncNumber, the four-byte ColorProp at 2-5, FadeTime at 6 and
            /// WeekDays at 7. HM and MM at 8 and 9 together pack an hour, a six-bit minute, a
            /// two-bit mode and two flags.
            /// </summary>
            public byte ID;                 // [0]-TemplateID of Ecg
            public byte FuncNumber;         // [1]-FunctionNumber
            public ColorProp Value;         // [2]-Fixed ColorValue(RGBHSV) or Brightness(TC,XY,Other)
            public byte FadeTime;           // [6]-Transition time on value, if 0xff use ColorValue
            public byte WeekDays;           // [7] UInt16
            public byte HM;

            /// <summary>
            /// Bits 0-4 of HM, range 0 to 31. The setter keeps bits 5-7, which belong to Minute.
            /// Example: setting 35 stores 35 &amp; 0x1F = 3.
            /// </summary>
            public byte Hour
            {
                get => (byte)(this.HM & 0X1F);
                set => this.HM = (byte)((this.HM & 0XE0) | (value & 0x1F));
            }

            public byte MM;

            /// <summary>
            /// The minute is split: its bits 0-2 live in MM bits 0-2 and its bits 3-5 in HM bits
            /// 5-7, for a range of 0 to 63. Example: 45 (0b101101) stores (45 &lt;&lt; 2) &amp;
            /// 0xE0 = 0xA0 in HM and 45 &amp; 7 = 5 in MM. Reading gives 5 | (0xA0 &gt;&gt; 2) =
            /// 45. With Hour 13, HM becomes 0xAD.
            /// </summary>
            public byte Minute
            {
                get => (byte)((this.MM & 0x07) | ((this.HM & 0XE0) >> 2));
                set
                {
                    this.HM = (byte)((this.HM & 0X1F) | ((value << 2) & 0XE0));
                    // Only MM bits 0..2 are replaced; Mode, Overwritable and MidnightReset keep
                    // their bits.
                    this.MM = (byte)((this.MM & 0xF8) | (value & 0x07));
                }
            }

            /// <summary>
            /// Bits 6-7 of MM, range 0 to 3; setting 5 stores 5 &amp; 3 = 1. Bit 3 of MM is used by
            /// none of these accessors.
            /// </summary>
            public byte Mode
            {
                get => (byte)((this.MM >> 6) & 0x03);
                set => this.MM = (byte)((this.MM & 0x3F) | ((value & 0x03) << 6));
            }

            /// <summary>
            /// Bit 5 of MM, set when true. 0xFF - 0x20 is the clear mask 0xDF.
            /// </summary>
            public bool Overwritable
            {
                get => (this.MM & 0X20) != 0;
                set
                {
                    if (value) {
                        this.MM = (byte)(this.MM | 0X20);
                    } else {
                        this.MM = (byte)(this.MM & (0XFF - 0X20));
                    }
                }
            }

            /// <summary>
            /// Inverted bit: MidnightReset is true while bit 4 of MM is clear, so a zeroed MM reads
            /// as true. Setting false sets the bit.
            /// </summary>
            public bool MidnightReset
            {
                get => (this.MM & 0X10) == 0;
                set
                {
                    if (!value) {
                        this.MM = (byte)(this.MM | 0X10);
                    } else {
                        this.MM = (byte)(this.MM & (0XFF - 0X10));
                    }
                }
            }
        }

        [StructLayout(LayoutKind.Sequential, Size = 1)]
        public struct EffectModeProp
        {
            public byte Mode;               // [0]-DefaultMode
        }

        [StructLayout(LayoutKind.Sequential, Size = 1)]
        public struct SceneAssign
        {
            public byte FadeTime;           // [0]-Transition time FA=Memory Command
        }

        // 10 Byte
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 10)]
        public struct GroupStatus
        {
            /// <summary>
            /// Ten bytes: four mode and value bytes, the two ushort limits at offsets 4 and 6, then
            /// the two CLC bytes at 8 and 9.
            /// </summary>
            public byte Mode;               // [0]-DefaultMode
            public byte DimmCurve;          // [1]-Current DimmCurve of group
            public byte DaliVal;            // [2]-Current DaliValue
            public byte KnxVal;             // [3]-Current KnxValue
            public ushort MinColorTemp;       // [4-5]-Smallest mired for the currentDimmCurve
            public ushort MaxColorTemp;       // [6-7]-Biggest mired for the currentDimmCurve
            public byte CLCFlags;           // [8]-DayLightEnabled/SyncErrors
            public byte CLCReserve;
        }

        /// <summary>
        /// Two calibration points of value, measured brightness and required brightness. Pack = 1
        /// keeps the ushorts at offsets 1, 3, 6 and 8, which default alignment would pad.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 10)]
        public struct ConstLightProp
        {
            public byte ValMin;         // Min physical value
            /// <summary>
            /// Per the unit, a measured 123.45 lx is stored as 12345, while the Brightness fields
            /// hold whole lux.
            /// </summary>
            public ushort MeasuredMin;  // At ValMin measured brightness in [lx*100]
            public ushort BrightnessMin;// At ValMin required brightness [lx]
            public byte ValMax;         // Max physical value
            public ushort MeasuredMax;  // At ValMax measured brightness in [lx*100]
            public ushort BrightnessMax;// At ValMax required brightness [lx]
        }

        #endregion
        #endregion
    }

    /// <summary>
    /// EventArgs des ETS Plugins
    /// </summary>
    public class ValueChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The old and new values default to null. ETSParameters passes only the parameter, so args
        /// raised from there carry null for both.
        /// </summary>
        public ValueChangedEventArgs(ParameterInstanceRef theParameter, object theOldValue = null, object theNewValue = null)
        {
            this.Parameter = theParameter;
            this.OldValue = theOldValue;
            this.NewValue = theNewValue;
        }

        /// <summary>
        /// The private setters leave the constructor as the only writer. Subclasses may still
        /// override the getters, since the properties are virtual.
        /// </summary>
        public virtual object NewValue { get; private set; }
        public virtual object OldValue { get; private set; }
        public virtual ParameterInstanceRef Parameter { get; private set; }
    }
}
