/*
 * Runs a window for saving and browsing screenshots of places. Each picture is stored as a PNG
 * beside a JSON file in a folder that the user picks, and that folder is remembered in
 * PlayerPrefs. The caller opens the window with Show, ShowFresh or Taken, then calls Keys once per
 * frame while it is open. Keys returns an Act that tells the caller to capture a picture using the
 * Take fields, or to jump to Chosen; Draw paints whatever mode is current. All state is static and
 * shared between these calls. The mode picks both the input handler and the dialog. `all` holds
 * every loaded picture, sorted, and `list` is the filtered view that `sel` and `top` point into.
 * Classification values are kept in a separate JSON file with stable ids and a next-id counter,
 * and Reload reads that file before the pictures so it can repair pictures whose class is unknown
 * or still written as an old letter code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameOrient
{
    // Bildene som kjøreren tar vare på: skjermbilder av steder, med navn, klassifisering, indeks og
    // beskrivelse. Bildene skrives til en mappe på disken med opplysningene ved siden av, og vinduet
    // åpnes og lukkes med F11 og er stengt med passord. Verdiene det klassifiseres etter lagres med
    // en stabil id i egen fil.
    internal static class Snapshots
    {
        /// <summary>
        /// A classification value. Id is the stable key written into every picture and into the
        /// classes file, and Text is the shown name, which may be edited. Renaming a value changes
        /// only Text, so pictures already filed under it keep their Id and follow the new name.
        /// </summary>
        public sealed class ClassValue
        {
            public int    Id;
            public string Text;
            public ClassValue(int id, string text) { Id = id; Text = text; }
        }

        /// <summary>
        /// Keys returns this to its caller. Take asks the caller to capture a screenshot using
        /// TakeName, TakeFile, TakeWithGui, TakeClass, TakeIndex and TakeDescription. GoTo asks it
        /// to load the place stored in Chosen.
        /// </summary>
        public enum Act { None, Take, GoTo }            // hva et trykk i vinduet skulle til

        /// <summary>
        /// Set by Show and cleared by Close. OnText and Draw return at once while it is false, so
        /// typed characters are not collected while the window is shut.
        /// </summary>
        public static bool   Open { get; private set; }
        /// <summary>
        /// TakeFile is the slug of TakeName without an extension. For a new picture, NameKeys has
        /// already checked that no loaded picture uses that slug before it returns Act.Take.
        /// </summary>
        public static string TakeName, TakeFile;        // oppgitt da skjermbildet skal tas
        public static bool   TakeWithGui;               // med kart og knapper, eller uten
        /// <summary>
        /// On GoTo this holds the picture whose place should be loaded. On a Take from the edit
        /// dialog it holds the picture being retaken, and on a Take for a brand-new picture it is
        /// null.
        /// </summary>
        public static Snapshot Chosen;                  // det som skal lastes, ved Gå dit
        /// <summary>
        /// Starts at 1, the id of the undefined value, and is overwritten with the dialog's class
        /// id every time a dialog is saved.
        /// </summary>
        public static int    TakeClass = 1;             // idømt da skjermbildet skal tas
        public static int    TakeIndex;                 // indeksen i klassifiseringen
        public static string TakeDescription = "";      // beskrivelse, kan stå tom
        /// <summary>
        /// Base text for SuggestName. A blank or whitespace value falls back to the translated word
        /// for picture.
        /// </summary>
        public static string DefaultName = "";
        /// <summary>
        /// Starts as the four defaults and is replaced by LoadClasses on every Reload, which keeps
        /// it sorted by id. The position of each entry fixes where it appears in the filter column
        /// and the drop lists, and ClassOrder uses that position to order the picture list.
        /// </summary>
        public static List<ClassValue> Classes = new List<ClassValue>(Defaults());
        /// <summary>
        /// Next id to hand to a new value. It starts at 5, one above the highest default id.
        /// LoadClasses raises it to the larger of the stored counter and the highest id plus one,
        /// so the id of a deleted value is not given out again while the stored counter is above
        /// it.
        /// </summary>
        private static int nextId = 5;

        /// <summary>
        /// Kept in the picture folder next to the pictures' own JSON files, so Reload skips it by
        /// name when it lists *.json.
        /// </summary>
        private const string ClassFile = "klassifiseringer.json";
        // Idene er stabile; teksten er det som vises og kan endres.
        public const int UndefinedId = 1;
        /// <summary>
        /// The value that cannot be deleted. Pictures whose class is unknown are moved to it, and
        /// ClassName shows this text for any id that is not in Classes.
        /// </summary>
        private const string UndefinedName = "Udefinert";

        /// <summary>
        /// Builds new instances on every call, so editing or removing entries in Classes does not
        /// change a later fallback to the defaults.
        /// </summary>
        private static List<ClassValue> Defaults() => new List<ClassValue>
        {
            new ClassValue(UndefinedId, UndefinedName),
            new ClassValue(2, "Feil som skal fikses"),
            new ClassValue(3, "Karttema presentasjon"),
            new ClassValue(4, "Annet"),
        };
        /// <summary>
        /// Maps the single-letter codes found in older picture files to the texts of classification
        /// values. LoadClasses rebuilds it from the four built-in letters and adds every Kode entry
        /// found in the classes file. IdOf then uses it to turn an old letter into an id.
        /// </summary>
        private static Dictionary<string, string> oldLetters = OldLetters();
        private static Dictionary<string, string> OldLetters() => new Dictionary<string, string>
        {
            { "X", UndefinedName }, { "F", "Feil som skal fikses" },
            { "K", "Karttema presentasjon" }, { "A", "Annet" },
        };

        /// <summary>
        /// Reads the classes file into a new list and only swaps it into Classes at the end, so a
        /// failure partway leaves a consistent list. A row may be a plain string, or an object with
        /// Id, Navn (or No) and Kode. Rows with empty text are skipped. Rows without a positive id
        /// get a new one, and a row whose id is already taken is dropped, so the first row with a
        /// given id wins.
        /// </summary>
        private static void LoadClasses()
        {
            var next = new List<ClassValue>();
            oldLetters = OldLetters();
            // The counter stored in the file as NesteId. It stays 0 when there is no usable file,
            // so nextId then comes from the highest id alone.
            int startId = 0;
            // Marks that the file should be rewritten: it was missing or not in the expected
            // shape, a row had no id of its own, or the undefined value was missing.
            bool fresh = false;
            string file = Path.Combine(Folder, ClassFile);
            try
            {
                // The pattern match only goes ahead when the text parses to an object holding a
                // list under Klassifiseringer. Any other content counts as no file. A throw while
                // reading or parsing is caught below, and the rows added before it are kept.
                if (File.Exists(file) && Json.Parse(File.ReadAllText(file)) is Dictionary<string, object> o
                                      && o.TryGetValue("Klassifiseringer", out object arr)
                                      && arr is List<object> rows)
                {
                    startId = (int)Json.Num(o, "NesteId");
                    foreach (object r in rows)
                    {
                        int rid = 0;
                        // A plain string row becomes its own text with no id. An object row
                        // replaces this text just below.
                        string text = r as string ?? "";
                        if (r is Dictionary<string, object> row)
                        {
                            rid = (int)Json.Num(row, "Id");
                            // Navn is read, with the No value passed as its fallback, then
                            // trimmed.
                            text = Json.Text(row, "Navn", Json.Text(row, "No")).Trim();
                            string old = Json.Text(row, "Kode").Trim();
                            // A Kode entry lets an old letter point to a text that has since been
                            // renamed, and it overrides the built-in letter mapping.
                            if (old != "" && text != "") oldLetters[old] = text;
                        }
                        text = text.Trim();
                        if (text == "") continue;
                        if (rid <= 0)
                        {
                            fresh = true;
                            // The first row without an id takes UndefinedId; each later one takes
                            // the larger of the highest id so far plus one and the row count plus
                            // one. With ids 1 and 2 already read, the next row gets max(3, 3) = 3.
                            // With ids 1 and 7 read, it gets max(8, 3) = 8. Three plain string
                            // rows therefore get 1, 2 and 3.
                            rid = next.Count == 0 ? UndefinedId : Mathf.Max(next.Max(c => c.Id) + 1, next.Count + 1);
                        }
                        if (!next.Exists(c => c.Id == rid))
                            next.Add(new ClassValue(rid, text));
                    }
                }
                else fresh = true;
            }
            catch (Exception e) { note = e.Message; noteBad = true; }

            // An empty result, whether from no file, an unreadable file or only blank rows, falls
            // back to the four defaults.
            if (next.Count == 0) next.AddRange(Defaults());
            // The undefined value has to exist, because Reload moves pictures with unknown classes
            // onto it and DeleteClassKeys moves the pictures of a deleted value there. Putting it
            // back marks the file for rewriting.
            if (!next.Exists(c => c.Id == UndefinedId))
            {
                next.Insert(0, new ClassValue(UndefinedId, UndefinedName));
                fresh = true;
            }
            // Sorting by id keeps ClassOrder, the filter rows and the drop lists in id order.
            next.Sort((a, b) => a.Id.CompareTo(b.Id));
            Classes = next;
            // With a stored NesteId of 9 and a highest id of 4, nextId becomes 9. With no counter
            // stored (0) and a highest id of 4, it becomes 5.
            nextId = Mathf.Max(startId, next.Max(c => c.Id) + 1);
            // Writes only when the folder exists. Before a folder has been chosen, Folder is empty
            // and Directory.Exists returns false, so no file is created anywhere.
            if (fresh && Directory.Exists(Folder)) SaveClasses();
        }

        /// <summary>
        /// Overwrites the classes file with every entry's Id and Navn plus the current counter. A
        /// write failure only sets the note, so Classes in memory can then differ from the file
        /// until the next save.
        /// </summary>
        private static void SaveClasses()
        {
            var rows = new List<object>();
            foreach (var c in Classes)
                rows.Add(new Dictionary<string, object> { { "Id", c.Id }, { "Navn", c.Text } });
            try
            {
                File.WriteAllText(Path.Combine(Folder, ClassFile),
                    Json.Write(new Dictionary<string, object> { { "NesteId", nextId }, { "Klassifiseringer", rows } }));
            }
            catch (Exception e) { note = e.Message; noteBad = true; }
        }

        /// <summary>
        /// Compares after trimming both sides, ignoring case with ordinal rules, so " Annet" and
        /// "annet" count as the same text.
        /// </summary>
        private static bool Same(string a, string b) =>
            string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

        public static bool Known(int id) => Classes.Exists(c => c.Id == id);
        /// <summary>
        /// Gives the position of an id in Classes. Since Classes is kept sorted by id, this ranks
        /// pictures by id. An unknown id ranks as 0, beside the first value.
        /// </summary>
        private static int ClassOrder(int id) { int i = Classes.FindIndex(c => c.Id == id); return i >= 0 ? i : 0; }
        public static string ClassName(int id) => Classes.Find(c => c.Id == id)?.Text ?? UndefinedName;
        /// <summary>
        /// Accepts either an old letter or a value's text. A letter is first translated through
        /// oldLetters, and the result is then matched against the texts, ignoring case. With the
        /// defaults, "F" becomes "Feil som skal fikses" and then id 2. Returns 0 for blank input or
        /// when nothing matches.
        /// </summary>
        private static int IdOf(string old)
        {
            if (string.IsNullOrWhiteSpace(old)) return 0;
            if (oldLetters.TryGetValue(old.Trim(), out string text)) old = text;
            return Classes.Find(c => Same(c.Text, old))?.Id ?? 0;
        }
        /// <summary>
        /// Finds the highest index in the given class among all pictures, leaving out `except`, and
        /// returns the next multiple of ten above it. A highest index of 23 gives (2 + 1) × 10 =
        /// 30, a highest of 30 gives 40, and an empty class gives 10. Passing the edited picture as
        /// `except` keeps its own index from pushing the suggestion up.
        /// </summary>
        private static int NextIndex(int code, Snapshot except = null)
        {
            int highest = 0;
            foreach (Snapshot x in all)
                if (x != except && x.ClassId == code) highest = Mathf.Max(highest, x.Index);
            return (highest / 10 + 1) * 10;
        }

        /// <summary>
        /// PlayerPrefs key under which the chosen folder is remembered.
        /// </summary>
        private const string FolderKey = "EvsaRen.Bildemappe";
        /// <summary>
        /// Suggested in the folder prompt the first time, when no folder is stored yet.
        /// </summary>
        private const string DefaultFolder = @"C:\bildedata\evsaren_snapshots";

        /// <summary>
        /// Empty until the folder prompt stores a path. Show treats an empty value as the sign to
        /// ask for a folder before showing the list.
        /// </summary>
        public static string Folder => PlayerPrefs.GetString(FolderKey, "");

        /// <summary>
        /// Password and Folder draw only a small entry box. List is the browser itself. New, Edit
        /// and Delete are dialogs drawn over the list. Classes is the window of classification
        /// values, and ClassNew and ClassDelete are its two dialogs drawn on top of it.
        /// </summary>
        private enum Mode { Password, Folder, List, New, Edit, Delete, Classes, ClassNew, ClassDelete }
        /// <summary>
        /// Tab cycles through these as Name, then Description, then Index, then back to Name.
        /// </summary>
        private enum Focus { Name, Index, Description }
        private static Mode mode;
        private static string note;                    // forteller hva som nettopp skjedde
        private static bool   noteBad;
        private static bool   withGui;                 // kart og knapper kommer med, som brukeren har valgt
        private static bool   retake;                  // bildet tas på nytt når det endres
        /// <summary>
        /// top is clamped wherever it changes, so a full page of MaxRows rows shows whenever the
        /// list is long enough.
        /// </summary>
        private static int    top, filter;             // første synlige rad; vis bare én klassifisering (0 = alle)
        private static Texture2D picture;              // det valgte bildet, lest fra disken
        /// <summary>
        /// Path of the texture now held in `picture`. LoadPicture compares against it, so the file
        /// is read only when the selection changes and not on every frame.
        /// </summary>
        private static string    pictureOf;
        /// <summary>
        /// Uses unscaled time, so double clicks still work while game time is paused.
        /// </summary>
        private static float  lastClick;               // for dobbeltklikk i lista
        /// <summary>
        /// Shared by three modes. Every change of mode either clears it or fills it with that
        /// mode's starting text, so text typed in one mode does not leak into another.
        /// </summary>
        private static string field = "";              // navnet, passordet eller mappen som skrives
        /// <summary>
        /// Holds an id, not a position in Classes.
        /// </summary>
        private static int    classSel = 1;            // klassifiseringen i navn-/indeks-dialogen
        private static int    lastClass = 1;           // den sist brukte klassifiseringen
        /// <summary>
        /// Holds digits only, at most four, and is parsed when the dialog is saved.
        /// </summary>
        private static string indexField = "";
        private static string descField = "";
        private static string newName = "";            // navnet i dialogen for en klassifikasjonsverdi

        // Tegnene som er skrevet siden forrige ramme, fra tastaturets tekstinndata.
        private static readonly StringBuilder typed = new StringBuilder();
        /// <summary>
        /// The keyboard whose onTextInput currently has OnText attached. Show moves the handler
        /// when a different keyboard is passed, so it is never attached twice.
        /// </summary>
        private static Keyboard hooked;

        /// <summary>
        /// Drops control characters such as backspace and enter, because Typed and Keys read those
        /// as key presses instead. Text is only kept in modes that have a text field, so list
        /// shortcuts such as M are not collected.
        /// </summary>
        private static void OnText(char c)
        {
            if (!Open) return;
            if (mode == Mode.Password || mode == Mode.Folder
                || mode == Mode.New || mode == Mode.Edit || mode == Mode.ClassNew)
                if (!char.IsControl(c)) typed.Append(c);
        }

        /// <summary>
        /// Resets the transient state and picks the starting mode. The password prompt comes first
        /// until TestJump.Unlocked is set. After that, the folder prompt appears until a folder is
        /// stored, and otherwise the list is loaded from disk. The cursor is freed so the window
        /// can be used with the mouse.
        /// </summary>
        public static void Show(Keyboard k)
        {
            if (hooked != k)
            {
                if (hooked != null) hooked.onTextInput -= OnText;
                k.onTextInput += OnText;
                hooked = k;
            }
            Open = true;
            note = null;
            typed.Clear();
            field = "";
            mode = !TestJump.Unlocked ? Mode.Password : Folder == "" ? Mode.Folder : Mode.List;
            // The folder prompt opens with the default path already typed, ready to confirm with
            // Enter.
            if (mode == Mode.Folder) field = DefaultFolder;
            if (mode == Mode.List) Reload(null);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Leaves mode, filter and selection untouched. The next Show works out the mode again, and
        /// Reload keeps the selection by clamping it.
        /// </summary>
        public static void Close()
        {
            Open = false;
            field = "";
            typed.Clear();
        }

        // Bildet fra da F11 ble trykket, med og uten kart og knapper, slik at det valgte tas vare på.
        // Lagres først om brukeren trykker Nytt bilde.
        public static Texture2D FreshPlain, FreshGui;

        /// <summary>
        /// Replaces the previous unsaved capture, destroying its textures, then clears the filter
        /// and opens the window. It also tries to put the variant that matches the current withGui
        /// choice on the clipboard.
        /// </summary>
        public static void ShowFresh(Keyboard k, Texture2D plain, Texture2D gui, Snapshot place)
        {
            if (FreshPlain != null) UnityEngine.Object.Destroy(FreshPlain);
            if (FreshGui != null && FreshGui != FreshPlain) UnityEngine.Object.Destroy(FreshGui);
            FreshPlain = plain; FreshGui = gui;
            FreshPlace = place;
            filter = 0;                                // først vises alle
            Show(k);
            // Show's Reload selects the first row whenever sel was out of range, so the selection
            // is cleared afterwards. With nothing selected, DrawList previews the fresh capture
            // instead of a saved picture.
            sel = -1;                                  // og bildet er det som er tatt, ikke det første i lista
            // A clipboard failure shows no message; only success sets a note.
            if (ClipboardImage.Put(withGui ? gui : plain))
            {
                note = Lang.T("Bildet ligger også på utklippstavlen.", "The picture is on the clipboard too.", "Bilden ligger även i urklipp.");
                noteBad = false;
            }
        }
        public static Snapshot FreshPlace;

        // Kalles etter at et nytt bilde er lagret. Vinduet åpnes på listen, med det markert som ble tatt.
        public static void Taken(Keyboard k, string file, string message, bool bad)
        {
            // Show clears the note before Reload runs, and the given message is set afterwards, so
            // it replaces any error note that Reload may have left.
            Show(k);
            Reload(file);
            note = message;
            noteBad = bad;
        }

        private static List<Snapshot> list = new List<Snapshot>();   // det som vises, etter visningsvalget
        private static List<Snapshot> all = new List<Snapshot>();    // alle, i den rekkefølgen de vises
        /// <summary>
        /// Index into `list`, or -1 when nothing is selected. Marked checks the range before using
        /// it.
        /// </summary>
        private static int sel = -1;

        /// <summary>
        /// Rebuilds everything from disk, in an order the steps depend on. Classes are loaded
        /// first, so IdOf and Known see the current values. Then every picture file is read, old
        /// letter codes are moved to ids, unclassified or unknown pictures are moved to the
        /// undefined value, a filter or last class that has disappeared is reset, and finally the
        /// list is sorted and filtered. `mark` is the file name to select afterwards.
        /// </summary>
        private static void Reload(string mark)
        {
            all = new List<Snapshot>();
            LoadClasses();
            try
            {
                if (Directory.Exists(Folder))
                    foreach (string f in Directory.GetFiles(Folder, "*.json"))
                    {
                        // The classes file also matches *.json and has to be kept out of the
                        // picture list.
                        if (string.Equals(Path.GetFileName(f), ClassFile, StringComparison.OrdinalIgnoreCase)) continue;
                        // A file that Snapshot.Load cannot turn into a picture is left out of the
                        // list.
                        Snapshot s = Snapshot.Load(f);
                        if (s != null) all.Add(s);
                    }
            }
            catch (Exception e) { note = e.Message; noteBad = true; }

            // Eldre bilder kan stå med gammel bokstavkode, og ukjente verdier kan finnes etter sletting.
            foreach (Snapshot s in all)
                if (s.ClassId <= 0 && s.OldClass != "")
                {
                    // Only pictures with no id but an old letter code get here. If IdOf finds no
                    // match, the id stays unset and the next step moves the picture to the
                    // undefined value.
                    int id = IdOf(s.OldClass);
                    // The picture is saved at once, so its file carries the id from then on and
                    // the migration runs only once per file.
                    if (id > 0) { s.ClassId = id; s.OldClass = ""; try { s.Save(Folder); } catch (Exception e) { note = e.Message; noteBad = true; } }
                }
            // Picks up pictures flagged as unclassified, and pictures whose id is not in Classes,
            // for example after their value was deleted or when an old code matched nothing.
            var fix = all.FindAll(s => s.Unclassified || !Known(s.ClassId));
            // Oldest first, so the moved pictures get indices in the order they were taken.
            fix.Sort((a, b) => a.When.CompareTo(b.When));
            foreach (Snapshot s in fix)
            {
                s.ClassId = UndefinedId;                 // udefinert
                s.Unclassified = false;
                s.OldClass = "";
                s.Index = 0;
                // Each moved picture's new index is already in `all` when the next one is
                // computed. With undefined pictures at 10 and 20, two moved pictures get 30 and
                // then 40.
                s.Index = NextIndex(UndefinedId, s);
                try { s.Save(Folder); } catch (Exception e) { note = e.Message; noteBad = true; }
            }
            // The filter is cleared when its value no longer exists, and the last used class falls
            // back to the undefined value, so neither points at a deleted id.
            if (filter != 0 && !Known(filter)) filter = 0;
            if (!Known(lastClass)) lastClass = UndefinedId;

            // Sorts by the class's position in Classes, then by index from low to high. For equal
            // index, the newest picture comes first.
            all.Sort((a, b) => ClassOrder(a.ClassId) != ClassOrder(b.ClassId)
                ? ClassOrder(a.ClassId).CompareTo(ClassOrder(b.ClassId))
                : a.Index != b.Index ? a.Index.CompareTo(b.Index)
                : b.When.CompareTo(a.When));
            ShowFiltered(mark);
        }

        /// <summary>
        /// Builds `list` from `all` for the current filter. A mark that is present in the new list
        /// selects that row. Otherwise the old selection is kept but clamped into the new list: a
        /// selection of 12 in a list that shrinks to 5 rows becomes 4. An empty list gives -1.
        /// </summary>
        private static void ShowFiltered(string mark)
        {
            list = filter == 0 ? new List<Snapshot>(all) : all.FindAll(s => s.ClassId == filter);
            int i = mark != null ? list.FindIndex(s => s.File == mark) : -1;
            sel = i >= 0 ? i : list.Count == 0 ? -1 : Math.Max(0, Math.Min(sel, list.Count - 1));
            Scroll();
        }

        // Holder bildet valgt synlig: pil ned ut forbi den nederste raden hopper lista videre
        private static void Scroll()
        {
            // Moves `top` only as far as needed. A selection above the visible page becomes the
            // first row shown. One below the page becomes the last row: with MaxRows 14, top 0 and
            // sel 20, top becomes 7.
            if (sel >= 0 && sel < top) top = sel;
            if (sel >= top + MaxRows) top = sel - MaxRows + 1;
            // When the list has fewer than MaxRows entries, Count − MaxRows is negative and the
            // outer Max holds top at 0.
            top = Math.Max(0, Math.Min(top, list.Count - MaxRows));
        }

        // Den valgte raden i lista, eller null.
        private static Snapshot Marked => sel >= 0 && sel < list.Count ? list[sel] : null;

        private static readonly Color Green   = new Color32( 40, 130,  60, 255);
        private static readonly Color Danger  = new Color32(190,  30,  30, 255);
        private static readonly Color Edge    = new Color32(120, 110,  90, 255);

        /// <summary>
        /// Sizes in reference units, with a reference screen height of 1080. MousePoint and Centred
        /// use the same units, and drawing in pixels multiplies by MapView.Ui.
        /// </summary>
        private const float  W = 1460f, H = 840f, Pad = 24f, RowH = 44f, ListW = 520f, ButtonH = 46f, FilterW = 256f;
        /// <summary>
        /// Rows visible on one page. PageUp and PageDown move the selection by the same amount, and
        /// Scroll and the wheel clamp to it.
        /// </summary>
        private const int MaxRows = 14;
        /// <summary>
        /// Centred across MapView.Width and placed a fixed 120 units below the top.
        /// </summary>
        private static Rect Box => new Rect((MapView.Width - W) / 2f, 120f, W, H);
        // Klassifiseringsfilteret har eget område til venstre for lista.
        private static Rect FilterRow(int i) => new Rect(Box.x + Pad, Box.y + 104f + i * 54, FilterW, 48f);
        /// <summary>
        /// Where the list column starts, to the right of the filter column and its padding.
        /// </summary>
        private static float ListX => Box.x + Pad + FilterW + Pad;
        /// <summary>
        /// Sits at the right end of the filter column's heading and opens the window of
        /// classification values.
        /// </summary>
        private static Rect PlusButton => new Rect(Box.x + Pad + FilterW - 38f, Box.y + 64f, 38f, 34f);
        /// <summary>
        /// Row positions are relative to the page, so the row for list entry top + r is drawn at
        /// slot r.
        /// </summary>
        private static Rect Row(int r) => new Rect(ListX, Box.y + 76f + r * RowH, ListW, RowH - 4f);

        private static float  ButtonsY => Box.yMax - 112f;   // nederste rad i listen
        /// <summary>
        /// Takes all the width to the right of the list column, with a 16:9 height.
        /// </summary>
        private static Rect   PictureRect
        {
            get
            {
                float x = ListX + ListW + Pad;
                float w = Box.xMax - Pad - x;
                return new Rect(x, Box.y + 76f, w, w * 9f / 16f);
            }
        }
        // Knappene under lista, tre like brede.
        private static Rect ListButton(int i)
        {
            // Three buttons with two 12-unit gaps: (520 − 24) / 3 ≈ 165.3 units wide each.
            float w = (ListW - 2 * 12f) / 3f;
            return new Rect(ListX + i * (w + 12f), ButtonsY, w, ButtonH);
        }
        // Knappene under bildet fordeler bildebredden likt mellom seg
        private static Rect RightButton(int i, int n)
        {
            Rect p = PictureRect;
            // With n = 2 this is half of the picture width minus one gap, giving the Go there and
            // Close buttons equal halves.
            float w = (p.width - (n - 1) * 12) / n;
            return new Rect(p.x + i * (w + 12f), ButtonsY, w, ButtonH);
        }
        private static Rect GoButton => RightButton(0, 2);
        private static Rect CloseButton => RightButton(1, 2);

        /// <summary>
        /// The dialog size depends on the mode, and ClassField, IndexField, Field, DescField,
        /// CheckRect, OkButton and CancelButton are all measured from it. Their positions therefore
        /// follow the mode being drawn and the mode being checked for clicks.
        /// </summary>
        private static Rect Dialog => mode == Mode.Delete ? Centred(680f, 260f)
            : mode == Mode.Edit            ? Centred(860f, 564f)         // klassif:indeks + navn + beskrivelse, med og uten å ta bildet på nytt
                                           : Centred(860f, ListW);       // klassifisering, indeks, navn, beskrivelse, bilde

        /// <summary>
        /// Centred horizontally across MapView.Width and vertically within the 1080-unit reference
        /// height.
        /// </summary>
        private static Rect Centred(float w, float h) => new Rect((MapView.Width - w) / 2f, (1080f - h) / 2f, w, h);

        // Klassifiseringen og indeksen står øverst, navnet under og beskrivelsen nederst.
        private static Rect ClassField  => new Rect(Dialog.x + Pad, Dialog.y + 86f, 420f, 40f);
        /// <summary>
        /// Sits to the right of the class drop box on the same row, so the class and the index read
        /// together.
        /// </summary>
        private static Rect IndexField  => new Rect(Dialog.x + Pad + 440f, Dialog.y + 86f, 140f, 40f);
        private static Rect Field => new Rect(Dialog.x + Pad, Dialog.y + 162f, Dialog.width - 48f, ButtonH);
        private static Rect DescField => new Rect(Dialog.x + Pad, Dialog.y + 262f, Dialog.width - 48f, 110f);

        // Hvilket felt markøren står i, og om indeksen er endret for hånd: ellers følger den
        // klassifiseringen.
        private static Focus focus;
        /// <summary>
        /// False in the new dialog until the user types into the index, so changing the class
        /// replaces the suggested index. The edit dialog starts with it true, so the stored index
        /// is kept when the class changes.
        /// </summary>
        private static bool indexEdited;
        /// <summary>
        /// While true, NameKeys handles only the class drop list, and DrawDialog paints that list
        /// last so it lies over the fields.
        /// </summary>
        private static bool classDrop;

        // Rullemenyen i lista, og klassifikasjonsverdienes eget vindu
        private static bool listDrop;
        /// <summary>
        /// First visible row in the window of classification values.
        /// </summary>
        private static int mdkTop;
        private static ClassValue editing;            // verdien som endres i den lille dialogen; null er den nye
        /// <summary>
        /// Rows shown at once in the window of values. With more values than this, a scrollbar is
        /// drawn and the wheel scrolls.
        /// </summary>
        private const int MdkRows = 20;
        private const float MdkRowH = 38f;

        // Klassifikasjonsverdiene i eget vindu, sortert alfabetisk etter teksten.
        private static void OpenMdk()
        {
            // Each time the window opens, the selection and the scroll position are cleared.
            mode = Mode.Classes;
            note = null;
            mdkSel = -1;
            mdkTop = 0;
            SortMdk();
        }

        // Norsk alfabetisk orden. Den valgte verdien følger med oppsorteringa.
        private static void SortMdk()
        {
            // Falls back to the invariant culture's comparison when the Norwegian culture cannot
            // be loaded.
            CompareInfo nb;
            try { nb = CultureInfo.GetCultureInfo("nb-NO").CompareInfo; }
            catch { nb = CultureInfo.InvariantCulture.CompareInfo; }
            // The selected value is remembered by reference and found again after sorting. A value
            // that moves from position 0 to position 1 stays selected at 1.
            ClassValue was = mdkSel >= 0 && mdkSel < mdkList.Count ? mdkList[mdkSel] : null;
            mdkList = new List<ClassValue>(Classes);
            mdkList.Sort((a, b) => nb.Compare(a.Text, b.Text, CompareOptions.IgnoreCase));
            mdkSel = was != null ? mdkList.IndexOf(was) : -1;
            // Clamps the first visible row, since the number of values may have changed.
            mdkTop = Math.Max(0, Math.Min(mdkTop, mdkList.Count - MdkRows));
        }

        private static List<ClassValue> mdkList = new List<ClassValue>();
        private static int mdkSel = -1;

        /// <summary>
        /// Handles input in the window of values, checking Back first, then New, Delete and Change,
        /// then the wheel and row clicks. Going back reloads the list and keeps the marked picture,
        /// because a deleted or renamed value changes how pictures are filed and sorted. Delete is
        /// offered only for a selected value other than the undefined one.
        /// </summary>
        private static void MdkKeys(Keyboard k, bool esc)
        {
            if (esc || Clicked(MdkBack)) { mode = Mode.List; Reload(Marked?.File); return; }
            if (Clicked(MdkNew)) { mode = Mode.ClassNew; editing = null; newName = ""; note = null; return; }
            // Slett og Endre fanges før radvalget
            if (mdkSel >= 0 && mdkSel < mdkList.Count && mdkList[mdkSel].Id != UndefinedId && Clicked(MdkDelete))
            { mode = Mode.ClassDelete; note = null; return; }
            if (mdkSel >= 0 && mdkSel < mdkList.Count && Clicked(MdkEdit))
            { mode = Mode.ClassNew; editing = mdkList[mdkSel]; newName = editing.Text; note = null; return; }
            // Moves one row per frame that has scroll input, however large the scroll amount is.
            float wheel = Mouse.current?.scroll.ReadValue().y ?? 0f;
            if (wheel < 0f) mdkTop++; else if (wheel > 0f) mdkTop--;
            mdkTop = Math.Max(0, Math.Min(mdkTop, mdkList.Count - MdkRows));
            // Rows are tested only for the slots that hold a value, so a click below the last
            // value selects nothing.
            for (int i = 0; i < Math.Min(MdkRows, mdkList.Count - mdkTop); i++)
                if (Clicked(MdkRow(i))) { mdkSel = mdkTop + i; return; }
        }

        /// <summary>
        /// A confirmed delete first counts the value's pictures for the message, then removes the
        /// value and saves the file. The following Reload finds those pictures with an unknown id,
        /// moves them to the undefined value and rewrites their files. The selection is cleared,
        /// since the value is gone.
        /// </summary>
        private static void DeleteClassKeys(bool esc)
        {
            if (esc || Clicked(DelCancel)) { mode = Mode.Classes; return; }
            if (!Clicked(DelOk)) return;
            ClassValue gone = mdkSel >= 0 && mdkSel < mdkList.Count ? mdkList[mdkSel] : null;
            mode = Mode.Classes;
            // The undefined value is refused here as well as by the hidden Delete button, because
            // unknown classes rely on it.
            if (gone == null || gone.Id == UndefinedId) return;
            int count = all.FindAll(x => x.ClassId == gone.Id).Count;
            Classes.Remove(gone);
            SaveClasses();
            Reload(Marked?.File);
            mdkSel = -1;
            SortMdk();
            note = Lang.T($"Slettet «{gone.Text}». {count} bilde(r) flyttet til «{UndefinedName}».",
                          $"Deleted «{gone.Text}». {count} picture(s) moved to «{UndefinedName}».",
                          $"Raderade «{gone.Text}». {count} bild(er) flyttade till «{UndefinedName}».");
            noteBad = false;
        }

        /// <summary>
        /// With `editing` null this creates a value, otherwise it renames that value and keeps its
        /// id. A name that matches another value's text, ignoring case and surrounding spaces, is
        /// refused with a note. A new value takes nextId, the counter goes up, and both are saved,
        /// so the id shown in the dialog is the one it gets.
        /// </summary>
        private static void NewClassKeys(Keyboard k, string chars, bool enter, bool esc)
        {
            if (esc || Clicked(NewCancel)) { mode = Mode.Classes; note = null; return; }
            // The name is limited to 60 characters.
            newName = Typed(k, newName, chars, 60);
            if (!enter && !Clicked(NewSave)) return;
            string name = newName.Trim();
            // An empty name does nothing, which matches the Save button being drawn as disabled.
            if (name == "") return;
            if (Classes.Exists(c => c != editing && Same(c.Text, name)))
            {
                note = Lang.T("«" + name + "» finnes allerede.", "«" + name + "» already exists.", "«" + name + "» finns redan.");
                noteBad = true;
                return;
            }
            if (editing != null) editing.Text = name;
            else { Classes.Add(new ClassValue(nextId, name)); nextId++; }
            SaveClasses();
            note = null;
            mode = Mode.Classes;
            // De eksisterende bildene beholder id-en: de får bare ny tekst, ikke ny indeks.
            SortMdk();
        }

        /// <summary>
        /// Tall enough for MdkRows rows of MdkRowH plus the heading and the row of buttons.
        /// </summary>
        private static Rect MdkBox => Centred(820f, 934f);
        private static Rect MdkRow(int r) => new Rect(MdkBox.x + Pad, MdkBox.y + 76f + r * MdkRowH, MdkBox.width - 48f - 16f, MdkRowH - 4f);
        private static Rect MdkNew    => new Rect(MdkBox.x + Pad,           MdkBox.yMax - Pad - ButtonH, 170f, ButtonH);
        private static Rect MdkEdit   => new Rect(MdkBox.x + Pad + 182f,    MdkBox.yMax - Pad - ButtonH, 170f, ButtonH);
        private static Rect MdkDelete => new Rect(MdkBox.x + Pad + 364f,    MdkBox.yMax - Pad - ButtonH, 170f, ButtonH);

        private static Rect DelBox => Centred(680f, 260f);
        private static Rect DelOk => new Rect(DelBox.xMax - Pad - 2 * 210f - 12f, DelBox.yMax - Pad - ButtonH, 210f, ButtonH);
        private static Rect DelCancel => new Rect(DelBox.xMax - Pad - 210f, DelBox.yMax - Pad - ButtonH, 210f, ButtonH);
        private static Rect MdkBack => new Rect(MdkBox.xMax - Pad - 230f, MdkBox.yMax - Pad - ButtonH, 230f, ButtonH);

        private static Rect NewBox => Centred(620f, 300f);
        private static Rect NewNameField => new Rect(NewBox.x + Pad, NewBox.y + 104f, NewBox.width - 48f - 140f, ButtonH);
        /// <summary>
        /// Only displays the id the value has or will get; it takes no input.
        /// </summary>
        private static Rect NewIdField => new Rect(NewBox.xMax - Pad - 124f, NewBox.y + 104f, 124f, ButtonH);
        private static Rect NewSave => new Rect(NewBox.xMax - Pad - 2 * 210f - 12f, NewBox.yMax - Pad - ButtonH, 210f, ButtonH);
        private static Rect NewCancel => new Rect(NewBox.xMax - Pad - 210f, NewBox.yMax - Pad - ButtonH, 210f, ButtonH);

        private static float ButtonGap => 12f;
        private static Rect CheckRect(int i) => new Rect(Dialog.x + Pad, Dialog.y + 386f + i * 44, Dialog.width - 48f, 34f);
        private static Rect ListDrop => new Rect(PictureRect.x, PictureRect.yMax + 12f, 380f, RowH - 6f);
        private static Rect DropOption(Rect drop, int i) => new Rect(drop.x, drop.yMax + i * (RowH - 6f), drop.width, RowH - 6f);
        private static Rect OkButton => new Rect(Dialog.xMax - Pad - 2 * 210f - ButtonGap, Dialog.yMax - Pad - ButtonH, 210f, ButtonH);
        private static Rect CancelButton => new Rect(Dialog.xMax - Pad - 210f, Dialog.yMax - Pad - ButtonH, 210f, ButtonH);

        private static Vector2 MousePoint()
        {
            // Converts screen pixels, which start at the bottom left, into reference units that
            // start at the top left. It divides by MapView.Ui and flips against 1080. With a Ui of
            // 2, a mouse at (400, 2000) becomes (200, 80).
            Vector2 m = Mouse.current.position.ReadValue();
            return new Vector2(m.x / MapView.Ui, 1080f - m.y / MapView.Ui);
        }

        /// <summary>
        /// True only in the frame the left button goes down. Several Clicked calls in one frame
        /// test the same press against different rectangles, so the order of checks decides which
        /// one acts.
        /// </summary>
        private static bool Clicked(Rect r) => Mouse.current != null
            && Mouse.current.leftButton.wasPressedThisFrame && r.Contains(MousePoint());

        /// <summary>
        /// Call once per frame while Open. It empties the buffer of typed characters, passes input
        /// to the handler for the current mode, and returns what the caller should do. Most
        /// branches return Act.None; only saving a new picture, retaking, or going to a place
        /// return anything else.
        /// </summary>
        public static Act Keys(Keyboard k)
        {
            bool enter = k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame;
            bool esc = k.escapeKey.wasPressedThisFrame;
            string chars = typed.ToString();
            // The buffer is emptied before the mode is handled, so characters typed in one mode
            // are never handled twice or carried into the mode that comes next.
            typed.Clear();

            switch (mode)
            {
                case Mode.Password:
                    // F11 closes the password prompt, just as it closes the list.
                    if (esc || k.f11Key.wasPressedThisFrame) { Close(); return Act.None; }
                    field = Typed(k, field, chars, 40);
                    if (enter)
                    {
                        // A wrong entry clears the field and shows a red note. A right entry sets
                        // TestJump.Unlocked, so later Show calls skip the prompt, and then moves
                        // on to the folder prompt or the list.
                        if (field == "PASSWORD_PLACEHOLDER")
                        { TestJump.Unlocked = true; note = null; mode = Folder == "" ? Mode.Folder : Mode.List;
                          field = mode == Mode.Folder ? DefaultFolder : ""; if (mode == Mode.List) Reload(null); }
                        else { note = Lang.T("Feil passord", "Wrong password", "Fel lösenord"); noteBad = true; field = ""; }
                    }
                    return Act.None;

                case Mode.Folder:
                    // Esc closes the window when no folder is stored yet, since the list cannot be
                    // shown without one. Otherwise it returns to the list and keeps the old
                    // folder.
                    if (esc) { if (Folder == "") Close(); else { mode = Mode.List; note = null; } return Act.None; }
                    field = Typed(k, field, chars, 200);
                    if (enter && field.Trim() != "")
                    {
                        try
                        {
                            // The folder is created before it is stored, so a path that cannot be
                            // created throws and is never saved. An existing folder is accepted as
                            // it is.
                            Directory.CreateDirectory(field.Trim());
                            PlayerPrefs.SetString(FolderKey, field.Trim());
                            PlayerPrefs.Save();
                            mode = Mode.List; note = null;
                            // Reads pictures and classes from the newly chosen folder.
                            Reload(null);
                        }
                        catch (Exception e) { note = e.Message; noteBad = true; }
                    }
                    return Act.None;

                case Mode.New:
                case Mode.Edit:
                    return NameKeys(k, chars, enter, esc);

                case Mode.Classes:
                {
                    MdkKeys(k, esc);
                    return Act.None;
                }

                case Mode.ClassDelete:
                {
                    DeleteClassKeys(esc);
                    return Act.None;
                }

                case Mode.ClassNew:
                {
                    NewClassKeys(k, chars, enter, esc);
                    return Act.None;
                }

                case Mode.Delete:
                    // Esc and Cancel return to the list without deleting anything.
                    if (esc || Clicked(CancelButton)) { mode = Mode.List; note = null; return Act.None; }
                    if (Clicked(OkButton))
                    {
                        Snapshot gone = Marked;
                        try
                        {
                            if (gone != null)
                            {
                                // Both the picture and its JSON file are removed. Reload(null)
                                // afterwards keeps the selection at the same position, clamped to
                                // the shorter list.
                                File.Delete(gone.Png(Folder));
                                File.Delete(gone.JsonFile(Folder));
                            }
                            note = gone != null ? Lang.T("Slettet: " + gone.Name, "Deleted: " + gone.Name, "Raderad: " + gone.Name) : null;
                            noteBad = false;
                        }
                        catch (Exception e) { note = e.Message; noteBad = true; }
                        mode = Mode.List;
                        Reload(null);
                    }
                    return Act.None;

                // The list mode. The order of checks matters because one click can fall inside
                // several rectangles: an open drop list first, then opening it, the plus button,
                // the filter rows, closing, keys and wheel, row clicks, the three list buttons,
                // and finally going to the place.
                default:
                    // Rullemenyen for det valgte bildets klassifisering: et valg flytter bildet til den
                    // verdien, og ethvert klikk eller Esc lukker den.
                    if (listDrop)
                    {
                        // Read before the options are tested, so any click closes the menu after
                        // it has been handled, including a click outside the options.
                        bool anyClick = Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame;
                        Snapshot holding = Marked;
                        for (int i = 0; i < Classes.Count; i++)
                            if (Clicked(DropOption(ListDrop, i)) && holding != null && holding.ClassId != Classes[i].Id)
                            {
                                holding.ClassId = Classes[i].Id;
                                holding.Index = NextIndex(holding.ClassId, holding);
                                try { holding.Save(Folder); note = ClassName(holding.ClassId) + " " + holding.Code + "  " + holding.Name; noteBad = false; }
                                catch (Exception e) { note = e.Message; noteBad = true; }
                                Reload(holding.File);
                            }
                        if (esc || anyClick) listDrop = false;
                        return Act.None;
                    }
                    // The class drop box opens only when a picture is selected, which is also the
                    // only time DrawList draws it.
                    if (Marked != null && Clicked(ListDrop))
                    {
                        listDrop = true;
                        return Act.None;
                    }
                    if (Clicked(PlusButton)) { OpenMdk(); return Act.None; }
                    for (int i = 0; i < Classes.Count; i++)
                        if (Clicked(FilterRow(i)))
                        {
                            // Clicking the active filter again clears it: with filter 2, clicking
                            // the row for id 2 sets it back to 0. Paging is reset to the top.
                            filter = filter == Classes[i].Id ? 0 : Classes[i].Id;
                            top = 0;
                            string mark = Marked?.File;
                            ShowFiltered(mark);
                            // When the marked picture is not in the new filtered list, the
                            // selection is cleared rather than left on whatever row the clamping
                            // picked.
                            if (mark == null || Marked?.File != mark) sel = -1;  // skiftet klassifisering, valget er borte
                            return Act.None;
                        }
                    // Comes after the drop list and filter checks, so Esc closes an open drop list
                    // without closing the window.
                    if (esc || k.f11Key.wasPressedThisFrame || Clicked(CloseButton)) { Close(); return Act.None; }
                    if (list.Count > 0)
                    {
                        // From no selection (-1), both Down and Up land on row 0. PageDown from
                        // row 3 with 14 rows per page goes to 17, capped at the last row.
                        if (k.downArrowKey.wasPressedThisFrame) sel = Math.Min(list.Count - 1, sel + 1);
                        if (k.upArrowKey.wasPressedThisFrame) sel = Math.Max(0, sel - 1);
                        if (k.pageDownKey.wasPressedThisFrame) sel = Math.Min(list.Count - 1, sel + MaxRows);
                        if (k.pageUpKey.wasPressedThisFrame) sel = Math.Max(0, sel - MaxRows);
                        // The page follows the selection only after key moves. Wheel scrolling
                        // below can leave the selection off screen.
                        if (k.downArrowKey.wasPressedThisFrame || k.upArrowKey.wasPressedThisFrame
                            || k.pageDownKey.wasPressedThisFrame || k.pageUpKey.wasPressedThisFrame)
                            Scroll();
                    }
                    float wheel = Mouse.current?.scroll.ReadValue().y ?? 0f;
                    if (wheel < 0f) top++; else if (wheel > 0f) top--;
                    top = Math.Max(0, Math.Min(top, list.Count - MaxRows));
                    bool again = false;
                    for (int i = 0; i < Math.Min(MaxRows, list.Count - top); i++)
                        if (Clicked(Row(i)))
                        {
                            // A second click on the already selected row within half a second
                            // counts as a double click, which goes to the place further down.
                            again = sel == top + i && Time.unscaledTime - lastClick < 0.5f;
                            sel = top + i;
                            lastClick = Time.unscaledTime;
                            break;
                        }
                    if (Clicked(ListButton(0)))
                    {
                        mode = Mode.New;
                        note = null;
                        // The new dialog starts with the active filter's class, or the last class
                        // used when no filter is set, and suggests the next free index in that
                        // class.
                        classSel = filter != 0 ? filter : lastClass;
                        indexField = NextIndex(classSel).ToString();
                        // Leaving this false lets a class chosen later replace the suggested
                        // index.
                        indexEdited = false;
                        descField = "";
                        field = "";
                        focus = Focus.Name;
                        classDrop = false;
                        return Act.None;
                    }
                    // M opens the folder prompt with the current folder already typed. Esc there
                    // returns to the list without changing it.
                    if (k.mKey.wasPressedThisFrame) { mode = Mode.Folder; field = Folder; note = null; return Act.None; }
                    Snapshot s = Marked;
                    if (s == null) return Act.None;
                    // The edit dialog starts from the picture's stored values. Retaking is off, so
                    // the GUI checkbox is disabled until retake is ticked.
                    if (Clicked(ListButton(1)))
                    {
                        mode = Mode.Edit;
                        field = s.Name;
                        retake = false;
                        withGui = s.WithGui;
                        note = null;
                        classSel = s.ClassId;
                        indexField = s.Index.ToString();
                        indexEdited = true;
                        descField = s.Description;
                        focus = Focus.Name;
                        classDrop = false;
                        return Act.None;
                    }
                    if (Clicked(ListButton(2))) { mode = Mode.Delete; note = null; return Act.None; }
                    // Enter, dobbeltklikk eller Gå dit laster bildets sted, hvis det har et.
                    if (!s.NoPlace && (enter || again || Clicked(GoButton)))
                    {
                        // A picture whose map no longer exists keeps its files, but a red note is
                        // shown instead of jumping.
                        if (MapGone(s))
                        {
                            note = Lang.T($"Kartgrunnlaget «{s.Map}» finnes ikke lenger, så vi kan ikke hoppe dit. Bildet og opplysningene om det er beholdt.",
                                          $"The map «{s.Map}» no longer exists, so we cannot jump there. The picture and what is kept about it remain.",
                                          $"Kartunderlaget «{s.Map}» finns inte längre, så vi kan inte hoppa dit. Bilden och uppgifterna om den finns kvar.");
                            noteBad = true;
                            return Act.None;
                        }
                        // Chosen is set before the window closes, so the caller can read it when
                        // it handles Act.GoTo.
                        Chosen = s;
                        Close();
                        return Act.GoTo;
                    }
                    return Act.None;
            }
        }

        // Kartet bildet ble tatt i finnes ikke lenger.
        private static bool MapGone(Snapshot s)
            => !s.NoPlace && !s.Topptur && Maps.Find(s.Seed) == null && s.Seed != 111;

        /// <summary>
        /// Adds a number to the base name until its slug matches no loaded picture. When "Bilde"
        /// and "Bilde 2" exist, it returns "Bilde 3".
        /// </summary>
        private static string SuggestName()
        {
            string baseName = string.IsNullOrWhiteSpace(DefaultName) ? Lang.T("Bilde", "Picture", "Bild") : DefaultName.Trim();
            string base2 = baseName;
            int n = 2;
            while (all.Exists(s => s.File == Snapshot.Slug(base2))) base2 = $"{baseName} {n++}";
            return base2;
        }

        /// <summary>
        /// Appends the typed characters and cuts the result to `max`, then lets Backspace remove
        /// the last character. A character typed in the same frame as Backspace is therefore
        /// removed again at once.
        /// </summary>
        private static string Typed(Keyboard k, string text, string chars, int max)
        {
            text += chars;
            if (text.Length > max) text = text.Substring(0, max);
            if (k.backspaceKey.wasPressedThisFrame && text.Length > 0) text = text.Substring(0, text.Length - 1);
            return text;
        }

        /// <summary>
        /// Handles the new and edit dialogs. Saving a new picture only returns Act.Take with the
        /// Take fields filled in; the caller captures the picture and later calls Taken. Saving an
        /// edit writes the picture's JSON at once, renaming its files if the slug changed, and
        /// returns Act.Take only when a retake was asked for.
        /// </summary>
        private static Act NameKeys(Keyboard k, string chars, bool enter, bool esc)
        {
            // Med rullemenyen åpen velges bare klassifisering i denne rammen.
            if (classDrop)
            {
                for (int i = 0; i < Classes.Count; i++)
                    if (Clicked(DropOption(ClassField, i)))
                    {
                        classSel = Classes[i].Id;
                        // Only an index that has not been typed by hand follows the chosen class.
                        // The edited picture is left out, so moving it to another class does not
                        // count its own index.
                        if (!indexEdited) { int next = NextIndex(classSel, mode == Mode.Edit ? Marked : null); indexField = next.ToString(); }
                    }
                // Esc or any click closes the list once a choice has been handled, so a click on
                // an option both chooses and closes.
                if (esc || (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)) classDrop = false;
                return Act.None;
            }

            if (esc || Clicked(CancelButton)) { mode = Mode.List; note = null; return Act.None; }
            if (Clicked(ClassField)) { classDrop = true; return Act.None; }
            // A click inside a field moves the focus there. The click is not otherwise used, so
            // typing resumes in that field in the next frame.
            if (Clicked(IndexField)) focus = Focus.Index;
            if (Clicked(Field)) focus = Focus.Name;
            if (Clicked(DescField)) focus = Focus.Description;
            // Tab flytter mellom feltene
            if (k.tabKey.wasPressedThisFrame)
                focus = focus == Focus.Name ? Focus.Description : focus == Focus.Description ? Focus.Index : Focus.Name;

            // The name is limited to 60 characters, the index takes at most four digits, and the
            // description takes up to 2000 characters.
            if (focus == Focus.Name)
                field = Typed(k, field, chars, 60);
            else if (focus == Focus.Index)
            {
                string was = indexField;
                foreach (char c in chars)
                    if (char.IsDigit(c) && indexField.Length < 4) indexField += c;
                if (k.backspaceKey.wasPressedThisFrame && indexField.Length > 0)
                    indexField = indexField.Substring(0, indexField.Length - 1);
                // Any change to the index, typed or deleted, stops it from following the class.
                if (indexField != was) indexEdited = true;
            }
            else
            {
                descField = Typed(k, descField, chars, 2000);
                // In the description, Enter adds a newline and is used up here, so it does not
                // also save the dialog.
                if (enter) { descField += "\n"; enter = false; }
            }
            bool edit = mode == Mode.Edit;
            // Position of the GUI checkbox: first in the new dialog, second in the edit dialog,
            // where the retake checkbox comes first.
            int check = edit ? 1 : 0;
            if (edit && Clicked(CheckRect(0))) retake = !retake;
            // The GUI choice only matters when a picture will be captured, which means a new
            // picture or a retake. Toggling it also copies the matching fresh capture to the
            // clipboard.
            if (!edit || retake)
            {
                if (Clicked(CheckRect(check)))
                {
                    withGui = !withGui;
                    ClipboardImage.Put(withGui ? FreshGui : FreshPlain);
                }
            }
            // Saving needs a name that is not blank. An empty name leaves the dialog open with
            // nothing written.
            if (!(enter || Clicked(OkButton)) || field.Trim() == "") return Act.None;
            // An empty index field falls back to the next free index in the class. At most four
            // digits means any value that is typed parses.
            int index = int.TryParse(indexField, out int v) ? v : NextIndex(classSel, edit ? Marked : null);
            string desc = descField.Trim();
            // The Take fields and the last class are set for both dialogs before the name checks
            // below. Only a returned Act.Take makes the caller use them.
            lastClass = classSel;
            TakeClass = classSel;
            TakeIndex = index;
            TakeDescription = desc;

            string name = field.Trim();
            // Conflicts are judged by slug, so two different names with the same slug clash.
            string file = Snapshot.Slug(name);
            Snapshot taken = all.Find(x => x.File == file);

            // Nothing is written to disk for a new picture here. The dialog closes and the caller
            // takes the picture.
            if (!edit)
            {
                // Navnet må være ledig: et nytt bilde skrives ikke over et som finnes fra før
                if (taken != null)
                {
                    note = Lang.T("«" + file + "» finnes allerede: velg et annet navn, eller endre det bildet.",
                                  "«" + file + "» already exists: choose another name, or change that picture.",
                                  "«" + file + "» finns redan: välj ett annat namn, eller ändra den bilden.");
                    noteBad = true;
                    return Act.None;
                }
                TakeName = name;
                TakeFile = file;
                TakeWithGui = withGui;
                Chosen = null;
                Close();
                return Act.Take;
            }

            // The selection does not change while the dialog is open, so Marked is still the
            // picture being edited.
            Snapshot s = Marked;
            if (s == null) { mode = Mode.List; return Act.None; }
            // Keeping the same slug as the picture itself is allowed; matching another picture's
            // slug is refused.
            if (taken != null && taken != s)
            {
                note = Lang.T("«" + file + "» finnes allerede.", "«" + file + "» already exists.", "«" + file + "» finns redan.");
                noteBad = true;
                return Act.None;
            }
            try
            {
                // When the slug changes, the PNG is moved to the new name if it exists and the old
                // JSON file is deleted. Save then writes the JSON under the new name.
                if (file != s.File)
                {
                    // Nytt filnavn: bildet flyttes, og den gamle fila med opplysningene slettes.
                    if (File.Exists(s.Png(Folder))) File.Move(s.Png(Folder), Path.Combine(Folder, file + ".png"));
                    File.Delete(s.JsonFile(Folder));
                }
                s.Name = name;
                s.File = file;
                s.ClassId = classSel;
                s.Index = index;
                s.Description = desc;
                s.Save(Folder);
            }
            catch (Exception e) { note = e.Message; noteBad = true; mode = Mode.List; Reload(s.File); return Act.None; }

            // The new details are already saved. The caller then captures a new picture under the
            // new name, with Chosen pointing at this picture.
            if (retake)
            {
                TakeName = name;
                TakeFile = file;
                TakeWithGui = withGui;
                Chosen = s;
                Close();
                return Act.Take;
            }
            note = Lang.T("Lagret: " + name, "Saved: " + name, "Sparad: " + name);
            noteBad = false;
            mode = Mode.List;
            Reload(file);
            return Act.None;
        }

        // Bildet leses fra disken når det velges; et bilde som mangler eller ikke lar seg lese,
        // vises som «(bildet mangler)».
        private static void LoadPicture(Snapshot s)
        {
            // Does nothing while the selected picture's path is the one already loaded. When the
            // selection changes, the old texture is destroyed and the new file is read. A missing
            // file, an image that LoadImage rejects, or an IOException all leave `picture` null,
            // which DrawList shows as missing.
            string path = s?.Png(Folder);
            if (path == pictureOf) return;
            pictureOf = path;
            if (picture != null) UnityEngine.Object.Destroy(picture);
            picture = null;
            if (path == null || !File.Exists(path)) return;
            try
            {
                // The 2×2 size is only a starting size; LoadImage resizes the texture to the image
                // it reads.
                picture = new Texture2D(2, 2, TextureFormat.RGB24, true)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    anisoLevel = 4
                };
                if (!picture.LoadImage(File.ReadAllBytes(path)))
                {
                    UnityEngine.Object.Destroy(picture);
                    picture = null;
                }
            }
            catch (IOException) { picture = null; }
        }

        // Slipper bildet som er lest inn.
        public static void Forget()
        {
            // Clearing pictureOf as well makes the next LoadPicture read the file again, even for
            // the same selection.
            if (picture != null) UnityEngine.Object.Destroy(picture);
            picture = null;
            pictureOf = null;
        }

        // Knapp som lyser opp under musa, og er grå når den ikke kan brukes.
        private static void Button(Material mat, Rect r, string text, Color col, bool on = true)
        {
            // A disabled button never counts as hovered and is filled grey. A hovered one is
            // lightened 18% toward white. The shape is drawn inside its own Begin/End pair and the
            // text after it.
            bool hover = on && Mouse.current != null && r.Contains(MousePoint());
            if (hover) Pointer.Over();
            // Disabled buttons ignore `col` and use one fixed grey fill.
            Color32 fill = !on ? new Color32(190, 185, 175, 255)
                          : hover ? (Color32)Color.Lerp(col, Color.white, 0.18f) : (Color32)col;
            Gfx.Begin(mat); Gfx.RoundRect(r, 7f, fill); Gfx.End();
            Gfx.Label(r, text, 19f, Color.white, true, TextAnchor.MiddleCenter);
        }

        // Rullemenyboks: hvit firkant med kant, og en trekant til høyre.
        private static void DropBox(Material mat, Rect r, string text, bool on = true)
        {
            if (on && Mouse.current != null && r.Contains(MousePoint())) Pointer.Over();
            Gfx.Begin(mat);
            Gfx.Fill(r, on ? Color.white : (Color)new Color32(235, 232, 225, 255));
            Gfx.Outline(r, 1.5f, Edge);
            // The arrow's corner sits 26 units in from the right edge and 4 above the middle. The
            // tip lies 7 across and 9 down from it, so the arrow points downward.
            Vector2 a = new Vector2(r.xMax - 26f, r.center.y - 4f);          // trekant som peker ned, til høyre
            Gfx.Tri(a, a + new Vector2(14f, 0f), a + new Vector2(7f, 9f), on ? Gfx.Ink : Gfx.Hint);
            Gfx.End();
            Gfx.Label(new Rect(r.x + 12f, r.y, r.width - 46f, r.height), text, 18f, on ? Gfx.Ink : Gfx.Hint, true, TextAnchor.MiddleLeft);
        }

        // Selve rullemenyen: alle verdiene under boksen, den gjeldende grønt
        private static void DropList(Material mat, Rect r, int chosen)
        {
            // Stacks one option per value beneath `r`, in the order of Classes, with the current
            // id filled green and a hovered option tinted. All fills go in one Begin/End pass and
            // the labels follow in a second loop.
            Gfx.Begin(mat);
            for (int i = 0; i < Classes.Count; i++)
            {
                Rect o = DropOption(r, i);
                bool hover = Mouse.current != null && o.Contains(MousePoint());
                Gfx.Fill(o, Classes[i].Id == chosen ? Green : (hover ? (Color)new Color32(230, 222, 235, 255) : Color.white));
                Gfx.Outline(o, 1f, Edge);
            }
            Gfx.End();
            for (int i = 0; i < Classes.Count; i++)
            {
                Rect o = DropOption(r, i);
                if (Mouse.current != null && o.Contains(MousePoint())) Pointer.Over();
                Gfx.Label(new Rect(o.x + 12f, o.y, o.width - 24f, o.height), Classes[i].Text, 18f,
                    Classes[i].Id == chosen ? Color.white : Gfx.Ink, true, TextAnchor.MiddleLeft);
            }
        }

        // Avmerkingsfelt med etikett
        private static void CheckBox(Material mat, Rect r, string text, bool ticked, bool on = true)
        {
            // The tick box is a 26-unit square inset into the row, and the label starts 12 units
            // to its right. A tick drawn while disabled uses a grey fill instead of green.
            Rect b = new Rect(r.x, r.y + 4f, 26f, 26f);
            if (on && Mouse.current != null && r.Contains(MousePoint())) Pointer.Over();
            Gfx.Begin(mat);
            Gfx.Fill(b, on ? Color.white : (Color)new Color32(235, 232, 225, 255));
            Gfx.Outline(b, 2f, Edge);
            if (ticked) Gfx.Fill(new Rect(b.x + 6f, b.y + 6f, b.width - 12f, b.height - 12f), on ? Green : (Color)new Color32(170, 175, 165, 255));
            Gfx.End();
            Gfx.Label(new Rect(b.xMax + 12f, r.y, r.width - 40f, 34f), text, 19f, on ? Gfx.Ink : Gfx.Hint, true, TextAnchor.MiddleLeft);
        }

        /// <summary>
        /// The password and folder modes draw only their entry box. Every other mode draws the list
        /// first and its dialogs on top of it.
        /// </summary>
        public static void Draw(Material mat)
        {
            if (!Open) return;
            if (mode == Mode.Password || mode == Mode.Folder)
            {
                DrawEntry(mat);
                return;
            }
            DrawList(mat);
            // Dialogene tegnes over lista; klassifikasjonsvinduet ligger under sine to egne dialoger.
            if (mode == Mode.New || mode == Mode.Edit || mode == Mode.Delete) DrawDialog(mat);
            if (mode == Mode.Classes || mode == Mode.ClassNew || mode == Mode.ClassDelete)
            {
                DrawMdk(mat);
                if (mode == Mode.ClassDelete) DrawDeleteClass(mat);
                if (mode == Mode.ClassNew) DrawNewClass(mat);
            }
        }

        /// <summary>
        /// The password shows as one bullet per character. The caret blinks, visible for half of
        /// each second. A note, when set, replaces the hint and turns red if it reports an error.
        /// </summary>
        private static void DrawEntry(Material mat)
        {
            Rect box = Centred(640f, 230f);
            Rect input = new Rect(box.x + Pad, box.y + 80f, box.width - 48f, ButtonH);
            Gfx.Begin(mat);
            Gfx.Dim();
            Gfx.Panel(box, 245);
            Gfx.RoundOutline(box, 10f, 2f, Edge);
            Gfx.Fill(input, Color.white);
            Gfx.Outline(input, 1.5f, Edge);
            Gfx.End();
            Gfx.Label(new Rect(box.x + Pad, box.y + 18f, box.width - 48f, 36f),
                mode == Mode.Password ? Lang.T("Bilder til reklame", "Pictures for advertising", "Bilder till reklam")
                                      : Lang.T("Mappe for bildene", "Folder for the pictures", "Mapp för bilderna"),
                24f, Gfx.Ink, true, TextAnchor.UpperLeft);
            // Whole half-seconds of unscaled time alternate between even and odd, turning the
            // caret on and off.
            bool blink = (int)(Time.unscaledTime * 2) % 2 == 0;
            string shown = mode == Mode.Password ? new string('•', field.Length) : field;
            Gfx.Label(new Rect(input.x + 14f, input.y, input.width - 28f, input.height), shown + (blink ? "|" : ""), 22f, Gfx.Ink, false, TextAnchor.MiddleLeft);
            string hint = mode == Mode.Password ? Lang.T("Passord, og Enter. Esc avbryter.", "Password, then Enter. Esc cancels.", "Lösenord, och Enter. Esc avbryter.")
                                                : Lang.T("Mappa på disken der bildene lagres. Enter lagrer, Esc avbryter.", "The folder on disk for the pictures. Enter keeps it, Esc cancels.", "Mappen på disken där bilderna sparas. Enter sparar, Esc avbryter.");
            Gfx.Label(new Rect(box.x + Pad, input.yMax + 14f, box.width - 48f, 30f), note ?? hint, 18f, note != null && noteBad ? Gfx.Red : Gfx.Hint, false, TextAnchor.UpperLeft);
        }

        /// <summary>
        /// Loads the selected picture's texture first, so the preview matches the selection. Shapes
        /// are filled in one Begin/End pass before the labels, and the class drop list is painted
        /// last so it covers the picture and buttons beneath it.
        /// </summary>
        private static void DrawList(Material mat)
        {
            Rect box = Box;
            LoadPicture(Marked);
            Gfx.Begin(mat);
            Gfx.Dim();
            Gfx.Panel(box, 245);
            Gfx.RoundOutline(box, 10f, 2f, Edge);
            for (int i = 0; i < Math.Min(MaxRows, list.Count - top); i++)
                if (top + i == sel) Gfx.Fill(Row(i), Green);
            Gfx.Fill(PictureRect, new Color32(60, 60, 55, 255));
            for (int i = 0; i < Classes.Count; i++)
            {
                Rect c = FilterRow(i);
                bool chosen = filter == Classes[i].Id;
                // Hover tint and pointer only show in plain list mode, so the filter rows look
                // inactive while a dialog is open.
                bool hover = Mouse.current != null && c.Contains(MousePoint()) && mode == Mode.List;
                Gfx.Fill(c, chosen ? Green : (hover ? (Color)new Color32(230, 222, 235, 255) : Color.white));
                Gfx.Outline(c, 1.5f, chosen ? Green : Edge);
            }
            Gfx.End();
            Gfx.Label(new Rect(box.x + Pad, box.y + 70f, FilterW, 26f),
                Lang.T("Vis klassifisering", "Show class", "Visa klassificering"),
                16f, Gfx.Hint, true, TextAnchor.UpperLeft);
            for (int i = 0; i < Classes.Count; i++)
            {
                Rect c = FilterRow(i);
                bool chosen = filter == Classes[i].Id;
                if (Mouse.current != null && c.Contains(MousePoint()) && mode == Mode.List) Pointer.Over();
                // Counts each class over all pictures, not just the filtered list, so the numbers
                // do not change when a filter is picked.
                int shown = all.FindAll(s => s.ClassId == Classes[i].Id).Count;
                Gfx.Label(new Rect(c.x + 12f, c.y, c.width - 60f, c.height), Classes[i].Text, 17f,
                    chosen ? Color.white : Gfx.Ink, true, TextAnchor.MiddleLeft, true);
                Gfx.Label(new Rect(c.xMax - 48f, c.y, 38f, c.height), shown.ToString(), 16f,
                    chosen ? Color.white : Gfx.Hint, true, TextAnchor.MiddleRight);
            }
            // The first free filter slot, below the last value, holds the hint about the filter.
            Rect extra = FilterRow(Classes.Count);
            Gfx.Label(new Rect(box.x + Pad, extra.y + 4f, FilterW, 60f),
                filter == 0 ? Lang.T("Ingen valgt: alle bildene vises.", "None chosen: all pictures shown.", "Ingen vald: alla bilder visas.")
                            : Lang.T("Klikk den valgte igjen for å se alle.", "Click the chosen one again to see all.", "Klicka på den valda igen för att se alla."),
                15f, Gfx.Hint, false, TextAnchor.UpperLeft, true);

            // With a filter set, the heading shows the filtered count out of the total.
            Gfx.Label(new Rect(box.x + Pad, box.y + 18f, box.width - 48f, 36f),
                Lang.T("Bilder til reklame", "Pictures for advertising", "Bilder till reklam") + (filter == 0 ? $"   ({all.Count})" : $"   ({list.Count} {Lang.T("av", "of", "av")} {all.Count})"),
                24f, Gfx.Ink, true, TextAnchor.UpperLeft);
            if (list.Count == 0)
                Gfx.Label(new Rect(ListX, box.y + 80f, ListW, 60f),
                    all.Count > 0 ? Lang.T("Ingen bilder i denne klassifiseringen.", "No pictures in this class.", "Inga bilder i denna klassificering.")
                                  : Lang.T("Ingen bilder ennå. Trykk «Nytt bilde» for å ta det første herfra.", "No pictures yet. Press «New picture» to take the first one from here.", "Inga bilder ännu. Tryck «Ny bild» för att ta den första härifrån."),
                    17f, Gfx.Hint, false, TextAnchor.UpperLeft, true);

            for (int i = 0; i < Math.Min(MaxRows, list.Count - top); i++)
            {
                Snapshot s = list[top + i];
                bool chosen = top + i == sel;
                Rect r = Row(i);
                if (Mouse.current != null && r.Contains(MousePoint()) && mode == Mode.List) Pointer.Over();
                Gfx.Label(new Rect(r.x + 14f, r.y + 1f, 70f, 24f), s.Code, 15f, chosen ? Color.white : Gfx.Hint, true, TextAnchor.MiddleLeft);
                Gfx.Label(new Rect(r.x + 84f, r.y + 1f, r.width - 98f, 24f), s.Name, 18f, chosen ? Color.white : Gfx.Ink, true);
                Gfx.Label(new Rect(r.x + 14f, r.y + 21f, r.width - 28f, 20f),
                    s.Map + " · " + WeatherName(s.Weather) + " · " + s.When.ToString("dd.MM.yy HH:mm"),
                    13.5f, chosen ? Color.white : Gfx.Hint);
            }

            Rect pic = PictureRect;
            Snapshot cur = Marked;
            // GUI.DrawTexture works in screen pixels, so the reference rectangle is multiplied by
            // MapView.Ui.
            if (cur != null && picture != null)
            {
                float uiS = MapView.Ui;
                GUI.DrawTexture(new Rect(pic.x * uiS, pic.y * uiS, pic.width * uiS, pic.height * uiS), picture, ScaleMode.ScaleToFit);
            }
            else if (cur != null)
                Gfx.Label(pic, Lang.T("(bildet mangler)", "(picture missing)", "(bilden saknas)"), 17f, Color.white, false, TextAnchor.MiddleCenter);
            else
            {
                // With nothing selected, the unsaved capture is previewed, in the variant that
                // matches the current GUI choice.
                Texture2D fresh = withGui ? FreshGui : FreshPlain;
                if (fresh != null)
                {
                    float uiS = MapView.Ui;
                    GUI.DrawTexture(new Rect(pic.x * uiS, pic.y * uiS, pic.width * uiS, pic.height * uiS), fresh, ScaleMode.ScaleToFit);
                    Gfx.Label(new Rect(pic.x, pic.yMax + 10f, pic.width, 50f),
                        Lang.T("Bildet fra da du trykket F11, ikke lagret ennå. «Nytt bilde» lagrer det.", "The picture from when you pressed F11, not saved yet. «New picture» saves it.", "Bilden från när du tryckte F11, inte sparad ännu. «Ny bild» sparar den."),
                        16f, Gfx.Hint, false, TextAnchor.UpperLeft, true);
                }
            }
            if (cur != null)
            {
                DropBox(mat, ListDrop, ClassName(cur.ClassId), mode == Mode.List);
                float y = ListDrop.yMax + 10f;
                Gfx.Label(new Rect(pic.x, y, pic.width, 26f), cur.Code + "   " + cur.Name, 20f, Gfx.Ink, true);
                y += 30f;
                if (cur.Description != "")
                {
                    // Beskrivelsen hører til bildet, ikke til plasseringen
                    float dh = Mathf.Min(66f, Gfx.Tall(cur.Description, 16f, pic.width, false));
                    Gfx.Label(new Rect(pic.x, y, pic.width, dh), cur.Description, 16f, Gfx.Ink, false, TextAnchor.UpperLeft, true);
                    y += dh + 6f;
                }
                Gfx.Label(new Rect(pic.x, y, pic.width, 22f), cur.File + ".png  ·  " + cur.PixelsW + " × " + cur.PixelsH, 15f, Gfx.Hint);
                y += 24f;
                // A picture with no place, or whose map is gone, gets a hint or a red note instead
                // of its course, position and heading.
                if (cur.NoPlace)
                    Gfx.Label(new Rect(pic.x, y, pic.width, 22f), cur.Map + Lang.T("  ·  uten sted å gå til", "  ·  no place to go to", "  ·  ingen plats att gå till"), 15f, Gfx.Hint);
                else if (MapGone(cur))
                    Gfx.Label(new Rect(pic.x, y, pic.width, 22f), Lang.T(cur.Map + "  ·  kartgrunnlaget finnes ikke lenger", cur.Map + "  ·  the map no longer exists", cur.Map + "  ·  kartunderlaget finns inte längre"), 15f, Gfx.Red);
                else
                    Gfx.Label(new Rect(pic.x, y, pic.width, 22f), Lang.T(cur.Map + ", løype " + cur.Course, cur.Map + ", course " + cur.Course, cur.Map + ", bana " + cur.Course) + "  ·  x " + cur.X.ToString("0") + " y " + cur.Y.ToString("0") + "  ·  " + Lang.T("retning", "heading", "riktning") + " " + cur.Yaw.ToString("0") + "°"
                        // Bilder tatt i en eldre kartversjon kan vise terreng som er endret siden.
                        + (cur.MapVersion > 0 && cur.MapVersion != 31 ? Lang.T($"  ·  kartversjon {cur.MapVersion} (nå {31}): terrenget kan ha endret seg", $"  ·  map version {cur.MapVersion} (now {31}): the terrain may have changed", $"  ·  kartversion {cur.MapVersion} (nu {31}): terrängen kan ha ändrats") : ""), 15f, Gfx.Hint);
                y += 24f;
                Gfx.Label(new Rect(pic.x, y, pic.width, 22f), WeatherName(cur.Weather) + "  ·  " + QualityName(cur.Quality) + (cur.WithGui ? Lang.T("  ·  med kart og knapper", "  ·  with map and buttons", "  ·  med karta och knappar") : ""), 15f, Gfx.Hint);
            }

            // Buttons are enabled only in plain list mode, so they look disabled while any dialog
            // is open.
            bool en = mode == Mode.List;
            Button(mat, PlusButton, "", Green, en);
            Vector2 centre = PlusButton.center;
            Gfx.Begin(mat);
            Gfx.Fill(new Rect(centre.x - 8f, centre.y - 1.5f, 16f, 3f), Color.white);
            Gfx.Fill(new Rect(centre.x - 1.5f, centre.y - 8f, 3f, 16f), Color.white);
            Gfx.End();
            Button(mat, ListButton(0), Lang.T("Nytt bilde", "New picture", "Ny bild"), Green, en);
            Button(mat, ListButton(1), Lang.T("Endre bilde", "Change picture", "Ändra bild"), Gfx.Purple, en && cur != null);
            Button(mat, ListButton(2), Lang.T("Slett bilde", "Delete picture", "Radera bild"), Danger, en && cur != null);
            Button(mat, GoButton, Lang.T("Gå dit", "Go there", "Gå dit"), Gfx.Purple, en && cur != null && !cur.NoPlace);
            Button(mat, CloseButton, Lang.T("Lukk", "Close", "Stäng"), new Color32(110, 105, 95, 255), en);

            // A note replaces the folder line: red for an error, green for a success.
            Gfx.Label(new Rect(box.x + Pad, box.yMax - 54f, box.width - 48f, 22f),
                note ?? Lang.T("Mappe: ", "Folder: ", "Mapp: ") + Folder, 16f, note != null && noteBad ? Gfx.Red : note != null ? Green : Gfx.Hint);
            Gfx.Label(new Rect(box.x + Pad, box.yMax - 32f, box.width - 48f, 22f),
                Lang.T("↑↓ velger  ·  Enter eller dobbeltklikk: gå dit  ·  M: bytt mappe  ·  Esc: lukk", "↑↓ choose  ·  Enter or double click: go there  ·  M: change folder  ·  Esc: close", "↑↓ väljer  ·  Enter eller dubbelklick: gå dit  ·  M: byt mapp  ·  Esc: stäng"), 15f, Gfx.Hint);
            // En åpen rullemeny over bildet og knappene, etter at de er tegnet
            if (listDrop && cur != null && mode == Mode.List) DropList(mat, ListDrop, cur.ClassId);
        }

        private static void DrawMdk(Material mat)
        {
            Rect box = MdkBox;
            bool en = mode == Mode.Classes;
            // Number of filled rows on the current page, which is fewer than MdkRows on the last
            // page.
            int shown = Math.Min(MdkRows, mdkList.Count - mdkTop);
            Gfx.Begin(mat);
            Gfx.Dim();
            Gfx.Panel(box, 250);
            Gfx.RoundOutline(box, 10f, 2f, Edge);
            for (int i = 0; i < shown; i++)
            {
                Rect r = MdkRow(i);
                bool hover = en && Mouse.current != null && r.Contains(MousePoint());
                Gfx.Fill(r, mdkTop + i == mdkSel ? Green : (hover ? (Color)new Color32(230, 222, 235, 255) : Color.white));
                Gfx.Outline(r, 1f, Edge);
            }
            if (mdkList.Count > MdkRows)
            {
                Rect first = MdkRow(0), last = MdkRow(MdkRows - 1);
                Rect track = new Rect(first.xMax + 6f, first.y, 8f, last.yMax - first.y);
                Gfx.Fill(track, new Color32(225, 220, 210, 255));
                // The thumb's size is the share of values visible, and its position is the share
                // scrolled. With 40 values it is half the track; at mdkTop 20 it sits at the
                // bottom, since (track − thumb) × 20 / 20 fills the gap above it.
                float thumb = track.height * MdkRows / mdkList.Count;
                float pos = track.y + (track.height - thumb) * mdkTop / Math.Max(1, mdkList.Count - MdkRows);
                Gfx.Fill(new Rect(track.x, pos, track.width, thumb), Edge);
            }
            Gfx.End();
            Gfx.Label(new Rect(box.x + Pad, box.y + 18f, box.width - 48f, 36f),
                Lang.T("Klassifikasjonsverdier", "Classification values", "Klassificeringsvärden") + $"   ({mdkList.Count})", 24f, Gfx.Ink, true, TextAnchor.UpperLeft);
            for (int i = 0; i < shown; i++)
            {
                ClassValue c = mdkList[mdkTop + i];
                Rect r = MdkRow(i);
                bool chosen = mdkTop + i == mdkSel;
                if (en && Mouse.current != null && r.Contains(MousePoint())) Pointer.Over();
                Gfx.Label(new Rect(r.x + 12f, r.y, r.width - 90f, r.height), c.Text, 18f,
                    chosen ? Color.white : Gfx.Ink, true, TextAnchor.MiddleLeft);
                // The stable id is shown beside the text, formatted with the invariant culture.
                Gfx.Label(new Rect(r.xMax - 80f, r.y, 68f, r.height), c.Id.ToString(CultureInfo.InvariantCulture), 15f,
                    chosen ? Color.white : Gfx.Hint, false, TextAnchor.MiddleRight);
            }
            Button(mat, MdkNew, Lang.T("Ny", "New", "Ny"), Green, en);
            Button(mat, MdkEdit, Lang.T("Endre", "Change", "Ändra"), Gfx.Purple, en && mdkSel >= 0);
            Button(mat, MdkDelete, Lang.T("Slett", "Delete", "Radera"), Danger, en && mdkSel >= 0 && mdkSel < mdkList.Count && mdkList[mdkSel].Id != UndefinedId);
            if (en && note != null)
                Gfx.Label(new Rect(box.x + Pad, MdkNew.y - 30f, box.width - 48f, 24f), note, 16f, noteBad ? Gfx.Red : Green);
            Button(mat, MdkBack, Lang.T("Tilbake (esc)", "Back (esc)", "Tillbaka (esc)"), new Color32(110, 105, 95, 255), en);
        }

        private static void DrawDeleteClass(Material mat)
        {
            Rect box = DelBox;
            ClassValue gone = mdkSel >= 0 && mdkSel < mdkList.Count ? mdkList[mdkSel] : null;
            // Counts the same way DeleteClassKeys does, so the number in the question matches the
            // one in the message after deleting.
            int count = gone == null ? 0 : all.FindAll(x => x.ClassId == gone.Id).Count;
            Gfx.Begin(mat);
            Gfx.Dim();
            Gfx.Panel(box, 250);
            Gfx.RoundOutline(box, 10f, 2f, Danger);
            Gfx.End();
            Gfx.Label(new Rect(box.x + Pad, box.y + 18f, box.width - 48f, 36f),
                Lang.T("Slett klassifikasjonsverdi", "Delete classification value", "Radera klassificeringsvärde"), 24f, Danger, true, TextAnchor.UpperLeft);
            Gfx.Label(new Rect(box.x + Pad, box.y + 66f, box.width - 48f, 90f),
                Lang.T($"Vil du slette «{gone?.Text}»?\n{count} bilde(r) flyttes til «{UndefinedName}».",
                       $"Do you want to delete «{gone?.Text}»?\n{count} picture(s) move to «{UndefinedName}».",
                       $"Vill du radera «{gone?.Text}»?\n{count} bild(er) flyttas till «{UndefinedName}»."),
                18f, Gfx.Ink, false, TextAnchor.UpperLeft, true);
            Button(mat, DelOk, Lang.T("Slett", "Delete", "Radera"), Danger);
            Button(mat, DelCancel, Lang.T("Avbryt (esc)", "Cancel (esc)", "Avbryt (esc)"), new Color32(110, 105, 95, 255));
        }

        private static void DrawNewClass(Material mat)
        {
            Rect box = NewBox;
            Rect nameField = NewNameField;
            Rect idField = NewIdField;
            Gfx.Begin(mat);
            Gfx.Dim();
            Gfx.Panel(box, 250);
            Gfx.RoundOutline(box, 10f, 2f, Edge);
            Gfx.Fill(nameField, Color.white);
            Gfx.Outline(nameField, 2.5f, Gfx.Purple);
            Gfx.Fill(idField, new Color32(235, 232, 225, 255));
            Gfx.Outline(idField, 1.5f, Edge);
            Gfx.End();
            Gfx.Label(new Rect(box.x + Pad, box.y + 18f, box.width - 48f, 36f),
                editing != null ? Lang.T("Endre klassifikasjonsverdi", "Change classification value", "Ändra klassificeringsvärde") : Lang.T("Ny klassifikasjonsverdi", "New classification value", "Nytt klassificeringsvärde"), 24f, Gfx.Ink, true, TextAnchor.UpperLeft);
            Gfx.Label(new Rect(nameField.x, nameField.y - 26f, nameField.width, 22f), Lang.T("Navn", "Name", "Namn"), 16f, Gfx.Hint, true, TextAnchor.UpperLeft);
            Gfx.Label(new Rect(idField.x, idField.y - 26f, idField.width, 22f), Lang.T("Indeks", "Index", "Index"), 16f, Gfx.Hint, true, TextAnchor.UpperLeft);
            bool blink = (int)(Time.unscaledTime * 2) % 2 == 0;
            Gfx.Label(new Rect(nameField.x + 12f, nameField.y, nameField.width - 24f, nameField.height),
                newName + (blink ? "|" : ""), 20f, Gfx.Ink, false, TextAnchor.MiddleLeft);
            Rect idText = new Rect(idField.x + 12f, idField.y, idField.width - 24f, idField.height);
            // A new value shows nextId, which is the id NewClassKeys gives it on saving.
            int shownId = editing?.Id ?? nextId;
            Gfx.Label(idText, shownId.ToString(CultureInfo.InvariantCulture), 20f, Gfx.Hint, true, TextAnchor.MiddleLeft);
            if (note != null)
                Gfx.Label(new Rect(box.x + Pad, nameField.yMax + 12f, box.width - 48f, 24f), note, 16f, noteBad ? Gfx.Red : Green);
            // Save looks disabled while the name is blank, matching NewClassKeys ignoring a blank
            // name.
            Button(mat, NewSave, Lang.T("Lagre", "Save", "Spara"), Green, newName.Trim() != "");
            Button(mat, NewCancel, Lang.T("Avbryt (esc)", "Cancel (esc)", "Avbryt (esc)"), new Color32(110, 105, 95, 255));
        }

        private static void DrawDialog(Material mat)
        {
            Rect box = Dialog;
            Snapshot taken = Marked;
            Gfx.Begin(mat);
            Gfx.Dim();
            Gfx.Panel(box, 250);
            // The delete dialog gets a red border and no input fields.
            Gfx.RoundOutline(box, 10f, 2f, mode == Mode.Delete ? Danger : Edge);
            if (mode != Mode.Delete)
                foreach ((Rect fieldRect, Focus which) in new[] { (Field, Focus.Name), (IndexField, Focus.Index), (DescField, Focus.Description) })
                {
                    Gfx.Fill(fieldRect, Color.white);
                    Gfx.Outline(fieldRect, focus == which ? 2.5f : 1.5f, focus == which ? Gfx.Purple : Edge);
                }
            Gfx.End();

            if (mode == Mode.Delete)
            {
                Gfx.Label(new Rect(box.x + Pad, box.y + 18f, box.width - 48f, 36f), Lang.T("Slett bilde", "Delete picture", "Radera bild"), 24f, Danger, true, TextAnchor.UpperLeft);
                Gfx.Label(new Rect(box.x + Pad, box.y + 66f, box.width - 48f, 90f),
                    Lang.T("Vil du slette «" + taken?.Name + "»?\nBildet og opplysningene om stedet slettes fra disken. Det kan ikke angres.",
                           "Do you want to delete «" + taken?.Name + "»?\nThe picture and what is kept about the place are deleted from the disk. This cannot be undone.",
                           "Vill du radera «" + taken?.Name + "»?\nBilden och uppgifterna om platsen raderas från disken. Det kan inte ångras."),
                    18f, Gfx.Ink, false, TextAnchor.UpperLeft, true);
                Button(mat, OkButton, Lang.T("Slett bildet", "Delete it", "Radera bilden"), Danger);
                Button(mat, CancelButton, Lang.T("Avbryt", "Cancel", "Avbryt"), new Color32(110, 105, 95, 255));
                return;
            }

            bool edit = mode == Mode.Edit;
            Gfx.Label(new Rect(box.x + Pad, box.y + 18f, box.width - 48f, 36f), edit ? Lang.T("Endre bilde", "Change picture", "Ändra bild") : Lang.T("Nytt bilde herfra", "New picture from here", "Ny bild härifrån"), 24f, Gfx.Ink, true, TextAnchor.UpperLeft);
            Rect f = Field;
            bool blink = (int)(Time.unscaledTime * 2) % 2 == 0;
            // Only the focused field shows the blinking caret.
            string Caret(Focus fo) => focus == fo && blink ? "|" : "";
            Gfx.Label(new Rect(ClassField.x, ClassField.y - 24f, ClassField.width, 22f), Lang.T("Klassifisering", "Class", "Klassificering"), 16f, Gfx.Hint, true, TextAnchor.UpperLeft);
            Gfx.Label(new Rect(IndexField.x, IndexField.y - 24f, IndexField.width + 200f, 22f), Lang.T("Indeks", "Index", "Index"), 16f, Gfx.Hint, true, TextAnchor.UpperLeft);
            Gfx.Label(new Rect(f.x, f.y - 24f, f.width, 22f), Lang.T("Navn", "Name", "Namn"), 16f, Gfx.Hint, true, TextAnchor.UpperLeft);
            Gfx.Label(new Rect(DescField.x, DescField.y - 24f, DescField.width, 22f),
                Lang.T("Beskrivelse (kan stå tom; for «Karttema presentasjon» teksten i lysbildeserien)",
                       "Description (may be empty; for «Map theme presentation» the slideshow's text)",
                       "Beskrivning (kan vara tom; för «Kartema presentation» texten i bildspelet)"),
                16f, Gfx.Hint, true, TextAnchor.UpperLeft);
            DropBox(mat, ClassField, ClassName(classSel));
            Gfx.Label(new Rect(IndexField.x + 12f, IndexField.y, IndexField.width - 24f, IndexField.height), indexField + Caret(Focus.Index), 20f, Gfx.Ink, false, TextAnchor.MiddleLeft);
            Gfx.Label(new Rect(f.x + 14f, f.y, f.width - 28f, f.height), field + Caret(Focus.Name), 22f, Gfx.Ink, false, TextAnchor.MiddleLeft);
            Rect d = DescField;
            Gfx.Label(new Rect(d.x + 12f, d.y + 8f, d.width - 24f, d.height - 16f), descField + Caret(Focus.Description), 17f, Gfx.Ink, false, TextAnchor.UpperLeft, true);
            // Shows the file name the picture will be saved under, worked out from the typed name
            // with Snapshot.Slug, or a dash while the name is blank.
            string hint = Lang.T("Filnavn: ", "File name: ", "Filnamn: ") + (field.Trim() == "" ? "–" : Snapshot.Slug(field) + ".png")
                        + Lang.T("   ·   Tab: neste felt   ·   Enter: ny linje i beskrivelsen", "   ·   Tab: next field   ·   Enter: new line in the description", "   ·   Tab: nästa fält   ·   Enter: ny rad i beskrivningen");
            Gfx.Label(new Rect(box.x + Pad, f.yMax + 6f, box.width - 48f, 24f), note ?? hint, 15f, note != null && noteBad ? Gfx.Red : Gfx.Hint);
            if (edit) CheckBox(mat, CheckRect(0), Lang.T("Ta bildet på nytt herfra", "Take it again from here", "Ta bilden på nytt härifrån"), retake);
            // In the edit dialog the GUI choice is disabled until retake is ticked, matching the
            // click handling in NameKeys.
            CheckBox(mat, CheckRect(edit ? 1 : 0), Lang.T("Ta med kart og knapper", "Include the map and buttons", "Ta med karta och knappar"), withGui, !edit || retake);
            Button(mat, OkButton, Lang.T("Lagre", "Save", "Spara"), Green, field.Trim() != "");
            Button(mat, CancelButton, Lang.T("Avbryt", "Cancel", "Avbryt"), new Color32(110, 105, 95, 255));
            // Drawn last so the open list covers the name and description fields.
            if (classDrop) DropList(mat, ClassField, classSel);
        }

        /// <summary>
        /// A blank value shows a dash, and "Random" gets its own translated text. Any other value
        /// that parses as a Weather.Kind uses that kind's name with the first letter in upper case.
        /// A value that does not parse, or whose name is empty, is shown as it is.
        /// </summary>
        private static string WeatherName(string w)
        {
            if (string.IsNullOrEmpty(w)) return "–";
            if (w == "Random") return Lang.T("Tilfeldig vær", "Random weather", "Slumpmässigt väder");
            if (!Enum.TryParse(w, out Weather.Kind k)) return w;
            string n = Weather.Name(k);
            return n.Length > 0 ? char.ToUpper(n[0]) + n.Substring(1) : w;
        }

        /// <summary>
        /// Only 0, 1 and 2 have a name; any other number shows a dash.
        /// </summary>
        private static string QualityName(int q)
            => q == 0 ? Lang.T("grafikk lav", "graphics low", "grafik låg")
             : q == 1 ? Lang.T("grafikk middels", "graphics medium", "grafik medel")
             : q == 2 ? Lang.T("grafikk høy", "graphics high", "grafik hög") : "–";
    }
}
