/*
 * Keeps one Steam connection alive for the whole run. A component is created before the first
 * scene loads, and its Awake connects through Steamworks only when InBuilds is set. Update pumps
 * callbacks while connected, and quitting shuts the API down. Static state is cleared at subsystem
 * registration, so a new play session starts with no instance and not ready.
 */
using System;
using Steamworks;
using UnityEngine;

namespace GameOrient
{
    public sealed class SteamManager : MonoBehaviour
    {
        public const uint AppId = 480; // Spacewar, Valves testappid
        public static readonly bool InBuilds = false; // true i Steamversjonen

        /// <summary>
        /// Static so other code can read Ready without holding a reference to the component.
        /// </summary>
        static SteamManager instance;
        static bool ready;

        public static bool Ready => ready;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            instance = null;
            ready = false;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Create()
        {
            if (instance != null) return;
            var go = new GameObject("SteamManager");
            go.AddComponent<SteamManager>();
        }

        void Awake()
        {
            // Én instans.
            if (instance != null && instance != this)
            {
                // A second component, such as one placed in a scene, removes its whole GameObject
                // so only the first one holds the connection.
                Destroy(gameObject);
                return;
            }
            instance = this;
            DontDestroyOnLoad(gameObject);

            // With InBuilds false, Awake returns before any Steamworks call, so ready stays false
            // and Update and OnApplicationQuit do nothing.
            if (!InBuilds) { Debug.Log("Steam: off in this build (SteamManager.InBuilds)."); return; }
            try
            {
                var r = SteamAPI.InitEx(out string err);
                // Any result other than OK leaves ready false, and the reason comes from InitEx's
                // out text.
                ready = r == ESteamAPIInitResult.k_ESteamAPIInitResult_OK;
                if (!ready)
                {
                    Debug.LogWarning("Steam: could not connect (" + r + ": " + err + "). Is Steam running? The game runs without Steam.");
                    return;
                }
            }
            catch (DllNotFoundException e)
            {
                // steam_api64.dll mangler ved siden av exe-en.
                Debug.LogError("Steam: steam_api64.dll not found, the game runs without Steam. " + e.Message);
                return;
            }
            Debug.Log("Steam: connected as " + SteamFriends.GetPersonaName() +
                      " (App ID " + SteamUtils.GetAppID() + ").");
        }

        void Update()
        {
            // Callbacks are pumped only after a successful init.
            if (ready) SteamAPI.RunCallbacks();
        }

        void OnApplicationQuit()
        {
            if (!ready) return;
            SteamAPI.Shutdown();
            ready = false;
        }

        void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }
}
