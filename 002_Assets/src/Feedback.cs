/*
 * Sends user feedback as one JSON POST and reports through a callback whether it arrived. Send
 * fills a Body from the rating, text and optional email, passing the strings through Cut, and
 * serialises it with JsonUtility.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace GameOrient
{
    // Send-inn av brukertilbakemelding til prosjektets logg-mottaker. Kroppen er JSON - UnityWebRequest.Post
    // ville sendt form-enkoding.
    public static class Feedback
    {
        private const string Url = "https://feedback.example/api/logapp/gameorient_feedback";
        private const int Timeout = 20;
        public const int TextMax = 2000;
        public const int EmailMax = 120;

        [Serializable]
        private class Body
        {
            public string versjon;
            public int stjerner;       // 0 = ingen vurdering, 1-5
            public string tekst;
            public string epost;       // null når den er tom - den er frivillig
        }

        public static void Send(int stars, string text, string email, Action<bool> done)
        {
            // Stars outside 0..5 are clamped; null text becomes empty; a blank email is sent as
            // null, and any other is trimmed and cut to EmailMax.
            var body = new Body
            {
                versjon = Application.version + UsageLog.EditorMark,
                stjerner = Mathf.Clamp(stars, 0, 5),
                tekst = Cut(text, TextMax),
                epost = string.IsNullOrWhiteSpace(email) ? null : Cut(email.Trim(), EmailMax),
            };
            var req = new UnityWebRequest(Url, UnityWebRequest.kHttpVerbPOST)
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(body))) { contentType = "application/json" },
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = Timeout,
            };
            // done runs once the request ends; ok is true only for Result.Success, and the request
            // is disposed before done is called.
            req.SendWebRequest().completed += _ =>
            {
                bool ok = req.result == UnityWebRequest.Result.Success;
                if (!ok) Debug.Log($"GameOrient: tilbakemeldingen kom ikke fram ({req.responseCode} {req.error})");
                req.Dispose();
                done?.Invoke(ok);
            };
        }

        private static string Cut(string s, int max)
        {
            // Trimming comes before the length test, so Cut("  abcd  ", 3) gives "abc".
            s = (s ?? "").Trim();
            return s.Length <= max ? s : s.Substring(0, max);
        }
    }

}
