using System.Collections.ObjectModel;

namespace App.CalendarSync
{
    /// <summary>
    /// Elenco in sola lettura di un solo elemento (la parte unica dell'istanza di visibilità).
    /// </summary>
    public sealed class m<T>(T elemento) : ReadOnlyCollection<T>(new[] { elemento });
}
