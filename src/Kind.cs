namespace QuestHeim
{
    /// <summary>
    /// What a notice asks for. Notices store the number, and the icons and runes are listed in
    /// this order, so the order stays.
    /// </summary>
    internal enum Kind { Kill, Gather, Trophy, Provisions }

    /// <summary>
    /// What an illustrated notice has written across its top.
    /// </summary>
    internal enum Heading { Runes, Bounty, None }

    /// <summary>
    /// Whether a taken notice comes down for the taker only or for everyone.
    /// </summary>
    internal enum NoticeRemoval { PerPlayer, Everyone }

    /// <summary>
    /// Whose boss keys decide the stage of the notices: the world's or each character's.
    /// </summary>
    internal enum BossProgression { Global, PerPlayer }
}
