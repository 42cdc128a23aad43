/*
 * Operation outcome record plus an exception carrying a message and a status that defaults to
 * zero.
 */
using System.Text.Json.Nodes;

namespace App.CalendarSync
{
    public sealed record OperationResult(bool Consentito, string Stato, string Messaggio, JsonObject Dettagli);

    public sealed class OperationException(string messaggio, int status = 0) : Exception(messaggio)
    {
        public int Status => status;
    }
}
