/*
 * Holds one step of an effect: a target item (a Group or an ECG of the device), a level, a colour,
 * setting flags, a delay and a colour fade time. Assigning Item subscribes to the item's
 * PropertyChanged, and for a colour item it seeds the step's colour from the item.
 * ItemPropertyChanged then keeps the colour and the name in step through UIAction.DoInvoke.
 * ToProperty and ToPropertyBytes turn the step into the device's EffectStepProp. ToXml and
 * InitWithXml save and restore it, and InitWithOldXml reads an older layout. Dispose unsubscribes
 * from the item.
 */
using System;
using System.ComponentModel;
using System.Xml;

using Dalie64.DcaApp.Scenes;
using Dalie64.DcaApp.Templates;

using WpfColorPicker.Base;

namespace Dalie64.DcaApp.Effects
{
    /// <summary>
    /// IPersistent is met by ToXml and InitWithXml, and IColorControl by IsColorItem,
    /// SupportedColorTypes, SupportsMultipleColorTypes and ColorValue.
    /// </summary>
    public class EffectStep : ViewModelBase, IPersistent, IColorControl
    {
		
		#region [ private variables ]
		
        /// <summary>
        /// The assigned Group or ECG, or null. The item belongs to the device; the step only
        /// subscribes to its changes.
        /// </summary>
        private ControllerItem mItem;
        /// <summary>
        /// The level as a percentage enum. ItemValue, IntegerValue and the 0..255 Value all read
        /// and write this one field.
        /// </summary>
        private ItemValueEnum mInitialValue;
        /// <summary>
        /// Created once in the constructor and never replaced. The setters and the item handlers
        /// copy into it, so anything bound to ColorValue keeps the same instance.
        /// </summary>
        private ColorValue mColorValue;
        /// <summary>
        /// The KeepColor, KeepValue and UseAlternateColor bits, written as one byte both to the
        /// device and to XML.
        /// </summary>
        private SettingFlags mSettingFlag;
        private TimeSpanEnum mDelay;
        /// <summary>
        /// Stays CFadeIn1 (0) until it is set.
        /// </summary>
        private ColourFadeIn mColorFadeTime;
		#endregion
		
		#region [ constructor ]
        /// <summary>
        /// A new step has no item, 0 %, a delay of 0 s and no flags, and its colour starts as a
        /// value without colour (NoColor).
        /// </summary>
        public EffectStep()
        {
            mColorValue = new ColorValue();
        }
		
		#endregion
		
		#region [ properties ]
		
        public ControllerItem Item
        {
            get
            {
                return mItem;
            }
            set
            {
                // Assigning the same instance again does nothing and raises no notification.
                if (!ReferenceEquals(mItem, value))
                {
                    // The handler is removed from the old item first, so that its later changes no
                    // longer reach this step.
                    if (mItem != null)
                    {
                        mItem.PropertyChanged -= ItemPropertyChanged;
                    }
                    mItem = value;
                    if (mItem != null)
                    {
                        // IsColorItem already reads the new item here, because mItem was set just
                        // above.
                        if (IsColorItem)
                        {
                            // For a Group or an ECG, the item's InitColor overwrites the whole
                            // step colour, including its types. SupportedTypes is then set again
                            // from the item's EtsColorSetting.
                            if (mItem is Group group)
                            {
                                group.InitColor.CopyTo(mColorValue);
                            }
                            else if (mItem is ECG ecg)
                            {
                                ecg.InitColor.CopyTo(mColorValue);
                            }
                            // IsColorItem being true means the item implements IColorItem. Other
                            // colour items keep the step's colour values but get new
                            // SupportedTypes.
                            mColorValue.SupportedTypes = Utils.ToColorValueType((mItem as IColorItem).EtsColorSetting);
                            NotifyPropertyChanged(nameof(ColorValue));
                        }
                        else
                        {
                            // None (0xff) marks a step without colour, which is not the same as
                            // NoColor (0). ToXml then writes no colour attributes.
                            mColorValue.CurrentType = ColorValueType.None;
                        }
                        // The subscription is made only after the colour has been seeded.
                        mItem.PropertyChanged += ItemPropertyChanged;
                    }
                    // These four notifications are raised on every real change, also when the new
                    // value is null.
                    NotifyPropertyChanged(nameof(Item));
                    NotifyPropertyChanged(nameof(ItemName));
                    NotifyPropertyChanged(nameof(ItemIndex));
                    NotifyPropertyChanged(nameof(ItemType));
                }
            }
        }

        /// <summary>
        /// DevECG.UNASSIGNED_ADDR when there is no item. ToXml writes itemindex only when the index
        /// is 0 or more.
        /// </summary>
        public int ItemIndex => (mItem != null) ? mItem.Index : DevECG.UNASSIGNED_ADDR;

        public Type ItemType => (mItem != null) ? mItem.GetType() : null;

        public string ItemName => (mItem != null) ? mItem.DisplayName : string.Empty;

        /// <summary>
        /// The item must implement IColorItem and also have a non-zero EtsColorSetting.
        /// </summary>
        public bool IsColorItem => (mItem is IColorItem item) && ((int)item.EtsColorSetting != 0);

        /// <summary>
        /// Every set raises a notification, even when the value is the same.
        /// </summary>
        public ColourFadeIn ColorFadeTime
        {
            get
            {
                return mColorFadeTime;
            }
            set
            {
                mColorFadeTime = value;
                NotifyPropertyChanged(nameof(ColorFadeTime));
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
                // The incoming value is copied into the existing instance. A null value only
                // raises the notification again.
                if (value != null)
                {
                    value.CopyTo(mColorValue);
                    // UseAlternateColor is set only when the item supports several colour types
                    // and the chosen type is not ColorTemperature. For example, with temperature
                    // and XY supported, choosing XY sets the flag and choosing temperature clears
                    // it.
                    UseAlternateColor = SupportsMultipleColorTypes && ((mColorValue.CurrentType != ColorValueType.ColorTemperature));
                }
                NotifyPropertyChanged(nameof(ColorValue));
            }
        }

        public TimeSpanEnum Delay
        {
            get
            {
                return mDelay;
            }
            set
            {
                if (mDelay != value)
                {
                    mDelay = value;
                    NotifyPropertyChanged(nameof(Delay));
                }
            }
        }

        /// <summary>
        /// Value is derived from the same field, so a change here also notifies Value.
        /// </summary>
        public ItemValueEnum ItemValue
        {
            get
            {
                return mInitialValue;
            }
            set
            {
                if (value != mInitialValue)
                {
                    mInitialValue = value;
                    NotifyPropertyChanged(nameof(ItemValue));
                    NotifyPropertyChanged(nameof(Value));
                }
            }
        }

        /// <summary>
        /// A raw integer cast with no range check and no notification. ToXml writes this number.
        /// </summary>
        public int IntegerValue
        {
            get
            {
                return (int)mInitialValue;
            }
            set
            {
                mInitialValue = (ItemValueEnum)value;
            }
        }

        /// <summary>
        /// KeepValue and KeepColor exclude each other. Setting one to true clears the other through
        /// its setter, which raises that setter's own notification. Clearing never touches the
        /// other flag, so the two setters cannot call each other in a loop.
        /// </summary>
        public bool KeepValue
        {
            get
            {
                return mSettingFlag.HasFlag(SettingFlags.KeepValue);
            }
            set
            {
                if (value != mSettingFlag.HasFlag(SettingFlags.KeepValue))
                {
                    if (value)
                    {
                        mSettingFlag |= SettingFlags.KeepValue;
                        KeepColor = false;
                    }
                    else
                    {
                        mSettingFlag &= ~SettingFlags.KeepValue;
                    }
                    NotifyPropertyChanged(nameof(KeepValue));
                }
            }
        }

        public bool KeepColor
        {
            get
            {
                return mSettingFlag.HasFlag(SettingFlags.KeepColor);
            }
            set
            {
                if (value != mSettingFlag.HasFlag(SettingFlags.KeepColor))
                {
                    if (value)
                    {
                        mSettingFlag |= SettingFlags.KeepColor;
                        KeepValue = false;
                    }
                    else
                    {
                        mSettingFlag &= ~SettingFlags.KeepColor;
                    }
                    NotifyPropertyChanged(nameof(KeepColor));
                }
            }
        }

        /// <summary>
        /// Replaces all bits at once and does not enforce that KeepValue and KeepColor exclude each
        /// other. It notifies KeepValue and KeepColor but not UseAlternateColor.
        /// </summary>
        public SettingFlags SettingFlag
        {
            get
            {
                return mSettingFlag;
            }
            set
            {
                if (value != mSettingFlag)
                {
                    mSettingFlag = value;
                    NotifyPropertyChanged(nameof(KeepValue));
                    NotifyPropertyChanged(nameof(KeepColor));
                    NotifyPropertyChanged(nameof(SettingFlag));
                }
            }
        }

        public ColorValueType ActiveColorType
        {
            get
            {
                // This tests only for IColorItem, not IsColorItem, so an item whose
                // EtsColorSetting is 0 is still passed to Utils.
                if(Item is IColorItem)
                {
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
                    NotifyPropertyChanged(nameof(UseAlternateColor));
                }
            }
        }

        /// <summary>
        /// The level on a 0..255 scale. The getter multiplies the percentage by 2.55 and rounds, so
        /// 100 % gives 255 and 0 % gives 0. The setter computes round(v * 100 / 255): 128 gives 50,
        /// but 30 gives 11.76, which rounds to 12, a percentage with no named member. The setter
        /// notifies on every call.
        /// </summary>
        public byte Value
        {
            get
            {
                return (byte)Math.Round((int)mInitialValue * 2.55f);
            }
            set
            {
                mInitialValue = (ItemValueEnum)((byte)Math.Round(value * 100f / 255f));
                NotifyPropertyChanged(nameof(Value));
                NotifyPropertyChanged(nameof(ItemValue));
            }
        }
		#endregion

		#region [ public member functions ]
		public virtual ETSParameters.EffectStepProp ToProperty()
        {
            // The same as ToProperty(0).
            return ToProperty(0);
        }
        public virtual ETSParameters.EffectStepProp ToProperty(int theEffectIndex)
        {
            // Groups keep their index and ECGs are moved up by 16, so group 3 becomes 3 and ECG 3
            // becomes 19. The level is sent as Value (0..255). Delay is its number of seconds, and
            // FadeTime is the enum's code, for example CFadeIn60 gives 14.
            return new ETSParameters.EffectStepProp()
            {
                Index = (byte)theEffectIndex,
                ItemIndex = (byte)(ItemIndex + ((Item is Group) ? 0 : 16)),
                InitialVal = Value,
                ColorVal = Utils.ColorToProperty(ColorValue, Utils.ColorScaleMode.ScaleNormal),
                Flags = (byte)SettingFlag,
                Delay = (byte)mDelay,
                FadeTime = (byte)ColorFadeTime,
            };
        }
        public virtual byte[] ToPropertyBytes()
        {
            // Serialises ToProperty(0) with Utils.ToByteArray.
            return Utils.ToByteArray(ToProperty(0));
        }
        public virtual byte[] ToPropertyBytes(int theEffectIndex)
        {
            return Utils.ToByteArray(ToProperty(theEffectIndex));
        }
        public virtual XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            // The element is named after the runtime type, and InitWithXml accepts only an element
            // with that same name.
            XmlElement result = doc.CreateElement(GetType().Name);
            XmlAttribute att = null;

            if (ItemType != null)
            {
                att = doc.CreateAttribute("itemtype");
                att.Value = Item.GetType().FullName;
                result.Attributes.Append(att);
            }

            // A typical result is itemtype full name, itemindex 3, value 50, setting 4, color-type
            // 2, color "2700;0;0;0", fadetime 14, delay 5.
            if (ItemIndex >= 0)
            {
                att = doc.CreateAttribute("itemindex");
                att.Value = ItemIndex.ToString();
                result.Attributes.Append(att);
            }
            att = doc.CreateAttribute("value");
            att.Value = IntegerValue.ToString();
            result.Attributes.Append(att);
            att = doc.CreateAttribute("setting");
            att.Value = ((byte)SettingFlag).ToString();
            result.Attributes.Append(att);
            // The "> 0" test excludes NoColor (0), and the None test excludes 0xff. So the colour
            // is written only for a real colour type.
            if(mColorValue.CurrentType != ColorValueType.None && (int)mColorValue.CurrentType > 0)
            {
                att = doc.CreateAttribute("color-type");
                att.Value = Convert.ToString((int)mColorValue.CurrentType);
                result.Attributes.Append(att);

                att = doc.CreateAttribute("color");
                att.Value = mColorValue.ToCsvString();
                result.Attributes.Append(att);
            }
            att = doc.CreateAttribute("fadetime");
            att.Value = ((byte)ColorFadeTime).ToString();
            result.Attributes.Append(att);

            att = doc.CreateAttribute("delay");
            att.Value = ((int)mDelay).ToString();
            result.Attributes.Append(att);

            return result;
        }
        public virtual void InitWithXml(DeviceWrapper theDevice, XmlElement element)
        {
            // Group is the type assumed when the itemtype attribute is missing or empty.
            Type itemType = typeof(Group);
            int itemIndex = -1;

            // An element with another name is ignored, and the step is left unchanged.
            if ((element == null) || (element.Name != GetType().Name))
            {
                return;
            }

            var att = element.Attributes["itemtype"];
            if (att != null)
            {
                if (!string.IsNullOrEmpty(att.Value))
                {
                    try
                    {
                        // Type.GetType returns null for a name it cannot find, and then no item is
                        // assigned. When it throws, the type is guessed from the end of the name
                        // instead.
                        itemType = Type.GetType(att.Value);
                    }
                    catch
                    {
                        itemType = att.Value.EndsWith("ECG") ? typeof(ECG) : typeof(Group);
                    }
                }
            }
            att = element.Attributes["itemindex"];
            if (att != null)
            {
                if(!string.IsNullOrEmpty(att.Value) && int.TryParse(att.Value, out int value))
                {
                    itemIndex = value;
                }
            }
            // Only group indices 0..15 and ECG indices 0..63 are looked up in the device. Any
            // other type or index leaves Item as it was.
            if ((itemIndex >= 0) && (itemType != null))
            {
                if((itemType == typeof(Group)) && (itemIndex < 16))
                {
                    Item = theDevice.Groups[itemIndex];
                }
                else if((itemType == typeof(ECG)) && itemIndex < 64)
                {
                    Item = theDevice.ECGs[itemIndex];
                }
            }
            // The value, setting and colour are read only when an item is assigned, which may be
            // an item from before this call.
            if(mItem != null)
            {
                att = element.Attributes["value"];
                if (att != null)
                {
                    if (!string.IsNullOrEmpty(att.Value) && int.TryParse(att.Value, out int value))
                    {
                        // The number is cut to a byte first, so 300 becomes 44.
                        ItemValue = (ItemValueEnum)((byte)value);
                    }
                }
                att = element.Attributes["setting"];
                if (att != null)
                {
                    if (!string.IsNullOrEmpty(att.Value) && int.TryParse(att.Value, out int value))
                    {
                        // Goes through SettingFlag, so KeepValue and KeepColor are not made
                        // exclusive here.
                        SettingFlag = (SettingFlags)((byte)value);
                    }
                }
                att = element.Attributes["color-type"];
                if (att != null)
                {
                    if (!string.IsNullOrEmpty(att.Value) && int.TryParse(att.Value, out int value))
                    {
                        if(mItem is IColorItem colorItem)
                        {
                            // The colour is applied only when the stored type suits the item's
                            // setting. CurrentType must be set before FromStrings, because the
                            // type decides how the fields are read.
                            if (Utils.IsCompatible(colorItem.EtsColorSetting, (ColorValueType)value))
                            {
                                mColorValue.CurrentType = (ColorValueType)value;

                                att = element.Attributes["color"];
                                if (att != null)
                                {
                                    if (!string.IsNullOrEmpty(att.Value))
                                    {
                                        // ToCsvString separates its fields with ';'.
                                        mColorValue.FromStrings(att.Value.Split(';'));
                                    }
                                }
                                mColorValue.SupportedTypes = Utils.ToColorValueType(colorItem.EtsColorSetting);
                            }
                        }
                    }
                }
            }
            // The fade time and the delay are read even when no item was found. Enum.TryParse
            // accepts both the numbers that ToXml writes and the member names.
            att = element.Attributes["fadetime"];
            if (att != null)
            {
                if (!string.IsNullOrEmpty(att.Value) && Enum.TryParse(att.Value, false, out ColourFadeIn value))
                {
                    ColorFadeTime = value;
                }
            }
            att = element.Attributes["delay"];
            // The time attribute is used when delay is missing or empty.
            if ((att == null) || string.IsNullOrEmpty(att.Value))
            {
                att = element.Attributes["time"]; // persistency to old versions
            }
            if (att != null)
            {
                if (!string.IsNullOrEmpty(att.Value) && Enum.TryParse(att.Value, false, out TimeSpanEnum value))
                {
                    // Set through the field, so no Delay notification is raised.
                    mDelay = value;
                }
            }
        }
        /// <summary>
        /// Reads the older layout, where the itemtype is matched only by the end of its name. An
        /// element whose type ends in Delay is a pure pause: only its time is read, and the method
        /// returns.
        /// </summary>
        public virtual void InitWithOldXml(DeviceWrapper theDevice, XmlElement element)
        {
            Type itemType = null;
            int itemIndex = -1;

            if ((element == null) || (element.Name != GetType().Name))
            {
                return;
            }

            var att = element.Attributes["itemtype"];
            if (att != null)
            {
                if (!string.IsNullOrEmpty(att.Value))
                {
                    if (att.Value.EndsWith("ECG"))
                    {
                        itemType = typeof(ECG);
                    }
                    else if (att.Value.EndsWith("Group"))
                    {
                        itemType = typeof(Group);
                    }
                    else if (att.Value.EndsWith("Delay"))
                    {
                        att = element.Attributes["time"];
                        if (att != null)
                        {
                            if (!string.IsNullOrEmpty(att.Value) && Enum.TryParse(att.Value, false, out TimeSpanEnum value))
                            {
                                mDelay = value;
                            }
                        }
                        return;
                    }
                }
            }
            att = element.Attributes["itemindex"];
            if (att != null)
            {
                if (!string.IsNullOrEmpty(att.Value) && int.TryParse(att.Value, out int value))
                {
                    itemIndex = value;
                }
            }
            // An unknown or missing itemtype leaves itemType null, so no item is assigned.
            if ((itemIndex >= 0) && (itemType != null))
            {
                if ((itemType == typeof(Group)) && (itemIndex < 16))
                {
                    Item = theDevice.Groups[itemIndex];
                }
                else if ((itemType == typeof(ECG)) && itemIndex < 64)
                {
                    Item = theDevice.ECGs[itemIndex];
                }
            }
            // Only the level is restored from this layout. The setting, colour and fade time keep
            // their current values.
            if (mItem != null)
            {
                att = element.Attributes["value"];
                if (att != null)
                {
                    if (!string.IsNullOrEmpty(att.Value) && int.TryParse(att.Value, out int value))
                    {
                        ItemValue = (ItemValueEnum)((byte)value);
                    }
                }
            }
		}
		#endregion
		
		#region [ private member functions ]
        private void ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Events from any object other than the current item are ignored, for example a late
            // event from an item that was replaced.
            if (ReferenceEquals(sender, mItem))
            {
                UIAction.DoInvoke(() =>
                {
                    // A group that gains a colour ECG gets its InitColor copied into the step. A
                    // group that loses it sets the step to None.
                    if (e.PropertyName == nameof(Group.HasColorECG))
                    {
                        if (mItem is Group group && group.HasColorECG)
                        {
                            group.InitColor.CopyTo(ColorValue);
                        }
                        else
                        {
                            mColorValue.CurrentType = ColorValueType.None;
                            NotifyPropertyChanged(nameof(ColorValue));
                            NotifyPropertyChanged(nameof(IsColorItem));
                        }
                    }
                    else if ((e.PropertyName == nameof(ECG.DefaultColorType)) || (e.PropertyName == nameof(ECG.InitColor)))
                    {
                        // Three cases follow. If the default type becomes NoColor after a real
                        // type, CurrentType becomes None and every flag is cleared. If the old
                        // type was None or NoColor and a real default arrives, the item's
                        // InitColor is copied. Otherwise, say XY to RGB, only CurrentType changes
                        // and the stored values stay.
                        var colorItem = mItem as IColorItem;
                        ColorValueType oldType = mColorValue.CurrentType;
                        mColorValue.CurrentType = colorItem.DefaultColorType;
                        if (mColorValue.CurrentType == ColorValueType.NoColor)
                        {
                            mColorValue.CurrentType = ColorValueType.None;
                            if ((int)oldType > 0 && (oldType != ColorValueType.None))
                            {
                                // This clears KeepValue and KeepColor as well, not only
                                // UseAlternateColor.
                                SettingFlag = SettingFlags.None; // mind resetting UseAlternatecolor, color will be changed to default color type
                                NotifyPropertyChanged(nameof(IsColorItem));
                            }
                        }
                        if (((int)oldType == 0) || (oldType == ColorValueType.None))
                        {
                            if (((int)colorItem.DefaultColorType > 0) && ((colorItem.DefaultColorType != ColorValueType.None)))
                            {
                                colorItem.InitColor.CopyTo(ColorValue);
                                NotifyPropertyChanged(nameof(IsColorItem));
                            }
                        }
                        NotifyPropertyChanged(nameof(ColorValue));
                    }
                    else if ((e.PropertyName == nameof(Group.DisplayName)) || (e.PropertyName  == nameof(Group.Name)) || (e.PropertyName == nameof(Group.Description)))
                    {
                        NotifyPropertyChanged(nameof(ItemName));
                    }
                });
            }
        }
        #endregion
        /// <summary>
        /// Unsubscribes from the assigned item; the item belongs to the device and stays.
        /// </summary>
        public override void Dispose()
        {
            // After this, ItemName, ItemIndex and ItemType return their no-item values. No
            // notification is raised.
            if(mItem != null)
            {
                mItem.PropertyChanged -= ItemPropertyChanged;
                mItem = null;
            }
            base.Dispose();
        }
    }
}
