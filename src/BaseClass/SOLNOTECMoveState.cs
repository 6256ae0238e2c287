/*
 * Position of a relay's contact.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECMoveState
    {
        closed,
        open
    }
}
