/*
 * At startup outside the Unity editor, a persistent object posts the app version, build number and
 * a fresh random nonce as JSON, then checks the reply's RSA signature (SHA-256, PKCS#1) with the
 * embedded public key. Only a verified line that echoes this version and nonce sets the static
 * results; every other outcome is Failed. Other code reads Now, LastDay and ServerToday. Now stays
 * Waiting until the request ends. Reset runs at SubsystemRegistration, before Make at
 * BeforeSceneLoad, so the statics start clean before a new component is made.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace GameOrient
{
    /// <summary>
    /// Lisenssjekken: ved oppstart sendes versjon, byggnummer og en engangsverdi
    /// til serveren, som svarer med en signert linje. Svaret verifiseres med den
    /// offentlige nøkkelen som følger med, og gir status, siste dag og serverens
    /// dato. Skrudd av i Unity-editoren.
    /// </summary>
    public sealed class Licence : MonoBehaviour
    {
        public const bool On = true;
        const string Url = "https://lisens.example/api/logapp/gameorient_lisens";
        /// <summary>
        /// In seconds, as UnityWebRequest.timeout expects.
        /// </summary>
        const int Timeout = 20;

        // Offentlig nøkkel for å verifisere lisenssvarene.
        const string Modulus  = "xTb2Zvw/bdkl76wAful6CVV9qEY770femFo5dl19D2yPa9tS4AHN7hVgAum76mah+2JvsXCU8xetKfjOdmC/HkPgvY4AEvwP61NrdNVl3ZKeKoK7/ZFrD2pn5wJqwGLGyWeZhcFKcdmiO2r0vF0qdt8dzQ3ZgWPKFZ42I7kkAlpLDgg5ufzqPHOpkO9ah1Lg5rkGsSndo2BrFTb6m9ihsIdVnZvKXIi4WQV7ImXYroUe1/qK8i6MIq7qe027UFxAlXLxwUBrqOKla/ks3Qa9YnzKB5bSh9w32LXPKSgS1D9A0sKyVtVvqsd1Fn+nNUxq7/AHFdFwGIxXRRLdiRhCqQ==";
        const string Exponent = "AQAB";

        public enum Answer { Waiting, Ok, Closed, Failed }

        /// <summary>
        /// Starts as Waiting and changes once per request, to Ok, Closed or Failed.
        /// </summary>
        public static Answer Now { get; private set; }
        /// <summary>
        /// Set only from a reply that passed the signature, version and nonce checks. Stays null
        /// when the date field does not parse.
        /// </summary>
        public static DateTime? LastDay { get; private set; }
        public static DateTime? ServerToday { get; private set; }
        /// <summary>
        /// When false, Make creates nothing, so Now stays Waiting for the whole session.
        /// </summary>
        public static bool Asks => !Application.isEditor;

        /// <summary>
        /// JsonUtility serializes public fields by name, so these field names are the JSON keys the
        /// request sends. Reply's names must match the keys in the response.
        /// </summary>
        [Serializable] class Question { public string versjon; public int bygg; public string engang; }

        [Serializable] class Reply { public string svar; public string sig; }

        static Licence instance;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            instance = null;
            Now = Answer.Waiting;
            LastDay = null;
            ServerToday = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Make()
        {
            // The instance check keeps a second call from making a duplicate object and a second
            // request.
            if (!Asks || instance != null) return;

            var go = new GameObject("Lisens");
            // Kept across scene loads so the coroutine is not cut off when the first scene
            // changes.
            DontDestroyOnLoad(go);
            instance = go.AddComponent<Licence>();
        }

        void Start() => StartCoroutine(Ask());

        IEnumerator Ask()
        {
            // The reply must echo this 16-byte value, base64-encoded to 24 characters, in field 3.
            // A signed reply recorded for an earlier request therefore fails here.
            byte[] raw = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(raw);
            string nonce = Convert.ToBase64String(raw);

            string json = JsonUtility.ToJson(new Question { versjon = Application.version, bygg = Demo.BuildNumber, engang = nonce });

            using (var req = new UnityWebRequest(Url, "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json)) { contentType = "application/json" };
                req.downloadHandler = new DownloadHandlerBuffer();
                req.timeout = Timeout;

                yield return req.SendWebRequest();

                // Both connection errors and HTTP error codes land here. LastDay and ServerToday
                // keep their previous values.
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.Log($"GameOrient: lisenssjekken nådde ikke serveren ({req.responseCode} {req.error})");
                    Now = Answer.Failed;
                    yield break;
                }
                Now = Read(req.downloadHandler.text, nonce);
                // A null LastDay formats as an empty date.
                Debug.Log($"GameOrient: lisens {Now}, siste dag {LastDay:yyyy-MM-dd}");
            }
        }

        static Answer Read(string json, string nonce)
        {
            // Svaret er en linje med felter skilt av «|», signert med serverens nøkkel.
            try
            {
                Reply reply = JsonUtility.FromJson<Reply>(json);
                // A missing field or a body that is not JSON yields Failed before any cryptography
                // runs.
                if (reply == null || string.IsNullOrEmpty(reply.svar) || string.IsNullOrEmpty(reply.sig)) return Answer.Failed;

                using (var rsa = RSA.Create())
                {
                    rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(Modulus), Exponent = Convert.FromBase64String(Exponent) });
                    // The signature covers the exact UTF-8 bytes of svar, so the fields are split
                    // only after it verifies.
                    if (!rsa.VerifyData(Encoding.UTF8.GetBytes(reply.svar), Convert.FromBase64String(reply.sig), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                        return Answer.Failed;   // ikke kravet – nettet eller en jukser
                }

                string[] f = reply.svar.Split('|');
                // Field layout: 0 is the product tag, 1 must equal this build's version, 3 the
                // nonce, 4 the status, 5 the last day and 6 the server's date. Field 2 is not
                // checked, and fields past 6 are ignored.
                if (f.Length < 7 || f[0] != "GameOrient" || f[1] != Application.version || f[3] != nonce) return Answer.Failed;

                // An unparseable date gives null here but does not turn the answer into Failed.
                LastDay = Day(f[5]);
                ServerToday = Day(f[6]);
                if (ServerToday.HasValue) Demo.ServerDay(ServerToday.Value);
                // Only the exact text "ok" means Ok. Any other status in a verified reply,
                // including an empty one, means Closed.
                return f[4] == "ok" ? Answer.Ok : Answer.Closed;
            }
            catch (Exception e)
            {
                Debug.Log($"GameOrient: lisenssvaret kunne ikke leses: {e.Message}");
                return Answer.Failed;
            }
        }

        /// <summary>
        /// Accepts only the exact yyyy-MM-dd form with the invariant culture. It reads the date as
        /// UTC, keeps it UTC and drops the time. Any other text gives null.
        /// </summary>
        static DateTime? Day(string s)
            => DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d.Date : (DateTime?)null;
    }
}
