using System;
using System.Drawing;

namespace Paka
{
    /// <summary>
    /// Steps of a submission in processing order; the numbers 0 to 6 follow that order, and None
    /// comes after them at 7 as it has no explicit value.
    /// </summary>
    public enum Action
    {
        Nowa = 0,
        Zweryfikowana = 1,
        Utworzona = 2,
        Podpisana = 3,
        Autoryzowana = 4,
        Wyslana = 5,
        PobraneUPO = 6,
        None
    }
}
namespace Paka
{
    /// <summary>
    /// Przechowuje informacje o aplikacji: plik pomocy i ikone.
    /// </summary>
    abstract class IAppType
    {
        /// <summary>
        /// Podaje adres pliku pomocy
        /// </summary>
        public abstract string GetHelpPath();
        /// <summary>
        /// Podaje Ikone aplikacji
        /// </summary>
        /// <returns></returns>
        public abstract Icon GetIcon();
    }
}
