/*
 * Declares six enum values, numbered zero to five in declaration order.
 */
namespace Paka
{
    public enum Akcja
    {
        Nowa,
        Utworzona,
        Podpisana,
        Autoryzowana,
        Wyslana,
        PobraneUPO
    }
}
