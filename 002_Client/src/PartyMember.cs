namespace Client;

/// <summary>One member of the player's party, as listed by the party update packet
/// (name, hp, max hp, map, online).</summary>
public record PartyMember(string Name, int Hp, int MaxHp, string Map, bool IsOnline);
