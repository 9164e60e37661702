/*
 * Integer codes 0 to 5 name the kinds of vomitory edge, instead of an enum.
 */
namespace Antlion.Contract;

/// <summary>Vomitory edge values</summary>
public static class VomEdge
{
    public const int Inner = 0;
    public const int Open = 1;
    public const int Wall = 2;
    public const int Opening = 3;
    public const int Raker = 4;
    public const int Cut = 5;
}
