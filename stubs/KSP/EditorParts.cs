// Stand-in (game): the editor's parts list. In the EDITOR scene a window lists the loaded parts by title; the part
// clicked shows its description and what each of its modules tells about itself (PartModule.GetInfo), as the
// part's tooltip does in the editor.
using UnityEngine;

[KSPAddon(KSPAddon.Startup.EditorAny, false)]
public class EditorPartList : MonoBehaviour
{
    AvailablePart selected;
    Vector2 scroll;

    void OnGUI()
    {
        GUILayout.Window(0x5EED, new Rect(20, 60, 420, 600), Draw, "Parts");
    }

    void Draw(int id)
    {
        scroll = GUILayout.BeginScrollView(scroll);
        foreach (AvailablePart ap in PartLoader.LoadedPartsList)
        {
            if (ap.name == PartLoader.KerbalEvaPart) continue;
            if (GUILayout.Button(ap.title)) selected = ap;
            if (selected != ap) continue;
            if (ap.description.Length > 0) GUILayout.Label(ap.description);
            foreach (PartModule m in ap.partPrefab.Modules)
            {
                string info = m.GetInfo();
                if (!string.IsNullOrEmpty(info)) GUILayout.Label("[" + m.moduleName + "] " + info);
            }
        }
        GUILayout.EndScrollView();
    }
}
