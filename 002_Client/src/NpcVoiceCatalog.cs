/*
 * Builds a fixed table of NPC proximity records, each giving a map, a z level, a name, an x/y
 * position and three sound paths. Build lists every entry as one CreateNpc call. CreateNpc turns
 * the voice bank, voice set and clip into the greet, interact and farewell paths. Nothing is
 * cached or shared between calls, so each call to Build allocates a new list of new records that
 * the caller may change freely.
 */
using System.Collections.Generic;

namespace Client;

public static class NpcVoiceCatalog
{
    private const string NpcSoundFolder = "sound/npc";

    /// <summary>
    /// Entries keep the order written here, grouped by map and then by z level. Z values include 0,
    /// negative levels and 30 to 34. A few name arguments appear in two entries that share the
    /// voice bank and voice set but differ in map, z and position, so a name alone is not a unique
    /// key in the returned list.
    /// </summary>
    public static List<NPCProximity> Build()
    {
        // In most rows the voice bank argument is the same as the map argument and the clip is the
        // same as the voice set. The second block differs: it reuses the first block's voice sets
        // but gives each row its own clip, so two NPCs can share a set yet play different files.
        return new List<NPCProximity>
        {
            CreateNpc(c.fx.dwc(), 0, c.fx.euo(), 250, 250, c.fx.eup(), c.fx.euq(), c.fx.euq()),
            CreateNpc(c.fx.dwc(), 0, c.fx.eur(), 360, 360, c.fx.eup(), c.fx.eus(), c.fx.eus()),
            CreateNpc(c.fx.dwc(), 0, c.fx.eut(), 360, 140, c.fx.eup(), c.fx.euu(), c.fx.euu()),
            CreateNpc(c.fx.dwc(), 0, c.fx.euv(), 140, 360, c.fx.eup(), c.fx.euw(), c.fx.euw()),
            CreateNpc(c.fx.dwc(), 0, c.fx.eux(), 140, 140, c.fx.eup(), c.fx.euy(), c.fx.euy()),
            CreateNpc(c.fx.dwc(), 0, c.fx.euz(), 440, 360, c.fx.eup(), c.fx.eva(), c.fx.eva()),
            CreateNpc(c.fx.dwc(), 0, c.fx.cyb(), 60, 360, c.fx.eup(), c.fx.eoq(), c.fx.eoq()),
            CreateNpc(c.fx.dwc(), 0, c.fx.bzq(), 440, 140, c.fx.eup(), c.fx.eos(), c.fx.eos()),
            CreateNpc(c.fx.dwc(), 0, c.fx.evb(), 60, 140, c.fx.eup(), c.fx.evc(), c.fx.evc()),
            CreateNpc(c.fx.cll(), 0, c.fx.evd(), 141, 360, c.fx.cll(), c.fx.eus(), c.fx.eve()),
            CreateNpc(c.fx.cll(), 0, c.fx.evf(), 141, 140, c.fx.cll(), c.fx.euu(), c.fx.evg()),
            CreateNpc(c.fx.cll(), 0, c.fx.evh(), 361, 360, c.fx.cll(), c.fx.euw(), c.fx.evi()),
            CreateNpc(c.fx.cll(), 0, c.fx.evj(), 361, 140, c.fx.cll(), c.fx.euy(), c.fx.evk()),
            CreateNpc(c.fx.cll(), 0, c.fx.evl(), 61, 360, c.fx.cll(), c.fx.eva(), c.fx.evm()),
            CreateNpc(c.fx.cll(), 0, c.fx.evn(), 441, 360, c.fx.cll(), c.fx.eoq(), c.fx.evo()),
            CreateNpc(c.fx.cll(), 0, c.fx.evp(), 61, 140, c.fx.cll(), c.fx.eos(), c.fx.evq()),
            CreateNpc(c.fx.cll(), 0, c.fx.evr(), 441, 140, c.fx.cll(), c.fx.evc(), c.fx.evs()),
            CreateNpc(c.fx.cll(), 0, c.fx.evt(), 250, 250, c.fx.cll(), c.fx.euq(), c.fx.evu()),
            CreateNpc(c.fx.evv(), 0, c.fx.evw(), 95, 12, c.fx.evv(), c.fx.evx(), c.fx.evx()),
            CreateNpc(c.fx.evv(), 0, c.fx.evy(), 405, 12, c.fx.evv(), c.fx.evz(), c.fx.evz()),
            CreateNpc(c.fx.evv(), 0, c.fx.ewa(), 315, 285, c.fx.evv(), c.fx.ewb(), c.fx.ewb()),
            CreateNpc(c.fx.evv(), 0, c.fx.ewc(), 250, 270, c.fx.evv(), c.fx.ewd(), c.fx.ewd()),
            CreateNpc(c.fx.evv(), 0, c.fx.ewe(), 230, 300, c.fx.evv(), c.fx.ewf(), c.fx.ewf()),
            CreateNpc(c.fx.evv(), 0, c.fx.ewg(), 270, 300, c.fx.evv(), c.fx.ewh(), c.fx.ewh()),
            CreateNpc(c.fx.evv(), 0, c.fx.ewi(), 195, 235, c.fx.evv(), c.fx.ewj(), c.fx.ewj()),
            CreateNpc(c.fx.ewk(), 0, c.fx.ewl(), 20, 265, c.fx.ewk(), c.fx.ewm(), c.fx.ewm()),
            CreateNpc(c.fx.ewk(), 0, c.fx.ewn(), 250, 440, c.fx.ewk(), c.fx.ewo(), c.fx.ewo()),
            CreateNpc(c.fx.ewk(), 0, c.fx.ewp(), 230, 440, c.fx.ewk(), c.fx.ewq(), c.fx.ewq()),
            CreateNpc(c.fx.ewk(), 0, c.fx.ewr(), 270, 440, c.fx.ewk(), c.fx.ews(), c.fx.ews()),
            CreateNpc(c.fx.ewt(), 0, c.fx.ewu(), 125, 70, c.fx.ewt(), c.fx.ewv(), c.fx.ewv()),
            CreateNpc(c.fx.ewt(), 0, c.fx.eww(), 190, 182, c.fx.ewt(), c.fx.ewx(), c.fx.ewx()),
            CreateNpc(c.fx.ewt(), 0, c.fx.ewy(), 320, 210, c.fx.ewt(), c.fx.ewz(), c.fx.ewz()),
            CreateNpc(c.fx.ewt(), -1, c.fx.exa(), 225, 240, c.fx.ewt(), c.fx.exb(), c.fx.exb()),
            CreateNpc(c.fx.ewt(), -1, c.fx.exc(), 360, 265, c.fx.ewt(), c.fx.exd(), c.fx.exd()),
            CreateNpc(c.fx.ewt(), -1, c.fx.exe(), 135, 265, c.fx.ewt(), c.fx.exf(), c.fx.exf()),
            CreateNpc(c.fx.ewt(), -1, c.fx.exg(), 120, 220, c.fx.ewt(), c.fx.exh(), c.fx.exh()),
            CreateNpc(c.fx.ewt(), 30, c.fx.exi(), 290, 245, c.fx.ewt(), c.fx.exj(), c.fx.exj()),
            CreateNpc(c.fx.ewt(), 30, c.fx.exk(), 385, 475, c.fx.ewt(), c.fx.exl(), c.fx.exl()),
            CreateNpc(c.fx.ewt(), 30, c.fx.exm(), 360, 475, c.fx.ewt(), c.fx.exn(), c.fx.exn()),
            CreateNpc(c.fx.ewt(), 30, c.fx.exo(), 250, 120, c.fx.ewt(), c.fx.exp(), c.fx.exp()),
            CreateNpc(c.fx.ewt(), 31, c.fx.exq(), 225, 240, c.fx.ewt(), c.fx.exr(), c.fx.exr()),
            CreateNpc(c.fx.ewt(), 31, c.fx.exs(), 250, 300, c.fx.ewt(), c.fx.ext(), c.fx.ext()),
            CreateNpc(c.fx.ewt(), 31, c.fx.exu(), 100, 390, c.fx.ewt(), c.fx.exv(), c.fx.exv()),
            CreateNpc(c.fx.ewt(), 31, c.fx.exw(), 120, 390, c.fx.ewt(), c.fx.exx(), c.fx.exx()),
            CreateNpc(c.fx.ewt(), 32, c.fx.exy(), 290, 245, c.fx.ewt(), c.fx.exz(), c.fx.exz()),
            CreateNpc(c.fx.ewt(), 32, c.fx.eya(), 250, 140, c.fx.ewt(), c.fx.eyb(), c.fx.eyb()),
            CreateNpc(c.fx.ewt(), 32, c.fx.eyc(), 200, 140, c.fx.ewt(), c.fx.eyd(), c.fx.eyd()),
            CreateNpc(c.fx.ewt(), 33, c.fx.eye(), 225, 240, c.fx.ewt(), c.fx.eyf(), c.fx.eyf()),
            CreateNpc(c.fx.ewt(), 33, c.fx.eyg(), 290, 240, c.fx.ewt(), c.fx.eyh(), c.fx.eyh()),
            CreateNpc(c.fx.ewt(), 33, c.fx.eyi(), 410, 110, c.fx.ewt(), c.fx.eyj(), c.fx.eyj()),
            CreateNpc(c.fx.ewt(), 33, c.fx.eyk(), 90, 110, c.fx.ewt(), c.fx.eyl(), c.fx.eyl()),
            CreateNpc(c.fx.ewt(), 34, c.fx.eym(), 290, 245, c.fx.ewt(), c.fx.eyn(), c.fx.eyn()),
            CreateNpc(c.fx.ewt(), 34, c.fx.eyo(), 120, 250, c.fx.ewt(), c.fx.eyp(), c.fx.eyp()),
            CreateNpc(c.fx.ewt(), 34, c.fx.eyq(), 380, 250, c.fx.ewt(), c.fx.eyr(), c.fx.eyr()),
            CreateNpc(c.fx.eys(), 0, c.fx.eyt(), 470, 270, c.fx.eys(), c.fx.eyu(), c.fx.eyu()),
            CreateNpc(c.fx.eys(), 0, c.fx.eyv(), 470, 230, c.fx.eys(), c.fx.eyw(), c.fx.eyw()),
            CreateNpc(c.fx.eys(), 0, c.fx.eyx(), 130, 380, c.fx.eys(), c.fx.eyy(), c.fx.eyy()),
            CreateNpc(c.fx.eys(), 0, c.fx.eyz(), 370, 380, c.fx.eys(), c.fx.eza(), c.fx.eza()),
            CreateNpc(c.fx.eys(), -1, c.fx.ezb(), 480, 270, c.fx.eys(), c.fx.ezc(), c.fx.ezc()),
            CreateNpc(c.fx.eys(), -1, c.fx.ezd(), 480, 230, c.fx.eys(), c.fx.eze(), c.fx.eze()),
            CreateNpc(c.fx.eys(), -1, c.fx.ezf(), 250, 300, c.fx.eys(), c.fx.ezg(), c.fx.ezg()),
            CreateNpc(c.fx.eys(), -2, c.fx.ezh(), 385, 270, c.fx.eys(), c.fx.ezi(), c.fx.ezi()),
            CreateNpc(c.fx.eys(), -2, c.fx.ezj(), 440, 320, c.fx.eys(), c.fx.ezk(), c.fx.ezk()),
            CreateNpc(c.fx.eys(), -2, c.fx.eur(), 420, 320, c.fx.eup(), c.fx.eus(), c.fx.eus()),
            CreateNpc(c.fx.eys(), -2, c.fx.evd(), 460, 320, c.fx.cll(), c.fx.eus(), c.fx.eve()),
            CreateNpc(c.fx.ezl(), 0, c.fx.ezm(), 250, 135, c.fx.ezl(), c.fx.ezn(), c.fx.ezn()),
            CreateNpc(c.fx.ezl(), 0, c.fx.ezo(), 260, 140, c.fx.ezl(), c.fx.ezp(), c.fx.ezp()),
            CreateNpc(c.fx.ezl(), 0, c.fx.ezq(), 95, 480, c.fx.ezl(), c.fx.ezr(), c.fx.ezr()),
            CreateNpc(c.fx.ezl(), 0, c.fx.ewi(), 405, 480, c.fx.evv(), c.fx.ewj(), c.fx.ewj()),
            CreateNpc(c.fx.ezs(), 0, c.fx.ezt(), 250, 470, c.fx.ezs(), c.fx.ezu(), c.fx.ezu()),
            CreateNpc(c.fx.ezv(), 0, c.fx.ezw(), 250, 105, c.fx.ezv(), c.fx.ezx(), c.fx.ezx()),
            CreateNpc(c.fx.ezv(), 0, c.fx.ezy(), 265, 485, c.fx.ezv(), c.fx.ezz(), c.fx.ezz()),
            CreateNpc(c.fx.ezv(), 0, c.fx.faa(), 200, 110, c.fx.ezv(), c.fx.fab(), c.fx.fab()),
            CreateNpc(c.fx.ezv(), 0, c.fx.fac(), 300, 110, c.fx.ezv(), c.fx.fad(), c.fx.fad())
        };
    }

    /// <summary>
    /// Copies map, z, name and position straight into the record without checking them. All the
    /// sound paths are built from the last three arguments alone, so two entries with equal voice
    /// bank, voice set and clip get identical sounds whatever their map or position.
    /// </summary>
    private static NPCProximity CreateNpc(
        string map,
        int z,
        string name,
        int x,
        int y,
        string voiceBank,
        string voiceSet,
        string clip)
    {
        // The root is a leading segment, then the voice bank and the voice set, with the same
        // joining string before each of them. For bank B and set V the root is lead + join + B +
        // join + V, and all three sounds of this NPC start with it.
        string soundRoot = $"{c.fx.fae()}{c.fx.brk()}{voiceBank}{c.fx.brk()}{voiceSet}";
        // Each sound path is root + a per-event segment + clip + a shared ending, so the greet,
        // interact and farewell paths differ only in the segment between the root and the clip.
        return new NPCProximity
        {
            Map = map,
            Z = z,
            Name = name,
            X = x,
            Y = y,
            GreetSound = soundRoot + c.fx.faf() + clip + c.fx.bpo(),
            InteractSound = soundRoot + c.fx.fag() + clip + c.fx.bpo(),
            FarewellSound = soundRoot + c.fx.fah() + clip + c.fx.bpo()
        };
    }
}
