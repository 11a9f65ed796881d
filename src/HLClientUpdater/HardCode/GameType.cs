/*
 * Two-member enumeration, game_GoldSrc (0) and game_Source (1), numbered in declaration order.
 */
namespace HLClientUpdater.HardCode
{
    public enum GameType
    {
        game_GoldSrc,
        game_Source
    }
}
