/*
 * Static data for the pause menu's partial class: the menu item labels in Norwegian, English and
 * Swedish, the groups of setting and demo pages, the guide and tips text per language, the
 * map-making step names and times, the weather choices, and the colours and layout state used when
 * drawing. No methods are defined here. The player item lists are derived from the full lists when
 * the type is initialised. The mutable statics (photo cache, pause rects, result rows and backdrop
 * index) are shared by all code in the class for the life of the program.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameOrient
{
    /// <summary>
    /// The pause menu: the main choice panel and the submenus (speed, weather, guide).
    /// </summary>
    internal sealed partial class Menus
    {
        // The item lists, one per language; the player lists leave out the last entry.
        static readonly string[] ItemsNo = { "Demo og opplæring", "Start en ny tur eller et nytt løp", "Kartverksted", "Din prefererte målestokk", "Løpshastighet", "Grafikk, kulisser og lyd", "Vær og tidspunkt", "Tidtaking", "Mus / Tastatur kommandoer", "Resultater", "Veiledning", "Personvern", "Om GameOrient", "Hopp til kart-tema-type", "Nullstill til defaultverdier", "Avslutt spillet", "Developer" };
        /// <summary>
        /// The three item lists line up by position: each has 17 entries, index 4 is the
        /// running-speed item and index 16 is "Developer", untranslated in all three. Reordering or
        /// resizing one list without the others puts a label from one language in the wrong slot of
        /// another. The English guide quotes three of these labels verbatim in «» («Mouse /
        /// Keyboard commands», «Running speed», «Graphics, scenery and sound»), so renaming one of
        /// those items means editing GuideEn to match.
        /// </summary>
        static readonly string[] ItemsEn = { "Demo and training", "Start a new walk or race", "Map workshop", "Your preferred map scale", "Running speed", "Graphics, scenery and sound", "Weather and time of day", "Timing", "Mouse / Keyboard commands", "Results", "Guide", "Privacy", "About GameOrient", "Jump to map feature type", "Reset to default values", "Quit the game", "Developer" };
        /// <summary>
        /// The Swedish guide quotes «Mus / Tangentbordskommandon», «Löphastighet» and «Grafik,
        /// kulisser och ljud» exactly as they appear here, so renaming one of those items means a
        /// matching edit in GuideSv. The same holds for ItemsNo and GuideNo with «Mus / Tastatur
        /// kommandoer», «Løpshastighet» and «Grafikk, kulisser og lyd».
        /// </summary>
        static readonly string[] ItemsSv = { "Demo och utbildning", "Starta en ny promenad eller ett nytt lopp", "Kartverkstad", "Din föredragna skala", "Löphastighet", "Grafik, kulisser och ljud", "Väder och tidpunkt", "Tidtagning", "Mus / Tangentbordskommandon", "Resultat", "Vägledning", "Integritet", "Om GameOrient", "Hoppa till kartobjekttyp", "Återställ till standardvärden", "Avsluta spelet", "Developer" };
        /// <summary>
        /// C# runs static field initializers in textual order within a file, so ItemsNo, ItemsEn
        /// and ItemsSv must stay declared above these three lines. If a player list were moved
        /// above its source list, WithoutLast would be called while the source field is still null.
        /// The player lists are computed once, during type initialisation.
        /// </summary>
        static readonly string[] PlayerItemsNo = WithoutLast(ItemsNo);
        /// <summary>
        /// Built from the 17-entry ItemsEn, so going by the section comment it holds 16 entries,
        /// from "Demo and training" at index 0 to "Quit the game" at index 15, with "Developer"
        /// dropped.
        /// </summary>
        static readonly string[] PlayerItemsEn = WithoutLast(ItemsEn);
        /// <summary>
        /// Same derivation for Swedish: 17 source entries give 16, ending at "Avsluta spelet", with
        /// the untranslated "Developer" entry dropped.
        /// </summary>
        static readonly string[] PlayerItemsSv = WithoutLast(ItemsSv);
        /// <summary>
        /// Six values listed out of order: 13, 14, 4, 5, 6, 7. Each lies in 0..15, so each is a
        /// valid position in both the 17-entry full lists and the 16-entry player lists. The field
        /// is readonly, but that covers only the array reference: its elements can still be
        /// overwritten at run time.
        /// </summary>
        static readonly int[] HiddenItems = { 13, 14, 4, 5, 6, 7 };
        /// <summary>
        /// A static readonly bool, not a const, so the compiler keeps any branch that tests it. It
        /// is fixed at false for the whole run; turning it on means editing this initializer and
        /// rebuilding, since nothing can assign a readonly static after type initialisation.
        /// </summary>
        public static readonly bool DroneFlightOn = false;

        /// <summary>
        /// Seven pages in a fixed order. The page values themselves come from the Page enum
        /// declared elsewhere in the class. As with the other readonly arrays here, the field
        /// cannot be repointed, but its elements can be replaced.
        /// </summary>
        static readonly Page[] SettingPages = { Page.Scale, Page.Speed, Page.Scenery, Page.Weather, Page.Timing, Page.CompassChoice, Page.Mouse };
        /// <summary>
        /// Six demo pages in a fixed order. The names VandringKart, Kompass, Vandring and Topptur
        /// are enum members as written; this array only picks which ones count as demo pages and in
        /// what sequence.
        /// </summary>
        static readonly Page[] DemoPages = { Page.VandringKart, Page.MapSymbols, Page.Kompass, Page.Vandring, Page.Topptur, Page.Tips };
        /// <summary>
        /// A cache of textures keyed by string. It starts empty and, being static, lives as long as
        /// the type, across every use of the menus. The default string comparer is ordinal and
        /// case-sensitive, so keys differing only in case are separate entries. If a cached
        /// Texture2D is destroyed elsewhere, Unity's overloaded equality makes the stored value
        /// compare equal to null while its key stays in the dictionary.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> menuPhotos = new Dictionary<string, Texture2D>();

        // The guide text: sections, each with titled points, one list per language.
        static readonly (string Header, (string Title, string Text)[] Points)[] GuideNo = {
            ("Kom i gang", new[] {
                ("Målet", "Løp fra starttrekanten via alle postene, i riktig rekkefølge, til mål, så fort du kan. Spillet viser aldri hvor du er: du finner fram med kart og kompass, som i ekte orientering."),
                ("Velg tur eller løype", "I løpsmenyen velger du først modus. Tur: en rolig vandring uten klokke på et av de ti kartområdene, med kart og uten kompass. Finn de 5 stedene merket med blå ring; et gult spor viser hvor du har gått. Er du ny, begynn her. Løp et ordentlig virtuelt O-Løp: et løp med klokke på et av de fem faste kartene eller dine egne (plass 6–10), med løypetype og vanskelighetsgrad du velger. Legg løypen selv: velg kart, og klikk ut start, poster og mål selv, som en løypelegger, og gi løypa et navn. Løp din egen løype: velg en av løypene du har lagt, og løp den. Konkurranse på Steam: fem nye løyper hver fredag kl. 09:00, én på hvert av de fem faste kartene, like for alle, og tiden din havner på topplista på Steam."),
                ("Før start", "Kartet med løypa i lilla vises. Studer det så lenge du vil. «Gaming mode» eller «Jeg er O-Løper» velger du som siste valg på siden der du velger kart. Klokka starter når du trykker foroverpil eller W."),
                ("Bevege deg", "↑ / W løper, ↓ / S går bakover, ← / A og → / D snur. Hold venstre musknapp i terrenget for å se deg rundt. Alle tastene står i «Mus / Tastatur kommandoer»."),
                ("Stempling", "Postene er oransje og hvite flagg. Den elektroniske brikken stempler av seg selv når du er innen 4 m: riktig post gir en gul ring. Feil post gir en rød ring og alarm med postkoden; sammenlikn med koden i postbeskrivelsen (L)."),
                ("Fart", "Velg hastighet i menyen. Med 5:00 /km løper du i ekte fart; raskere gjør at en løype tar minutter i stedet for en halvtime. Ctrl + ↑ ↓ endrer farten underveis.")
            }),
            ("Kartet", new[] {
                ("Fargene", "Hvitt er lettløpt skog, gult åpen mark og grønt tett skog, som er tregt og har kort sikt. Blått er vann, bekker og myr (blå skravur). Brunt er høydekurver, søkk og kolleer. Svart er stier, steiner og stup; små svarte prikker er steinur, like tregt som å vade."),
                ("Høydekurver", "Hver kurve er 5 m høyere eller lavere enn naboen. Tette kurver er bratt, glisne er slakt. En lukket ring er en topp, eller et søkk når den har små fallstreker innover. Stiplede hjelpekurver viser former i flatt terreng."),
                ("Løypa", "Starttrekant, nummererte ringer og dobbel ring for mål. Posten står midt i ringen. L viser postbeskrivelsene: koden og hvor på detaljen flagget står, for eksempel «Stein, nordsiden»."),
                ("Under løpet", "Kartet står i kolonnen til høyre, snudd så strekket går oppover. Enter sentrerer det. Ved start og post fjerner Mellomrom det; når du løper, ser du kartet bare mens du holder Mellomrom nede. Ctrl + ← → eller Q / E dreier kartet, Shift + piltaster ruller det, og 0 setter det tilbake på strekket."),
                ("Tommelen", "Tommelen står der du er ved hver post. Klikk på kartet der du tror du er, så flytter den seg dit. Flytt den ofte, som når du holder tommelen på kartet i virkeligheten."),
                ("Gaming / Jeg er O-Løper", "Gaming mode tilpasser kartet til hvert strekk, du kan zoome med hjulet, og J (juks) er lov, men teller i juksetallet. «Jeg er O-Løper» viser kartet i målestokken fra menyen uten zoom, som med kartet i hånda; der er det ingen juks, ingen rød pil, og strekklengdene vises ikke. Trærne stopper deg i begge, så du må løpe rundt stammene. Hvert tre du treffer vrir deg litt til den ene eller andre siden, så du må rette opp kursen etter kompasset.")
            }),
            ("Kompass", new[] {
                ("Nordlinjene", "De blå linjene på kartet peker mot nord. Kompassnåla peker langs dem."),
                ("Pilene nederst", "Den røde pila nederst viser kompasskursen fra tommelen til neste post, altså den siste kompasskursen du tok, ikke fra der du faktisk er. Den hvite viser hvor du ser. Snu deg til den hvite ligger over den røde. Pila vet ikke om vann, stup og grønt; det må du se på kartet."),
                ("Kompasset i hånda", "I «Jeg er O-Løper» er det fremme på start, ved hver post og når du flytter tommelen; K tar det bort og fram igjen. Snu deg med sidepilene til den røde nåla ligger i huset og det blir grønt. Da ser du mot posten. Når du løper, blir det et linjekompass nederst: hold den hvite over den røde, som er kursen fra tommelen."),
                ("Tommelkompasset", "K legger et kompass på kartet ved tommelen. Når nåla ligger langs nordlinjene, «rødt i hus», er kartet orientert: det som er til venstre på kartet, er til venstre for deg."),
                ("Avstand", "I Gaming mode står strekket i meter når du er ved posten, og I viser alle strekklengdene. I «Jeg er O-Løper» måler du selv: linjalen til høyre på kartet har et hakk for hver 100 m. Tenk på hvor lenge 100 m tar i farten din, så merker du når du har løpt for langt.")
            }),
            ("Råd", new[] {
                ("Orienter kartet", "Hold kartet slik at det stemmer med terrenget. Da er det lett å kjenne igjen det du ser rundt deg."),
                ("Planlegg baklengs", "Se først hvor posten står, og finn et tydelig punkt like ved, et angrepspunkt: stikryss, bekk, stup eller stor stein. Løp fort dit, og ta det siste korte stykket rolig med kompasset."),
                ("Ledelinjer", "Stier, bekker, myrkanter og stup er lette å følge. Ofte er det raskere å løpe lenger på sti enn rett gjennom skogen; tabellen i «Løpshastighet» viser hvor mye."),
                ("Oppfanger", "Finn noe tydelig bak posten, som en sti, bekk eller myr, som forteller at du har løpt for langt."),
                ("Sikt til siden", "Skal du til et punkt på en sti eller bekk, sikt litt til én side av det. Når du treffer stien, vet du hvilken vei du skal snu."),
                ("Grønt og bakker", "Tett skog og motbakker koster mye tid. Gå rundt når omveien er kort."),
                ("Når du har bommet", "Stopp. Se etter noe tydelig rundt deg og finn det på kartet. Finner du det ikke, gå tilbake til siste sikre punkt. J viser hvor du er, men øker juksetallet ditt; i resultatene slår færre juks alltid flere, og tiden avgjør ved likt juksetall. På tur er det gratis."),
                ("Lær av strekket", "Etter hver post kan du trykke S og se veien du løp mot den raskeste, med poeng for tid og veivalg.")
            }),
            ("Mer", new[] {
                ("Resultater", "Alle løpene dine vises løype for løype, raskest først. Klikk på område, løypetype eller spilltype for å snevre inn, og klikk igjen for å fjerne valget. Løp med juks står i rødt. Klikk på et løp for å se det igjen."),
                ("Tidtaking", "«Stopp klokka» lar klokka stå mens du ser på kartet på start og etter hver post. Klokka viser alltid konkurransetid, så du kommer i mål på omtrent samme tid uansett hvor fort du løper i spillet."),
                ("Pause og ny løype", "Esc gir pause. M åpner hovedmenyen, også fra pausen, og klokka står så lenge den er åpen. Ny løype eller annet kart velger du i løpsmenyen."),
                ("Grafikk", "Går spillet tregt, velg lavere grafikk i «Grafikk, kulisser og lyd».")
            })
        };
        /// <summary>
        /// English counterpart of GuideNo, with the same shape: five sections of 6, 6, 5, 8 and 4
        /// points, 29 points in all. Every point has the same position as in the Norwegian and
        /// Swedish guides, so the three arrays stay parallel section by section and point by point.
        /// The tuple element names Header, Title and Text are part of the field's type, so code can
        /// read them by name instead of Item1 and Item2.
        /// </summary>
        static readonly (string Header, (string Title, string Text)[] Points)[] GuideEn = {
            ("Getting started", new[] {
                ("The aim", "Run from the start triangle through all the controls, in the right order, to the finish, as fast as you can. The game never shows where you are: you find your way with map and compass, as in real orienteering."),
                ("Choose a walk or a course", "In the race menu you first choose the mode. Walk: a quiet hike with no clock on one of the ten map areas, with a map and no compass. Find the 5 places marked with a blue ring; a yellow trail shows where you have walked. If you are new, start here. Run a real virtual orienteering race: a race against the clock on one of the five fixed maps or your own (places 6–10), with the course type and difficulty you choose. Set the course yourself: choose a map, and click the start, the controls and the finish yourself, as a course setter, and give the course a name. Run your own course: choose one of the courses you have set, and run it. Race on Steam: five new courses every Friday at 09:00 Norwegian time, one on each of the five fixed maps, the same for everyone, and your time goes on the Steam leaderboard."),
                ("Before the start", "The map with the course in purple is shown. Study it as long as you like. «Gaming mode» or «I'm an orienteer» is the last choice on the page where you choose the map. The clock starts when you press the forward arrow or W."),
                ("Moving", "↑ / W runs, ↓ / S walks backwards, ← / A and → / D turn. Hold the left mouse button in the terrain to look round. All the keys are listed under «Mouse / Keyboard commands»."),
                ("Punching", "The controls are orange and white flags. The electronic chip punches by itself when you are within 4 m: the right control gives a yellow ring. A wrong control gives a red ring and an alarm with its code; compare it with the code in the control descriptions (L)."),
                ("Speed", "Choose the speed in the menu. At 5:00 /km you run at real speed; faster makes a course take minutes instead of half an hour. Ctrl + ↑ ↓ changes the speed on the way.")
            }),
            ("The map", new[] {
                ("The colours", "White is easy forest, yellow open land and green dense forest, which is slow and hard to see through. Blue is water, streams and marsh (blue hatching). Brown is contours, re-entrants and knolls. Black is paths, boulders and cliffs; small black dots are scree, as slow as wading."),
                ("Contours", "Each contour is 5 m higher or lower than the next. Close contours are steep, wide ones gentle. A closed ring is a top, or a depression when it has small ticks pointing inwards. Dashed form lines show shapes in flat terrain."),
                ("The course", "Start triangle, numbered circles and a double circle for the finish. The control is in the middle of the circle. L shows the control descriptions: the code and where on the feature the flag is, for example «Boulder, north side»."),
                ("While running", "The map stands in the column on the right, turned so the leg points up. Enter centres it. At the start and a control Space hides it; while you run, you see the map only while you hold Space down. Ctrl + ← → or Q / E turns the map, Shift + arrow keys scroll it, and 0 puts it back on the leg."),
                ("The thumb", "The thumb stands where you are at each control. Click on the map where you think you are, and it moves there. Move it often, as you keep your thumb on the map in real life."),
                ("Gaming / I'm an orienteer", "Gaming mode fits the map to each leg, you can zoom with the wheel, and J (cheating) is allowed, but it counts in the cheat count. «I'm an orienteer» shows the map at the scale from the menu without zoom, as with the map in your hand; there is no cheating, no red arrow, and the leg lengths are not shown. The trees stop you in both, so you must run round the trunks. Each tree you hit turns you a little to one side or the other, so you must set your course again by the compass.")
            }),
            ("Compass", new[] {
                ("North lines", "The blue lines on the map point north. The compass needle points along them."),
                ("The arrows below", "The red arrow at the bottom shows the compass bearing from the thumb to the next control, that is the last bearing you took, not from where you really are. The white one shows where you are looking. Turn until the white lies over the red. The arrow knows nothing of water, cliffs and green; that you must see on the map."),
                ("Compass in your hand", "In «I'm an orienteer» it is out at the start, at each control and when you move the thumb; K puts it away and back. Turn with the side arrows until the red needle is in the housing and it turns green. Then you are facing the control. As you run it becomes a compass bar at the bottom: keep the white over the red, the bearing from the thumb."),
                ("Thumb compass", "K puts a compass on the map by the thumb. When the needle lies along the north lines, «red in the shed», the map is oriented: what is to the left on the map is to your left."),
                ("Distance", "In Gaming mode the leg's length in metres is shown at each control, and I shows all the leg lengths. In «I'm an orienteer» you measure it yourself: the ruler on the right of the map has a mark every 100 m. Think of how long 100 m takes at your speed, and you will notice when you have run too far.")
            }),
            ("Tips", new[] {
                ("Orient the map", "Hold the map so it matches the terrain. Then it is easy to recognise what you see around you."),
                ("Plan backwards", "First see where the control is, and find a clear point close by, an attack point: a path junction, stream, cliff or big boulder. Run fast there, and take the last short bit carefully with the compass."),
                ("Handrails", "Paths, streams, marsh edges and cliffs are easy to follow. It is often faster to run further on a path than straight through the forest; the table under «Running speed» shows how much."),
                ("Catching feature", "Find something clear beyond the control, such as a path, stream or marsh, that tells you that you have gone too far."),
                ("Aim off", "If you are heading for a point on a path or stream, aim a little to one side of it. When you reach the path, you know which way to turn."),
                ("Green and hills", "Dense forest and climbs cost a lot of time. Go round when the detour is short."),
                ("When you are lost", "Stop. Look for something clear around you and find it on the map. If you cannot, go back to the last point you were sure of. J shows where you are, but raises your cheat count; in the results fewer cheats always beat more, and the time decides between equal counts. On a walk it is free."),
                ("Learn from the leg", "After each control you can press S and see the way you ran against the fastest, with scores for time and route choice.")
            }),
            ("More", new[] {
                ("Results", "All your runs show course by course, the fastest first. Click an area, a course type or a mode to narrow down, and again to remove it. Runs with cheating are in red. Click a run to see it again."),
                ("Timing", "«Stop the clock» holds the clock while you study the map at the start and after each control. The clock always shows race time, so you finish in about the same time however fast you run in the game."),
                ("Pause and new course", "Esc pauses. M opens the main menu, also from the pause, and the clock stands still while it is open. A new course or another map you choose in the race menu."),
                ("Graphics", "If the game runs slowly, choose lower graphics in «Graphics, scenery and sound».")
            })
        };
        /// <summary>
        /// Swedish guide with the same five sections and 6, 6, 5, 8 and 4 points as the other two
        /// languages. Adding or removing a point here without doing the same in GuideNo and GuideEn
        /// would leave the languages with sections of different lengths.
        /// </summary>
        static readonly (string Header, (string Title, string Text)[] Points)[] GuideSv = {
            ("Kom igång", new[] {
                ("Målet", "Spring från starttriangeln via alla kontroller, i rätt ordning, till mål, så fort du kan. Spelet visar aldrig var du är: du hittar fram med karta och kompass, som i riktig orientering."),
                ("Välj promenad eller bana", "I loppmenyn väljer du först läge. Promenad: en lugn vandring utan klocka på ett av de tio kartområdena, med karta och utan kompass. Hitta de 5 platserna markerade med blå ring; ett gult spår visar var du har gått. Är du ny, börja här. Spring ett riktigt virtuellt O-lopp: ett lopp med klocka på en av de fem fasta kartorna eller dina egna (plats 6–10), med bantyp och svårighetsgrad du väljer. Lägg banan själv: välj karta, och klicka ut start, kontroller och mål själv, som en banläggare, och ge banan ett namn. Spring din egen bana: välj en av banorna du har lagt, och spring den. Tävling på Steam: fem nya banor varje fredag kl. 09:00 norsk tid, en på var och en av de fem fasta kartorna, lika för alla, och din tid hamnar på topplistan på Steam."),
                ("Före start", "Kartan med banan i lila visas. Studera den så länge du vill. «Gaming mode» eller «Jag är orienterare» väljer du som sista val på sidan där du väljer karta. Klockan startar när du trycker framåtpil eller W."),
                ("Röra dig", "↑ / W springer, ↓ / S går bakåt, ← / A och → / D vänder. Håll vänster musknapp i terrängen för att se dig omkring. Alla tangenter står i «Mus / Tangentbordskommandon»."),
                ("Stämpling", "Kontrollerna är orange och vita skärmar. Den elektroniska brickan stämplar av sig själv när du är inom 4 m: rätt kontroll ger en gul ring. Fel kontroll ger en röd ring och larm med kontrollkoden; jämför med koden i kontrollbeskrivningen (L)."),
                ("Fart", "Välj hastighet i menyn. Med 5:00 /km springer du i verklig fart; snabbare gör att en bana tar minuter i stället för en halvtimme. Ctrl + ↑ ↓ ändrar farten under loppet.")
            }),
            ("Kartan", new[] {
                ("Färgerna", "Vitt är lättlöpt skog, gult öppen mark och grönt tät skog, som är långsam och har kort sikt. Blått är vatten, bäckar och myr (blå raster). Brunt är höjdkurvor, svackor och kullar. Svart är stigar, stenar och stup; små svarta prickar är stenur, lika långsamt som att vada."),
                ("Höjdkurvor", "Varje kurva är 5 m högre eller lägre än grannen. Täta kurvor är brant, glesa är flackt. En sluten ring är en topp, eller en sänka när den har små streck inåt. Streckade hjälpkurvor visar former i flack terräng."),
                ("Banan", "Starttriangel, numrerade ringar och dubbelring för mål. Kontrollen står mitt i ringen. L visar kontrollbeskrivningarna: koden och var på objektet skärmen står, till exempel «Sten, norra sidan»."),
                ("Under loppet", "Kartan står i kolumnen till höger, vriden så att sträckan går uppåt. Enter centrerar den. Vid start och kontroll tar Mellanslag bort den; när du springer ser du kartan bara medan du håller Mellanslag nedtryckt. Ctrl + ← → eller Q / E vrider kartan, Shift + piltangenter rullar den, och 0 ställer den tillbaka på sträckan."),
                ("Tummen", "Tummen står där du är vid varje kontroll. Klicka på kartan där du tror att du är, så flyttar den sig dit. Flytta den ofta, som när du håller tummen på kartan i verkligheten."),
                ("Gaming / Jag är orienterare", "Gaming mode anpassar kartan till varje sträcka, du kan zooma med hjulet, och J (fusk) är tillåtet, men räknas i fusktalet. «Jag är orienterare» visar kartan i skalan från menyn utan zoom, som med kartan i handen; där finns inget fusk, ingen röd pil, och sträcklängderna visas inte. Träden stoppar dig i båda, så du måste springa runt stammarna. Varje träd du träffar vrider dig lite åt ena eller andra sidan, så du måste rätta kursen efter kompassen.")
            }),
            ("Kompass", new[] {
                ("Nordlinjerna", "De blå linjerna på kartan pekar mot norr. Kompassnålen pekar längs dem."),
                ("Pilarna längst ner", "Den röda pilen längst ner visar kompasskursen från tummen till nästa kontroll, alltså den senaste kompasskursen du tog, inte från där du faktiskt är. Den vita visar var du tittar. Vänd dig tills den vita ligger över den röda. Pilen vet inget om vatten, stup och grönt; det måste du se på kartan."),
                ("Kompassen i handen", "I «Jag är orienterare» är den framme vid start, vid varje kontroll och när du flyttar tummen; K tar bort den och fram igen. Vänd dig med sidopilarna tills den röda nålen ligger i huset och det blir grönt. Då ser du mot kontrollen. När du springer blir den en linjekompass längst ner: håll den vita över den röda, kursen från tummen."),
                ("Tumkompassen", "K lägger en kompass på kartan vid tummen. När nålen ligger längs nordlinjerna, «rött i huset», är kartan orienterad: det som är till vänster på kartan är till vänster om dig."),
                ("Avstånd", "I Gaming mode står sträckan i meter när du är vid kontrollen, och I visar alla sträcklängder. I «Jag är orienterare» mäter du själv: linjalen till höger på kartan har ett streck för varje 100 m. Tänk på hur länge 100 m tar i din fart, så märker du när du har sprungit för långt.")
            }),
            ("Råd", new[] {
                ("Orientera kartan", "Håll kartan så att den stämmer med terrängen. Då är det lätt att känna igen det du ser omkring dig."),
                ("Planera baklänges", "Se först var kontrollen står, och hitta en tydlig punkt strax intill, en anfallspunkt: stigkorsning, bäck, stup eller stor sten. Spring fort dit, och ta den sista korta biten lugnt med kompassen."),
                ("Ledstänger", "Stigar, bäckar, myrkanter och stup är lätta att följa. Ofta är det snabbare att springa längre på stig än rakt genom skogen; tabellen i «Löphastighet» visar hur mycket."),
                ("Uppfångare", "Hitta något tydligt bakom kontrollen, som en stig, bäck eller myr, som säger att du har sprungit för långt."),
                ("Sikta åt sidan", "Ska du till en punkt på en stig eller bäck, sikta lite åt ena sidan av den. När du träffar stigen vet du åt vilket håll du ska vända."),
                ("Grönt och backar", "Tät skog och uppförsbackar kostar mycket tid. Gå runt när omvägen är kort."),
                ("När du har bommat", "Stanna. Leta efter något tydligt omkring dig och hitta det på kartan. Hittar du det inte, gå tillbaka till den senaste säkra punkten. J visar var du är, men ökar ditt fusktal; i resultaten slår färre fusk alltid fler, och tiden avgör vid lika fusktal. På promenad är det gratis."),
                ("Lär av sträckan", "Efter varje kontroll kan du trycka S och se vägen du sprang mot den snabbaste, med poäng för tid och vägval.")
            }),
            ("Mer", new[] {
                ("Resultat", "Alla dina lopp visas bana för bana, snabbast först. Klicka på område, bantyp eller speltyp för att begränsa, och klicka igen för att ta bort valet. Lopp med fusk står i rött. Klicka på ett lopp för att se det igen."),
                ("Tidtagning", "«Stoppa klockan» låter klockan stå medan du tittar på kartan vid start och efter varje kontroll. Klockan visar alltid tävlingstid, så du går i mål på ungefär samma tid oavsett hur fort du springer i spelet."),
                ("Paus och ny bana", "Esc ger paus. M öppnar huvudmenyn, även från pausen, och klockan står så länge den är öppen. Ny bana eller en annan karta väljer du i loppmenyn."),
                ("Grafik", "Går spelet långsamt, välj lägre grafik i «Grafik, kulisser och ljud».")
            })
        };

        /// <summary>
        /// A flat list of ten (Title, Text) pairs, unlike the guide, which groups its points under
        /// section headers. The commas on their own lines are only layout; each parenthesised pair
        /// is one array element.
        /// </summary>
        static readonly (string Title, string Text)[] TipsNo = {
            ("Orienter kartet", "Hold alltid kartet slik at det stemmer med terrenget, med nord på kartet mot nord. Snur du deg, snur du kartet. Da ligger stien som går til venstre på kartet, også til venstre for deg, og det du ser rundt deg, blir lett å kjenne igjen."),
            ("Tommelen på kartet", "Hold tommelen der du er, og flytt den etter hvert som du løper. Da finner du deg selv på kartet med et blikk, og slipper å lete hver gang du ser ned.")
            ,
            ("Planlegg baklengs", "Begynn ved posten, ikke ved der du står. Se hvor den står, og finn et tydelig punkt like ved, et angrepspunkt: et stikryss, en bekk, et stup eller en stor stein. Løp fort dit, og ta det siste korte stykket rolig med kompasset.")
            ,
            ("Ledelinjer", "Stier, bekker, myrkanter, gjerder og stup er lette å følge. Bruk dem. Ofte er det raskere å løpe et stykke lenger på sti enn rett gjennom skogen, og du vet hele tiden hvor du er.")
            ,
            ("Oppfanger", "Finn noe tydelig bak posten, som en sti, en bekk eller en myr. Kommer du dit, vet du at du har løpt for langt, og du har et sikkert sted å regne fra.")
            ,
            ("Sikt til siden", "Skal du til et punkt på en sti eller en bekk, så sikt bevisst litt til den ene siden av det. Når du treffer stien, vet du hvilken vei du skal snu. Sikter du rett på, vet du ikke det.")
            ,
            ("Grønt og bakker", "Tett skog og motbakker koster mye tid og krefter. Gå rundt når omveien er kort, og følg helst høydekurvene framfor å gå opp og ned igjen.")
            ,
            ("Fart etter sikkerhet", "Løp fort når du har en sikker ledelinje å følge, og sakk ned når du nærmer deg posten. Det er bedre å bruke ti sekunder på å se på kartet enn å bomme med to minutter.")
            ,
            ("Når du har bommet", "Stopp. Ikke løp videre på måfå. Se etter noe tydelig rundt deg, og finn det på kartet. Finner du det ikke, gå tilbake til siste punkt der du visste hvor du var, og begynn derfra.")
            ,
            ("Lær av løpet", "Når du er i mål, gå gjennom løpet strekk for strekk. Se hvor du mistet tid, og hva du kunne gjort annerledes. Snakk med de andre om veivalgene. Det er der du blir god.")
        };
        /// <summary>
        /// English tips: ten pairs in the same order as TipsNo, so position i is the same tip in
        /// both languages. For example, index 7 is "Speed by certainty" here and "Fart etter
        /// sikkerhet" in Norwegian.
        /// </summary>
        static readonly (string Title, string Text)[] TipsEn = {
            ("Orient the map", "Always hold the map so it matches the terrain, with north on the map to the north. When you turn, turn the map. Then the path going left on the map is on your left too, and what you see round you is easy to recognise."),
            ("Thumb on the map", "Keep your thumb where you are, and move it as you run. Then you find yourself on the map at a glance, and need not search every time you look down.")
            ,
            ("Plan backwards", "Start at the control, not where you stand. See where it is, and find a clear point close by, an attack point: a path junction, a stream, a cliff or a big boulder. Run fast there, and take the last short bit calmly with the compass.")
            ,
            ("Handrails", "Paths, streams, marsh edges, fences and cliffs are easy to follow. Use them. It is often faster to run a bit further on a path than straight through the forest, and you know all the time where you are.")
            ,
            ("Catching feature", "Find something clear behind the control, like a path, a stream or a marsh. If you get there, you know you have run too far, and you have a sure place to count from.")
            ,
            ("Aim off", "If you are heading for a point on a path or a stream, aim on purpose a little to one side of it. When you hit the path, you know which way to turn. If you aim straight at it, you don't.")
            ,
            ("Green and hills", "Dense forest and uphills cost a lot of time and strength. Go round when the detour is short, and rather follow the contours than go up and down again.")
            ,
            ("Speed by certainty", "Run fast when you have a sure handrail to follow, and slow down as you near the control. It is better to spend ten seconds reading the map than to lose two minutes on a mistake.")
            ,
            ("When you are lost", "Stop. Don't run on at random. Look for something clear round you, and find it on the map. If you can't, go back to the last point where you knew where you were, and start from there.")
            ,
            ("Learn from the race", "When you finish, go through the race leg by leg. See where you lost time, and what you could have done differently. Talk route choices over with the others. That is where you get good.")
        };
        /// <summary>
        /// Swedish tips: ten pairs in the same order as the Norwegian and English lists. Index 9 is
        /// "Lär av loppet", matching "Lær av løpet" and "Learn from the race".
        /// </summary>
        static readonly (string Title, string Text)[] TipsSv = {
            ("Orientera kartan", "Håll alltid kartan så att den stämmer med terrängen, med norr på kartan mot norr. Vänder du dig, vänder du kartan. Då ligger stigen som går åt vänster på kartan också till vänster om dig, och det du ser omkring dig blir lätt att känna igen."),
            ("Tummen på kartan", "Håll tummen där du är, och flytta den medan du springer. Då hittar du dig själv på kartan med en blick, och slipper leta varje gång du tittar ner.")
            ,
            ("Planera baklänges", "Börja vid kontrollen, inte där du står. Se var den står, och hitta en tydlig punkt nära, en anfallspunkt: en stigkorsning, en bäck, ett stup eller en stor sten. Spring fort dit, och ta den sista korta biten lugnt med kompassen.")
            ,
            ("Ledstänger", "Stigar, bäckar, myrkanter, staket och stup är lätta att följa. Använd dem. Ofta är det snabbare att springa en bit längre på stig än rakt genom skogen, och du vet hela tiden var du är.")
            ,
            ("Uppfångare", "Hitta något tydligt bakom kontrollen, som en stig, en bäck eller en myr. Kommer du dit, vet du att du har sprungit för långt, och du har en säker plats att räkna från.")
            ,
            ("Sikta åt sidan", "Ska du till en punkt på en stig eller en bäck, sikta medvetet lite åt ena sidan av den. När du träffar stigen vet du åt vilket håll du ska vända. Siktar du rakt på vet du inte det.")
            ,
            ("Grönt och backar", "Tät skog och uppförsbackar kostar mycket tid och kraft. Gå runt när omvägen är kort, och följ hellre höjdkurvorna än att gå upp och ner igen.")
            ,
            ("Fart efter säkerhet", "Spring fort när du har en säker ledstång att följa, och sakta ner när du närmar dig kontrollen. Det är bättre att lägga tio sekunder på att läsa kartan än att bomma två minuter.")
            ,
            ("När du har bommat", "Stanna. Spring inte vidare på måfå. Leta efter något tydligt omkring dig, och hitta det på kartan. Hittar du det inte, gå tillbaka till den senaste punkten där du visste var du var, och börja därifrån.")
            ,
            ("Lär av loppet", "När du är i mål, gå igenom loppet sträcka för sträcka. Se var du förlorade tid, och vad du kunde ha gjort annorlunda. Prata vägval med de andra. Det är där du blir bra.")
        };

        // The map-making steps and their default times.
        static readonly string[] MakingSteps = { "Former åser", "Lar vannet", "Legger ut koller", "Fyller putter", "Former søkk", "Lager bekker", "Planter skog", "Blåser berget", "Legger stier", "Setter opp trærne", "Maler terrenget" };
        /// <summary>
        /// The initializer mixes decimal literals with the integer literal 4, which C# converts
        /// implicitly to 4.0 because the array type is double[]. The field is readonly, but its
        /// elements can be written, so any code that records new times into this array changes the
        /// defaults for the rest of the run.
        /// </summary>
        static readonly double[] DefaultStepTimes = { 0.92, 2.31, 0.06, 1.11, 0.11, 2.54, 0.4, 0.36, 0.91, 0.38, 0.59, 4 };

        /// <summary>The weathers the menu offers, one of each, with null last.</summary>
        public static readonly Weather.Kind?[] WeatherChoices = { Weather.Kind.Clear, Weather.Kind.Sunrise, Weather.Kind.Dusk, Weather.Kind.Night, Weather.Kind.Snow, Weather.Kind.Rain, Weather.Kind.HeavyRain, Weather.Kind.LightDrizzle, Weather.Kind.Drizzle, Weather.Kind.Hail, Weather.Kind.Fog, Weather.Kind.ThickFog, Weather.Kind.SeaFog, null };

        /// <summary>
        /// A mutable static that starts at -1 and keeps whatever value is last assigned to it for
        /// the life of the type, shared by every menu drawing call.
        /// </summary>
        static int toppturBackdrop = -1;
        /// <summary>
        /// Three Rects that start as all-zero structs. Rect.Contains tests x &gt;= xMin and x &lt;
        /// xMax, so a zero-width Rect contains no point: until the drawing code fills an entry, hit
        /// tests against it never succeed. The array is static, so the values written during one
        /// frame remain available to later frames.
        /// </summary>
        static readonly Rect[] pauseRects = new Rect[3];

        /// <summary>One rect per line of the result list.</summary>
        public static Rect[] ResultRows = new Rect[0];

        /// <summary>
        /// Color32 converts implicitly to Color by dividing each channel by 255: this gives about
        /// (0.863, 0.118, 0.118) with alpha 70/255 ≈ 0.275, a mostly see-through red fill.
        /// </summary>
        static readonly Color AvoidFill = new Color32(220, 30, 30, 70);
        /// <summary>
        /// A darker red than AvoidFill, with alpha 230/255 ≈ 0.902, so edges drawn with it stay
        /// nearly opaque over the translucent fill.
        /// </summary>
        static readonly Color AvoidEdge = new Color32(200, 20, 20, 230);
        /// <summary>
        /// Opaque off-white: 248, 246 and 238 become about 0.973, 0.965 and 0.933, with alpha 255
        /// giving 1.0, so anything drawn with it fully hides what lies beneath.
        /// </summary>
        static readonly Color Cover = new Color32(248, 246, 238, 255);
        /// <summary>
        /// Opaque purple, with red 190/255 ≈ 0.745, green 40/255 ≈ 0.157 and blue 170/255 ≈ 0.667.
        /// </summary>
        static readonly Color OwnPurple = new Color32(190, 40, 170, 255);
        /// <summary>
        /// The same RGB as OwnPurple but with alpha 120/255 ≈ 0.47, so the purple is drawn at about
        /// half strength.
        /// </summary>
        static readonly Color OwnHover = new Color32(190, 40, 170, 120);
        /// <summary>
        /// Holds exactly the same values as Cover. Because it is a separate field, changing either
        /// colour leaves the other unchanged.
        /// </summary>
        static readonly Color OwnCover = new Color32(248, 246, 238, 255);
    }
}
