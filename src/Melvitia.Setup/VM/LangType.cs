/*
 * Language choice with two values, English and Czech.
 */
namespace Melvitia.Setup.VM
{
    public enum LangType
    {
        English,
        Czech
    }
}
