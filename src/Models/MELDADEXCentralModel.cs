/*
 * Holds a mode flag and a server URL string as settable properties.
 */
namespace MELDADEX.Central.ObjectFactory.Models
{
    public class MELDADEXCentralModel
    {
        public bool CentralMode { get; set; }
        public string ServerURL { get; set; }
    }
}
