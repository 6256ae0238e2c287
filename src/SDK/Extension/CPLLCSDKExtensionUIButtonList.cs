/*
 * The buttons of a list as the host shows them: number buttons named after the item and their
 * position, in the device's cover type, with level as the feedback of a selected button.
 */
using SOLNOTEC.BaseClass;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIButtonList(SOLNOTECListButtonsDevice device, string coverType, int level, string item, int number)
        {
            Device = device;
            CoverType = coverType;
            Level = level;
            for (int i = 1; i <= number; i++)
            {
                Items.Add(item + " " + i);
            }
        }

        public SOLNOTECListButtonsDevice Device { get; }

        public string CoverType { get; }

        public int Level { get; }

        public List<string> Items { get; } = new List<string>();
    }
}
