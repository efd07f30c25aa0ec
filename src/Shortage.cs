namespace LevelEasily
{
    /// <summary>
    /// What the player runs out of first when a level does not fit the budget.
    /// </summary>
    internal enum Shortage
    {
        None,
        Stamina,
        HoeWear,
        PickaxeWear,
        Stone,
    }
}
