using UnityEngine;

namespace IxleLio;

/// <summary>
/// Geometry and placement rules for the imported boat hook model. A model is
/// only placed when its bounds match the expected size; it is never stretched
/// into shape.
/// </summary>
internal static class BoatHookModel
{
    public const float ModelLength = 2.774f;
    public const float GameLength = 1.7f;
    public const float HandleBehindHand = 0.45f;

    public static float Scale => GameLength / ModelLength;

    public static readonly Vector3 HookDir = new Vector3(0.0016f, 0.7878f, 0.6159f).normalized;
    public static readonly Vector3 HandleEnd = new Vector3(0f, 0.0100f, -0.8830f);
    public static readonly Vector3 HookEnd = new Vector3(0.0040f, 2.1960f, 0.8260f);
    public static readonly Vector3 ExpectedBoundsSize = new Vector3(0.223f, 2.200f, 1.881f);
    public static readonly Vector3 SpearTipDir = Vector3.back;

    public static bool Matches(Bounds modelBounds)
        => (modelBounds.size - ExpectedBoundsSize).magnitude < 0.1f;

    public static bool Place(Transform model, Vector3 hookDirection, Vector3 handlePosition)
    {
        if (!PrefabFactory.LocalBounds(model, out var bounds) || !Matches(bounds))
        {
            return false;
        }

        var scale = Scale;
        var rotation = Quaternion.FromToRotation(HookDir, hookDirection.normalized);
        model.localScale = Vector3.one * scale;
        model.localRotation = rotation;
        model.localPosition = handlePosition - rotation * (HandleEnd * scale);
        return true;
    }
}
