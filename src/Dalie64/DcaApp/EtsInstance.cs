/*
 * Tracks one input instance of a controller for ETS and which device input instance it is linked
 * to through a reference index. The RefIndex setter picks the commissioning flag by comparing a
 * new reference with the origin index and the previous reference. The CommissionFlag setter in
 * turn resets the reference for the NotPresent and NotAssigned states. LinkTo and ClearLink drive
 * these two setters, and the linked DevInputInstance is looked up again from RefIndex through the
 * controller's parent on each access. ETS bytes are packed from the controller's type, position
 * and instance counts. ToXml and InitWithXml persist the state, and InitWithXml reads origin
 * before ref-idx so the setter has its baseline.
 */
using System;
using System.Xml;
using System.Windows;
using Knx.Ets.Sdk.Project;

namespace Dalie64.DcaApp
{
    public class EtsInstance : ViewModelBase, IEtsInput, IEtsItem, IPersistent
    {
        // Public static class variables
        public static readonly int ETS_ADDR_UNASSIGNED = -1;
        /// <summary>
        /// Upper bound for references: valid reference indices are 0 to 253, and every range check
        /// in this class tests value &lt; ETS_INST_EMPTY.
        /// </summary>
        public static readonly byte ETS_INST_EMPTY = 254;
        /// <summary>
        /// Stored in the reference when the flag becomes NotAssigned, and returned by EtsIndex when
        /// there is no controller.
        /// </summary>
        public static readonly byte ETS_INST_UNASSIGNED = 255;

        // Class variables
        private EtsInputController mController;
        private ControllerItem.CommissioningFlag mFlags;
        private DevInputInstance.InstanceEnumType mSensorType;
        /// <summary>
        /// Index into the parent's device instance table, with -1 and 255 as unassigned values;
        /// LinkedItem is derived from it on every read.
        /// </summary>
        private int mRefIndex;
        /// <summary>
        /// Baseline the RefIndex setter compares against; -1 means no origin, so a new reference
        /// becomes PlanAssign rather than Assigned.
        /// </summary>
        private int mOriginIndex;

        // Class constructors
        internal EtsInstance() : this(null, -1, ETS_ADDR_UNASSIGNED, DevInputInstance.InstanceEnumType.GenericSensor)
        { }

        /// <summary>
        /// Create instance coupled with a controller
        /// </summary>
        /// <param name="theController">Parent controller</param>
        /// <param name="theIndex">Index of new item</param>
        /// <param name="theSensorType">Instance type</param>
        internal EtsInstance(EtsInputController theController, int theIndex, DevInputInstance.InstanceEnumType theSensorType) : this(theController, theIndex, ETS_ADDR_UNASSIGNED, theSensorType)
        { }

        /// <summary>
        /// Create a generic sensor instance coupled with a controller
        /// </summary>
        /// <param name="theController">Parent controller</param>
        /// <param name="theIndex">Index of new item</param>
        internal EtsInstance(EtsInputController theController, int theIndex) : this(theController, theIndex, DevInputInstance.InstanceEnumType.GenericSensor)
        { }

        /// <summary>
        /// Create instance coupled with a controller
        /// </summary>
        /// <param name="theController">Parent controller</param>
        /// <param name="theIndex">Index of new item</param>
        /// <param name="theReference">Initial reference index</param>
        /// <param name="theSensorType">Instance type</param>
        internal EtsInstance(EtsInputController theController, int theIndex, int theReference, DevInputInstance.InstanceEnumType theSensorType)
        {
            mController = theController;
            mSensorType = theSensorType;
            mFlags = ControllerItem.CommissioningFlag.NotAssigned;
            // Origin is set before RefIndex so the setter sees it: a reference of 5 with origin 5
            // makes the flag Assigned, and -1 leaves it NotAssigned.
            mOriginIndex = theReference;
            RefIndex = theReference;

            if (theIndex >= 0 && mController != null && mController.mItems != null)
            {
                int pos = mController.mItems.Count;
            }
        }

        /// <summary>
        /// Starts as Undefined with no reference and lets InitWithXml overwrite type, origin,
        /// reference and flags; an element with another name keeps these defaults.
        /// </summary>
        internal EtsInstance(DeviceWrapper theDevice, XmlElement theNode, EtsInputController theController) : this(theController, -1, ETS_ADDR_UNASSIGNED, DevInputInstance.InstanceEnumType.Undefined)
        {          
            InitWithXml(theDevice, theNode);
        }


        // Class handlers
        public ControllerItem.CommissioningFlag CommissionFlag
        {
            get { return mFlags; }
            set
            {
                if (mFlags != value)
                {
                    mFlags = value;
                    // Writes the field, not RefIndex, so no flag is recomputed and no RefIndex
                    // notification is raised; when called from the RefIndex setter, this value is
                    // overwritten right afterwards.
                    if (mFlags == ControllerItem.CommissioningFlag.NotPresent)
                    {
                        mRefIndex = ETS_ADDR_UNASSIGNED;
                    }
                    else if (mFlags == ControllerItem.CommissioningFlag.NotAssigned)
                    {
                        mRefIndex = ETS_INST_UNASSIGNED;
                    }

                    NotifyPropertyChanged("CommissionFlag");
                    NotifyPropertyChanged("IsAssigned");

                    // Read after any reset above, so the notified item is the one the current
                    // mRefIndex resolves to.
                    if (LinkedItem != null)
                    {
                        LinkedItem.NotifyLinkStateChanged();
                    }
                }
            }
        }

        public int Index
        {
            // -1 without a controller or when this item is not in the list.
            get { return (mController != null ? mController.mItems.IndexOf(this) : -1); }
        }

        public string DisplayName
        {
            get { return string.Format("{0}", (mController != null ? (object)mController.DisplayName : mSensorType)); }
        }

        public byte CodedEtsInstanceCount
        {
            get
            {
                byte codedInstances = 0x00;

                // No controller gives 0, and a controller of any kind not matched below gives 1.
                if (mController != null)
                {
                    if (mController is MdInput mdReference)
                    {
                        // Presence count in the low nibble and brightness count in the high one: 2
                        // presence and 1 brightness give 0x12; counts above 15 lose their upper
                        // bits.
                        codedInstances = (byte)(mdReference.NumberOfPresence & 0x0F
                                              | (mdReference.NumberOfBrightness << 4) & 0xF0);
                    }
                    else if (mController is BtnInput btnReference)
                    {
                        // Buttons in the low nibble and instances in the high one: 4 buttons with
                        // 2 instances give 0x24.
                        codedInstances = (byte)(btnReference.NumberOfButtons & 0x0F
                                              | (btnReference.NumberOfInstances << 4) & 0xF0);
                    }
                    else
                        codedInstances = 1;
                }

                return codedInstances;
            }
        }

        public byte EtsIndex
        {
            get
            {
                var index = ETS_INST_UNASSIGNED;

                if (mController != null)
                {
                    // The type fills bits 0 to 2 unmasked, so a type above 7 would overlap the
                    // index bits, which hold Index modulo 32: type 2 at index 5 gives 0x28 | 0x02
                    // = 0x2A.
                    index = (byte)mController.Type;
                    index |= (byte)((mController.Index << 3) & 0xF8);
                }

                return index;
            }
        }

        public byte Detail
        {
            get
            {
                byte instanceIndex = (byte)mController.EtsInstanceNumber(this.Index);
                // Instance number in the high nibble and InstData in the low one: InstData 1 with
                // instance number 3 gives 0x31.
                return (byte)((InstData & 0x0F) | (((instanceIndex & 0x0F) << 4) & 0xF0));
            }
        }

        internal byte InstData
        {
            get
            {
                if (mSensorType == DevInputInstance.InstanceEnumType.BrightnessSensor)
                    return 0x01;
                else if (mSensorType == DevInputInstance.InstanceEnumType.PushButton)
                {
                    // Push buttons report their group, the index divided by instances per group:
                    // with 2 instances index 5 gives 2; with zero instances the raw index is
                    // returned unmasked.
                    if (mController.NumberOfInstances > 0)
                        return (byte)((Index / mController.NumberOfInstances) & 0x0F);
                    else
                        return (byte)Index;
                }
                else
                    return 0x00;
            }
        }

        public int OriginIndex { get { return mOriginIndex; } }

        public int RefIndex
        {
            get { return mRefIndex; }
            set
            {
                // Only origins below 254 drive the flag: with origin -1 any valid reference is
                // planned, and an origin of 254 or more leaves the flag untouched.
                if (mRefIndex != value)
                {
                    // init case
                    if (mOriginIndex == ETS_ADDR_UNASSIGNED)
                    {
                        CommissionFlag = (value >= 0 && value < ETS_INST_EMPTY ? ControllerItem.CommissioningFlag.PlanAssign : ControllerItem.CommissioningFlag.NotAssigned);
                    }
                    else if (mOriginIndex < ETS_INST_EMPTY)
                    {
                        // With origin 5: setting 7 from 5 gives ChangeAssign, then -1 gives
                        // PlanUnassign, then 7 again gives ChangeAssign because of the
                        // PlanUnassign flag.
                        if (value == mOriginIndex) // same address as device
                            CommissionFlag = ControllerItem.CommissioningFlag.Assigned;
                        else if (value >= 0 && value < ETS_INST_EMPTY)
                            CommissionFlag = (mRefIndex >= 0 && mRefIndex < ETS_INST_EMPTY || mFlags == ControllerItem.CommissioningFlag.PlanUnassign ? ControllerItem.CommissioningFlag.ChangeAssign : ControllerItem.CommissioningFlag.PlanAssign);
                        else
                            CommissionFlag = (mRefIndex >= 0 && mRefIndex < ETS_INST_EMPTY ? ControllerItem.CommissioningFlag.PlanUnassign : ControllerItem.CommissioningFlag.NotAssigned);
                    }

                    // Assigned after the flag so the conditions above see the previous reference,
                    // and so it replaces the -1 or 255 the flag setter may have written.
                    mRefIndex = value;

                    NotifyPropertyChanged("RefIndex");
                    // LinkedItem is derived from RefIndex, so its bindings are refreshed here too.
                    NotifyPropertyChanged("LinkedItem");
                }
            }
        }

        public string ImagePath
        {
            get
            {
                if (mSensorType == DevInputInstance.InstanceEnumType.GenericSensor)
                {
                    // Under a GenInput the image is named after the lowercased text of that
                    // controller's sensor type; under any other controller the generic image is
                    // used.
                    if (!(mController is GenInput))
                        return string.Format("{0}/png/git-generic.png", ControllerItem.IMAGE_RESOURCE_PATH);

                    GenInput reference = (GenInput)mController;
                    return string.Format("{0}/png/git-{1}.png", ControllerItem.IMAGE_RESOURCE_PATH, Utils.ToText(reference.SensorType).ToLower());
                }
                else if (mSensorType == DevInputInstance.InstanceEnumType.PushButton)
                {
                    char rl = '\0';

                    // Alternates by group: with 2 instances per group, indices 0 and 1 give l and
                    // 2 and 3 give r; needs a nonzero NumberOfInstances.
                    if ((Index / mController.NumberOfInstances & 1) == 0)
                        rl = 'l';
                    else
                        rl = 'r';

                    return string.Format("{0}/png/pb-{1}.png", ControllerItem.IMAGE_RESOURCE_PATH, rl);
                }
                else if (mSensorType == DevInputInstance.InstanceEnumType.ValueInSensor)
                    return string.Format("{0}/png/git-valuein.png", ControllerItem.IMAGE_RESOURCE_PATH);
                else if (mSensorType == DevInputInstance.InstanceEnumType.EventingSensor)
                    return string.Format("{0}/png/git-generic.png", ControllerItem.IMAGE_RESOURCE_PATH);
                else if (mSensorType == DevInputInstance.InstanceEnumType.Undefined)
                    return string.Format("{0}/png/git-unknown.png", ControllerItem.IMAGE_RESOURCE_PATH);
                else
                {
                    // Motion sensors map to md-0, brightness sensors to md-2 and each remaining
                    // type to md-3.
                    int index = 3;

                    if (mSensorType == DevInputInstance.InstanceEnumType.MotionSensor)
                        index = 0;
                    else if (mSensorType == DevInputInstance.InstanceEnumType.BrightnessSensor)
                        index = 2;

                    return string.Format("{0}/png/md-{1}.png", ControllerItem.IMAGE_RESOURCE_PATH, index);
                }
            }
        }

        public bool IsAssigned
        {
            // Relies on the declaration order of CommissioningFlag: only flags declared after
            // NotAssigned count, and the linked item must also resolve.
            get { return (mFlags > ControllerItem.CommissioningFlag.NotAssigned && LinkedItem != null); }
        }

        public bool IsLastKey
        {
            get
            {
                if (mController is BtnInput btnReference)
                {
                    int v = Index;
                    int vc = btnReference.NumberOfInstances;
                    // True for the last index of each pair of groups: with 2 instances, indices 3
                    // and 7 qualify.
                    return (((v + 1) % (2 * vc)) == 0);
                }

                return false;
            }
        }

        public DevInputInstance LinkedItem
        {
            get
            {
                DevInputInstance ldi = null;

                // Only indices below DevInputInstance.MAX_INSTANCE_VAL are looked up, through the
                // controller's parent; a missing parent gives null.
                if (RefIndex >= 0 && RefIndex < DevInputInstance.MAX_INSTANCE_VAL)
                    ldi = mController.Parent?.DevInstance(RefIndex);

                return ldi;
            }
        }

        public void AssignTo(int theIndex)
        {
            if (theIndex != mRefIndex)
                RefIndex = theIndex;
        }

        public bool IsCompatibleWith(DevInputInstance.InstanceEnumType theType)
        {
            // Generic pairs with ValueIn and Eventing in either direction, but ValueIn and
            // Eventing do not pair with each other.
            return (mSensorType == theType
                 || (mSensorType == DevInputInstance.InstanceEnumType.GenericSensor && theType == DevInputInstance.InstanceEnumType.ValueInSensor)
                 || (theType == DevInputInstance.InstanceEnumType.GenericSensor && mSensorType == DevInputInstance.InstanceEnumType.ValueInSensor)
                 || (mSensorType == DevInputInstance.InstanceEnumType.GenericSensor && theType == DevInputInstance.InstanceEnumType.EventingSensor)
                 || (theType == DevInputInstance.InstanceEnumType.GenericSensor && mSensorType == DevInputInstance.InstanceEnumType.EventingSensor)
            );
        }

        /// <summary>
        /// The flag setter acts only on a change, so a flag already at the target value leaves the
        /// reference index as it is.
        /// </summary>
        public void ClearLink(bool doNew = false)
        {
            if (doNew)
            {
                // Dropping the origin makes later references PlanAssign instead of Assigned.
                mOriginIndex = ETS_ADDR_UNASSIGNED;
                CommissionFlag = ControllerItem.CommissioningFlag.NotPresent;
            }
            else if (mOriginIndex == ETS_ADDR_UNASSIGNED)
                CommissionFlag = ControllerItem.CommissioningFlag.NotPresent;
            else
                CommissionFlag = ControllerItem.CommissioningFlag.NotAssigned;
        }

        public bool LinkTo(int theReferenceIndex)
        {
            bool rv = true;

            if (RefIndex != theReferenceIndex)
            {
                // Unlinks before RefIndex changes, because LinkedItem is derived from RefIndex and
                // would name the new item afterwards.
                if (IsAssigned)
                    LinkedItem.Unlink();

                // Goes through the setter so the flag follows the rules there; the newly resolved
                // item is then told to link back to this instance.
                RefIndex = theReferenceIndex;

                if (LinkedItem != null)
                    LinkedItem.SetLink(this);
            }

            return rv;
        }

        public void SetOriginTo(int theIndex)
        {
            // Plain write with no flag update or notification; the next RefIndex change uses it as
            // its baseline.
            mOriginIndex = theIndex;
        }

        public virtual XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            return ToXml(theDevice, doc, false);
        }

        public virtual XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc, bool withDiagExport)
        {
            if (doc == null)
                return null;

            // Named after the runtime type, and InitWithXml rejects any other name, so a subclass
            // reads only its own elements.
            XmlElement elt = doc.CreateElement(GetType().Name);
            XmlAttribute attr;

            attr = doc.CreateAttribute("index");
            attr.Value = Index.ToString();
            elt.Attributes.Append(attr);

            attr = doc.CreateAttribute("type");
            attr.Value = ((byte)mSensorType).ToString();
            elt.Attributes.Append(attr);

            attr = doc.CreateAttribute("origin");
            attr.Value = mOriginIndex.ToString();
            elt.Attributes.Append(attr);

            // A reference in 0 to 253 whose device instance is missing or doesn't link back is
            // cleared before writing, by direct field writes without notifications, so exporting
            // changes this object.
            if (mRefIndex >= 0 && mRefIndex < ETS_INST_EMPTY)
            {
                DevInputInstance ldi = LinkedItem;
                if (ldi == null || ldi.LinkedItem != this)
                {
                    mRefIndex = ETS_ADDR_UNASSIGNED;
                    mFlags = ControllerItem.CommissioningFlag.NotAssigned;
                }
            }

            attr = doc.CreateAttribute("ref-idx");
            attr.Value = RefIndex.ToString();
            elt.Attributes.Append(attr);

            attr = doc.CreateAttribute("flags");
            attr.Value = ((int)mFlags).ToString();
            elt.Attributes.Append(attr);

            // Status and error both carry the numeric flag when assigned, and N/A otherwise.
            if (withDiagExport)
            {
                if (IsAssigned)
                {
                    attr = doc.CreateAttribute("status");
                    attr.Value = ((int)mFlags).ToString();
                    elt.Attributes.Append(attr);

                    attr = doc.CreateAttribute("error");
                    attr.Value = ((int)mFlags).ToString();
                    elt.Attributes.Append(attr);
                }
                else
                {
                    attr = doc.CreateAttribute("status");
                    attr.Value = "N/A";
                    elt.Attributes.Append(attr);

                    attr = doc.CreateAttribute("error");
                    attr.Value = "N/A";
                    elt.Attributes.Append(attr);
                }
            }

            return elt;
        }

        public virtual void InitWithXml(DeviceWrapper theDevice, XmlElement theElement)
        {         
            if (theElement == null || theElement.Name != GetType().Name)
                return;

            int dummy;

            XmlAttribute attr = theElement.Attributes["index"];
            // The value is only parsed and discarded: the position comes from the controller's
            // list, so only IsLastKey is refreshed.
            if (attr != null && !string.IsNullOrEmpty(attr.Value))
            {
                if (int.TryParse(attr.Value, out dummy))
                {
                    NotifyPropertyChanged("IsLastKey");
                }
            }


            attr = theElement.Attributes["type"];
            if (attr != null && !string.IsNullOrEmpty(attr.Value))
            {
                // Accepts the number ToXml writes as well as a member name; on failure the type
                // falls back to Undefined.
                if (!Enum.TryParse(attr.Value, out mSensorType))
                    mSensorType = DevInputInstance.InstanceEnumType.Undefined;

                NotifyPropertyChanged("SensorType");
            }

            attr = theElement.Attributes["origin"];
            if (attr != null && !string.IsNullOrEmpty(attr.Value))
            {
                if (int.TryParse(attr.Value, out dummy))
                {
                    // Read before ref-idx so the RefIndex setter derives the flag from the stored
                    // origin.
                    mOriginIndex = dummy;
                }
            }

            attr = theElement.Attributes["ref-idx"];
            if (attr != null && !string.IsNullOrEmpty(attr.Value))
            {
                if (int.TryParse(attr.Value, out dummy))
                {
                    RefIndex = dummy;
                }
            }

            attr = theElement.Attributes["flags"];
            if (attr != null && !string.IsNullOrEmpty(attr.Value))
            {
                // The stored flag replaces the one the setter derived; on a parse failure the
                // setter sets NotPresent, which also makes the reference -1 if the flag changes.
                if (!Enum.TryParse(attr.Value, out mFlags))
                    CommissionFlag = ControllerItem.CommissioningFlag.NotPresent;
            }

            // Reconciles the stored flag with what the reference actually resolves to.
            if (LinkedItem != null)
            {
                if (mRefIndex != mOriginIndex)
                {
                    // A stored Assigned flag with a reference other than the origin makes that
                    // reference the new origin.
                    if (mFlags == ControllerItem.CommissioningFlag.Assigned)
                        mOriginIndex = mRefIndex;
                }
                else if (mRefIndex >= 0 && mRefIndex < ETS_INST_EMPTY)
                {
                    // A valid reference equal to the origin is always Assigned.
                    if (mFlags != ControllerItem.CommissioningFlag.Assigned)
                        mFlags = ControllerItem.CommissioningFlag.Assigned;
                }
                else if (mOriginIndex != ETS_ADDR_UNASSIGNED && mFlags > ControllerItem.CommissioningFlag.PlanUnassign)
                {
                    // Here the reference equals the origin but is 254 or more, so flags after
                    // PlanUnassign drop back to NotAssigned.
                    mFlags = ControllerItem.CommissioningFlag.NotAssigned;
                }
            }
            else if (mFlags > ControllerItem.CommissioningFlag.PlanUnassign)
            {
                // Without a linked item, flags after PlanUnassign fall back to NotAssigned through
                // the setter, which sets the reference to 255.
                CommissionFlag = ControllerItem.CommissioningFlag.NotAssigned;
            }
        }

        public void NotifyPositionChanged()
        {
            // These properties depend on the list position, so a move in the controller's list
            // must be followed by this call.
            NotifyPropertyChanged("Index");
            NotifyPropertyChanged("IsLastKey");
            NotifyPropertyChanged("ImagePath");
        }

        public virtual void Init()
        {
            mFlags = ControllerItem.CommissioningFlag.NotPresent;
            mOriginIndex = ETS_ADDR_UNASSIGNED;
            // If the reference was not already -1, the setter's no-origin rule changes the flag
            // from NotPresent to NotAssigned, so NotPresent remains only when it was -1.
            RefIndex = ETS_ADDR_UNASSIGNED;

            NotifyPropertyChanged("CommissionFlag");
            NotifyPropertyChanged("RefIndex");
        }

        /// <summary>
        /// An instance holds no ETS parameters of its own: they belong to its controller.
        /// </summary>
        public ParameterInstanceRef AddParameter(string theName, ParameterInstanceRef theParameter, DeviceWrapper theDevice = null)
        {
            return null;
        }

        /// <summary>
        /// The properties of an instance follow its controller, so there is nothing to read here.
        /// </summary>
        public void InitProperties()
        {
        }

        public virtual void SetCodedInstanceCount(byte theCode)
        {
            // Codes 0 and 0xFF are ignored, so only other codes reach the controller.
            if (mController != null && theCode != 0 && theCode != 0xFF)
                mController.SetCodedInstanceCount(theCode);
        }
    }
}
