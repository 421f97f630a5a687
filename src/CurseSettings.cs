namespace MadeInAPeak;

/// <summary>
/// Tuning values are compile-time constants, so any assembly that references them keeps its own
/// copy until it is rebuilt against the new values.
/// </summary>
public static class CurseSettings
{
    // General Height Loss
    public const float HeightDropTriggerDistance = 10f;
    /// <summary>
    /// LedgeVerticalBand and MinimumAltitudeForCurse share units with HeightDropTriggerDistance;
    /// keep the band well under the trigger distance of 10.
    /// </summary>
    public const float MinimumAltitudeForCurse = 4f;
    public const float LedgeVerticalBand = 1.5f;

    // The Shores Effect - Peaceful start
    public const float AcclimatizeDuration = 15f;

    public const float ShoreCrabAmount = 0.15f;
    public const float ShoreCrabDecayDuration = 5f;

    // Tropics Effect - Poison & Stumble
    public const float TropicsPoison = 0.05f;
    /// <summary>
    /// This equals TropicsPoison in value, but it is a duration rather than an amount, so it is
    /// read on a different scale.
    /// </summary>
    public const float TropicsStumbleDuration = 0.05f;

    // Roots Effect - Poison & Numb effect
    public const float RootsSpores = 0.1f;
    public const float RootsNumbDuration = 10f;

    // Alpine Effect - Cold & Drowsy
    public const float AlpineCold = 0.15f;
    public const float AlpineDrowsy = 0.1f;
    public const float AlpineBlindDuration = 10f;

    // Mesa Effect - Hot + Physical thorns on each hits
    public const float MesaHotDay = 0.15f;
    public const int MesaPhysicalThorns = 2;              // 2 physical damage on hits

    // Volcanic Caldera Effect - Heat + Hunger and Thermal Shock
    public const float CalderaHot = 0.15f;
    public const float CalderaHunger = 0.05f;
    public const float CalderaColdInShock = 0.15f;
    public const float ThermalShockCooldown = 10f;           // Cooldown when Thermal Shock is over
    public const float ThermalShockInitialWarningDuration = 5f;
    public const float ThermalShockColdPhaseDuration = 12f;
    public const float ThermalShockReboundWarningDuration = 4f;
    /// <summary>
    /// The two multipliers are independent. The cold-to-heat rebound is 2.5, which is larger than
    /// the heat-to-cold value of 1.5.
    /// </summary>
    public const float ThermalShockHeatToColdMultiplier = 1.5f;
    public const float ThermalShockColdToHeatMultiplier = 2.5f;

    // Kiln Effect - Curse & Web
    public const float KilnInjury = 0.10f;
    public const float KilnCurse = 0.03f;
    public const float KilnHot = 0.20f;
    public const float KilnPetrify = 0.05f;
    public const float KilnWeb = 0.3f;

    // Gloom Effect - Drowsy & numb effect
    public const float GloomDrowsy = 0.2f;
    public const float GloomNumbDuration = 20f;
    /// <summary>
    /// Zero here keeps Gloom's curse amount at none while the other Gloom values stay active.
    /// </summary>
    public const float GloomCurse = 0f;
    public const float GloomGhostCooldown = 20f;

    // Citadel Effect - Curse & Petrify
    public const float CitadelInjury = 0.10f;
    public const float CitadelCurse = 0.03f;
    public const float CitadelPetrify = 0.075f;
    public const float CitadelNumbDuration = 10f;
    public const float CitadelStumbleDuration = 1f;
    public const float CitadelCrabAmount = 0.80f;
    public const float CitadelCrabDecayDuration = 5f;

    // Void Effect - Curse, Inj & Blind
    public const float VoidInjury = 0.15f;
    public const float VoidCurse = 0.10f;
    public const float VoidBlindDuration = 5f;

    // Void Collapse
    public const float VoidCollapseDuration = 1.5f;
}
