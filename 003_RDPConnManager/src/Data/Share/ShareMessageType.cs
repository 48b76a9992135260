namespace RDPConnManager.Data.Share;

/// <summary>Protocole de partage de poste. Les valeurs sont sur le fil : on n'en change pas, on en ajoute.</summary>
public enum ShareMessageType : byte
{
    /// <summary>Question du contrôleur : « je veux voir/agir ».</summary>
    Hello = 1,
    /// <summary>Image du poste hôte.</summary>
    Frame = 16,
    /// <summary>Le contrôleur a reçu l'image : l'hôte peut en envoyer une nouvelle.</summary>
    Ack = 19,
    /// <summary>Demande d'image intégrale.</summary>
    Keyframe = 20,
    /// <summary>
    /// Values are grouped by high nibble: 0x10 frames, 0x20 pointer, 0x30 control, 0x40 input, 0x50
    /// pause, 0x60 chat, 0x70 peers. A new member belongs in its group's free slot and must fit in
    /// a byte.
    /// </summary>
    Cursor = 32,
    Pointer = 33,
    ControlRequest = 48,
    ControlGrant = 49,
    ControlRevoke = 50,
    Mouse = 64,
    Key = 65,
    Pause = 80,
    Resume = 81,
    Chat = 96,
    PeerJoin = 112,
    PeerLeave = 113,
    Joined = 114,
    /// <summary>Fin de prise.</summary>
    Bye = 127,
}
