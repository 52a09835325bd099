/*
 * Holds the clip names, which must equal the humanoid animation clip asset names in the bundle,
 * and timing marks within those clips. All gathers the fifteen clip names; ModAssets.Load checks
 * each one against the bundle, and mf_play lists them and matches typed names against them.
 */
namespace IxleLio;

/// <summary>
/// Names of the humanoid animation clips in the asset bundle and the key
/// moments within them, in seconds.
/// </summary>
internal static class Clips
{
    public const string PickUp = "PickUp";
    public const string PutDown = "PutDown";
    public const string ThrowBuoy = "ThrowBuoy";
    /// <summary>
    /// The value differs from the constant's name, so bundle lookups and typed console names must
    /// use the value string.
    /// </summary>
    public const string PullInBuoy = "PullInBuoyWithHook";
    public const string PlaceFish = "PlaceFishInFishBox";
    public const string FeedIntro = "FeedNet_Intro";
    public const string FeedLoop = "FeedNet_Loop";
    public const string FeedOutro = "FeedNet_Outro";
    public const string PotIntro = "HaulPot_Intro";
    public const string PotLoop = "HaulPot_Loop";
    public const string PotLift = "HaulPot_LiftAndPlace";
    public const string PotOutro = "HaulPot_Outro";
    public const string NetIntro = "HaulNet_Intro";
    public const string NetLoop = "HaulNet_Loop";
    public const string NetOutro = "HaulNet_Outro";

    /// <summary>
    /// Each time is an offset in seconds from the start of its own clip, so PickUpGrab at about
    /// 0.93 s comes before PickUpSettled at 2.1 s within PickUp.
    /// </summary>
    public const float PickUpGrab = 0.93333334f;
    public const float PickUpSettled = 2.1f;
    public const float PutDownRelease = 1.9333333f;
    public const float ThrowRelease = 3.5f;
    public const float PullBuoyStart = 1f;
    public const float PullBuoyEnd = 5f;
    public const float PlaceFishGrab = 1.0666667f;
    public const float PlaceFishDrop = 3.1666667f;
    /// <summary>
    /// This one is an angle in degrees, not a time like its neighbours.
    /// </summary>
    public const float PlaceFishTurnDeg = 75f;
    public const float PotLiftGrab = 2.4f;
    public const float PotLiftSetDown = 4.3333335f;

    /// <summary>
    /// A clip added above must also be listed here, or Load will not check it and mf_play will not
    /// list it.
    /// </summary>
    public static readonly string[] All =
    {
        PickUp, PutDown, ThrowBuoy, PullInBuoy, PlaceFish,
        FeedIntro, FeedLoop, FeedOutro,
        PotIntro, PotLoop, PotLift, PotOutro,
        NetIntro, NetLoop, NetOutro,
    };
}
