using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis;

/// <summary>
/// Pulls a held object toward a point with a spring and a damper. The spring gain is
/// BaseControlForce and the damper Damping, both at reference mass and weakened for heavier
/// objects by MassResponse with MassInfluence. The commanded speed is capped by ControlSpeed and
/// the control acceleration by ControlAcceleration times the same response; gravity is
/// compensated apart from that cap.
/// </summary>
internal sealed class TelekinesisPhysicsController
{
    private readonly TelekinesisTargetAdapter target;
    private readonly TelekinesisConfig config;

    /// <summary>
    /// Distance from the player's eye along the look direction to the hold point. It starts at
    /// the object's distance when grabbed, kept between MinimumHoldDistance and the range.
    /// </summary>
    internal float HoldDistance { get; private set; }

    internal TelekinesisPhysicsController(Player player, TelekinesisTargetAdapter target,
        TelekinesisConfig config, float range)
    {
        this.target = target;
        this.config = config;
        HoldDistance = TelekinesisBalance.HoldDistance(
            Vector3.Distance(player.GetEyePoint(), target.Body.worldCenterOfMass), 0f,
            config.ScrollDistanceStep.Value, config.MinimumHoldDistance.Value, range);
    }

    /// <summary>
    /// One wheel step of direction moves the hold point by ScrollDistanceStep; positive pulls
    /// closer.
    /// </summary>
    internal void Scroll(float direction, float range)
    {
        HoldDistance = TelekinesisBalance.HoldDistance(HoldDistance, direction,
            config.ScrollDistanceStep.Value, config.MinimumHoldDistance.Value, range);
    }

    /// <summary>
    /// Holds the object at HoldDistance along the player's look, the same point the session
    /// checks for permission. A lower power's range shortens the hold distance.
    /// </summary>
    internal bool TryApply(Player player, int power, float deltaTime)
    {
        HoldDistance = TelekinesisBalance.HoldDistance(HoldDistance, 0f,
            config.ScrollDistanceStep.Value, config.MinimumHoldDistance.Value, config.Range(power));
        return TryApplyAt(player.GetEyePoint() + player.GetLookDir().normalized * HoldDistance, power, deltaTime);
    }

    /// <summary>
    /// Applies one fixed step of control toward destination. Fails, applying nothing, when the
    /// body is gone or kinematic, or any input or result is not finite.
    /// </summary>
    internal bool TryApplyAt(Vector3 destination, int power, float deltaTime)
    {
        Rigidbody body = target.Body;
        if (!body || body.isKinematic || !TelekinesisThrowMath.Finite(destination) ||
            !TelekinesisBalance.Finite(deltaTime) || deltaTime <= 0f) return false;
        float mass = target.EffectiveMass(config.CargoMassMultiplier.Value, config.PassengerMassMultiplier.Value);
        if (!TelekinesisBalance.Finite(mass) || mass <= 0f) return false;
        float response = TelekinesisBalance.MassResponse(mass, config.MassReference.Value, config.MassInfluence.Value);
        float spring = config.BaseControlForce.Value * response;
        float damper = TelekinesisBalance.DampingGain(config.Damping.Value, response, deltaTime);
        // The spring over the damper gives the speed that settles the offset, which is then capped.
        // For example, 3 m off with spring 12 and damper 6.14 commands about 5.9 m/s.
        Vector3 commanded = Vector3.ClampMagnitude(
            (destination - body.worldCenterOfMass) * (spring / damper), config.ControlSpeed(power));
        Vector3 acceleration = Vector3.ClampMagnitude(
            (commanded - body.linearVelocity) * damper, config.ControlAcceleration(power) * response);
        if (!TelekinesisThrowMath.Finite(acceleration)) return false;
        target.ApplyAcceleration(acceleration, -Physics.gravity);
        return true;
    }
}
