/*
 * Holds one instance record of an input device: its short address, type, instance number and
 * resolution, its live error and status values, and its links to ETS input items. Two links are
 * kept. OriginTarget is the ETS item the record was set up with, and LinkedItem is the item
 * currently bound. The LinkedItem setter keeps the ETS side in step by assigning the new item to
 * this Index and releasing the old one. Device data arrives through the constructors,
 * UpdateInstance and UpdateInstanceStates. Persistence goes out through ToProperty and ToXml and
 * comes back through InitWithXml, which resets through Init first.
 */
using Dalie64.DcaApp.Converters;
using System;
using System.ComponentModel;
using System.Xml;

namespace Dalie64.DcaApp
{
    public class DevInputInstance : ViewModelBase, IPersistent
    {
        #region instance vars

        private byte mShortAddress;
        private InstanceEnumType mInstanceType;
        private byte mInstanceNumber;
        private byte mResolution;
        private byte mError;
        private int mStatus;

        /// <summary>
        /// The current binding; replacing it through the LinkedItem setter updates the assignment
        /// on the ETS items.
        /// </summary>
        private IEtsInput mLinkedItem;
        /// <summary>
        /// Kept apart from the link and written to XML as the packed "target" value. The
        /// constructor, UpdateInstance and InitWithXml set it directly, without the assignment
        /// handling of LinkedItem.
        /// </summary>
        private IEtsInput mOriginTarget;
        #endregion

#pragma warning restore IDE0051
        public static readonly ushort MAX_INSTANCE_COUNT = 256;

        /// <summary>
        /// 255, the highest record index; DevInput uses it as its unassigned start index.
        /// </summary>
        public static readonly ushort MAX_INSTANCE_VAL = (ushort)(MAX_INSTANCE_COUNT - 1);

        public static readonly byte INST_UNASSIGNED = 254;

        /// <summary>
        /// InitWithXml stops reading when the instance number reaches this value.
        /// </summary>
        public static readonly byte INST_LAST = 255;
        /**  Enumeration to translate types of instances into text.     */
        [TypeConverter(typeof(EnumDescriptionTypeConverter))]
        public enum InstanceEnumType : byte
        {
            /// <summary>
            /// Value 5 has no member, so a raw 5 cast in by UpdateInstance has no name and falls
            /// through to the default image in ImagePath.
            /// </summary>
            [Description("Generic")]
            GenericSensor = 0,
            [Description("PushButton")]
            PushButton = 1,
            [Description("ValueIn")]
            ValueInSensor = 2,
            [Description("Motion")]
            MotionSensor = 3,
            [Description("Brightness")]
            BrightnessSensor = 4,
            [Description("Event")]
            EventingSensor = 6,
            [Description("Unknown")]
            Undefined = 255
        }

        #region constructor

        /**  Constructor for a default instance setting     */
        internal DevInputInstance() : this(0, DevInput.INPUT_UNASSIGNED, 0, 0, 0, null) { }
        /**  Constructor for a default instance setting     */
        internal DevInputInstance(int theIndex) : this(theIndex, DevInput.INPUT_UNASSIGNED, 0, 0, 0, null) { }
        /**  Constructor for a given instance to copy his vars     */
        internal DevInputInstance(int theIndex, byte theAddress, byte theType, byte theNumber, byte theResolution, IEtsInput theEtsInstance)
        {
            // These setters run on zeroed fields, so zero values raise nothing. The type is set
            // while nothing is linked yet, so the setter's compatibility check does not apply to
            // theEtsInstance.
            Index = theIndex;
            ShortAddress = theAddress;
            InstanceNumber = theNumber;
            // Only types 0..4 and Event (6) are kept. The undefined 5 and anything above 6 become
            // Undefined here, unlike UpdateInstance, which casts without a check.
            InstanceType = (theType <= (byte)InstanceEnumType.BrightnessSensor || theType == (byte)InstanceEnumType.EventingSensor) ? ((InstanceEnumType)theType) : InstanceEnumType.Undefined;
            Resolution = theResolution;
            Error = 0;
            Status = 0;

            // Origin and link start as the same item. The LinkedItem setter then assigns that item
            // to this Index when its RefIndex differs.
            this.mOriginTarget = theEtsInstance;
            this.LinkedItem = theEtsInstance;
        }

        /**  Constructor reading an XML node and set the related members.     */
        internal DevInputInstance(DeviceWrapper theDevice, XmlElement theNode) : this() => InitWithXml(theDevice, theNode);

        #endregion

        #region public properties
        /**  Gets the descriptive text of this instance     */
        public string Description
        {
            get
            {
                // For example, instance number 3 gives "3: " followed by the type text, plus " -->
                // " and the linked item's display name when a link exists.
                if (this.mLinkedItem == null)
                {
                    return string.Format("{0}: {1}", this.InstanceNumber, Utils.GetEnumDescription(this.InstanceType));
                }
                else
                {
                    return string.Format("{0}: {1} --> {2}", this.InstanceNumber, Utils.GetEnumDescription(this.InstanceType), this.mLinkedItem.DisplayName);
                }
            }
        }
        /**  Returns the instance index     */
        public int Index { get; set; }
        /**  Returns the image associated to the used instance type     */
        public string ImagePath
        {
            get
            {
                // Generic and Event share one image. Motion maps to md-0 and Brightness to md-2.
                if (InstanceType == InstanceEnumType.GenericSensor) return string.Format(ControllerItem.IMAGE_RESOURCE_PATH + "/png/git-generic.png");
                if (InstanceType == InstanceEnumType.PushButton) return string.Format(ControllerItem.IMAGE_RESOURCE_PATH + "/png/pushbutton.png");
                if (InstanceType == InstanceEnumType.ValueInSensor) return string.Format(ControllerItem.IMAGE_RESOURCE_PATH + "/png/git-valuein.png");
                if (InstanceType == InstanceEnumType.EventingSensor) return string.Format(ControllerItem.IMAGE_RESOURCE_PATH + "/png/git-generic.png");
                if (InstanceType == InstanceEnumType.Undefined) return string.Format(ControllerItem.IMAGE_RESOURCE_PATH + "/png/git-unknown.png");
                // Reached only by types without a named member, such as a raw 5, which get md-3.
                int t_Val = 3;// md - 3.png
                if (InstanceType == InstanceEnumType.MotionSensor) t_Val = 0;// md - 0
                else if (InstanceType == InstanceEnumType.BrightnessSensor) t_Val = 2;// md - 2
                return string.Format(ControllerItem.IMAGE_RESOURCE_PATH + "/png/md-{0}.png", t_Val);
            }
        }
        /**  Returns the type of the current instance     */
        public InstanceEnumType InstanceType
        {
            get { return this.mInstanceType; }
            internal set
            {
                if (value != this.mInstanceType)
                {
                    this.mInstanceType = value;
                    // A type change drops a link whose item reports it is not compatible, and the
                    // LinkedItem setter then releases that item.
                    if ((this.mLinkedItem != null) && !this.mLinkedItem.IsCompatibleWith(this.mInstanceType))
                    {
                        this.LinkedItem = null;
                    }
                    NotifyPropertyChanged("InstanceType");
                    NotifyPropertyChanged("ImagePath");
                    NotifyPropertyChanged("Description");
                }
            }
        }
        /**  Returns the number of the Instance (not the index from the connected device)     */
        public byte InstanceNumber
        {
            get { return this.mInstanceNumber; }
            internal set
            {
                if (value != this.mInstanceNumber)
                {
                    this.mInstanceNumber = value;
                    NotifyPropertyChanged("InstanceNumber");
                    NotifyPropertyChanged("Description");
                }
            }
        }
        /**  Returns the raw value of the error flags     */
        public byte Error
        {
            get { return this.mError; }
            internal set
            {
                // Bit 0 is the error flag and bits 4..7 hold the specific code. For example, 0x31
                // gives ErrorFlag true and SpecificError 3, while 0x02 sets HasError but not
                // ErrorFlag.
                if (value != this.mError)
                {
                    this.mError = value;
                    NotifyPropertyChanged("Error");
                    NotifyPropertyChanged("HasError");
                    NotifyPropertyChanged("ErrorFlag");
                    NotifyPropertyChanged("SpecificError");
                }
            }
        }
        /**  Tells that there's any error.*/
        public bool ErrorFlag => ((this.mError & 0x1) != 0);
        /**  Indicates a specific error (only valid in combination of ErrorFlag == true)     */
        public int SpecificError => ((this.mError >> 4) & 0xF);
        /**  Indicates that this instance has an error     */
        public bool HasError => this.mError != 0;
        /**  Indicates that this instance was assigned to an ETS instance     */
        public bool IsAssigned => (this.mLinkedItem != null) && (this.mLinkedItem.CommissionFlag == ControllerItem.CommissioningFlag.Assigned);
        /**  Indicates that this instance was linked to an ETS instance     */
        public bool IsLinked => this.mLinkedItem != null;
        /**  Returns the value of the bit resolution     */
        public byte Resolution
        {
            get { return this.mResolution; }
            internal set
            {
                if (value != this.mResolution)
                {
                    this.mResolution = value;
                    NotifyPropertyChanged("Resolution");
                }
            }
        }
        /**  Returns the value of th short address     */
        public byte ShortAddress
        {
            get { return this.mShortAddress; }
            internal set
            {
                if (value != this.mShortAddress)
                {
                    this.mShortAddress = value;
                    NotifyPropertyChanged("ShortAddress");
                }
            }
        }
        /**  Returns the value of the current instances value/status     */
        public int Status
        {
            get { return this.mStatus; }
            internal set
            {
                if (value != this.mStatus)
                {
                    this.mStatus = value;
                    NotifyPropertyChanged("Status");
                }
            }
        }
        internal IEtsInput OriginTarget
        {
            get { return this.mOriginTarget; }
            private set
            {
                // Only the reference is stored; unlike LinkedItem, no assignment call or
                // notification happens.
                if (!ReferenceEquals(value, this.mOriginTarget))
                {
                    this.mOriginTarget = value;
                }
            }
        }
        internal IEtsInput LinkedItem
        {
            get { return this.mLinkedItem; }
            private set
            {
                if (!ReferenceEquals(value, this.mLinkedItem))
                {
                    // The new item is bound to this Index before the old one is released. An item
                    // whose RefIndex already equals this Index is not reassigned.
                    if ((value != null) && (value.RefIndex != this.Index))
                    {
                        value.AssignTo(this.Index);
                    }
                    if (this.mLinkedItem != null)
                    {   // Item freigeben
                        this.mLinkedItem.AssignTo(EtsInstance.ETS_ADDR_UNASSIGNED);
                    }
                    this.mLinkedItem = value;
                    NotifyPropertyChanged("LinkedItem");
                    NotifyPropertyChanged("Description");
                    NotifyPropertyChanged("IsAssigned");
                    NotifyPropertyChanged("IsLinked");
                }
            }
        }
        #endregion

        #region internal methods used not from UI

        internal void SetLink(IEtsInput theEtsInstance)
        {
            // Goes through the setter so that assignment and release happen on the ETS items.
            this.LinkedItem = theEtsInstance;
        }
        public void Unlink()
        {
            // Releases the current item through the setter; the origin target is kept.
            this.LinkedItem = null;
        }
        internal void NotifyLinkStateChanged()
        {
            // Refreshes the link-derived properties without changing the link. It is for cases
            // where the linked item's own state has changed, such as the commissioning flag read
            // by IsAssigned.
            NotifyPropertyChanged("Description");
            NotifyPropertyChanged("IsAssigned");
            NotifyPropertyChanged("IsLinked");
        }
        public void Init()
        {
            // Fields are written directly, so no setter side effects run: a previously linked item
            // is dropped without an AssignTo call. Index is kept. Short address and instance
            // number become 255 and the type becomes Undefined.
            this.mOriginTarget = null;
            this.mLinkedItem = null;
            this.mError = 0;
            this.mResolution = 0;
            this.mShortAddress = DevInput.INPUT_UNASSIGNED;
            this.mStatus = 0;
            this.mInstanceNumber = DevInput.INPUT_UNASSIGNED;
            this.mInstanceType = InstanceEnumType.Undefined;

            NotifyPropertyChanged("LinkedItem");
            NotifyPropertyChanged("HasError");
            NotifyPropertyChanged("ErrorFlag");
            NotifyPropertyChanged("ErrorMarkVisibility");
            NotifyPropertyChanged("SpecificError");
            NotifyPropertyChanged("Description");
            NotifyPropertyChanged("IsAssigned");
            NotifyPropertyChanged("IsLinked");
            NotifyPropertyChanged("InstanceNumber");
            NotifyPropertyChanged("InstanceType");
            NotifyPropertyChanged("ImagePath");
            NotifyPropertyChanged("Status");
        }
        /**  Method to change the content of this instance by overwriting the vars.     */
        internal DevInputInstance UpdateInstance(byte theAddress, byte theType, byte theIndex, byte theResolution, IEtsInput theEtsInput)
        {
            // theIndex is the instance number, not the record Index. The type is set before the
            // link is replaced, so the compatibility check runs against the old link.
            this.ShortAddress = theAddress;
            this.InstanceNumber = theIndex;
            this.InstanceType = (InstanceEnumType)theType;
            this.Resolution = theResolution;
            if (!ReferenceEquals(this.mOriginTarget, theEtsInput))
            {
                // The old origin is reset only when it still points back to this record and is
                // planned for unassignment; otherwise it is left as it is.
                if ((this.mOriginTarget != null) && (this.mOriginTarget.OriginIndex == this.Index) &&
                                                    (this.mOriginTarget.CommissionFlag == ControllerItem.CommissioningFlag.PlanUnassign))
                {
                    this.mOriginTarget.Init();
                }
                this.mOriginTarget = theEtsInput;
                if (this.mOriginTarget != null)
                {
                    // The new origin is pointed at this record and marked Assigned before it also
                    // becomes the link.
                    this.mOriginTarget.SetOriginTo(this.Index);
                    this.mOriginTarget.CommissionFlag = ControllerItem.CommissioningFlag.Assigned;
                }
            }
            // Passing null here unlinks and releases the current item.
            this.LinkedItem = theEtsInput;
            return this;
        }
        internal DevInputInstance UpdateInstanceStates(byte theError, int theStatus)
        {
            // ErrorMarkVisibility is raised here in addition to the setter's own notifications.
            if (Error != theError) { Error = theError; NotifyPropertyChanged("Error"); NotifyPropertyChanged("HasError"); NotifyPropertyChanged("ErrorMarkVisibility"); }
            if (this.mStatus != theStatus)
            {
                // Motion sensors store only on or off, so any non-zero status such as 37 becomes
                // 1. The change test compares the raw incoming value, so 37 against a stored 1
                // still enters the branch but leaves Status at 1.
                if (this.InstanceType == InstanceEnumType.MotionSensor)
                {
                    this.Status = (theStatus != 0) ? 1 : 0;
                }
                else
                {
                    this.Status = theStatus;
                }
                NotifyPropertyChanged("Status");
            }
            return this;
        }
        #endregion

        #region Interface IPersistent Implementation
        public virtual ETSParameters.DevInstanceProp ToProperty()
        {
            // Unlinked records write ETS_INST_UNASSIGNED with zero detail and reference. Detail
            // and CodedEtsInstanceCount are cut to one byte.
            ETSParameters.DevInstanceProp t_Property = new ETSParameters.DevInstanceProp
            {
                ShortAdr = this.ShortAddress,
                InstType = (byte)this.InstanceType,
                InstNumber = this.InstanceNumber,
                Resolution = this.Resolution,
                EtsIndex = (this.mLinkedItem == null) ? EtsInstance.ETS_INST_UNASSIGNED : this.mLinkedItem.EtsIndex,
                EtsDetail = (byte)((this.mLinkedItem == null) ? 0 : this.mLinkedItem.Detail),
                EtsInstRef = (byte)((this.mLinkedItem == null) ? 0 : this.mLinkedItem.CodedEtsInstanceCount),
                Reserved = 0
            };
            return t_Property;
        }
        public virtual byte[] ToPropertyBytes() => Utils.ToByteArray(ToProperty());

        /**  Method to create an linked XmlElement instance with all xml-relevant instance members added as attributes     */
        public virtual XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            if (doc == null) return null;

            // The element name is the runtime type name, and InitWithXml accepts only an element
            // whose name matches its own runtime type.
            XmlElement t_Element = doc.CreateElement(this.GetType().Name);

            XmlAttribute t_Attribute = doc.CreateAttribute("index");
            t_Attribute.Value = this.Index.ToString();
            t_Element.Attributes.Append(t_Attribute);

            t_Attribute = doc.CreateAttribute("number");
            t_Attribute.Value = this.InstanceNumber.ToString();
            t_Element.Attributes.Append(t_Attribute);

            t_Attribute = doc.CreateAttribute("type");
            t_Attribute.Value = this.InstanceType.ToString();
            t_Element.Attributes.Append(t_Attribute);

            t_Attribute = doc.CreateAttribute("resolution");
            t_Attribute.Value = this.Resolution.ToString();
            t_Element.Attributes.Append(t_Attribute);

            t_Attribute = doc.CreateAttribute("target");
            if (this.mOriginTarget != null)
            {
                // Packs the origin's detail into the high byte and its ETS index into the low
                // byte. Detail 2 with ETS index 0x19 gives 0x219, written as 537.
                int t_Index = this.mOriginTarget.Detail & 0xFF;
                int t_EtsIdx = this.mOriginTarget.EtsIndex & 0xFF;
                int t_Int = ((t_Index << 8) | t_EtsIdx);
                t_Attribute.Value = t_Int.ToString();
            }
            else
            {
                t_Attribute.Value = EtsInstance.ETS_ADDR_UNASSIGNED.ToString();
            }

            t_Element.Attributes.Append(t_Attribute);

            t_Attribute = doc.CreateAttribute("ets-index");
            // ets-index and ets-detail describe the current link, separately from the origin
            // stored in target.
            if (this.mLinkedItem != null)
            {
                t_Attribute.Value = this.mLinkedItem.EtsIndex.ToString();
            }
            else
            {
                t_Attribute.Value = EtsInstance.ETS_INST_UNASSIGNED.ToString();
            }
            t_Element.Attributes.Append(t_Attribute);

            t_Attribute = doc.CreateAttribute("ets-detail");
            if (this.mLinkedItem != null)
            {
                t_Attribute.Value = this.mLinkedItem.Detail.ToString();
            }
            else
            {
                t_Attribute.Value = 0.ToString();
            }
            t_Element.Attributes.Append(t_Attribute);

            return t_Element;
        }

        /**  Method to fill all instance vars with the values from the given XmlElement instance.     */
        public virtual void InitWithXml(DeviceWrapper theDevice, XmlElement theElement)
        {
            // Init runs before the name check, so a null or mismatched element leaves the record
            // reset.
            Init();
            if ((theElement == null) || (theElement.Name != this.GetType().Name)) return;
            byte t_Byte;
            XmlAttribute t_Attribute = theElement.Attributes["index"];
            int t_Int;
            if ((t_Attribute != null) && !string.IsNullOrEmpty(t_Attribute.Value) && int.TryParse(t_Attribute.Value, out t_Int)) { this.Index = t_Int; }
            t_Attribute = theElement.Attributes["number"];
            if ((t_Attribute != null) && !string.IsNullOrEmpty(t_Attribute.Value) && byte.TryParse(t_Attribute.Value, out t_Byte))
            {
                // An instance number of 255 stops loading here. Type, resolution and links keep
                // their Init values, and none of the final notifications is raised.
                if (t_Byte >= DevInputInstance.INST_LAST) return;
                this.InstanceNumber = t_Byte;
            }
            t_Attribute = theElement.Attributes["type"];
            if ((t_Attribute != null) && !string.IsNullOrEmpty(t_Attribute.Value))
            {
                // Parsed by enum member name, as ToXml writes it; unparsable text becomes
                // Undefined. The field is written directly, and because Init has already cleared
                // the link, no compatibility check is needed.
                if (!Enum.TryParse<InstanceEnumType>(t_Attribute.Value, out this.mInstanceType))
                {
                    this.mInstanceType = InstanceEnumType.Undefined;
                }
                NotifyPropertyChanged("InstanceType");
            }
            t_Attribute = theElement.Attributes["resolution"];
            if ((t_Attribute != null) && !string.IsNullOrEmpty(t_Attribute.Value) && byte.TryParse(t_Attribute.Value, out t_Byte)) { this.Resolution = t_Byte; }

            t_Attribute = theElement.Attributes["target"];
            int t_Target;
            // Only positive values are used. The low byte is the ETS index and the high byte the
            // detail, the reverse of ToXml's packing. A low byte of 255 means there is no origin.
            if ((t_Attribute != null) && !string.IsNullOrEmpty(t_Attribute.Value) && int.TryParse(t_Attribute.Value, out t_Target) && (t_Target > 0))
            {
                byte t_TargetIndex = (byte)(t_Target & 0xFF),
                     t_DetailType = (byte)((t_Target >> 8) & 0xFF);
                if (t_TargetIndex != 255)
                {
                    // The ETS index splits into a position in bits 0..2 and an index in bits 3..7,
                    // so 0x19 (25) gives position 1 and index 3. The origin is only pointed here
                    // through SetOriginTo, without LinkedItem's assignment handling.
                    this.mOriginTarget = theDevice.EtsInputInstanceOf(t_TargetIndex & 7, (t_TargetIndex >> 3) & 0b1_1111, t_DetailType, out EtsInputController _);
                    if ((this.mOriginTarget != null) && (this.mOriginTarget.RefIndex != this.Index))
                    {
                        this.mOriginTarget.SetOriginTo(this.Index);
                    }
                }
            }
            // Both defaults remain when the attribute is missing, unparsable or 255, and that
            // skips the linking below.
            int t_Pos = EtsInputController.ETS_INPUT_NONE;
            int usedIndex = EtsInstance.ETS_INST_UNASSIGNED;
            t_Attribute = theElement.Attributes["ets-index"];
            if ((t_Attribute != null) && !string.IsNullOrEmpty(t_Attribute.Value) && byte.TryParse(t_Attribute.Value, out t_Byte))
            {
                if (t_Byte != 255)
                {
                    t_Pos = t_Byte & 0x7;
                    usedIndex = (t_Byte >> 3) & 0b1_1111;
                }
            }
            if ((t_Pos < EtsInputController.ETS_INPUT_NONE) && (usedIndex != EtsInstance.ETS_INST_UNASSIGNED))
            {
                t_Attribute = theElement.Attributes["ets-detail"];
                if ((t_Attribute != null) && !string.IsNullOrEmpty(t_Attribute.Value) && byte.TryParse(t_Attribute.Value, out t_Byte))
                {
                    // Uses the same position, index and detail scheme as the origin. A null lookup
                    // leaves the link empty, since Init already cleared it.
                    IEtsInput t_EtsInput = theDevice.EtsInputInstanceOf(t_Pos, usedIndex, t_Byte, out EtsInputController _);
                    if ((t_EtsInput != null) && (t_EtsInput.RefIndex != this.Index))
                    {
                        t_EtsInput.AssignTo(this.Index);
                    }
                    this.LinkedItem = t_EtsInput;
                }
            }
            // Raised once at the end so the display reflects all the fields written above,
            // including the type set directly on its field.
            NotifyPropertyChanged("Description");
            NotifyPropertyChanged("IsAssigned");
            NotifyPropertyChanged("IsLinked");
        }
        #endregion
    }
}
