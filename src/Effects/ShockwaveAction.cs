namespace ElbeTec.Effects;

internal enum ShockwaveAction
{
    /// <summary>
    /// ImpulseProjectile is 0, so an unset action reads as ImpulseProjectile.
    /// </summary>
    ImpulseProjectile,
    TelekinesisThrow,
    QuickThrow
}
