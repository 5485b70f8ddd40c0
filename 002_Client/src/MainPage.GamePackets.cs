using System;
using System.Linq;
using Microsoft.Maui.Controls;
using System.Numerics;
using System.Net.Sockets;
using System.Text.Json;
using System.Collections.Generic;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using System.Runtime.InteropServices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Platform;
using System.Globalization;
#if WINDOWS
using WinRT.Interop;
#else
using App = Microsoft.Maui.Controls.Application;
#endif
using Application = Microsoft.Maui.Controls.Application;

namespace Client
{
  public partial class MainPage : ContentPage
  {
    private bool HandleItemPacket(string a, string[] b, string e)
    {
      if (a == O.vd && b.Length >= 3) { ClientItemManager.LoadFromPayload(b[1], b[2]); return true; }
      else if (a == O.ve) { Inventory.Clear(); if (b.Length >= 3 && int.TryParse(b[2], out int m) && m > 0) _inventoryCapacity = m; if (b.Length >= 2 && !string.IsNullOrEmpty(b[1])) { foreach (var s in b[1].Split(';', StringSplitOptions.RemoveEmptyEntries)) { var parts = s.Split(':'); if (parts.Length >= 4) { int.TryParse(parts[0], out int t); string x = parts[1]; int.TryParse(parts[2], out int y); bool z = parts[3] == O.vu; long v = 0; int n = 0; if (parts.Length >= 5) long.TryParse(parts[4], out v); if (parts.Length >= 6) int.TryParse(parts[5], out n); var k = new ClientInventoryItem { SlotIndex = t, ItemId = x, Quantity = y, IsEquipped = z, ExpireAt = v, BonusSet = n, Bound = (parts.Length >= 7 && parts[6] == O.vu) }; if (parts.Length >= 8) k.ParseExtra(parts[7]); Inventory.Add(k); } } } if (vm != null && vm.Title == LangManager.Get(O.da)) OpenInventoryMenu(true, true, -1); RefreshAuctionInventory(); return true; }
      else if (a == O.vf && b.Length >= 4) { AudioManager.Play2D(O.cb, 1f, false, SoundGroup.Sfx); string t = ClientItemManager.GetItemName(b[2]); string x = string.Format(LangManager.Get(O.vg), t); if (ClientItemManager.IsWarpItem(b[2]) && vm != null && vm.ToggleAction == O.vv) CloseGameMenu(true); AnnounceDelayed(x); return true; }
      else if (a == O.vh && b.Length >= 4) { AudioManager.Play2D(O.cb, 1f, false, SoundGroup.Sfx); string u = b[2]; bool fe = b[3] == O.vu; string id = ClientItemManager.GetItemName(u); string idx = string.Format(LangManager.Get(fe ? O.vj : O.vi), id); if (vm != null && vm.Title == LangManager.Get(O.da) && vm.CurrentIndex >= 0 && vm.CurrentIndex < vm.Items.Count) { var vmItem = vm.Items[vm.CurrentIndex]; if (vmItem.ActionId != null && vmItem.ActionId.StartsWith(O.vk)) idx += O.bm32 + vmItem.Name; } AnnounceDelayed(idx); return true; }
      else if (a == O.vl && b.Length >= 3) { PlayEquipSound(b.Length >= 4 ? b[3] : O.bm16); int fl; int.TryParse(b[1], out fl); int sl; int.TryParse(b[2], out sl); string id = ClientItemManager.GetItemName(b.Length >= 4 ? b[3] : Inventory.Find(i => i.SlotIndex == sl)?.ItemId ?? O.bm16); string t = string.Format(LangManager.Get(O.vm), id, sl); AnnounceDelayed(t); return true; }
      else if (a == O.vn && b.Length >= 2) { AudioManager.Play2D(O.vo, 1f, false, SoundGroup.Sfx); string k = b[1]; string v = LangManager.Get(k); if (b.Length >= 3) v = string.Format(v, b.Skip(2).ToArray<object>()); ScreenReader.Announce(v); if (k != O.vp) AddSystemChatMessage(v); return true; }
      else if (a == O.vq && b.Length >= 2) { AudioManager.Play2D(O.cb, 1f, false, SoundGroup.Sfx); string n = LangManager.Get(b[1]); if (b.Length >= 3) n = string.Format(n, b.Skip(2).ToArray<object>()); AnnounceDelayed(n); return true; }
      else if (a == O.vr && b.Length >= 3) { int n0; int.TryParse(b[2], out n0); string m = b[1] == O.ck ? string.Format(LangManager.Get(O.cl), n0.ToString("N0")) : string.Format(LangManager.Get(O.cm), ClientItemManager.GetItemName(b[1]), n0.ToString("N0")); AddSystemChatMessage(m); QueueLootAnnouncement(m); return true; }
      else if (!HandleInvUpdated(a, b))
      {
        if (a == O.vs && b.Length >= 2) { AudioManager.Play2D(O.vo, 1f, false, SoundGroup.Sfx); string n = ClientItemManager.DescribeRequirement(b[1], b.Length >= 3 ? b[2] : O.bm16); ScreenReader.Announce(n); AddSystemChatMessage(n); return true; }
        else return false;
      }
      return true;
    }
    private void AddSystemChatMessage(string a)
    {
      chatMessages.Add(new ChatMessage { Channel = O.cn, Sender = O.bm16, Text = a, Timestamp = DateTime.Now.ToString(O.cg) });
      OnChatMessageAdded();
    }
    private void AnnounceDelayed(string a)
    {
      Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(200), () => ScreenReader.Announce(a));
    }
    private void QueueLootAnnouncement(string a)
    {
      bool n = _queuedLootAnnouncements.Count == 0;
      _queuedLootAnnouncements.Add(a);
      if (!n) return;
      Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(350), FlushLootAnnouncements);
    }
    private void PlayMapMusic(string path)
    {
      string a = IsValidMusicPath(path) ? path : O.bm16;
      if (a == _currentMapMusicPath) return;
      StopMapMusic();
      _currentMapMusicPath = a;
      if (a.Length == 0) return;
      try { AudioManager.Play2D(a, 0.7f, true, SoundGroup.Music); }
      catch (Exception) { }
    }
    private void StopMapMusic()
    {
      if (_currentMapMusicPath.Length == 0) return;
      AudioManager.StopSound(_currentMapMusicPath);
      _currentMapMusicPath = O.bm16;
    }
    private static bool IsValidMusicPath(string path) { return path.StartsWith(O.ct, StringComparison.Ordinal) && path.EndsWith(O.bm15, StringComparison.Ordinal) && !path.Contains(O.bl0) && !path.Contains('\\'); }
    private bool HandleMapPacket(string a, string[] b, string e)
    {
      if (a == O.mj && b.Length >= 6) { int mw, mh; int.TryParse(b[3], out mw); int.TryParse(b[4], out mh); MapManager.SetServerMapData(b[1], b[2], mw > 0 ? mw : 500, mh > 0 ? mh : 500, b[5]); if (MapManager.CurrentMapName == b[1].ToLower()) UpdateAmbienceForFloor(PlayerController.Z); if (b.Length >= 7) PlayMapMusic(b[6].Trim()); return true; }
      else if (a == O.vt)
      {
        MapManager.UnlockedZones.Clear();
        if (b.Length >= 2) foreach (var z in b[1].Split(',', StringSplitOptions.RemoveEmptyEntries)) if (int.TryParse(z, out int zid)) MapManager.UnlockedZones.Add(zid);
        return true;
      }
      else if (a == O.vw && b.Length >= 2) { if (int.TryParse(b[1], out int lockId)) AnnounceZoneLocked(lockId); return true; }
      return false;
    }
    public void AnnounceZoneLocked(int lockId)
    {
      long now = Environment.TickCount64;
      if (now - _lastZoneLockAnnounceTick < 3000) return;
      _lastZoneLockAnnounceTick = now;
      var key = "zone_lock_" + lockId.ToString();
      var msg = LangManager.Get(key);
      if (msg == key) msg = LangManager.Get("zone_locked");
      AudioManager.Play2D("sfx/locked.ogg", 1f, false, SoundGroup.Sfx);
      ScreenReader.Announce(msg);
    }
    private bool HandleMovementPacket(string a, string[] b, string e)
    {
      if (a == O.mk && b.Length >= 2) { double s; if (double.TryParse(b[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out s)) PlayerController.SpeedMultiplier = Math.Clamp(s, 0.1, 5.0); return true; }
      else if (a == O.ml && b.Length >= 5) { int x = int.Parse(b[1]); int y = int.Parse(b[2]); int mz = int.Parse(b[3]); string mn = b[4].ToLower().Trim(); SetLoading(false); bool mc = MapManager.CurrentMapName != mn; if (mc) { if (!string.IsNullOrEmpty(MapManager.CurrentMapName)) AudioManager.Play2D(O.cbf, 1f, false, SoundGroup.Sfx); _mapEntities.Clear(); ClearGroundItems(); PlayerController.ResetNpcProximity(); ClearQueuedSounds(); AudioManager.StopSound("amb/lab1.ogg"); AudioManager.StopSound("amb/lab2.ogg"); AudioManager.StopSound("amb/lab3.ogg"); AudioManager.StopSound("amb/lab4.ogg"); AudioManager.StopSound("amb/lab5.ogg"); MapManager.LoadMap(mn); if (mn == "video") { AudioManager.Play3D("amb/lab1.ogg", new System.Numerics.Vector3(130f, 150f, 0), 0.35f, 2f, 15f, true, SoundGroup.Ambience, null, DistanceFalloff.Inverse); AudioManager.Play3D("amb/lab2.ogg", new System.Numerics.Vector3(150f, 150f, 0), 0.35f, 2f, 15f, true, SoundGroup.Ambience, null, DistanceFalloff.Inverse); AudioManager.Play3D("amb/lab3.ogg", new System.Numerics.Vector3(130f, 130f, 0), 0.35f, 2f, 15f, true, SoundGroup.Ambience, null, DistanceFalloff.Inverse); AudioManager.Play3D("amb/lab4.ogg", new System.Numerics.Vector3(150f, 130f, 0), 0.35f, 2f, 15f, true, SoundGroup.Ambience, null, DistanceFalloff.Inverse); } } bool mu = !mc && mz != PlayerController.Z; string mPath = b.Length >= 6 ? b[5].Trim() : O.bm16; int p1C = b.Length >= 7 && int.TryParse(b[6].Trim(), out int p1) ? p1 : -1; bool nm = (x == PlayerController.X && y == PlayerController.Y); if (mPath == O.nk && !mc && !mu) { PlayerController.SyncPosition(x, y, mz, p1C); return true; } bool mr = (mPath == O.nl && !mc && !mu && !nm), mj = (mPath == O.bm16 && !mc && !mu && !nm); PlayerController.SyncPosition(x, y, mz, p1C); if (mc) PlayerController.Spawn(x, y, mz); if (mc || mu) UpdateAmbienceForFloor(mz); if (mj) { AudioManager.Play2D(O.vo, 0.5f, false, SoundGroup.Sfx); ScreenReader.Announce(LangManager.Get(O.nm)); } else { if (mu || mr) AudioManager.Play2D(O.cbf, 1f, false, SoundGroup.Sfx); ScreenReader.Announce(MapManager.LocationAnnouncement(mz)); } return true; }
      return false;
    }
    private bool HandlePartyPacket(string a, string[] b, string e)
    {
      if (a == O.nn && b.Length >= 4) { HandlePartyItemEvent(b); return true; }
      if (a == O.no && b.Length >= 2) { string f = b[1]; ScreenReader.Announce(string.Format(LangManager.Get(O.np), f)); return true; }
      if (a == O.nq && b.Length >= 2) { string f = b[1]; PromptPartyJoinRequest(f); return true; }
      if (a == O.nr && b.Length >= 2) { string f = b[1]; ScreenReader.Announce(string.Format(LangManager.Get(O.ns), f)); return true; }
      if (a == O.nt && b.Length >= 2) { string f = b[1]; ScreenReader.Announce(string.Format(LangManager.Get(O.nu), f)); return true; }
      if (a == O.nv && b.Length >= 5) { HandlePartyUpdate(b); return true; }
      if (a == O.nw) { HandlePartyDisbanded(); return true; }
      if (a == O.nx && b.Length >= 2) { HandlePartyMemberLeft(b); return true; }
      if (a == O.ny && b.Length >= 3) { HandlePartyMessage(b); return true; }
      if (a == O.nz && b.Length >= 2) { HandlePartyMemberKicked(b); return true; }
      return false;
    }
    private void HandlePartyItemEvent(string[] pa)
    {
      var pn = pa[1]; var pc = pa[2]; var pm = pa[3];
      AddPartyLootMessage(pn, pc, pm);
    }
    private void HandlePartyUpdate(string[] pa)
    {
      bool fa = _isInParty; _isInParty = true; _partyLeaderName = pa[1];
      var os = PlayerController.CharName.StartsWith(O.cq, StringComparison.OrdinalIgnoreCase) ? PlayerController.CharName.Substring(3) : PlayerController.CharName;
      _isPartyLeader = PlayerController.CharName.Equals(_partyLeaderName, StringComparison.OrdinalIgnoreCase) || os.Equals(_partyLeaderName, StringComparison.OrdinalIgnoreCase);
      _partySetting1 = int.Parse(pa[2]); _partySetting2 = int.Parse(pa[3]);
      _partyMembers.Clear();
      if (pa.Length > 4 && !string.IsNullOrWhiteSpace(pa[4])) { foreach (var pm in pa[4].Split(';', StringSplitOptions.None)) if (!string.IsNullOrWhiteSpace(pm)) { var pc = pm.Split(',', StringSplitOptions.None); if (pc.Length >= 5) _partyMembers.Add(new PartyMember(pc[0], int.Parse(pc[1]), int.Parse(pc[2]), pc[3], pc[4] == O.vu)); } }
      bool pj = (DateTime.UtcNow - _enteredWorldAt).TotalSeconds < 15;
      if (!fa && _isInParty && !pj) { AudioManager.Play2D(O.cb, 1f, false, SoundGroup.Sfx); ScreenReader.Announce(LangManager.Get(O.na)); }
      if (vm != null && vm.Title == LangManager.Get(O.cy)) ShowPartyMenu(true);
    }
    private void HandlePartyDisbanded()
    {
      bool h = _isInParty; _isInParty = false; StopFollowing(); _partyMembers.Clear(); _partyLeaderName = O.bm16; _isPartyLeader = false;
      if (h) { AudioManager.Play2D(O.cc, 1f, false, SoundGroup.Sfx); ScreenReader.Announce(LangManager.Get(O.nb)); if (vm != null && (vm.Title == LangManager.Get(O.cy) || vm.Title == LangManager.Get(O.cal) || vm.Title == LangManager.Get(O.can))) ShowPartyMenu(false); }
    }
    private void HandlePartyMemberLeft(string[] pa)
    {
      string u = pa[1];
      var os = PlayerController.CharName.StartsWith(O.cq, StringComparison.OrdinalIgnoreCase) ? PlayerController.CharName.Substring(3) : PlayerController.CharName;
      if (u.Equals(PlayerController.CharName, StringComparison.OrdinalIgnoreCase) || u.Equals(os, StringComparison.OrdinalIgnoreCase)) { _isInParty = false; StopFollowing(); _partyMembers.Clear(); _partyLeaderName = O.bm16; _isPartyLeader = false; AudioManager.Play2D(O.cc, 1f, false, SoundGroup.Sfx); ScreenReader.Announce(LangManager.Get(O.nc)); if (vm != null && (vm.Title == LangManager.Get(O.cy) || vm.Title == LangManager.Get(O.can))) ShowPartyMenu(false); }
      else { var un = u.StartsWith(O.cq, StringComparison.OrdinalIgnoreCase) ? u.Substring(3) : u; _partyMembers.RemoveAll(m => m.Name.Equals(u, StringComparison.OrdinalIgnoreCase) || m.Name.Equals(un, StringComparison.OrdinalIgnoreCase)); ScreenReader.Announce(u + O.bm32 + LangManager.Get(O.nd)); if (vm != null && vm.Title == LangManager.Get(O.cy)) ShowPartyMenu(true); }
    }
    private void HandlePartyMemberKicked(string[] pa)
    {
      string u = pa[1];
      var os = PlayerController.CharName.StartsWith(O.cq, StringComparison.OrdinalIgnoreCase) ? PlayerController.CharName.Substring(3) : PlayerController.CharName;
      if (u.Equals(PlayerController.CharName, StringComparison.OrdinalIgnoreCase) || u.Equals(os, StringComparison.OrdinalIgnoreCase)) { _isInParty = false; StopFollowing(); _partyMembers.Clear(); _partyLeaderName = O.bm16; _isPartyLeader = false; AudioManager.Play2D(O.vo, 1f, false, SoundGroup.Sfx); ScreenReader.Announce(LangManager.Get(O.ne)); if (vm != null && (vm.Title == LangManager.Get(O.cy) || vm.Title == LangManager.Get(O.can))) ShowPartyMenu(false); }
      else { var un = u.StartsWith(O.cq, StringComparison.OrdinalIgnoreCase) ? u.Substring(3) : u; _partyMembers.RemoveAll(m => m.Name.Equals(u, StringComparison.OrdinalIgnoreCase) || m.Name.Equals(un, StringComparison.OrdinalIgnoreCase)); ScreenReader.Announce(u + O.bm32 + LangManager.Get(O.nf)); if (vm != null && vm.Title == LangManager.Get(O.cy)) ShowPartyMenu(true); }
    }
    private void AddPartyLootMessage(string fm, string tx, string cr)
    {
      var rv = string.Format(LangManager.Get(O.ng), fm, ClientItemManager.GetItemName(tx), cr);
      var ts = DateTime.Now.ToString(O.cg);
      var fk = O.pi + LangManager.Get(O.di) + O.pj;
      chatMessages.Add(new ChatMessage { Channel = O.nh, Sender = fk, RealSender = O.bm16, Text = rv, Timestamp = ts });
      OnChatMessageAdded();
      if (_chatCatIndex == 0 || _chatCats[_chatCatIndex] == O.nh) { if (wu) AudioManager.Play2D(O.ni, 0.6f, false, SoundGroup.Sfx); if (xa) ScreenReader.AnnounceChat(fk + O.bm32 + rv); }
    }
    private bool HandleSocialPacket(string a, string[] b, string e)
    {
      if (a == O.ma && b.Length >= 2) RemoveOnlinePlayer(b);
      else if (a == O.mb) HandleFriendList(b);
      else if (a == O.mc && b.Length >= 3) HandleFriendStatus(b);
      else if (a == O.md && b.Length >= 3) HandleFriendAdded(b);
      else if (a == O.me && b.Length >= 2) HandleFriendRemoved(b);
      else if (a == O.mf) HandleBlockList(b);
      else if (a == O.mg && b.Length >= 2) HandleBlocked(b);
      else if (a == O.mh && b.Length >= 2) HandleUnblocked(b);
      else if (a == O.mi && b.Length >= 2) HandleFriendRequest(b);
      else return false;
      return true;
    }
    private void RemoveOnlinePlayer(string[] pa)
    {
      var fr = pa[1];
      MainThread.BeginInvokeOnMainThread(() => { onlinePlayers.RemoveAll(m => m.Name != null && m.Name.Equals(fr, StringComparison.OrdinalIgnoreCase)); if (vm != null && vm.Title.StartsWith(LangManager.Get(O.cw))) ShowFriendManagerMenu(true); });
    }
    private void HandleFriendList(string[] pa)
    {
      _friendNames.Clear(); _friendOnlineStatus.Clear();
      if (pa.Length > 1 && !string.IsNullOrWhiteSpace(pa[1]))
      {
        foreach (var en in pa[1].Split(',', StringSplitOptions.None))
          if (!string.IsNullOrWhiteSpace(en))
          {
            var pr = en.Split(':', StringSplitOptions.None);
            if (pr.Length == 2) { _friendNames.Add(pr[0]); _friendOnlineStatus[pr[0]] = pr[1] == O.vu; }
          }
      }
    }
    private void HandleFriendStatus(string[] pa)
    {
      string fn = pa[1]; bool on = pa[2] == O.vu; _friendOnlineStatus[fn] = on;
      if (vm != null && vm.Title.StartsWith(LangManager.Get(O.cv))) ShowFriendManagerMenu(true);
    }
    private void HandleFriendAdded(string[] pa)
    {
      string fn = pa[1]; bool on = pa[2] == O.vu;
      if (!_friendNames.Contains(fn)) _friendNames.Add(fn); _friendOnlineStatus[fn] = on;
      if (pa.Length >= 4)
      {
        string et = pa[3];
        if (et == O.ol) { var ms = string.Format(LangManager.Get(O.om), fn); ScreenReader.Announce(ms); chatMessages.Add(new ChatMessage { Channel = O.cn, Sender = O.cd, Text = ms, Timestamp = DateTime.Now.ToString(O.cg) }); OnChatMessageAdded(); AudioManager.Play2D(O.lx, 0.6f, false, SoundGroup.Sfx); }
        else if (et == O.on) { var ms = string.Format(LangManager.Get(O.oo), fn); ScreenReader.Announce(ms); chatMessages.Add(new ChatMessage { Channel = O.cn, Sender = O.cd, Text = ms, Timestamp = DateTime.Now.ToString(O.cg) }); OnChatMessageAdded(); AudioManager.Play2D(O.lx, 0.6f, false, SoundGroup.Sfx); }
      }
      if (vm != null && vm.Title.StartsWith(LangManager.Get(O.cv))) ShowFriendManagerMenu(true);
    }
    private void HandleFriendRemoved(string[] pa)
    {
      string fn = pa[1];
      _friendNames.Remove(fn); _friendOnlineStatus.Remove(fn);
      if (pa.Length >= 3)
      {
        string reason = pa[2];
        if (reason == O.oq) { ScreenReader.Announce(string.Format(LangManager.Get(O.or), fn)); }
        else if (reason == O.os) { ScreenReader.Announce(string.Format(LangManager.Get(O.ot), fn)); }
      }
      if (vm != null && vm.Title.StartsWith(LangManager.Get(O.cv))) ShowFriendManagerMenu(true);
    }
    private void HandleBlockList(string[] pa)
    {
      _blockedNames.Clear();
      if (pa.Length > 1 && !string.IsNullOrWhiteSpace(pa[1])) { foreach (var n in pa[1].Split(',', StringSplitOptions.None)) if (!string.IsNullOrWhiteSpace(n)) _blockedNames.Add(n); }
    }
    private void HandleBlocked(string[] pa)
    {
      string fn = pa[1]; if (!_blockedNames.Contains(fn)) _blockedNames.Add(fn);
      ScreenReader.Announce(string.Format(LangManager.Get(O.ou), fn));
      if (vm != null && vm.Title.StartsWith(LangManager.Get(O.cv))) ShowFriendManagerMenu(true);
    }
    private void HandleUnblocked(string[] pa)
    {
      string fn = pa[1]; _blockedNames.Remove(fn);
      ScreenReader.Announce(string.Format(LangManager.Get(O.ov), fn));
      if (vm != null && vm.Title.StartsWith(LangManager.Get(O.cv))) ShowFriendManagerMenu(true);
    }
    private void HandleFriendRequest(string[] pa)
    {
      string fn = pa[1];
      ScreenReader.Announce(string.Format(LangManager.Get(O.ow), fn));
    }
    private static string BuildCharacterInfo(string cm, string cl, string en, string gn, string hn, string rp, string fm)
    {
      var pr = new List<string> { LangManager.Get(O.dk) + O.bm32 + cm + O.ci + ClientItemManager.ClassDisplayName(en) + O.ch, LangManager.Get(O.ox) + O.bm32 + rp, LangManager.Get(O.dm) + O.bm32 + LangManager.Get(hn), LangManager.Get(O.dn) + O.bm32 + cl, LangManager.Get(O.oy) + O.bm32 + LangManager.Get(gn) };
      if (!string.IsNullOrWhiteSpace(fm)) pr.Add(LangManager.Get(O.oz) + O.bm32 + fm);
      return string.Join(O.cp, pr);
    }
    private bool HandleCharacterInfoPacket(string a, string[] b, string e)
    {
      if (a == O.pa && b.Length >= 6)
      {
        string x = b[1]; int p = int.Parse(b[2]); int r = int.Parse(b[3]); string gn = b[4]; string cm = b[5];
        _playerMenuInfoLine = b.Length >= 16 ? BuildCharacterInfo(x, b[8], b[11], b[12], b[13], b[14], b[15]) : O.bm16;
        _playerMenuHasReply = b.Length >= 10 && b[9] == O.vu; _playerMenuHasClanInvite = b.Length >= 11 && b[10] == O.vu;
        ShowPlayerActionMenu(x, p, r, gn, cm); return true;
      }
      return false;
    }
    private bool HandleStatsPacket(string a, string[] b, string e)
    {
      if (a == O.pb && b.Length >= 9)
      {
        PlayerController.ClassName = b[1];
        int nl = int.Parse(b[2]);
        if (PlayerController.MaxHp > 0 && nl > PlayerController.Level) { AudioManager.Play2D(O.cj, 1f, false, SoundGroup.Sfx); }
        PlayerController.Level = nl;
        PlayerController.Hp = int.Parse(b[3]);
        PlayerController.MaxHp = int.Parse(b[4]);
        PlayerController.Mp = int.Parse(b[5]);
        PlayerController.MaxMp = int.Parse(b[6]);
        PlayerController.Sp = int.Parse(b[7]);
        PlayerController.MaxSp = int.Parse(b[8]);
        UpdateLowHealthWarning();
        if (b.Length >= 29)
        {
          PlayerController.Exp = long.Parse(b[9]);
          PlayerController.MaxExp = long.Parse(b[10]);
          PlayerController.Pow = int.Parse(b[11]);
          PlayerController.Dex = int.Parse(b[12]);
          PlayerController.Int = int.Parse(b[13]);
          PlayerController.Vit = int.Parse(b[14]);
          PlayerController.Stm = int.Parse(b[15]);
          PlayerController.StatusPoints = int.Parse(b[16]);
          PlayerController.MinAtk = int.Parse(b[17]);
          PlayerController.MaxAtk = int.Parse(b[18]);
          PlayerController.Def = int.Parse(b[19]);
          PlayerController.Mdef = int.Parse(b[20]);
          PlayerController.Acc = int.Parse(b[21]);
          PlayerController.Eva = int.Parse(b[22]);
          PlayerController.ResHeat = int.Parse(b[23]);
          PlayerController.ResCold = int.Parse(b[24]);
          PlayerController.ResElectric = int.Parse(b[25]);
          PlayerController.ResChemical = int.Parse(b[26]);
          PlayerController.Karma = int.Parse(b[27]);
          PlayerController.Faction = b[28];
          if (b.Length >= 31)
          {
            PlayerController.Gender = b[29];
            PlayerController.PlayerId = b[30];
            if (b.Length > 31 && long.TryParse(b[31], out long c)) PlayerController.Coins = c;
            if (b.Length > 32 && long.TryParse(b[32], out long g)) PlayerController.Gold = g;
            if (b.Length > 40)
            {
              int.TryParse(b[33], out int mnm); int.TryParse(b[34], out int mxm);
              PlayerController.MinMatk = mnm; PlayerController.MaxMatk = mxm;
              PlayerController.CritPct = b[35].Replace(',', '.');
              PlayerController.CritDefPct = b[36].Replace(',', '.');
              PlayerController.ArmorPenPct = b[37].Replace(',', '.');
              int.TryParse(b[38], out int rs); PlayerController.ResStatus = rs;
              PlayerController.PkMode = b[39] == O.vu;
              PlayerController.NameColor = b[40];
            }
          }
        }
        OnPlayerStatsChanged();
        if (vm != null && vm.Title == LangManager.Get(O.bg)) ShowExpMenu(true);
        return true;
      }
      return false;
    }
  }
}
