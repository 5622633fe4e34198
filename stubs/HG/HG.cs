// Stand-in for HG (not the game's library): the namespace that src/ imports.
namespace HG
{
    public static class ArrayUtils
    {
    }
}
