/*
 * Contract for pages that draw themselves, handle release and drop events, and expose a float Fit.
 */
namespace LanlaNia.PovSkills;

interface ICraftPage
{
	void Draw();

	void Released();

	void Dropped();

	float Fit { get; }
}
