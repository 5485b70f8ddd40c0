// Stand-in for the client's hidden string constants (class O): each one is an opaque token made from
// its own name, not the hidden text. Where visible code forces a value's form, the constant has that
// form and says which code forces it.
namespace Client;

public static class O
{
    public const string bg = "O.bg";
    public const string bl0 = "O.bl0";
    public const string bm15 = "O.bm15";
    /// <summary>Forced: ChatLogStore.cs `string.IsNullOrEmpty(msg.Sender)` marks a system line, and MainPage.GamePackets.cs writes system lines with `Sender = O.bm16`.</summary>
    public const string bm16 = "";
    public const string bm32 = "O.bm32";
    public const string cal = "O.cal";
    public const string can = "O.can";
    public const string cb = "O.cb";
    public const string cbf = "O.cbf";
    public const string cc = "O.cc";
    public const string cd = "O.cd";
    public const string cg = "O.cg";
    public const string ch = "O.ch";
    public const string ci = "O.ci";
    public const string cj = "O.cj";
    public const string ck = "O.ck";
    public const string cl = "O.cl";
    public const string cm = "O.cm";
    public const string cn = "O.cn";
    public const string cp = "O.cp";
    /// <summary>Forced: MainPage.GamePackets.cs `CharName.StartsWith(O.cq) ? CharName.Substring(3)`: 3 characters.</summary>
    public const string cq = "Ocq";
    public const string ct = "O.ct";
    public const string cv = "O.cv";
    public const string cw = "O.cw";
    public const string cy = "O.cy";
    public const string da = "O.da";
    public const string di = "O.di";
    public const string dk = "O.dk";
    public const string dm = "O.dm";
    public const string dn = "O.dn";
    public const string lx = "O.lx";
    public const string ma = "O.ma";
    public const string mb = "O.mb";
    public const string mc = "O.mc";
    public const string md = "O.md";
    public const string me = "O.me";
    public const string mf = "O.mf";
    public const string mg = "O.mg";
    public const string mh = "O.mh";
    public const string mi = "O.mi";
    public const string mj = "O.mj";
    public const string mk = "O.mk";
    public const string ml = "O.ml";
    public const string na = "O.na";
    public const string nb = "O.nb";
    public const string nc = "O.nc";
    public const string nd = "O.nd";
    public const string ne = "O.ne";
    public const string nf = "O.nf";
    public const string ng = "O.ng";
    /// <summary>Forced: MainPage.GamePackets files party lines under it and speaks them on the tab `_chatCats[_chatCatIndex] == O.nh`, with the party toggles wu/xa MainPage.AccountKeysAndChat uses for fx.cay: the party channel.</summary>
    public const string nh = "fx.cay";
    public const string ni = "O.ni";
    public const string nk = "O.nk";
    public const string nl = "O.nl";
    public const string nm = "O.nm";
    public const string nn = "O.nn";
    public const string no = "O.no";
    public const string np = "O.np";
    public const string nq = "O.nq";
    public const string nr = "O.nr";
    public const string ns = "O.ns";
    public const string nt = "O.nt";
    public const string nu = "O.nu";
    public const string nv = "O.nv";
    public const string nw = "O.nw";
    public const string nx = "O.nx";
    public const string ny = "O.ny";
    public const string nz = "O.nz";
    public const string ol = "O.ol";
    public const string om = "O.om";
    public const string on = "O.on";
    public const string oo = "O.oo";
    public const string oq = "O.oq";
    public const string or = "O.or";
    public const string os = "O.os";
    public const string ot = "O.ot";
    public const string ou = "O.ou";
    public const string ov = "O.ov";
    public const string ow = "O.ow";
    public const string ox = "O.ox";
    public const string oy = "O.oy";
    public const string oz = "O.oz";
    public const string pa = "O.pa";
    public const string pb = "O.pb";
    public const string pi = "O.pi";
    public const string pj = "O.pj";
    public const string vd = "O.vd";
    public const string ve = "O.ve";
    public const string vf = "O.vf";
    public const string vg = "O.vg";
    public const string vh = "O.vh";
    public const string vi = "O.vi";
    public const string vj = "O.vj";
    /// <summary>Forced: MainPage.GamePackets.cs (op O.vh) finds inventory rows by `ActionId.StartsWith(O.vk)`; MainPage.Menu.cs builds them with this prefix (Constants.MENU_ACTION_INSPECT_ITEM_PREFIX, kept as a literal so the server stand-in links this file alone).</summary>
    public const string vk = "INV:";
    public const string vl = "O.vl";
    public const string vm = "O.vm";
    public const string vn = "O.vn";
    public const string vo = "O.vo";
    public const string vp = "O.vp";
    public const string vq = "O.vq";
    public const string vr = "O.vr";
    public const string vs = "O.vs";
    public const string vt = "O.vt";
    public const string vu = "O.vu";
    /// <summary>Forced: MainPage.GamePackets.cs (op O.vf) closes the inventory menu on a warp item by `vm.ToggleAction == O.vv`; MainPage.Menu.cs gives that menu Constants.MENU_ACTION_INVENTORY (kept as a literal so the server stand-in links this file alone).</summary>
    public const string vv = "INVENTORY";
    public const string vw = "O.vw";
}
