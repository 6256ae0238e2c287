/*
 * A button list where one button at a time is selected: setMode selects the button of that name,
 * and a name not in the list leaves the selection as it is.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(SOLNOTECListButtonsDevice device, string coverType, int level, string item, int number)
            : base(device, coverType, level, item, number)
        {
        }

        public string Current { get; private set; } = string.Empty;

        public void setMode(string mode)
        {
            if (Items.Contains(mode))
            {
                Current = mode;
            }
        }
    }
}
