/*
 * Models one input device on a controller bus: its long address (shown as six hex digits), its
 * GTIN, and a contiguous run of instance records held by the parent device, given by a start index
 * and a count. The start index and count both use 255 as the unassigned marker. HasInstances is
 * the gate that the indexer, the Instances enumerator, the byte export and the XML writer check
 * before touching the parent's records. Values arrive from a device property record through
 * AssignProperty, or from XML through InitWithXml, which resets through Init first. They leave as
 * a property record, as raw instance bytes or as XML.
 */
using Knx.Ets.Sdk.Project;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Dalie64.DcaApp
{
    public class DevInput : ControllerItem
    {
        #region instance vars
        /// <summary>
        /// Starts at 0xFFFFFF, the value both the constructor and Init use when there is no
        /// address.
        /// </summary>
        private uint mLongAddress;
        /// <summary>
        /// Both this field and mStartIndex use 255 for unassigned; HasInstances defines which
        /// ranges count as assigned.
        /// </summary>
        private int mNumberOfInstances;
        private int mStartIndex;
        private UInt64 mGTIN;

        #endregion


#pragma warning restore IDE0051
        public static readonly ushort MAX_INPUT_COUNT = 64;

#pragma warning restore IDE0051
        /// <summary>
        /// 255 marks both an unset start index and an unset instance count. It equals
        /// DevInputInstance.MAX_INSTANCE_VAL, so the constructor and Init leave the same start
        /// index.
        /// </summary>
        public static readonly byte INPUT_UNASSIGNED = 255;

        #region constructors
        private DevInput() : base(null, 0) { }

        public DevInput(DeviceWrapper theParent, int index) : base(theParent, index)
        {
            mNumberOfInstances = INPUT_UNASSIGNED;
            mStartIndex = INPUT_UNASSIGNED;
            mLongAddress = 0xFF_FFFF;
            mGTIN = 0;
        }
        public DevInput(DeviceWrapper theParent, int theIndex, string theName) : this(theParent, theIndex) { this.Name = theName; }

        #endregion


        #region public properties
        /**  Indicates whether instances are already assigned or not.     */
        public bool HasInstances
        {
            // True only for a start index in 0..254 and a count in 1..254. For example, start 10
            // with count 3 covers parent records 10, 11 and 12. The 255 markers set by the
            // constructor or Init make it false.
            get => (this.StartIndex >= 0) && (this.StartIndex < DevInputInstance.MAX_INSTANCE_VAL) && (this.NumberOfInstances > 0) && (this.NumberOfInstances < INPUT_UNASSIGNED);
        }

        /**  Index of the instance record in the parent device.     */
        public int StartIndex
        {
            get { return this.mStartIndex; }
            set
            {
                // Values outside 0..255 are ignored, so a negative input keeps the old index. 255
                // is accepted and switches HasInstances off. A Commissioning change is raised as
                // well.
                if ((value != this.mStartIndex) && (value >= 0) && (value <= INPUT_UNASSIGNED))
                {
                    this.mStartIndex = value;
                    NotifyPropertyChanged("StartIndex");
                    NotifyPropertyChanged("Commissioning");
                }
            }
        }
        /**  Array index method to access instances of the controller input     */
        [System.Runtime.CompilerServices.IndexerName("Items")]
        public DevInputInstance this[int theIndex]
        {
            get
            {
                DevInputInstance result = null;
                if (this.HasInstances)
                {
                    // The offset is relative to StartIndex: with start 10, this[2] asks the parent
                    // for record 12. theIndex is not checked against NumberOfInstances here.
                    result = this.Parent.DevInstance(this.mStartIndex + theIndex);
                }
                return result;
            }
        }
        /**  Enumerator to acces the existing instances     */
        public IEnumerable<DevInputInstance> Instances
        {
            get
            {
                // Yields NumberOfInstances entries through the indexer, so entry i is the parent's
                // record at StartIndex + i.
                if (this.HasInstances) { for (int i = 0; i < this.mNumberOfInstances; i++) { yield return this[i]; } }
                else yield break;
            }
        }
        public string ImagePath => string.Format("../Images/png/generic-input.png");

        #endregion


        #region internal properties
        /**  Gets or sets the number of instances.     */
        public int NumberOfInstances
        {
            get { return this.mNumberOfInstances; }
            internal set
            {
                if (value != this.mNumberOfInstances)
                {
                    // Anything outside 1..254, including 0 and negatives, collapses to 255, so a
                    // count of 0 reads as unassigned rather than empty.
                    this.mNumberOfInstances = ((value > 0) && (value < INPUT_UNASSIGNED)) ? value : INPUT_UNASSIGNED;
                    this.NotifyPropertyChanged("NumberOfInstances");
                }
            }
        }
        /**  Gets or sets the long address of the input.     */
        public uint LongAddress
        {
            get => this.mLongAddress;
            internal set
            {
                if (value != this.mLongAddress)
                {
                    this.mLongAddress = value;
                    this.NotifyPropertyChanged("LongAddrText");
                    NotifyPropertyChanged("LongAddress");
                }
            }
        }
        /// <summary>
        /// Six uppercase hex digits, e.g. 0x12AB becomes "0012AB"; InitWithXml parses this text
        /// back as hex.
        /// </summary>
        public string LongAddrText => string.Format("{0:X6}", this.LongAddress);

        public UInt64 GTIN
        {
            get => mGTIN;
            set
            {
                if (mGTIN != value)
                {
                    mGTIN = value;
                    NotifyPropertyChanged("GTIN");
                }
            }
        }
        #endregion

        #region public methods
        /**  Overloaded method to set an ETS instance parameter with the value of the controller instance.     */
        public ParameterInstanceRef AddParameter(string theName, ParameterInstanceRef theParameter)
        {
            ParameterInstanceRef parameter_Result = null;
            if (theParameter != null)
            {
                // The result of Add is returned to the caller whether or not Description is
                // updated.
                parameter_Result = this.ETSParameter.Add(theName, theParameter);
                if (theParameter.IsActive && !string.IsNullOrEmpty(theName))
                {
                    // Description is copied only when Add hands back null or the very object
                    // passed in, the parameter is active, and the name is the description
                    // parameter. A value that is not a string yields a null Description through
                    // the as cast.
                    if ((parameter_Result == null) || ReferenceEquals(parameter_Result, theParameter))
                    {
                        if (theName.Equals(ETSParameters.NORM_PARAM_DESCRIPTION) && (theParameter.Value != null))
                        {
                            this.Description = theParameter.Value as string;
                        }
                    }
                }
            }
            return parameter_Result;
        }

        #endregion

        #region internal methods

        /// <summary>
        /// Writes the fields directly, which skips the setter range checks and change tests, so
        /// every dependent property is raised explicitly afterwards. GTIN is left untouched.
        /// Returns this so calls can be chained.
        /// </summary>
        internal DevInput Init()
        {
            this.mLongAddress = 0xFF_FFFF;
            this.mStartIndex = DevInputInstance.MAX_INSTANCE_VAL;
            this.mNumberOfInstances = INPUT_UNASSIGNED;

            NotifyPropertyChanged("LongAddress");
            NotifyPropertyChanged("LongAddrText");
            NotifyPropertyChanged("Index");
            NotifyPropertyChanged("StartIndex");
            NotifyPropertyChanged("NumberOfInstances");
            NotifyPropertyChanged("HasInstances");
            NotifyPropertyChanged("Instances");
            return this;
        }

        internal void AssignProperty(ETSParameters.DevInputProp theProperty)
        {
            this.NumberOfInstances = theProperty.InstanceCount;
            this.LongAddress = theProperty.LongAdr;
            // Start indexes outside 0..254 become 255, e.g. StartIdx 300 switches HasInstances
            // off. The count is normalized by its own setter.
            this.StartIndex = ((theProperty.StartIdx >= 0) && (theProperty.StartIdx < DevInputInstance.MAX_INSTANCE_VAL)) ? theProperty.StartIdx : DevInputInstance.MAX_INSTANCE_VAL;
            // These are raised after the individual setters because the instance list and
            // HasInstances depend on all three values together.
            this.NotifyPropertyChanged("Instances[]");
            this.NotifyPropertyChanged("HasInstances");
        }
        internal byte[] InstancePropertiesToByteArray()
        {
            if (HasInstances)
            {
                // Capacity assumes one fixed-size instance-table record per instance. Records the
                // parent cannot resolve are skipped, so the array can be shorter than that.
                // Returns null when no instances are assigned.
                List<byte> t_Result = new List<byte>(this.NumberOfInstances * DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeInstanceTable));
                for (int i = 0; i < this.NumberOfInstances; i++)
                {
                    DevInputInstance t_Instance = this.Parent.DevInstance(this.mStartIndex + i);
                    if (t_Instance != null)
                    {
                        byte[] t_Bytes = t_Instance.ToPropertyBytes();
                        t_Result.AddRange(t_Bytes);
                    }
                }
                return t_Result.ToArray();
            }
            return null;
        }

        public virtual ETSParameters.DevInputProp ToProperty()
        {
            // The count always lies in 1..255 because of the setter and the 255 marker, so the
            // byte cast does not truncate.
            ETSParameters.DevInputProp t_Property = new ETSParameters.DevInputProp
            {
                LongAdr = this.mLongAddress,
                InstanceCount = (byte)this.NumberOfInstances,
                StartIdx = this.mStartIndex
            };
            return t_Property;
        }
        public virtual byte[] ToPropertyBytes() => Utils.ToByteArray(ToProperty());

        public override XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            // The address is written as six hex digits and the other values as decimal text;
            // InitWithXml reads them back under the same attribute names.
            XmlElement t_XmlElement = base.ToXml(theDevice, doc);
            XmlAttribute t_Attribute = doc.CreateAttribute("long-address");
            t_Attribute.Value = this.LongAddrText;
            t_XmlElement.Attributes.Append(t_Attribute);

            t_Attribute = doc.CreateAttribute("start-index");
            t_Attribute.Value = this.mStartIndex.ToString();
            t_XmlElement.Attributes.Append(t_Attribute);

            t_Attribute = doc.CreateAttribute("noi");
            t_Attribute.Value = this.mNumberOfInstances.ToString();
            t_XmlElement.Attributes.Append(t_Attribute);

            t_Attribute = doc.CreateAttribute("gtin");
            t_Attribute.Value = this.mGTIN.ToString();
            t_XmlElement.Attributes.Append(t_Attribute);

            // The Instances element is always appended, empty when HasInstances is false. Each
            // child carries its own index, which InitWithXml uses to find the record again.
            // Records are looked up on theDevice here, not on Parent.
            XmlElement t_Instances = doc.CreateElement("Instances");
            if (this.HasInstances)
            {
                for (int i = 0; i < this.NumberOfInstances; i++)
                {
                    DevInputInstance t_Instance = theDevice.DevInstance(this.mStartIndex + i);
                    if (t_Instance != null)
                    {
                        t_Instances.AppendChild(t_Instance.ToXml(theDevice, doc));
                    }
                }
            }
            t_XmlElement.AppendChild(t_Instances);

            return t_XmlElement;

        }
        public override void InitWithXml(DeviceWrapper theDevice, XmlElement theElement)
        {
            // Init runs first so that attributes missing from the element leave the unassigned
            // defaults rather than earlier values.
            Init();
            base.InitWithXml(theDevice, theElement);
            int num;
            XmlAttribute attribute = theElement.Attributes["long-address"];
            // Parsed as hex to match LongAddrText; for example "0012AB" becomes 0x12AB.
            if (attribute != null && !string.IsNullOrEmpty(attribute.Value) && int.TryParse(attribute.Value,
                                                                        System.Globalization.NumberStyles.HexNumber,
                                                                        System.Globalization.CultureInfo.InvariantCulture,
                                                                        out num))
            {
                this.LongAddress = (uint)num;
            }
            attribute = theElement.Attributes["start-index"];
            if (attribute != null && !string.IsNullOrEmpty(attribute.Value) && int.TryParse(attribute.Value, out num))
            {
                // Goes through the setter, so a value outside 0..255 is dropped and the 255 set by
                // Init remains.
                this.StartIndex = num;
            }
            attribute = theElement.Attributes["noi"];
            if (attribute != null && !string.IsNullOrEmpty(attribute.Value) && int.TryParse(attribute.Value, out num))
            {
                this.NumberOfInstances = num;
            }

            attribute = theElement.Attributes["gtin"];
            if (attribute != null && !string.IsNullOrEmpty(attribute.Value) && UInt64.TryParse(attribute.Value, out mGTIN))
            {
                NotifyPropertyChanged("GTIN");
            }

            foreach (XmlElement t_InstancesBlock in theElement.ChildNodes)
            {
                if (t_InstancesBlock.Name.Equals("Instances", StringComparison.InvariantCultureIgnoreCase) && t_InstancesBlock.HasChildNodes)
                {
                    num = 0;
                    foreach (XmlElement t_InstanceNode in t_InstancesBlock.SelectNodes("DevInputInstance"))
                    {
                        attribute = t_InstanceNode.Attributes["index"];
                        if (attribute != null && !string.IsNullOrEmpty(attribute.Value) && int.TryParse(attribute.Value, out num))
                        {
                            // Each record is found by the index stored in its own element, not by
                            // StartIndex plus its position. It is then tagged with this input's
                            // Index as its short address, cast to a byte.
                            DevInputInstance t_DevInstance = theDevice.DevInstance(num);
                            if (t_DevInstance != null)
                            {
                                t_DevInstance.InitWithXml(theDevice, t_InstanceNode);
                                t_DevInstance.ShortAddress = (byte)this.Index;
                            }
                        }
                    }
                }
            }
            // Raised at the end because the instance records were changed on the device, not
            // through this object's setters.
            NotifyPropertyChanged("HasInstances");
            NotifyPropertyChanged("Instances");
        }
        #endregion

    }
}
