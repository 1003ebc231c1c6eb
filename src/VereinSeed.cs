/*
 * Supplies five German starter templates as tuples of title, kind, subject and body. Two are
 * consent documents of kind document, two are meeting agendas of kind agenda, and one is a minutes
 * form of kind minutes.
 */
namespace NorreRo.Plugin.Verein;

/// <summary>
/// The bodies use \r\n line breaks and contain placeholders in double braces: {{verein}} in both
/// consent texts, {{jahr}} in the general meeting subject, and {{titel}}, {{termin}}, {{ort}} and
/// {{tagesordnung}} in the minutes. Nothing in this class fills them, so code that uses Templates
/// must substitute them. The board meeting agenda has six numbered points and the general meeting
/// agenda ten, starting with the quorum check. Both consent texts end with a note asking the club
/// to adapt and check them before publishing. The minutes form ends with signature lines for the
/// chair and the minute-taker.
/// </summary>
public static class VereinSeed
{
    /// <summary>Vorlagen: Titel, Art, Betreff, Inhalt.</summary>
    public static readonly (string title, string kind, string subject, string body)[] Templates = new(string, string, string, string)[5]
    {
        (
            "Einwilligung Datenschutz (Mitgliederdaten)",
            "document",
            "Einwilligung in die Verarbeitung meiner Daten",
            "Liebe Mitglieder,\r\n\r\nfür die Vereinsarbeit verarbeitet {{verein}} personenbezogene Daten seiner Mitglieder: Name, Anschrift, Geburtsdatum, Telefonnummer, E-Mail-Adresse, Eintrittsdatum und Funktionen im Verein. Die Daten werden nur für Zwecke des Vereins genutzt (Mitgliederverwaltung, Einladungen, Beiträge, Organisation von Veranstaltungen) und nicht an Dritte weitergegeben, außer wenn das für die Vereinsarbeit nötig ist (z. B. an einen Dachverband) oder gesetzlich vorgeschrieben ist.\r\n\r\nIm Mitgliederbereich der Website sehen die anderen Mitglieder deinen Namen und deine Rolle; der Vorstand sieht zusätzlich deine Kontaktdaten und deine Bestätigungen.\r\n\r\nDu kannst jederzeit Auskunft über deine gespeicherten Daten verlangen sowie ihre Berichtigung oder Löschung, soweit keine Aufbewahrungspflichten entgegenstehen. Eine Einwilligung kannst du jederzeit für die Zukunft widerrufen – eine kurze Nachricht an den Vorstand genügt.\r\n\r\nMit meiner Bestätigung stimme ich der Verarbeitung meiner Daten wie beschrieben zu.\r\n\r\n(Vorlage – bitte vor dem Veröffentlichen an euren Verein anpassen und prüfen.)"
        ),
        (
            "Einwilligung Fotos und Videos",
            "document",
            "Einwilligung zur Veröffentlichung von Fotos und Videos",
            "{{verein}} möchte das Vereinsleben zeigen – auf der Website, in sozialen Netzwerken (z. B. Instagram, Facebook), in der Presse und in Vereinsdrucksachen.\r\n\r\nIch bin damit einverstanden, dass Fotos und Videos, auf denen ich zu erkennen bin und die bei Veranstaltungen, Auftritten, Spielen und Vereinsterminen entstehen, für diese Zwecke veröffentlicht werden dürfen. Mein Name wird dabei nur genannt, wenn ich zustimme.\r\n\r\nMir ist bewusst, dass im Internet veröffentlichte Bilder weltweit abrufbar sind und von Dritten kopiert werden können. Ich kann diese Einwilligung jederzeit für die Zukunft widerrufen; Bilder auf der Website und in den Kanälen des Vereins werden dann entfernt, bereits gedruckte Veröffentlichungen bleiben unberührt.\r\n\r\nFür Kinder und Jugendliche unter 16 Jahren bestätigt ein Erziehungsberechtigter.\r\n\r\n(Vorlage – bitte vor dem Veröffentlichen an euren Verein anpassen und prüfen.)"
        ),
        (
            "Tagesordnung Vorstandssitzung",
            "agenda",
            "Vorstandssitzung",
            "1. Begrüßung und Feststellung der Beschlussfähigkeit\r\n2. Protokoll der letzten Sitzung\r\n3. Berichte (Vorsitz, Kasse, Schriftführung)\r\n4. Termine und Veranstaltungen\r\n5. Anträge und Beschlüsse\r\n6. Verschiedenes"
        ),
        (
            "Tagesordnung Mitgliederversammlung",
            "agenda",
            "Mitgliederversammlung {{jahr}}",
            "1. Begrüßung und Feststellung der ordnungsgemäßen Einladung und Beschlussfähigkeit\r\n2. Genehmigung der Tagesordnung\r\n3. Bericht des Vorstands\r\n4. Bericht der Kasse\r\n5. Bericht der Kassenprüfer\r\n6. Entlastung des Vorstands\r\n7. Wahlen\r\n8. Anträge\r\n9. Termine und Ausblick\r\n10. Verschiedenes"
        ),
        (
            "Protokoll",
            "minutes",
            "Protokoll",
            "Protokoll: {{titel}}\r\nDatum und Uhrzeit: {{termin}}\r\nOrt: {{ort}}\r\n\r\nAnwesend:\r\nEntschuldigt:\r\nSitzungsleitung:\r\nProtokoll:\r\n\r\nTagesordnung:\r\n{{tagesordnung}}\r\n\r\nVerlauf und Beschlüsse:\r\nTOP 1:\r\nTOP 2:\r\n\r\nEnde der Sitzung:\r\n\r\n______________________          ______________________\r\nSitzungsleitung                 Protokoll"
        )
    };
}
