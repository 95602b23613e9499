namespace Alvemex.Core.Screensaver;

/// <summary>Where Windows keeps the screensaver setting; <see cref="WindowsScreensaverRegistry"/> is the real one.</summary>
public interface IScreensaverRegistry
{
    ScreensaverRegistration Read();

    void Write(ScreensaverRegistration registration);
}
