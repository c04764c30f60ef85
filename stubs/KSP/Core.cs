// Stand-in (KSP): skeleton types of this area.
public class ConfigNode { }
public class ScreenMessage { }
namespace KSP.UI.Screens
{
    public class ApplicationLauncherButton { }
}
namespace KSP.Localization
{
    public static class Localizer { }
}
