/*
 * Stages of dream persistence, listed from Full down to Save.
 */
namespace ElbeTec.Dreams;

internal enum DreamPersistenceStage
{
    Full,
    Structure,
    Serialization,
    Save
}
