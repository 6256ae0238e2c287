/*
 * A relay: on closes its contact and off opens it. A derived device does the switching in setClose
 * and setOpen; toggle and cycle are built from them unless it overrides them.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECRelayDevice : SOLNOTECBaseDevice
    {
        /// <summary>Position in its list, from 1.</summary>
        public int Index { get; set; }
        public int Number { get; set; }
        /// <summary>True when the contact takes time to move.</summary>
        public bool hasTransition { get; set; }
        public SOLNOTECMoveState state { get; set; } = SOLNOTECMoveState.closed;

        public virtual void setClose()
        {
            isOn = true;
        }

        public virtual void setOpen()
        {
            isOn = false;
        }

        public void setOn()
        {
            setClose();
        }

        public void setOff()
        {
            setOpen();
        }

        public virtual void setToggle()
        {
            if (isOn) setOff(); else setOn();
        }

        /// <summary>Off, then on again.</summary>
        public virtual bool setCycle()
        {
            setOff();
            setOn();
            return true;
        }
    }
}
