/*
 * Turns server packets, each given as a header plus split string parts, into client reactions:
 * localized text from LangManager, sounds through AudioManager, speech through ScreenReader,
 * entries in the status chat log, and menus opened with OpenGameMenu. Each packet handler returns
 * true when it consumed the header and false when the header is not its own or, for auction
 * packets, when too few parts arrived. The _trade* fields hold the local picture of an open trade:
 * the start acknowledgement and update packets fill them, and ResetTradeState empties them on
 * completion or cancel. Auction packets are parsed from delimited payloads (';' between entries,
 * '~' or ',' between fields), and the live auction list is cached in _auctionEntries so it can be
 * redrawn in place.
 */
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Client
{
    public partial class MainPage : ContentPage
    {

        /// <summary>
        /// Headers are tested one after another. A known header that arrives with too few parts
        /// matches none of the guarded branches and ends in a false return.
        /// </summary>
        private bool HandleNoticePacket(string header, string[] parts, string payload)
        {
            if (header == GameProtocol.MSG_INFO)
            {
                // No length check is made here; HandleInfoPacket receives the whole parts array.
                HandleInfoPacket(parts);
                return true;
            }
            if (header == GameProtocol.MSG_ALERT && parts.Length >= 2)
            {
                // parts[1] is a language key. The alert is heard as a close sound, spoken, and
                // written to the status log.
                string alertText = LangManager.Get(parts[1]);
                AudioManager.Play2D(GameProtocol.SND_CLOSE, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(alertText);
                LogStatusMessage(alertText);
                return true;
            }
            if (header == GameProtocol.MSG_SYSTEM_CHAT && parts.Length >= 2)
            {
                string key = parts[1];
                string text = LangManager.Get(key);
                // A result equal to the key wrapped in BRACKET_OPEN and BRACKET_CLOSE counts as a
                // missing translation, so the bare key is shown instead.
                if (text == GameProtocol.BRACKET_OPEN + key + GameProtocol.BRACKET_CLOSE) text = key;
                if (parts.Length > 2)
                {
                    // Every part after the key becomes a format argument. For example, {header,
                    // key, "Ann", "3"} fills {0} with "Ann" and {1} with "3". If formatting
                    // throws, the text keeps its unformatted template and the error goes to the
                    // console.
                    object[] args = parts.Skip(2).Cast<object>().ToArray();
                    try { text = string.Format(text, args); } catch (Exception ex) { Console.WriteLine(GameProtocol.LOG_CHAT_PARSE_ERR + ex.Message); }
                }
                string sender = GameProtocol.SENDER_SYSTEM;
                // Text that begins with PREFIX_ALERT is credited to SENDER_ALERT and loses its
                // first four characters. That count must match the prefix length if PREFIX_ALERT
                // ever changes.
                if (text.StartsWith(GameProtocol.PREFIX_ALERT)) { sender = GameProtocol.SENDER_ALERT; text = text.Substring(4); }
                chatMessages.Add(new ChatMessage { Channel = GameProtocol.CHANNEL_STATUS, Sender = sender, Text = text, Timestamp = DateTime.Now.ToString(GameProtocol.TIME_FMT) });
                RefreshChatLog();
                // A sound plays only while wx is set and the key is not one of the two exempt
                // keys. Alert-sender lines get SND_ALERT and all others get SND_CHAT_SYSTEM.
                // Speech is then gated separately by xd.
                if (wx && key != GameProtocol.KEY_NO_SOUND_1 && key != GameProtocol.KEY_NO_SOUND_2)
                    AudioManager.Play2D(sender == GameProtocol.SENDER_ALERT ? GameProtocol.SND_ALERT : GameProtocol.SND_CHAT_SYSTEM, 0.6f, false, SoundGroup.Sfx);
                if (xd) ScreenReader.Announce(text);
                return true;
            }
            if (header == GameProtocol.MSG_ANNOUNCE && parts.Length >= 2)
            {
                string template = LangManager.Get(parts[1]);
                string announcement;
                // The key itself coming back means it has no translation (LangManager.Get), so the
                // raw arguments are joined and read instead.
                if (template == parts[1])
                {
                    // The join starts at index 1, so the key itself is read too. For example,
                    // {header, "k", "a", "b"} becomes "k", "a" and "b" joined by SEP_SPACE.
                    announcement = string.Join(GameProtocol.SEP_SPACE, parts.Skip(1));
                }
                else
                {
                    // Arguments start at index 2. A template that cannot be formatted with them is
                    // read as it stands.
                    try { announcement = string.Format(template, parts.Skip(2).Cast<object>().ToArray()); }
                    catch { announcement = template; }
                }
                // Unlike system chat, an announcement always plays its sound and is always spoken,
                // then logged under SENDER_ALERT in the status channel.
                AudioManager.Play2D(GameProtocol.SND_ANNOUNCE, 0.8f, false, SoundGroup.Sfx);
                ScreenReader.Announce(announcement);
                chatMessages.Add(new ChatMessage { Channel = GameProtocol.CHANNEL_STATUS, Sender = GameProtocol.SENDER_ALERT, Text = announcement, Timestamp = DateTime.Now.ToString(GameProtocol.TIME_FMT) });
                RefreshChatLog();
                return true;
            }
            if (header == GameProtocol.MSG_PERSONAL_SHOP)
            {
                AudioManager.Play2D(GameProtocol.SND_CLOSE, 1f, false, SoundGroup.Sfx);
                // With no key part the default shop key is used. Two protocol keys are then
                // swapped for their text keys before the lookup.
                string ppKy = parts.Length > 1 ? parts[1] : GameProtocol.KEY_SHOP_DEFAULT;
                if (ppKy == GameProtocol.MSG_LEAVE_GROUP) ppKy = GameProtocol.TXT_HAS_LEFT_GROUP;
                if (ppKy == GameProtocol.MSG_HAS_LEAVE) ppKy = GameProtocol.TXT_HAS_LEFT;
                string ap = LangManager.Get(ppKy);
                if (parts.Length > 2)
                {
                    object[] apn3 = parts.Skip(2).Cast<object>().ToArray();
                    // A formatting failure leaves the looked-up text unformatted and logs the
                    // error to the console.
                    try { ap = string.Format(ap, apn3); } catch (Exception ex) { Console.WriteLine(GameProtocol.LOG_MSG_PARSE_ERR + ex.Message); }
                }
                // Shop-entry notices go through the status notice when _isCreatingCharacter is set; every other
                // case is only spoken.
                if (_isCreatingCharacter && (ppKy == GameProtocol.TXT_YOU_ARE_IN_GROUPSHOP_WITH || ppKy == GameProtocol.TXT_YOU_ARE_IN_SHOP_WITH)) ShowStatusNotice(GameProtocol.PAYLOAD_NONE, LangManager.Get(GameProtocol.TXT_SHOP_STATUS) + GameProtocol.SEP_SPACE + ap); else ScreenReader.Announce(LangManager.Get(GameProtocol.TXT_SHOP_STATUS) + GameProtocol.SEP_SPACE + ap);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A header with no case returns false. Every known header returns true, even when it
        /// carried too few parts to act on.
        /// </summary>
        public bool ProcessTradeNetworkPacket(string header, string[] parts)
        {
            switch (header)
            {
                case GameProtocol.MSG_TRADE_REQUEST:
                    ShowTradeRequestPrompt(parts); return true;
                case GameProtocol.MSG_TRADE_START_ACK:
                    // A new trade starts from zeroed confirmations, coins and offer lists on both
                    // sides, so values from an earlier trade never appear in the menu. Only the
                    // partner name, trimmed from parts[1], is set. A start packet with fewer than
                    // two parts is still reported as handled.
                    if (parts.Length >= 2) { _tradePartner = parts[1].Trim(); _tradePartnerConfirmed = false; _tradeSelfConfirmed = false; _tradePartnerCoins = 0L; _tradeSelfCoins = 0L; _tradePartnerOffers.Clear(); _tradeSelfOffers.Clear(); OpenTradeMenu(false); }
                    return true;
                case GameProtocol.MSG_TRADE_UPDATE: 
                    HandleTradeUpdate(parts); return true;
                case GameProtocol.MSG_TRADE_PROMPT: 
                    HandleTradeServerMessage(parts); return true;
                case GameProtocol.MSG_TRADE_DONE: 
                    // The menu is closed before the state is reset, so nothing is drawn from
                    // cleared fields.
                    CloseGameMenu(true); AudioManager.Play2D(GameProtocol.SND_SHOP_BACK, 1.0f, false, SoundGroup.Sfx); ScreenReader.Announce(LangManager.Get(GameProtocol.TXT_TRADE_COMPLETE)); ResetTradeState(); return true;
                case GameProtocol.MSG_TRADE_CANCELLED:
                    if (agb != null) agb.IsVisible = false;
                    CloseGameMenu(true);
                    AudioManager.Play2D(GameProtocol.SND_CLOSE, 1.0f, false, SoundGroup.Sfx);
                    ScreenReader.Announce(LangManager.Get(GameProtocol.TXT_TRADE_CANCELLED));
                    ResetTradeState();
                    return true;
                case GameProtocol.MSG_TRADE_NOTICE:
                    // parts[1] is used as a language key, falling back to the cancelled text when
                    // it is absent. This only plays a sound and speaks; the trade fields and the
                    // menu are left as they are.
                    string notice = LangManager.Get(parts.Length >= 2 ? parts[1] : GameProtocol.TXT_TRADE_CANCELLED);
                    AudioManager.Play2D(GameProtocol.SND_CLOSE, 1.0f, false, SoundGroup.Sfx);
                    ScreenReader.Announce(notice);
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// Builds a strict modal prompt titled with the requester's trimmed name: a non-acting info
        /// line, then accept and reject items whose action ids are the payload prefix followed by
        /// that name. CancelActionId is the same string as the reject item's id. Nothing opens when
        /// the name part is missing.
        /// </summary>
        private void ShowTradeRequestPrompt(string[] parts)
        {
            if (parts.Length >= 2)
            {
                string reqName = parts[1].Trim(); 
                GameMenu reqMenu = new GameMenu(string.Format(LangManager.Get(GameProtocol.TXT_TRADE_REQUEST_YOU), reqName));
                reqMenu.ToggleAction = GameProtocol.ACT_TRADE_REQUEST; reqMenu.IsStrictModalRequest = true;
                reqMenu.CancelActionId = GameProtocol.PAYLOAD_REJECT + reqName;
                reqMenu.AddItem(string.Format(LangManager.Get(GameProtocol.TXT_TRADE_REQUEST_TITLE), reqName), LangManager.Get(GameProtocol.TXT_TRADE_MENU_TITLE), GameProtocol.ACTION_NONE, false);
                reqMenu.AddItem(LangManager.Get(GameProtocol.TXT_TRADE_ACCEPT), GameProtocol.PAYLOAD_NONE, GameProtocol.PAYLOAD_ACCEPT + reqName, false);
                reqMenu.AddItem(LangManager.Get(GameProtocol.TXT_TRADE_REJECT), GameProtocol.PAYLOAD_NONE, GameProtocol.PAYLOAD_REJECT + reqName, false);
                OpenGameMenu(reqMenu, true, true);
            }
        }

        /// <summary>
        /// Expects at least nine parts: name, confirmed flag, coins and offer string for the first
        /// side ([1]-[4]), then the same four for the second side ([5]-[8]). A flag is true only
        /// when it equals FLAG_TRUE exactly. Coins that fail to parse become 0.
        /// </summary>
        private void HandleTradeUpdate(string[] parts) 
        {
            if (parts.Length >= 9)
            {
                string n1 = parts[1]; bool r1 = parts[2] == GameProtocol.FLAG_TRUE; long g1; long.TryParse(parts[3], out g1);
                string o1 = parts[4]; string s1 = parts[5]; bool r2 = parts[6] == GameProtocol.FLAG_TRUE; long g2; long.TryParse(parts[7], out g2);
                string o2 = parts[8];
                // IsSelf on the first name decides which server slot belongs to this client.
                bool amIP1 = IsSelf(n1);
                // Server lists both sides in fixed order; this maps them onto the local view so
                // the _tradeSelf* fields always hold this client's side and the _tradePartner* fields the
                // partner's, whichever slot the player occupies.
                if (amIP1) { _tradeSelfConfirmed = r1; _tradeSelfCoins = g1; _tradeSelfOffers = GetOffersFromString(o1); _tradePartner = s1; _tradePartnerConfirmed = r2; _tradePartnerCoins = g2; _tradePartnerOffers = GetOffersFromString(o2); }
                else { _tradeSelfConfirmed = r2; _tradeSelfCoins = g2; _tradeSelfOffers = GetOffersFromString(o2); _tradePartner = n1; _tradePartnerConfirmed = r1; _tradePartnerCoins = g1; _tradePartnerOffers = GetOffersFromString(o1); }
                // The trade menu is redrawn only when vm is the trade menu (ToggleAction
                // ACT_TRADE). Otherwise the fields change without anything being spoken or shown.
                if (vm != null && vm.ToggleAction == GameProtocol.ACT_TRADE) OpenTradeMenu(true);
            }
        }

        /// <summary>
        /// Parts are [1] subtype, [2] character, [3] item id and [4] amount. Missing ones become
        /// PAYLOAD_NONE, and the local player's entry is replaced by PlayerController.CharName
        /// before it is read out.
        /// </summary>
        private void HandleTradeServerMessage(string[] parts) 
        {
            if (parts.Length >= 2)
            {
                string subType = parts[1]; string p1 = parts.Length >= 3 ? parts[2] : GameProtocol.PAYLOAD_NONE;
                string itemId = parts.Length >= 4 ? parts[3] : GameProtocol.PAYLOAD_NONE;
                string p2 = parts.Length >= 5 ? parts[4] : GameProtocol.PAYLOAD_NONE;
                string charName = p1; if (IsSelf(p1)) charName = PlayerController.CharName;

                switch (subType)
                {
                    // A name that starts with APOS and ends with BRACKET_CLOSE is replaced by the
                    // raw item id. If the acting side's offer list, as filled by the last update,
                    // already holds that item, the most recent matching offer is turned into a
                    // temporary inventory item with its Extra parsed, so ItemLabel can describe
                    // it; otherwise the plain name stays. An amount that fails to parse is read as
                    // 0.
                    case GameProtocol.SUB_ADD: string iN = ClientItemManager.GetItemName(itemId); if (iN.StartsWith(GameProtocol.APOS) && iN.EndsWith(GameProtocol.BRACKET_CLOSE)) iN = itemId; ClientTradeItemOffer snf = (IsSelf(p1) ? _tradeSelfOffers : _tradePartnerOffers).LastOrDefault(o => o.ItemId == itemId); if (snf != null) { ClientInventoryItem mId = new ClientInventoryItem { ItemId = snf.ItemId }; mId.ParseExtra(snf.Extra); iN = ItemLabel(mId); } int qt; int.TryParse(p2, out qt); ScreenReader.Announce(string.Format(LangManager.Get(GameProtocol.TXT_TRADE_ADDED), charName, iN, qt)); AudioManager.Play2D(GameProtocol.SND_TRADE_ADD, 0.8f, false, SoundGroup.Sfx); break;
                    case GameProtocol.SUB_GIVE: string r1 = ClientItemManager.GetItemName(itemId); if (r1.StartsWith(GameProtocol.APOS) && r1.EndsWith(GameProtocol.BRACKET_CLOSE)) r1 = itemId; ScreenReader.Announce(string.Format(LangManager.Get(GameProtocol.TXT_TRADE_GAVE), charName, r1)); AudioManager.Play2D(GameProtocol.SND_TRADE_ADD, 0.8f, false, SoundGroup.Sfx); break;
                    // The coin amount is parsed as a long and reads as 0 when it is not a number.
                    case GameProtocol.SUB_RUPEES: long s1; long.TryParse(p2, out s1); ScreenReader.Announce(string.Format(LangManager.Get(GameProtocol.TXT_TRADE_RUPEES_SET), charName, s1)); AudioManager.Play2D(GameProtocol.SND_TRADE_RUPEES, 0.8f, false, SoundGroup.Sfx); break;
                    case GameProtocol.SUB_COIN: ScreenReader.Announce(string.Format(LangManager.Get(GameProtocol.TXT_TRADE_COIN_ADD), charName)); AudioManager.Play2D(GameProtocol.SND_TRADE_ADD, 1.0f, false, SoundGroup.Sfx); break;
                    case GameProtocol.SUB_COIN_REMOVE: ScreenReader.Announce(string.Format(LangManager.Get(GameProtocol.TXT_TRADE_COIN_REMOVE), charName)); AudioManager.Play2D(GameProtocol.SND_TRADE_ADD, 1.0f, false, SoundGroup.Sfx); break;
                    // This only speaks a notice. The trade fields are cleared solely by the done
                    // and cancelled headers. Unknown subtypes are ignored.
                    case GameProtocol.SUB_CANCEL: ScreenReader.Announce(LangManager.Get(GameProtocol.TXT_TRADE_CANCEL_NOTICE)); AudioManager.Play2D(GameProtocol.SND_CLOSE, 1.0f, false, SoundGroup.Sfx); break;
                }
            }
        }

        /// <summary>
        /// The offer lists are cleared in place, whereas HandleTradeUpdate assigns new list
        /// objects, so a reference kept to either list can go stale after an update.
        /// </summary>
        private void ResetTradeState() { _tradePartner = GameProtocol.PAYLOAD_NONE; _tradePartnerConfirmed = false; _tradeSelfConfirmed = false; _tradePartnerCoins = 0L; _tradeSelfCoins = 0L; _tradePartnerOffers.Clear(); _tradeSelfOffers.Clear(); }
        /// <summary>
        /// Parses ';'-separated entries of the form slot:itemId:quantity, optionally followed by
        /// :bonus:expireAt:extra. For example, "3:a:1;5:b:10:2:0:z" gives slot 3 item a quantity 1,
        /// then slot 5 item b quantity 10 with BonusSet 2, ExpireAt 0 and Extra "z". Entries with
        /// fewer than three fields or a non-numeric slot or quantity are dropped. Four or five
        /// fields use only the first three, and Extra takes only the sixth field. Null, empty or
        /// EMPTY_OFFERS input yields an empty list.
        /// </summary>
        private List<ClientTradeItemOffer> GetOffersFromString(string s) { List<ClientTradeItemOffer> res = new List<ClientTradeItemOffer>(); if (string.IsNullOrEmpty(s) || s == GameProtocol.EMPTY_OFFERS) return res; foreach (string e in s.Split(';', StringSplitOptions.RemoveEmptyEntries)) { string[] p = e.Split(':'); if (p.Length >= 3 && int.TryParse(p[0], out int sl) && int.TryParse(p[2], out int q)) { ClientTradeItemOffer o = new ClientTradeItemOffer { SlotIndex = sl, ItemId = p[1], Quantity = q }; if (p.Length >= 6) { int.TryParse(p[3], out int b); long.TryParse(p[4], out long ex); o.BonusSet = b; o.ExpireAt = ex; o.Extra = p[5]; } res.Add(o); } } return res; }

        /// <summary>
        /// The found and marry-start headers go to HandleWeddingPacket. A proposal builds a strict
        /// modal with info, yes and no items, and its CancelActionId equals the no item's action,
        /// both built from the trimmed proposer name.
        /// </summary>
        public bool ProcessWeddingNetworkPacket(string header, string[] parts)
        {
            if (header == GameProtocol.MSG_WED_FOUND || header == GameProtocol.MSG_WED_MARRY_START)
                return HandleWeddingPacket(header, parts);

            if (header == GameProtocol.MSG_PROPOSE && parts.Length >= 2)
            {
                string proposer = parts[1].Trim();
                GameMenu m = new GameMenu(string.Format(LangManager.Get(GameProtocol.TXT_PROPOSAL_TITLE), proposer));
                m.IsStrictModalRequest = true; m.CancelActionId = GameProtocol.PAYLOAD_REJECT_MARRY + proposer;
                m.AddItem(LangManager.Get(GameProtocol.TXT_PROPOSAL_INFO), GameProtocol.PAYLOAD_NONE, GameProtocol.ACTION_NONE, false);
                m.AddItem(LangManager.Get(GameProtocol.TXT_PROPOSE_YES), GameProtocol.PAYLOAD_NONE, GameProtocol.PAYLOAD_ACCEPT_MARRY + proposer, false);
                m.AddItem(LangManager.Get(GameProtocol.TXT_PROPOSE_NO), GameProtocol.PAYLOAD_NONE, GameProtocol.PAYLOAD_REJECT_MARRY + proposer, false);
                OpenGameMenu(m, true, true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Both cases speak the text and add it to the status chat as SENDER_SYSTEM. A found packet
        /// without a target name returns false.
        /// </summary>
        private bool HandleWeddingPacket(string header, string[] parts)
        {
            if (header == GameProtocol.MSG_WED_FOUND && parts.Length >= 2)
            {
                string t = parts[1]; string m = string.Format(LangManager.Get(GameProtocol.TXT_TARGET_FOUND), t);
                ScreenReader.Announce(m); chatMessages.Add(new ChatMessage { Channel = GameProtocol.CHANNEL_STATUS, Sender = GameProtocol.SENDER_SYSTEM, Text = m, Timestamp = DateTime.Now.ToString(GameProtocol.TIME_FMT) }); RefreshChatLog();
                return true;
            }
            if (header == GameProtocol.MSG_WED_MARRY_START)
            {
                string m = LangManager.Get(GameProtocol.TXT_MARRY_START);
                ScreenReader.Announce(m); chatMessages.Add(new ChatMessage { Channel = GameProtocol.CHANNEL_STATUS, Sender = GameProtocol.SENDER_SYSTEM, Text = m, Timestamp = DateTime.Now.ToString(GameProtocol.TIME_FMT) }); RefreshChatLog();
                return true;
            }
            return false;
        }

        /// <summary>
        /// When the key starts with MSG_LANG_KEY (compared case-insensitively), five characters are
        /// dropped and the rest is trimmed; that count is tied to the prefix length. A lookup
        /// result beginning with BRACKET_OPEN counts as untranslated, and the bare key is returned
        /// instead.
        /// </summary>
        private static string FormatServerString(string key) { string k = key.StartsWith(GameProtocol.MSG_LANG_KEY, StringComparison.OrdinalIgnoreCase) ? key.Substring(5).Trim() : key; string t = LangManager.Get(k); return t.StartsWith(GameProtocol.BRACKET_OPEN) ? k : t; }
        /// <summary>
        /// An argument that begins with COLON is a language key, looked up without that first
        /// character; any other argument is used literally.
        /// </summary>
        private static string FormatServerArg(string arg) { if (!arg.StartsWith(GameProtocol.COLON)) return arg; return LangManager.Get(arg.Substring(1)); }
        /// <summary>
        /// Every argument is first resolved through FormatServerArg. For example, args {":k", "5"}
        /// fill {0} with the translation of k and {1} with "5". On a FormatException the template
        /// is returned unformatted.
        /// </summary>
        private static string FormatServerMsg(string k, string[] a) { string f = LangManager.Get(k); try { return string.Format(f, a.Select(FormatServerArg).Cast<object>().ToArray()); } catch (FormatException) { return f; } }

        /// <summary>
        /// Unknown headers return false, and so does each known case whose parts are too short.
        /// </summary>
        private bool HandleAuctionPacket(string header, string[] parts) 
        { 
            switch (header) 
            { 
                case GameProtocol.MSG_AUCTION_MENU:
                    {
                        if (parts.Length < 3) return false;
                        string menuKey = parts[1];
                        // Parts from index 2 are rejoined with SEP_COMMA to rebuild one entry
                        // list, however many pieces it arrived in.
                        string menuData = string.Join(GameProtocol.SEP_COMMA, parts.Skip(2));
                        GameMenu menu = new GameMenu(FormatServerString(menuKey));
                        foreach (string entry in menuData.Split(';', StringSplitOptions.RemoveEmptyEntries))
                        {
                            // Each '~' entry needs a message key, '^'-separated arguments, and an
                            // action. An action of ACTION_NONE stays inert; any other becomes
                            // PAYLOAD_AUCTION_DETAIL, the menu key, SEP_COMMA and that action.
                            // Entries with fewer than three fields are skipped.
                            string[] fields = entry.Split('~');
                            if (fields.Length >= 3)
                            {
                                string[] args = fields[1].Split('^');
                                string label = FormatServerMsg(fields[0], args);
                                // The empty-list placeholder is rewritten so that it names the
                                // menu.
                                if (fields[0] == GameProtocol.TXT_AUCTION_EMPTY) label = string.Format(LangManager.Get(GameProtocol.TXT_AUCTION_EMPTY), FormatServerString(menuKey));
                                menu.AddItem(label, GameProtocol.PAYLOAD_NONE, fields[2] == GameProtocol.ACTION_NONE ? GameProtocol.ACTION_NONE : GameProtocol.PAYLOAD_AUCTION_DETAIL + menuKey + GameProtocol.SEP_COMMA + fields[2], false);
                            }
                        }
                        menu.AddItem(LangManager.Get(GameProtocol.TXT_RETURN), LangManager.Get(GameProtocol.TXT_RETURN_DESC), GameProtocol.ACTION_BACK, false);
                        OpenGameMenu(menu, true, true);
                        return true;
                    }

                case GameProtocol.MSG_AUCTION_ITEMS:
                    {
                        if (parts.Length < 3) return false;
                        string shopKey = parts[1];
                        long coins = PlayerController.Coins;
                        GameMenu menu = new GameMenu(string.Format(LangManager.Get(GameProtocol.TXT_AUCTION_TITLE), FormatServerString(shopKey), coins.ToString(GameProtocol.FORMAT_D)));
                        // Each ','-separated entry needs an item id and a price. The label joins
                        // the name, a stock suffix for counted items, the price, and a level
                        // requirement shown only when ReqLevel is above 1.
                        foreach (string entry in parts[2].Split(';', StringSplitOptions.RemoveEmptyEntries))
                        {
                            string[] fields = entry.Split(',');
                            if (fields.Length >= 2)
                            {
                                ClientItemTemplate template = ClientItemManager.GetTemplate(fields[0]);
                                string reqText = template != null && template.ReqLevel > 1 ? GameProtocol.SEP_SPACE + string.Format(LangManager.Get(GameProtocol.TXT_REQ_LV), template.ReqLevel) : GameProtocol.PAYLOAD_NONE;
                                string label = ClientItemManager.GetItemName(fields[0]) + (ClientItemManager.ShowsCount(fields[0]) ? GameProtocol.SUFFIX_STOCK_COIN : GameProtocol.PAYLOAD_NONE) + GameProtocol.SEP_SPACE + string.Format(LangManager.Get(GameProtocol.TXT_VALUE_COIN), long.Parse(fields[1]).ToString(GameProtocol.FORMAT_D)) + reqText;
                                string description = ClientItemManager.GetItemDescription(fields[0]);
                                // The action carries the shop key, item id and price, separated by
                                // SEP_COMMA.
                                menu.AddItem(label, description, GameProtocol.PAYLOAD_AUCTION_ITEM + shopKey + GameProtocol.SEP_COMMA + fields[0] + GameProtocol.SEP_COMMA + fields[1], false);
                            }
                        }
                        // This check runs before Return is added, so a count of 0 means no entry
                        // was usable.
                        if (menu.Items.Count == 0) menu.AddItem(LangManager.Get(GameProtocol.TXT_SHOP_EMPTY), GameProtocol.PAYLOAD_NONE, GameProtocol.ACTION_NONE, false);
                        menu.AddItem(LangManager.Get(GameProtocol.TXT_RETURN), LangManager.Get(GameProtocol.TXT_RETURN_DESC), GameProtocol.ACTION_BACK, false);
                        // The built menu and its shop key are kept in _shopMenu and _shopId.
                        _shopMenu = menu; _shopId = shopKey;
                        OpenGameMenu(menu, true, true);
                        return true;
                    }

                case GameProtocol.MSG_AUCTION_UPKEEP:
                    if (parts.Length < 2) return false;
                    // Upkeep opens the auction inventory fresh, with the cursor reset to the first
                    // item.
                    OpenAuctionInventory(parts[1], false);
                    return true;

                case GameProtocol.MSG_AUCTION_RESULT:
                    {
                        if (parts.Length < 3) return false;
                        string resultKey = parts[1]; string message;
                        // Bid, host-bid and sold results need five parts, and won needs four;
                        // otherwise parts[2] is read as a plain language key. For example,
                        // {header, RES_WON, "A", "B"} formats TXT_AUCTION_WON with "A" and "B".
                        // Prices are grouped with FORMAT_D.
                        if (resultKey == GameProtocol.RES_BID && parts.Length >= 5) message = string.Format(LangManager.Get(GameProtocol.TXT_AUCTION_BID_RESULT), parts[2], parts[3], long.Parse(parts[4]).ToString(GameProtocol.FORMAT_D));
                        else if (resultKey == GameProtocol.RES_HOST_BID && parts.Length >= 5) message = string.Format(LangManager.Get(GameProtocol.TXT_AUCTION_BID_HOSTING), parts[2], parts[3], long.Parse(parts[4]).ToString(GameProtocol.FORMAT_D));
                        else if (resultKey == GameProtocol.RES_WON && parts.Length >= 4) message = string.Format(LangManager.Get(GameProtocol.TXT_AUCTION_WON), parts[2], parts[3]);
                        else if (resultKey == GameProtocol.RES_SOLD && parts.Length >= 5) message = string.Format(LangManager.Get(GameProtocol.TXT_AUCTION_SELL), parts[2], parts[3], long.Parse(parts[4]).ToString(GameProtocol.FORMAT_D));
                        else message = LangManager.Get(parts[2]);
                        // The status is refreshed before the message is spoken.
                        AudioManager.Play2D(parts[1] == GameProtocol.KEY_ERROR ? GameProtocol.SND_CLOSE : GameProtocol.SND_CLAIM_READY, 0.9f, false, SoundGroup.Sfx);
                        RefreshStatus();
                        ScreenReader.Announce(message);
                        return true;
                    }

                case GameProtocol.MSG_AUCTION_CLOSED:
                    {
                        if (parts.Length < 2) return false;
                        string closeKey = parts[1]; string message;
                        // The close kind in parts[1] picks the template. A sold message adds the
                        // coin balance when parts[5] equals FLAG_TRUE. Expired and tax messages
                        // build their reason key by appending parts[2] to a prefix. An unknown
                        // kind is spoken as the raw parts[1].
                        if (closeKey == GameProtocol.CLOSE_WON) message = FormatServerMsg(GameProtocol.TXT_AUCTION_CLOSED_WON, parts.Skip(2).ToArray());
                        else if (closeKey == GameProtocol.CLOSE_SOLD) message = FormatServerMsg(GameProtocol.TXT_AUCTION_CLOSED_SOLD, parts.Skip(2).ToArray()) + (parts.Length > 5 && parts[5] == GameProtocol.FLAG_TRUE ? GameProtocol.SEP_SPACE + string.Format(LangManager.Get(GameProtocol.TXT_AUCTION_BALANCE), CoinBalanceText()) : GameProtocol.PAYLOAD_NONE);
                        else if (closeKey == GameProtocol.CLOSE_REFUND) message = string.Format(LangManager.Get(GameProtocol.TXT_AUCTION_REFUND), FormatServerArg(parts.Length > 2 ? parts[2] : GameProtocol.PAYLOAD_NONE), CoinBalanceText());
                        else if (closeKey == GameProtocol.CLOSE_EXPIRED) message = FormatServerMsg(GameProtocol.TXT_AUCTION_EXPIRE, new[] { LangManager.Get(GameProtocol.TXT_AUCTION_REASON + (parts.Length > 2 ? parts[2] : GameProtocol.PAYLOAD_NONE)) });
                        else if (closeKey == GameProtocol.CLOSE_TAX) message = FormatServerMsg(GameProtocol.TXT_AUCTION_TAX, new[] { LangManager.Get(GameProtocol.TXT_CLOSE_TAX + (parts.Length > 2 ? parts[2] : GameProtocol.PAYLOAD_NONE)) });
                        else if (closeKey == GameProtocol.KEY_ERROR) message = LangManager.Get(parts.Length > 2 ? parts[2] : GameProtocol.TXT_AUCTION_ERROR);
                        else message = parts[1];
                        // Sold and refund play the coin sound, error plays the close sound, and
                        // every other kind plays the trade-add sound.
                        AudioManager.Play2D(parts[1] == GameProtocol.CLOSE_SOLD || parts[1] == GameProtocol.CLOSE_REFUND ? GameProtocol.SND_COIN : parts[1] == GameProtocol.KEY_ERROR ? GameProtocol.SND_CLOSE : GameProtocol.SND_TRADE_ADD, 0.9f, false, SoundGroup.Sfx);
                        ScreenReader.Announce(message);
                        LogStatusMessage(message);
                        // The open menu is closed unless it is the auction list (ACT_SHOP_GROUP)
                        // or the kind is error, expired or refund; in those cases it stays open.
                        if (vm != null && vm.ToggleAction != GameProtocol.ACT_SHOP_GROUP && parts[1] != GameProtocol.KEY_ERROR && parts[1] != GameProtocol.CLOSE_EXPIRED && parts[1] != GameProtocol.CLOSE_REFUND) CloseGameMenu(true);
                        return true;
                    }

                case GameProtocol.MSG_AUCTION_INFO:
                    {
                        _auctionEntries.Clear();
                        // Each info packet replaces the whole cache. A missing or empty list
                        // leaves it empty.
                        if (parts.Length >= 2) foreach (string entry in parts[1].Split(';', StringSplitOptions.RemoveEmptyEntries)) _auctionEntries.Add(entry.Split('~'));
                        // The list is redrawn only while it is on screen. The focused name is
                        // spoken only if the redraw changed it, so steady refreshes stay quiet.
                        if (vm != null && vm.ToggleAction == GameProtocol.ACT_SHOP_GROUP) { string prev = CurrentMenuItemName(); ShowAuctionList(true); string nxt = CurrentMenuItemName(); if (nxt.Length > 0 && nxt != prev) ScreenReader.Announce(nxt); }
                        return true;
                    }

                default: return false; 
            } 
        }

        /// <summary>
        /// Reopens with the last shop key and the current cursor, and only while the auction
        /// inventory menu is showing.
        /// </summary>
        private void RefreshAuctionInventory() { if (vm != null && vm.ToggleAction == GameProtocol.ACT_INV_AUCTION) OpenAuctionInventory(_auctionInventoryShopKey, true); }

        private void OpenAuctionInventory(string shopKey, bool keepPosition = false) 
        { 
            // The shop key is saved for RefreshAuctionInventory, and the cursor index is captured
            // before the menu is replaced.
            _auctionInventoryShopKey = shopKey; int e = keepPosition && vm != null ? vm.CurrentIndex : 0; GameMenu m = new GameMenu(string.Format(LangManager.Get(GameProtocol.MENU_SELECT_ITEM), FormatServerString(shopKey))); m.ToggleAction = GameProtocol.ACT_INV_AUCTION; 
            // Items are filtered by IsAuctionable and ordered by AuctionOrder. Items without a
            // template are skipped.
            foreach (ClientInventoryItem rItem in Inventory.Where(IsAuctionable).OrderBy(AuctionOrder)) 
            { 
                ClientItemTemplate sTpl = ClientItemManager.GetTemplate(rItem.ItemId); 
                if (sTpl != null) 
                { 
                    string t = rItem.Bound || sTpl.Bound ? GameProtocol.SEP_SPACE + LangManager.Get(GameProtocol.TXT_BOUND) : GameProtocol.PAYLOAD_NONE; 
                    // The count is shown when quantity exceeds 1, or for a non-expiring counted
                    // item. A single expiring item therefore shows no count.
                    string u = rItem.Quantity > 1 || (rItem.ExpireAt == 0L && ClientItemManager.ShowsCount(rItem.ItemId)) ? $"{GameProtocol.COUNT_X}{rItem.Quantity}" : GameProtocol.PAYLOAD_NONE;
                    // The action carries the shop key, slot index and quantity, separated by
                    // SEP_COMMA.
                    string v = ItemLabel(rItem) + u + t; m.AddItem(v, GameProtocol.PAYLOAD_NONE, GameProtocol.PAYLOAD_INV + shopKey + GameProtocol.SEP_COMMA + rItem.SlotIndex + GameProtocol.SEP_COMMA + rItem.Quantity, false); 
                } 
            } 
            if (m.Items.Count == 0) m.AddItem(LangManager.Get(GameProtocol.TXT_NO_ITEMS), GameProtocol.PAYLOAD_NONE, GameProtocol.ACTION_NONE, false); 
            m.AddItem(LangManager.Get(GameProtocol.TXT_RETURN), LangManager.Get(GameProtocol.TXT_RETURN_DESC), GameProtocol.ACTION_BACK, false); 
            OpenGameMenu(m, !keepPosition, !keepPosition); 
            // A kept cursor is clamped into the new list. For example, index 7 over five items
            // becomes 4. The item at that index is then spoken.
            if (keepPosition && vm != null) { vm.CurrentIndex = Math.Clamp(e, 0, Math.Max(0, vm.Items.Count - 1)); AnnounceMenuItem(); } 
        }

        /// <summary>
        /// Returns PAYLOAD_NONE when there is no menu, the index is out of range, or the item has
        /// no name.
        /// </summary>
        private string CurrentMenuItemName() { GameMenu ag = vm; if (ag == null || ag.CurrentIndex < 0 || ag.CurrentIndex >= ag.Items.Count) return GameProtocol.PAYLOAD_NONE; return ag.Items[ag.CurrentIndex].Name ?? GameProtocol.PAYLOAD_NONE; }
        
        private void ShowAuctionList(bool keepPosition) 
        { 
            // Entries need six '~' fields. p[0] selects the row prefix key and kind, p[1] the name
            // argument, p[2] the detail, and p[5] the end time.
            int b = keepPosition && vm != null ? vm.CurrentIndex : 0; GameMenu e = new GameMenu(LangManager.Get(GameProtocol.TXT_AUCTION_ONGOING)); e.ToggleAction = GameProtocol.ACT_SHOP_GROUP; 
            foreach (string[] p in _auctionEntries) 
            { 
                if (p.Length >= 6) 
                { 
                    string r = LangManager.Get(GameProtocol.TXT_AUCTION_MY_ITEM + p[0]); 
                    // Rows for the player's own shop put p[4] into the winner text. Other rows
                    // show bid text from p[3] and p[4] only when p[4] parses to a positive
                    // integer, so "0" or a non-number shows none.
                    string s = p[0] == GameProtocol.TXT_AUCTION_MY_SHOP ? string.Format(LangManager.Get(GameProtocol.TXT_AUCTION_WINNER), p[4]) : int.TryParse(p[4], out int t) && t > 0 ? string.Format(LangManager.Get(GameProtocol.TXT_AUCTION_BID_ALT), p[3], p[4]) : GameProtocol.PAYLOAD_NONE; 
                    // Closed-shop rows format their detail with FormatAuctionDetail; all other
                    // rows resolve it as a server argument.
                    string x = p[0] == GameProtocol.TXT_AUCTION_CLOSED_SHOP ? FormatAuctionDetail(p[2]) : FormatServerArg(p[2]); 
                    e.AddItem(r + GameProtocol.SEP_LABEL + FormatServerArg(p[1]) + GameProtocol.SEP_SPACE + s, x + GameProtocol.SEP_SPACE + string.Format(LangManager.Get(GameProtocol.TXT_AUCTION_ENDS), FormatServerArg(p[5])), GameProtocol.PAYLOAD_AUCTION_GROUP + p[1], false); 
                } 
            } 
            if (_auctionEntries.Count == 0) e.AddItem(LangManager.Get(GameProtocol.TXT_NO_AUCTIONS), GameProtocol.PAYLOAD_NONE, GameProtocol.ACTION_NONE, false); 
            e.AddItem(LangManager.Get(GameProtocol.TXT_RETURN), LangManager.Get(GameProtocol.TXT_RETURN_DESC), GameProtocol.ACTION_BACK, false); 
            OpenGameMenu(e, !keepPosition, !keepPosition); 
            // The restored cursor is capped at the last item, which is the Return item.
            if (keepPosition && vm != null) { vm.CurrentIndex = Math.Min(b, vm.Items.Count - 1); AnnounceMenuItem(); } 
        }

        /// <summary>
        /// The purchase limit is integer division of coins by price; for example, 1000 coins at
        /// price 300 gives 3. A price of 0 or less uses 2147483647 (int.MaxValue), and every result
        /// is capped there. Below 1 the player hears a refusal and the no-coins text, and no prompt
        /// opens. Otherwise the entered quantity goes to SubmitAuctionQuantity together with the
        /// shop key, item id, price and limit.
        /// </summary>
        private void PromptAuctionQuantity(string shopKey, string itemId, long price) { string p = ClientItemManager.GetItemName(itemId); long r = price > 0L ? PlayerController.Coins / price : 2147483647L; if (r > 2147483647L) r = 2147483647L; if (r < 1L) { AudioManager.Play2D(GameProtocol.SND_CLOSE, 1f, false, SoundGroup.Sfx); ScreenReader.Announce(LangManager.Get(GameProtocol.TXT_NO_COINS)); return; } string s = string.Format(LangManager.Get(GameProtocol.TXT_QTY_AUC), price.ToString(GameProtocol.FORMAT_D), PlayerController.Coins.ToString(GameProtocol.FORMAT_D), r.ToString(GameProtocol.FORMAT_D)); ShowInputPrompt(string.Format(LangManager.Get(GameProtocol.TXT_QTY_AUC_TITLE), p), s, GameProtocol.FLAG_TRUE, false, quantity => SubmitAuctionQuantity(shopKey, itemId, price, r, quantity)); }
    }
}
