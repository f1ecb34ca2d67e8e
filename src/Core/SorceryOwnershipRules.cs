/*
 * Allows an ownership change when the owner is unchanged. Under a telekinesis lease, it needs an
 * authorized transfer. Otherwise a recall lease blocks moves away from a nonzero owner.
 */
namespace ElbeTec.Core;

public static class SorceryOwnershipRules
{
    public static bool Allow(
        long current,long requested,bool telekinesisLease,
        bool authorizedTelekinesisTransfer,bool recallLease)
    {
        if(current==requested)return true;
        return telekinesisLease?authorizedTelekinesisTransfer:
            current==0||!recallLease;
    }
}
