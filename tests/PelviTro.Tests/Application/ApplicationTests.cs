using System.Text;
using PelviTro.Application;
using PelviTro.Application.Imports;
using PelviTro.Application.Licensing;
using PelviTro.Shared.Contracts;
using Xunit;

namespace PelviTro.Tests.Application;

public class ImportParserTests
{
    [Fact]
    public void CsvLine_QuotesCommasAndEmptyFields()
    {
        // A doubled quote inside a quoted field yields one quote, and a trailing comma yields a
        // final empty field.
        Assert.Equal(["a", "b,c", "", "say \"hi\"", ""], CsvLine.Split("a,\"b,c\",,\"say \"\"hi\"\"\","));
    }

    [Fact]
    public void PatientCsv_FieldsLandUnderTheirHeaders_BadRowsAreNotImported()
    {
        // The first data row has no names, so only the complete second row comes back.
        var rows = PatientCsvParser.Parse(
            "firstName,lastName,phone,nationalId,birthDate,allergies\n,,+355 1\nAna,Hoxha,+355 69 000,I12345678A,1990-04-02,Penicillin\n");

        Assert.Equal([new CreatePatientInput("Ana", "Hoxha", "+355 69 000", "I12345678A", new DateOnly(1990, 4, 2), "Penicillin")], rows);
    }
}

public class LicenseEvaluatorTests
{
    private static readonly DateTimeOffset Now = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    [Theory]
    [InlineData(null, LicenseStatus.Unlicensed)]
    [InlineData("  ", LicenseStatus.Unlicensed)]
    [InlineData("not a licence", LicenseStatus.Invalid)]
    public void RefusesMissingOrMalformedBlob(string? blob, LicenseStatus expected)
    {
        var s = new LicenseEvaluator().Evaluate(blob, Now);
        Assert.Equal(expected, s.Status);
        Assert.Null(s.Payload);
    }

    [Fact]
    public void RefusesWellFormedBlobWhoseSignatureDoesNotVerify()
    {
        // Unpadded base64url, so the blob parses and any refusal has to come from the signature
        // check.
        static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var claims = $"{{\"tid\":\"{Guid.NewGuid()}\",\"cid\":\"{Guid.NewGuid()}\",\"plan\":\"pro\",\"mods\":[],"
                     + $"\"iat\":{Now.ToUnixTimeSeconds()},\"exp\":{Now.AddDays(90).ToUnixTimeSeconds()},\"grace\":14}}";
        var blob = B64Url(Encoding.UTF8.GetBytes(claims)) + "." + B64Url(new byte[256]);

        var s = new LicenseEvaluator().Evaluate(blob, Now);
        Assert.Equal(LicenseStatus.Invalid, s.Status);
        Assert.Null(s.Payload);
    }
}

/// <summary>
/// Every new MoneyFormatter replaces the shared Current, so this collection runs with
/// parallelization turned off.
/// </summary>
[CollectionDefinition(nameof(MoneyFormatterTests), DisableParallelization = true)]
[Collection(nameof(MoneyFormatterTests))]
public class MoneyFormatterTests
{
    [Fact]
    public void SymbolFromCode_SignBeforeSymbol_AndBecomesCurrent()
    {
        var previous = MoneyFormatter.Current;
        try
        {
            // The code is trimmed and matched regardless of case.
            var usd = new MoneyFormatter(" usd");
            Assert.Same(usd, MoneyFormatter.Current);
            Assert.Equal("$1,234.50", usd.Format(1234.5m));
            Assert.Equal("-$1,234.50", usd.FormatSigned(-1234.5m));
            // An unknown code is upper-cased and placed before the amount with a space.
            Assert.Equal("XYZ 1.00", new MoneyFormatter("xyz").Format(1m));
            Assert.Equal("€0.00", new MoneyFormatter(null).FormatSigned(0m));
        }
        finally
        {
            // Construction is what sets Current, so the previous formatter is restored by building
            // it again.
            _ = new MoneyFormatter(previous.CurrencyCode);
        }
    }
}
