/*
 * Names pointer shape kinds as int values, with zero meaning none.
 */
namespace Talnotro.AudioVideo
{
    public enum PointerShapeType : int
    {
        None = 0,
        Monochrome = 1,
        Color = 2,
        /// <summary>
        /// The nonzero values are distinct single bits, yet no Flags attribute is applied, so a
        /// combined value has no name.
        /// </summary>
        MaskedColor = 4
    }
}
