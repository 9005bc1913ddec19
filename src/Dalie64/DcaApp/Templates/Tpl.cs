/*
 * Represents one numbered device template as a WPF view model. The template holds a mode, a
 * description and flags, a set of member groups and ECGs, and a list of timed commands. Every
 * property notification and every change to either collection marks the template dirty, unless
 * mIgnoreDirtyEvents is set. A dirty template raises the device's HasDirtyTemplate flag. Members
 * can be exchanged as a bit-flag byte block, the whole template as XML, and commands as
 * semicolon-separated CSV lines. Once an ETS parameter is attached through EtsParamMode, Mode is
 * kept in step with it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Xml;
using System.IO;

using System.Collections.Specialized;
using System.Collections.ObjectModel;

using System.Text;

using System.Runtime.CompilerServices;

using Knx.Ets.Sdk.Project;

using Dalie64.Localization;

using WpfColorPicker.Base;

namespace Dalie64.DcaApp.Templates
{
	public class Tpl : ViewModelBase
	{
		#region Fields

		private DeviceWrapper mDevice;

		/// <summary>
		/// While true, NotifyPropertyChanged and the collection handler do not mark the template
		/// dirty, and the IsDirty setter does nothing. It is set during construction, during the
		/// IsActive refresh and while loading from XML.
		/// </summary>
		private Boolean mIgnoreDirtyEvents;
		private Boolean mWantMidnightReset;

		private TplMode mMode;
		/// <summary>
		/// When non-null, each Mode change writes the mode as Int32 into this parameter's Value.
		/// </summary>
		private ParameterInstanceRef mEtsParamMode;

		private Boolean mIsDirty;
		private Boolean mIsOverwritable;

		private String mDescription;

		#endregion


		public Tpl(DeviceWrapper theDevice, int TheIndex)
		{
			// Dirty marking is suppressed so that the initial assignments below do not flag a
			// fresh template as changed.
			mIgnoreDirtyEvents = true;

			mDevice = theDevice;

			mDescription = String.Empty;
			Index = TheIndex;

			Commands = new ObservableCollectionEx<TplCmd>();
			Commands.CollectionChanged += Notify_CollectionChanged;

			Members = new ObservableCollection<ControllerItem>();
			Members.CollectionChanged += Notify_CollectionChanged;

			// The field is set to Disabled first so that the Enabled assignment goes through the
			// setter's change check. mEtsParamMode is still null at this point, so nothing is
			// written to a parameter.
			mMode = TplMode.Disabled;
			Mode = TplMode.Enabled;

			mEtsParamMode = null;

			mIsOverwritable = false;
			mWantMidnightReset = true;

			mIsDirty = false;

			mIgnoreDirtyEvents = false;
		}


		#region Properties


		/// <summary>
		/// Zero-based position of the template. Name shows it plus one, and ToExtendedXml writes it
		/// as the "index" attribute.
		/// </summary>
		public int Index { get; private set; }


		public ObservableCollection<TplCmd> Commands { get; private set; }

		public ObservableCollection<ControllerItem> Members { get; private set; }


		public TplMode Mode
		{
			get { return mMode; }
			set
			{
				if (value != mMode)
				{
					mMode = value;
					if (mEtsParamMode != null) mEtsParamMode.Value = (Int32)mMode;
					NotifyPropertyChanged();
				}
			}
		}

		public ParameterInstanceRef EtsParamMode
		{
			get { return mEtsParamMode; }
			set
			{
				if (value != mEtsParamMode)
				{
					mEtsParamMode = value;
					if (mEtsParamMode != null)
					{
						// On attaching, the parameter's value wins. It is parsed straight into
						// mMode, bypassing the Mode setter so the value is not written back. The
						// following notification marks the template dirty unless suppressed.
						int _mode = Convert.ToInt32(mEtsParamMode.Value);
						if (_mode != (int)mMode)
						{
							Enum.TryParse<TplMode>(_mode.ToString(), out mMode);
							NotifyPropertyChanged("Mode");
						}
					}
				}
			}
		}

		// read-only on template list, when resetting the template list item
		// read-write on Debug.ActiveTemplate binding
		public Boolean IsActive
		{
			// True only when the device exists and its ActiveTemplate is this very instance.
			get { return ((mDevice != null) && (this == mDevice.ActiveTemplate)); }
			set // isActive re-triggered at context menu entry, because we set the isChecked property via XAML binding after performing popup operation with remainig WPF elements disabled
			{
				// The assigned value is ignored. The setter only re-raises notifications, with
				// dirty marking off, so bindings refresh without the template counting as changed.
				// "Item[,]" refreshes every binding to the two-argument indexer.
				mIgnoreDirtyEvents = true;

				NotifyPropertyChanged("IsActive");
				NotifyPropertyChanged("DisplayName");

				NotifyPropertyChanged("Mode");
				NotifyPropertyChanged("Item[,]");

				mIgnoreDirtyEvents = false;
			}
		}

		// We keep a dirty template list in Device with binding of IsDirty! This relies on HasDirtyTemplate flag set before HasDirtyTemplate is evaluated!
		// Init (IsDirty == false) does not set Device.HasDirtyTemplate = true, Load and ActiveTemplate property change may set Device.HasDirtyTemplate = true
		public Boolean IsDirty
		{
			get { return mIsDirty; }
			set
			{
				// While suppressed, even an assignment of false is dropped.
				if (!mIgnoreDirtyEvents)
				{
					if (mIsDirty != value)
					{
						mIsDirty = value;
						NotifyPropertyChanged();
					}
					// This only ever raises the device flag. It is checked on every dirty
					// assignment, not only on a transition, and clearing the flag is left to the
					// device.
					if (mIsDirty && !mDevice.HasDirtyTemplate) mDevice.HasDirtyTemplate = true;
				}
			}
		}

		public Boolean IsOverwritable
		{
			get { return mIsOverwritable; }
			set
			{
				if (mIsOverwritable != value)
				{
					mIsOverwritable = value;
					NotifyPropertyChanged();
				}
			}
		}


		public Boolean WantMidnightReset
		{
			get { return mWantMidnightReset; }
			set
			{
				if (mWantMidnightReset != value)
				{
					mWantMidnightReset = value;
					NotifyPropertyChanged();
				}
			}
		}


		public String Name
		{
			get
			{
				// we keep the name arbitrary
				int _indexName = Index + 1;
				// For example, Index 2 with the default text gives "Template 3".
				return XmlLangDictionary.Get("TEMPLATE", "Template ") + _indexName.ToString();
			}
		}

		public virtual String Description
		{
			get { return mDescription; }
			set
			{
				if (value != mDescription)
				{
					mDescription = value;
					NotifyPropertyChanged();
					NotifyPropertyChanged("DisplayName");
				}
			}
		}

		public virtual String DisplayName
		{
			get
			{
				// The description is appended only when it is non-empty and the template is not
				// active. For example, Index 2 with the description "Evening" shows "Template 3
				// (Evening)" while inactive and "Template 3" while active.
				Boolean _addDescription = (!string.IsNullOrEmpty(mDescription) && (!IsActive));
				return (Name + (_addDescription ? (" (" + mDescription + ")") : ""));
			}
		}

		#endregion


		#region WPF Controller Indexer - Member State

		/// <summary>Indexer for WPF to get/set the member state of a group or ECG assigned to this template</summary>
		/// <param name="theIndex">the group or ECG index</param>
		/// <param name="theBulk">0 - groups, 1 - ECGs</param>
		/// <returns>A nullable Boolean: true for assigned, false for not assigned</returns>
		public Boolean? this[int theIndex, int theBulk]
		{
			get
			{
				// theBulk 0 selects Groups; any other value selects ECGs. The getter returns true
				// or false, never null.
				return (theBulk == 0) ? Members.Contains(mDevice.Groups[theIndex]) : Members.Contains(mDevice.ECGs[theIndex]);

			}
			set
			{
				// Null is ignored. Adding skips an item already present, and removing an absent
				// item does nothing. The Members change also reaches Notify_CollectionChanged,
				// which marks the template dirty.
				if (value != null)
				{
					ControllerItem _item = (theBulk == 0) ? mDevice.Groups[theIndex] : (ControllerItem)mDevice.ECGs[theIndex];

					if (value.Value)
					{
						if (!Members.Contains(_item)) Members.Add(_item);
					}
					else
					{
						Members.Remove(_item);
					}

					NotifyPropertyChanged("Item[,]");
					NotifyPropertyChanged("HasMembers");
				}
			}
		}

		/// <summary>Indexer for the fast material check</summary>
		/// <param name="theIndex">0..15 for groups, 16..31 for ECGs</param>
		/// <returns>nullable Boolean to indicate the member state</returns>
		public Boolean? this[int theIndex]
		{
			get
			{
				// The flat index puts groups first and ECGs after them. If MAX_GROUP_COUNT were
				// 16, index 20 would map to ECG 4. Out-of-range indexes read as false and are
				// ignored on write.
				if ((theIndex >= 0) && (theIndex < Group.MAX_GROUP_COUNT)) return this[theIndex, 0];
				if ((theIndex >= Group.MAX_GROUP_COUNT) && (theIndex < (Group.MAX_GROUP_COUNT + DevECG.MAX_ECG_COUNT))) return this[theIndex - Group.MAX_GROUP_COUNT, 1];

				return false;
			}
			set
			{
				if ((theIndex >= 0) && (theIndex < Group.MAX_GROUP_COUNT)) this[theIndex, 0] = value;
				if ((theIndex >= Group.MAX_GROUP_COUNT) && (theIndex < (Group.MAX_GROUP_COUNT + DevECG.MAX_ECG_COUNT))) this[theIndex - Group.MAX_GROUP_COUNT, 1] = value;
			}
		}

		public Boolean HasMembers
		{
			get { return ((Members != null) && (Members.Count > 0)); }
		}

		#endregion

		public Boolean HasCommands
		{
			get { return ((Commands != null) && (Commands.Count > 0)); }
		}

		public Visibility ShowHasItems
		{
			get { return (this.Commands.Count > 0) ? Visibility.Visible : Visibility.Hidden; }
		}


		#region Methods

		/// <summary>
		/// Same add/remove rules as the indexer, but this raises no "Item[,]" or HasMembers
		/// notification. Only the collection handler runs.
		/// </summary>
		public void SetMember(ControllerItem theItem, Boolean? theState)
		{
			if ((theItem != null) && (theState != null))
			{
				if (theState.Value)
				{
					if (!Members.Contains(theItem)) Members.Add(theItem);
				}
				else
				{
					Members.Remove(theItem);
				}
			}
		}

		public void SetMember(int theIndex, Boolean? theState)
		{
			// Indexes at or above MAX_GROUP_COUNT are taken as ECGs, shifted down by
			// MAX_GROUP_COUNT.
			if (theIndex < Group.MAX_GROUP_COUNT)
			{
				this[theIndex, 0] = theState;
			}
			else
			{
				this[theIndex - Group.MAX_GROUP_COUNT, 1] = theState;
			}
		}

		/// <summary>
		/// Packs the members into the device's assignment flag bytes. For a group, the byte is
		/// index &gt;&gt; 3 and the bit is index &amp; 7. ECGs start two bytes later. For example,
		/// group 10 sets 0x04 in byte 1, and ECG 3 sets 0x08 in byte 2.
		/// </summary>
		public byte[] GetMemberBytes()
		{
			byte[] _flags = new byte[DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeColourC_Assign)];
			Array.Clear(_flags, 0, _flags.Length);

			if (Members.Count > 0)
			{
				foreach (ControllerItem _item in Members)
				{
					int _itemIndex = _item.Index;

					int _flagsIndex = _itemIndex >> 3;
					int _flagsMask = 1 << (_itemIndex & 7);

					if (_item is ECG) _flagsIndex += 2;

					_flags[_flagsIndex] |= (byte)_flagsMask;
				}
			}

			return _flags;
		}

		/// <summary>
		/// TheMembers holds one block of flag bytes per template, back to back. TheIndex picks the
		/// block starting at TheIndex * byteCount. Bytes 0 and 1 map to groups and later bytes to
		/// ECGs, mirroring GetMemberBytes. Existing members are cleared first.
		/// </summary>
		public void SetMembers(byte[] TheMembers, int TheIndex)
		{
			Members.Clear();

			int _byteCount = DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeColourC_Assign);
			int _baseOffset = TheIndex * _byteCount;
			
			for (int _i = 0; _i < _byteCount; _i++)
			{
				if (TheMembers[_baseOffset + _i] != 0)
				{
					bool _isGroup = (_i < 2);

					for (int _j = 0; _j < 8; _j++)
					{
						byte _mask = (byte)(1 << _j);
						if ((TheMembers[_baseOffset + _i] & _mask) != 0)
						{
							if (_isGroup)
							{
								Members.Add(mDevice.Groups[_i * 8 + _j]);
							}
							else
							{
								Members.Add(mDevice.ECGs[(_i - 2) * 8 + _j]);
							}
						}
						// Stops early once the mask exceeds the byte, since no higher bit can be
						// set. For byte 0x05, bits 0 and 2 are added, then at bit 3 the mask 8 > 5
						// ends the loop.
						if (_mask > TheMembers[_baseOffset + _i]) break;
					}
				}
			}
		}

		/// <summary>Sort the command list by function type</summary>
		public void SortByFunc()
		{
			// disable collection changed event
			if (Commands.Count > 1)
			{
				// The handler is detached so that Clear and the re-adds neither mark the template
				// dirty nor toggle HasCommands and ShowHasItems. The count is the same before and
				// after. Bindings still see the collection's own change events.
				Commands.CollectionChanged -= Notify_CollectionChanged;
				
				// sort a list
				List<TplCmd> _cmds = new List<TplCmd>();
				// ObservableCollection has no Sort, so the commands are copied into a List, sorted
				// there and copied back.
				foreach (TplCmd _cmd in Commands) _cmds.Add(_cmd);
				_cmds.Sort(delegate(TplCmd _left, TplCmd _right)
				{
					// The order is function number ascending, then hour, then minute. List.Sort is
					// not stable, so commands with equal keys may change places.
					if ((byte)_left.CmdFunc != (byte)_right.CmdFunc) return ((byte)_left.CmdFunc < (byte)_right.CmdFunc) ? -1 : 1;
					if (_left.CmdHour != _right.CmdHour) return (_left.CmdHour < _right.CmdHour) ? -1 : 1;
					if (_left.CmdMinute != _right.CmdMinute) return (_left.CmdMinute < _right.CmdMinute) ? -1 : 1;
					return 0;
				});

				// copy the sorted cmds back
				Commands.Clear();
				foreach (TplCmd _cmd in _cmds) Commands.Add(_cmd);

				// reenable collection changed event
				Commands.CollectionChanged += Notify_CollectionChanged;
			}
		}

		/// <summary>Sort the command list by daytime</summary>
		public void SortByTime()
		{
			// disable collection changed event
			if (Commands.Count > 1)
			{
				Commands.CollectionChanged -= Notify_CollectionChanged;

				// sort
				List<TplCmd> _cmds = new List<TplCmd>();
				foreach (TplCmd _cmd in Commands) _cmds.Add(_cmd);
				// The order is hour, then minute, then function number.
				_cmds.Sort(delegate(TplCmd _left, TplCmd _right)
				{
					if (_left.CmdHour != _right.CmdHour) return (_left.CmdHour < _right.CmdHour) ? -1 : 1;
					if (_left.CmdMinute != _right.CmdMinute) return (_left.CmdMinute < _right.CmdMinute) ? -1 : 1;
					if ((byte)_left.CmdFunc != (byte)_right.CmdFunc) return ((byte)_left.CmdFunc < (byte)_right.CmdFunc) ? -1 : 1;
					return 0;
				});

				// copy sorted back
				Commands.Clear();
				foreach (TplCmd _cmd in _cmds) Commands.Add(_cmd);

				// reenable collection changed event
				Commands.CollectionChanged += Notify_CollectionChanged;
			}
		}

		#endregion


		#region Xml Handling

		public virtual XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
		{
			// Uses the current IsDirty. ToExtendedXml lets a caller store a different dirty state.
			return ToExtendedXml(theDevice, doc, IsDirty);
		}

		public XmlElement ToExtendedXml(DeviceWrapper theDevice, XmlDocument doc, Boolean isDirtyState)
		{
			// The element is named after the runtime type, so a derived class writes its own
			// element name. InitWithXml does not check this name.
			XmlElement _elemTemplate = doc.CreateElement(this.GetType().Name);

			XmlAttribute _attrib = null;

			_attrib = doc.CreateAttribute("index");
			_attrib.Value = Index.ToString();
			_elemTemplate.Attributes.Append(_attrib);

			_attrib = doc.CreateAttribute("mode");
			_attrib.Value = Mode.ToString(); // don't store the dependent binary value
			_elemTemplate.Attributes.Append(_attrib);

			_attrib = doc.CreateAttribute("isDirty");
			_attrib.Value = isDirtyState.ToString();
			_elemTemplate.Attributes.Append(_attrib);

			_attrib = doc.CreateAttribute("isOverwritable");
			_attrib.Value = IsOverwritable.ToString();
			_elemTemplate.Attributes.Append(_attrib);

			_attrib = doc.CreateAttribute("resetOnMidnight");
			_attrib.Value = WantMidnightReset.ToString();
			_elemTemplate.Attributes.Append(_attrib);

			_attrib = doc.CreateAttribute("description");
			_attrib.Value = Description;
			_elemTemplate.Attributes.Append(_attrib);

			XmlElement _elemMembers = doc.CreateElement("Members");
			if (Members.Count > 0)
			{
				foreach (ControllerItem _item in Members)
				{
					XmlElement _elemMember = doc.CreateElement("TplItem");

					_attrib = doc.CreateAttribute("itemtype");
					// Holds the full type name. InitWithXml only tests whether it ends with
					// "Group" and treats anything else as an ECG.
					_attrib.Value = _item.GetType().ToString();
					_elemMember.Attributes.Append(_attrib);
					_attrib = doc.CreateAttribute("itemindex");
					_attrib.Value = _item.Index.ToString();
					_elemMember.Attributes.Append(_attrib);

					_elemMembers.AppendChild(_elemMember);
				}
			}
			_elemTemplate.AppendChild(_elemMembers);

			XmlElement _elemCmds = doc.CreateElement("Commands");
			if (Commands.Count > 0)
			{
				foreach (TplCmd _cmd in Commands)
				{
					// Each command serialises itself and its child element is appended in list
					// order.
					_elemCmds.AppendChild(_cmd.ToXml(theDevice, doc));
				}
			}
			_elemTemplate.AppendChild(_elemCmds);

			return _elemTemplate;
		}

		/// <summary>
		/// Reads a template from XML in this order: dirty marking off, the device's command count
		/// reduced, mode and description, then members and commands rebuilt inside
		/// UIAction.DoInvoke, then the flags. Dirty marking is restored before IsDirty is set last.
		/// Any exception is swallowed.
		/// </summary>
		public virtual void InitWithXml(DeviceWrapper theDevice, XmlElement element)
		{
			try
			{
				int _cmdCount = Commands.Count;

				mIgnoreDirtyEvents = true;
				// The existing commands are taken off the device's total, because Commands is
				// cleared below and each loaded command adds 1 back.
				theDevice.UpdateTplCmdCount(-_cmdCount, false);

				XmlAttribute _attrib = element.Attributes["mode"];
				TplMode _mode;
				if ((_attrib != null) && !string.IsNullOrEmpty(_attrib.Value) && Enum.TryParse(_attrib.Value, true, out _mode))
				{
					// Goes through the setter, so an attached ETS parameter is updated too. A
					// missing or unparsable mode keeps the current one.
					Mode = _mode;
				}

				_attrib = element.Attributes["description"];
				if ((_attrib != null) && !string.IsNullOrEmpty(_attrib.Value))
				{
					Description = _attrib.Value;
				}
				else
				{
					// A missing or empty description clears the current one.
					Description = string.Empty;
				}

				UIAction.DoInvoke(() =>
				{
					// perform high frequent list updates acquiring the application dispatchers UI thread

					Members.Clear();
					Commands.Clear();

					foreach (XmlElement _el in element.ChildNodes)
					{
						if (_el.Name.Equals("Members", StringComparison.InvariantCultureIgnoreCase))
						{
							if (_el.HasChildNodes)
							{
								foreach (XmlElement _items in _el.SelectNodes("TplItem"))
								{
									XmlAttribute _itemIndex = _items.Attributes["itemindex"];
									int _memberIndex;
									if ((_itemIndex != null) && !String.IsNullOrEmpty(_itemIndex.Value) &&
										Int32.TryParse(_itemIndex.Value, out _memberIndex) && (_memberIndex >= 0))
									{
										_itemIndex = _items.Attributes["itemtype"];
										if ((_itemIndex != null) && !String.IsNullOrEmpty(_itemIndex.Value))
										{
											// An entry is a group only if its type ends with
											// "Group" and its index is below MAX_GROUP_COUNT.
											// Every other entry is added as an ECG if its index is
											// below MAX_ECG_COUNT. Duplicates are not checked
											// here.
											if (_itemIndex.Value.EndsWith("Group", StringComparison.CurrentCultureIgnoreCase) && (_memberIndex < Group.MAX_GROUP_COUNT))
											{
												Members.Add(theDevice.Groups[_memberIndex]);
											}
											else
											{
												if (_memberIndex < DevECG.MAX_ECG_COUNT) Members.Add(theDevice.ECGs[_memberIndex]);
											}
										}
									}
								}
							}
						}
						else if (_el.Name.Equals("Commands", StringComparison.InvariantCultureIgnoreCase))
						{
							if (_el.HasChildNodes)
							{
								foreach (XmlElement _cmds in _el.SelectNodes("TplCmd"))
								{
									XmlAttribute _attribFunc = _cmds.Attributes["func"];
									// Loading stops with a message once the device reports that
									// the template command limit is exceeded; later commands are
									// dropped. A command with an unknown function name is skipped.
									TplFunc _fnc;
									if ((_attribFunc != null) && !String.IsNullOrEmpty(_attribFunc.Value) && !theDevice.TemplateCountExceeds && Enum.TryParse(_attribFunc.Value, true, out _fnc))
									{
										TplCmd _cmd = new TplCmd(this, _fnc);
										_cmd.InitWithXml(theDevice, _cmds);
										Commands.Add(_cmd);
										theDevice.UpdateTplCmdCount(1, false);
									}
									else if (theDevice.TemplateCountExceeds)
									{
										ShowCommandLimitMessage(theDevice);
										break;
									}
								}
							}
						}
					}
				});

				_attrib = element.Attributes["isOverwritable"];
				// we want to serialize to disk all templates:
				// overwritable and not overwritable
				bool _isOverwritable;
				// A missing or unparsable value falls back to false.
				if ((_attrib != null) && !String.IsNullOrEmpty(_attrib.Value) && Boolean.TryParse(_attrib.Value, out _isOverwritable))
				{
					IsOverwritable = _isOverwritable;
				}
				else
				{
					IsOverwritable = false;
				}

				_attrib = element.Attributes["resetOnMidnight"];
				Boolean _wantReset;
				if ((_attrib != null) && !String.IsNullOrEmpty(_attrib.Value) && Boolean.TryParse(_attrib.Value, out _wantReset))
				{
					WantMidnightReset = _wantReset;
				}
				else
				{
					// This default matches the constructor.
					WantMidnightReset = true;
				}

				// Dirty marking is restored first so that the IsDirty assignment below takes
				// effect and may raise the device's HasDirtyTemplate.
				mIgnoreDirtyEvents = false;

				_attrib = element.Attributes["isDirty"];
				bool _dirty;
				// The stored dirty state is kept only when at least one command was loaded.
				// Otherwise the template is clean.
				if ((Commands.Count > 0) && (_attrib != null) && !String.IsNullOrEmpty(_attrib.Value) && Boolean.TryParse(_attrib.Value, out _dirty))
				{
					IsDirty = _dirty;
				}
				else
				{
					IsDirty = false;
				}
			}
			catch
			{
				// swallow any exceptions
			}
		}

		/// <summary>
		/// Kept out of the loader, so that loading needs no WPF types where they are missing (the
		/// tests under Mono).
		/// </summary>
		private static void ShowCommandLimitMessage(DeviceWrapper theDevice)
		{
			theDevice.ChannelManager.Context.View.ShowMessageBox(XmlLangDictionary.Get("MSGBOX_TPLCMD_EXCEEDS", "The number of template commands exceeds the maximum."), XmlLangDictionary.Get("DIALOG_CAPTION_INFO", "Information"), MessageBoxButton.OK, MessageBoxImage.Information);
		}

		// sync function
		internal void ToCsv(TextWriter TheWriter)
		{
			// write the line template-index;function-int;red;green;blue;white;fadeTime;hour;minute
			// template-index;function-int;temperature;                   ;fadeTime;hour;minute
			// template-index;function-int;X1;X2;Y2;        Y1;            ;fadeTime;hour;minute
			StringBuilder _line = new StringBuilder();
			// Writes one line per command: template index, function number, four value columns,
			// fade time, hour, minute and weekdays. A ColourTemp command is tested first. After
			// that, any XY-typed value is written as XY regardless of function. Unused value
			// columns are filled with 0, except HSV, which leaves the fourth column empty.
			foreach (TplCmd _cmd in Commands)
			{
				_line.Length = 0;
				_line.Append(_cmd.TplIndex).Append(';');
				_line.Append((byte)_cmd.CmdFunc).Append(';');

				if (_cmd.CmdFunc == TplFunc.ColourTemp)
				{
					_line.Append(_cmd.CmdValue.Temperature).Append(";0;0;0;");
				}
				else if (_cmd.CmdValue.CurrentType == ColorValueType.ColorXY)
				{
					_line.Append(_cmd.CmdValue.XY.X).Append(';').Append(_cmd.CmdValue.XY.Y2).Append(';').Append(_cmd.CmdValue.XY.Y1).Append(";0;");
				}
				else if (_cmd.CmdFunc == TplFunc.ColourRGBW)
				{
					_line.Append(_cmd.CmdValue.RGBW.R).Append(';')
						 .Append(_cmd.CmdValue.RGBW.G).Append(';')
						 .Append(_cmd.CmdValue.RGBW.B).Append(';')
						 .Append(_cmd.CmdValue.RGBW.W).Append(';');
				}
				else if (_cmd.CmdFunc == TplFunc.ColourRGB)
				{
					_line.Append(_cmd.CmdValue.RGBW.R).Append(';').Append(_cmd.CmdValue.RGBW.G).Append(';').Append(_cmd.CmdValue.RGBW.B).Append(";0;");
				}
				else if (_cmd.CmdFunc == TplFunc.ColourHSV)
				{
					_line.Append(_cmd.CmdValue.HSV.H).Append(';').Append(_cmd.CmdValue.HSV.S).Append(';').Append(_cmd.CmdValue.HSV.B).Append(';');
					_line.Append(';');
				}
				else
				{
					_line.Append(_cmd.CmdValue.ScaleVal).Append(";0;0;0;");
				}

				// export the adequate fade time for colour or value functions
				if (((byte)_cmd.CmdFunc < 4) || (_cmd.CmdFunc == TplFunc.SetMaxOnValue))
				{
					_line.Append((byte)_cmd.CmdFadeTime.VFadeTime).Append(';');
				}
				else
				{
					_line.Append((byte)_cmd.CmdFadeTime.CFadeTime).Append(';');
				}

				//  HH:mm
				_line.Append(_cmd.CmdHour.ToString("d02")).Append(';');
				_line.Append(_cmd.CmdMinute.ToString("d02")).Append(';');

				_line.Append(_cmd.getWeekdaysString());

				TheWriter.WriteLine(_line.ToString());
			}
		}

		/// <summary>
		/// Parses one CSV line as written by ToCsv. The line needs at least 10 columns, and column
		/// 1 must be a function number from 1 to 6 or exactly 16. Other lines are dropped silently.
		/// Column 0 is not read here. TplCmd.InitWithCsv parses the remaining columns, and the add
		/// marks the template dirty unless suppressed.
		/// </summary>
		internal void AddCsvCommand(String _line)
		{
			if (!string.IsNullOrEmpty(_line))
			{
				// red;green;blue;white;fadeTime;hour;minute
				// temperature;                   ;fadeTime;hour;minute
				// X1;X2;Y2;        Y1;            ;fadeTime;hour;minute
				string[] _cols = _line.Split(';');
				if ((_cols.Length >= 10))
				{
					int _csvFunc;
					if (Int32.TryParse(_cols[1], out _csvFunc) && (_csvFunc > 0))
					{
						if ((_csvFunc <= 6) || (_csvFunc == 16))
						{
							TplFunc _func = (TplFunc)(byte)_csvFunc;
							TplCmd _cmd = new TplCmd(this, _func);
							_cmd.InitWithCsv(_cols);
							Commands.Add(_cmd);
						}
					}
				}
			}
		}

		#endregion


		public override String ToString()
		{
			return Name;
		}


		#region INotifyPropertyChanged

		/// <summary>
		/// Any property change except IsDirty marks the template dirty. IsDirty is excluded because
		/// its own setter notifies through here and would otherwise re-enter itself.
		/// </summary>
		protected override void NotifyPropertyChanged([CallerMemberName] String thePropertyName = "")
		{
			if (!mIgnoreDirtyEvents && !thePropertyName.Equals("IsDirty")) IsDirty = true;
			base.NotifyPropertyChanged(thePropertyName);
		}

		// notify about changes in the commands collection
		private void Notify_CollectionChanged(Object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.Action == NotifyCollectionChangedAction.Add)
			{
				if (e.NewItems.Count == Commands.Count)
				{
					// notify command presence
					NotifyPropertyChanged("ShowHasItems");
					NotifyPropertyChanged("HasCommands");
				}
			}
			else if ((e.Action == NotifyCollectionChangedAction.Remove) || (e.Action == NotifyCollectionChangedAction.Reset))
			{
				if (Commands.Count == 0)
				{
					// notify command presence
					NotifyPropertyChanged("ShowHasItems");
					NotifyPropertyChanged("HasCommands");
				}
			}

			// Any collection change marks the template dirty unless suppressed.
			if (!mIgnoreDirtyEvents) IsDirty = true;
		}
		#endregion
	}
}
