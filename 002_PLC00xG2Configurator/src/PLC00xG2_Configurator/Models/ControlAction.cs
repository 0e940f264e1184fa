namespace PLC00xG2_Configurator.Models
{
    /// <summary>
    /// One exchange with the device as text: a command going out, or reply text coming in.
    /// </summary>
    public class ControlAction
    {
        public ControlAction(string data)
        {
            SData = data;
        }

        public string SData { get; private set; }
    }
}
