/*
 * A light: on, off and a level I (0 is off).
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECLightDevice : SOLNOTECBaseDevice
    {
        public bool isDimmable { get; set; } = true;
        /// <summary>Level; for a light that cannot be dimmed, 1 is on.</summary>
        public int I { get; set; }

        public virtual void setOn()
        {
            isOn = true;
        }

        public virtual void setOff()
        {
            isOn = false;
        }

        /// <summary>Apply the level in I.</summary>
        public virtual void setI()
        {
            isOn = I > 0;
        }
    }
}
