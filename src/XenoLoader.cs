/*
 * Loads settings, then the database, once at the main menu, and keeps this loader alive across
 * scene changes.
 */
using UnityEngine;

namespace Daltarex
{
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class XenoLoader : MonoBehaviour
    {
        private void Start()
        {
            XenoSettings.Load();
            XenoDatabase.Load();
            DontDestroyOnLoad(this);
        }
    }
}
