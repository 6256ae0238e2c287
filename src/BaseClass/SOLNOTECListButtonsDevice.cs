/*
 * A device shown as a list of buttons; coverType is the look its list takes.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public string coverType { get; set; } = string.Empty;
    }
}
