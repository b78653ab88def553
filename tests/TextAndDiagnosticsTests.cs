/*
 * Checks the localisation table, keyed by the Spanish source text, and two diagnostics helpers.
 * LocalText is tested for language fallback, fragment and key-name translation, per-language
 * number formats and the filter on user errors. FrameWindow is tested for its statistics over a
 * sliding window, and SupportLogs for bundling log files into a zip, or writing nothing when the
 * game log is missing.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Cyrorix.Silksong.Diagnostics;
using Cyrorix.Silksong.UI;
using Xunit;

namespace Cyrorix.Silksong.Tests;

public class LocalTextTests
{
    [Fact]
    public void TranslatesWholeTextsFragmentsKeysAndTemplates()
    {
        // The Spanish text is the key, so ES returns it unchanged.
        Assert.Equal("Close", LocalText.Translate("Cerrar", "EN"));
        Assert.Equal("Cerrar", LocalText.Translate("Cerrar", "ES"));
        // Unknown regions fall back to the language, unknown languages to English, and the
        // traditional Chinese codes to ZH_TW.
        Assert.Equal("Fermer", LocalText.Translate("Cerrar", "fr-CA"));
        Assert.Equal("Close", LocalText.Translate("Cerrar", "xx"));
        Assert.Equal("關閉", LocalText.Translate("Cerrar", "zh-HK"));
        // Only the known fragment is translated and the rest is kept. Text with no row at all
        // comes back as given.
        Assert.Equal("Loading mapa", LocalText.Translate("Cargando mapa", "EN"));
        Assert.Equal("Texto sin fila", LocalText.Translate("Texto sin fila", "EN"));
        // Single key names are translated, while these combination and numpad names come back as
        // given.
        Assert.Equal("Flèche gauche", LocalText.Binding("LeftArrow", "FR"));
        Assert.Equal("Left Ctrl + Space", LocalText.Binding("Left Ctrl + Space", "EN"));
        Assert.Equal("Num 5", LocalText.Binding("Num 5", "EN"));
        Assert.Equal("Slot 3 · Locked", LocalText.EquipmentSubtitle("Ranura 3 · Bloqueado", "EN"));
    }

    [Fact]
    public void FormatsNumbersInTheCultureOfTheColumn()
    {
        // The number follows the column's culture, so German writes 1.5 with a decimal comma.
        Assert.Equal("Spieler 1,5", LocalText.Format("Jugador {0}", "DE", 1.5));
        Assert.Equal("Player 1.5", LocalText.Format("Jugador {0}", "EN", 1.5));
    }

    [Fact]
    public void UserErrorsKeepOnlyTranslatableMessages()
    {
        // Known messages pass through in Spanish. Text with no translation row, such as an
        // exception message, is replaced by the fallback.
        Assert.Equal("Entra primero en una partida.", LocalText.UserError("Entra primero en una partida."));
        Assert.Equal("Cargando mundo", LocalText.UserError("Cargando mundo"));
        Assert.Equal("fallback", LocalText.UserError("System.NullReferenceException at X", "fallback"));
        // A message the plug-in throws, and one built from a fragment row and a label.
        Assert.Equal("Entra en una partida y espera a poder mover a Hornet.", LocalText.UserError("Entra en una partida y espera a poder mover a Hornet."));
        Assert.Equal("Asigna un control a Arriba / interactuar.", LocalText.UserError("Asigna un control a Arriba / interactuar."));
        Assert.Equal("No se pudo guardar el perfil de P3. La retirada se ha cancelado; corrige el problema y vuelve a intentarlo.", LocalText.UserError("No se pudo guardar el perfil de P3. La retirada se ha cancelado; corrige el problema y vuelve a intentarlo."));
    }
}

public class DiagnosticsTests
{
    [Fact]
    public void FrameWindowReportsMedianPercentileAndMaximumOfValidFrames()
    {
        var window = new FrameWindow();
        Assert.Equal(0, window.Describe().count);
        // NaN, negative and zero deltas are dropped, and of the 700 valid ones only a window of
        // 600 is kept.
        window.Add(float.NaN); window.Add(-1); window.Add(0);
        for (int i = 1; i <= 700; i++) window.Add(i / 1000f);
        FrameSummary summary = window.Describe();
        Assert.Equal(600, summary.count);
        // The last 600 samples are 101..700 ms.
        Assert.Equal(400, summary.medianFrameDeltaMs, 3);
        Assert.Equal(670, summary.p95FrameDeltaMs, 3);
        Assert.Equal(700, summary.maxFrameDeltaMs, 3);
    }

    [Fact]
    public void SupportLogsBundleTheGameLogAndReturnNullWhenNothingIsThere()
    {
        string dir = Directory.CreateTempSubdirectory("cyrorix-logs").FullName;
        try
        {
            string log = Path.Combine(dir, "LogOutput.log");
            // A missing game log makes Save return null without creating any file.
            Assert.Null(SupportLogs.Save(log, dir));
            Assert.Empty(Directory.GetFiles(dir));
            File.WriteAllText(log, "first line\nsecond line\n");
            File.WriteAllText(Path.Combine(dir, "Cyrorix-activity-current.jsonl"), "{\"kind\":\"scene\"}\n");
            string saved = SupportLogs.Save(log, dir);
            Assert.NotNull(saved);
            Assert.EndsWith(".zip", saved);
            // No .partial file may remain once the zip is saved.
            Assert.DoesNotContain(Directory.GetFiles(dir), f => f.EndsWith(".partial"));
            using ZipArchive zip = ZipFile.OpenRead(saved);
            // Names are sorted ordinally so the check does not depend on entry order. The log
            // entry must hold the exact original text.
            Assert.Equal(new[] { "Cyrorix-activity-current.jsonl", "LogOutput.log" }, zip.Entries.Select(e => e.Name).OrderBy(n => n, StringComparer.Ordinal));
            using var reader = new StreamReader(zip.GetEntry("LogOutput.log")!.Open());
            Assert.Equal("first line\nsecond line\n", reader.ReadToEnd());
        }
        finally { Directory.Delete(dir, true); }
    }
}
