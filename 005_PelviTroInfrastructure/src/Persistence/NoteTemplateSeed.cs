/*
 * Fills an empty note-template table with five fixed dental note templates. Each has an Albanian
 * display name, a sort position from 1 to 5, and the same note text in Albanian (BodySq) and
 * English (BodyEn). Seed checks for any existing row first, so it can run on every startup and
 * adds the set only once. All five are staged in one AddRange and written by one SaveChanges, so
 * they are committed together or not at all.
 */
using PelviTro.Domain.Clinical;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>Idempotent seed of dental clinical-note templates (only when none exist) — Albanian-first, realistic.</summary>
public static class NoteTemplateSeed
{
    public static void Seed(PelviTroDbContext db)
    {
        // A single existing template of any origin skips the whole seed. There is no per-row
        // check, so a table that already holds even one template gets none of these five.
        if (db.NoteTemplates.Any()) return;

        // The endodontic and crown templates contain '__' placeholders for the tooth number, and
        // the crown one also for the shade, in both language bodies. Only the name is
        // single-language.
        db.NoteTemplates.AddRange(
            new NoteTemplate
            {
                Name = "Ekzaminim klinik", SortOrder = 1,
                BodySq = "Ekzaminim i plotë oral i kryer. Indet e buta brenda kufijve normalë. Pa ënjtje apo limfadenopati. Higjiena orale e pranueshme. Restaurimet ekzistuese të paprekura. Rekomandohet: pastrim guri dhe rikontroll pas 6 muajsh.",
                BodyEn = "Comprehensive oral exam completed. Soft tissues within normal limits. No swelling or lymphadenopathy. Oral hygiene fair. Existing restorations intact. Recommended: scaling and 6-month recall.",
            },
            new NoteTemplate
            {
                Name = "Udhëzime pas ndërhyrjes", SortOrder = 2,
                BodySq = "Mos hani derisa të kalojë mpirja. Kafshoni butësisht garzën për 30 minuta. Pa shpëlarje për 24 orë, pastaj shpëlarje me ujë të ngrohtë me kripë. Shmangni duhanin dhe ushqimet e forta. Merrni analgjetikët sipas përshkrimit. Telefononi klinikën nëse gjakderdhja ose ënjtja keqësohet.",
                BodyEn = "Avoid eating until numbness wears off. Bite gently on gauze for 30 minutes. No rinsing for 24 hours, then warm salt-water rinses. Avoid smoking and hard foods. Take prescribed analgesics as directed. Call the clinic if bleeding or swelling worsens.",
            },
            new NoteTemplate
            {
                Name = "Shënim trajtimi kanalar (RCT)", SortOrder = 3,
                BodySq = "Trajtim endodontik, dhëmbi __. Izolim me digë gome. Kaviteti i hyrjes i përgatitur. Gjatësia e punës e konfirmuar me apex lokator dhe radiografi. Kanalet të pastruara dhe formuara, larë me NaOCl. Mbushje me guta-perka dhe sealer. Restaurim i përkohshëm i vendosur. Këshillohet kurorë.",
                BodyEn = "Endodontic treatment, tooth __. Rubber dam isolation. Access cavity prepared. Working length confirmed by apex locator and radiograph. Canals cleaned and shaped, irrigated with NaOCl. Obturation with gutta-percha and sealer. Temporary restoration placed. Crown advised.",
            },
            new NoteTemplate
            {
                Name = "Përgatitje kurore", SortOrder = 4,
                BodySq = "Dhëmbi __ i përgatitur për kurorë të plotë. Ngjyra e zgjedhur: __. Filli i tërheqjes i vendosur, marrje e gjurmës finale. Kurorë e përkohshme e bërë dhe e çimentuar. Okluzioni i kontrolluar. Pacienti i këshilluar për kujdesin e të përkohshmes. Provë në vizitën e ardhshme.",
                BodyEn = "Tooth __ prepared for full-coverage crown. Shade selected: __. Retraction cord placed, final impression taken. Temporary crown fabricated and cemented. Occlusion checked. Patient advised on care of temporary. Try-in at next visit.",
            },
            new NoteTemplate
            {
                Name = "Rikontroll / Recall", SortOrder = 5,
                BodySq = "Vizitë rutinë rikontrolli. Ekzaminim dhe profilaksi të kryera. Pa karies të ri. Udhëzime të përforcuara për higjienën orale. Rikontrolli i ardhshëm pas 6 muajsh. Radiografi bitewing për vizitën e ardhshme.",
                BodyEn = "Routine recall visit. Exam and prophylaxis performed. No new caries detected. Reinforced oral hygiene instructions. Next recall in 6 months. Bitewing radiographs due next visit.",
            });

        // Nothing reaches the database before this call. If it throws, a later Seed on a fresh
        // context finds the table still empty and tries all five again.
        db.SaveChanges();
    }
}
