using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace GameOrient
{
    // Ett bilde kjøreren har tatt vare på: skjermbildet ligger som «File».png i bildemappa, og
    // opplysningene om det, med alt som trengs for å gå tilbake dit det ble tatt, i «File».json.
    public sealed class Snapshot
    {
        public string Name = "", File = "", Map = "", Type = "", Level = "", Weather, Description = "", OldClass = "";
        public int Seed, Course, Controls, Rules, Backdrop, Quality = -1, MapVersion, ClassId, Index, PixelsW, PixelsH;
        public float Target, X, Y, Ground, Yaw, Pitch;
        public bool NoPlace, Stroll, Vandring, NoCompass, Explore, Tur, Kompass, Topptur, WithGui;
        public bool Unclassified;                       // lest fra et bilde uten klassifisering
        public DateTime When;

        // Indeksen i klassifiseringen, slik den står foran navnet i lista.
        public string Code => Index.ToString("000", CultureInfo.InvariantCulture);

        public string Png(string folder) => Path.Combine(folder, File + ".png");

        public string JsonFile(string folder) => Path.Combine(folder, File + ".json");

        public void Save(string folder)
        {
            System.IO.File.WriteAllText(JsonFile(folder), Json.Write(new Dictionary<string, object>
            {
                ["Name"] = Name, ["File"] = File, ["Map"] = Map, ["Type"] = Type, ["Level"] = Level,
                ["Weather"] = Weather, ["Description"] = Description, ["OldClass"] = OldClass,
                ["Seed"] = Seed, ["Course"] = Course, ["Controls"] = Controls, ["Rules"] = Rules,
                ["Backdrop"] = Backdrop, ["Quality"] = Quality, ["MapVersion"] = MapVersion,
                ["ClassId"] = ClassId, ["Index"] = Index, ["PixelsW"] = PixelsW, ["PixelsH"] = PixelsH,
                ["Target"] = Target, ["X"] = X, ["Y"] = Y, ["Ground"] = Ground, ["Yaw"] = Yaw, ["Pitch"] = Pitch,
                ["NoPlace"] = NoPlace, ["Stroll"] = Stroll, ["Vandring"] = Vandring, ["NoCompass"] = NoCompass,
                ["Explore"] = Explore, ["Tur"] = Tur, ["Kompass"] = Kompass, ["Topptur"] = Topptur, ["WithGui"] = WithGui,
                ["When"] = When.ToString("o", CultureInfo.InvariantCulture),
            }));
        }

        // Opplysningene i en .json-fil, eller null når fila ikke er et bilde eller ikke kan leses.
        // Mangler fila navnet, heter bildet som fila.
        public static Snapshot Load(string file)
        {
            try
            {
                if (!(Json.Parse(System.IO.File.ReadAllText(file)) is Dictionary<string, object> o)) return null;
                var s = new Snapshot();
                s.File = Json.Text(o, "File", Path.GetFileNameWithoutExtension(file));
                s.Name = Json.Text(o, "Name", s.File);
                s.Map = Json.Text(o, "Map");
                s.Type = Json.Text(o, "Type");
                s.Level = Json.Text(o, "Level");
                s.Weather = Json.Text(o, "Weather", null);
                s.Description = Json.Text(o, "Description");
                s.OldClass = Json.Text(o, "OldClass");
                s.Seed = (int)Json.Num(o, "Seed");
                s.Course = (int)Json.Num(o, "Course");
                s.Controls = (int)Json.Num(o, "Controls");
                s.Rules = (int)Json.Num(o, "Rules");
                s.Backdrop = (int)Json.Num(o, "Backdrop");
                s.Quality = (int)Json.Num(o, "Quality", -1);
                s.MapVersion = (int)Json.Num(o, "MapVersion");
                s.ClassId = (int)Json.Num(o, "ClassId");
                s.Index = (int)Json.Num(o, "Index");
                s.PixelsW = (int)Json.Num(o, "PixelsW");
                s.PixelsH = (int)Json.Num(o, "PixelsH");
                s.Target = (float)Json.Num(o, "Target");
                s.X = (float)Json.Num(o, "X");
                s.Y = (float)Json.Num(o, "Y");
                s.Ground = (float)Json.Num(o, "Ground");
                s.Yaw = (float)Json.Num(o, "Yaw");
                s.Pitch = (float)Json.Num(o, "Pitch");
                s.NoPlace = Json.Flag(o, "NoPlace");
                s.Stroll = Json.Flag(o, "Stroll");
                s.Vandring = Json.Flag(o, "Vandring");
                s.NoCompass = Json.Flag(o, "NoCompass");
                s.Explore = Json.Flag(o, "Explore");
                s.Tur = Json.Flag(o, "Tur");
                s.Kompass = Json.Flag(o, "Kompass");
                s.Topptur = Json.Flag(o, "Topptur");
                s.WithGui = Json.Flag(o, "WithGui");
                s.When = DateTime.TryParse(Json.Text(o, "When"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime when)
                    ? when : System.IO.File.GetLastWriteTime(file);
                // Uten klassifisering og uten gammel bokstavkode: bildet får en når lista leses.
                s.Unclassified = !o.ContainsKey("ClassId") && s.OldClass == "";
                return s;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is IOException || e is UnauthorizedAccessException)
            {
                return null;
            }
        }

        // Filnavnet til et bilde med dette navnet: små bokstaver og tall, æ, ø og å som ae, o og a,
        // og en strek for alt annet.
        public static string Slug(string name)
        {
            var b = new StringBuilder();
            foreach (char c in (name ?? "").Trim().ToLowerInvariant())
            {
                string plain = c == 'æ' ? "ae" : c == 'ø' ? "o" : c.ToString().Normalize(NormalizationForm.FormD);
                bool any = false;
                foreach (char p in plain)
                    if (p < 128 && char.IsLetterOrDigit(p)) { b.Append(p); any = true; }
                    else if (CharUnicodeInfo.GetUnicodeCategory(p) == UnicodeCategory.NonSpacingMark) any = true;
                if (!any && b.Length > 0 && b[b.Length - 1] != '-') b.Append('-');
            }
            string slug = b.ToString().TrimEnd('-');
            return slug == "" ? "bilde" : slug;
        }
    }
}
