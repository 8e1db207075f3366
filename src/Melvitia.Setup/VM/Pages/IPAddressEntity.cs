/*
 * Holds one IP address as a settable string property.
 */
namespace Melvitia.Setup.VM.Pages
{
    public class IPAddressEntity
    {
        public string Address { get; set; }
    }
}
