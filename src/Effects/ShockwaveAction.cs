namespace ElbeTec.Effects;

internal enum ShockwaveAction
{
    /// <summary>
    /// None is 0, so an unset action reads as None.
    /// </summary>
    None,
    TelekinesisThrow,
    QuickThrow,
    ImpulseProjectile,
    Throw = TelekinesisThrow
}
