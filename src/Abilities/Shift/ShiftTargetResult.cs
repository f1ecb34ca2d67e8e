/*
 * Immutable outcome of a target search: either success with a destination and its type, or failure
 * with a reason. The constructor is private, so values come from Found, which sets FailureReason
 * to None, or from Failed, which leaves Destination at zero and the type at None. A default value
 * reads as unsuccessful.
 */
using UnityEngine;

namespace ElbeTec.Abilities.Shift
{
    public readonly struct ShiftTargetResult
    {
        public bool Success
        {
            get;
        }

        public Vector3 Destination
        {
            get;
        }

        public ShiftDestinationType DestinationType
        {
            get;
        }

        public ShiftFailure FailureReason
        {
            get;
        }

        private ShiftTargetResult(
            bool success,
            Vector3 destination,
            ShiftDestinationType type,
            ShiftFailure failure)
        {
            Success = success;
            Destination = destination;
            DestinationType = type;
            FailureReason = failure;
        }

        public static ShiftTargetResult Found(
            Vector3 destination,
            ShiftDestinationType type)
        {
            return new ShiftTargetResult(
                true,
                destination,
                type,
                ShiftFailure.None);
        }

        public static ShiftTargetResult Failed(ShiftFailure failure)
        {
            return new ShiftTargetResult(
                false,
                default,
                ShiftDestinationType.None,
                failure);
        }
    }
}
