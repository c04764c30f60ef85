// Stand-in (game): scenario modules and message buttons.
using UnityEngine;

public class ScenarioModule : MonoBehaviour
{
    public virtual void OnAwake() { }
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
}


namespace KSP.UI.Screens
{
    public class MessageSystemButton
    {
        public enum MessageButtonColor { RED, YELLOW, GREEN, BLUE, ORANGE }
        public enum ButtonIcons { ALERT, MESSAGE, ACHIEVE, COMPLETE, DEADLINE, FAIL }
    }
}

