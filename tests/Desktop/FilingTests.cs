/*
 * Tests the filing forms on their own, built directly with delegates for the certificate, signing
 * and registry lookup instead of being opened from the main window. One fixed office value goes to
 * every form, and drafts are written into a fresh Archivio under the name given by
 * NewCaseFilingForm.NomeBozza, so the new-case form resumes from them. Controls are found by name,
 * by label inside the "campi" panel, or by button text. Tests move through the steps with "avanti"
 * and read the "stato" and "busta" texts. The envelope test signs with a real session opened from
 * the shared fixture.
 */
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using PctCore;
using PctCore.Dati;
using PctCore.Deposito;
using PctDesktop;
using PctTests.Core;

namespace PctTests.Desktop;

/// <summary>
/// Tests in one collection share the StandIns fixture and do not run in parallel with each other.
/// </summary>
[Collection("stand-ins")]
public class FilingTests(StandIns s)
{
    /// <summary>
    /// Codice is used to name the draft, and Pec is the recipient the compose log must show.
    /// </summary>
    private static readonly Ufficio Tribunale = new("0580910098", "058091", "Tribunale di Roma", "TRIBUNALE", "Roma", "RM", "Roma",
        "tribunale.roma@civile.pec.example.it", ["JPW_SICID"], ["CC"]);

    private const string Pec = "mario.rossi@pec.example.it";

    /// <summary>
    /// Depth first, every parent comes before its own children, through all levels of nesting.
    /// </summary>
    private static IEnumerable<Control> Discendenti(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Discendenti(x)));

    private static Control Trova(Control c, string nome) => c.Controls.Find(nome, true).Single();

    /// <summary>Il campo di FieldEditorPanel accanto all'etichetta indicata.</summary>
    private static Control Campo(Control c, string etichetta) => Discendenti(Trova(c, "campi")).OfType<TableLayoutPanel>()
        .Single(r => r.Controls.Count == 2 && r.Controls[0].Text.StartsWith(etichetta)).Controls[1];

    /// <summary>
    /// The button is found by its Name "avanti", not by its text.
    /// </summary>
    private static void Avanti(Form f, int passi) { for (int i = 0; i < passi; i++) ((Button)Trova(f, "avanti")).PerformClick(); }

    private static Button Pulsante(Form f, string testo) => Discendenti(f).OfType<Button>().Single(b => b.Text == testo);

    private static Archivio ArchivioConBozza(FilingDraft bozza)
    {
        // Every call uses a new folder, and the draft is written before any form is built over it.
        var archivio = new Archivio(DepositoTests.NuovaCartella());
        archivio.Scrivi(NewCaseFilingForm.NomeBozza(Tribunale.Codice, "CC"), bozza);
        return archivio;
    }

    /// <summary>
    /// A new list is built on each call, so no test can change another test's parties.
    /// </summary>
    private static List<string[]> Parti() =>
        [["Parte", "PFI", "ROSSI", "MARIO", "RSSMRA80A01H224U"], ["ControParte", "PGI", "BIANCHI SPA", "", "01234567890"]];

    /// <summary>
    /// The certificate delegate returns the given bytes, or null by default; the registry lookup
    /// always yields null.
    /// </summary>
    private static NewCaseFilingForm Iscrizione(Archivio archivio, Func<IReadOnlyList<byte[]>, Task<IReadOnlyList<byte[]>>> firma, byte[]? certificato = null) =>
        new(Tribunale, "CC", Pec, DatiParti.Prova.Avvocato, new RubricaParti(), () => Task.FromResult(certificato), firma, archivio,
            _ => Task.FromResult<SoggettoReginde>(null!));

    [Fact]
    public void UnAttoConNotaSiRifiutaSenzaLaNota() => Sta.Run(() =>
    {
        // The signer returns its input unchanged, and no certificate is supplied.
        using var form = new FilingForm(DepositoTests.Causa(), Tribunale, Pec, _ => null, () => Task.FromResult<byte[]?>(null),
            d => Task.FromResult(d), DatiParti.Prova.Avvocato, new RubricaParti(), new Archivio(DepositoTests.NuovaCartella()),
            _ => Task.FromResult<SoggettoReginde>(null!));
        form.Show();
        var tipo = (ComboBox)Trova(form, "tipo");
        // First is used, so the choice holds even if several types share the element.
        tipo.SelectedItem = tipo.Items.Cast<TipoAtto>().First(t => t.Elemento == "IstanzaGenerica");
        Control stato = Trova(form, "stato");
        // The status updates as soon as the type is selected, without any button click.
        Assert.Contains("questo atto richiede la nota", stato.Text);
        Trova(form, "nota").Text = "Istanza di rinvio dell'udienza";
        // Typing a note makes the status recompute and drop the requirement.
        Assert.DoesNotContain("questo atto richiede la nota", stato.Text);
    });

    private static T Membro<T>(object o, string nome) =>
        (T)o.GetType().GetField(nome, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(o)!;

    [Fact]
    public void LaVisibilitaSegnalaLaPecMancanteELaCartellaDellaBustaNonScrivibile() => Sta.Run(() =>
    {
        // pec is the only thing that varies; the folder delegate always answers "/proc", where no
        // envelope folder can be made.
        VisibilityRequestForm Visibilita(string? pec) => new(DepositoTests.Causa(), Tribunale, DatiAtto.Visibilita("CC")!, pec, "Mario Rossi", "Roma",
            DatiParti.Prova.Avvocato, new RubricaParti(), new Archivio(DepositoTests.NuovaCartella()), _ => "/proc",
            () => throw new InvalidOperationException("nessuna chiavetta"), d => Task.FromResult(d));

        // No sender PEC configured: the form opens and says what is missing.
        using (VisibilityRequestForm senzaPec = Visibilita(null))
        {
            senzaPec.Show();
            // The form opens without a sender PEC and names the gap in its badge.
            Assert.Contains(Localization.Texts.Fh(), Membro<Control>(senzaPec, "statusBadge").Text);
        }

        // The envelope's folder can't be made in a read-only folder: the status says so.
        using VisibilityRequestForm form = Visibilita(Pec);
        form.Show();
        Membro<ComboBox>(form, "partyCombo").Text = "BIANCHI LUCA";
        Membro<TextBox>(form, "taxCodeBox").Text = "BNCLCU75C12H501Z";
        Membro<Button>(form, "prepareButton").PerformClick();
        Control stato = Membro<Control>(form, "statusBadge");
        // Waits up to 5 s for the status to start with the failure text; on a timeout the message
        // shows the actual status.
        Assert.True(Sta.Attendi(() => stato.Text.StartsWith(Localization.Texts.oS()), 5000), stato.Text);

        // The request's preview and a document double-clicked in the list open in the desktop's viewer.
        string cartella = DepositoTests.NuovaCartella(), aperti = Path.Combine(cartella, "aperti.log"), procura = DepositoTests.Pdf(cartella, "procura.pdf");
        // Every path that the shell is asked to open is appended as one line to aperti.
        StandIns.Shell(aperti);
        Discendenti(form).OfType<Button>().Single(b => b.Text == Localization.Texts.eY()).PerformClick();
        // The private drop handler is called directly with one path, as a drag and drop would.
        form.GetType().GetMethod("OnFilesDropped", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(form, [new[] { procura }]);
        // A double-click on column 1 of row 0 opens the document that was just dropped.
        form.GetType().GetMethod("OnDocumentDoubleClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(form, [null, new DataGridViewCellEventArgs(1, 0)]);
        // Exactly two lines mean one preview and one document, each opened once.
        Assert.True(Sta.Attendi(() => File.Exists(aperti) && File.ReadAllLines(aperti).Length == 2, 5000));
        Assert.Equal(procura, File.ReadAllLines(aperti)[1]);
    });

    [Fact]
    public void UnElencoFissoDiventaUnaTendinaEUnaDataObbligatoriaUnaCasella() => Sta.Run(() =>
    {
        const string xsd = """
            <xs:schema xmlns:xs="http://www.w3.org/2001/XMLSchema" targetNamespace="urn:prova" elementFormDefault="qualified">
              <xs:element name="Atto"><xs:complexType><xs:sequence>
                <xs:element name="Rito"><xs:simpleType><xs:restriction base="xs:string">
                  <xs:enumeration value="ORD"/><xs:enumeration value="SOMM"/>
                </xs:restriction></xs:simpleType></xs:element>
                <xs:element name="DataUdienza" type="xs:date"/>
                <xs:element name="Valore" type="xs:decimal"/>
              </xs:sequence></xs:complexType></xs:element>
            </xs:schema>
            """;
        var schemi = new XmlSchemaSet();
        schemi.Add(null, XmlReader.Create(new StringReader(xsd)));
        schemi.Compile();
        using var pannello = new FieldEditorPanel();
        // Fields come from the single global element; the callback passed as the second argument
        // supplies no values.
        pannello.Bind(DatiSchema.Campi(schemi.GlobalElements.Values.Cast<XmlSchemaElement>().Single()), (_, _) => []);
        // The enumeration becomes the panel's only combo box, with items in schema order.
        var rito = Discendenti(pannello).OfType<ComboBox>().Single();
        Assert.Equal(["ORD", "SOMM"], rito.Items.Cast<string>());
        rito.SelectedIndex = 1;
        // The text boxes come in schema order: the date first, then the decimal.
        TextBox[] caselle = [.. Discendenti(pannello).OfType<TextBox>()];
        // The date is typed day/month/year and is written back in the xs:date order that the last
        // assert checks.
        caselle[0].Text = "15/03/2026";
        // An amount with the thousands dot and no comma, as written in Italy.
        caselle[1].Text = "1.500";
        // DatiSchema.Scrivi yields the child elements, placed under a root in the schema's target
        // namespace.
        var atto = new XDocument(new XElement(XName.Get("Atto", "urn:prova"), DatiSchema.Scrivi(pannello.Valore!)));
        var errori = new List<string>();
        // With a handler supplied, validation errors are collected instead of thrown.
        atto.Validate(schemi, (_, e) => errori.Add(e.Message));
        Assert.Empty(errori);
        Assert.Equal(["SOMM", "2026-03-15", "1500.00"], atto.Root!.Elements().Select(e => e.Value));
    });

    [Fact]
    public void IDatiDellAttoSiCompilanoDalloSchemaESiValidano() => Sta.Run(() =>
    {
        // The draft has no act date, so a required field is still empty on the data page.
        var archivio = ArchivioConBozza(new FilingDraft { Tipo = "AttoCitazione", Oggetto = "110001", Valore = "10.000,00", Parti = Parti() });
        using var form = Iscrizione(archivio, d => Task.FromResult(d));
        form.Show();
        Avanti(form, 3);
        Control stato = Trova(form, "stato");
        // Step three is the data page, and it stays incomplete while the required date is empty.
        Assert.NotEqual("Passo completato.", stato.Text);
        Campo(form, "Data della prima udienza").Text = "15/03/2026";
        Assert.Equal("Passo completato.", stato.Text);
    });

    [Fact]
    public void LIscrizioneRipresaDallaBozzaDaUnaBustaValidaEUnaBozzaInThunderbird()
    {
        string cartella = DepositoTests.NuovaCartella(), log = Path.Combine(cartella, "compose.log");
        var archivio = ArchivioConBozza(new FilingDraft
        {
            Tipo = "RicorsoDecretoIngiuntivo", Oggetto = "180001", Valore = "10.000,00", Parti = Parti(),
            Atto = DepositoTests.Pdf(cartella, "ricorso.pdf"),
        });
        // The compose log is armed before the form exists.
        StandIns.Thunderbird(log);
        // The certificate bytes are read from ufficio.der in the fixture's state folder and passed
        // to the form.
        byte[] certificato = File.ReadAllBytes(Path.Combine(s.Stato, "ufficio.der"));
        using SessionePct sessione = s.Sessione();
        // Each document is signed with CAdES through the session; the PIN is supplied only when
        // asked for.
        Func<IReadOnlyList<byte[]>, Task<IReadOnlyList<byte[]>>> firma =
            d => Task.FromResult<IReadOnlyList<byte[]>>(d.Select(x => sessione.FirmaCades(x, () => s.Pin)).ToList());
        Sta.Run(() =>
        {
            bool fatta = false;
            using (var form = Iscrizione(archivio, firma, certificato))
            {
                // BustaFatta sets the flag that the wait below watches.
                form.BustaFatta += (_, _) => fatta = true;
                form.Show();
                Avanti(form, 3);
                Campo(form, "Importo del credito").Text = "1500,00";
                Avanti(form, 2);
                Pulsante(form, "Prepara la busta").PerformClick();
                // Waits for either success or the failure text, then reports the button state, the
                // status and the envelope text.
                Assert.True(Sta.Attendi(() => fatta || Trova(form, "busta").Text.StartsWith("Busta non preparata")),
                    Pulsante(form, "Prepara la busta").Enabled + " " + Trova(form, "stato").Text + " " + Trova(form, "busta").Text);
                Assert.True(fatta, Trova(form, "busta").Text);
                Pulsante(form, "Apri in Thunderbird").PerformClick();
                Assert.True(Sta.Attendi(() => File.Exists(log)));
                form.Close();
            }
            string dati = Directory.GetFiles(cartella, "DatiAtto.xml", SearchOption.AllDirectories).Single();
            // The written data must validate against Introduttivi.Sicid without errors.
            Assert.Empty(DatiAtto.Valida(XDocument.Load(dati), Introduttivi.Sicid));
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(dati)!, "Atto.enc")));
            // A new-case subject carries the parties only, with no number or year.
            Assert.Contains($"to='{Tribunale.Pec}',from='{Pec}',subject='DEPOSITO (ROSSI MARIO-BIANCHI SPA)'", File.ReadAllText(log));

            // A second form over the same archive resumes the draft: the typed amount and the
            // value survive, and the earlier envelope shows up as one receipt row.
            using var ripresa = Iscrizione(archivio, firma, certificato);
            ripresa.Show();
            Avanti(ripresa, 3);
            Assert.Equal("1500,00", Campo(ripresa, "Importo del credito").Text);
            Assert.Equal("10.000,00", Trova(ripresa, "valore").Text);
            Assert.Equal(1, ((DataGridView)Trova(ripresa, "ricevute")).Rows.Count);
        });
    }
}
