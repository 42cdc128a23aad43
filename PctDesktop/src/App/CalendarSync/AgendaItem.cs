/*
 * Immutable calendar entry; CalendarExport exports only those whose Esito stays empty.
 */
namespace App.CalendarSync;

using System;

public sealed record AgendaItem(
        string Id,
        string Titolo,
        DateTime Inizio,
        bool ConOra,
        string Luogo,
        string Descrizione,
        string Esito = "");
