/*
 * How an extension is shown to the host: its look, which prompts its page offers, their defaults
 * and what it supports.
 */
namespace SOLNOTEC.SDK.Definitions
{
    public class CPLLCSDKSettings
    {
        public string ui = string.Empty;
        public bool isDevice;
        public string coverType = string.Empty;
        public string textClose = string.Empty;

        public bool promptScreen;
        public bool promptClick;
        public bool promptFields;
        public bool promptPin;
        public bool promptAuto;
        public bool promptFeedback;
        public bool promptTileOnly;
        public bool promptPolling;
        public bool promptIcons;

        public bool defClick;
        public bool defFeedback;
        public bool defHome;
        public bool defRoom;
        public bool defTileOnly;
        public string defAuto = string.Empty;

        public bool hasActions;
        public bool hasEvents;
        public bool hasClick;
        public bool hasTileOnly;
        public bool hasPin;
        public bool isTesting;

        /// <summary>
        /// Each item of the extension raises its own event.
        /// </summary>
        public bool eventItem;
    }
}
