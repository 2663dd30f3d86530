/*
 * None is declared first, so an unassigned PovWindow value defaults to None.
 */
namespace LanlaNia.PovSkills
{
    internal enum PovWindow
    {
        None,
        Anvil,
        Book,
        Shop,
        Glass
    }
}
