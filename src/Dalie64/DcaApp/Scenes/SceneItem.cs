/*
 * Binds one scene entry to a target group or ECG on the device and holds what the scene applies to
 * it: a level stored on a 0..100 scale and exposed as 0..255, a colour, and flag bits for keeping
 * the value, keeping the colour and using the alternate colour type. Assigning Item subscribes to
 * the target's property changes and seeds the colour from the target's initial colour. Later
 * changes to the target's colour setup or name flow back through ItemPropertyChanged. The entry is
 * encoded for the device as a SceneItemValue and round-trips through XML. Loading resolves the
 * target by type and index on the given device before reading the value, flags and colour, and
 * Dispose drops the subscription.
 */
using static Dalie64.DcaApp.ETSParameters;
using Knx.Ets.Sdk.Api;
using Knx.Ets.Sdk.Api.Communication;
using Knx.Ets.Sdk.AddIns.AddInViews;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using System.Xml;
using WpfColorPicker.Base;

namespace Dalie64.DcaApp.Scenes
{
    public class SceneItem : ViewModelBase, IPersistent, IColorControl
    {
        private ControllerItem mItem;
        /// <summary>
        /// Stored on the 0..100 scale; Value converts it to and from 0..255, and IntegerValue
        /// exposes it raw for the XML value attribute.
        /// </summary>
        private ItemValueEnum mInitialValue;
        /// <summary>
        /// One instance for the item's lifetime: the Item and ColorValue setters copy into it
        /// rather than replace it, so references to it stay current.
        /// </summary>
        private ColorValue mColorValue;

       
        /// <summary>
        /// Bit flags written as one byte both to XML and to the device property; the KeepValue and
        /// KeepColor setters keep those two bits exclusive.
        /// </summary>
        private SettingFlags mSettingFlag;

        public SceneItem()
        {
            mColorValue = new ColorValue();
        }   

        public ControllerItem Item
        {
            get
            {
                return mItem;
            }

            set
            {
                // Reassigning the same target does nothing, so the handler is never subscribed
                // twice.
                if (mItem != value)
                {
                    if (mItem != null)
                    {
                        // Unhooks the previous target first, so its changes stop reaching this
                        // item.
                        mItem.PropertyChanged -= ItemPropertyChanged;
                    }

                    mItem = value;

                    if (mItem != null)
                    {
                        // Note: we need color for both Colgroup and ECGs. Groups and ECGs define different members to implement IColorItem.
                        if (IsColorItem)
                        {
                            // Color
                            Group theGroup = mItem as Group;
                            if (theGroup != null)
                            {
                                theGroup.InitColor.CopyTo(mColorValue);
                            }
                            else
                            {
                                ECG theECG = mItem as ECG;
                                if (theECG != null)
                                {
                                    theECG.InitColor.CopyTo(mColorValue);
                                }
                            }

                            // The cast holds here because IsColorItem has already checked that the
                            // target is an IColorItem.
                            mColorValue.SupportedTypes = Utils.ToColorValueType((mItem as IColorItem).EtsColorSetting);

                            NotifyPropertyChanged("ColorValue");
                        }
                        else
                        {
                            // Non-colour targets clear the colour type, so ToXml then writes no
                            // colour.
                            mColorValue.CurrentType = ColorValueType.None;
                        }

                        mItem.PropertyChanged += ItemPropertyChanged;
                    }

                    NotifyPropertyChanged("Item");
                    NotifyPropertyChanged("ItemName");
                    NotifyPropertyChanged("ItemIndex");
                    NotifyPropertyChanged("ItemType");
                }
            }
        }

        public Int32 ItemIndex
        {
            get
            {
                // Without a target this is DevECG.UNASSIGNED_ADDR; ToXml writes itemindex only for
                // values of zero or more.
                return (mItem != null) ? mItem.Index : DevECG.UNASSIGNED_ADDR;
            }
        }

        public Type ItemType
        {
            get
            {
                return (mItem != null) ? mItem.GetType() : null;
            }
        }

        public string ItemName
        {
            get
            {
                return (mItem != null) ? mItem.DisplayName : string.Empty;
            }
        }

        public bool IsColorItem
        {
            get
            {
                return (mItem is IColorItem) && (Item as IColorItem).EtsColorSetting != EtsColorType.NoColor;
            }
        }

        public ColorValue ColorValue
        {
            get
            {
                return mColorValue;
            }

            set
            {
                // A null value keeps the current colour but still raises the notification.
                if (value != null)
                {
                    value.CopyTo(mColorValue);
                    // The alternate colour flag follows the new colour: it is on for a target with
                    // several colour types when the new type is anything but ColorTemperature, and
                    // off otherwise.
                    this.UseAlternateColor = this.SupportsMultipleColorTypes && mColorValue.CurrentType != ColorValueType.ColorTemperature; 
                }
                NotifyPropertyChanged("ColorValue");
            }
        }

        public ItemValueEnum ItemValue
        {
            get
            {
                return mInitialValue;
            }

            set
            {
                // Value is raised too because it is derived from the same field.
                if (value != mInitialValue)
                {
                    mInitialValue = value;
                    NotifyPropertyChanged("ItemValue");
                    NotifyPropertyChanged("Value");
                }
            }
        }

        public int IntegerValue
        {
            get
            {
                return (int)mInitialValue;
            }

            set
            {
                // Writes the field directly, with no notification, unlike ItemValue and Value.
                mInitialValue = (ItemValueEnum)value;
            }
        }
      
        public bool KeepValue
        {
            get
            {
                return (SettingFlag & SettingFlags.KeepValue) ==  SettingFlags.KeepValue;
            }

            set
            {
                if (value != ((SettingFlag & SettingFlags.KeepValue) == SettingFlags.KeepValue))
                {
                    if (value)
                    {
                        mSettingFlag |= SettingFlags.KeepValue;
                        // Turning KeepValue on clears KeepColor through its setter; that setter's
                        // clearing branch does not touch KeepValue, so the two setters do not call
                        // each other in a loop.
                        KeepColor = false;
                    }
                    else
                    {
                        mSettingFlag &= ~SettingFlags.KeepValue;
                    }

                    NotifyPropertyChanged("KeepValue");
                }
            }
        }

        public bool KeepColor
        {
            get
            {
                return (SettingFlag & SettingFlags.KeepColor) == SettingFlags.KeepColor;
            }

            set
            {
                if (value != ((SettingFlag & SettingFlags.KeepColor) == SettingFlags.KeepColor))
                {
                    if (value)
                    {
                        mSettingFlag |= SettingFlags.KeepColor;
                        // Mirrors KeepValue, so turning this on clears KeepValue.
                        KeepValue = false;
                    }
                    else
                    {
                        mSettingFlag &= ~SettingFlags.KeepColor;
                    }

                    NotifyPropertyChanged("KeepColor");
                }
            }
        }

        public SettingFlags SettingFlag
        {
            get
            {
                return mSettingFlag;
            }

            set
            {
                if (value  != mSettingFlag)
                {
                    mSettingFlag = value;
                    // Both derived booleans are re-notified because a new byte can change either
                    // bit.
                    NotifyPropertyChanged("KeepValue");
                    NotifyPropertyChanged("KeepColor");
                    NotifyPropertyChanged("SettingFlag");
                }
            }
        }

        public ColorValueType ActiveColorType
        {
            get
            {
                if (Item is IColorItem)
                {
                    // The alternate flag picks which of the target's colour types is active.
                    return Utils.ToActiveColorValueType((Item as IColorItem).EtsColorSetting, mSettingFlag.HasFlag(SettingFlags.UseAlternateColor));
                }

                return ColorValueType.NoColor;
            }
        }

        public ColorValueType SupportedColorTypes
        {
            get
            {
                if (Item is IColorItem)
                {
                    return Utils.ToColorValueType((Item as IColorItem).EtsColorSetting);
                }

                return ColorValueType.NoColor;
            }
        }

        public bool SupportsMultipleColorTypes
        {
            get
            {
                return (Item is IColorItem) && Utils.SupportsMultipleColorTypes((Item as IColorItem).EtsColorSetting);
            }
        }

        public bool UseAlternateColor
        {
            get
            {
                return mSettingFlag.HasFlag(SettingFlags.UseAlternateColor);
            }

            set
            {
                if (value != mSettingFlag.HasFlag(SettingFlags.UseAlternateColor))
                {
                    if (value)
                    {
                        mSettingFlag |= SettingFlags.UseAlternateColor;
                    }
                    else
                    {
                        mSettingFlag &= ~SettingFlags.UseAlternateColor;
                    }

                    NotifyPropertyChanged("UseAlternateColor");
                }
            }
        }

        public byte Value
        {
            get
            {
                // Scales 0..100 to 0..255, so 100 gives 255 and 40 gives 102.
                return (byte)Math.Round((double)((int)mInitialValue * 2.55f));
            }

            set
            {
                // Scales 0..255 back to 0..100 with rounding, so the round trip loses detail: 200
                // becomes 78, which reads back as 199.
                mInitialValue = (ItemValueEnum)(byte)Math.Round(value * 100f / 255f);
                NotifyPropertyChanged("Value");
                NotifyPropertyChanged("ItemValue");
            }
        }

        public virtual SceneItemValue ToProperty()
        {
            // Scene index 0 is used when none is given.
            return ToProperty(0);
        }

        public virtual SceneItemValue ToProperty(Int32 theSceneIndex)
        {
            return new SceneItemValue()
            {
                Index = (byte)theSceneIndex,
                ItemIndex = (byte)(this.ItemIndex + ((this.Item is Group) ? 0 : 16)),
                InitialVal = this.Value,
                ColorVal = Utils.ColorToProperty(ColorValue, Utils.ColorScaleMode.ScaleNormal),
                Flags = (byte)this.SettingFlag
            };
        }

        public virtual byte[] ToPropertyBytes()
        {
            return Utils.ToByteArray(ToProperty(0));
        }

        public virtual byte[] ToPropertyBytes(Int32 theSceneIndex)
        {
            return Utils.ToByteArray(ToProperty(theSceneIndex));
        }

        public virtual XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            // The element name is the runtime type name, which InitWithXml requires to match.
            XmlElement theElem = doc.CreateElement(this.GetType().Name);
            XmlAttribute theAttrib = null;

            if (this.ItemType != null)
            {
                theAttrib = doc.CreateAttribute("itemtype");
                // The full type name lets InitWithXml resolve the type again through Type.GetType.
                theAttrib.Value = this.Item.GetType().FullName;
                theElem.Attributes.Append(theAttrib);
            }

            if (this.ItemIndex >= 0)
            {
                theAttrib = doc.CreateAttribute("itemindex");
                theAttrib.Value = this.ItemIndex.ToString();
                theElem.Attributes.Append(theAttrib);
            }

            theAttrib = doc.CreateAttribute("value");
            // The value is written on the 0..100 scale.
            theAttrib.Value = this.IntegerValue.ToString();
            theElem.Attributes.Append(theAttrib);

            theAttrib = doc.CreateAttribute("setting");
            theAttrib.Value = ((byte)SettingFlag).ToString();
            theElem.Attributes.Append(theAttrib);

            // Colour is saved only for types from ColorTemperature upward, excluding None;
            // NoColor items save no colour.
            if (mColorValue.CurrentType != ColorValueType.None && mColorValue.CurrentType >= ColorValueType.ColorTemperature)
            {
                theAttrib = doc.CreateAttribute("color-type");
                theAttrib.Value = Convert.ToString((int)mColorValue.CurrentType);
                theElem.Attributes.Append(theAttrib);

                theAttrib = doc.CreateAttribute("color");
                theAttrib.Value = mColorValue.ToCsvString();
                theElem.Attributes.Append(theAttrib);
            }
            

            return theElem;
        }

        public virtual void InitWithXml(DeviceWrapper theDevice, XmlElement element)
        {
            // With no itemtype attribute, the target is assumed to be a group.
            Type theItemType = typeof(Group);
            Int32 theItemIndex = -1;

            if ((element == null) || (element.Name != this.GetType().Name))
            {
                return;
            }

            XmlAttribute theAttrib = element.Attributes["itemtype"];
            //Device
            if ((theAttrib != null) && !string.IsNullOrEmpty(theAttrib.Value))
            {
                // Type.GetType returns null for a name it cannot resolve, which leaves the item
                // without a target below.
                theItemType = Type.GetType(theAttrib.Value);
            }

            //Index
            theAttrib = element.Attributes["itemindex"];
            if ((theAttrib != null) && !string.IsNullOrEmpty(theAttrib.Value))
            {
                Int32 theIndex;
                if (Int32.TryParse(theAttrib.Value, out theIndex))
                {
                    theItemIndex = theIndex;
                }
            }

            if ((theItemIndex >= 0) && (theItemType != null))
            {
                // Indexes are bounded per type, 0..15 for groups and 0..63 for ECGs; anything else
                // leaves Item unset.
                if ((theItemType == typeof(Group)) && (theItemIndex < 16))
                {
                    Item = theDevice.Groups[theItemIndex];
                }
                else if ((theItemType == typeof(ECG)) && (theItemIndex < 64))
                {
                    Item = theDevice.ECGs[theItemIndex];
                }
            }

            // Without a resolved target nothing else is read, and Scene drops such items.
            if (mItem != null)
            {
                theAttrib = element.Attributes["value"];
                if ((theAttrib != null) && !string.IsNullOrEmpty(theAttrib.Value))
                {
                    Int32 theVal = 0;
                    if (Int32.TryParse(theAttrib.Value, out theVal))
                    {
                        // The cast keeps only the low byte, so 300 would become 44.
                        ItemValue = (ItemValueEnum)(byte)theVal;
                    }
                }

                theAttrib = element.Attributes["setting"];
                if ((theAttrib != null) && !string.IsNullOrEmpty(theAttrib.Value))
                {
                    Int32 theVal = 0;
                    if (Int32.TryParse(theAttrib.Value, out theVal))
                    {
                        SettingFlag = (SettingFlags)(byte)theVal;
                    }
                }

                theAttrib = element.Attributes["color-type"];
                if ((theAttrib != null) && !string.IsNullOrEmpty(theAttrib.Value))
                {
                    Int32 theType;
                    if (Int32.TryParse(theAttrib.Value, out theType))
                    {
                        IColorItem theColorItem = Item as IColorItem;
                        // A stored colour is applied only when its type fits the target's colour
                        // setting; otherwise the colour seeded from the target when Item was set
                        // stays.
                        if (theColorItem != null && Utils.IsCompatible(theColorItem.EtsColorSetting, (ColorValueType)theType))
                        {
                            mColorValue.CurrentType = (ColorValueType)theType;
                            // for groups, need to set again the type

                            theAttrib = element.Attributes["color"];
                            if ((theAttrib != null) && !string.IsNullOrEmpty(theAttrib.Value))
                            {
                                // The colour text is split on semicolons and handed to
                                // FromStrings.
                                mColorValue.FromStrings(theAttrib.Value.Split(new char[] { ';' }));
                            }

                            mColorValue.SupportedTypes = Utils.ToColorValueType(theColorItem.EtsColorSetting);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Old files name the target type by suffix and carry only the target and the value, so the
        /// flags and the colour keep the defaults set when Item was assigned.
        /// </summary>
        public virtual void InitWithOldXml(DeviceWrapper theDevice, XmlElement element)
        {
            Type theItemType = null;
            Int32 theItemIndex = -1;

            if ((element == null) || (element.Name != this.GetType().Name))
            {
                return;
            }

            XmlAttribute theAttrib = element.Attributes["itemtype"];
            //Device
            if ((theAttrib != null) && !string.IsNullOrEmpty(theAttrib.Value))
            {
                // Matching by suffix accepts the type name with any namespace; an itemtype naming
                // neither ECG nor Group ends the load with no target.
                if (theAttrib.Value.EndsWith("ECG"))
                {
                    theItemType = typeof(ECG);
                }
                else if (theAttrib.Value.EndsWith("Group"))
                {
                    theItemType = typeof(Group);
                }
                else return;
            }

            //Index
            theAttrib = element.Attributes["itemindex"];
            if ((theAttrib != null) && !string.IsNullOrEmpty(theAttrib.Value))
            {
                Int32 theIndex;
                if (Int32.TryParse(theAttrib.Value, out theIndex))
                {
                    theItemIndex = theIndex;
                }
            }

            // Unlike InitWithXml, a missing itemtype leaves the type null here, so no target is
            // set.
            if ((theItemIndex >= 0) && (theItemType != null))
            {
                if ((theItemType == typeof(Group)) && (theItemIndex < 16))
                {
                    Item = theDevice.Groups[theItemIndex];
                }
                else if ((theItemType == typeof(ECG)) && (theItemIndex < 64))
                {
                    Item = theDevice.ECGs[theItemIndex];
                }
            }

            if (mItem != null)
            {
                theAttrib = element.Attributes["value"];
                if ((theAttrib != null) && !string.IsNullOrEmpty(theAttrib.Value))
                {
                    Int32 theVal = 0;
                    if (Int32.TryParse(theAttrib.Value, out theVal))
                    {
                        ItemValue = (ItemValueEnum)(byte)theVal;
                    }
                }
            }
        }

        private void ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Events from a target this item no longer holds are ignored.
            if (sender == mItem)
            {
                UIAction.DoInvoke(new Action(() =>
                {
                    if (e.PropertyName == "HasColorECG")
                    {
                        var theGroup = mItem as Group;
                        // A group gets colour from its colour-capable ECGs: while it has one, its
                        // initial colour is copied in; once it has none, the colour type is
                        // cleared.
                        if (theGroup != null && theGroup.HasColorECG)
                        {
                            theGroup.InitColor.CopyTo(ColorValue);
                        }
                        else
                        {
                            mColorValue.CurrentType = ColorValueType.None;
                            NotifyPropertyChanged("ColorValue");
                            NotifyPropertyChanged("IsColorItem");
                        }

                    }
                    else if (e.PropertyName == "DefaultColorType" || e.PropertyName == "InitColor")
                    {
                        var theIColorItem = mItem as IColorItem;
                        var theCurrentType = mColorValue.CurrentType;
                        // The previous type is kept so the checks below can tell whether the item
                        // had a real colour before the target's default changed.
                        mColorValue.CurrentType = theIColorItem.DefaultColorType;

                        // When the target's default becomes NoColor, the colour is cleared. If a
                        // real colour was set before, the flags are reset too, which drops
                        // KeepValue, KeepColor and the alternate colour.
                        if (mColorValue.CurrentType == ColorValueType.NoColor)
                        {
                            mColorValue.CurrentType = ColorValueType.None;
                            if (theCurrentType >= ColorValueType.ColorTemperature && theCurrentType != ColorValueType.None)
                            {
                                SettingFlag = SettingFlags.None;
                                NotifyPropertyChanged("IsColorItem");
                            }
                        }
                        // An item that had no colour picks up the target's initial colour once the
                        // new default is a real colour type.
                        if (theCurrentType == ColorValueType.NoColor || theCurrentType == ColorValueType.None)
                        {
                            if (theIColorItem.DefaultColorType >= ColorValueType.ColorTemperature && theIColorItem.DefaultColorType != ColorValueType.None)
                            {
                                theIColorItem.InitColor.CopyTo(ColorValue);
                                NotifyPropertyChanged("IsColorItem");
                            }
                        }


                        NotifyPropertyChanged("ColorValue");
                    }
                    else if (e.PropertyName == "DisplayName" || e.PropertyName == "Name" || e.PropertyName == "Description")
                    {
                        // ItemName shows the target's DisplayName, so any of these name changes
                        // can alter it.
                        NotifyPropertyChanged("ItemName");
                    }
                }));
            }
        }


        /// <summary>
        /// The target's PropertyChanged list holds a reference to this item until it is unhooked,
        /// so without Dispose the item stays reachable from the target.
        /// </summary>
        public override void Dispose()
        {
            if (mItem != null)
            {
                mItem.PropertyChanged -= ItemPropertyChanged;
                // Only the subscription goes; the target belongs to the device and stays.
                mItem = null;
            }
            base.Dispose();
        }
    }
}
