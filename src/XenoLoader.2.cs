/*
 * Loads settings and then the database once at the main menu, and keeps the loader object across
 * scenes.
 */
using UnityEngine;

namespace Daltarex
{
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class XenoLoader : MonoBehaviour
    {
        void Start()
        {
            XenoSettings.Load();
            XenoDatabase.Load();
            DontDestroyOnLoad(this);
        }
    }
}
