namespace GalriLin;

/// <summary>
/// Prefab, bundle and asset names the Galrilin reference.
/// </summary>
internal static class GamePrefabs
{
    /// <summary>
    /// The AdventureBackpacks Mistlands backpack bundle.
    /// </summary>
    internal const string SourceBundle = "backpack_mistlands";

    /// <summary>
    /// The embedded AssetBundle resource of the AdventureBackpacks Mistlands backpack.
    /// </summary>
    internal const string SourceBundleResource = "AdventureBackpacks.Assets.Bundles.backpack_mistlands";
    /// <summary>
    /// Both Galrilin are cloned from this prefab inside SourceBundle.
    /// </summary>
    internal const string SourcePrefab = "BackpackMistlands";

    /// <summary>
    /// The crafting station both packs are built at.
    /// </summary>
    internal const string BlackForge = "blackforge";

    /// <summary>
    /// Ashlands pack materials; the names must match game prefab names exactly or lookups fail.
    /// </summary>
    internal const string CapeAsh = "CapeAsh";
    internal const string AskHide = "AskHide";
    internal const string FlametalNew = "FlametalNew";

    internal const string CharredBone = "CharredBone";
    internal const string Upgrader6Armor = "Upgrader6Armor";

    /// <summary>
    /// Ashlands creature and boss prefabs.
    /// </summary>
    internal const string CharredMelee = "Charred_Melee";
    internal const string CharredArcher = "Charred_Archer";
    internal const string CharredMage = "Charred_Mage";
    internal const string Fader = "Fader";

    /// <summary>
    /// Deep North pack materials.
    /// </summary>
    internal const string CapeDeepNorth = "CapeDeepNorth";
    internal const string MooseHide = "MooseHide";
    internal const string Gold = "Gold";
    internal const string SealHide = "SealHide";
    internal const string Upgrader7Armor = "Upgrader7Armor";

    /// <summary>
    /// Deep North creatures; FrozenKing_p3 is the boss's final phase.
    /// </summary>
    internal const string JotunWarrior = "JotunWarrior";
    internal const string JotunWarriorDualWield = "JotunWarriorDualWield";
    internal const string JotunWitch = "JotunWitch";
    internal const string FrozenKingFinalPhase = "FrozenKing_p3";
}
