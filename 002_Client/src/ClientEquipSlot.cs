namespace Client
{
    /// <summary>Equipment slot types.</summary>
    public enum ClientEquipSlot
    {
        /// <summary>No equipment in this slot.</summary>
        None = 0,

        /// <summary>Helmet or hat slot.</summary>
        Head,

        /// <summary>Shirt or top armor slot.</summary>
        Shirt,

        /// <summary>Pants or leg armor slot.</summary>
        Pants,

        /// <summary>Glove slot.</summary>
        Gloves,

        /// <summary>Shoe or footwear slot.</summary>
        Shoes,

        /// <summary>Weapon slot.</summary>
        Weapon,

        /// <summary>Ammunition or focus slot for magic casters.</summary>
        AmmunitionFocus,

        /// <summary>Necklace or amulet slot.</summary>
        Necklace,

        /// <summary>Left bracelet slot.</summary>
        BraceletLeft,

        /// <summary>Right bracelet slot.</summary>
        BraceletRight,

        /// <summary>Left ring finger slot.</summary>
        RingLeft,

        /// <summary>Right ring finger slot.</summary>
        RingRight,

        /// <summary>Left earring slot.</summary>
        EarringLeft,

        /// <summary>Right earring slot.</summary>
        EarringRight,

        /// <summary>Wedding ring slot.</summary>
        WeddingRing,

        /// <summary>Revive item slot.</summary>
        Revive,

        /// <summary>Protect scroll slot.</summary>
        ProtectScroll,

        /// <summary>Pet slot.</summary>
        Pet,
    }
}
