/*
 * Supplies two fixed sets of short German status lines, one for installing and one for
 * uninstalling. Both are static arrays, so callers pick entries by index and must keep that index
 * within the chosen array's own length.
 */
namespace EmberSetup
{
    public static class Jokes
    {
        /// <summary>
        /// Install lines, 22 entries, so valid indexes run 0 to 21. Readonly fixes only the array
        /// reference; the elements themselves can still be overwritten.
        /// </summary>
        public static readonly string[] Install =
        {
            "Rettung der Erde wird eingeleitet …",
            "Werbebanner werden in den Ofen geschoben …",
            "Ein Huan ist nie alleine – Huan bekommt Gesellschaft …",
            "RAM wird liebevoll gestreichelt …",
            "Tracker werden auf eine einsame Insel geschickt …",
            "Tabs bekommen ihren Schlafanzug …",
            "Opera GX wird höflich gebeten, Platz zu machen …",
            "Flammen werden angezündet 🔥 …",
            "Dem Prozessor wird ein Kaffee gekocht …",
            "Pixel werden auf Hochglanz poliert …",
            "Pop-ups werden in den Keller gesperrt …",
            "Eisbären werden über die Rettung informiert …",
            "Huan wurde informiert. Huan freut sich.",
            "Die Erde atmet erleichtert auf …",
            "uBlock wird schon mal warmgekocht …",
            "Der Mond wird für den Dunkelmodus abgestaubt 🌙 …",
            "Downloads lernen, ordentlich anzustehen …",
            "Weiße Webseiten bekommen eine Sonnenbrille …",
            "Ecken werden liebevoll abgerundet …",
            "Knöpfe machen eine kleine Diät …",
            "Kakalak packt beim Einzug mit an 🪳 …",
            "🐒 SOS Affen-Alarm! … Fehlalarm, die Installation läuft.",
        };

        /// <summary>
        /// Uninstall lines, only 5 entries (indexes 0 to 4), so an index that is valid for Install
        /// cannot be reused here unchecked.
        /// </summary>
        public static readonly string[] Uninstall =
        {
            "Huan wird getröstet …",
            "Werbebanner jubeln leise im Hintergrund …",
            "Die Erde hält kurz den Atem an …",
            "Flammen werden vorsichtig ausgepustet …",
            "Huan ist nicht alleine. Huan ist nie alleine.",
        };
    }
}
