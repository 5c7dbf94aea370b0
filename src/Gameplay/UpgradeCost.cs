namespace GarteTo.Gameplay
{
    /// <summary>
    /// An immutable cost in scrap.
    /// </summary>
    public readonly struct UpgradeCost
    {
        public readonly int Scrap;
        public UpgradeCost(int scrap) { Scrap = scrap; }
        public bool AffordableWith(int scrap) => scrap >= Scrap;
        public override string ToString() => $"{Scrap} лома";
    }
}
