/*
 * Enumerates the payload kinds carried on the session channel, with the allowed direction noted on
 * some entries. The enum is byte-backed, so each kind fits one byte, and the values run
 * consecutively from 1 to 19. Both sides must agree on these numbers, so existing values have to
 * stay fixed when kinds are added.
 */
namespace DalsaRio.Protocol;

/// <summary>Tipi di payload del canale.</summary>
public enum PayloadKind : byte
{
    /// <summary>Frame immagine del cliente. Solo cliente → assistenza.</summary>
    Screen = 1,
    /// <summary>Evento mouse o tastiera. Solo assistenza → cliente.</summary>
    Input = 2,
    /// <summary>Elenco schermi disponibili.</summary>
    Monitors = 3,
    /// <summary>Stato controllo, qualità e schermo selezionato.</summary>
    Status = 4,
    /// <summary>Messaggio di testo.</summary>
    Chat = 5,
    /// <summary>Permessi attivamente concessi dall'utente.</summary>
    Permissions = 6,
    /// <summary>Offerta clipboard; il contenuto resta localmente richiedibile.</summary>
    ClipboardOffer = 7,
    /// <summary>Trasferimento limitato di un contenuto clipboard.</summary>
    ClipboardChunk = 8,
    ClipboardCommit = 9,
    ClipboardResult = 10,
    /// <summary>Blocco locale esplicito dei dispositivi di input del cliente.</summary>
    InputLock = 11,
    InputLockState = 12,
    /// <summary>Aggiornamento parziale dello schermo.</summary>
    ScreenPatch = 13,
    /// <summary>Conferma applicazione di un frame al visualizzatore.</summary>
    ScreenAck = 14,
    /// <summary>Qualità immagine e FPS.</summary>
    VideoProfile = 15,
    /// <summary>Misura autenticata della pipeline immagine.</summary>
    VideoProbe = 16,
    /// <summary>Ack sintetico per misurare la sola latenza.</summary>
    VideoProbeAck = 17,
    /// <summary>Posizione cursore locale, separata dalla patch immagine.</summary>
    Cursor = 18,
    /// <summary>Annullamento di una copia appunti in corso.</summary>
    ClipboardCancel = 19,
}
