namespace RDPConnManager.Wpf.Services.Sounds;

/// <summary>Everything that can make a sound; the settings list them in this order.</summary>
public enum SoundEvent
{
    IncomingCall,
    OutgoingCall,
    CallConnected,
    CallEnded,
    Message,
    CalendarReminder,
    PersonOnline,
}
