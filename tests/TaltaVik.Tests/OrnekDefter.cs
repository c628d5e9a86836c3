/*
 * Builds minimal XBRL GL bodies for journals, berats and reports as plain strings for the tests,
 * all for one fixed tax number and dated on the last day of the chosen month. Yevmiye and Berat
 * both start from Bas, which opens the xbrl root, the context, the units and accountingEntries
 * with documentInfo and entity data. Each builder then appends its own entries and the closing
 * tags, so Bas output alone is never well-formed. AyKlasoru writes one month's five files into a
 * folder, using these builders and a few string substitutions.
 */
using System.Text;

namespace TaltaVik.Tests;

/// <summary>Ledger bodies in the one XBRL GL form the program wraps, for the tests.</summary>
internal static class OrnekDefter
{
    /// <summary>
    /// Used in the context identifier, the organization identifier, the uniqueID and the file
    /// names, so every body built here refers to the same entity.
    /// </summary>
    public const string Vkn = "1234567890";

    /// <summary>One voucher (entryHeader) a tuple list of lines: (account, amount, D/C).</summary>
    public static string Yevmiye(int yil = 2026, int ay = 1, params (string Hesap, decimal Tutar, char Yon)[][] fisler)
    {
        // With no vouchers given, two balanced default vouchers are used, so Yevmiye() matches
        // Berat's default fisSayisi of 2.
        if (fisler.Length == 0)
            fisler = [[("100", 1500.00m, 'D'), ("600", 1500.00m, 'C')], [("770", 250.50m, 'D'), ("100", 250.50m, 'C')]];
        // The month's last day becomes the context instant, the creation date and the period end
        // in Bas; for example, February of a leap year gives day 29.
        var son = new DateTime(yil, ay, DateTime.DaysInMonth(yil, ay));
        var sb = new StringBuilder();
        sb.Append(Bas(son, "journal", $"{Vkn}-{yil}{ay:00}-Y-000001"));
        int no = 1;
        foreach (var fis in fisler)
        {
            // Each voucher is dated on the day equal to its number, capped at 28 so the date is
            // valid in every month; voucher 30 still gets day 28.
            var tarih = $"{yil}-{ay:00}-{Math.Min(no, 28):00}";
            // Sums the lines on one side and formats the total with two decimals in invariant
            // culture. The first default voucher gives 1500.00 on both sides; unbalanced input is
            // written with unequal totals and is not corrected.
            string Toplam(char y) => fis.Where(s => s.Yon == y).Sum(s => s.Tutar).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            sb.Append($"<gl-cor:entryHeader><gl-cor:enteredDate>{tarih}</gl-cor:enteredDate><gl-cor:entryNumber>{no:00000}</gl-cor:entryNumber>")
              .Append($"<gl-bus:totalDebit unitRef=\"try\">{Toplam('D')}</gl-bus:totalDebit><gl-bus:totalCredit unitRef=\"try\">{Toplam('C')}</gl-bus:totalCredit>");
            // Line numbers restart at 1 in each voucher, while the voucher number keeps counting
            // across the whole journal.
            int satir = 1;
            foreach (var (hesap, tutar, yon) in fis)
                sb.Append($"<gl-cor:entryDetail><gl-cor:lineNumber>{satir++}</gl-cor:lineNumber><gl-cor:account><gl-cor:accountMainID>{hesap}</gl-cor:accountMainID>")
                  .Append($"<gl-cor:accountMainDescription>Hesap {hesap}</gl-cor:accountMainDescription></gl-cor:account>")
                  .Append($"<gl-cor:amount unitRef=\"try\">{tutar.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}</gl-cor:amount><gl-cor:debitCreditCode>{yon}</gl-cor:debitCreditCode>")
                  .Append($"<gl-cor:postingDate>{tarih}</gl-cor:postingDate><gl-cor:documentType>invoice</gl-cor:documentType>")
                  .Append($"<gl-cor:documentNumber>F{no}</gl-cor:documentNumber><gl-cor:documentDate>{tarih}</gl-cor:documentDate></gl-cor:entryDetail>");
            sb.Append("</gl-cor:entryHeader>");
            no++;
        }
        // Closes the accountingEntries and xbrl elements that Bas left open.
        return sb.Append("</gl-cor:accountingEntries></xbrli:xbrl>").ToString();
    }

    /// <summary>A berat body (YB or KB) for the ledger with that voucher count.</summary>
    public static string Berat(int yil = 2026, int ay = 1, string tip = "YB", int fisSayisi = 2) =>
        Bas(new DateTime(yil, ay, DateTime.DaysInMonth(yil, ay)), "berat", $"{Vkn}-{yil}{ay:00}-{tip}-000001") +
        "<gl-bus:measurableQuantity unitRef=\"countable\" contextRef=\"ornek_context\">0.00</gl-bus:measurableQuantity>" +
        $"<gl-cor:entryNumberCounter>{fisSayisi}</gl-cor:entryNumberCounter></gl-cor:accountingEntries></xbrli:xbrl>";

    /// <summary>
    /// Shared head of every body. It leaves accountingEntries open so the caller can append
    /// entryHeader or counter elements and then close it. The covered period runs from the first
    /// day of son's month to son itself.
    /// </summary>
    private static string Bas(DateTime son, string tur, string kimlik) =>
        "<xbrli:xbrl xmlns:xbrli=\"http://www.xbrl.org/2003/instance\" xmlns:gl-cor=\"http://www.xbrl.org/int/gl/cor/2006-10-25\" " +
        "xmlns:gl-bus=\"http://www.xbrl.org/int/gl/bus/2006-10-25\" xmlns:iso4217=\"http://www.xbrl.org/2003/iso4217\" xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\">" +
        $"<xbrli:context id=\"ornek_context\"><xbrli:entity><xbrli:identifier scheme=\"http://www.gib.gov.tr\">{Vkn}</xbrli:identifier></xbrli:entity>" +
        $"<xbrli:period><xbrli:instant>{son:yyyy-MM-dd}</xbrli:instant></xbrli:period></xbrli:context>" +
        "<xbrli:unit id=\"try\"><xbrli:measure>iso4217:TRY</xbrli:measure></xbrli:unit><xbrli:unit id=\"countable\"><xbrli:measure>xbrli:pure</xbrli:measure></xbrli:unit>" +
        $"<gl-cor:accountingEntries><gl-cor:documentInfo><gl-cor:entriesType>{tur}</gl-cor:entriesType><gl-cor:uniqueID>{kimlik}</gl-cor:uniqueID>" +
        $"<gl-cor:creationDate>{son:yyyy-MM-dd}</gl-cor:creationDate><gl-cor:periodCoveredStart>{son:yyyy-MM}-01</gl-cor:periodCoveredStart>" +
        $"<gl-cor:periodCoveredEnd>{son:yyyy-MM-dd}</gl-cor:periodCoveredEnd></gl-cor:documentInfo>" +
        "<gl-cor:entityInformation><gl-bus:organizationIdentifiers><gl-bus:organizationIdentifier>" + Vkn +
        "</gl-bus:organizationIdentifier><gl-bus:organizationDescription>ÖRNEK A.Ş.</gl-bus:organizationDescription></gl-bus:organizationIdentifiers></gl-cor:entityInformation>";

    /// <summary>A month folder of raw ledgers (Y, YB, K, KB, DR) as Garbebex hands them over, for --oz-test.</summary>
    public static string AyKlasoru(string klasor)
    {
        // CreateDirectory also succeeds when the folder already exists, and FullName gives the
        // absolute path returned to the caller.
        var kaynak = Directory.CreateDirectory(klasor).FullName;
        // File names use the tax number, period, type and sequence, the same pattern as the
        // bodies' uniqueID; the period segment is fixed to match the builders' default year and
        // month.
        void Yaz(string tur, string govde) => File.WriteAllText(Path.Combine(kaynak, $"{Vkn}-202601-{tur}-000001.xml"), govde);
        Yaz("Y", Yevmiye());
        Yaz("YB", Berat());
        // The ledger (K) body is the journal with its entriesType and its uniqueID type segment
        // swapped.
        Yaz("K", Yevmiye().Replace(">journal<", ">ledger<").Replace("-Y-000001", "-K-000001"));
        Yaz("KB", Berat(tip: "KB"));
        // The DR report starts from a berat body relabelled as report. The regex then replaces
        // everything from measurableQuantity through entryNumberCounter with one entryHeader per
        // other file, each naming that file in entryComment.
        Yaz("DR", System.Text.RegularExpressions.Regex.Replace(Berat(tip: "DR").Replace(">berat<", ">report<"),
            "<gl-bus:measurableQuantity.*</gl-cor:entryNumberCounter>", string.Concat(new[] { "Y", "YB", "K", "KB" }.Select(t =>
                $"<gl-cor:entryHeader><gl-cor:entryComment>{Vkn}-202601-{t}-000001.xml</gl-cor:entryComment></gl-cor:entryHeader>"))));
        return kaynak;
    }
}
