/*
 * Classification categories with explicit numeric values starting at 1.
 */
namespace MediaMonkey_Remote_Library.Enums
{
	public enum Classification
	{
		Tempo = 1,
		Mood = 2,
		Occasion = 3,
		Quality = 4
	};
}
