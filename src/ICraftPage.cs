/*
 * Crafting pages implement this so their rendering, release and drop handling and a readable Fit
 * value stay uniform.
 */
namespace LanlaNia.PovSkills
{
    internal interface ICraftPage
    {
        void Draw();
        void Released();
        void Dropped();
        float Fit { get; }
    }
}
