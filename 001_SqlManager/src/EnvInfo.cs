namespace SqlManager;

/// <summary>Opis środowiska połączenia: nazwa, skrót, znacznik i kolory paska.</summary>
public static class EnvInfo
{
    public static string Label(ConnectionEnv env) => env switch
    {
        ConnectionEnv.Development => "Deweloperskie",
        ConnectionEnv.Test => "Testowe",
        ConnectionEnv.Production => "Produkcyjne",
        _ => "Brak"
    };

    public static string Short(ConnectionEnv env) => env switch
    {
        ConnectionEnv.Development => "DEV",
        ConnectionEnv.Test => "TEST",
        ConnectionEnv.Production => "PROD",
        _ => ""
    };

    public static string Tag(ConnectionEnv env) => env == ConnectionEnv.None ? "" : "● " + Short(env);

    /// <summary>Kolor środowiska; null dla połączenia bez środowiska.</summary>
    public static Brush? Brush(ConnectionEnv env) => env switch
    {
        ConnectionEnv.Development => Brushes.SeaGreen,
        ConnectionEnv.Test => Brushes.DarkOrange,
        ConnectionEnv.Production => Brushes.Firebrick,
        _ => null
    };

    /// <summary>Ten sam kolor, przejrzysty – tło plakietki.</summary>
    public static Brush? SoftBrush(ConnectionEnv env)
    {
        if (Brush(env) is not SolidColorBrush b) return null;
        var soft = new SolidColorBrush(Color.FromArgb(0x33, b.Color.R, b.Color.G, b.Color.B));
        soft.Freeze();
        return soft;
    }
}
