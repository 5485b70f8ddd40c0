/*
 * Moves keyboard focus forward or backward around fixed rings of controls on several forms. Each
 * ring method finds the control that currently matches, steps to its neighbour, and falls back to
 * the remembered _lastFocusedEntry and then to the first or last control. Tutorial update commands
 * are parsed against the remembered _lastTutorialStep and _lastTutorialFlags. The resulting text
 * is announced, posted to chat and given a sound, and a once-only key subscription reports
 * matching action presses back over the network. Volume stepping with spoken feedback and an item
 * target menu built from online friend names complete the page's input handling.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using ENet;
using System.Linq;
using System.Threading;
using Client;
using System.Collections.Concurrent;
using fx = c.fx;

namespace Client
{
    public partial class MainPage : ContentPage
    {
		/// <summary>
		/// Ring order is aea, aeb, aed, aef, aeg and back to aea. The first control for which agj
		/// returns true or agi matches source wins, and the result is whatever agl returns for its
		/// neighbour.
		/// </summary>
		private bool CycleFocusMainForm(object source, bool backwards)
		{
			if ((this.agj(aea) || this.agi(aea, source)))
			{
				if (!backwards)
				{
					return this.agl(aeb);
				}
				return this.agl(aeg);
			}
			else if ((this.agj(aeb) || this.agi(aeb, source)))
			{
				if (!backwards)
				{
					return this.agl(aed);
				}
				return this.agl(aea);
			}
			else if ((this.agj(aed) || this.agi(aed, source)))
			{
				if (!backwards)
				{
					return this.agl(aef);
				}
				return this.agl(aeb);
			}
			else if ((this.agj(aef) || this.agi(aef, source)))
			{
				if (!backwards)
				{
					return this.agl(aeg);
				}
				return this.agl(aed);
			}
			else if ((this.agj(aeg) || this.agi(aeg, source)))
			{
				if (!backwards)
				{
					return this.agl(aea);
				}
				return this.agl(aef);
			}
			else if (_lastFocusedEntry == aeb)
			{
				if (!backwards)
				{
					return this.agl(aed);
				}
				return this.agl(aea);
			}
			if (_lastFocusedEntry == aea)
			{
				if (!backwards)
				{
					return this.agl(aeb);
				}
				return this.agl(aeg);
			}
			else if (!backwards)
			{
				return this.agl(aea);
			}
			return this.agl(aeg);
		}
		/// <summary>
		/// Returns null without moving focus when any of the three named entries is missing.
		/// Otherwise the ring is firstEntry, secondEntry, thirdEntry, aem, aen and back to
		/// firstEntry.
		/// </summary>
		private bool? CycleFocusTripleEntryForm(object source, bool backwards)
		{
			Entry firstEntry = this.FindByName<Entry>(fx.bzk());
			Entry secondEntry = this.FindByName<Entry>(fx.bzl());
			Entry thirdEntry = this.FindByName<Entry>(fx.bzm());
			if ((((firstEntry != null) && (secondEntry != null)) && (thirdEntry != null)))
			{
				if ((this.agj(firstEntry) || this.agi(firstEntry, source)))
				{
					if (!backwards)
					{
						return new bool?(this.agl(secondEntry));
					}
					return new bool?(this.agl(aen));
				}
				else if ((this.agj(secondEntry) || this.agi(secondEntry, source)))
				{
					if (!backwards)
					{
						return new bool?(this.agl(thirdEntry));
					}
					return new bool?(this.agl(firstEntry));
				}
				else if ((this.agj(thirdEntry) || this.agi(thirdEntry, source)))
				{
					if (!backwards)
					{
						return new bool?(this.agl(aem));
					}
					return new bool?(this.agl(secondEntry));
				}
				else if ((this.agj(aem) || this.agi(aem, source)))
				{
					if (!backwards)
					{
						return new bool?(this.agl(aen));
					}
					return new bool?(this.agl(thirdEntry));
				}
				else if ((this.agj(aen) || this.agi(aen, source)))
				{
					if (!backwards)
					{
						return new bool?(this.agl(firstEntry));
					}
					return new bool?(this.agl(aem));
				}
				// With no match, the remembered control _lastFocusedEntry is checked, so focus continues from
				// the last known entry.
				if (_lastFocusedEntry == thirdEntry)
				{
					if (!backwards)
					{
						return new bool?(this.agl(aem));
					}
					return new bool?(this.agl(secondEntry));
				}
				else if (_lastFocusedEntry == secondEntry)
				{
					if (!backwards)
					{
						return new bool?(this.agl(thirdEntry));
					}
					return new bool?(this.agl(firstEntry));
				}
				else if (_lastFocusedEntry == firstEntry)
				{
					if (!backwards)
					{
						return new bool?(this.agl(secondEntry));
					}
					return new bool?(this.agl(aen));
				}
				else if (!backwards)
				{
					return new bool?(this.agl(firstEntry));
				}
				return new bool?(this.agl(aen));
			}
			return new bool?();
		}
		/// <summary>
		/// Three-stop ring: entry, aer, aes. For example, backwards from aer goes to entry, and
		/// backwards from entry wraps to aes. Returns null when the named entry is missing.
		/// </summary>
		private bool? CycleFocusShortForm(object source, bool backwards)
		{
			Entry entry = this.FindByName<Entry>(fx.cqe());
			if (entry != null)
			{
				if ((this.agj(entry) || this.agi(entry, source)))
				{
					if (!backwards)
					{
						return new bool?(this.agl(aer));
					}
					return new bool?(this.agl(aes));
				}
				else if ((this.agj(aer) || this.agi(aer, source)))
				{
					if (!backwards)
					{
						return new bool?(this.agl(aes));
					}
					return new bool?(this.agl(entry));
				}
				else if ((this.agj(aes) || this.agi(aes, source)))
				{
					if (!backwards)
					{
						return new bool?(this.agl(entry));
					}
					return new bool?(this.agl(aer));
				}
				else if (_lastFocusedEntry == entry)
				{
					if (!backwards)
					{
						return new bool?(this.agl(aer));
					}
					return new bool?(this.agl(aes));
				}
				else if (!backwards)
				{
					return new bool?(this.agl(entry));
				}
				return new bool?(this.agl(aes));
			}
			return new bool?();
		}
		/// <summary>
		/// Four-stop ring: entry, aew, aex, aey. Returns null without moving focus when the named
		/// entry is absent.
		/// </summary>
		private bool? CycleFocusEntryForm(object source, bool backwards)
		{
			Entry entry = this.FindByName<Entry>(fx.bzn());
			if (entry != null)
			{
				if ((this.agj(entry) || this.agi(entry, source)))
				{
					if (!backwards)
					{
						return new bool?(this.agl(aew));
					}
					return new bool?(this.agl(aey));
				}
				else if ((this.agj(aew) || this.agi(aew, source)))
				{
					if (!backwards)
					{
						return new bool?(this.agl(aex));
					}
					return new bool?(this.agl(entry));
				}
				else if ((this.agj(aex) || this.agi(aex, source)))
				{
					if (!backwards)
					{
						return new bool?(this.agl(aey));
					}
					return new bool?(this.agl(aew));
				}
				else if ((this.agj(aey) || this.agi(aey, source)))
				{
					if (!backwards)
					{
						return new bool?(this.agl(entry));
					}
					return new bool?(this.agl(aex));
				}
				else if (_lastFocusedEntry == entry)
				{
					if (!backwards)
					{
						return new bool?(this.agl(aew));
					}
					return new bool?(this.agl(aey));
				}
				else if (!backwards)
				{
					return new bool?(this.agl(entry));
				}
				return new bool?(this.agl(aey));
			}
			return new bool?();
		}
		/// <summary>
		/// Ring of firstEntry, secondEntry, afd, afe. A null result means one of the two entries is
		/// missing.
		/// </summary>
		private bool? CycleFocusDoubleEntryForm(object source, bool backwards)
		{
			Entry firstEntry = this.FindByName<Entry>(fx.bzo());
			Entry secondEntry = this.FindByName<Entry>(fx.bzp());
			if (((firstEntry != null) && (secondEntry != null)))
			{
				if ((this.agj(firstEntry) || this.agi(firstEntry, source)))
				{
					if (!backwards)
					{
						return new bool?(this.agl(secondEntry));
					}
					return new bool?(this.agl(afe));
				}
				else if ((this.agj(secondEntry) || this.agi(secondEntry, source)))
				{
					if (!backwards)
					{
						return new bool?(this.agl(afd));
					}
					return new bool?(this.agl(firstEntry));
				}
				else if ((this.agj(afd) || this.agi(afd, source)))
				{
					if (!backwards)
					{
						return new bool?(this.agl(afe));
					}
					return new bool?(this.agl(secondEntry));
				}
				else if ((this.agj(afe) || this.agi(afe, source)))
				{
					if (!backwards)
					{
						return new bool?(this.agl(firstEntry));
					}
					return new bool?(this.agl(afd));
				}
				else if (_lastFocusedEntry == secondEntry)
				{
					if (!backwards)
					{
						return new bool?(this.agl(afd));
					}
					return new bool?(this.agl(firstEntry));
				}
				else if (_lastFocusedEntry == firstEntry)
				{
					if (!backwards)
					{
						return new bool?(this.agl(secondEntry));
					}
					return new bool?(this.agl(afe));
				}
				else if (!backwards)
				{
					return new bool?(this.agl(firstEntry));
				}
				return new bool?(this.agl(afe));
			}
			return new bool?();
		}
		/// <summary>
		/// Six-stop ring: entry, afj, afl, afn, afo, afp. It wraps at both ends and returns null
		/// when the named entry is missing.
		/// </summary>
		private bool? CycleFocusLongForm(object source, bool backwards)
		{
			Entry entry = this.FindByName<Entry>(fx.dov());
			if (entry != null)
			{
				if ((this.agj(entry) || this.agi(entry, source)))
				{
					if (!backwards)
					{
						return new bool?(this.agl(afj));
					}
					return new bool?(this.agl(afp));
				}
				else if ((this.agj(afj) || this.agi(afj, source)))
				{
					if (!backwards)
					{
						return new bool?(this.agl(afl));
					}
					return new bool?(this.agl(entry));
				}
				else if ((this.agj(afl) || this.agi(afl, source)))
				{
					if (!backwards)
					{
						return new bool?(this.agl(afn));
					}
					return new bool?(this.agl(afj));
				}
				else if ((this.agj(afn) || this.agi(afn, source)))
				{
					if (!backwards)
					{
						return new bool?(this.agl(afo));
					}
					return new bool?(this.agl(afl));
				}
				else if ((this.agj(afo) || this.agi(afo, source)))
				{
					if (!backwards)
					{
						return new bool?(this.agl(afp));
					}
					return new bool?(this.agl(afn));
				}
				else if ((this.agj(afp) || this.agi(afp, source)))
				{
					if (!backwards)
					{
						return new bool?(this.agl(entry));
					}
					return new bool?(this.agl(afo));
				}
				else if (_lastFocusedEntry == entry)
				{
					if (!backwards)
					{
						return new bool?(this.agl(afj));
					}
					return new bool?(this.agl(afp));
				}
				else if (!backwards)
				{
					return new bool?(this.agl(entry));
				}
				return new bool?(this.agl(afp));
			}
			return new bool?();
		}
		private bool TrySendEntityInteraction(MapEntity entity)
		{
			// Interaction is sent only for entities of the expected type that are still in the _mapEntities
			// set.
			if (((entity == null || entity.Type != fx.cad()) || !_mapEntities.Contains(entity)))
			{
				return false;
			}
			// Names starting with this prefix, in any letter case, are refused even when the
			// entity is otherwise valid.
			if (entity.Name.StartsWith(fx.bzt(), StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
			// False is returned only before sending, so a true result always means the packet went
			// out.
			NetworkManager.SendPacket(fx.ekm() + entity.Name, 0, true);
			return true;
		}
		/// <summary>
		/// Any non-matching command returns false. A matching one returns true even when it is too
		/// short, so it is treated as handled with nothing announced.
		/// </summary>
		private bool TryAnnounceInfo(string command, string[] parts)
		{
			if (command != fx.ekn())
			{
				return false;
			}
			if (parts.Length < 8)
			{
				return true;
			}
			// parts[2] to parts[7] fill six placeholders, so at least eight parts are required;
			// parts[0] and parts[1] are not used.
			ScreenReader.Announce(string.Format(LangManager.Get(fx.eko()), parts[2], parts[3], parts[4], parts[5], parts[6], parts[7]));
			return true;
		}
		private bool TryHandleTutorialUpdate(string command, string[] parts)
		{
			if ((command != fx.ekp() || parts.Length < 3))
			{
				return false;
			}
			// Unparsable step or flags fall back to 0, which the code below treats as "no active
			// step".
			int step = int.TryParse(parts[1], out int parsedStep) ? parsedStep : 0;
			int flags = int.TryParse(parts[2], out int parsedFlags) ? parsedFlags : 0;
			// The flag keeps the handler from being added again on later updates, which would send
			// one packet per subscription for each key press.
			if (!_isTutorialKeyHandlerSubscribed)
			{
				_isTutorialKeyHandlerSubscribed = true;
				InputManager.OnActionKeyPressed += new EventHandler<string>(this.OnTutorialActionKeyPressed);
			}
			// A reset marker in parts[3] clears the remembered state first. A later step then
			// reads as new, and a step of 0 or less ends handling silently.
			if ((parts.Length > 3 && parts[3] == fx.ekq()))
			{
				_lastTutorialStep = 0;
				_lastTutorialFlags = 0;
				if (step <= 0)
				{
					return true;
				}
			}
			string text;
			bool finished = false;
			// A step of 0 or less means the tutorial finished, but it is announced only if a step
			// was active before; repeated finish messages are dropped.
			if (step <= 0)
			{
				if (_lastTutorialStep <= 0)
				{
					return true;
				}
				text = string.Format(LangManager.Get(fx.ekr()), GetBindingKeyName(fx.bxa(), 84));
				finished = true;
			}
			else if (step != _lastTutorialStep)
			{
				// A changed step gets a heading and the step text. When an earlier step was
				// active, a further line is put in front, separated by the same separator.
				text = string.Format(LangManager.Get(fx.eks()), step) + fx.bqo() + BuildTutorialStepText(step);
				if (_lastTutorialStep > 0)
				{
					text = LangManager.Get(fx.ekt()) + fx.bqo() + text;
				}
			}
			else
			{
				var hints = new List<string>();
				// Only flag bits that were not set last time produce hints. Example: last flags 3
				// and flags 7 give newFlags 4, so one hint keyed by the step and 4 is shown. Bits
				// above 8 are ignored.
				int newFlags = flags & ~_lastTutorialFlags;
				for (int bit = 1; bit <= 8; bit <<= 1)
				{
					if ((newFlags & bit) != 0)
					{
						hints.Add(LangManager.Get($"{fx.eku()}{step}{fx.ekv()}{bit}"));
					}
				}
				// With no new bits, the method returns before saving flags, so cleared bits are
				// not remembered either.
				if (hints.Count == 0)
				{
					return true;
				}
				text = string.Join(fx.bqo(), hints);
			}
			// Saved state is what the next update and OnTutorialActionKeyPressed compare against.
			_lastTutorialStep = step;
			_lastTutorialFlags = flags;
			// One sound marks completion or a step with no flags, the other marks progress within
			// a step.
			AudioManager.Play2D((finished || flags == 0) ? fx.cla() : fx.cdk(), 0.9f, false, SoundGroup.Sfx);
			ScreenReader.Announce(text);
			this.AddSystemChatMessage(text);
			return true;
		}
		private static string GetTutorialKeyName() => GetBindingKeyName(fx.bxa(), 84);
		/// <summary>
		/// Resolves the action's combined binding, using defaultKey when needed, and returns its
		/// display name.
		/// </summary>
		private static string GetBindingKeyName(string action, int defaultKey) => InputManager.GetKeyName(InputManager.GetCombinedBinding(action, defaultKey));
		/// <summary>
		/// Builds format arguments per step; steps with no case, such as 8 or 12, get an empty
		/// array.
		/// </summary>
		private static string BuildTutorialStepText(int step)
		{
			string firstKey = GetBindingKeyName(fx.bxl(), 79);
			string secondKey = GetBindingKeyName(fx.bxm(), 76);
			string thirdKey = GetBindingKeyName(fx.bxn(), 75);
			string fourthKey = GetBindingKeyName(fx.bxo(), 186);
			string mapKey = GetBindingKeyName(fx.bwz(), 77);
			string inventoryKey = GetBindingKeyName(fx.bwu(), 73);
			object[] args = step switch
			{
				1 => new object[]
				{
					firstKey,
					secondKey,
					thirdKey,
					fourthKey,
					GetBindingKeyName(fx.bxa(), 84)
				},
				2 => new object[8]
				{
					GetBindingKeyName(fx.bxb(), 87),
					GetBindingKeyName(fx.bxd(), 65),
					GetBindingKeyName(fx.bxc(), 83),
					GetBindingKeyName(fx.bxe(), 68),
					GetBindingKeyName(fx.byi(), 65601),
					GetBindingKeyName(fx.byj(), 65604),
					GetBindingKeyName(fx.bxz(), 86),
					GetBindingKeyName(fx.bxy(), 67)
				},
				3 => new object[1]
				{
					inventoryKey
				},
				4 => new object[2]
				{
					GetBindingKeyName(fx.bya(), 82),
					inventoryKey
				},
				5 => new object[4]
				{
					firstKey,
					secondKey,
					thirdKey,
					fourthKey
				},
				6 or 7 or 11 => new object[1]
				{
					mapKey
				},
				9 => new object[1]
				{
					GetBindingKeyName(fx.bww(), 85)
				},
				10 => new object[1]
				{
					GetBindingKeyName(fx.bxa(), 84)
				},
				13 => new object[1]
				{
					inventoryKey
				},
				14 => new object[1]
				{
					GetBindingKeyName(fx.bwt(), 65609)
				},
				_ => System.Array.Empty<object>()
			};
			// The format key is the prefix followed by the step number. If the translation needs
			// more arguments than supplied, string.Format throws and the raw format is returned
			// instead.
			string format = LangManager.Get($"{fx.eku()}{step}");
			try { return string.Format(format, args); }
			catch (System.FormatException) { return format; }
		}
		private static string ResolveHintText(string key)
		{
			// Keys that start with the prefix and have an integer from index 5 on become step
			// text. For example, the prefix plus "3" gives BuildTutorialStepText(3); anything else
			// goes to LocalizeArgument.
			if (!key.StartsWith(fx.ekw()) || !int.TryParse(key.Substring(5), out int step))
			{
				return LocalizeArgument(key);
			}
			return BuildTutorialStepText(step);
		}
		private void OnTutorialActionKeyPressed(object sender, string action)
		{
			// Presses are ignored unless a tutorial step is active, so no packets are sent outside
			// the tutorial.
			if (_lastTutorialStep <= 0)
			{
				return;
			}
			string requested = null;
			// Two actions share one reported name, and the four actions tested further down share
			// another; the rest report their own action string.
			if (action == fx.byi() || action == fx.byj())
			{
				requested = fx.ekx();
			}
			else if (action == fx.bxz())
			{
				requested = fx.bxz();
			}
			else if (action == fx.bxy())
			{
				requested = fx.bxy();
			}
			else if (action == fx.bya())
			{
				requested = fx.bya();
			}
			else if (action == fx.bxn() || action == fx.bxo() || action == fx.bxl() || action == fx.bxm())
			{
				requested = fx.eky();
			}
			else if (action == fx.bwz())
			{
				requested = fx.bwz();
			}
			else if (action == fx.bxa())
			{
				requested = fx.bxa();
			}
			// Actions with no mapping send nothing.
			if (requested != null)
			{
				NetworkManager.SendPacket(fx.ekz() + requested, 0, true);
			}
		}
		/// <summary>
		/// The state object keeps the start time and its own timer. System.Timers.Timer raises
		/// Elapsed on a thread-pool thread every 100 ms until stopped.
		/// </summary>
		private void StartDelayedCheck()
		{
			var state = new DelayedCheckState();
			state.StartTicks = global::System.Environment.TickCount64;
			state.CheckTimer = new global::System.Timers.Timer(100.0);
			state.CheckTimer.Elapsed += new global::System.Timers.ElapsedEventHandler(state.OnCheckTimerElapsed);
			state.CheckTimer.Start();
		}
		/// <summary>
		/// Times one focus cycle and writes to the console when it takes over 100 ms. The focus
		/// result is returned unchanged.
		/// </summary>
		private bool MeasureNavigation(object source)
		{
			long started = global::System.Environment.TickCount64;
			bool result = CycleVisibleFormFocus(source);
			long elapsed = (long)(global::System.Environment.TickCount64 - started);
			if (elapsed > 100L)
				global::System.Console.WriteLine($"{fx.ela()}{elapsed}{fx.elb()}");
			return result;
		}
		/// <summary>
		/// Six actions each move one group's volume down or up by one percent, push the new level
		/// to playing sources and announce it.
		/// </summary>
		private void HandleVolumeAction(string action)
		{
			if (action == fx.bxf())
			{
				AudioManager.MusicVolume = StepVolume(AudioManager.MusicVolume, -1);
				AudioManager.UpdateActiveSourcesVolume(SoundGroup.Music);
				this.AnnounceVolume(SoundGroup.Music);
			}
			if (action == fx.bxg())
			{
				AudioManager.MusicVolume = StepVolume(AudioManager.MusicVolume, 1);
				AudioManager.UpdateActiveSourcesVolume(SoundGroup.Music);
				this.AnnounceVolume(SoundGroup.Music);
			}
			if (action == fx.bxh())
			{
				AudioManager.AmbienceVolume = StepVolume(AudioManager.AmbienceVolume, -1);
				AudioManager.UpdateActiveSourcesVolume(SoundGroup.Ambience);
				this.AnnounceVolume(SoundGroup.Ambience);
			}
			if (action == fx.bxi())
			{
				AudioManager.AmbienceVolume = StepVolume(AudioManager.AmbienceVolume, 1);
				AudioManager.UpdateActiveSourcesVolume(SoundGroup.Ambience);
				this.AnnounceVolume(SoundGroup.Ambience);
			}
			if (action == fx.bxj())
			{
				AudioManager.SfxVolume = StepVolume(AudioManager.SfxVolume, -1);
				AudioManager.UpdateActiveSourcesVolume(SoundGroup.Sfx);
				this.AnnounceVolume(SoundGroup.Sfx);
			}
			if (action == fx.bxk())
			{
				AudioManager.SfxVolume = StepVolume(AudioManager.SfxVolume, 1);
				AudioManager.UpdateActiveSourcesVolume(SoundGroup.Sfx);
				this.AnnounceVolume(SoundGroup.Sfx);
			}
		}
		/// <summary>
		/// Works in whole percent. Example: 0.994 rounds to 99, plus 1 gives 100, which returns
		/// 1.0; 0 minus 1 clamps to 0. Math.Round rounds halves to even, so 0.125 becomes 12.
		/// </summary>
		private static float StepVolume(float volume, int delta) => (float)global::System.Math.Clamp((int)global::System.Math.Round(volume * 100f) + delta, 0, 100) / 100f;
		private void AnnounceVolume(SoundGroup group)
		{
			// Any group other than Music or Ambience reads and announces the Sfx volume.
			int percent = (int)global::System.Math.Round(((group == SoundGroup.Music) ? AudioManager.MusicVolume : ((group == SoundGroup.Ambience) ? AudioManager.AmbienceVolume : AudioManager.SfxVolume)) * 100f);
			ScreenReader.Announce(string.Format(LangManager.Get((group == SoundGroup.Music) ? fx.elc() : ((group == SoundGroup.Ambience) ? fx.eld() : fx.ele())), percent));
		}
		/// <summary>
		/// itemId is used as a slot index through SlotIndexMatcher. False is returned when no item
		/// matches or the item needs no target, and the menu opens only otherwise.
		/// </summary>
		private bool TryOpenItemTargetMenu(int itemId)
		{
			var match = new SlotIndexMatcher();
			match.SlotIndex = itemId;
			ClientInventoryItem item = Inventory.Find(new Predicate<ClientInventoryItem>(match.Matches));
			if (item == null || !RequiresTargetSelection(item))
				return false;
			this.ShowItemTargetMenu(match.SlotIndex);
			return true;
		}
		/// <summary>
		/// A missing template yields null from the null-conditional, so the comparison is false and
		/// no target is required.
		/// </summary>
		private static bool RequiresTargetSelection(ClientInventoryItem item) => ClientItemManager.GetTemplate(item.ItemId)?.UseEffect == fx.bsv();
		private void ShowItemTargetMenu(int itemId)
		{
			var menu = new GameMenu(LangManager.Get(fx.elf()))
			{
				ToggleAction = fx.bwu()
			};
			foreach (string target in GetTargetNames())
				menu.AddItem(target, fx.bpn(), $"{fx.elg()}{fx.bqn()}{itemId}{fx.bqn()}{target}", false);
			// The count is checked before the last entry is added; afterwards it could never be
			// zero, and the placeholder would not appear.
			if (menu.Items.Count == 0)
				menu.AddItem(LangManager.Get(fx.elh()), fx.bpn(), fx.btx(), false);
			menu.AddItem(LangManager.Get(fx.bup()), LangManager.Get(fx.cgw()), fx.bus(), false);
			this.OpenGameMenu(menu, true, true);
		}
        /// <summary>
        /// Lazily filters _friendNames, so online status is checked while the menu loop iterates.
        /// </summary>
        private IEnumerable<string> GetTargetNames() => _friendNames.Where(IsFriendOnline);
    }
}
