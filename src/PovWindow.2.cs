/*
 * Lists window kinds; None is zero, so it is the default value of any PovWindow.
 */
namespace LanlaNia.PovSkills;

enum PovWindow
{
	None,
	Anvil,
	Book,
	Shop
}
