/*
 * Dream render transitions, with None as the zero default.
 */
namespace ElbeTec.Dreams;

internal enum DreamRenderChange
{
    None,
    Suspend,
    Resume,
    End
}
