/*
 * Finds teleport destinations for the two defensive shifts using ShiftDestinationValidator probes.
 * TryResolve serves the active shift. It walks back from the requested distance in 0.25 m steps,
 * tries five lateral offsets at each step and grounds each candidate with a downward ray. It
 * returns the first candidate that passes the distance rules and a capsule sweep. TryEscape serves
 * the passive shift by trying three distances and eight yaw directions away from the threat, each
 * through TryResolveExact. TryResolveExact adjusts horizontal reach until the straight-line travel
 * matches the target distance.
 */
using UnityEngine;

namespace ElbeTec.Abilities.Shift
{
    internal sealed class DefensiveShiftTargetResolver
    {
        internal bool TryResolve(Player player,Vector3 direction,
            float distance,float slope,out Vector3 destination)
        {
            // The direction is flattened, so only yaw counts. A near-zero direction or a missing
            // or disabled body collider fails at once.
            destination=default;
            direction.y=0f;
            CapsuleCollider bodyCollider=player.GetCollider();
            if(direction.sqrMagnitude<0.0001f||!bodyCollider||
                !bodyCollider.enabled)
                return false;
            direction.Normalize();
            ShiftDestinationValidator probe=new ShiftDestinationValidator(
                player,slope);
            Vector3 side=Vector3.Cross(Vector3.up,direction);
            float minimumDistance=Mathf.Max(0.35f,
                probe.Radius+probe.Skin);
            // Example: distance 3 with minimum 0.5 gives 10 steps, so 11 distances from 3.0 down
            // to 0.5.
            int distanceSteps=
                Mathf.CeilToInt(Mathf.Max(0f,distance-minimumDistance)/0.25f);
            for(int d=0;d<=distanceSteps;d++)
            {
                float testDistance=Mathf.Max(minimumDistance,
                    distance-d*0.25f);
                for(int l=0;l<5;l++)
                {
                    // Offsets run 0, +0.5, −0.5, +1.0 and −1.0 m to the side.
                    float lateral=l==0?0f:(((l+1)/2)*0.5f*
                        (l%2==1?1:-1));
                    Vector3 planar=probe.Origin+direction*testDistance+
                        side*lateral;
                    // Sideways offsets can push a point beyond range near full distance, so those
                    // points are skipped before casting.
                    if((planar-probe.Origin).sqrMagnitude>
                        distance*distance)
                        continue;
                    float lowestCenter=probe.CenterOffset.y-
                        probe.HalfSegment-probe.Radius;
                    // The ray starts 1 m plus two skins above the capsule's lowest point and spans
                    // 2 m plus four skins. That covers ground about 1 m above or below the feet.
                    Vector3 castStart=planar+Vector3.up*
                        (lowestCenter+1f+probe.Skin*2f);
                    if(!probe.CastRay(castStart,Vector3.down,
                        2f+probe.Skin*4f,out RaycastHit hit))
                        continue;
                    ShiftTargetResult target=probe.Surface(hit,distance);
                    if(!target.Success)
                        continue;
                    Vector3 travel=target.Destination-probe.Origin;
                    if(!DefensiveShiftRules.ActiveDestinationAllowed(
                        travel.sqrMagnitude,travel.y,minimumDistance,distance))
                        continue;
                    if(!ClearActivePath(probe,bodyCollider,target.Destination,
                        slope))
                        continue;
                    destination=target.Destination;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs two sweeps. The first covers only the upper body, down to about 1 m above the
        /// floor, and fails on any foreign collider. The second covers the full body and fails only
        /// on building pieces steeper than slope, so low terrain and walkable floors may be
        /// crossed.
        /// </summary>
        private static bool ClearActivePath(ShiftDestinationValidator validator,
            CapsuleCollider capsule,Vector3 destination,float slope)
        {
            Vector3 origin=validator.Origin+validator.CenterOffset;
            float floorY=origin.y-validator.HalfSegment-validator.Radius;
            Vector3 currentTop=origin+
                Vector3.up*validator.HalfSegment;
            Vector3 sweepTop=currentTop;
            sweepTop.y=Mathf.Min(currentTop.y,
                floorY+1f+validator.Radius);
            Vector3 path=destination-validator.Origin;
            foreach(RaycastHit hit in Physics.CapsuleCastAll(currentTop,
                sweepTop,
                Mathf.Max(0.01f,validator.Radius-validator.Skin),
                path.normalized,path.magnitude,validator.BlockingMask,
                QueryTriggerInteraction.Ignore))
            {
                if(!validator.IsSelf(hit.collider)&&
                    !Physics.GetIgnoreCollision(capsule,hit.collider))
                    return false;
            }
            // Example: slope 45 gives a cosine of about 0.707, so piece surfaces whose normal.y is
            // below that block the path.
            float maxCos=Mathf.Cos(slope*Mathf.Deg2Rad);
            foreach(RaycastHit hit in Physics.CapsuleCastAll(
                origin+Vector3.up*validator.HalfSegment,
                origin-Vector3.up*validator.HalfSegment,
                Mathf.Max(0.01f,validator.Radius-validator.Skin),
                path.normalized,path.magnitude,validator.BlockingMask,
                QueryTriggerInteraction.Ignore))
            {
                if(validator.IsSelf(hit.collider)||
                    Physics.GetIgnoreCollision(capsule,hit.collider))
                    continue;
                if(hit.collider.GetComponentInParent<Piece>()&&
                    hit.normal.y<maxCos)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Used only by TryEscape. Unlike TryResolve, it needs the 3D travel length to land within
        /// 0.002 m below distance.
        /// </summary>
        private bool TryResolveExact(Player player,Vector3 direction,
            float distance,float slope,out Vector3 destination)
        {
            destination=default;
            direction.y=0f;
            if(direction.sqrMagnitude<0.0001f||
                !player.GetCollider())
                return false;
            direction.Normalize();

            ShiftDestinationValidator validator=new ShiftDestinationValidator(
                player,slope);
            float surfaceDistance=distance;
            ShiftTargetResult selected=default;
            // Up to six refinements. Surface is allowed sqrt(distance²+1), so a destination up to
            // 1 m higher or lower still fits.
            for(int a=0;a<6;a++)
            {
                Vector3 planar=validator.Origin+direction*surfaceDistance;
                if(!validator.CastRay(planar+Vector3.up,Vector3.down,2f,
                    out RaycastHit hit))
                    return false;
                selected=validator.Surface(hit,
                    Mathf.Sqrt(distance*distance+1f));
                if(!selected.Success)
                    return false;
                float vertical=selected.Destination.y-validator.Origin.y;
                if(Mathf.Abs(vertical)>DefensiveShiftRules.ActiveHeightTolerance||
                    Mathf.Abs(vertical)>=distance)
                    return false;
                float measured=(selected.Destination-validator.Origin).magnitude;
                if(measured<=distance&&measured>=distance-0.002f)
                    break;
                // Shrinks horizontal reach to account for height. Distance 4 with vertical 0.8
                // gives sqrt(16−0.64) ≈ 3.919, minus 0.0005 to stay under the limit.
                surfaceDistance=Mathf.Sqrt(distance*distance-vertical*vertical)-
                    0.0005f;
            }
            float finalDistance=(selected.Destination-validator.Origin).magnitude;
            // A linear path is exact-length in three dimensions,
            // including downhill movement. Reject terrain that loses ground
            // instead of accepting a large horizontal shortfall.
            if(finalDistance>distance||finalDistance<distance-0.002f)
                return false;

            Vector3 path=selected.Destination-validator.Origin;
            Vector3 pathOrigin=validator.Origin+validator.CenterOffset;
            // This full-body sweep fails on any foreign collider, without the slope allowance that
            // ClearActivePath grants to pieces.
            foreach(RaycastHit hit in Physics.CapsuleCastAll(
                pathOrigin+Vector3.up*validator.HalfSegment,
                pathOrigin-Vector3.up*validator.HalfSegment,
                Mathf.Max(0.01f,validator.Radius-validator.Skin),
                path.normalized,path.magnitude,validator.BlockingMask,
                QueryTriggerInteraction.Ignore))
            {
                if(!validator.IsSelf(hit.collider)&&
                    !Physics.GetIgnoreCollision(player.GetCollider(),
                        hit.collider))
                    return false;
            }
            destination=selected.Destination;
            return true;
        }
        internal bool TryEscape(Player player,HitData hit,
            DefensiveShiftConfig config,float slope,
            out Vector3 destination)
        {
            Character attacker=hit.GetAttacker();
            // Escape points away from the attacker horizontally, or else along the hit direction.
            // It falls back to behind the player when that vector is degenerate.
            Vector3 away=attacker?
                player.transform.position-attacker.transform.position:hit.m_dir;
            away.y=0f;
            if(away.sqrMagnitude<0.0001f)
                away=-player.transform.forward;
            away.Normalize();
            float minimum=config.PassiveDefensiveShiftMinDistance.Value;
            // Maximum is raised to minimum when it is configured lower.
            float maximum=Mathf.Max(minimum,
                config.PassiveDefensiveShiftMaxDistance.Value);
            for(int band=0;band<3;band++)
            {
                // Bands try maximum, then the midpoint, then minimum.
                float candidateDistance=Mathf.Lerp(maximum,minimum,
                    band*0.5f);
                for(int step=0;step<8;step++)
                {
                    // Yaw order is 0, 45, −45, 90, −90, 135, −135 and 180 degrees, so the last
                    // direction tried points back toward the threat.
                    int lateral=step==0?0:(((step+1)/2)*45*(step%2==1?1:-1));
                    Quaternion yaw=Quaternion.AngleAxis(lateral,Vector3.up);
                    if(TryResolveExact(player,yaw*away,candidateDistance,slope,
                        out destination))
                        return true;
                }
            }
            destination=default;
            return false;
        }
    }
}
