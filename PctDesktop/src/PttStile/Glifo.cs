namespace PttStile;

/// <summary>
/// I glifi vettoriali dell'interfaccia, disegnati da <c>PctDesktop.IconFactory</c>.
/// <see cref="Nessuno"/> non disegna nulla.
/// </summary>
public enum Glifo
{
    Nessuno,
    Aggiorna,
    Calendario,
    Carta,
    Cartella,
    Cerca,
    Chiave,
    Corte,
    Documenti,
    Documento,
    Esci,
    Google,
    Impostazioni,
    Letto,
    Licenza,
    Salva,
    Scarica,
    Segnale,
    Stop,
    TuttiLetti,
    Verifica,
}
