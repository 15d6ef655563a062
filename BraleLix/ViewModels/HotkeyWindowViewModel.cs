/*
 * Edits the key combination bound to each GamePlusHotkey slot and reports when the edit window
 * should close. Checking a slot starts key capture. KeyOperation collects pressed keys until a
 * non-modifier "ending" key arrives. Unchecking then adopts the captured set or keeps the old one.
 * Every change re-runs InspectConflict, which flags slots that share an identical key set and
 * blocks saving. Slot index i and (GamePlusHotkey)i address the same entry, so the per-slot arrays
 * all line up with _hotkeys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ShareCode.Mvvm.Binding;
using ShareCode.Mvvm.Communication;
using TorneNia;
using System.Text;

namespace BraleLix.ViewModels
{
	internal class HotkeyWindowViewModel : CheckableBase
	{
		public WindowChangeEventHandler WindowChange;

		private RelayCommand<object[]> _keyOperationCommand;
		public ICommand KeyOperationCommand => _keyOperationCommand ?? (_keyOperationCommand = new RelayCommand<object[]>(KeyOperation));
		private RelayCommand _operationCommand;
		public ICommand OperationCommand => _operationCommand ?? (_operationCommand = new RelayCommand(Operation));
		private RelayCommand _hotkeyClickCommand;
		public ICommand HotkeyClickCommand => _hotkeyClickCommand ?? (_hotkeyClickCommand = new RelayCommand(HotkeyClick));
		private RelayCommand _backClickCommand;
		public ICommand BackClickCommand => _backClickCommand ?? (_backClickCommand = new RelayCommand(BackClick));

		/// <summary>
		/// Constructor input; Ok compares against it even after Reset loads
		/// GamePlusProfile.DefaultHotkeys.
		/// </summary>
		private IReadOnlyDictionary<GamePlusHotkey, ISet<int>> _defaultHotkeys;
		private Dictionary<GamePlusHotkey, ISet<int>> _hotkeys;
		public IList<string> FriendlyHotkeys
		{
			get
			{
				return _friendlyHotkeys;
			}
			private set
			{
				if (_friendlyHotkeys != value)
				{
					_friendlyHotkeys = value as List<string>;
					OnPropertyChanged(nameof(FriendlyHotkeys));
				}
			}
		}

		private bool _isValid = true;
		public bool IsValid {
			get
			{
				return _isValid;
			}
			private set
			{
				if (_isValid != value)
				{
					_isValid = value;
					OnPropertyChanged(nameof(IsValid));
					OnPropertyChanged(nameof(CanSave));
					OnPropertyChanged(nameof(DuplicateVisibility));
				}
			}
		}

		/// <summary>
		/// Saving is allowed only when there are no conflicts and no slot is currently checked
		/// (capturing).
		/// </summary>
		public bool CanSave
		{
			get
			{
				if (!IsValid) return false;

				foreach (var dCheck in _hotkeyCheckedArray)
				{
					if (dCheck) return false;
				}

				return true;
			}
		}

		/// <summary>
		/// Reading this property detects check-state transitions by comparing against the backup
		/// array. A true→false change queues HotkeyUnchecked and a false→true change queues
		/// HotkeyChecked on the thread pool, with unchecks queued first. The backup is then updated
		/// so each transition fires only once.
		/// </summary>
		public bool[] HotkeyCheckedArray
		{
			get
			{
				for (var idx = 0; idx < _hotkeyCheckedArray.Length; idx++)
				{
					var check = _hotkeyCheckedArray[idx];
					if (!check && _hotkeyBackupCheckedArray[idx])
					{
						var index = idx;
						Task.Run(() => HotkeyUnchecked(index));
						_hotkeyBackupCheckedArray[idx] = _hotkeyCheckedArray[idx];
					}
				}

				for (var idx = 0; idx < _hotkeyCheckedArray.Length; idx++)
				{
					var check = _hotkeyCheckedArray[idx];
					if (check && !_hotkeyBackupCheckedArray[idx])
					{
						var index = idx;
						Task.Run(() => HotkeyChecked(index));
						_hotkeyBackupCheckedArray[idx] = _hotkeyCheckedArray[idx];
					}
				}

				return _hotkeyCheckedArray;
			}
		}

		public Visibility DuplicateVisibility
		{
			get
			{
				return IsValid ? Visibility.Hidden : Visibility.Visible;
			}
		}

		public Visibility[] BackVisibilities
		{
			get
			{
				return _backVisibilities;
			}
		}

		public Visibility[] WarningVisibilities
		{
			get
			{
				return _warningVisibilities;
			}
		}

		public IReadOnlyDictionary<GamePlusHotkey, ISet<int>> Hotkeys
		{
			get
			{
				return _hotkeys;
			}
		}

		private Visibility[] _backVisibilities, _warningVisibilities;
		/// <summary>
		/// _hotkeyCheckedArray also serves as the lock object shared by KeyOperation and the
		/// pool-thread check handlers.
		/// </summary>
		private bool[] _hotkeyCheckedArray, _hotkeyBackupCheckedArray;
		private bool[] _isSetting;
		/// <summary>
		/// Per-slot click counter; HotkeyClick acts on the second consecutive click of the same
		/// slot.
		/// </summary>
		private int[] _hotkeyClickCount;
		/// <summary>
		/// Keys held so far for each slot in capture; null when that slot is not capturing.
		/// </summary>
		private HashSet<int>[] _inputHotkey;
		private Dictionary<GamePlusHotkey, ISet<int>> _backupHotkeys;
		private List<string> _friendlyHotkeys;
		/// <summary>
		/// Maps virtual-key codes to display text; only these codes can finish a combination.
		/// </summary>
		private readonly Dictionary<int, string> _endingkeys;
		private readonly Dictionary<int, Action> _operations;
		/// <summary>
		/// The loops below add digits, letters and numpad digits, each code mapped to the ASCII
		/// character it offsets to, e.g. 65 → "A" and 97 → "Numpad 1".
		/// </summary>
		public HotkeyWindowViewModel(IReadOnlyDictionary<GamePlusHotkey, ISet<int>> hotkeys)
		{
			_operations = new Dictionary<int, Action>()
			{
				{ 0, Close },
				{ 1, Reset },
				{ 2, Ok }
			};
			_endingkeys = new Dictionary<int, string>()
			{
				{ 8, "Backspace" },{ 9, "Tab" },{ 12, "Clear" },{ 13, "Enter" },{ 20, "CapsLock" },{ 27, "Esc" },{ 32, "Space" },
				{ 33, "PageUp" },{ 34, "PageDown" },{ 35, "End" },{ 36, "Home" },{ 37, "←" },{ 38, "↑" },{ 39, "→" },{ 40, "↓" },
				{ 45, "Insert" },{ 46, "Delete" },{ 106, "Numpad *" },{ 107, "Numpad +" },{ 109, "Numpad -" },{ 110, "Numpad ." },
				{ 111, "Numpad /" },{ 144, "NumLock"},
				{ 186, ";" }, { 187, "=" }, { 188, "," }, { 189, "-" }, { 190, "." }, { 191, "/" }, { 192, "`" },
				{ 219, "[" }, { 220, @"\" }, { 221, "]" }, { 222, "'" },
			};
			for (var i = 48; i <= 57; i++)
			{
				_endingkeys[i] = Encoding.ASCII.GetString(new byte[] { (byte)(0x30 + i - 48) });
			}
			for (var i = 65; i <= 90; i++)
			{
				_endingkeys[i] = Encoding.ASCII.GetString(new byte[] { (byte)(0x41 + i - 65) });
			}
			for (var i = 96; i <= 105; i++)
			{
				_endingkeys[i] = "Numpad " + Encoding.ASCII.GetString(new byte[] { (byte)(0x30 + i - 96) });
			}

			_defaultHotkeys = hotkeys;
			Restore(hotkeys);
		}

		/// <summary>
		/// Resets all editing state to the given hotkeys. The per-slot arrays are allocated once,
		/// sized by the first dictionary's count, and reused afterwards. Each key set is copied so
		/// later edits don't touch the source. Passing no visible set hides every back and warning
		/// marker.
		/// </summary>
		private void Restore(IReadOnlyDictionary<GamePlusHotkey, ISet<int>> restoreHotkeys)
		{
			// Set default state
			if (_isSetting == null) _isSetting = new bool[restoreHotkeys.Count];
			if (_hotkeyClickCount == null)
			{
				_hotkeyClickCount = new int[restoreHotkeys.Count];
			}
			if (_inputHotkey == null) _inputHotkey = new HashSet<int>[restoreHotkeys.Count];
			Clear(_isSetting);
			Clear(_hotkeyClickCount);
			Clear(_inputHotkey);

			_backupHotkeys = new Dictionary<GamePlusHotkey, ISet<int>>();
			_hotkeys = new Dictionary<GamePlusHotkey, ISet<int>>();
			foreach (var kvp in restoreHotkeys)
			{
				_hotkeys[kvp.Key] = new HashSet<int>(kvp.Value);
			}
			FriendlyHotkeys = ToFriendlyHotkeys(_hotkeys);

			if (_backVisibilities == null) _backVisibilities = new Visibility[restoreHotkeys.Count];
			if (_warningVisibilities == null) _warningVisibilities = new Visibility[restoreHotkeys.Count];
			SetVisibilities(nameof(BackVisibilities), _backVisibilities);
			SetVisibilities(nameof(WarningVisibilities), _warningVisibilities);

			if (_hotkeyCheckedArray == null) _hotkeyCheckedArray = new bool[restoreHotkeys.Count];
			if (_hotkeyBackupCheckedArray == null) _hotkeyBackupCheckedArray = new bool[restoreHotkeys.Count];
			CheckArray(nameof(HotkeyCheckedArray), _hotkeyCheckedArray);
			Clear(_hotkeyBackupCheckedArray);

			InspectConflict();
			OnPropertyChanged(nameof(CanSave));
		}

		/// <summary>
		/// Compares key sets by content. The hash XORs element hashes, so it is independent of
		/// order and agrees with SetEquals, e.g. {17, 65} → 17 ^ 65 = 80.
		/// </summary>
		private class HotkeyComparer : IEqualityComparer<ISet<int>>
		{
			public bool Equals(ISet<int> x, ISet<int> y)
			{
				return x.SetEquals(y);
			}

			public int GetHashCode(ISet<int> x)
			{
				int hash = 0;
				foreach (var key in x)
				{
					if (hash == 0)
					{
						hash = key.GetHashCode();
						continue;
					}
					hash ^= key.GetHashCode();
				}

				return hash;
			}
		}

		/// <summary>
		/// obj[0] must be a KeyEventArgs. Alt combinations arrive as Key.System, so the real key is
		/// read from SystemKey.
		/// </summary>
		private void KeyOperation(object[] obj)
		{
			var e = obj[0] as KeyEventArgs;
			var key = KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
			// Left and right modifiers are folded into the generic code so a capture stores 16, 17
			// or 18.
			if (key == 162 || key == 163) key = 17; // Left ctrl || right ctrl
			if (key == 164 || key == 165) key = 18; // Left alt || right alt
			if (key == 160 || key == 161) key = 16; // Left shift || right shift
			if (!IsValidKey(key)) return;
			var changeKeys = new HashSet<int>();
			// The check handlers change the capture state on pool threads under the same lock.
			lock (_hotkeyCheckedArray)
			{
				for (var i = 0; i < _isSetting.Length; i++)
				{
					if (_isSetting[i])
					{
						if (e.IsDown)
						{
							if (key == 115 && _inputHotkey[i].Contains(18)) continue; // Alt + F4 would close the window
							_inputHotkey[i].Add(key);
							// Modifiers only accumulate; the first ending key closes the capture
							// for that slot.
							if (!_endingkeys.ContainsKey(key)) continue;
							_isSetting[i] = false;
							changeKeys.Add(i);
						}
						else
						{
							// Unset hotkey
							_inputHotkey[i].Remove(key);
						}
					}
				}
			}


			// Slots that just finished capture show their back marker; every other slot's back
			// marker is hidden.
			if (changeKeys.Count > 0)
			{
				SetVisibilities(nameof(BackVisibilities), _backVisibilities, changeKeys);
				CheckArray(nameof(HotkeyCheckedArray), _hotkeyCheckedArray);
			}
		}

		private void Operation(object obj)
		{
			// The command parameter selects the action: 0 Close, 1 Reset, 2 Ok.
			_operations[int.Parse(obj.ToString())]();
		}

		private void Close()
		{
			WindowChange?.Invoke(this, new WindowChangeEventArgs(WindowChangeType.Close, false));
		}

		private void Reset()
		{
			Restore(GamePlusProfile.DefaultHotkeys);
		}

		/// <summary>
		/// Closes and reports whether any slot now differs from the constructor hotkeys.
		/// </summary>
		private void Ok()
		{
			bool isChange = false;
			foreach (var kvp in _defaultHotkeys)
			{
				if (!kvp.Value.SetEquals(_hotkeys[kvp.Key]))
				{
					isChange = true;
				}
			}
			WindowChange?.Invoke(this, new WindowChangeEventArgs(WindowChangeType.Close, isChange));
		}

		/// <summary>
		/// Clicking a different slot zeroes the other counters, so only two clicks in a row on one
		/// slot reach 2.
		/// </summary>
		private void HotkeyClick(object obj)
		{
			var index = int.Parse(obj.ToString());

			// 2nd click
			for (var i = 0; i < _hotkeyClickCount.Length; i++)
			{
				if (_hotkeyClickCount[i] != 0 && index != i)
				{
					_hotkeyClickCount[i] = 0;
				}
			}

			_hotkeyClickCount[index]++;
			if (_hotkeyClickCount[index] == 2)
			{
				_hotkeyClickCount[index] = 0;
				CheckArray(nameof(HotkeyCheckedArray), _hotkeyCheckedArray);
			}
		}

		/// <summary>
		/// Puts back the key set that HotkeyUnchecked saved before it adopted a capture; Restore
		/// empties these backups.
		/// </summary>
		private void BackClick(object obj)
		{
			var index = int.Parse(obj.ToString());

			_hotkeys[(GamePlusHotkey)index] = _backupHotkeys[(GamePlusHotkey)index];
			FriendlyHotkeys[index] = ToFriendlyHotkey(_hotkeys[(GamePlusHotkey)index]);

			InspectConflict();
			SetVisibilities(nameof(BackVisibilities), _backVisibilities);

			OnPropertyChanged(nameof(FriendlyHotkeys));
			OnPropertyChanged(nameof(CanSave));
		}

		// Hotkey checked event
		private void HotkeyChecked(int index)
		{
			lock (_hotkeyCheckedArray)
			{
				// A fresh set and an empty label mark the slot as capturing.
				_inputHotkey[index] = new HashSet<int>();
				_isSetting[index] = true;
				SetVisibilities(nameof(BackVisibilities), _backVisibilities);
				FriendlyHotkeys[index] = "";

				OnPropertyChanged(nameof(FriendlyHotkeys));
				OnPropertyChanged(nameof(CanSave));
			}
		}

		private void HotkeyUnchecked(int index)
		{
			lock (_hotkeyCheckedArray)
			{
				// If no ending key arrived or nothing was captured, the previous hotkey stays;
				// otherwise the old set is backed up and the captured set adopted.
				if (_isSetting[index] || _inputHotkey[index].Count == 0)
				{
					_isSetting[index] = false;
				}
				else
				{
					_backupHotkeys[(GamePlusHotkey)index] = _hotkeys[(GamePlusHotkey)index];
					_hotkeys[(GamePlusHotkey)index] = _inputHotkey[index];
				}
				FriendlyHotkeys[index] = ToFriendlyHotkey(_hotkeys[(GamePlusHotkey)index]);
				_inputHotkey[index] = null;
				_hotkeyClickCount[index] = 0;
				InspectConflict();

				OnPropertyChanged(nameof(FriendlyHotkeys));
				OnPropertyChanged(nameof(CanSave));
			}
		}

		/// <summary>
		/// Fills every element with init, which defaults to false, 0 or null depending on T.
		/// </summary>
		private void Clear<T>(T[] array, T init = default(T))
		{
			for (var i = 0; i < array.Length; i++)
			{
				array[i] = init;
			}
		}

		/// <summary>
		/// Makes indices in visibles Visible and all others Hidden. It raises the change
		/// notification only if an element actually changed. The return value tells whether any
		/// element ends up Visible.
		/// </summary>
		private bool SetVisibilities(string propName, Visibility[] visArray, ISet<int> visibles = null)
		{
			bool isAnyVisible = false;
			bool isChange = false;
			for (var i = 0; i < visArray.Length; i++)
			{
				if (visibles != null && visibles.Contains(i))
				{
					if (visArray[i] != Visibility.Visible)
					{
						visArray[i] = Visibility.Visible;
						isChange = true;
					}
				}
				else if (visArray[i] != Visibility.Hidden)
				{
					visArray[i] = Visibility.Hidden;
					isChange = true;
				}

				if (visArray[i] == Visibility.Visible)
				{
					isAnyVisible = true;
				}
			}

			if (isChange) OnPropertyChanged(propName);

			return isAnyVisible;
		}

		/// <summary>
		/// Output order follows the dictionary's enumeration, which FriendlyHotkeys indexes by slot
		/// number.
		/// </summary>
		private IList<string> ToFriendlyHotkeys(IReadOnlyDictionary<GamePlusHotkey, ISet<int>> hotkeys)
		{
			var friendlyHotkeys = new List<string>();
			foreach (var keys in hotkeys.Values)
			{
				friendlyHotkeys.Add(ToFriendlyHotkey(keys));
			}
			return friendlyHotkeys;
		}

		/// <summary>
		/// Works on a copy, peeling off Ctrl, Alt and Shift in that order, then requires exactly
		/// one remaining ending key. For example, {16, 17, 65} gives "Ctrl", then " + Shift",
		/// leaves {65}, and yields "Ctrl + Shift + A".
		/// </summary>
		private string ToFriendlyHotkey(ISet<int> value)
		{
			var friendlyHotkey = "";
			var hotkey = new HashSet<int>(value);
			bool isCombined = false;
			friendlyHotkey += ToCombinedKey(hotkey, 17, 162, 163, "Ctrl", ref isCombined); // Ctrl
			friendlyHotkey += ToCombinedKey(hotkey, 18, 164, 165, "Alt", ref isCombined); // Alt
			friendlyHotkey += ToCombinedKey(hotkey, 16, 160, 161, "Shift", ref isCombined); // Shift

			if (hotkey.Count != 1) throw new ArgumentException("The count of key except combined key must equal 1", "hotkeys");
			foreach (var key in hotkey)
			{
				if (!_endingkeys.ContainsKey(key)) throw new ArgumentException("The key isn't exist in Ending Keys", "hotkeys");
				if (isCombined) friendlyHotkey += " + ";
				friendlyHotkey += _endingkeys[key];
			}

			return friendlyHotkey;
		}


		/// <summary>
		/// The generic code wins over the left and right variants for the label. All three variants
		/// are then removed so none is left over as the ending key.
		/// </summary>
		private string ToCombinedKey(HashSet<int> hotkey, int key, int lkey, int rkey, string name, ref bool isCombined)
		{
			string combinedKey = "";
			if (hotkey.Contains(key))
			{
				if (isCombined) combinedKey += " + ";
				combinedKey += name;
				isCombined = true;
				hotkey.Remove(key);
			}
			else if (hotkey.Contains(lkey))
			{
				if (isCombined) combinedKey += " + ";
				combinedKey += "Left " + name;
				isCombined = true;
				hotkey.Remove(lkey);
			}
			else if (hotkey.Contains(rkey))
			{
				if (isCombined) combinedKey += " + ";
				combinedKey += "Right " + name;
				isCombined = true;
				hotkey.Remove(rkey);
			}

			if (hotkey.Contains(key))
			{
				hotkey.Remove(key);
			}

			if (hotkey.Contains(lkey))
			{
				hotkey.Remove(lkey);
			}

			if (hotkey.Contains(rkey))
			{
				hotkey.Remove(rkey);
			}

			return combinedKey;
		}

		/// <summary>
		/// Accepts all modifier variants plus any ending key; other keys are ignored during
		/// capture.
		/// </summary>
		private bool IsValidKey(int key)
		{
			bool isValid = false;
			switch (key)
			{
				case 16: // Shift
				case 17: // Ctrl
				case 18: // Alt
				case 160: // Left Shift
				case 161: // Right Shift
				case 162: // Left Ctrl
				case 163: // Right Ctrl
				case 164: // Left Alt
				case 165: // Right Alt
					isValid = true;
					break;
				default:
					isValid = _endingkeys.ContainsKey(key);
					break;
			}

			return isValid;
		}

		/// <summary>
		/// Groups slot indices by identical key set. Every group with two or more members gets its
		/// warning shown. For example, slots 0 and 2 both {17, 65} give conflicts {0, 2} and
		/// IsValid false.
		/// </summary>
		private void InspectConflict()
		{
			var map = new Dictionary<ISet<int>, HashSet<int>>(new HotkeyComparer());

			for (var i = 0; i < _hotkeys.Count; i++)
			{
				if (!map.ContainsKey(_hotkeys[(GamePlusHotkey)i]))
					map[_hotkeys[(GamePlusHotkey)i]] = new HashSet<int>();
				map[_hotkeys[(GamePlusHotkey)i]].Add(i);
			}

			var conflicts = new HashSet<int>();
			foreach (var kvp in map)
			{
				if (kvp.Value.Count <= 1)
				{
					continue;
				}

				foreach (var index in kvp.Value)
				{
					conflicts.Add(index);
				}
			}

			IsValid = !SetVisibilities(nameof(WarningVisibilities), _warningVisibilities, conflicts);
		}
	}
}
