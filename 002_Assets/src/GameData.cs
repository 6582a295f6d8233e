/*
 * Gives the local save folder, with "-Unity" added in the editor so editor runs keep their data
 * apart, and sets PlayerFolder.Name the same way at startup.
 */
using UnityEngine;

namespace GameOrient
{
    /// <summary>Hvor spillet lagrer lokalt, med egen mappe når det kjøres i editoren.</summary>
    public static class GameData
    {
        public static bool Editor => Application.isEditor;
        public static string Local
        {
            get
            {
                if (Editor) return Application.persistentDataPath + "-Unity";
                return Application.persistentDataPath;
            }
        }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Choose() => PlayerFolder.Name = Editor ? "Orienteringsspill-Unity" : "Orienteringsspill";
    }
}
